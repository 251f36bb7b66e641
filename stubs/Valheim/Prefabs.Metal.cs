// Stand-in for the game's ores, which can't go through a portal (006's carried-metal rule).
using UnityEngine;

internal static partial class Prefabs
{
    static GameObject Ore()
    {
        GameObject ore = Item("CopperOre", ItemDrop.ItemData.ItemType.Material);
        ore.GetComponent<ItemDrop>().m_itemData.m_shared.m_teleportable = false;
        return ore;
    }
}
