// Stand-in for Valheim's Terminal lines: what a chat or console window shows, printed where the player reads it.
public partial class Terminal
{
    public void AddString(string text) { Stubs.Inputs.Print(text); }
}
