/*
 * Runs the Harmony transpilers and helper methods of several combat fixes against hand-built
 * instruction lists and small game objects. Each transpiler test checks the exact rewritten
 * sequence. It also checks that labels move onto newly inserted leading instructions, and that
 * input lacking the expected shape throws InvalidOperationException. The helper tests call the
 * fixes' static methods while Statics sets their static state for the duration of a using block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Xunit;
using static Tests.Il;

namespace Tests
{
    public class PluginFixesA_CombatFixes
    {
        /// <summary>
        /// A real ILGenerator from a dynamic method taking a StatusEffect, for transpilers that
        /// need to define new labels.
        /// </summary>
        static ILGenerator Generator() { return new DynamicMethod("t", typeof(void), new[] { typeof(StatusEffect) }).GetILGenerator(); }

        [Fact]
        public void StatusActivationSkipsVisualsOfAnInactiveStatus()
        {
            var sync = I(OpCodes.Call, AccessTools.Method(typeof(EffectSynchronizer), "SynchronizeEffects"));
            var label = new Label();
            var fx = I(OpCodes.Ldarg_0); fx.labels.Add(label);
            var ret = I(OpCodes.Ret);
            // Code(n) repeats the synchronize call n times before the labelled fx load; the same
            // sync, fx and ret instruction objects are shared by every list it builds.
            List<CodeInstruction> Code(int syncs) => Enumerable.Repeat(0, syncs).SelectMany(_ => new[] { I(OpCodes.Ldarg_0), I(OpCodes.Ldc_I4_0), sync })
                .Concat(new[] { fx, I(OpCodes.Ldfld, AccessTools.Field(typeof(StatusEffect), "m_fxTrans")), I(OpCodes.Ldnull), I(OpCodes.Pop), I(OpCodes.Pop), ret }).ToList();

            // With three synchronize calls their nine instructions fill indices 0 to 8, so the
            // inserted check starts at index 9.
            var code = Run("StatusActivationVisualFix", "Transpile", Code(3), Generator());

            // The new instruction at 9 takes fx's label, so jumps that used to land on fx now run
            // the IsActive check first.
            Assert.Equal(new[] { label }, code[9].labels);
            Assert.True(code[10].Calls(AccessTools.PropertyGetter(typeof(StatusEffect), "IsActive")));
            Assert.Equal(OpCodes.Brfalse, code[11].opcode);
            // When IsActive is false the branch goes to a label placed on the final ret, skipping
            // the visuals.
            Assert.Contains((Label)code[11].operand, ret.labels);
            Assert.Same(fx, code[12]);
            Assert.Empty(fx.labels);
            // With two synchronize calls the expected pattern is absent and the transpiler
            // refuses.
            Assert.Throws<InvalidOperationException>(() => Run("StatusActivationVisualFix", "Transpile", Code(2), Generator()));
        }

        [Fact]
        public void ImpactResistanceOfHundredOrMoreReturnsZero()
        {
            var label = new Label();
            // The original formula, arg2 * (1 - local0 * 0.01), with a label on its first
            // instruction.
            CodeInstruction[] Formula() { var first = I(OpCodes.Ldarg_2); first.labels.Add(label); return new[] { first, I(OpCodes.Ldc_R4, 1f), I(OpCodes.Ldloc_0), I(OpCodes.Ldc_R4, 0.01f), I(OpCodes.Mul), I(OpCodes.Sub), I(OpCodes.Mul) }; }

            var code = Run("ImpactResistanceCap", "Transpile", Formula().Append(I(OpCodes.Ret)).ToList(), Generator());

            // The cap goes before the formula: if local0 is below 100 or NaN (blt.un), it jumps to
            // the formula, otherwise it returns 0. With arg2 40 and local0 150 the formula alone
            // would give 40 * (1 - 1.5) = -20; the cap returns 0.
            Assert.Equal(new[] { OpCodes.Ldloc_0, OpCodes.Ldc_R4, OpCodes.Blt_Un, OpCodes.Ldc_R4, OpCodes.Ret, OpCodes.Ldarg_2 }, code.Take(6).Select(c => c.opcode));
            Assert.Equal(new[] { label }, code[0].labels);
            Assert.Equal(new object[] { 100f, 0f }, new[] { code[1].operand, code[3].operand });
            // The cap's branch target is a new label on the formula's first instruction, while the
            // old label moved to the cap's first instruction.
            Assert.Equal(new[] { (Label)code[2].operand }, code[5].labels);
            // Two copies of the formula are rejected: the transpiler expects exactly one.
            Assert.Throws<InvalidOperationException>(() => Run("ImpactResistanceCap", "Transpile", Formula().Concat(Formula()).Append(I(OpCodes.Ret)).ToList(), Generator()));
        }

        [Fact]
        public void SpellbindLookupReturnsOneOwnedCopyAndItsPlayersReinstantiate()
        {
            using (new Statics().Set("SpellbindVisualOwnershipFix", "holder", null).Set("SpellbindVisualOwnershipFix", "asset", null))
            {
                var prefab = new GameObject("Scorch", typeof(VFXSystem));
                // Passes key and prefab in an array so the by-ref prefab written by AfterLookup
                // can be read back from index 1.
                object[] Lookup(string key) { var args = new object[] { key, prefab }; Fix.Call("SpellbindVisualOwnershipFix", "AfterLookup", args); return args; }

                var copy = (GameObject)Lookup("TormentBlast_NormalScorch_VfxScorch")[1];

                Assert.NotSame(prefab, copy);
                Assert.Equal("Scorch", copy.name);
                // The copy is a separate, inactive object named like the prefab and carrying a
                // SpellbindVisualAsset component.
                Assert.False(copy.activeSelf);
                Assert.NotNull(copy.GetComponent(Fix.Type("SpellbindVisualAsset")));
                // A second lookup of the same key returns the cached copy, and any other key
                // leaves the prefab untouched.
                Assert.Same(copy, Lookup("TormentBlast_NormalScorch_VfxScorch")[1]);
                Assert.Same(prefab, Lookup("Other")[1]);
                var play = new PlayVFX { VFX = copy, VfxAlreadyInst = true };
                // For a PlayVFX pointing at the copy, BeforeInit clears VfxAlreadyInst.
                Fix.Call("SpellbindVisualOwnershipFix", "BeforeInit", play);
                Assert.False(play.VfxAlreadyInst);
            }
        }

        [Fact]
        public void MergedJinxSkipsAMissingVisual()
        {
            var label = new Label();
            var first = I(OpCodes.Ldarg_0); first.labels.Add(label);
            var code = Run("JinxVisualFix", "Transpile", new List<CodeInstruction> { first, I(OpCodes.Ldfld, AccessTools.Field(typeof(AddStatusEffectRandom), "VfxSystems")), I(OpCodes.Ldloc_0),
                I(OpCodes.Ldelem_Ref), I(OpCodes.Ldarg_1), I(OpCodes.Ldnull), I(OpCodes.Callvirt, AccessTools.Method(typeof(VFXSystem), "Play")), I(OpCodes.Ret) });

            // The field load, element load, null argument and virtual Play call collapse into one
            // static PlayOptional call taking the effect, the index and the first argument; the
            // original label stays on the first instruction.
            Assert.Equal(new[] { OpCodes.Ldarg_0, OpCodes.Ldloc_0, OpCodes.Ldarg_1, OpCodes.Call, OpCodes.Ret }, code.Select(c => c.opcode));
            Assert.Equal(new[] { label }, code[0].labels);
            Assert.Equal("PlayOptional", ((System.Reflection.MethodInfo)code[3].operand).Name);
            // Running the transpiler on its own output throws, so it cannot apply twice.
            Assert.Throws<InvalidOperationException>(() => Run("JinxVisualFix", "Transpile", code));

            // One visual slot, left null, against five statuses.
            var jinx = new AddStatusEffectRandom { SourceSynchronizer = new Item { ItemID = 8201000 }, VfxSystems = new VFXSystem[1],
                Statuses = new[] { "Burn", "Chill", "Doom", "Curse", "Haunted" }.Select(n => new StatusEffect { IdentifierName = n }).ToArray() };
            using (var log = new LogCapture())
            using (new Statics().Set("MendicantsCompatibility", "costRoutingReady", true).Set("MendicantsCompatibility", "merged", "merged")
                .Set("JinxVisualFix", "reported", false).Set("JinxVisualFix", "log", new ManualLogSource("t")))
            {
                // Index 0 hits the null visual and index 3 lies past the one-slot array; neither
                // call throws, and with reported reset to false beforehand the two calls log the
                // warning once.
                Fix.Call("JinxVisualFix", "PlayOptional", jinx, 0, null);
                Fix.Call("JinxVisualFix", "PlayOptional", jinx, 3, null);
                Assert.Single(log.Lines, l => l.Contains("Merged Jinx has a missing optional visual"));
            }
        }

        [Fact]
        public void SpellslingerBowTestAcceptsAnEmptyHand()
        {
            var target = new Label();
            // The original test compares CurrentWeapon.Type with 200 and branches to target when
            // they are equal.
            var code = Run("SpellslingerHitFix", "Transpile", new List<CodeInstruction> { I(OpCodes.Ldarg_0), I(OpCodes.Callvirt, AccessTools.PropertyGetter(typeof(Character), "CurrentWeapon")),
                I(OpCodes.Ldfld, AccessTools.Field(typeof(Weapon), "Type")), I(OpCodes.Ldc_I4, 200), I(OpCodes.Beq_S, target), I(OpCodes.Ldc_I4_0), I(OpCodes.Ret), I(OpCodes.Ret) });

            // The field load, constant and beq become a call to IsBow and brtrue_s to the same
            // target, one instruction fewer.
            Assert.Equal(7, code.Count);
            Assert.True(code[2].Calls(AccessTools.Method(Fix.Type("SpellslingerHitFix"), "IsBow")));
            Assert.Equal((OpCodes.Brtrue_S, (object)target), (code[3].opcode, code[3].operand));
            // IsBow returns false for a missing weapon, where the original field load would throw
            // on null, and true for a bow.
            Assert.False((bool)Fix.Call("SpellslingerHitFix", "IsBow", (Weapon)null));
            Assert.True((bool)Fix.Call("SpellslingerHitFix", "IsBow", new Weapon { Type = Weapon.WeaponType.Bow }));
            Assert.Throws<InvalidOperationException>(() => Run("SpellslingerHitFix", "Transpile", code));
        }
    }
}
