/*
 * Installs two independent Harmony patch sets. The first rewrites the two clock reads of the join
 * coroutine's 30-second instantiation-data timeout to use real time. It also wraps the request,
 * host and reply methods of NetworkInstantiateManager with logging hooks that share an attempt
 * counter and a start time. The second checks exact SHA-256 hashes of the Runic Barrier plugin,
 * SideLoader and three Shim XML definitions. After SideLoader applies a matching Shim template, it
 * replaces the item's RunicBarrier child groups with one rebuilt from the stored definition, and
 * it holds Runic Barrier visual setup until SideLoader packs are loaded. Each Install checks its
 * reflected targets before patching and removes its own patches on failure.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.Xml;
using System.Xml.Serialization;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace AetherialEndeavorsFixes
{
    /// <summary>
    /// Hooks stay silent until Install has stored the logger, because Report returns early while
    /// log is null.
    /// </summary>
    internal static class JoinSynchronizationFix
    {
        private static ManualLogSource log;
        /// <summary>
        /// Counts RequestInstantiationData calls for the whole process and is never reset, so
        /// numbering continues across reconnects.
        /// </summary>
        private static int attempt;
        /// <summary>
        /// Real-time stamp of the latest request, read by Received; it stays zero before the first
        /// request.
        /// </summary>
        private static float started;

        internal static void Install(string managed, ManualLogSource logger)
        {
            Harmony harmony = null;
            try
            {
                if (!DonorSceneFixes.SupportedGame(managed))
                {
                    logger.LogWarning("Join synchronization guard inactive: unsupported game build.");
                    return;
                }
                // The nested type of the connection coroutine is looked up by its exact name. Any
                // other name gives null, which ends in the exception below.
                Type stateType = typeof(NetworkLevelLoader).GetNestedType("<ConnectionCoroutine>d__87",
                    BindingFlags.NonPublic);
                MethodInfo original = stateType == null ? null : stateType.GetMethod("MoveNext",
                    BindingFlags.Instance | BindingFlags.NonPublic);
                MethodInfo request = typeof(NetworkInstantiateManager).GetMethod("RequestInstantiationData", Type.EmptyTypes);
                MethodInfo receive = typeof(NetworkInstantiateManager).GetMethod("SendInstantiationData",
                    BindingFlags.NonPublic | BindingFlags.Instance);
                MethodInfo host = typeof(NetworkInstantiateManager).GetMethod("SendNewPlayerHasConnected",
                    BindingFlags.NonPublic | BindingFlags.Instance);
                // Every target is resolved before any patch is made, so a mismatch leaves the game
                // untouched.
                if (original == null || original.ReturnType != typeof(bool) || request == null ||
                    receive == null || host == null)
                {
                    throw new InvalidOperationException("Join synchronization methods differ from the tested build.");
                }

                // The logger is stored before patching so that the hooks can report as soon as
                // they are attached.
                log = logger;
                harmony = new Harmony("Torletra.AetherialEndeavorsFixes.JoinSynchronization");
                // The transpiler throws unless it finds exactly two clock sites; the catch below
                // then removes every patch under this Harmony id.
                harmony.Patch(original, transpiler: Hook("Transpile"));
                // The prefix numbers the attempt. The finalizer only logs a thrown exception and
                // hands it back unchanged.
                harmony.Patch(request, prefix: Hook("Request"), finalizer: Hook("RequestFinished"));
                harmony.Patch(host, prefix: Hook("HostRequest"), finalizer: Hook("HostFinished"));
                harmony.Patch(receive, prefix: Hook("Receiving"), finalizer: Hook("Received"));
                logger.LogInfo("Join synchronization guard ready: the native 30-second data timeout uses real time; " +
                    "request/host/reply failures remain visible.");
            }
            catch (Exception error)
            {
                // Removes any patches already applied under this id, so the original methods run
                // as before.
                if (harmony != null) harmony.UnpatchSelf();
                logger.LogWarning("Join synchronization guard could not start; original protocol retained. " + error);
            }
        }

        private static HarmonyMethod Hook(string name)
        {
            return new HarmonyMethod(typeof(JoinSynchronizationFix).GetMethod(name,
                BindingFlags.Static | BindingFlags.NonPublic));
        }

        /// <summary>
        /// Replaces Time.time with Time.realtimeSinceStartup at the timeout's start and comparison
        /// sites. A zero or reduced Time.timeScale then no longer stretches the 30-second window.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions)
        {
            var code = instructions.ToList();
            MethodInfo game = typeof(Time).GetProperty("time").GetGetMethod();
            MethodInfo real = typeof(Time).GetProperty("realtimeSinceStartup").GetGetMethod();
            var sites = new List<int>();
            for (int i = 0; i < code.Count; i++)
            {
                if (!code[i].Calls(game)) continue;
                FieldInfo start = i + 1 < code.Count ? code[i + 1].operand as FieldInfo : null;
                FieldInfo elapsed = i + 2 < code.Count ? code[i + 2].operand as FieldInfo : null;
                // Site one stores Time.time directly into requestTime. Site two is Time.time, one
                // instruction, a load of requestTime, a subtraction and the constant 30. With real
                // time 145 and requestTime 110, the difference is 35, which is past 30.
                bool clockSite = start != null && start.Name == "<requestTime>5__4" && code[i + 1].opcode == OpCodes.Stfld
                    || elapsed != null && elapsed.Name == "<requestTime>5__4" &&
                    code[i + 2].opcode == OpCodes.Ldfld && i + 4 < code.Count &&
                    code[i + 3].opcode == OpCodes.Sub && code[i + 4].opcode == OpCodes.Ldc_R4 &&
                    Equals(code[i + 4].operand, 30f);
                if (clockSite) sites.Add(i);
            }
            // A count other than two means the coroutine's code has a different layout. Throwing
            // here makes Install keep the original protocol.
            if (real == null || sites.Count != 2)
                throw new InvalidOperationException("Native join timeout clock sites differ from the tested build.");

            // Only the operand changes. Both getters are static, take no arguments and return
            // float, so the stack shape stays the same.
            foreach (int site in sites) code[site].operand = real;
            return code;
        }

        /// <summary>
        /// Builds a one-line snapshot. A missing player or view is shown as -1, and a missing
        /// loader is shown as loading=false.
        /// </summary>
        private static string Context()
        {
            PhotonPlayer local = PhotonNetwork.player;
            PhotonPlayer master = PhotonNetwork.masterClient;
            NetworkLevelLoader loader = NetworkLevelLoader.Instance;
            NetworkInstantiateManager manager = NetworkInstantiateManager.Instance;
            return "role=" + (PhotonNetwork.isMasterClient ? "host" : "guest") +
                ", inRoom=" + PhotonNetwork.inRoom +
                ", local=" + (local == null ? -1 : local.ID) +
                ", master=" + (master == null ? -1 : master.ID) +
                ", players=" + PhotonNetwork.playerList.Length +
                ", view=" + (manager && manager.photonView ? manager.photonView.viewID : -1) +
                ", scene=" + SceneManagerHelper.ActiveSceneName +
                ", loading=" + (loader && loader.IsGameplayLoading) +
                ", timeScale=" + Time.timeScale;
        }

        /// <summary>
        /// A null error logs at info level; otherwise the error is appended and logged at error
        /// level. Any exception from building the text is dropped, so no hook can throw into the
        /// patched method.
        /// </summary>
        private static void Report(string text, Exception error)
        {
            try
            {
                if (log == null) return;
                if (error == null) log.LogInfo(text + "; " + Context());
                else log.LogError(text + "; " + Context() + "; " + error);
            }
            catch { }
        }

        private static void Request() { attempt++; started = Time.realtimeSinceStartup; Report("World sync request " + attempt, null); }
        private static Exception RequestFinished(Exception __exception) { if (__exception != null) Report("World sync request threw", __exception); return __exception; }
        /// <summary>
        /// __1 is the second argument of the host method, the message info that names the
        /// requesting player, or -1 when there is no sender.
        /// </summary>
        private static void HostRequest(PhotonMessageInfo __1) { Report("World sync host received request from " + (__1.sender == null ? -1 : __1.sender.ID), null); }
        /// <summary>
        /// Returning the exception rethrows it, so the host handler's failure behavior is
        /// unchanged.
        /// </summary>
        private static Exception HostFinished(Exception __exception) { Report(__exception == null ? "World sync host request handler completed" : "World sync host request handler failed", __exception); return __exception; }
        /// <summary>
        /// Only the lengths of the fourth, fifth and sixth arguments are logged, with null counted
        /// as 0, for example "payload characters=120/0/45".
        /// </summary>
        private static void Receiving(string __0, string __2, string __3, string __4) { Report("World sync reply received for scene=" + __0 + ", payload characters=" + Length(__2) + "/" + Length(__3) + "/" + Length(__4), null); }
        private static int Length(string value) { return value == null ? 0 : value.Length; }
        /// <summary>
        /// Elapsed time is measured from the latest Request. With started at 100.0 and a reply at
        /// 112.345, it logs "12.35 real seconds".
        /// </summary>
        private static Exception Received(NetworkInstantiateManager __instance, Exception __exception)
        {
            Report(__exception == null ? "World sync reply handler completed; dataReceived=" +
                (__instance && __instance.InstantiationDataReceived) + ", elapsed=" +
                (Time.realtimeSinceStartup - started).ToString("F2") + " real seconds" :
                "World sync reply application failed", __exception);
            return __exception;
        }
    }

    /// <summary>
    /// Active only when the Runic Barrier plugin, SideLoader and the three Shim definitions all
    /// match known hashes. A null definition means the feature is off.
    /// </summary>
    internal static class RunicBarrierCompatibility
    {
        /// <summary>
        /// Used both as the template's target and new item ID and as the file-name prefix, so the
        /// search pattern becomes "8100220*.xml".
        /// </summary>
        private const int Shim = 8100220;
        /// <summary>
        /// Owners already announced, so each owner's success message is logged once per process.
        /// </summary>
        private static readonly HashSet<string> reported = new HashSet<string>();
        private static Type skillType;
        private static FieldInfo target, newId, owner, effects;
        private static MethodInfo getSerializer, applyGroup;
        private static object none;
        private static Func<bool> packsLoaded;
        private static string definition;
        private static ManualLogSource log;

        /// <summary>
        /// Returns the file's SHA-256 as 64 lowercase hex characters without separators.
        /// </summary>
        private static string Hash(string path)
        {
            using (FileStream file = File.OpenRead(path))
            using (SHA256 hash = SHA256.Create()) return
                BitConverter.ToString(hash.ComputeHash(file)).Replace("-", "").ToLowerInvariant();
        }

        private static IEnumerable<string> Definitions(string directory)
        {
            // Reparse points such as links and junctions are skipped, both for directories here
            // and for files below.
            if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0) yield break;
            foreach (string path in Directory.GetFiles(directory, Shim + "*.xml"))
                if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0) yield return path;
            foreach (string child in Directory.GetDirectories(directory))
            {
                // Folders whose names end in .disabled or .old, in any case, are not searched, nor
                // are any of their subfolders.
                if (child.EndsWith(".disabled", StringComparison.OrdinalIgnoreCase) ||
                    child.EndsWith(".old", StringComparison.OrdinalIgnoreCase)) continue;
                foreach (string path in Definitions(child)) yield return path;
            }
        }

        internal static void Install(string plugins, string managed, ManualLogSource logger)
        {
            Harmony harmony = null;
            try
            {
                // SingleOrDefault throws if two loaded assemblies share the name; the catch then
                // leaves the feature inactive.
                Assembly assembly = AppDomain.CurrentDomain.GetAssemblies()
                    .SingleOrDefault(a => string.Equals(a.GetName().Name, "RunicBarrier", StringComparison.Ordinal));
                if (assembly == null)
                {
                    logger.LogInfo("Runic Barrier compatibility inactive: Runic Barrier is not installed.");
                    return;
                }

                string pluginHash = Hash(assembly.Location);
                if (!RunicBarrierKnown.SupportedPlugin(pluginHash) || !DonorSceneFixes.SupportedGame(managed))
                    throw new InvalidOperationException("Unsupported Runic Barrier or game build.");

                // Three expected hashes, where only slot 0 depends on the plugin build.
                string[] expected = RunicBarrierKnown.DefinitionHashesFor(pluginHash);
                string[] found = new string[expected.Length];
                foreach (string path in Definitions(plugins))
                {
                    // Files whose hash matches no slot are ignored, so other files named with the
                    // Shim prefix do not block startup.
                    int index = Array.IndexOf(expected, Hash(path));
                    if (index < 0) continue;
                    // A second file with the same supported hash, such as a copied definition, is
                    // rejected instead of being silently picked.
                    if (found[index] != null) throw new InvalidOperationException("Duplicate supported Shim definition.");
                    found[index] = File.ReadAllText(path);
                }
                if (found.Any(x => x == null)) throw new InvalidOperationException(
                    "The supported Runic Barrier, Classfixes Part 2 and Supportive Rune Sage definitions are not all present.");

                Assembly sideLoader = AppDomain.CurrentDomain.GetAssemblies()
                    .SingleOrDefault(a => string.Equals(a.GetName().Name, "SideLoader", StringComparison.Ordinal));
                if (sideLoader == null || Hash(sideLoader.Location) != "5da977a019f2158e9217a0e86c4be05a039ea0cd1a1ba6a78a759aa2931d9052")
                    throw new InvalidOperationException("Unsupported SideLoader build.");

                // Passing true makes GetType throw when a type is absent, which is handled by the
                // same catch.
                Type serializer = sideLoader.GetType("SideLoader.Serializer", true);
                Type item = sideLoader.GetType("SideLoader.SL_Item", true);
                Type effect = sideLoader.GetType("SideLoader.SL_EffectTransform", true);
                Type edits = sideLoader.GetType("SideLoader.EditBehaviours", true);
                skillType = sideLoader.GetType("SideLoader.SL_AttackSkill", true);
                target = item.GetField("Target_ItemID");
                newId = item.GetField("New_ItemID");
                owner = item.GetField("SLPackName");
                effects = item.GetField("EffectTransforms");
                getSerializer = serializer.GetMethod("GetXmlSerializer", new[] { typeof(Type) });
                applyGroup = effect.GetMethod("ApplyToTransform", new[] { typeof(Transform), edits });
                // The postfix target is the object[] overload that SL_Item declares itself, not
                // one it inherits.
                MethodInfo template = item.GetMethod("OnLateApply",
                    BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.NonPublic,
                    null, new[] { typeof(object[]) }, null);
                if (target == null || target.FieldType != typeof(int) || newId == null || newId.FieldType != typeof(int) ||
                    owner == null || owner.FieldType != typeof(string) || effects == null || effects.FieldType != effect.MakeArrayType() ||
                    getSerializer == null || applyGroup == null || applyGroup.ReturnType != typeof(Transform) ||
                    template == null || template.ReturnType != typeof(void))
                    throw new InvalidOperationException("SideLoader rune effect API differs from the tested build.");
                // ApplyToTransform is later called with this value, which is required to be 0.
                none = Enum.Parse(edits, "NONE");
                if (Convert.ToInt32(none) != 0) throw new InvalidOperationException("Unexpected SideLoader append behavior.");
                PropertyInfo packReady = sideLoader.GetType("SideLoader.SL", true)
                    .GetProperty("PacksLoaded", BindingFlags.Public | BindingFlags.Static);
                if (packReady == null || packReady.PropertyType != typeof(bool) || packReady.GetGetMethod() == null)
                    throw new InvalidOperationException("SideLoader pack readiness API differs from the tested build.");
                // A typed delegate lets VisualsReady read the flag without reflection on each
                // call.
                packsLoaded = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), packReady.GetGetMethod());
                // Only the slot-0 text is kept and used to rebuild groups; the other two files
                // only have to be present.
                definition = found[0];
                log = logger;
                // Throws on structural differences before any patch is applied.
                ValidateDefinition(definition);

                harmony = new Harmony("Torletra.AetherialEndeavorsFixes.RunicBarrier");
                harmony.Patch(template, postfix: new HarmonyMethod(typeof(RunicBarrierCompatibility)
                    .GetMethod("AfterTemplate", BindingFlags.Static | BindingFlags.NonPublic)));
                // VFXTrim is required, while VFXMap is patched only when the plugin defines it.
                foreach (string name in new[] { "RunicBarrier.VFXTrim", "RunicBarrier.VFXMap" })
                {
                    Type visualType = assembly.GetType(name, false);
                    if (visualType == null && name == "RunicBarrier.VFXMap") continue;
                    MethodInfo visual = visualType == null ? null : visualType.GetMethod("TryOnce",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                    if (visual == null || visual.ReturnType != typeof(void) || visual.GetParameters().Length != 0)
                        throw new InvalidOperationException("Runic Barrier visual setup differs from the tested build.");
                    // A Harmony prefix returning false skips TryOnce, so setup is deferred until
                    // packs report loaded.
                    harmony.Patch(visual, prefix: new HarmonyMethod(typeof(RunicBarrierCompatibility)
                        .GetMethod("VisualsReady", BindingFlags.Static | BindingFlags.NonPublic)));
                }
                logger.LogInfo("Runic Barrier compatibility ready: refresh the ward after supported Shim templates; " +
                    "other rune effects and costs are retained.");
                logger.LogInfo("Runic Barrier visual setup waits for SideLoader packs; startup does not look up unregistered ward statuses.");
            }
            catch (Exception error)
            {
                // If any patch survives the cleanup, AfterTemplate returns at once and
                // VisualsReady keeps TryOnce skipped.
                definition = null; packsLoaded = null;
                if (harmony != null)
                {
                    try { harmony.UnpatchSelf(); }
                    catch (Exception cleanup) { logger.LogWarning("Runic Barrier hook cleanup failed: " + cleanup); }
                }
                logger.LogWarning("Runic Barrier compatibility could not start; original mod behavior retained. " + error);
            }
        }

        private static bool VisualsReady()
        {
            return packsLoaded != null && packsLoaded.Invoke();
        }

        /// <summary>
        /// Each call deserializes the stored definition anew, so every template receives its own
        /// group object. It checks the root type, both IDs and a single group named RunicBarrier.
        /// </summary>
        private static object ReadGroup()
        {
            XmlSerializer serializer = (XmlSerializer)getSerializer.Invoke(null, new object[] { skillType });
            using (XmlReader reader = XmlReader.Create(new StringReader(definition), new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null
            }))
            {
                object instance = serializer.Deserialize(reader);
                Array groups = instance == null ? null : effects.GetValue(instance) as Array;
                if (instance == null || instance.GetType() != skillType || (int)target.GetValue(instance) != Shim ||
                    (int)newId.GetValue(instance) != Shim || groups == null || groups.Length != 1)
                    throw new InvalidOperationException("Unexpected Runic Barrier donor template.");
                object group = groups.GetValue(0);
                if (group == null || (string)group.GetType().GetField("TransformName").GetValue(group) != "RunicBarrier")
                    throw new InvalidOperationException("Unexpected Runic Barrier effect group.");
                return group;
            }
        }

        /// <summary>
        /// Lists only direct children named RunicBarrier; other children of the item are never
        /// touched.
        /// </summary>
        private static Transform[] OwnedGroups(Transform parent)
        {
            var result = new List<Transform>();
            for (int index = 0; index < parent.childCount; index++)
            {
                Transform child = parent.GetChild(index);
                if (child && child.name == "RunicBarrier") result.Add(child);
            }
            return result.ToArray();
        }

        /// <summary>
        /// Postfix on SL_Item.OnLateApply, where __0[0] is taken as the item just built. It acts
        /// only for an attack-skill template that targets and creates the Shim item and whose pack
        /// name is a known owner.
        /// </summary>
        private static void AfterTemplate(object __instance, object[] __0)
        {
            if (definition == null || __instance == null || __instance.GetType() != skillType ||
                __0 == null || __0.Length == 0) return;
            try
            {
                if ((int)target.GetValue(__instance) != Shim || (int)newId.GetValue(__instance) != Shim) return;
                string donor = (string)owner.GetValue(__instance);
                if (!RunicBarrierKnown.Owners.Contains(donor)) return;
                Item templateItem = __0[0] as Item;
                if (!templateItem || templateItem.ItemID != Shim) return;

                object group = ReadGroup();
                Transform parent = templateItem.transform;
                // The item transform is captured so that both the before and after child lists
                // come from the same parent.
                RunicBarrierEffects.Refresh(() => OwnedGroups(parent), () =>
                {
                    // NONE is passed as the edit behavior, so the group is added under the item
                    // without changing other effect groups.
                    Transform fresh = (Transform)applyGroup.Invoke(group, new object[] { parent, none });
                    if (!fresh) throw new InvalidOperationException("Runic Barrier effect group creation failed.");
                    return fresh;
                }, old => UnityEngine.Object.DestroyImmediate(old.gameObject));
                if (reported.Add(donor))
                {
                    log.LogInfo("Runic Barrier effect group retained after Shim from " + donor +
                        "; base and amplified raise/dismiss actions preserved.");
                    // All owners have been seen once, which makes a count of three.
                    if (reported.Count == RunicBarrierKnown.Owners.Length)
                        log.LogInfo("All three supported Shim templates now retain one Runic Barrier group.");
                }
            }
            catch (Exception error)
            {
                // The error is logged and not rethrown, so SideLoader continues applying other
                // templates.
                log.LogError("Runic Barrier effect refresh failed; existing effect groups retained where possible. " + error);
            }
        }

        /// <summary>
        /// Checks the raw XML before SideLoader is involved. It requires one SL_AttackSkill root
        /// with no namespace, exactly one of each ID element equal to Shim, and one
        /// EffectTransforms with a single SL_EffectTransform whose only TransformName is
        /// RunicBarrier. DTDs are rejected and no resolver is used.
        /// </summary>
        internal static void ValidateDefinition(string xml)
        {
            var document = new XmlDocument { XmlResolver = null };
            using (XmlReader reader = XmlReader.Create(new StringReader(xml), new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null
            })) document.Load(reader);
            XmlElement root = document.DocumentElement;
            if (root == null || root.Name != "SL_AttackSkill" || root.NamespaceURI.Length != 0)
                throw new InvalidOperationException("Unexpected Runic Barrier donor template.");
            foreach (string name in new[] { "Target_ItemID", "New_ItemID" })
            {
                XmlNodeList values = root.SelectNodes(name);
                if (values.Count != 1 || !int.TryParse(values[0].InnerText, out int id) || id != Shim)
                    throw new InvalidOperationException("Unexpected Runic Barrier donor item ID.");
            }
            XmlNodeList groups = root.SelectNodes("EffectTransforms/SL_EffectTransform");
            if (root.SelectNodes("EffectTransforms").Count != 1 || groups.Count != 1 ||
                groups[0].SelectNodes("TransformName").Count != 1 ||
                groups[0].SelectSingleNode("TransformName").InnerText != "RunicBarrier")
                throw new InvalidOperationException("Unexpected Runic Barrier effect group.");
        }
    }

    internal static class RunicBarrierEffects
    {
        /// <summary>
        /// Takes a snapshot of the existing groups, creates one group, and confirms it appears
        /// under the owner. Only then does it remove the old groups. On failure, it removes only
        /// the groups that appeared during the attempt and rethrows, so the previous groups remain.
        /// </summary>
        internal static T Refresh<T>(Func<T[]> ownedGroups, Func<T> create, Action<T> remove) where T : class
        {
            T[] previous = ownedGroups();
            T fresh;
            try
            {
                fresh = create();
                // Calls ownedGroups a second time to prove that the new object really became a
                // child.
                if (fresh == null || !ownedGroups().Any(x => ReferenceEquals(x, fresh)))
                    throw new InvalidOperationException("Runic Barrier effect group was not created under the rune.");
            }
            catch
            {
                foreach (T group in ownedGroups().Where(x => !previous.Any(p => ReferenceEquals(p, x)))) remove(group);
                throw;
            }
            // For example, with previous [A, B] and a fresh C, both A and B are removed, leaving
            // only C.
            foreach (T group in previous) if (!ReferenceEquals(group, fresh)) remove(group);
            return fresh;
        }
    }

    /// <summary>
    /// Known SHA-256 values for supported plugin builds and definition files, together with the
    /// SideLoader pack names allowed as template owners.
    /// </summary>
    internal static class RunicBarrierKnown
    {
        internal const string PluginHash = "8d317208739d060ec62ec45250853289e8a2334faeb79206a927c7514e0f8f59";
        internal const string Plugin101Hash = "84f23d9dd3aabcf95e37b8a8ae8466686c7fcc07d70bc5f961142c663423c618";
        internal const string Plugin102Hash = "012ce68e041607b4529b3be349fa655fa0dbb18042a873140698e0c42108fd7d";
        internal static readonly string[] DefinitionHashes =
        {
            "4e57d616f4c4eda9601e9f1d488a3f28af4d7be8f8c6135ed8be127a69a5bff5",
            "6b14d62efed23f723b54a70a1381efbd964a86ecf351fef0fb5892dffd5a8fef",
            "6e0e8e3c78277085b054edb8058c5d4118f9d6a9d969c05474df1551e5b1e179"
        };
        internal static readonly string[] Owners =
        {
            "Runesmith-Runic_Barrier", "classfixesmos", "Moorwalker-Supportive_Rune_Sage_EN"
        };
        internal static bool SupportedPlugin(string hash)
        {
            return hash == PluginHash || hash == Plugin101Hash || hash == Plugin102Hash;
        }
        /// <summary>
        /// Slot order matches found[] in Install. Plugin102Hash selects its own slot-0 definition
        /// hash, and every other supported build uses DefinitionHashes[0].
        /// </summary>
        internal static string[] DefinitionHashesFor(string pluginHash)
        {
            return new[]
            {
                pluginHash == Plugin102Hash
                    ? "766a8025208ffe3895cd1577a94a5a32c3910a9bf8613620543bde00f241dcf6"
                    : DefinitionHashes[0],
                DefinitionHashes[1], DefinitionHashes[2]
            };
        }
    }
}
