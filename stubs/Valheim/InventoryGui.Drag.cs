// Stand-in for Valheim's InventoryGui grids and item drag: an icon under the window for each item of the open
// inventories (added as items come in), and the ghost of a picked-up item that follows the mouse.
using System.Collections.Generic;
using UnityEngine;

public partial class InventoryGui
{
    readonly Dictionary<ItemDrop.ItemData, GameObject> m_icons = new Dictionary<ItemDrop.ItemData, GameObject>();

    /// <summary>A click on an item in a grid picks it up: its ghost is drawn under the window (null drops it).</summary>
    public void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        if (m_dragGo != null) { Destroy(m_dragGo); m_dragGo = null; }
        if (item == null) return;
        m_dragGo = new GameObject("drag_item", typeof(RectTransform));
        m_dragGo.transform.SetParent(transform, false);
    }

    // Each frame while the window shows: new items get their icon; the ghost follows the mouse.
    void UpdateGrids()
    {
        var shown = new List<ItemDrop.ItemData>(Player.m_localPlayer.GetInventory().GetAllItems());
        if (m_currentContainer != null) shown.AddRange(m_currentContainer.GetInventory().GetAllItems());
        foreach (ItemDrop.ItemData item in shown)
            if (!m_icons.ContainsKey(item))
            {
                var icon = new GameObject("item", typeof(RectTransform));
                icon.transform.SetParent(transform, false);
                m_icons[item] = icon;
            }
        UpdateItemDrag();
    }

    void UpdateItemDrag()
    {
        if (m_dragGo != null) m_dragGo.transform.position = Input.mousePosition;
    }
}
