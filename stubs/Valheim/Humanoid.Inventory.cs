// Stand-in for Valheim's Humanoid: its inventory, worn slots, default gear and picking items up.
using System;
using UnityEngine;

public partial class Humanoid
{
    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    protected ItemDrop.ItemData m_helmetItem, m_chestItem, m_legItem, m_shoulderItem, m_utilityItem, m_ammoItem;

    public Inventory GetInventory() { return m_inventory; }
    public ItemDrop.ItemData GetAmmoItem() { return m_ammoItem; }

    public bool IsItemEquiped(ItemDrop.ItemData item)
    {
        return item != null && (item == m_rightItem || item == m_leftItem || item == m_helmetItem || item == m_chestItem || item == m_legItem
            || item == m_shoulderItem || item == m_utilityItem || item == m_ammoItem);
    }

    // Armour, cape, belt and ammo go to their own slots (EquipItem hands on the rest).
    bool EquipWorn(ItemDrop.ItemData item)
    {
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Helmet: m_helmetItem = item; return true;
            case ItemDrop.ItemData.ItemType.Chest: m_chestItem = item; return true;
            case ItemDrop.ItemData.ItemType.Legs: m_legItem = item; return true;
            case ItemDrop.ItemData.ItemType.Shoulder: m_shoulderItem = item; return true;
            case ItemDrop.ItemData.ItemType.Utility: m_utilityItem = item; return true;
            case ItemDrop.ItemData.ItemType.Ammo: m_ammoItem = item; return true;
            default: return false;
        }
    }

    void UnequipWorn(ItemDrop.ItemData item)
    {
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        if (m_ammoItem == item) m_ammoItem = null;
    }

    /// <summary>Takes an item lying in the world into the inventory; its object goes.</summary>
    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        // autoequip and autoPickupDelay are ignored in this stub, while the real Humanoid can
        // equip an item it picks up.
        ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
        if (drop == null || !m_inventory.CanAddItem(drop.m_itemData)) return false;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        if (item.m_dropPrefab == null && ZNetScene.instance != null) item.m_dropPrefab = ZNetScene.instance.GetPrefab(ZNetView.GetPrefabName(go));
        if (!m_inventory.AddItem(item)) return false;
        Player player = this as Player;
        if (player != null) player.AddKnownItem(item);
        ZNetView nview = go.GetComponent<ZNetView>();
        if (nview != null && nview.IsValid()) { nview.ClaimOwnership(); nview.Destroy(); }
        else Destroy(go);
        return true;
    }
}
