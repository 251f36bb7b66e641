// Stand-in for BepInEx 5's logging: ManualLogSource, Logger with its listeners, LogLevel, LogEventArgs.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public interface ILogSource : IDisposable { string SourceName { get; } }

    public class LogEventArgs : EventArgs
    {
        public object Data { get; protected set; }
        public LogLevel Level { get; protected set; }
        public ILogSource Source { get; protected set; }
        public LogEventArgs(object data, LogLevel level, ILogSource source) { Data = data; Level = level; Source = source; }
        public override string ToString() { return "[" + Level + ":" + Source.SourceName + "] " + Data; }
    }

    public interface ILogListener : IDisposable { void LogEvent(object sender, LogEventArgs eventArgs); }

    public class ManualLogSource : ILogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        /// <summary>
        /// Goes straight to Logger.Emit, so every ManualLogSource reaches the listeners; in BepInEx
        /// a source is heard only once added to Logger.Sources, which CreateLogSource does.
        /// </summary>
        public void Log(LogLevel level, object data) { Logger.Emit(new LogEventArgs(data, level, this)); }
        public void LogFatal(object data) { Log(LogLevel.Fatal, data); }
        public void LogError(object data) { Log(LogLevel.Error, data); }
        public void LogWarning(object data) { Log(LogLevel.Warning, data); }
        public void LogMessage(object data) { Log(LogLevel.Message, data); }
        public void LogInfo(object data) { Log(LogLevel.Info, data); }
        public void LogDebug(object data) { Log(LogLevel.Debug, data); }
        public void Dispose() { }
    }

    public static class Logger
    {
        /// <summary>The console listener prints every line through Stubs.Inputs (the host's standard output).</summary>
        public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener> { new ConsoleListener() };
        public static ManualLogSource CreateLogSource(string sourceName) { return new ManualLogSource(sourceName); }

        internal static void Emit(LogEventArgs e)
        {
            foreach (var l in new List<ILogListener>(Listeners))
            {
                try { l.LogEvent(null, e); } catch { }
            }
        }

        sealed class ConsoleListener : ILogListener
        {
            public void LogEvent(object sender, LogEventArgs e) { Stubs.Inputs.Print(e.ToString()); }
            public void Dispose() { }
        }
    }
}
