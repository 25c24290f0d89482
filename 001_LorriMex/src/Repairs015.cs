/*
 * Patches method bodies in a loaded module with Mono.Cecil. Each public entry point finds target
 * methods by type and member name and checks the expected instruction shape through Require. It
 * then edits instructions in place: it redirects calls to methods of types copied in by
 * TemplateInjector015, inserts guard or assignment code, or turns instructions into nops. Edits
 * that insert or redirect instructions end with AssemblyRepairs.WidenBranches on the changed body.
 */
using System;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace LorriMex
{
    public static class Repairs015
    {
        /// <summary>
        /// Forwards to AssemblyRepairs.Require so every shape check here reports through one place;
        /// the message names the IL pattern that was not found.
        /// </summary>
        static void Require(bool value, string message)
        {
            AssemblyRepairs.Require(value, message);
        }

        /// <summary>
        /// The early return on an existing Chef015 type makes a second run do nothing, and that
        /// also skips OptionalRunicImbues.
        /// </summary>
        public static void SideLoader(ModuleDefinition module)
        {
            if (module.Types.Any(t => t.FullName == "AetherialInjected.Chef015"))
                return;

            var injected = TemplateInjector015.Inject(module, "AetherialInjected.Chef015");
            var chefTexture = injected.Methods.Single(m => m.Name == "Texture");
            var create = module.Types.Single(t => t.FullName == "SideLoader.SL_SkillTree")
                .Methods.Single(m => m.Name == "CreateSchool");
            var lookup = create.Body.Instructions.Single(i =>
                i.Operand is MethodReference && ((MethodReference)i.Operand).Name == "TryGetValue");
            // ldarg_0 is pushed after the arguments TryGetValue already had on the stack, so
            // Texture gets them in their original order followed by argument 0 of CreateSchool.
            // The call instruction is changed in place rather than replaced, so branches that
            // target it still land on it.
            create.Body.GetILProcessor().InsertBefore(lookup, Instruction.Create(OpCodes.Ldarg_0));
            lookup.OpCode = OpCodes.Call;
            lookup.Operand = chefTexture;
            AssemblyRepairs.WidenBranches(create);
            OptionalRunicImbues(module);
        }

        /// <summary>
        /// Puts a guard in front of each of the two ImbueID field reads in
        /// SL_RunicBlade.ApplyToComponent. When the field is -1, the lookup is skipped, null goes
        /// into the field the lookup would have filled on local 0, and control jumps to the
        /// continuation.
        /// </summary>
        static void OptionalRunicImbues(ModuleDefinition module)
        {
            var type = module.Types.Single(t => t.FullName == "SideLoader.SL_RunicBlade");
            var method = type.Methods.Single(m => m.Name == "ApplyToComponent");
            var il = method.Body.GetILProcessor();
            var lookups = method.Body.Instructions
                .Where(i => i.Operand is FieldReference &&
                            i.OpCode == OpCodes.Ldfld &&
                            ((FieldReference)i.Operand).Name.Contains("ImbueID"))
                .ToArray();
            Require(lookups.Length == 2, "Expected both runic imbue lookups");

            foreach (var lookup in lookups)
            {
                // The lookup sequence must start two instructions earlier with a call to
                // get_Instance; the guard goes in front of that call so the whole lookup is
                // bypassed.
                var begin = lookup.Previous.Previous;
                Require(begin.OpCode == OpCodes.Call &&
                        ((MethodReference)begin.Operand).Name == "get_Instance",
                    "Unexpected runic lookup stack");
                // The first stfld at or after the field read stores the lookup result; the guard
                // reuses its field to store null.
                var assign = method.Body.Instructions
                    .SkipWhile(i => i != lookup)
                    .First(i => i.OpCode == OpCodes.Stfld);
                // The instruction two after that store must carry a branch target; the guard
                // resumes there.
                var cont = assign.Next.Next.Operand as Instruction;
                Require(cont != null, "Missing runic continuation");
                // With ImbueID 5, 5 != -1, so Bne_Un jumps to begin and the original lookup runs.
                // With -1, execution falls through, stores null through local 0 and branches to
                // cont.
                var guard = new[]
                {
                    Instruction.Create(OpCodes.Ldarg_0),
                    Instruction.Create(OpCodes.Ldfld, (FieldReference)lookup.Operand),
                    Instruction.Create(OpCodes.Ldc_I4_M1),
                    Instruction.Create(OpCodes.Bne_Un, begin),
                    Instruction.Create(OpCodes.Ldloc_0),
                    Instruction.Create(OpCodes.Ldnull),
                    Instruction.Create(OpCodes.Stfld, (FieldReference)assign.Operand),
                    Instruction.Create(OpCodes.Br, cont)
                };

                // Make the normal branch enter the inserted block.
                foreach (var instruction in method.Body.Instructions)
                    if (instruction.Operand == begin)
                        instruction.Operand = guard[0];

                // Retargeting runs before insertion, while the guard is not yet in the body. In
                // the other order, the guard's own Bne_Un to begin would be redirected to guard[0]
                // and loop.
                foreach (var instruction in guard)
                    il.InsertBefore(begin, instruction);
            }

            AssemblyRepairs.WidenBranches(method);
        }

        /// <summary>
        /// Sends status names in enchantment descriptions through the injected
        /// Viewer015.StatusName, and the message read in BuildDescriptions through Viewer015.Error.
        /// </summary>
        public static void Viewer(ModuleDefinition module)
        {
            var viewer = TemplateInjector015.Inject(module, "AetherialInjected.Viewer015");
            var status = viewer.Methods.Single(m => m.Name == "StatusName");
            int replaced = 0;
            foreach (var helperType in module.Types.Where(t =>
                         t.Name == "ItemEnchantmentInformationHelper" || t.Name == "EnchantmentInformationHelper"))
            {
                var helper = helperType.Methods.Single(m => m.Name == "GetAddStatusEffectsDescription");
                foreach (var access in helper.Body.Instructions
                             .Where(i => i.Operand is MethodReference &&
                                         ((MethodReference)i.Operand).Name == "get_StatusName")
                             .ToArray())
                {
                    // The ldfld of AddStatusEffect::Status becomes a nop, so StatusName receives
                    // the AddStatusEffect itself rather than its StatusEffect. A nop in place
                    // keeps any branch that points at that instruction valid.
                    Require(access.Previous.OpCode == OpCodes.Ldfld &&
                            ((FieldReference)access.Previous.Operand).FullName == "StatusEffect AddStatusEffect::Status",
                        "Unexpected status name access");
                    access.Previous.OpCode = OpCodes.Nop;
                    access.Previous.Operand = null;
                    access.OpCode = OpCodes.Call;
                    access.Operand = status;
                    replaced++;
                }
                AssemblyRepairs.WidenBranches(helper);
            }
            // The count is summed over both helper types, so a change in the number of accesses in
            // either one fails here.
            Require(replaced == 6, "Expected six enchantment status descriptions");

            var build = module.Types.Single(t => t.Name == "ItemEnchantmentInformationHelper")
                .Methods.Single(m => m.Name == "BuildDescriptions");
            var message = build.Body.Instructions.Single(i =>
                i.Operand is MethodReference && ((MethodReference)i.Operand).Name == "get_Message");
            // Two inserts before the same instruction keep their order, giving ldarg_1, ldarg_0,
            // call. Error receives the object whose Message was read, then argument 1, then
            // argument 0.
            build.Body.GetILProcessor().InsertBefore(message, Instruction.Create(OpCodes.Ldarg_1));
            build.Body.GetILProcessor().InsertBefore(message, Instruction.Create(OpCodes.Ldarg_0));
            message.OpCode = OpCodes.Call;
            message.Operand = viewer.Methods.Single(m => m.Name == "Error");
            AssemblyRepairs.WidenBranches(build);
        }

        /// <summary>
        /// Removes the two eager probe calls from Awake of the single type that defines
        /// TryRefreshCapturedTextureState. Loading is left to the existing
        /// PreloadRunicBladeMaterialWhenReady, whose presence is checked first.
        /// </summary>
        public static void DeferredRunicVisuals(ModuleDefinition module)
        {
            var dispatcher = module.Types.Single(t => t.Methods.Any(m => m.Name == "TryRefreshCapturedTextureState"));
            Require(dispatcher.Methods.Any(m => m.Name == "PreloadRunicBladeMaterialWhenReady"),
                "Expected existing deferred visual loader");
            var awake = dispatcher.Methods.Single(m => m.Name == "Awake");
            int removed = 0;
            foreach (var instruction in awake.Body.Instructions.Where(i =>
                         i.Operand is MethodReference &&
                         new[] { "TryRefreshCapturedTextureState", "TryRefreshRunicBladeSourceMaterial" }
                             .Contains(((MethodReference)i.Operand).Name)).ToArray())
            {
                var method = (MethodReference)instruction.Operand;
                var previous = instruction.Previous;
                // A one-parameter call must be preceded by a constant 0, which is nopped before
                // stepping back to the receiver. Every instruction becomes a nop rather than being
                // removed, so the instruction count is unchanged and branch targets still exist.
                if (method.Parameters.Count == 1)
                {
                    Require(previous.OpCode == OpCodes.Ldc_I4_0, "Unexpected eager visual argument");
                    previous.OpCode = OpCodes.Nop;
                    previous.Operand = null;
                    previous = previous.Previous;
                }
                Require(previous.OpCode == OpCodes.Ldarg_0, "Unexpected eager visual receiver");
                previous.OpCode = OpCodes.Nop;
                previous.Operand = null;
                instruction.OpCode = OpCodes.Nop;
                instruction.Operand = null;
                removed++;
            }
            Require(removed == 2, "Expected two eager visual probes");
        }

        /// <summary>
        /// Fails if the method already stores TransformName, so a second application is refused
        /// rather than adding a second assignment.
        /// </summary>
        public static void EffectName(ModuleDefinition module, string methodName)
        {
            var initializer = module.Types.Single(t => t.Name == "EffectInitializer");
            var method = initializer.Methods.Single(m => m.Name == methodName);
            var construct = method.Body.Instructions.Single(i =>
                i.OpCode == OpCodes.Newobj &&
                ((MethodReference)i.Operand).DeclaringType.FullName == "SideLoader.SL_EffectTransform");
            Require(!method.Body.Instructions.Any(i =>
                        i.OpCode == OpCodes.Stfld && ((FieldReference)i.Operand).Name == "TransformName"),
                "Effect name already supplied");
            // The field is referenced on the constructed type with the module's string type; no
            // definition is looked up.
            var field = new FieldReference("TransformName", module.TypeSystem.String,
                ((MethodReference)construct.Operand).DeclaringType);
            var il = method.Body.GetILProcessor();
            // dup keeps the new object for whatever consumed it originally, while the copy is used
            // by stfld. The stack goes obj, obj, "Normal", then back to obj.
            var dup = Instruction.Create(OpCodes.Dup);
            var name = Instruction.Create(OpCodes.Ldstr, "Normal");
            il.InsertAfter(construct, dup);
            il.InsertAfter(dup, name);
            il.InsertAfter(name, Instruction.Create(OpCodes.Stfld, field));
            AssemblyRepairs.WidenBranches(method);
        }
    }
}
