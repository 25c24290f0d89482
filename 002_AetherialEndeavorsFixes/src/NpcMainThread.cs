/*
 * Redirects the continuation that the SynchronizedWorldObjects NPC helper attaches in three of its
 * methods, so the callback runs on Unity's main thread and is skipped once its scene has been
 * unloaded. Install checks the helper's file hash, the current synchronization context and the
 * method signatures, builds one NpcContinuationDispatcher over a scheduler for that context, then
 * patches the methods with Transpile. Transpile replaces the single Task.ContinueWith call with
 * ContinueSetup or ContinueAnimation and blanks an unused Console.Read. The lifetime check
 * compares a per-handle generation counter, raised by SceneUnloaded, with the value captured when
 * the continuation was scheduled. A separate prefix drops repeated scene notifications within one
 * frame.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace AetherialEndeavorsFixes
{
    // Queues targeted NPC helper continuations on Unity's main thread and
    // skips them when their original Scene is unloaded.
    internal sealed class NpcContinuationDispatcher
    {
        private readonly TaskScheduler scheduler;
        private readonly int threadId;
        /// <summary>
        /// Called when a continuation is scheduled; the predicate it returns is checked when the
        /// continuation runs.
        /// </summary>
        private readonly Func<Func<bool>> captureLifetime;
        private readonly Action<Exception> report;

        internal NpcContinuationDispatcher(TaskScheduler scheduler,
            Func<Func<bool>> captureLifetime, Action<Exception> report)
        {
            // report may be null, so only the scheduler and lifetime source are required.
            if (scheduler == null || captureLifetime == null) throw new ArgumentNullException();
            this.scheduler = scheduler;
            this.captureLifetime = captureLifetime;
            this.report = report;
            // The constructing thread is taken as the main thread, so the dispatcher must be built
            // there; Install does so from the thread whose Unity context it verified.
            threadId = Thread.CurrentThread.ManagedThreadId;
        }

        private void RequireMainThread()
        {
            if (Thread.CurrentThread.ManagedThreadId != threadId)
                throw new InvalidOperationException("NPC continuation must be scheduled and executed on the Unity main thread.");
        }

        internal Task<object> Continue(Task task, Func<Task, object> callback)
        {
            RequireMainThread();
            if (task == null || callback == null) throw new ArgumentNullException();
            Func<bool> alive = captureLifetime();
            // Queued on the supplied scheduler, so with Unity's context the callback runs in a
            // later main-thread update; the inner RequireMainThread guards against a scheduler
            // that runs elsewhere.
            return task.ContinueWith(antecedent =>
            {
                RequireMainThread();
                // A dead lifetime yields a completed task with a null result, not a cancelled one.
                if (!alive()) return null;
                // An exception is reported and then rethrown, so the returned task is faulted too.
                try { return callback(antecedent); }
                catch (Exception ex) { if (report != null) report(ex); throw; }
            }, CancellationToken.None, TaskContinuationOptions.None, scheduler);
        }

        internal Task Continue(Task task, Action<Task> callback)
        {
            if (callback == null) throw new ArgumentNullException();
            // Wrapping the action as a function returning null lets both overloads share the same
            // checks.
            return Continue(task, antecedent => { callback(antecedent); return null; });
        }
    }

    // Continues tested NPC helper asynchronous callbacks on Unity's main thread.
    internal static class SynchronizedNpcThreadFix
    {
        internal const string HashA = "dd291a4a9b278e62d0a14cb3580398dff1ded9801da71ab8cdf5658cd8ca5a76";
        internal const string HashB = "278f61aad54301b4e471f2f78b9f3c7354baf489863941092b599199aca4bbd3";
        /// <summary>
        /// Scene handle to the number of unloads seen for it; a missing entry counts as zero, and
        /// no entry is removed.
        /// </summary>
        private static readonly Dictionary<int, int> generations = new Dictionary<int, int>();
        /// <summary>
        /// -1 so the first real frame can never match.
        /// </summary>
        private static int lastSceneFrame = -1;
        private static NpcContinuationDispatcher dispatcher;
        private static Harmony harmony;
        private static int lastSceneHandle;

        internal static void Install(string managed, ManualLogSource log)
        {
            // A dispatcher means an earlier Install succeeded; a failed Install nulls it, so a
            // later call can try again.
            if (dispatcher != null) return;
            try
            {
                if (!DonorSceneFixes.SupportedGame(managed)) throw new InvalidOperationException("Unsupported game build.");
                // SingleOrDefault throws if two assemblies share the name, and the catch turns
                // that into the warning.
                Assembly helper = AppDomain.CurrentDomain.GetAssemblies().SingleOrDefault(a => a.GetName().Name == "SynchronizedWorldObjects");
                if (helper == null) { log.LogInfo("Synchronized NPC thread fix inactive: NPC helper is not loaded."); return; }
                string hash; using (FileStream file = File.OpenRead(helper.Location)) using (SHA256 sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "").ToLowerInvariant();
                if (hash != HashA && hash != HashB) throw new InvalidOperationException("Unsupported NPC helper file: " + hash);
                const BindingFlags access = BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.Instance;
                SynchronizationContext captured = SynchronizationContext.Current;
                // FromCurrentSynchronizationContext needs a context on this thread; requiring
                // Unity's own context means continuations are posted to the main thread.
                if (captured == null || captured.GetType().FullName != "UnityEngine.UnitySynchronizationContext") throw new InvalidOperationException("Unity main-thread synchronization context is unavailable.");
                Type npc = helper.GetType("SynchronizedWorldObjects.SynchronizedNPC", true);
                MethodInfo[] methods = {
                    npc.GetMethod("SetupClientSide", access, null, new[] { typeof(int), typeof(string), typeof(int), typeof(int), typeof(string) }, null),
                    npc.GetMethod("SetupServerSide", access, null, Type.EmptyTypes, null),
                    npc.GetMethod("AITick", access, null, Type.EmptyTypes, null)
                };
                // SetupClientSide and SetupServerSide must return object and AITick void;
                // Transpile picks its replacement from the ContinueWith overload found, not from
                // the method being patched.
                if (methods.Any(m => m == null) || methods[0].ReturnType != typeof(object) || methods[1].ReturnType != typeof(object) || methods[2].ReturnType != typeof(void)) throw new InvalidOperationException("NPC continuation methods differ from the tested helper.");
                var scheduler = TaskScheduler.FromCurrentSynchronizationContext();
                Func<Func<bool>> lifetime = CaptureSceneLifetime;
                dispatcher = new NpcContinuationDispatcher(scheduler,
                    lifetime, ex =>
                        log.LogError("Synchronized NPC callback failed on the main thread: " + ex));
                harmony = new Harmony("Torletra.AetherialEndeavorsFixes.NpcMainThread");
                HarmonyMethod transpiler = new HarmonyMethod(typeof(SynchronizedNpcThreadFix).GetMethod(nameof(Transpile), BindingFlags.NonPublic | BindingFlags.Static));
                // A transpiler exception here aborts Install, and the catch unpatches everything
                // applied so far.
                foreach (MethodInfo method in methods) harmony.Patch(method, transpiler: transpiler);
                Type manager = helper.GetType("SynchronizedWorldObjects.SynchronizedWorldObjectManager", true);
                MethodInfo firstScene = AccessTools.DeclaredMethod(manager, "OnSceneLoaded", Type.EmptyTypes);
                // The notification prefix is optional: if the method is absent or differs, only
                // the continuation redirect is installed.
                if (firstScene != null && firstScene.IsStatic && firstScene.ReturnType == typeof(void))
                {
                    // Two Unity sceneLoaded calls can occur in the same frame.
                    // Only the first is passed on to the helper.
                    harmony.Patch(firstScene, new HarmonyMethod(
                        typeof(SynchronizedNpcThreadFix),
                        nameof(FirstSceneNotification)));
                    log.LogInfo("Synchronized NPC spawn repair ready: process repeated scene notifications once per frame.");
                }
                // Subscribed only after every patch succeeded.
                SceneManager.sceneUnloaded += SceneUnloaded;
                log.LogInfo("Synchronized NPC main-thread fix ready: client retries, server setup and animation ticks; callbacks expire when their scene unloads.");
            }
            catch (Exception ex)
            {
                if (harmony != null) harmony.UnpatchSelf();
                dispatcher = null;
                log.LogWarning("Synchronized NPC thread fix could not start; other fixes remain active. " + ex);
            }
        }
        private static bool FirstSceneNotification()
        {
            Scene active = SceneManager.GetActiveScene();
            // An invalid or unloaded active scene passes the call without recording it, so such a
            // call never suppresses a later one.
            if (!active.IsValid() || !active.isLoaded) return true;
            int frame = Time.frameCount;
            // Suppressed only when frame and handle both match the last passed call: two calls in
            // frame 500 for handle 7 pass the first and skip the second, while another scene in
            // the same frame passes.
            if (frame == lastSceneFrame && active.handle == lastSceneHandle)
                return false;
            lastSceneHandle = active.handle;
            lastSceneFrame = frame;
            return true;
        }
        private static int Generation(int handle)
        {
            int value;
            return generations.TryGetValue(handle, out value) ? value : 0;
        }
        private static void SceneUnloaded(Scene scene)
        {
            // Raising the counter invalidates every lifetime captured for this handle before the
            // unload, even if a later scene gets the same handle.
            generations[scene.handle] = Generation(scene.handle) + 1;
        }
        private static Func<bool> CaptureSceneLifetime()
        {
            Scene scene = SceneManager.GetActiveScene();
            int handle = scene.handle, generation = Generation(handle);
            bool valid = scene.IsValid() && scene.isLoaded;
            // valid is fixed at capture, so a continuation scheduled while no loaded scene is
            // active never runs its callback; isLoaded is read again when the predicate runs.
            return () => valid && Generation(handle) == generation && scene.isLoaded;
        }
        /// <summary>
        /// The Task that was the ContinueWith instance becomes the first argument, so the IL stack
        /// needs no change when the call is swapped.
        /// </summary>
        private static Task<object> ContinueSetup(Task task, Func<Task, object> callback) { return dispatcher.Continue(task, callback); }
        private static Task ContinueAnimation(Task task, Action<Task> callback) { return dispatcher.Continue(task, callback); }
        internal static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = instructions.ToList();
            // Exactly one Task.ContinueWith callvirt and one Console.Read call must be present,
            // otherwise the method is rejected.
            CodeInstruction[] calls = code.Where(i => i.opcode == OpCodes.Callvirt && i.operand is MethodInfo && ((MethodInfo)i.operand).DeclaringType == typeof(Task) && ((MethodInfo)i.operand).Name == "ContinueWith").ToArray();
            CodeInstruction[] reads = code.Where(i => i.opcode == OpCodes.Call && Equals(i.operand, typeof(Console).GetMethod("Read", Type.EmptyTypes))).ToArray();
            if (calls.Length != 1 || reads.Length != 1) throw new InvalidOperationException("Expected one NPC continuation and one unused console read.");
            MethodInfo original = (MethodInfo)calls[0].operand, replacement;
            // ContinueWith<object>(Func<Task,object>) maps to ContinueSetup and the non-generic
            // ContinueWith(Action<Task>) to ContinueAnimation; any other overload throws.
            if (original.IsGenericMethod && original.GetGenericArguments().SequenceEqual(new[] { typeof(object) }) &&
                original.GetParameters().Select(p => p.ParameterType).SequenceEqual(new[] { typeof(Func<Task,object>) }))
                replacement = typeof(SynchronizedNpcThreadFix).GetMethod("ContinueSetup", BindingFlags.NonPublic | BindingFlags.Static);
            else if (!original.IsGenericMethod && original.GetParameters().Select(p => p.ParameterType).SequenceEqual(new[] { typeof(Action<Task>) }))
                replacement = typeof(SynchronizedNpcThreadFix).GetMethod("ContinueAnimation", BindingFlags.NonPublic | BindingFlags.Static);
            else throw new InvalidOperationException("Unsupported NPC continuation signature.");
            int index = code.IndexOf(reads[0]);
            // The read's result must be discarded by the very next instruction; otherwise removing
            // the call would leave that consumer without a value.
            if (index + 1 >= code.Count || code[index + 1].opcode != OpCodes.Pop) throw new InvalidOperationException("Console read result unexpectedly used.");
            calls[0].opcode = OpCodes.Call; calls[0].operand = replacement;
            // Turning both the call and its pop into nop keeps the stack balanced and leaves
            // instruction positions, and so branch targets, intact.
            code[index].opcode = OpCodes.Nop; code[index].operand = null;
            code[index + 1].opcode = OpCodes.Nop; code[index + 1].operand = null;
            return code;
        }
    }
}
