// Stand-in for Valheim's InventoryGui: the inventory window; Tab shows the player's own, a chest's Interact shows it with the chest.
using UnityEngine;

public partial class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    private bool m_visible;
    private Container m_currentContainer;
    private int m_activeGroup = 1;
    private GameObject m_dragGo;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    private void Update()
    {
        if (Player.m_localPlayer == null) return;
        // In this stub only the Inventory button opens and closes the window, while Valheim also
        // closes it with other keys such as Escape.
        if (ZInput.GetButtonDown("Inventory")) { if (IsVisible()) Hide(); else Show(null); }
        if (IsVisible()) UpdateGrids();
    }

    public void Show(Container container, int activeGroup = 1)
    {
        if (m_currentContainer != null && m_currentContainer != container) m_currentContainer.SetInUse(false);
        m_currentContainer = container;
        m_activeGroup = activeGroup;
        if (container != null) container.SetInUse(true);
        m_visible = true;
    }

    public void Hide()
    {
        if (m_currentContainer != null) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
        m_visible = false;
    }

    public static bool IsVisible() { return instance != null && instance.m_visible; }
    public bool IsContainerOpen() { return m_currentContainer != null; }
    public Container GetCurrentContainer() { return m_currentContainer; }
}
