using UnityEngine;

namespace Companions
{
    /// <summary>
    /// E looking at her: a tap opens her bag, holding E opens the companion wheel. The hover text names
    /// her and the hints for what can be done now.
    /// </summary>
    public class CompanionInteract : MonoBehaviour, Interactable, Hoverable
    {
        internal const float HoldSeconds = 0.5f;
        private float _pressedAt = -1f;
        private Player _presser;

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            Player p = user as Player;
            if (p == null) return false;
            if (!hold) { _pressedAt = Time.time; _presser = p; return true; }
            // Held long enough: the wheel, once per hold.
            if (_pressedAt >= 0f && Time.time - _pressedAt >= HoldSeconds)
            {
                _pressedAt = -1f;
                CompanionRadialMenu.Open(GetComponent<CompanionSetup>(), p);
            }
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }

        private void Update()
        {
            // Let go before the hold time: a tap, which opens her bag.
            if (_pressedAt < 0f || ZInput.GetButton("Use")) return;
            _pressedAt = -1f;
            Container bag = GetComponent<Container>();
            if (_presser != null && bag != null) OpenCompanionInventory(GetComponent<CompanionSetup>(), bag, _presser);
        }

        /// <summary>Her bag in the inventory window, for her owner and for players allowed her inventory.</summary>
        internal static void OpenCompanionInventory(CompanionSetup c, Container bag, Player p)
        {
            ZDO z = c != null ? c.GetComponent<ZNetView>()?.GetZDO() : null;
            if (z == null || p == null || InventoryGui.instance == null) return;
            if ((SkaldPerms.For(z, p) & SkaldPerm.Inventory) == 0)
            {
                p.Message(MessageHud.MessageType.Center, SkaldWrap.Wrap(SkaldSight.Name(c) + "'s bag is for " + SkaldPerms.OwnerName(z) + " only."));
                return;
            }
            InventoryGui.instance.Show(bag, 1);
        }

        public string GetHoverName() { return SkaldSight.Name(GetComponent<CompanionSetup>()); }

        public string GetHoverText()
        {
            CompanionSetup c = GetComponent<CompanionSetup>();
            return GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] bag   [hold <color=yellow><b>$KEY_Use</b></color>] wheel" + SkaldHints.Lines(c);
        }
    }
}
