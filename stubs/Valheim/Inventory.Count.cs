// Stand-in for Valheim's Inventory counts: taking some of a stack, counting an item by name.
public partial class Inventory
{
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (item == null || !m_inventory.Contains(item)) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        return true;
    }

    public int CountItems(string name)
    {
        int n = 0;
        foreach (ItemDrop.ItemData it in m_inventory) if (it.m_shared.m_name == name) n += it.m_stack;
        return n;
    }
}
