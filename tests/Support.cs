using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Reflection;
using System.Reflection.Emit;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;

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

    /// <summary>Reaches the plugin's internal classes by name, for tests that begin behind a fix's gate.</summary>
    public static class Fix
    {
        const BindingFlags Static = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        public static Type Type(string name) { return typeof(AetherialEndeavorsFixes.RuntimePlugin).Assembly.GetType("AetherialEndeavorsFixes." + name, true); }

        /// <summary>Calls a static method picked by name and argument count; an exception it throws is rethrown as is.</summary>
        public static object Call(string type, string method, params object[] args)
        {
            var target = Type(type).GetMethods(Static).Single(m => m.Name == method && m.GetParameters().Length == args.Length);
            try { return target.Invoke(null, args); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
        }

        public static object Get(string type, string field) { return Type(type).GetField(field, Static).GetValue(null); }

        public static void Set(string type, string field, object value) { Type(type).GetField(field, Static).SetValue(null, value); }

        /// <summary>Runs body with the given static fields of one fix set, then puts the earlier values back.</summary>
        public static void With(string type, Action body, params (string Field, object Value)[] fields)
        {
            using (var statics = new Statics()) { foreach (var f in fields) statics.Set(type, f.Field, f.Value); body(); }
        }

        public static T New<T>(string name = "x") where T : UnityEngine.Component { return new UnityEngine.GameObject(name).AddComponent<T>(); }

        public static void SetField(object target, string field, object value) { AccessTools.Field(target.GetType(), field).SetValue(target, value); }
    }

    /// <summary>Static fields of the fixes set for one test and put back on dispose, last first.</summary>
    public sealed class Statics : IDisposable
    {
        readonly List<(string type, string field, object value)> saved = new List<(string, string, object)>();

        public Statics Set(string type, string field, object value) { saved.Add((type, field, Fix.Get(type, field))); Fix.Set(type, field, value); return this; }

        public void Dispose() { foreach (var s in Enumerable.Reverse(saved)) Fix.Set(s.type, s.field, s.value); }
    }

    /// <summary>Instruction lists for the transpiler tests (imported with using static).</summary>
    public static class Il
    {
        public static CodeInstruction I(OpCode op, object operand = null) { return new CodeInstruction(op, operand); }

        /// <summary>Runs a fix's instruction rewrite picked by name; returns its result as a list.</summary>
        public static List<CodeInstruction> Run(string type, string method, params object[] args) { return ((IEnumerable<CodeInstruction>)Fix.Call(type, method, args)).ToList(); }
    }
}
