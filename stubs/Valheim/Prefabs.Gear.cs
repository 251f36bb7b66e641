// Stand-in for the game's gear prefabs that 006's companion wears and shoots: a carry belt, a wishbone, a bow and arrows.
using System.Collections.Generic;
using UnityEngine;

internal static partial class Prefabs
{
    static List<GameObject> Gear()
    {
        var belt = Item("BeltStrength", ItemDrop.ItemData.ItemType.Utility);
        belt.GetComponent<ItemDrop>().m_itemData.m_shared.m_equipStatusEffect = new SE_Stats { name = "BeltStrength", m_name = "$se_beltstrength", m_addMaxCarryWeight = 150f };
        var wishbone = Item("Wishbone", ItemDrop.ItemData.ItemType.Utility);
        // The wishbone wears a plain StatusEffect here; in the game its equip effect is one that
        // pings buried treasure nearby.
        wishbone.GetComponent<ItemDrop>().m_itemData.m_shared.m_equipStatusEffect = new StatusEffect { name = "Wishbone", m_name = "$se_wishbone" };
        var bow = Item("Bow", ItemDrop.ItemData.ItemType.Bow);
        bow.GetComponent<ItemDrop>().m_itemData.m_shared.m_ammoType = "$ammo_arrows";
        var all = new List<GameObject> { belt, wishbone, bow };
        foreach (var gear in all) gear.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize = 1;
        foreach (var (name, fire) in new[] { ("ArrowWood", 0f), ("ArrowFire", 11f) })
        {
            var arrow = Item(name, ItemDrop.ItemData.ItemType.Ammo);
            ItemDrop.ItemData.SharedData s = arrow.GetComponent<ItemDrop>().m_itemData.m_shared;
            s.m_ammoType = "$ammo_arrows";
            s.m_damages.m_pierce = 22f;
            s.m_damages.m_fire = fire;
            s.m_weight = 0.1f;
            s.m_maxStackSize = 100;
            all.Add(arrow);
        }
        return all;
    }
}
