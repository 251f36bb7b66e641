// Stand-in for Valheim's CookingStation and Fireplace: raw food put on a slot cooks in its time (over a lit fire, or
// with the station's own fuel), done items are taken off next to the cook; fuel is fed one unit at a time.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class CookingStation : MonoBehaviour
{
    [Serializable]
    public partial class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public float m_cookTime = 10f;
    }

    public string m_name = "$piece_cookingstation";
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public ItemDrop m_overCookedItem;
    public bool m_requireFire = true;
    public bool m_useFuel;
    public ItemDrop m_fuelItem;
    public int m_maxFuel = 10;
    public float m_secPerFuel = 5000f;
    public int m_slots = 3;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_nview.Register<Vector3, int>("RPC_RemoveDoneItem", RPC_RemoveDoneItem);
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
    }

    private void Update()
    {
        if (m_nview == null || !m_nview.IsOwner()) return;
        bool heat = IsFireLit();
        ZDO zdo = m_nview.GetZDO();
        for (int i = 0; i < m_slots; i++)
        {
            string item = zdo.GetString("slot" + i, "");
            if (item.Length == 0 || !heat) continue;
            float t = zdo.GetFloat("slot" + i + "_time", 0f) + Time.deltaTime;
            zdo.Set("slot" + i + "_time", t);
            ItemConversion c = GetConversion(item);
            // A done item stays done here however long it sits on the heat, while in the real
            // station it burns into the overcooked item if left too long.
            if (c != null && t >= c.m_cookTime) { zdo.Set("slot" + i, c.m_to.gameObject.name); zdo.Set("slot" + i + "_time", 0f); }
        }
        if (m_useFuel && heat) zdo.Set("fuel", Mathf.Max(0f, GetFuel() - Time.deltaTime / m_secPerFuel));
    }

    ItemConversion GetConversion(string prefab)
    {
        foreach (var c in m_conversion) if (c.m_from != null && c.m_from.gameObject.name == prefab) return c;
        return null;
    }

    bool IsDone(string prefab)
    {
        foreach (var c in m_conversion) if (c.m_to != null && c.m_to.gameObject.name == prefab) return true;
        return m_overCookedItem != null && m_overCookedItem.gameObject.name == prefab;
    }

    private bool IsItemAllowed(string itemName) { return GetConversion(itemName) != null; }

    private int GetFreeSlot()
    {
        if (m_nview == null || m_nview.GetZDO() == null) return -1;
        for (int i = 0; i < m_slots; i++) if (m_nview.GetZDO().GetString("slot" + i, "").Length == 0) return i;
        return -1;
    }

    private bool HaveDoneItem()
    {
        if (m_nview == null || m_nview.GetZDO() == null) return false;
        for (int i = 0; i < m_slots; i++) if (IsDone(m_nview.GetZDO().GetString("slot" + i, ""))) return true;
        return false;
    }

    private float GetFuel() { return m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetFloat("fuel", 0f) : 0f; }

    // Its own fuel, or a burning fire within a metre and a half.
    private bool IsFireLit()
    {
        if (m_useFuel) return GetFuel() > 0f;
        if (!m_requireFire) return true;
        foreach (Fireplace f in FindObjectsOfType<Fireplace>())
            if (f.IsBurning() && Vector3.Distance(f.transform.position, transform.position) < 1.5f) return true;
        return false;
    }

    /// <summary>Puts one of the user's raw items on a free slot (taken from their inventory).</summary>
    private bool CookItem(Humanoid user, ItemDrop.ItemData item)
    {
        string prefab = item != null && item.m_dropPrefab != null ? item.m_dropPrefab.name : "";
        int slot = GetFreeSlot();
        if (!IsItemAllowed(prefab) || slot < 0 || (m_useFuel && GetFuel() <= 0f) || (!m_useFuel && !IsFireLit())) return false;
        if (!user.GetInventory().RemoveItem(item, 1)) return false;
        m_nview.GetZDO().Set("slot" + slot, prefab);
        m_nview.GetZDO().Set("slot" + slot + "_time", 0f);
        return true;
    }

    // The first done item comes off the station and drops beside the one who took it.
    private void RPC_RemoveDoneItem(long sender, Vector3 userPoint, int amount)
    {
        ZDO zdo = m_nview.GetZDO();
        for (int i = 0; i < m_slots; i++)
        {
            string item = zdo.GetString("slot" + i, "");
            if (!IsDone(item)) continue;
            zdo.Set("slot" + i, "");
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(item) : null;
            if (prefab != null) Instantiate(prefab, transform.position + (userPoint - transform.position) * 0.5f + Vector3.up * 0.2f, Quaternion.identity);
            return;
        }
    }

    private void RPC_AddFuel(long sender)
    {
        if (m_nview.IsOwner()) m_nview.GetZDO().Set("fuel", Mathf.Min(m_maxFuel, GetFuel() + 1f));
    }
}

public partial class Fireplace : MonoBehaviour
{
    public string m_name = "$piece_firepit";
    public ItemDrop m_fuelItem;
    public float m_startFuel = 3f;
    public float m_maxFuel = 10f;
    public float m_secPerFuel = 3f * 60f;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.GetZDO() != null && m_nview.IsOwner() && m_nview.GetZDO().GetFloat("fuel", -1f) < 0f) m_nview.GetZDO().Set("fuel", m_startFuel);
    }

    private void Update()
    {
        if (m_nview != null && m_nview.IsOwner() && IsBurning()) m_nview.GetZDO().Set("fuel", Mathf.Max(0f, GetFuel() - Time.deltaTime / m_secPerFuel));
    }

    public float GetFuel() { return m_nview != null && m_nview.GetZDO() != null ? Mathf.Max(0f, m_nview.GetZDO().GetFloat("fuel", 0f)) : 0f; }
    public bool IsBurning() { return GetFuel() > 0f; }

    /// <summary>Feeds one unit of the fuel item from the user's inventory, while there is room.</summary>
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (m_fuelItem == null || item == null || item.m_shared.m_name != m_fuelItem.m_itemData.m_shared.m_name) return false;
        if (GetFuel() > m_maxFuel - 1f) return false;
        if (!user.GetInventory().RemoveItem(item, 1)) return false;
        if (m_nview != null && m_nview.GetZDO() != null) m_nview.GetZDO().Set("fuel", GetFuel() + 1f);
        return true;
    }
}
