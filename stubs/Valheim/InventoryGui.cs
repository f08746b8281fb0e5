// Stand-in for Valheim's InventoryGui: never open in the stand-in.
using UnityEngine;

public partial class InventoryGui : MonoBehaviour
{
    public static bool IsVisible() => false;
}
