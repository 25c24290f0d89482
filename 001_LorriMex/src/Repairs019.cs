/*
 * Adds one SideLoader patch and one BaseDamageModifiers patch to an already loaded module. The
 * SideLoader patch injects Template019 and moves a texture-listing call from the Loader016 helper
 * to Loader019. It can only run on a module where that Loader016 call is already present. The
 * BaseDamage patch puts a guard at the start of two Harmony-style Postfix methods, so they return
 * at once unless their Item argument is a Weapon.
 */
using System;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace LorriMex
{
    public static class Repairs019
    {
        public static void SideLoader(ModuleDefinition module)
        {
            // The injected Loader019 type marks the module as already patched.
            if (module.Types.Any(t => t.FullName == "AetherialInjected.Loader019")) { return; }
            TypeDefinition loader = TemplateInjector016.Inject(module, "AetherialInjected.Loader019", "Template019");
            MethodDefinition method = module.Types.Single(t => t.FullName == "SideLoader.SL_Item").Methods
                .Single(m => m.Name == "GetTexturesFromFolder");
            Instruction target = method.Body.Instructions.Single(i => i.Operand is MethodReference
                && ((MethodReference)i.Operand).DeclaringType.FullName == "AetherialInjected.Loader016"
                && ((MethodReference)i.Operand).Name == "TextureFiles");
            // Only the target method changes and the opcode stays the same, so
            // Loader019.TextureFiles must have the same parameters and return type as the
            // Loader016 method it replaces.
            target.Operand = loader.Methods.Single(m => m.Name == "TextureFiles");
        }

        public static void BaseDamage(ModuleDefinition module)
        {
            TypeDefinition modifiers = module.Types.Single(t => t.FullName == "BaseDamageModifiers.BaseDamageModifiers");
            TypeReference weapon = module.GetTypeReferences().First(t => t.FullName == "Weapon"); TypeDefinition unityObject = weapon.Resolve();
            // Walks up the base types from Weapon until it reaches UnityEngine.Object, so the
            // boolean conversion is taken from the type that declares it.
            while (unityObject.FullName != "UnityEngine.Object") { unityObject = unityObject.BaseType.Resolve(); }
            TypeReference unityObjectReference = module.ImportReference(unityObject);
            // Refers to UnityEngine.Object's static implicit bool conversion, which is false for a
            // null object. A failed isinst therefore turns into false.
            MethodReference objectImplicit = new MethodReference("op_Implicit", module.TypeSystem.Boolean, unityObjectReference) { HasThis = false };
            objectImplicit.Parameters.Add(new ParameterDefinition(unityObjectReference));
            foreach (string name in new[] { "WeaponStats_GetAttackDamage", "WeaponStats_GetAttackImpact" })
            {
                MethodDefinition method = modifiers.NestedTypes.Single(t => t.Name == name).Methods.Single(m => m.Name == "Postfix");
                // The guard reads the fourth parameter with ldarg.3 and exits with a bare ret, so
                // it needs a void method whose index-3 parameter is an Item.
                AssemblyRepairs.Require(method.Parameters.Count == 4 && method.Parameters[3].ParameterType.FullName == "Item" && method.ReturnType.FullName == "System.Void", "Unexpected base-damage postfix signature");
                // Inserting before the old first instruction keeps it in place as the target of
                // existing branches, and the guard's brtrue jumps straight to it when the item is
                // a Weapon.
                Instruction entry = method.Body.Instructions[0]; ILProcessor processor = method.Body.GetILProcessor();
                foreach (Instruction insert in new[]
                {
                    Instruction.Create(OpCodes.Ldarg_3), Instruction.Create(OpCodes.Isinst, weapon),
                    Instruction.Create(OpCodes.Call, objectImplicit), Instruction.Create(OpCodes.Brtrue, entry),
                    Instruction.Create(OpCodes.Ret)
                })
                {
                    processor.InsertBefore(entry, insert);
                }
                AssemblyRepairs.WidenBranches(method);
            }
        }
    }
}
