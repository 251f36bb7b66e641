// Stand-in for Valheim's InventoryGui: the inventory window that the Inventory button opens and closes.
using UnityEngine;

public partial class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    private bool m_visible;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
    private void Update() { if (ZInput.GetButtonDown("Inventory")) m_visible = !m_visible; }

    public static bool IsVisible() { return instance != null && instance.m_visible; }
}
