/*
 * Applies IL patches to a loaded game module with Mono.Cecil, editing method bodies in place. Each
 * public method finds its target by full type name and method name, then adds guard branches,
 * inserts calls into helper types copied in by TemplateInjector016, or redirects existing calls.
 * Most lookups use Single, so a missing or duplicated match throws instead of patching the wrong
 * place. Most edited bodies are passed to AssemblyRepairs.WidenBranches afterwards. The public
 * methods do not depend on each other, and only SideLoader checks whether it has already run.
 */
using System;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace LorriMex
{
    public static class Repairs016
    {
        /// <summary>
        /// Passes the check and its message on to AssemblyRepairs.Require, so every patch checks
        /// its expected IL shape the same way.
        /// </summary>
        private static void Require(bool value, string message) => AssemblyRepairs.Require(value, message);

        public static void MartialOwner(ModuleDefinition module)
        {
            var type = module.Types.Single(t => t.FullName == "MartialArtist.BastardBehaviour");
            var eligible = type.Methods.Single(m => m.Name == "Eligible");
            // Reuses the body's own get_OwnerCharacter reference, so the added call binds to the
            // same method the original code calls.
            var owner = (MethodReference)eligible.Body.Instructions
                .First(i => i.Operand is MethodReference && ((MethodReference)i.Operand).Name == "get_OwnerCharacter").Operand;
            var unityObject = module.GetTypeReferences().First(t => t.FullName == "UnityEngine.Object");
            // Static UnityEngine.Object bool conversion. It gives false for a null or destroyed
            // Unity object, which a plain null check would miss.
            var implicitBool = new MethodReference("op_Implicit", module.TypeSystem.Boolean, unityObject) { HasThis = false };
            implicitBool.Parameters.Add(new ParameterDefinition(unityObject));
            // The new instructions go before the old first instruction and jump to it on success.
            // Existing branches that target it still reach the original code after the guard.
            var original = eligible.Body.Instructions[0];
            var nullPath = Instruction.Create(OpCodes.Ldc_I4_0);
            var il = eligible.Body.GetILProcessor();
            // If argument 1 or its owner character converts to false, the method returns 0
            // (false). Otherwise it jumps into the unchanged body.
            foreach (var instruction in new[] {
                Instruction.Create(OpCodes.Ldarg_1), Instruction.Create(OpCodes.Call, implicitBool),
                Instruction.Create(OpCodes.Brfalse, nullPath),
                Instruction.Create(OpCodes.Ldarg_1), Instruction.Create(OpCodes.Callvirt, owner), Instruction.Create(OpCodes.Call, implicitBool),
                Instruction.Create(OpCodes.Brtrue, original), nullPath, Instruction.Create(OpCodes.Ret)
            }) il.InsertBefore(original, instruction);
            AssemblyRepairs.WidenBranches(eligible);
        }

        public static void Bank(ModuleDefinition module)
        {
            var helper = TemplateInjector016.Inject(module, "AetherialInjected.Bank016", "BankTemplate016")
                .Methods.Single(m => m.Name == "AddCollision");
            var add = module.Types.Single(t => t.FullName == "BankOfAurai.BankBody").Methods.Single(m => m.Name == "AttachCloneGO");
            // Matches only the store of local 0 into s_currentBody. Single makes the patch fail if
            // there is no such store or there is more than one.
            var store = add.Body.Instructions.Single(i => i.OpCode == OpCodes.Stsfld &&
                ((FieldReference)i.Operand).Name == "s_currentBody" && i.Previous.OpCode == OpCodes.Ldloc_0);
            var il = add.Body.GetILProcessor();
            var load = Instruction.Create(OpCodes.Ldarg_0);
            var body = Instruction.Create(OpCodes.Ldloc_0);
            // Each InsertAfter chains on the instruction just added, so the result is store,
            // ldarg.0, ldloc.0, call AddCollision, with the stored body as the second argument.
            il.InsertAfter(store, load);
            il.InsertAfter(load, body);
            il.InsertAfter(body, Instruction.Create(OpCodes.Call, helper));
            AssemblyRepairs.WidenBranches(add);
        }

        public static void FlameTag(ModuleDefinition module)
        {
            var make = module.Types.Single(t => t.FullName == "CrusadersEquipment.FlameOfAnor").Methods.Single(m => m.Name == "MakeEnchant");
            var name = make.Body.Instructions.Single(i => i.OpCode == OpCodes.Ldstr && (string)i.Operand == "StaffOffHand");
            var getOrMake = make.Body.Instructions.First(i => i.Operand is MethodReference && ((MethodReference)i.Operand).Name == "GetOrMakeTag");
            // Checks that the existing use is a GetOrMakeTag call followed by a read of TagName,
            // because that exact pair is copied below.
            Require(getOrMake.Next.OpCode == OpCodes.Ldfld && ((FieldReference)getOrMake.Next.Operand).Name == "TagName", "Unexpected existing tag helper");
            var il = make.Body.GetILProcessor();
            var instance = Instruction.Create(OpCodes.Call, (MethodReference)getOrMake.Operand);
            // After the "StaffOffHand" literal, the copied call and field load run. The literal
            // goes through GetOrMakeTag, and the resulting TagName takes its place on the stack.
            il.InsertAfter(name, instance);
            il.InsertAfter(instance, Instruction.Create(OpCodes.Ldfld, (FieldReference)getOrMake.Next.Operand));
            AssemblyRepairs.WidenBranches(make);
        }

        public static void SideLoader(ModuleDefinition module)
        {
            // The injected Loader016 type marks an earlier run, so a second call leaves the module
            // unchanged.
            if (module.Types.Any(t => t.FullName == "AetherialInjected.Loader016")) return;
            var chef = module.Types.Single(t => t.FullName == "AetherialInjected.Chef015").Methods.Single(m => m.Name == "Texture");
            int renamed = 0;
            foreach (var push in chef.Body.Instructions.Where(i => i.OpCode == OpCodes.Ldstr))
            {
                if ((string)push.Operand == "Ironpetal-Ironpetal_Cooking_Master") { push.Operand = "ironpetal_cooking_master"; renamed++; }
                if ((string)push.Operand == "quietfern-Cooking_Master") { push.Operand = "cooking_master"; renamed++; }
            }
            // Counts renames, not distinct strings. Each old name appearing exactly once gives 2.
            // A repeated literal raises the count and fails the check.
            Require(renamed == 2, "Expected the two old chef pack names");

            var saved = TemplateInjector016.Inject(module, "AetherialInjected.Loader016", "Template016");
            var getGameType = module.Types.Single(t => t.FullName == "SideLoader.Serializer")
                .Methods.Single(m => m.Name == "GetGameType");
            var substring = getGameType.Body.Instructions.Single(i => i.Operand is MethodReference && ((MethodReference)i.Operand).Name == "Substring");
            var slice = substring;
            // Steps back eight instructions from Substring. This should land on the ldarg.0 that
            // feeds get_Name, and the next check confirms that.
            for (int i = 0; i < 8; i++) slice = slice.Previous;
            Require(slice.OpCode == OpCodes.Ldarg_0 && slice.Next.Operand is MethodReference && ((MethodReference)slice.Next.Operand).Name == "get_Name",
                "Unexpected type-name slicing");
            var extractedGameName = slice.Next;
            // The get_Name call now calls GameTypeName. The ldarg.0 before it stays as that call's
            // argument.
            extractedGameName.OpCode = OpCodes.Call;
            extractedGameName.Operand = saved.Methods.Single(m => m.Name == "GameTypeName");
            var instruction = extractedGameName;
            // Turns the seven instructions after the call into nops, Substring included. Nop keeps
            // the instruction objects, so branch targets that point at them stay valid.
            while (instruction != substring)
            {
                instruction = instruction.Next;
                instruction.OpCode = OpCodes.Nop;
                instruction.Operand = null;
            }
            AssemblyRepairs.WidenBranches(getGameType);

            var textures = module.Types.Single(t => t.FullName == "SideLoader.SL_Item")
                .Methods.Single(m => m.Name == "GetTexturesFromFolder");
            var getFiles = textures.Body.Instructions.Single(i => i.Operand is MethodReference && ((MethodReference)i.Operand).Name == "GetFiles");
            // The GetFiles call is changed in place to the injected TextureFiles method, keeping
            // its arguments and where its result goes.
            getFiles.OpCode = OpCodes.Call;
            getFiles.Operand = saved.Methods.Single(m => m.Name == "TextureFiles");

            var tag = module.Types.Single(t => t.FullName == "SideLoader.CustomTags")
                .Methods.Single(m => m.Name == "GetTag");
            var tagCheck = tag.Body.Instructions.First(i => i.OpCode == OpCodes.Ldfld && ((FieldReference)i.Operand).Name == "TagName" && ((FieldReference)i.Operand).DeclaringType.FullName == "Tag");
            // The first brfalse after the TagName read is taken as the missing-tag jump. Its
            // target must be a nop, and the new code is placed right after that nop.
            var missingBranch = tag.Body.Instructions.SkipWhile(i => i != tagCheck).First(i => i.OpCode == OpCodes.Brfalse_S || i.OpCode == OpCodes.Brfalse).Operand as Instruction;
            Require(missingBranch.OpCode == OpCodes.Nop, "Unexpected missing-tag branch");
            var tagFound = missingBranch.Next;
            var result = new VariableDefinition(((FieldReference)tagCheck.Operand).DeclaringType);
            tag.Body.Variables.Add(result);
            // Zero-initializes locals, so the new Tag local starts as null before its address is
            // passed out.
            tag.Body.InitLocals = true;
            var addAfter = tag.Body.GetILProcessor();
            var fallback = missingBranch;
            // On the missing path, CrossbowTag receives argument 0 and the local's address. If it
            // returns true, the stored tag is returned; if false, control goes on to the
            // instruction that originally followed the nop.
            foreach (var added in new[] {
                Instruction.Create(OpCodes.Ldarg_0), Instruction.Create(OpCodes.Ldloca, result),
                Instruction.Create(OpCodes.Call, saved.Methods.Single(m => m.Name == "CrossbowTag")),
                Instruction.Create(OpCodes.Brfalse, tagFound), Instruction.Create(OpCodes.Ldloc, result), Instruction.Create(OpCodes.Ret)
            })
            {
                // Inserting after the last added instruction keeps the six instructions in array
                // order.
                addAfter.InsertAfter(fallback, added);
                fallback = added;
            }
            AssemblyRepairs.WidenBranches(tag);
        }
    }
}
