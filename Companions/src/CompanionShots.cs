/*
 * Learns, per companion and per creature type, how far away she should stand when shooting with a
 * bow. Fired queues each shot at a creature this client owns, the RPC_Damage postfix marks a
 * queued shot as hit through Hit, and Resolve, run at the start of every Range call, turns hit or
 * four-second-old shots into history. Every fifth resolved shot for a type may move the learned
 * distance by 5 m, and the table is then written into the companion's ZDO string. Tables are
 * parsed from the ZDO once per ZDOID, and after that the cache is edited in place and saved back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace Companions
{
    internal static class SkaldShots
    {
        internal static readonly int Hash = "Skald_Shots".GetStableHashCode();

        // HIT-RATE PER TARGET TYPE, stored with the companion.
        // format per target: KEY,HIST,DIST;...
        //   HIST is the last hits (1) and misses (0), DIST the learned
        //   preferred shooting distance, -1 = not yet tuned
        sealed class Rec { public string Hist = ""; public float Dist = -1f; public int SinceAdjust; }
        /// <summary>
        /// Parsed tables by companion ZDOID; once an entry exists the ZDO string is not read again,
        /// so the cached dictionary is what Save writes back.
        /// </summary>
        private static readonly Dictionary<ZDOID, Dictionary<string, Rec>> _cache = new Dictionary<ZDOID, Dictionary<string, Rec>>();

        private static string Key(Character t)
        {
            // '$enemy_greyling' becomes 'greyling', so all creatures sharing a name token share
            // one record.
            return t.m_name.Replace("$enemy_", "");
        }
        private static ZDO ZdoOf(CompanionSetup c) { var zz = c.GetComponent<ZNetView>(); return zz != null ? zz.GetZDO() : null; }

        private static Dictionary<string, Rec> Load(CompanionSetup c)
        {
            var z = ZdoOf(c);
            if (z == null) return null;
            Dictionary<string, Rec> outs;
            if (_cache.TryGetValue(z.m_uid, out outs)) return outs;
            outs = new Dictionary<string, Rec>();
            try
            {
                string s = z.GetString(Hash, "");
                if (s.Length > 0) foreach (string part in s.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        string[] f = part.Split(',');
                        // Entries with fewer than three fields are skipped; an unparsable distance
                        // becomes -1, which Range treats as not yet tuned.
                        if (f.Length < 3) continue;
                        float d; outs[f[0]] = new Rec { Hist = f[1], Dist = float.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : -1f };
                    }
            }
            catch (Exception) { }
            _cache[z.m_uid] = outs;
            return outs;
        }
        private static void Save(CompanionSetup c, Dictionary<string, Rec> d)
        {
            var z = ZdoOf(c);
            if (z == null) return;
            var sb = new StringBuilder(); int n = 0;
            // Only the first 40 entries in dictionary order are written, and the rest stay only in
            // the cache. SinceAdjust is not written, so after a reload counting towards the next
            // adjustment starts at 0. '0.#' keeps 27.5 as '27.5' and writes 30.0 as '30'.
            foreach (var kv in d) { if (n++ >= 40) break; sb.Append(kv.Key).Append(',').Append(kv.Value.Hist).Append(',').Append(kv.Value.Dist.ToString("0.#", CultureInfo.InvariantCulture)).Append(';'); }
            z.Set(Hash, sb.ToString());
        }

        private static float Max() { return Mathf.Min(ModConfig.ShootRangeMax.Value, ModConfig.SightRange.Value); }

        // the distance a companion shoots from: her own learned value for this
        // creature, else the configured start - always within the allowed band
        internal static float Range(CompanionSetup c, Character t)
        {
            try
            {
                // Pending shots are settled only here, so learning advances only while Range keeps
                // being called.
                Resolve();
                // With ShootRange 40, ShootRangeMax 50 and SightRange 35, Max is 35 and the start
                // is 35.
                float start = Mathf.Clamp(ModConfig.ShootRange.Value, 15f, Max());
                if (!ModConfig.LearnShots.Value || c == null || t == null) return start;
                var d = Load(c); Rec r;
                return (d != null && d.TryGetValue(Key(t), out r) && r.Dist > 0f) ? Mathf.Clamp(r.Dist, 15f, Max()) : start;
            }
            catch (Exception) { return 30f; }
        }

        // one entry per shot, resolved a moment later from whether it hit
        private sealed class Shot { public CompanionSetup C; public Character T; public string Key; public float At; public bool Hit; }
        private static readonly List<Shot> _pending = new List<Shot>();

        internal static void Fired(CompanionSetup c, Character t)
        {
            try
            {
                if (c == null || t == null || t.IsPlayer()) return;
                // A shot is queued only when this client owns the target's network object; the key
                // is taken now, so the shot can still be recorded after the target is gone.
                var n = t.GetComponent<ZNetView>(); if (n == null || !n.IsValid() || !n.IsOwner()) return;
                _pending.Add(new Shot { C = c, T = t, Key = Key(t), At = Time.time });
                // At most 60 shots wait; beyond that the oldest is dropped without being recorded.
                if (_pending.Count > 60) _pending.RemoveAt(0);
            }
            catch (Exception) { }
        }
        internal static void Hit(Character victim, Character attacker)
        {
            for (int i = 0; i < _pending.Count; i++)
            {
                var s = _pending[i];
                // Shots already marked are skipped, so two arrows at the same creature need two
                // hits.
                if (s.Hit || s.T != victim || s.C == null) continue;
                // only a hit by her own character counts
                if (s.C.GetComponent<Character>() != attacker) continue;
                // Each damage event marks at most one open shot, the oldest matching one.
                s.Hit = true; return;
            }
        }
        // after the arrow has either hit or clearly missed: record and adjust
        private static void Resolve()
        {
            for (int i = _pending.Count - 1; i >= 0; i--)
            {
                var s = _pending[i];
                // A marked hit is recorded on the next pass; an unmarked shot counts as a miss
                // only once it is 4 s old.
                if (!s.Hit && Time.time - s.At < 4f) continue; // still in flight
                _pending.RemoveAt(i);
                if (s.C == null) continue;
                var d = Load(s.C); if (d == null) continue;
                Rec r; if (!d.TryGetValue(s.Key, out r)) { r = new Rec { Dist = Mathf.Clamp(ModConfig.ShootRange.Value, 15f, Max()) }; d[s.Key] = r; }
                if (r.Dist <= 0f) r.Dist = Mathf.Clamp(ModConfig.ShootRange.Value, 15f, Max());
                r.Hist += (s.Hit ? "1" : "0");
                // History keeps the last 10 results, newest at the end.
                if (r.Hist.Length > 10) r.Hist = r.Hist.Substring(r.Hist.Length - 10);
                r.SinceAdjust++;
                // adjust not on every shot - a single lucky or unlucky hit is noise
                if (ModConfig.LearnShots.Value && r.SinceAdjust >= 5 && r.Hist.Length >= 5)
                {
                    r.SinceAdjust = 0;
                    int h = 0; foreach (char ch in r.Hist) if (ch == '1') h++;
                    // History 0100100010 gives 3/10 = 0.30, below 0.40, so 30 m becomes 25 m; 7/10
                    // = 0.70 is not above 0.70 and keeps the distance.
                    float rate = (float)h / r.Hist.Length, was = r.Dist;
                    // closer when she misses a lot, a little further when she can hit well
                    if (rate < 0.40f) r.Dist = Mathf.Max(15f, r.Dist - 5f);
                    else if (rate > 0.70f) r.Dist = Mathf.Min(Max(), r.Dist + 5f);
                    CompanionsPlugin.Log.LogInfo("[Learn] " + SkaldSight.Name(s.C) + " vs " + s.Key + ": " + h + "/" + r.Hist.Length + " hits -> shooting from " + r.Dist.ToString("F0") + " m" + (Mathf.Abs(was - r.Dist) < 0.1f ? " (kept)" : " (was " + was.ToString("F0") + ")"));
                }
                // The table is saved after every recorded shot, whether or not the distance
                // changed.
                Save(s.C, d);
            }
        }
    }

    // a hit counts when the victim takes bow damage from a companion
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class SkaldShotsHitPatch
    {
        private static void Postfix(Character __instance, HitData hit)
        {
            try
            {
                // Only bow damage whose attacker carries a CompanionSetup is passed to Hit.
                if (hit == null || hit.m_skill != Skills.SkillType.Bows) return;
                Character a = hit.GetAttacker();
                if (a == null || a.GetComponent<CompanionSetup>() == null) return;
                SkaldShots.Hit(__instance, a);
            }
            catch (Exception) { }
        }
    }
}
