/*
 * Keeps the server's view of every tamed pet and of each connected player's mod versions. Tick
 * drives everything: once networking exists it registers the routed RPCs, and on the server it
 * loads the saved pet registry and the queue of knocked-out pets, then runs timed jobs against
 * shared state (reg, pend, peerPlayer, hello). Those jobs detect logouts, return knocked-out pets,
 * send pet counts, apply the control file, check mod versions and write the status and registry
 * files. Files are read and written only when the control folder exists. On a client, Tick only
 * announces the local mod list to the server.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace Rensatec.LanmeNex
{
    // =================================================================
    //                               SERVER
    // =================================================================
    internal static class Server
    {
        /// <summary>
        /// The first world scan waits until 120 s of real time since startup; each scan then sets
        /// the next one six hours later.
        /// </summary>
        private static float nextScan = 120f;

        /// <summary>
        /// Registry of pet ZDO ids; only the keys matter, and every assignment stores true. Report,
        /// RPC_Reg, Scan, Control and LoadRegistry add ids, and WriteRegistry drops an id whose ZDO
        /// is gone or is neither tamed nor owned.
        /// </summary>
        private static readonly Dictionary<ZDOID, bool> reg = new Dictionary<ZDOID, bool>();
        // player id by peer uid - remembered so a dropped connection can still be handled
        private static readonly Dictionary<long, long> peerPlayer = new Dictionary<long, long>();
        /// <summary>
        /// Last write time of the control file that was applied; a file with the same time is not
        /// read again.
        /// </summary>
        private static DateTime ctlStamp = DateTime.MinValue;
        /// <summary>
        /// Places whose first exception has been logged; ErrOnce stays silent for any later
        /// exception from the same place.
        /// </summary>
        private static readonly HashSet<string> errs = new HashSet<string>();
        /// <summary>
        /// -1 until HasDir first looks, then 1 or 0 for the rest of the process, so a folder
        /// created later is not noticed.
        /// </summary>
        private static int dirOk = -1;
        /// <summary>
        /// Cleared whenever ZNet, ZRoutedRpc or ZDOMan is missing, so the RPCs are registered again
        /// on the instances of a new session.
        /// </summary>
        private static bool rpcDone;
        private static float nextTick;
        /// <summary>
        /// Each entry holds the owner's player id, Due as an absolute NowMs time, and Data as the
        /// pet's package in base64.
        /// </summary>
        private static readonly List<Pend> pend = new List<Pend>();               // knocked out, not yet back
        private class Pend { public long Owner; public long Due; public string Data; }
        /// <summary>
        /// When set, the next Tick sends pet counts at once instead of waiting for the 15 s timer.
        /// </summary>
        private static bool countsDirty = true;
        /// <summary>
        /// Last count sent per player id; SendCounts uses it to send only changes and to send a
        /// drop to zero exactly once.
        /// </summary>
        private static readonly Dictionary<long, int> sent = new Dictionary<long, int>();
        private static float nextWrite;
        private static float nextCtl;
        // "Pack installed" check - what every Obleno gameplay mod must be at.
        private static readonly string[] ReqNames = { "LanmeNex", "PelroRen", "SyneTra" };
        /// <summary>
        /// Paired by index with ReqNames; Missing uses them only while no version rules are loaded.
        /// </summary>
        private static readonly string[] ReqMin = { "0.3.14", "0.1.2", "0.1.0" };
        /// <summary>
        /// Every file this class reads or writes lives under this folder, and the file jobs check
        /// HasDir first.
        /// </summary>
        const string Dir = @"H:\GameServers\Control\Valheim\";
        /// <summary>
        /// Mod list last announced by each peer uid; having an entry is what counts as the peer
        /// having answered.
        /// </summary>
        private static readonly Dictionary<long, string> hello = new Dictionary<long, string>();
        /// <summary>
        /// Real time at which CheckMods first saw each peer; the 15, 60 and 80 s grace periods are
        /// measured from it.
        /// </summary>
        private static readonly Dictionary<long, float> firstSeen = new Dictionary<long, float>();
        private static readonly Dictionary<long, float> nextNag = new Dictionary<long, float>();
        private static float nextCount;
        private static float nextFull;
        private static float nextMods;
        private static float nextStatus;
        /// <summary>
        /// One-line summary of every player from the last CheckMods pass, copied into the status
        /// file.
        /// </summary>
        private static string lastCheck = "";
        /// <summary>
        /// When true, outdated peers are disconnected; when false they are only logged.
        /// </summary>
        private static bool require;
        private static float nextHello;
        /// <summary>
        /// Uid of the server peer the last hello went to; a different uid means a new connection
        /// and triggers an immediate hello.
        /// </summary>
        private static long helloPeer;
        /// <summary>
        /// Reflection handle to ZNet.Disconnect(ZNetPeer), looked up on first use and kept.
        /// </summary>
        private static MethodInfo mDisconnect;
        // per-project rules from versions.txt
        private class VRule { public string Proj, Name, Newest, Min; public bool Required; public List<string> Hist = new List<string>(); }
        /// <summary>
        /// Null until a rule file has been loaded and is in effect; while null, Evaluate falls back
        /// to the fixed ReqNames and ReqMin check.
        /// </summary>
        private static List<VRule> vrules;
        /// <summary>
        /// Full text of the last applied rule file; an identical file is skipped without parsing.
        /// </summary>
        private static string vstamp = "";
        /// <summary>
        /// Rule set each answered peer was first judged by, so a rule update does not change the
        /// verdict for a player already connected; that player gets the new-pack message instead.
        /// </summary>
        private static readonly Dictionary<long, List<VRule>> peerRules = new Dictionary<long, List<VRule>>();
        /// <summary>
        /// Peers already shown the behind-but-allowed message this connection.
        /// </summary>
        private static readonly HashSet<long> noticed = new HashSet<long>();
        private static readonly HashSet<long> toldNewPack = new HashSet<long>();
        /// <summary>
        /// Time of the last accepted pin request per sender, for the 1.5 s limit in RPC_Where.
        /// </summary>
        private static readonly Dictionary<long, float> lastAsk = new Dictionary<long, float>();
        /// <summary>
        /// Per unowned pet: suggested owner name, owner id as text and the reason. Rebuilt by
        /// Suggest and read by WriteRegistry.
        /// </summary>
        private static readonly Dictionary<ZDOID, string[]> suggest = new Dictionary<ZDOID, string[]>();
        /// <summary>
        /// Ward radius per prefab hash, 0 for prefabs without a PrivateArea, so each prefab is
        /// looked up once.
        /// </summary>
        private static readonly Dictionary<int, float> wardRadius = new Dictionary<int, float>();

        // swallow a bug instead of crashing - but SHOW it once
        internal static void ErrOnce(string where, Exception e)
        {
            // HashSet.Add returns false for a place already seen, so only the first exception of
            // each place reaches the log.
            if (errs.Add(where)) CompanionsPlugin.Log.LogError("LanmeNex error in " + where + " (shown once): " + e);
        }

        // A pet that just lost its owner is registered on ITS peer. Tell the server.
        internal static void Report(ZDO z)
        {
            try
            {
                // On the server the pet goes straight into the registry; a client instead routes
                // the id to the server peer, where RPC_Reg adds it. With no server peer nothing is
                // sent, and any exception is ignored.
                if (z == null || ZRoutedRpc.instance == null) return;
                if (ZNet.instance != null && ZNet.instance.IsServer()) { reg[z.m_uid] = true; countsDirty = true; return; }
                if (ZNet.instance != null && ZNet.instance.GetServerPeer() != null)
                    ZRoutedRpc.instance.InvokeRoutedRPC(ZNet.instance.GetServerPeer().m_uid, "mhc_reg", new object[] { z.m_uid });
            }
            catch { }
        }

        /// <summary>
        /// Only the in-memory registry changes; the file follows at the next WriteRegistry.
        /// </summary>
        internal static void Forget(ZDO z) { try { if (z != null) reg.Remove(z.m_uid); } catch { } }


        internal static bool HasDir()
        {
            if (dirOk < 0) dirOk = Directory.Exists(Dir) ? 1 : 0;
            return dirOk == 1;
        }

        internal static void Tick()
        {
            // Leaving rpcDone false here makes the next session register its RPCs again.
            if (ZNet.instance == null || ZRoutedRpc.instance == null || ZDOMan.instance == null) { rpcDone = false; return; }
            if (!rpcDone)
            {
                rpcDone = true;
                // registered wherever ZNet exists; only the server registers the collecting RPCs
                ZRoutedRpc.instance.Register<long, int>("mhc_owned", RPC_Owned);
                ZRoutedRpc.instance.Register<ZPackage>("mhc_pets", MapPins.RPC_Pets);
                ZRoutedRpc.instance.Register<ZPackage>("mhc_return", Return.RPC_Return);
                if (ZNet.instance.IsServer())
                {
                    ZRoutedRpc.instance.Register<ZDOID>("mhc_reg", RPC_Reg);
                    ZRoutedRpc.instance.Register("mhc_where", RPC_Where);
                    ZRoutedRpc.instance.Register<string>("mhc_hello", RPC_Hello);
                    ZRoutedRpc.instance.Register<long, Vector3>("mhc_recall", RPC_Recall);
                    ZRoutedRpc.instance.Register<long, ZPackage>("mhc_ko", RPC_KO);
                    // The saved registry and the knockout queue are loaded once per session, right
                    // after the RPCs exist.
                    LoadRegistry();
                    LoadPending();
                    CompanionsPlugin.Log.LogInfo("LanmeNex server side ready - " + reg.Count + " pets in the registry.");
                }
            }

            // A client only keeps its hello going; the timed jobs below are server work.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) { HelloTick(); return; }

            float now = Time.realtimeSinceStartup;
            // Logouts rebuilds peerPlayer before DeliverPending uses it to find an owner's peer.
            if (now >= nextTick) { nextTick = now + 5f; Logouts(); try { DeliverPending(); } catch (Exception e) { ErrOnce("pet return", e); } }
            if (countsDirty || now >= nextCount)
            {
                // Every 60 s all counts are resent even when unchanged, which reaches clients that
                // were not connected when a change was broadcast.
                bool all = now >= nextFull; if (all) nextFull = now + 60f;
                countsDirty = false; nextCount = now + 15f;
                SendCounts(all);
            }
            if (now >= nextCtl)
            {
                nextCtl = now + 10f;
                // The control file, the require flag and the version rules are read only while the
                // control folder exists.
                if (HasDir()) { Control(); ReadRequire(); LoadVersions(); }
            }
            if (now >= nextMods) { nextMods = now + 5f; try { CheckMods(now); } catch (Exception e) { ErrOnce("pack check", e); } }
            if (now >= nextStatus) { nextStatus = now + 30f; if (HasDir()) WriteStatus(); }
            // 21600 s is six hours between full world scans.
            if (now >= nextScan) { nextScan = now + 21600f; Scan(); }
            if (now >= nextWrite) { nextWrite = now + 60f; if (HasDir()) WriteRegistry(); }
        }

        /// <summary>
        /// Adds an id sent by a client's Report and asks for a fresh count.
        /// </summary>
        private static void RPC_Reg(long sender, ZDOID id) { reg[id] = true; countsDirty = true; }

        // =============== knockout: brought back after 90 seconds ===============
        // Here is only the waiting and the sending back.
        internal static void SendKnockout(long owner, ZPackage pkg)
        {
            // On the server the knockout is queued directly; a client routes it to the server
            // through mhc_ko. With no server connection it throws, so the caller sees that the pet
            // was not handed over.
            if (ZNet.instance != null && ZNet.instance.IsServer()) { AddPending(owner, pkg); return; }
            ZNetPeer sp = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
            if (sp == null) throw new Exception("no server connection");
            ZRoutedRpc.instance.InvokeRoutedRPC(sp.m_uid, "mhc_ko", new object[] { owner, pkg });
        }

        private static void RPC_KO(long sender, long owner, ZPackage pkg)
        {
            // Queues only on the server; on any other machine the call is ignored.
            if (ZNet.instance.IsServer()) AddPending(owner, pkg);
        }

        private static void AddPending(long owner, ZPackage pkg)
        {
            // Due is 90000 ms ahead: with NowMs at 1,000,000 the pet is due at 1,090,000. The
            // queue is saved right away so a restart keeps it.
            pend.Add(new Pend { Owner = owner, Due = CompanionsPlugin.NowMs() + 90000L, Data = pkg.GetBase64() });
            countsDirty = true;
            SavePending();
            CompanionsPlugin.Log.LogInfo("LanmeNex: a pet of player " + owner + " was knocked out - back in 90 s (" + pend.Count + " waiting).");
        }

        private static void DeliverPending()
        {
            if (pend.Count == 0) return;
            long now = CompanionsPlugin.NowMs();
            bool changed = false;
            // Walks a copy because delivered entries are removed inside the loop.
            foreach (Pend p in new List<Pend>(pend))
            {
                if (p.Due > now) continue;
                long peer = 0;
                // Finds the peer uid whose player id is the owner, using the map Logouts rebuilds
                // every 5 s.
                foreach (KeyValuePair<long, long> kv in peerPlayer) if (kv.Value == p.Owner) { peer = kv.Key; break; }
                // the owner's own player is the server's own session - that case is spawned right here
                bool local = Player.m_localPlayer != null && Player.m_localPlayer.GetPlayerID() == p.Owner;
                // The entry stays queued and is tried again at every 5 s tick until the owner is
                // online.
                if (peer == 0 && !local) continue;                        // owner still offline - tried again soon
                // When the owner plays on this machine the pet is spawned here by a coroutine;
                // otherwise the package goes to the owner's peer through mhc_return.
                if (local) CompanionsPlugin.Instance.StartCoroutine(Return.SpawnBack(new ZPackage(p.Data)));
                else ZRoutedRpc.instance.InvokeRoutedRPC(peer, "mhc_return", new object[] { new ZPackage(p.Data) });
                // Removed as soon as it is sent; no confirmation of arrival is awaited.
                pend.Remove(p);
                changed = true;
                // log EVERY return. Best-effort so a locked log does not cancel the return itself.
                try { if (HasDir()) File.AppendAllText(Dir + "companions_returned.log",
                          DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " owner " + p.Owner + " " + p.Data + "\n"); } catch { }
                CompanionsPlugin.Log.LogInfo("LanmeNex: a knocked-out pet was sent back to player " + p.Owner + ".");
            }
            // The queue file is rewritten only when something was delivered.
            if (changed) { countsDirty = true; SavePending(); }
        }

        private static void SavePending()
        {
            try
            {
                if (!HasDir()) return;
                StringBuilder sb = new StringBuilder();
                // One line per entry as owner|due|data. Base64 never contains '|', so
                // LoadPending's split into exactly three fields holds.
                foreach (Pend p in pend) sb.Append(p.Owner).Append('|').Append(p.Due).Append('|').Append(p.Data).Append('\n');
                File.WriteAllText(Dir + "companions_pending.txt", sb.ToString());
            }
            catch (Exception e) { ErrOnce("pending save", e); }
        }

        private static void LoadPending()
        {
            // a restart must not take a knocked-out pet with it
            try
            {
                // Cleared first so a second load does not duplicate entries.
                pend.Clear();
                string f = Dir + "companions_pending.txt";
                if (!HasDir() || !File.Exists(f)) return;
                foreach (string line in File.ReadAllLines(f))
                {
                    string[] p = line.Split('|');
                    long o, d;
                    // Lines without three fields or with a non-numeric owner or due are skipped.
                    // Due is kept as saved, so a pet that fell due during downtime returns at the
                    // first delivery once its owner is online.
                    if (p.Length == 3 && long.TryParse(p[0], out o) && long.TryParse(p[1], out d))
                        pend.Add(new Pend { Owner = o, Due = d, Data = p[2] });
                }
                if (pend.Count > 0) CompanionsPlugin.Log.LogInfo("LanmeNex: " + pend.Count + " knocked-out pet(s) waiting to come back.");
            }
            catch (Exception e) { ErrOnce("pending load", e); }
        }


        /// <summary>
        /// Stores the count a server broadcast for one player id; an id of 0 is ignored.
        /// </summary>
        private static void RPC_Owned(long sender, long pid, int n) { if (pid != 0) CompanionsPlugin.Owned[pid] = n; }

        // =================== versions.txt - the version rules ===================
        private static void LoadVersions()
        {
            try
            {
                string f = @"H:\GameServers\Control\Valheim\companions_versions.txt";
                if (!File.Exists(f)) return;
                string text = File.ReadAllText(f);
                // An identical file is skipped. A rule set that is not yet in effect does not set
                // vstamp, so it is parsed again every 10 s until it takes effect.
                if (text == vstamp) return;
                long eff = 0;
                List<VRule> rules = new List<VRule>();
                foreach (string raw in text.Replace("\r", "").Split('\n'))
                {
                    string[] p = raw.Split('|');
                    // An effective line carries a Unix time in seconds; an unparsable value leaves
                    // 0, which takes effect at once.
                    if (p.Length >= 2 && p[0] == "effective") { long.TryParse(p[1], out eff); continue; }
                    // A mod line needs at least seven fields: project, name, newest, minimum,
                    // required flag and history. Only "1" marks a mod required.
                    if (p.Length >= 7 && p[0] == "mod")
                    {
                        VRule r = new VRule { Proj = p[1], Name = p[2], Newest = p[3], Min = p[4], Required = p[5] == "1" };
                        // the builder writes "" for no hole
                        foreach (string v in p[6].Split(',')) if (v.Trim().Length > 0) r.Hist.Add(v.Trim());
                        rules.Add(r);
                    }
                }
                long now = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
                // a rule set that is not effective yet is not used
                if (eff > now || rules.Count == 0) return;
                // was is true only when replacing an earlier set; only then are connected players
                // told about a new pack.
                bool was = vrules != null; vrules = rules; vstamp = text;
                StringBuilder sb = new StringBuilder();
                foreach (VRule r in rules) sb.Append(r.Name).Append(' ').Append(r.Newest).Append(r.Min.Length > 0 ? " (min " + r.Min + ")" : "").Append("; ");
                CompanionsPlugin.Log.LogInfo("Companions version rules " + (was ? "UPDATED" : "loaded") + ": " + sb);
                // Each ready peer is told once per connection, even if the rules change again;
                // toldNewPack is pruned in CheckMods when a peer leaves.
                if (was && ZNet.instance != null)
                    foreach (ZNetPeer p in new List<ZNetPeer>(ZNet.instance.GetPeers()))
                        if (p != null && p.IsReady() && !toldNewPack.Contains(p.m_uid))
                        {
                            toldNewPack.Add(p.m_uid);
                            ZRoutedRpc.instance.InvokeRoutedRPC(p.m_uid, "ShowMessage", new object[] { 2, MsgWrap.Wrap("A new Obleno pack is out!\nKeep playing - update before your next login:\npacks.example/valheim/mods") });
                        }
            }
            catch (Exception e) { ErrOnce("version rules", e); }
        }

        // returns the must-update list OR the behind-but-allowed list, depending on the rules used
        private static void Evaluate(string list, List<VRule> rules, out string kick, out string notice)
        {
            Dictionary<string, string> have = new Dictionary<string, string>();
            // Parses "name=version;..." into a map. Parts without '=' or starting with it are
            // skipped, and a later duplicate name wins.
            foreach (string part in (list ?? "").Split(';'))
            {
                int ic = part.IndexOf('=');
                if (ic > 0) have[part.Substring(0, ic)] = part.Substring(ic + 1);
            }
            List<string> kicks = new List<string>(), notes = new List<string>();
            // Without rules the fixed minimum list decides, and there is never a notice.
            if (rules == null) { kick = Missing(list); notice = ""; return; }
            foreach (VRule r in rules)
            {
                string v;
                // A missing mod kicks only when its rule is required; otherwise it is ignored.
                if (!have.TryGetValue(r.Proj, out v)) { if (r.Required) kicks.Add(r.Name + " (not installed)"); continue; }
                int behind = 0;
                // Counts history versions newer than the installed one but not newer than Newest.
                // With 1.2 installed, history 1.3, 1.4, 1.5, 1.6 and Newest 1.5: 1.3, 1.4 and 1.5
                // count and 1.6 does not, so behind is 3 and the player must update.
                foreach (string h in r.Hist) if (Older(v, h) && !Older(r.Newest, h)) behind++;
                // Below the minimum always kicks; otherwise three or more versions behind kicks
                // and one or two only gives a notice.
                if (r.Min.Length > 0 && Older(v, r.Min)) kicks.Add(r.Name + " " + v + " has a known issue -> " + r.Newest);
                else if (behind >= 3) kicks.Add(r.Name + " " + v + " is " + behind + " versions behind -> " + r.Newest);
                else if (behind >= 1) notes.Add(r.Name + " " + v + " -> " + r.Newest);
            }
            kick = String.Join(", ", kicks.ToArray());
            notice = String.Join(", ", notes.ToArray());
        }

        private static void HelloTick()
        {
            if (Player.m_localPlayer == null) return;
            ZNetPeer sp = ZNet.instance.GetServerPeer();
            if (sp == null) return;
            // re-announce on a new connection and once a minute after
            if (sp.m_uid == helloPeer && Time.realtimeSinceStartup < nextHello) return;
            helloPeer = sp.m_uid; nextHello = Time.realtimeSinceStartup + 60f;
            // RPC_Hello on the server stores the list for CheckMods.
            ZRoutedRpc.instance.InvokeRoutedRPC(sp.m_uid, "mhc_hello", new object[] { ModList() });
        }

        // name + version of every installed Obleno BepInEx plugin - sent so the server can
        // tell a player running an outdated Obleno mod with a clear message
        internal static string ModList()
        {
            StringBuilder sb = new StringBuilder();
            try
            {
                // Chainloader.PluginInfos lists the BepInEx plugins loaded in this game.
                foreach (KeyValuePair<string, PluginInfo> kvp in Chainloader.PluginInfos)
                {
                    PluginInfo pi = kvp.Value;
                    // Only GUIDs with this prefix are listed, each as "Name=Version;"; the
                    // trailing ';' leaves an empty last part that the parsers skip.
                    if (pi != null && pi.Metadata != null && pi.Metadata.Name != null && pi.Metadata.GUID.StartsWith("rensatec.obleno.", StringComparison.Ordinal))
                        sb.Append(pi.Metadata.Name).Append('=').Append(pi.Metadata.Version).Append(';');
                }
            }
            catch { }
            return sb.ToString();
        }

        private static void RPC_Hello(long sender, string list)
        {
            // Only the first announcement from a uid is evaluated and logged; later ones quietly
            // replace the stored list.
            bool first = !hello.ContainsKey(sender);
            hello[sender] = list ?? "";
            if (first)
            {
                string kick, note;
                // Evaluated against the current rules for the log only; CheckMods makes the actual
                // decision.
                Evaluate(list, vrules, out kick, out note);
                CompanionsPlugin.Log.LogInfo("Companions pack check: " + PeerName(sender) + " runs " + list
                    + (kick.Length > 0 ? " - MUST UPDATE " + kick : note.Length > 0 ? " - behind (ok) " + note : " - OK"));
            }
        }

        private static string PeerName(long uid)
        {
            ZNetPeer p = ZNet.instance != null ? ZNet.instance.GetPeer(uid) : null;
            return p != null ? p.m_playerName : uid.ToString();
        }

        // Which required mod versions are missing or too old. "" = fully installed and up to date.
        private static string Missing(string list)
        {
            Dictionary<string, string> have = new Dictionary<string, string>();
            foreach (string part in (list ?? "").Split(';'))
            {
                int i = part.IndexOf('=');
                if (i > 0) have[part.Substring(0, i)] = part.Substring(i + 1);
            }
            List<string> bad = new List<string>();
            for (int k = 0; k < ReqNames.Length; k++)
            {
                string v;
                if (!have.TryGetValue(ReqNames[k], out v)) bad.Add(ReqNames[k].Replace("Obleno", ""));
                else if (Older(v, ReqMin[k])) bad.Add(ReqNames[k].Replace("Obleno", "") + " " + v + " -> " + ReqMin[k]);
            }
            return String.Join(", ", bad.ToArray());
        }


        /// <summary>
        /// Compares dotted parts as numbers from left to right; a missing part or a non-number
        /// reads 0. "0.3.9" against "0.3.14" is older because 9 &lt; 14, while "1.0" against
        /// "1.0.0" is equal and returns false. Null reads as "0".
        /// </summary>
        private static bool Older(string have, string need)
        {
            string[] a = (have ?? "0").Split('.'), b = (need ?? "0").Split('.');
            for (int i = 0; i < Math.Max(a.Length, b.Length); i++)
            {
                int x = 0, y = 0; if (i < a.Length) int.TryParse(a[i], out x); if (i < b.Length) int.TryParse(b[i], out y);
                if (x != y) return x < y;
            }
            return false;
        }

        private static void ReadRequire()
        {
            bool was = require;
            try
            {
                string f = @"H:\GameServers\Control\Valheim\companions_require.txt";
                // Turned on only by a file whose trimmed text starts with "on" in any case; a
                // missing or unreadable file turns it off. A change is logged below.
                require = File.Exists(f) && File.ReadAllText(f).Trim().ToLowerInvariant().StartsWith("on");
            }
            catch { require = false; }
            if (was != require)
                CompanionsPlugin.Log.LogInfo("Companions pack check: REQUIRE is now " + (require ? "ON - players without the newest pack are disconnected" : "OFF - only logged"));
        }

        private static void CheckMods(float now)
        {
            StringBuilder status = new StringBuilder();
            foreach (ZNetPeer peer in new List<ZNetPeer>(ZNet.instance.GetPeers()))
            {
                // Peers that are not ready or have no character yet are skipped, and their grace
                // periods have not started.
                if (peer == null || !peer.IsReady() || peer.m_characterID.IsNone()) continue;
                string list; bool answered = hello.TryGetValue(peer.m_uid, out list);
                // firstSeen is set the first time a peer passes the check above; all grace periods
                // count from it.
                float first; if (!firstSeen.TryGetValue(peer.m_uid, out first)) { firstSeen[peer.m_uid] = now; first = now; }
                List<VRule> rules;
                // The rules are pinned only once the peer has answered; until then the current
                // rules are used each pass. A pinned value may be null, which means the fixed
                // list.
                if (!peerRules.TryGetValue(peer.m_uid, out rules)) { rules = vrules; if (answered) peerRules[peer.m_uid] = rules; }
                string kick = ""; string note = "";
                // A peer with no answer keeps an empty kick and note but still goes down the
                // warning path below, because the next test needs an answer.
                if (answered) Evaluate(list, rules, out kick, out note);
                status.Append(peer.m_playerName).Append(answered ? (kick.Length > 0 ? " MUST UPDATE " + kick : (note.Length > 0 ? " BEHIND (ok) " + note : " OK")) : " (no answer yet)").Append("; ");

                if (answered && kick.Length == 0)
                {
                    // The notice waits 15 s after the peer was first seen and is shown once per
                    // connection.
                    if (note.Length > 0 && !noticed.Contains(peer.m_uid) && now - first >= 15f)
                    {
                        noticed.Add(peer.m_uid);
                        ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, "ShowMessage", new object[] { 2, MsgWrap.Wrap("You're good to play!\nNewer Obleno mods are out:\n" + note + "\nUpdate for bug fixes and new features:\npacks.example/valheim/mods") });
                        CompanionsPlugin.Log.LogInfo("Companions pack check: " + peer.m_playerName + " is behind (allowed): " + note);
                    }
                    continue;
                }
                // Peers that have not answered or must update get 60 s before the first warning.
                if (now - first < 60f) continue;                          // give a fresh connection a minute to answer
                float nn; if (nextNag.TryGetValue(peer.m_uid, out nn) && now < nn) continue;

                string what = answered ? kick : ("Companions, Swim, Diving (no answer from your game)");
                if (require)
                {
                    nextNag[peer.m_uid] = now + 10f;
                    // Counts down to 80 s after first seen: at 62 s the message says 18 seconds.
                    // With a warning at most every 10 s, one or two warnings appear before the
                    // disconnect.
                    int left = Mathf.Max(0, Mathf.CeilToInt(80f - (now - first)));
                    string tail = left > 0 ? "You will be DISCONNECTED in " + left + " seconds." : "Disconnecting now.";
                    ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, "ShowMessage", new object[] { 2, MsgWrap.Wrap("You must update your Obleno mods: " + what + ".\n" + tail + "\nGet the newest pack: packs.example/valheim/mods\nRun the REQUIRED installer, then start modded.") });
                    if (now - first >= 80f)
                    {
                        // Plain disconnect, no message.
                        CompanionsPlugin.Log.LogInfo("Companions pack check: " + peer.m_playerName + " disconnected - missing " + what + ".");
                        // Disconnect is found by reflection once. If it is missing, an error is
                        // logged and the peer stays; the attempt repeats on every 10 s warning.
                        if (mDisconnect == null) mDisconnect = AccessTools.Method(typeof(ZNet), "Disconnect", new Type[] { typeof(ZNetPeer) });
                        if (mDisconnect != null) mDisconnect.Invoke(ZNet.instance, new object[] { peer });
                        else CompanionsPlugin.Log.LogError("Companions pack check: ZNet.Disconnect not found - cannot remove " + peer.m_playerName + " (game update?).");
                    }
                }
                else
                {
                    // With REQUIRE off the peer is only logged, at most every five minutes.
                    nextNag[peer.m_uid] = now + 300f;
                    CompanionsPlugin.Log.LogInfo("Companions pack check: " + peer.m_playerName + " is missing " + what + " (REQUIRE is OFF - only logged).");
                }
            }
            lastCheck = status.ToString();
            // forget peers that are gone
            HashSet<long> live = new HashSet<long>();
            // The per-peer maps are pruned to the peers still listed, so a uid that has left loses
            // its grace timer, pinned rules and notices.
            foreach (ZNetPeer p in new List<ZNetPeer>(ZNet.instance.GetPeers())) if (p != null) live.Add(p.m_uid);
            foreach (long u in new List<long>(firstSeen.Keys)) if (!live.Contains(u)) { firstSeen.Remove(u); nextNag.Remove(u); }
            foreach (long u in new List<long>(hello.Keys)) if (!live.Contains(u)) hello.Remove(u);
            foreach (long u in new List<long>(peerRules.Keys)) if (!live.Contains(u)) peerRules.Remove(u);
            noticed.RemoveWhere(u => !live.Contains(u));
            toldNewPack.RemoveWhere(u => !live.Contains(u));
        }

        private static void WriteStatus()
        {
            try
            {
                // Counts registered pets that have an owner; the registry total is written next to
                // it.
                int mine = 0;
                foreach (ZDOID id in new List<ZDOID>(reg.Keys))
                {
                    ZDO z = ZDOMan.instance.GetZDO(id);
                    if (z != null && z.GetLong("mhc_owner", 0L) != 0L) mine++;
                }
                string s = "{\"time\":\"" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\",\"unix\":"
                    + (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds
                    + ",\"version\":\"" + CompanionsPlugin.Version + "\",\"require\":" + (require ? "true" : "false")
                    + ",\"pets_owned\":" + mine + ",\"registry\":" + reg.Count + ",\"players\":\"" + Clean(lastCheck) + "\"}\n";
                // Written to a temporary file first, then swapped in with File.Replace, or moved
                // into place when no file exists yet, so readers see a whole file.
                string f = Dir + "companions_status.json", tmp = f + ".tmp";
                File.WriteAllText(tmp, s, new UTF8Encoding(false));
                if (File.Exists(f)) File.Replace(tmp, f, null); else File.Move(tmp, f);
            }
            catch (Exception e) { ErrOnce("status write", e); }
        }

        // a client asks for its pet pins (the hotkeys live client-side)
        internal static void AskWhere()
        {
            // On the server the request is handled directly with its own session id; a client
            // routes mhc_where to the server.
            if (ZNet.instance.IsServer()) RPC_Where(ZDOMan.GetSessionID());
            else { ZNetPeer sp = ZNet.instance.GetServerPeer(); if (sp != null) ZRoutedRpc.instance.InvokeRoutedRPC(sp.m_uid, "mhc_where"); }
        }

        private static void RPC_Where(long sender)
        {
            // a player mashing the hotkey must not spin the registry scan every keystroke
            float last;
            // A sender is answered at most once per 1.5 s; a request inside that window gets no
            // reply.
            if (lastAsk.TryGetValue(sender, out last) && Time.realtimeSinceStartup - last < 1.5f) return;
            lastAsk[sender] = Time.realtimeSinceStartup;
            long pid = 0;
            // The server's own session takes the local player's id; any other sender's player id
            // comes from its character ZDO.
            bool local = sender == ZDOMan.GetSessionID();
            if (local) { if (Player.m_localPlayer != null) pid = Player.m_localPlayer.GetPlayerID(); }
            else
            {
                ZNetPeer peer = ZNet.instance.GetPeer(sender);
                if (peer != null) { ZDO zc = ZDOMan.instance.GetZDO(peer.m_characterID); if (zc != null) pid = zc.GetLong(ZDOVars.s_playerID, 0L); }
            }
            // Without a player id there is nothing to look up and no reply is sent.
            if (pid == 0) return;
            List<ZDO> list = new List<ZDO>();
            foreach (ZDOID id in new List<ZDOID>(reg.Keys))
            {
                ZDO zz = ZDOMan.instance.GetZDO(id);
                if (zz != null && zz.GetLong("mhc_owner", 0L) == pid) list.Add(zz);
                // At most 24 pins: the first 24 owned pets met while walking the registry.
                if (list.Count >= 24) break;
            }
            ZPackage p = new ZPackage();
            p.Write(list.Count);
            // Each pin is position, name and state: 2 when knocked out, 1 when following, 0
            // otherwise.
            foreach (ZDO zz in list) { p.Write(zz.GetPosition()); p.Write(PinName(zz)); p.Write(zz.GetFloat("mhc_down", 0f) > 0f ? 2 : (zz.GetLong("mhc_follow", 0L) != 0 ? 1 : 0)); }
            // For the local player the package is rewound to the start and handed straight to
            // MapPins.RPC_Pets without going through the network.
            if (local) { p.SetPos(0); MapPins.RPC_Pets(0L, p); }
            else ZRoutedRpc.instance.InvokeRoutedRPC(sender, "mhc_pets", new object[] { p });
        }

        private static string PinName(ZDO z)
        {
            // A tamed name wins; otherwise the prefab name with underscores as spaces, or "Pet"
            // when no prefab is found. An unnamed "Some_Pet" at level 3 shows as "Some Pet Lv 3".
            string lv = " Lv " + PetLevels.LevelOf(z.GetFloat("mhc_xp", 0f));
            string n = z.GetString(ZDOVars.s_tamedName, "");
            if (!String.IsNullOrEmpty(n)) return n + lv;
            GameObject pf = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(z.GetPrefab()) : null;
            return (pf != null ? pf.name.Replace('_', ' ') : "Pet") + lv;
        }

        // pet counts per owner, into every player's own HUD (CompanionsPlugin.Owned)
        private static void SendCounts(bool all)
        {
            // Counts registered owned pets per owner, then adds queued knockouts so a knocked-out
            // pet still counts during its 90 s.
            Dictionary<long, int> mine = new Dictionary<long, int>();
            foreach (ZDOID id in new List<ZDOID>(reg.Keys))                     // registered pets
            {
                ZDO z = ZDOMan.instance.GetZDO(id);
                if (z != null) { long o = z.GetLong("mhc_owner", 0L); if (o != 0) { int t; mine.TryGetValue(o, out t); mine[o] = t + 1; } }
            }
            foreach (Pend p in pend) { int n; mine.TryGetValue(p.Owner, out n); mine[p.Owner] = n + 1; }  // knocked out, still waiting to come back
            // players who lost their last pet: say so once
            foreach (long pid in new List<long>(sent.Keys)) if (!mine.ContainsKey(pid)) mine[pid] = 0;
            foreach (KeyValuePair<long, int> kv in mine)
                if (all || !sent.TryGetValue(kv.Key, out int old) || old != kv.Value)
                {
                    sent[kv.Key] = kv.Value;
                    CompanionsPlugin.Owned[kv.Key] = kv.Value;
                    // In ZRoutedRpc a target of 0 addresses every peer; each one stores the count
                    // through RPC_Owned.
                    try { ZRoutedRpc.instance.InvokeRoutedRPC(0, "mhc_owned", new object[] { kv.Key, kv.Value }); } catch { }
                }
            // Zeros are dropped after sending, so a drop to zero is broadcast once.
            foreach (long pid in new List<long>(sent.Keys)) if (sent[pid] == 0) sent.Remove(pid);
        }
        internal static void RPC_Recall(long sender, long playerId, Vector3 pos)
        {
            int n = 0;
            foreach (ZDOID id in new List<ZDOID>(reg.Keys))
            {
                ZDO z = ZDOMan.instance.GetZDO(id);
                // Only pets following this player and not knocked out are recalled.
                if (z == null || z.GetLong("mhc_follow", 0L) != playerId || z.GetFloat("mhc_down", 0f) > 0f) continue;
                // Pets already within 30 m of the position are left where they are.
                if (Vector3.Distance(z.GetPosition(), pos) < 30f) continue;
                // Placed 0.5 m above the player's position.
                MoveZdo(z, pos + Vector3.up * 0.5f); n++;
            }
            if (n > 0) CompanionsPlugin.Log.LogInfo("Companions: brought " + n + " pet(s) to their owner.");
        }

        // claim the ZDO before the move so the move itself takes effect, then release it again
        private static void MoveZdo(ZDO z, Vector3 pos)
        {
            // The server takes ownership so the position write takes effect, then sets the owner
            // to 0 again.
            z.SetOwner(ZDOMan.GetSessionID());
            z.SetPosition(pos);
            z.SetOwner(0L);
        }

        // Logout is DETECTED here (server side): a peer that is gone has its following pets sent home
        private static void Logouts()
        {
            Dictionary<long, long> now = new Dictionary<long, long>();
            foreach (ZNetPeer p in new List<ZNetPeer>(ZNet.instance.GetPeers()))
            {
                if (p == null || p.m_uid == 0) continue;
                long pl = 0;
                // The player id is read from the peer's character ZDO; when that gives 0, the id
                // seen on the previous pass is kept.
                ZDO z = ZDOMan.instance.GetZDO(p.m_characterID);
                if (z != null) pl = z.GetLong(ZDOVars.s_playerID, 0L);
                if (pl == 0 && peerPlayer.TryGetValue(p.m_uid, out long old)) pl = old;
                now[p.m_uid] = pl;
            }
            // A uid from the previous pass that is no longer connected and had a player id sends
            // that player's pets home. Because the map is then replaced, this happens once per
            // departure, within 5 s of it.
            foreach (KeyValuePair<long, long> kv in peerPlayer)
                if (!now.ContainsKey(kv.Key) && kv.Value != 0) SendHome(kv.Value, "logout");
            peerPlayer.Clear();
            foreach (KeyValuePair<long, long> kv in now) peerPlayer[kv.Key] = kv.Value;
        }

        private static void SendHome(long playerId, string why)
        {
            int n = 0;
            foreach (ZDOID id in new List<ZDOID>(reg.Keys))
            {
                ZDO z = ZDOMan.instance.GetZDO(id);
                // Only registered pets that follow this player are touched.
                if (z == null || z.GetLong("mhc_follow", 0L) != playerId) continue;
                z.SetOwner(ZDOMan.GetSessionID());
                z.Set("mhc_follow", 0L);
                z.Set(ZDOVars.s_follow, "");
                // A pet with a saved home is put 0.3 m above it; a pet without a home stops
                // following where it stands.
                if (z.GetBool("mhc_hashome", false)) z.SetPosition(z.GetVec3("mhc_home", z.GetPosition()) + Vector3.up * 0.3f);
                z.SetOwner(0L);
                n++;
            }
            if (n > 0) CompanionsPlugin.Log.LogInfo("Companions: " + n + " pet(s) sent home (" + why + ").");
        }


        // =============== control file (claim a pet for a game player) ===============
        // companions_control.json: {"zdoid":"<user>:<id>","assign":true,"player":"<player name>","player_id":"<id>"}
        // or {"zdoid":"<user>:<id>","send_home":true}. The server applies it once per file age.
        private static void Control()
        {
            string f = Dir + "companions_control.json";
            FileInfo fi = new FileInfo(f);
            // The stamp is stored before parsing, so a file that fails is not retried until it is
            // written again.
            if (!fi.Exists || fi.LastWriteTimeUtc == ctlStamp) return;
            ctlStamp = fi.LastWriteTimeUtc;
            string text = File.ReadAllText(f);
            // "rescan" anywhere in the file runs a full scan before the pet command.
            if (text.Contains("\"rescan\"")) Scan();
            string zid = Str(text, "\"zdoid\"");
            // The bare form is "send_home":"user:id" with no zdoid key.
            if (zid.Length == 0) zid = Str(text, "\"send_home\""); // bare value form
            if (zid.Length == 0) return;
            string[] p = zid.Split(':');
            long user, id;
            // The id must be two integers joined by ':'; the second is cast to uint for the ZDOID.
            if (p.Length != 2 || !long.TryParse(p[0], out user) || !long.TryParse(p[1], out id)) return;
            ZDO z = ZDOMan.instance.GetZDO(new ZDOID(user, (uint)id));
            if (z == null) { CompanionsPlugin.Log.LogWarning("Companions control: pet " + zid + " not found."); return; }
            string assign = Str(text, "\"player\"");
            // The closing quote in the key keeps "player" from matching "player_id". Assigning
            // needs the "assign" key and a non-empty player value.
            if (text.Contains("\"assign\"") && assign.Length > 0)
            {
                long pid = 0;
                // A missing or non-numeric player_id gives 0 and falls back to an online peer with
                // that name, compared without case; the last match wins.
                long.TryParse(Str(text, "\"player_id\""), out pid);
                if (pid == 0) // fallback: a peer with that name
                    foreach (ZNetPeer peer in new List<ZNetPeer>(ZNet.instance.GetPeers()))
                        if (peer != null && String.Equals(peer.m_playerName, assign, StringComparison.OrdinalIgnoreCase))
                        { ZDO pz = ZDOMan.instance.GetZDO(peer.m_characterID); if (pz != null) pid = pz.GetLong(ZDOVars.s_playerID, 0L); }
                if (pid == 0) { CompanionsPlugin.Log.LogWarning("Companions control: player '" + assign + "' must be online to receive a pet."); return; }
                z.SetOwner(ZDOMan.GetSessionID());
                z.Set("mhc_owner", pid);
                z.Set("mhc_ownername", assign);
                // The current position becomes home only if the pet has none yet.
                if (!z.GetBool("mhc_hashome", false)) { z.Set("mhc_home", z.GetPosition()); z.Set("mhc_hashome", true); }
                z.SetOwner(0L);
                // Registered here so the pet is tracked even if no scan found it.
                reg[z.m_uid] = true;
                CompanionsPlugin.Log.LogInfo("Companions control: pet " + zid + " now belongs to " + assign + ".");
            }
            else if (text.Contains("\"send_home\""))
            {
                z.SetOwner(ZDOMan.GetSessionID());
                z.Set("mhc_follow", 0L);
                z.Set(ZDOVars.s_follow, "");
                // Same steps as SendHome, for this one pet.
                if (z.GetBool("mhc_hashome", false)) z.SetPosition(z.GetVec3("mhc_home", z.GetPosition()) + Vector3.up * 0.3f);
                z.SetOwner(0L);
                CompanionsPlugin.Log.LogInfo("Companions control: pet " + zid + " sent home.");
            }
            // The registry file is rewritten after any command that found its pet.
            WriteRegistry();
        }

        private static string Str(string t, string key)
        {
            // Returns the first quoted text after the key's next ':', or "" when any step fails.
            // For {"zdoid":"12:34"} and the key "zdoid" it returns 12:34. Values must be written
            // in quotes.
            int i = t.IndexOf(key, StringComparison.Ordinal); if (i < 0) return "";
            int c = t.IndexOf(':', i + key.Length); if (c < 0) return "";
            int a = t.IndexOf('"', c + 1); if (a < 0) return "";
            int b = t.IndexOf('"', a + 1); if (b < 0) return "";
            return t.Substring(a + 1, b - a - 1);
        }

        // =============== world scan (a pet placed before this plugin existed) ===============
        private static void Scan()
        {
            // Reads ZDOMan's private m_objectsByID map of all loaded ZDOs by reflection; if the
            // field is missing the scan does nothing.
            FieldInfo f = AccessTools.Field(typeof(ZDOMan), "m_objectsByID");
            IDictionary d = f != null ? f.GetValue(ZDOMan.instance) as IDictionary : null;
            if (d == null) return;
            int found = 0;
            foreach (object o in d.Values)
            {
                ZDO z = o as ZDO; if (z == null) continue;
                int kind = CompanionsPlugin.SpeciesKindByPrefab(z.GetPrefab());
                // Prefabs that SpeciesKindByPrefab maps to 0 are skipped.
                if (kind == 0) continue;
                // Kind 3 counts only with an owner set; other kinds count when the game's tamed
                // flag is set.
                bool isPet = kind == 3 ? z.GetLong("mhc_owner", 0L) != 0L : z.GetBool(ZDOVars.s_tamed, false);
                if (!isPet) continue;
                // The scan only adds ids; removal happens in WriteRegistry.
                reg[z.m_uid] = true;
                found++;
            }
            CompanionsPlugin.Log.LogInfo("Companions: world scan found " + found + " tame(s) of the pet species.");
            Suggest(d);
            if (HasDir()) WriteRegistry();
        }

        // "this one is yours, it sits in your ward": unowned pets get a suggested owner
        // from the wards around them, so the tool shows WHY and what to do
        private static void Suggest(IDictionary d)
        {
            try
            {
                List<KeyValuePair<Vector3, ZDO>> wards = new List<KeyValuePair<Vector3, ZDO>>();
                foreach (object o in d.Values)
                {
                    ZDO z = o as ZDO; if (z == null) continue;
                    float r;
                    int pre = z.GetPrefab();
                    if (!wardRadius.TryGetValue(pre, out r))
                    {
                        GameObject pf = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(pre) : null;
                        PrivateArea pa = pf != null ? pf.GetComponent<PrivateArea>() : null;
                        r = pa != null ? pa.m_radius : 0f; wardRadius[pre] = r;
                    }
                    if (r <= 0f) continue;
                    wards.Add(new KeyValuePair<Vector3, ZDO>(z.GetPosition(), z));
                }
                suggest.Clear();
                foreach (ZDOID id in new List<ZDOID>(reg.Keys))
                {
                    ZDO z = ZDOMan.instance.GetZDO(id);
                    // Only registered pets without an owner get a suggestion.
                    if (z == null || z.GetLong("mhc_owner", 0L) != 0L) continue;
                    Vector3 zp = z.GetPosition();
                    string owner = ""; long ownerId = 0; long nearId = 0; bool multi = false;
                    // A ward outside the pet's reach is considered only when its centre is nearer
                    // than 100 m.
                    string near = ""; float nearDist = 100f;
                    foreach (KeyValuePair<Vector3, ZDO> w in wards)
                    {
                        // Distance is horizontal only: a ward at (0,0,0) and a pet at (6,50,8) are
                        // 10 m apart.
                        float dx = w.Key.x - zp.x, dz = w.Key.z - zp.z, dist = Mathf.Sqrt(dx * dx + dz * dz);
                        string who = w.Value.GetString(ZDOVars.s_creatorName, "");
                        long pid = w.Value.GetLong(ZDOVars.s_creator, 0L);
                        // Wards without a creator name or id are skipped.
                        if (who.Length == 0 || pid == 0) continue;
                        float wr; wardRadius.TryGetValue(w.Value.GetPrefab(), out wr);
                        // The first creator whose ward contains the pet is taken; a different
                        // creator containing it too marks several.
                        if (dist <= wr) { if (owner.Length == 0) { owner = who; ownerId = pid; } else if (pid != ownerId) multi = true; }
                        else if (dist < nearDist) { nearDist = dist; near = who; nearId = pid; }
                    }
                    // One creator gives a suggestion; several give none with id 0; otherwise the
                    // nearest ward within 100 m is used, and with none no entry is made.
                    if (owner.Length > 0 && !multi) suggest[id] = new string[] { owner, ownerId.ToString(), "inside " + owner + "'s ward" };
                    else if (owner.Length > 0) suggest[id] = new string[] { "", "0", "inside wards of several players - assign by hand" };
                    else if (near.Length > 0) suggest[id] = new string[] { near, nearId.ToString(), Mathf.RoundToInt(nearDist) + " m from " + near + "'s ward" };
                }
                CompanionsPlugin.Log.LogInfo("Companions: owner suggestions for " + suggest.Count + " unowned tame(s) (" + wards.Count + " wards).");
            }
            catch (Exception e) { ErrOnce("suggest", e); }
        }

        // =============== registry persistence (survives server restart) ===============
        private static void LoadRegistry()
        {
            try
            {
                string f = Dir + "companions_registry.json";
                if (!HasDir() || !File.Exists(f)) return;
                // Reads the zdoid of each line; WriteRegistry puts every pet on its own line, and
                // lines without one are skipped.
                foreach (string line in File.ReadAllLines(f))
                {
                    string[] p = Str(line, "\"zdoid\"").Split(':');
                    long u, i;
                    if (p.Length == 2 && long.TryParse(p[0], out u) && long.TryParse(p[1], out i)) reg[new ZDOID(u, (uint)i)] = true;
                }
            }
            catch (Exception e) { ErrOnce("registry load", e); }
        }

        private static void WriteRegistry()
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("{\"time\":\"").Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")).Append("\",\"v\":\"").Append(CompanionsPlugin.Version).Append("\",\"pets\":[\n");
                bool first = true;
                foreach (ZDOID id in new List<ZDOID>(reg.Keys))
                {
                    ZDO z = ZDOMan.instance.GetZDO(id);
                    // Iterating a copy lets ids with no ZDO, or whose pet is neither tamed nor
                    // owned, be removed here.
                    if (z == null || (!z.GetBool(ZDOVars.s_tamed, false) && z.GetLong("mhc_owner", 0L) == 0)) { reg.Remove(id); continue; }
                    GameObject pf = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(z.GetPrefab()) : null;
                    Vector3 pos = z.GetPosition();
                    float down = z.GetFloat("mhc_down", 0f);
                    long follow = z.GetLong("mhc_follow", 0L);
                    // Every entry after the first starts with ",\n", so each pet begins its own
                    // line for LoadRegistry.
                    sb.Append(first ? "" : ",\n");
                    // State is "knocked out" when mhc_down is above 0, "following" when mhc_follow
                    // is set, else "home/staying"; x and z are rounded to whole metres.
                    sb.Append("{\"zdoid\":\"").Append(id.UserID).Append(":").Append(id.ID).Append("\",\"species\":\"").Append(pf != null ? Clean(pf.name) : "?").Append("\",\"name\":\"").Append(Clean(z.GetString(ZDOVars.s_tamedName, ""))).Append("\",\"owner\":\"").Append(Clean(z.GetString("mhc_ownername", ""))).Append("\",\"owner_id\":").Append(z.GetLong("mhc_owner",0L)).Append(",\"state\":\"").Append(down > 0f ? "knocked out" : (follow != 0 ? "following" : "home/staying")).Append("\",\"mode\":\"").Append(PetBrain.ModeName(z.GetInt("mhc_mode", 0))).Append("\",\"x\":").Append(Mathf.RoundToInt(pos.x)).Append(",\"z\":").Append(Mathf.RoundToInt(pos.z)).Append(",\"has_home\":").Append(z.GetBool("mhc_hashome", false) ? "true" : "false");
                    string[] su;
                    // A suggestion is written only while the pet still has no owner.
                    if (suggest.TryGetValue(id, out su) && z.GetLong("mhc_owner", 0L) == 0)
                        sb.Append(",\"suggest\":\"").Append(Clean(su[0])).Append("\",\"suggest_id\":\"").Append(su[1]).Append("\",\"suggest_why\":\"").Append(Clean(su[2])).Append("\"");
                    sb.Append(",\"released\":").Append(z.GetBool("mhc_released", false) ? "true" : "false").Append("}");
                    first = false;
                }
                sb.Append("\n]}\n");
                // Written to a temporary file and swapped in, as in WriteStatus.
                string f = Dir + "companions_registry.json", tmp = f + ".tmp";
                File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(false));
                if (File.Exists(f)) File.Replace(tmp, f, null); else File.Move(tmp, f);
            }
            catch (Exception e) { ErrOnce("registry write", e); }
        }

        private static string Clean(string s)
        {
            // Drops quotes, backslashes and characters below 32, so text placed in the hand-built
            // JSON cannot break it: a name "Rex" written with quotes and a newline becomes Rex.
            if (string.IsNullOrEmpty(s)) return "";
            StringBuilder sb = new StringBuilder();
            foreach (char c in s) { if (c == '"' || c == '\\') continue; if (c >= 32) sb.Append(c); }
            return sb.ToString();
        }
    }
}
