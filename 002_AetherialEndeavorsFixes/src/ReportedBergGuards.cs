/*
 * Installs optional Harmony patches that guard game and mod methods against missing objects, each
 * gated on the game build check and, for other mods, on a SHA-256 match of the loaded assembly or
 * data file. ReportedBergGuards adds prefixes that short-circuit two trainer-mod methods, and
 * transpilers that reroute single call sites in status debugging, AI quest references and a
 * merchant lookup to null-tolerant static helpers. MassaAlbaCompatibility adjusts one item after
 * SideLoader applies its template, disabling a status removal when the paired status grant is
 * empty. The audio class keeps a main-thread list of audio managers through Awake and OnDestroy
 * and hands it to another mod's selector in place of a scene-wide object search. Any mismatch
 * throws inside an installer, which unpatches what it added and logs a warning.
 */
using System.Collections.Generic;
using System;
using HarmonyLib;
using UnityEngine;
using System.Reflection;
using System.IO;
using System.Security.Cryptography;
using System.Reflection.Emit;
using System.Linq;

namespace AetherialEndeavorsFixes {
	internal static class ReportedBergGuards {
		/// <summary>
		/// Prefix for the per-group Harmony IDs, so each group can be unpatched on its own.
		/// </summary>
		private const string Root = "Torletra.AetherialEndeavorsFixes.ReportedBerg.";
		private static BepInEx.Logging.ManualLogSource log;
		/// <summary>
		/// Static, so the missing-test-status message is logged once for the whole session.
		/// </summary>
		private static bool reportedDebug;

		/// <summary>
		/// UnpatchSelf runs first so a repeated Install replaces this group's patches instead of
		/// stacking them. On failure it runs again, making each group all or nothing: if Trainers
		/// patches the icon method and then fails on the delay method, neither patch stays.
		/// </summary>
		private static void Group(string name, Action<Harmony> install) { var h = new Harmony(Root + name); h.UnpatchSelf(); try { install(h); log.LogInfo("Reported " + name + " compatibility ready."); } catch (Exception e) { h.UnpatchSelf(); log.LogWarning("Reported " + name + " compatibility inactive; original behavior retained. " + e); } }
		/// <summary>
		/// Throws when the assembly is absent, when two loaded assemblies share the name
		/// (SingleOrDefault), or when the file's lowercase, dash-free hex SHA-256 differs. Group
		/// catches the throw.
		/// </summary>
		private static Assembly Supported(string name, string expected) { var a=AppDomain.CurrentDomain.GetAssemblies().SingleOrDefault(x=>x.GetName().Name==name); if(a==null) throw new InvalidOperationException("Optional assembly not loaded: "+name); using(var s=File.OpenRead(a.Location)) using(var sha=SHA256.Create()) if(BitConverter.ToString(sha.ComputeHash(s)).Replace("-","").ToLowerInvariant()!=expected) throw new InvalidOperationException("Unsupported "+name+" assembly."); return a; }
		internal static void Install(string managed, BepInEx.Logging.ManualLogSource logger) {
			// The logger is stored before any check because Group and the helpers log through it.
			log=logger; if(!DonorSceneFixes.SupportedGame(managed)) { log.LogWarning("Reported Berg guards inactive: unsupported game build."); return; }
			// Attempted only when the mod is loaded, so its absence logs nothing. The return-type
			// checks keep each prefix's ref __result type in step with the patched method.
			if(AppDomain.CurrentDomain.GetAssemblies().Any(a=>a.GetName().Name=="TrainersOfAurai")) Group("Trainers",h=>{ var ta=Supported("TrainersOfAurai","aecfd8b2e133b35023a0960bf3226337e43d8562a73a05ac3769730c483670de"); var icon=AccessTools.Method(ta.GetType("Shinobi.ShinobiNinjutsuManager+LevelAttackSkill_QuickSlotIcon",true),"Prefix"); var delay=AccessTools.Method(ta.GetType("WhispererClass.MadDamageManager",true),"GetDelayedDamage"); if(icon==null||icon.ReturnType!=typeof(bool)||delay==null||delay.ReturnType!=typeof(float)) throw new InvalidOperationException("Unexpected reported trainer methods."); h.Patch(icon,prefix:new HarmonyMethod(typeof(ReportedBergGuards),"BeforeIcon")); h.Patch(delay,prefix:new HarmonyMethod(typeof(ReportedBergGuards),"BeforeDelay")); });
			Group("DebugStatus",h=>h.Patch(AccessTools.Method(typeof(StatusEffectManager),"ProcessUpdate"),transpiler:new HarmonyMethod(typeof(ReportedBergGuards),"DebugStatus")));
			// Both methods get the same transpiler, and each must show exactly three getter calls;
			// if either fails, Group removes both.
			Group("SummonQuest",h=>{foreach(var name in new[]{"OnEnable","OnDisable"}) h.Patch(AccessTools.Method(typeof(CharacterAI),name),transpiler:new HarmonyMethod(typeof(ReportedBergGuards),"QuestReference"));});
			// The transpiler is the fourth positional argument of Patch, after prefix and postfix.
			if(AppDomain.CurrentDomain.GetAssemblies().Any(a=>a.GetName().Name=="CrusadersEquipment")) Group("RangerHermit",h=>{ var s=Supported("CrusadersEquipment","2c09aa923037b1702fd08b442465f3e2265e50f4d8fb5b33f5edc1117d925922"); var setup=AccessTools.Method(s.GetType("CrusadersEquipment.RangerHermitNPC",true),"SetupClientSide"); if(setup==null||setup.ReturnType!=typeof(object)) throw new InvalidOperationException("Unexpected Ranger Hermit setup."); h.Patch(setup,null,null,new HarmonyMethod(typeof(ReportedBergGuards),"RangerMerchant")); });
		}
		/// <summary>
		/// __1 is the patched method's second argument. That method still runs unless the skill is
		/// missing or destroyed, or carries the one checked item ID while its owner lacks a
		/// character, status manager, inventory or skill knowledge. Then it is skipped and reports
		/// true.
		/// </summary>
		private static bool BeforeIcon(LevelAttackSkill __1, ref bool __result) { if(__1 && (__1.ItemID!=unchecked((int)0xfffff7d3)||(__1.OwnerCharacter&&__1.OwnerCharacter.StatusEffectMngr&&__1.OwnerCharacter.Inventory&&__1.OwnerCharacter.Inventory.SkillKnowledge))) return true; __result=true; return false; }
		/// <summary>
		/// __0 and __2 are the first and third arguments. A null damage list, or a character
		/// missing inventory, skill knowledge or status manager, skips the method and yields a
		/// delay of 0.
		/// </summary>
		private static bool BeforeDelay(Character __0, DamageList __2, ref float __result) { if(__2!=null&&__0&&__0.Inventory&&__0.Inventory.SkillKnowledge&&__0.StatusEffectMngr) return true; __result=0; return false; }
		/// <summary>
		/// Parameters mirror the stack at the replaced call: the manager instance, then its two
		/// arguments. A null or destroyed status returns null without touching the manager.
		/// </summary>
		private static StatusEffect AddDebugStatus(StatusEffectManager manager, StatusEffect status, Character dealer) { if(status) return manager.AddStatusEffect(status,dealer); if(!reportedDebug){reportedDebug=true; log.LogInfo("Debug test-status shortcut had no assigned test status; no status was dispatched.");} return null; }
		private static IEnumerable<CodeInstruction> DebugStatus(IEnumerable<CodeInstruction> instructions) {
			var code=instructions.ToList();
			var original=AccessTools.Method(typeof(StatusEffectManager),"AddStatusEffect",new[]{typeof(StatusEffect),typeof(Character)});
			var calls=code.Where(c=>c.Calls(original)).ToArray();
			// Needs exactly one AddStatusEffect(StatusEffect, Character) call plus a
			// TestStatusEffect field load somewhere in the method; the field check is not tied to
			// that call. Otherwise ProcessUpdate stays unpatched.
			if(calls.Length!=1||!code.Any(c=>c.opcode==OpCodes.Ldfld&&c.operand is FieldInfo&&((FieldInfo)c.operand).Name=="TestStatusEffect")) throw new InvalidOperationException("Debug status dispatch differs from the supported layout.");
			// Call replaces the instance call because the helper is static.
			calls[0].opcode=OpCodes.Call; calls[0].operand=AccessTools.Method(typeof(ReportedBergGuards),"AddDebugStatus");
			return code;
		}
		/// <summary>
		/// A null reference yields a null ID instead of a NullReferenceException.
		/// </summary>
		private static string QuestID(QuestEventReference reference) { return reference==null?null:reference.EventUID; }
		private static IEnumerable<CodeInstruction> QuestReference(IEnumerable<CodeInstruction> instructions) {
			var code=instructions.ToList();
			var getter=AccessTools.PropertyGetter(typeof(QuestEventReference),"EventUID");
			var calls=code.Where(c=>c.Calls(getter)).ToArray();
			if(calls.Length!=3) throw new InvalidOperationException("AI quest-reference layout changed.");
			foreach(var call in calls) { call.opcode=OpCodes.Call; call.operand=AccessTools.Method(typeof(ReportedBergGuards),"QuestID"); }
			return code;
		}
		/// <summary>
		/// This takes the place of the Ranger Hermit's merchant lookup with the same one-value stack
		/// shape. A missing or destroyed NPC yields no merchant instead of throwing.
		/// </summary>
		private static Merchant HermitMerchant(Component owner) { return owner?owner.GetComponentInChildren<Merchant>():null; }
		private static IEnumerable<CodeInstruction> RangerMerchant(IEnumerable<CodeInstruction> instructions) {
			var code=instructions.ToList();
			// Matches only the parameterless generic overload closed over Merchant, not the one
			// that takes a bool.
			var lookup=AccessTools.Method(typeof(Component),"GetComponentInChildren",Type.EmptyTypes,new[]{typeof(Merchant)});
			var calls=code.Where(c=>c.Calls(lookup)).ToArray();
			// Exactly one merchant lookup must be present; any other layout leaves the method untouched.
			if(calls.Length!=1) throw new InvalidOperationException("Ranger Hermit merchant layout changed.");
			// The receiver already on the stack becomes the helper's Component argument.
			calls[0].opcode=OpCodes.Call; calls[0].operand=AccessTools.Method(typeof(ReportedBergGuards),"HermitMerchant");
			return code;
		}
	}

	internal static class MassaAlbaCompatibility {
		private static BepInEx.Logging.ManualLogSource log;
		/// <summary>
		/// SL_Item fields, cached at install and read by AfterTemplate for each applied template.
		/// </summary>
		private static FieldInfo newId, target;
		/// <summary>
		/// Lowercase, dash-free hex SHA-256 of the file's bytes.
		/// </summary>
		private static string Hash(string path) { using(var f=File.OpenRead(path)) using(var s=SHA256.Create()) return BitConverter.ToString(s.ComputeHash(f)).Replace("-","").ToLowerInvariant(); }
		internal static void Install(string plugins,string managed,BepInEx.Logging.ManualLogSource logger) {
			Harmony h=null;
			// Each gate returns without a warning: unsupported game, item XML missing or with a
			// different digest under the plugins folder, SideLoader not loaded or with a different
			// digest.
			try { if(!DonorSceneFixes.SupportedGame(managed)) return; var asset=Path.Combine(plugins,"Quillbeaker-Alchemist/SideLoader/Items/-37015_Massa Alba/-37015_Massa Alba.xml"); if(!File.Exists(asset)||Hash(asset)!="37f34d88d00b79ec48eaf7cb3f8c1d8ab54ec2780389c267bb9dd7a103c85a77") return; var sl=AppDomain.CurrentDomain.GetAssemblies().SingleOrDefault(a=>a.GetName().Name=="SideLoader"); if(sl==null||Hash(sl.Location)!="5da977a019f2158e9217a0e86c4be05a039ea0cd1a1ba6a78a759aa2931d9052") return;
				// OnLateApply must be a non-public instance method declared on SL_Item itself and
				// take object[]. log is set just before patching because AfterTemplate logs
				// through it.
				var t=sl.GetType("SideLoader.SL_Item",true); newId=t.GetField("New_ItemID"); target=t.GetField("Target_ItemID"); var after=t.GetMethod("OnLateApply",BindingFlags.DeclaredOnly|BindingFlags.Instance|BindingFlags.NonPublic,null,new[]{typeof(object[])},null); if(after==null||newId==null||target==null) throw new InvalidOperationException("Unsupported item template API."); log=logger; h=new Harmony("Torletra.AetherialEndeavorsFixes.MassaAlba"); h.Patch(after,postfix:new HarmonyMethod(typeof(MassaAlbaCompatibility),"AfterTemplate")); logger.LogInfo("Massa Alba incomplete status exchange protection ready."); }
			catch(Exception e) { if(h!=null)h.UnpatchSelf(); logger.LogWarning("Massa Alba protection inactive; original exchange retained. "+e); }
		}
		/// <summary>
		/// Returns -1 when the item's shape differs and nothing changed, 0 when nothing needed
		/// changing, and 1 when it disabled the removal. Subclasses of Item are rejected.
		/// </summary>
		internal static int Protect(Item item) {
			if(!item || item.ItemID!=-37015 || item.GetType()!=typeof(Item)) return -1;
			// Includes inactive children; exactly one transform with this name is accepted.
			var transforms=item.GetComponentsInChildren<Transform>(true).Where(t=>t.name=="Energized to Despirited").ToArray();
			if(transforms.Length!=1) return -1; var effects=transforms[0].GetComponents<Effect>(); var remove=transforms[0].GetComponent<RemoveStatusEffect>(); var add=transforms[0].GetComponent<AddStatusEffect>();
			// The transform must hold exactly two effects: a status-specific removal targeting
			// Energized and an addition.
			if(effects.Length!=2||!remove||!add||remove.CleanseType!=RemoveStatusEffect.RemoveTypes.StatusSpecific||!remove.StatusEffect||remove.StatusEffect.IdentifierName!="Energized") return -1;
			// A grant with a status means the exchange is complete. An already-disabled removal
			// returns 0, so applying the template again reports 1 only the first time.
			if(add.Status) return 0; if(!remove.enabled) return 0; remove.enabled=false; return 1; }
		/// <summary>
		/// Acts only on templates that create ID -37015 from target 4300300. A first argument that
		/// is not an Item becomes null, so Protect returns -1 and logs the warning; a result of 1
		/// logs info and 0 logs nothing.
		/// </summary>
		private static void AfterTemplate(object __instance,object[] __0){ if(__instance==null||__0==null||__0.Length==0||(int)newId.GetValue(__instance)!=-37015||(int)target.GetValue(__instance)!=4300300) return; var r=Protect(__0[0] as Item); if(r>0) log.LogInfo("Massa Alba retains Energized when Dispirited is unavailable."); else if(r<0) log.LogWarning("Massa Alba exchange shape differs from the verified definition; no effects changed.");}
	}

	internal static class ChampionsAudioLifetimeFix {
		/// <summary>
		/// mainThread is the installing thread's ID; list access from any other thread is ignored.
		/// harmony is set only after a full install, which makes Install run at most once.
		/// </summary>
		private static int mainThread; private static Harmony harmony;
		/// <summary>
		/// Held by reference; destroyed entries stay until DestroyPrefix or Snapshot prunes them.
		/// </summary>
		private static readonly List<GlobalAudioManager> managers=new List<GlobalAudioManager>();
		internal static void Install(string managed,BepInEx.Logging.ManualLogSource log){
			// A failed attempt leaves harmony null, so a later call can try again.
			if(harmony!=null)return; Harmony h=null; try{
				// The mod is found by a type it contains, not by assembly name.
				if(!DonorSceneFixes.SupportedGame(managed))return; var asm=AppDomain.CurrentDomain.GetAssemblies().SingleOrDefault(a=>a.GetType("Champions_of_Elatt.NPCs.AudioManagerGuard")!=null); if(asm==null)return;
				string hash; using(var s=File.OpenRead(asm.Location))using(var sha=SHA256.Create()){hash=BitConverter.ToString(sha.ComputeHash(s)).Replace("-","").ToLowerInvariant();} if(hash!="f65129f3a639a3f439d4e7c17b90a91b8a61553e1d0dafa4896c5d89b3584dd8"&&hash!="2a50e742d0eee9aeec686ac768b3ca1ea2828376477d7e9dd83e84739a03d895")throw new InvalidOperationException("Unsupported Champions audio lifetime build.");
				var type=asm.GetType("Champions_of_Elatt.NPCs.AudioManagerGuard",true); var choose=type.GetMethod("Choose",BindingFlags.NonPublic|BindingFlags.Static,null,new[]{typeof(GlobalAudioManager)},null); var previous=type.GetField("_previous",BindingFlags.NonPublic|BindingFlags.Static); var awake=AccessTools.DeclaredMethod(typeof(GlobalAudioManager),"Awake"); var destroy=AccessTools.DeclaredMethod(typeof(GlobalAudioManager),"OnDestroy");
				if(choose==null||choose.ReturnType!=typeof(GlobalAudioManager)||previous==null||previous.FieldType!=typeof(GlobalAudioManager)||awake==null||destroy==null)throw new InvalidOperationException("Audio manager lifetime API changed.");
				// Managers that ran Awake before the postfix existed are seeded here: the global
				// one and the guard's stored previous one.
				mainThread=System.Threading.Thread.CurrentThread.ManagedThreadId; managers.Clear(); Register(Global.AudioManager); Register(previous.GetValue(null) as GlobalAudioManager);
				h=new Harmony("Torletra.AetherialEndeavorsFixes.ChampionsAudioLifetime");
				// Priority.First runs this postfix ahead of other Awake postfixes.
				h.Patch(awake,postfix:new HarmonyMethod(typeof(ChampionsAudioLifetimeFix),"AwakePostfix"){priority=Priority.First});
				h.Patch(destroy,prefix:new HarmonyMethod(typeof(ChampionsAudioLifetimeFix),"DestroyPrefix"){priority=Priority.First});
				// Choose is patched last; if its transpiler throws, the catch also removes the
				// Awake and OnDestroy patches.
				h.Patch(choose,transpiler:new HarmonyMethod(typeof(ChampionsAudioLifetimeFix),"Transpile"));
				harmony=h;
				log.LogInfo("Champions audio lifetime fix ready: replacement managers tracked through Awake/OnDestroy; no global object search during scene teardown.");
			}catch(Exception e){ if(h!=null)h.UnpatchSelf(); managers.Clear(); log.LogWarning("Champions audio lifetime fix could not start; original audio handling retained. "+e);}
		}
		/// <summary>
		/// Skips other threads and null or destroyed managers, and never adds the same instance
		/// twice.
		/// </summary>
		private static void Register(GlobalAudioManager manager){ if(System.Threading.Thread.CurrentThread.ManagedThreadId!=mainThread||!manager)return; if(!managers.Any(x=>ReferenceEquals(x,manager)))managers.Add(manager); }
		private static void AwakePostfix(GlobalAudioManager __instance){ Register(__instance); }
		/// <summary>
		/// As a prefix it drops the instance before destruction completes, and it also prunes
		/// entries already destroyed.
		/// </summary>
		private static void DestroyPrefix(GlobalAudioManager __instance){ if(System.Threading.Thread.CurrentThread.ManagedThreadId!=mainThread)return; managers.RemoveAll(x=>ReferenceEquals(x,__instance)||!x); }
		/// <summary>
		/// Returns only managers active in the hierarchy whose component and object flags share no
		/// bit with DontSave; for example, HideInHierarchy alone passes, while DontSaveInBuild on
		/// either excludes it. Sorting by instance ID fixes the order for a given set.
		/// </summary>
		private static GlobalAudioManager[] Snapshot(){ if(System.Threading.Thread.CurrentThread.ManagedThreadId!=mainThread)return new GlobalAudioManager[0]; managers.RemoveAll(x=>!x); return managers.Where(x=>x.gameObject.activeInHierarchy&&((x.hideFlags|x.gameObject.hideFlags)&(HideFlags.DontSave|HideFlags.DontSaveInBuild))==0).OrderBy(x=>x.GetInstanceID()).ToArray(); }
		internal static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions){
			var code=instructions.ToList(); var replacement=typeof(ChampionsAudioLifetimeFix).GetMethod("Snapshot",BindingFlags.Static|BindingFlags.NonPublic); int calls=0;
			// Swaps only a parameterless generic FindObjectsOfType<GlobalAudioManager>() call.
			// Snapshot takes no arguments and returns the same array type, so the stack is
			// unchanged.
			foreach(var c in code){ var m=c.operand as MethodInfo; if(c.opcode==OpCodes.Call&&m!=null&&m.DeclaringType==typeof(UnityEngine.Object)&&m.Name=="FindObjectsOfType"&&m.IsGenericMethod){ if(m.GetGenericArguments().SequenceEqual(new[]{typeof(GlobalAudioManager)})&&m.GetParameters().Length==0){c.operand=replacement;calls++;}}}
			// Any count other than one throws, leaving Choose unpatched.
			if(calls!=1)throw new InvalidOperationException("Expected one exact Champions audio search."); return code;
		}
	}
}
