/*
 * Keeps timed returns of fallen companions in a static list and drives them with one coroutine on
 * the plugin object. QueueRespawn replaces any pending return with the same owner and name, saves
 * it, and starts Run if none is running. Run checks once a second and removes each due entry whose
 * Respawn succeeds. LeftWorld, called before most reads, empties the list when ZNet.instance
 * changes. Resolved graves go both into a static set and into the local player's custom data under
 * a per-world key.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Companions
{
    /// <summary>
    /// Timed returns of fallen companions: each waits its Timer, then she stands beside her owner again
    /// with the state she fell with. A revive at the grave resolves that grave and stops its return.
    /// </summary>
    internal static class CompanionManager
    {
        /// <summary>
        /// The state she fell with; Respawn writes these fields back into the new body's ZDO, and
        /// Timer is the delay in seconds from queueing.
        /// </summary>
        internal sealed class RespawnData
        {
            public string PrefabName, Name, AppearanceSerialized, OwnerId, SkillsSerialized, Soul;
            public int ActionMode, ActionModeSchema, FormationSlot;
            public bool Follow, StayHome, AutoPickup, Wander, IsCommandable, HasHomePos;
            public long TombstoneId;
            public Vector3 HomePos;
            public float Timer;
        }

        /// <summary>
        /// DueAt is on the Time.time clock, so it is only meaningful within the session that queued
        /// it.
        /// </summary>
        private sealed class Pending { public RespawnData Data; public float DueAt; }

        private static readonly List<Pending> _pending = new List<Pending>();
        private static readonly HashSet<long> _resolved = new HashSet<long>();
        /// <summary>
        /// Guards against a second coroutine; Run clears it when the list empties, so the next
        /// QueueRespawn starts a fresh one.
        /// </summary>
        private static bool _running;
        private static ZNet _world;

        // A return waits in the world it was queued in; once that world is left, the player's save
        // (SkaldReturnSave) keeps it for the next session there.
        private static void LeftWorld()
        {
            // A different ZNet instance means a new session, so returns queued in the old one are
            // dropped here.
            if (_world == ZNet.instance) return;
            _pending.Clear();
            _world = ZNet.instance;
        }

        internal static void QueueRespawn(RespawnData d)
        {
            if (d == null) return;
            LeftWorld();
            // One return per owner and name: queuing again replaces the old entry and restarts its
            // wait.
            _pending.RemoveAll(p => p.Data.OwnerId == d.OwnerId && p.Data.Name == d.Name);
            // Example: Timer 30 queued at Time.time 100 gives DueAt 130; she returns at the first
            // one-second check at or after 130.
            _pending.Add(new Pending { Data = d, DueAt = Time.time + d.Timer });
            SkaldReturnSave.Save(d);
            CompanionsPlugin.Log.LogInfo("[Return] " + d.Name + " returns in " + d.Timer.ToString("F0") + " s");
            if (!_running && CompanionsPlugin.Instance != null) CompanionsPlugin.Instance.StartCoroutine(Run());
        }

        internal static bool PendingFor(string ownerId, out float secondsLeft)
        {
            LeftWorld();
            foreach (Pending p in _pending)
                if (p.Data.OwnerId == ownerId) { secondsLeft = Mathf.Max(0f, p.DueAt - Time.time); return true; }
            secondsLeft = 0f;
            return false;
        }

        internal static void CancelFor(string ownerId)
        {
            if (_pending.RemoveAll(p => p.Data.OwnerId == ownerId) > 0) CompanionsPlugin.Log.LogInfo("[Return] timed return cancelled for owner " + ownerId);
        }

        // A resolved grave is noted in the player's save for this world too, so it stays resolved in his later sessions
        // (her timed return comes beside him, where her grave may not be loaded to be cleared as a revive clears it).
        private static string Key() { return ZNet.instance != null ? "Skald_ResolvedGraves_" + ZNet.instance.GetWorldUID() : null; }

        /// <summary>
        /// The noted string starts as "|" and each id is appended with a trailing "|" (as in
        /// "|5|9|"), so a lookup for "|id|" matches whole ids only.
        /// </summary>
        private static string Noted(Player me) { string s; return me != null && Key() != null && me.m_customData.TryGetValue(Key(), out s) ? s : "|"; }

        /// <summary>
        /// Id 0 stands for no grave and is never resolved.
        /// </summary>
        internal static bool IsTombstoneResolved(long id) { return id != 0L && (_resolved.Contains(id) || Noted(Player.m_localPlayer).Contains("|" + id + "|")); }

        internal static void MarkTombstoneResolved(long id)
        {
            if (id == 0L) return;
            _resolved.Add(id);
            if (Player.m_localPlayer != null && Key() != null) Player.m_localPlayer.m_customData[Key()] = Noted(Player.m_localPlayer) + id + "|";
            _pending.RemoveAll(p => p.Data.TombstoneId == id);
        }

        internal static float GetRespawnRemaining(long tombstoneId)
        {
            LeftWorld();
            foreach (Pending p in _pending)
                if (p.Data.TombstoneId == tombstoneId) return Mathf.Max(0f, p.DueAt - Time.time);
            return 0f;
        }

        private static IEnumerator Run()
        {
            _running = true;
            // The loop ends once the list is empty; a return whose owner never comes keeps it
            // running.
            while (_pending.Count > 0)
            {
                yield return new WaitForSeconds(1f);
                LeftWorld();
                // A snapshot, because Respawn calls MarkTombstoneResolved, which removes entries
                // from _pending.
                foreach (Pending p in _pending.ToArray())
                    if (Time.time >= p.DueAt && Respawn(p.Data)) _pending.Remove(p);
            }
            _running = false;
        }

        // She returns next to her owner; while her owner is not here the return waits.
        private static bool Respawn(RespawnData d)
        {
            Player owner = null;
            // The owner is matched by player ID as a string; returning false keeps the entry, so
            // it is retried each second.
            foreach (Player p in Player.GetAllPlayers()) if (p.GetPlayerID().ToString() == d.OwnerId) owner = p;
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(d.PrefabName) : null;
            if (owner == null || prefab == null) return false;
            // Two metres in front of the owner and half a metre up.
            GameObject go = Object.Instantiate(prefab, owner.transform.position + owner.transform.forward * 2f + Vector3.up * 0.5f, Quaternion.identity);
            ZDO z = go.GetComponent<ZNetView>()?.GetZDO();
            // With no ZDO the body is destroyed and true is returned, so the entry is dropped
            // instead of retried.
            if (z == null) { Object.Destroy(go); return true; }
            z.Set(CompanionSetup.NameHash, d.Name);
            z.Set(CompanionSetup.OwnerHash, d.OwnerId);
            z.Set(CompanionSetup.AppearanceHash, d.AppearanceSerialized ?? "");
            z.Set(CompanionSetup.ActionModeHash, d.ActionMode);
            z.Set(CompanionSetup.ActionModeSchemaHash, d.ActionModeSchema);
            z.Set(CompanionSetup.FollowHash, d.Follow);
            z.Set(CompanionSetup.StayHomeHash, d.StayHome);
            z.Set(CompanionSetup.AutoPickupHash, d.AutoPickup);
            z.Set(CompanionSetup.WanderHash, d.Wander);
            z.Set(CompanionSetup.IsCommandableHash, d.IsCommandable ? 1 : 0);
            z.Set(CompanionSetup.FormationSlotHash, d.FormationSlot);
            if (!string.IsNullOrEmpty(d.SkillsSerialized)) z.Set(CompanionSkills.SkillsHash, d.SkillsSerialized);
            if (d.HasHomePos) { z.Set(CompanionSetup.HomePosHash, d.HomePos); z.Set(CompanionSetup.HomePosSetHash, true); }
            // Persistent, so the restored body stays in the world save.
            z.Persistent = true;
            SkaldSoul.Unpack(z, d.Soul ?? "");
            Character ch = go.GetComponent<Character>();
            if (ch != null) ch.m_name = d.Name;
            MarkTombstoneResolved(d.TombstoneId);
            CompanionsPlugin.Instance.StartCoroutine(SkaldSlots.RestoreSoon(go));
            SkaldReturnSave.Clear("she returned");
            CompanionsPlugin.Log.LogInfo("[Return] " + d.Name + " is back beside " + owner.GetPlayerName());
            if (owner == Player.m_localPlayer) owner.Message(MessageHud.MessageType.Center, SkaldWrap.Wrap(d.Name + " is back."));
            return true;
        }
    }
}
