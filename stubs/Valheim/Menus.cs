// Stand-in for Valheim's inventory window opened by the game (Show), a container, and the text input box.
using UnityEngine;

public partial class InventoryGui
{
    public void Show(Container container, int activeGroup = 1) { m_visible = true; }
    public void Hide() { m_visible = false; }
}

public partial class Container : MonoBehaviour { }

public partial class TextInput : MonoBehaviour
{
    public static TextInput instance;
    protected bool m_visibleFrame;
    public static bool IsVisible() { return instance != null && instance.m_visibleFrame; }
}
