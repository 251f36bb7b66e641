// Stand-in for Valheim's Chat input (until the chat stand-in lands it never takes the focus).
public partial class Chat
{
    public static Chat instance;
    private bool m_focused;

    public bool HasFocus() { return m_focused; }
}
