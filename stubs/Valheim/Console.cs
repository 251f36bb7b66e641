// Stand-in for Valheim's Console window (until the console stand-in lands it is never opened).
public partial class Console
{
    public static Console instance;
    private bool m_visible;

    public static bool IsVisible() { return instance != null && instance.m_visible; }
}
