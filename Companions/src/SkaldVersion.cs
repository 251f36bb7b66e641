/*
 * Tells other players which plugin version this game runs, and reacts to theirs. Tick registers
 * the version RPC once per routed-RPC instance and, once a local player exists, broadcasts the
 * version with the player's name. OnVersion ignores messages carrying the local player's own name
 * and logs a matching version. On a mismatch it logs an error, shows a wrapped center message and
 * broadcasts again. _warned limits each name and version pair to one warning.
 */
using System;
using System.Collections.Generic;

namespace Companions
{
    /// <summary>Announces this version to other players and warns on a mismatch.</summary>
    internal static class SkaldVersion
    {
        private const string Rpc = "Skald_Version";
        private static bool _registered;
        private static bool _announced;
        private static readonly HashSet<string> _warned = new HashSet<string>();

        internal static void Tick()
        {
            // Resetting on loss of the RPC instance makes the next session register and announce
            // again.
            if (ZRoutedRpc.instance == null)
            {
                _registered = false;
                _announced = false;
                return;
            }
            if (!_registered)
            {
                ZRoutedRpc.instance.Register<string, string>(Rpc, OnVersion);
                _registered = true;
            }
            if (!_announced && Player.m_localPlayer != null)
            {
                _announced = true;
                Announce();
            }
        }

        private static void Announce()
        {
            try
            {
                // Target 0 routes the message to every peer, and the name falls back to "?"
                // without a local player.
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc, new object[] { CompanionsPlugin.PluginVersion, Player.m_localPlayer?.GetPlayerName() ?? "?" });
            }
            catch (Exception ex)
            {
                CompanionsPlugin.Log.LogWarning("[Version] announce failed: " + ex.Message);
            }
        }

        private static void OnVersion(long sender, string version, string who)
        {
            try
            {
                if (Player.m_localPlayer == null || who == Player.m_localPlayer.GetPlayerName()) return;
                if (version == CompanionsPlugin.PluginVersion)
                {
                    CompanionsPlugin.Log.LogInfo("[Version] " + who + " runs Skald " + version + " - same as you");
                    return;
                }
                // Name and version are joined into one key, so a player who switches to another
                // version triggers a new warning.
                if (_warned.Add(who + version))
                {
                    CompanionsPlugin.Log.LogError("[Version] MISMATCH: " + who + " runs QuareTec " + version + ", you run " + CompanionsPlugin.PluginVersion + " - companions may behave differently near each other. Update from the Obleno pack.");
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, SkaldWrap.Wrap("QuareTec version mismatch: " + who + " has " + version + ", you have " + CompanionsPlugin.PluginVersion + ".\nUpdate from the Obleno pack."), 0, null, false);
                    // Announcing again lets the other game see this version. Because it happens
                    // only for a new key, two mismatched games stop after one exchange each.
                    Announce();
                }
            }
            catch
            {
            }
        }
    }
}
