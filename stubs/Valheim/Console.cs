// Stand-in for Valheim's Console: the F5 console, a Terminal that the host types lines into; never shown.
public partial class Console : Terminal
{
    public static Console instance { get; private set; }

    public static bool IsVisible() => false;

    private void Awake()
    {
        instance = this;
    }
}
