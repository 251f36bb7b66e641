/*
 * Carries a companion's settings from one body to the next by copying a fixed list of ZDO keys
 * into a base64 package and back. It also keeps a disk copy per owner and world. Id gives each
 * companion a stable identity stored on its ZDO. FileId prefers the owner's player id and, on the
 * first call per owner, renames files keyed by the identity. BackupTick writes the package at most
 * once a minute, and RestoreFromBackup reads it onto a new ZDO through Unpack.
 */
using System;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace Companions
{
    internal static class SkaldSoul
    {
        internal static readonly int SoulHash = "Skald_Soul".GetStableHashCode();
        internal static readonly int UidHash = "Skald_Uid".GetStableHashCode();

        /// <summary>
        /// Keys copied by Pack and Unpack, grouped by ZDO value type. The order of the groups and
        /// of the keys within them fixes the package layout.
        /// </summary>
        private static readonly string[] Strings = { "Skald_Learned", "Skald_Brain", "Skald_Bandit", "Skald_Perms", "Skald_LifeStatus", "Skald_LastForage",
            "Skald_KnownMat", "Skald_KnownSta", "Skald_KnownRec", "Skald_KnownNew", "Skald_OwnerNick" };
        private static readonly string[] Ints = { "Skald_LearnFlags", "Skald_LifeJobs", "Skald_Chatty", "Skald_DataVersion", "Skald_LifeSeenJob" };
        private static readonly string[] Bools = { "Skald_AllowOthers", "Skald_BrainDrive", "Skald_LifeBuild", "Skald_LifeNight", "Skald_LifeOn" };
        /// <summary>
        /// The identity key is packed as well, so a new body inherits the earlier identity.
        /// </summary>
        private static readonly string[] Longs = { "Skald_Uid" };

        /// <summary>
        /// The first call copies the ZDO's own uid into Skald_Uid. Later calls return the stored
        /// value, so an identity restored from an earlier body wins. A null ZDO returns 0.
        /// </summary>
        internal static long Id(ZDO z)
        {
            if (z == null) return 0;
            long id = z.GetLong(UidHash, 0);
            if (id != 0) return id;
            id = z.m_uid.ID;
            z.Set(UidHash, id);
            return id;
        }

        internal static long FileId(ZDO z)
        {
            if (z == null) return 0;
            // Uses the owner when the stored owner string parses to a non-zero long; otherwise it
            // falls back to the identity.
            if (long.TryParse(z.GetString(CompanionSetup.OwnerHash, ""), out long owner) && owner != 0)
            {
                // _migrated limits the rename to once per owner for the life of the process.
                if (_migrated.Add(owner)) Migrate(z, Id(z), owner);
                return owner;
            }
            return Id(z);
        }

        /// <summary>
        /// Renames her files from the old id to the owner id (an id that only begins with the old
        /// one is another's). When the target exists, the contents are appended (a soul file, one
        /// payload, keeps the owner's) and the source gets a .merged suffix.
        /// </summary>
        private static void Migrate(ZDO z, long oldId, long owner)
        {
            try
            {
                if (oldId == owner || ZNet.instance == null) return;
                string dir = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(SkaldSoul).Assembly.Location), "brains", ZNet.instance.GetWorldUID().ToString());
                if (!System.IO.Directory.Exists(dir)) return;
                foreach (string f in System.IO.Directory.GetFiles(dir, "*_" + oldId + "*"))
                {
                    string name = System.IO.Path.GetFileName(f);
                    // The glob also matches ids that only begin with the old one: with old id 12,
                    // "*_12*" matches "soul_123.txt". The regex needs '.' or '_' right after the
                    // id, so only "_12." or "_12_" pass.
                    if (!System.Text.RegularExpressions.Regex.IsMatch(name, "_" + oldId + "[._]")) continue;
                    // Replace changes every occurrence of "_" + oldId in the name.
                    string dst = System.IO.Path.Combine(dir, name.Replace("_" + oldId, "_" + owner));
                    // When the target exists, non-soul files are appended to it, and a soul file
                    // leaves the owner's copy unchanged. Either way, the source is renamed with a
                    // .merged suffix.
                    if (System.IO.File.Exists(dst)) { if (!name.StartsWith("soul_")) System.IO.File.AppendAllText(dst, System.IO.File.ReadAllText(f)); System.IO.File.Move(f, f + ".merged"); }
                    else System.IO.File.Move(f, dst);
                    CompanionsPlugin.Log.LogInfo("[Soul] memory file " + name + " now belongs to her one owner file " + System.IO.Path.GetFileName(dst));
                }
            }
            catch (Exception e) { CompanionsPlugin.Log.LogWarning("[Soul] could not rename her old memory files: " + e.Message); }
        }
        private static readonly System.Collections.Generic.HashSet<long> _migrated = new System.Collections.Generic.HashSet<long>();

        /// <summary>
        /// Creates the per-world directory as a side effect and returns null without a network
        /// instance.
        /// </summary>
        private static string SoulFile(long owner)
        {
            if (ZNet.instance == null) return null;
            string dir = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(SkaldSoul).Assembly.Location), "brains", ZNet.instance.GetWorldUID().ToString());
            System.IO.Directory.CreateDirectory(dir);
            return System.IO.Path.Combine(dir, "soul_" + owner + ".txt");
        }

        /// <summary>
        /// One shared timer, so all ZDOs passed in together get at most one backup a minute.
        /// </summary>
        private static float _nextBackup;
        internal static void BackupTick(ZDO z)
        {
            if (z == null || Time.time < _nextBackup) return;
            _nextBackup = Time.time + 60f;
            // The file is overwritten each time with the whole current package.
            try { string f = SoulFile(FileId(z)); if (f != null) System.IO.File.WriteAllText(f, Pack(z)); }
            catch (Exception e) { CompanionsPlugin.Log.LogWarning("[Soul] backup to disk failed: " + e.Message); }
        }

        internal static void RestoreFromBackup(ZDO z)
        {
            try
            {
                string f = SoulFile(FileId(z));
                if (f == null || !System.IO.File.Exists(f)) return; // a brand-new soul
                Unpack(z, System.IO.File.ReadAllText(f));
                CompanionsPlugin.Log.LogInfo("[Soul] your new companion took over the soul you had before (memories, brain, knowledge, learning)");
            }
            catch (Exception e) { CompanionsPlugin.Log.LogError("[Soul] could not restore the soul backup: " + e.Message); }
        }

        /// <summary>
        /// The layout is format 1, then for each group a count followed by key/value pairs. Id runs
        /// first so Skald_Uid exists before the longs are read. Absent values get sentinels: "" for
        /// strings, int.MinValue for ints, -1 for bools and 0 for longs. On failure it returns "".
        /// </summary>
        internal static string Pack(ZDO z)
        {
            if (z == null) return "";
            try
            {
                Id(z);
                ZPackage pkg = new ZPackage();
                pkg.Write(1);
                pkg.Write(Strings.Length);
                foreach (string k in Strings) { pkg.Write(k); pkg.Write(z.GetString(k, "")); }
                pkg.Write(Ints.Length);
                foreach (string k in Ints) { pkg.Write(k); pkg.Write(z.GetInt(k, int.MinValue)); }
                pkg.Write(Bools.Length);
                // Bools are read as an int under the key's stable hash, so absent gives -1 and is
                // told apart from false.
                foreach (string k in Bools) { pkg.Write(k); pkg.Write(z.GetInt(k.GetStableHashCode(), -1)); } // 0/1/absent
                pkg.Write(Longs.Length);
                foreach (string k in Longs) { pkg.Write(k); pkg.Write(z.GetLong(k, 0)); }
                string soul = Convert.ToBase64String(pkg.GetArray());
                CompanionsPlugin.Log.LogInfo($"[Soul] packed her Skald data for the next body ({soul.Length} chars): learning flags {z.GetInt("Skald_LearnFlags", 0)}, brain {(z.GetString("Skald_Brain", "").Length > 0 ? "yes" : "no")}, Live Your Life {(z.GetBool("Skald_LifeOn", false) ? "on" : "off")}");
                return soul;
            }
            catch (Exception e) { CompanionsPlugin.Log.LogError("[Soul] could not pack her data - it will be lost on this death: " + e.Message); }
            return "";
        }

        /// <summary>
        /// Values equal to their sentinel are skipped, so absent keys leave the new ZDO's defaults
        /// alone. The format number is read and logged but changes nothing.
        /// </summary>
        internal static void Unpack(ZDO z, string soul)
        {
            if (z == null || string.IsNullOrEmpty(soul)) { CompanionsPlugin.Log.LogWarning("[Soul] no packed data for the new body (grave from before 0.9.3?) - starts with default Skald settings"); return; }
            try
            {
                ZPackage pkg = new ZPackage(Convert.FromBase64String(soul));
                int ver = pkg.ReadInt();
                int n = pkg.ReadInt();
                for (int i = 0; i < n; i++) { string k = pkg.ReadString(); string v = pkg.ReadString(); if (v.Length > 0) z.Set(k, v); }
                n = pkg.ReadInt();
                for (int i = 0; i < n; i++) { string k = pkg.ReadString(); int v = pkg.ReadInt(); if (v != int.MinValue) z.Set(k, v); }
                n = pkg.ReadInt();
                // -1 means absent; 0 becomes false and 1 becomes true.
                for (int i = 0; i < n; i++) { string k = pkg.ReadString(); int v = pkg.ReadInt(); if (v >= 0) z.Set(k, v != 0); }
                n = pkg.ReadInt();
                for (int i = 0; i < n; i++) { string k = pkg.ReadString(); long v = pkg.ReadLong(); if (v != 0) z.Set(k, v); }
                // Skald_LifeSeen is reset to 0 on every restore.
                z.Set("Skald_LifeSeen", 0L);
                CompanionsPlugin.Log.LogInfo($"[Soul] new body restored (format {ver}): identity {z.GetLong(UidHash, 0)}, learning flags {z.GetInt("Skald_LearnFlags", 0)}, brain {(z.GetString("Skald_Brain", "").Length > 0 ? "yes" : "no")}, Live Your Life {(z.GetBool("Skald_LifeOn", false) ? "on" : "off")}");
            }
            catch (Exception e) { CompanionsPlugin.Log.LogError("[Soul] could not restore her data onto the new body: " + e.Message); }
        }
    }
}
