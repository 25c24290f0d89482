// The start: what BepInEx 5 does for this package, shortly, on a game folder given as the argument.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;

namespace Example
{
    public static class Loader
    {
        /// <summary>Lays out the game folder where missing and sets BepInEx's paths to it.</summary>
        public static void SetPaths(string gameRoot)
        {
            Paths.GameRootPath = Path.GetFullPath(gameRoot);
            Paths.BepInExRootPath = Path.Combine(Paths.GameRootPath, "BepInEx");
            Paths.PluginPath = Path.Combine(Paths.BepInExRootPath, "plugins");
            Paths.ManagedPath = Path.Combine(Paths.GameRootPath, "Game_Data", "Managed");
            foreach (var folder in new[] { "core", "patchers", "plugins", "config", "cache" })
                Directory.CreateDirectory(Path.Combine(Paths.BepInExRootPath, folder));
            Directory.CreateDirectory(Paths.ManagedPath);
        }

        /// <summary>The preloader: LorriMex's Initialize, then its Patch for each of its TargetDLLs.</summary>
        public static void Preload()
        {
            LorriMex.Preloader.Initialize();
            foreach (var name in LorriMex.Preloader.TargetDLLs)
            {
                using (var assembly = Mono.Cecil.AssemblyDefinition.ReadAssembly(Path.Combine(Paths.ManagedPath, name)))
                    LorriMex.Preloader.Patch(assembly);
            }
        }

        /// <summary>The chainloader: puts the stand-in game assembly into Managed where missing, registers each plugin in
        /// Chainloader.PluginInfos and adds it to a game object (Awake), then calls each plugin's Start.</summary>
        public static void LoadPlugins()
        {
            var game = Path.Combine(Paths.ManagedPath, "Assembly-CSharp.dll");
            if (!File.Exists(game)) File.Copy(typeof(Character).Assembly.Location, game);
            var manager = new GameObject("BepInEx_Manager");
            var plugins = new List<BaseUnityPlugin>();
            foreach (var type in new[] { typeof(SideLoader.SL), typeof(AetherialEndeavorsFixes.RuntimePlugin) })
            {
                var metadata = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin));
                var info = new PluginInfo { Location = type.Assembly.Location };
                Chainloader.PluginInfos[metadata.GUID] = info;
                plugins.Add(info.Instance = (BaseUnityPlugin)manager.AddComponent(type));
            }
            foreach (var plugin in plugins)
                plugin.GetType().GetMethod("Start", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(plugin, null);
        }

        public static void Start(string gameRoot)
        {
            SetPaths(gameRoot);
            Preload();
            LoadPlugins();
        }
    }

    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- <game folder>");
                return 2;
            }
            BepInEx.Logging.Logger.LogReceived += delegate(object sender, LogEventArgs line) { Console.WriteLine(line); };
            Loader.Start(args[0]);
            return 0;
        }
    }
}
