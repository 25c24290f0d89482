/*
 * Edits the IL of other assemblies already loaded as Cecil modules. Each public method finds one
 * type and method by full name and locates a specific instruction pattern. Where the pattern is
 * checked with Require, an unexpected shape stops with a message. The method then retargets
 * operands, swaps opcodes, or inserts guard instructions, and calls AssemblyRepairs.WidenBranches
 * on the edited method after inserting or changing branches. SideLoader copies a Support type from
 * an embedded template assembly into the target once, redirects several calls to its methods, then
 * runs the shared follow-up edits; when Support is already present it runs only the follow-up
 * edits.
 */
using Mono.Cecil;
using Mono.Cecil.Cil;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;

namespace LorriMex
{
    public static class ExtraRepairs
    {
        /// <summary>
        /// Forwards to AssemblyRepairs.Require with a condition describing the expected IL shape
        /// and the message to report when that condition is false.
        /// </summary>
        static void Require(bool ok, string message) => AssemblyRepairs.Require(ok, message);

        /// <summary>
        /// Inserts a guard after each instruction in VendavelQuest.AfterLoad that yields a value
        /// which may be null or a destroyed Unity object, so the method returns early instead of
        /// using that value.
        /// </summary>
        public static void VendavelAfterLoad(ModuleDefinition module)
        {
            // Single throws when the type or method is missing or appears more than once, so the
            // edit runs only on the exact expected shape.
            var method = module.Types.Single(t => t.FullName == "QuestsOfAurai.Vendavel.VendavelQuest").Methods.Single(m => m.Name == "AfterLoad");
            // Reuses the module's existing reference to UnityEngine.Object's implicit bool
            // conversion instead of importing one; First throws if the module never references it.
            var objectImplicit = module.GetMemberReferences().OfType<MethodReference>().First(m => m.DeclaringType.FullName == "UnityEngine.Object" && m.Name == "op_Implicit");
            // Enumerating a snapshot lets instructions be inserted into the live collection during
            // the loop, and the newly inserted guard instructions are never themselves inspected.
            var instructions = method.Body.Instructions.ToArray();
            foreach (var instruction in instructions)
            {
                var operand = instruction.Operand as MethodReference;
                bool isUnityObject = false;
                bool checkResult = false;
                // CharacterManager static fields, GetWorldHostCharacter, GetComponent and isinst
                // Quest results get the Unity bool conversion; get_Inventory and
                // get_QuestKnowledge results are only tested as plain references by brtrue.
                if (instruction.OpCode == OpCodes.Ldsfld && ((FieldReference)instruction.Operand).DeclaringType.Name == "CharacterManager") { checkResult = true; isUnityObject = true; }
                if (operand != null && (operand.Name == "GetWorldHostCharacter" || operand.Name == "GetComponent")) { checkResult = true; isUnityObject = true; }
                if (operand != null && (operand.Name == "get_Inventory" || operand.Name == "get_QuestKnowledge")) { checkResult = true; }
                if (instruction.OpCode == OpCodes.Isinst && ((TypeReference)instruction.Operand).Name == "Quest") { checkResult = true; isUnityObject = true; }
                if (!checkResult) continue;
                // The original next instruction is the target when the value passes, so execution
                // continues exactly as before the guard.
                var skip = instruction.Next;
                var il = method.Body.GetILProcessor();
                var last = instruction;
                // Example after a GetComponent call with stack [c]: dup gives [c, c], op_Implicit
                // gives [c, bool], brtrue jumps to skip with [c]; otherwise pop empties the stack
                // and ret leaves AfterLoad.
                var added = new List<Instruction> { Instruction.Create(OpCodes.Dup) };
                if (isUnityObject) added.Add(Instruction.Create(OpCodes.Call, objectImplicit));
                added.Add(Instruction.Create(OpCodes.Brtrue, skip));
                added.Add(Instruction.Create(OpCodes.Pop));
                added.Add(Instruction.Create(OpCodes.Ret));
                // Each instruction is inserted after the previously inserted one so the sequence
                // keeps list order; repeated InsertAfter on the original instruction would reverse
                // it.
                foreach (var inserted in added)
                {
                    il.InsertAfter(last, inserted);
                    last = inserted;
                }
            }
            AssemblyRepairs.WidenBranches(method);
        }

        /// <summary>
        /// Makes the OMC ResourcesPrefabManager_Load postfix test whether the override location
        /// exists as a file, not just whether the string is empty.
        /// </summary>
        public static void OptionalOverrides(ModuleDefinition module)
        {
            var type = module.Types.Single(t => t.FullName == "OutwardModsCommunicator.OMC");
            var method = type.NestedTypes.Single(t => t.Name == "ResourcesPrefabManager_Load").Methods.Single(m => m.Name == "Postfix");
            var call = method.Body.Instructions.Single(i => i.Operand is MethodReference && ((MethodReference)i.Operand).Name == "GetPlayerOverrideLocation");
            // The third instruction after the GetPlayerOverrideLocation call must be IsNullOrEmpty
            // followed by brtrue.s; Require stops otherwise.
            var branch = call.Next.Next.Next;
            Require(branch.Operand is MethodReference && ((MethodReference)branch.Operand).Name == "IsNullOrEmpty" && branch.Next.OpCode == OpCodes.Brtrue_S, "Unexpected optional override check");
            // File.Exists returns false for null or empty strings, so with the branch inverted
            // below the jump still happens for an empty path and now also for a path naming no
            // existing file.
            branch.Operand = module.ImportReference(typeof(File).GetMethod("Exists", new Type[] { typeof(string) }));
            // The long brfalse form replaces brtrue.s; the branch target instruction is unchanged.
            branch.Next.OpCode = OpCodes.Brfalse;
            AssemblyRepairs.WidenBranches(method);
        }

        /// <summary>
        /// Replaces the one "LastStandEffect" string literal in LastStandEffect.OnPacksLoaded with
        /// another literal; Single requires exactly one occurrence.
        /// </summary>
        public static void DragonIcon(ModuleDefinition module)
        {
            var type = module.Types.Single(t => t.FullName == "LastStand.LastStandEffect");
            var method = type.Methods.Single(m => m.Name == "OnPacksLoaded");
            var effectName = method.Body.Instructions.Single(i => i.OpCode == OpCodes.Ldstr && (string)i.Operand == "LastStandEffect");
            effectName.Operand = "SaintDE-DragonKnight";
        }

        public static void ExtendedEffects(ModuleDefinition module)
        {
            var type = module.Types.Single(t => t.FullName == "SideLoader_ExtendedEffects.Containers.Triggers.TriggeredEffect`1");
            var method = type.Methods.Single(m => m.Name == "ActivateLocally");
            // Single requires the "Event already registered" literal to appear exactly once in
            // ActivateLocally.
            var check = method.Body.Instructions.Single(i => i.OpCode == OpCodes.Ldstr && (string)i.Operand == "Event already registered");
            Require(check.Previous.OpCode == OpCodes.Call && check.Next.OpCode == OpCodes.Callvirt, "Unexpected duplicate-registration branch");
            // The call, string load and callvirt become operandless nops in place rather than
            // being removed, so any branch or handler that points at one of these instruction
            // objects still resolves.
            foreach (var removed in new[] { check.Previous, check, check.Next }) { removed.OpCode = OpCodes.Nop; removed.Operand = null; }
        }

        /// <summary>
        /// Applies three edits to JohBenjiNPCWeapons: enumerates a copy of a loot dictionary's
        /// keys, redirects the blood weapon patches to an existing InteractionTake local, and
        /// guards DTAppend.Apply against an unusable Character.
        /// </summary>
        public static void NpcLoot(ModuleDefinition module)
        {
            var type = module.Types.Single(t => t.FullName == "JohBenjiNPCWeapons.JohBenjiNPCWeapons");
            var method = type.Methods.Single(m => m.Name == "SL_OnPacksLoaded");
            var keys = method.Body.Instructions.Single(i => i.Operand is MethodReference && ((MethodReference)i.Operand).Name == "get_Keys");
            var declaring = ((MethodReference)keys.Operand).DeclaringType;
            Require(declaring is GenericInstanceType && declaring.Name.StartsWith("Dictionary`"), "Unexpected loot dictionary type");
            // Reflection picks Dictionary's single-parameter constructor taking IDictionary<TKey,
            // TValue>; after import its declaring type is set to the closed dictionary type from
            // the IL so newobj creates the same instantiation.
            var constructor = typeof(Dictionary<,>).GetConstructors().Single(c => c.GetParameters().Length == 1 && c.GetParameters()[0].ParameterType.Name == "IDictionary`2");
            var dictionaryCtor = module.ImportReference(constructor);
            dictionaryCtor.DeclaringType = declaring;
            // A newobj before get_Keys copies the dictionary on the stack, so Keys is read from
            // the copy; the Previous check stops a second run from inserting another copy.
            if (keys.Previous.OpCode != OpCodes.Newobj) method.Body.GetILProcessor().InsertBefore(keys, Instruction.Create(OpCodes.Newobj, dictionaryCtor));
            AssemblyRepairs.WidenBranches(method);

            foreach (var name in new[] { "BloodSpearPatch", "BloodSwordPatch" })
            {
                var sicknessPatch = module.Types.Single(t => t.Name == name).Methods.Single(m => m.Name == "PatchItem");
                // Locates the AddComponent<ItemInteraction> call; Single throws if it is missing
                // or repeated in PatchItem.
                var componentRequest = sicknessPatch.Body.Instructions.Single(i => i.Operand is GenericInstanceMethod generic && generic.Name == "AddComponent" && generic.GenericArguments[0].Name == "ItemInteraction");
                var receiver = sicknessPatch.Body.Variables.Single(v => v.VariableType.Name == "InteractionTake");
                Require(componentRequest.Previous.OpCode == OpCodes.Ldloc_0, "Unexpected blood weapon interaction receiver");
                // Before: ldloc.0 pushes the receiver and AddComponent replaces it with the new
                // component. After: ldloc pushes the InteractionTake local and the nop leaves it,
                // so stack depth is unchanged and later code uses the existing local.
                componentRequest.Previous.OpCode = OpCodes.Ldloc;
                componentRequest.Previous.Operand = receiver;
                componentRequest.OpCode = OpCodes.Nop;
                componentRequest.Operand = null;
            }

            var color = module.Types.Single(t => t.Name == "DTAppend").Methods.Single(m => m.Name == "Apply");
            var local = color.Body.Variables.Single(v => v.VariableType.FullName == "Character");
            var gameObject = color.Body.Instructions.First(i => i.Operand is MethodReference && ((MethodReference)i.Operand).Name == "get_gameObject");
            // The instruction just before the last MoveNext call is the jump target, so a failed
            // check skips ahead to it.
            var moveNext = color.Body.Instructions.Last(i => i.Operand is MethodReference && ((MethodReference)i.Operand).Name == "MoveNext");
            var skip = moveNext.Previous;
            var objectConversion = module.GetMemberReferences().OfType<MethodReference>().First(m => m.DeclaringType.FullName == "UnityEngine.Object" && m.Name == "op_Implicit");
            var gameObjectReceiver = gameObject.Previous;
            var il = color.Body.GetILProcessor();
            // Each insert goes directly before the receiver load, so the three instructions end up
            // as ldloc, op_Implicit, brfalse in that order: a null or destroyed Character jumps
            // past the gameObject access.
            il.InsertBefore(gameObjectReceiver, Instruction.Create(OpCodes.Ldloc, local));
            il.InsertBefore(gameObjectReceiver, Instruction.Create(OpCodes.Call, objectConversion));
            il.InsertBefore(gameObjectReceiver, Instruction.Create(OpCodes.Brfalse, skip));
            AssemblyRepairs.WidenBranches(color);
        }

        /// <summary>
        /// Copies AetherialInjected.Support out of the embedded InjectionTemplate.dll into the
        /// target module. It creates the type, its fields and method signatures first, copies the
        /// method bodies in a second pass, and finally repoints every type scope from the template
        /// to the target or its existing references.
        /// </summary>
        static TypeDefinition InjectSupport(ModuleDefinition target)
        {
            // Maps each type full name to the scope the target already uses for it; GroupBy keeps
            // the first scope when the same name is referenced more than once.
            var known = target.GetTypeReferences().GroupBy(t => t.FullName).ToDictionary(g => g.Key, g => g.First().Scope);
            // The target's own types, nested ones included, map to the target itself and override
            // any reference scope recorded above.
            foreach (var type in Types(target.Types)) known[type.FullName] = target;

            using (var asset = typeof(ExtraRepairs).Assembly.GetManifestResourceStream("InjectionTemplate.dll"))
            using (var donor = AssemblyDefinition.ReadAssembly(asset))
            {
                var source = donor.MainModule.Types.Single(t => t.FullName == "AetherialInjected.Support");
                // The copied type always derives from Object, whatever the template's base type
                // is.
                var support = new TypeDefinition(source.Namespace, source.Name, source.Attributes, target.TypeSystem.Object);
                target.Types.Add(support);
                known[support.FullName] = target;

                // Only the name, attributes and imported type of each field are carried over.
                foreach (var field in source.Fields) support.Fields.Add(new FieldDefinition(field.Name, field.Attributes, target.ImportReference(field.FieldType)));
                foreach (var method in source.Methods)
                {
                    var copy = new MethodDefinition(method.Name, method.Attributes, target.ImportReference(method.ReturnType));
                    foreach (var parameter in method.Parameters) copy.Parameters.Add(new ParameterDefinition(parameter.Name, parameter.Attributes, target.ImportReference(parameter.ParameterType)));
                    support.Methods.Add(copy);
                }
                foreach (var oldMethod in source.Methods)
                {
                    // Methods are matched by name, so a template with overloaded methods makes
                    // Single throw.
                    var method = support.Methods.Single(x => x.Name == oldMethod.Name);
                    method.Body = new Mono.Cecil.Cil.MethodBody(method) { InitLocals = oldMethod.Body.InitLocals, MaxStackSize = oldMethod.Body.MaxStackSize };
                    var variables = new Dictionary<VariableDefinition, VariableDefinition>();
                    foreach (var variable in oldMethod.Body.Variables)
                    {
                        var copy = new VariableDefinition(target.ImportReference(variable.VariableType));
                        variables[variable] = copy;
                        method.Body.Variables.Add(copy);
                    }
                    var ins = new Dictionary<Instruction, Instruction>();
                    // The first pass creates one placeholder per instruction so branch operands
                    // can point forward to instructions not yet filled in.
                    foreach (var old in oldMethod.Body.Instructions)
                    {
                        var copy = Instruction.Create(OpCodes.Nop);
                        copy.OpCode = old.OpCode;
                        ins[old] = copy;
                        method.Body.Instructions.Add(copy);
                    }
                    // The second pass translates each operand into its counterpart in the new
                    // method or the target module.
                    foreach (var old in oldMethod.Body.Instructions)
                    {
                        object operand = old.Operand;
                        if (operand is Instruction) operand = ins[(Instruction)operand];
                        else if (operand is Instruction[]) operand = ((Instruction[])operand).Select(x => ins[x]).ToArray();
                        else if (operand is VariableDefinition) operand = variables[(VariableDefinition)operand];
                        else if (operand is ParameterDefinition) operand = method.Parameters[((ParameterDefinition)operand).Index];
                        else if (operand is MethodReference) operand = target.ImportReference((MethodReference)operand);
                        else if (operand is FieldReference) operand = target.ImportReference((FieldReference)operand);
                        else if (operand is TypeReference) operand = target.ImportReference((TypeReference)operand);
                        ins[old].Operand = operand;
                    }
                    // Exception handler boundaries are remapped to the copied instructions; a null
                    // end marker means the range runs to the end of the method.
                    foreach (var handler in oldMethod.Body.ExceptionHandlers)
                        method.Body.ExceptionHandlers.Add(new ExceptionHandler(handler.HandlerType)
                        {
                            TryStart = ins[handler.TryStart],
                            TryEnd = handler.TryEnd == null ? null : ins[handler.TryEnd],
                            HandlerStart = ins[handler.HandlerStart],
                            HandlerEnd = handler.HandlerEnd == null ? null : ins[handler.HandlerEnd],
                            FilterStart = handler.FilterStart == null ? null : ins[handler.FilterStart],
                            CatchType = handler.CatchType == null ? null : target.ImportReference(handler.CatchType)
                        });
                }
                // Declared as null first so the lambda can call itself for generic arguments,
                // element types and declaring types.
                Action<TypeReference> map = null;
                map = t =>
                {
                    // Generic parameters and definitions carry no external scope, so they need no
                    // remapping.
                    if (t == null || t is GenericParameter || t is TypeDefinition) return;
                    var generic = t as GenericInstanceType;
                    if (generic != null) foreach (var argument in generic.GenericArguments) map(argument);
                    var specification = t as TypeSpecification;
                    // Specifications such as arrays, by-refs and generic instances take their
                    // scope from the element type, so only that type is remapped.
                    if (specification != null) { map(specification.ElementType); return; }
                    if (t.DeclaringType != null) map(t.DeclaringType);
                    IMetadataScope scope;
                    // A type not in the map may keep its scope unless that scope is still the
                    // template assembly, which would leave a dangling reference.
                    if (known.TryGetValue(t.FullName, out scope)) t.Scope = scope;
                    else Require(t.Scope.Name != "InjectionTemplate", "Unknown injected type " + t.FullName);
                };
                // Walks every place a type can appear in the copied members: field types,
                // signatures, locals and instruction operands.
                foreach (var field in support.Fields) map(field.FieldType);
                foreach (var method in support.Methods)
                {
                    map(method.ReturnType);
                    foreach (var parameter in method.Parameters) map(parameter.ParameterType);
                    foreach (var variable in method.Body.Variables) map(variable.VariableType);
                    foreach (var instruction in method.Body.Instructions)
                    {
                        var methodOperand = instruction.Operand as MethodReference;
                        if (methodOperand != null) { map(methodOperand.DeclaringType); map(methodOperand.ReturnType); foreach (var parameter in methodOperand.Parameters) map(parameter.ParameterType); }
                        var fieldOperand = instruction.Operand as FieldReference;
                        if (fieldOperand != null) { map(fieldOperand.DeclaringType); map(fieldOperand.FieldType); }
                        if (instruction.Operand is TypeReference) map((TypeReference)instruction.Operand);
                    }
                }
                // Once no type points at the template, its assembly reference is removed from the
                // target.
                foreach (var reference in target.AssemblyReferences.Where(r => r.Name == "InjectionTemplate").ToArray()) target.AssemblyReferences.Remove(reference);
                return support;
            }
        }

        /// <summary>
        /// Yields types depth-first, each parent before its nested types, so nested types are also
        /// entered in the known map.
        /// </summary>
        static IEnumerable<TypeDefinition> Types(IEnumerable<TypeDefinition> types)
        {
            foreach (var type in types)
            {
                yield return type;
                foreach (var nested in Types(type.NestedTypes)) yield return nested;
            }
        }

        public static void SideLoader(ModuleDefinition module)
        {
            // A Support type already present marks the module as injected; only the follow-up
            // edits run, so Support is never added twice.
            if (module.Types.Any(t => t.FullName == "AetherialInjected.Support"))
            {
                FullExceptions(module);
                RandomStatusSettings(module);
                Repairs014.SideLoader(module);
                Repairs015.SideLoader(module);
                Repairs016.SideLoader(module);
                Repairs017.SideLoader(module);
                Repairs019.SideLoader(module);
                Repairs021.SideLoader(module);
                return;
            }
            var support = InjectSupport(module);

            var packManager = module.Types.Single(t => t.FullName == "SideLoader.SLPacks.SLPackManager");
            var loadBase = packManager.Methods.Single(m => m.Name == "LoadBaseSLPacks");
            // The first Directory.GetDirectories call in LoadBaseSLPacks is redirected to
            // Support.PackDirectories; the original call opcode is kept.
            var directories = loadBase.Body.Instructions.First(i => i.Operand is MethodReference && ((MethodReference)i.Operand).FullName.Contains("System.IO.Directory::GetDirectories"));
            directories.Operand = support.Methods.Single(m => m.Name == "PackDirectories");
            var addPack = loadBase.Body.Instructions.First(i => i.Operand is MethodReference && ((MethodReference)i.Operand).Name.Contains("g__AddSLPack"));
            // The folder name argument is built two instructions before the AddSLPack call;
            // Require checks that it comes from GetFileName before redirecting it to
            // PackFolderName.
            var folderArgument = addPack.Previous.Previous;
            Require(folderArgument.Operand is MethodReference && ((MethodReference)folderArgument.Operand).Name == "GetFileName", "Unexpected pack folder argument");
            folderArgument.Operand = support.Methods.Single(m => m.Name == "PackFolderName");

            var trainer = module.Types.Single(t => t.FullName == "SideLoader.SL_CharacterTrainer");
            var applyTrainer = trainer.Methods.Single(m => m.Name == "ApplyToCharacter");
            var connection = applyTrainer.Body.Instructions.Single(i => i.Operand is MethodReference && ((MethodReference)i.Operand).Name == "ConnectNodes");
            var skillTree = trainer.Fields.Single(f => f.Name == "SkillTree");
            var il = applyTrainer.Body.GetILProcessor();
            // The trainer's SkillTree is pushed after ConnectNodes' existing arguments, and the
            // call is redirected, so ConnectTrainer receives the original receiver, the original
            // arguments, then SkillTree.
            il.InsertBefore(connection, Instruction.Create(OpCodes.Ldarg_0));
            il.InsertBefore(connection, Instruction.Create(OpCodes.Ldfld, skillTree));
            connection.OpCode = OpCodes.Call;
            connection.Operand = support.Methods.Single(m => m.Name == "ConnectTrainer");
            AssemblyRepairs.WidenBranches(applyTrainer);

            var pack = module.Types.Single(t => t.FullName == "SideLoader.SLPack");
            var loadBundle = pack.Methods.Single(m => m.Name == "LoadAssetBundle");
            // Redirects the single LoadFromFile call in LoadAssetBundle to
            // Support.LoadScrollBundle.
            var load = loadBundle.Body.Instructions.Single(i => i.Operand is MethodReference && ((MethodReference)i.Operand).Name == "LoadFromFile");
            load.Operand = support.Methods.Single(m => m.Name == "LoadScrollBundle");

            var item = module.Types.Single(t => t.FullName == "SideLoader.SL_Item");
            var tex = item.Methods.Single(m => m.Name == "ApplyTexAndMats");
            // The dictionary indexer call becomes a plain call to MaterialTextures, which takes
            // the dictionary and key already on the stack.
            var dictionaryGet = tex.Body.Instructions.Single(i => i.Operand is MethodReference && ((MethodReference)i.Operand).Name == "get_Item" && ((MethodReference)i.Operand).DeclaringType.FullName == "System.Collections.Generic.Dictionary`2<System.String,System.Collections.Generic.List`1<UnityEngine.Texture2D>>");
            dictionaryGet.OpCode = OpCodes.Call;
            dictionaryGet.Operand = support.Methods.Single(m => m.Name == "MaterialTextures");

            // Same follow-up edits, in the same order, as in the already-injected branch above.
            FullExceptions(module);
            RandomStatusSettings(module);
            Repairs014.SideLoader(module);
            Repairs015.SideLoader(module);
            Repairs016.SideLoader(module);
            Repairs017.SideLoader(module);
            Repairs019.SideLoader(module);
            Repairs021.SideLoader(module);
        }

        /// <summary>
        /// Prepends a check to SL_AddStatusEffect.ApplyToComponent: for an SL_AddStatusEffectRandom
        /// whose StatusEffect is null or empty, it casts the component into the AddStatusEffect
        /// local and jumps straight to the NoDealer code.
        /// </summary>
        static void RandomStatusSettings(ModuleDefinition module)
        {
            var effect = module.Types.Single(t => t.FullName == "SideLoader.SL_AddStatusEffect");
            var apply = effect.Methods.Single(m => m.Name == "ApplyToComponent");
            var random = module.Types.Single(t => t.FullName == "SideLoader.SL_AddStatusEffectRandom");
            // An isinst for the random type in the body means this edit already ran, so it is not
            // repeated.
            if (apply.Body.Instructions.Any(i => i.OpCode == OpCodes.Isinst && i.Operand is TypeReference && ((TypeReference)i.Operand).FullName == random.FullName)) return;

            var statusEffectField = effect.Fields.Single(f => f.Name == "StatusEffect");
            // The jump target is the instruction two before the load of the NoDealer field.
            var originalBranch = apply.Body.Instructions.Single(i => i.OpCode == OpCodes.Ldfld && ((FieldReference)i.Operand).FullName.Contains("::NoDealer")).Previous.Previous;
            var addStatusLocal = apply.Body.Variables.Single(v => v.VariableType.FullName == "AddStatusEffect");
            var body = apply.Body;
            var first = body.Instructions[0];
            var processor = body.GetILProcessor();
            // Trace: a non-random effect or a non-empty StatusEffect jumps to the original first
            // instruction; otherwise argument 1 is boxed, because it has generic type, cast to
            // AddStatusEffect, stored, and control jumps to originalBranch.
            var checks = new[]
            {
                Instruction.Create(OpCodes.Ldarg_0),
                Instruction.Create(OpCodes.Isinst, random),
                Instruction.Create(OpCodes.Brfalse, first),
                Instruction.Create(OpCodes.Ldarg_0),
                Instruction.Create(OpCodes.Ldfld, statusEffectField),
                Instruction.Create(OpCodes.Call, module.ImportReference(typeof(string).GetMethod("IsNullOrEmpty"))),
                Instruction.Create(OpCodes.Brfalse, first),
                Instruction.Create(OpCodes.Ldarg_1),
                Instruction.Create(OpCodes.Box, apply.GenericParameters[0]),
                Instruction.Create(OpCodes.Isinst, addStatusLocal.VariableType),
                Instruction.Create(OpCodes.Stloc, addStatusLocal),
                Instruction.Create(OpCodes.Br, originalBranch)
            };
            // Inserting each instruction before the original first one keeps the array order and
            // leaves that original instruction as the start of the unedited code.
            foreach (var instruction in checks) processor.InsertBefore(first, instruction);
            AssemblyRepairs.WidenBranches(apply);
        }

        /// <summary>
        /// Replaces SL.LogInnerException's whole body: a null argument 0 returns at once; otherwise
        /// it is logged via LogWarning using Exception.ToString, which includes the message, stack
        /// trace and inner exceptions.
        /// </summary>
        static void FullExceptions(ModuleDefinition module)
        {
            var utility = module.Types.Single(t => t.FullName == "SideLoader.SL");
            var logInner = utility.Methods.Single(m => m.Name == "LogInnerException");
            // Picks the LogWarning overload whose first parameter is a string; Single throws if
            // there is none or more than one.
            var logWarning = utility.Methods.Single(m => m.Name == "LogWarning" && m.Parameters[0].ParameterType.FullName == "System.String");
            // The new body discards the old locals and exception handlers.
            logInner.Body = new Mono.Cecil.Cil.MethodBody(logInner);
            var il = logInner.Body.GetILProcessor();
            var ret = Instruction.Create(OpCodes.Ret);
            il.Append(Instruction.Create(OpCodes.Ldarg_0));
            il.Append(Instruction.Create(OpCodes.Brfalse, ret));
            il.Append(Instruction.Create(OpCodes.Ldarg_0));
            il.Append(Instruction.Create(OpCodes.Callvirt, module.ImportReference(typeof(Exception).GetMethod("ToString", Type.EmptyTypes))));
            il.Append(Instruction.Create(OpCodes.Call, logWarning));
            il.Append(ret);
        }
    }
}
