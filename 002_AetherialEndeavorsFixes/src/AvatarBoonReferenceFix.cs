/*
 * Patches the SideLoader mod loader at runtime through Harmony so that four specific mod
 * definitions are corrected just before SideLoader applies them. Each static class runs its own
 * Install step. Install checks the game, the SideLoader assembly and the mod's files against fixed
 * SHA-256 digests, and only then registers a prefix (or a postfix) under its own Harmony id. Each
 * prefix hands the live template object to a TryRepair or TryFallback method. That method reads
 * fields by reflection, returns false unless every expected value matches, and then changes
 * exactly one field.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace AetherialEndeavorsFixes
{
    // Repairs two author defects in the Avatar mod's amplified boon effects.
    internal static class AvatarBoonReferenceFix
    {
        /// <summary>
        /// Item ids whose XML definition passed its hash check. TryRepair acts only on these ids,
        /// and Install empties the set on any failure so that a partial setup repairs nothing.
        /// </summary>
        private static readonly HashSet<int> supported = new HashSet<int>();
        /// <summary>
        /// Status effect names that count as an active poison for the -84018 skill's Poisoned
        /// condition. The loop that reads them stops at the first one found.
        /// </summary>
        private static readonly string[] MarternPoisonVariants = { "Poisoned +", "Food Poisoned", "Food Poisoned +", "Hallowed Marsh Poison Lvl1", "Hallowed Marsh Poison Lvl2", "SulphurPoison", "Plague" };
        private static ManualLogSource log;

        /// <summary>
        /// Returns the file's SHA-256 as 64 lowercase hex characters with no dashes, the same
        /// format as the literal digests compared against it.
        /// </summary>
        private static string Hash(string path)
        {
            using (FileStream f = File.OpenRead(path)) using (var sha = System.Security.Cryptography.SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(f)).Replace("-", "").ToLowerInvariant();
        }
        /// <summary>
        /// Does nothing when the mod folder is absent. Any exception thrown after the Harmony
        /// instance exists removes every patch made under this id and leaves SideLoader behaviour
        /// unchanged.
        /// </summary>
        internal static void Install(string plugins, string managed, ManualLogSource logger)
        {
            string root = Path.Combine(plugins, "Example_Author-Avatar_SKilltrees_DE/SideLoader/Items");
            if (!Directory.Exists(root)) return;
            var harmony = new Harmony("Torletra.AetherialEndeavorsFixes.AvatarBoonReferences");
            try
            {
                if (!DonorSceneFixes.SupportedGame(managed)) throw new InvalidOperationException("Unsupported game.");
                // SingleOrDefault throws if two assemblies share this name; the catch below
                // absorbs that case like any other failure.
                Assembly sideLoader = AppDomain.CurrentDomain.GetAssemblies().SingleOrDefault(a => a.GetName().Name == "SideLoader");
                if (sideLoader == null || Hash(sideLoader.Location) != "5da977a019f2158e9217a0e86c4be05a039ea0cd1a1ba6a78a759aa2931d9052") throw new InvalidOperationException("Unsupported SideLoader build.");
                // Clearing first means a repeated Install cannot keep ids verified by an earlier
                // call.
                supported.Clear();
                // A definition whose file is missing or whose hash differs is silently left out,
                // so only the other id can still be supported.
                Check(root, "-84009_AncientCall_DE", "b9a491649e7627437cffb340b482518c2d2fbd0c83bf3e0fabeabd50a490c4cc", -84009);
                Check(root, "-84018_torture_DE", "493dd0499b3e52131089402010bb8cb7df1679a97737ccc5dd6a4120c9996483", -84018);
                // If neither definition verified, there is nothing to repair, so the patch is
                // never applied.
                if (supported.Count == 0) throw new InvalidOperationException("No verified Avatar boon definitions found.");
                // The logger must be set before patching, because BeforeApply writes to log as
                // soon as OnLateApply runs.
                log = logger;
                harmony.Patch(AccessTools.DeclaredMethod(sideLoader.GetType("SideLoader.SL_Item", true), "OnLateApply"), prefix: new HarmonyMethod(typeof(AvatarBoonReferenceFix), "BeforeApply"));
                logger.LogInfo("Avatar missing amplified-boon reference repair ready.");
                // The poison compatibility patch depends only on the -84018 definition having
                // verified.
                if (supported.Contains(-84018)) InstallMarternPoisonCheck(logger);
            }
            catch (Exception ex) { supported.Clear(); harmony.UnpatchSelf(); logger.LogWarning("Avatar boon reference repair inactive; original definitions retained. " + ex); }
        }
        private static void InstallMarternPoisonCheck(ManualLogSource logger)
        {
            // A separate Harmony id lets this patch fail and unpatch without removing the
            // OnLateApply prefix that is already installed.
            var harmony = new Harmony("Torletra.AetherialEndeavorsFixes.MarternPoison");
            try { harmony.Patch(AccessTools.DeclaredMethod(typeof(StatusEffectCondition), "CheckIsValid", new[] { typeof(Character) }), postfix: new HarmonyMethod(typeof(AvatarBoonReferenceFix), "AfterMarternPoisonCheck")); logger.LogInfo("Avatar Martern poison activation compatibility ready."); }
            catch (Exception ex) { harmony.UnpatchSelf(); logger.LogWarning("Avatar Martern poison activation compatibility inactive. " + ex); }
        }
        /// <summary>
        /// Postfix that can only turn a false validity result into true, never the reverse.
        /// </summary>
        private static void AfterMarternPoisonCheck(StatusEffectCondition __instance, Character __0, ref bool __result)
        {
            // Returns early when the result is already true, on inverted conditions, on missing
            // objects (using Unity's destroyed-object checks) and when the condition's prefab is
            // not the one named Poisoned.
            if (__result || !__instance || !__0 || __instance.Inverse || !__0.StatusEffectMngr || !__instance.StatusEffectPrefab || __instance.StatusEffectPrefab.IdentifierName != "Poisoned") return;
            // The condition counts only when it sits under the -84018 skill's hierarchy; every
            // other Poisoned condition keeps the game's own answer.
            Skill skill = __instance.GetComponentInParent<Skill>();
            if (!skill || skill.ItemID != -84018) return;
            StatusEffectManager m = __0.StatusEffectMngr;
            foreach (string variant in MarternPoisonVariants) if (m.GetStatusEffectOfName(variant)) { __result = true; break; }
        }
        /// <summary>
        /// Builds the path root/name/name.xml and records the id only when that file exists and its
        /// digest equals the expected value.
        /// </summary>
        private static void Check(string root, string name, string expected, int id)
        { string p = Path.Combine(root, name + "/" + name + ".xml"); if (File.Exists(p) && Hash(p) == expected) supported.Add(id); }
        /// <summary>
        /// Reads a public instance field by name. A missing field yields a null FieldInfo and
        /// therefore an exception, which the callers' try blocks catch.
        /// </summary>
        private static object Get(object instance, string name) { return instance.GetType().GetField(name).GetValue(instance); }
        /// <summary>
        /// Returns an empty array when the field is null or is not an array, so the LINQ chains in
        /// TryRepair never see null.
        /// </summary>
        private static object[] Values(object instance, string name) { Array array = Get(instance, name) as Array; return array == null ? new object[0] : array.Cast<object>().ToArray(); }
        /// <summary>
        /// Returns true only when it has written the template.
        /// </summary>
        internal static bool TryRepair(object template)
        {
            if (template == null) return false;
            FieldInfo itemField = template.GetType().GetField("New_ItemID");
            if (itemField == null) return false;
            int id = (int)itemField.GetValue(template);
            if (!supported.Contains(id)) return false;
            // The id picks the expected template type and status. For example, -84009 expects
            // SL_Skill, target 8200033 and status Mist, while -84018 expects SL_AttackSkill,
            // target 8201011 and status Possessed.
            string expectedType = id == -84009 ? "SideLoader.SL_Skill" : "SideLoader.SL_AttackSkill";
            string expectedStatus = id == -84009 ? "Mist" : "Possessed";
            if (template.GetType().FullName != expectedType || (int)Get(template, "Target_ItemID") != (id == -84009 ? 8200033 : 8201011)) return false;
            // Flattens every effect of every effect transform and keeps the SL_AddBoonEffect
            // entries.
            object[] amplified = Values(template, "EffectTransforms").SelectMany(t => Values(t, "Effects")).Where(e => e.GetType().FullName == "SideLoader.SL_AddBoonEffect").ToArray();
            // Proceeds only when there is exactly one such effect, it names the expected status,
            // and its AmplifiedEffect is still null or empty. The last test keeps a second call
            // from writing again.
            if (amplified.Length != 1 || (string)Get(amplified[0], "StatusEffect") != expectedStatus || !string.IsNullOrEmpty((string)Get(amplified[0], "AmplifiedEffect"))) return false;
            // For -84009 this writes "Mist Amplified"; for -84018 it writes "Possessed Amplified".
            amplified[0].GetType().GetField("AmplifiedEffect").SetValue(amplified[0], expectedStatus + " Amplified");
            return true;
        }
        /// <summary>
        /// The prefix returns void, so SideLoader's OnLateApply always runs afterwards. Exceptions
        /// are logged rather than passed on, so a template with an unexpected shape is applied
        /// unchanged.
        /// </summary>
        private static void BeforeApply(object __instance)
        { try { if (TryRepair(__instance)) log.LogInfo("Avatar: restored the amplified boon reference on skill " + Get(__instance, "New_ItemID") + "."); } catch (Exception ex) { log.LogWarning("Avatar boon template differed from the verified definition. " + ex); } }
    }

    // Removes only the unresolved None tag from Federleicht's first effect.
    internal static class FeatherweightTagFix
    {
        /// <summary>
        /// Exact SL_Skill type resolved during Install; TryRepair compares against it with
        /// reference equality, so subclasses are rejected.
        /// </summary>
        private static Type skillType;
        private static ManualLogSource log;
        private static string Hash(string path) { using (FileStream f=File.OpenRead(path)) using(var sha=System.Security.Cryptography.SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(f)).Replace("-","").ToLowerInvariant(); }
        /// <summary>
        /// Gates on the Featherweight XML digest and the SideLoader digest before patching the same
        /// OnLateApply method as the boon repair, under a different Harmony id. Both prefixes can
        /// therefore run on every item.
        /// </summary>
        internal static void Install(string plugins,string managed,ManualLogSource logger)
        { string p=Path.Combine(plugins,"Example_Author-Avatar_SKilltrees_DE/SideLoader/Items/-84025_Featherweight_DE/-84025_Featherweight_DE.xml"); if(!File.Exists(p))return; var h=new Harmony("Torletra.AetherialEndeavorsFixes.FeatherweightTag"); try{ if(!DonorSceneFixes.SupportedGame(managed)||Hash(p)!="dfdc49fe679f84caea47cc6aea5ca2e3777da12174145b75b2c180e70075c582")throw new InvalidOperationException("Unsupported Featherweight definition or game."); var s=AppDomain.CurrentDomain.GetAssemblies().SingleOrDefault(a=>a.GetName().Name=="SideLoader"); if(s==null||Hash(s.Location)!="5da977a019f2158e9217a0e86c4be05a039ea0cd1a1ba6a78a759aa2931d9052")throw new InvalidOperationException("Unsupported SideLoader build."); skillType=s.GetType("SideLoader.SL_Skill",true); log=logger; h.Patch(AccessTools.DeclaredMethod(s.GetType("SideLoader.SL_Item",true),"OnLateApply"),prefix:new HarmonyMethod(typeof(FeatherweightTagFix),"BeforeApply")); logger.LogInfo("Avatar Featherweight tag-reference cleanup ready."); }catch(Exception ex){ h.UnpatchSelf(); logger.LogWarning("Featherweight repair inactive; original definition retained. "+ex);} }
        private static object Get(object i,string n){return i.GetType().GetField(n).GetValue(i);}
        private static object[] Values(object i,string n){ Array a=Get(i,n) as Array; return a==null?new object[0]:a.Cast<object>().ToArray(); }
        internal static bool TryRepair(object template)
        {
            // Identity check on type, item ids and display name. The (int) and (string) casts
            // throw if a field holds an unexpected type, and BeforeApply catches that.
            if(template==null||template.GetType()!=skillType||(int)Get(template,"New_ItemID")!=-84025||(int)Get(template,"Target_ItemID")!=8205190||(string)Get(template,"Name")!="Federleicht")return false;
            // Requires a single transform named Passive.
            object[] transforms=Values(template,"EffectTransforms"); if(transforms.Length!=1||(string)Get(transforms[0],"TransformName")!="Passive")return false;
            // Requires exactly two effects, both SL_AffectStat; the first is the one changed and
            // the second is only checked.
            object[] effects=Values(transforms[0],"Effects"); if(effects.Length!=2||effects.Any(e=>e.GetType().FullName!="SideLoader.SL_AffectStat"))return false;
            object reg=effects[0],vis=effects[1]; string[] tags=Get(reg,"Tags") as string[];
            // Every value of the first effect must match: Detectability, -10, a modifier, duration
            // -1, and a tag array holding exactly the single entry "None". The second effect must
            // target VisualDetectability.
            if((string)Get(reg,"Stat_Tag")!="Detectability"||(float)Get(reg,"AffectQuantity")!=-10f||!(bool)Get(reg,"IsModifier")||(float)Get(reg,"Duration")!=-1f||tags==null||tags.Length!=1||tags[0]!="None"||(string)Get(vis,"Stat_Tag")!="VisualDetectability")return false;
            // Replaces the tag array with an empty one. After that the tags.Length test fails, so
            // a repeated call returns false.
            reg.GetType().GetField("Tags").SetValue(reg,new string[0]); return true;
        }
        private static void BeforeApply(object __instance){try{if(TryRepair(__instance))log.LogInfo("Avatar Featherweight: corrected the unresolved None tag reference; native filtering behavior retained.");}catch(Exception ex){log.LogWarning("Featherweight template differed from the verified definition. "+ex);} }
    }

    // Reuses the author's installed package icon when the tree's sigil
    // is missing from its pack. Pixel data comes from verified local art.
    internal static class WarlockSigilFallback
    {
        /// <summary>
        /// Exact SL_SkillTree type. Get and TryFallback rely on it for field lookup and the type
        /// test.
        /// </summary>
        private static Type treeType;
        /// <summary>
        /// Static SL.GetSLPack(string) method, invoked with the tree's pack name.
        /// </summary>
        private static MethodInfo getPack;
        /// <summary>
        /// Sprite created once from the package PNG and reused for every later tree instance.
        /// </summary>
        private static Sprite fallback;
        /// <summary>
        /// Full path to the package icon.png whose digest Install verified.
        /// </summary>
        private static string icon;
        private static ManualLogSource log;
        private static string Hash(string path) { using (FileStream f=File.OpenRead(path)) using(var sha=System.Security.Cryptography.SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(f)).Replace("-","").ToLowerInvariant(); }
        internal static void Install(string plugins,string managed,ManualLogSource logger)
        {
            string root=Path.Combine(plugins,"Brightvale-Warlock_Skill_Tree"),character=Path.Combine(root,"SideLoader/Characters/The 10th Watcher.xml");icon=Path.Combine(root,"icon.png");if(!File.Exists(character)||!File.Exists(icon))return;
            // Requires the trainer XML, the icon and the SideLoader assembly to all match their
            // digests, and requires that the pack lookup method exists, before CreateSchool is
            // prefixed.
            var h=new Harmony("Torletra.AetherialEndeavorsFixes.WarlockSigil"); try{ if(!DonorSceneFixes.SupportedGame(managed)||Hash(character)!="8c2b780389f0905c633c5dcb238a21ac6bd8460699ada974208e9ddb69a07edb"||Hash(icon)!="20c358284d329529491033c1715f8dd611949f50eacafb561e8d54d66ca56fed")throw new InvalidOperationException("Unsupported Warlock definition, icon or game."); var s=AppDomain.CurrentDomain.GetAssemblies().SingleOrDefault(a=>a.GetName().Name=="SideLoader"); if(s==null||Hash(s.Location)!="5da977a019f2158e9217a0e86c4be05a039ea0cd1a1ba6a78a759aa2931d9052")throw new InvalidOperationException("Unsupported SideLoader build."); treeType=s.GetType("SideLoader.SL_SkillTree",true);getPack=AccessTools.Method(s.GetType("SideLoader.SL",true),"GetSLPack",new[]{typeof(string)});if(getPack==null)throw new InvalidOperationException("Unsupported pack lookup."); log=logger; h.Patch(AccessTools.DeclaredMethod(treeType,"CreateSchool"),prefix:new HarmonyMethod(typeof(WarlockSigilFallback),"BeforeCreate")); logger.LogInfo("Warlock trainer icon fallback ready (author package artwork)."); }catch(Exception ex){ h.UnpatchSelf(); logger.LogWarning("Warlock icon fallback inactive; original icon handling retained. "+ex);} }
        /// <summary>
        /// Looks fields up on treeType itself; TryFallback has already checked that the object's
        /// type equals treeType.
        /// </summary>
        private static object Get(object i,string n){return treeType.GetField(n).GetValue(i);}
        internal static bool TryFallback(object tree)
        {
            // Continues only for the tree with these UID, name and sigil icon name, and only while
            // its Sigil field is null or destroyed. An assigned sprite ends the method.
            if(tree==null||tree.GetType()!=treeType||(string)Get(tree,"UID")!="Warlocktree"||(string)Get(tree,"Name")!="Warlock"||(string)Get(tree,"SigilIconName")!="WarlockIcon"||(Sprite)Get(tree,"Sigil"))return false;
            // An empty pack name or a pack that cannot be found leaves the tree untouched.
            string pak=Get(tree,"SLPackName") as string;if(string.IsNullOrEmpty(pak))return false;object pack=getPack.Invoke(null,new object[]{pak});if(pack==null)return false;
            // When the pack's texture dictionary already holds WarlockIcon, the pack's own art is
            // left to SideLoader and no fallback is used.
            Dictionary<string,Texture2D> tex=pack.GetType().GetField("Texture2D").GetValue(pack) as Dictionary<string,Texture2D>;if(tex==null||tex.ContainsKey("WarlockIcon"))return false;
            // Builds the sprite lazily. The 2x2 texture is resized by LoadImage; a failed decode
            // destroys it and throws. DontUnloadUnusedAsset keeps the texture and sprite alive
            // while only this static field refers to them. The pivot is the centre and the rect is
            // the full image.
            if(!fallback){Texture2D tx=new Texture2D(2,2,TextureFormat.RGBA32,false);if(!ImageConversion.LoadImage(tx,File.ReadAllBytes(icon),false)){UnityEngine.Object.Destroy(tx);throw new InvalidOperationException("Verified package PNG could not be loaded.");}tx.name="AEFWarlockPackageIcon";tx.hideFlags=HideFlags.DontUnloadUnusedAsset;fallback=Sprite.Create(tx,new Rect(0,0,tx.width,tx.height),new Vector2(.5f,.5f));fallback.name="AEFWarlockPackageSigil";fallback.hideFlags=HideFlags.DontUnloadUnusedAsset;}
            treeType.GetField("Sigil").SetValue(tree,fallback);return true;
        }
        /// <summary>
        /// Runs before CreateSchool so the assigned Sigil is in place when the school is built.
        /// Exceptions are logged and CreateSchool still runs.
        /// </summary>
        private static void BeforeCreate(object __instance){try{if(TryFallback(__instance))log.LogInfo("Warlock trainer: used the author's installed package icon for the missing tree sigil.");}catch(Exception ex){log.LogWarning("Warlock tree differed from the verified definition; original icon handling retained. "+ex);} }
    }

    /// <summary>
    /// Before SideLoader builds a skill tree's rows, clears one breakthrough slot's prerequisite
    /// when that prerequisite slot does not exist in the same tree.
    /// </summary>
    internal static class AvatarPrerequisiteCleanup
    {
        private static ManualLogSource log;
        private static string Hash(string path){using(FileStream f=File.OpenRead(path)) using(var sha=System.Security.Cryptography.SHA256.Create())return BitConverter.ToString(sha.ComputeHash(f)).Replace("-","").ToLowerInvariant();}
        /// <summary>
        /// After the character XML and SideLoader digests match, prefixes
        /// SL_SkillTree.ApplyRows(int) under its own Harmony id; the logger is set before patching
        /// because BeforeRows uses it.
        /// </summary>
        internal static void Install(string plugins,string managed,ManualLogSource logger){string p=Path.Combine(plugins,"Example_Author-Avatar_SKilltrees_DE/SideLoader/Characters/AangBender.xml");if(!File.Exists(p))return;var h=new Harmony("Torletra.AetherialEndeavorsFixes.AvatarPrerequisite");try{if(!DonorSceneFixes.SupportedGame(managed)||Hash(p)!="4bd07ee664aa44ac276dd09968ef38dcede0b30cf0a395df3aa2620027b87e7d")throw new InvalidOperationException("Unsupported Avatar trainer definition or game.");var s=AppDomain.CurrentDomain.GetAssemblies().SingleOrDefault(a=>a.GetName().Name=="SideLoader");if(s==null||Hash(s.Location)!="5da977a019f2158e9217a0e86c4be05a039ea0cd1a1ba6a78a759aa2931d9052")throw new InvalidOperationException("Unsupported SideLoader build.");log=logger;h.Patch(AccessTools.Method(s.GetType("SideLoader.SL_SkillTree",true),"ApplyRows",new[]{typeof(int)}),prefix:new HarmonyMethod(typeof(AvatarPrerequisiteCleanup),"BeforeRows"));logger.LogInfo("Avatar dangling trainer prerequisite cleanup ready.");}catch(Exception ex){h.UnpatchSelf();logger.LogWarning("Avatar trainer cleanup inactive; original tree retained. "+ex);}}
        private static object Get(object i,string n){return i.GetType().GetField(n).GetValue(i);}    
        /// <summary>
        /// Scans SkillRows for rows with the given RowIndex and returns the first slot with a
        /// matching ColumnIndex. A row without a match lets the scan continue, and a null Slots
        /// list returns null right away.
        /// </summary>
        private static object Find(object tree,int rowIndex,int column){System.Collections.IEnumerable rows=Get(tree,"SkillRows") as System.Collections.IEnumerable;if(rows==null)return null;foreach(object row in rows)if((int)Get(row,"RowIndex")==rowIndex){System.Collections.IEnumerable slots=Get(row,"Slots") as System.Collections.IEnumerable;if(slots==null)return null;foreach(object slot in slots)if((int)Get(slot,"ColumnIndex")==column)return slot;}return null;}
        internal static bool TryRepair(object tree)
        {
            // Acts only on this named tree and only while row 2 column 2 is empty; if that slot
            // exists, the prerequisite resolves and nothing changes.
            if(tree==null||tree.GetType().FullName!="SideLoader.SL_SkillTree"||(string)Get(tree,"UID")!="Elemental.Master"||(string)Get(tree,"Name")!="Herr der Elemente"||Find(tree,2,2)!=null)return false;
            // The slot at row 3 column 2 must be an SL_SkillSlot for skill -84013, marked
            // Breakthrough, costing 500 silver and pointing at (2,2).
            object breakthrough=Find(tree,3,2);if(breakthrough==null||breakthrough.GetType().FullName!="SideLoader.SL_SkillSlot"||(int)Get(breakthrough,"SkillID")!=-84013||!(bool)Get(breakthrough,"Breakthrough")||(int)Get(breakthrough,"SilverCost")!=500||(Vector2)Get(breakthrough,"RequiredSkillSlot")!=new Vector2(2,2))return false;
            // Sets RequiredSkillSlot to Vector2.zero. Later calls fail the (2,2) test and return
            // false.
            breakthrough.GetType().GetField("RequiredSkillSlot").SetValue(breakthrough,Vector2.zero);return true;
        }
        /// <summary>
        /// Errors are logged and ApplyRows then builds the rows from whatever the tree holds.
        /// </summary>
        private static void BeforeRows(object __instance){try{if(TryRepair(__instance))log.LogInfo("Avatar Aang: removed the breakthrough's reference to an absent prerequisite slot.");}catch(Exception ex){log.LogWarning("Avatar tree differed from the verified definition; original row construction continues. "+ex);}}
    }
}
