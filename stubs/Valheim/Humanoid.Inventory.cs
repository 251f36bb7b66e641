// Stand-in for Valheim's Humanoid inventory: the bag a humanoid carries.
public partial class Humanoid
{
    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);

    public Inventory GetInventory() { return m_inventory; }
}
