// Stand-in for Valheim's Hoverable: what the crosshair asks of an object it rests on.

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}
