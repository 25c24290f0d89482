/*
 * Patches game and mod methods at load time to correct several combat behaviours: a status effect
 * that is no longer active skips its visual setup, mitigated impact is clamped when resistance
 * reaches 100, a shared spell visual is handed out as a private clone, a missing optional hex
 * visual is skipped, and a bow check accepts an empty weapon slot. Each class has an Install
 * method that first removes its own earlier patches, then checks the target assembly files against
 * fixed SHA-256 digests and the expected instruction layout before patching. Any failure throws
 * inside Install, which unpatches and logs a warning, so the original method keeps running.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace AetherialEndeavorsFixes;

internal static class StatusActivationVisualFix
{
	private const string Owner = "Torletra.AetherialEndeavorsFixes.StatusActivationVisual";

	internal static void Install(string managed, ManualLogSource logger)
	{
		Harmony harmony = new Harmony(Owner);
		// Removing patches under this class's Harmony ID first means a repeated Install does not
		// stack a second transpiler on the same method.
		harmony.UnpatchSelf();
		try
		{
			using (FileStream inputStream = File.OpenRead(Path.Combine(managed, "Assembly-CSharp.dll")))
			{
				using SHA256 sha = SHA256.Create();
				// The patch is applied only when the game assembly's SHA-256 matches this one
				// digest, because the transpiler relies on that build's exact IL.
				if (BitConverter.ToString(sha.ComputeHash(inputStream)).Replace("-", "").ToLowerInvariant() != "01acb2e4bf1026868f021233bbd923f50a4d971e24582412879cca955f7adfa7")
				{
					throw new InvalidOperationException("Unsupported game assembly.");
				}
			}
			harmony.Patch(AccessTools.Method(typeof(StatusEffect), "Activate", new Type[]
			{
				typeof(Character),
				typeof(bool)
			}), null, null, new HarmonyMethod(typeof(StatusActivationVisualFix), "Transpile"));
			logger.LogInfo("Status activation visual guard ready: self-removed statuses no longer initialize visuals after their effects finish.");
		}
		catch (Exception ex)
		{
			// Clears any patch that was applied before the exception, so the method runs unpatched
			// rather than half-modified.
			harmony.UnpatchSelf();
			logger.LogWarning("Status activation visual guard inactive; original activation retained. " + ex);
		}
	}

	/// <summary>
	/// Inserts an IsActive test just before the instruction that loads this.m_fxTrans. If the
	/// status is no longer active at that point, control jumps to the method's single return and
	/// skips the remaining visual setup.
	/// </summary>
	internal static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions, ILGenerator generator)
	{
		List<CodeInstruction> code = instructions.ToList();
		FieldInfo fx = AccessTools.Field(typeof(StatusEffect), "m_fxTrans");
		int fxLoad = code.FindIndex(c => c.opcode == OpCodes.Ldfld && object.Equals(c.operand, fx));
		MethodInfo sync = AccessTools.Method(typeof(EffectSynchronizer), "SynchronizeEffects", new Type[] { typeof(EffectSynchronizer.EffectCategories) });
		// The guard site must be the ldarg.0/ldfld pair followed by ldnull and must come after
		// exactly three SynchronizeEffects calls. A single ret and no exception blocks are
		// required because the inserted branch jumps straight to that ret and would be invalid if
		// it crossed a try region.
		if (fxLoad < 1 || code[fxLoad - 1].opcode != OpCodes.Ldarg_0 || code[fxLoad + 1].opcode != OpCodes.Ldnull || code.Take(fxLoad).Count(c => c.Calls(sync)) != 3 || code.Count(c => c.opcode == OpCodes.Ret) != 1 || code.Any(c => c.blocks.Count != 0))
		{
			throw new InvalidOperationException("Status activation visual boundary differs from the verified layout.");
		}
		int start = fxLoad - 1;
		Label label = generator.DefineLabel();
		// Attaching the new label to the only ret makes brfalse act as an early exit.
		code.Single(c => c.opcode == OpCodes.Ret).labels.Add(label);
		CodeInstruction testActive = new CodeInstruction(OpCodes.Ldarg_0);
		// Labels move from the old first instruction to the inserted ldarg.0, so branches that
		// used to land on the m_fxTrans load now pass through the IsActive test first.
		testActive.labels.AddRange(code[start].labels);
		code[start].labels.Clear();
		code.InsertRange(start, new CodeInstruction[]
		{
			testActive,
			new CodeInstruction(OpCodes.Call, AccessTools.PropertyGetter(typeof(StatusEffect), "IsActive")),
			new CodeInstruction(OpCodes.Brfalse, label)
		});
		return code;
	}
}
internal static class ImpactResistanceCap
{
	internal const string Owner = "Torletra.AetherialEndeavorsFixes.ImpactResistanceCap";

	internal static void Install(string managed, ManualLogSource log)
	{
		Harmony harmony = new Harmony(Owner);
		harmony.UnpatchSelf();
		try
		{
			string path = Path.Combine(managed, "Assembly-CSharp.dll");
			using (FileStream inputStream = File.OpenRead(path))
			{
				using SHA256 sha = SHA256.Create();
				if (BitConverter.ToString(sha.ComputeHash(inputStream)).Replace("-", "").ToLowerInvariant() != "01acb2e4bf1026868f021233bbd923f50a4d971e24582412879cca955f7adfa7")
				{
					throw new InvalidOperationException("Unsupported game assembly.");
				}
			}
			harmony.Patch(AccessTools.Method(typeof(CharacterStats), "GetMitigatedImpact", new Type[]
			{
				typeof(Tag[]),
				typeof(float),
				typeof(bool)
			}), null, null, new HarmonyMethod(typeof(ImpactResistanceCap), "Transpile"));
			log.LogInfo("Impact resistance calculation guarded against values above 100; stored resistance is preserved.");
		}
		catch (Exception ex)
		{
			harmony.UnpatchSelf();
			log.LogWarning("Impact resistance correction inactive; original calculation retained. " + ex);
		}
	}

	internal static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions, ILGenerator generator)
	{
		List<CodeInstruction> code = instructions.ToList();
		List<int> matches = new List<int>();
		// Searches for arg2 * (1 - local0 * 0.01). The index i marks the ldloc.0, so i - 2 is the
		// ldarg.2 where the calculation starts.
		for (int i = 2; i + 4 < code.Count; i++)
		{
			if (code[i - 2].opcode == OpCodes.Ldarg_2 && code[i - 1].opcode == OpCodes.Ldc_R4 && (float)code[i - 1].operand == 1f && code[i].opcode == OpCodes.Ldloc_0 && code[i + 1].opcode == OpCodes.Ldc_R4 && (float)code[i + 1].operand == 0.01f && code[i + 2].opcode == OpCodes.Mul && code[i + 3].opcode == OpCodes.Sub && code[i + 4].opcode == OpCodes.Mul)
			{
				matches.Add(i);
			}
		}
		if (matches.Count != 1)
		{
			throw new InvalidOperationException("Impact mitigation instruction shape differs from the verified calculation.");
		}
		// The inserted code contains its own ret, so the method must have one exit and no
		// exception blocks for the early return to be valid.
		if (code.Count(c => c.opcode == OpCodes.Ret) != 1 || code.Any(c => c.blocks.Count != 0))
		{
			throw new InvalidOperationException("Unexpected impact calculation control flow.");
		}
		int start = matches[0] - 2;
		Label label = generator.DefineLabel();
		CodeInstruction capTest = new CodeInstruction(OpCodes.Ldloc_0);
		capTest.labels.AddRange(code[start].labels);
		code[start].labels.Clear();
		// Existing branch targets move to the inserted test, and the new label marks the original
		// calculation so the test can fall back to it.
		code[start].labels.Add(label);
		// If local0 < 100, blt.un jumps to the original formula; for example, 40 gives arg2 * 0.6.
		// Otherwise 0 is returned at once; for example, 120 gives 0 instead of arg2 * -0.2. A NaN
		// compares unordered, so it also takes the original path.
		code.InsertRange(start, new CodeInstruction[]
		{
			capTest,
			new CodeInstruction(OpCodes.Ldc_R4, 100f),
			new CodeInstruction(OpCodes.Blt_Un, label),
			new CodeInstruction(OpCodes.Ldc_R4, 0f),
			new CodeInstruction(OpCodes.Ret)
		});
		return code;
	}
}
/// <summary>
/// Marker component added to the cached clone so BeforeInit can recognise it.
/// </summary>
internal sealed class SpellbindVisualAsset : MonoBehaviour
{
}
internal static class SpellbindVisualOwnershipFix
{
	private const string Owner = "Torletra.AetherialEndeavorsFixes.SpellbindVisualOwnership";

	private const string Key = "TormentBlast_NormalScorch_VfxScorch";

	/// <summary>
	/// Inactive root kept across scene loads. Children placed under it stay inactive, so the cached
	/// clone never plays by itself.
	/// </summary>
	private static GameObject holder;

	/// <summary>
	/// Single clone returned for every lookup of Key. It is rebuilt only if Unity reports it
	/// destroyed.
	/// </summary>
	private static GameObject asset;

	private static string Hash(string file)
	{
		using FileStream inputStream = File.OpenRead(file);
		using SHA256 sha = SHA256.Create();
		return BitConverter.ToString(sha.ComputeHash(inputStream)).Replace("-", "").ToLowerInvariant();
	}

	internal static void Install(string managed, ManualLogSource logger)
	{
		Harmony harmony = new Harmony(Owner);
		harmony.UnpatchSelf();
		try
		{
			// Without the SideLoader assembly, nothing is patched and no warning is logged.
			// SingleOrDefault throws if two assemblies share that name, which ends in the catch
			// block.
			Assembly assembly = AppDomain.CurrentDomain.GetAssemblies().SingleOrDefault(a => a.GetName().Name == "SideLoader");
			if (assembly == null)
			{
				return;
			}
			if (Hash(assembly.Location) != "5da977a019f2158e9217a0e86c4be05a039ea0cd1a1ba6a78a759aa2931d9052" || Hash(Path.Combine(managed, "Assembly-CSharp.dll")) != "01acb2e4bf1026868f021233bbd923f50a4d971e24582412879cca955f7adfa7")
			{
				throw new InvalidOperationException("Unsupported SideLoader or game assembly.");
			}
			Type type = assembly.GetType("SideLoader.SL_PlayVFX", throwOnError: true);
			Type nestedType = type.GetNestedType("VFXPrefabs", BindingFlags.Public | BindingFlags.NonPublic);
			// The postfix compares the lookup argument's enum name with Key, so the enum must
			// define that name.
			if (nestedType == null || !Enum.IsDefined(nestedType, Key))
			{
				throw new InvalidOperationException("Expected Torment visual enum unavailable.");
			}
			MethodInfo method = AccessTools.Method(type, "GetVfxSystem", new Type[] { nestedType });
			if (method == null || method.ReturnType != typeof(GameObject))
			{
				throw new InvalidOperationException("Unsupported visual lookup signature.");
			}
			harmony.Patch(method, null, new HarmonyMethod(typeof(SpellbindVisualOwnershipFix), "AfterLookup"));
			// The postfix replaces the looked-up prefab, and the prefix on StartInit then marks
			// effects that received the clone.
			harmony.Patch(AccessTools.Method(typeof(PlayVFX), "StartInit", Type.EmptyTypes), new HarmonyMethod(typeof(SpellbindVisualOwnershipFix), "BeforeInit"));
			logger.LogInfo("Spellbind visual ownership fix ready: each effect owns its playback instance.");
		}
		catch (Exception ex)
		{
			harmony.UnpatchSelf();
			logger.LogWarning("Spellbind visual ownership fix inactive; original visual lookup retained. " + ex);
		}
	}

	/// <summary>
	/// Runs after GetVfxSystem. The result is replaced only when the argument's name is Key and the
	/// result exists and has a VFXSystem. Every other lookup passes through unchanged.
	/// </summary>
	private static void AfterLookup(object __0, ref GameObject __result)
	{
		if (__0 == null || __0.ToString() != Key || !__result || !__result.GetComponent<VFXSystem>())
		{
			return;
		}
		if (!asset)
		{
			if (!holder)
			{
				holder = new GameObject("Aetherial Endeavors visual assets");
				holder.SetActive(false);
				UnityEngine.Object.DontDestroyOnLoad(holder);
			}
			// Instantiate with worldPositionStays false puts the copy under the inactive holder at
			// its local transform.
			asset = UnityEngine.Object.Instantiate(__result, holder.transform, false);
			// Copying the name keeps Unity's "(Clone)" suffix off the copy.
			asset.name = __result.name;
			asset.SetActive(false);
			asset.AddComponent<SpellbindVisualAsset>();
		}
		__result = asset;
	}

	/// <summary>
	/// For any PlayVFX whose VFX carries the marker, VfxAlreadyInst is cleared before StartInit
	/// runs; the install log ties this to each effect owning its playback instance.
	/// </summary>
	private static void BeforeInit(PlayVFX __instance)
	{
		if (__instance && __instance.VFX && __instance.VFX.GetComponent<SpellbindVisualAsset>())
		{
			__instance.VfxAlreadyInst = false;
		}
	}
}
internal static class JinxVisualFix
{
	private const string Owner = "Torletra.AetherialEndeavorsFixes.JinxVisual";

	/// <summary>
	/// Order matters: PlayOptional compares status names with this array in sequence.
	/// </summary>
	private static readonly string[] Hexes = new string[] { "Burn", "Chill", "Doom", "Curse", "Haunted" };

	private static ManualLogSource log;

	/// <summary>
	/// Limits the missing-visual message to one per session.
	/// </summary>
	private static bool reported;

	internal static void Install(ManualLogSource logger)
	{
		Harmony harmony = new Harmony(Owner);
		harmony.UnpatchSelf();
		log = logger;
		// When the merged-jinx flag is false, no patch is installed and the logger is still
		// stored.
		if (!MendicantsCompatibility.MergedJinxReady)
		{
			return;
		}
		try
		{
			harmony.Patch(AccessTools.Method(typeof(AddStatusEffectRandom), "ActivateLocally", new Type[]
			{
				typeof(Character),
				typeof(object[])
			}), null, null, new HarmonyMethod(typeof(JinxVisualFix), "Transpile"));
			logger.LogInfo("Merged Jinx optional visual guard ready.");
		}
		catch (Exception ex)
		{
			harmony.UnpatchSelf();
			logger.LogWarning("Jinx visual guard inactive; original visuals retained. " + ex);
		}
	}

	/// <summary>
	/// Replaces the inline VfxSystems[slot].Play(affected, null) call. The call is skipped only
	/// when the effect comes from the item with ID 8201000, has exactly these five statuses in
	/// order, and its visual at slot is missing. All other cases call Play exactly as before.
	/// </summary>
	private static void PlayOptional(AddStatusEffectRandom effect, int slot, Character affected)
	{
		Item sourceItem = effect.SourceSynchronizer as Item;
		// Null status entries are mapped to an empty name, so a null status in any position
		// prevents a match instead of throwing.
		bool mergedJinx = MendicantsCompatibility.MergedJinxReady && sourceItem && sourceItem.ItemID == 8201000 && effect.Statuses != null && effect.Statuses.Length == Hexes.Length && effect.Statuses.Select(s => s ? s.IdentifierName : "").SequenceEqual(Hexes);
		VFXSystem[] vfxSystems = effect.VfxSystems;
		// For example, with the five hexes matched and a VfxSystems array of length 3, slot 4 logs
		// once and plays nothing.
		if (mergedJinx && (vfxSystems == null || slot < 0 || slot >= vfxSystems.Length || !vfxSystems[slot]))
		{
			if (!reported && log != null)
			{
				reported = true;
				log.LogInfo("Merged Jinx has a missing optional visual; native hex application and remaining skill effects continue.");
			}
		}
		else
		{
			vfxSystems[slot].Play(affected, null);
		}
	}

	internal static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions)
	{
		List<CodeInstruction> code = instructions.ToList();
		FieldInfo vfx = AccessTools.Field(typeof(AddStatusEffectRandom), "VfxSystems");
		MethodInfo play = AccessTools.Method(typeof(VFXSystem), "Play", new Type[]
		{
			typeof(Character),
			typeof(Character)
		});
		List<int> matches = new List<int>();
		for (int i = 0; i + 6 < code.Count; i++)
		{
			// Matches the exact sequence ldarg.0, ldfld VfxSystems, ldloc.0, ldelem.ref, ldarg.1,
			// ldnull, call Play, which is the inline array index and Play call.
			if (code[i].opcode == OpCodes.Ldarg_0 && code[i + 1].opcode == OpCodes.Ldfld && object.Equals(code[i + 1].operand, vfx) && code[i + 2].opcode == OpCodes.Ldloc_0 && code[i + 3].opcode == OpCodes.Ldelem_Ref && code[i + 4].opcode == OpCodes.Ldarg_1 && code[i + 5].opcode == OpCodes.Ldnull && code[i + 6].Calls(play))
			{
				matches.Add(i);
			}
		}
		if (matches.Count != 1)
		{
			throw new InvalidOperationException("Random-status visual tail differs from the verified layout.");
		}
		int start = matches[0];
		// The six instructions after the first are removed, so any label or block on them would be
		// lost; only the first one's labels and blocks are carried over.
		if (code.Skip(start + 1).Take(6).Any(c => c.labels.Count != 0 || c.blocks.Count != 0))
		{
			throw new InvalidOperationException("Unexpected boundary inside the random-status visual tail.");
		}
		CodeInstruction loadEffect = new CodeInstruction(OpCodes.Ldarg_0);
		loadEffect.labels.AddRange(code[start].labels);
		loadEffect.blocks.AddRange(code[start].blocks);
		code.RemoveRange(start, 7);
		// PlayOptional receives the effect, local 0 as the slot index, and argument 1 as the
		// affected character, in that order.
		code.InsertRange(start, new CodeInstruction[]
		{
			loadEffect,
			new CodeInstruction(OpCodes.Ldloc_0),
			new CodeInstruction(OpCodes.Ldarg_1),
			new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(JinxVisualFix), "PlayOptional"))
		});
		return code;
	}
}
internal static class SpellslingerHitFix
{
	internal const string Owner = "Torletra.AetherialEndeavorsFixes.SpellslingerHit";

	private static string Hash(string file)
	{
		using FileStream inputStream = File.OpenRead(file);
		using SHA256 sha = SHA256.Create();
		return BitConverter.ToString(sha.ComputeHash(inputStream)).Replace("-", "").ToLowerInvariant();
	}

	internal static void Install(string managed, ManualLogSource logger)
	{
		Harmony harmony = new Harmony(Owner);
		harmony.UnpatchSelf();
		try
		{
			// The handler is located by a nested type name rather than an assembly name. When no
			// loaded assembly defines it, Install returns without patching.
			Assembly[] trainers = (from a in AppDomain.CurrentDomain.GetAssemblies()
				where a.GetType("AscendedClass.MagesDamageManager+Character_OnReceiveHit", throwOnError: false) != null
				select a).ToArray();
			if (trainers.Length == 0)
			{
				return;
			}
			// More than one defining assembly, or a file digest that differs, is treated as
			// unsupported.
			if (trainers.Length != 1 || Hash(trainers[0].Location) != "aecfd8b2e133b35023a0960bf3226337e43d8562a73a05ac3769730c483670de" || Hash(Path.Combine(managed, "Assembly-CSharp.dll")) != "01acb2e4bf1026868f021233bbd923f50a4d971e24582412879cca955f7adfa7")
			{
				throw new InvalidOperationException("Trainers or game assembly differs from the verified build.");
			}
			MethodInfo method = AccessTools.Method(trainers[0].GetType("AscendedClass.MagesDamageManager+Character_OnReceiveHit", throwOnError: true), "Prefix", new Type[]
			{
				typeof(Character),
				typeof(Weapon),
				typeof(float),
				typeof(DamageList),
				typeof(Vector3),
				typeof(Vector3),
				typeof(float),
				typeof(float),
				typeof(Character),
				typeof(float)
			});
			if (method == null || method.ReturnType != typeof(void))
			{
				throw new InvalidOperationException("Unsupported Spellslinger hit-handler signature.");
			}
			harmony.Patch(method, null, null, new HarmonyMethod(typeof(SpellslingerHitFix), "Transpile"));
			logger.LogInfo("Spellslinger hit fix ready: Bolt Draw accepts an empty main hand without interrupting incoming hits.");
		}
		catch (Exception ex)
		{
			harmony.UnpatchSelf();
			logger.LogWarning("Spellslinger hit correction inactive; original handler retained. " + ex);
		}
	}

	internal static bool IsBow(Weapon weapon)
	{
		// Unity's bool conversion means a null or destroyed weapon gives false instead of a field
		// read on a missing object.
		return weapon && weapon.Type == Weapon.WeaponType.Bow;
	}

	/// <summary>
	/// Rewrites CurrentWeapon.Type == 200 followed by beq into IsBow(CurrentWeapon) followed by
	/// brtrue. The branch target stays the same, and an empty main hand now counts as "not a bow"
	/// rather than failing.
	/// </summary>
	internal static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions)
	{
		List<CodeInstruction> code = instructions.ToList();
		MethodInfo weapon = AccessTools.PropertyGetter(typeof(Character), "CurrentWeapon");
		FieldInfo type = AccessTools.Field(typeof(Weapon), "Type");
		List<int> matches = new List<int>();
		for (int i = 1; i + 2 < code.Count; i++)
		{
			// Only the ldc.i4 form with an int operand of 200 matches; short constant forms are
			// not accepted.
			if (code[i - 1].Calls(weapon) && code[i].opcode == OpCodes.Ldfld && object.Equals(code[i].operand, type) && code[i + 1].opcode == OpCodes.Ldc_I4 && object.Equals(code[i + 1].operand, 200) && (code[i + 2].opcode == OpCodes.Beq || code[i + 2].opcode == OpCodes.Beq_S))
			{
				matches.Add(i);
			}
		}
		if (matches.Count != 1)
		{
			throw new InvalidOperationException("Spellslinger bow-test instruction shape differs from the verified handler.");
		}
		int typeLoad = matches[0];
		// The constant at typeLoad + 1 is removed, so a label or block on it would be lost.
		if (code[typeLoad + 1].labels.Count != 0 || code[typeLoad + 1].blocks.Count != 0)
		{
			throw new InvalidOperationException("Unexpected branch or exception boundary inside Spellslinger bow test.");
		}
		CodeInstruction isBow = new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(SpellslingerHitFix), "IsBow"));
		isBow.labels.AddRange(code[typeLoad].labels);
		isBow.blocks.AddRange(code[typeLoad].blocks);
		code[typeLoad] = isBow;
		// The branch keeps its short or long form. It is changed before RemoveAt so that typeLoad
		// + 2 still points at the branch.
		code[typeLoad + 2].opcode = ((code[typeLoad + 2].opcode == OpCodes.Beq_S) ? OpCodes.Brtrue_S : OpCodes.Brtrue);
		code.RemoveAt(typeLoad + 1);
		return code;
	}
}
