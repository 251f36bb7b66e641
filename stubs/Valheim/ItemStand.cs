// Stand-in for Valheim's ItemStand as a boss stone: used within reach it gives its guardian power after a delay,
// unless the stone stands in someone else's ward.
using UnityEngine;

public partial class ItemStand : MonoBehaviour, Interactable
{
    public string m_name = "$piece_itemstand";
    public StatusEffect m_guardianPower;
    public float m_powerActivationDelay = 2f;

    public string GetHoverText()
    {
        if (!PrivateArea.CheckAccess(transform.position, 0f, false)) return m_name + "\n$piece_noaccess";
        return m_guardianPower != null ? m_name + "\n[E] $guardianstone_hook_activate " + m_guardianPower.m_name : m_name;
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold) return false;
        if (!PrivateArea.CheckAccess(transform.position))
        {
            user.Message(MessageHud.MessageType.Center, "$piece_noaccess");
            return true;
        }
        if (m_guardianPower == null) return false;
        user.Message(MessageHud.MessageType.Center, "$guardianstone_hook_power_activate");
        Invoke("DelayedPowerActivation", m_powerActivationDelay);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }

    private void DelayedPowerActivation()
    {
        Player player = Player.m_localPlayer;
        if (player != null) player.SetGuardianPower(m_guardianPower.name);
    }
}
