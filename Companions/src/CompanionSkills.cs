/*
 * Stores skill levels as one text value in the ZDO, with no cached copy. Every query parses the
 * whole string, and every change rewrites it. On the owning peer, Update measures her movement
 * over 2-second windows and raises at most one skill per window through RaiseSkill. Progress,
 * GetSkillFactor and Summary read the stored levels back.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace Companions
{
    /// <summary>Her skill levels (0-100), kept in her ZDO as "HC_Skills" = "SkillType:level;...".</summary>
    public class CompanionSkills : MonoBehaviour
    {
        internal static readonly int SkillsHash = "HC_Skills".GetStableHashCode();

        private Dictionary<Skills.SkillType, float> Read()
        {
            var d = new Dictionary<Skills.SkillType, float>();
            ZDO z = GetComponent<ZNetView>()?.GetZDO();
            // An empty string splits into one empty part, which fails the checks and is skipped.
            // Malformed parts and unknown skill names are skipped too.
            foreach (string part in (z != null ? z.GetString(SkillsHash, "") : "").Split(';'))
            {
                string[] kv = part.Split(':');
                Skills.SkillType t; float v;
                // The invariant culture makes "12.5" parse the same on every machine. If a skill
                // appears twice, the later value wins.
                if (kv.Length == 2 && System.Enum.TryParse(kv[0], out t) && float.TryParse(kv[1], NumberStyles.Float, CultureInfo.InvariantCulture, out v)) d[t] = v;
            }
            return d;
        }

        private void Write(Dictionary<Skills.SkillType, float> d)
        {
            ZNetView nv = GetComponent<ZNetView>();
            if (nv == null || nv.GetZDO() == null) return;
            // Writing claims ownership first. With no ZDO, nothing is written.
            if (!nv.IsOwner()) nv.ClaimOwnership();
            var sb = new StringBuilder();
            // Levels are written with up to three decimals, so 12.3456 becomes "12.346". The
            // trailing ';' leaves an empty last part, which Read skips.
            foreach (var kv in d) sb.Append(kv.Key).Append(':').Append(kv.Value.ToString("0.###", CultureInfo.InvariantCulture)).Append(';');
            nv.GetZDO().Set(SkillsHash, sb.ToString());
        }

        /// <summary>The skill level, fractions included.</summary>
        internal float Progress(Skills.SkillType t) { float v; return Read().TryGetValue(t, out v) ? v : 0f; }

        /// <summary>
        /// The factor runs from 0 to 1; for example, level 50 gives 0.5.
        /// </summary>
        internal float GetSkillFactor(Skills.SkillType t) { return Progress(t) / 100f; }

        /// <summary>Practice raises a skill by a tenth of the amount, up to 100.</summary>
        internal void RaiseSkill(Skills.SkillType t, float amount)
        {
            var d = Read();
            float v; d.TryGetValue(t, out v);
            // Example: level 10 plus amount 0.5 becomes 10.05. The result never goes above 100.
            d[t] = Mathf.Min(100f, v + amount * 0.1f);
            Write(d);
        }

        private Vector3 _last;
        private float _moved, _tick;

        /// <summary>Doing the thing raises its skill, as her jump raises Jump: every 2 s she spends swimming, sneaking
        /// along or running adds 0.5 to that skill.</summary>
        private void Update()
        {
            ZNetView nv = GetComponent<ZNetView>();
            // Only the ZDO owner measures and raises skills, so two peers never count the same
            // movement.
            if (nv == null || nv.GetZDO() == null || !nv.IsOwner()) return;
            _moved += Vector3.Distance(transform.position, _last);
            _last = transform.position;
            _tick += Time.deltaTime;
            if (_tick < 2f) return;
            // Speed is the distance covered per second over the window; for example, 9 m in 2.0 s
            // gives 4.5 m/s.
            float speed = _moved / _tick;
            _tick = _moved = 0f;
            CompanionAI ai = GetComponent<CompanionAI>();
            // The checks run in order, so only the first match counts: swimming, then moving while
            // crouched, then a speed inside the running band (above WalkSpeed + 0.5 and below
            // RunSpeed + 1).
            if (GetComponent<Character>().IsSwimming()) RaiseSkill(Skills.SkillType.Swim, 0.5f);
            else if (ai != null && ai.IsCrouching && speed > 0.5f) RaiseSkill(Skills.SkillType.Sneak, 0.5f);
            else if (speed > CompanionAI.WalkSpeed + 0.5f && speed < CompanionAI.RunSpeed + 1f) RaiseSkill(Skills.SkillType.Run, 0.5f);
        }

        /// <summary>Her best skills, at most max of them: "Swords 12, Bows 5".</summary>
        internal string Summary(int max)
        {
            var list = new List<KeyValuePair<Skills.SkillType, float>>(Read());
            // The list is sorted from highest level to lowest.
            list.Sort((a, b) => b.Value.CompareTo(a.Value));
            var parts = new List<string>();
            // Skills below 1 are left out, and levels are floored, so 12.9 shows as 12.
            foreach (var kv in list) if (parts.Count < max && kv.Value >= 1f) parts.Add(kv.Key + " " + Mathf.FloorToInt(kv.Value));
            return parts.Count > 0 ? string.Join(", ", parts.ToArray()) : "all still at 0";
        }
    }
}
