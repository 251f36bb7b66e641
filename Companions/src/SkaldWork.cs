using System;
using UnityEngine;

namespace Companions
{
    /// <summary>
    /// What the job controllers share: where she looks for work (around her home while she stays home, else around
    /// her), the nearest thing to work there, the walk to it, her tools, and carrying what the work left lying.
    /// </summary>
    internal static class SkaldWork
    {
        internal const float Reach = 2.4f;

        internal static Vector3 Center(CompanionSetup c) { return c.GetStayHome() && c.HasHomePosition() ? c.GetHomePosition() : c.transform.position; }

        /// <summary>Her home radius (10-60 m) while she stays home, else 40 m around her.</summary>
        internal static float Range(CompanionSetup c) { return c.GetStayHome() && c.HasHomePosition() ? Mathf.Clamp(c.GetHomeRadius(), 10f, 60f) : 40f; }

        /// <summary>The one nearest to her, within range of her work centre, that ok accepts.</summary>
        internal static T Nearest<T>(CompanionSetup c, Func<T, bool> ok) where T : Component
        {
            Vector3 center = Center(c);
            float r = Range(c), best = float.MaxValue;
            T found = null;
            foreach (T t in UnityEngine.Object.FindObjectsOfType<T>())
            {
                if (t == null || Vector3.Distance(center, t.transform.position) > r || !ok(t)) continue;
                float d = Vector3.Distance(c.transform.position, t.transform.position);
                if (d < best) { best = d; found = t; }
            }
            return found;
        }

        /// <summary>One step towards pos (running past 10 m); true once she stands within reach, facing it. A point she
        /// was sent to (out of a falling tree's way, to bed) comes first.</summary>
        internal static bool Walk(CompanionAI ai, float dt, Vector3 pos, float reach = Reach)
        {
            if (ai.PendingMoveTarget.HasValue) return false;
            float d = Vector3.Distance(ai.transform.position, pos);
            if (d <= reach) { ai.StopMoving(); ai.LookAtPoint(pos); return true; }
            ai.MoveToPoint(dt, pos, reach - 0.4f, d > 10f);
            return false;
        }

        /// <summary>Picks up into her bag the loose items within 5 m of at that want takes; how many she took.</summary>
        internal static int Collect(Humanoid h, Vector3 at, Func<ItemDrop, bool> want)
        {
            int n = 0;
            foreach (ItemDrop d in UnityEngine.Object.FindObjectsOfType<ItemDrop>())
            {
                if (d == null || d.m_itemData == null || Vector3.Distance(d.transform.position, at) > 5f || !want(d)) continue;
                int stack = d.m_itemData.m_stack;
                if (h.Pickup(d.gameObject, false, false)) n += stack;
            }
            return n;
        }

        /// <summary>Wood, stone, ore, forage, fish, hunt: what a gathering job brings home.</summary>
        internal static bool Gathered(ItemDrop d) { return SkaldLearn.GatherKind(d.m_itemData.m_shared.m_name) != null; }

        /// <summary>The first item in her bag for this skill (her axe, her pickaxe, her rod).</summary>
        internal static ItemDrop.ItemData Tool(Humanoid h, Skills.SkillType skill)
        {
            foreach (ItemDrop.ItemData it in h.GetInventory().GetAllItems())
                if (it?.m_shared != null && it.m_shared.m_skillType == skill) return it;
            return null;
        }

        /// <summary>Her ZDO, when this client moves her (its owner).</summary>
        internal static ZDO Mine(Component c)
        {
            ZNetView nv = c.GetComponent<ZNetView>();
            return nv != null && nv.GetZDO() != null && nv.IsOwner() && !c.GetComponent<Character>().IsDead() ? nv.GetZDO() : null;
        }

        internal static void Practise(Component c, Skills.SkillType skill) { c.GetComponent<CompanionSkills>()?.RaiseSkill(skill, 1f); }

        internal static float Factor(Component c, Skills.SkillType skill) { var s = c.GetComponent<CompanionSkills>(); return s != null ? s.GetSkillFactor(skill) : 0f; }

        internal static void Log(Component c, string job, string s) { CompanionsPlugin.Log.LogInfo("[" + job + "|" + c.GetComponent<Character>().m_name + "] " + s); }
    }
}
