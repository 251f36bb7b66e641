using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace Companions
{
    /// <summary>
    /// Limits how often companions send their position and animation state over the
    /// network (the configured rate per second; other objects are untouched), and once a
    /// minute logs how big the local player's companion's network object is and what fills it.
    /// </summary>
    internal static class SkaldNet
    {
        /// <summary>
        /// Time before which Tick does nothing; 0 at load, so the first measurement runs on the
        /// first Tick.
        /// </summary>
        private static float _nextLog;
        /// <summary>
        /// The revision, time and object id from the previous measurement, which the next one
        /// compares against.
        /// </summary>
        private static uint _lastRev;
        private static float _lastRevAt;
        private static long _lastZid;

        /// <summary>
        /// Cached companion check, keyed by Unity instance id.
        /// </summary>
        private static readonly Dictionary<int, bool> _isComp = new Dictionary<int, bool>();
        /// <summary>
        /// Next allowed send time per instance id, one map for transform sends and one for
        /// animation sends, so each is limited on its own.
        /// </summary>
        private static readonly Dictionary<int, float> _nextTransform = new Dictionary<int, float>();
        private static readonly Dictionary<int, float> _nextAnimation = new Dictionary<int, float>();

        /// <summary>The named string fields that are measured in the log.</summary>
        private static readonly string[] StringKeys =
        {
            "HC_Skills", "HC_Appearance", "HC_Name", "HC_Owner", "HC_FarmZones",
            "HC_Food0", "HC_Food1", "HC_Food2",
            "Skald_Perms", "Skald_LifeStatus", "Skald_LastForage", "Skald_OwnerNick",
            "Skald_Shots", "Skald_Learned", "Skald_Brain", "Skald_Bandit", "Skald_Practice",
            "Skald_Duels", "Skald_KnownMat", "Skald_KnownSta", "Skald_KnownRec",
            "Skald_KnownNew", "Skald_Soul",
        };

        /// <summary>True if the component belongs to a companion (cached by instance id).</summary>
        internal static bool IsCompanion(Component c)
        {
            if (c == null)
            {
                return false;
            }

            var id = c.GetInstanceID();
            bool isComp;
            if (_isComp.TryGetValue(id, out isComp))
            {
                return isComp;
            }

            isComp = c.GetComponent<CompanionSetup>() != null;
            // Entries are never removed one by one, so past 4000 the whole cache is dropped and
            // rebuilt lazily.
            if (_isComp.Count > 4000)
            {
                _isComp.Clear();
            }
            _isComp[id] = isComp;
            return isComp;
        }

        private static float Step()
        {
            // Falls back to 4 per second while the config entry is not bound.
            var rate = ModConfig.NetUpdatesPerSecond != null ? ModConfig.NetUpdatesPerSecond.Value : 4f;
            // Zero or a negative rate turns the limit off; e.g. 4 per second gives a step of 0.25
            // s.
            return rate <= 0f ? 0f : 1f / rate;
        }

        /// <summary>True if this component may send now. Non-companions, and everything when the
        /// limit is off, always may; a companion may once per step.</summary>
        internal static bool Due(Dictionary<int, float> next, Component c)
        {
            var step = Step();
            if (step <= 0f || !IsCompanion(c))
            {
                return true;
            }

            var id = c.GetInstanceID();
            var now = Time.time;
            float n;
            // An id with no entry yet is always allowed, so a new companion's first send goes out.
            if (next.TryGetValue(id, out n) && now < n)
            {
                return false;
            }

            // The next slot counts from now, not from the missed slot, so skipped frames never
            // bunch up into a burst.
            next[id] = now + step;
            return true;
        }

        internal static bool DueTransform(Component c) { return Due(_nextTransform, c); }
        internal static bool DueAnimation(Component c) { return Due(_nextAnimation, c); }

        /// <summary>Once a minute: logs the size of the owner's companion's network object.</summary>
        internal static void Tick()
        {
            if (Time.time < _nextLog)
            {
                return;
            }
            // Set before the try, so a failed measurement also waits the full minute.
            _nextLog = Time.time + 60f;

            try
            {
                var p = Player.m_localPlayer;
                if (p == null)
                {
                    return;
                }

                // The local player's own loaded companion.
                var mine = SkaldCall.LoadedOwn(p);
                var z = mine != null ? mine.GetComponent<ZNetView>()?.GetZDO() : null;
                if (z == null)
                {
                    return;
                }

                var pkg = new ZPackage();
                // Total is the whole object's serialized size, named fields and everything else.
                z.Serialize(pkg);
                var total = pkg.Size();

                var rows = new List<KeyValuePair<string, int>>();
                foreach (var k in StringKeys)
                {
                    // Counted in UTF-8 bytes, not characters; missing or empty fields are left out
                    // of the list.
                    var n = Encoding.UTF8.GetByteCount(z.GetString(k, ""));
                    if (n > 0)
                    {
                        rows.Add(new KeyValuePair<string, int>(k, n));
                    }
                }

                var bag = z.GetByteArray(ZDOVars.s_items, null);
                if (bag != null && bag.Length > 0)
                {
                    rows.Add(new KeyValuePair<string, int>("bag", bag.Length));
                }

                // Largest first.
                rows.Sort((a, b) => b.Value.CompareTo(a.Value));

                var named = 0;
                var sb = new StringBuilder();
                foreach (var r in rows)
                {
                    named += r.Value;
                    sb.Append(r.Key).Append(' ').Append(r.Value).Append(", ");
                }

                // How often it is being rewritten, and roughly what that costs each
                // remote client: the whole object again every time it changes. Only when
                // it is the same object as last time and some time has passed.
                var rev = z.DataRevision;
                var txt = "";
                // The revision is unsigned, so a lower value than last time is skipped instead of
                // subtracted. E.g. 60 changes in 60 s on a 20480-byte object gives 1.0 times a
                // second and 20.0 KB/s.
                if (_lastZid == (long)z.m_uid.ID && rev >= _lastRev && Time.time > _lastRevAt)
                {
                    var perSec = (rev - _lastRev) / (Time.time - _lastRevAt);
                    txt = ", changed " + perSec.ToString("F1") + " times a second -> about "
                          + (perSec * total / 1024f).ToString("F1") + " KB/s to each player near her";
                }
                // The baseline is updated on every measurement, even when no rate could be
                // printed.
                _lastRev = rev;
                _lastRevAt = Time.time;
                _lastZid = z.m_uid.ID;

                CompanionsPlugin.Log.LogInfo("[Net] " + SkaldSight.Name(mine) + "'s network object: " + total
                    + " bytes (named parts " + named + ": " + sb.ToString().TrimEnd(' ', ',')
                    + "; the rest = the game's own body / animation / equipment values)" + txt
                    + "; send limit " + (Step() > 0f ? (1f / Step()).ToString("F0", CultureInfo.InvariantCulture) + " per second" : "off"));
            }
            catch (Exception e)
            {
                CompanionsPlugin.Log.LogWarning("[Net] measure: " + e.Message);
            }
        }
    }

    [HarmonyPatch(typeof(ZSyncTransform), "OwnerSync")]
    internal static class SkaldNetTransformPatch
    {
        /// <summary>
        /// Returning false skips this frame's OwnerSync for the companion.
        /// </summary>
        private static bool Prefix(ZSyncTransform __instance)
        {
            try
            {
                return SkaldNet.DueTransform(__instance);
            }
            catch (Exception)
            {
                return true;
            } // fail open
        }
    }

    [HarmonyPatch(typeof(ZSyncAnimation), "SyncParameters")]
    internal static class SkaldNetAnimationPatch
    {
        private static bool Prefix(ZSyncAnimation __instance, bool init)
        {
            try
            {
                // Returning false skips this frame's parameter sync.
                if (init)
                {
                    return true; // the initial full sync is never held back
                }

                var z = __instance.GetComponent<ZNetView>();
                if (z == null || !z.IsOwner())
                {
                    return true; // only the owner's sends are limited
                }

                return SkaldNet.DueAnimation(__instance);
            }
            catch (Exception)
            {
                return true;
            } // fail open
        }
    }
}
