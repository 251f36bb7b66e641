using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Companions
{
    // Whose things a companion may open.
    //
    // A chest is fair game if the companion's owner built it, or if it stands INSIDE an enabled
    // ward (PrivateArea) that the owner built or is permitted on. A chest the owner cannot access
    // (Container.CheckAccess) is never used, and outside such a ward a chest someone else built is
    // off limits.
    internal static class SkaldChestRule
    {
        /// <summary>
        /// Maps a chest instance ID to the last time a refusal for it was logged.
        /// </summary>
        static readonly Dictionary<int, float> _told = new Dictionary<int, float>();
        static float _hudAt = -999f;

        // the companion's OWNER (the player it works for) is the identity the rule asks about
        internal static long OwnerOf(UnityEngine.Component companion)
        {
            try
            {
                var z = companion ? companion.GetComponent<ZNetView>()?.GetZDO() : null;
                if (z != null && long.TryParse(z.GetString(CompanionSetup.OwnerHash, ""), out long owner) && owner != 0)
                    return owner;
            }
            catch (Exception) { /* ZDO unavailable - treated as no known owner */ }
            return Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0;
        }

        internal static bool CanUse(Container chest, UnityEngine.Component companion)
            => CanUse(chest, OwnerOf(companion), out _);

        /// <summary>
        /// The checks run in this order: CheckAccess first, then the chest's creator, then wards. A
        /// refusal from CheckAccess can't be overridden by authorship or a ward.
        /// </summary>
        internal static bool CanUse(Container chest, long pid, out string why)
        {
            why = "";
            try
            {
                if (chest == null) { why = "no chest"; return false; }

                if (pid == 0) { why = "owner unknown"; return Note(chest, false, why); }

                // private chest: nothing below can matter - CheckAccess gates every open
                if (!(bool)_chestAccess.Invoke(chest, new object[] { pid }))
                { why = "a private chest"; return Note(chest, false, why); }

                // built by you: yours by definition, no ward needed to say so
                var piece = chest.GetComponentInParent<Piece>();
                // This allowed path returns directly without going through Note. Only refusals are
                // logged.
                if (piece != null && piece.GetCreator() == pid) return true;

                var at = chest.transform.position;
                // A null list means no wards are known, and the refusal then reads as "someone
                // else's chest".
                var areas = _areas.GetValue(null) as IEnumerable;        // PrivateArea.m_allAreas (static)
                bool inside = false;
                if (areas != null)
                    foreach (var a in areas)
                    {
                        var w = a as PrivateArea;
                        if (w == null || !(bool)_enabled.Invoke(w, null)) continue;       // ward switched off
                        // A radius of 0 tests the chest's own position against the ward.
                        if (!(bool)_inside.Invoke(w, new object[] { at, 0f })) continue;  // PrivateArea.IsInside
                        // This is set before the permission test, so the refusal text can tell "in
                        // a ward, but not permitted" apart from "in no ward".
                        inside = true;
                        var wp = w.GetComponent<Piece>();
                        // When wards overlap, any single enabled ward the owner built or is
                        // permitted on is enough.
                        if ((wp != null && wp.GetCreator() == pid) || (bool)_permitted.Invoke(w, new object[] { pid })) return true;
                    }

                why = inside ? "inside a ward you are not permitted on" : "someone else's chest, not in a ward you are permitted on";
                return Note(chest, false, why);
            }
            catch (Exception e)
            {
                why = "check failed";
                CompanionsPlugin.Log.LogWarning($"[Chests] rule check failed ({e.GetType().Name}: {e.Message}) - chest skipped");
                return false;    // fail closed: never raid a chest the check could not prove mine
            }
        }

        /// <summary>
        /// Logs each chest at most once every 600 s, because scans repeat the same refusals. It
        /// always hands back ok unchanged.
        /// </summary>
        static bool Note(Container chest, bool ok, string why)
        {
            try
            {
                int id = chest.GetInstanceID();
                if (!_told.TryGetValue(id, out var t) || Time.time - t > 600f)
                {
                    _told[id] = Time.time;
                    var at = chest.transform.position;
                    CompanionsPlugin.Log.LogInfo($"[Chests] skipped {chest.m_name} at ({at.x:F0}, {at.z:F0}): {why}");
                }
            }
            catch (Exception) { /* logging only */ }
            return ok;
        }

        internal static void TellOwner(string why)
        {
            if (Time.time - _hudAt < 5f) return;     // a scan retries the same refusals, say it once
            _hudAt = Time.time;
            try
            {
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center,
                    $"Your companion only uses your own chests, or chests in a ward you are permitted on ({why}).", 0, null, false, true);
            }
            catch (Exception) { /* HUD unavailable */ }
        }

        // reflection for the non-public surface
        static readonly FieldInfo _areas = AccessTools.Field(typeof(PrivateArea), "m_allAreas");
        /// <summary>
        /// These are resolved once when the type is initialised. A member that does not resolve
        /// stays null, and its use in CanUse then throws into the catch, which refuses the chest.
        /// </summary>
        static readonly MethodInfo _enabled = AccessTools.Method(typeof(PrivateArea), "IsEnabled", null, null);
        static readonly MethodInfo _inside = AccessTools.Method(typeof(PrivateArea), "IsInside", new Type[] { typeof(Vector3), typeof(float) }, null);
        static readonly MethodInfo _permitted = AccessTools.Method(typeof(PrivateArea), "IsPermitted", new Type[] { typeof(long) }, null);
        static readonly MethodInfo _chestAccess = AccessTools.Method(typeof(Container), "CheckAccess", new Type[] { typeof(long) }, null);
    }
}
