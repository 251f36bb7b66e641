// Stand-in for Valheim's Container: a chest's inventory, kept in its ZDO (items bytes), opened with E when access allows.
using UnityEngine;

public partial class Container : MonoBehaviour, Interactable, Hoverable
{
    public enum PrivacySetting { Private, Group, Public }

    public string m_name = "Container";
    public Sprite m_bkg;
    public int m_width = 3;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone;
    public bool m_autoDestroyEmpty;
    private ZNetView m_nview;
    private Inventory m_inventory;
    private uint m_lastRevision = uint.MaxValue;
    private bool m_loading;
    private bool m_inUse;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, m_bkg, m_width, m_height);
        m_inventory.m_onChanged = OnContainerChanged;
        if (m_nview != null && m_nview.GetZDO() != null) Load();
    }

    private void Update()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        Load();
        if (m_autoDestroyEmpty && m_nview.IsOwner() && !IsInUse() && m_inventory.NrOfItems() == 0) m_nview.Destroy();
    }

    public Inventory GetInventory() { return m_inventory; }
    public string GetHoverName() { return m_name; }
    public bool IsInUse() { return m_inUse; }
    public void SetInUse(bool inUse) { m_inUse = inUse; }

    public string GetHoverText()
    {
        return m_name + (m_inventory.NrOfItems() == 0 ? " ( $piece_container_empty )" : "") + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open";
    }

    /// <summary>E on the chest: opens it in the inventory window if this player may.</summary>
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        Player player = character as Player;
        if (player == null) return false;
        if (!CheckAccess(player.GetPlayerID())) return true;
        if (InventoryGui.instance != null) InventoryGui.instance.Show(this);
        return true;
    }

    // Public chests open for all; a private one only for the player who built it (its creator on the ZDO).
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }

    private bool CheckAccess(long playerID)
    {
        if (m_privacy == PrivacySetting.Public || m_nview == null || m_nview.GetZDO() == null) return true;
        long creator = m_nview.GetZDO().GetLong(ZDOVars.s_creator);
        return creator == 0L || creator == playerID;
    }

    private void OnContainerChanged()
    {
        if (m_loading || m_nview == null || !m_nview.IsOwner()) return;
        Save();
    }

    private void Save()
    {
        ZPackage pkg = new ZPackage();
        m_inventory.Save(pkg);
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_items, pkg.GetArray());
        m_lastRevision = zdo.DataRevision;
    }

    // Reads the items back when the ZDO's data changed since this container last read or wrote them.
    private bool Load()
    {
        ZDO zdo = m_nview.GetZDO();
        if (zdo.DataRevision == m_lastRevision) return false;
        m_lastRevision = zdo.DataRevision;
        byte[] bytes = zdo.GetByteArray(ZDOVars.s_items);
        if (bytes == null) return true;
        m_loading = true;
        try { m_inventory.Load(new ZPackage(bytes)); }
        finally { m_loading = false; }
        return true;
    }
}
