// Stand-in for Valheim's Interactable: an object the player can use with the Use key.

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}
