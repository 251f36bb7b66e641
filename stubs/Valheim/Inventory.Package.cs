// Stand-in for Valheim's Inventory saves: the items written to and read back from a ZPackage (items by prefab name).
using System.Collections.Generic;
using UnityEngine;

public partial class Inventory
{
    public void Save(ZPackage pkg)
    {
        pkg.Write(1);
        pkg.Write(m_inventory.Count);
        foreach (var it in m_inventory)
        {
            pkg.Write(it.m_dropPrefab != null ? ZNetView.GetPrefabName(it.m_dropPrefab) : "");
            pkg.Write(it.m_shared.m_name);
            pkg.Write(it.m_stack);
            pkg.Write(it.m_durability);
            pkg.Write(it.m_gridPos.x);
            pkg.Write(it.m_gridPos.y);
            pkg.Write(it.m_equipped);
            pkg.Write(it.m_quality);
            pkg.Write(it.m_variant);
            pkg.Write(it.m_crafterID);
            pkg.Write(it.m_crafterName);
            pkg.Write(it.m_customData.Count);
            foreach (var kv in it.m_customData) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
            pkg.Write(it.m_worldLevel);
            pkg.Write(it.m_pickedUp);
        }
    }

    /// <summary>Replaces the items with the saved ones; an item whose prefab is unknown keeps its saved name only.</summary>
    public void Load(ZPackage pkg)
    {
        // The leading number that Save writes is read and dropped here, while the game's Load
        // branches on it to read older saves.
        pkg.ReadInt();
        int n = pkg.ReadInt();
        m_inventory.Clear();
        for (int i = 0; i < n; i++)
        {
            string prefab = pkg.ReadString();
            string name = pkg.ReadString();
            // The game drops an item whose prefab ObjectDB lacks. Here such an item is kept as a
            // plain ItemData.
            var prefabGo = ObjectDB.instance != null && prefab.Length > 0 ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            var drop = prefabGo != null ? prefabGo.GetComponent<ItemDrop>() : null;
            var it = drop != null ? drop.m_itemData.Clone() : new ItemDrop.ItemData();
            if (drop == null) it.m_shared.m_name = name;
            it.m_dropPrefab = prefabGo;
            it.m_stack = pkg.ReadInt();
            it.m_durability = pkg.ReadSingle();
            it.m_gridPos = new Vector2i(pkg.ReadInt(), pkg.ReadInt());
            it.m_equipped = pkg.ReadBool();
            it.m_quality = pkg.ReadInt();
            it.m_variant = pkg.ReadInt();
            it.m_crafterID = pkg.ReadLong();
            it.m_crafterName = pkg.ReadString();
            int c = pkg.ReadInt();
            it.m_customData = new Dictionary<string, string>();
            for (int k = 0; k < c; k++) it.m_customData[pkg.ReadString()] = pkg.ReadString();
            it.m_worldLevel = pkg.ReadInt();
            it.m_pickedUp = pkg.ReadBool();
            m_inventory.Add(it);
        }
        Changed();
    }
}
