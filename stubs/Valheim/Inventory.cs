// Stand-in for Valheim's Inventory: a grid of width x height slots holding item stacks, and their total weight.
using System.Collections.Generic;
using UnityEngine;

public partial class Inventory
{
    private string m_name;
    private int m_width;
    private int m_height;
    private List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || m_inventory.Contains(item) || m_inventory.Count >= m_width * m_height) return false;
        m_inventory.Add(item);
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item) { return m_inventory.Remove(item); }
    public List<ItemDrop.ItemData> GetAllItems() { return m_inventory; }

    public float GetTotalWeight()
    {
        float weight = 0f;
        foreach (var item in m_inventory) weight += item.GetWeight();
        return weight;
    }
}
