using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace Companions
{
    /// <summary>
    /// Keeps the growing memory fields of the local player's companions in a local text
    /// file per companion (under 'brains', per world) instead of on her network object.
    /// Values still on the object are moved off once, after a one-time backup of what was
    /// there. Other players' companions are read the game's own way.
    /// </summary>
    internal static class SkaldNetStore
    {
        /// <summary>
        /// One store per companion file id. Values is keyed by stable hash. Dirty marks unsaved changes,
        /// Backed means the one-time backup was already attempted in this session, and Unbacked
        /// that it failed.
        /// </summary>
        private sealed class Store
        {
            public long Id;
            public string File;
            public bool Dirty;
            public bool Backed;
            public bool Unbacked;
            public readonly Dictionary<int, string> Values = new Dictionary<int, string>();
        }

        /// <summary>
        /// Only these fields are kept in files. The names are what the file and the backup hold,
        /// and the hashes are how the object is read.
        /// </summary>
        private static readonly Dictionary<int, string> Keys;
        private static readonly Dictionary<long, Store> _stores;
        private static float _nextSave;
        private static float _nextSweep;

        static SkaldNetStore()
        {
            Keys = new Dictionary<int, string>
            {
                { "Skald_Learned".GetStableHashCode(), "Skald_Learned" },
                { "Skald_Brain".GetStableHashCode(), "Skald_Brain" },
                { "Skald_Bandit".GetStableHashCode(), "Skald_Bandit" },
                { "Skald_Practice".GetStableHashCode(), "Skald_Practice" },
                { "Skald_Duels".GetStableHashCode(), "Skald_Duels" },
                { "Skald_KnownMat".GetStableHashCode(), "Skald_KnownMat" },
                { "Skald_KnownSta".GetStableHashCode(), "Skald_KnownSta" },
                { "Skald_KnownRec".GetStableHashCode(), "Skald_KnownRec" },
                { "Skald_KnownNew".GetStableHashCode(), "Skald_KnownNew" },
            };
            _stores = new Dictionary<long, Store>();
        }

        /// <summary>True if the object is a companion of the local player.</summary>
        private static bool Mine(ZDO z)
        {
            var p = Player.m_localPlayer;
            // A companion counts as yours when her owner string matches your player id.
            return z != null && p != null && z.GetString(CompanionSetup.OwnerHash, "") == p.GetPlayerID().ToString();
        }

        /// <summary>The 'brains' folder next to the plugin, one subfolder per world.</summary>
        private static string Dir()
        {
            // Falls back to a folder named "world" while there is no ZNet.
            var d = Path.Combine(Path.GetDirectoryName(typeof(SkaldNetStore).Assembly.Location), "brains",
                ZNet.instance != null ? ZNet.instance.GetWorldUID().ToString() : "world");
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>The store for this companion, read from its file the first time it is touched.</summary>
        private static Store Open(ZDO z)
        {
            var id = SkaldSoul.FileId(z);
            Store s;
            if (_stores.TryGetValue(id, out s))
            {
                return s;
            }

            // The store is cached even if reading fails, so a bad file is not read again on every
            // call.
            s = new Store { Id = id, File = Path.Combine(Dir(), "netstore_" + id + ".txt") };
            try
            {
                if (File.Exists(s.File))
                {
                    foreach (var line in File.ReadAllLines(s.File))
                    {
                        var t = line.IndexOf('\t');
                        // A line with no tab, or with an empty name, is skipped; unknown names are
                        // ignored.
                        if (t <= 0)
                        {
                            continue;
                        }

                        var name = line.Substring(0, t);
                        foreach (var kv in Keys)
                        {
                            if (kv.Value == name)
                            {
                                // A bad Base64 value throws out of the loop; the lines read before
                                // it stay in the store.
                                s.Values[kv.Key] = Encoding.UTF8.GetString(Convert.FromBase64String(line.Substring(t + 1)));
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                CompanionsPlugin.Log.LogError("Anomaly Detected - [NetStore] could not read "
                    + Path.GetFileName(s.File) + ": " + e.Message + " (kept the file, starting from her object)");
            }

            _stores[id] = s;
            return s;
        }

        /// <summary>Moves any of these fields still on the object into the store. The first
        /// time, everything on the object is backed up to a separate file; if that fails,
        /// nothing moves in this session. Only the owner clears the object's copy.</summary>
        private static void Pull(ZDO z, Store s)
        {
            StringBuilder moved = null;
            foreach (var kv in Keys)
            {
                var v = z.GetString(kv.Key, "");
                if (v.Length == 0)
                {
                    continue;
                }

                if (s.Unbacked)
                {
                    return;
                }

                // The backup is written once per store per session, when the first non-empty field
                // on the object is found.
                if (!s.Backed)
                {
                    s.Backed = true;
                    try
                    {
                        var b = new StringBuilder();
                        foreach (var k in Keys)
                        {
                            // The backup holds every field, empty ones included.
                            b.Append(k.Value).Append('\t')
                                .Append(Convert.ToBase64String(Encoding.UTF8.GetBytes(z.GetString(k.Key, "")))).Append('\n');
                        }

                        // The local time in the name keeps later backups from overwriting earlier
                        // ones.
                        File.WriteAllText(Path.Combine(Dir(), "netstore_" + s.Id + "_migrated_"
                            + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt"), b.ToString());
                    }
                    catch (Exception e)
                    {
                        CompanionsPlugin.Log.LogError("Anomaly Detected - [NetStore] backup before moving failed: "
                            + e.Message + " - nothing moved");
                        s.Unbacked = true;
                        return;
                    }
                }

                string mine;
                // The file's value wins; the object's value only fills a missing or empty entry.
                if (!s.Values.TryGetValue(kv.Key, out mine) || mine.Length == 0)
                {
                    s.Values[kv.Key] = v;
                    s.Dirty = true;
                }

                // Only the owner clears its copy on the object.
                if (z.IsOwner())
                {
                    // Only fields cleared on the object are logged and trigger the save; a
                    // non-owner keeps meeting them on every call.
                    z.Set(kv.Key, "");
                    (moved ??= new StringBuilder()).Append(kv.Value).Append(' ').Append(v.Length).Append(" chars, ");
                }
            }

            if (moved != null)
            {
                // Saved at once, so values cleared from the object do not live only in memory.
                Save(s);
                CompanionsPlugin.Log.LogInfo("[NetStore] moved off her network object to "
                    + Path.GetFileName(s.File) + ": " + moved.ToString().TrimEnd(' ', ','));
            }
        }

        /// <summary>Drops her store unsaved: a released companion's fields go with her archived file, not to the next one.</summary>
        internal static void Forget(ZDO z) { _stores.Remove(SkaldSoul.FileId(z)); }

        internal static string Get(ZDO z, string key) { return Get(z, key.GetStableHashCode()); }
        internal static void Set(ZDO z, string key, string value) { Set(z, key.GetStableHashCode(), value); }

        internal static string Get(ZDO z, int hash)
        {
            if (z == null)
            {
                return "";
            }

            if (!Mine(z))
            {
                return z.GetString(hash, "");   // someone else's object is left alone - only yours are ours
            }

            try
            {
                var s = Open(z);
                Pull(z, s);
                string v;
                // A field never set reads as empty.
                return s.Values.TryGetValue(hash, out v) ? v : "";
            }
            catch (Exception e)
            {
                CompanionsPlugin.Log.LogWarning("[NetStore] get: " + e.Message);
                // After a failure, the object's own value is returned.
                return z.GetString(hash, "");
            }
        }

        internal static void Set(ZDO z, int hash, string value)
        {
            if (z == null || !Mine(z))
            {
                return;
            }

            try
            {
                var s = Open(z);
                Pull(z, s);
                // Null is kept as an empty string.
                value = value ?? "";
                string cur;
                if (s.Values.TryGetValue(hash, out cur) && cur == value)
                {
                    return;   // rewriting the same thing would mark it every time, costing a save for nothing
                }

                s.Values[hash] = value;
                s.Dirty = true;
            }
            catch (Exception e)
            {
                CompanionsPlugin.Log.LogWarning("[NetStore] set: " + e.Message);
            }
        }

        private static void Save(Store s)
        {
            try
            {
                var b = new StringBuilder();
                foreach (var kv in Keys)
                {
                    string v;
                    if (s.Values.TryGetValue(kv.Key, out v))
                    {
                        b.Append(kv.Value).Append('\t')
                            .Append(Convert.ToBase64String(Encoding.UTF8.GetBytes(v))).Append('\n');
                    }
                }

                // One complete document written to a temporary file, then swapped in.
                var tmp = s.File + ".tmp";
                // Overwrites any temporary file left behind by an earlier failed save.
                File.WriteAllText(tmp, b.ToString());
                if (File.Exists(s.File))
                {
                    // Replace needs an existing destination, which is why a first save moves the
                    // file instead.
                    File.Replace(tmp, s.File, null);
                }
                else
                {
                    File.Move(tmp, s.File);
                }
                // Cleared only after success, so a failed save stays dirty and the next Flush
                // tries again.
                s.Dirty = false;
            }
            catch (Exception e)
            {
                CompanionsPlugin.Log.LogError("Anomaly Detected - [NetStore] save failed: " + e.Message);
            }
        }

        internal static void Flush()
        {
            // Stores are never removed, so every companion opened this session is flushed.
            foreach (var s in _stores.Values)
            {
                if (s.Dirty)
                {
                    Save(s);
                }
            }
        }

        /// <summary>Every ten seconds, changed stores are written; every five, any companion
        /// of yours that you own still carrying these fields has them moved off her object.</summary>
        internal static void Tick()
        {
            if (Time.time >= _nextSave)
            {
                _nextSave = Time.time + 10f;
                Flush();
            }

            if (Time.time < _nextSweep)
            {
                return;
            }

            _nextSweep = Time.time + 5f;
            if (Player.m_localPlayer == null)
            {
                return;
            }

            foreach (var c in CompanionSetup.AllCompanions)
            {
                if (c == null)
                {
                    continue;
                }

                var z = c.GetComponent<ZNetView>()?.GetZDO();
                // Only objects you own are swept, because only the owner clears the object's copy.
                if (z == null || !Mine(z) || !z.IsOwner())
                {
                    continue;
                }

                try
                {
                    Pull(z, Open(z));
                }
                catch (Exception e)
                {
                    CompanionsPlugin.Log.LogWarning("[NetStore] sweep: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Counts characters, not bytes, of the fields still on the object.
        /// </summary>
        internal static int CharsOnObject(ZDO z)
        {
            var n = 0;
            if (z == null)
            {
                return 0;
            }

            foreach (var kv in Keys)
            {
                n += z.GetString(kv.Key, "").Length;
            }

            return n;
        }
    }
}
