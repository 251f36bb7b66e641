using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
namespace Companions
{
    // The small brain of the companion.
    //
    // A tiny neural network (15 numbers in -> 16 hidden -> 5 actions out), learning your style in a fight:
    // when Padawan says Combat, 4 times a second the current situation and what you did about it (swung, used
    // a special attack, blocked, stepped back, held) become a lesson. Weights live in the companion's ZDO.
    //
    // Two modes, kept deliberately separate:
    //  - observing (default): nothing changes in-game; what the brain WOULD have done is counted as an
    //    agreement score beside the companion's own rule.
    //  - "let the brain drive fights": off until you say so, and only once she has learned from at least
    //    DriveMinSamples moments and her fair score has reached DriveMinAccuracy. The rule stays otherwise.
    internal static class SkaldMind
    {
        // features: 0 distance, 1 enemy swinging, 2 enemy facing us, 3 enemy targeting Her, 4 stamina,
        //           5 my hp, 6 enemy hp, 7 enemy staggered, 8 enemy blocking, 9 ranged weapon,
        //           10 special attack, 11 foes within 10 m, 12 enemy/me size ratio
        internal const int In = 15, Hid = 16, Out = 5;
        internal static readonly string[] Names = { "attack", "special", "block", "back off", "hold" };
        internal const int Attack = 0, Special = 1, Block = 2, BackOff = 3, Hold = 4;
        internal static readonly int BrainHash = "Skald_Brain".GetStableHashCode();   // v2 format
        internal static readonly int BanditHash = "Skald_Bandit".GetStableHashCode(); // per-mode learned value
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> LearningRate;
        internal static ConfigEntry<float> DriveMinAccuracy;
        internal static ConfigEntry<int> DriveMinSamples;

        internal static void Init(ConfigFile cfg)
        {
            Enabled = cfg.Bind("Mind", "Enabled", true, "[0.8.0] The companion's small neural network: learns your fight choices (Padawan -> Combat) and which jobs pay off.");
            LearningRate = cfg.Bind("Mind", "LearningRate", 0.03f, "How big each learning step is. Smaller = slower but steadier.");
            DriveMinAccuracy = cfg.Bind("Mind", "DriveMinAccuracy", 0.6f, "The brain may only drive fights once it agrees with you at least this often (0-1).");
            DriveMinSamples = cfg.Bind("Mind", "DriveMinSamples", 500, "...and has learned from at least this many moments of your fights.");
        }

        internal static readonly int DriveHash = "Skald_BrainDrive".GetStableHashCode();
        internal static bool DriveOn(ZDO z) { return z != null && z.GetBool(DriveHash, false); }

        internal sealed class Net
        {
            public float[] W1 = new float[In * Hid]; public float[] B1 = new float[Hid];
            public float[] W2 = new float[Hid * Out]; public float[] B2 = new float[Out];
            public int Samples;          // lifetime moments learned
            /// <summary>
            /// A ring of the last 300 moments: HitPos is the next slot and HitN how many are
            /// filled.
            /// </summary>
            public readonly bool[] Hits = new bool[300]; // did the brain agree with you before learning - last 300
            public int HitN, HitPos;
            // Imbalance fix: your fights are mostly "hold" (keeping distance), which let the brain ace Hold
            // while never learning to decide. Two counters plus per-action pull-up keep the decisions alive.
            public readonly float[] ClassFreq = { 0.2f, 0.2f, 0.2f, 0.2f, 0.2f };  // share of recent moments per label
            public readonly float[] ClsSeen = new float[Out];  // lifetime this-class moments (decayed)
            public readonly float[] ClsHit = new float[Out];   // lifetime times the brain was right in that class

            public static Net Fresh()
            {
                var n = new Net(); var rng = new System.Random(1234);
                for (int i = 0; i < n.W1.Length; i++) n.W1[i] = (float)(rng.NextDouble() * 2 - 1) * 0.3f;
                for (int i = 0; i < n.W2.Length; i++) n.W2[i] = (float)(rng.NextDouble() * 2 - 1) * 0.3f;
                return n;
            }

            // the honest score: the average of accuracy on each action you used (a brain that always holds
            // scores poorly here - maximising this rewards the actual choice)
            public float Balanced()
            {
                float s = 0f; int k = 0;
                for (int c = 0; c < Out; c++) if (ClsSeen[c] >= 3f) { s += ClsHit[c] / ClsSeen[c]; k++; }
                // The fair score needs at least 2 actions, each with a decayed count of 3 or more.
                // Until then it is 0, so MayDrive stays false while only one kind of move has been
                // seen.
                return k < 2 ? 0f : s / k;
            }
            public string PerMove()
            {
                string s = "";
                for (int c = 0; c < Out; c++) if (ClsSeen[c] >= 3f) s += (s.Length > 0 ? ", " : "") + Names[c] + " " + (ClsHit[c] / ClsSeen[c] * 100f).ToString("F0") + "%";
                return s.Length > 0 ? s : "not enough moves yet";
            }

            public float Accuracy()
            {
                if (HitN == 0) return 0f;
                int h = 0; for (int i = 0; i < HitN; i++) if (Hits[i]) h++;
                return (float)h / HitN;
            }

            // forward pass: fills p with the action probabilities
            public void Forward(float[] x, float[] p)
            {
                var h = _h;
                for (int j = 0; j < Hid; j++)
                {
                    float s = B1[j];
                    for (int i = 0; i < In; i++) s += W1[j * In + i] * x[i];
                    h[j] = (float)Math.Tanh(s);
                }
                float mx = float.MinValue;
                for (int o = 0; o < Out; o++)
                {
                    float s = B2[o];
                    for (int j = 0; j < Hid; j++) s += W2[o * Hid + j] * h[j];
                    p[o] = s;
                    if (s > mx) mx = s;
                }
                float sum = 0f;
                // Subtracting the largest logit before Exp keeps the exponentials at 1 or below,
                // so they cannot overflow; the probabilities come out the same.
                for (int o = 0; o < Out; o++) { p[o] = (float)Math.Exp(p[o] - mx); sum += p[o]; }
                for (int o = 0; o < Out; o++) p[o] /= sum;
            }

            // one step of cross-entropy SGD toward the lesson; returns whether the net agreed BEFORE learning
            public bool Train(float[] x, int label, float lr)
            {
                // Backprop below reads _h, which this Forward call has just filled. No other
                // Forward on this Net may run between here and the end of Train.
                var p = new float[Out]; Forward(x, p);
                bool agreed = ArgMax(p) == label;
                Hits[HitPos] = agreed; HitPos = (HitPos + 1) % Hits.Length; if (HitN < Hits.Length) HitN++;
                // track accuracy per class (slow decay)
                ClsSeen[label] = ClsSeen[label] * 0.99f + 1f;
                // Both counters decay by 0.99 per lesson of this class. Under a steady stream
                // ClsSeen approaches 1 / 0.01 = 100, so old moments fade out of the per-move
                // score.
                ClsHit[label] = ClsHit[label] * 0.99f + (agreed ? 1f : 0f);
                // class balancing: a rare move gets a bigger lesson (capped), a common move the small one
                for (int o = 0; o < Out; o++) ClassFreq[o] = ClassFreq[o] * 0.995f + (o == label ? 0.005f : 0f);
                // Rare actions get a bigger lesson. The weight is 0.2 divided by the action's
                // recent share, clamped to 0.3..5. A share of 0.6 gives about 0.33, and a share of
                // 0.04 gives 5. The 0.02 floor keeps the division finite: 0.2 / 0.02 = 10, which
                // the clamp then cuts to 5.
                float weight = Mathf.Clamp(0.2f / Mathf.Max(0.02f, ClassFreq[label]), 0.3f, 5f);
                var d2 = new float[Out];
                for (int o = 0; o < Out; o++) d2[o] = (p[o] - (o == label ? 1f : 0f)) * weight;
                var dh = new float[Hid];
                for (int o = 0; o < Out; o++)
                {
                    // dh[j] must take W2 before this same step changes it, so the hidden error
                    // uses the weights that made the prediction. d2 is p minus the one-hot label,
                    // the softmax plus cross-entropy gradient.
                    for (int j = 0; j < Hid; j++) { dh[j] += W2[o * Hid + j] * d2[o]; W2[o * Hid + j] -= lr * d2[o] * _h[j]; }
                    B2[o] -= lr * d2[o];
                }
                for (int j = 0; j < Hid; j++)
                {
                    // 1 - h² is the derivative of tanh at the stored hidden value.
                    float d1 = dh[j] * (1f - _h[j] * _h[j]);
                    for (int i = 0; i < In; i++) W1[j * In + i] -= lr * d1 * x[i];
                    B1[j] -= lr * d1;
                }
                Samples++; Dirty = true;
                return agreed;
            }
            public bool Dirty;
            public float SavedAt;

            public string Serialize()
            {
                int n = W1.Length + B1.Length + W2.Length + B2.Length;
                var f = new float[n]; int p = 0;
                Array.Copy(W1, 0, f, p, W1.Length); p += W1.Length;
                Array.Copy(B1, 0, f, p, B1.Length); p += B1.Length;
                Array.Copy(W2, 0, f, p, W2.Length); p += W2.Length;
                Array.Copy(B2, 0, f, p, B2.Length);
                var bytes = new byte[n * 4];
                Buffer.BlockCopy(f, 0, bytes, 0, bytes.Length);
                int h = 0; for (int i = 0; i < HitN; i++) if (Hits[i]) h++;
                // Layout: m2|15x16x5|samples|hits|hitN|base64 of 341 floats (240 + 16 + 80 + 5),
                // 1364 bytes. Only the count of recent hits is stored, not their order.
                return "m2|" + In + "x" + Hid + "x" + Out + "|" + Samples + "|" + h + "|" + HitN + "|" + Convert.ToBase64String(bytes);
            }

            public static Net Load(string s)
            {
                if (string.IsNullOrEmpty(s)) return null;
                var parts = s.Split('|');
                // A wrong tag or shape returns null. For then rebuilds from the moments file
                // instead of reading weights into the wrong slots.
                if (parts.Length < 6 || parts[0] != "m2" || parts[1] != In + "x" + Hid + "x" + Out) return null;
                var bytes = Convert.FromBase64String(parts[5]);
                var n = new Net();
                var f = new float[bytes.Length / 4];
                Buffer.BlockCopy(bytes, 0, f, 0, bytes.Length);
                var expectedLen = n.W1.Length + n.B1.Length + n.W2.Length + n.B2.Length;
                if (f.Length != expectedLen) return null;
                int p = 0;
                Array.Copy(f, p, n.W1, 0, n.W1.Length); p += n.W1.Length;
                Array.Copy(f, p, n.B1, 0, n.B1.Length); p += n.B1.Length;
                Array.Copy(f, p, n.W2, 0, n.W2.Length); p += n.W2.Length;
                Array.Copy(f, p, n.B2, 0, n.B2.Length);

                int.TryParse(parts[2], out n.Samples);
                int h; int.TryParse(parts[3], out h);
                int hn; int.TryParse(parts[4], out hn);
                hn = Mathf.Clamp(hn, 0, n.Hits.Length);
                // Only the hit count survives a save, so the first h slots are marked as hits.
                // Accuracy comes back the same, but the order is not restored.
                for (int i = 0; i < hn; i++) n.Hits[i] = i < h;
                // Writing resumes right after the restored entries; with a full 300 it wraps to
                // slot 0.
                n.HitN = hn; n.HitPos = hn % n.Hits.Length;
                return n;
            }
            private readonly float[] _h = new float[Hid];
        }

        private static readonly Dictionary<long, Net> _nets = new Dictionary<long, Net>();
        internal static Net For(ZDO z)
        {
            if (z == null) return null;
            long id = z.m_uid.ID;
            if (_nets.TryGetValue(id, out var n)) return n;
            string s = SkaldNetStore.Get(z, BrainHash);
            // FromBase64String throws on a broken string. The catch turns that into a null so the
            // brain is rebuilt or started fresh.
            try { n = Net.Load(s); }
            catch (Exception e) { CompanionsPlugin.Log.LogWarning("[Mind] brain unreadable - starting fresh: " + e.Message); n = null; }
            // A non-empty save that did not load is treated as an old network shape.
            if (n == null && s.Length > 0)
            {
                n = Rebuild(z, out string how);
                CompanionsPlugin.Log.LogInfo("[Mind] saved brain does not fit this version's network - " + how);
            }
            if (n == null) n = Net.Fresh();
            _nets[id] = n;
            return n;
        }

        internal static void Forget(ZDO z) { if (z != null) _nets.Remove(z.m_uid.ID); }
        /// <summary>
        /// The gate uses the fair score, not the plain recent agreement, so a brain that only
        /// copies Hold cannot unlock driving.
        /// </summary>
        internal static bool MayDrive(ZDO z, Net n) { return n != null && DriveOn(z) && n.Samples >= DriveMinSamples.Value && n.Balanced() >= DriveMinAccuracy.Value; }

        // the header line of the moments file, to recognise its recording format
        private static string FirstLine(string f) { using (var r = new StreamReader(f)) return r.ReadLine() ?? ""; }
        private static readonly Dictionary<int, float> _lastAtk = new Dictionary<int, float>();

        // the 15 features, 0..1-ish, read fresh from the world so it means the same every time
        internal static void Features(Character me, Character enemy, ItemDrop.ItemData w, float[] x)
        {
            Vector3 m = me.transform.position, f = enemy.transform.position;
            float dist = Vector3.Distance(m, f);
            Vector3 toMe = m - f; toMe.y = 0f;
            // Dot of the enemy's forward with the direction to us: 1 means it faces us, -1 means
            // it faces away. Within 0.1 m the direction is undefined, so it counts as facing.
            float facing = toMe.sqrMagnitude > 0.01f ? Vector3.Dot(enemy.transform.forward, toMe.normalized) : 1f;
            BaseAI eai = enemy.GetBaseAI();
            int foes = 0;
            foreach (Character c in Character.GetAllCharacters())
                if (c != null && !c.IsDead() && !c.IsPlayer() && !c.IsTamed() && BaseAI.IsEnemy(me, c) && Vector3.Distance(m, c.transform.position) < 10f) foes++;
            bool ranged = w != null && (w.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow
                || w.m_shared.m_skillType == Skills.SkillType.Bows || w.m_shared.m_skillType == Skills.SkillType.Crossbows);
            // Distance in tens of metres, saturating at 15 m.
            x[0] = Mathf.Clamp(dist / 10f, 0f, 1.5f);
            x[1] = enemy.InAttack() ? 1f : 0f;
            x[2] = facing;
            x[3] = eai != null && eai.GetTargetCreature() == me ? 1f : 0f;
            x[4] = me.GetStaminaPercentage();
            x[5] = me.GetHealthPercentage();
            x[6] = enemy.GetHealthPercentage();
            x[7] = enemy.IsStaggering() ? 1f : 0f;
            x[8] = enemy.IsBlocking() ? 1f : 0f;
            x[9] = ranged ? 1f : 0f;
            x[10] = w != null && w.HaveSecondaryAttack() ? 1f : 0f;
            // Foes saturate at 5. The size input that follows uses the log of the max-health ratio
            // divided by 3: an enemy with 200 hp against 100 gives ln 2 / 3 ≈ 0.23, and a ratio of
            // about 20 saturates at ±1.
            x[11] = Mathf.Clamp(foes / 5f, 0f, 1f);
            // size vs you, in log space, squashed into -1..1
            x[12] = Mathf.Clamp(Mathf.Log(Mathf.Max(1f, enemy.GetMaxHealth()) / Mathf.Max(1f, me.GetMaxHealth())) / 3f, -1f, 1f);
            // tempo - seconds since this character last attacked, up to 5 s
            int my = me.GetInstanceID();
            // Features also records attack times as a side effect. The tempo input is only right
            // if this runs on every sampled tick. A character never seen attacking reads 1, as if
            // long ago.
            if (me.InAttack()) _lastAtk[my] = Time.time;
            x[13] = _lastAtk.TryGetValue(my, out float last) ? Mathf.Clamp01((Time.time - last) / 5f) : 1f;
            // a constant input
            x[14] = 1f;
        }

        // the lesson: what YOU did right after the inputs above
        internal static int Label(Character me, bool attackedRecently, bool special, float distNow, float distBefore)
        {
            // Priority: blocking beats attacking, and attacking beats moving. Backing off means
            // gaining more than 0.3 m since the last 0.25 s tick; closing in counts as Hold.
            if (me.IsBlocking()) return Block;
            if (attackedRecently) return special ? Special : Attack;
            if (distNow - distBefore > 0.3f) return BackOff;
            return Hold;
        }

        // ----- train from YOUR fights while Padawan says Combat -------------
        internal static float OwnerAttackAt = -99f;     // shared with SkaldGuard (your hit)
        internal static bool OwnerAttackSpecial;
        internal static float HoldKeep = 0.3f;          // share of "you held" moments kept for training
        private static float _ownerDistBefore = -1f;
        private static float _next, _saveCheck;
        private static Character _ownerEnemy;
        private static float[] _prevX;
        private static float _lastLog;
        private static int _learnedSinceLog;

        internal static void Tick()
        {
            if (Enabled == null || !Enabled.Value) return;
            // Saving runs every 30 s even when not learning, so nets changed by other paths are
            // still written.
            if (Time.time >= _saveCheck) { _saveCheck = Time.time + 30f; SaveAll(); }
            if (Time.time < _next) return;
            _next = Time.time + 0.25f;
            var me = Player.m_localPlayer;
            if (me == null || me.IsDead()) return;
            if (!SkaldLearn.MyCompanion(out var comp, out var z) || !SkaldLearn.Learning(z, SkaldLearn.Cat.Combat)) return;
            // only learn in a real fight, not while you talk, forage or build
            if (!SkaldLearn.RealFightContext(me, out _)) return;
            // during a duel the learning watches YOUR swings against HER
            var enemy = SkaldDuel.Fighting && SkaldDuel.Her != null ? SkaldDuel.Her : OwnerEnemy(me);
            // Losing the enemy clears the pairing state, so the next fight starts by priming
            // again.
            if (enemy == null) { _ownerEnemy = null; _prevX = null; return; }
            float distNow = Vector3.Distance(me.transform.position, enemy.transform.position);
            var x = new float[In];
            Features(me, enemy, me.GetCurrentWeapon(), x);
            // A new enemy only primes the distance and the features; no lesson spans two
            // opponents.
            if (enemy != _ownerEnemy) { _ownerEnemy = enemy; _ownerDistBefore = distNow; _prevX = x; return; }
            bool attacked = Time.time - OwnerAttackAt < 0.3f;
            int label = Label(me, attacked, OwnerAttackSpecial, distNow, _ownerDistBefore);
            _ownerDistBefore = distNow;
            // A lesson pairs the previous tick's situation (px) with what you did since, i.e. the
            // reaction to what you saw. The current features wait for the next tick.
            var px = _prevX; _prevX = x;
            if (px == null) return;
            // Balanced teaching: most of your fight is "hold" (keeping range). Keep only a share
            // of it so the brain learns a real decision instead of copying the distance.
            if (label == Hold && UnityEngine.Random.value > HoldKeep) return;
            var net = For(z);
            net.Train(px, label, LearningRate.Value);
            Record(z, px, label, SkaldDuel.Fighting ? "duel" : enemy.m_name);
            _learnedSinceLog++;
            if (Time.time - _lastLog > 60f)
            {
                _lastLog = Time.time;
                CompanionsPlugin.Log.LogInfo($"[Mind] learning from you: {net.Samples} moments so far (+{_learnedSinceLog} in the last minute), agrees with you {net.Accuracy() * 100:F0}% (last {net.HitN}), FAIR score {net.Balanced() * 100:F0}% ({net.PerMove()}) | last: you chose {Names[label]} vs {enemy.m_name}");
                _learnedSinceLog = 0;
            }
        }

        private static Character OwnerEnemy(Player me)
        {
            // Only characters within 12 m count. Each must be targeting you or stand within 6 m;
            // the nearest wins.
            Character best = null; float bd = 12f;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsDead() || c.IsPlayer() || c.IsTamed() || !BaseAI.IsEnemy(me, c)) continue;
                float d = Vector3.Distance(me.transform.position, c.transform.position);
                var ai = c.GetBaseAI();
                // the fight you are part of: something already aimed at you, or standing with you
                if ((ai != null && ai.GetTargetCreature() == me) || d <= 6f)
                    if (d < bd) { bd = d; best = c; }
            }
            return best;
        }

        private static void SaveAll()
        {
            FlushMoments();
            foreach (var c in CompanionSetup.AllCompanions)
                if (c != null && SkaldTrace.Own(c, out var z) && _nets.TryGetValue(z.m_uid.ID, out var n) && n.Dirty)
                {
                    SkaldLearn.TouchSession(z); // auto-saved characters also get a last-trained time
                    // Only changed brains are written; Dirty goes false once the string is stored.
                    SkaldNetStore.Set(z, BrainHash, n.Serialize()); n.Dirty = false;
                    DailySnapshot(z);
                }
        }

        // rotating history - one brain copy per companion per day
        private static string _snapDay = "";
        private static void DailySnapshot(ZDO z)
        {
            // The key joins the day and the companion id; one snapshot file per companion per day
            // is written.
            string day = DateTime.Now.ToString("yyyyMMdd") + z.m_uid.ID;
            if (day == _snapDay) return;
            _snapDay = day;
            try
            {
                string dir = Path.Combine(Path.GetDirectoryName(typeof(SkaldMind).Assembly.Location), "brains",
                    ZNet.instance != null ? ZNet.instance.GetWorldUID().ToString() : "world");
                Directory.CreateDirectory(dir);
                File.WriteAllText(Path.Combine(dir, "mind_" + SkaldSoul.FileId(z) + "_" + DateTime.Now.ToString("yyyyMMdd") + ".txt"),
                    SkaldNetStore.Get(z, BrainHash) + "\n" + SkaldNetStore.Get(z, BanditHash));
            }
            catch (Exception e) { CompanionsPlugin.Log.LogWarning("[Mind] snapshot failed: " + e.Message); }
        }

        // Every fight moment is RECORDED: one line per moment in a per-world, per-companion file,
        // already in the right form to retrain on (time, enemy, what you did, 15 feature values).
        // Retraining is a job you ask for (a button on the Brain line), never something this file does on its own.
        private static readonly Dictionary<long, StringBuilder> _pending = new Dictionary<long, StringBuilder>();
        private static readonly Dictionary<long, long> _sessionLen = new Dictionary<long, long>(); // file length when this session started recording
        internal const int MomentsVersion = 2; // moments file format: each line starts with a "time,enemy" prefix
        private const long MomentsMaxBytes = 50L * 1024 * 1024;

        internal static string MomentsFile(ZDO z, bool old = false)
        {
            string dir = Path.Combine(Path.GetDirectoryName(typeof(SkaldMind).Assembly.Location), "brains",
                ZNet.instance != null ? ZNet.instance.GetWorldUID().ToString() : "world");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "moments_" + SkaldSoul.FileId(z) + (old ? ".old.csv" : ".csv"));
        }

        private static float _nextFlush;
        private static void Record(ZDO z, float[] x, int label, string enemy)
        {
            try
            {
                long id = z.m_uid.ID;
                // The file length is taken once per companion per session. ForgetMoments cuts back
                // to it.
                if (!_sessionLen.ContainsKey(id))
                {
                    string f0 = MomentsFile(z);
                    _sessionLen[id] = File.Exists(f0) ? new FileInfo(f0).Length : 0L;
                }
                if (!_pending.TryGetValue(id, out var sb)) _pending[id] = sb = new StringBuilder();
                // Commas are stripped from the enemy name so it cannot shift the CSV columns.
                sb.Append(DateTime.Now.ToString("yyyyMMddHHmmss")).Append(',').Append((enemy ?? "").Replace(",", "").Replace("$enemy_", "")).Append(',').Append(label);
                // Invariant culture keeps '.' as the decimal mark; a comma would split a value
                // into two columns.
                for (int i = 0; i < x.Length; i++) sb.Append(',').Append(x[i].ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
                sb.Append('\n');
                // Moments are written at most every 10 s, or sooner once the buffer passes 32000
                // characters.
                if (Time.time >= _nextFlush || sb.Length > 32000) FlushMoments();
            }
            catch (Exception e) { CompanionsPlugin.Log.LogWarning("[Mind] moment not recorded: " + e.Message); }
        }

        internal static void FlushMoments()
        {
            _nextFlush = Time.time + 10f;
            if (_pending.Count == 0) return;
            foreach (var c in CompanionSetup.AllCompanions)
            {
                if (c == null || !SkaldTrace.Own(c, out var z) || !_pending.TryGetValue(z.m_uid.ID, out var sb) || sb.Length == 0) continue;
                try
                {
                    string f = MomentsFile(z);
                    bool fresh = !File.Exists(f);
                    if (!fresh && !FirstLine(f).Contains("moments v" + MomentsVersion + " "))
                    {
                        // written by another build's recording format: keep it as proof, start the file again
                        string aside = f.Replace(".csv", ".v1.csv");
                        if (!File.Exists(aside)) { File.Move(f, aside); fresh = true; CompanionsPlugin.Log.LogInfo("[Mind] old v1 fight recordings kept aside as " + Path.GetFileName(aside) + " - new recordings start fresh"); }
                    }
                    // At 50 MB the file rolls to .old.csv, replacing any older one. The history on
                    // disk stays at about two files.
                    if (!fresh && new FileInfo(f).Length > MomentsMaxBytes)
                    {
                        string old = MomentsFile(z, true);
                        if (File.Exists(old)) File.Delete(old);
                        File.Move(f, old); fresh = true;
                        // The new file starts empty, so this session's cut-back point becomes 0.
                        _sessionLen[z.m_uid.ID] = 0;
                        CompanionsPlugin.Log.LogInfo("[Mind] moments file reached 50 MB - rolled over to .old.csv");
                    }
                    if (fresh) File.AppendAllText(f, "# QuareTec moments v" + MomentsVersion + " in=" + In + " labels=attack,special,block,backoff,hold\n");
                    File.AppendAllText(f, sb.ToString());
                    // The buffer is cleared only after both writes succeed, so a failed write is
                    // retried on the next flush.
                    sb.Length = 0;
                }
                catch (Exception e) { CompanionsPlugin.Log.LogWarning("[Mind] moments file write failed: " + e.Message); }
            }
        }

        // Retraining uses the moments file. These two take moments out of it: ForgetMoments cuts the file back
        // to the start of the current session, ArchiveMoments moves the whole history aside.
        internal static void ForgetMoments(ZDO z)
        {
            try
            {
                // Unwritten moments are dropped first, so nothing from this session reaches the
                // file after the cut.
                _pending.Remove(z.m_uid.ID);
                string f = MomentsFile(z);
                // With no recorded length, nothing was recorded this session, so there is nothing
                // to cut.
                if (!_sessionLen.TryGetValue(z.m_uid.ID, out long keep) || !File.Exists(f)) return;
                using (var fs = new FileStream(f, FileMode.Open, FileAccess.Write)) fs.SetLength(keep);
                CompanionsPlugin.Log.LogInfo("[Mind] moments file cut back to the start of this session (" + (keep / 1024) + " KB)");
            }
            catch (Exception e) { CompanionsPlugin.Log.LogWarning("[Mind] could not cut the moments file: " + e.Message); }
        }

        internal static void ArchiveMoments(ZDO z)
        {
            try
            {
                // Dropping the session length makes the next Record measure the new file again.
                _pending.Remove(z.m_uid.ID); _sessionLen.Remove(z.m_uid.ID);
                string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                foreach (bool old in new[] { false, true })
                {
                    string f = MomentsFile(z, old);
                    if (File.Exists(f)) File.Move(f, f.Replace(".csv", "_reset_" + stamp + ".csv"));
                }
                CompanionsPlugin.Log.LogInfo("[Mind] moments history moved aside (reset) - kept as *_reset_" + stamp + ".csv");
            }
            catch (Exception e) { CompanionsPlugin.Log.LogWarning("[Mind] could not move the moments history: " + e.Message); }
        }

        // retrain a fresh brain from every recorded moment of this companion (old archived file first).
        // Same schedule as a live fight, just more of it (3 passes), and it never touches the
        // companion's own brain - the caller decides what to do with the result.
        internal static Net Rebuild(ZDO z, out string how)
        {
            FlushMoments();
            var xs = new List<float[]>(); var ys = new List<int>();
            // The archived file goes first, so moments are replayed in the order they happened.
            foreach (bool old in new[] { true, false })
            {
                string f = MomentsFile(z, old);
                if (!File.Exists(f)) continue;
                foreach (string line in File.ReadAllLines(f))
                {
                    if (line.Length == 0 || line[0] == '#') continue; // header lines
                    var p = line.Split(',');
                    // time, enemy, label, then the features from index 3; missing features stay 0
                    if (p.Length < 4) continue;
                    if (!int.TryParse(p[2], out int label) || label < 0 || label >= Out) continue;
                    var px = new float[In];
                    for (int i = 0; i < In && 3 + i < p.Length; i++) float.TryParse(p[3 + i], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out px[i]);
                    // Older lines may lack the constant input, so it is forced here to match live
                    // features.
                    px[14] = 1f; // the constant input
                    xs.Add(px); ys.Add(label);
                }
            }
            if (xs.Count == 0) { how = "no recorded moments - starting fresh"; return null; }
            var net = Net.Fresh();
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // Fresh uses a fixed seed, so the same file always gives the same brain.
            for (int pass = 0; pass < 3; pass++)
                for (int i = 0; i < xs.Count; i++) net.Train(xs[i], ys[i], LearningRate.Value);
            // Train added 3 per moment over the passes, so Samples is reset to the real number of
            // moments.
            net.Samples = xs.Count;
            how = $"rebuilt from {xs.Count} recorded moments in {sw.ElapsedMilliseconds} ms, agrees with you {net.Accuracy() * 100:F0}%, fair score {net.Balanced() * 100:F0}% ({net.PerMove()})";
            return net;
        }

        // a button: rebuild in memory, replace the cached brain, then save it straight away
        internal static string RebuildNow(ZDO z)
        {
            if (z == null) return "No companion here.";
            var net = Rebuild(z, out string how);
            CompanionsPlugin.Log.LogInfo("[Mind] rebuild on request: " + how);
            if (net == null) return "Nothing recorded yet - fight a bit with Padawan Combat on first.";
            SkaldLearn.TouchSession(z);
            _nets[z.m_uid.ID] = net;
            net.Dirty = true;
            SkaldNetStore.Set(z, BrainHash, net.Serialize()); net.Dirty = false;
            return "Brain " + how + ".";
        }

        // ----- shadow + optional drive on an ordinary companion/outlaw fight -
        private sealed class Shadow
        {
            public float Next;
            public Character Enemy;
            public int Agree, Total;
            public float LastLog;
            public float DistBefore = -1f;
            public int Would = -1;
            public readonly int[] WouldCount = new int[Out];
        }
        private static readonly Dictionary<int, Shadow> _shadow = new Dictionary<int, Shadow>();

        internal static int CompanionMove(Component self, Character me, Humanoid hum, Character enemy, float lastAttackAt, bool lastWasSpecial)
        {
            // Everything below is wrapped so a brain bug falls back to the
            // companion's own rule instead of freezing the fight.
            try
            {
            if (Enabled == null || !Enabled.Value || !SkaldGuard.On("MindFight") || enemy == null || me == null) return -1;
            var z = self.GetComponent<ZNetView>()?.GetZDO();
            if (z == null) return -1;
            int id = self.GetInstanceID();
            if (!_shadow.TryGetValue(id, out var s)) { s = new Shadow(); _shadow[id] = s; }
            // Between 0.25 s ticks the last prediction is reused, but only while driving is still
            // allowed.
            if (Time.time < s.Next) return MayDrive(z, For(z)) ? s.Would : -1; // cached decision in between
            s.Next = Time.time + 0.25f;
            var net = For(z);
            float dist = Vector3.Distance(me.transform.position, enemy.transform.position);
            // Would is cleared on a new enemy, so the first tick against it scores nothing.
            if (enemy != s.Enemy) { s.Enemy = enemy; s.DistBefore = dist; s.Would = -1; }
            int label = Label(me, Time.time - lastAttackAt < 0.3f, lastWasSpecial, dist, s.DistBefore);
            s.DistBefore = dist;
            // Same timing as training: the prediction made on the last tick is scored against the
            // move seen now.
            if (s.Would >= 0) { s.Total++; if (s.Would == label) s.Agree++; }
            var x = new float[In];
            Features(me, enemy, hum?.GetCurrentWeapon(), x);
            var p = new float[Out];
            net.Forward(x, p);
            s.Would = ArgMax(p);
            s.WouldCount[s.Would]++;
            bool drive = MayDrive(z, net);
            if (Time.time - s.LastLog > 30f && s.Total > 0)
            {
                s.LastLog = Time.time;
                string wants = "";
                for (int c = 0; c < Out; c++) if (s.WouldCount[c] > 0) wants += $"{Names[c]} {s.WouldCount[c]}, ";
                CompanionsPlugin.Log.LogInfo((drive ? "[Mind] DRIVING" : "[Mind] shadow") + $" vs {enemy.m_name}: " +
                    $"brain matched what she did {s.Agree}/{s.Total} | brain wanted: {wants.TrimEnd(' ', ',')}" +
                    $" | learned from you: {net.Samples} moments, agrees with you {net.Accuracy() * 100:F0}%, fair score {net.Balanced() * 100:F0}%" +
                    (DriveOn(z) && !drive ? $" (drive switch ON but waiting: needs {DriveMinSamples.Value} moments and a fair score of {DriveMinAccuracy.Value * 100:F0}%)" : ""));
                s.Agree = 0; s.Total = 0; System.Array.Clear(s.WouldCount, 0, Out);
            }
            // -1 leaves the choice to the companion's own rule. 0..4 is an action index from
            // Names.
            return drive ? s.Would : -1; // -1: your class rule stays the boss
            }
            catch (Exception e) { SkaldGuard.Fail("MindFight", e); return -1; }
        }

        /// <summary>
        /// Strict &gt; keeps ties on the lowest index, so Attack wins an exact tie.
        /// </summary>
        internal static int ArgMax(float[] p) { int best = 0; for (int i = 1; i < p.Length; i++) if (p[i] > p[best]) best = i; return best; }

        internal static string Summary(ZDO z)
        {
            var n = For(z);
            string mode = DriveOn(z) ? (MayDrive(z, n) ? "DRIVING the fights" :
                $"drive ON - waiting ({n.Samples}/{DriveMinSamples.Value} moments, {n.Accuracy() * 100:F0}%/{DriveMinAccuracy.Value * 100:F0}%)") : "watching only";
            return $"Brain: learned from {n.Samples} moments of your fights, agrees with you {n.Accuracy() * 100:F0}%, fair score {n.Balanced() * 100:F0}% ({n.PerMove()}) - {mode}. " + BanditSummary(z);
        }

        // ===== The value function behind the training room score ===================
        // Per work mode the companion keeps a measured average of items delivered per minute. When a job
        // ends, what she brought home is weighed against the minutes she spent. A job under half a minute,
        // or mode 0, teaches nothing.
        internal static Dictionary<int, float> Bandit(ZDO z)
        {
            var d = new Dictionary<int, float>();
            // The stored form is "mode=value;" pairs; malformed pieces are skipped.
            foreach (var part in SkaldNetStore.Get(z, BanditHash).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var kv = part.Split('=');
                if (kv.Length == 2 && int.TryParse(kv[0], out int m) && float.TryParse(kv[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float v)) d[m] = v;
            }
            return d;
        }

        internal static void LearnJob(ZDO z, int mode, float perMinute, float minutes)
        {
            // Mode 0, negative modes and jobs under half a minute are ignored.
            if (z == null || mode <= 0 || minutes < 0.5f) return;
            var d = Bandit(z);
            float old = d.TryGetValue(mode, out float o) ? o : -1f;
            // The first job sets the value, then each job moves it 30% of the way. Old 10 and new
            // 20 gives 13.
            float value = old < 0 ? perMinute : old + (perMinute - old) * 0.3f; // first visit sets it, then blend
            d[mode] = value;
            var sb = new StringBuilder();
            foreach (var kv in d) sb.Append(kv.Key).Append('=').Append(kv.Value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)).Append(';');
            SkaldLearn.TouchSession(z);
            SkaldNetStore.Set(z, BanditHash, sb.ToString());
            CompanionsPlugin.Log.LogInfo($"[Mind] job mode{mode}: {perMinute:F1} items/min over {minutes:F1} min -> learned value {(old < 0 ? "-" : old.ToString("F1"))} -> {value:F1}");
        }

        internal static string BanditSummary(ZDO z)
        {
            var d = Bandit(z);
            if (d.Count == 0) return "Jobs: nothing measured yet.";
            var sb = new StringBuilder("Jobs: ");
            foreach (var kv in d) sb.Append(SkaldLife.NameOfMode(kv.Key)).Append(' ').Append(kv.Value.ToString("F1")).Append("/min, ");
            return sb.ToString().TrimEnd(' ', ','); // what the companion has MEASURED the jobs are worth, per minute
        }

        // everything gathered she carries or has stowed in usable chests near her home
        internal static int GatherCount(CompanionSetup c)
        {
            int n = 0;
            var hum = c.GetComponent<Humanoid>();
            Inventory inv = hum != null ? hum.GetInventory() : null;
            if (inv != null)
                foreach (var it in inv.GetAllItems())
                    if (it?.m_shared != null && SkaldLearn.GatherKind(it.m_shared.m_name) != null) n += it.m_stack;
            if (c.HasHomePosition())
            {
                Vector3 home = c.GetHomePosition();
                foreach (var cont in SkaldCache.All<Container>(5f))
                {
                    // Only built containers within 12 m of home count, and only those she may use.
                    if (cont == null || cont.GetComponent<Piece>() == null || Vector3.Distance(cont.transform.position, home) > 12f) continue;
                    // A chest locked to somebody else is not hers to count
                    if (!SkaldChestRule.CanUse(cont, c)) continue;
                    Inventory ci = cont.GetInventory();
                    if (ci == null) continue;
                    foreach (var it in ci.GetAllItems())
                        if (it?.m_shared != null && SkaldLearn.GatherKind(it.m_shared.m_name) != null) n += it.m_stack;
                }
            }
            return n;
        }
    }
}
