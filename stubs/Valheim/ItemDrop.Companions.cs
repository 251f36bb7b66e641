// Stand-in for Valheim's ItemDrop: item stats (durability, food, ammo, portals) and dropping an item into the world.
using UnityEngine;

public partial class ItemDrop
{
    public partial class ItemData
    {
        public partial class SharedData
        {
            public float m_aiAttackRange = 2f;
            public bool m_teleportable = true;
            public string m_ammoType = "";
            public bool m_useDurability;
            public float m_maxDurability = 100f;
        }

        public float GetMaxDurability() { return m_shared.m_maxDurability; }
    }

    /// <summary>Puts an item into the world as a copy of its prefab, holding this stack.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item == null || item.m_dropPrefab == null) return null;
        ItemDrop drop = Object.Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        if (drop == null) return null;
        drop.m_itemData = item.Clone();
        if (amount > 0) drop.m_itemData.m_stack = amount;
        return drop;
    }
}
