using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Rensatec.Obleno.PowerGate
{
    // --- sync: server -> client, via vanilla ZRpc
    [HarmonyPatch]
    internal static class NetPatches
    {
        // Static state must be wiped when the server (re)starts.
        [HarmonyPatch(typeof(ZNet), "Awake"), HarmonyPostfix]
        static void NetAwake() { PowerGatePlugin.Mine = null; }

        [HarmonyPatch(typeof(ZNet), "OnNewConnection"), HarmonyPostfix]
        static void NewConnection(ZNet __instance, ZNetPeer peer)
        {
            try
            {
                if (peer == null || peer.m_rpc == null) return;

                if (__instance.IsServer())
                {
                    // The handlers below run later, so they capture this peer to know who sent the
                    // call.
                    ZNetPeer captured = peer;
                    peer.m_rpc.Register<string>(PowerGatePlugin.RpcHello, (rpc, ver) =>
                    {
                        PowerGatePlugin.Hello[captured.m_uid] = ver ?? "?";
                        PowerGatePlugin.Log.LogInfo("PowerGate: " + captured.m_playerName + " has the Power Gate mod " + (ver ?? "?") + ".");
                    });
                    // a client reports a power it blocked - logging only
                    peer.m_rpc.Register<string>(PowerGatePlugin.RpcBlocked, (rpc, boss) =>
                    {
                        PowerGatePlugin.Blocked(captured.m_playerName, PowerGatePlugin.Steam(captured), boss ?? "?");
                    });
                    // The server returns here, so only clients register the Grants handler.
                    return;
                }

                // client: receive the per-character list for this account
                peer.m_rpc.Register<ZPackage>(PowerGatePlugin.RpcGrants, (rpc, pkg) =>
                {
                    try
                    {
                        // The first string must still be read so the package position reaches the
                        // blob; its value is ignored.
                        pkg.ReadString();                    // "v"
                        string blob = pkg.ReadString();
                        var map = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
                        foreach (string line in blob.Split('\n'))
                        {
                            int tab = line.IndexOf('\t');
                            // Skips lines with no tab and lines with an empty character name. For
                            // example, "Ragnar\tA, B," gives key "Ragnar" with set {A, B}.
                            if (tab <= 0) continue;
                            // Character names compare case-insensitively, and a repeated name
                            // (a line by steam id and one for everyone) merges its lines' sets.
                            HashSet<string> set;
                            if (!map.TryGetValue(line.Substring(0, tab), out set)) map[line.Substring(0, tab)] = set = new HashSet<string>();
                            foreach (string k in line.Substring(tab + 1).Split(','))
                                if (k.Trim().Length > 0) set.Add(k.Trim());
                        }
                        // Mine is assigned only after the whole blob has parsed, so a throw leaves
                        // it as it was, which is null after Awake, and nothing is blocked.
                        PowerGatePlugin.Mine = map;
                        // confirm we got it, so the server knows this account is protected
                        rpc.Invoke(PowerGatePlugin.RpcHello, new object[] { PowerGatePlugin.Version });
                        PowerGatePlugin.Log.LogInfo("Power Gate: the server sent your earned bosses (" + map.Count + " character(s) on this account).");
                    }
                    catch (Exception ex)
                    {
                        PowerGatePlugin.Log.LogWarning("Power Gate: could not read the server's list (" + ex.Message + ") - nothing is blocked.");
                    }
                });
            }
            catch (Exception ex) { PowerGatePlugin.Log.LogError("PowerGate connection hook failed: " + ex); }
        }

        // send the list to the peer whose info just arrived
        [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo"), HarmonyPostfix]
        static void PeerInfo(ZNet __instance, ZRpc rpc)
        {
            try
            {
                if (!__instance.IsServer() || rpc == null) return;
                foreach (ZNetPeer p in __instance.GetPeers())
                    if (p != null && p.m_rpc == rpc) { PowerGatePlugin.SendTo(p); break; }
            }
            catch (Exception ex) { PowerGatePlugin.Log.LogWarning("PowerGate could not send grants: " + ex.Message); }
        }
    }

    // --- CLIENT: stop the power firing at the stone unless this character earned it ---
    // Dedicated never runs this.
    [HarmonyPatch(typeof(ItemStand), "DelayedPowerActivation")]
    internal static class StonePatch
    {
        static FieldInfo fStonePower;   // m_guardianPower (which power the stone grants)
        static FieldInfo fPlayerPower;  // m_guardianPower on Player (the one already taken)

        static bool Prefix(ItemStand __instance, object[] __args)
        {
            try
            {
                if (PowerGatePlugin.IsDedicated) return true;

                // No list from the server = no blocking.
                if (PowerGatePlugin.Mine == null)
                { PowerGatePlugin.Log.LogWarning("Power Gate: boss stone used but this server sent no earned list - not blocking (not a Power Gate server?)."); return true; }

                Player p = __args != null && __args.Length > 0 ? __args[0] as Player : null;
                if (p == null) p = Player.m_localPlayer;
                // Only the local player is judged; anyone else at the stone passes.
                if (p == null || p != Player.m_localPlayer) return true;

                if (fStonePower == null) fStonePower = AccessTools.Field(typeof(ItemStand), "m_guardianPower");
                StatusEffect gp = fStonePower != null ? fStonePower.GetValue(__instance) as StatusEffect : null;
                if (gp == null) return true;

                string boss;
                // A power with no mapped boss is never blocked.
                if (!PowerGatePlugin.PowerToBoss.TryGetValue(gp.name, out boss)) return true;

                // switching TO the power they already have
                if (fPlayerPower == null) fPlayerPower = AccessTools.Field(typeof(Player), "m_guardianPower");
                string cur = fPlayerPower != null ? fPlayerPower.GetValue(p) as string : "";
                // Retaking the power already held is always allowed.
                if (cur == gp.name) return true;

                HashSet<string> mine;
                // A character name missing from the list counts as not earned, so it is blocked.
                bool earned = PowerGatePlugin.Mine.TryGetValue(p.GetPlayerName(), out mine) && mine.Contains(boss);
                PowerGatePlugin.Log.LogInfo("Power Gate: " + p.GetPlayerName() + " at the " + boss + " stone -> " + (earned ? "earned, allowed" : "NOT earned, blocked"));
                if (earned) return true;

                string who = PowerGatePlugin.BossName.ContainsKey(boss) ? PowerGatePlugin.BossName[boss] : boss;
                p.Message(MessageHud.MessageType.Center, MsgWrap.Wrap("You have not defeated " + who + " yet.\nBeat it yourself (hit it, or be within 75 m when it falls) to earn this power."));
                // tell the server it happened - it only logs it
                try
                {
                    ZNetPeer sp = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
                    if (sp != null && sp.m_rpc != null) sp.m_rpc.Invoke(PowerGatePlugin.RpcBlocked, new object[] { boss });
                }
                catch { }
                // Returning false skips the original method, so the power is not granted.
                return false;
            }
            catch (Exception ex)
            {
                PowerGatePlugin.Log.LogError("Power Gate check failed - letting the power through: " + ex);
                return true;    // never block a power because OUR code threw: fail open
            }
        }
    }
}
