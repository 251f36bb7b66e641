/*
 * Runs one idle practice drill at a time for the companion that SkaldCall.LoadedOwn returns. The
 * drill is chosen from per-companion records and from a decaying tally of what the player has been
 * doing. Tick is the per-frame entry: it feeds ObserveOwner, then either drives the running drill
 * through Blocked, Step and Finish, or, at most every five seconds, scores the actions and calls
 * Begin. Begin stores the chosen skill, item and starting progress in static fields that Step and
 * Finish read. Finish turns the progress gained into an xp-per-minute average saved on the
 * companion's ZDO, and the Harmony patches feed the player's jumps and attacks into the tally.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace Companions
{
    // The skald's idle self-practice. While no duel, fight or job is on, she drills one skill
    // for a while - running, swimming, jumping, sneaking, attacking with a melee weapon, with
    // a bow or standing behind a shield.
    //
    // What she picks is learned per companion, from two things: how much skillup-per-minute
    // an action yields for her, and how much time the player spends on the same thing. Work
    // that teaches her something and that you do a lot wins; work that teaches her nothing
    // fades from her choices. Forcing a practice with the bench button teaches it too.
    internal static class SkaldPractice
    {
        /// <summary>
        /// Each value except None is an index into Names, Owner and the Rec arrays, so the order
        /// must match Names and stay within 0..N-1. Comparisons such as a &gt; Act.Rest mean an
        /// action tied to a skill.
        /// </summary>
        internal enum Act { None = -1, Rest = 0, Run = 1, Jump = 2, Sneak = 3, Swim = 4, Weapon = 5, Bow = 6, Block = 7 }
        /// <summary>
        /// Counts Rest through Block and sizes every per-action array.
        /// </summary>
        private const int N = 8;
        /// <summary>
        /// Only one drill runs at a time across all companions. _drillCompanion is the companion doing it.
        /// </summary>
        internal static Act Current = Act.None;
        /// <summary>
        /// Set by Begin and cleared by Finish. Tick drops the drill without Finish if this
        /// reference is gone.
        /// </summary>
        private static CompanionSetup _drillCompanion;
        /// <summary>
        /// _until is the drill's end time, _startProg the skill progress at Begin, _nextStep the
        /// earliest time Step acts again, and _nextTry the earliest time Tick chooses a new drill.
        /// </summary>
        private static float _until, _startProg, _startAt, _nextStep, _nextTry;
        /// <summary>
        /// This is the time the player last moved more than 6 m from _anchor. An idle choice waits
        /// until he has stayed near it for 60 s.
        /// </summary>
        private static float _anchorSince;
        /// <summary>
        /// Adds up frame time during a Block drill. Every 2 s it resets and raises Blocking by 0.5.
        /// </summary>
        private static float _blockTimer;
        private static Vector3 _anchor;
        private static Vector3 _spot;          // water for a swim
        /// <summary>
        /// Counts bow shots that started. After six, Step stops shooting and the drill idles until
        /// it ends.
        /// </summary>
        private static int _shots;
        /// <summary>
        /// Fixed in Begin, so Finish measures gain on the same skill the drill raised, even if her
        /// inventory changed meanwhile.
        /// </summary>
        private static Skills.SkillType _drillSkill = Skills.SkillType.None;
        private static ItemDrop.ItemData _drillItem;

        private static readonly string[] Names = { "Rest", "Run", "Jump", "Sneak", "Swim", "Weapon", "Bow", "Block" };
        /// <summary>
        /// Holds ZDO ids in memory only. Save does not write this set.
        /// </summary>
        private static readonly HashSet<ZDOID> _training = new HashSet<ZDOID>();
        /// <summary>
        /// Returns false for a null companion or one without a ZDO.
        /// </summary>
        internal static bool Training(CompanionSetup c)
        {
            ZDO z = c != null ? c.GetComponent<ZNetView>()?.GetZDO() : null;
            return z != null && _training.Contains(z.m_uid);
        }
        /// <summary>
        /// Turning off calls Stop, which ends the current drill. A real change also clears
        /// _nextTry, so the next Tick may choose at once.
        /// </summary>
        internal static void SetTraining(CompanionSetup c, bool on, string why)
        {
            ZDO z = c != null ? c.GetComponent<ZNetView>()?.GetZDO() : null;
            if (z == null) return;
            bool was = _training.Contains(z.m_uid);
            if (on) _training.Add(z.m_uid); else _training.Remove(z.m_uid);
            if (!on) Stop("training off: " + why);
            if (was != on)
            {
                _nextTry = 0f;
                CompanionsPlugin.Log.LogInfo("[Practice] Train mode " + (on ? "ON" : "OFF") + " for " + SkaldSight.Name(c) + " (" + why + ")");
            }
        }
        /// <summary>
        /// None has no entry in Names and is mapped separately.
        /// </summary>
        internal static string Name(Act a) => a == Act.None ? "none" : Names[(int)a];

        // ---- what she learns (per companion, on her body) ----
        internal static readonly int Hash = "Skald_Practice".GetStableHashCode();
        /// <summary>
        /// Xp is a running average of skill progress per minute of drill, starting at 0.3. You is a
        /// smoothed share of the player's tally. Taste, kept within 1, rises only after drills that
        /// gained skill.
        /// </summary>
        private sealed class Rec { public float Xp = 0.3f; public float You, Taste; }
        /// <summary>
        /// Cache keyed by ZDO id, so Load parses the stored string once. Later reads use the cached
        /// arrays that Finish and Tick change.
        /// </summary>
        private static readonly Dictionary<ZDOID, Rec[]> _recs = new Dictionary<ZDOID, Rec[]>();
        /// <summary>
        /// Returns null without a ZDO. Defaults get a random Taste from 0.2 to 0.8, seeded from the
        /// id's hash. Stored entries of the form "index,xp,you,taste;" then replace them.
        /// </summary>
        private static Rec[] Load(CompanionSetup c)
        {
            ZDO z = c.GetComponent<ZNetView>()?.GetZDO();
            if (z == null) return null;
            if (_recs.TryGetValue(z.m_uid, out Rec[] r)) return r;
            r = new Rec[N];
            System.Random rnd = new System.Random(z.m_uid.GetHashCode());
            for (int i = 0; i < N; i++) r[i] = new Rec { Taste = 0.2f + (float)rnd.NextDouble() * 0.6f };
            try
            {
                // The trailing ';' leaves an empty last piece, which the length check skips.
                foreach (string p in SkaldNetStore.Get(z, Hash).Split(';'))
                {
                    string[] f = p.Split(',');
                    if (f.Length >= 4 && int.TryParse(f[0], out int i) && i >= 0 && i < N)
                    {
                        // A malformed number throws and ends the loop. That record may be half
                        // updated, earlier ones keep their values and later ones keep defaults.
                        r[i].Xp = float.Parse(f[1], CultureInfo.InvariantCulture);
                        r[i].You = float.Parse(f[2], CultureInfo.InvariantCulture);
                        r[i].Taste = float.Parse(f[3], CultureInfo.InvariantCulture);
                    }
                }
            }
            catch (Exception) { }
            _recs[z.m_uid] = r;
            return r;
        }
        /// <summary>
        /// Writes all N records, e.g. "0,0.3,0,0.45;1,…;", with up to three decimals in invariant
        /// culture, so Load parses the same text in any locale.
        /// </summary>
        private static void Save(CompanionSetup c, Rec[] r)
        {
            ZDO z = c.GetComponent<ZNetView>()?.GetZDO();
            if (z == null || r == null) return;
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < N; i++)
                sb.Append(i).Append(',').Append(r[i].Xp.ToString("0.###", CultureInfo.InvariantCulture)).Append(',')
                  .Append(r[i].You.ToString("0.###", CultureInfo.InvariantCulture)).Append(',')
                  .Append(r[i].Taste.ToString("0.###", CultureInfo.InvariantCulture)).Append(';');
            SkaldNetStore.Set(z, Hash, sb.ToString());
        }

        // ---- what an action gives and how to do it ----
        private static Humanoid Hu(CompanionSetup c) => c.GetComponent<Humanoid>();
        /// <summary>
        /// Stored as ints so Array.IndexOf can test an item's skill type against the list.
        /// </summary>
        private static readonly int[] MeleeSkills = { (int)Skills.SkillType.Swords, (int)Skills.SkillType.Knives, (int)Skills.SkillType.Clubs,
                                                      (int)Skills.SkillType.Polearms, (int)Skills.SkillType.Spears, (int)Skills.SkillType.Axes,
                                                      (int)Skills.SkillType.Unarmed };
        /// <summary>
        /// Accepts only intact, non-bow one-handed or two-handed weapons whose skill is in
        /// MeleeSkills.
        /// </summary>
        private static bool IsMelee(ItemDrop.ItemData it)
        {
            if (it == null || it.m_shared == null || SkaldLoadout.Broken(it) || SkaldLoadout.IsBow(it)) return false;
            if (it.m_shared.m_itemType != ItemDrop.ItemData.ItemType.OneHandedWeapon &&
                it.m_shared.m_itemType != ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft &&
                it.m_shared.m_itemType != ItemDrop.ItemData.ItemType.TwoHandedWeapon) return false;
            return Array.IndexOf(MeleeSkills, (int)it.m_shared.m_skillType) >= 0;
        }
        /// <summary>
        /// Gives 0 when she has no CompanionSkills. Tick treats 100 as the cap.
        /// </summary>
        private static float Level(CompanionSetup c, Skills.SkillType s)
        {
            CompanionSkills sk = c.GetComponent<CompanionSkills>();
            return sk == null ? 0f : sk.Progress(s);
        }
        // her lowest-levelled own weapon - the one that yields most
        private static bool PickWeapon(CompanionSetup c, out Skills.SkillType skill, out ItemDrop.ItemData item)
        {
            // Without a melee weapon she drills Unarmed with no item. It returns false only when
            // she has no inventory. Because of the strict < check, the first of equally levelled
            // weapons wins.
            skill = Skills.SkillType.Unarmed; item = null;
            Humanoid hu = Hu(c);
            if (hu == null || hu.GetInventory() == null) return false;
            float best = float.MaxValue;
            foreach (ItemDrop.ItemData it in hu.GetInventory().GetAllItems())
            {
                if (!IsMelee(it)) continue;
                float l = Level(c, it.m_shared.m_skillType);
                if (l < best) { best = l; skill = it.m_shared.m_skillType; item = it; }
            }
            return true;
        }
        /// <summary>
        /// Takes the first intact bow with at least 30 arrows, as counted by SkaldLoadout.Arrows.
        /// </summary>
        private static ItemDrop.ItemData PickBow(CompanionSetup c)
        {
            Humanoid hu = Hu(c);
            if (hu == null || hu.GetInventory() == null) return null;
            foreach (ItemDrop.ItemData it in hu.GetInventory().GetAllItems())
                if (SkaldLoadout.IsBow(it) && !SkaldLoadout.Broken(it) && SkaldLoadout.Arrows(hu, it) >= 30) return it;
            return null;
        }
        /// <summary>
        /// Takes the first intact shield in her inventory.
        /// </summary>
        private static ItemDrop.ItemData PickShield(CompanionSetup c)
        {
            Humanoid hu = Hu(c);
            if (hu == null || hu.GetInventory() == null) return null;
            foreach (ItemDrop.ItemData it in hu.GetInventory().GetAllItems())
                if (it != null && it.m_shared != null && it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield && !SkaldLoadout.Broken(it)) return it;
            return null;
        }
        // deep water near the player
        private static bool WaterNear(Player p, out Vector3 spot)
        {
            // Tests 16 directions 22.5° apart at 6, 10 and 14 m from the player. It takes the
            // first point whose ground lies more than 1.5 m below water level. Example: water
            // level 30 and ground 28 gives 28 < 28.5, so the spot is at height 30.
            spot = Vector3.zero;
            if (ZoneSystem.instance == null) return false;
            float wl = ZoneSystem.instance.m_waterLevel;
            for (int i = 0; i < 16; i++)
            {
                float a = i * 22.5f * Mathf.Deg2Rad;
                for (float d = 6f; d <= 14f; d += 4f)
                {
                    Vector3 q = p.transform.position + new Vector3(Mathf.Cos(a) * d, 0f, Mathf.Sin(a) * d);
                    if (ZoneSystem.instance.GetGroundHeight(q) < wl - 1.5f)
                    { spot = new Vector3(q.x, wl, q.z); return true; }
                }
            }
            return false;
        }
        /// <summary>
        /// Weapon repeats PickWeapon's lowest-level choice. Bow falls back to Bows when she has no
        /// usable bow.
        /// </summary>
        private static Skills.SkillType SkillOf(CompanionSetup c, Act a)
        {
            switch (a)
            {
                case Act.Run: return Skills.SkillType.Run;
                case Act.Jump: return Skills.SkillType.Jump;
                case Act.Sneak: return Skills.SkillType.Sneak;
                case Act.Swim: return Skills.SkillType.Swim;
                case Act.Weapon: PickWeapon(c, out Skills.SkillType s, out ItemDrop.ItemData _); return s;
                case Act.Bow: { ItemDrop.ItemData b = PickBow(c); return b == null ? Skills.SkillType.Bows : b.m_shared.m_skillType; }
                case Act.Block: return Skills.SkillType.Blocking;
            }
            return Skills.SkillType.None;
        }
        internal static float Progress(CompanionSetup c, Act a)
        {
            if (a <= Act.Rest) return 0f;
            // During a running Weapon or Bow drill it keeps the skill fixed in Begin, because
            // re-picking could move to another weapon as she levels.
            Skills.SkillType s = a == Current && (a == Act.Weapon || a == Act.Bow) ? _drillSkill : SkillOf(c, a);
            return Level(c, s);
        }
        /// <summary>
        /// Only Swim, Bow and Block depend on surroundings or inventory. The other actions are
        /// always possible.
        /// </summary>
        private static bool Available(CompanionSetup c, Player p, Act a)
        {
            switch (a)
            {
                case Act.Swim: return WaterNear(p, out Vector3 _);
                case Act.Bow: return PickBow(c) != null;
                case Act.Block: return PickShield(c) != null;
                default: return true;
            }
        }

        // ---- the player's work, observed from his movement and attacks ----
        internal static float[] Owner = new float[N];
        private static Act _last = Act.None;
        private static int _lastRun;
        private static long _world;
        private static void ObserveOwner(Player p, float dt)
        {
            // A new world UID clears the tally and the repeat counter.
            long wu = ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0L;
            if (wu != _world) { _world = wu; for (int i = 0; i < N; i++) Owner[i] = 0f; _last = Act.None; _lastRun = 0; }
            // Half-life of 300 s: Owner[Run] = 10 falls to 5 after five minutes without running,
            // whatever the frame rate.
            for (int i = 0; i < N; i++) Owner[i] *= Mathf.Pow(0.5f, dt / 300f);
            // Rates per second differ: sneaking adds 0.5, blocking 0.3, running and swimming 0.1.
            // One minute of running adds about 6 before decay.
            if (p.IsCrouching() && p.GetVelocity().magnitude > 0.3f) Owner[(int)Act.Sneak] += dt * 0.5f;
            if (p.IsRunning() && p.GetVelocity().magnitude > 3f) Owner[(int)Act.Run] += dt * 0.1f;
            if (p.IsSwimming()) Owner[(int)Act.Swim] += dt * 0.1f;
            if (p.IsBlocking()) Owner[(int)Act.Block] += dt * 0.3f;
            // jumps and attacks arrive via the patches below (Owner[Jump] / [Weapon]/[Bow])
        }
        internal static void OwnerJumped() { Owner[(int)Act.Jump]++; }
        internal static void OwnerAttacked(ItemDrop.ItemData w)
        {
            // An attack with no weapon data counts as melee.
            if (w == null || w.m_shared == null) { Owner[(int)Act.Weapon]++; return; }
            if (SkaldLoadout.IsBow(w)) { Owner[(int)Act.Bow]++; return; }
            if (Array.IndexOf(MeleeSkills, (int)w.m_shared.m_skillType) >= 0) Owner[(int)Act.Weapon]++;
        }
        // the player's work noted by the action's name
        internal static void NoteOwner(string what, float amount)
        {
            // Starts at Run, so Rest cannot be noted. Matching ignores case.
            for (int i = (int)Act.Run; i < N; i++)
                if (string.Equals(Names[i], what, StringComparison.OrdinalIgnoreCase)) Owner[i] += amount;
        }

        /// <summary>
        /// True for any living, untamed character other than herself within r metres that BaseAI
        /// counts as an enemy.
        /// </summary>
        private static bool EnemyWithin(Character me, float r)
        {
            foreach (Character o in Character.GetAllCharacters())
                if (o != null && o.GetHealth() > 0f && !o.IsTamed() && o != me
                    && Vector3.Distance(me.transform.position, o.transform.position) < r
                    && BaseAI.IsEnemy(me, o))
                    return true;
            return false;
        }

        /// <summary>
        /// Returns the first reason that forbids practice, or null. Tick uses it both to end a
        /// drill and to hold back a new one. The leash is 40 m in Train mode, 25 m during a swim
        /// and 15 m otherwise.
        /// </summary>
        private static string Blocked(CompanionSetup c, Player p)
        {
            Character me = c.GetComponent<Character>();
            ZDO z = c.GetComponent<ZNetView>()?.GetZDO();
            if (me == null || z == null || me.IsDead()) return "no body";
            if (SkaldDuel.Active) return "a duel";
            if (EnemyWithin(me, 30f)) return "an enemy is near";
            CompanionCombatAI combat = c.GetComponent<CompanionCombatAI>();
            if (combat != null && combat.IsEngaged) return "a fight";
            if (SkaldOrders.HelpActive(c)) return "HELP";
            // She practises only in Follow mode and when not set to stay home.
            if (z.GetInt(CompanionSetup.ActionModeHash, 0) != CompanionActionMode.Follow || c.GetStayHome()) return "a job / home";
            CompanionRest rest = c.GetComponent<CompanionRest>();
            if (rest != null) { if (rest.IsResting || rest.IsNavigating) return "resting"; }
            if (Vector3.Distance(me.transform.position, p.transform.position) > (Training(c) ? 40f : Current == Act.Swim ? 25f : 15f)) return "you left";
            return null;
        }

        internal static void Stop(string why)
        {
            // Stop does nothing while idle. Finish itself assumes a drill exists.
            if (Current == Act.None) return;
            Finish(why);
        }

        /// <summary>
        /// Clears the drill before anything else. The next choice comes after 2 s in Train mode and
        /// after 60 s otherwise; a null companion counts as not training.
        /// </summary>
        private static void Finish(string why)
        {
            Act a = Current;
            CompanionSetup c = _drillCompanion;
            Current = Act.None; _drillCompanion = null;
            _nextTry = Time.time + (Training(c) ? 2f : 60f);
            if (c == null) return;
            CompanionAI ai = c.GetComponent<CompanionAI>();
            if (ai != null) { ai.SkaldCrouch(false); ai.CancelMoveTarget(); }
            if (a == Act.Block) ReflectionHelper.TrySetBlocking(c.GetComponent<Character>(), false);
            // The minutes floor of 0.1 keeps very short runs from dividing by almost zero.
            // Example: 20 s (0.333 min) gaining 0.5 gives 1.5 xp/min, so Xp goes from 0.3 to
            // 0.3·0.7 + 1.5·0.3 = 0.66.
            float mins = Mathf.Max(0.1f, (Time.time - _startAt) / 60f);
            float gained = a > Act.Rest ? Level(c, _drillSkill) - _startProg : 0f;
            Rec[] r = Load(c);
            // Drills of 10 s or less, and Rest, leave the record untouched.
            if (r != null && a > Act.Rest && Time.time - _startAt > 10f)
            {
                float xpm = gained / mins;
                r[(int)a].Xp = r[(int)a].Xp * 0.7f + xpm * 0.3f;
                // Taste is never lowered here. A drill that gains nothing changes only the Xp
                // average.
                if (gained > 0f) r[(int)a].Taste = Mathf.Min(1f, r[(int)a].Taste + 0.02f);
                Save(c, r);
            }
            CompanionsPlugin.Log.LogInfo("[Practice] " + SkaldSight.Name(c) + " stopped " + Name(a) + (a == Act.Weapon || a == Act.Bow ? " (" + _drillSkill + ")" : "") + " after " + (Time.time - _startAt).ToString("F0") + " s (" + why + ") - skill +" + gained.ToString("F2") + " level" + (r != null && a > Act.Rest ? ", xp/min now " + r[(int)a].Xp.ToString("F2") + ", taste " + r[(int)a].Taste.ToString("F2") : ""));
        }

        // the bench button and bookkeeping: force a practice for a while (no observation of failure)
        internal static void Force(CompanionSetup c, string act, float secs)
        {
            // Names are unique, so at most one drill begins. An unknown name does nothing. Rest
            // can be forced. A drill already running is finished first.
            for (int i = 0; i < N; i++) if (string.Equals(Names[i], act, StringComparison.OrdinalIgnoreCase)) { Stop("bench"); Begin(c, (Act)i, secs, "bench"); }
        }

        /// <summary>
        /// Resets all drill state, then overrides the skill with the chosen weapon's or bow's.
        /// Forced drills get here without the Available or Blocked checks.
        /// </summary>
        private static void Begin(CompanionSetup c, Act a, float secs, string why)
        {
            Player p = Player.m_localPlayer;
            Current = a; _drillCompanion = c; _startAt = Time.time; _until = Time.time + secs; _nextStep = 0f; _shots = 0; _blockTimer = 0f; _drillItem = null;
            _drillSkill = SkillOf(c, a);
            if (a == Act.Weapon) PickWeapon(c, out _drillSkill, out _drillItem);
            if (a == Act.Bow) { _drillItem = PickBow(c); if (_drillItem != null) _drillSkill = _drillItem.m_shared.m_skillType; }
            if (a == Act.Block) _drillItem = PickShield(c);
            // WaterNear sets _spot to zero when it finds no water. With no local player, _spot
            // keeps its old value.
            if (a == Act.Swim && p != null) WaterNear(p, out _spot);
            _startProg = a > Act.Rest ? Level(c, _drillSkill) : 0f;
            // Counts drills of the same act in a row, forced ones included. Tick skips an act that
            // has already run twice in a row.
            if (_last == a) _lastRun++; else { _last = a; _lastRun = 1; }
            CompanionsPlugin.Log.LogInfo("[Practice] " + SkaldSight.Name(c) + " starts " + Name(a) + (a == Act.Weapon || a == Act.Bow ? " (" + _drillSkill + (_drillItem != null ? ", " + _drillItem.m_shared.m_name : ", fists") + ")" : "") + " for " + secs.ToString("F0") + " s (" + why + ")");
        }

        /// <summary>
        /// Reads Time.deltaTime, so it expects one call per frame. An exception is logged and drops
        /// the drill without Finish, so no record is updated.
        /// </summary>
        internal static void Tick()
        {
            try
            {
                Player p = Player.m_localPlayer;
                // Without a local player the drill is dropped without Finish.
                if (p == null) { Current = Act.None; return; }
                float dt = Time.deltaTime;
                ObserveOwner(p, dt);
                // Moving more than 6 m from the anchor restarts the stillness timer that gates
                // idle choices.
                if (Vector3.Distance(p.transform.position, _anchor) > 6f) { _anchor = p.transform.position; _anchorSince = Time.time; }
                if (Current != Act.None)
                {
                    if (_drillCompanion == null) { Current = Act.None; return; }
                    string stop = Blocked(_drillCompanion, p);
                    if (stop != null) { Finish(stop); return; }
                    if (Time.time > _until) { Finish("time up"); return; }
                    Step(_drillCompanion, p, dt);
                    return;
                }
                if (Time.time < _nextTry) return;
                // Choices are retried at most every 5 s. Finish and SetTraining can set a later or
                // earlier time.
                _nextTry = Time.time + 5f;
                CompanionSetup c = SkaldCall.LoadedOwn(p);
                if (c == null) return;
                bool train = Training(c);
                // The Practice setting gates only idle choices. Train mode runs regardless.
                if (!train && !ModConfig.Practice.Value) return;
                if (Blocked(c, p) != null) return;
                if (!train && Time.time - _anchorSince < 60f) return;
                Rec[] r = Load(c);
                if (r == null) return;
                // choose: what teaches her most (xp/min, normalized) + what the player does
                // most (his seconds, normalized)
                float maxO = 0.01f, maxX = 0.01f;
                // The 0.01 floors keep the divisions finite when all values are zero and scale
                // each term to 0..1.
                for (int i = 1; i < N; i++) { maxO = Mathf.Max(maxO, Owner[i]); maxX = Mathf.Max(maxX, r[i].Xp); }
                float[] sc = new float[N];
                // In idle mode Rest scores 0.35, the mark an action must beat. In Train mode it is
                // -1, so it never wins.
                sc[(int)Act.Rest] = train ? -1f : 0.35f;
                var dbg = new System.Text.StringBuilder();
                for (int i = 1; i < N; i++)
                {
                    // Smooths You toward the normalized tally and stores it. The score below reads
                    // Owner directly.
                    r[i].You = r[i].You * 0.9f + Owner[i] / maxO * 0.1f;
                    Act a = (Act)i;
                    // Unavailable actions and skills at 100 or more are excluded.
                    if (!Available(c, p, a) || Level(c, SkillOf(c, a)) >= 100f) { sc[i] = -1f; continue; }
                    if (a == _last && _lastRun >= 2) { sc[i] = -1f; continue; }
                    // Example: Xp 0.6 of max 1.2 gives 0.2, Owner 3 of max 6 gives 0.2, and Taste
                    // 0.5 gives 0.1, for 0.5 plus up to 0.1 of noise. In Train mode, level 20 adds
                    // 0.5·0.8 = 0.4.
                    sc[i] = 0.4f * (r[i].Xp / maxX) + 0.4f * (Owner[i] / maxO) + 0.2f * r[i].Taste + UnityEngine.Random.value * 0.1f;
                    // training adds weight to the skills she lacks most
                    if (train)
                        sc[i] += 0.5f * (1f - Mathf.Clamp01(Level(c, SkillOf(c, a)) / 100f));
                }
                // Ties keep the lower index, so Rest wins a tie.
                int best = 0;
                for (int i = 1; i < N; i++) if (sc[i] > sc[best]) best = i;
                // If every option is excluded, it tries again in 10 s.
                if (sc[best] < 0f) { _nextTry = Time.time + 10f; return; }
                // Persists the You values updated above.
                Save(c, r);
                for (int i = 0; i < N; i++) dbg.Append(Names[i].ToLowerInvariant()).Append(' ').Append(sc[i] < 0f ? "-" : sc[i].ToString("F2")).Append(i < N - 1 ? ", " : "");
                CompanionsPlugin.Log.LogInfo("[Practice] idle choice: " + dbg + " (you lately: jump " + Owner[(int)Act.Jump].ToString("F1") + ", sneak " + Owner[(int)Act.Sneak].ToString("F1") + ", run " + Owner[(int)Act.Run].ToString("F1") + ", swim " + Owner[(int)Act.Swim].ToString("F1") + ", weapon " + Owner[(int)Act.Weapon].ToString("F1") + ", bow " + Owner[(int)Act.Bow].ToString("F1") + ", block " + Owner[(int)Act.Block].ToString("F1") + ") -> " + Names[best]);
                // Drills last 40–70 s in Train mode and 15–25 s when idle.
                Begin(c, (Act)best, train ? 40f + UnityEngine.Random.value * 30f : 15f + UnityEngine.Random.value * 10f, train ? "Train mode" : "idle time");
            }
            catch (Exception e) { CompanionsPlugin.Log.LogWarning("[Practice] " + e.Message); Current = Act.None; }
        }

        /// <summary>
        /// Blocking is refreshed every frame. Everything else waits for _nextStep.
        /// </summary>
        private static void Step(CompanionSetup c, Player p, float dt)
        {
            CompanionAI ai = c.GetComponent<CompanionAI>();
            Character me = c.GetComponent<Character>();
            Humanoid hu = Hu(c);
            if (ai == null || me == null || hu == null) return;
            // Returns a point exactly rad metres from the player in a random direction.
            Vector3 around(float rad) { Vector2 rnd = UnityEngine.Random.insideUnitCircle.normalized * rad; return p.transform.position + new Vector3(rnd.x, 0f, rnd.y); }
            // keep blocking raised while she stands behind a shield
            if (Current == Act.Block)
            {
                ReflectionHelper.TrySetBlocking(me, true);
                _blockTimer += dt;
                // Raises Blocking by 0.5 every 2 s of holding the shield up.
                if (_blockTimer >= 2f) { _blockTimer = 0f; c.GetComponent<CompanionSkills>()?.RaiseSkill(Skills.SkillType.Blocking, 0.5f); }
            }
            if (Time.time < _nextStep) return;
            switch (Current)
            {
                case Act.Run:
                    // A new run target is set only after the previous one is cleared.
                    if (!ai.PendingMoveTarget.HasValue) ai.SetMoveTarget(around(13f));
                    _nextStep = Time.time + 0.5f; break;
                case Act.Jump:
                    // Jumps only from the ground, every 1.5–2.5 s.
                    if (me.IsOnGround()) me.Jump();
                    _nextStep = Time.time + 1.5f + UnityEngine.Random.value; break;
                case Act.Sneak:
                    ai.SkaldCrouch(true);
                    if (!ai.PendingMoveTarget.HasValue) ai.SetMoveTarget(around(5f));
                    _nextStep = Time.time + 0.5f; break;
                case Act.Swim:
                    // Outside the water she heads within 3 m of the spot. Once swimming she
                    // wanders within 4 m of it.
                    if (!me.IsSwimming() && !ai.PendingMoveTarget.HasValue) ai.SetMoveTarget(_spot + new Vector3(UnityEngine.Random.Range(-3f, 3f), 0f, UnityEngine.Random.Range(-3f, 3f)));
                    else if (me.IsSwimming() && !ai.PendingMoveTarget.HasValue) ai.SetMoveTarget(_spot + new Vector3(UnityEngine.Random.Range(-4f, 4f), 0f, UnityEngine.Random.Range(-4f, 4f)));
                    _nextStep = Time.time + 1f; break;
                case Act.Weapon:
                {
                    // Equips the drill weapon first, never during an attack, and checks again in
                    // 0.5 s.
                    if (_drillItem != null && hu.GetCurrentWeapon() != _drillItem)
                    {
                        if (!me.InAttack()) hu.EquipItem(_drillItem);
                        _nextStep = Time.time + 0.5f; break;
                    }
                    // For a fists drill she unequips any melee weapon other than Unarmed, so the
                    // swing uses her bare hands.
                    if (_drillItem == null && hu.GetCurrentWeapon() != null && Array.IndexOf(MeleeSkills, (int)hu.GetCurrentWeapon().m_shared.m_skillType) >= 0 && hu.GetCurrentWeapon().m_shared.m_skillType != Skills.SkillType.Unarmed)
                    { hu.UnequipItem(hu.GetCurrentWeapon(), false); _nextStep = Time.time + 0.5f; break; }
                    // Waits until stamina is back to 30% and any attack has ended.
                    if (me.GetStaminaPercentage() < 0.3f || me.InAttack()) { _nextStep = Time.time + 0.5f; break; }
                    // Turns up to 40° either way, so the swings are not all aimed the same way.
                    me.SetLookDir((Quaternion.Euler(0f, UnityEngine.Random.Range(-40f, 40f), 0f) * me.transform.forward).normalized, 0.2f);
                    // Skill rises only when StartAttack reports that an attack began.
                    if (hu.StartAttack(null, false)) c.GetComponent<CompanionSkills>()?.RaiseSkill(_drillSkill, 0.5f);
                    _nextStep = Time.time + 1.4f + UnityEngine.Random.value * 0.6f;
                    break;
                }
                case Act.Bow:
                {
                    // Without a bow, or after six shots, she only waits.
                    if (_drillItem == null || _shots >= 6) { _nextStep = Time.time + 1f; break; }
                    if (hu.GetCurrentWeapon() != _drillItem)
                    {
                        if (!me.InAttack()) hu.EquipItem(_drillItem);
                        _nextStep = Time.time + 0.5f; break;
                    }
                    if (me.InAttack()) { _nextStep = Time.time + 0.3f; break; }
                    // a flat shot at the ground ahead, fired without the bow draw
                    Vector3 ahead = me.transform.forward; ahead.y = 0f;
                    Vector3 aim = me.transform.position + ahead.normalized * UnityEngine.Random.Range(12f, 16f);
                    if (ZoneSystem.instance != null) aim.y = ZoneSystem.instance.GetGroundHeight(aim);
                    me.SetLookDir((aim - me.GetEyePoint()).normalized, 0f);
                    Attack a = _drillItem.m_shared.m_attack;
                    bool draw = a != null && a.m_bowDraw;
                    bool ok;
                    // The draw flag lives on the item's shared attack data. It is cleared for this
                    // one call and restored in finally, even if StartAttack throws.
                    try { if (draw) a.m_bowDraw = false; ok = hu.StartAttack(null, false); }
                    finally { if (draw) a.m_bowDraw = true; }
                    if (ok) { _shots++; c.GetComponent<CompanionSkills>()?.RaiseSkill(_drillSkill, 0.5f); }
                    _nextStep = Time.time + 2.5f;
                    break;
                }
                case Act.Block:
                    // Checks the shield in the left hand through ReflectionHelper and equips it
                    // only outside an attack.
                    if (_drillItem != null && ReflectionHelper.GetLeftItem(hu) != _drillItem && !me.InAttack()) hu.EquipItem(_drillItem);
                    _nextStep = Time.time + 1f; break;
                default: _nextStep = Time.time + 1f; break;
            }
        }
    }

    // Skill raising from doing the thing: a companion's jump raises her Jump skill.
    [HarmonyPatch(typeof(Character), "OnJump")]
    internal static class SkaldJumpSkillPatch
    {
        /// <summary>
        /// Raises Jump by 1 for any non-player character that has CompanionSkills. Errors are
        /// ignored.
        /// </summary>
        private static void Postfix(Character __instance)
        {
            try
            {
                if (__instance != null && !__instance.IsPlayer())
                    __instance.GetComponent<CompanionSkills>()?.RaiseSkill(Skills.SkillType.Jump, 1f);
            }
            catch (Exception) { }
        }
    }

    // the player side of it: jumps and attacks are what he does, gathered apart from the
    // motion bookkeeping
    [HarmonyPatch(typeof(Player), "OnJump")]
    internal static class SkaldOwnerJumpPatch
    {
        /// <summary>
        /// Counts only the local player's jumps.
        /// </summary>
        private static void Postfix(Player __instance)
        {
            try { if (__instance != null && __instance == Player.m_localPlayer) SkaldPractice.OwnerJumped(); } catch (Exception) { }
        }
    }
    [HarmonyPatch(typeof(Humanoid), "StartAttack")]
    internal static class SkaldOwnerAttackPatch
    {
        /// <summary>
        /// Counts only attacks that started, and reads the weapon after the start.
        /// </summary>
        private static void Postfix(Humanoid __instance, bool __result)
        {
            try { if (__result && __instance != null && __instance == Player.m_localPlayer) SkaldPractice.OwnerAttacked(__instance.GetCurrentWeapon()); } catch (Exception) { }
        }
    }
}
