// Stand-in for Valheim's Console window: open while a player or test has set it visible (Terminal.cs).
public partial class Console
{
    public static Console instance;
    private bool m_visible;

    public static bool IsVisible() { return instance != null && instance.m_visible; }
}
