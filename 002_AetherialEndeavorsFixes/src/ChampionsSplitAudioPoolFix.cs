/*
 * Installs four independent Harmony repairs on the game and on other loaded mods. They correct the
 * split-screen sound pool, repair startup data (a skill-tree icon, duplicate tags and a duplicate
 * texture), guard shinobi clone expiry damage, and skip hit effects whose attacker is gone. Every
 * Install returns quietly when its target mod is not loaded, resolves its targets by reflection,
 * and throws on any mismatch so its catch unpatches that repair's own Harmony id and logs a
 * warning. Static handles read by the patch bodies are assigned before any patch is applied. Three
 * repairs also compare SHA-256 file hashes with known builds first.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
namespace AetherialEndeavorsFixes {
/// <summary>
/// Redirects the audio-pool repair's playback-source lookup to the copy that actually plays in
/// split screen. It destroys per-listener copies when a pool entry is forgotten, and turns split
/// audio off when the second of two local players leaves.
/// </summary>
internal static class ChampionsSplitAudioPoolFix {
    /// <summary>
    /// Compiled getter for the private m_split flag, built once in Install and called from every
    /// patch body below.
    /// </summary>
    static Func<SplitableSoundSource, bool> isSplit;
    static FieldInfo instances;
    /// <summary>
    /// The hash check, method lookups and field-type checks all run before any patch, so a mismatch
    /// leaves the game unpatched. A silent return inside the try also leaves nothing patched.
    /// </summary>
    internal static void Install(string managed, ManualLogSource log) {
        var repair=AccessTools.TypeByName("Champions_of_Elatt.NPCs.AudioPoolRepair");
        if(repair==null)return;
        var harmony=new Harmony("Torletra.AetherialEndeavorsFixes.ChampionsSplitAudioPool");
        try{
            if(!DonorSceneFixes.SupportedGame(managed))return;
            using(var stream=File.OpenRead(repair.Assembly.Location))using(var sha=SHA256.Create()){
                var actual=BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","").ToLowerInvariant();
                if(actual!="f65129f3a639a3f439d4e7c17b90a91b8a61553e1d0dafa4896c5d89b3584dd8"&&actual!="2a50e742d0eee9aeec686ac768b3ca1ea2828376477d7e9dd83e84739a03d895")return;
            }
            var signature=new[]{typeof(GlobalAudioManager),typeof(GlobalAudioManager.Sounds)};
            var isBroken=AccessTools.DeclaredMethod(repair,"IsBroken",signature);
            var forget=AccessTools.DeclaredMethod(repair,"Forget",signature);
            var removeLocal=AccessTools.DeclaredMethod(typeof(SplitScreenManager),"RemoveLocalPlayer",new[]{typeof(SplitPlayer),typeof(string)});
            // IsBroken must return bool because its body is rewritten by the transpiler and still
            // has to leave a bool for its callers.
            if(isBroken==null||isBroken.ReturnType!=typeof(bool)||forget==null||removeLocal==null)throw new MissingMethodException("Champions sound pool methods changed.");
            var splitField=AccessTools.DeclaredField(typeof(SplitableSoundSource),"m_split");
            instances=AccessTools.DeclaredField(typeof(GlobalAudioManager),"m_soundInstances");
            if(splitField==null||splitField.FieldType!=typeof(bool)||instances==null||instances.FieldType!=typeof(DictionaryExt<GlobalAudioManager.Sounds,List<SplitableSoundSource>>))throw new InvalidOperationException("Outward sound pool fields changed.");
            // skipVisibility lets the emitted body load the non-public field directly, so each
            // call avoids FieldInfo.GetValue.
            var method=new DynamicMethod("IsSplitSound",typeof(bool),new[]{typeof(SplitableSoundSource)},typeof(ChampionsSplitAudioPoolFix),true);
            var il=method.GetILGenerator();
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldfld,splitField);
            il.Emit(OpCodes.Ret);
            isSplit=(Func<SplitableSoundSource,bool>)method.CreateDelegate(typeof(Func<SplitableSoundSource,bool>));
            // IsBroken gets its lookup swapped, Forget gets a cleanup that runs first, and
            // RemoveLocalPlayer gets a check that runs before the player is removed.
            harmony.Patch(isBroken,transpiler:new HarmonyMethod(typeof(ChampionsSplitAudioPoolFix),nameof(UsePlaybackSource)));
            harmony.Patch(forget,prefix:new HarmonyMethod(typeof(ChampionsSplitAudioPoolFix),nameof(ReleaseDetachedSources)));
            harmony.Patch(removeLocal,prefix:new HarmonyMethod(typeof(ChampionsSplitAudioPoolFix),nameof(EndGuestAudio)));
            log.LogInfo("Champions split-screen sound pool fix ready.");
        }catch(Exception exception){
            harmony.UnpatchSelf();
            log.LogWarning("Champions split-screen sound pool fix could not start. "+exception);
        }
    }
    /// <summary>
    /// Requires exactly one parameterless GetComponent&lt;AudioSource&gt;() call in the method and
    /// throws otherwise, so an unexpected body aborts the whole install instead of being
    /// half-patched.
    /// </summary>
    static IEnumerable<CodeInstruction> UsePlaybackSource(IEnumerable<CodeInstruction> code){
        var instructions=code.ToList();
        var sources=instructions.Where(i=>{var m=i.operand as MethodInfo;return (i.opcode==OpCodes.Call||i.opcode==OpCodes.Callvirt)&&m!=null&&m.DeclaringType==typeof(Component)&&m.Name=="GetComponent"&&m.IsGenericMethod&&m.GetGenericArguments().SequenceEqual(new[]{typeof(AudioSource)})&&m.GetParameters().Length==0;}).ToArray();
        if(sources.Length!=1)throw new InvalidOperationException("Expected one Champions playback-source lookup.");
        // The replacement is static, so the receiver already on the stack becomes PlaybackSource's
        // argument and a virtual call opcode no longer fits.
        sources[0].opcode=OpCodes.Call;
        sources[0].operand=AccessTools.DeclaredMethod(typeof(ChampionsSplitAudioPoolFix),nameof(PlaybackSource));
        return instructions;
    }
    /// <summary>
    /// Non-split sounds keep the original lookup. Split sounds yield the first listener copy, but
    /// only when every copy exists and has a clip. For example, three copies with one clip missing
    /// return null.
    /// </summary>
    static AudioSource PlaybackSource(SplitableSoundSource sound){
        if(!isSplit(sound))return sound.GetComponent<AudioSource>();
        var sources=sound.RealSoundsPerListener;
        if(sources==null||sources.Count==0)return null;
        // Only a complete prepared set is a valid mono original; otherwise keep the repair.
        for(var i=0;i<sources.Count;++i){var source=sources.Values[i];if(!source||!source.clip)return null;}
        return sources.Values[0];
    }
    /// <summary>
    /// Runs before Forget, while the pool list for this sound is still readable through
    /// m_soundInstances. Entries that are destroyed, not split or lack per-listener copies are
    /// skipped.
    /// </summary>
    static void ReleaseDetachedSources(GlobalAudioManager manager,GlobalAudioManager.Sounds sound){
        if(!manager)return;var all=(DictionaryExt<GlobalAudioManager.Sounds,List<SplitableSoundSource>>)instances.GetValue(manager);
        List<SplitableSoundSource> sources;
        if(all==null||!all.TryGetValue(sound,out sources)||sources==null)return;
        foreach(var source in sources){
            if(!source||!isSplit(source)||source.RealSoundsPerListener==null)continue;
            // Only copies living on a different GameObject are destroyed; a copy sharing the
            // source's own object is left for the pool.
            foreach(var listenerSource in source.RealSoundsPerListener.Values){if(listenerSource&&listenerSource.gameObject!=source.gameObject)UnityEngine.Object.Destroy(listenerSource.gameObject);}
        }
    }
    /// <summary>
    /// __0 is the leaving player. As a prefix, LocalPlayerCount still includes that player, so the
    /// test means the RewiredID 1 player is leaving a two-player session. Split audio is then
    /// switched off, unless the application is closing.
    /// </summary>
    static void EndGuestAudio(SplitScreenManager __instance,SplitPlayer __0){
        if(Global.IsApplicationClosing||__0==null||__0.RewiredID!=1||__instance.LocalPlayerCount!=2)return;
        var audio=Global.AudioManager;
        if(audio&&audio.SplitActive)audio.SplitActive=false;
    }
}
/// <summary>
/// Prefixes three SideLoader loaders. One fills in a missing Kazite sigil, one skips creating a tag
/// when an equivalent one exists, and one skips loading a Last Stand icon whose two copies match a
/// known hash.
/// </summary>
internal static class ReportedStartupDataFix {
    const string SpellbladeIcon="tex_men_treeLogoSpellblade";
    const string LastStandHash="a0551600f28b0381dcb058a02586b73f0b51787d4f164a9af30727e0d70714f2";
    static FieldInfo treeUid; static FieldInfo iconName; static FieldInfo sigil; static FieldInfo tagName; static FieldInfo tagUid;
    /// <summary>
    /// Bound to the static CustomTags.GetTag(string, bool). CreateDelegate throws if that method is
    /// missing or not static, which the catch turns into a warning.
    /// </summary>
    static Func<string,bool,Tag> getTag;
    internal static void Install(ManualLogSource log){
        var context=AccessTools.TypeByName("SideLoader.SL");if(context==null)return;
        var harmony=new Harmony("Torletra.AetherialEndeavorsFixes.ReportedStartupData");
        try{
            var assembly=context.Assembly;
            var skillTree=assembly.GetType("SideLoader.SL_SkillTree",true);
            var tag=assembly.GetType("SideLoader.SL_TagDefinition",true);
            var texture=assembly.GetType("SideLoader.SLPacks.Categories.Texture2DCategory",true);
            var tags=assembly.GetType("SideLoader.CustomTags",true);
            var get=AccessTools.DeclaredMethod(tags,"GetTag",new[]{typeof(string),typeof(bool)});
            getTag=(Func<string,bool,Tag>)Delegate.CreateDelegate(typeof(Func<string,bool,Tag>),get);
            treeUid=RequireField(skillTree,"UID",typeof(string)); iconName=RequireField(skillTree,"SigilIconName",typeof(string)); sigil=RequireField(skillTree,"Sigil",typeof(Sprite));
            tagName=RequireField(tag,"TagName",typeof(string)); tagUid=RequireField(tag,"OptionalTagUID",typeof(string));
            Patch(harmony,skillTree,"CreateSchool",nameof(SupplyKaziteIcon));
            Patch(harmony,tag,"CreateTag",nameof(ReuseEquivalentTag));
            Patch(harmony,texture,"LoadTexture",nameof(SkipIdenticalLastStandTexture));
            log.LogInfo("Kazite skill-tree icon, equivalent SideLoader tags and duplicate Last Stand texture repairs ready.");
        }catch(Exception exception){harmony.UnpatchSelf();log.LogWarning("Reported startup data repairs could not start. "+exception);}
    }
    /// <summary>
    /// Rejects both a missing field and a field of another type, so the casts in the prefixes
    /// cannot fail later.
    /// </summary>
    static FieldInfo RequireField(Type type,string name,Type valueType){
        var field=AccessTools.DeclaredField(type,name);if(field==null||field.FieldType!=valueType)throw new MissingFieldException(type.FullName,name);return field;
    }
    static void Patch(Harmony harmony,Type type,string name,string prefix){
        var method=AccessTools.DeclaredMethod(type,name);if(method==null)throw new MissingMethodException(type.FullName,name);
        harmony.Patch(method,prefix:new HarmonyMethod(typeof(ReportedStartupDataFix),prefix));
    }
    /// <summary>
    /// Acts only on the KaziteBlademaster tree when it names the spellblade icon but has no sprite.
    /// It takes the first school sigil in the CharacterProgression prefab whose sprite or texture
    /// carries that name. When nothing matches, the tree is left as it was.
    /// </summary>
    static void SupplyKaziteIcon(object __instance){
        if((string)treeUid.GetValue(__instance)!="KaziteBlademaster"||(string)iconName.GetValue(__instance)!=SpellbladeIcon||sigil.GetValue(__instance) as Sprite!=null)return;
        var character=Resources.Load<GameObject>("_characters/CharacterProgression");
        if(!character)return;
        // The true argument also searches inactive children of the prefab.
        var icon=character.GetComponentsInChildren<SkillSchool>(true).Select(school=>school.SchoolSigil).FirstOrDefault(candidate=>
            candidate && (candidate.name==SpellbladeIcon || (candidate.texture && candidate.texture.name==SpellbladeIcon)));
        if(icon)sigil.SetValue(__instance,icon);
    }
    /// <summary>
    /// Returning true lets CreateTag run and false skips it. Creation goes ahead without a tag
    /// manager, without a name, or when no tag with exactly that name exists.
    /// </summary>
    static bool ReuseEquivalentTag(object __instance){
        if(!TagSourceManager.Instance)return true;
        var name=(string)tagName.GetValue(__instance);if(string.IsNullOrEmpty(name))return true;
        var optional=(string)tagUid.GetValue(__instance);
        var existing=getTag(name,false);
        if(existing==Tag.None || existing.TagName!=name)return true;
        // A declared UID remains a contract; only reuse a name-equivalent tag.
        return !string.IsNullOrEmpty(optional)?existing.UID.Value!=optional:false;
    }
    /// <summary>
    /// Arguments are bound by position: __2 is the directory, __3 the file path, __4 a flag that
    /// bypasses this check when true.
    /// </summary>
    static bool SkipIdenticalLastStandTexture(string __2,string __3,bool __4){
        var name=Path.GetFileName(__3);
        if(__4||!string.Equals(name,"lastStandEffectIcon.png",StringComparison.OrdinalIgnoreCase))return true;
        var dir=new DirectoryInfo(__2);var parent=dir.Parent;
        // The directory must be Local inside Texture2D inside SideLoader inside one specific pack
        // folder; any other location loads normally.
        if(dir.Name!="Local"||parent==null||parent.Name!="Texture2D"||parent.Parent==null||parent.Parent.Name!="SideLoader"||parent.Parent.Parent==null||parent.Parent.Parent.Name!="SaintDE-DragonKnight")return true;
        // Loading is skipped only when both the Local copy and the copy one level up in Texture2D
        // match the known hash.
        return !SameLastStandFile(Path.Combine(dir.FullName,name))||!SameLastStandFile(Path.Combine(parent.FullName,name));
    }
    /// <summary>
    /// A file that cannot be opened or read counts as not matching, so the texture is still loaded.
    /// </summary>
    static bool SameLastStandFile(string path){
        try{using(var stream=File.OpenRead(path))using(var sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","").Equals(LastStandHash,StringComparison.OrdinalIgnoreCase);}
        catch(IOException){return false;}catch(UnauthorizedAccessException){return false;}
    }
}
/// <summary>
/// Routes shinobi clone expiry damage through Expire, which drops the hit when the clone is gone,
/// already dead or has no photon view.
/// </summary>
internal static class BunshinLifetimeFix {
    const string Owner="Torletra.AetherialEndeavorsFixes.BunshinLifetime";
    static MethodInfo nativeDamage; static Action<Character,float,Vector3,bool> damageCall;
    internal static void Install(string managed,ManualLogSource log){
        Harmony harmony=null;
        try{
            // An unknown game build returns silently. An unknown clone-mod build throws instead,
            // so it is logged as a warning.
            if(Hash(Path.Combine(managed,"Assembly-CSharp.dll"))!="01acb2e4bf1026868f021233bbd923f50a4d971e24582412879cca955f7adfa7")return;
            // SingleOrDefault throws if two assemblies share the name, which the catch reports.
            Assembly clone=AppDomain.CurrentDomain.GetAssemblies().SingleOrDefault(x=>x.GetName().Name=="TrainersOfAurai");
            if(clone==null)return;
            if(Hash(clone.Location)!="aecfd8b2e133b35023a0960bf3226337e43d8562a73a05ac3769730c483670de")throw new InvalidOperationException("Unsupported Trainers of Aurai clone build.");
            Type type=clone.GetType("Shinobi.ShinobiSkills",true);nativeDamage=AccessTools.DeclaredMethod(typeof(Character),"ReceiveDamage",new[]{typeof(float),typeof(Vector3),typeof(bool)});
            if(nativeDamage==null||nativeDamage.ReturnType!=typeof(void))throw new InvalidOperationException("Native damage API changed.");damageCall=(Action<Character,float,Vector3,bool>)Delegate.CreateDelegate(typeof(Action<Character,float,Vector3,bool>),nativeDamage);
            // Single throws unless exactly one nested type begins with each prefix.
            var ranged=type.GetNestedTypes(BindingFlags.Public|BindingFlags.NonPublic).Single(x=>x.Name.StartsWith("<SummonBunshinRanged>"));
            var melee=type.GetNestedTypes(BindingFlags.Public|BindingFlags.NonPublic).Single(x=>x.Name.StartsWith("<SummonBunshinMelee>"));
            harmony=new Harmony(Owner);
            harmony.Patch(AccessTools.DeclaredMethod(ranged,nameof(IEnumerator.MoveNext)),transpiler:new HarmonyMethod(typeof(BunshinLifetimeFix),nameof(Ranged)));
            harmony.Patch(AccessTools.DeclaredMethod(melee,nameof(IEnumerator.MoveNext)),transpiler:new HarmonyMethod(typeof(BunshinLifetimeFix),nameof(Melee)));
            log.LogInfo("Shinobi clone lifetime fix ready: expired or despawned clones are not damaged again; living clones retain native expiration.");
        }catch(Exception exception){if(harmony!=null)harmony.UnpatchSelf();log.LogWarning("Shinobi clone lifetime fix could not start; original clone handling retained. "+exception);}
    }
    static string Hash(string path){using(var s=File.OpenRead(path))using(var h=SHA256.Create())return BitConverter.ToString(h.ComputeHash(s)).Replace("-","").ToLowerInvariant();}
    static IEnumerable<CodeInstruction> Ranged(IEnumerable<CodeInstruction> code){return Replace(code,2);}
    static IEnumerable<CodeInstruction> Melee(IEnumerable<CodeInstruction> code){return Replace(code,1);}
    /// <summary>
    /// Rewrites every call to Character.ReceiveDamage(float, Vector3, bool) into a call to Expire
    /// and throws unless the count matches: two for the ranged summon and one for the melee summon.
    /// </summary>
    internal static IEnumerable<CodeInstruction> Replace(IEnumerable<CodeInstruction> input,int expected){
        var code=input.ToList();MethodInfo expire=typeof(BunshinLifetimeFix).GetMethod(nameof(Expire),BindingFlags.Static|BindingFlags.NonPublic);int count=0;
        // Expire takes the character first and then the three original arguments, so the stack
        // prepared for the instance call fits the static call unchanged.
        foreach(var instruction in code)if(instruction.Calls(nativeDamage)){instruction.opcode=OpCodes.Call;instruction.operand=expire;count++;}
        if(count!=expected)throw new InvalidOperationException("Unexpected Shinobi clone expiration calls.");return code;
    }
    /// <summary>
    /// The Unity truth test also catches a destroyed clone, and the native damage is applied only
    /// to a live, networked clone.
    /// </summary>
    static void Expire(Character clone,float damage,Vector3 hit,bool syncIfClient){
        if(!clone || clone.IsDead || !clone.photonView)return;
        damageCall(clone,damage,hit,syncIfClient);
    }
}
/// <summary>
/// Replaces the OnHit trigger's three calls to ParentEffect.Apply with ApplyToActor, which skips
/// the application when the actor is missing or destroyed.
/// </summary>
internal static class OnHitActorLifetimeFix {
    static MethodInfo nativeApply; static Action<object,EffectSynchronizer.EffectCategories[],Character,Vector3,Vector3> apply;
    internal static void Install(string managed,ManualLogSource log){
        Harmony harmony=null;
        try{
            if(!DonorSceneFixes.SupportedGame(managed))return;
            Assembly extension=AppDomain.CurrentDomain.GetAssemblies().SingleOrDefault(x=>x.GetName().Name=="SideLoader_ExtendedEffects");
            if(extension==null)return;
            string extensionHash;
            using(var stream=File.OpenRead(extension.Location))using(var sha=SHA256.Create())extensionHash=BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","").ToLowerInvariant();
            if(extensionHash!="0f72d4dc45abac91f3d3a4b865c1e359a382d556341ccf91bd6c65bcf2d264a4")throw new InvalidOperationException("Unsupported extended hit-effects build.");
            Type type=extension.GetType("SideLoader_ExtendedEffects.Containers.ParentEffect",true);
            // GetMethod matches public instance methods, including inherited ones, by exact
            // parameter types.
            nativeApply=type.GetMethod("Apply",new[]{typeof(EffectSynchronizer.EffectCategories[]),typeof(Character),typeof(Vector3),typeof(Vector3)});
            MethodInfo host=AccessTools.DeclaredMethod(extension.GetType("SideLoader_ExtendedEffects.Containers.Triggers.OnHitEffect",true),"OnEvent");
            if(nativeApply==null||nativeApply.ReturnType!=typeof(void)||host==null||host.ReturnType!=typeof(void))throw new InvalidOperationException("Extended hit-effects API changed.");
            var signature=new[]{typeof(object),typeof(EffectSynchronizer.EffectCategories[]),typeof(Character),typeof(Vector3),typeof(Vector3)};
            // The effect arrives as object and is cast to ParentEffect inside the emitted body, so
            // the static replacement can take it as its first parameter. The callvirt keeps
            // virtual dispatch to any override of Apply.
            var method=new DynamicMethod("AEF_OriginalHitApply",typeof(void),signature,typeof(OnHitActorLifetimeFix).Module,true);
            var il=method.GetILGenerator();
            il.Emit(OpCodes.Ldarg_0);il.Emit(OpCodes.Castclass,type);il.Emit(OpCodes.Ldarg_1);il.Emit(OpCodes.Ldarg_2);il.Emit(OpCodes.Ldarg_3);il.Emit(OpCodes.Ldarg_S,(byte)4);il.Emit(OpCodes.Callvirt,nativeApply);il.Emit(OpCodes.Ret);
            apply=(Action<object,EffectSynchronizer.EffectCategories[],Character,Vector3,Vector3>)method.CreateDelegate(typeof(Action<object,EffectSynchronizer.EffectCategories[],Character,Vector3,Vector3>));
            harmony=new Harmony("Torletra.AetherialEndeavorsFixes.OnHitActorLifetime");
            harmony.Patch(host,transpiler:new HarmonyMethod(typeof(OnHitActorLifetimeFix),nameof(Transpile)));
            log.LogInfo("Extended hit-effects actor guard ready: missing attackers are skipped without interrupting effects on the surviving target.");
        }catch(Exception exception){if(harmony!=null)harmony.UnpatchSelf();log.LogWarning("Extended hit-effects actor guard could not start; original event handling retained. "+exception);}
    }
    /// <summary>
    /// Throws unless exactly three calls to Apply are found, so a changed OnEvent body is left
    /// unpatched.
    /// </summary>
    internal static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> input){
        var code=input.ToList();var safe=typeof(OnHitActorLifetimeFix).GetMethod(nameof(ApplyToActor),BindingFlags.Static|BindingFlags.NonPublic);int count=0;
        foreach(var instruction in code)if(instruction.Calls(nativeApply)){instruction.opcode=OpCodes.Call;instruction.operand=safe;count++;}
        if(count!=3)throw new InvalidOperationException("Expected three exact OnHit actor applications.");
        return code;
    }
    /// <summary>
    /// Receives exactly what the replaced instance call had on the stack: the effect, categories,
    /// actor, position and direction.
    /// </summary>
    static void ApplyToActor(object effect,EffectSynchronizer.EffectCategories[] categories,Character actor,Vector3 position,Vector3 direction){if(!actor)return;apply(effect,categories,actor,position,direction);}
}
}
