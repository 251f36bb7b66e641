// Stand-in for Valheim's Humanoid: a character that holds items in its hands.
using UnityEngine;

public partial class Humanoid : Character
{
    protected ItemDrop.ItemData m_rightItem;
    protected ItemDrop.ItemData m_leftItem;

    /// <summary>
    /// This returns the right hand's item, else the left's, even a shield, and null with empty
    /// hands. The game returns only weapons and falls back to an unarmed weapon.
    /// </summary>
    public ItemDrop.ItemData GetCurrentWeapon() { return m_rightItem ?? m_leftItem; }
    public ItemDrop.ItemData RightItem { get { return m_rightItem; } }
    public ItemDrop.ItemData LeftItem { get { return m_leftItem; } }

    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return false;
        if (IsItemEquiped(item)) return true;
        var t = item.m_shared.m_itemType;
        bool left = t == ItemDrop.ItemData.ItemType.Bow || t == ItemDrop.ItemData.ItemType.Shield || t == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;
        if (!EquipWorn(item))
        {
            // A bow or a two-handed weapon takes both hands: it frees them, and a one-handed item frees them of it.
            if (BothHands(item) || BothHands(m_rightItem) || BothHands(m_leftItem)) { UnequipItem(m_rightItem); UnequipItem(m_leftItem); }
            if (left) m_leftItem = item; else m_rightItem = item;
        }
        item.m_equipped = true;
        return true;
    }

    static bool BothHands(ItemDrop.ItemData item)
    {
        var t = item != null ? item.m_shared.m_itemType : ItemDrop.ItemData.ItemType.None;
        return t == ItemDrop.ItemData.ItemType.Bow || t == ItemDrop.ItemData.ItemType.TwoHandedWeapon || t == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        UnequipWorn(item);
        item.m_equipped = false;
    }
}
