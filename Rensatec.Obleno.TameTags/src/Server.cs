/*
 * Keeps, on the host, a set of tamed creature ZDOIDs and publishes it as a JSON file for an
 * outside tool, which can send commands back through a control file. Clients feed the set through
 * Report and the "mtt_reg" routed RPC. Tick, called repeatedly, registers that RPC once per
 * session and then drives three timers: Control polls the control file, Scan walks every ZDO to
 * add tames and rebuild owner suggestions from nearby wards, and WriteRegistry prunes stale
 * entries and rewrites the registry. The reg and suggest dictionaries are the state these steps
 * share, and Scan and Control write the registry themselves right after changing it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace Rensatec.Obleno.TameTags
{
    // Tame tags - server side.
    //
    // The host (dedicated or one playing their own world):
    //   * keeps a registry of every tame's ZDOID, fed by the clients' "mtt_reg" messages;
    //   * scans the world for tames 90 s after start, every 6 hours afterwards, and on "rescan" -
    //     it looks at the wards around unowned tames to suggest an owner;
    //   * writes it all - tame, species, name, owner, position, whether it is claimable and a suggestion
    //     - to tametags_registry.json;
    //   * reads tametags_control.json: "assign" (give tame zdoid to player) and "rescan".
    // Without the data folder on the host machine the file side stays inactive.
    internal static class Server
    {
        /// <summary>
        /// Base folder for both JSON files. File paths are built by plain concatenation, so it must
        /// end with a separator.
        /// </summary>
        private const string Dir = "H:\\GameServers\\Control\\Valheim\\";

        /// <summary>
        /// Set of known tames, in which only the keys matter and every value is true. Report,
        /// RPC_Reg, Scan and Control add entries, and only WriteRegistry removes them.
        /// </summary>
        private static readonly Dictionary<ZDOID, bool> reg = new Dictionary<ZDOID, bool>();
        /// <summary>
        /// For each unowned tame it holds the suggested player name, that player's id as text, and
        /// a reason. Each Scan rebuilds it from scratch.
        /// </summary>
        private static readonly Dictionary<ZDOID, string[]> suggest = new Dictionary<ZDOID, string[]>();
        /// <summary>
        /// Caches the ward radius for each prefab hash, with 0 marking a prefab that has no
        /// PrivateArea, so each prefab is looked up in ZNetScene only once.
        /// </summary>
        private static readonly Dictionary<int, float> wardRadius = new Dictionary<int, float>();
        private static readonly HashSet<string> errs = new HashSet<string>();
        private static bool rpcDone;
        /// <summary>
        /// This is a Time.realtimeSinceStartup value, so the first scan runs 90 s after the game
        /// process started. nextWrite and nextCtl start at 0, so both run on the first server tick.
        /// </summary>
        private static float nextScan = 90f;
        private static float nextWrite;
        private static float nextCtl;
        /// <summary>
        /// Starts at the DateTime default, so a control file that already exists is handled once on
        /// the first check.
        /// </summary>
        private static DateTime ctlStamp;
        /// <summary>
        /// -1 means not yet checked, 1 means the folder exists and 0 means it is missing.
        /// </summary>
        private static int dirOk = -1;

        private static bool HasDir()
        {
            // The folder is checked only once, so a folder created later is not noticed while the
            // process runs.
            if (dirOk < 0) dirOk = Directory.Exists(Dir) ? 1 : 0;
            return dirOk == 1;
        }

        internal static void ErrOnce(string what, Exception e)
        {
            // HashSet.Add returns false for a repeated key, so each distinct what is logged at
            // most once per process however often it recurs. The key is recorded even when no
            // logger exists.
            if (errs.Add(what) && TameTagsPlugin.Log != null)
                TameTagsPlugin.Log.LogError("LorveTro " + what + ": " + e.Message);
        }

        // A client announces a freshly tamed animal - the host files it.
        internal static void Report(ZDO z)
        {
            try
            {
                if (z == null || ZRoutedRpc.instance == null || ZNet.instance == null) return;
                // The host files the id directly, while a client forwards it to the server peer,
                // where RPC_Reg handles it.
                if (ZNet.instance.IsServer()) { reg[z.m_uid] = true; return; }
                if (ZNet.instance.GetServerPeer() != null)
                    ZRoutedRpc.instance.InvokeRoutedRPC(ZNet.instance.GetServerPeer().m_uid, "mtt_reg", new object[] { z.m_uid });
            }
            catch { }
        }

        private static void RPC_Reg(long sender, ZDOID id)
        {
            reg[id] = true;
        }

        internal static void Tick()
        {
            // Clearing rpcDone while the network objects are gone lets the RPC be registered again
            // on the next session's new ZRoutedRpc.
            if (ZNet.instance == null || ZRoutedRpc.instance == null || ZDOMan.instance == null) { rpcDone = false; return; }
            if (!ZNet.instance.IsServer()) return;
            if (!rpcDone)
            {
                rpcDone = true;
                ZRoutedRpc.instance.Register<ZDOID>("mtt_reg", RPC_Reg);
                TameTagsPlugin.Log.LogInfo("LorveTro server side ready.");
            }
            // Without the data folder the host still collects registrations but never scans, reads
            // or writes files.
            if (!HasDir()) return;
            float now = Time.realtimeSinceStartup;
            // Control runs every 10 s, Scan every 21600 s (6 h) and WriteRegistry every 60 s, and
            // each deadline is moved forward before its work runs.
            if (now >= nextCtl) { nextCtl = now + 10f; Control(); }
            if (now >= nextScan) { nextScan = now + 21600f; Scan(); }
            if (now >= nextWrite) { nextWrite = now + 60f; WriteRegistry(); }
        }

        private static System.Collections.IDictionary AllZdos()
        {
            // Reads ZDOMan's private m_objectsByID by reflection. It returns null if the field is
            // missing or is not an IDictionary.
            FieldInfo f = AccessTools.Field(typeof(ZDOMan), "m_objectsByID");
            return f != null ? f.GetValue(ZDOMan.instance) as System.Collections.IDictionary : null;
        }

        // ---- world scan: register every tame found and suggest owners for unowned ones from the wards around them ----
        private static void Scan()
        {
            try
            {
                System.Collections.IDictionary all = AllZdos();
                if (all == null) { ErrOnce("scan", new Exception("ZDOMan.m_objectsByID not found - no world scan")); return; }

                int found = 0;
                List<ZDO> wards = new List<ZDO>();
                foreach (object o in all.Values)
                {
                    ZDO z = o as ZDO; if (z == null) continue;
                    int pid = z.GetPrefab();
                    float r;
                    // The first time a prefab is seen, its PrivateArea radius is resolved, and
                    // later ZDOs of that prefab reuse the cached value.
                    if (!wardRadius.TryGetValue(pid, out r))
                    {
                        GameObject pf = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(pid) : null;
                        PrivateArea pa = pf != null ? pf.GetComponent<PrivateArea>() : null;
                        r = pa != null ? pa.m_radius : 0f;
                        wardRadius[pid] = r;
                    }
                    // Any ZDO whose prefab has a positive radius counts as a ward and is never
                    // treated as a tame.
                    if (r > 0f) { wards.Add(z); continue; }     // PrivateArea - a ward of any tier
                    if (TameTagsPlugin.KindByPrefab(pid) == 0) continue;
                    if (!z.GetBool(ZDOVars.s_tamed, false)) continue;
                    // found counts the tames seen in this pass, including ones already in reg.
                    // This pass never removes entries.
                    reg[z.m_uid] = true; found++;
                }

                suggest.Clear();
                foreach (ZDOID id in new List<ZDOID>(reg.Keys))
                {
                    // The loop covers every registered tame, including ones reported by clients
                    // and not only those found in this pass.
                    ZDO t = ZDOMan.instance.GetZDO(id);
                    // only unowned, not released tames of kind 1 get a suggestion
                    if (t == null || t.GetLong(TameTagsPlugin.K_Owner, 0L) != 0L) continue;
                    if (TameTagsPlugin.KindByPrefab(t.GetPrefab()) != 1) continue;
                    if (t.GetBool(TameTagsPlugin.K_Released, false)) continue;
                    Vector3 tp = t.GetPosition();
                    // a ward the tame stands in wins; otherwise the nearest ward within 100 m
                    string onOwner = ""; string near = ""; long nearId = 0; long ownId = 0; bool several = false;
                    float nearDist = 100f;
                    foreach (ZDO w in wards)
                    {
                        Vector3 wp = w.GetPosition();
                        float dx = wp.x - tp.x, dz = wp.z - tp.z;
                        // Distance is horizontal (x and z only), measured to the ward's centre and
                        // compared against that ward's own radius.
                        float dist = Mathf.Sqrt(dx * dx + dz * dz);
                        string who = w.GetString(ZDOVars.s_creatorName, "");
                        long uid = w.GetLong(ZDOVars.s_creator, 0L);
                        // Wards lacking a creator name or id cannot name an owner, so they are
                        // skipped.
                        if (who.Length == 0 || uid == 0) continue;
                        float rad; wardRadius.TryGetValue(w.GetPrefab(), out rad);
                        // A tame 12 m from a ward of radius 20 is inside it. A second covering
                        // ward from the same creator id keeps the suggestion, while one from a
                        // different creator sets several. Wards that do not cover the tame only
                        // compete as the nearest ward under 100 m.
                        if (dist <= rad) { if (onOwner.Length == 0) { onOwner = who; ownId = uid; } else if (uid != ownId) several = true; }
                        else if (dist < nearDist) { nearDist = dist; near = who; nearId = uid; }
                    }
                    // A covering ward always beats a nearer outside ward. With no covering ward
                    // and the nearest one 37.4 m away, the reason reads "37 m from <name>'s ward".
                    // A tame with no ward within 100 m gets no entry.
                    if (onOwner.Length > 0 && !several) suggest[id] = new string[] { onOwner, ownId.ToString(), "inside " + onOwner + "'s ward" };
                    else if (onOwner.Length > 0) suggest[id] = new string[] { "", "0", "inside wards of several players - assign by hand" };
                    else if (near.Length > 0) suggest[id] = new string[] { near, nearId.ToString(), Mathf.RoundToInt(nearDist) + " m from " + near + "'s ward" };
                }

                TameTagsPlugin.Log.LogInfo("LorveTro: world scan found " + found + " tame(s) (Lox, hens ...), " + suggest.Count + " owner suggestion(s), " + wards.Count + " wards.");
                WriteRegistry();
            }
            catch (Exception e) { ErrOnce("scan", e); }
        }


        // ---- control file written by an external tool ----
        private static void Control()
        {
            try
            {
                string ctlFile = Dir + "tametags_control.json";
                FileInfo fi = new FileInfo(ctlFile);
                // Only a change in the file's last write time triggers handling. The file is never
                // deleted, so the same command is handled again whenever the file is touched.
                if (!fi.Exists || fi.LastWriteTimeUtc == ctlStamp) return;
                ctlStamp = fi.LastWriteTimeUtc;
                string t = File.ReadAllText(ctlFile);
                // These are substring tests, not JSON parsing: a "rescan" token anywhere wins and
                // the rest of the file is ignored.
                if (t.Contains("\"rescan\"")) { Scan(); return; }
                if (!t.Contains("\"assign\"")) return;
                string ids = Str(t, "\"zdoid\"");
                string pname = Str(t, "\"player\"");
                // zdoid has the "userID:id" form that WriteRegistry emits, so "123:45" becomes
                // ZDOID(123, 45).
                string[] p = ids.Split(':');
                long user, idv;
                // A malformed id or an empty player name makes the command a silent no-op.
                if (p.Length != 2 || !long.TryParse(p[0], out user) || !long.TryParse(p[1], out idv) || pname.Length == 0) return;

                ZDO z = ZDOMan.instance.GetZDO(new ZDOID(user, (uint)idv));
                if (z == null) { TameTagsPlugin.Log.LogWarning("LorveTro control: tame " + ids + " not found."); return; }

                long pid = 0;
                // TryParse leaves 0 for a missing or non-numeric value, which falls through to the
                // lookup among online peers.
                long.TryParse(Str(t, "\"player_id\""), out pid);
                if (pid == 0)
                {
                    // Names are compared case-insensitively, and if several peers match, the last
                    // one found wins. The id comes from the peer's character ZDO, so a player who
                    // is offline cannot be resolved here.
                    foreach (ZNetPeer peer in new List<ZNetPeer>(ZNet.instance.GetPeers()))
                    {
                        if (peer != null && string.Equals(peer.m_playerName, pname, StringComparison.OrdinalIgnoreCase))
                        {
                            ZDO ch = ZDOMan.instance.GetZDO(peer.m_characterID);
                            if (ch != null) pid = ch.GetLong(ZDOVars.s_playerID, 0L);
                        }
                    }
                }
                if (pid == 0) { TameTagsPlugin.Log.LogWarning("LorveTro control: player '" + pname + "' must be online (or approve a suggestion)."); return; }

                // This peer takes ownership of the ZDO for the writes and clears it afterwards.
                // Setting Released to false also stops the tame from being listed as claimable.
                z.SetOwner(ZDOMan.GetSessionID());
                z.Set(TameTagsPlugin.K_Owner, pid);
                z.Set(TameTagsPlugin.K_OwnerName, pname);
                z.Set(TameTagsPlugin.K_Released, false);
                z.SetOwner(0L);
                reg[z.m_uid] = true;
                suggest.Remove(z.m_uid);
                TameTagsPlugin.Log.LogInfo("LorveTro control: tame " + ids + " now belongs to " + pname + ".");
                WriteRegistry();
            }
            catch (Exception e) { ErrOnce("control", e); }
        }

        /// <summary>
        /// Finds the key, then the next colon after it, and returns the text between the next two
        /// double quotes. For example {"player":"Ann"} with key "player" gives Ann. Escaped quotes
        /// are not handled, and any missing piece returns "".
        /// </summary>
        private static string Str(string t, string key)
        {
            int k = t.IndexOf(key, StringComparison.Ordinal);
            if (k < 0) return "";
            int c = t.IndexOf(':', k + key.Length);
            if (c < 0) return "";
            int q1 = t.IndexOf('"', c + 1);
            if (q1 < 0) return "";
            int q2 = t.IndexOf('"', q1 + 1);
            if (q2 < 0) return "";
            return t.Substring(q1 + 1, q2 - q1 - 1);
        }

        // read by an external tool to show who owns which animal
        private static void WriteRegistry()
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("{\"time\":\"").Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")).Append("\",\"v\":\"").Append(TameTagsPlugin.Version).Append("\",\"tames\":[\n");
                bool first = true;
                // A copy of the keys is needed because entries are removed inside the loop.
                foreach (ZDOID id in new List<ZDOID>(reg.Keys))
                {
                    ZDO z = ZDOMan.instance.GetZDO(id);
                    // Entries whose ZDO is gone, is no longer tamed, or belongs to a prefab that
                    // KindByPrefab rates 0 are dropped from the registry here.
                    if (z == null || !z.GetBool(ZDOVars.s_tamed, false)) { reg.Remove(id); continue; }
                    int kind = TameTagsPlugin.KindByPrefab(z.GetPrefab());
                    if (kind == 0) { reg.Remove(id); continue; }
                    GameObject pf = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(z.GetPrefab()) : null;
                    Vector3 pos = z.GetPosition();
                    long owner = z.GetLong(TameTagsPlugin.K_Owner, 0L);
                    // A tame is claimable only with no owner and either kind 2 (also written as
                    // young) or the released flag set.
                    bool claimable = owner == 0 && (kind == 2 || z.GetBool(TameTagsPlugin.K_Released, false));
                    sb.Append(first ? "" : ",\n").Append("{\"zdoid\":\"").Append(id.UserID).Append(":").Append(id.ID).Append("\",\"species\":\"").Append(pf != null ? Clean(pf.name) : "?").Append("\",\"name\":\"").Append(Clean(z.GetString(ZDOVars.s_tamedName, ""))).Append("\",\"owner\":\"").Append(Clean(z.GetString(TameTagsPlugin.K_OwnerName, ""))).Append("\",\"owner_id\":").Append(owner).Append(",\"young\":").Append(kind == 2 ? "true" : "false").Append(",\"claimable\":").Append(claimable ? "true" : "false").Append(",\"x\":").Append(Mathf.RoundToInt(pos.x)).Append(",\"z\":").Append(Mathf.RoundToInt(pos.z));
                    string[] sug;
                    // Suggestions are written only while the tame is still unowned, even if the
                    // suggest map is older than the ownership change.
                    if (owner == 0 && suggest.TryGetValue(id, out sug)) sb.Append(",\"suggest\":\"").Append(Clean(sug[0])).Append("\",\"suggest_id\":\"").Append(sug[1]).Append("\",\"suggest_why\":\"").Append(Clean(sug[2])).Append("\"");
                    sb.Append("}");
                    first = false;
                }
                sb.Append("\n]}\n");
                string path = Dir + "tametags_registry.json";
                string tmp = path + ".tmp";
                // The file is written to a .tmp beside the target as UTF-8 without a BOM, then
                // swapped in with File.Replace, or Move the first time, so the registry changes as
                // a whole and is never rewritten in place.
                File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(false));
                if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path);
            }
            catch (Exception e) { ErrOnce("registry write", e); }
        }

        /// <summary>
        /// Drops double quotes, backslashes and control characters below 32 so values cannot break
        /// the hand-built JSON strings. For example a"b\c becomes abc, and null or empty gives "".
        /// </summary>
        private static string Clean(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            StringBuilder sb = new StringBuilder();
            foreach (char c in s) if (c != '"' && c != '\\' && c >= 32) sb.Append(c);
            return sb.ToString();
        }
    }
}
