using System;
using System.IO;
using BepInEx.Configuration;
using UnityEngine;

namespace Companions
{

    /// The mod's own log file. Lives with the mod: [bepinex]/plugins/QuareTec/logs/skald-<date>.log
    /// It holds the mod's own lines plus problems reported by other mods.
    /// config Logging/Level - Off = nothing, Normal = decisions + problems,
    /// Full = every action and mechanic (default). Can be changed in the cfg file while playing.
    /// New file every game launch - the 9 newest old files are kept, the rest are deleted.
    internal sealed class SkaldLog : BepInEx.Logging.ILogListener
    {
        /// <summary>
        /// Null until Init. LogEvent treats null as Normal.
        /// </summary>
        internal static ConfigEntry<SkaldLogLevel> Level;
        static SkaldLog _instance;
        static FileSystemWatcher _watcher;
        /// <summary>
        /// Set on the watcher's thread and read on the main thread in Tick.
        /// </summary>
        static volatile bool _reloadPending;
        static ConfigFile _cfg;
        StreamWriter _w;
        string _path;
        float _nextFlush;
        int _lines;
        // size limits of the own log
        const long MaxFileBytes = 25L * 1024L * 1024L;    // one file = 25 MB
        /// <summary>
        /// 100 MB.
        /// </summary>
        const long MaxFolderBytes = 100L * 1024L * 1024L;  // all Skald logs in the folder together
        long _bytes;
        bool _capped;
        readonly object _lock = new object();

        internal static void Init(ConfigFile cfg, string pluginDir)
        {
            _cfg = cfg;
            Level = cfg.Bind("Logging", "Level", SkaldLogLevel.Full, "Companion mod's own log (BepInEx\\plugins\\QuareTec\\logs). Off = nothing. Normal = decisions, problems and errors. Full = every action and mechanic (for testing). Can be changed while playing.");
            try
            {
                // Save location - the mod folder next to the plugin DLL. Same folder as SkaldTrace.
                string root = string.IsNullOrEmpty(pluginDir) ? BepInEx.Paths.PluginPath : pluginDir;
                string dir = Path.Combine(root, "logs");
                Directory.CreateDirectory(dir);
                SkaldTrace.FolderVersionCleanup(root);
                // folder size limit - newest first, older files past the limit are deleted
                long folderSize = 0;
                // Names hold a sortable timestamp, so descending order is newest first. The
                // running total includes each file, so once it passes 100 MB that file and all
                // older ones go. Example: 40, 40, 30 MB deletes the third.
                foreach (string f in System.Linq.Enumerable.OrderByDescending(Directory.GetFiles(dir, "skald-*.log"), f => f)) { try { folderSize += new FileInfo(f).Length; if (folderSize > MaxFolderBytes) File.Delete(f); } catch (Exception) {} }
                // old log cleanup - the 9 newest stay
                foreach (string f in System.Linq.Enumerable.Skip(System.Linq.Enumerable.OrderByDescending(Directory.GetFiles(dir, "skald-*.log"), (string f) => { return f; }), 9)) try { File.Delete(f); } catch (Exception) {}
                _instance = new SkaldLog();
                // Second precision. A second launch within the same second reuses the name, and
                // FileMode.Create empties it.
                _instance._path = Path.Combine(dir, "skald-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".log");
                // ReadWrite sharing lets the file be opened while it is written. UTF-8 is written
                // without a byte order mark.
                _instance._w = new StreamWriter(new FileStream(_instance._path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite), new System.Text.UTF8Encoding(false));
                _instance.WriteRaw("=== QuareTec " + CompanionsPlugin.PluginVersion + " log started " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " level=" + Level.Value + " ===");
                // Registered only after the writer exists, so no event hits a null writer path.
                BepInEx.Logging.Logger.Listeners.Add(_instance);
                // change - once the setting is changed it is recorded
                Level.SettingChanged += (sender, e) => { _instance?.WriteRaw(string.Format("=== log level changed to {0} at {1:HH:mm:ss} ===", Level.Value, DateTime.Now)); };
                // cfg change watch - on a change the file is read again in Tick
                _watcher = new FileSystemWatcher(Path.GetDirectoryName(cfg.ConfigFilePath), Path.GetFileName(cfg.ConfigFilePath));
                // Watches just the cfg file. Events arrive off the main thread, so only a flag is
                // set.
                _watcher.NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.Size;
                _watcher.Changed += (s, e) => { _reloadPending = true; };
                _watcher.EnableRaisingEvents = true;
            }
            catch (Exception e) { CompanionsPlugin.Log?.LogWarning("[SkaldLog] could not start own log: " + e.Message); }
        }

        // session header: mod version, game version, loaded mods, all settings
        internal static void WriteHeader()
        {
            if (_instance == null) return;
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append("--- session header ---");
            sb.Append("\nSkald: ").Append(CompanionsPlugin.PluginVersion).Append("   game: ").Append(Application.version).Append("   unity: ").Append(Application.unityVersion);
            sb.Append("\nlog file: ").Append(_instance._path);
            try
            {
                sb.Append("\nloaded mods (").Append(BepInEx.Bootstrap.Chainloader.PluginInfos.Count).Append("):");
                foreach (var kv in System.Linq.Enumerable.OrderBy(BepInEx.Bootstrap.Chainloader.PluginInfos, (k) => { return k.Value.Metadata.Name; }))
                    sb.Append("\n  ").Append(kv.Value.Metadata.Name).Append(' ').Append(kv.Value.Metadata.Version).Append("  (").Append(kv.Key).Append(')');
            }
            catch (Exception e) { sb.Append("\n  (mod list failed: ").Append(e.Message).Append(')'); }
            try
            {
                sb.Append("\nsettings:");
                foreach (var kv in System.Linq.Enumerable.ThenBy(System.Linq.Enumerable.OrderBy(_cfg.Keys, (d) => { return d.Section; }), (d) => { return d.Key; }))
                    sb.Append("\n  [").Append(kv.Section).Append("] ").Append(kv.Key).Append(" = ").Append(_cfg[kv].BoxedValue);
            }
            catch (Exception e) { sb.Append("\n  (settings failed: ").Append(e.Message).Append(')'); }
            sb.Append("\n--- end header ---");
            _instance.WriteRaw(sb.ToString());
            // Flushes so the header is on disk even if the game ends before the next Tick.
            _instance.Flush();
        }

        // game main thread: a cfg change seen by the watcher is read again here,
        // so the new option starts applying right away. Flushes once a second.
        internal static void Tick()
        {
            if (_reloadPending)
            {
                _reloadPending = false;
                try { SkaldLogLevel before = Level.Value; _cfg.Reload(); if (Level.Value != before) Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, SkaldWrap.Wrap("Companion log: " + Level.Value)); } catch (Exception) {}
            }
            // Real time, so it still flushes once a second while the game is paused.
            if (_instance != null && Time.realtimeSinceStartup >= _instance._nextFlush) { _instance._nextFlush = Time.realtimeSinceStartup + 1f; _instance.Flush(); }
        }

        internal static void Shutdown()
        {
            if (_instance == null) return;
            _instance.WriteRaw("=== log closed " + DateTime.Now.ToString("HH:mm:ss") + " (" + _instance._lines + " lines) ===");
            _instance.Dispose();
        }

        public void LogEvent(object sender, BepInEx.Logging.LogEventArgs e)
        {
            SkaldLogLevel lvl = (Level == null) ? SkaldLogLevel.Normal : Level.Value;
            if (lvl == SkaldLogLevel.Off || e == null) return;
            string source = e.Source?.SourceName ?? "";
            bool own = source == "QuareTec";
            bool keep;
            // For own lines below Full, only Debug is dropped.
            if (own) keep = lvl == SkaldLogLevel.Full || ((int)e.Level & ((int)BepInEx.Logging.LogLevel.Info | (int)BepInEx.Logging.LogLevel.Message | (int)BepInEx.Logging.LogLevel.Warning | (int)BepInEx.Logging.LogLevel.Error | (int)BepInEx.Logging.LogLevel.Fatal)) != 0;
            // other plugins' lines: only errors, and warnings at Full.
            else keep = ((int)e.Level & ((int)BepInEx.Logging.LogLevel.Error | (int)BepInEx.Logging.LogLevel.Fatal)) != 0
                      || (lvl == SkaldLogLevel.Full && ((int)e.Level & (int)BepInEx.Logging.LogLevel.Warning) != 0);
            // own lines always feed context and memory, even when not written
            string txt = e.Data?.ToString() ?? "";
            // Runs before the keep filter, so context and memory see lines even at Normal.
            if (own) { try { SkaldContext.Feed(txt); } catch (Exception) {} try { SkaldMemory.Feed(txt); } catch (Exception) {} }
            if (!keep) return;
            // warnings, errors and these tagged lines are always written; others at most once per 30 s
            if (!(((int)e.Level & ((int)BepInEx.Logging.LogLevel.Fatal | (int)BepInEx.Logging.LogLevel.Error | (int)BepInEx.Logging.LogLevel.Warning)) != 0) && !txt.StartsWith("[Hit]") && !txt.StartsWith("[Death]") && !txt.StartsWith("[HP]") && !txt.StartsWith("[Heartbeat]") && !txt.StartsWith("[State]") && !txt.StartsWith("[Migrate]") && !txt.StartsWith("[Brain]") && !txt.StartsWith("[Upgrade]") && !txt.StartsWith("[SelfCheck]") && !txt.StartsWith("[Evade]") && !txt.StartsWith("[Perms]") && !txt.StartsWith("[Learn]") && !txt.StartsWith("[Combat]") && !txt.StartsWith("[Command]"))
            {
                float now = Time.realtimeSinceStartup;
                lock (_lock)
                {
                    // dont repeat - it is written again a bit apart (30 s). The one we missed in between is not lost, it is counted.
                    float last; if (_seen.TryGetValue(txt, out last) && now - last < 30f) { int q; _suppressed.TryGetValue(txt, out q); _suppressed[txt] = q + 1; return; }
                    _seen[txt] = now;
                }
            }
            // the line: time, level, source (other mods only), text
            string line = DateTime.Now.ToString("HH:mm:ss.fff") + " " + LevelTag(e.Level) + (own ? " " : " <" + source + "> ") + txt;
            WriteRaw(line);
            // also queued for the server relay
            try { SkaldLogRelay.Enqueue(line); } catch (Exception) {}
            // Levels are flags, so the bit test is used instead of equality.
            if (((int)e.Level & ((int)BepInEx.Logging.LogLevel.Error | (int)BepInEx.Logging.LogLevel.Fatal)) != 0) Flush();  // errors go out right away
        }

        static string LevelTag(BepInEx.Logging.LogLevel l)
        {
            // The highest severity is checked first because a level can carry several flags.
            if (((int)l & ((int)BepInEx.Logging.LogLevel.Fatal)) != 0) return "FATAL"; if (((int)l & ((int)BepInEx.Logging.LogLevel.Error)) != 0) return "ERROR"; if (((int)l & ((int)BepInEx.Logging.LogLevel.Warning)) != 0) return "WARN "; if (((int)l & ((int)BepInEx.Logging.LogLevel.Debug)) != 0) return "dbg  "; return "info ";
        }

        // past 25 MB only errors and deaths are written
        void WriteRaw(string s)
        {
            lock (_lock)
            {
                if (_w == null) return;
                // The level tag is part of the line, so ERROR and FATAL lines match the text test
                // below.
                if (_bytes > MaxFileBytes)
                {
                    if (!_capped) { _capped = true; try { _w.WriteLine("=== file reached 25 MB - only errors are written from here ==="); } catch (Exception) {} }
                    if (!s.Contains("ERROR") && !s.Contains("FATAL") && !s.Contains("[Death]")) return;
                }
                // The size counts characters plus 2 for the line break, not encoded bytes.
                try { _w.WriteLine(s); _lines++; _bytes += s.Length + 2; } catch (Exception) {}
            }
        }

        void Flush() { lock (_lock) { try { _w?.Flush(); } catch (Exception) {} } }
        public void Dispose()
        {
            // _w becomes null, so later WriteRaw and Flush calls do nothing.
            lock (_lock) { try { BepInEx.Logging.Logger.Listeners.Remove(this); } catch (Exception) {} try { _w?.Flush(); _w?.Dispose(); } catch (Exception) {} _w = null; }
        }

        // line text -> when it was last written
        readonly System.Collections.Generic.Dictionary<string, float> _seen = new System.Collections.Generic.Dictionary<string, float>();
        // line text -> how many times it was skipped since the last report
        readonly System.Collections.Generic.Dictionary<string, int> _suppressed = new System.Collections.Generic.Dictionary<string, int>();
        internal static string TakeQuietReport()
        {
            if (_instance == null) return "";
            lock (_instance._lock)
            {
                // Clearing lets any line be written again at once.
                if (_instance._seen.Count > 2000) _instance._seen.Clear();  // keep from growing
                // Returns an empty string when nothing was skipped.
                if (_instance._suppressed.Count == 0) return "";
                int lines = 0; string mostLine = null; int mostRepeat = 0;
                foreach (var kv in _instance._suppressed) { lines += kv.Value; if (kv.Value > mostRepeat) { mostRepeat = kv.Value; mostLine = kv.Key; } }
                int kinds = _instance._suppressed.Count;
                _instance._suppressed.Clear();
                // When counts tie, the first line found is reported. The line is cut to 90
                // characters.
                return "\n    repeats not written (last 60 s): " + lines + " lines of " + kinds + " kinds, most: \"" + (mostLine.Length > 90 ? mostLine.Substring(0, 90) : mostLine) + "\" x" + mostRepeat;
            }
        }
        internal static string CurrentPath { get { return _instance?._path; } }
    }
}
