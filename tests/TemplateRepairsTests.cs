using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using LorriMex;
using Mono.Cecil;
using Mono.Cecil.Cil;
using NodeCanvas.DialogueTrees;
using NodeCanvas.Framework;
using UnityEngine;
using Xunit;
using MethodAttributes = Mono.Cecil.MethodAttributes;
using TypeAttributes = Mono.Cecil.TypeAttributes;
using FieldAttributes = Mono.Cecil.FieldAttributes;

namespace Tests
{
    /// <summary>
    /// The repairs that copy types from LorriMex's embedded templates, each on a Cecil-built target
    /// of the shape it checks; the rewritten target is then loaded and run.
    /// </summary>
    public class TemplateRepairsTests
    {
        /// <summary>The repaired targets are named and shaped like SideLoader: the plugin must find the
        /// stand-in SideLoader first, so it starts before any of them is loaded.</summary>
        public TemplateRepairsTests() { PluginStart.Ensure(); }

        [Fact]
        public void SideLoaderContentRunsThroughEveryTemplate()
        {
            var repaired = AssemblyRepairs.Repair(SideLoaderTarget(), "sideloader-content");
            Assert.DoesNotContain(ModuleDefinition.ReadModule(new MemoryStream(repaired)).AssemblyReferences, r => r.Name.Contains("Template"));
            AssemblyRepairs.Repair(repaired, "sideloader-content");
            var loaded = Assembly.Load(repaired);
            object Run(string type, string method, params object[] args) { return loaded.GetType("SideLoader." + type).GetMethod(method).Invoke(null, args); }
            using (var folder = new TempFolder())
            {
                folder.File("plugins/x.disabled/a", new byte[0]);
                folder.File("plugins/quietfern-Cooking_Master/a", new byte[0]);
                Assert.Equal("cooking_master", Run("SLPacks.SLPackManager", "LoadBaseSLPacks", Path.Combine(folder.Path, "plugins")));
                folder.File("tex/a.png", new byte[0]);
                folder.File("tex/b.txt", new byte[0]);
                Assert.Equal(new[] { "a.png" }, ((string[])Run("SL_Item", "GetTexturesFromFolder", Path.Combine(folder.Path, "tex"))).Select(Path.GetFileName));
                Assert.Empty((string[])Run("SL_Item", "GetTexturesFromFolder", Path.Combine(folder.Path, "none")));
                var pack = Activator.CreateInstance(loaded.GetType("SideLoader.SLPack"));
                var bundle = Run("SLPacks.Categories.AssetBundleCategory", "LoadContent", pack, folder.File("a.bundle", new byte[1]));
                Assert.NotNull(bundle);
                Assert.Same(bundle, Run("SLPacks.Categories.AssetBundleCategory", "LoadContent", pack, Path.Combine(folder.Path, "a.bundle")));
                Assert.Null(Run("SLPacks.Categories.AssetBundleCategory", "LoadContent", null, "x"));

                pack.GetType().GetField("Texture2D").SetValue(pack, new Dictionary<string, Texture2D> { { "sigil", new Texture2D(2, 2, TextureFormat.RGBA32, false) } });
                loaded.GetType("SideLoader.SL").GetField("Pack").SetValue(null, pack);
                var tree = Activator.CreateInstance(loaded.GetType("SideLoader.SL_SkillTree"));
                Func<bool> school = () => (bool)tree.GetType().GetMethod("CreateSchool").Invoke(tree, new object[] { new Dictionary<string, Texture2D>(), "sigil" });
                Assert.False(school());
                tree.GetType().GetField("SLPackName").SetValue(tree, "ironpetal_cooking_master");
                Assert.True(school());
            }
            Assert.Empty((List<Texture2D>)Run("SL_Item", "ApplyTexAndMats", new Dictionary<string, List<Texture2D>>(), "none"));
            Assert.Equal("Item String", Run("Serializer", "GetGameType", loaded.GetType("SideLoader.SL_Item")) + " " + Run("Serializer", "GetGameType", typeof(string)));
            Func<string, Tag> tag = name => (Tag)Run("CustomTags", "GetTag", name, new Tag());
            Assert.Equal("Crossbow", tag("Crossbow").TagName);
            Assert.Same(tag("Crossbow"), tag("Crossbow"));
            Assert.Equal("Divine", tag("Divine").TagName);
            Assert.Null(tag("Sword"));

            var graph = ScriptableObject.CreateInstance<DialogueTreeExt>();
            var trainer = Activator.CreateInstance(loaded.GetType("SideLoader.SL_CharacterTrainer"));
            Assert.Null(trainer.GetType().GetMethod("ApplyToCharacter").Invoke(trainer, new object[] { graph }));
            Assert.Equal(typeof(Character), graph.localBlackboard.variables["gInstigator"].varType);
        }

        [Fact]
        public void ViewerNamesRandomAndMissingStatusesAndExplainsErrors()
        {
            var loaded = Assembly.Load(AssemblyRepairs.Repair(ViewerTarget(), "enchantments-viewer-descriptions"));
            object Run(string type, string method, params object[] args) { return loaded.GetType("Viewer." + type).GetMethod(method).Invoke(null, args); }
            var random = new AddStatusEffectRandom { Statuses = new[] { new StatusEffect { StatusName = "Burn" }, new StatusEffect { StatusName = "Chill" } } };

            Assert.Equal("Burn / ChillBurn / ChillBurn / Chill", Run("ItemEnchantmentInformationHelper", "GetAddStatusEffectsDescription", random));
            Assert.Equal("", Run("EnchantmentInformationHelper", "GetAddStatusEffectsDescription", new AddStatusEffect()));
            Assert.Equal("Exception: boom (item, recipe)", Run("ItemEnchantmentInformationHelper", "BuildDescriptions", "item", "recipe"));
        }

        [Fact]
        public void BankRuleGivesTheCloneACollisionAndLeavesPlacementOut()
        {
            var rule = KnownRepairs.Create().Single(r => r.FileName == "BankOfAurai.dll");
            var saved = AssemblyRepairs.ReferenceDirectories;
            AssemblyRepairs.ReferenceDirectories = new[] { AppContext.BaseDirectory };
            try
            {
                var loaded = Assembly.Load(rule.Transform(BankTarget()));
                object Run(string type, string method, params object[] args) { return loaded.GetType("BankOfAurai." + type).GetMethod(method).Invoke(null, args); }

                Run("BankBody", "AttachCloneGO", new object[] { null });
                Assert.True(((GameObject)loaded.GetType("BankOfAurai.BankBody").GetField("s_currentBody").GetValue(null)).GetComponent<CapsuleCollider>());
                var controller = (DialogueTreeController)Run("BankDialogue", "Attach", new GameObject("banker"));
                Assert.Equal(GraphOwner.EnableAction.DoNothing, controller.enableAction);
                var graph = ScriptableObject.CreateInstance<DialogueTreeExt>();
                Run("BankDialogue", "BuildGraph", graph);
                Assert.Equal(typeof(Character), graph.localBlackboard.variables["gInstigator"].varType);
                Assert.Equal("No bank branch in this area.", Run("BankBody", "CopyNearestLook"));
            }
            finally { AssemblyRepairs.ReferenceDirectories = saved; }
        }

        /// <summary>SideLoader with every call site that ExtraRepairs.SideLoader and Repairs014-021 rewrite.</summary>
        static byte[] SideLoaderTarget()
        {
            var t = new Target("SideLoader");
            TypeReference s = t.Module.TypeSystem.String, v = t.Module.TypeSystem.Void, b = t.Module.TypeSystem.Boolean;
            var sl = t.Type("SideLoader.SL");
            var pack = t.Type("SideLoader.SLPack");
            t.Field(pack, "Texture2D", t.R(typeof(Dictionary<string, Texture2D>)));
            t.Emit(t.Method(sl, "GetSLPack", true, pack, s), OpCodes.Ldsfld, t.Field(sl, "Pack", pack, true), OpCodes.Ret);
            var log = t.Emit(t.Method(sl, "Log", true, v, s), OpCodes.Ret);
            t.Emit(t.Method(sl, "LogWarning", true, v, s), OpCodes.Ret);
            t.Emit(t.Method(sl, "LogInnerException", true, v, t.R(typeof(Exception))), OpCodes.Ret);
            var loadBundle = t.Emit(t.Method(pack, "LoadAssetBundle", false, t.R(typeof(AssetBundle)), s),
                OpCodes.Ldarg_1, OpCodes.Call, t.R(typeof(AssetBundle), "LoadFromFile", typeof(string)), OpCodes.Ret);

            var manager = t.Type("SideLoader.SLPacks.SLPackManager");
            var addPack = t.Emit(t.Method(manager, "<LoadBaseSLPacks>g__AddSLPack|0_0", true, s, s), OpCodes.Ldarg_0, OpCodes.Ret);
            t.Emit(t.Method(manager, "LoadBaseSLPacks", true, s, s), OpCodes.Ldarg_0, OpCodes.Call, t.R(typeof(Directory), "GetDirectories", typeof(string)),
                OpCodes.Ldc_I4_0, OpCodes.Ldelem_Ref, OpCodes.Call, t.R(typeof(Path), "GetFileName", typeof(string)), OpCodes.Nop, OpCodes.Call, addPack, OpCodes.Ret);
            t.Emit(t.Method(manager, "InvokeLateApplyListener", true, s, t.R(typeof(Action))), OpCodes.Ldstr, "Exception invoking OnLateApply listener!", OpCodes.Ret);
            var category = t.Type("SideLoader.SLPacks.Categories.AssetBundleCategory");
            t.Emit(t.Method(category, "LoadContent", true, t.R(typeof(AssetBundle)), pack, s), OpCodes.Ldarg_0, OpCodes.Ldarg_1, OpCodes.Callvirt, loadBundle, OpCodes.Ret);

            var tree = t.Type("SideLoader.SL_SkillTree");
            t.Field(tree, "SLPackName", s);
            var textures = typeof(Dictionary<string, Texture2D>);
            var school = t.Method(tree, "CreateSchool", false, b, t.R(textures), s);
            t.Emit(school, OpCodes.Ldarg_1, OpCodes.Ldarg_2, OpCodes.Ldloca_S, t.Local(school, t.R(typeof(Texture2D))),
                OpCodes.Callvirt, t.R(textures, "TryGetValue", typeof(string), typeof(Texture2D).MakeByRefType()), OpCodes.Ret);
            var trainer = t.Type("SideLoader.SL_CharacterTrainer");
            t.Field(trainer, "SkillTree", tree);
            t.Emit(t.Method(trainer, "ApplyToCharacter", false, t.R(typeof(Connection)), t.R(typeof(Graph))), OpCodes.Ldarg_1, OpCodes.Ldnull, OpCodes.Ldnull, OpCodes.Ldc_I4_0, OpCodes.Ldc_I4_0,
                OpCodes.Callvirt, t.R(typeof(Graph), "ConnectNodes", typeof(Node), typeof(Node), typeof(int), typeof(int)), OpCodes.Ret);

            var item = t.Type("SideLoader.SL_Item");
            var lists = typeof(Dictionary<string, List<Texture2D>>);
            t.Emit(t.Method(item, "ApplyTexAndMats", true, t.R(typeof(List<Texture2D>)), t.R(lists), s), OpCodes.Ldarg_0, OpCodes.Ldarg_1, OpCodes.Callvirt, t.R(lists, "get_Item", typeof(string)), OpCodes.Ret);
            t.Emit(t.Method(item, "GetTexturesFromFolder", true, t.R(typeof(string[])), s), OpCodes.Ldarg_0, OpCodes.Call, t.R(typeof(Directory), "GetFiles", typeof(string)), OpCodes.Ret);
            var serializer = t.Type("SideLoader.Serializer");
            var name = t.R(typeof(Type), "get_Name");
            t.Emit(t.Method(serializer, "GetGameType", true, s, t.R(typeof(Type))), OpCodes.Ldarg_0, OpCodes.Callvirt, name, OpCodes.Ldc_I4_3, OpCodes.Ldarg_0, OpCodes.Callvirt, name,
                OpCodes.Callvirt, t.R(typeof(string), "get_Length"), OpCodes.Ldc_I4_3, OpCodes.Sub, OpCodes.Callvirt, t.R(typeof(string), "Substring", typeof(int), typeof(int)), OpCodes.Ret);
            var tags = t.Type("SideLoader.CustomTags");
            var missing = Instruction.Create(OpCodes.Nop);
            t.Emit(t.Method(tags, "GetTag", true, t.R(typeof(Tag)), s, t.R(typeof(Tag))), OpCodes.Ldarg_1, OpCodes.Ldfld, t.Module.ImportReference(typeof(Tag).GetField("TagName")), OpCodes.Ldarg_0,
                OpCodes.Call, t.R(typeof(string), "op_Equality", typeof(string), typeof(string)), OpCodes.Brfalse, missing, OpCodes.Ldarg_1, OpCodes.Ret, missing, OpCodes.Ldnull, OpCodes.Ret);

            // Shapes for the repairs without a template: FullExceptions, RandomStatusSettings, 014 and the runic imbues.
            var effect = t.Type("SideLoader.SL_AddStatusEffect");
            t.Field(effect, "StatusEffect", s);
            t.Type("SideLoader.SL_AddStatusEffectRandom", effect);
            var apply = t.Method(effect, "ApplyToComponent", false, v);
            apply.GenericParameters.Add(new GenericParameter("T", apply));
            apply.Parameters.Add(new ParameterDefinition(apply.GenericParameters[0]));
            t.Local(apply, t.R(typeof(AddStatusEffect)));
            t.Emit(apply, OpCodes.Ldarg_0, OpCodes.Ldarg_0, OpCodes.Ldfld, t.Field(effect, "NoDealer", b), OpCodes.Pop, OpCodes.Pop, OpCodes.Ret);
            var prefabs = typeof(ResourcesPrefabManager);
            var instance = t.R(prefabs, "get_Instance");
            var recipe = t.Type("SideLoader.SL_Recipe");
            t.Field(recipe, "UID", s);
            t.Emit(t.Method(recipe, "Internal_ApplyRecipe", false, v), OpCodes.Call, instance, OpCodes.Ldc_I4_0, OpCodes.Callvirt, t.R(prefabs, "GetItemPrefab", typeof(int)),
                OpCodes.Call, t.R(typeof(UnityEngine.Object), "op_Implicit", typeof(UnityEngine.Object)), OpCodes.Pop, OpCodes.Ldstr, "", OpCodes.Call, log, OpCodes.Ret);
            var status = t.Type("SideLoader.SL_StatusEffect");
            t.Field(status, "StatusIdentifier", s);
            t.Field(status, "ReferenceFamilyUID", s);
            t.Emit(t.Method(status, "Internal_DoesTargetExist", false, t.R(typeof(StatusEffect))), OpCodes.Call, instance, OpCodes.Ldarg_0, OpCodes.Ldfld, t.Field(status, "TargetStatusIdentifier", s),
                OpCodes.Callvirt, t.R(prefabs, "GetStatusEffectPrefab", typeof(string)), OpCodes.Ret);
            var blade = t.Type("SideLoader.SL_RunicBlade");
            var runic = t.Method(blade, "ApplyToComponent", false, v);
            t.Local(runic, blade);
            var second = Instruction.Create(OpCodes.Call, instance);
            var end = Instruction.Create(OpCodes.Ret);
            FieldDefinition main = t.Field(blade, "MainImbueID", t.Module.TypeSystem.Int32), alt = t.Field(blade, "AltImbueID", t.Module.TypeSystem.Int32), preset = t.Field(blade, "Preset", t.Module.TypeSystem.Object);
            t.Emit(runic, OpCodes.Call, instance, OpCodes.Ldarg_0, OpCodes.Ldfld, main, OpCodes.Pop, OpCodes.Pop, OpCodes.Ldloc_0, OpCodes.Ldnull, OpCodes.Stfld, preset, OpCodes.Nop, OpCodes.Br, second,
                second, OpCodes.Ldarg_0, OpCodes.Ldfld, alt, OpCodes.Pop, OpCodes.Pop, OpCodes.Ldloc_0, OpCodes.Ldnull, OpCodes.Stfld, preset, OpCodes.Nop, OpCodes.Br, end, end);
            return t.Bytes();
        }

        /// <summary>The enchantments viewer: six status-name reads and one error message.</summary>
        static byte[] ViewerTarget()
        {
            var t = new Target("OutwardEnchantmentsViewer");
            var s = t.Module.TypeSystem.String;
            foreach (var helper in new[] { "ItemEnchantmentInformationHelper", "EnchantmentInformationHelper" })
            {
                var code = new List<object>();
                for (var i = 0; i < 3; i++)
                    code.AddRange(new object[] { OpCodes.Ldarg_0, OpCodes.Ldfld, t.Module.ImportReference(typeof(AddStatusEffect).GetField("Status")), OpCodes.Callvirt, t.R(typeof(StatusEffect), "get_StatusName") });
                code.AddRange(new object[] { OpCodes.Call, t.R(typeof(string), "Concat", typeof(string), typeof(string), typeof(string)), OpCodes.Ret });
                t.Emit(t.Method(t.Type("Viewer." + helper), "GetAddStatusEffectsDescription", true, s, t.R(typeof(AddStatusEffect))), code.ToArray());
            }
            t.Emit(t.Method(t.Module.Types.Single(x => x.Name == "ItemEnchantmentInformationHelper"), "BuildDescriptions", true, s, t.Module.TypeSystem.Object, t.Module.TypeSystem.Object),
                OpCodes.Ldstr, "boom", OpCodes.Newobj, t.Module.ImportReference(typeof(Exception).GetConstructor(new[] { typeof(string) })), OpCodes.Callvirt, t.R(typeof(Exception), "get_Message"), OpCodes.Ret);
            return t.Bytes();
        }

        /// <summary>The bank mod: the clone, the dialogue and the placement shapes that Repairs016 and 021 check.</summary>
        static byte[] BankTarget()
        {
            var t = new Target("BankOfAurai");
            TypeReference v = t.Module.TypeSystem.Void, o = t.Module.TypeSystem.Object, go = t.R(typeof(GameObject));
            var body = t.Type("BankOfAurai.BankBody");
            var attach = t.Method(body, "AttachCloneGO", true, v, o);
            t.Local(attach, go);
            t.Emit(attach, OpCodes.Ldstr, "clone", OpCodes.Newobj, t.Module.ImportReference(typeof(GameObject).GetConstructor(new[] { typeof(string) })), OpCodes.Stloc_0,
                OpCodes.Ldloc_0, OpCodes.Stsfld, t.Field(body, "s_currentBody", go, true), OpCodes.Ret);
            t.Emit(t.Method(body, "CopyNearestLook", true, t.Module.TypeSystem.String), OpCodes.Ldstr, "No bank spot in this scene yet (F6 to place one).", OpCodes.Ret);

            var dialogue = t.Type("BankOfAurai.BankDialogue");
            var controller = t.Method(dialogue, "Attach", true, t.R(typeof(DialogueTreeController)), go);
            t.Local(controller, o);
            t.Local(controller, t.R(typeof(DialogueTreeController)));
            t.Emit(controller, OpCodes.Ldarg_0, OpCodes.Callvirt, t.Module.ImportReference(typeof(GameObject).GetMethod("AddComponent", Type.EmptyTypes).MakeGenericMethod(typeof(DialogueTreeController))),
                OpCodes.Stloc_1, OpCodes.Ldloc_1, OpCodes.Ret);
            t.Emit(t.Method(dialogue, "BuildGraph", true, v, t.R(typeof(Graph))), OpCodes.Ret);
            var bark = t.Emit(t.Method(t.Type("BankOfAurai.BankAudio"), "PlayGreetingBark", true, v, go, t.R(typeof(Character))), OpCodes.Ret);
            var start = t.Emit(t.Method(t.Type("DialogueStarter"), "StartDialogue", true, v), OpCodes.Ret);
            var talk = t.Type("BankOfAurai.BankTalkInteraction");
            t.Emit(t.Method(talk, "OnActivate", false, v), OpCodes.Call, start, OpCodes.Ldarg_0, OpCodes.Ldfld, t.Field(talk, "m_warmed", t.Module.TypeSystem.Boolean), OpCodes.Pop,
                OpCodes.Ldarg_0, OpCodes.Ldfld, t.Field(talk, "m_body", go), OpCodes.Ldnull, OpCodes.Call, bark, OpCodes.Call, start, OpCodes.Call, start, OpCodes.Ret);

            var plugin = t.Type("BankOfAurai.BankOfAuraiPlugin");
            var key = t.Field(plugin, "PlacementKey", o, true);
            t.Emit(t.Method(plugin, "Init", false, v), OpCodes.Ldarg_0, OpCodes.Nop, OpCodes.Nop, OpCodes.Ldstr, "PlaceBankSpotKey", OpCodes.Nop, OpCodes.Nop,
                OpCodes.Pop, OpCodes.Pop, OpCodes.Ldnull, OpCodes.Stsfld, key, OpCodes.Ret);
            var end = Instruction.Create(OpCodes.Ret);
            var leave = Instruction.Create(OpCodes.Leave, end);
            t.Emit(t.Method(plugin, "Update", false, v), OpCodes.Ldsfld, key, OpCodes.Pop, OpCodes.Nop, OpCodes.Nop, OpCodes.Nop, OpCodes.Br, leave, leave, end);
            var spots = t.Type("BankOfAurai.BankSpots");
            t.Emit(t.Method(spots, "Load", true, v), OpCodes.Ldsfld, t.Field(spots, "s_spots", t.R(typeof(List<string>)), true), OpCodes.Callvirt, t.R(typeof(List<string>), "Clear"), OpCodes.Ret);
            t.Emit(t.Method(spots, "ApplyDefaults", true, v), OpCodes.Ret);
            return t.Bytes();
        }

        /// <summary>A module under construction; method bodies are given as opcodes, each followed by its operand, and labels.</summary>
        sealed class Target
        {
            public readonly ModuleDefinition Module;

            public Target(string name) { Module = ModuleDefinition.CreateModule(name, ModuleKind.Dll); }

            public TypeReference R(Type type) { return Module.ImportReference(type); }

            public MethodReference R(Type type, string name, params Type[] parameters) { return Module.ImportReference(type.GetMethod(name, parameters)); }

            /// <summary>A public class; one that derives from object gets a constructor.</summary>
            public TypeDefinition Type(string fullName, TypeReference baseType = null)
            {
                var dot = fullName.LastIndexOf('.');
                var type = new TypeDefinition(dot < 0 ? "" : fullName.Substring(0, dot), fullName.Substring(dot + 1), TypeAttributes.Public, baseType ?? Module.TypeSystem.Object);
                Module.Types.Add(type);
                if (baseType == null)
                {
                    var constructor = new MethodDefinition(".ctor", MethodAttributes.Public | MethodAttributes.SpecialName | MethodAttributes.RTSpecialName | MethodAttributes.HideBySig, Module.TypeSystem.Void);
                    type.Methods.Add(constructor);
                    Emit(constructor, OpCodes.Ldarg_0, OpCodes.Call, Module.ImportReference(typeof(object).GetConstructor(System.Type.EmptyTypes)), OpCodes.Ret);
                }
                return type;
            }

            public FieldDefinition Field(TypeDefinition type, string name, TypeReference fieldType, bool isStatic = false)
            {
                var field = new FieldDefinition(name, FieldAttributes.Public | (isStatic ? FieldAttributes.Static : 0), fieldType);
                type.Fields.Add(field);
                return field;
            }

            public MethodDefinition Method(TypeDefinition type, string name, bool isStatic, TypeReference returns, params TypeReference[] parameters)
            {
                var method = new MethodDefinition(name, MethodAttributes.Public | (isStatic ? MethodAttributes.Static : 0), returns);
                foreach (var parameter in parameters) method.Parameters.Add(new ParameterDefinition(parameter));
                type.Methods.Add(method);
                return method;
            }

            public VariableDefinition Local(MethodDefinition method, TypeReference type)
            {
                var local = new VariableDefinition(type);
                method.Body.Variables.Add(local);
                return local;
            }

            public MethodDefinition Emit(MethodDefinition method, params object[] code)
            {
                for (var i = 0; i < code.Length; i++)
                {
                    var instruction = code[i] as Instruction;
                    if (instruction == null)
                    {
                        instruction = Instruction.Create(OpCodes.Nop);
                        instruction.OpCode = (OpCode)code[i];
                        if (instruction.OpCode.OperandType != OperandType.InlineNone) instruction.Operand = code[++i];
                    }
                    method.Body.Instructions.Add(instruction);
                }
                return method;
            }

            public byte[] Bytes()
            {
                var output = new MemoryStream();
                Module.Write(output);
                return output.ToArray();
            }
        }
    }
}
