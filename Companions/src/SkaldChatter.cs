/*
 * Turns changes in the owner's world into candidate remarks and lets at most one through per
 * spoken line. Watch, OnEnemyDied and OnOwnerBuilt detect changes and call Offer. Offer drops any
 * topic still inside its cooldown and queues the rest under a lock. Speak runs right after Watch
 * in each Tick: it expires stale entries, picks the highest priority, and passes it to
 * SkaldBrain.Remark only when every gate allows it. The edge-detection state lives in static
 * fields that carry over from one pass to the next. Every accepted event is also written to
 * SkaldMemory as a "saw" entry.
 */
using Companions;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Companions
{
    // The companion reacts to what the WORLD does, the way a friend riding along would say something
    // when something worth saying happens. Once a second it compares snapshots of the owner's
    // health/skills/location and offers an event when something is new. Every trigger has its own
    // cooldown and only the highest-priority single event gets through - this must feel like company,
    // not a notification feed.
    internal static class SkaldChatter
    {
        // Per-companion talkativeness, set from the card: 0 Quiet, 1 Normal, 2 Chatty.
        internal static readonly int ChattyHash = StringExtensionMethods.GetStableHashCode("Skald_Chatty");
        internal static readonly string[] ChattyNames = { "Quiet", "Normal", "Chatty" };
        /// <summary>
        /// A null ZDO or an unset key gives 1 (Normal), and a stored value outside the range is
        /// clamped, so 5 reads as 2.
        /// </summary>
        internal static int Chatty(ZDO z) => z != null ? Mathf.Clamp(z.GetInt(ChattyHash, 1), 0, 2) : 1;

        /// <summary>
        /// A queued remark: Pri ranks it, Topic keys its cooldown, and At is the real time it was
        /// queued, which Speak uses for expiry.
        /// </summary>
        private sealed class Ev { public string What; public int Pri; public string Topic; public float At; }
        private static readonly List<Ev> _pending = new List<Ev>();
        /// <summary>
        /// Guards _pending and _topicAt; Offer and Speak take it around every read or write of
        /// them.
        /// </summary>
        private static readonly object _lock = new object();
        private static readonly Dictionary<string, float> _topicAt = new Dictionary<string, float>();
        /// <summary>
        /// _next limits Tick to one pass per real second; _lastLine starts at -999 so the very
        /// first remark is not held back by the gap check.
        /// </summary>
        private static float _next, _lastLine = -999f;

        internal static string LastLine = "";          // what it just said, so it never repeats itself
        /// <summary>
        /// Uses realtimeSinceStartup, whereas LastOwnerHitAt is compared against Time.time.
        /// </summary>
        internal static float LastLineAt = -999f;

        // ---- new triggers: things the game throws at the world ----
        private static readonly Dictionary<long, float> _playerSeen = new Dictionary<long, float>();
        /// <summary>
        /// Holds players already announced as dead, so a body lying there across many passes is
        /// mentioned once; an ID is removed when that player is seen alive.
        /// </summary>
        private static readonly HashSet<long> _deadPlayers = new HashSet<long>();
        /// <summary>
        /// -1 means the owner is not away; otherwise it is the Time.time when the owner first went
        /// beyond 60 m.
        /// </summary>
        private static float _ownerFarSince = -1f;
        private static string _lastEnv = "";
        /// <summary>
        /// Highest 50-item bucket already announced per material; it is never lowered, so dropping
        /// items and picking them up again does not repeat a bucket.
        /// </summary>
        private static readonly Dictionary<string, int> _loadSaid = new Dictionary<string, int>();

        internal static string LastOwnerHitBy = "";
        /// <summary>
        /// -99 means no recent hit at start; Watch and Speak compare it with Time.time.
        /// </summary>
        internal static float LastOwnerHitAt = -99f;
        /// <summary>
        /// The cooldown is passed per call, and it starts when an offer is accepted, even if that
        /// offer is never spoken; a null topic skips the check. Example: "owner_low" accepted at
        /// 100 s with 120 s is dropped at 200 s and queued again at 221 s.
        /// </summary>
        internal static void Offer(string what, int pri, string topic, float topicCooldown = 300f)
        {
            if (string.IsNullOrEmpty(what)) return;
            lock (_lock)
            {
                float now = Time.realtimeSinceStartup;
                if (topic != null && _topicAt.TryGetValue(topic, out var t) && now - t < topicCooldown) return;
                if (topic != null) _topicAt[topic] = now;
                _pending.Add(new Ev { What = what, Pri = pri, Topic = topic, At = now });
                // The cap removes the oldest entry, whatever its priority.
                if (_pending.Count > 20) _pending.RemoveAt(0);
            }
        }

        internal static void Tick()
        {
            if (Time.realtimeSinceStartup < _next) return;
            _next = Time.realtimeSinceStartup + 1f;
            var me = Player.m_localPlayer;
            // Without a local player or companion nothing is watched or spoken, and queued entries
            // simply age until Speak expires them.
            if (me == null || !SkaldLearn.MyCompanion(out var c, out var z)) return;
            // The blocks are separate so a failure while watching still lets the queue be spoken.
            try { Watch(me, c, z); } catch (Exception e) { SkaldGuard.Fail("Chatter", e); }
            try { Speak(me, c, z); } catch (Exception e) { SkaldGuard.Fail("Chatter", e); }
        }

        // the running diary of what the companion saw
        private static void Saw(ZDO z, string text) => SkaldMemory.Add(z, "saw", text);

        private static bool _ownerDead, _ownerSlept;
        private static float _ownerLowSaid;
        /// <summary>
        /// Null until the first sample, so the first pass only records a baseline and announces
        /// nothing.
        /// </summary>
        private static Dictionary<string, float> _skills;
        private static bool _wasNight;
        private static bool _eventOn;
        private static float _nextLoad;
        private static float _nextSkills;

        private static void Watch(Player me, CompanionSetup c, ZDO z)
        {
            string ownerName = me.GetPlayerName();
            Vector3 myPos = c.transform.position, ownerPos = me.transform.position;
            float d = Vector3.Distance(myPos, ownerPos);

            // your owner dying is the single most important thing a friend would notice
            bool dead = me.IsDead();
            // Fires on the rising edge only; _ownerDead is updated after both checks, so the
            // revival branch sees the previous state.
            if (dead && !_ownerDead)
            {
                // The attacker is named only if the owner was hit within 10 s before dying;
                // otherwise it is "something".
                string killer = Time.time - LastOwnerHitAt < 10f && LastOwnerHitBy.Length > 0
                    ? LastOwnerHitBy.Replace("$enemy_", "") : "something";
                Saw(z, ownerName + " died - killed by " + killer + " in the " + Heightmap.FindBiome(ownerPos) + ".");
                Offer(ownerName + " (your owner) just DIED - killed by " + killer + " in the "
                    + Heightmap.FindBiome(ownerPos)
                    + ". React like a friend who saw it.", 100, "owner_died", 30f);
            }
            if (!dead && _ownerDead)
            {
                Saw(z, ownerName + " came back from the grave.");
                Offer(ownerName + " is alive again after dying - welcome them back.", 70, "owner_back", 120f);
            }
            _ownerDead = dead;

            // owner in a fight and hurt
            if (!dead && me.GetHealthPercentage() < 0.25f && Time.time - LastOwnerHitAt < 5f
                && Time.time - _ownerLowSaid > 120f)
            {
                // This timer is a second gate on top of the topic cooldown, and both use 120 s.
                _ownerLowSaid = Time.time;
                Offer($"{ownerName} is badly hurt in a fight ({me.GetHealthPercentage() * 100f:F0}% health) - say something urgent and short.",
                    85, "owner_low", 120f);
            }

            // sleeping / waking
            bool inBed = me.InBed() || me.IsSleeping();
            // Waking is the falling edge: in bed or asleep last pass, and neither now.
            if (!inBed && _ownerSlept)
            {
                Saw(z, ownerName + " slept and woke up.");
                Offer(ownerName + " just woke up after sleeping.", 45, "owner_woke", 600f);
            }
            _ownerSlept = inBed;

            // owner away and back - the companion noticing an absence is what makes a companion
            // feel real rather than a function call
            if (d > 60f)
            {
                // The start time is kept from the first far pass. Between 15 and 60 m nothing
                // changes, so the clock keeps running until the owner is within 15 m. Example: far
                // from 100 s, back at 400 s gives 300 s > 180, reported as about 5 minutes.
                if (_ownerFarSince < 0f) _ownerFarSince = Time.time;
            }
            else if (d < 15f && _ownerFarSince > 0f)
            {
                float away = Time.time - _ownerFarSince;
                _ownerFarSince = -1f;
                if (away > 180f)
                {
                    Saw(z, $"{ownerName} came back after being away about {away / 60f:F0} minutes.");
                    Offer($"{ownerName} came back to you after being away about {away / 60f:F0} minutes - greet them, maybe tell them what you did.",
                        50, "owner_return", 300f);
                }
            }

            // ---- skills: the OWNER's skills - new level crossed between looks ----
            if (Time.time >= _nextSkills)
            {
                _nextSkills = Time.time + 10f;
                var now = new Dictionary<string, float>();
                foreach (var sk in me.GetSkills().GetSkillList())
                    now[sk.m_info.m_skill.ToString()] = Mathf.Floor(sk.m_level);
                if (_skills != null)
                {
                    foreach (var kv in now)
                        if (_skills.TryGetValue(kv.Key, out var was) && kv.Value > was)
                        {
                            Saw(z, $"{ownerName}'s {kv.Key} skill reached {kv.Value:F0}.");
                            // A round level such as 20 or 30 gets priority 50; other levels get
                            // 30.
                            Offer($"Your owner {ownerName}'s {kv.Key} skill (THEIR skill, not yours) just went up to level {kv.Value:F0}.",
                                kv.Value % 10f == 0f ? 50 : 30, "skill_" + kv.Key, 900f);
                        }
                }
                _skills = now;
            }

            // ---- what the owner is carrying, bucketed per 50 items so it does not nag ----
            if (Time.time >= _nextLoad)
            {
                _nextLoad = Time.time + 30f;
                var now = new Dictionary<string, int>();
                foreach (var it in me.GetInventory().GetAllItems())
                {
                    // Only Material items count, and stacks are summed by shared name across all
                    // slots.
                    if (it?.m_shared == null || it.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Material) continue;
                    now.TryGetValue(it.m_shared.m_name, out int n);
                    now[it.m_shared.m_name] = n + it.m_stack;
                }
                foreach (var kv in now)
                {
                    // Integer division: 49 gives 0 and is skipped, 130 gives 2, which is announced
                    // only if the stored bucket is below 2.
                    int bucket = kv.Value / 50;
                    if (bucket <= 0) continue;
                    _loadSaid.TryGetValue(kv.Key, out int said);
                    if (bucket > said)
                    {
                        _loadSaid[kv.Key] = bucket;
                        string name = kv.Key.Replace("$item_", "");
                        Offer($"{ownerName} is carrying {kv.Value} {name}.", 20, "load_" + kv.Key, 1800f);
                    }
                }
            }

            // other players
            foreach (var p in Player.GetAllPlayers())
            {
                if (p == null || p == me) continue;
                long pid = p.GetPlayerID();
                float dd = Vector3.Distance(p.transform.position, myPos);
                if (p.IsDead())
                {
                    if (dd < 40f && _deadPlayers.Add(pid))
                    {
                        Saw(z, p.GetPlayerName() + " died near us.");
                        Offer($"Another player, {p.GetPlayerName()}, just died near you.", 80, "pdead_" + pid, 120f);
                    }
                }
                else
                {
                    _deadPlayers.Remove(pid);
                    if (dd < 20f)
                    {
                        // _playerSeen is refreshed every pass while the player is within 20 m, so
                        // the 1800 s rule means they stayed beyond 20 m for half an hour.
                        bool fresh = !_playerSeen.TryGetValue(pid, out float last);
                        if (fresh || Time.time - last > 1800f)
                        {
                            Saw(z, p.GetPlayerName() + " came by.");
                            Offer($"{p.GetPlayerName()} (another player) just walked up to you and " + ownerName
                                + (fresh ? "." : " - you have not seen them in a while."),
                                45, "pnear_" + pid, 1800f);
                        }
                        _playerSeen[pid] = Time.time;
                    }
                }
            }

            // ---- environment: storms as the sky actually reports them, night<->day, and raid events ----
            string env = EnvMan.instance != null ? (EnvMan.instance.GetCurrentEnvironment()?.m_name ?? "") : "";
            if (env != _lastEnv)
            {
                string low = env.ToLowerInvariant();
                // The empty-_lastEnv check skips the first environment seen, so starting in a
                // storm is not announced.
                if (_lastEnv.Length > 0 && (low.Contains("thunder") || low.Contains("storm")))
                {
                    Saw(z, "A storm started in the " + Heightmap.FindBiome(ownerPos) + ".");
                    Offer("a storm is starting (" + env + ").", 35, "storm", 900f);
                }
                _lastEnv = env;
            }
            bool night = EnvMan.IsNight();
            // Sunrise is the falling edge of night, compared with the previous pass.
            if (!night && _wasNight) Offer("the sun is rising after the night.", 20, "sunrise", 1800f);
            _wasNight = night;

            bool evt = RandEventSystem.instance != null && RandEventSystem.instance.GetCurrentRandomEvent() != null;
            if (evt && !_eventOn)
            {
                string id = RandEventSystem.instance.GetCurrentRandomEvent().m_name;
                Saw(z, "A raid started: " + id + ".");
                Offer("a raid / event is starting (" + id + ") - enemies are coming.", 90, "raid", 600f);
            }
            _eventOn = evt;
        }

        // a big enemy died near the owner
        internal static void OnEnemyDied(Character enemy)
        {
            var me = Player.m_localPlayer;
            if (me == null || enemy == null) return;
            if (Vector3.Distance(me.transform.position, enemy.transform.position) > 30f) return;
            bool boss = enemy.IsBoss();
            // Bosses always pass; other enemies need max health of at least 300 or level 3 or
            // more.
            if (!boss && enemy.GetMaxHealth() < 300f && enemy.GetLevel() < 3) return;   // only notable kills
            string name = enemy.m_name.Replace("$enemy_", "");
            // Level 1 adds nothing; level 3 becomes "(2 star)".
            string lvl = enemy.GetLevel() > 1 ? $" ({enemy.GetLevel() - 1} star)" : "";
            if (SkaldLearn.MyCompanion(out _, out var kz))
                Saw(kz, (boss ? "BOSS DOWN: " : "We beat a big one: ") + name + lvl + ".");
            Offer((boss ? "The BOSS " + name + " was just defeated!"
                        : "A big enemy, " + name + lvl + ", was just killed.") + " Celebrate it.",
                  boss ? 95 : 60, "big_" + name, boss ? 60f : 300f);
        }

        // the owner built something near camp - only mention things near the companion's home
        internal static void OnOwnerBuilt(Piece piece)
        {
            if (piece == null || !SkaldLearn.MyCompanion(out var c, out var z)) return;
            // No remark is made unless a home is set and the piece is within 40 m of it.
            if (!c.HasHomePosition() || Vector3.Distance(piece.transform.position, c.GetHomePosition()) > 40f) return;
            string nm = Localization.instance != null ? Localization.instance.Localize(piece.m_name) : piece.m_name;
            Offer(Player.m_localPlayer.GetPlayerName() + " just built a " + nm + " near your home.", 25,
                "built_" + piece.m_name, 600f);
        }

        /// <summary>
        /// Gates run in order: pick the best entry, proactive switch, distance, talk gap, fight.
        /// Only a spoken entry leaves the queue; a blocked one waits until it expires.
        /// </summary>
        private static void Speak(Player me, CompanionSetup c, ZDO z)
        {
            Ev ev = null;
            float now = Time.realtimeSinceStartup;
            lock (_lock)
            {
                // Entries of priority 90 or more live 40 s; all others live 25 s.
                _pending.RemoveAll(e => now - e.At > (e.Pri >= 90 ? 40f : 25f));   // stale ones expire unsaid
                // The strict comparison keeps the earliest-queued entry among equal priorities.
                foreach (var e in _pending) if (ev == null || e.Pri > ev.Pri) ev = e;
            }
            if (ev == null) return;
            if (!SkaldBrain.On || !SkaldBrain.Proactive.Value)
            {
                // off = the comments are dead, even offers already queued (memory still records)
                lock (_lock) _pending.Clear();
                return;
            }
            // Beyond 40 m only critical entries pass; the rest stay queued.
            if (Vector3.Distance(c.transform.position, me.transform.position) > 40f && ev.Pri < 90) return;

            // talkativeness scales the silence between lines
            float need = SkaldBrain.RemarkSeconds.Value * (Chatty(z) == 0 ? 2.5f : Chatty(z) == 2 ? 0.5f : 1f);
            // Critical entries wait at most 20 s, even for a quiet companion.
            if (ev.Pri >= 90) need = Mathf.Min(need, 20f);          // critical things still get through
            if (now - _lastLine < need) return;
            var ai = c.GetComponent<CompanionCombatAI>();
            // During combat, or within 6 s of the owner being hit, only priority 80 and above can
            // speak.
            if (((ai?.IsEngaged ?? false) || Time.time - LastOwnerHitAt < 6f) && ev.Pri < 80) return; // not mid-fight chatter
            lock (_lock) _pending.Remove(ev);
            // The gap timer resets before Remark is called, so a failing Remark still counts as a
            // line.
            _lastLine = now;
            CompanionsPlugin.Log.LogInfo($"[Chatter] speaking about ({ev.Pri}): {ev.What}");
            SkaldBrain.Remark(c, z, ev.What);
        }

        // records the line just said, so it is not repeated
        internal static void Said(string line)
        {
            // Only LastLine and LastLineAt change; the gap timer in Speak uses _lastLine, which
            // this leaves untouched.
            LastLine = line;
            LastLineAt = Time.realtimeSinceStartup;
        }
    }
}
