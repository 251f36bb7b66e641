/*
 * Brings companions that follow their owner back to the owner after a spawn or a load screen, by
 * two paths. AfterLoadScreen warps the loaded companions this client holds. It then asks the
 * server to move the stored network records of companions farther away; on a host it runs
 * ServerRecall directly. Companions carrying items that SkaldMetal.BlockedItems reports are left
 * where they are and the owner is told why. Tick registers the recall RPC and two call RPCs on
 * peers that are not dedicated, and calls SkaldMetal.Register on servers. The OnSpawned patch
 * starts AfterSpawn, which waits out the teleport before recalling.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Companions
{
    /// <summary>
    /// Brings following companions to their owner after a load screen: loaded ones
    /// directly, ones in unloaded areas through the server.
    /// </summary>
    internal static class SkaldRecall
    {
        internal const string Rpc = "Skald_Recall";
        private static bool _registered;
        private static bool _toldNoServer;

        internal static readonly string[] Prefabs = new string[] { "HC_Companion", "HC_DvergerWarrior", "HC_Dverger", "HC_DvergerFire", "HC_DvergerIce", "HC_DvergerSupport" };
        private static readonly HashSet<int> _prefabHashes = new HashSet<int>();
        private static readonly FieldInfo _objectsById = AccessTools.Field(typeof(ZDOMan), "m_objectsByID");

        internal static void Tick()
        {
            // Clearing _registered when the RPC system is gone makes the handlers register again
            // on the next instance, for example after leaving and joining a world.
            if (ZRoutedRpc.instance == null)
            {
                _registered = false;
                return;
            }
            // Every server answers where her companion is (SkaldMetal's find).
            if (ZNet.instance != null && ZNet.instance.IsServer()) SkaldMetal.Register();
            // Dedicated servers return before registering, so this class does not handle the
            // recall RPC on them.
            if (ZNet.instance != null && ZNet.instance.IsDedicated()) return;
            if (!_registered)
            {
                // The registration happens once per routed-RPC instance. It covers the recall
                // handler and both call variants, which differ only in the final flag passed to
                // SkaldCall.OnCall.
                ZRoutedRpc.instance.Register<string, Vector3>(Rpc, OnRecall);
                ZRoutedRpc.instance.Register<string, Vector3>("Skald_Call", (s, o, p) => SkaldCall.OnCall(s, o, p, false));
                ZRoutedRpc.instance.Register<string, Vector3>("Skald_CallAnyway", (s, o, p) => SkaldCall.OnCall(s, o, p, true));
                _registered = true;
            }
        }

        internal static bool Following(ZDO z)
        {
            // A companion counts as following when four things hold: its follow flag is on (true
            // when unset), its action mode is not 4, it is not told to stay home, and SkaldLife.On
            // is false for it.
            return z.GetBool(CompanionSetup.FollowHash, true) && z.GetInt(CompanionSetup.ActionModeHash, 0) != 4 && !z.GetBool(CompanionSetup.StayHomeHash, false) && !SkaldLife.On(z);
        }

        internal static void AfterLoadScreen(Player p, string why, bool bringLoaded)
        {
            if (p == null) return;
            // Owners are matched by comparing the player id, as a decimal string, with the string
            // stored under OwnerHash.
            string owner = p.GetPlayerID().ToString();
            Vector3 pos = p.transform.position;
            if (bringLoaded)
            {
                int brought = 0;
                // The loop runs over a copy of AllCompanions, so it does not depend on the live
                // list staying unchanged while companions are woken and warped.
                foreach (CompanionSetup companion in new List<CompanionSetup>(CompanionSetup.AllCompanions))
                {
                    ZNetView view = companion != null ? companion.GetComponent<ZNetView>() : null;
                    ZDO zdo = view != null ? view.GetZDO() : null;
                    if (zdo == null || zdo.GetString(CompanionSetup.OwnerHash, "") != owner || !Following(zdo)) continue;
                    // Companions already within 15 units of the player are not moved.
                    if (Vector3.Distance(companion.transform.position, pos) < 15f) continue;
                    List<ItemDrop.ItemData> blocked = SkaldMetal.BlockedItems(companion, false);
                    if (blocked.Count > 0)
                    {
                        string name = SkaldMetal.NameOf(zdo);
                        SkaldMetal.Tell(name + " carries " + SkaldMetal.Names(blocked) + " and stayed behind (" + SkaldMetal.Where(pos, companion.transform.position) + ") - that can't travel by magic.\nGo there, or tap J twice to call anyway: the metal stays there in a pile, pinned.", true);
                    }
                    else
                    {
                        // Ownership is claimed first, so this client is the one allowed to change
                        // the companion's network data before it wakes and warps her.
                        if (!view.IsOwner()) view.ClaimOwnership();
                        SkaldOrders.Wake(companion, "recall");
                        PortalPatches.WarpCompanion(zdo.m_uid, pos);
                        brought++;
                    }
                }
                if (brought > 0)
                {
                    CompanionsPlugin.Log.LogInfo(string.Format("[Recall] {0}: brought {1} companion(s) to you", why, brought));
                }
            }
            // The server request runs even when bringLoaded is false, so the server pass always
            // follows a load screen.
            try
            {
                if (ZNet.instance == null || ZRoutedRpc.instance == null) return;
                SkaldMetal.AskSoon();
                // On a host the server is this process, so ServerRecall runs directly, and this
                // session is the one told about blocked companions.
                if (ZNet.instance.IsServer())
                {
                    ServerRecall(owner, pos, why + " (this PC is the server)", ZDOMan.GetSessionID());
                    return;
                }
                ZNetPeer server = ZNet.instance.GetServerPeer();
                if (server == null) return;
                // The request carries only the owner id and the position. OnRecall on the server
                // checks, through SenderIs, that the asking peer really is that player.
                ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, Rpc, new object[] { owner, pos });
                // _toldNoServer is never reset, so this note is logged only once while the game
                // runs.
                if (!_toldNoServer)
                {
                    _toldNoServer = true;
                    CompanionsPlugin.Log.LogInfo("[Recall] asked the server to bring companions left in unloaded areas (needs QuareTecRecall on the server)");
                }
            }
            catch (Exception ex)
            {
                CompanionsPlugin.Log.LogWarning("[Recall] could not ask the server: " + ex.Message);
            }
        }

        private static void OnRecall(long sender, string owner, Vector3 pos)
        {
            try
            {
                if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
                // Requests from this process itself skip the identity check. Any other request
                // must come from the peer whose character carries the requested player id.
                if (sender != ZDOMan.GetSessionID() && !SenderIs(sender, owner)) return;
                ServerRecall(owner, pos, "request from peer " + sender.ToString(), sender);
            }
            catch (Exception ex)
            {
                CompanionsPlugin.Log.LogError("[Recall] server recall failed: " + ex.Message);
            }
        }

        internal static bool SenderIs(long sender, string owner)
        {
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            ZDO character = peer != null ? ZDOMan.instance.GetZDO(peer.m_characterID) : null;
            // The asking peer's player id is read from its character's network record and compared
            // as a string with the requested owner.
            string id = character != null ? character.GetLong(ZDOVars.s_playerID, 0L).ToString() : "";
            if (id != owner)
            {
                CompanionsPlugin.Log.LogWarning(string.Format("[Recall] refused: peer {0} asked for owner {1} but is {2}", sender, owner, id));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns every valid network record whose prefab hash matches one of Prefabs. The records
        /// are read by reflection from ZDOMan's private object table, and an empty list comes back
        /// when that field can't be read.
        /// </summary>
        internal static List<ZDO> CompanionZdos()
        {
            // The hash set is filled lazily on first use, by whichever of CompanionZdos and
            // ServerRecall runs first.
            if (_prefabHashes.Count == 0)
            {
                foreach (string prefab in Prefabs)
                {
                    _prefabHashes.Add(prefab.GetStableHashCode());
                }
            }
            List<ZDO> found = new List<ZDO>();
            IDictionary objects = _objectsById != null ? _objectsById.GetValue(ZDOMan.instance) as IDictionary : null;
            if (objects == null)
            {
                CompanionsPlugin.Log.LogError("[Recall] ZDOMan.m_objectsByID not found - cannot see companions (game update?)");
                return found;
            }
            foreach (object value in objects.Values)
            {
                ZDO zdo = value as ZDO;
                if (zdo != null && zdo.IsValid() && _prefabHashes.Contains(zdo.GetPrefab()))
                {
                    found.Add(zdo);
                }
            }
            return found;
        }

        /// <summary>
        /// Returns how many companions were moved. The scan gathers matching, following records
        /// into a list and sends notes for blocked ones. A second pass then moves the gathered
        /// records.
        /// </summary>
        internal static int ServerRecall(string owner, Vector3 pos, string why, long notify = 0L)
        {
            if (_prefabHashes.Count == 0)
            {
                foreach (string prefab in Prefabs)
                {
                    _prefabHashes.Add(prefab.GetStableHashCode());
                }
            }
            IDictionary objects = _objectsById != null ? _objectsById.GetValue(ZDOMan.instance) as IDictionary : null;
            if (objects == null)
            {
                CompanionsPlugin.Log.LogError("[Recall] ZDOMan.m_objectsByID not found - cannot recall (game update?)");
                return 0;
            }
            List<ZDO> moving = new List<ZDO>();
            foreach (object value in objects.Values)
            {
                ZDO zdo = value as ZDO;
                if (zdo == null || !zdo.IsValid() || !_prefabHashes.Contains(zdo.GetPrefab())) continue;
                if (zdo.GetString(CompanionSetup.OwnerHash, "") != owner || !Following(zdo)) continue;
                // The server uses a 40 unit radius where the client pass uses 15. Records closer
                // than that stay where they are.
                if (Vector3.Distance(zdo.GetPosition(), pos) < 40f) continue;
                List<ItemDrop.ItemData> blocked = SkaldMetal.BlockedItems(SkaldMetal.FromZdo(zdo), false);
                if (blocked.Count > 0)
                {
                    string name = SkaldMetal.NameOf(zdo);
                    CompanionsPlugin.Log.LogInfo("[Recall] " + why + ": " + name + " carries items that can't travel by magic - left where they are");
                    // A notify value of 0 means nobody is told. Any other value is passed to
                    // SkaldMetal.NoteTo along with the message and her position.
                    if (notify != 0L)
                    {
                        SkaldMetal.NoteTo(notify, name + " carries " + SkaldMetal.Names(blocked) + " and stayed behind (" + SkaldMetal.Where(pos, zdo.GetPosition()) + ") - that can't travel by magic.\nGo there, or tap J twice to call anyway: the metal stays there in a pile, pinned.", zdo.GetPosition(), name, 1);
                    }
                }
                else
                {
                    moving.Add(zdo);
                }
            }
            foreach (ZDO zdo in moving)
            {
                Vector3 from = zdo.GetPosition();
                // This session takes the record over, moves it 0.5 units above the owner's
                // position, and then sets its owner to 0, so no peer holds it afterwards.
                zdo.SetOwner(ZDOMan.GetSessionID());
                zdo.SetPosition(pos + Vector3.up * 0.5f);
                zdo.SetOwner(0L);
                CompanionsPlugin.Log.LogInfo(string.Format("[Recall] {0}: moved companion {1} from {2:F0} to the owner at {3:F0}", why, zdo.m_uid, from, pos));
            }
            return moving.Count;
        }

        internal static IEnumerator AfterSpawn(Player p)
        {
            float waited = 0f;
            // Waits at least 4 seconds, in 0.25-second steps, and longer while the player is still
            // teleporting. A teleport lasting 6 seconds delays the recall to about 6 seconds.
            while (p != null && (p.IsTeleporting() || waited < 4f))
            {
                waited += 0.25f;
                yield return new WaitForSeconds(0.25f);
            }
            // A player destroyed during the wait ends the coroutine without a recall.
            if (p == null) yield break;
            SkaldDungeon.LandedAt = Time.time;
            AfterLoadScreen(p, "respawn / login", true);
        }
    }

    [HarmonyPatch(typeof(Player), "OnSpawned")]
    internal static class SkaldRecall_OnSpawned
    {
        private static void Postfix(Player __instance)
        {
            try
            {
                // Only the local player's spawn starts the recall, and the coroutine runs on the
                // plugin instance.
                if (__instance == Player.m_localPlayer && CompanionsPlugin.Instance != null)
                {
                    CompanionsPlugin.Instance.StartCoroutine(SkaldRecall.AfterSpawn(__instance));
                }
            }
            catch (Exception ex)
            {
                CompanionsPlugin.Log.LogWarning("[Recall] respawn hook failed: " + ex.Message);
            }
        }
    }
}
