/*
 * Rewires the Ninjutsu skill template (item -2141) so that its Chidori stage deals contact damage
 * and its Fireball stage delivers impact damage and burning. Install checks SHA-256 digests of the
 * XML definition and of the SideLoader and TrainersOfAurai assemblies, resolves three SideLoader
 * types, and then patches SL_Item.OnLateApply and Blast.PerformHit. The OnLateApply prefix passes
 * every applied item template to TryRepair. TryRepair ignores other items, checks the exact effect
 * graph by reflection, and builds replacement transforms from shallow copies. The template's
 * EffectTransforms is only written in the last step, so a failed check or an exception leaves the
 * template unchanged.
 */
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace AetherialEndeavorsFixes
{
    internal static class NinjutsuAttackFix
    {
        /// <summary>
        /// Harmony owner ID. UnpatchSelf removes only the patches registered under this ID.
        /// </summary>
        private const string Owner = "Torletra.AetherialEndeavorsFixes.NinjutsuAttack";
        /// <summary>
        /// These types are resolved in Install. TryRepair compares template types against them
        /// exactly, so while they are still null it rejects every template.
        /// </summary>
        private static Type templateType, transformType, blastType;
        private static ManualLogSource log;
        /// <summary>
        /// Set after the first TryRepair exception, so only that first failure is logged.
        /// </summary>
        private static bool warned;
        /// <summary>
        /// Looks up a public instance field by name on the runtime type. If the field is missing,
        /// GetField returns null and the call throws NullReferenceException.
        /// </summary>
        private static object Get(object value, string name)
        {
            return value.GetType().GetField(name).GetValue(value);
        }
        private static void Set(object value, string name, object data)
        {
            value.GetType().GetField(name).SetValue(value, data);
        }
        /// <summary>
        /// Parses the text against the field's own enum type. For example, "Enemies" becomes that
        /// enum's member. An unknown name throws ArgumentException.
        /// </summary>
        private static void EnumValue(object value, string name, string data)
        {
            var field = value.GetType().GetField(name);
            field.SetValue(value, Enum.Parse(field.FieldType, data));
        }
        /// <summary>
        /// Invokes the protected object.MemberwiseClone, which makes a shallow copy. Nested arrays
        /// stay shared, so TryRepair gives each copied level a new array rather than editing the
        /// shared one.
        /// </summary>
        private static object Copy(object value)
        {
            return typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(value, null);
        }
        /// <summary>
        /// Builds an array typed to the element type, because reflection cannot assign an object[]
        /// to a field declared as, for example, SL_Effect[].
        /// </summary>
        private static Array ArrayOf(Type element, params object[] values)
        {
            var result = Array.CreateInstance(element, values.Length);
            for (int index = 0; index < values.Length; index++) result.SetValue(values[index], index);
            return result;
        }
        private static object[] Values(object value, string name)
        {
            return ((System.Collections.IEnumerable)Get(value, name)).Cast<object>().ToArray();
        }
        /// <summary>
        /// Produces lower-case hex with no dashes. For example, the bytes AB 01 become "ab01", the
        /// same form as the expected digests in Install.
        /// </summary>
        private static string Hash(string path)
        {
            using (var stream = System.IO.File.OpenRead(path))
            using (var sha = System.Security.Cryptography.SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }
        internal static void Install(string plugins, string managed, ManualLogSource logger)
        {
            var harmony = new Harmony(Owner);
            // Clears any earlier patches under this owner before anything else, so running Install
            // again never stacks duplicate prefixes. If the file is missing, the method returns
            // with nothing patched.
            harmony.UnpatchSelf();
            log = logger;
            try
            {
                string path = System.IO.Path.Combine(plugins,
                    "ModAuthorA-TrainersOfAurai/SideLoader/Items/-2141_Ninjutsu/Ninjutsu.xml");
                if (!System.IO.File.Exists(path)) return;
                const string expected = "0bb36fdfff69753c95f3f0f92ebb50090b9fbf88544ec3d4add99c068e5334f1";
                const string expectedSideLoader = "5da977a019f2158e9217a0e86c4be05a039ea0cd1a1ba6a78a759aa2931d9052";
                const string expectedTrainers = "aecfd8b2e133b35023a0960bf3226337e43d8562a73a05ac3769730c483670de";
                // A digest mismatch in any of the three files throws, and the catch below turns
                // that into an inactive repair.
                if (!DonorSceneFixes.SupportedGame(managed) || Hash(path) != expected)
                    throw new InvalidOperationException("Unsupported Ninjutsu definition or game.");
                var sideLoader = AppDomain.CurrentDomain.GetAssemblies()
                    .SingleOrDefault(a => a.GetName().Name == "SideLoader");
                if (sideLoader == null || Hash(sideLoader.Location) != expectedSideLoader)
                    throw new InvalidOperationException("Unsupported SideLoader build.");
                var trainers = AppDomain.CurrentDomain.GetAssemblies()
                    .SingleOrDefault(a => a.GetName().Name == "TrainersOfAurai");
                if (trainers == null || Hash(trainers.Location) != expectedTrainers)
                    throw new InvalidOperationException("Unsupported Trainers of Aurai build.");
                // Passing true makes GetType throw if a type is absent, and that also leads to the
                // catch.
                templateType = sideLoader.GetType("SideLoader.SL_LevelAttackSkill", true);
                transformType = sideLoader.GetType("SideLoader.SL_EffectTransform", true);
                blastType = sideLoader.GetType("SideLoader.SL_ShootBlast", true);
                var item = sideLoader.GetType("SideLoader.SL_Item", true);
                harmony.Patch(AccessTools.DeclaredMethod(item, "OnLateApply"),
                    prefix: new HarmonyMethod(typeof(NinjutsuAttackFix), "BeforeApply"));
                harmony.Patch(AccessTools.DeclaredMethod(typeof(Blast), "PerformHit"),
                    prefix: new HarmonyMethod(typeof(NinjutsuAttackFix), "BeforeBlastHits"));
                log.LogInfo("Ninjutsu attack repair ready: Chidori contact and Fireball impact effects.");
            }
            catch (Exception exception)
            {
                // Removes any patch already added in this attempt, so patching never ends up half
                // done.
                harmony.UnpatchSelf();
                log.LogWarning("Ninjutsu attack repair inactive; original effects retained. " + exception);
            }
        }

        /// <summary>
        /// Matches only the Fireball impact blast: item -2141, a parent ShootBlast named "Hit",
        /// radius 8 and a 10-target cap. For that blast it lowers the ref count argument to the
        /// number of hitboxes passed in. For example, a count of 10 with 3 hitboxes becomes 3.
        /// </summary>
        private static void BeforeBlastHits(Blast __instance, List<Hitbox> __0, ref int __1)
        {
            var source = __instance.SourceSynchronizer as LevelAttackSkill;
            var parent = __instance.ParentEffect as ShootBlast;
            if (source && source.ItemID == -2141 && parent && parent.name == "Hit" &&
                Mathf.Approximately(__instance.Radius, 8f) && __instance.MaxHitTargetCount == 10 && __0 != null)
                __1 = Math.Min(__1, __0.Count);
        }

        /// <summary>
        /// Wraps one effect in a new SL_EffectTransform with the given name. The Effects array is
        /// typed from the field's own element type.
        /// </summary>
        private static object Transform(string name, object effect)
        {
            var value = Activator.CreateInstance(transformType);
            Set(value, "TransformName", name);
            Set(value, "Effects", ArrayOf(value.GetType().GetField("Effects").FieldType.GetElementType(), effect));
            return value;
        }
        /// <summary>
        /// Builds a one-shot SL_ShootBlast that carries the damage effect. It fires once at the
        /// cast point plus the offset, hits enemies within the radius, and ignores the shooter. A
        /// lifespan of 0 and a refresh time of -1 keep it from repeating.
        /// </summary>
        private static object DamageBlast(object damage, float radius, Vector3 offset)
        {
            var value = Activator.CreateInstance(blastType);
            EnumValue(value, "BaseBlast", "HiddenBonusDamageBlast_Trap");
            EnumValue(value, "CastPosition", "Local");
            Set(value, "LocalPositionAdd", offset);
            Set(value, "NoAim", true);
            EnumValue(value, "TargetType", "Enemies");
            Set(value, "TransformName", "AEFNinjutsuContact");
            Set(value, "SyncType", Get(damage, "SyncType"));
            EnumValue(value, "OverrideCategory", "None");
            Set(value, "Radius", radius);
            Set(value, "RefreshTime", -1f);
            Set(value, "BlastLifespan", 0f);
            Set(value, "InstantiatedAmount", 1);
            Set(value, "MaxHitTargetCount", -1);
            Set(value, "AffectHitTargetCenter", true);
            Set(value, "HitOnShoot", true);
            Set(value, "IgnoreShooter", true);
            Set(value, "IgnoreStop", true);
            Set(value, "DontPlayHitSound", true);
            Set(value, "DelayFirstShoot", -1f);
            // This changes the passed damage object itself, so every caller passes a copy or a new
            // object, never the template's own effect.
            EnumValue(damage, "OverrideCategory", "Normal");
            Set(value, "BlastEffects", ArrayOf(transformType, Transform("NormalAEFNinjutsuDamage", damage)));
            return value;
        }
        /// <summary>
        /// Returns false for other templates. It throws when the Ninjutsu graph does not match.
        /// Single throws unless exactly one transform has each name.
        /// </summary>
        internal static bool TryRepair(object template)
        {
            if (template == null || template.GetType() != templateType ||
                (int)Get(template, "New_ItemID") != -2141 || (int)Get(template, "Target_ItemID") != 8205422)
                return false;
            var transforms = Values(template, "EffectTransforms");
            var ten = transforms.Single(t => (string)Get(t, "TransformName") == "NormalCast1_Chidori");
            var fire = transforms.Single(t => (string)Get(t, "TransformName") == "NormalCast5_Fireball");
            var tenEffects = Values(ten, "Effects");
            var fireEffects = Values(fire, "Effects");
            // Chidori already holding a single SL_ShootBlast is the shape this method produces, so
            // a repeated OnLateApply returns false without changing anything.
            if (tenEffects.Length == 1 && tenEffects[0].GetType() == blastType) return false;
            if (tenEffects.Length != 1 || tenEffects[0].GetType().FullName != "SideLoader.SL_PunctualDamage" ||
                Get(tenEffects[0], "OverrideCategory").ToString() != "Hit" || fireEffects.Length != 1 ||
                fireEffects[0].GetType().FullName != "SideLoader.SL_ShootProjectile")
                throw new InvalidOperationException("Unexpected Ninjutsu attack graph.");
            var fireProjectiles = Values(fireEffects[0], "ProjectileEffects");
            if (fireProjectiles.Length != 1) throw new InvalidOperationException("Unexpected Fireball transforms.");
            var ballEffects = Values(fireProjectiles[0], "Effects");
            if (ballEffects.Length != 2 || ballEffects[0].GetType().FullName != "SideLoader.SL_PunctualDamageAoE" ||
                ballEffects[1].GetType() != blastType || (float)Get(ballEffects[0], "Radius") != 10f ||
                (float)Get(ballEffects[1], "Radius") != 8f)
                throw new InvalidOperationException("Unexpected Fireball impact graph.");
            var burn = Values(ballEffects[1], "BlastEffects");
            if (burn.Length != 1) throw new InvalidOperationException("Unexpected Fireball status transforms.");
            var statuses = Values(burn[0], "Effects");
            if (statuses.Length != 1 || statuses[0].GetType().FullName != "SideLoader.SL_AddStatusEffect" ||
                (string)Get(statuses[0], "StatusEffect") != "Burning" ||
                Get(statuses[0], "OverrideCategory").ToString() != "Hit")
                throw new InvalidOperationException("Unexpected Fireball status effect.");
            var fireConditions = Values(fire, "EffectConditions");
            if (fireConditions.Length != 1 ||
                fireConditions[0].GetType().FullName != "SideLoader.SL_HasStatusLevelCondition" ||
                (int)Get(fireConditions[0], "CompareLevel") != 5)
                throw new InvalidOperationException("Unexpected Mudra stage condition.");
            // Check the native trap's contact geometry, then apply the live
            // prefab's values rather than hardcoding them.
            var trapPrefab = ResourcesPrefabManager.Instance.GetItemPrefab(8100020);
            // Single requires exactly one ShootBlast under the prefab. The radius and offset read
            // here (3 and (0,1,1)) become the Chidori contact blast's geometry.
            var trap = trapPrefab.GetComponentsInChildren<ShootBlast>(true).Single();
            if (!trap.BaseBlast || trap.BaseBlast.Radius != 3f ||
                trap.LocalCastPositionAdd != new Vector3(0f, 1f, 1f))
                throw new InvalidOperationException("Native leap contact geometry changed.");

            // The original Fireball condition requires status level 5. A copy of it set to level 1
            // becomes the Chidori stage's only condition.
            var fixedTen = Copy(ten);
            var stage = Copy(fireConditions[0]);
            Set(stage, "CompareLevel", 1);
            Set(fixedTen, "EffectConditions", ArrayOf(
                fixedTen.GetType().GetField("EffectConditions").FieldType.GetElementType(), stage));
            Set(fixedTen, "Effects", ArrayOf(fixedTen.GetType().GetField("Effects").FieldType.GetElementType(),
                DamageBlast(Copy(tenEffects[0]), trap.BaseBlast.Radius, trap.LocalCastPositionAdd)));

            var fixedFire = Copy(fire);
            var projectile = Copy(fireEffects[0]);
            var projectileTransform = Copy(fireProjectiles[0]);
            // Builds a plain SL_PunctualDamage by copying each of its public fields, matched by
            // name, from the AoE damage. Any field missing on the AoE type makes GetField return
            // null and throws.
            var flashType = templateType.Assembly.GetType("SideLoader.SL_PunctualDamage", true);
            var flashAtGround = Activator.CreateInstance(flashType);
            foreach (var field in flashType.GetFields(BindingFlags.Instance | BindingFlags.Public))
                field.SetValue(flashAtGround, ballEffects[0].GetType().GetField(field.Name).GetValue(ballEffects[0]));
            // The flash reuses the AoE radius of 10 and is centred on the impact point with no
            // offset.
            var flash = DamageBlast(flashAtGround, (float)Get(ballEffects[0], "Radius"), Vector3.zero);
            var ball = Copy(ballEffects[1]);
            var ignite = Copy(burn[0]);
            var burning = Copy(statuses[0]);
            // The burning status moves from the Hit category to Normal and no longer affects the
            // controller.
            EnumValue(burning, "OverrideCategory", "Normal");
            Set(burning, "AffectController", false);
            Set(ignite, "Effects", ArrayOf(ignite.GetType().GetField("Effects").FieldType.GetElementType(), burning));
            // The 8-radius ball blast is set to hit enemies at once when shot, without refresh or
            // delay, and to skip the shooter.
            Set(ball, "BlastEffects", ArrayOf(transformType, ignite));
            Set(ball, "HitOnShoot", true);
            Set(ball, "RefreshTime", -1f);
            Set(ball, "DelayFirstShoot", -1f);
            Set(ball, "IgnoreShooter", true);
            EnumValue(ball, "TargetType", "Enemies");
            // The projectile now carries the flash and the ball in that order. This replaces the
            // original AoE damage followed by the blast.
            Set(projectileTransform, "Effects", ArrayOf(projectileTransform.GetType().GetField("Effects")
                .FieldType.GetElementType(), flash, ball));
            Set(projectile, "ProjectileEffects", ArrayOf(transformType, projectileTransform));
            Set(fixedFire, "Effects", ArrayOf(fixedFire.GetType().GetField("Effects").FieldType.GetElementType(), projectile));
            // Swaps the two rebuilt transforms in by reference and keeps every other transform
            // object and its order.
            var fixedTransforms = transforms.Select(t => ReferenceEquals(t, ten) ? fixedTen :
                (ReferenceEquals(t, fire) ? fixedFire : t)).ToArray();
            Set(template, "EffectTransforms", ArrayOf(transformType, fixedTransforms));
            return true;
        }
        /// <summary>
        /// Logs the first failure only, and keeps the template as it was.
        /// </summary>
        private static void BeforeApply(object __instance)
        {
            try { if (TryRepair(__instance)) log.LogInfo("Ninjutsu: restored Chidori contact and Fireball damage/burning dispatch."); }
            catch (Exception exception)
            { if (!warned) { warned = true; log.LogWarning("Ninjutsu attack graph differs from the verified template; no effects changed. " + exception); } }
        }
    }
}
