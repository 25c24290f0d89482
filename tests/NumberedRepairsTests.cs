/*
 * Builds small assemblies with Mono.Cecil, runs one AssemblyRepairs key over each, and checks the
 * rewritten behaviour by executing it. A shared engine module and game module define an object
 * type with an implicit bool conversion, plus Skill, Item and Weapon types whose owner getter
 * reads a plain Owner field. Every target is loaded, together with those two modules, into its own
 * collectible load context. That context resolves references only to assemblies loaded into it.
 * Owned builds game objects with or without an owner, and the null-owner and null-object cases of
 * the repairs hinge on this.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using LorriMex;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Xunit;
using static Tests.CecilTarget;

namespace Tests
{
    /// <summary>The Cecil rewrites of Repairs015-022 and SharedRecipeSyncRepair, one key each, on Cecil-built targets.</summary>
    public class NumberedRepairsTests
    {
        // A plain engine and game for the targets to reference: Object with Unity's implicit bool,
        // and owner-carrying Skill, Item and Weapon.
        static readonly ModuleDefinition Unity = NewModule("UnityEngine"), Game = NewModule("Assembly-CSharp");
        static readonly TypeDefinition UnityObject = Class(Unity, "UnityEngine.Object");
        /// <summary>
        /// Returns whether the argument is non-null: cgt.un of a reference against null is true
        /// only for a non-null reference.
        /// </summary>
        static readonly MethodDefinition Implicit = Method(UnityObject, "op_Implicit", Unity.TypeSystem.Boolean, true, new[] { (TypeReference)UnityObject },
            I(OpCodes.Ldarg_0), I(OpCodes.Ldnull), I(OpCodes.Cgt_Un), I(OpCodes.Ret));
        static readonly TypeDefinition Character = Class(Game, "Character", Game.ImportReference(UnityObject)), Synchronizer = Class(Game, "EffectSynchronizer", Game.ImportReference(UnityObject));
        /// <summary>
        /// Always true here, so an owned object passes the owner checks and only a missing owner or
        /// object fails them.
        /// </summary>
        static readonly MethodDefinition IsLocalPlayer = Method(Character, "get_IsLocalPlayer", Game.TypeSystem.Boolean, false, None, I(OpCodes.Ldc_I4_1), I(OpCodes.Ret));
        static readonly FieldDefinition Owner = Field(Synchronizer, "Owner", Character);
        /// <summary>
        /// Reads the Owner field, which stays null unless Owned assigns a Character.
        /// </summary>
        static readonly MethodDefinition GetOwner = Method(Synchronizer, "get_OwnerCharacter", Character, false, None, I(OpCodes.Ldarg_0), I(OpCodes.Ldfld, Owner), I(OpCodes.Ret));
        /// <summary>
        /// Weapon derives from Item, so a Weapon can be passed where the hooks below take an Item.
        /// </summary>
        static readonly TypeDefinition Skill = Class(Game, "Skill", Synchronizer), Item = Class(Game, "Item", Synchronizer), Weapon = Class(Game, "Weapon", Item);
        /// <summary>
        /// Serialized once and reused: Load puts them into every context, and the base-damage test
        /// writes them out as reference files.
        /// </summary>
        static readonly byte[] UnityBytes = Bytes(Unity), GameBytes = Bytes(Game);

        [Fact]
        public void DeferredRunicVisualsDropsTheEagerProbesFromAwake()
        {
            var m = NewModule("RunicDagger");
            var dispatcher = Class(m, "Runic.Visuals");
            var count = Field(dispatcher, "Probes", m.TypeSystem.Int32, true);
            // Both probes increment the static Probes counter, so the count shows how many of them
            // ran.
            var bump = new[] { I(OpCodes.Ldsfld, count), I(OpCodes.Ldc_I4_1), I(OpCodes.Add), I(OpCodes.Stsfld, count), I(OpCodes.Ret) };
            var captured = Method(dispatcher, "TryRefreshCapturedTextureState", null, false, new[] { m.TypeSystem.Int32 }, bump);
            // Copies the instructions so the two method bodies do not share instruction objects.
            var source = Method(dispatcher, "TryRefreshRunicBladeSourceMaterial", null, false, None, bump.Select(i => I(i.OpCode, i.Operand)).ToArray());
            Method(dispatcher, "PreloadRunicBladeMaterialWhenReady", null, false, None, I(OpCodes.Ret));
            // Before the repair, Awake calls both probes and would leave Probes at 2.
            Method(dispatcher, "Awake", null, false, None,
                I(OpCodes.Ldarg_0), I(OpCodes.Ldc_I4_0), I(OpCodes.Call, captured), I(OpCodes.Ldarg_0), I(OpCodes.Call, source), I(OpCodes.Ret));

            var type = T(Load(AssemblyRepairs.Repair(Bytes(m), "deferred-runic-dagger")), "Runic.Visuals");
            type.GetMethod("Awake").Invoke(Activator.CreateInstance(type), null);

            // Awake ran yet no probe did, so the repair removed both calls from it.
            Assert.Equal(0, type.GetField("Probes").GetValue(null));
            // Calling the probe directly still counts, so the repair left the probe's own body
            // intact.
            type.GetMethod("TryRefreshRunicBladeSourceMaterial").Invoke(Activator.CreateInstance(type), null);
            Assert.Equal(1, type.GetField("Probes").GetValue(null));
        }

        [Theory]
        [InlineData("crusader-effect-name", "MakeOnConsecrationAllyPrefab")]
        [InlineData("relic-effect-name", "MakeCurseOfVulnrability")]
        public void EffectNameNamesTheNewEffectTransformOnce(string key, string maker)
        {
            var m = NewModule("RelicKeeper");
            var effect = Class(m, "SideLoader.SL_EffectTransform");
            Field(effect, "TransformName", m.TypeSystem.String);
            // The static maker returns a freshly constructed effect transform, using Methods[0] as
            // the constructor for newobj, with TransformName left null.
            Method(Class(m, "RelicKeeper.EffectInitializer"), maker, effect, true, None,
                I(OpCodes.Newobj, effect.Methods[0]), I(OpCodes.Ret));

            var repaired = AssemblyRepairs.Repair(Bytes(m), key);
            var made = T(Load(repaired), "RelicKeeper.EffectInitializer").GetMethod(maker).Invoke(null, null);

            // The repair makes the maker set TransformName to "Normal" on the object it returns.
            Assert.Equal("Normal", made.GetType().GetField("TransformName").GetValue(made));
            // Running the same key over already repaired bytes is refused, so the key applies at
            // most once.
            Assert.Equal("Effect name already supplied", Assert.Throws<InvalidOperationException>(() => AssemblyRepairs.Repair(repaired, key)).Message);
        }

        [Fact]
        public void MartialOwnerMakesEligibleFalseWithoutItemOrOwner()
        {
            var m = NewModule("MartialArtist");
            var behaviour = Class(m, "MartialArtist.BastardBehaviour", m.ImportReference(UnityObject));
            // Eligible reads item.OwnerCharacter.IsLocalPlayer with no null checks, so before the
            // repair a null item or an item without an owner throws NullReferenceException.
            Method(behaviour, "Eligible", m.TypeSystem.Boolean, false, new[] { m.ImportReference(Item) },
                I(OpCodes.Ldarg_1), I(OpCodes.Callvirt, m.ImportReference(GetOwner)), I(OpCodes.Callvirt, m.ImportReference(IsLocalPlayer)), I(OpCodes.Ret));

            var context = Load(AssemblyRepairs.Repair(Bytes(m), "martial-owner"));
            var type = T(context, "MartialArtist.BastardBehaviour");
            // Each call builds a new behaviour instance and invokes Eligible on it with the given
            // item.
            Func<object, object> eligible = item => type.GetMethod("Eligible").Invoke(Activator.CreateInstance(type), new[] { item });

            // A null item and an ownerless item now yield false instead of throwing; an owned item
            // keeps the original true.
            Assert.Equal(false, eligible(null));
            Assert.Equal(false, eligible(Owned(context, "Item", false)));
            Assert.Equal(true, eligible(Owned(context, "Item", true)));
        }

        [Fact]
        public void SharedRecipesJoinUnhooksOnlyTheTwoSyncPatches()
        {
            var m = NewModule("SharedRecipes");
            var plugin = Class(m, "SharedRecipes.Plugin");
            var patch = Ref(m, "0Harmony", "HarmonyLib.HarmonyPatch");
            // Three nested classes of Plugin, each carrying a HarmonyPatch attribute whose type is
            // only referenced from 0Harmony.
            foreach (var name in new[] { "NetworkLEvelLoader_UnPauseGameplay", "CharacterRecipeKnowledge_LearnRecipe", "Other_Patch" })
                Class(m, name, null, plugin).CustomAttributes.Add(new CustomAttribute(Call(patch, ".ctor", m.TypeSystem.Void, true)));

            // Read with Cecil rather than loaded, so the 0Harmony reference never has to be
            // resolved.
            var repaired = Read(AssemblyRepairs.Repair(Bytes(m), "shared-recipes-join")).GetType("SharedRecipes.Plugin").NestedTypes;

            // Nested types keep their creation order: the two sync patches lose the attribute and
            // Other_Patch keeps its one.
            Assert.Equal(new[] { 0, 0, 1 }, repaired.Select(t => t.CustomAttributes.Count(a => a.AttributeType.FullName == "HarmonyLib.HarmonyPatch")));
        }

        [Fact]
        public void FlameAnorTagPassesTheStaffLiteralThroughItsTag()
        {
            var m = NewModule("CrusadersEquipment");
            var tag = Class(m, "Tag");
            var name = Field(tag, "TagName", m.TypeSystem.String);
            var concat = m.ImportReference(typeof(string).GetMethod("Concat", new[] { typeof(string), typeof(string) }));
            var flame = Class(m, "CrusadersEquipment.FlameOfAnor");
            // GetOrMakeTag builds a Tag whose TagName is "tag:" followed by its argument.
            var getOrMake = Method(flame, "GetOrMakeTag", tag, true, new[] { m.TypeSystem.String },
                I(OpCodes.Newobj, tag.Methods[0]), I(OpCodes.Dup), I(OpCodes.Ldstr, "tag:"), I(OpCodes.Ldarg_0), I(OpCodes.Call, concat), I(OpCodes.Stfld, name), I(OpCodes.Ret));
            // Unrepaired, MakeEnchant makes a tag from "Other", discards its name and returns the
            // bare literal "StaffOffHand".
            Method(flame, "MakeEnchant", m.TypeSystem.String, true, None,
                I(OpCodes.Ldstr, "Other"), I(OpCodes.Call, getOrMake), I(OpCodes.Ldfld, name), I(OpCodes.Pop), I(OpCodes.Ldstr, "StaffOffHand"), I(OpCodes.Ret));

            var make = T(Load(AssemblyRepairs.Repair(Bytes(m), "flame-anor-tag")), "CrusadersEquipment.FlameOfAnor").GetMethod("MakeEnchant");

            // After the repair the literal goes through GetOrMakeTag and the tag's name comes
            // back: "tag:" + "StaffOffHand".
            Assert.Equal("tag:StaffOffHand", make.Invoke(null, null));
        }

        [Fact]
        public void BaseDamagePreviewRunsThePostfixesOnlyForLiveWeapons()
        {
            var m = NewModule("BaseDamageModifiers");
            var outer = Class(m, "BaseDamageModifiers.BaseDamageModifiers");
            var count = Field(outer, "Calls", m.TypeSystem.Int32, true);
            // Two nested hook classes, each with a static Postfix whose fourth parameter is an
            // Item; every call that runs the body increments Calls.
            foreach (var name in new[] { "WeaponStats_GetAttackDamage", "WeaponStats_GetAttackImpact" })
                Method(Class(m, name, null, outer), "Postfix", null, true, new[] { m.ImportReference(Weapon), m.TypeSystem.Object, m.TypeSystem.Object, m.ImportReference(Item) },
                    I(OpCodes.Ldsfld, count), I(OpCodes.Ldc_I4_1), I(OpCodes.Add), I(OpCodes.Stsfld, count), I(OpCodes.Ret));

            byte[] repaired;
            using (var references = new TempFolder())
            {
                references.File("UnityEngine.dll", UnityBytes);
                references.File("Assembly-CSharp.dll", GameBytes);
                // The repair is given the folder holding the engine and game modules; the static
                // setting is reset in finally so it does not outlive this repair, even when Repair
                // throws.
                AssemblyRepairs.ReferenceDirectories = new[] { references.Path };
                try { repaired = AssemblyRepairs.Repair(Bytes(m), "base-damage-preview"); }
                finally { AssemblyRepairs.ReferenceDirectories = new string[0]; }
            }
            var context = Load(repaired);
            var type = T(context, "BaseDamageModifiers.BaseDamageModifiers");
            // Three items times two hooks make six calls; only the two with a Weapon reach the
            // counter, so a null item or a plain Item leaves it unchanged.
            foreach (var item in new[] { null, Owned(context, "Item", true), Owned(context, "Weapon", true) })
                foreach (var hook in type.GetNestedTypes())
                    hook.GetMethod("Postfix").Invoke(null, new[] { null, null, null, item });

            Assert.Equal(2, type.GetField("Calls").GetValue(null));
        }

        [Fact]
        public void ChampionsVigilAddsTheTwoParticleAliases()
        {
            var m = NewModule("Outward_Champions_of_Elatt");
            var library = Class(m, "Champions_of_Elatt.SceneFXLibrary");
            var known = Class(m, "Known", null, library);
            var names = Field(known, "Names", new ArrayType(m.TypeSystem.String));
            // The constructor keeps only its third argument, the names array, in Names.
            var create = Method(known, ".ctor", null, false, new[] { m.TypeSystem.String, m.TypeSystem.String, names.FieldType },
                I(OpCodes.Ldarg_0), I(OpCodes.Ldarg_3), I(OpCodes.Stfld, names), I(OpCodes.Ret));
            var vigil = Field(library, "Vigil", known, true);
            // The static constructor builds Vigil with a one-entry names array holding
            // "VigilCorruption".
            Method(library, ".cctor", null, true, None,
                I(OpCodes.Ldstr, "VigilCorruption (1)"), I(OpCodes.Ldstr, "AntiqueField"), I(OpCodes.Ldc_I4_1), I(OpCodes.Newarr, m.TypeSystem.String),
                I(OpCodes.Dup), I(OpCodes.Ldc_I4_0), I(OpCodes.Ldstr, "VigilCorruption"), I(OpCodes.Stelem_Ref), I(OpCodes.Newobj, create), I(OpCodes.Stsfld, vigil), I(OpCodes.Ret));

            var type = T(Load(AssemblyRepairs.Repair(Bytes(m), "champions-vigil-effect")), "Champions_of_Elatt.SceneFXLibrary");
            var value = type.GetField("Vigil").GetValue(null);

            // The repair appends the two particle-system aliases after the original name, in this
            // order.
            Assert.Equal(new[] { "VigilCorruption", "Particle System (VigilCorruption) (1)", "Particle System (VigilCorruption)" }, value.GetType().GetField("Names").GetValue(value));
        }

        [Fact]
        public void ShinobiCooldownOwnerFallsBackWithoutSkillOrOwner()
        {
            var m = NewModule("TrainersOfAurai");
            var manager = Class(m, "Shinobi.ShinobiNinjutsuManager");
            // Made before it is placed so the Brfalse below can target it; it ends up as the
            // next-to-last instruction, returning true.
            var fallback = I(OpCodes.Ldc_I4_1);
            // Prefix(ref bool, Skill) returns true when the skill's owner is not the local player.
            // Otherwise it stores the skill's implicit bool in the ref argument and returns false.
            // Unrepaired, a null skill or an ownerless skill throws at the owner checks.
            Method(Class(m, "Skill_InCooldown", null, manager), "Prefix", m.TypeSystem.Boolean, true, new[] { new ByReferenceType(m.TypeSystem.Boolean), m.ImportReference(Skill) },
                I(OpCodes.Ldarg_1), I(OpCodes.Callvirt, m.ImportReference(GetOwner)), I(OpCodes.Callvirt, m.ImportReference(IsLocalPlayer)), I(OpCodes.Brfalse, fallback),
                I(OpCodes.Ldarg_0), I(OpCodes.Ldarg_1), I(OpCodes.Call, m.ImportReference(Implicit)), I(OpCodes.Stind_I1), I(OpCodes.Ldc_I4_0), I(OpCodes.Ret), fallback, I(OpCodes.Ret));

            var context = Load(AssemblyRepairs.Repair(Bytes(m), "shinobi-cooldown-owner"));
            var prefix = T(context, "Shinobi.ShinobiNinjutsuManager+Skill_InCooldown").GetMethod("Prefix");
            // Kept as an array so that reflection's write-back of the by-ref argument shows up in
            // owned[0].
            var owned = new[] { false, Owned(context, "Skill", true) };

            // A null skill and an ownerless skill now take the fallback and return true.
            Assert.Equal(true, prefix.Invoke(null, new object[] { false, null }));
            Assert.Equal(true, prefix.Invoke(null, new[] { false, Owned(context, "Skill", false) }));
            // An owned skill keeps the original path: it returns false and writes true, the
            // non-null skill's implicit bool, into the ref argument.
            Assert.Equal(false, prefix.Invoke(null, owned));
            Assert.Equal(true, owned[0]);
        }

        /// <summary>The target in a context of its own, beside the engine and game above.</summary>
        static AssemblyLoadContext Load(byte[] target)
        {
            // Each target gets a fresh context, so assemblies with the same names can be loaded
            // again for every test.
            var context = new Isolated();
            context.LoadFromStream(new MemoryStream(UnityBytes));
            context.LoadFromStream(new MemoryStream(GameBytes));
            context.LoadFromStream(new MemoryStream(target));
            return context;
        }

        /// <summary>Binds references to the assemblies loaded into it, not to the stand-ins beside the tests.</summary>
        sealed class Isolated : AssemblyLoadContext
        {
            /// <summary>
            /// Unnamed and collectible, so the context can be unloaded.
            /// </summary>
            public Isolated() : base(null, true) { }
            /// <summary>
            /// Resolves a reference by simple name to an assembly already loaded here; for any
            /// other name it returns null, which hands resolution to the default context.
            /// </summary>
            protected override Assembly Load(AssemblyName name) => Assemblies.FirstOrDefault(a => a.GetName().Name == name.Name);
        }

        /// <summary>
        /// Searches every assembly in the context; Single throws unless exactly one defines the
        /// name, and nested types use the '+' form.
        /// </summary>
        static Type T(AssemblyLoadContext context, string name) => context.Assemblies.Select(a => a.GetType(name)).Single(t => t != null);

        /// <summary>A game object of the named type, with or without an owning character.</summary>
        static object Owned(AssemblyLoadContext context, string type, bool owned)
        {
            var value = Activator.CreateInstance(T(context, type));
            // GetField without binding flags sees only public fields, so Owner must be public; an
            // owned object gets a new Character as its owner.
            if (owned) value.GetType().GetField("Owner").SetValue(value, Activator.CreateInstance(T(context, "Character")));
            return value;
        }
    }
}
