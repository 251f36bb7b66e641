/*
 * Keeps a ledger of which players earned which boss powers, and only the dedicated server keeps
 * it. When a boss's defeated global key reaches the server, KillPatch passes the boss key to
 * OnBossKey. OnBossKey finds the boss object and credits every ready player standing near it or
 * marked as one of its attackers, appends new credits to the earned file and logs the kill. The
 * earned credits, a seed file and ordered admin overrides are merged into a grants JSON file and
 * into a text pack for each peer, which is sent to every peer over RPC. Update polls every five
 * seconds: it reloads the seed and override files when their write times change, and it checks
 * which peers announced the client mod, warning or disconnecting those without it. All of this
 * state is held in static fields shared by the patch class and the plugin instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace Rensatec.Obleno.PowerGate
{
    // ---------------------------------------------------------------------
    // RalneRio - boss power ledger.
    //
    // When a boss dies (its global key is set), every ready player within
    // range of the boss, or who hit it, is credited with that boss. Credits
    // go to powergate_earned.tsv; together with the seed file and the admin
    // overrides they form the grants that are written to powergate_grants.json
    // and sent to every connected player. Players whose client does not
    // announce the Power Gate mod are warned, and with RequireClientMod on
    // they are disconnected.
    // ---------------------------------------------------------------------
    static class MsgWrap
    {
        /// <summary>
        /// Limits for on-screen centre messages: at most 50 characters per line and 6 lines. Wrap
        /// enforces both.
        /// </summary>
        internal const int MaxChars = 50, MaxLines = 6;
        /// <summary>
        /// Word-wraps text greedily, one word at a time. Each input line breaks on single spaces,
        /// and runs of spaces collapse because empty words are skipped. A null or empty input is
        /// returned as it is.
        /// </summary>
        internal static string Wrap(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            var lines = new List<string>();
            foreach (var src in text.Replace("\r", "").Split('\n'))
            {
                string cur = "";
                foreach (var word0 in src.Split(' '))
                {
                    if (word0.Length == 0) continue;
                    string word = word0;
                    // Words longer than MaxChars are cut into 50-character pieces, each on its own
                    // line, after flushing the pending line. For example, a 120-character word
                    // gives two full 50-character lines and leaves its last 20 characters as the
                    // start of the next line.
                    while (word.Length > MaxChars) { if (cur.Length > 0) { lines.Add(cur); cur=""; } lines.Add(word.Substring(0,MaxChars)); word=word.Substring(MaxChars); }
                    // A fresh line takes the word as it is. Otherwise the word is appended only if
                    // the space plus the word still fits within 50 characters, else the current
                    // line is flushed.
                    if (cur.Length == 0) cur = word;
                    else if (cur.Length + 1 + word.Length <= MaxChars) cur = cur + " " + word;
                    else { lines.Add(cur); cur = word; }
                }
                // Every input line is closed here, even when empty, so blank lines in the text
                // survive as blank output lines.
                lines.Add(cur);
            }
            // Output is cut to 6 lines and " ..." is added to the sixth. That line may then run
            // past 50 characters by the four added characters.
            if (lines.Count > MaxLines) { lines.RemoveRange(MaxLines, lines.Count - MaxLines); lines[MaxLines-1] = lines[MaxLines-1] + " ..."; }
            return string.Join("\n", lines.ToArray());
        }
    }

    /// <summary>
    /// The plugin GUID here matches the Harmony id used in Awake.
    /// </summary>
    [BepInPlugin("rensatec.obleno.powergate", "RalneRio", PowerGatePlugin.Version)]
    public class PowerGatePlugin : BaseUnityPlugin
    {
        /// <summary>
        /// This version is sent first in every grants package and written into the grants and
        /// status files. It is also compared against MinClientVersion by Older.
        /// </summary>
        internal const string Version = "0.2.3";
        /// <summary>
        /// Name of the RPC that carries the grants package. SendTo invokes it with the version
        /// followed by the text from PackFor.
        /// </summary>
        internal const string RpcGrants = "RalneRio_Grants";
        internal const string RpcHello = "RalneRio_Hello";
        internal const string RpcBlocked = "RalneRio_Blocked";

        /// <summary>
        /// Set once in Awake. Only a dedicated server loads the ledger and runs the polling in
        /// Update.
        /// </summary>
        internal static bool IsDedicated;
        internal static ConfigEntry<bool> RequireClientMod;
        internal static ConfigEntry<string> MinClientVersion;
        internal static Dictionary<string, HashSet<string>> Mine;
        // server: peer uid -> advertised mod version; connect time when told they need it
        internal static readonly Dictionary<long, string> Hello = new Dictionary<long, string>();
        /// <summary>
        /// Server only: the realtime at which a peer without a Hello entry was first seen ready. It
        /// starts that peer's grace period in CheckHellos.
        /// </summary>
        private static readonly Dictionary<long, float> firstSeen = new Dictionary<long, float>();
        /// <summary>
        /// Server only: the realtime before which a peer is not messaged or logged again. For
        /// outdated clients the mere presence of a key means they were already told.
        /// </summary>
        private static readonly Dictionary<long, float> nextNag = new Dictionary<long, float>();
        // which boss each guardian power comes from
        internal static readonly Dictionary<string, string> PowerToBoss = new Dictionary<string, string>
        {
            { "GP_Eikthyr", "eikthyr" }, { "GP_TheElder", "gdking" }, { "GP_Bonemass", "bonemass" },
            { "GP_Moder", "dragon" }, { "GP_Yagluth", "goblinking" }, { "GP_Queen", "queen" },
            { "GP_Fader", "fader" }
        };
        internal static readonly Dictionary<string, string> BossName = new Dictionary<string, string>
        {
            { "eikthyr", "Eikthyr" }, { "gdking", "The Elder" }, { "bonemass", "Bonemass" },
            { "dragon", "Moder" }, { "goblinking", "Yagluth" }, { "queen", "The Queen" },
            { "fader", "Fader" }
        };

        internal static PowerGatePlugin Instance;
        internal static ManualLogSource Log;
        internal static ConfigEntry<string> Dir;
        internal static ConfigEntry<float> RangeM;
        internal static ConfigEntry<bool> CreditAttackers;

        /// <summary>
        /// Maps each boss key, the text after "defeated_" in the global key, to the prefab name
        /// that FindBoss hashes with GetStableHashCode. Membership here decides which keys count as
        /// bosses in the ledger readers, the kill patch and overrides.
        /// </summary>
        internal static readonly Dictionary<string, string> Bosses = new Dictionary<string, string>
        {
            { "eikthyr", "Eikthyr" },
            { "gdking", "gd_king" },
            { "bonemass", "Bonemass" },
            { "dragon", "Dragon" },
            { "goblinking", "GoblinKing" },
            { "queen", "SeekerQueen" },
            { "fader", "Fader" }
        };

        // steamid | charname -> { boss : source }
        internal static Dictionary<string, Dictionary<string, string>> Seed = new Dictionary<string, Dictionary<string, string>>();
        /// <summary>
        /// Credits loaded from powergate_earned.tsv at start-up and extended in memory by
        /// OnBossKey. Keys come from Key(steam, name) and every source is "earned".
        /// </summary>
        internal static Dictionary<string, Dictionary<string, string>> Earned = new Dictionary<string, Dictionary<string, string>>();
        /// <summary>
        /// Raw tab-split override lines in file order. Merged applies them in that order, so a
        /// later line wins over an earlier one for the same boss and character.
        /// </summary>
        internal static List<string[]> Overrides = new List<string[]>();
        /// <summary>
        /// Realtime of the last handled kill per boss, used to ignore repeated key messages within
        /// 20 s.
        /// </summary>
        private static readonly Dictionary<string, float> lastKill = new Dictionary<string, float>();

        /// <summary>
        /// Last seen write times of the seed and override files. Both start at DateTime.MinValue,
        /// which is also what Mtime returns for a missing file, so an absent file does not trigger
        /// a reload.
        /// </summary>
        private DateTime seedTime, overTime;
        /// <summary>
        /// Realtime at which Update next polls the clients and ledger files, and at which it next
        /// writes the status file.
        /// </summary>
        private float nextPoll, nextStatus;
        /// <summary>
        /// Counters reported in the status file. They only grow while the process runs.
        /// </summary>
        internal static int KillsSeen, CreditsGiven;
        internal static string LastKill = "", LastError = "";
        /// <summary>
        /// Cached reflection handle for ZDOMan's private object table. It is looked up on the first
        /// FindBoss call.
        /// </summary>
        private static System.Reflection.FieldInfo fObjects;

        /// <summary>True when `have` parses as an older version than `need`; an unparseable
        /// value counts as not older.</summary>
        internal static bool Older(string have, string need)
        {
            // System.Version compares part by part as numbers, so "0.2.10" is newer than "0.2.9".
            // A value such as "abc" throws, returns false, and so never triggers the
            // outdated-client message.
            try { return new Version(have) < new Version(need); } catch { return false; }
        }

        private void Awake()
        {
            // Instance and Log are set first because every static helper logs through Log.
            Instance = this;
            Log = Logger;
            Dir = Config.Bind("PowerGate", "Folder", @"H:\GameServers\Control\Valheim\powergate",
                                "Where the ledger files live.");
            RangeM = Config.Bind("PowerGate", "CreditRangeMetres", 75.0f,
                                  "A player within this distance of the boss when it dies earns it (Commander 2026-11-22: 75).");
            CreditAttackers = Config.Bind("PowerGate", "CreditAttackers", true,
                                           "Anyone who hit the boss also earns it, wherever they stand.");
            MinClientVersion = Config.Bind("PowerGate", "MinClientVersion", "0.2.1",
                "SERVER: players whose Power Gate mod is older than this are told (once per visit) to get the newest pack.");
            RequireClientMod = Config.Bind("PowerGate", "RequireClientMod", false,
                "SERVER: true = players without the Power Gate mod get a message and are disconnected after 20 s. false = only logged + counted (use until the new pack is published).");

            // A dedicated server runs with no graphics device, which is how server and player
            // builds are told apart.
            IsDedicated = SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null;
            if (IsDedicated)
            {
                // The folder is created before LoadEarned so that later appends and writes have a
                // place to go. A failure is only logged, and reading a missing ledger then yields
                // an empty one.
                try { Directory.CreateDirectory(Dir.Value); } catch (Exception e) { Logger.LogError("PowerGate folder: " + e.Message); }
                LoadEarned();
            }

            var harmony = new Harmony("rensatec.obleno.powergate");
            // Every patch class is attached on its own, so one that fails does not stop the others.
            foreach (var t in new[] { typeof(KillPatch), typeof(NetPatches), typeof(StonePatch) })
            {
                // PatchAll(Type) applies only the patch attributes on that one class.
                try { harmony.PatchAll(t); }
                catch (Exception e) { Logger.LogError("PowerGate could not attach " + t.Name + ": " + e); }
            }
            // Counts every distinct game method Harmony reports as patched across all the patch
            // classes. Fewer than five is reported as an error but does not stop loading.
            int hooked = 0;
            foreach (MethodBase m in harmony.GetPatchedMethods())
            {
                hooked++;
                Logger.LogInfo("PowerGate hooked " + m.DeclaringType.Name + "." + m.Name);
            }
            if (hooked < 5)
                Logger.LogError("PowerGate: only " + hooked + " of 5 game hooks attached - the gate may not work (game update?).");
            if (IsDedicated)
                Logger.LogInfo("RalneRio " + Version + " loaded (server) - ENFORCE via the player mod, range " + RangeM.Value + " m, attackers " + (CreditAttackers.Value ? "count" : "ignored") + ", players without the mod: " + (RequireClientMod.Value ? "disconnected" : "warned") + ", " + CountEarned() + " earned credits on file.");
            else
                Logger.LogInfo("RalneRio " + Version + " loaded (player) - boss stones only give powers this character has earned on a Power Gate server.");
        }

        // ------------------------------------------------------------------
        private void Update()
        {
            try
            {
                // Only a dedicated server acting as host does any polling. Player instances return
                // at once.
                if (!IsDedicated || ZNet.instance == null || !ZNet.instance.IsServer()) return;
                float now = Time.realtimeSinceStartup;
                // Time.realtimeSinceStartup keeps running while the game is paused, so the poll
                // keeps working even when the game's time scale changes.
                if (now < nextPoll) return;          // check clients and ledger files every 5 s
                CheckHellos(now);
                nextPoll = now + 5f;

                bool changed = false;
                DateTime m;
                // A changed write time, including a file that vanished (MinValue), reloads the
                // seed. The seed file has the boss in column 0, then the steam id and the name.
                m = Mtime(FilePath("powergate_seed.tsv")); if (m != seedTime) { seedTime = m; Seed = ReadLedger(FilePath("powergate_seed.tsv"), 0, "seed"); changed = true; }
                m = Mtime(FilePath("powergate_overrides.tsv")); if (m != overTime) { overTime = m; Overrides = ReadOverrides(); changed = true; }
                // Grants are rebuilt and pushed to every peer only when the seed or override file
                // changed. Kills rebuild them on their own in OnBossKey.
                if (changed) { WriteGrants(); SendAll(); }
                if (now >= nextStatus) { nextStatus = now + 60f; WriteStatus(); }
            }
            catch (Exception e) { Logger.LogError("PowerGate tick failed: " + e); LastError = e.Message; nextPoll = Time.realtimeSinceStartup + 60.0f; }
        }

        /// <summary>
        /// All ledger files sit in the configured folder. Changing the Folder setting takes effect
        /// on the next file access.
        /// </summary>
        internal static string FilePath(string name) { return Path.Combine(Dir.Value, name); }
        /// <summary>
        /// A missing or unreadable file reports DateTime.MinValue, which Update treats as one more
        /// possible write time.
        /// </summary>
        private static DateTime Mtime(string p) { try { return File.Exists(p) ? File.GetLastWriteTimeUtc(p) : DateTime.MinValue; } catch { return DateTime.MinValue; } }

        /// <summary>
        /// Builds the ledger key "steam|name". A null part becomes empty, so a seed line with no
        /// steam id gives a key like "|Bob", which PackFor sends to every peer.
        /// </summary>
        internal static string Key(string steam, string name) { return (steam ?? "") + "|" + (name ?? ""); }

        // Tab-separated lines: boss, steam id, character name (starting at column bossCol).
        // Empty lines and lines starting with '#' are skipped, as are unknown bosses.
        private static Dictionary<string, Dictionary<string, string>> ReadLedger(string path, int bossCol, string source)
        {
            // When one character has the same boss on several lines, the last line wins, but they
            // all carry the same source string.
            var d = new Dictionary<string, Dictionary<string, string>>();
            if (!File.Exists(path)) return d;
            foreach (var line in File.ReadAllLines(path))
            {
                if (line.Trim().Length == 0 || line.StartsWith("#")) continue;
                var f = line.Split('\t');
                // A line needs bossCol + 3 columns. In the earned file, the timestamp is column 0,
                // so the boss is column 1, and columns 2 and 3 hold the steam id and name. The
                // trailing how and distance columns are ignored.
                if (f.Length < bossCol + 3) continue;
                // Boss keys are lower-cased before the Bosses lookup, so "GDKing" counts as
                // "gdking". Steam ids and names keep their case.
                string boss = f[bossCol].Trim().ToLowerInvariant();
                string k = Key(f[bossCol + 1].Trim(), f[bossCol + 2].Trim());
                // Unknown bosses are dropped only after the key is built, so a bad boss column
                // adds nothing to the result.
                if (!Bosses.ContainsKey(boss)) continue;
                Dictionary<string, string> grants;
                if (!d.TryGetValue(k, out grants)) d[k] = grants = new Dictionary<string, string>();
                grants[boss] = source;
            }
            return d;
        }

        /// <summary>
        /// Reads override lines without checking them. Fields are trimmed, lower-cased and
        /// validated later in Merged, and any columns past the fourth are kept but unused.
        /// </summary>
        private static List<string[]> ReadOverrides()
        {
            var d = new List<string[]>();
            string path = FilePath("powergate_overrides.tsv");
            if (!File.Exists(path)) return d;
            foreach (var line in File.ReadAllLines(path))
            {
                if (line.Trim().Length == 0 || line.StartsWith("#")) continue;
                var f = line.Split('\t');
                if (f.Length < 4) continue;
                d.Add(f);   // verb boss steam name, in written order
            }
            return d;
        }

        /// <summary>
        /// Reads the earned file with the boss in column 1. This matches the line layout that
        /// OnBossKey appends.
        /// </summary>
        private static void LoadEarned() { Earned = ReadLedger(FilePath("powergate_earned.tsv"), 1, "earned"); }
        /// <summary>
        /// Counts boss credits, not characters. A character with three bosses counts as three.
        /// </summary>
        private static int CountEarned() { int n = 0; foreach (var kv in Earned) n += kv.Value.Count; return n; }

        // ------------------------------------------------------------------
        // A boss died. Decide who had power for it, record it, push to all.
        internal static void OnBossKey(long sender, string boss)
        {
            float now = Time.realtimeSinceStartup;
            float t;
            // The same kill can reach the server several times. A second message for the same boss
            // within 20 s returns before any counter changes. A real second kill of that boss
            // within 20 s is ignored the same way.
            if (lastKill.TryGetValue(boss, out t) && now - t < 20.0f) return;   // one kill tells us a few times
            lastKill[boss] = now; KillsSeen++;

            // The sender of the global key is the peer that set it. Its reference position is the
            // fallback centre when the boss object cannot be found.
            ZNetPeer killer = ZNet.instance.GetPeer(sender);
            Vector3 center = killer != null ? killer.m_refPos : Vector3.zero;

            // Find the boss to centre on, not just the killer.
            ZDO obj = FindBoss(Bosses[boss], center, killer != null);
            // The credit centre is the boss object when it is found, otherwise the sender's
            // position. With neither, the centre is the origin and is marked "unknown".
            Vector3 c = obj != null ? obj.GetPosition() : center;
            string centreKind = obj != null ? "boss position"
                               : (killer != null ? "boss owner's position (boss not found)" : "unknown");

            // The peer list is copied so the loop works on a fixed snapshot.
            var peers = new List<ZNetPeer>(ZNet.instance.GetPeers());
            var report = new StringBuilder();
            var credited = new List<string>();
            foreach (var p in peers)
            {
                // Only ready peers with a spawned character are judged. Peers still loading are
                // neither credited nor listed in the kill report.
                if (p == null || !p.IsReady() || p.m_characterID.IsNone()) continue;
                string who = p.m_playerName ?? "";
                string st = Steam(p);
                // Distance is measured on the horizontal plane only. For example, a player at (30,
                // 80, 40) and a boss at (0, 0, 0) are 50 m apart, which is within the default 75
                // m, however high the player stands.
                float dist = Vector3.Distance(new Vector3(p.m_refPos.x, 0, p.m_refPos.z), new Vector3(c.x, 0, c.z));
                // Whether a player hit the boss is read from a per-player bool on the boss object,
                // named s_attackers followed by the player's name. Without a boss object no one
                // counts as an attacker.
                bool hit = obj != null && obj.GetBool(ZDOVars.s_attackers.ToString() + who, false);
                // With an unknown centre, no one is in range, because the origin distance means
                // nothing.
                bool near = centreKind != "unknown" && dist <= RangeM.Value;
                // Credit goes to anyone in range. Attackers also get credit wherever they stand,
                // unless CreditAttackers is off.
                bool got = near || (hit && CreditAttackers.Value);
                string how = hit && near ? "hit + in range" : hit ? "hit it" : near ? "within " + RangeM.Value + " m" : "too far, never hit";
                if (report.Length > 0) report.Append(",");
                // Every judged player goes into the kill report, credited or not, with their
                // rounded distance and the reason.
                report.Append("{\"name\":\"").Append(JsonEscape(who)).Append("\",\"steam\":\"").Append(JsonEscape(st))
                      .Append("\",\"dist\":").Append(Mathf.RoundToInt(dist))
                      .Append(",\"hit\":").Append(hit ? "true" : "false")
                      .Append(",\"credited\":").Append(got ? "true" : "false")
                      .Append(",\"how\":\"").Append(JsonEscape(how)).Append("\"}");
                if (!got) continue;
                credited.Add(who);
                // Each character is credited once per boss; new credits are appended to the ledger.
                string k = Key(st, who);
                // A player credited before keeps their earlier credit. Only a first credit for
                // this boss raises CreditsGiven and adds a ledger line.
                if (!Earned.ContainsKey(k)) Earned[k] = new Dictionary<string, string>();
                if (!Earned[k].ContainsKey(boss))
                {
                    Earned[k][boss] = "earned"; CreditsGiven++;
                    // The line layout (time, boss, steam, name, how, distance) is what LoadEarned
                    // reads back, with the boss in column 1. The how and distance columns are
                    // ignored on reload.
                    File.AppendAllText(FilePath("powergate_earned.tsv"),
                        Stamp() + "\t" + boss + "\t" + st + "\t" + who + "\t" + how + "\t" + Mathf.RoundToInt(dist) + "\r\n");
                }
            }
            LastKill = Stamp() + " " + boss + " - credited: " + (credited.Count > 0 ? string.Join(", ", credited.ToArray()) : "nobody");
            // One JSON object per line. Names go through JsonEscape. The boss and centre kind come
            // from fixed sets, so they are written as they are.
            File.AppendAllText(FilePath("powergate_kills.jsonl"),
                "{\"t\":\"" + Stamp() + "\",\"boss\":\"" + boss + "\",\"owner\":\"" + JsonEscape(killer != null ? killer.m_playerName : "")
                + "\",\"center\":\"" + centreKind + "\",\"x\":" + Mathf.RoundToInt(c.x) + ",\"z\":" + Mathf.RoundToInt(c.z)
                + ",\"range\":" + RangeM.Value + ",\"players\":[" + report + "]}\n");
            Log.LogInfo("Boss " + boss + " died (" + centreKind + "). " + LastKill);
            // Every peer receives its updated pack right after the kill. The grants file is
            // rewritten after the warning.
            SendAll();
            if (obj == null) Log.LogWarning("PowerGate: could not find the " + boss + " on the server - credit used " + centreKind
                + ". Check powergate_kills.jsonl.");
            WriteGrants();
        }

        // Scans ZDOMan's private object table for the nearest object of this boss's prefab.
        private static ZDO FindBoss(string prefab, Vector3 near, bool haveNear)
        {
            // Returns the matching object nearest to the given position. Without a position, it
            // returns the first match found.
            if (ZDOMan.instance == null) return null;
            if (fObjects == null) fObjects = AccessTools.Field(typeof(ZDOMan), "m_objectsByID");
            // If the field is missing or has another type, the as-cast gives null and the kill
            // falls back to the sender's position.
            var objs = fObjects != null ? fObjects.GetValue(ZDOMan.instance) as Dictionary<ZDOID, ZDO> : null;
            if (objs == null) { Log.LogError("PowerGate: ZDOMan.m_objectsByID not readable - game update? Credit falls back to the owner's position."); return null; }
            // Prefab identity on a ZDO is the stable hash of the prefab name, so the names in
            // Bosses must match the game's prefab names.
            int hash = prefab.GetStableHashCode();
            ZDO best = null;
            float bestDist = float.MaxValue;
            foreach (ZDO z in objs.Values)
            {
                if (z == null || z.GetPrefab() != hash) continue;
                // Without a position every match gets distance 0. The first match sets bestDist to
                // 0, and every later one fails the check below, so the first match wins.
                float d = haveNear ? Vector3.Distance(z.GetPosition(), near) : 0f;
                if (d >= bestDist) continue;
                bestDist = d; best = z;
            }
            // A boss more than 500 m from the killer is not the one that died.
            if (best != null && haveNear && bestDist > 500f) return null;
            // Example: with a killer and two Eikthyr objects 120 m and 700 m away, the 120 m one
            // is returned. If the only one were 700 m away, the method would return null.
            return best;
        }

        // ------------------------------------------------------------------
        internal static string Steam(ZNetPeer p)
        {
            // The socket's host name serves as the player's steam id everywhere in the ledger. Any
            // failure gives an empty id.
            try { return p == null || p.m_socket == null ? "" : p.m_socket.GetHostName(); }
            catch { return ""; }
        }

        // Effective map steamid:name -> {boss:source}: auto-earned on the top, file
        // seed beneath it, admin overrides (which always win).
        internal static Dictionary<string, Dictionary<string, string>> Merged()
        {
            // Built fresh on every call, so all three sources are re-merged each time grants are
            // written or sent.
            var all = new Dictionary<string, Dictionary<string, string>>();
            // put adds a boss only when the character does not have it yet. Because Earned goes in
            // before Seed, a boss in both sources keeps the source "earned".
            Action<Dictionary<string, Dictionary<string, string>>> put = delegate(Dictionary<string, Dictionary<string, string>> src)
            {
                foreach (var kv in src)
                {
                    if (!all.ContainsKey(kv.Key)) all[kv.Key] = new Dictionary<string, string>();
                    foreach (var g in kv.Value) if (!all[kv.Key].ContainsKey(g.Key)) all[kv.Key][g.Key] = g.Value;
                }
            };
            put(Earned);
            put(Seed);
            foreach (var o in Overrides)
            {
                // Override columns are verb, boss, steam and name. They are trimmed and
                // lower-cased the same way ReadLedger handles its columns, so the keys match.
                string verb = o[0].Trim().ToLowerInvariant(), boss = o[1].Trim().ToLowerInvariant();
                string k = Key(o[2].Trim(), o[3].Trim());
                if (!Bosses.ContainsKey(boss)) continue;
                // "add" sets the boss even when it already exists, replacing its source with
                // "admin". Unknown verbs are ignored.
                if (verb == "add")
                {
                    if (!all.ContainsKey(k)) all[k] = new Dictionary<string, string>();
                    all[k][boss] = "admin";
                }
                else if (verb == "remove")
                {
                    // "remove" deletes only the boss and can leave an empty map for that
                    // character. WriteGrants and PackFor both skip empty maps.
                    if (all.ContainsKey(k)) all[k].Remove(boss);
                }
            }
            return all;
        }

        internal static void WriteGrants()
        {
            try
            {
                // Boss keys come from Bosses and sources are always "seed", "earned" or "admin",
                // so only the character key needs JsonEscape.
                var m = Merged();
                var j = new StringBuilder();
                j.Append("{\"_about\":\"RalneRio ledger - seed + earned + admin overrides. 0.2.0: players' mods enforce it at the boss stones.\",")
                 .Append("\"version\":\"").Append(Version).Append("\",\"updated\":\"").Append(Stamp()).Append("\",\"mode\":\"enforce\",\"range_m\":").Append(RangeM.Value)
                 .Append(",\"grants\":{");
                bool first = true;
                foreach (var kv in m)
                {
                    if (kv.Value.Count == 0) continue;
                    if (!first) j.Append(","); first = false;
                    j.Append("\"").Append(JsonEscape(kv.Key)).Append("\":{");
                    bool f2 = true;
                    foreach (var g in kv.Value) { if (!f2) j.Append(","); f2 = false; j.Append("\"").Append(g.Key).Append("\":\"").Append(g.Value).Append("\""); }
                    j.Append("}");
                }
                j.Append("}}");
                // The JSON is written to a temp file and then moved into place. File.Move throws
                // when the target exists, so the old file is deleted first.
                string tmp = FilePath("powergate_grants.json.tmp");
                File.WriteAllText(tmp, j.ToString());
                if (File.Exists(FilePath("powergate_grants.json"))) File.Delete(FilePath("powergate_grants.json"));
                File.Move(tmp, FilePath("powergate_grants.json"));
            }
            catch (Exception e) { Log.LogError("PowerGate could not write the grants file: " + e.Message); LastError = e.Message; }
        }

        private static void WriteStatus()
        {
            try
            {
                // The unix time is the number of whole UTC seconds since 1970. players_with_mod
                // counts the current Hello entries.
                File.WriteAllText(FilePath("powergate_status.json"),
                    "{\"unix\":" + (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds + ",\"version\":\"" + Version + "\""
                    + ",\"mode\":\"enforce\",\"require_client_mod\":" + (RequireClientMod.Value ? "true" : "false")
                    + ",\"players_with_mod\":" + Hello.Count
                    + ",\"range_m\":" + RangeM.Value + ",\"attackers_count\":" + (CreditAttackers.Value ? "true" : "false")
                    + ",\"kills_seen\":" + KillsSeen + ",\"credits_given\":" + CreditsGiven
                    + ",\"earned_on_file\":" + CountEarned()+ ",\"last_kill\":\"" + JsonEscape(LastKill) + "\",\"last_error\":\"" + JsonEscape(LastError) + "\"}");
            }
            catch (Exception e) { Log.LogError("PowerGate status write failed: " + e.Message); }
        }

        // One line "name<TAB>boss1,boss2" per character of this peer's steam id
        // (entries without a steam id go to everyone).
        internal static string PackFor(ZNetPeer p)
        {
            // Each peer gets only the entries keyed to its own steam id, plus those with an empty
            // steam id.
            string st = Steam(p);
            var pack = new StringBuilder();
            foreach (var kv in Merged())
            {
                // Every key is built by Key, so it always contains a '|'. The first '|' splits it,
                // so a name may itself contain '|'.
                int i = kv.Key.IndexOf('|');
                string steam = kv.Key.Substring(0, i), name = kv.Key.Substring(i + 1);
                if (kv.Value.Count == 0 || (steam.Length > 0 && steam != st)) continue;
                var bosses = new List<string>(kv.Value.Keys);
                // Example: entries for "76561|Ann" with eikthyr and gdking give the line
                // "Ann<TAB>eikthyr,gdking". Characters with no bosses left are skipped.
                pack.Append(name).Append('\t').Append(string.Join(",", bosses.ToArray())).Append('\n');
            }
            return pack.ToString();
        }

        internal static void SendTo(ZNetPeer p)
        {
            try
            {
                // Peers without an RPC connection are skipped without a message.
                if (p == null || p.m_rpc == null) return;
                var pkg = new ZPackage();
                // The version string is written before the pack, so the receiver must read the
                // fields in that order.
                pkg.Write(Version);
                pkg.Write(PackFor(p));
                p.m_rpc.Invoke(RpcGrants, pkg);
                Log.LogInfo("PowerGate: sent the earned list to " + (string.IsNullOrEmpty(p.m_playerName) ? "a joining player" : p.m_playerName) + ".");
            }
            catch (Exception e) { Log.LogWarning("PowerGate could not send grants to " + (p != null ? p.m_playerName : "?") + ": " + e.Message); }
        }

        internal static void SendAll()
        {
            if (ZNet.instance == null) return;
            // The list is copied before any send.
            foreach (var p in new List<ZNetPeer>(ZNet.instance.GetPeers())) SendTo(p);
        }

        /// <summary>Server: check who has announced the player mod.  Players missing it
        /// are warned first, then (RequireClientMod) disconnected once the grace time has passed.</summary>
        private static void CheckHellos(float now)
        {
            // Runs on every five-second poll. Peers already in Hello are only checked against the
            // minimum version, and every other peer goes through the grace timer.
            var seen = new HashSet<long>();
            foreach (var p in new List<ZNetPeer>(ZNet.instance.GetPeers()))
            {
                if (p == null || !p.IsReady() || p.m_characterID.IsNone()) continue;
                seen.Add(p.m_uid);
                string v;
                if (Hello.TryGetValue(p.m_uid, out v))
                {
                    // Outdated clients are told once per connection. Their nextNag entry stays
                    // until the peer leaves, and its value is never read again.
                    if (Older(v, PowerGatePlugin.MinClientVersion.Value) && !nextNag.ContainsKey(p.m_uid))
                    {
                        nextNag[p.m_uid] = now;
                        ZRoutedRpc.instance.InvokeRoutedRPC(p.m_uid, "ShowMessage", new object[] { (int)MessageHud.MessageType.Center,
                            MsgWrap.Wrap("Obleno client pack out of date. Power Gate "+v+" is installed but "+PowerGatePlugin.MinClientVersion.Value+" is required. Get the newest pack: modpack.example/valheim/mods /for-players.html")});
                        Log.LogInfo("PowerGate: " + p.m_playerName + " has an old Power Gate (" + v + ") - told to update.");
                    }
                    continue;
                }
                float first;
                // The first poll that sees a peer without a Hello entry only records the time.
                // Warnings start once 60 s have passed since then.
                if (!firstSeen.TryGetValue(p.m_uid, out first)) { firstSeen[p.m_uid] = now; continue; }
                if (now - first < 60f) continue;
                float waitUntil;
                if (nextNag.TryGetValue(p.m_uid, out waitUntil) && now < waitUntil) continue;
                // Countdown to disconnect at 80 s. Example: a poll 65.3 s after first sight gives
                // ceil(14.7) = 15 seconds left.
                int secsLeft = Mathf.Max(0, Mathf.CeilToInt(80f - (now - first)));
                string warn = MsgWrap.Wrap("Obleno mod is installed but the Power Gate mod is not. "
                    + (secsLeft > 0 ? "You will be DISCONNECTED in " + secsLeft + " seconds." : "Disconnecting now.")
                    + " Get the missing mod: modpack.example/valheim/mods /for-players.html Copy the DLLs into your BepInEx plugins folder.");
                if (RequireClientMod.Value)
                {
                    // With RequireClientMod on, the warning repeats every 10 s, so on the
                    // five-second poll it shows about every other tick.
                    ZRoutedRpc.instance.InvokeRoutedRPC(p.m_uid, "ShowMessage", new object[] { (int)MessageHud.MessageType.Center, warn });
                    nextNag[p.m_uid] = now + 10f;
                    // Once 80 s have passed, the peer is logged, recorded in the kills log and
                    // disconnected through ZNet's Disconnect(ZNetPeer), which is found by
                    // reflection.
                    if (now - first >= 80f)
                    {
                        Log.LogInfo("PowerGate: " + p.m_playerName + " has no Power Gate mod - disconnected (RequireClientMod).");
                        File.AppendAllText(FilePath("powergate_kills.jsonl"),
                            "{\"t\":\"" + Stamp() + "\",\"boss\":\"-\",\"event\":\"no_mod_disconnect\",\"name\":\"" + JsonEscape(p.m_playerName) + "\",\"steam\":\"" + JsonEscape(Steam(p)) + "\"}\n");
                        if (mDisconnect == null) mDisconnect = AccessTools.Method(typeof(ZNet), "Disconnect", new Type[] { typeof(ZNetPeer) });
                        if (mDisconnect != null) mDisconnect.Invoke(ZNet.instance, new object[] { p });
                        else Log.LogError("PowerGate: ZNet.Disconnect not found - cannot remove " + p.m_playerName + " (game update?).");
                    }
                }
                else
                {
                    // Without RequireClientMod, the player gets no message. The server only logs
                    // the peer again every 300 s.
                    nextNag[p.m_uid] = now + 300f;
                    Log.LogInfo("PowerGate: " + p.m_playerName + " has no Power Gate mod yet (WARN mode - not told, nothing blocked for them; switch RequireClientMod on once the pack is out).");
                }
            }
            var gone = new HashSet<long>();
            // Collects every connected uid, ready or not. Timer and Hello entries for uids no
            // longer connected are then dropped, so a player who reconnects starts a fresh grace
            // period.
            foreach (var p in new List<ZNetPeer>(ZNet.instance.GetPeers())) if (p != null) gone.Add(p.m_uid);
            var drop = new List<long>();
            foreach (var k in firstSeen.Keys) if (!gone.Contains(k)) drop.Add(k);
            foreach (var k in Hello.Keys) if (!gone.Contains(k) && !drop.Contains(k)) drop.Add(k);
            // Each dropped uid is removed from all three tables together.
            foreach (long k in drop) { firstSeen.Remove(k); nextNag.Remove(k); Hello.Remove(k); }
        }

        /// <summary>
        /// Cached on the first disconnect. It stays null when the game has no matching method, and
        /// each disconnect attempt then logs an error.
        /// </summary>
        private static System.Reflection.MethodInfo mDisconnect;

        /// <summary>
        /// Appends a "blocked_at_stone" event to the kills log and logs it. A write failure is only
        /// logged as a warning.
        /// </summary>
        internal static void Blocked(string who, string steam, string boss)
        {
            try
            {
                File.AppendAllText(FilePath("powergate_kills.jsonl"),
                    "{\"t\":\"" + Stamp() + "\",\"boss\":\"" + JsonEscape(boss) + "\",\"event\":\"blocked_at_stone\",\"name\":\"" + JsonEscape(who) + "\",\"steam\":\"" + JsonEscape(steam) + "\"}\n");
                Log.LogInfo("PowerGate: blocked " + who + " taking the " + boss + " power (not earned).");
            }
            catch (Exception e) { Log.LogWarning("PowerGate block log: " + e.Message); }
        }

        /// <summary>
        /// Local time, not UTC, is used for ledger lines, log events and the grants file. The
        /// status file's unix field is the exception.
        /// </summary>
        internal static string Stamp() { return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"); }
        /// <summary>
        /// Backslashes are doubled first, so the backslashes added for quotes are not doubled
        /// again. Newlines, carriage returns and tabs become spaces, which also keeps each log
        /// record on one line.
        /// </summary>
        internal static string JsonEscape(string s) { if (s == null) return ""; return s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", " ").Replace("\r", " ").Replace("\t", " "); }
    }

    // ---------------------------------------------------------------------
    // Kill detection: a boss death sets its "defeated_<boss>" global key,
    // which reaches the server through RPC_SetGlobalKey.
    // ---------------------------------------------------------------------
    [HarmonyPatch(typeof(ZoneSystem), "RPC_SetGlobalKey")]
    static class KillPatch
    {
        /// <summary>
        /// The prefix runs before the game applies the key. Harmony binds the parameters by name,
        /// so sender is the peer that set the key.
        /// </summary>
        static void Prefix(long sender, string name)
        {
            try
            {
                // Only the server handles kills, so each kill is credited once and only where the
                // ledger lives.
                if (ZNet.instance == null || !ZNet.instance.IsServer() || string.IsNullOrEmpty(name)) return;
                if (!name.StartsWith("defeated_", StringComparison.OrdinalIgnoreCase)) return;
                // Skips the 9 characters of "defeated_". For example, "defeated_GDKing" becomes
                // "gdking". Keys for anything not in Bosses are ignored.
                string boss = name.Substring(9).ToLowerInvariant();
                if (!PowerGatePlugin.Bosses.ContainsKey(boss)) return;
                PowerGatePlugin.OnBossKey(sender, boss);
            }
            catch (Exception e)
            {
                // The exception is stored and logged so the game's own handling of the key still
                // runs.
                PowerGatePlugin.LastError = e.Message;
                PowerGatePlugin.Log.LogError("PowerGate boss credit FAILED (nobody credited for this kill - add by hand from the dashboard): " + e);
            }
        }
    }
}
