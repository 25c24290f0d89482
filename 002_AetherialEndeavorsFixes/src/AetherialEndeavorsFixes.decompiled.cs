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
		Harmony harmony = new Harmony("Torletra.AetherialEndeavorsFixes.StatusActivationVisual");
		// Removing this owner's patches first makes a repeated Install replace rather than stack
		// the transpiler.
		harmony.UnpatchSelf();
		try
		{
			using (FileStream inputStream = File.OpenRead(Path.Combine(managed, "Assembly-CSharp.dll")))
			{
				using SHA256 sHA = SHA256.Create();
				// Patch only the exact game build whose IL layout was verified. Any other hash
				// throws into the catch, which keeps the original method.
				if (BitConverter.ToString(sHA.ComputeHash(inputStream)).Replace("-", "").ToLowerInvariant() != "01acb2e4bf1026868f021233bbd923f50a4d971e24582412879cca955f7adfa7")
				{
					throw new InvalidOperationException("Unsupported game assembly.");
				}
			}
			harmony.Patch(AccessTools.Method(typeof(StatusEffect), "Activate", new Type[2]
			{
				typeof(Character),
				typeof(bool)
			}), null, null, new HarmonyMethod(typeof(StatusActivationVisualFix), "Transpile"));
			logger.LogInfo((object)"Status activation visual guard ready: self-removed statuses no longer initialize visuals after their effects finish.");
		}
		catch (Exception ex)
		{
			// Drop any patch applied before the failure so the method is fully original.
			harmony.UnpatchSelf();
			logger.LogWarning((object)("Status activation visual guard inactive; original activation retained. " + ex));
		}
	}

	internal static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions, ILGenerator generator)
	{
		List<CodeInstruction> list = instructions.ToList();
		System.Reflection.FieldInfo fx = AccessTools.Field(typeof(StatusEffect), "m_fxTrans");
		int num = list.FindIndex((CodeInstruction c) => c.opcode == OpCodes.Ldfld && object.Equals(c.operand, fx));
		System.Reflection.MethodInfo sync = AccessTools.Method(typeof(EffectSynchronizer), "SynchronizeEffects", new Type[1] { typeof(EffectSynchronizer.EffectCategories) });
		// Accept only the verified shape: ldarg.0 before and ldnull after the field load, exactly
		// three SynchronizeEffects calls ahead of it, one ret and no exception blocks. The jump to
		// ret would be invalid from inside a try block.
		if (num < 1 || list[num - 1].opcode != OpCodes.Ldarg_0 || list[num + 1].opcode != OpCodes.Ldnull || list.Take(num).Count((CodeInstruction c) => c.Calls(sync)) != 3 || list.Count((CodeInstruction c) => c.opcode == OpCodes.Ret) != 1 || list.Any((CodeInstruction c) => c.blocks.Count != 0))
		{
			throw new InvalidOperationException("Status activation visual boundary differs from the verified layout.");
		}
		int num2 = num - 1;
		Label label = generator.DefineLabel();
		list.Single((CodeInstruction c) => c.opcode == OpCodes.Ret).labels.Add(label);
		CodeInstruction codeInstruction = new CodeInstruction(OpCodes.Ldarg_0);
		// Branches that targeted the old first instruction must hit the IsActive test too, so its
		// labels move onto the inserted ldarg.0.
		codeInstruction.labels.AddRange(list[num2].labels);
		list[num2].labels.Clear();
		// Before the first m_fxTrans access, test IsActive and jump to the single ret when it is
		// false. This skips everything from that point to the end, the visual setup included.
		list.InsertRange(num2, new CodeInstruction[3]
		{
			codeInstruction,
			new CodeInstruction(OpCodes.Call, AccessTools.PropertyGetter(typeof(StatusEffect), "IsActive")),
			new CodeInstruction(OpCodes.Brfalse, label)
		});
		return list;
	}
}
internal static class ImpactResistanceCap
{
	internal const string Owner = "Torletra.AetherialEndeavorsFixes.ImpactResistanceCap";

	internal static void Install(string managed, ManualLogSource log)
	{
		Harmony harmony = new Harmony("Torletra.AetherialEndeavorsFixes.ImpactResistanceCap");
		harmony.UnpatchSelf();
		try
		{
			string path = Path.Combine(managed, "Assembly-CSharp.dll");
			using (FileStream inputStream = File.OpenRead(path))
			{
				using SHA256 sHA = SHA256.Create();
				if (BitConverter.ToString(sHA.ComputeHash(inputStream)).Replace("-", "").ToLowerInvariant() != "01acb2e4bf1026868f021233bbd923f50a4d971e24582412879cca955f7adfa7")
				{
					throw new InvalidOperationException("Unsupported game assembly.");
				}
			}
			harmony.Patch(AccessTools.Method(typeof(CharacterStats), "GetMitigatedImpact", new Type[3]
			{
				typeof(Tag[]),
				typeof(float),
				typeof(bool)
			}), null, null, new HarmonyMethod(typeof(ImpactResistanceCap), "Transpile"));
			log.LogInfo((object)"Impact resistance calculation guarded against values above 100; stored resistance is preserved.");
		}
		catch (Exception ex)
		{
			harmony.UnpatchSelf();
			log.LogWarning((object)("Impact resistance correction inactive; original calculation retained. " + ex));
		}
	}

	internal static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions, ILGenerator generator)
	{
		List<CodeInstruction> list = instructions.ToList();
		List<int> list2 = new List<int>();
		for (int i = 2; i + 4 < list.Count; i++)
		{
			if (list[i - 2].opcode == OpCodes.Ldarg_2 && list[i - 1].opcode == OpCodes.Ldc_R4 && (float)list[i - 1].operand == 1f && list[i].opcode == OpCodes.Ldloc_0 && list[i + 1].opcode == OpCodes.Ldc_R4 && (float)list[i + 1].operand == 0.01f && list[i + 2].opcode == OpCodes.Mul && list[i + 3].opcode == OpCodes.Sub && list[i + 4].opcode == OpCodes.Mul)
			{
				list2.Add(i);
			}
		}
		if (list2.Count != 1)
		{
			throw new InvalidOperationException("Impact mitigation instruction shape differs from the verified calculation.");
		}
		// The early ret is only valid outside try blocks, so any exception block or second return
		// makes the layout unverified.
		if (list.Count((CodeInstruction c) => c.opcode == OpCodes.Ret) != 1 || list.Any((CodeInstruction c) => c.blocks.Count != 0))
		{
			throw new InvalidOperationException("Unexpected impact calculation control flow.");
		}
		int num = list2[0] - 2;
		Label label = generator.DefineLabel();
		// Jumps that targeted the original ldarg.2 now land on the new cap test, so no path skips
		// it. The label put on ldarg.2 is where values below 100 continue.
		CodeInstruction codeInstruction = new CodeInstruction(OpCodes.Ldloc_0);
		codeInstruction.labels.AddRange(list[num].labels);
		list[num].labels.Clear();
		list[num].labels.Add(label);
		// When stored resistance is 100 or more, return 0 before the original arg2 * (1 -
		// resistance * 0.01) runs. With resistance 120 and impact 50 that formula gives 50 * -0.2
		// = -10, now 0; resistance 40 still gives 50 * 0.6 = 30. Blt_Un also branches on NaN, so a
		// NaN resistance still reaches the original formula.
		list.InsertRange(num, new CodeInstruction[5]
		{
			codeInstruction,
			new CodeInstruction(OpCodes.Ldc_R4, 100f),
			new CodeInstruction(OpCodes.Blt_Un, label),
			new CodeInstruction(OpCodes.Ldc_R4, 0f),
			new CodeInstruction(OpCodes.Ret)
		});
		return list;
	}
}
internal sealed class SpellbindVisualAsset : MonoBehaviour
{
}
internal static class SpellbindVisualOwnershipFix
{
	private const string Owner = "Torletra.AetherialEndeavorsFixes.SpellbindVisualOwnership";

	private const string Key = "TormentBlast_NormalScorch_VfxScorch";

	private static GameObject holder;

	private static GameObject asset;

	private static string Hash(string file)
	{
		using FileStream inputStream = File.OpenRead(file);
		using SHA256 sHA = SHA256.Create();
		return BitConverter.ToString(sHA.ComputeHash(inputStream)).Replace("-", "").ToLowerInvariant();
	}

	internal static void Install(string managed, ManualLogSource logger)
	{
		Harmony harmony = new Harmony("Torletra.AetherialEndeavorsFixes.SpellbindVisualOwnership");
		harmony.UnpatchSelf();
		try
		{
			Assembly assembly = AppDomain.CurrentDomain.GetAssemblies().SingleOrDefault((Assembly a) => a.GetName().Name == "SideLoader");
			if (assembly == null)
			{
				// SideLoader is absent; return quietly, leaving no patch and no warning.
				return;
			}
			// Both SideLoader and the game assembly must match the verified hashes. A mismatch
			// throws, and the catch leaves the original lookup.
			if (Hash(assembly.Location) != "5da977a019f2158e9217a0e86c4be05a039ea0cd1a1ba6a78a759aa2931d9052" || Hash(Path.Combine(managed, "Assembly-CSharp.dll")) != "01acb2e4bf1026868f021233bbd923f50a4d971e24582412879cca955f7adfa7")
			{
				throw new InvalidOperationException("Unsupported SideLoader or game assembly.");
			}
			Type type = assembly.GetType("SideLoader.SL_PlayVFX", throwOnError: true);
			Type nestedType = type.GetNestedType("VFXPrefabs", BindingFlags.Public | BindingFlags.NonPublic);
			if (nestedType == null || !Enum.IsDefined(nestedType, "TormentBlast_NormalScorch_VfxScorch"))
			{
				throw new InvalidOperationException("Expected Torment visual enum unavailable.");
			}
			System.Reflection.MethodInfo method = AccessTools.Method(type, "GetVfxSystem", new Type[1] { nestedType });
			if (method == null || method.ReturnType != typeof(GameObject))
			{
				throw new InvalidOperationException("Unsupported visual lookup signature.");
			}
			harmony.Patch(method, null, new HarmonyMethod(typeof(SpellbindVisualOwnershipFix), "AfterLookup"));
			harmony.Patch(AccessTools.Method(typeof(PlayVFX), "StartInit", Type.EmptyTypes), new HarmonyMethod(typeof(SpellbindVisualOwnershipFix), "BeforeInit"));
			logger.LogInfo((object)"Spellbind visual ownership fix ready: each effect owns its playback instance.");
		}
		catch (Exception ex)
		{
			harmony.UnpatchSelf();
			logger.LogWarning((object)("Spellbind visual ownership fix inactive; original visual lookup retained. " + ex));
		}
	}

	private static void AfterLookup(object __0, ref GameObject __result)
	{
		// Only the named enum value with a result holding a VFXSystem is redirected. Other lookups
		// and null results pass through untouched.
		if (__0 == null || __0.ToString() != "TormentBlast_NormalScorch_VfxScorch" || !__result || !__result.GetComponent<VFXSystem>())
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
			// The holder stays inactive and survives scene loads, so the copy parented under it
			// never runs on its own. It keeps the original name.
			asset = UnityEngine.Object.Instantiate(__result, holder.transform, false);
			asset.name = __result.name;
			asset.SetActive(false);
			// The marker tells BeforeInit which PlayVFX components point at the private copy.
			asset.AddComponent<SpellbindVisualAsset>();
		}
		// Every later lookup of this visual gets the same private copy, created once and recreated
		// only if Unity has destroyed it.
		__result = asset;
	}

	private static void BeforeInit(PlayVFX __instance)
	{
		if ((bool)__instance && (bool)__instance.VFX && (bool)__instance.VFX.GetComponent<SpellbindVisualAsset>())
		{
			// Cleared only for effects whose VFX carries the marker; all other effects keep their
			// flag unchanged.
			__instance.VfxAlreadyInst = false;
		}
	}
}
internal static class JinxVisualFix
{
	private const string Owner = "Torletra.AetherialEndeavorsFixes.JinxVisual";

	private static readonly string[] Hexes = new string[5] { "Burn", "Chill", "Doom", "Curse", "Haunted" };

	private static ManualLogSource log;

	private static bool reported;

	internal static void Install(ManualLogSource logger)
	{
		Harmony harmony = new Harmony("Torletra.AetherialEndeavorsFixes.JinxVisual");
		harmony.UnpatchSelf();
		log = logger;
		// The log source is stored before this check, and any earlier patch is already removed, so
		// a later call starts clean.
		if (!MendicantsCompatibility.MergedJinxReady)
		{
			return;
		}
		try
		{
			harmony.Patch(AccessTools.Method(typeof(AddStatusEffectRandom), "ActivateLocally", new Type[2]
			{
				typeof(Character),
				typeof(object[])
			}), null, null, new HarmonyMethod(typeof(JinxVisualFix), "Transpile"));
			logger.LogInfo((object)"Merged Jinx optional visual guard ready.");
		}
		catch (Exception ex)
		{
			harmony.UnpatchSelf();
			logger.LogWarning((object)("Jinx visual guard inactive; original visuals retained. " + ex));
		}
	}

	private static void PlayOptional(AddStatusEffectRandom effect, int slot, Character affected)
	{
		Item sourceItem = effect.SourceSynchronizer as Item;
		bool flag = MendicantsCompatibility.MergedJinxReady && (bool)sourceItem && sourceItem.ItemID == 8201000 && effect.Statuses != null && effect.Statuses.Length == Hexes.Length && effect.Statuses.Select((StatusEffect s) => s ? s.IdentifierName : "").SequenceEqual(Hexes);
		VFXSystem[] vfxSystems = effect.VfxSystems;
		// The missing slot is skipped only for the merged Jinx: item 8201000 whose statuses match
		// Hexes exactly and in order. A null status compares as an empty name. Any other effect
		// indexes and plays as before.
		if (flag && (vfxSystems == null || slot < 0 || slot >= vfxSystems.Length || !vfxSystems[slot]))
		{
			// The skip is reported once per process, not once per cast.
			if (!reported && log != null)
			{
				reported = true;
				log.LogInfo((object)"Merged Jinx has a missing optional visual; native hex application and remaining skill effects continue.");
			}
		}
		else
		{
			vfxSystems[slot].Play(affected, null);
		}
	}

	internal static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions)
	{
		List<CodeInstruction> list = instructions.ToList();
		System.Reflection.FieldInfo vfx = AccessTools.Field(typeof(AddStatusEffectRandom), "VfxSystems");
		System.Reflection.MethodInfo play = AccessTools.Method(typeof(VFXSystem), "Play", new Type[2]
		{
			typeof(Character),
			typeof(Character)
		});
		List<int> list2 = new List<int>();
		for (int i = 0; i + 6 < list.Count; i++)
		{
			if (list[i].opcode == OpCodes.Ldarg_0 && list[i + 1].opcode == OpCodes.Ldfld && object.Equals(list[i + 1].operand, vfx) && list[i + 2].opcode == OpCodes.Ldloc_0 && list[i + 3].opcode == OpCodes.Ldelem_Ref && list[i + 4].opcode == OpCodes.Ldarg_1 && list[i + 5].opcode == OpCodes.Ldnull && list[i + 6].Calls(play))
			{
				list2.Add(i);
			}
		}
		if (list2.Count != 1)
		{
			throw new InvalidOperationException("Random-status visual tail differs from the verified layout.");
		}
		int num = list2[0];
		// The six removed instructions after the first must carry no labels or blocks, because
		// removing them would drop jump targets.
		if (list.Skip(num + 1).Take(6).Any((CodeInstruction c) => c.labels.Count != 0 || c.blocks.Count != 0))
		{
			throw new InvalidOperationException("Unexpected boundary inside the random-status visual tail.");
		}
		CodeInstruction codeInstruction = new CodeInstruction(OpCodes.Ldarg_0);
		codeInstruction.labels.AddRange(list[num].labels);
		codeInstruction.blocks.AddRange(list[num].blocks);
		// Seven instructions that index VfxSystems and call Play(affected, null) become one
		// PlayOptional call with the same effect, slot and target. Both leave the stack as it was.
		list.RemoveRange(num, 7);
		list.InsertRange(num, new CodeInstruction[4]
		{
			codeInstruction,
			new CodeInstruction(OpCodes.Ldloc_0),
			new CodeInstruction(OpCodes.Ldarg_1),
			new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(JinxVisualFix), "PlayOptional"))
		});
		return list;
	}
}
internal static class SpellslingerHitFix
{
	internal const string Owner = "Torletra.AetherialEndeavorsFixes.SpellslingerHit";

	private static string Hash(string file)
	{
		using FileStream inputStream = File.OpenRead(file);
		using SHA256 sHA = SHA256.Create();
		return BitConverter.ToString(sHA.ComputeHash(inputStream)).Replace("-", "").ToLowerInvariant();
	}

	internal static void Install(string managed, ManualLogSource logger)
	{
		Harmony harmony = new Harmony("Torletra.AetherialEndeavorsFixes.SpellslingerHit");
		harmony.UnpatchSelf();
		try
		{
			// Zero matching assemblies means the trainer is absent and nothing is patched. More
			// than one is treated as unverified.
			Assembly[] array = (from a in AppDomain.CurrentDomain.GetAssemblies()
				where a.GetType("AscendedClass.MagesDamageManager+Character_OnReceiveHit", throwOnError: false) != null
				select a).ToArray();
			if (array.Length == 0)
			{
				return;
			}
			if (array.Length != 1 || Hash(array[0].Location) != "aecfd8b2e133b35023a0960bf3226337e43d8562a73a05ac3769730c483670de" || Hash(Path.Combine(managed, "Assembly-CSharp.dll")) != "01acb2e4bf1026868f021233bbd923f50a4d971e24582412879cca955f7adfa7")
			{
				throw new InvalidOperationException("Trainers or game assembly differs from the verified build.");
			}
			System.Reflection.MethodInfo method = AccessTools.Method(array[0].GetType("AscendedClass.MagesDamageManager+Character_OnReceiveHit", throwOnError: true), "Prefix", new Type[10]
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
			logger.LogInfo((object)"Spellslinger hit fix ready: Bolt Draw accepts an empty main hand without interrupting incoming hits.");
		}
		catch (Exception ex)
		{
			harmony.UnpatchSelf();
			logger.LogWarning((object)("Spellslinger hit correction inactive; original handler retained. " + ex));
		}
	}

	internal static bool IsBow(Weapon weapon)
	{
		return (bool)weapon && weapon.Type == Weapon.WeaponType.Bow;
	}

	internal static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions)
	{
		List<CodeInstruction> list = instructions.ToList();
		System.Reflection.MethodInfo weapon = AccessTools.PropertyGetter(typeof(Character), "CurrentWeapon");
		System.Reflection.FieldInfo type = AccessTools.Field(typeof(Weapon), "Type");
		List<int> list2 = new List<int>();
		for (int i = 1; i + 2 < list.Count; i++)
		{
			if (list[i - 1].Calls(weapon) && list[i].opcode == OpCodes.Ldfld && object.Equals(list[i].operand, type) && list[i + 1].opcode == OpCodes.Ldc_I4 && object.Equals(list[i + 1].operand, 200) && (list[i + 2].opcode == OpCodes.Beq || list[i + 2].opcode == OpCodes.Beq_S))
			{
				list2.Add(i);
			}
		}
		if (list2.Count != 1)
		{
			throw new InvalidOperationException("Spellslinger bow-test instruction shape differs from the verified handler.");
		}
		int num = list2[0];
		// The constant load is removed, so nothing may jump to it.
		if (list[num + 1].labels.Count != 0 || list[num + 1].blocks.Count != 0)
		{
			throw new InvalidOperationException("Unexpected branch or exception boundary inside Spellslinger bow test.");
		}
		CodeInstruction codeInstruction = new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(SpellslingerHitFix), "IsBow"));
		codeInstruction.labels.AddRange(list[num].labels);
		codeInstruction.blocks.AddRange(list[num].blocks);
		list[num] = codeInstruction;
		// The Type load, constant and equality branch become an IsBow call and a branch-if-true to
		// the same target, in the same short or long form. A null CurrentWeapon then gives false
		// instead of a field read on null.
		list[num + 2].opcode = ((list[num + 2].opcode == OpCodes.Beq_S) ? OpCodes.Brtrue_S : OpCodes.Brtrue);
		list.RemoveAt(num + 1);
		return list;
	}
}
