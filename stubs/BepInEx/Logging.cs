// Stand-in for BepInEx.Logging: log sources whose every line is raised as an event, for the start to print.
using System;

namespace BepInEx.Logging
{
    /// <summary>
    /// LogLevel here lacks All, which BepInEx defines as every level combined.
    /// </summary>
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

    public sealed class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ManualLogSource source) { Data = data; Level = level; Source = source; }
        public object Data { get; }
        public LogLevel Level { get; }
        public ManualLogSource Source { get; }
        public override string ToString() { return "[" + Level + ":" + Source.SourceName + "] " + Data; }
    }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        public event EventHandler<LogEventArgs> LogEvent;

        public void Log(LogLevel level, object data)
        {
            var args = new LogEventArgs(data, level, this);
            LogEvent?.Invoke(this, args);
            Logger.Raise(this, args);
        }

        public void LogFatal(object data) { Log(LogLevel.Fatal, data); }
        public void LogError(object data) { Log(LogLevel.Error, data); }
        public void LogWarning(object data) { Log(LogLevel.Warning, data); }
        public void LogMessage(object data) { Log(LogLevel.Message, data); }
        public void LogInfo(object data) { Log(LogLevel.Info, data); }
        public void LogDebug(object data) { Log(LogLevel.Debug, data); }
    }

    public static class Logger
    {
        /// <summary>Raised for every line of every source, as BepInEx's listeners receive them.</summary>
        public static event EventHandler<LogEventArgs> LogReceived;

        /// <summary>
        /// The source is not added to any list here, unlike BepInEx, which registers it in
        /// Logger.Sources.
        /// </summary>
        public static ManualLogSource CreateLogSource(string sourceName) { return new ManualLogSource(sourceName); }

        internal static void Raise(ManualLogSource source, LogEventArgs args) { LogReceived?.Invoke(source, args); }
    }
}
