// Stand-in for Valheim's TombStone: a grave holding a dead one's items; E opens it, holding E takes all, an empty one goes.
using UnityEngine;

public partial class TombStone : MonoBehaviour, Interactable, Hoverable
{
    public string m_text = "$piece_tombstone";
    private ZNetView m_nview;
    private Container m_container;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_container = GetComponent<Container>();
        InvokeRepeating("UpdateDespawn", 1f, 1f);
    }

    public void Setup(string ownerName, long ownerUID)
    {
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_nview.GetZDO().Set(ZDOVars.s_ownerName, ownerName);
        m_nview.GetZDO().Set(ZDOVars.s_owner, ownerUID);
    }

    public string GetOwnerName() { return m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetString(ZDOVars.s_ownerName) : ""; }
    public string GetHoverName() { return m_text + " " + GetOwnerName(); }

    public string GetHoverText()
    {
        string items = m_container != null ? m_container.GetInventory().NrOfItems() + " items" : "";
        return GetHoverName() + " (" + items + ")\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open\n[Hold <color=yellow><b>$KEY_Use</b></color>] $inventory_takeall";
    }

    /// <summary>E opens the grave; held E (the game calls again with hold set) takes all it holds into the player's inventory.</summary>
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (m_container == null || character == null) return false;
        if (!hold) return m_container.Interact(character, false, alt);
        Inventory into = character.GetInventory(), from = m_container.GetInventory();
        if (into == null || from.NrOfItems() == 0) return false;
        into.MoveAll(from);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }

    // The owner removes an empty grave that nobody has open.
    private void UpdateDespawn()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_container == null) return;
        if (m_container.GetInventory().NrOfItems() == 0 && !m_container.IsInUse()) m_nview.Destroy();
    }
}
