// Stand-in for Valheim's Humanoid: a character that holds items in its hands.
using UnityEngine;

public partial class Humanoid : Character
{
    protected ItemDrop.ItemData m_rightItem;
    protected ItemDrop.ItemData m_leftItem;

    public ItemDrop.ItemData GetCurrentWeapon() { return m_rightItem ?? m_leftItem; }
    public ItemDrop.ItemData RightItem { get { return m_rightItem; } }
    public ItemDrop.ItemData LeftItem { get { return m_leftItem; } }

    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return false;
        var t = item.m_shared.m_itemType;
        if (t == ItemDrop.ItemData.ItemType.Bow || t == ItemDrop.ItemData.ItemType.Shield || t == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft) m_leftItem = item;
        else if (EquipWorn(item)) { }
        else m_rightItem = item;
        item.m_equipped = true;
        return true;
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
