/*
 * Rewrites a compiled .NET assembly in memory with Mono.Cecil to apply one named repair, and
 * returns the rewritten bytes. Repair loads the image with a resolver over the configured
 * reference directories. It dispatches on the repair id to a routine that edits IL, either in this
 * class or in other repair classes, then writes the module back with the source's PE timestamp.
 * The local repairs find their targets through FindType and check their assumptions with Require.
 * A failed check throws before anything is written. CopyBody and WidenBranches clone method bodies
 * and lengthen short branches so that inserted instructions do not break existing jumps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;
using Mono.Collections.Generic;

namespace LorriMex
{
    public static class AssemblyRepairs
    {
        /// <summary>
        /// Extra search directories for resolving referenced assemblies. The field is static and
        /// shared by every call, so it must be set before Repair runs; when it is empty, no extra
        /// directories are added.
        /// </summary>
        public static string[] ReferenceDirectories = new string[0];
        /// <summary>
        /// Merged with ReferenceDirectories before use, so a directory listed in both is added to
        /// the resolver only once.
        /// </summary>
        public static string[] ProfileReferenceDirectories = new string[0];

        /// <summary>
        /// Returns a new image and leaves source untouched. An unrecognised repairId throws, and
        /// source must be a complete PE file because its header timestamp is read back when
        /// writing.
        /// </summary>
        public static byte[] Repair(byte[] source, string repairId)
        {
            using (DefaultAssemblyResolver resolver = new DefaultAssemblyResolver())
            using (MemoryStream input = new MemoryStream(source))
            {
                // Distinct removes exact string duplicates and keeps the first occurrence, so the
                // order of ReferenceDirectories takes priority.
                foreach (string directory in ReferenceDirectories.Concat(ProfileReferenceDirectories).Distinct())
                    resolver.AddSearchDirectory(directory);
                using (AssemblyDefinition assembly = AssemblyDefinition.ReadAssembly(input, new ReaderParameters { AssemblyResolver = resolver }))
                {
                    if (repairId == "customattributes-leech") RepairLeech(assembly.MainModule);
                    else if (repairId == "dragonknight-helper")
                    {
                        // The bridge-method check makes the repair skip the rewrite when it has
                        // already been applied. DragonIcon runs only while OnPacksLoaded still
                        // loads the literal "LastStandEffect"; Single throws if OnPacksLoaded is
                        // missing or overloaded.
                        if (!FindType(assembly.MainModule, "LastStand.LastStandEffect").Methods.Any(m => m.Name == "DraleVio_MakeStatusEffectPrefab")) RepairDragonKnight(assembly.MainModule);
                        if (FindType(assembly.MainModule, "LastStand.LastStandEffect").Methods.Single(m => m.Name == "OnPacksLoaded").Body.Instructions.Any(i => i.OpCode == OpCodes.Ldstr && (string)i.Operand == "LastStandEffect")) ExtraRepairs.DragonIcon(assembly.MainModule);
                    }
                    else if (repairId == "skiplogos-field") RepairSkipLogos(assembly.MainModule);
                    else if (repairId == "extended-event-log") ExtraRepairs.ExtendedEffects(assembly.MainModule);
                    else if (repairId == "npc-loot-iteration") ExtraRepairs.NpcLoot(assembly.MainModule);
                    else if (repairId == "sideloader-content") ExtraRepairs.SideLoader(assembly.MainModule);
                    else if (repairId == "vendavel-after-load") ExtraRepairs.VendavelAfterLoad(assembly.MainModule);
                    else if (repairId == "communicator-optional-overrides") ExtraRepairs.OptionalOverrides(assembly.MainModule);
                    else if (repairId == "enchantments-viewer-descriptions") Repairs015.Viewer(assembly.MainModule);
                    else if (repairId.StartsWith("deferred-runic-")) Repairs015.DeferredRunicVisuals(assembly.MainModule);
                    else if (repairId == "crusader-effect-name") Repairs015.EffectName(assembly.MainModule, "MakeOnConsecrationAllyPrefab");
                    else if (repairId == "relic-effect-name") Repairs015.EffectName(assembly.MainModule, "MakeCurseOfVulnrability");
                    else if (repairId == "martial-owner") Repairs016.MartialOwner(assembly.MainModule);
                    else if (repairId == "banker-collision")
                    {
                        // Only top-level types are checked for the injected bank type.
                        // BankDialogue runs whether or not Bank was applied.
                        if (!assembly.MainModule.Types.Any(t => t.FullName == "AetherialInjected.Bank016")) Repairs016.Bank(assembly.MainModule);
                        Repairs021.BankDialogue(assembly.MainModule);
                    }
                    else if (repairId == "banker-town-only") Repairs021.BankPlacement(assembly.MainModule);
                    else if (repairId == "shared-recipes-join") SharedRecipeSyncRepair.Apply(assembly.MainModule);
                    else if (repairId == "flame-anor-tag") Repairs016.FlameTag(assembly.MainModule);
                    else if (repairId == "base-damage-preview") Repairs019.BaseDamage(assembly.MainModule);
                    else if (repairId == "champions-vigil-effect") Repairs020.ChampionsVigil(assembly.MainModule);
                    else if (repairId == "shinobi-cooldown-owner") Repairs022.ShinobiCooldownOwner(assembly.MainModule);
                    else throw new InvalidOperationException("Unknown assembly repair: " + repairId);
                    using (MemoryStream output = new MemoryStream())
                    {
                        // Offset 60 (0x3C) of the DOS header holds the file offset of the PE
                        // signature. Eight bytes further on, past the 4-byte signature, Machine
                        // and NumberOfSections, sits the COFF TimeDateStamp. For example, if
                        // offset 60 holds 0x80, the timestamp is read at 0x88 and written
                        // unchanged.
                        assembly.Write(output, new WriterParameters { Timestamp = BitConverter.ToUInt32(source, BitConverter.ToInt32(source, 60) + 8) });
                        return output.ToArray();
                    }
                }
            }
        }

        /// <summary>
        /// Searches nested types as well, so nested names use Cecil's slash form, such as
        /// "Outer/Inner". Zero matches throw, and so do several.
        /// </summary>
        static TypeDefinition FindType(ModuleDefinition module, string name)
        {
            TypeDefinition[] types = AllTypes(module.Types).Where(t => t.FullName == name).ToArray();
            Require(types.Length == 1, "Expected one type: " + name);
            return types[0];
        }

        /// <summary>
        /// Used throughout as a shape check: any mismatch aborts the whole repair with the given
        /// message.
        /// </summary>
        public static void Require(bool condition, string message)
        {
            if (!condition) throw new InvalidOperationException(message);
        }

        /// <summary>
        /// Short branch forms carry a signed one-byte offset (-128..127). Inserting instructions
        /// can push a target out of that range, so the listed short forms are switched to their
        /// four-byte equivalents while their targets stay the same.
        /// </summary>
        public static void WidenBranches(MethodDefinition method)
        {
            foreach (Instruction instruction in method.Body.Instructions)
            {
                switch (instruction.OpCode.Code)
                {
                    case Code.Br_S: instruction.OpCode = OpCodes.Br; break;
                    case Code.Brtrue_S: instruction.OpCode = OpCodes.Brtrue; break;
                    case Code.Brfalse_S: instruction.OpCode = OpCodes.Brfalse; break;
                    case Code.Beq_S: instruction.OpCode = OpCodes.Beq; break;
                    case Code.Bne_Un_S: instruction.OpCode = OpCodes.Bne_Un; break;
                    case Code.Bge_S: instruction.OpCode = OpCodes.Bge; break;
                    case Code.Bge_Un_S: instruction.OpCode = OpCodes.Bge_Un; break;
                    case Code.Bgt_S: instruction.OpCode = OpCodes.Bgt; break;
                    case Code.Bgt_Un_S: instruction.OpCode = OpCodes.Bgt_Un; break;
                    case Code.Ble_S: instruction.OpCode = OpCodes.Ble; break;
                    case Code.Ble_Un_S: instruction.OpCode = OpCodes.Ble_Un; break;
                    case Code.Blt_S: instruction.OpCode = OpCodes.Blt; break;
                    case Code.Blt_Un_S: instruction.OpCode = OpCodes.Blt_Un; break;
                    case Code.Leave_S: instruction.OpCode = OpCodes.Leave; break;
                }
            }
        }

        /// <summary>
        /// Replaces to's body with a copy of from's. Locals and instructions are fresh objects,
        /// while every other operand is shared by reference.
        /// </summary>
        static void CopyBody(MethodDefinition from, MethodDefinition to)
        {
            // Exception handlers point at instructions that this routine does not remap, so
            // templates that have them are rejected.
            Require(from.Body.ExceptionHandlers.Count == 0, "Unexpected exception handler in template.");
            MethodBody body = new MethodBody(to);
            to.Body = body;
            body.InitLocals = from.Body.InitLocals;
            // Raised to at least 8 because callers insert extra code that needs stack room.
            body.MaxStackSize = Math.Max(from.Body.MaxStackSize, 8);
            Dictionary<VariableDefinition, VariableDefinition> variables = new Dictionary<VariableDefinition, VariableDefinition>();
            foreach (VariableDefinition variable in from.Body.Variables)
            {
                VariableDefinition copy = new VariableDefinition(variable.VariableType);
                variables.Add(variable, copy);
                body.Variables.Add(copy);
            }
            Dictionary<Instruction, Instruction> instructions = new Dictionary<Instruction, Instruction>();
            // First pass: create one placeholder per instruction, so that branches to later
            // instructions can be resolved in the second pass.
            foreach (Instruction instruction in from.Body.Instructions)
            {
                Instruction copy = Instruction.Create(OpCodes.Nop);
                copy.OpCode = instruction.OpCode;
                instructions.Add(instruction, copy);
                body.Instructions.Add(copy);
            }
            foreach (Instruction instruction in from.Body.Instructions)
            {
                object operand = instruction.Operand;
                // Switch tables are arrays of targets and are remapped element by element.
                if (operand is Instruction) operand = instructions[(Instruction)operand];
                else if (operand is Instruction[]) operand = ((Instruction[])operand).Select(i => instructions[i]).ToArray();
                else if (operand is VariableDefinition) operand = variables[(VariableDefinition)operand];
                else if (operand is ParameterDefinition) operand = to.Parameters[((ParameterDefinition)operand).Index];
                instructions[instruction].Operand = operand;
            }
            // Widening happens here, before any caller inserts code, so original short jumps that
            // span inserted code remain valid.
            WidenBranches(to);
        }

        /// <summary>
        /// Adds a leech event and a DoLeech variant that knows the hit target. DoLeech's body is
        /// cloned into a bridge with an extra enemy parameter, and the event is raised after each
        /// recovery call in the bridge. DoLeech is then reduced to forwarding with a null enemy,
        /// and the hit hook is redirected to pass its Character.
        /// </summary>
        static void RepairLeech(ModuleDefinition module)
        {
            TypeDefinition attributes = FindType(module, "CustomAttributes.CustomAttributesBase");
            TypeDefinition component = FindType(module, "CustomAttributes.CustomAttributeComponent");
            TypeDefinition hook = FindType(module, "CustomAttributes.CustomAttributeManager/Character_ReceiveHit");
            FieldDefinition critField = attributes.Fields.Single(f => f.Name == "OnCharacterCritEvent");
            FieldDefinition instanceField = attributes.Fields.Single(f => f.Name == "Instance");
            // Throws if the event already exists, so running this repair a second time fails
            // instead of duplicating members.
            Require(!attributes.Fields.Any(f => f.Name == "OnCharacterLeechEvent"), "Leech event already exists.");
            GenericInstanceType eventType = critField.FieldType as GenericInstanceType;
            // The new event reuses the crit event's generic type. Its third argument carries the
            // amount, and its second argument gives the enemy parameter's type.
            Require(eventType != null && eventType.GenericArguments.Count == 3 && eventType.GenericArguments[2].FullName == "System.Single", "Unexpected event signature.");
            FieldDefinition leechField = new FieldDefinition("OnCharacterLeechEvent", FieldAttributes.Public, eventType);
            attributes.Fields.Add(leechField);

            MethodDefinition doLeech = component.Methods.Single(m => m.Name == "DoLeech" && m.Parameters.Count == 1);
            Require(doLeech.Parameters[0].ParameterType.FullName == "System.Single", "Unexpected DoLeech signature.");
            MethodDefinition bridge = new MethodDefinition("DraleVio_DoLeechWithTarget", doLeech.Attributes, doLeech.ReturnType);
            bridge.Parameters.Add(new ParameterDefinition("totalDamage", ParameterAttributes.None, module.TypeSystem.Single));
            bridge.Parameters.Add(new ParameterDefinition("enemy", ParameterAttributes.None, eventType.GenericArguments[1]));
            component.Methods.Add(bridge);
            CopyBody(doLeech, bridge);
            // Local 1 is taken to be the leech amount that the inserted code reads.
            Require(bridge.Body.Variables.Count == 4 && bridge.Body.Variables[1].VariableType.FullName == "System.Single", "Leech amount local changed.");
            MethodDefinition getParent = component.Methods.Single(m => m.Name == "get_parentPlayer");
            MethodDefinition prefix = hook.Methods.Single(m => m.Name == "Prefix");
            // An existing Invoke reference from the hook is reused so that the call carries the
            // right generic instantiation.
            MethodReference[] invocations = prefix.Body.Instructions.Select(i => i.Operand as MethodReference).Where(m => m != null && m.Name == "Invoke" && m.DeclaringType.FullName == eventType.FullName).ToArray();
            Require(invocations.Length > 0, "Cannot reuse event Invoke signature.");
            Instruction[] recoverCalls = bridge.Body.Instructions.Where(i => { MethodReference m = i.Operand as MethodReference; return m != null && m.DeclaringType.FullName == "CharacterStats" && (m.Name == "AffectStamina" || m.Name == "RestaureMana"); }).ToArray();
            Require(recoverCalls.Length == 2, "Expected two leech recovery branches.");
            ILProcessor il = bridge.Body.GetILProcessor();
            foreach (Instruction callInstruction in recoverCalls)
            {
                // Branch targets are created before the sequence so that forward branches can
                // point at them.
                Instruction end = Instruction.Create(OpCodes.Nop), loadEvent = Instruction.Create(OpCodes.Ldfld, leechField), invoke = Instruction.Create(OpCodes.Ldarg_0);
                // If amount <= 0 (ble_un also skips NaN), jump to end. Otherwise load the static
                // Instance and skip if it is null, then load its leech field and skip if that is
                // null. Each skip pops what it tested, so every path reaches end at the same
                // depth. Finally call Invoke(parentPlayer, enemy from arg 2, amount).
                Instruction[] sequence = new Instruction[]
                {
                    Instruction.Create(OpCodes.Ldloc, bridge.Body.Variables[1]), Instruction.Create(OpCodes.Ldc_R4, 0.0f), Instruction.Create(OpCodes.Ble_Un, end),
                    Instruction.Create(OpCodes.Ldsfld, instanceField), Instruction.Create(OpCodes.Dup), Instruction.Create(OpCodes.Brtrue, loadEvent), Instruction.Create(OpCodes.Pop), Instruction.Create(OpCodes.Br, end),
                    loadEvent, Instruction.Create(OpCodes.Dup), Instruction.Create(OpCodes.Brtrue, invoke), Instruction.Create(OpCodes.Pop), Instruction.Create(OpCodes.Br, end),
                    invoke, Instruction.Create(OpCodes.Call, getParent), Instruction.Create(OpCodes.Ldarg_2), Instruction.Create(OpCodes.Ldloc, bridge.Body.Variables[1]), Instruction.Create(OpCodes.Callvirt, invocations[0]), end
                };
                Instruction insertionPoint = callInstruction;
                // Each sequence is inserted right after its recovery call, keeping its own order.
                foreach (Instruction instruction in sequence) { il.InsertAfter(insertionPoint, instruction); insertionPoint = instruction; }
            }
            // Existing callers of DoLeech keep working; they reach the bridge with a null enemy,
            // which only affects the event's second argument.
            doLeech.Body = new MethodBody(doLeech);
            ILProcessor bodyIl = doLeech.Body.GetILProcessor();
            bodyIl.Emit(OpCodes.Ldarg_0); bodyIl.Emit(OpCodes.Ldarg_1); bodyIl.Emit(OpCodes.Ldnull); bodyIl.Emit(OpCodes.Call, bridge); bodyIl.Emit(OpCodes.Ret);

            Instruction[] leechCalls = prefix.Body.Instructions.Where(i => { MethodReference m = i.Operand as MethodReference; return m != null && m.FullName == doLeech.FullName; }).ToArray();
            Require(leechCalls.Length == 1 && prefix.Parameters[0].ParameterType.FullName == "Character", "Expected one player-hit leech call.");
            // Pushing the hook's first parameter makes it the bridge's third argument, after the
            // component and the damage already on the stack.
            prefix.Body.GetILProcessor().InsertBefore(leechCalls[0], Instruction.Create(OpCodes.Ldarg, prefix.Parameters[0]));
            leechCalls[0].Operand = bridge;
            // One instruction was inserted, so short branches in the hook may now be out of range.
            WidenBranches(prefix);
        }

        /// <summary>
        /// Redirects the single MakeStatusEffectPrefab call in MakeLastStandDamagePrefab to a
        /// static bridge. At run time the bridge picks whichever helper signature exists by
        /// reflection.
        /// </summary>
        static void RepairDragonKnight(ModuleDefinition module)
        {
            TypeDefinition type = FindType(module, "LastStand.LastStandEffect");
            MethodDefinition original = type.Methods.Single(m => m.Name == "MakeLastStandDamagePrefab");
            Instruction helperCall = original.Body.Instructions.Single(i => i.Operand is MethodReference && ((MethodReference)i.Operand).Name == "MakeStatusEffectPrefab");
            MethodReference helper = (MethodReference)helperCall.Operand;
            // The bridge copies exactly these 13 parameter types, so the original call's arguments
            // fit it unchanged.
            Require(helper.Parameters.Count == 13 && helper.ReturnType.FullName == "StatusEffect", "Unexpected helper call.");
            MethodDefinition bridge = new MethodDefinition("DraleVio_MakeStatusEffectPrefab", MethodAttributes.Private | MethodAttributes.Static, helper.ReturnType);
            foreach (ParameterDefinition p in helper.Parameters) bridge.Parameters.Add(new ParameterDefinition(p.Name, ParameterAttributes.None, p.ParameterType));
            type.Methods.Add(bridge);
            bridge.Body.InitLocals = true;
            VariableDefinition info = new VariableDefinition(module.ImportReference(typeof(System.Reflection.MethodInfo)));
            bridge.Body.Variables.Add(info);
            ILProcessor il = bridge.Body.GetILProcessor();
            Instruction newSignature = Instruction.Create(OpCodes.Nop), invoke = Instruction.Create(OpCodes.Nop);
            // First tries the signature with one extra trailing string parameter. If that lookup
            // returns null, control jumps to newSignature and tries the 13-parameter form.
            EmitFindHelper(module, il, helper, true); il.Emit(OpCodes.Stloc, info);
            il.Emit(OpCodes.Ldloc, info); il.Emit(OpCodes.Brfalse, newSignature); EmitInvokeHelper(module, il, bridge, info, true);
            il.Append(newSignature); EmitFindHelper(module, il, helper, false); il.Emit(OpCodes.Stloc, info);
            il.Emit(OpCodes.Ldloc, info); il.Emit(OpCodes.Brfalse, invoke); EmitInvokeHelper(module, il, bridge, info, false);
            il.Append(invoke);
            // Reached only when both lookups return null.
            il.Emit(OpCodes.Ldstr, "DraleVio: TinyHelper exposes neither supported status-effect factory signature.");
            il.Emit(OpCodes.Newobj, module.ImportReference(typeof(MissingMethodException).GetConstructor(new Type[] { typeof(string) })));
            il.Emit(OpCodes.Throw);
            helperCall.Operand = bridge;
        }

        /// <summary>
        /// Emits code that leaves the MethodInfo from Type.GetMethod(name, types) on the stack,
        /// which is null when there is no match. With 13 parameters and newSignature set, the array
        /// has 14 entries and the last one is typeof(string).
        /// </summary>
        static void EmitFindHelper(ModuleDefinition module, ILProcessor il, MethodReference original, bool newSignature)
        {
            MethodReference getTypeFromHandle = module.ImportReference(typeof(Type).GetMethod("GetTypeFromHandle"));
            il.Emit(OpCodes.Ldtoken, original.DeclaringType);
            il.Emit(OpCodes.Call, getTypeFromHandle); il.Emit(OpCodes.Ldstr, "MakeStatusEffectPrefab");
            il.Emit(OpCodes.Ldc_I4, original.Parameters.Count + (newSignature ? 1 : 0)); il.Emit(OpCodes.Newarr, module.ImportReference(typeof(Type)));
            for (int i = 0; i < original.Parameters.Count + (newSignature ? 1 : 0); i++)
            {
                il.Emit(OpCodes.Dup); il.Emit(OpCodes.Ldc_I4, i);
                il.Emit(OpCodes.Ldtoken, i < original.Parameters.Count ? original.Parameters[i].ParameterType : module.TypeSystem.String);
                il.Emit(OpCodes.Call, getTypeFromHandle); il.Emit(OpCodes.Stelem_Ref);
            }
            il.Emit(OpCodes.Callvirt, module.ImportReference(typeof(Type).GetMethod("GetMethod", new Type[] { typeof(string), typeof(Type[]) })));
        }

        /// <summary>
        /// Emits a reflective static call (null target) and returns its result. With newSignature
        /// set, the argument array has one more slot than the bridge has parameters; slot 13 is
        /// never filled and stays null for the extra string.
        /// </summary>
        static void EmitInvokeHelper(ModuleDefinition module, ILProcessor il, MethodDefinition bridge, VariableDefinition info, bool newSignature)
        {
            il.Emit(OpCodes.Ldloc, info); il.Emit(OpCodes.Ldnull);
            il.Emit(OpCodes.Ldc_I4, bridge.Parameters.Count + (newSignature ? 1 : 0)); il.Emit(OpCodes.Newarr, module.TypeSystem.Object);
            for (int i = 0; i < bridge.Parameters.Count; i++)
            {
                ParameterDefinition p = bridge.Parameters[i];
                il.Emit(OpCodes.Dup); il.Emit(OpCodes.Ldc_I4, i); il.Emit(OpCodes.Ldarg, p);
                // Object-array slots need references, so value-type arguments are boxed.
                if (p.ParameterType.IsValueType) il.Emit(OpCodes.Box, p.ParameterType);
                il.Emit(OpCodes.Stelem_Ref);
            }
            il.Emit(OpCodes.Callvirt, module.ImportReference(typeof(System.Reflection.MethodBase).GetMethod("Invoke", new Type[] { typeof(object), typeof(object[]) })));
            // Invoke returns object, so the result is cast back to the bridge's return type before
            // returning.
            il.Emit(OpCodes.Castclass, bridge.ReturnType);
            il.Emit(OpCodes.Ret);
        }

        /// <summary>
        /// Makes Awake keep the value returned by its GetField call in the static field instead of
        /// discarding it. Both startup patches then return early when that field is null.
        /// </summary>
        static void RepairSkipLogos(ModuleDefinition module)
        {
            TypeDefinition bypass = FindType(module, "SkipLogos.SkipLogos");
            FieldDefinition field = bypass.Fields.Single(f => f.Name == "fieldStartupVideoDone");
            MethodDefinition awake = bypass.Methods.Single(m => m.Name == "Awake");
            // The only pop that directly follows a GetField call is turned into a store, so the
            // stack depth does not change.
            Instruction setter = awake.Body.Instructions.Single(i => i.OpCode.Code == Code.Pop && i.Previous.Operand is MethodReference && ((MethodReference)i.Previous.Operand).Name == "GetField");
            setter.OpCode = OpCodes.Stsfld; setter.Operand = field;
            // Each of the two nested hook types must expose exactly one Patch method.
            MethodDefinition[] hooks = bypass.NestedTypes.Where(t => t.Name == "StartupVideo_Awake" || t.Name == "StartupVideo_Start").Select(t => t.Methods.Single(m => m.Name == "Patch")).ToArray();
            Require(hooks.Length == 2, "Expected two startup hooks.");
            foreach (MethodDefinition hook in hooks)
            {
                Collection<Instruction> instructions = hook.Body.Instructions;
                Instruction load = instructions.Single(i => i.OpCode.Code == Code.Ldsfld && ((FieldReference)i.Operand).Name == field.Name);
                ILProcessor il = hook.Body.GetILProcessor();
                Instruction first = load.Next, insert = load;
                // Inserted after the load: duplicate the value, continue at the original next
                // instruction if it is non-null, otherwise pop it and return.
                foreach (Instruction instruction in new Instruction[] { Instruction.Create(OpCodes.Dup), Instruction.Create(OpCodes.Brtrue, first), Instruction.Create(OpCodes.Pop), Instruction.Create(OpCodes.Ret) })
                { il.InsertAfter(insert, instruction); insert = instruction; }
                // Inserted instructions may push existing short branches out of range.
                WidenBranches(hook);
            }
        }

        /// <summary>
        /// Lazy depth-first walk that yields each type before its nested types, at any depth.
        /// </summary>
        static IEnumerable<TypeDefinition> AllTypes(IEnumerable<TypeDefinition> types)
        {
            foreach (TypeDefinition type in types)
            {
                yield return type;
                foreach (TypeDefinition nested in AllTypes(type.NestedTypes)) yield return nested;
            }
        }
    }
}
