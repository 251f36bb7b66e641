// Stand-in for Valheim's Hoverable: what shows a text when the player looks at it.
public partial interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}
