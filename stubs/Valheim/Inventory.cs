// Stand-in for Valheim's Inventory (and Vector2i): a grid of item stacks; adding fills stacks, then the first empty cell.
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public partial struct Vector2i : IEquatable<Vector2i>
{
    public int x;
    public int y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public bool Equals(Vector2i o) { return x == o.x && y == o.y; }
    public override bool Equals(object o) { return o is Vector2i v && Equals(v); }
    public override int GetHashCode() { return x * 7919 + y; }
    public static bool operator ==(Vector2i a, Vector2i b) { return a.Equals(b); }
    public static bool operator !=(Vector2i a, Vector2i b) { return !a.Equals(b); }
    public override string ToString() { return "(" + x + ", " + y + ")"; }
}

public partial class Inventory
{
    private string m_name;
    private Sprite m_bkg;
    private int m_width = 4;
    private int m_height = 4;
    private List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h) { m_name = name; m_bkg = bkg; m_width = w; m_height = h; }

    public string GetName() { return m_name; }
    public int GetWidth() { return m_width; }
    public int GetHeight() { return m_height; }
    public List<ItemDrop.ItemData> GetAllItems() { return m_inventory; }
    public int NrOfItems() { return m_inventory.Count; }
    public int GetEmptySlots() { return m_width * m_height - m_inventory.Count; }
    public bool HaveEmptySlot() { return GetEmptySlots() > 0; }
    public bool ContainsItem(ItemDrop.ItemData item) { return m_inventory.Contains(item); }

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        foreach (var it in m_inventory) if (it.m_gridPos.x == x && it.m_gridPos.y == y) return it;
        return null;
    }

    public ItemDrop.ItemData GetItem(string name, int quality = -1, bool isPrefabName = false)
    {
        foreach (var it in m_inventory)
            if ((isPrefabName ? it.m_dropPrefab != null && it.m_dropPrefab.name == name : it.m_shared.m_name == name) && (quality < 0 || it.m_quality == quality)) return it;
        return null;
    }

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int n = 0;
        // matchWorldLevel is ignored, so items of every world level are counted. The game can
        // leave out items below the current world level.
        foreach (var it in m_inventory) if ((name == null || it.m_shared.m_name == name) && (quality < 0 || it.m_quality == quality)) n += it.m_stack;
        return n;
    }

    public float GetTotalWeight()
    {
        float w = 0f;
        foreach (var it in m_inventory) w += it.GetWeight();
        return w;
    }

    // The first free cell, top row first (topFirst) or bottom row first.
    private Vector2i FindEmptySlot(bool topFirst)
    {
        if (topFirst)
        {
            for (int y = 0; y < m_height; y++) for (int x = 0; x < m_width; x++) if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        }
        else
        {
            for (int y = m_height - 1; y >= 0; y--) for (int x = 0; x < m_width; x++) if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        }
        return new Vector2i(-1, -1);
    }

    // Room for this many of the item: what its stacks here can still take, or a free cell for the rest.
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        if (GetEmptySlots() > 0) return true;
        int room = 0;
        foreach (var it in m_inventory)
            if (it.m_shared.m_name == item.m_shared.m_name && it.m_quality == item.m_quality) room += Math.Max(0, it.m_shared.m_maxStackSize - it.m_stack);
        return room >= stack;
    }

    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        return drop != null && CanAddItem(drop.m_itemData, stack);
    }

    /// <summary>Tops up the stacks of the same item first, then puts the rest (the item itself) into the first empty cell.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || m_inventory.Contains(item) || !CanAddItem(item)) return false;
        foreach (var it in m_inventory)
        {
            if (item.m_stack <= 0) break;
            if (it.m_shared.m_name != item.m_shared.m_name || it.m_quality != item.m_quality) continue;
            int take = Math.Min(item.m_stack, it.m_shared.m_maxStackSize - it.m_stack);
            if (take > 0) { it.m_stack += take; item.m_stack -= take; }
        }
        if (item.m_stack > 0)
        {
            Vector2i cell = FindEmptySlot(true);
            if (cell.x < 0) { Changed(); return false; }
            item.m_gridPos = cell;
            m_inventory.Add(item);
        }
        Changed();
        return true;
    }

    /// <summary>Puts the item at a cell; false if the cell holds something else.</summary>
    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        var there = GetItemAt(pos.x, pos.y);
        if (there != null && there != item)
        {
            if (there.m_shared.m_name != item.m_shared.m_name || there.m_stack + item.m_stack > there.m_shared.m_maxStackSize) return false;
            there.m_stack += item.m_stack;
        }
        else { item.m_gridPos = pos; if (!m_inventory.Contains(item)) m_inventory.Add(item); }
        Changed();
        return true;
    }

    /// <summary>A new item of the prefab's kind (as the game makes one from ObjectDB).</summary>
    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        var item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        return AddItem(item) ? item : null;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (var it in m_inventory.ToArray())
        {
            if (amount <= 0) break;
            // worldLevelBased is ignored, so stacks of any world level are taken. The game can
            // limit removal by world level.
            if (it.m_shared.m_name != name || (itemQuality >= 0 && it.m_quality != itemQuality)) continue;
            int take = Math.Min(amount, it.m_stack);
            it.m_stack -= take;
            amount -= take;
            if (it.m_stack <= 0) m_inventory.Remove(it);
        }
        Changed();
    }

    public void RemoveAll() { m_inventory.Clear(); Changed(); }

    /// <summary>Moves the item (all of its stack) from another inventory into this one.</summary>
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (!fromInventory.ContainsItem(item) || !CanAddItem(item)) return false;
        fromInventory.RemoveItem(item);
        return AddItem(item);
    }

    public void MoveAll(Inventory fromInventory)
    {
        foreach (var it in fromInventory.GetAllItems().ToArray()) MoveItemToThis(fromInventory, it);
    }

    public void Changed() { if (m_onChanged != null) m_onChanged(); }

    /// <summary>False when an item here may not pass through a portal (metals).</summary>
    public bool IsTeleportable()
    {
        foreach (var it in m_inventory) if (!it.m_shared.m_teleportable) return false;
        return true;
    }
}
