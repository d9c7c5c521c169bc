/*
 * Stand-in for BepInEx's logging (BepInEx.Logging): not the real loader, only what Runeskald and
 * its host call. A ManualLogSource writes each line to System.Console.Out as "[Level:Source] message" and
 * raises its LogEvent and the shared Logger.MessageLogged event, so a test or listener can read
 * what was logged.
 */
using System;
using System.Collections.Generic;

namespace BepInEx.Logging {
    /// <summary>Log levels, as flags like the loader's own.</summary>
    [Flags]
    public enum LogLevel {
        None = 0,
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32,
        All = Fatal | Error | Warning | Message | Info | Debug
    }

    /// <summary>One logged line: its data, level and source.</summary>
    public class LogEventArgs : EventArgs {
        public object Data { get; private set; }
        public LogLevel Level { get; private set; }
        public ILogSource Source { get; private set; }

        public LogEventArgs(object data, LogLevel level, ILogSource source) {
            Data = data;
            Level = level;
            Source = source;
        }

        public override string ToString() {
            return "[" + Level.ToString().PadRight(7) + ":" + (Source != null ? Source.SourceName : "?") + "] " + Data;
        }
    }

    /// <summary>Anything that produces log lines.</summary>
    public interface ILogSource : IDisposable {
        string SourceName { get; }
        event EventHandler<LogEventArgs> LogEvent;
    }

    /// <summary>A named log source that code writes to directly.</summary>
    public class ManualLogSource : ILogSource {
        public string SourceName { get; private set; }
        public event EventHandler<LogEventArgs> LogEvent;

        public ManualLogSource(string sourceName) {
            SourceName = sourceName;
        }

        /// <summary>Writes the line to System.Console.Out and raises LogEvent and Logger.MessageLogged.</summary>
        public void Log(LogLevel level, object data) {
            var args = new LogEventArgs(data, level, this);
            if ((level & Logger.ConsoleLevels) != 0) System.Console.Out.WriteLine(args.ToString());
            var handler = LogEvent;
            if (handler != null) handler(this, args);
            Logger.Raise(this, args);
        }

        public void LogFatal(object data) { Log(LogLevel.Fatal, data); }
        public void LogError(object data) { Log(LogLevel.Error, data); }
        public void LogWarning(object data) { Log(LogLevel.Warning, data); }
        public void LogMessage(object data) { Log(LogLevel.Message, data); }
        public void LogInfo(object data) { Log(LogLevel.Info, data); }
        public void LogDebug(object data) { Log(LogLevel.Debug, data); }

        public void Dispose() { Logger.Sources.Remove(this); }
    }

    /// <summary>The shared list of sources and the one event every logged line passes through.</summary>
    public static class Logger {
        private static readonly List<ILogSource> _sources = new List<ILogSource>();

        /// <summary>Levels written to System.Console.Out; the host may narrow it (e.g. to hide Debug).</summary>
        public static LogLevel ConsoleLevels = LogLevel.All;

        /// <summary>Raised for every line any ManualLogSource logs.</summary>
        public static event EventHandler<LogEventArgs> MessageLogged;

        public static ICollection<ILogSource> Sources { get { return _sources; } }

        public static ManualLogSource CreateLogSource(string sourceName) {
            var source = new ManualLogSource(sourceName);
            _sources.Add(source);
            return source;
        }

        internal static void Raise(object sender, LogEventArgs args) {
            var handler = MessageLogged;
            if (handler != null) handler(sender, args);
        }
    }
}
