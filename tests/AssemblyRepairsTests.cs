/*
 * Tests keyed repairs of AssemblyRepairs.Repair by building a tiny target module with the
 * CecilTarget helpers, writing it to bytes and repairing it under one key. Each test then either
 * loads the result with Assembly.Load and runs its methods through reflection, or reads it back
 * with Cecil and compares opcode sequences. Repair, Find and Codes wrap that round trip: Repair
 * serializes and repairs, Find reads one method back, and Codes flattens its opcodes to a string.
 * Each target holds only the types, fields and call shapes its test uses, so method bodies are
 * minimal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using LorriMex;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Xunit;
using static Tests.CecilTarget;

namespace Tests
{
    /// <summary>The named repairs of AssemblyRepairs.cs and ExtraRepairs.cs, each on a small target built with Mono.Cecil.</summary>
    public class AssemblyRepairsTests
    {
        /// <summary>Gives the module a call of UnityEngine.Object's op_Implicit, as the repairs that look it up expect.</summary>
        static void UsesUnityImplicit(TypeDefinition holder)
        {
            // The reference names UnityEngine.Object by assembly name only; Alive is a static bool
            // method taking one such object and calling op_Implicit on it, and no test calls
            // Alive, it only places that call in the module.
            var unityObject = Ref(holder.Module, "UnityEngine", "UnityEngine.Object");
            Method(holder, "Alive", holder.Module.TypeSystem.Boolean, true, new[] { unityObject }, I(OpCodes.Ldarg_0), I(OpCodes.Call, Call(unityObject, "op_Implicit", holder.Module.TypeSystem.Boolean, false, unityObject)), I(OpCodes.Ret));
        }

        /// <summary>
        /// Serializes the module with Bytes and passes the bytes and key on; the idempotence check
        /// instead repairs already repaired bytes directly.
        /// </summary>
        static byte[] Repair(ModuleDefinition module, string key) => AssemblyRepairs.Repair(Bytes(module), key);

        /// <summary>
        /// Parses the repaired bytes again with Cecil; Single throws unless exactly one method of
        /// the type has that name, so a checked method must not be overloaded.
        /// </summary>
        static MethodDefinition Find(byte[] assembly, string type, string method) => Read(assembly).GetType(type).Methods.Single(m => m.Name == method);

        /// <summary>
        /// Joins the opcode names, so long and short forms differ: ldloc takes a variable operand
        /// while ldloc.0 names slot 0, as in the expected strings below.
        /// </summary>
        static string Codes(MethodDefinition method) => string.Join(" ", method.Body.Instructions.Select(i => i.OpCode.Name));

        [Fact]
        public void UnknownKeyThrows()
        {
            var error = Assert.Throws<InvalidOperationException>(() => Repair(NewModule("Target"), "no-such-key"));
            // The message is compared exactly, so any change to its wording breaks this test.
            Assert.Equal("Unknown assembly repair: no-such-key", error.Message);
        }

        [Fact]
        public void LeechEventCarriesTheHitTarget()
        {
            var m = NewModule("Target");
            var character = Class(m, "Character");
            var stats = Class(m, "CharacterStats");
            var stamina = Method(stats, "AffectStamina", null, true, new[] { m.TypeSystem.Single }, I(OpCodes.Ret));
            var mana = Method(stats, "RestaureMana", null, true, new[] { m.TypeSystem.Single }, I(OpCodes.Ret));
            var attributes = Class(m, "CustomAttributes.CustomAttributesBase");
            // The target declares only the crit event, an Action of object, object and float; the
            // leech event field the test sets later is not declared anywhere here.
            var crit = Field(attributes, "OnCharacterCritEvent", m.ImportReference(typeof(Action<object, object, float>)));
            var instance = Field(attributes, "Instance", attributes, true);
            var component = Class(m, "CustomAttributes.CustomAttributeComponent");
            component.BaseType = character;
            // get_parentPlayer returns the component itself, so the recorded leech events carry
            // the player as their first value.
            Method(component, "get_parentPlayer", character, false, None, I(OpCodes.Ldarg_0), I(OpCodes.Ret));
            // DoLeech halves its argument into local 1 and passes that to the stamina method and
            // then to the mana method, both of them empty.
            var doLeech = Method(component, "DoLeech", null, false, new[] { m.TypeSystem.Single },
                I(OpCodes.Ldarg_1), I(OpCodes.Ldc_R4, 0.5f), I(OpCodes.Mul), I(OpCodes.Stloc_1),
                I(OpCodes.Ldloc_1), I(OpCodes.Call, stamina), I(OpCodes.Ldloc_1), I(OpCodes.Call, mana), I(OpCodes.Ret));
            // Declares the locals in slot order int, float, int, int; slot 1 is the float that
            // Stloc_1 and Ldloc_1 use.
            foreach (var local in new[] { m.TypeSystem.Int32, m.TypeSystem.Single, m.TypeSystem.Int32, m.TypeSystem.Int32 }) Local(doLeech, local);
            // Prefix, in Character_ReceiveHit nested in CustomAttributeManager, takes the hit
            // character, the attacker's component and the damage; it raises the crit event and
            // then calls DoLeech on the component with the damage.
            Method(Class(m, "Character_ReceiveHit", null, Class(m, "CustomAttributes.CustomAttributeManager")), "Prefix", null, true, new TypeReference[] { character, component, m.TypeSystem.Single },
                I(OpCodes.Ldsfld, instance), I(OpCodes.Ldfld, crit), I(OpCodes.Ldarg_0), I(OpCodes.Ldarg_0), I(OpCodes.Ldarg_2),
                I(OpCodes.Callvirt, m.ImportReference(typeof(Action<object, object, float>).GetMethod("Invoke"))),
                I(OpCodes.Ldarg_1), I(OpCodes.Ldarg_2), I(OpCodes.Callvirt, doLeech), I(OpCodes.Ret));

            // Setting OnCharacterLeechEvent below only works because the repaired type now has
            // that field.
            var assembly = Assembly.Load(Repair(m, "customattributes-leech"));
            var type = assembly.GetType("CustomAttributes.CustomAttributesBase");
            // GetUninitializedObject skips constructors, so the object holds only the field values
            // the test sets.
            var events = RuntimeHelpers.GetUninitializedObject(type);
            var calls = new List<(object, object, float)>();
            type.GetField("Instance").SetValue(null, events);
            // The crit handler does nothing but must not be null, since Prefix invokes it without
            // a check.
            type.GetField("OnCharacterCritEvent").SetValue(events, new Action<object, object, float>((a, b, c) => { }));
            type.GetField("OnCharacterLeechEvent").SetValue(events, new Action<object, object, float>((a, b, c) => calls.Add((a, b, c))));
            var player = RuntimeHelpers.GetUninitializedObject(assembly.GetType("CustomAttributes.CustomAttributeComponent"));
            var enemy = RuntimeHelpers.GetUninitializedObject(assembly.GetType("Character"));
            // A hit of 10 from player on enemy: DoLeech gets 10 and halves it to 5.
            assembly.GetType("CustomAttributes.CustomAttributeManager+Character_ReceiveHit").GetMethod("Prefix").Invoke(null, new[] { enemy, player, 10f });
            // Called outside a hit with 4, DoLeech halves it to 2.
            player.GetType().GetMethod("DoLeech").Invoke(player, new object[] { 4f });
            // Two leech events per DoLeech call; the target is the hit character while Prefix runs
            // and null otherwise.
            Assert.Equal(new[] { (player, enemy, 5f), (player, enemy, 5f), (player, null, 2f), (player, null, 2f) }, calls);
        }

        [Fact]
        public void DragonKnightFindsTheNewHelperSignatureAndRunsOnce()
        {
            var m = NewModule("Target");
            var effect = Class(m, "StatusEffect");
            var helper = Class(m, "TinyHelper.TinyHelper");
            // The target calls the 13-parameter factory; the helper only has the newer one with a trailing string.
            var strings = Enumerable.Repeat(m.TypeSystem.String, 12);
            // The helper's factory takes the effect, twelve strings and a trailing string,
            // fourteen in all, and returns its first argument, so the result shows which method
            // ran.
            Method(helper, "MakeStatusEffectPrefab", effect, true, strings.Prepend(effect).Append(m.TypeSystem.String).ToArray(), I(OpCodes.Ldarg_0), I(OpCodes.Ret));
            var call = Call(helper, "MakeStatusEffectPrefab", effect, false, strings.Prepend(effect).ToArray());
            var type = Class(m, "LastStand.LastStandEffect");
            // MakeLastStandDamagePrefab passes its effect through and null for each of the twelve
            // strings.
            Method(type, "MakeLastStandDamagePrefab", effect, true, new TypeReference[] { effect },
                strings.Select(s => I(OpCodes.Ldnull)).Prepend(I(OpCodes.Ldarg_0)).Append(I(OpCodes.Call, call)).Append(I(OpCodes.Ret)).ToArray());
            // Returns a fixed name string; the assertion below expects a different string after
            // the repair.
            Method(type, "OnPacksLoaded", m.TypeSystem.String, true, None, I(OpCodes.Ldstr, "LastStandEffect"), I(OpCodes.Ret));

            var once = Repair(m, "dragonknight-helper");
            // Repairing the repaired bytes must give identical bytes, so the repair leaves already
            // repaired code as it is.
            Assert.Equal(once, AssemblyRepairs.Repair(once, "dragonknight-helper"));
            var assembly = Assembly.Load(once);
            var repaired = assembly.GetType("LastStand.LastStandEffect");
            var status = RuntimeHelpers.GetUninitializedObject(assembly.GetType("StatusEffect"));
            // Getting the same instance back means the call reached the fourteen-parameter helper,
            // which returns its first argument.
            Assert.Same(status, repaired.GetMethod("MakeLastStandDamagePrefab").Invoke(null, new[] { status }));
            Assert.Equal("SaintDE-DragonKnight", repaired.GetMethod("OnPacksLoaded").Invoke(null, null));
        }

        [Fact]
        public void SkipLogosKeepsTheFieldAndHooksReturnWhileItIsNull()
        {
            var m = NewModule("Target");
            var type = Class(m, "SkipLogos.SkipLogos");
            // A static FieldInfo field that nothing in the target assigns: Awake looks up the done
            // field and pops the result.
            var field = Field(type, "fieldStartupVideoDone", m.ImportReference(typeof(FieldInfo)), true);
            Field(type, "done", m.TypeSystem.Boolean, true);
            Method(type, "Awake", null, true, None, I(OpCodes.Ldtoken, type), I(OpCodes.Call, m.ImportReference(typeof(Type).GetMethod("GetTypeFromHandle"))),
                I(OpCodes.Ldstr, "done"), I(OpCodes.Callvirt, m.ImportReference(typeof(Type).GetMethod("GetField", new[] { typeof(string) }))), I(OpCodes.Pop), I(OpCodes.Ret));
            // Both nested patch classes call SetValue(null, true) through that FieldInfo field,
            // which is null until something stores into it.
            foreach (var name in new[] { "StartupVideo_Awake", "StartupVideo_Start" })
                Method(Class(m, name, null, type), "Patch", null, true, None, I(OpCodes.Ldsfld, field), I(OpCodes.Ldnull), I(OpCodes.Ldc_I4_1), I(OpCodes.Box, m.TypeSystem.Boolean),
                    I(OpCodes.Callvirt, m.ImportReference(typeof(FieldInfo).GetMethod("SetValue", new[] { typeof(object), typeof(object) }))), I(OpCodes.Ret));

            var assembly = Assembly.Load(Repair(m, "skiplogos-field"));
            var repaired = assembly.GetType("SkipLogos.SkipLogos");
            var patch = assembly.GetType("SkipLogos.SkipLogos+StartupVideo_Start").GetMethod("Patch");
            // Running a patch before Awake, while the field is still null, must return without
            // throwing.
            patch.Invoke(null, null);
            // After Awake the field must hold the FieldInfo of done, or the next patch call would
            // not set done to true.
            repaired.GetMethod("Awake").Invoke(null, null);
            patch.Invoke(null, null);
            Assert.Equal(true, repaired.GetField("done").GetValue(null));
        }

        [Fact]
        public void ExtendedEffectsDropsTheDuplicateRegistrationLog()
        {
            var m = NewModule("Target");
            var type = Class(m, "SideLoader_ExtendedEffects.Containers.Triggers.TriggeredEffect`1");
            // Declares the T that the `1 in the type's name counts.
            type.GenericParameters.Add(new GenericParameter("T", type));
            Method(type, "ActivateLocally", null, false, None, I(OpCodes.Call, m.ImportReference(typeof(Console).GetMethod("get_Out"))), I(OpCodes.Ldstr, "Event already registered"),
                I(OpCodes.Callvirt, m.ImportReference(typeof(TextWriter).GetMethod("WriteLine", new[] { typeof(string) }))), I(OpCodes.Ret));

            // The three logging instructions each become a nop, so the body keeps four
            // instructions and only ret does anything.
            var repaired = Find(Repair(m, "extended-event-log"), type.FullName, "ActivateLocally");
            Assert.Equal("nop nop nop ret", Codes(repaired));
        }

        [Fact]
        public void NpcLootCopiesTheKeysReusesTheTakeAndSkipsGoneCharacters()
        {
            var m = NewModule("Target");
            // Loot is a Dictionary of string to int in a static field; SL_OnPacksLoaded reads its
            // Keys and discards them.
            var loot = typeof(Dictionary<string, int>);
            var main = Class(m, "JohBenjiNPCWeapons.JohBenjiNPCWeapons");
            UsesUnityImplicit(main);
            Method(main, "SL_OnPacksLoaded", null, true, None, I(OpCodes.Ldsfld, Field(main, "Loot", m.ImportReference(loot), true)), I(OpCodes.Callvirt, m.ImportReference(loot.GetProperty("Keys").GetMethod)), I(OpCodes.Pop), I(OpCodes.Ret));
            var gameObject = Ref(m, "UnityEngine", "UnityEngine.GameObject");
            // The generic parameter has to exist before ReturnType can point at it; the reference
            // is then instantiated with ItemInteraction.
            var addComponent = new MethodReference("AddComponent", m.TypeSystem.Void, gameObject) { HasThis = true };
            addComponent.GenericParameters.Add(new GenericParameter("T", addComponent));
            addComponent.ReturnType = addComponent.GenericParameters[0];
            var addInteraction = new GenericInstanceMethod(addComponent) { GenericArguments = { Ref(m, "Assembly-CSharp", "ItemInteraction") } };
            foreach (var name in new[] { "BloodSpearPatch", "BloodSwordPatch" })
            {
                // Each PatchItem adds an ItemInteraction to the GameObject in local 0; local 1, an
                // InteractionTake, is declared but its original body never reads it.
                var patch = Method(Class(m, name), "PatchItem", null, true, None, I(OpCodes.Ldloc_0), I(OpCodes.Callvirt, addInteraction), I(OpCodes.Pop), I(OpCodes.Ret));
                Local(patch, gameObject);
                Local(patch, Ref(m, "Assembly-CSharp", "InteractionTake"));
            }
            var enumerator = m.ImportReference(typeof(System.Collections.IEnumerator));
            // Apply reads gameObject from the Character in local 0, through a Component reference,
            // and then advances the enumerator in local 1.
            var apply = Method(Class(m, "DTAppend"), "Apply", null, true, None, I(OpCodes.Ldloc_0), I(OpCodes.Callvirt, Call(Ref(m, "UnityEngine", "UnityEngine.Component"), "get_gameObject", gameObject, true)), I(OpCodes.Pop),
                I(OpCodes.Ldloc_1), I(OpCodes.Callvirt, m.ImportReference(typeof(System.Collections.IEnumerator).GetMethod("MoveNext"))), I(OpCodes.Pop), I(OpCodes.Ret));
            Local(apply, Ref(m, "Assembly-CSharp", "Character"));
            Local(apply, enumerator);

            var repaired = Repair(m, "npc-loot-iteration");
            // After the repair the second instruction is the Dictionary copy constructor, so Keys
            // is read from a copy of Loot.
            var keys = Find(repaired, main.FullName, "SL_OnPacksLoaded").Body.Instructions[1];
            Assert.Equal("System.Void System.Collections.Generic.Dictionary`2<System.String,System.Int32>::.ctor(System.Collections.Generic.IDictionary`2<!0,!1>)", ((MethodReference)keys.Operand).FullName);
            Assert.Equal("get_Keys", ((MethodReference)keys.Next.Operand).Name);
            foreach (var name in new[] { "BloodSpearPatch", "BloodSwordPatch" })
            {
                var patch = Find(repaired, name, "PatchItem");
                // The AddComponent call becomes a nop and the load switches to the InteractionTake
                // local, so the existing take is passed on in place of a new component.
                Assert.Equal("ldloc nop pop ret", Codes(patch));
                Assert.Same(patch.Body.Variables[1], patch.Body.Instructions[0].Operand);
            }
            var append = Find(repaired, "DTAppend", "Apply");
            // A test of the Character local now comes first; when it is false, brfalse jumps to
            // ldloc.1 at index 6, skipping the gameObject access but still advancing the
            // enumerator.
            Assert.Equal("ldloc call brfalse ldloc.0 callvirt pop ldloc.1 callvirt pop ret", Codes(append));
            Assert.Same(append.Body.Variables[0], append.Body.Instructions[0].Operand);
            Assert.Same(append.Body.Instructions[6], append.Body.Instructions[2].Operand);
        }

        [Fact]
        public void VendavelAfterLoadReturnsOnEachMissingValue()
        {
            var m = NewModule("Target");
            var quest = Class(m, "QuestsOfAurai.Vendavel.VendavelQuest");
            UsesUnityImplicit(quest);
            var manager = Ref(m, "Assembly-CSharp", "CharacterManager");
            var character = Ref(m, "Assembly-CSharp", "Character");
            // AfterLoad chains three lookups: the static manager instance, its world host
            // character and that character's inventory, which it discards.
            Method(quest, "AfterLoad", null, false, None, I(OpCodes.Ldsfld, new FieldReference("m_instance", manager, manager)), I(OpCodes.Callvirt, Call(manager, "GetWorldHostCharacter", character, true)),
                I(OpCodes.Callvirt, Call(character, "get_Inventory", Ref(m, "Assembly-CSharp", "CharacterInventory"), true)), I(OpCodes.Pop), I(OpCodes.Ret));

            var repaired = Find(Repair(m, "vendavel-after-load"), quest.FullName, "AfterLoad");
            // Each value is duplicated and tested before use; a failed test pops the copy and
            // returns, a passed one goes on to the next lookup; the first two tests go through
            // op_Implicit, the inventory only through brtrue on the reference.
            Assert.Equal("ldsfld dup call brtrue pop ret callvirt dup call brtrue pop ret callvirt dup brtrue pop ret pop ret", Codes(repaired));
            // Each brtrue jumps over its pop and ret, for example from index 3 to the callvirt at
            // index 6.
            Assert.All(repaired.Body.Instructions.Where(i => i.OpCode == OpCodes.Brtrue), b => Assert.Same(b.Next.Next.Next, b.Operand));
            Assert.Equal("op_Implicit", ((MethodReference)repaired.Body.Instructions[2].Operand).Name);
        }

        [Fact]
        public void OptionalOverridesSkipMissingFiles()
        {
            var m = NewModule("Target");
            var omc = Class(m, "OutwardModsCommunicator.OMC");
            // GetPlayerOverrideLocation returns the static Location field, which the test sets
            // before each run.
            var location = Method(omc, "GetPlayerOverrideLocation", m.TypeSystem.String, true, None, I(OpCodes.Ldsfld, Field(omc, "Location", m.TypeSystem.String, true)), I(OpCodes.Ret));
            // end is made first so the Brtrue_S can target it, and is appended last as the final
            // ret.
            var end = I(OpCodes.Ret);
            // Postfix copies the location into Loaded unless it is null or empty.
            var postfix = Method(Class(m, "ResourcesPrefabManager_Load", null, omc), "Postfix", null, true, None, I(OpCodes.Call, location), I(OpCodes.Stloc_0), I(OpCodes.Ldloc_0),
                I(OpCodes.Call, m.ImportReference(typeof(string).GetMethod("IsNullOrEmpty"))), I(OpCodes.Brtrue_S, end), I(OpCodes.Ldloc_0), I(OpCodes.Stsfld, Field(omc, "Loaded", m.TypeSystem.String, true)), end);
            Local(postfix, m.TypeSystem.String);

            var type = Assembly.Load(Repair(m, "communicator-optional-overrides")).GetType("OutwardModsCommunicator.OMC");
            // Sets Location, runs Postfix and returns Loaded; the static fields keep their values
            // between calls.
            Func<string, object> load = path =>
            {
                type.GetField("Location").SetValue(null, path);
                type.GetNestedType("ResourcesPrefabManager_Load").GetMethod("Postfix").Invoke(null, null);
                return type.GetField("Loaded").GetValue(null);
            };
            using (var folder = new TempFolder())
            {
                // The path is not empty, so IsNullOrEmpty alone would keep it; the null result
                // shows the repair skips a file that does not exist.
                Assert.Null(load(Path.Combine(folder.Path, "missing.json")));
                // An empty file is enough for its path to be kept.
                var file = folder.File("override.json", new byte[0]);
                Assert.Equal(file, load(file));
            }
        }
    }
}
