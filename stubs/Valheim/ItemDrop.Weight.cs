// Stand-in for Valheim's ItemDrop.ItemData weight: a stack weighs its item's weight times its size.
public partial class ItemDrop
{
    public partial class ItemData
    {
        public float GetWeight() { return m_shared.m_weight * m_stack; }
    }
}
