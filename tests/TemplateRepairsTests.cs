/*
 * Builds small assemblies with Mono.Cecil through the CecilTarget helpers, each in the shape of
 * the mod code that a repair looks for. It runs AssemblyRepairs, or a KnownRepairs transform, on
 * their bytes, then loads the result and calls the rewritten methods by reflection. The
 * instruction sequences in the builders are what the repairs search for, so reordering or dropping
 * an opcode, even a Nop, changes what they see. Besides the new behaviour, the tests require that
 * the output refers to no template assembly and that a second repair pass leaves it unchanged.
 */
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
using static Tests.CecilTarget;

namespace Tests
{
    /// <summary>
    /// The repairs that copy types from LorriMex's embedded templates, each on a Cecil-built target
    /// of the shape it checks; the rewritten target is then loaded and run.
    /// </summary>
    public class TemplateRepairsTests
    {
        /// <summary>The repaired SideLoader target holds types named as SideLoader's: the plugin must find the
        /// stand-in's first, so it starts before the target is loaded, and the target is loaded under another
        /// assembly name, which the plugin's lookups of SideLoader by name pass over.</summary>
        public TemplateRepairsTests() { PluginStart.Ensure(); }

        [Fact]
        public void SideLoaderContentRunsThroughEveryTemplate()
        {
            // One repair id, sideloader-content, applies every template to this single target.
            var repaired = AssemblyRepairs.Repair(SideLoaderTarget(), "sideloader-content");
            // Template types end up inside the target, so the output must not keep a reference to
            // any assembly whose name contains Template.
            Assert.DoesNotContain(Read(repaired).AssemblyReferences, r => r.Name.Contains("Template"));
            // Repairing the output again yields equal bytes, so the repair recognises its own
            // result and changes nothing more.
            Assert.Equal(repaired, AssemblyRepairs.Repair(repaired, "sideloader-content"));
            var renamed = Read(repaired);
            renamed.Assembly.Name.Name = "SideLoader.Repaired";
            var loaded = Assembly.Load(Bytes(renamed));
            // Invokes a static method of a type in the loaded SideLoader namespace; instance
            // methods are invoked separately below.
            object Run(string type, string method, params object[] args) { return loaded.GetType("SideLoader." + type).GetMethod(method).Invoke(null, args); }
            using (var folder = new TempFolder())
            {
                folder.File("plugins/x.disabled/a", new byte[0]);
                folder.File("plugins/quietfern-Cooking_Master/a", new byte[0]);
                // The unrepaired method passes on the name of whichever subfolder GetDirectories
                // returns first. Repaired, the .disabled folder is passed over, and
                // quietfern-Cooking_Master comes back as cooking_master, the part after the hyphen
                // in lower case.
                Assert.Equal("cooking_master", Run("SLPacks.SLPackManager", "LoadBaseSLPacks", Path.Combine(folder.Path, "plugins")));
                folder.File("tex/a.png", new byte[0]);
                folder.File("tex/b.txt", new byte[0]);
                // Only the image is returned: b.txt is dropped from the folder's files.
                Assert.Equal(new[] { "a.png" }, ((string[])Run("SL_Item", "GetTexturesFromFolder", Path.Combine(folder.Path, "tex"))).Select(Path.GetFileName));
                // A folder that does not exist gives an empty array instead of the
                // DirectoryNotFoundException that Directory.GetFiles throws.
                Assert.Empty((string[])Run("SL_Item", "GetTexturesFromFolder", Path.Combine(folder.Path, "none")));
                var pack = Activator.CreateInstance(loaded.GetType("SideLoader.SLPack"));
                var bundle = Run("SLPacks.Categories.AssetBundleCategory", "LoadContent", pack, folder.File("a.bundle", new byte[1]));
                Assert.NotNull(bundle);
                // A second request for the same path returns the very same object, so a bundle is
                // loaded once per path and reused.
                Assert.Same(bundle, Run("SLPacks.Categories.AssetBundleCategory", "LoadContent", pack, Path.Combine(folder.Path, "a.bundle")));
                // A null pack gives null instead of a call on a null reference.
                Assert.Null(Run("SLPacks.Categories.AssetBundleCategory", "LoadContent", null, "x"));

                pack.GetType().GetField("Texture2D").SetValue(pack, new Dictionary<string, Texture2D> { { "sigil", new Texture2D(2, 2, TextureFormat.RGBA32, false) } });
                // GetSLPack returns SL.Pack whatever name it is given, so this makes the sigil
                // texture reachable through any pack lookup.
                loaded.GetType("SideLoader.SL").GetField("Pack").SetValue(null, pack);
                var tree = Activator.CreateInstance(loaded.GetType("SideLoader.SL_SkillTree"));
                Func<bool> school = () => (bool)tree.GetType().GetMethod("CreateSchool").Invoke(tree, new object[] { new Dictionary<string, Texture2D>(), "sigil" });
                // The dictionary passed in is empty, so with no pack name the lookup fails; once
                // SLPackName is set, the repaired method also searches that pack's textures and
                // finds sigil.
                Assert.False(school());
                tree.GetType().GetField("SLPackName").SetValue(tree, "ironpetal_cooking_master");
                Assert.True(school());
            }
            // Indexing an empty dictionary with a missing key would throw; the repaired method
            // returns an empty list instead.
            Assert.Empty((List<Texture2D>)Run("SL_Item", "ApplyTexAndMats", new Dictionary<string, List<Texture2D>>(), "none"));
            // Unrepaired, GetGameType returns Name.Substring(3, Length - 3): SL_Item gives Item,
            // but String gives ing. Repaired, a name without that prefix stays whole, hence "Item
            // String".
            Assert.Equal("Item String", Run("Serializer", "GetGameType", loaded.GetType("SideLoader.SL_Item")) + " " + Run("Serializer", "GetGameType", typeof(string)));
            // The Tag passed in is blank, so the unrepaired name comparison returns null for every
            // name.
            Func<string, Tag> tag = name => (Tag)Run("CustomTags", "GetTag", name, new Tag());
            Assert.Equal("Crossbow", tag("Crossbow").TagName);
            // Repaired, a known name gets a tag of that name, and the same instance on each call.
            Assert.Same(tag("Crossbow"), tag("Crossbow"));
            Assert.Equal("Divine", tag("Divine").TagName);
            // A name outside the repaired set still gives null.
            Assert.Null(tag("Sword"));

            var graph = ScriptableObject.CreateInstance<DialogueTreeExt>();
            var trainer = Activator.CreateInstance(loaded.GetType("SideLoader.SL_CharacterTrainer"));
            // The repaired method returns null for this graph and declares gInstigator, typed
            // Character, on the graph's local blackboard.
            Assert.Null(trainer.GetType().GetMethod("ApplyToCharacter").Invoke(trainer, new object[] { graph }));
            Assert.Equal(typeof(Character), graph.localBlackboard.variables["gInstigator"].varType);

            var status = Activator.CreateInstance(loaded.GetType("SideLoader.SL_StatusEffect"));
            foreach (var (field, value) in new[] { ("StatusIdentifier", "Burn"), ("TargetStatusIdentifier", "Fire"), ("ReferenceFamilyUID", "Heat") })
                status.GetType().GetField(field).SetValue(status, value);
            // The message the listener returns was fixed text; after repair it names the status,
            // target and family set above, so Burn, Fire and Heat appear in it.
            Assert.Equal("Exception applying status 'Burn', source 'Fire', family: Heat",
                Run("SLPacks.SLPackManager", "InvokeLateApplyListener", Delegate.CreateDelegate(typeof(Action), status, "OnLateApply")));
            var error = new InvalidOperationException("outer", new ArgumentException("inner"));
            // LogInnerException was empty. Repaired, it passes the full text of the exception,
            // inner exception included, on to LogWarning, which in this target stores the message
            // in SL.Warning.
            Run("SL", "LogInnerException", error);
            Assert.Equal(error.ToString(), loaded.GetType("SideLoader.SL").GetField("Warning").GetValue(null));
        }

        [Fact]
        public void ViewerNamesRandomAndMissingStatusesAndExplainsErrors()
        {
            var loaded = Assembly.Load(AssemblyRepairs.Repair(ViewerTarget(), "enchantments-viewer-descriptions"));
            object Run(string type, string method, params object[] args) { return loaded.GetType("Viewer." + type).GetMethod(method).Invoke(null, args); }
            // A random status effect holding two candidate statuses, Burn and Chill.
            var random = new AddStatusEffectRandom { Statuses = new[] { new StatusEffect { StatusName = "Burn" }, new StatusEffect { StatusName = "Chill" } } };

            // Each of the three status-name reads now gives "Burn / Chill" for a random effect,
            // and Concat joins the three readings.
            Assert.Equal("Burn / ChillBurn / ChillBurn / Chill", Run("ItemEnchantmentInformationHelper", "GetAddStatusEffectsDescription", random));
            // A plain AddStatusEffect has no Status set, so each read gives an empty string
            // instead of a null-reference failure.
            Assert.Equal("", Run("EnchantmentInformationHelper", "GetAddStatusEffectsDescription", new AddStatusEffect()));
            // The bare message boom becomes one that also names the exception type and both
            // arguments.
            Assert.Equal("Exception: boom (item, recipe)", Run("ItemEnchantmentInformationHelper", "BuildDescriptions", "item", "recipe"));
        }

        [Fact]
        public void BankRuleGivesTheCloneACollisionAndLeavesPlacementOut()
        {
            // The bank repair is taken from the catalogue by its target file name and run through
            // its own Transform.
            var rule = KnownRepairs.Create().Single(r => r.FileName == "BankOfAurai.dll");
            var saved = AssemblyRepairs.ReferenceDirectories;
            // References are resolved from the test output directory while the transform runs; the
            // previous directories are restored in finally.
            AssemblyRepairs.ReferenceDirectories = new[] { AppContext.BaseDirectory };
            try
            {
                var loaded = Assembly.Load(rule.Transform(BankTarget()));
                object Run(string type, string method, params object[] args) { return loaded.GetType("BankOfAurai." + type).GetMethod(method).Invoke(null, args); }

                // The clone stored in s_currentBody must now carry a CapsuleCollider.
                Run("BankBody", "AttachCloneGO", new object[] { null });
                Assert.True(((GameObject)loaded.GetType("BankOfAurai.BankBody").GetField("s_currentBody").GetValue(null)).GetComponent<CapsuleCollider>());
                var controller = (DialogueTreeController)Run("BankDialogue", "Attach", new GameObject("banker"));
                // The attached controller must not act on enable.
                Assert.Equal(GraphOwner.EnableAction.DoNothing, controller.enableAction);
                var graph = ScriptableObject.CreateInstance<DialogueTreeExt>();
                Run("BankDialogue", "BuildGraph", graph);
                Assert.Equal(typeof(Character), graph.localBlackboard.variables["gInstigator"].varType);
                // The placement hint is replaced by a plain notice, which is the placement part
                // left out.
                Assert.Equal("No bank branch in this area.", Run("BankBody", "CopyNearestLook"));
                var spots = new List<string> { "saved" };
                loaded.GetType("BankOfAurai.BankSpots").GetField("s_spots").SetValue(null, spots);
                Run("BankSpots", "Load");
                // After Load, the saved entry is gone and the list holds only the town entry from
                // ApplyDefaults.
                Assert.Equal(new[] { "town" }, spots);
            }
            finally { AssemblyRepairs.ReferenceDirectories = saved; }
        }

        /// <summary>SideLoader with every call site that ExtraRepairs.SideLoader and Repairs014-021 rewrite.</summary>
        static byte[] SideLoaderTarget()
        {
            var m = NewModule("SideLoader");
            TypeReference s = m.TypeSystem.String, v = m.TypeSystem.Void, b = m.TypeSystem.Boolean;
            var sl = Class(m, "SideLoader.SL");
            var pack = Class(m, "SideLoader.SLPack");
            Field(pack, "Texture2D", m.R(typeof(Dictionary<string, Texture2D>)));
            // GetSLPack ignores its name and returns the static Pack field, which the test sets to
            // choose the pack.
            Method(sl, "GetSLPack", pack, true, new[] { s }, OpCodes.Ldsfld, Field(sl, "Pack", pack, true), OpCodes.Ret);
            // Log does nothing; it is kept so that Internal_ApplyRecipe has a call to it.
            var log = Method(sl, "Log", v, true, new[] { s }, OpCodes.Ret);
            // LogWarning stores its message in the static Warning field, so the test can read what
            // was logged.
            Method(sl, "LogWarning", v, true, new[] { s }, OpCodes.Ldarg_0, OpCodes.Stsfld, Field(sl, "Warning", s, true), OpCodes.Ret);
            Method(sl, "LogInnerException", v, true, new[] { m.R(typeof(Exception)) }, OpCodes.Ret);
            // LoadAssetBundle passes its path argument straight to AssetBundle.LoadFromFile.
            var loadBundle = Method(pack, "LoadAssetBundle", m.R(typeof(AssetBundle)), false, new[] { s },
                OpCodes.Ldarg_1, OpCodes.Call, m.R(typeof(AssetBundle), "LoadFromFile", typeof(string)), OpCodes.Ret);

            var manager = Class(m, "SideLoader.SLPacks.SLPackManager");
            // Returns its argument, so LoadBaseSLPacks returns the name it would register.
            var addPack = Method(manager, "<LoadBaseSLPacks>g__AddSLPack|0_0", s, true, new[] { s }, OpCodes.Ldarg_0, OpCodes.Ret);
            // Takes entry 0 of Directory.GetDirectories, reduces it to its file name, and passes
            // it to the add step, with a Nop between GetFileName and the call.
            Method(manager, "LoadBaseSLPacks", s, true, new[] { s }, OpCodes.Ldarg_0, OpCodes.Call, m.R(typeof(Directory), "GetDirectories", typeof(string)),
                OpCodes.Ldc_I4_0, OpCodes.Ldelem_Ref, OpCodes.Call, m.R(typeof(Path), "GetFileName", typeof(string)), OpCodes.Nop, OpCodes.Call, addPack, OpCodes.Ret);
            // Returns the fixed listener message, without calling the listener.
            Method(manager, "InvokeLateApplyListener", s, true, new[] { m.R(typeof(Action)) }, OpCodes.Ldstr, "Exception invoking OnLateApply listener!", OpCodes.Ret);
            var category = Class(m, "SideLoader.SLPacks.Categories.AssetBundleCategory");
            // LoadContent calls LoadAssetBundle on the given pack for the given path.
            Method(category, "LoadContent", m.R(typeof(AssetBundle)), true, new[] { pack, s }, OpCodes.Ldarg_0, OpCodes.Ldarg_1, OpCodes.Callvirt, loadBundle, OpCodes.Ret);

            var tree = Class(m, "SideLoader.SL_SkillTree");
            Field(tree, "SLPackName", s);
            var textures = typeof(Dictionary<string, Texture2D>);
            var school = Method(tree, "CreateSchool", b, false, new[] { m.R(textures), s });
            // CreateSchool returns whether the passed dictionary holds the named texture, through
            // TryGetValue into a Texture2D local.
            Emit(school, OpCodes.Ldarg_1, OpCodes.Ldarg_2, OpCodes.Ldloca_S, Local(school, m.R(typeof(Texture2D))),
                OpCodes.Callvirt, m.R(textures, "TryGetValue", typeof(string), typeof(Texture2D).MakeByRefType()), OpCodes.Ret);
            var trainer = Class(m, "SideLoader.SL_CharacterTrainer");
            Field(trainer, "SkillTree", tree);
            // Calls ConnectNodes on the graph argument with two null nodes and zero indexes, and
            // returns the connection.
            Method(trainer, "ApplyToCharacter", m.R(typeof(Connection)), false, new[] { m.R(typeof(Graph)) }, OpCodes.Ldarg_1, OpCodes.Ldnull, OpCodes.Ldnull, OpCodes.Ldc_I4_0, OpCodes.Ldc_I4_0,
                OpCodes.Callvirt, m.R(typeof(Graph), "ConnectNodes", typeof(Node), typeof(Node), typeof(int), typeof(int)), OpCodes.Ret);

            var item = Class(m, "SideLoader.SL_Item");
            var lists = typeof(Dictionary<string, List<Texture2D>>);
            // Reads the dictionary by key through get_Item, which throws when the key is missing.
            Method(item, "ApplyTexAndMats", m.R(typeof(List<Texture2D>)), true, new[] { m.R(lists), s }, OpCodes.Ldarg_0, OpCodes.Ldarg_1, OpCodes.Callvirt, m.R(lists, "get_Item", typeof(string)), OpCodes.Ret);
            Method(item, "GetTexturesFromFolder", m.R(typeof(string[])), true, new[] { s }, OpCodes.Ldarg_0, OpCodes.Call, m.R(typeof(Directory), "GetFiles", typeof(string)), OpCodes.Ret);
            var serializer = Class(m, "SideLoader.Serializer");
            var name = m.R(typeof(Type), "get_Name");
            // Returns Name.Substring(3, Name.Length - 3) for the given type.
            Method(serializer, "GetGameType", s, true, new[] { m.R(typeof(Type)) }, OpCodes.Ldarg_0, OpCodes.Callvirt, name, OpCodes.Ldc_I4_3, OpCodes.Ldarg_0, OpCodes.Callvirt, name,
                OpCodes.Callvirt, m.R(typeof(string), "get_Length"), OpCodes.Ldc_I4_3, OpCodes.Sub, OpCodes.Callvirt, m.R(typeof(string), "Substring", typeof(int), typeof(int)), OpCodes.Ret);
            var tags = Class(m, "SideLoader.CustomTags");
            // Created first so the branch can point at it; it is emitted later as the start of the
            // null-returning path.
            var missing = Instruction.Create(OpCodes.Nop);
            // Returns the passed tag when its TagName equals the name, otherwise null.
            Method(tags, "GetTag", m.R(typeof(Tag)), true, new[] { s, m.R(typeof(Tag)) }, OpCodes.Ldarg_1, OpCodes.Ldfld, m.ImportReference(typeof(Tag).GetField("TagName")), OpCodes.Ldarg_0,
                OpCodes.Call, m.R(typeof(string), "op_Equality", typeof(string), typeof(string)), OpCodes.Brfalse, missing, OpCodes.Ldarg_1, OpCodes.Ret, missing, OpCodes.Ldnull, OpCodes.Ret);

            // Shapes for the repairs without a template: FullExceptions, RandomStatusSettings, 014 and the runic imbues.
            var effect = Class(m, "SideLoader.SL_AddStatusEffect");
            Field(effect, "StatusEffect", s);
            // The random variant derives from SL_AddStatusEffect.
            Class(m, "SideLoader.SL_AddStatusEffectRandom", effect);
            var apply = Method(effect, "ApplyToComponent", v, false, None);
            apply.GenericParameters.Add(new GenericParameter("T", apply));
            // The parameter's type is the method's own generic parameter T, so it can be added
            // only once the method and T exist.
            apply.Parameters.Add(new ParameterDefinition(apply.GenericParameters[0]));
            Local(apply, m.R(typeof(AddStatusEffect)));
            // Reads NoDealer and discards both loaded values, giving ApplyToComponent a NoDealer
            // read inside a generic method with an AddStatusEffect local.
            Emit(apply, OpCodes.Ldarg_0, OpCodes.Ldarg_0, OpCodes.Ldfld, Field(effect, "NoDealer", b), OpCodes.Pop, OpCodes.Pop, OpCodes.Ret);
            var prefabs = typeof(ResourcesPrefabManager);
            var instance = m.R(prefabs, "get_Instance");
            var recipe = Class(m, "SideLoader.SL_Recipe");
            Field(recipe, "UID", s);
            // Gets ResourcesPrefabManager.Instance, looks up item prefab 0, tests it through
            // Object's implicit bool, discards the result, then calls Log with an empty string.
            Method(recipe, "Internal_ApplyRecipe", v, false, None, OpCodes.Call, instance, OpCodes.Ldc_I4_0, OpCodes.Callvirt, m.R(prefabs, "GetItemPrefab", typeof(int)),
                OpCodes.Call, m.R(typeof(UnityEngine.Object), "op_Implicit", typeof(UnityEngine.Object)), OpCodes.Pop, OpCodes.Ldstr, "", OpCodes.Call, log, OpCodes.Ret);
            var status = Class(m, "SideLoader.SL_StatusEffect");
            Field(status, "StatusIdentifier", s);
            Field(status, "ReferenceFamilyUID", s);
            Method(status, "OnLateApply", v, false, None, OpCodes.Ret);
            // Looks up the status prefab named by TargetStatusIdentifier through
            // ResourcesPrefabManager.Instance.
            Method(status, "Internal_DoesTargetExist", m.R(typeof(StatusEffect)), false, None, OpCodes.Call, instance, OpCodes.Ldarg_0, OpCodes.Ldfld, Field(status, "TargetStatusIdentifier", s),
                OpCodes.Callvirt, m.R(prefabs, "GetStatusEffectPrefab", typeof(string)), OpCodes.Ret);
            var blade = Class(m, "SideLoader.SL_RunicBlade");
            var runic = Method(blade, "ApplyToComponent", v, false, None);
            Local(runic, blade);
            var second = Instruction.Create(OpCodes.Call, instance);
            // Both branch targets are created before the body so the branches can point at them.
            var end = Instruction.Create(OpCodes.Ret);
            FieldDefinition main = Field(blade, "MainImbueID", m.TypeSystem.Int32), alt = Field(blade, "AltImbueID", m.TypeSystem.Int32), preset = Field(blade, "Preset", m.TypeSystem.Object);
            // The same block appears twice, once reading MainImbueID and once AltImbueID. Each
            // block stores null into Preset of local 0 and then branches to the instruction right
            // after it.
            Emit(runic, OpCodes.Call, instance, OpCodes.Ldarg_0, OpCodes.Ldfld, main, OpCodes.Pop, OpCodes.Pop, OpCodes.Ldloc_0, OpCodes.Ldnull, OpCodes.Stfld, preset, OpCodes.Nop, OpCodes.Br, second,
                second, OpCodes.Ldarg_0, OpCodes.Ldfld, alt, OpCodes.Pop, OpCodes.Pop, OpCodes.Ldloc_0, OpCodes.Ldnull, OpCodes.Stfld, preset, OpCodes.Nop, OpCodes.Br, end, end);
            return Bytes(m);
        }

        /// <summary>The enchantments viewer: six status-name reads and one error message.</summary>
        static byte[] ViewerTarget()
        {
            var m = NewModule("OutwardEnchantmentsViewer");
            var s = m.TypeSystem.String;
            // Both helper classes get an identical GetAddStatusEffectsDescription.
            foreach (var helper in new[] { "ItemEnchantmentInformationHelper", "EnchantmentInformationHelper" })
            {
                var code = new List<object>();
                // Three reads of Status.StatusName, each result left on the stack for the
                // three-string Concat below.
                for (var i = 0; i < 3; i++)
                    code.AddRange(new object[] { OpCodes.Ldarg_0, OpCodes.Ldfld, m.ImportReference(typeof(AddStatusEffect).GetField("Status")), OpCodes.Callvirt, m.R(typeof(StatusEffect), "get_StatusName") });
                code.AddRange(new object[] { OpCodes.Call, m.R(typeof(string), "Concat", typeof(string), typeof(string), typeof(string)), OpCodes.Ret });
                Method(Class(m, "Viewer." + helper), "GetAddStatusEffectsDescription", s, true, new[] { m.R(typeof(AddStatusEffect)) }, code.ToArray());
            }
            // Returns the message of a new exception carrying boom; its two object parameters are
            // not used.
            Method(m.Types.Single(x => x.Name == "ItemEnchantmentInformationHelper"), "BuildDescriptions", s, true, new[] { m.TypeSystem.Object, m.TypeSystem.Object },
                OpCodes.Ldstr, "boom", OpCodes.Newobj, m.ImportReference(typeof(Exception).GetConstructor(new[] { typeof(string) })), OpCodes.Callvirt, m.R(typeof(Exception), "get_Message"), OpCodes.Ret);
            return Bytes(m);
        }

        /// <summary>The bank mod: the clone, the dialogue and the placement shapes that Repairs016 and 021 check.</summary>
        static byte[] BankTarget()
        {
            var m = NewModule("BankOfAurai");
            TypeReference v = m.TypeSystem.Void, o = m.TypeSystem.Object, go = m.R(typeof(GameObject));
            var body = Class(m, "BankOfAurai.BankBody");
            var attach = Method(body, "AttachCloneGO", v, true, new[] { o });
            Local(attach, go);
            // Creates a GameObject named clone and stores it in s_currentBody, without a collider.
            Emit(attach, OpCodes.Ldstr, "clone", OpCodes.Newobj, m.ImportReference(typeof(GameObject).GetConstructor(new[] { typeof(string) })), OpCodes.Stloc_0,
                OpCodes.Ldloc_0, OpCodes.Stsfld, Field(body, "s_currentBody", go, true), OpCodes.Ret);
            // Returns the placement hint that the bank test expects the repair to replace.
            Method(body, "CopyNearestLook", m.TypeSystem.String, true, None, OpCodes.Ldstr, "No bank spot in this scene yet (F6 to place one).", OpCodes.Ret);

            var dialogue = Class(m, "BankOfAurai.BankDialogue");
            var controller = Method(dialogue, "Attach", m.R(typeof(DialogueTreeController)), true, new[] { go });
            Local(controller, o);
            Local(controller, m.R(typeof(DialogueTreeController)));
            // Adds a DialogueTreeController through the generic AddComponent, stores it in local 1
            // and returns it; local 0 is never used.
            Emit(controller, OpCodes.Ldarg_0, OpCodes.Callvirt, m.ImportReference(typeof(GameObject).GetMethod("AddComponent", Type.EmptyTypes).MakeGenericMethod(typeof(DialogueTreeController))),
                OpCodes.Stloc_1, OpCodes.Ldloc_1, OpCodes.Ret);
            // BuildGraph is empty, so any blackboard variable the test finds comes from the
            // repair.
            Method(dialogue, "BuildGraph", v, true, new[] { m.R(typeof(Graph)) }, OpCodes.Ret);
            var bark = Method(Class(m, "BankOfAurai.BankAudio"), "PlayGreetingBark", v, true, new[] { go, m.R(typeof(Character)) }, OpCodes.Ret);
            var start = Method(Class(m, "DialogueStarter"), "StartDialogue", v, true, None, OpCodes.Ret);
            var talk = Class(m, "BankOfAurai.BankTalkInteraction");
            // Calls StartDialogue, reads m_warmed, plays the greeting bark on m_body with a null
            // character, then calls StartDialogue twice more.
            Method(talk, "OnActivate", v, false, None, OpCodes.Call, start, OpCodes.Ldarg_0, OpCodes.Ldfld, Field(talk, "m_warmed", m.TypeSystem.Boolean), OpCodes.Pop,
                OpCodes.Ldarg_0, OpCodes.Ldfld, Field(talk, "m_body", go), OpCodes.Ldnull, OpCodes.Call, bark, OpCodes.Call, start, OpCodes.Call, start, OpCodes.Ret);

            var plugin = Class(m, "BankOfAurai.BankOfAuraiPlugin");
            var key = Field(plugin, "PlacementKey", o, true);
            // Loads this and the key name with Nops between them, discards both, then sets
            // PlacementKey to null.
            Method(plugin, "Init", v, false, None, OpCodes.Ldarg_0, OpCodes.Nop, OpCodes.Nop, OpCodes.Ldstr, "PlaceBankSpotKey", OpCodes.Nop, OpCodes.Nop,
                OpCodes.Pop, OpCodes.Pop, OpCodes.Ldnull, OpCodes.Stsfld, key, OpCodes.Ret);
            var end = Instruction.Create(OpCodes.Ret);
            var leave = Instruction.Create(OpCodes.Leave, end);
            // Reads PlacementKey, then branches over three Nops to a leave that jumps to the final
            // return.
            Method(plugin, "Update", v, false, None, OpCodes.Ldsfld, key, OpCodes.Pop, OpCodes.Nop, OpCodes.Nop, OpCodes.Nop, OpCodes.Br, leave, leave, end);
            var spots = Class(m, "BankOfAurai.BankSpots");
            var list = Field(spots, "s_spots", m.R(typeof(List<string>)), true);
            // Load only clears s_spots.
            Method(spots, "Load", v, true, None, OpCodes.Ldsfld, list, OpCodes.Callvirt, m.R(typeof(List<string>), "Clear"), OpCodes.Ret);
            // ApplyDefaults appends the single town entry.
            Method(spots, "ApplyDefaults", v, true, None, OpCodes.Ldsfld, list, OpCodes.Ldstr, "town", OpCodes.Callvirt, m.R(typeof(List<string>), "Add", typeof(string)), OpCodes.Ret);
            return Bytes(m);
        }
    }
}
