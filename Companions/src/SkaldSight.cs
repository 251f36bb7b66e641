using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Companions
{
    internal static class SkaldSight
    {
        // spots a living enemy she can see, at most twice a second, and logs
        // each new sighting.

        // when she last searched
        internal static void NoteSearch(Character me) { if (me != null) _searchAt[me.GetInstanceID()] = Time.time; }
        /// <summary>
        /// This returns -1 when she has never searched.
        /// </summary>
        internal static float SinceSearch(Character me)
        {
            float at;
            return me != null && _searchAt.TryGetValue(me.GetInstanceID(), out at) ? Time.time - at : -1f;
        }
        private static readonly Dictionary<int, float> _searchAt = new Dictionary<int, float>();

        internal static string Name(CompanionSetup c)
        {
            try
            {
                var z = c.GetComponent<ZNetView>();
                string n = z != null && z.GetZDO() != null ? z.GetZDO().GetString(CompanionSetup.NameHash, "") : "";
                return n.Length > 0 ? n : "companion";
            }
            catch (Exception) { return "companion"; }
        }

        // may she go looking: not in stances 1 and 3, and only when she has a bow
        internal static bool Active(CompanionSetup c, Character me)
        {
            if (c == null || me == null) return false;
            int st = c.GetCombatStance();
            if (st == 3 || st == 1) return false;
            return SkaldLoadout.BestBow(c.GetComponent<Humanoid>()) != null;
        }

        // LOS mask, built once on first use (GetMask is a string lookup)
        private static int _mask = -1;
        private static readonly Dictionary<int, float> _nextScan = new Dictionary<int, float>();
        private static readonly Dictionary<int, Character> _last = new Dictionary<int, Character>();
        private static readonly Dictionary<int, int> _told = new Dictionary<int, int>();

        // the best enemy in sight: one that targets her or you comes first,
        // then flying ones, then the nearest within idle range. Seen when the
        // line to its centre or to its top point is clear. Deer, hares and
        // chickens are ignored.
        internal static Character Find(CompanionSetup c, Character me)
        {
            try
            {
                int id = me.GetInstanceID();
                float nxt;
                // Within 0.5 s of the last scan, the previous pick is returned, or null if it has
                // died since.
                if (_nextScan.TryGetValue(id, out nxt) && Time.time < nxt)
                { Character cached; _last.TryGetValue(id, out cached); return cached != null && !cached.IsDead() ? cached : null; }
                _nextScan[id] = Time.time + 0.5f;
                if (_mask == -1) _mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "viewblock");
                var player = Player.m_localPlayer;
                float sight = ModConfig.SightRange.Value, idle = ModConfig.IdleFightRange.Value;
                var eye = me.GetEyePoint();
                Character best = null; float bestScore = float.MaxValue;
                string bestWhy = "";

                foreach (Character t in Character.GetAllCharacters())
                {
                    // Self, dead characters, players, tamed creatures, other companions and
                    // non-enemies are never picked.
                    if (t == null || t == me || t.IsDead() || t.IsPlayer() || t.IsTamed()) continue;
                    if (t.GetComponent<CompanionSetup>() != null) continue;
                    if (!BaseAI.IsEnemy(me, t)) continue;
                    string pref = t.gameObject.name;
                    // These are prefix matches, so every prefab whose name starts with these words
                    // is skipped too.
                    if (pref.StartsWith("Deer") || pref.StartsWith("Hare") || pref.StartsWith("Chicken")) continue;
                    float d = Vector3.Distance(me.transform.position, t.transform.position);
                    if (d > sight) continue;
                    // a creature that has an eye on her or on the owner is
                    // pursued however far off it is, and a flying one always counts
                    var bai = t.GetBaseAI();
                    var tgt = bai != null ? bai.GetTargetCreature() : null;
                    bool aggro = tgt != null && (tgt == me || (player != null && tgt == player));
                    bool fly = t.IsFlying();
                    if (!aggro && !fly && d > idle) continue;
                    // Linecast returns true when something blocks the line, so the target is seen
                    // if either line is clear.
                    bool los = !Physics.Linecast(eye, t.GetCenterPoint(), _mask) || !Physics.Linecast(eye, t.GetTopPoint(), _mask);
                    if (!los) continue;
                    // aggro all first, then flying, then nearest sight
                    float score = d - (aggro ? 1000f : 0f) - (fly ? 500f : 0f);
                    // The strict less-than keeps the earlier creature on a tie.
                    if (score < bestScore) { bestScore = score; best = t; bestWhy = aggro ? ("after " + (tgt == me ? "her" : "you")) : (fly ? "flying" : "idle"); }
                }

                // A null pick is cached as well, so calls within the next 0.5 s also return null.
                _last[id] = best;
                if (best != null)
                {
                    int tid = best.GetInstanceID();
                    int prev;
                    // A sighting is logged only when the pick differs from the last one logged.
                    // Losing the same target and finding it again is not logged twice.
                    if (!_told.TryGetValue(id, out prev) || prev != tid)
                    {
                        _told[id] = tid;
                        CompanionsPlugin.Log.LogInfo("[Sight] " + Name(c) + " spotted " + best.m_name.Replace("$enemy_", "") + " " + Vector3.Distance(me.transform.position, best.transform.position).ToString("F0") + " m (" + bestWhy + ")");
                    }
                }
                return best;
            }
            catch (Exception) { return null; }
        }
    }
}
