/*
 * Learns from the local player's fights, meals, pickups and planting, and stores the result for
 * each companion as one delimited string under DataHash. The Harmony hooks at the bottom feed
 * events in. A hit opens or updates a Fight keyed by the enemy's instance id. Tick, when called,
 * watches for backing off and drops stale fights. The enemy's death then folds a valid fight into
 * the stored profile. Every update is a Load, change, Serialize and store round trip, so the
 * stored string is the only lasting state, while session copies allow undoing one session and
 * Reset wipes everything after writing a text snapshot to disk.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace Companions
{
    /// <summary>
    /// What the companion picks up on while fighting alongside the OWNER - how he fights each enemy,
    /// what he eats, gathers and plants - and how much of that he's allowed to act on.
    /// Per-companion flags, per-companion profile.
    ///
    /// TRUST grows with joint experience so a very new companion barely acts on what he's learned, then
    /// fully:  trust = clamp((fights - 3) / (FullTrustFights - 3), 0, 1)
    /// </summary>
    internal static class SkaldLearn
    {
        /// <summary>
        /// Bit flags stored as an int on the companion. On is the master switch and each other bit
        /// enables one category, so Learning needs both bits set.
        /// </summary>
        [Flags]
        internal enum Cat
        {
            None = 0,
            On = 1,
            Combat = 2,
            Food = 4,
            Gathering = 8,
            Farming = 16,
            Building = 32,
        }

        /// <summary>
        /// Store keys: FlagsHash holds the Cat bits, read with GetInt; DataHash holds the
        /// serialized Profile string.
        /// </summary>
        internal static readonly int FlagsHash = StringExtensionMethods.GetStableHashCode("Skald_LearnFlags");
        internal static readonly int DataHash = StringExtensionMethods.GetStableHashCode("Skald_Learned");
        /// <summary>
        /// Serialize keeps at most this many enemies, the ones with the most fights, so the rest
        /// drop out of storage.
        /// </summary>
        internal const int MaxEnemies = 24;
        internal const float FullTrustFights = 20f;

        /// <summary>
        /// Learned stats for one enemy name. N counts only the fights that passed the checks in
        /// OnEnemyDied, and -1 on the float fields means nothing has been learned yet.
        /// </summary>
        internal sealed class Enemy
        {
            public string Key;
            public int N;
            public int RetreatN;                    // fights where there was a backing-off sample to average
            public int Melee, Ranged, Power;        // hits the owner landed, by style
            public float RetreatStam = -1f;         // stamina fraction at which the owner backs off (clamped samples)
            public float Dist = -1f;    // distance the owner kept from them mid-fight (weighted mean)
        }

        /// <summary>
        /// In-memory form of the stored string. Foods and Plants map an item or piece name to a
        /// count, and Gather maps a bucket name to a count.
        /// </summary>
        internal sealed class Profile
        {
            public int Version = 1;
            public readonly Dictionary<string, Enemy> Enemies = new Dictionary<string, Enemy>();
            public readonly Dictionary<string, int> Foods = new Dictionary<string, int>();
            public readonly Dictionary<string, int> Gather = new Dictionary<string, int>();       // what the owner gathers: wood, stone, ore, forage
            public readonly Dictionary<string, int> Plants = new Dictionary<string, int>();       // what he plants
        }

        private static string FormatFloat(float v) => v.ToString("0.###", CultureInfo.InvariantCulture);
        /// <summary>
        /// Returns -1 for anything it cannot parse, matching the not-learned marker of the float
        /// fields; integer fields read through it also become -1 in that case.
        /// </summary>
        private static float ParseFloat(string s) { float v; return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : -1f; }

        /// <summary>
        /// Rebuilds a Profile from sections split on '|'. "E:" holds ';'-separated enemy entries
        /// with comma fields, and "F:", "G:" and "P:" hold name=count lists. Any other section,
        /// such as the leading "v1", is ignored. An empty string gives an empty profile, and an
        /// exception leaves whatever was read so far.
        /// </summary>
        internal static Profile Load(ZDO z)
        {
            var p = new Profile();
            string s = SkaldNetStore.Get(z, DataHash);
            if (s.Length == 0) return p;
            try
            {
                foreach (string part in s.Split('|'))
                {
                    if (part.StartsWith("E:", StringComparison.Ordinal))
                    {
                        foreach (string t in part.Substring(2).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            string[] f = t.Split(',');
                            // Entries with fewer than seven fields, such as one cut short by the
                            // 4000-character limit, are skipped.
                            if (f.Length < 7) continue;
                            var e = new Enemy { Key = f[0], N = (int)ParseFloat(f[1]), RetreatStam = ParseFloat(f[2]), RetreatN = (int)ParseFloat(f[3]),
                                Melee = (int)ParseFloat(f[4]), Ranged = (int)ParseFloat(f[5]), Dist = ParseFloat(f[6]) };
                            // Power is an optional eighth field, so seven-field entries still load
                            // with Power 0. A failed parse (-1) is raised to 0.
                            if (f.Length >= 8) e.Power = Mathf.Max(0, (int)ParseFloat(f[7]));
                            // A repeated key overwrites the earlier entry.
                            p.Enemies[e.Key] = e;
                        }
                    }
                    else if (part.StartsWith("F:", StringComparison.Ordinal) || part.StartsWith("G:", StringComparison.Ordinal) || part.StartsWith("P:", StringComparison.Ordinal))
                    {
                        // Only the F, G and P tags reach this line, so anything that is not F or G
                        // is P.
                        var dict = part[0] == 'F' ? p.Foods : part[0] == 'G' ? p.Gather : p.Plants;
                        foreach (string t in part.Substring(2).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                        { string[] kv = t.Split('='); if (kv.Length == 2) dict[kv[0]] = (int)ParseFloat(kv[1]); }
                    }
                }
            }
            catch (Exception e) { CompanionsPlugin.Log.LogWarning("[Learn] profile unreadable - starting fresh: " + e.Message); }
            return p;
        }

        /// <summary>
        /// Writes "v1|E:", then enemies by fight count, then "|F:" with the ten most eaten foods,
        /// then the Gather and Plants sections. Separator characters are stripped from keys so Load
        /// can split the text back; keys that differ only by those characters end up as one entry
        /// after a reload.
        /// </summary>
        internal static string Serialize(Profile p)
        {
            // keep it bounded: top enemies by fights, top 10 foods - capped at 4000 chars
            var sb = new StringBuilder("v1|E:");
            var list = new List<Enemy>(p.Enemies.Values);
            // Descending by N, so the MaxEnemies cap keeps the most-fought enemies; tied counts
            // have no fixed order.
            list.Sort((a, b) => b.N.CompareTo(a.N));
            int n = 0;
            foreach (Enemy e in list)
            {
                // n is compared before it is incremented, so exactly MaxEnemies entries are
                // written: the 25th enemy stops the loop.
                if (n++ >= MaxEnemies) break;
                // The field order must match Load's: key, N, RetreatStam, RetreatN, Melee, Ranged,
                // Dist, Power.
                sb.Append(e.Key.Replace(",", "").Replace(";", "").Replace("|", "")).Append(',')
                  .Append(e.N).Append(',').Append(FormatFloat(e.RetreatStam)).Append(',').Append(e.RetreatN).Append(',')
                  .Append(e.Melee).Append(',').Append(e.Ranged).Append(',').Append(FormatFloat(e.Dist)).Append(',').Append(e.Power).Append(';');
            }
            // The food tag is written even when there are no foods, unlike the Gather and Plants
            // sections.
            sb.Append("|F:");
            var foods = new List<KeyValuePair<string, int>>(p.Foods);
            foods.Sort((a, b) => b.Value.CompareTo(a.Value));
            n = 0;
            foreach (var kv in foods)
            {
                if (n++ >= 10) break;
                sb.Append(kv.Key.Replace("=", "").Replace(";", "").Replace("|", "")).Append('=').Append(kv.Value).Append(';');
            }
            AppendCounts(sb, "|G:", p.Gather, 10);
            AppendCounts(sb, "|P:", p.Plants, 10);
            string s = sb.ToString();
            // The cut can fall mid-entry; Load drops such an entry if it has too few fields.
            return s.Length > 4000 ? s.Substring(0, 4000) : s;
        }

        /// <summary>
        /// Appends the tag and the top max entries by count. An empty dictionary adds nothing, so
        /// Load sees no section at all.
        /// </summary>
        private static void AppendCounts(StringBuilder sb, string tag, Dictionary<string, int> d, int max)
        {
            if (d.Count == 0) return;
            sb.Append(tag);
            var l = new List<KeyValuePair<string, int>>(d);
            l.Sort((a, b) => b.Value.CompareTo(a.Value));
            int n = 0;
            foreach (var kv in l) { if (n++ >= max) break; sb.Append(kv.Key.Replace("=", "").Replace(";", "").Replace("|", "")).Append('=').Append(kv.Value).Append(';'); }
        }

        /// <summary>
        /// A null ZDO reads as no flags, so nothing is learned for it.
        /// </summary>
        internal static Cat Flags(ZDO z) => z == null ? Cat.None : (Cat)z.GetInt(FlagsHash, (int)Cat.None);
        /// <summary>
        /// Example: flags 3 (On|Combat) gives true for Combat and false for Food. Flags 2 alone
        /// gives false for every category because On is missing.
        /// </summary>
        internal static bool Learning(ZDO z, Cat c) => (Flags(z) & Cat.On) != 0 && (Flags(z) & c) != 0;

        /// <summary>
        /// Picks the first companion in AllCompanions for which SkaldTrace.Own succeeds; all
        /// learning goes to that one.
        /// </summary>
        internal static bool MyCompanion(out CompanionSetup c, out ZDO z)
        {
            foreach (var cs in CompanionSetup.AllCompanions)
                if (SkaldTrace.Own(cs, out z)) { c = cs; return true; }
            c = null; z = null; return false;
        }

        // ---------- one mind's profile: per-companion session + whole forgetting + reset ----------

        private static readonly Dictionary<long, string[]> _sessionStart = new Dictionary<long, string[]>();

        private static long Uid(ZDO z) => SkaldSoul.FileId(z);

        /// <summary>
        /// Records the profile, brain and bandit strings the first time a companion is touched in
        /// this run. Later calls do nothing, so ForgetSession rolls back to that first moment. Each
        /// learning path calls this before it writes.
        /// </summary>
        internal static void TouchSession(ZDO z)
        {
            long id = Uid(z);
            if (!_sessionStart.ContainsKey(id))
                _sessionStart[id] = new[] { SkaldNetStore.Get(z, DataHash), SkaldNetStore.Get(z, SkaldMind.BrainHash), SkaldNetStore.Get(z, SkaldMind.BanditHash) };
        }

        /// <summary>A released companion's session start is not the next one's.</summary>
        internal static void Released(ZDO z) { _sessionStart.Remove(Uid(z)); SkaldNetStore.Forget(z); }

        /// <summary>Forget everything THIS companion learned this session - restore how he was when you joined.</summary>
        internal static string ForgetSession(ZDO z)
        {
            if (z == null) return "No companion here.";
            string[] start;
            // With no recorded start, none of the learning paths has written anything for this
            // companion in this run.
            if (!_sessionStart.TryGetValue(Uid(z), out start))
                return "Nothing learned this session yet.";
            // Restores all three strings together. The recorded start is kept, so a second call
            // restores the same values again.
            SkaldNetStore.Set(z, DataHash, start[0]);
            SkaldNetStore.Set(z, SkaldMind.BrainHash, start[1]);
            SkaldNetStore.Set(z, SkaldMind.BanditHash, start[2]);
            SkaldMind.Forget(z);
            SkaldMind.ForgetMoments(z);
            CompanionsPlugin.Log.LogInfo("[Learn] FORGOT this session - profile restored to how it was when you joined");
            return "Forgotten - I'm back to what I knew when you arrived today.";
        }

        /// <summary>Everything he has learned, whole - backup + wipe.</summary>
        internal static string Reset(ZDO z)
        {
            if (z == null) return "No companion here.";
            // The snapshot is taken before anything is blanked, so the file holds what is about to
            // be cleared. A failed snapshot only logs, and the wipe still happens.
            Snapshot(z, "before-reset");
            // An empty string makes Load return an empty profile. The recorded session start is
            // left in place.
            SkaldNetStore.Set(z, DataHash, "");
            SkaldNetStore.Set(z, SkaldMind.BrainHash, "");
            SkaldNetStore.Set(z, SkaldMind.BanditHash, "");
            SkaldMind.Forget(z);
            SkaldMind.ArchiveMoments(z);
            CompanionsPlugin.Log.LogInfo("[Learn] RESET - everything learned cleared incl. the brain and job scores (snapshot saved first)");
            return "Reset - I've let go of everything I learned from you. (A copy was saved first.)";
        }

        /// <summary>
        /// Writes the three stored strings, one per line, to a text file in a "brains" folder
        /// beside the plugin assembly, under the world UID, or "world" when there is no network
        /// instance. The file name is the companion's name with invalid characters turned into '_',
        /// then the Uid and the date, plus the tag and time when a tag is given. Errors are only
        /// logged.
        /// </summary>
        internal static void Snapshot(ZDO z, string tag)
        {
            try
            {
                string dir = Path.Combine(Path.GetDirectoryName(typeof(SkaldLearn).Assembly.Location),
                    "brains", ZNet.instance != null ? ZNet.instance.GetWorldUID().ToString() : "world");
                Directory.CreateDirectory(dir);
                string who = z.GetString(CompanionSetup.NameHash, "Companion");
                foreach (char c in Path.GetInvalidFileNameChars()) who = who.Replace(c, '_');
                // With a null tag the name carries only the date, so later untagged snapshots that
                // day overwrite the same file.
                File.WriteAllText(Path.Combine(dir,
                    who + "_" + Uid(z) + "_" + DateTime.Now.ToString("yyyyMMdd") + (tag != null ? "_" + tag + DateTime.Now.ToString("HHmmss") : "") + ".txt"),
                    SkaldNetStore.Get(z, DataHash) + "\n" + SkaldNetStore.Get(z, SkaldMind.BrainHash) + "\n" + SkaldNetStore.Get(z, SkaldMind.BanditHash));
            }
            catch (Exception e) { CompanionsPlugin.Log.LogWarning("[Learn] snapshot failed: " + e.Message); }
        }

        /// <summary>
        /// The last date+companion key, one string shared by all companions.
        /// </summary>
        private static string _lastSnapDay = "";
        private static void DailySnapshot(ZDO z)
        {
            // Example: a second good fight on the same day with the same companion returns early.
            // Switching to another companion and back changes the key, so a new snapshot is
            // written.
            string d = DateTime.Now.ToString("yyyyMMdd") + Uid(z);
            if (d == _lastSnapDay) return;
            _lastSnapDay = d;
            Snapshot(z, null);
        }

        // ---------- capture ----------

        /// <summary>
        /// What makes a fight VALID to learn from: no god mode, no debug flying, no ghost mode,
        /// and not riding or sailing.
        /// </summary>
        internal static bool RealFightContext(Player p, out string why)
        {
            // Also gates learning from pickups and planting, not only fights.
            why = null;
            if (p == null) { why = "no player"; return false; }
            if (p.InGodMode()) { why = "god mode"; return false; }
            if (p.InDebugFlyMode() || p.IsDebugFlying()) { why = "fly mode"; return false; }
            if (p.InGhostMode()) { why = "ghost mode"; return false; }
            if (p.IsAttached()) { why = "riding / sailing"; return false; }
            return true;
        }

        /// <summary>
        /// Starts or updates the Fight for the victim on each hit the local player lands. Hits on
        /// players, tamed creatures or duel targets are ignored entirely. Other hits reach
        /// SkaldOrders before the learning checks, so that call does not depend on the learning
        /// flags.
        /// </summary>
        internal static void OnOwnerHit(Character victim, HitData hit)
        {
            Player me = Player.m_localPlayer;
            // duels teach nothing
            if (me == null || victim == null || victim.IsPlayer() || victim.IsTamed() || SkaldDuel.InDuel(victim)) return;

            SkaldOrders.NoteOwnerHit(victim);

            ZDO z;
            CompanionSetup mine;
            if (!MyCompanion(out mine, out z) || !Learning(z, Cat.Combat)) return;
            if (!BaseAI.IsEnemy(me, victim)) return;     // only real enemies
            TouchSession(z);

            int id = victim.GetInstanceID();
            Fight f;
            // Health is captured at the first hit, so StartHealth is the owner's health when he
            // first struck this enemy.
            if (!_fights.TryGetValue(id, out f))
            {
                f = new Fight { Enemy = victim, Key = victim.m_name, StartHealth = me.GetHealth(), MinHealth = me.GetHealth(), MaxHealth = me.GetMaxHealth() };
                _fights[id] = f;
            }
            string junkWhy;
            // The junk flag sticks for the rest of the fight even if later hits are in a normal
            // context, and OnEnemyDied then discards the whole fight.
            if (!RealFightContext(me, out junkWhy)) { f.Junk = true; f.JunkWhy = junkWhy; }   // no survival consequences in this fight
            var cur = me.GetCurrentWeapon();
            // The bow item type, or the bow, crossbow, elemental or blood magic skill, counts as
            // ranged. Everything else, including no weapon, counts as melee.
            if (cur != null && (cur.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow || cur.m_shared.m_skillType == Skills.SkillType.Bows
                || cur.m_shared.m_skillType == Skills.SkillType.Crossbows || cur.m_shared.m_skillType == Skills.SkillType.ElementalMagic
                || cur.m_shared.m_skillType == Skills.SkillType.BloodMagic))
                f.Ranged++;
            else
                f.Melee++;
            if (Time.time - OwnerSpecialAt < 1.5f) f.Power++;   // hit landed shortly after a powered-up attack
            // Distance is summed per hit, and OnEnemyDied divides it by Hits to get the mean.
            f.DistSum += Vector3.Distance(me.transform.position, victim.transform.position);
            f.Hits++;
            f.LastHitTime = Time.time;
        }

        /// <summary>Remember the lowest health you reached, so we can tell a fight that cost you too much.</summary>
        internal static void OnOwnerDamaged(Player me)
        {
            // Updates every open fight, since the damage is not tied to any one of them here.
            foreach (Fight f in _fights.Values)
                f.MinHealth = Mathf.Min(f.MinHealth, me.GetHealth());
        }

        /// <summary>
        /// Open fights keyed by the enemy's Unity instance id. They are only kept in memory, never
        /// stored.
        /// </summary>
        private static readonly Dictionary<int, Fight> _fights = new Dictionary<int, Fight>();

        internal static void Tick()
        {
            Player me = Player.m_localPlayer;
            if (me == null || _fights.Count == 0) return;
            List<int> done = null;
            foreach (var kv in _fights)
            {
                Fight f = kv.Value;
                // A fight ends here without learning anything when the enemy object is gone or has
                // not been hit for 60 seconds. Ids are removed after the loop because a Dictionary
                // cannot change while it is enumerated.
                if (f.Enemy == null || Time.time - f.LastHitTime > 60f) { (done ?? (done = new List<int>())).Add(kv.Key); continue; }
                float dist = Vector3.Distance(me.transform.position, f.Enemy.transform.position);
                float distAtHit;
                // Within 0.2 s of a hit the reference distance is refreshed. After that it
                // freezes, so any later growth measures the gap opened since the last hit.
                if (!_distAtLastHit.TryGetValue(kv.Key, out distAtHit) || Time.time - f.LastHitTime < 0.2f)
                    _distAtLastHit[kv.Key] = distAtHit = dist;            // remember it while you're still hitting
                // Example: last hit 2 s ago at 4 m, now 8 m away with 60% stamina; 8 - 4 = 4 > 3,
                // so 0.6 is recorded. This happens only once per fight, because RetreatStam must
                // still be -1.
                if (f.RetreatStam < 0f && f.Hits > 0 && Time.time - f.LastHitTime > 1.5f
                    && dist < 20f && dist - distAtHit > 3f
                    && me.GetStaminaPercentage() < 0.8f)                  // you opened the gap after your hit, and you're tired
                    f.RetreatStam = me.GetStaminaPercentage();            // retreat learns: only after you've tagged it
            }
            if (done != null) foreach (int id in done) { _fights.Remove(id); _distAtLastHit.Remove(id); }
        }

        /// <summary>
        /// Reference distances by fight id, removed together with their fight.
        /// </summary>
        private static readonly Dictionary<int, float> _distAtLastHit = new Dictionary<int, float>();

        /// <summary>Time of the owner's last powered-up attack; hits shortly after it count as specials.</summary>
        internal static float OwnerSpecialAt = -99f;

        /// <summary>
        /// Running tally for one encounter with one enemy. Junk marks a fight seen in a context
        /// that RealFightContext rejects.
        /// </summary>
        private sealed class Fight
        {
            public Character Enemy;
            public string Key;
            public float StartHealth, MinHealth, MaxHealth;
            public int Melee, Ranged, Power;
            public float DistSum;
            public int Hits;
            public float LastHitTime;
            public bool Junk;
            public string JunkWhy;
            public float RetreatStam = -1f;
        }

        /// <summary>
        /// When a tracked enemy dies, drops its fight and, if the fight passes the checks, folds it
        /// into the stored profile. The checks run in order: a companion exists, the fight is not
        /// junk, the owner is alive, he lost at most half his max health, and he landed at least
        /// one hit.
        /// </summary>
        internal static void OnEnemyDied(Character enemy)
        {
            int id = enemy.GetInstanceID();
            Fight f;
            if (!_fights.TryGetValue(id, out f)) return;
            _fights.Remove(id);
            _distAtLastHit.Remove(id);
            Player me = Player.m_localPlayer;
            ZDO z;
            CompanionSetup mine;
            if (me == null || !MyCompanion(out mine, out z)) return;
            // The "$enemy_" prefix is dropped only for the logs; the profile keys by the full
            // f.Key, the same key For uses.
            string key = f.Key.Replace("$enemy_", "");
            if (f.Junk) { CompanionsPlugin.Log.LogInfo("[Learn] ignored fight vs " + key + ": " + f.JunkWhy); return; }   // god/fly watching teaches nothing
            if (me.IsDead() || me.GetHealth() <= 0f) { CompanionsPlugin.Log.LogInfo("[Learn] ignored fight vs " + key + ": you died"); return; }   // a win you didn't walk away from teaches nothing
            // Example: start 100, lowest 40, max 100 gives 0.6, above 0.5, so the fight is
            // ignored. The floor of 1 on max health avoids dividing by zero.
            float lost = (f.StartHealth - f.MinHealth) / Mathf.Max(1f, f.MaxHealth);
            if (lost > 0.5f) { CompanionsPlugin.Log.LogInfo(string.Format("[Learn] ignored fight vs {0}: you lost {1:F0} % health (a bad fight teaches nothing)", key, lost * 100f)); return; }
            if (f.Hits < 1) return;

            Profile prof = Load(z);
            Enemy e;
            if (!prof.Enemies.TryGetValue(f.Key, out e))
            { e = new Enemy { Key = f.Key }; prof.Enemies[f.Key] = e; }
            float oldRetreat = e.RetreatStam, oldDist = e.Dist;

            e.N++;
            e.Melee += f.Melee; e.Ranged += f.Ranged; e.Power += f.Power;
            // The rate is 1/N, so early fights average equally. From the 13th fight on it is
            // floored at 0.08 (1/13 ≈ 0.077), so each fight moves the value 8% of the way.
            // Example: Dist is 4 after one fight; a second fight averaging 6 at rate 0.5 gives 5.
            float rate = Mathf.Max(1f / e.N, 0.08f);
            float avg = f.DistSum / f.Hits;
            // -1 means no value yet, so the first fight sets the distance directly.
            e.Dist = e.Dist < 0f ? avg : e.Dist + (avg - e.Dist) * rate;
            if (f.RetreatStam >= 0f)
            {
                // Samples are clamped to 20–60% stamina, so a sample at 10% counts as 20%. They
                // use their own count, RetreatN, since not every fight yields a sample.
                float kiteClamped = Mathf.Clamp(f.RetreatStam, 0.2f, 0.6f);
                e.RetreatN++;
                float retreatRate = Mathf.Max(1f / e.RetreatN, 0.08f);
                e.RetreatStam = e.RetreatStam < 0f ? kiteClamped : e.RetreatStam + (kiteClamped - e.RetreatStam) * retreatRate;
            }

            // Stores the whole profile again; if more than MaxEnemies are known, Serialize drops
            // the lowest counts, which can include this enemy.
            SkaldNetStore.Set(z, DataHash, Serialize(prof));
            DailySnapshot(z);
            CompanionsPlugin.Log.LogInfo(string.Format("[Learn] good fight vs {0} ({1} total, lost {2:F0} %): style {3} {4} hits at {5:F1} m",
                key, e.N, lost * 100f, f.Ranged > f.Melee ? "ranged" : "melee", f.Hits, avg)
                + " | distance " + (oldDist < 0f ? "-" : FormatFloat(oldDist)) + " -> " + FormatFloat(e.Dist)
                + (f.RetreatStam >= 0f ? string.Format(" | backs off at stamina {0} -> {1:F0}% ({2} times)",
                    oldRetreat < 0f ? "-" : (oldRetreat * 100f).ToString("F0") + "%", e.RetreatStam * 100f, e.RetreatN) : ""));
        }

        /// <summary>
        /// Counts each successful meal by the item's name, when Food learning is on.
        /// </summary>
        internal static void OnOwnerAte(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null) return;
            ZDO z;
            CompanionSetup mine;
            if (!MyCompanion(out mine, out z) || !Learning(z, Cat.Food)) return;
            TouchSession(z);
            Profile p = Load(z);
            string key = item.m_shared.m_name;
            int n;
            // TryGetValue leaves n at 0 for a new food, so the first meal stores 1.
            p.Foods.TryGetValue(key, out n);
            p.Foods[key] = n + 1;
            SkaldNetStore.Set(z, DataHash, Serialize(p));
            CompanionsPlugin.Log.LogInfo(string.Format("[Learn] you ate {0} ({1} times) - favourite foods noted", key.Replace("$item_", ""), n + 1));
        }

        // ---------- what the owner gathers & plants ----------

        /// <summary>Buckets owner pickups: wood/stone/ore/forage/fish/hunt.</summary>
        internal static string GatherKind(string item)
        {
            if (string.IsNullOrEmpty(item)) return null;
            // Lower-cases and strips "$item_" before the checks, and the first matching rule wins.
            // Example: "$item_CopperOre" becomes "copperore", which ends with "ore", so it is
            // "ore". Unmatched names return null and are not learned.
            string k = item.ToLowerInvariant().Replace("$item_", "");
            if (k == "wood" || k == "finewood" || k == "roundlog" || k == "elderbark" || k == "yggdrasilwood" || k == "blackwood") return "wood";
            if (k == "stone" || k == "flint" || k == "blackmarble" || k == "obsidian" || k == "grausten") return "stone";
            if (k.EndsWith("ore") || k.EndsWith("scrap") || k == "flametal") return "ore";
            if (k.Contains("berr") || k.StartsWith("mushroom") || k == "thistle" || k == "dandelion" || k == "raspberries" || k == "blueberries" || k == "cloudberries") return "forage";
            if (k.Contains("fish")) return "fish";
            if (k.Contains("meat") || k.Contains("hide") || k == "leatherscraps" || k == "feathers" || k.Contains("trophy")) return "hunt";
            return null;
        }

        /// <summary>
        /// Counts only items that fall into a bucket, and counts them by bucket rather than by item
        /// name.
        /// </summary>
        internal static void OnOwnerPickup(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null) return;
            string kind = GatherKind(item.m_shared.m_name);
            if (kind == null) return;
            ZDO z;
            CompanionSetup mine;
            if (!MyCompanion(out mine, out z) || !Learning(z, Cat.Gathering)) return;
            string why;
            if (!RealFightContext(Player.m_localPlayer, out why)) return;       // watching doesn't teach
            TouchSession(z);
            Profile p = Load(z);
            int n;
            p.Gather.TryGetValue(kind, out n);
            // The stack size is added, at least 1: picking up a stack of 30 wood adds 30 to
            // "wood".
            p.Gather[kind] = n + Mathf.Max(1, item.m_stack);
            SkaldNetStore.Set(z, DataHash, Serialize(p));
            DailySnapshot(z);
            CompanionsPlugin.Log.LogInfo(string.Format("[Learn] you gathered {0}x {1} ({2} now {3})",
                item.m_stack, item.m_shared.m_name.Replace("$item_", ""), kind, n + Mathf.Max(1, item.m_stack)));
        }

        /// <summary>
        /// Counts placed pieces that carry a Plant component, by piece name. Each one also adds 1
        /// to Gather's "farm" bucket, so planting shows up in GatherShares and Summary.
        /// </summary>
        internal static void OnOwnerPlanted(Piece piece)
        {
            if (piece == null || piece.GetComponent<Plant>() == null) return;
            ZDO z;
            CompanionSetup mine;
            if (!MyCompanion(out mine, out z) || !Learning(z, Cat.Farming)) return;
            string why;
            if (!RealFightContext(Player.m_localPlayer, out why)) return;       // watching doesn't teach
            TouchSession(z);
            Profile p = Load(z);
            string key = piece.m_name;
            int n, g;
            p.Plants.TryGetValue(key, out n);
            p.Plants[key] = n + 1;
            p.Gather.TryGetValue("farm", out g);
            p.Gather["farm"] = g + 1;
            SkaldNetStore.Set(z, DataHash, Serialize(p));
            CompanionsPlugin.Log.LogInfo(string.Format("[Learn] you planted {0} ({1} times)", key.Replace("$piece_", "").Replace("$item_", ""), n + 1));
        }

        /// <summary>What kinds of thing this owner gathers, as shares (0..1).</summary>
        internal static Dictionary<string, float> GatherShares(ZDO z)
        {
            // Returns an empty result until the stored buckets total at least 20. Example: wood 15
            // and stone 10 give a total of 25, so wood is 0.6 and stone 0.4. Only the buckets
            // Serialize kept are counted.
            var r = new Dictionary<string, float>();
            Profile p = Load(z);
            float total = 0f;
            foreach (int v in p.Gather.Values) total += v;
            if (total < 20f) return r;
            foreach (var kv in p.Gather) r[kv.Key] = kv.Value / total;
            return r;
        }

        // ---------- what the companion uses ----------

        /// <summary>0..1: how much of what he's learned he's allowed to act on. Starts after three fights, full at twenty.</summary>
        internal static float Trust(Enemy e) => e == null ? 0f : Mathf.Clamp01((e.N - 3f) / (FullTrustFights - 3f));

        /// <summary>
        /// Looks the enemy up by its raw m_name, the same key OnEnemyDied stores, and loads the
        /// whole profile on each call. Returns null for a null argument or an enemy with no good
        /// fight recorded.
        /// </summary>
        internal static Enemy For(ZDO z, Character enemy)
        {
            if (z == null || enemy == null) return null;
            Enemy e;
            Load(z).Enemies.TryGetValue(enemy.m_name, out e);
            return e;
        }

        /// <summary>
        /// Builds lines for up to max enemies by fight count, then the top four foods, then the top
        /// five gather buckets. Plants are neither listed nor counted in the empty check.
        /// </summary>
        internal static string Summary(ZDO z, int max)
        {
            Profile p = Load(z);
            if (p.Enemies.Count == 0 && p.Foods.Count == 0 && p.Gather.Count == 0) return "Nothing learned yet.";
            var list = new List<Enemy>(p.Enemies.Values);
            list.Sort((a, b) => b.N.CompareTo(a.N));
            var sb = new StringBuilder();
            int n = 0;
            foreach (Enemy e in list)
            {
                if (n++ >= max) break;
                sb.Append(e.Key.Replace("$enemy_", "")).Append(": ").Append(e.N).Append(" fights, ")
                  .Append(e.Ranged > e.Melee ? "ranged" : "melee");
                // The share of specials among all hits: 5 powered hits out of 20 gives 25%. The
                // Max with 1 guards against zero hits.
                if (e.Power > 0) sb.Append(", specials ").Append((100f * e.Power / Mathf.Max(1, e.Melee + e.Ranged)).ToString("F0")).Append('%');
                if (e.RetreatStam >= 0f) sb.Append(", backs off at ").Append((e.RetreatStam * 100f).ToString("F0")).Append("% stamina");
                sb.Append(", trust ").Append((Trust(e) * 100f).ToString("F0")).Append("%\n");
            }
            if (p.Foods.Count > 0)
            {
                var foods = new List<KeyValuePair<string, int>>(p.Foods);
                foods.Sort((a, b) => b.Value.CompareTo(a.Value));
                sb.Append("Favourite foods: ");
                for (int i = 0; i < foods.Count && i < 4; i++) sb.Append(i > 0 ? ", " : "").Append(foods[i].Key.Replace("$item_", ""));
                sb.Append('\n');
            }
            if (p.Gather.Count > 0)
            {
                var g = new List<KeyValuePair<string, int>>(p.Gather);
                g.Sort((a, b) => b.Value.CompareTo(a.Value));
                sb.Append("You gather most: ");
                for (int i = 0; i < g.Count && i < 5; i++) sb.Append(i > 0 ? ", " : "").Append(g[i].Key).Append(' ').Append(g[i].Value);
            }
            // Drops the trailing newline left by the enemy or food lines.
            return sb.ToString().TrimEnd('\n');
        }
    }

    // ---------- harmony hooks ----------

    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class SkaldLearnHitPatch
    {
        /// <summary>
        /// Runs after Character.RPC_Damage. A hit by the local player goes to OnOwnerHit. A hit on
        /// the local player updates the lowest-health mark of open fights and records the attacker
        /// and time for SkaldChatter. Exceptions are only logged, so they do not escape this hook.
        /// </summary>
        private static void Postfix(Character __instance, HitData hit)
        {
            try
            {
                if (hit == null) return;
                Player me = Player.m_localPlayer;
                if (me == null) return;
                if (ReferenceEquals(hit.GetAttacker(), me))
                    SkaldLearn.OnOwnerHit(__instance, hit);
                else if (ReferenceEquals(__instance, me))
                {
                    SkaldLearn.OnOwnerDamaged(me);
                    Character att = hit.GetAttacker();
                    if (att != null) { SkaldChatter.LastOwnerHitBy = att.m_name; SkaldChatter.LastOwnerHitAt = Time.time; }
                }
            }
            catch (Exception e) { CompanionsPlugin.Log.LogWarning("[Learn] hit hook: " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(Character), "OnDeath")]
    internal static class SkaldLearnDeathPatch
    {
        /// <summary>
        /// Runs as a prefix, before the game's own OnDeath, for non-player characters. It hands the
        /// death to learning, memory and chatter in that order.
        /// </summary>
        private static void Prefix(Character __instance)
        {
            try
            {
                if (__instance != null && !__instance.IsPlayer())
                {
                    SkaldLearn.OnEnemyDied(__instance);
                    SkaldMemory.OnEnemyDied(__instance);
                    SkaldChatter.OnEnemyDied(__instance);
                }
            }
            catch (Exception e) { CompanionsPlugin.Log.LogWarning("[Learn] death hook: " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.EatFood))]
    internal static class SkaldLearnEatPatch
    {
        /// <summary>
        /// Counts only a meal that succeeded (__result true) and only for the local player.
        /// </summary>
        private static void Postfix(Player __instance, ItemDrop.ItemData item, bool __result)
        {
            try
            {
                if (__result && ReferenceEquals(__instance, Player.m_localPlayer))
                    SkaldLearn.OnOwnerAte(item);
            }
            catch (Exception e) { CompanionsPlugin.Log.LogWarning("[Learn] eat hook: " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(Humanoid), "Pickup")]
    internal static class SkaldLearnPickupPatch
    {
        /// <summary>
        /// Clones the item data before the pickup and hands the copy to the postfix through
        /// Harmony's __state, keeping the name and stack as they were on the ground. Any error is
        /// swallowed and leaves __state null, so the postfix then does nothing.
        /// </summary>
        private static void Prefix(Humanoid __instance, GameObject go, out ItemDrop.ItemData __state)
        {
            __state = null;
            try
            {
                if (!ReferenceEquals(__instance, Player.m_localPlayer) || go == null) return;
                var d = go.GetComponent<ItemDrop>();
                if (d != null && d.m_itemData != null) __state = d.m_itemData.Clone();   // BEFORE the pickup - the dropped item's name, stack size
            }
            catch { }
        }

        /// <summary>
        /// Teaches only when the pickup succeeded.
        /// </summary>
        private static void Postfix(Humanoid __instance, bool __result, ItemDrop.ItemData __state)
        {
            try { if (__result && __state != null) SkaldLearn.OnOwnerPickup(__state); }
            catch (Exception e) { CompanionsPlugin.Log.LogWarning("[Learn] pickup hook: " + e.Message); }
        }
    }
}
