/*
 * Guards the game and its mods against callbacks that reach Unity objects after those objects are
 * destroyed, and gives cloned trainer interactions per-character IDs. Each Initialize or Install
 * method first compares the SHA-256 of Assembly-CSharp.dll in the managed folder with one fixed
 * digest and stays inactive on a mismatch. DonorSceneFixes has attribute-declared Harmony prefixes
 * that read a static Enabled flag at call time. The other classes patch through reflection with
 * their own Harmony instances and throw on any shape mismatch, which their catch blocks turn into
 * a warning. Most paths keep a one-shot flag so that repeated events log only once.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using System.Reflection.Emit;

namespace AetherialEndeavorsFixes
{
    /// <summary>
    /// Holds state for two prefixes that cover destroyed shadow lights and destroyed ambience
    /// objects. They do nothing unless Initialize found both the tested game assembly and a
    /// recognized DLL under the plugins folder.
    /// </summary>
    internal static class DonorSceneFixes
    {
        /// <summary>
        /// Read by both prefixes on every call; while it is false they return true, so the original
        /// methods run unchanged.
        /// </summary>
        internal static bool Enabled;
        internal static ManualLogSource Log;
        /// <summary>
        /// Set after the first discarded ambience callback, so later ones are dropped without
        /// logging.
        /// </summary>
        private static bool reportedAudio;

        internal static void Initialize(string plugins, string managed, ManualLogSource log)
        {
            // Enabled is reset before any check, so a mismatch or an exception leaves the guards
            // off.
            Log = log; Enabled = false;
            try
            {
                if (!SupportedGame(managed))
                { log.LogWarning("Scene lifetime guards inactive: game assembly differs from the tested Outward Definitive Edition build."); return; }
                // Searches the plugins folder and its subfolders; the first file with an accepted
                // digest enables the guards.
                Enabled = FindSupported(plugins);
                log.LogInfo(Enabled ? "Champions donor-scene lifetime guards ready (verified game and Champions build)." : "Champions donor-scene guards inactive: no supported Champions 1.0.5 or 1.1.0 DLL was found.");
            }
            catch (Exception e) { log.LogWarning("Scene lifetime guard validation failed; other runtime fixes will still start. " + e.GetType().Name + ": " + e.Message); }
        }

        internal static bool SupportedGame(string managed)
        {
            // Returns false when the file is absent. BitConverter yields pairs such as AB-CD;
            // removing the dashes and lowercasing gives the 64-character form compared with the
            // single accepted digest. The other fix classes also call this.
            string file = Path.Combine(managed, "Assembly-CSharp.dll"); if (!File.Exists(file)) return false;
            using (FileStream s = File.OpenRead(file)) using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(s)).Replace("-", "").ToLowerInvariant() == "01acb2e4bf1026868f021233bbd923f50a4d971e24582412879cca955f7adfa7";
        }
        /// <summary>
        /// Accepts exactly three fixed digests in the same lowercase hex form.
        /// </summary>
        private static bool MatchesChampion(string hash)
        {
            return hash == "4b5af7dc5458cab64738a096d4fbff5f652830aa2a8f577c2b795567e03b0f32" || hash == "f65129f3a639a3f439d4e7c17b90a91b8a61553e1d0dafa4896c5d89b3584dd8" ||
                hash == "2a50e742d0eee9aeec686ac768b3ca1ea2828376477d7e9dd83e84739a03d895";
        }

        /// <summary>
        /// Depth-first search for the named DLL under directory, returning true at the first file
        /// whose hash matches.
        /// </summary>
        private static bool FindSupported(string directory)
        {
            // The pattern has no wildcards, so each directory yields at most that one file.
            foreach (string file in Directory.GetFiles(directory, "Outward_Champions_of_Elatt.dll"))
            {
                // Symbolic links and junctions are skipped, so only real files are hashed.
                if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0) continue;
                using (FileStream s = File.OpenRead(file)) using (SHA256 sha = SHA256.Create())
                {
                    string hash = BitConverter.ToString(sha.ComputeHash(s)).Replace("-", "").ToLowerInvariant();
                    if (MatchesChampion(hash)) return true;
                    // A copy that does not match is logged with its digest and the search
                    // continues, so a matching copy elsewhere can still enable the guards.
                    if (Log != null) Log.LogWarning("Champions DLL not recognized by scene lifetime guards; SHA256=" + hash + ". No version check was bypassed.");
                }
            }
            foreach (string child in Directory.GetDirectories(directory))
            {
                // Folders whose names end in .disabled or .old, in any case, and reparse-point
                // folders are not searched. Skipping reparse points also keeps the recursion from
                // following a link loop.
                if (child.EndsWith(".disabled", StringComparison.OrdinalIgnoreCase) || child.EndsWith(".old", StringComparison.OrdinalIgnoreCase) ||
                    (File.GetAttributes(child) & FileAttributes.ReparsePoint) != 0) continue;
                if (FindSupported(child)) return true;
            }
            return false;
        }

        /// <summary>
        /// Decides whether the patched OnPreRender may run. It returns false only when the guards
        /// are on, the effect is alive, the effect reports its sun as initialized, and the sun
        /// Light is null or destroyed; Unity's bool conversion is false for both. In that case the
        /// effect is disabled, and a disabled Behaviour receives no further render callbacks.
        /// </summary>
        internal static bool Shadow(SEScreenSpaceShadows effect, Light sun, bool initialized)
        {
            if (!Enabled || !effect || !initialized || sun) return true;
            effect.enabled = false;
            if (Log != null) Log.LogInfo("Aetherial Endeavors: disabled an orphaned shadow effect before rendering. Its light had been destroyed.");
            return false;
        }

        /// <summary>
        /// Harmony injects the private sun and sunInitialized fields through the triple-underscore
        /// parameter names; a false return skips the original method.
        /// </summary>
        [HarmonyPatch(typeof(SEScreenSpaceShadows), "OnPreRender")]
        private static class ShadowPatch
        { private static bool Prefix(SEScreenSpaceShadows __instance, Light ___sun, bool ___sunInitialized) { return DonorSceneFixes.Shadow(__instance, ___sun, ___sunInitialized); } }

        /// <summary>
        /// Lets OnSoundLoaded run unless the guards are on and the AmbienceSound has been
        /// destroyed. Unity's bool conversion turns false once the object is gone, even while the
        /// C# reference still exists.
        /// </summary>
        internal static bool Audio(AmbienceSound ambience)
        {
            if (!Enabled || ambience) return true;
            if (!reportedAudio && Log != null) { reportedAudio = true; Log.LogInfo("Aetherial Endeavors: discarded a late ambience callback for a destroyed scene object."); }
            return false;
        }

        /// <summary>
        /// Prefix for the sound-loaded callback; a false result from Audio cancels it.
        /// </summary>
        [HarmonyPatch(typeof(AmbienceSound), "OnSoundLoaded")]
        private static class AudioPatch
        { private static bool Prefix(AmbienceSound __instance) { return DonorSceneFixes.Audio(__instance); } }
    }

    /// <summary>
    /// Ends a lantern light coroutine once its ItemLanternVisual has been destroyed, by prefixing
    /// MoveNext on the nested coroutine type.
    /// </summary>
    internal static class LanternLifetimeFix
    {
        /// <summary>
        /// The coroutine object's field that refers to its owning lantern. Install finds it once,
        /// and Prefix reads it on every step.
        /// </summary>
        private static FieldInfo ownerField;
        private static ManualLogSource log;
        private static bool reported;

        internal static void Install(string managed, ManualLogSource logger)
        {
            try
            {
                if (!DonorSceneFixes.SupportedGame(managed)) { logger.LogWarning("Lantern lifetime fix inactive: game assembly differs from the tested build."); return; }
                // Looks up the nested type named <DelayedLight>d__18. Its MoveNext advances the
                // coroutine, and its <>4__this field holds the lantern.
                Type iterator = typeof(ItemLanternVisual).GetNestedType("<DelayedLight>d__18", BindingFlags.NonPublic);
                MethodInfo next = iterator == null ? null : iterator.GetMethod("MoveNext", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                FieldInfo owner = iterator == null ? null : iterator.GetField("<>4__this", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                // Every expected member and type is checked, so any difference throws into the
                // catch below and nothing is patched.
                if (next == null || next.ReturnType != typeof(bool) || next.GetParameters().Length != 0 ||
                    owner == null || owner.FieldType != typeof(ItemLanternVisual))
                    throw new InvalidOperationException("The expected lantern coroutine was not found.");
                // ownerField is assigned before Patch, because the prefix can run as soon as
                // patching completes.
                ownerField = owner; log = logger;
                new Harmony("Torletra.AetherialEndeavorsFixes.LanternLifetime").Patch(next,
                    prefix: new HarmonyMethod(typeof(LanternLifetimeFix).GetMethod("Prefix", BindingFlags.Static | BindingFlags.NonPublic)));
                logger.LogInfo("Lantern lifetime fix ready.");
            }
            catch (Exception e) { logger.LogWarning("Lantern lifetime fix could not start; other fixes remain active. " + e); }
        }

        /// <summary>
        /// Runs before each MoveNext. If the lantern is destroyed, it sets the result to false and
        /// skips the body. A false MoveNext tells Unity's coroutine runner the coroutine has
        /// finished, so the delayed effect never touches the dead object.
        /// </summary>
        private static bool Prefix(object __instance, ref bool __result)
        {
            ItemLanternVisual lantern = (ItemLanternVisual)ownerField.GetValue(__instance);
            if (lantern) return true;
            __result = false;
            if (!reported && log != null)
            { reported = true; log.LogInfo("Stopped a delayed lantern effect after its scene object was destroyed."); }
            return false;
        }
    }
    /// <summary>
    /// Rewrites InteractionActivator.OnActivateBasicInteraction so that its two interface calls to
    /// IInteraction.Activate skip a missing or destroyed interaction instead of calling into it.
    /// </summary>
    internal static class BasicInteractionLifetimeFix
    {
        private static ManualLogSource log;
        private static bool reported;

        internal static void Install(string managed, ManualLogSource logger)
        {
            try
            {
                if (!DonorSceneFixes.SupportedGame(managed)) { logger.LogWarning("Basic interaction lifetime fix inactive: unsupported game build."); return; }
                // Selects the overload declared on InteractionActivator itself that takes a
                // Character and an int.
                MethodInfo original = typeof(InteractionActivator).GetMethod("OnActivateBasicInteraction",
                    BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly, null, new Type[] { typeof(Character), typeof(int) }, null);
                if (original == null || original.ReturnType != typeof(void))
                    throw new InvalidOperationException("Basic interaction entry differs from the tested build.");
                log = logger;
                new Harmony("Torletra.AetherialEndeavorsFixes.BasicInteractionLifetime").Patch(original,
                    transpiler: new HarmonyMethod(typeof(BasicInteractionLifetimeFix).GetMethod("Transpile", BindingFlags.Static | BindingFlags.NonPublic)));
                logger.LogInfo("Co-op basic interaction lifetime fix ready.");
            }
            catch (Exception e) { logger.LogWarning("Basic interaction lifetime fix could not start; other fixes remain active. " + e); }
        }

        /// <summary>
        /// Finds the single callvirt to each Activate overload and turns it into a static call to
        /// the matching ActivateIfPresent. The stack already holds the interaction followed by the
        /// arguments, which matches the parameter order of the static overloads, so no other
        /// instruction changes. Zero or several matches of either call throw, and the exception
        /// reaches the catch in Install.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = instructions.ToList();
            // Each overload is chosen by its exact parameter list.
            MethodInfo simple = typeof(IInteraction).GetMethod("Activate", new Type[] { typeof(Character) });
            MethodInfo toggle = typeof(IInteraction).GetMethod("Activate", new Type[] { typeof(Character), typeof(int) });
            CodeInstruction[] simpleCalls = code.Where(i => i.opcode == OpCodes.Callvirt && Equals(i.operand, simple)).ToArray();
            CodeInstruction[] toggleCalls = code.Where(i => i.opcode == OpCodes.Callvirt && Equals(i.operand, toggle)).ToArray();
            // The null checks on simple and toggle come after the filters. A null MethodInfo
            // matches no callvirt operand there, so it fails here.
            if (simple == null || toggle == null || simpleCalls.Length != 1 || toggleCalls.Length != 1)
                throw new InvalidOperationException("Basic interaction calls differ from the tested build.");
            simpleCalls[0].opcode = OpCodes.Call;
            simpleCalls[0].operand = typeof(BasicInteractionLifetimeFix).GetMethod("ActivateIfPresent",
                BindingFlags.Static | BindingFlags.NonPublic, null, new Type[] { typeof(IInteraction), typeof(Character) }, null);
            toggleCalls[0].opcode = OpCodes.Call;
            toggleCalls[0].operand = typeof(BasicInteractionLifetimeFix).GetMethod("ActivateIfPresent",
                BindingFlags.Static | BindingFlags.NonPublic, null, new Type[] { typeof(IInteraction), typeof(Character), typeof(int) }, null);
            return code;
        }

        /// <summary>
        /// True for a non-null interaction that is either not a Unity object or is a live Unity
        /// object. A destroyed component still compares non-null by reference, so the Unity bool
        /// test is what catches it.
        /// </summary>
        private static bool IsPresent(IInteraction interaction)
        {
            UnityEngine.Object unityObject = interaction as UnityEngine.Object;
            if (!ReferenceEquals(interaction, null) && (ReferenceEquals(unityObject, null) || unityObject)) return true;
            if (!reported && log != null)
            { reported = true; log.LogWarning("Rejected a basic interaction request with no available action. No action was replayed; matching co-op mod profiles are still required."); }
            return false;
        }
        /// <summary>
        /// Replacements for the two interface calls; on rejection the call is dropped and nothing
        /// is invoked.
        /// </summary>
        private static void ActivateIfPresent(IInteraction interaction, Character character)
        { if (IsPresent(interaction)) interaction.Activate(character); }
        private static void ActivateIfPresent(IInteraction interaction, Character character, int toggleState)
        { if (IsPresent(interaction)) interaction.Activate(character, toggleState); }
    }
    /// <summary>
    /// Rewrites GatherableInteraction.Activate(Character) so that its one ShowInfoNotification call
    /// goes through NotifyIfPresent. That skips only the message when the CharacterUI is null or
    /// destroyed; the rest of the method runs as before.
    /// </summary>
    internal static class GatheringNotificationFix
    {
        private static ManualLogSource log;
        private static bool reported;

        internal static void Install(string managed, ManualLogSource logger)
        {
            try
            {
                if (!DonorSceneFixes.SupportedGame(managed)) { logger.LogWarning("Gathering notification fix inactive: unsupported game build."); return; }
                MethodInfo original = typeof(GatherableInteraction).GetMethod("Activate",
                    BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly, null, new Type[] { typeof(Character) }, null);
                if (original == null || original.ReturnType != typeof(void))
                    throw new InvalidOperationException("Gathering entry differs from the tested build.");
                log = logger;
                new Harmony("Torletra.AetherialEndeavorsFixes.GatheringNotification").Patch(original,
                    transpiler: new HarmonyMethod(typeof(GatheringNotificationFix).GetMethod("Transpile", BindingFlags.Static | BindingFlags.NonPublic)));
                logger.LogInfo("Co-op gathering notification fix ready.");
            }
            catch (Exception e) { logger.LogWarning("Gathering notification fix could not start; other fixes remain active. " + e); }
        }

        private static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = instructions.ToList();
            MethodInfo notification = typeof(CharacterUI).GetMethod("ShowInfoNotification", new Type[] { typeof(string) });
            // Exactly one matching call is required; otherwise the transpiler throws into the
            // catch in Install.
            CodeInstruction[] matches = code.Where(i => i.opcode == OpCodes.Callvirt && Equals(i.operand, notification)).ToArray();
            if (notification == null || notification.ReturnType != typeof(void) || matches.Length != 1)
                throw new InvalidOperationException("Gathering notification call differs from the tested build.");
            // The stack holds the CharacterUI and then the string, which matches NotifyIfPresent's
            // parameters, so only the call target changes.
            matches[0].opcode = OpCodes.Call;
            matches[0].operand = typeof(GatheringNotificationFix).GetMethod("NotifyIfPresent", BindingFlags.Static | BindingFlags.NonPublic);
            return code;
        }

        /// <summary>
        /// Unity's bool test rejects both null and destroyed UIs; only the first skip is logged.
        /// </summary>
        private static void NotifyIfPresent(CharacterUI ui, string message)
        {
            if (ui) ui.ShowInfoNotification(message);
            else if (!reported && log != null)
            { reported = true; log.LogInfo("Skipped a gathering notification without a local character UI; required-item checks were preserved."); }
        }
    }

    /// <summary>
    /// Patches SideLoader's SL_CharacterTrainer.ApplyToCharacter. A trainer object cloned from the
    /// template then gets interaction IDs derived from the character's UID while they are still
    /// unregistered, instead of every clone keeping the two fixed IDs.
    /// </summary>
    internal static class TrainerIdentityFix
    {
        /// <summary>
        /// The only accepted SHA-256 digest of the loaded SideLoader file.
        /// </summary>
        private const string SupportedSideLoader = "5da977a019f2158e9217a0e86c4be05a039ea0cd1a1ba6a78a759aa2931d9052";
        /// <summary>
        /// IDs carried by the template's activator and trigger; only components with exactly these
        /// IDs are renamed.
        /// </summary>
        private const string ActivatorId = "oxpWPvh4NEO20S_f-DxovQ";
        private const string TriggerId = "UrimpMbJyEy52m_H6q4g_w";
        /// <summary>
        /// Private fields read and written through reflection. They are resolved once when the
        /// class is first used, so a missing field is null and is rejected in Install.
        /// </summary>
        private static readonly FieldInfo activatorRegistered = typeof(EventActivator).GetField("m_uidRegistered", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo triggerRegistered = typeof(InteractionTriggerBase).GetField("m_uidRegistered", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo activatorUid = typeof(EventActivator).GetField("m_uid", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo triggerUid = typeof(InteractionTriggerBase).GetField("m_UID", BindingFlags.Instance | BindingFlags.NonPublic);
        private static ManualLogSource log;
        private static bool reported;

        internal static void Install(string managed, ManualLogSource logger)
        {
            // Assigned before the try, so Assign can log even if a later check fails.
            log = logger;
            try
            {
                if (!DonorSceneFixes.SupportedGame(managed)) { logger.LogWarning("Trainer identity fix inactive: unsupported game build."); return; }
                // Apply to the exact, already-loaded SideLoader assembly. Patching by
                // type name alone would allow an unrelated assembly to be modified.
                Assembly sideLoader = AppDomain.CurrentDomain.GetAssemblies()
                    .SingleOrDefault(a => a.GetName().Name == "SideLoader");
                // Location is empty for an assembly loaded from bytes; File.Exists then returns
                // false and the fix stays off.
                if (sideLoader == null || !File.Exists(sideLoader.Location))
                { logger.LogWarning("Trainer identity fix inactive: SideLoader is not loaded."); return; }
                string hash;
                using (FileStream s = File.OpenRead(sideLoader.Location))
                using (SHA256 sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(s)).Replace("-", "").ToLowerInvariant();
                if (hash != SupportedSideLoader) { logger.LogWarning("Trainer identity fix inactive: unsupported SideLoader file."); return; }
                // Assign casts the registered fields to bool and writes UID values into the ID
                // fields, so their types are verified first; the IsInitOnly check rules out
                // readonly fields.
                if (activatorRegistered == null || triggerRegistered == null ||
                    activatorRegistered.FieldType != typeof(bool) || triggerRegistered.FieldType != typeof(bool))
                    throw new InvalidOperationException("Registration fields differ from the tested build.");
                if (activatorUid == null || triggerUid == null || activatorUid.FieldType != typeof(UID) ||
                    triggerUid.FieldType != typeof(UID) || activatorUid.IsInitOnly || triggerUid.IsInitOnly)
                    throw new InvalidOperationException("Interaction ID fields differ from the tested build.");
                {
                    // GetType with throwOnError set to true throws into the catch if the type is
                    // absent.
                    Type sl = sideLoader.GetType("SideLoader.SL_CharacterTrainer", true);
                    {
                        MethodInfo target = sl.GetMethod("ApplyToCharacter", BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly,
                            null, new Type[] { typeof(Character), typeof(bool) }, null);
                        if (target == null) throw new InvalidOperationException("Trainer setup method not found.");
                        new Harmony("Torletra.AetherialEndeavorsFixes.TrainerIdentity").Patch(target,
                            transpiler: new HarmonyMethod(typeof(TrainerIdentityFix).GetMethod("Transpile", BindingFlags.Static | BindingFlags.NonPublic)));
                        logger.LogInfo("Trainer interaction identity fix ready.");
                    }
                }
            }
            catch (Exception e) { logger.LogWarning("Trainer identity fix could not start; other fixes remain active. " + e); }
        }

        /// <summary>
        /// Locates the unique load of the trainer template path and checks that the next three
        /// instructions are Resources.Load&lt;GameObject&gt;, Object.Instantiate&lt;GameObject&gt;
        /// and a store to local 0. Right after that store it inserts a load of local 0 (the clone),
        /// a load of argument 1 and a call to Assign. Argument 0 is the SL_CharacterTrainer
        /// instance, so argument 1 is the Character parameter.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = instructions.ToList();
            // Counting first ensures that FindIndex below cannot pick one of several copies.
            if (code.Count(i => i.opcode == OpCodes.Ldstr && Equals(i.operand, "editor/templates/TrainerTemplate")) != 1)
                throw new InvalidOperationException("Trainer clone sequence is not unique.");
            int index = code.FindIndex(i => i.opcode == OpCodes.Ldstr && Equals(i.operand, "editor/templates/TrainerTemplate"));
            // Requires the three instructions after the string to exist. InsertRange at index + 4
            // is allowed even when that position is the end of the list.
            if (index < 0 || code.Count <= index + 3) throw new InvalidOperationException("Trainer clone sequence missing.");
            MethodInfo load = code[index + 1].operand as MethodInfo;
            MethodInfo instantiate = code[index + 2].operand as MethodInfo;
            if (code[index + 1].opcode != OpCodes.Call || load == null || load.DeclaringType != typeof(Resources) ||
                load.Name != "Load" || !load.IsGenericMethod || load.GetGenericArguments().Length != 1 ||
                load.GetGenericArguments()[0] != typeof(GameObject) ||
                code[index + 2].opcode != OpCodes.Call || instantiate == null || instantiate.DeclaringType != typeof(UnityEngine.Object) ||
                instantiate.Name != "Instantiate" || !instantiate.IsGenericMethod || instantiate.GetGenericArguments().Length != 1 ||
                instantiate.GetGenericArguments()[0] != typeof(GameObject) || code[index + 3].opcode != OpCodes.Stloc_0)
                throw new InvalidOperationException("Trainer clone sequence differs from the tested build.");
            code.InsertRange(index + 4, new[] {
                new CodeInstruction(OpCodes.Ldloc_0),
                new CodeInstruction(OpCodes.Ldarg_1),
                new CodeInstruction(OpCodes.Call, typeof(TrainerIdentityFix).GetMethod("Assign", BindingFlags.Static | BindingFlags.NonPublic))
            });
            return code;
        }

        /// <summary>
        /// Runs inside ApplyToCharacter right after the clone is made. It acts only when the clone
        /// holds exactly one activator and one trigger, the activator is not savable, both still
        /// carry the template IDs, and neither is registered; otherwise it returns without change.
        /// Any exception is logged, so the trainer setup continues.
        /// </summary>
        private static void Assign(GameObject clone, Character character)
        {
            try
            {
                if (!clone || !character || character.UID.IsNull) return;
                InteractionActivator[] activators = clone.GetComponentsInChildren<InteractionActivator>(true);
                InteractionTriggerBase[] triggers = clone.GetComponentsInChildren<InteractionTriggerBase>(true);
                if (activators.Length != 1 || triggers.Length != 1) return;
                InteractionActivator activator = activators[0]; InteractionTriggerBase trigger = triggers[0];
                if (!activator || !trigger || activator.IsSavable || (string)activator.UID != ActivatorId || (string)trigger.Uid != TriggerId) return;
                if ((bool)activatorRegistered.GetValue(activator) || (bool)triggerRegistered.GetValue(trigger)) return;
                // Example: a character UID of abc gives AEF.Trainer.Activator.abc and
                // AEF.Trainer.Trigger.abc, so each character's trainer gets distinct IDs.
                string suffix = (string)character.UID;
                // Written straight into the private fields, which the earlier check confirmed are
                // still unregistered.
                activatorUid.SetValue(activator, new UID("AEF.Trainer.Activator." + suffix));
                triggerUid.SetValue(trigger, new UID("AEF.Trainer.Trigger." + suffix));
                if (!reported && log != null) { reported = true; log.LogInfo("Assigned unique trainer interaction IDs before registration; network and save settings were preserved."); }
            }
            catch (Exception e) { if (log != null) log.LogWarning("Trainer identity setup failed: " + e); }
        }
    }
}
