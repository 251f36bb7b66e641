// Stand-in for Valheim's Menu: the game menu that Escape opens and closes.
using UnityEngine;

public partial class Menu : MonoBehaviour
{
    public static Menu instance;
    private bool m_visible;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
    private void Update() { if (Input.GetKeyDown(KeyCode.Escape)) m_visible = !m_visible; }

    public static bool IsVisible() { return instance != null && instance.m_visible; }
}
