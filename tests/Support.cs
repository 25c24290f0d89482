using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;

namespace Tests
{
    /// <summary>Collects every log line while it lives.</summary>
    public sealed class LogCapture : IDisposable
    {
        public readonly List<string> Lines = new List<string>();

        public LogCapture() { Logger.LogReceived += OnLog; }

        void OnLog(object sender, LogEventArgs line) { lock (Lines) Lines.Add(line.ToString()); }

        public void Dispose() { Logger.LogReceived -= OnLog; }
    }

    /// <summary>A new empty folder under the temp path, removed on dispose.</summary>
    public sealed class TempFolder : IDisposable
    {
        public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "aef-" + Guid.NewGuid().ToString("N"));

        public TempFolder() { Directory.CreateDirectory(Path); }

        public string File(string relative, byte[] content)
        {
            var full = System.IO.Path.Combine(Path, relative);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full));
            System.IO.File.WriteAllBytes(full, content);
            return full;
        }

        public void Dispose() { try { Directory.Delete(Path, true); } catch (IOException) { } }
    }

    /// <summary>The plugin start (the example's Start on a new game folder), run once per test process, since Harmony
    /// patches and the fixes' static state live as long as the process.</summary>
    public static class PluginStart
    {
        static readonly Lazy<string[]> lines = new Lazy<string[]>(() =>
        {
            using (var game = new TempFolder())
            using (var log = new LogCapture())
            {
                Example.Loader.Start(game.Path);
                return log.Lines.ToArray();
            }
        });

        /// <summary>Runs the start if it has not run yet; returns the log lines it printed.</summary>
        public static string[] Ensure() { return lines.Value; }
    }
}
