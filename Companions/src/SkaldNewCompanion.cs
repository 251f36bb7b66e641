using System;
using UnityEngine;

namespace Companions
{
    /// <summary>
    /// The J hotkey. With no companion in this world, it opens the companion window. With
    /// one, a tap shows the orders help and holding it opens the operations panel.
    /// Also keeps a per-world record in the player's save that a companion exists.
    /// </summary>
    internal static class SkaldNewCompanion
    {
        internal const KeyCode Key = KeyCode.J;

        private const float ReleaseHoldSeconds = 5f;

        private static float _heldSince = -1f;
        private static bool _callPending;
        private static bool _releaseDone;
        private static bool _opsOpened;   // the operations panel was opened by the current hold

        /// <summary>
        /// The saved record also counts, so a companion that is not loaded right now still counts
        /// as existing.
        /// </summary>
        internal static bool HasOne(Player p)
        {
            var key = WorldKey();
            return p != null && (SkaldCall.LoadedOwn(p) != null || (key != null && p.m_customData.ContainsKey(key)));
        }

        private static string WorldKey()
        {
            try
            {
                // Returns null if the world UID cannot be read yet.
                return ZNet.instance != null ? "Skald_Companion_" + ZNet.instance.GetWorldUID() : null;
            }
            catch (NullReferenceException)
            {
                return null;
            }
        }

        /// <summary>Records in the player's save that this world has a companion, so J stops
        /// meaning 'start over'.</summary>
        internal static void MarkHasCompanion(string name)
        {
            var p = Player.m_localPlayer;
            var key = WorldKey();
            if (p == null || key == null)
            {
                return;
            }

            // An empty name is kept as "Companion", so the record is never empty.
            p.m_customData[key] = string.IsNullOrEmpty(name) ? "Companion" : name;
        }

        /// <summary>The companion despawned: the record is removed, so J may begin a new
        /// companion.</summary>
        internal static void OnDespawned(string name)
        {
            var p = Player.m_localPlayer;
            var key = WorldKey();
            if (p == null || key == null)
            {
                return;
            }

            // The profile is saved right after removing the record, so the removal is not lost if
            // the game ends before its next save.
            p.m_customData.Remove(key);
            try
            {
                // Save now so the removal is kept.
                Game.instance?.SavePlayerProfile(false, false);
            }
            catch (Exception e)
            {
                CompanionsPlugin.Log.LogWarning("[NewCompanion] save after despawn: " + e.Message);
            }

            p.Message(MessageHud.MessageType.Center,
                SkaldWrap.Wrap(name + " is gone. Anything they carried is in their grave - only you can open it.\n" +
                    "Press J to create a new companion (a new companion starts with no skills)."));
            CompanionsPlugin.Log.LogInfo("[NewCompanion] \"" + name + "\" despawned - J now opens the companion window");
        }

        /// <summary>The first loaded companion whose owner is this player.</summary>
        private static CompanionSetup FindLoadedOwn(Player p)
        {
            var me = p.GetPlayerID().ToString();
            foreach (var c in CompanionSetup.AllCompanions)
            {
                // Goes by the owner string on the object, not by who owns the network object.
                var z = c.GetComponent<ZNetView>()?.GetZDO();
                if (z != null && z.GetString(CompanionSetup.OwnerHash, "") == me)
                {
                    return c;
                }
            }

            return null;
        }

        private static bool Blocked(Player p)
        {
            // While any text field, menu or companion panel is open, J is typed or used there and
            // is not treated as the hotkey.
            return p.InIntro()
                || Chat.instance != null && Chat.instance.HasFocus()
                || Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible()
                || InventoryGui.IsVisible()
                || StarterCompanionPanel.Instance != null      // the starter window
                || CompanionRadialMenu.Instance != null && CompanionRadialMenu.Instance.IsVisible
                || CompanionInteractPanel.Instance != null && CompanionInteractPanel.Instance.IsVisible;
        }

        internal static void Tick()
        {
            var p = Player.m_localPlayer;
            var key = WorldKey();
            if (p == null || key == null)
            {
                return;
            }

            // Every load updates the record with the companion's current name.
            var mine = FindLoadedOwn(p);
            if (mine != null)
            {
                var name = mine.GetComponent<ZNetView>()?.GetZDO()?.GetString(CompanionSetup.NameHash, "") ?? "";
                if (name.Length == 0)
                {
                    name = "Companion";
                }

                string rec;
                // Written only when missing or renamed, so an unchanged name does not touch the
                // save every frame.
                if (!p.m_customData.TryGetValue(key, out rec) || rec != name)
                {
                    MarkHasCompanion(name);
                }
            }

            if (Blocked(p) || SkaldOpsPanel.IsOpen)
            {
                // A blocked frame drops the current hold, so it neither opens the panel nor counts
                // as a tap on release.
                _heldSince = -1f;
                _opsOpened = false;
                return;
            }

            // The record alone is enough, so J does not offer to start a new companion while yours
            // is elsewhere.
            var hasCompanion = mine != null || p.m_customData.ContainsKey(key);
            if (Input.GetKeyDown(Key))
            {
                if (!hasCompanion)
                {
                    CompanionsPlugin.Log.LogInfo("[NewCompanion] J pressed with no companion - opening the companion window");
                    StarterCompanionPanel.OpenedByHotkey = true;
                    StarterCompanionPanel.ShowPanel();
                    return;
                }

                // Unscaled time, so pausing or a changed time scale does not stretch the hold.
                _heldSince = Time.unscaledTime;
                _opsOpened = false;
                return;
            }

            // Held: past half a second the operations panel opens, once per hold.
            if (_heldSince > 0f && Input.GetKey(Key))
            {
                // Half a second separates a hold from a tap.
                if (!_opsOpened && Time.unscaledTime - _heldSince >= 0.5f)
                {
                    _opsOpened = true;
                    SkaldOpsPanel.Open("hold " + Key);
                }

                return;
            }

            // Released: a tap shows the orders help; a hold that opened the panel does nothing more.
            if (_heldSince > 0f)
            {
                // Read before the reset below clears it.
                var tap = !_opsOpened;
                _heldSince = -1f;
                _opsOpened = false;
                if (tap)
                {
                    SkaldOrders.Help(p, Key.ToString());
                }
            }
        }
    }
}
