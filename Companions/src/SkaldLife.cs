using System;
using System.Collections.Generic;
using UnityEngine;

namespace Companions
{
    /// <summary>
    /// "Live Your Life" - the default behaviour. The Skald looks at what it knows how to do, what the
    /// owner cares about (their own gathering) and its own state, and picks the most useful thing;
    /// it switches when something better beats what it's doing. A direct order from the owner turns it off.
    /// </summary>
    internal static class SkaldLife
    {
        internal static readonly int OnHash = StringExtensionMethods.GetStableHashCode("Skald_LifeOn");
        internal static readonly int JobsHash = StringExtensionMethods.GetStableHashCode("Skald_LifeJobs");
        internal static readonly int NightHash = StringExtensionMethods.GetStableHashCode("Skald_LifeNight");
        internal static readonly int StatusHash = StringExtensionMethods.GetStableHashCode("Skald_LifeStatus");

        /// <summary>
        /// Mask bit for a mode, e.g. mode 17 gives 131072. Modes must stay in 0..30 to fit a
        /// positive int mask.
        /// </summary>
        internal static int Bit(int mode) { return 1 << mode; }

        internal static bool On(ZDO z)
        {
            return z != null && z.GetBool(OnHash, false);
        }

        internal static int Allowed(ZDO z)
        {
            // With nothing stored, the mask is 2|4|32 = 38: Wood, Stone and Forage.
            return z == null ? 0 : z.GetInt(JobsHash, Bit(1) | Bit(2) | Bit(5));
        }

        internal static bool NightRest(ZDO z)
        {
            // A null ZDO, or one where the key was never set, counts as night rest on.
            return z == null || z.GetBool(NightHash, true);
        }

        internal static string Status(ZDO z)
        {
            return z == null ? "" : z.GetString(StatusHash, "");
        }

        /// <summary>Which tool a mode needs but it isn't carrying (null = it has it).</summary>
        internal static string MissingTool(CompanionSetup c, int mode)
        {
            Inventory inv = c.GetComponent<Humanoid>()?.GetInventory();
            // With no inventory, every tool counts as carried, so no job is blocked.
            if (inv == null) return null;
            bool axe = false, pick = false, rod = false;
            foreach (ItemDrop.ItemData it in inv.GetAllItems())
            {
                if (it?.m_shared == null) continue;
                Skills.SkillType sk = it.m_shared.m_skillType;
                if (sk == Skills.SkillType.Axes) axe = true;
                if (sk == Skills.SkillType.Pickaxes) pick = true;
                if (it.m_shared.m_name.ToLowerInvariant().Contains("fishingrod")) rod = true;
            }
            // Only modes 1, 2, 3 and 9 ever need a tool. The one tool named is the one that mode
            // needs.
            if (mode == 1 && !axe) return "axe";
            if ((mode == 2 || mode == 3) && !pick) return "pickaxe";
            if (mode == 9 && !rod) return "fishing rod";
            return null;
        }

        /// <summary>One job. Gather = the key for what it yields in the owner's gathering shares (null for non-resources);
        /// Food = it can fill the hunger slot.</summary>
        internal struct Job
        {
            public int Mode;
            public string Name;
            public string Gather;
            public bool Food;
            public bool Harvest;   // a resource-gathering job
        }

        // Everything the Skald can do (8 = Tend farm; 17 = Cook; 6 = Smelt).
        internal static readonly Job[] Jobs = new Job[]
        {
            new Job { Mode = 1, Name = "Wood", Gather = "wood", Harvest = true },
            new Job { Mode = 2, Name = "Stone", Gather = "stone", Harvest = true },
            new Job { Mode = 3, Name = "Ore", Gather = "ore", Harvest = true },
            new Job { Mode = 5, Name = "Forage", Gather = "forage", Food = true, Harvest = true },
            new Job { Mode = 7, Name = "Hunt", Gather = "hunt", Food = true },
            new Job { Mode = 9, Name = "Fish", Gather = "fish", Food = true },
            new Job { Mode = 8, Name = "Farm", Gather = "farm" },
            new Job { Mode = 17, Name = "Cook" },
            new Job { Mode = 6, Name = "Smelt" },
        };

        private static float _next;
        private static readonly Dictionary<long, State> _states = new Dictionary<long, State>();

        private sealed class State
        {
            public float Since; public int Mode = -1;
            public float IdleSince = -1f;                                  // when the current job found nothing
            public readonly Dictionary<int, float> UsedUntil = new Dictionary<int, float>();  // mode -> time
            public readonly Dictionary<int, float> LastRan = new Dictionary<int, float>();    // mode -> time it last ran
            public float ToolCue = -999f;                // last time it asked for a missing tool
            public int StartCount = -1;                  // collect count when the current job started
        }

        internal static void SetOn(CompanionSetup c, ZDO z, bool on)
        {
            if (c == null || z == null) return;
            ZNetView view = c.GetComponent<ZNetView>();
            // Takes ownership of the ZDO before writing to it.
            if (view != null && !view.IsOwner()) view.ClaimOwnership();
            z.Set(OnHash, on);
            // Drop the cached state so timers and rates of the old session don't carry over.
            _states.Remove(z.m_uid.ID);
            if (on)
            {
                if (c.GetWander()) c.SetWander(false);
                // If no home is set, where it stands now becomes home.
                if (!c.HasHomePosition()) c.SetHomePosition(c.transform.position);
                c.SetFollow(false);
                c.SetStayHome(true);
                z.Set(StatusHash, "starting");
                CompanionsPlugin.Log.LogInfo("[Life] ON - jobs " + JobList(Allowed(z)) + ", home " + c.GetHomePosition().ToString("F0") + ", night rest " + (NightRest(z) ? "on" : "off"));
            }
            else
            {
                SkaldCommands.SetMode(c, z, CompanionActionMode.Follow);
                c.SetStayHome(false);
                c.SetFollow(true);
                z.Set(StatusHash, "");
                SkaldHome.ForgetSeen(z);
                CompanionsPlugin.Log.LogInfo("[Life] OFF - following the owner again");
            }
        }

        /// <summary>The owner gave a direct order - drop out of Live Your Life.</summary>
        internal static void OwnerTookOver(CompanionSetup c, ZDO z, string what)
        {
            // Does nothing unless Life is on.
            if (z == null || !On(z)) return;
            ZNetView view = c.GetComponent<ZNetView>();
            if (view != null && !view.IsOwner()) view.ClaimOwnership();
            z.Set(OnHash, false);
            z.Set(StatusHash, "");
            SkaldHome.ForgetSeen(z);
            _states.Remove(z.m_uid.ID);
            CompanionsPlugin.Log.LogInfo("[Life] OFF - you gave an order (" + what + ")");
            Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, SkaldWrap.Wrap("Live Your Life is off - doing what you said."));
        }

        internal static string JobList(int mask)
        {
            var sb = new System.Text.StringBuilder();
            foreach (Job j in Jobs)
                if ((mask & Bit(j.Mode)) != 0) sb.Append(sb.Length > 0 ? ", " : "").Append(j.Name);
            return sb.Length > 0 ? sb.ToString() : "none";
        }

        internal static string NameOfMode(int mode) { return NameOf(mode); }

        private static string NameOf(int mode)
        {
            foreach (Job j in Jobs) if (j.Mode == mode) return j.Name;
            // Mode 0 is named Rest. Any other unlisted mode reads "mode N".
            return mode == 0 ? "Rest" : "mode " + mode;
        }

        /// <summary>True when the Skald can't eat anything - pulls it toward a food source.</summary>
        private static bool Hungry(CompanionSetup c)
        {
            CompanionFood food = c.GetComponent<CompanionFood>();
            if (food == null) return false;
            for (int i = 0; i < CompanionFood.MaxFoodSlots; i++)
                try { if (food.GetFood(i).IsActive) return false; } catch { }
            Inventory inv = c.GetComponent<Humanoid>()?.GetInventory();
            if (inv != null)
                foreach (ItemDrop.ItemData it in inv.GetAllItems())
                    if (CompanionFood.IsFood(it)) return false;
            return true;
        }

        internal static void Tick()
        {
            // One shared throttle, so all companions are evaluated together at most every 5 s.
            if (Time.time < _next) return;
            _next = Time.time + 5f;
            // Announcements go to the local player, so nothing runs without one.
            if (Player.m_localPlayer == null) return;
            foreach (CompanionSetup c in CompanionSetup.AllCompanions)
            {
                try
                {
                    // Only companions whose ZDO this client owns, and with Life on, are driven
                    // here.
                    if (c == null || !SkaldTrace.Own(c, out ZDO z) || !On(z)) continue;
                    Character ch = c.GetComponent<Character>();
                    if (ch == null || ch.IsDead()) continue;
                    SkaldHome.Tick(c, z);
                    Decide(c, z);
                }
                catch (Exception e) { SkaldGuard.Fail("Life", e); }
            }
        }

        private static void Decide(CompanionSetup c, ZDO z)
        {
            long id = z.m_uid.ID;
            State st;
            // Per-companion memory is keyed by ZDO id and held only in memory. Turning Life on or
            // off, or an owner order, discards it.
            if (!_states.TryGetValue(id, out st)) { st = new State(); _states[id] = st; }
            // The mode can be changed outside this class. When it differs from st.Mode, the idle
            // check and the one-minute hold are skipped.
            int cur = z.GetInt(CompanionSetup.ActionModeHash, 0);

            CompanionCombatAI combat = c.GetComponent<CompanionCombatAI>();
            // While fighting, nothing else is evaluated, and job timers are left as they are.
            if (combat != null && combat.IsEngaged) { SetStatus(z, "fighting"); return; }

            // keep it near home no matter what it's doing
            if (!c.GetStayHome() && c.HasHomePosition()) c.SetStayHome(true);

            float now = Time.time;
            // Is the current job actually producing anything? If its controller has found nothing for 30 s,
            // that job is set aside for 5 minutes and automatic selection moves on to something else.
            // Harvest jobs ask the harvest controller; hunting asks the hunt controller.
            if (cur == st.Mode && cur != 0)
            {
                bool idle = false;
                // Only harvest modes and hunting can be judged idle. Farm, cook, smelt and fish
                // never are.
                if (cur == 1 || cur == 2 || cur == 3 || cur == 5)
                {
                    HarvestController hc = c.GetComponent<HarvestController>();
                    idle = hc != null && hc.SkaldIdle;
                }
                else if (cur == 7)
                {
                    HuntController hunt = c.GetComponent<HuntController>();
                    idle = hunt != null && !hunt.SkaldIsHunting;
                }
                if (idle) { if (st.IdleSince < 0f) st.IdleSince = now; }
                else st.IdleSince = -1f;
                // Example: idle first seen at 100 s, checked at 135 s: 35 > 30, so the job is set
                // aside until 435 s.
                if (st.IdleSince > 0f && now - st.IdleSince > 30f)
                {
                    st.UsedUntil[cur] = now + 300f;
                    CompanionsPlugin.Log.LogInfo("[Life] " + NameOf(cur) + ": nothing found for 30 s - trying something else (back to it in 5 min)");
                    st.IdleSince = -1f;
                }
            }

            // Night: unless she's set to keep working, rest at home
            if (NightRest(z) && EnvMan.instance != null && EnvMan.IsNight())
            {
                // Switching to rest still records the finished job's rotation time and rate.
                if (cur != 0) Switch(c, z, st, 0, "night - resting at home", "It's getting dark - I'll rest at home.");
                SetStatus(z, "resting (night)");
                return;
            }

            int allowed = Allowed(z);
            // An empty mask leaves whatever mode is running untouched.
            if (allowed == 0) { SetStatus(z, "no jobs ticked"); return; }

            bool hungry = Hungry(c);
            // The owner's work, by kind.
            Dictionary<string, float> shares = SkaldLearn.GatherShares(z);
            // What the Skald's work makes per minute of actually working, relative to the best of its jobs
            // (up to 30 points); plus a small nudge for a job it has no rate for yet,
            // and +15 for carrying through on what it's doing.
            Dictionary<int, float> mastery = SkaldMind.Bandit(z);
            float best = 0f;
            // Rates are scaled against the best one. Max(0.1, best) keeps the divisor above zero.
            foreach (float m in mastery.Values) best = Mathf.Max(best, m);
            int pick = -1;
            // Every scored job starts at 50, so any job that isn't skipped beats this and sets
            // pick.
            float bestScore = -999f;
            string bestWhy = "";
            int curBonus = -1;
            float curScore = -999f;
            var breakdown = new System.Text.StringBuilder();
            var missing = new List<string>();                          // tools a job needs but it isn't carrying
            foreach (Job j in Jobs)
            {
                if ((allowed & Bit(j.Mode)) == 0) continue;
                float until;
                // A set-aside or toolless job gets no score at all and can't be picked.
                if (st.UsedUntil.TryGetValue(j.Mode, out until) && now < until) { breakdown.Append(j.Name + "(used up) "); continue; }
                string tool = MissingTool(c, j.Mode);
                if (tool != null) { breakdown.Append(j.Name + "(no " + tool + ") "); missing.Add(tool); continue; }
                float sc = 50f; string why = "";
                float share;
                if (j.Gather != null && shares.TryGetValue(j.Gather, out share) && share > 0f)
                { sc += 30f * share; why += "you gather it " + (share * 100f).ToString("F0") + "% of the time; "; }
                if (hungry && j.Food) { sc += 40f; why += "hungry; "; }
                if (j.Mode == 17 && SkaldStationCook.HasRawFood(c.GetComponent<Humanoid>()))
                { sc += hungry ? 45f : 25f; why += "raw food in the bag to cook; "; }
                float rate;
                // Example: best 6/min. A job at 3/min adds 15, and one at 6/min adds 30.
                if (mastery.Count > 0 && mastery.TryGetValue(j.Mode, out rate)) { sc += 30f * (rate / Mathf.Max(0.1f, best)); why += string.Format("makes {0:F1}/min; ", rate); }
                else if (j.Harvest || j.Mode == 7 || j.Mode == 9) sc += 8f;   // nothing learned yet - a small nudge to try it once
                float t;
                // A job that never ran is treated as run 10 min ago, which already reaches the
                // 20-point cap.
                float ranAt = st.LastRan.TryGetValue(j.Mode, out t) ? t : -600f;
                // 2 points per idle minute, capped at 20. Example: ran 4 min ago adds 8.
                sc += Mathf.Clamp((now - ranAt) / 60f * 2f, 0f, 20f);        // rotation: what it hasn't done in a while climbs
                // Harvest and hunt jobs may run 360 s before handing on. All others get 240 s.
                if (j.Mode == cur && cur == st.Mode) { float run = now - st.Since; bool shortTurn = !(j.Harvest || j.Mode == 7);
                    // Going from +15 to -30 is a 45-point swing. The check ignores tools, so the
                    // job may still win if the other jobs lack them.
                    if (run > (shortTurn ? 240f : 360f) && Others(allowed, j.Mode, st, now)) { sc -= 30f; why += "been at it a while; "; }   // hand it on rather than going on and on
                    else sc += 15f;
                    // Kept only so the log can show what the winner beat.
                    curBonus = j.Mode; curScore = sc; }
                breakdown.Append(j.Name).Append('(').Append(sc.ToString("F0")).Append(") ");
                // Strict '>' means a tie goes to the job listed first in Jobs.
                if (sc > bestScore) { bestScore = sc; pick = j.Mode; bestWhy = why.TrimEnd(' ', ';'); }
            }

            if (pick < 0)
            {
                // The tool request repeats at most every 300 s. The -999 start lets the first one
                // fire at once.
                if (missing.Count > 0 && now - st.ToolCue > 300f)
                {
                    st.ToolCue = now;
                    // The set merges duplicates, e.g. Stone and Ore both asking for a pickaxe.
                    string need = string.Join(" and a ", new HashSet<string>(missing));
                    string cname = z.GetString(CompanionSetup.NameHash, "");
                    CompanionsPlugin.Log.LogInfo("[Life] can't work - needs a " + need + " | all: " + breakdown.ToString().Trim());
                    Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, SkaldWrap.Wrap((cname.Length > 0 ? cname + ": " : "") + "I need a " + need + " for the jobs you gave me."));
                }
                if (cur != 0) Switch(c, z, st, 0, "every ticked job is used up for now", "Nothing left to do nearby - I'll rest a while.");
                SetStatus(z, "resting (jobs used up)");
                return;
            }
            // Already on the best job: only the status text is refreshed.
            if (pick == cur && cur == st.Mode) { SetStatus(z, NameOf(cur) + (bestWhy.Length > 0 ? " - " + bestWhy : "")); return; }
            // Stick with the current job about a minute to let it gather a little - unless she's hungry
            // and the current job doesn't bring food - or it was just set aside, so a new job is chosen this tick.
            if (cur == st.Mode && cur != 0 && now - st.Since < 60f && !(st.UsedUntil.TryGetValue(cur, out float aside) && now < aside))
            {
                // The hold returns without updating the status text.
                if (!hungry || IsFood(cur)) return;
            }
            string reason = string.Format("{0} ({1:F0})", NameOf(pick), bestScore) + (curBonus >= 0 ? string.Format(" over {0} ({1:F0})", NameOf(curBonus), curScore) : "") + (bestWhy.Length > 0 ? ": " + bestWhy : "") + " | all: " + breakdown.ToString().Trim();
            Switch(c, z, st, pick, reason, Line(pick, hungry));
            SetStatus(z, NameOf(pick) + (bestWhy.Length > 0 ? " - " + bestWhy : ""));
        }

        private static bool IsFood(int mode) { foreach (Job j in Jobs) if (j.Mode == mode) return j.Food; return false; }

        /// <summary>Is there anything else she could usefully be doing right now (one worth giving a turn to)?</summary>
        private static bool Others(int mask, int mode, State st, float now)
        {
            foreach (Job j in Jobs)
                if (j.Mode != mode && (mask & Bit(j.Mode)) != 0)
                {
                    float until;
                    // Counts any allowed job not set aside, whether or not its tool is carried.
                    if (!st.UsedUntil.TryGetValue(j.Mode, out until) || now >= until) return true;
                }
            return false;
        }

        private static string Line(int mode, bool hungry)
        {
            if (hungry && IsFood(mode)) return mode == 7 ? "I'm hungry - going hunting." : mode == 5 ? "I'm hungry - going foraging." : "I'm hungry - going fishing.";
            switch (mode)
            {
                case 1: return "Going for wood.";
                case 2: return "Going to gather stone.";
                case 3: return "Going to mine some ore.";
                case 5: return "Going foraging.";
                case 7: return "Going hunting.";
                case 8: return "Tending the farm.";
                case 9: return "Going fishing.";
                case 17: return "Time to cook.";
                case 6: return "Tending the smelter.";
            }
            return "";
        }

        private static void Switch(CompanionSetup c, ZDO z, State st, int mode, string why, string line)
        {
            int was = z.GetInt(CompanionSetup.ActionModeHash, 0);
            // Rest (0) and the initial -1 are neither rotated nor rated.
            if (st.Mode > 0)
            {
                st.LastRan[st.Mode] = Time.time;                   // for the rotation
                // -1 only before the first switch, when no baseline count exists.
                if (st.StartCount >= 0)                            // what it picked up while on that job
                {
                    // Example: 12 items over 4 min is learned as 3/min. Runs under 30 s aren't
                    // learned.
                    float spent = (Time.time - st.Since) / 60f;
                    int got = SkaldMind.GatherCount(c);
                    if (spent >= 0.5f && st.Mode != 17 && st.Mode != 6 && st.Mode != 8)   // cook, smelt and farm aren't rated by what they collected
                        SkaldMind.LearnJob(z, st.Mode, Mathf.Max(0, got - st.StartCount) / spent, spent);
                }
            }
            // Baseline for rating the job that starts now.
            st.StartCount = SkaldMind.GatherCount(c);
            SkaldCommands.SetMode(c, z, mode);
            c.SetFollow(false);
            st.Mode = mode; st.Since = Time.time; st.IdleSince = -1f;
            CompanionsPlugin.Log.LogInfo("[Life] chose " + why + " (was " + NameOf(was) + ")");
            if (!string.IsNullOrEmpty(line))
            {
                string cname = z.GetString(CompanionSetup.NameHash, "");
                Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, SkaldWrap.Wrap((cname.Length > 0 ? cname + ": " : "") + line));
            }
        }

        private static void SetStatus(ZDO z, string s)
        {
            // Skips the write when nothing changed, so the ZDO isn't rewritten on every 5 s tick.
            if (z.GetString(StatusHash, "") != s) z.Set(StatusHash, s);
        }
    }
}
