using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
namespace Companions
{
    // =====================================================================
    // Skald Director (brain)
    //
    // One place evaluates the whole body and the daemon holds one overall
    // behaviour: Normal, or Survive (leave the water / stay out of it).
    // Mode transitions are logged with a diagnostic snapshot; entering
    // Survive drops the current jobs.
    // =====================================================================
    internal static class SkaldDirector
    {
        internal enum Mode
        {
            Normal,     // work, follow, combat - the body keeps its old behaviour
            Survive     // leave / stay out: do not personally enter water
        }

        internal sealed class State
        {
            public Mode Mode;
            public float Since;
            public float JobSwimTime;
            public float Limit;     // the swim bar limit that sent her out
            public string Reason = "";
        }

        /// <summary>
        /// Entries are keyed by Unity instance id and are never removed here; the first lookup
        /// creates a Normal state.
        /// </summary>
        private static readonly Dictionary<int, State> _states =
            new Dictionary<int, State>();

        internal static State Get(GameObject go)
        {
            int id = go.GetInstanceID();
            if (!_states.TryGetValue(id, out var s))
            {
                s = new State();
                _states[id] = s;
            }
            return s;
        }

        /// <summary>A shell calls this to pause its own per-frame loop while
        /// the daemon is in survival mode.</summary>
        internal static bool Suppressed(GameObject go)
        {
            State s;
            return go != null && _states.TryGetValue(go.GetInstanceID(), out s)
                && s.Mode == Mode.Survive;
        }

        internal static void Set(CompanionAI ai, Mode mode, string reason)
        {
            var st = Get(ai.gameObject);
            // Re-setting the current mode returns early, so there is no log line, no job abandon,
            // and Since keeps the time of the first entry.
            if (st.Mode == mode) return;
            Mode prev = st.Mode;
            st.Mode = mode;
            st.Reason = reason;
            st.Since = Time.time;

            // enter/leave log line: transition + a full diagnostic snapshot
            var stam = ai.GetComponent<CompanionStamina>();
            var ch = ai.GetComponent<Character>();
            CompanionsPlugin.Log.LogInfo(
                $"[Brain] {prev} -> {mode}: {reason}" +
                (stam != null ? $" | swim bar {stam.SwimBar:F0}/{stam.SwimBarMax:F0} stam {stam.Stamina:F0}/{stam.MaxStamina:F0}" : "") +
                (ch != null ? $" hp {ch.GetHealth():F0}/{ch.GetMaxHealth():F0}" : ""));

            // The abandon fires at mode entry only.
            if (mode == Mode.Survive) AbandonJobs(ai, reason);
        }

        /// <summary>Drop work in progress: withdraw the harvest target and
        /// notify the hunt controller of the mode change.</summary>
        internal static void AbandonJobs(CompanionAI ai, string why)
        {
            // A failure is logged and swallowed, so Set still completes the mode change.
            try
            {
                ai.GetComponent<HarvestController>()?.SkaldAbandonTarget(why);
                ai.GetComponent<HuntController>()?.NotifyActionModeChanged();
            }
            catch (Exception e)
            {
                CompanionsPlugin.Log.LogWarning($"[Brain] abandon jobs failed: {e.Message}");
            }
        }

        /// <summary>Is this spot actually wet (water surface clearly above
        /// ground)?</summary>
        internal static bool IsWet(Vector3 pos)
        {
            try
            {
                if (ZoneSystem.instance == null) return false;
                float ground = ZoneSystem.instance.GetGroundHeight(pos);
                float level = Floating.GetLiquidLevel(pos, 1f, LiquidType.Water);
                // A spot counts as wet only when the water surface is more than 0.9 above the
                // ground. Any exception reads as dry.
                return level > ground + 0.9f;
            }
            catch (Exception) { return false; }
        }

        internal static Player Owner(CompanionAI ai)
        {
            var nz = ai.GetComponent<ZNetView>();
            string owner = nz != null && nz.GetZDO() != null
                ? nz.GetZDO().GetString(CompanionSetup.OwnerHash, "")
                : "";
            // The owner is stored as a string. An empty or missing value means no owner, so the
            // owner-swims limit never applies.
            if (string.IsNullOrEmpty(owner)) return null;
            // The stored string is compared against the player id's decimal text.
            foreach (var p in Player.GetAllPlayers())
                if (p.GetPlayerID().ToString() == owner) return p;
            return null;
        }

        /// <summary>The mode rule in one place. True while the daemon must
        /// stop its own job and leave the water.</summary>
        internal static bool ShouldLeaveWater(CompanionAI ai, float dt,
                                              out string reason)
        {
            reason = null;
            var ch = ai.GetComponent<Character>();
            var stam = ai.GetComponent<CompanionStamina>();
            var sinfo = Get(ai.gameObject);
            if (ch == null || !ch.IsSwimming())
            {
                sinfo.JobSwimTime = 0f;
                // Out in Survive, she stays out till her swim bar is back over the limit that sent her out and her stamina is
                // back to half of her max + 1 (the rule below), so she can swim on.
                if (sinfo.Mode == Mode.Survive && stam != null && (stam.SwimFrac <= sinfo.Limit || stam.Stamina < stam.MaxStamina * 0.5f + 1f)) { reason = sinfo.Reason; return true; }
                return false;
            }

            bool working = false;
            var harvestC = ai.GetComponent<HarvestController>();
            if (harvestC != null && harvestC.IsActive) working = true;
            var huntC = ai.GetComponent<HuntController>();
            if (huntC != null && huntC.SkaldIsHunting) working = true;
            if (working)
            {
                sinfo.JobSwimTime += dt;
                // The timer grows only while a job runs and resets only on leaving the water. At
                // 60 fps (dt about 0.0167), the rule fires after roughly 120 working frames.
                if (sinfo.JobSwimTime > 2f)
                {
                    reason = "swimming while working - job target is in the water";
                    return true;
                }
            }

            // Without a stamina component, only the job-in-water rule can trigger.
            if (stam == null) return false;
            var owner = Owner(ai);
            // a swimming owner lowers the limit
            bool ownerSwims = owner != null && owner.IsSwimming();
            // Both conditions must hold. With the owner ashore, the limit is 40 %; with MaxStamina
            // 100, stamina must also be below 51. So a bar at 30 % with stamina 60 does not
            // trigger.
            float limit = ownerSwims ? 0.15f : 0.40f;
            if (stam.SwimFrac < limit && stam.Stamina < stam.MaxStamina * 0.5f + 1f)
            {
                reason = $"swim bar at {stam.SwimFrac * 100f:F0} % (limit {limit * 100f:F0} %"
                       + (ownerSwims ? ", owner is swimming" : "") + ")";
                sinfo.Limit = limit;
                return true;
            }
            // This is the fallback when the bar is fully spent. With MaxStamina 100, it needs
            // stamina below 25.
            if (stam.SwimBar <= 0f && stam.Stamina < stam.MaxStamina * 0.25f)
            {
                reason = "swim bar empty and stamina low";
                return true;
            }
            return false;
        }
    }

    // =====================================================================
    // Survival gate: while the daemon is in Survive mode, the Update and
    // LateUpdate loops of the worker controllers are skipped.
    // =====================================================================
    [HarmonyPatch]
    internal static class SkaldDirectorGate
    {
        /// <summary>The Update / LateUpdate methods of the worker controllers
        /// that pause while the daemon is in survival mode.</summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            var types = new[] { typeof(HarvestController), typeof(HuntController),
                typeof(FarmController), typeof(FishController), typeof(CookController),
                typeof(SmeltController), typeof(HomesteadController), typeof(RepairController) };
            foreach (var t in types)
                foreach (var m in new[] { "Update", "LateUpdate" })
                {
                    // The lookup matches parameterless Update or LateUpdate of any visibility and
                    // in any case. Types without such a method are simply not patched.
                    var mi = t.GetMethod(m, BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.IgnoreCase,
                        null, Type.EmptyTypes, null);
                    if (mi != null) yield return mi;
                }
        }
        private static bool Prefix(Component __instance)
        {
            // A Harmony prefix returning false skips the original method, so the controller's
            // frame loop is paused while in Survive.
            return !SkaldDirector.Suppressed(__instance.gameObject);
        }
    }
}
