/*
 * Speeds up SideLoader startup once its assembly's SHA-256 matches one of two known builds. First,
 * it fills SideLoader's private XML serializer cache with readers generated in one batch just
 * before packs load. Second, it rewrites the debug console constructor so the initial text comes
 * from ConsoleStartupText. Initialize verifies and patches, Start subscribes Warmup to the
 * pack-loading event, and the GetXmlSerializer prefix withdraws the prepared readers if the
 * registered type array is later replaced. The static active field lets the static Harmony
 * callbacks reach the live instance, and OnDestroy undoes the subscription and the patches.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using System.Xml.Serialization;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace AetherialEndeavorsFixes {
    public sealed class StartupOptimizer : MonoBehaviour {
        private const string SupportedHash = "5da977a019f2158e9217a0e86c4be05a039ea0cd1a1ba6a78a759aa2931d9052";
        private const string UpdatedHash = "d56a937169c353096818b9a73c8c2aecce65eb2c4eb291dd79d4b717494c14ec";
        private const string TypePropertyName = "SLTypes";
        private const string CacheMethodName = "GetXmlSerializer";

        private ManualLogSource Logger;
        private ConfigEntry<bool> enabledSetting;
        private Type serializerType;
        private EventInfo beforeLoad;
        private Action callback;
        private bool attempted;
        private static StartupOptimizer active;
        private Harmony harmony;
        private Func<Type[]> currentTypes;
        private Type[] warmedTypes;
        private Dictionary<Type, XmlSerializer> warmedCache;
        private Dictionary<Type, XmlSerializer> ownedReaders;

        public void Initialize(ManualLogSource logger, ConfigFile config) {
            Logger = logger;
            enabledSetting = config.Bind("Startup", "Enabled", true,
                "Reduce SideLoader startup overhead with shared XML readers and efficient initial debug-console text. Disable and restart to use original startup behavior.");
            // When disabled, nothing is patched, and Start subscribes nothing because callback
            // stays null.
            if (!enabledSetting.Value) return;
            try {
                Assembly sideLoader = AppDomain.CurrentDomain.GetAssemblies().SingleOrDefault(a => a.GetName().Name == "SideLoader");
                if (sideLoader == null) return;
                string hash;
                using (var stream = File.OpenRead(sideLoader.Location))
                using (var sha = System.Security.Cryptography.SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                if (hash != SupportedHash && hash != UpdatedHash) { Logger.LogWarning("Startup optimization inactive: unrecognized SideLoader build. Original loading is retained."); return; }

                serializerType = sideLoader.GetType("SideLoader.Serializer", true);
                // The getter is bound once to a delegate, which CheckRegisteredTypes then calls on
                // every GetXmlSerializer invocation.
                currentTypes = (Func<Type[]>)Delegate.CreateDelegate(typeof(Func<Type[]>),
                    serializerType.GetProperty(TypePropertyName, BindingFlags.Static | BindingFlags.Public).GetGetMethod());
                beforeLoad = sideLoader.GetType("SideLoader.SL", true).GetEvent("BeforePacksLoaded", BindingFlags.Static | BindingFlags.Public);
                if (beforeLoad == null || beforeLoad.EventHandlerType != typeof(Action)) throw new InvalidOperationException("Unexpected SideLoader startup event.");
                // active is set before patching because the patched methods read it from static
                // context.
                active = this;
                harmony = new Harmony("Torletra.AetherialEndeavorsFixes.Startup");
                harmony.Patch(serializerType.GetMethod(CacheMethodName, BindingFlags.Static | BindingFlags.Public),
                    prefix: new HarmonyMethod(typeof(StartupOptimizer), "CheckRegisteredTypes"));

                Type console = sideLoader.GetType("SideLoader.UI.Modules.DebugConsole", true);
                var ctor = console.GetConstructor(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, new[] { typeof(GameObject) }, null);
                // The rewrite below deletes a span of the constructor's instructions. The
                // constructor is therefore accepted only when it has no exception-handling regions
                // the deletion could cut across.
                if (ctor == null || ctor.GetMethodBody().ExceptionHandlingClauses.Count != 0) throw new InvalidOperationException("Unexpected SideLoader console constructor.");
                harmony.Patch(ctor, transpiler: new HarmonyMethod(typeof(StartupOptimizer), "ConsoleConstructor"));
                // callback is assigned last, so Start subscribes Warmup only after every step
                // above has succeeded.
                callback = Warmup;
                Logger.LogInfo("Shared XML reader optimization ready; waits for all plugin types before pack loading.");
            } catch (Exception e) { if (harmony != null) harmony.UnpatchSelf(); Logger.LogWarning("Startup optimization inactive; original loading retained. " + e.GetType().Name + ": " + e.Message); }
        }

        private static IEnumerable<CodeInstruction> ConsoleConstructor(IEnumerable<CodeInstruction> input) {
            var code = input.ToList();
            // Locates three anchors: the ConstructUI call, the InputField text setter and the
            // static s_preInitMessages list field.
            int createIndex = code.FindIndex(i => i.operand is MethodInfo && ((MethodInfo)i.operand).Name == "ConstructUI");
            int clearIndex = createIndex + 2;
            int setIndex = code.FindIndex(i => i.operand is MethodInfo && ((MethodInfo)i.operand).Name == "set_text" && ((MethodInfo)i.operand).DeclaringType == typeof(UnityEngine.UI.InputField));
            var messages = code.Select(i => i.operand as FieldInfo).FirstOrDefault(f => f != null && f.Name == "s_preInitMessages" && f.FieldType == typeof(List<string>));
            // These checks pin the expected shape. Two instructions after ConstructUI, a string
            // literal is stored into local 0. The setter is preceded by ldarg.0, ldfld and
            // ldloc.0, so local 0 holds the text that reaches the input field.
            if (createIndex < 0 || clearIndex < 0 || setIndex < 4 || messages == null ||
                code[clearIndex].opcode != OpCodes.Ldstr || (string)code[clearIndex].operand != "" || code[clearIndex+1].opcode != OpCodes.Stloc_0 ||
                code[setIndex-3].opcode != OpCodes.Ldarg_0 || code[setIndex-2].opcode != OpCodes.Ldfld || code[setIndex-1].opcode != OpCodes.Ldloc_0)
                throw new InvalidOperationException("Console startup loop differs from the verified build.");
            var replacement = new CodeInstruction(OpCodes.Ldsfld, messages);
            // The literal's labels move to the first inserted instruction, so any branch that
            // targeted the removed start still lands on the new code.
            replacement.labels.AddRange(code[clearIndex].labels);
            // Removes everything from that literal up to, but not including, the ldarg.0 before
            // the setter. With clearIndex 10 and setIndex 30, that is 17 instructions, indexes 10
            // through 26.
            code.RemoveRange(clearIndex, setIndex - 3 - clearIndex);
            // The inserted sequence loads the message list, passes it to ConsoleStartupText.Build
            // and stores the result in local 0, which the kept setter sequence then assigns.
            code.InsertRange(clearIndex, new[] { replacement,
                new CodeInstruction(OpCodes.Call, typeof(ConsoleStartupText).GetMethod("Build")), new CodeInstruction(OpCodes.Stloc_0) });
            return code;
        }

        public static void ReportConsoleBuild(int history, int shown) {
            if (active != null) active.Logger.LogInfo("Console startup view built from " + history + " messages; displays " + shown + " characters while retaining full message history and disk logs.");
        }

        /// <summary>
        /// Initialize must have run before Unity calls Start. Otherwise callback is still null and
        /// no handler is added.
        /// </summary>
        private void Start() { if (beforeLoad != null && callback != null) beforeLoad.AddEventHandler(null, callback); }

        /// <summary>
        /// This prefix returns nothing, so GetXmlSerializer always runs afterwards. Any SLTypes
        /// result that is not the same array instance read during Warmup counts as a change, and a
        /// throwing getter also releases the readers.
        /// </summary>
        private static void CheckRegisteredTypes() {
            if (active == null || active.warmedTypes == null) return;
            try { if (!ReferenceEquals(active.currentTypes(), active.warmedTypes)) active.ReleasePreparedReaders(); }
            catch (Exception e) { active.ReleasePreparedReaders(); active.Logger.LogWarning("Reader cache validation reverted to original loading: " + e.Message); }
        }

        private void ReleasePreparedReaders() {
            // Clearing warmedTypes first makes later CheckRegisteredTypes calls return at once, so
            // the release happens a single time.
            warmedTypes = null;
            if (warmedCache != null && ownedReaders != null)
                foreach (var owned in ownedReaders) { XmlSerializer current; if (warmedCache.TryGetValue(owned.Key, out current) && ReferenceEquals(current, owned.Value)) warmedCache.Remove(owned.Key); }
            ownedReaders = null; warmedCache = null;
            Logger.LogInfo("Additional XML types registered; released prepared readers so original loading includes the new types.");
        }

        private void Warmup() {
            // attempted limits Warmup to one run even if the event fires again, and the setting is
            // checked once more at this point.
            if (attempted || !enabledSetting.Value) return; attempted = true;
            var timer = Stopwatch.StartNew();
            Dictionary<Type, XmlSerializer> cache = null;
            var added = new List<Type>();
            try {
                var property = serializerType.GetProperty(TypePropertyName, BindingFlags.Static | BindingFlags.Public);
                var cacheField = serializerType.GetField("xmlCache", BindingFlags.Static | BindingFlags.NonPublic);
                if (property == null || cacheField == null || cacheField.FieldType != typeof(Dictionary<Type, XmlSerializer>))
                    throw new InvalidOperationException("Unexpected SideLoader XML cache layout.");
                var types = (Type[])property.GetValue(null, null);
                // The copy is a snapshot for comparison with a fresh read after the build. The
                // original array is what warmedTypes keeps, because CheckRegisteredTypes compares
                // by reference.
                var documentTypes = types.ToArray();
                cache = (Dictionary<Type, XmlSerializer>)cacheField.GetValue(null);
                if (cache == null) throw new InvalidOperationException("XML cache was not initialized.");
                var prepared = SharedXmlReaders.Build(documentTypes);
                var after = (Type[])property.GetValue(null, null);
                // If registrations changed while the readers were generated, nothing is added,
                // since the batch would not match the new set.
                if (!documentTypes.SequenceEqual(after)) throw new InvalidOperationException("Registered XML types changed during reader preparation.");
                // Existing cache entries win. Only missing types are added, and each added type is
                // recorded so it can be removed on failure or release.
                foreach (var pair in prepared)
                    if (!cache.ContainsKey(pair.Key)) { cache.Add(pair.Key, pair.Value); added.Add(pair.Key); }
                ownedReaders = added.ToDictionary(t => t, t => prepared[t]);
                warmedCache = cache; warmedTypes = types;
                Logger.LogInfo("Prepared " + added.Count + " shared XML readers in " + timer.Elapsed.TotalSeconds.ToString("F3") + "s; retained existing readers and all " + documentTypes.Length + " registered content types.");
            } catch (Exception e) {
                // Rollback removes only the types this call added, leaving earlier cache entries
                // in place.
                if (cache != null) foreach (var t in added) cache.Remove(t);
                ownedReaders = null; warmedCache = null; warmedTypes = null;
                Logger.LogWarning("Shared XML preparation skipped; original loading retained. " + e.GetType().Name + ": " + e.Message);
            }
        }

        /// <summary>
        /// Unsubscribes and unpatches. active is cleared only when it still points at this
        /// instance.
        /// </summary>
        private void OnDestroy() {
            if (beforeLoad != null && callback != null) beforeLoad.RemoveEventHandler(null, callback);
            if (harmony != null) harmony.UnpatchSelf();
            if (active == this) active = null;
        }
    }

    public static class SharedXmlReaders {
        /// <summary>
        /// Generates one serializer per distinct type in a single FromMappings batch, after one
        /// importer has included every type. For example, [A, B, A] becomes [A, B], giving two
        /// mappings and two serializers keyed by A and B. It throws on null or empty input, a short
        /// batch or a null entry, so callers get either a complete map or an exception.
        /// </summary>
        public static Dictionary<Type, XmlSerializer> Build(Type[] types) {
            if (types == null || types.Length == 0) throw new ArgumentException("No registered SideLoader types.");
            types = types.Distinct().ToArray();
            var importer = new XmlReflectionImporter();
            foreach (var type in types) importer.IncludeType(type);
            var mappings = new XmlMapping[types.Length];
            for (int i = 0; i < types.Length; i++) mappings[i] = importer.ImportTypeMapping(types[i]);
            var readers = XmlSerializer.FromMappings(mappings);
            if (readers == null || readers.Length != types.Length) throw new InvalidOperationException("Incomplete shared serializer batch.");
            var result = new Dictionary<Type, XmlSerializer>();
            for (int i = 0; i < types.Length; i++) { if (readers[i] == null) throw new InvalidOperationException("Missing shared serializer."); result.Add(types[i], readers[i]); }
            return result;
        }
    }

    public static class ConsoleStartupText {
        /// <summary>
        /// Builds the initial console text newest message first, walking the list from its end and
        /// stopping at 10000 characters. Separators and messages are clipped to the remaining room,
        /// so the result never exceeds 10000. At length 9999, only the first character of the next
        /// separator fits and the loop ends. Null or empty messages add at most a separator.
        /// </summary>
        public static string Build(List<string> messages) {
            var text = new StringBuilder(10000);
            for (int i = messages.Count - 1; i >= 0 && text.Length < 10000; i--) {
                if (text.Length > 0) text.Append("\r\n", 0, Math.Min(2, 10000 - text.Length));
                string message = messages[i];
                if (!string.IsNullOrEmpty(message)) text.Append(message, 0, Math.Min(message.Length, 10000 - text.Length));
            }
            // Reports the full message count and the shown length through the active optimizer's
            // logger. Nothing is logged when no optimizer is active.
            StartupOptimizer.ReportConsoleBuild(messages.Count, text.Length);
            return text.ToString();
        }
    }
}
