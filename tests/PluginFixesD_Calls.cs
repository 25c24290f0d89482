/*
 * Checks four patch classes that each swap a single call. For each one, a small hand-built
 * instruction list goes through the class's transpiler to confirm which call is replaced, and a
 * list without the expected pattern must throw InvalidOperationException. The replacement helper
 * is then invoked directly to check what it does at run time. Every patch type and member is
 * reached by its name as a string, so renaming one breaks these tests when they run, not when they
 * compile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading.Tasks;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>Fixes that reroute single calls (NPC helper threads, drop names, status lookup, effect selector), each behind its gate.</summary>
    public class PluginFixesD_Calls
    {
        /// <summary>
        /// The cast to object passes the whole array as one argument. A bare CodeInstruction[]
        /// could otherwise bind as an object[] argument list and be spread into separate arguments.
        /// </summary>
        static List<CodeInstruction> Rewrite(string type, string method, params CodeInstruction[] code) =>
            Il.Run(type, method, (object)code);

        static string Called(CodeInstruction instruction) => instruction.opcode == OpCodes.Call ? ((MethodInfo)instruction.operand).Name : null;

        /// <summary>Runs each task at once on the calling thread.</summary>
        sealed class Inline : TaskScheduler
        {
            /// <summary>
            /// Work runs as soon as it is queued, so a continuation has finished before the task
            /// returned to the test is read.
            /// </summary>
            protected override void QueueTask(Task task) { TryExecuteTask(task); }
            protected override bool TryExecuteTaskInline(Task task, bool queued) { return TryExecuteTask(task); }
            /// <summary>
            /// Nothing is ever held in a queue, so there is never anything to report.
            /// </summary>
            protected override IEnumerable<Task> GetScheduledTasks() { return new Task[0]; }
        }

        [Fact]
        public void NpcHelperContinuationsGoThroughTheSceneBoundDispatcher()
        {
            // Selects the generic ContinueWith overload whose only parameter is a Func<Task,
            // TResult> and closes it over object, giving ContinueWith<object>(Func<Task, object>).
            var continueWith = typeof(Task).GetMethods().Single(m => m.Name == "ContinueWith" && m.IsGenericMethodDefinition
                && m.GetParameters().Select(p => p.ParameterType.Name).SequenceEqual(new[] { "Func`2" })).MakeGenericMethod(typeof(object));
            // Builds ldarg.0, ldnull, callvirt ContinueWith, pop, then either call Console.Read or
            // ldnull, then pop and ret. Index 2 is the continuation call and indexes 4 and 5 are
            // the read and its pop; with read false the read call is absent.
            CodeInstruction[] Code(bool read) => new[] { new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Ldnull), new CodeInstruction(OpCodes.Callvirt, continueWith),
                new CodeInstruction(OpCodes.Pop), new CodeInstruction(read ? OpCodes.Call : OpCodes.Ldnull, read ? typeof(Console).GetMethod("Read", Type.EmptyTypes) : null),
                new CodeInstruction(OpCodes.Pop), new CodeInstruction(OpCodes.Ret) };
            var code = Rewrite("SynchronizedNpcThreadFix", "Transpile", Code(true));
            // The virtual ContinueWith call must become a static call to ContinueSetup at the same
            // position.
            Assert.Equal("ContinueSetup", Called(code[2]));
            // The read and its pop are replaced by nops rather than removed, so the list keeps its
            // length and the later indexes do not shift.
            Assert.Equal(new[] { OpCodes.Nop, OpCodes.Nop }, new[] { code[4].opcode, code[5].opcode });
            // Without the Console.Read call the pattern is incomplete and the transpiler refuses
            // the method.
            Assert.Throws<InvalidOperationException>(() => Rewrite("SynchronizedNpcThreadFix", "Transpile", Code(false)));

            var calls = 0;
            object Dispatch(bool alive)
            {
                // Uses the non-public constructor with the Inline scheduler, a factory whose check
                // returns the captured alive flag, and null as the third argument.
                var dispatcher = Activator.CreateInstance(Fix.Type("NpcContinuationDispatcher"), BindingFlags.NonPublic | BindingFlags.Instance, null,
                    new object[] { new Inline(), (Func<Func<bool>>)(() => () => alive), null }, null);
                var schedule = dispatcher.GetType().GetMethod("Continue", BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(Task), typeof(Func<Task, object>) }, null);
                // Continue receives an already completed task and a continuation that increments
                // calls and returns the new count. Result can be read at once because Inline has
                // already run the continuation.
                return ((Task<object>)schedule.Invoke(dispatcher, new object[] { Task.CompletedTask, (Func<Task, object>)(t => ++calls) })).Result;
            }
            // With the scene check false the continuation is dropped: the result is null and calls
            // stays 0.
            Assert.Null(Dispatch(false));
            Assert.Equal(0, calls);
            // With the check true it runs once, so calls goes from 0 to 1 and that value is
            // returned.
            Assert.Equal(1, Dispatch(true));
        }

        [Fact]
        public void NpcWeaponDropsMatchTheGuardianByItsStableIdentity()
        {
            var name = AccessTools.PropertyGetter(typeof(Character), "Name");
            var cached = AccessTools.Field(typeof(ItemStats), "m_item");
            CodeInstruction[] Read(OpCode op, object operand) => new[] { new CodeInstruction(OpCodes.Ldarg_1), new CodeInstruction(op, operand), new CodeInstruction(OpCodes.Pop) };
            var code = Rewrite("NpcWeaponDropNameFix", "Transpile", Read(OpCodes.Callvirt, name).Concat(Read(OpCodes.Callvirt, name)).Concat(Read(OpCodes.Ldfld, cached)).ToArray());
            Assert.Equal(new[] { "DropMatchName", "DropMatchName", "DropCheckItem" }, code.Select(Called).Where(n => n != null));
            Assert.Throws<InvalidOperationException>(() => Rewrite("NpcWeaponDropNameFix", "Transpile", Read(OpCodes.Callvirt, name).Concat(Read(OpCodes.Ldfld, cached)).ToArray()));

            var key = AccessTools.Field(typeof(Character), "m_nameLocKey");
            var golem = new GameObject("golem").AddComponent<Character>();
            golem.Name = "Guardian  of the Compass";
            key.SetValue(golem, "Golem_Basic2");
            var stats = new GameObject("drop").AddComponent<ItemStats>();
            var item = stats.gameObject.AddComponent<Item>();
            Fix.With("NpcWeaponDropNameFix", () =>
            {
                Assert.Equal("Guardian of the Compass", Fix.Call("NpcWeaponDropNameFix", "DropMatchName", golem));
                Assert.Same(item, Fix.Call("NpcWeaponDropNameFix", "DropCheckItem", stats));
            }, ("nameKey", key), ("itemCache", cached));
        }

        [Fact]
        public void UnresolvedSerializedStatusIsSkipped()
        {
            var add = AccessTools.Method(typeof(StatusEffectManager), "AddStatusEffect", new[] { typeof(StatusEffect), typeof(Character), typeof(string[]) });
            var code = Rewrite("SerializedStatusLookupFix", "GuardResolvedStatus", new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Ldnull),
                new CodeInstruction(OpCodes.Ldnull), new CodeInstruction(OpCodes.Ldarg_2), new CodeInstruction(OpCodes.Callvirt, add), new CodeInstruction(OpCodes.Ret));
            Assert.Equal("AddResolvedStatus", Called(code[4]));
            Assert.Throws<InvalidOperationException>(() => Rewrite("SerializedStatusLookupFix", "GuardResolvedStatus", new CodeInstruction(OpCodes.Ret)));

            var manager = new GameObject("statuses").AddComponent<StatusEffectManager>();
            var status = new GameObject("status").AddComponent<StatusEffect>();
            status.IdentifierName = "Bleeding";
            Assert.Null(Fix.Call("SerializedStatusLookupFix", "AddResolvedStatus", manager, null, null, new string[0]));
            Assert.False(manager.HasStatusOfAge("Bleeding", 0));
            Assert.Same(status, Fix.Call("SerializedStatusLookupFix", "AddResolvedStatus", manager, status, null, new string[0]));
            Assert.True(manager.HasStatusOfAge("Bleeding", 0));
        }

        [Fact]
        public void EffectWithoutSerializedSelectorGetsAnEmptyOne()
        {
            var missing = new object[] { null };
            var existing = new EffectTypeSelector();
            var kept = new object[] { existing };
            Fix.Call("EffectTypeRegistrationFix", "RestoreSelector", missing);
            Fix.Call("EffectTypeRegistrationFix", "RestoreSelector", kept);
            Assert.IsType<EffectTypeSelector>(missing[0]);
            Assert.Same(existing, kept[0]);
        }
    }
}
