// Stand-in for Valheim's text input box (and a container).
using UnityEngine;

public partial class Container : MonoBehaviour { }

public partial class TextInput : MonoBehaviour
{
    public static TextInput instance;
    protected bool m_visibleFrame;
    public static bool IsVisible() { return instance != null && instance.m_visibleFrame; }
}
