/*
 * Repairs three status effects when a StatusData arrives with an empty effects array: a prefix on
 * StatusEffect.CompileData copies the per-effect data strings from the status's current StatusData
 * into the incoming one. Install turns this on only when two required files and the game assembly
 * match known SHA-256 hashes and the private m_totalData cache has the expected type. Two optional
 * files, checked the same way, enable the handgun and pistol cases. TryRepair picks an expected
 * effect count and effect type from the status class, identifier and object-name prefix. It writes
 * only after the signature, the current data and the cache all agree with them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using BepInEx.Logging;
using HarmonyLib;

namespace AetherialEndeavorsFixes
{
    internal static class QuickDrawStatusDataFix
    {
        /// <summary>
        /// This Harmony id scopes UnpatchSelf to this class's patches.
        /// </summary>
        private const string Owner = "Torletra.AetherialEndeavorsFixes.QuickDrawStatusData";
        /// <summary>
        /// This private cache is read through reflection, and Install checks its type before
        /// patching.
        /// </summary>
        private static readonly FieldInfo totalData = AccessTools.Field(typeof(StatusEffect), "m_totalData");
        private static readonly HashSet<string> reported = new HashSet<string>();
        private static ManualLogSource log;
        /// <summary>
        /// Install sets these two flags once, and TryRepair reads them to enable the two Spell
        /// Bullet cases.
        /// </summary>
        private static bool handgunSupported;
        private static bool pistolSupported;

        private static string Hash(string file)
        {
            using (FileStream stream = File.OpenRead(file))
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }

        internal static void Install(string plugins, string managed, ManualLogSource logger)
        {
            // The Harmony instance is created before the try so the catch can unpatch whatever was
            // applied.
            Harmony harmony = new Harmony(Owner);
            try
            {
                string hermesPath = Path.Combine(plugins, "ModderD-TrainersOfAurai", "TrainersOfAurai.dll");
                string quickDrawPath = Path.Combine(plugins, "ModderC-Classfixes_Part_1", "SideLoader", "StatusEffects", "-35459_QuickDraw", "QuickDraw (-35459).xml");
                // Missing files mean the definitions are not installed and only log info; present
                // files with the wrong hashes throw and log a warning.
                if (!File.Exists(hermesPath) || !File.Exists(quickDrawPath))
                {
                    logger.LogInfo("QuickDraw loaded-data repair inactive: supported combined definitions are not installed.");
                    return;
                }
                if (Hash(hermesPath) != "aecfd8b2e133b35023a0960bf3226337e43d8562a73a05ac3769730c483670de"
                    || Hash(quickDrawPath) != "775ca69b235ce2325a22b2b4632e6f962a99655445b33474528752c17901a21b"
                    || Hash(Path.Combine(managed, "Assembly-CSharp.dll")) != "01acb2e4bf1026868f021233bbd923f50a4d971e24582412879cca955f7adfa7")
                    throw new InvalidOperationException("Unsupported QuickDraw definitions or game build.");
                if (totalData == null || totalData.FieldType != typeof(StatusData.EffectData[]))
                    throw new InvalidOperationException("Unexpected status data cache layout.");
                // The logger is stored only after every check passes, and BeforeCompile is patched
                // after that, so the prefix never runs with log unset.
                log = logger;

                string handgunPath = Path.Combine(plugins, "ModderC-Classfixes_Part_1", "SideLoader", "StatusEffects", "-35457_Spell Bullet Handgun", "Spell Bullet Handgun (-35457).xml");
                string pistolPath = Path.Combine(plugins, "ModderC-Classfixes_Part_1", "SideLoader", "StatusEffects", "-35458_Spell Bullet", "Spell Bullet (-35458).xml");
                // A missing or mismatched optional file only leaves its case switched off.
                handgunSupported = File.Exists(handgunPath) && Hash(handgunPath) == "9d673cd302fe4cba9d9916c88eb312cab77950ca880b0596ac6e64c64ccc9215";
                pistolSupported = File.Exists(pistolPath) && Hash(pistolPath) == "4537ad7ebbe6361c837b377d5764f8076b98f87ef925b5b985241d26901d6b54";

                harmony.Patch(AccessTools.Method(typeof(StatusEffect), "CompileData", new[] { typeof(StatusData) }),
                    new HarmonyMethod(typeof(QuickDrawStatusDataFix), "BeforeCompile"));
                logger.LogInfo("Spellslinger loaded-data repair ready: QuickDraw=True, right magazine=" + handgunSupported + ", left magazine=" + pistolSupported + ".");
            }
            catch (Exception e)
            {
                harmony.UnpatchSelf();
                logger.LogWarning("QuickDraw loaded-data repair inactive; original behavior retained. " + e);
            }
        }

        private static void BeforeCompile(StatusEffect __instance, StatusData __0)
        {
            // Entries in reported are keyed by IdentifierName, so each repaired status logs once
            // however often it recurs.
            if (TryRepair(__instance, __0) && reported.Add(__instance.IdentifierName))
                log.LogInfo("Restored an empty Spellslinger status stack from its verified current effect data: " + __instance.IdentifierName + ".");
        }

        internal static bool TryRepair(StatusEffect status, StatusData incoming)
        {
            // The repair applies only to an incoming array that exists with length zero, not a
            // null one. The incoming object must also differ from the current one, because copying
            // from itself would do nothing useful.
            if (!status || incoming == null || incoming.EffectsData == null || incoming.EffectsData.Length != 0
                || status.StatusData == null || ReferenceEquals(incoming, status.StatusData)) return false;

            int count;
            Type effectType;
            // For example, a Disease named "-35459_QuickDraw…" with identifier QuickDraw expects 4
            // AddStatusEffect effects; the handgun case expects 1 and the pistol case 2
            // RemoveStatusEffect effects.
            if (status.GetType() == typeof(Disease) && status.IdentifierName == "QuickDraw"
                && (status.name.StartsWith("-35456_QuickDraw", StringComparison.Ordinal) || status.name.StartsWith("-35459_QuickDraw", StringComparison.Ordinal)))
            { count = 4; effectType = typeof(AddStatusEffect); }
            else if (handgunSupported && status.GetType() == typeof(StatusEffect) && status.IdentifierName == "Spell Bullet Handgun"
                && (status.name.StartsWith("-35455_Spell Bullet Handgun", StringComparison.Ordinal) || status.name.StartsWith("-35457_Spell Bullet Handgun", StringComparison.Ordinal)))
            { count = 1; effectType = typeof(RemoveStatusEffect); }
            else if (pistolSupported && status.GetType() == typeof(StatusEffect) && status.IdentifierName == "Spell Bullet"
                && (status.name.StartsWith("-35457_Spell Bullet", StringComparison.Ordinal) || status.name.StartsWith("-35458_Spell Bullet", StringComparison.Ordinal)))
            { count = 2; effectType = typeof(RemoveStatusEffect); }
            else return false;

            StatusData current = status.StatusData;
            EffectSignature sig = current.EffectSignature;
            StatusData.EffectData[] cache = (StatusData.EffectData[])totalData.GetValue(status);
            // Incoming must share the very same signature object, named "SIGNATURE_" plus the
            // identifier. Every effect must be exactly the expected type, and the current data,
            // the cache and the effects must all have the expected count, with one string in each
            // current entry.
            if (!sig || !ReferenceEquals(incoming.EffectSignature, sig) || sig.name != "SIGNATURE_" + status.IdentifierName
                || sig.Effects == null || sig.Effects.Count != count || sig.Effects.Any(e => !e || e.GetType() != effectType)
                || current.EffectsData == null || current.EffectsData.Length != count || cache == null || cache.Length != count
                || current.EffectsData.Any(d => d.Data == null || d.Data.Length != 1)) return false;

            StatusData.EffectData[] repaired = new StatusData.EffectData[count];
            // Each string array is cloned so the incoming and current data do not share arrays.
            for (int i = 0; i < repaired.Length; i++) repaired[i].Data = (string[])current.EffectsData[i].Data.Clone();
            incoming.EffectsData = repaired;
            return true;
        }
    }
}
