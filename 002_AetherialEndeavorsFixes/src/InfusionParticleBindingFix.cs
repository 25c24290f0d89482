/*
 * Attaches a Harmony postfix to ItemVisual.AddImbueFX that re-points the particle emitters of an
 * infusion effect at the weapon's own mesh. Install patches only when the
 * SideLoader_ExtendedEffects assembly is loaded, both it and Assembly-CSharp.dll match fixed
 * SHA-256 digests, and that assembly's Prefix is already registered on the same method. Any
 * failure during setup undoes the patch. At run time, AfterAttach picks a body renderer with Body
 * and Eligible, then Bind walks each spawned particle system. For each one, SourceTransform finds
 * the matching node in the effect prefab, and that node's shape settings decide how the spawned
 * system is reshaped.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace AetherialEndeavorsFixes
{
    internal static class InfusionParticleBindingFix
    {
        /// <summary>
        /// Harmony id for this postfix; UnpatchSelf on this id removes only patches made under it.
        /// </summary>
        private const string Owner = "Torletra.AetherialEndeavorsFixes.InfusionParticleBinding";
        private static ManualLogSource log;
        /// <summary>
        /// Set by the first failure in AfterAttach, so only one warning is logged and later errors
        /// are swallowed.
        /// </summary>
        private static bool warned;

        /// <summary>
        /// Lowercase hex of the file's SHA-256 with separators removed, the exact form of the
        /// digests Install compares against.
        /// </summary>
        private static string Hash(string path)
        {
            using (FileStream stream = File.OpenRead(path))
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }

        internal static void Install(string managed, ManualLogSource logger)
        {
            log = logger;
            // Clearing earlier patches under this id first means repeated Install calls leave at
            // most one postfix.
            Harmony harmony = new Harmony(Owner); harmony.UnpatchSelf();
            try
            {
                // SingleOrDefault throws if two loaded assemblies share the name, which the catch
                // turns into the inactive warning; no such assembly means a silent return with
                // nothing patched.
                Assembly effects = AppDomain.CurrentDomain.GetAssemblies().SingleOrDefault(delegate(Assembly a) { return a.GetName().Name == "SideLoader_ExtendedEffects"; });
                if (effects == null) return;
                // A digest mismatch on either file, or a file that cannot be read, throws into the
                // catch below.
                if (Hash(effects.Location) != "0f72d4dc45abac91f3d3a4b865c1e359a382d556341ccf91bd6c65bcf2d264a4"
                    || Hash(Path.Combine(managed, "Assembly-CSharp.dll")) != "01acb2e4bf1026868f021233bbd923f50a4d971e24582412879cca955f7adfa7")
                    throw new InvalidOperationException("Unrecognized Extended Effects or game assembly.");
                MethodInfo target = AccessTools.Method(typeof(ItemVisual), "AddImbueFX", new[] { typeof(ImbueStack), typeof(Weapon) });
                // The nested type is named with '+', and the true argument makes GetType throw
                // when it is absent.
                MethodInfo foreign = AccessTools.Method(effects.GetType("SideLoader_ExtendedEffects.Patches.ItemVisualPatches+ItemVisualAddImbueVFXPatch", true), "Prefix");
                var info = Harmony.GetPatchInfo(target);
                // The postfix is added only when that assembly's Prefix is already among the
                // method's prefixes; otherwise setup stops here.
                if (info == null || !info.Prefixes.Any(delegate(Patch p) { return p.PatchMethod == foreign; }))
                    throw new InvalidOperationException("Expected Extended Effects infusion patch is not registered.");
                // Priority.Last orders this postfix after other postfixes on AddImbueFX.
                harmony.Patch(target, postfix: new HarmonyMethod(typeof(InfusionParticleBindingFix), "AfterAttach") { priority = Priority.Last });
                log.LogInfo("Infusion particle binding compatibility ready: weapon bodies and reused effects retain the correct emitter.");
            }
            catch (Exception error)
            {
                // Removes anything patched before the failure, leaving AddImbueFX untouched by
                // this id.
                harmony.UnpatchSelf();
                log.LogWarning("Infusion particle binding compatibility inactive; original visuals retained. " + error);
            }
        }

        /// <summary>
        /// A renderer qualifies only if it exists, is active in the hierarchy, has no WeaponTrail,
        /// has no "LeftHand" in its name, and sits under an ItemVisual linked to the weapon.
        /// </summary>
        private static bool Eligible(Renderer renderer, Weapon weapon)
        {
            if (!renderer || !renderer.gameObject.activeInHierarchy || renderer.GetComponent<WeaponTrail>()
                || renderer.name.Contains("LeftHand")) return false;
            ItemVisual visual = renderer.GetComponentInParent<ItemVisual>();
            return visual && visual.IsLinkedToItem(weapon);
        }
        /// <summary>
        /// The last qualifying MeshRenderer with a shared mesh wins; SkinnedMeshRenderers are
        /// searched only when none qualifies, and null comes back when neither does.
        /// </summary>
        private static Renderer Body(ItemVisual visual, Weapon weapon)
        {
            Renderer best = null;
            foreach (MeshRenderer renderer in visual.GetComponentsInChildren<MeshRenderer>())
            {
                MeshFilter filter = renderer.GetComponent<MeshFilter>();
                if (Eligible(renderer, weapon) && filter && filter.sharedMesh) best = renderer;
            }
            if (best) return best;
            foreach (SkinnedMeshRenderer renderer in visual.GetComponentsInChildren<SkinnedMeshRenderer>())
                if (Eligible(renderer, weapon) && renderer.sharedMesh) best = renderer;
            return best;
        }
        /// <summary>
        /// Maps a transform inside the spawned effect to the same spot in the prefab by first
        /// mapping its parent, then taking the child at the same sibling index with the same name.
        /// Example: a child at index 2 named "Glow" under the root's child 0 maps to
        /// source.GetChild(0).GetChild(2) only if that is also named "Glow". Transforms outside the
        /// instance tree climb to a parentless root and give null.
        /// </summary>
        private static Transform SourceTransform(Transform target, Transform instanceRoot, Transform sourceRoot)
        {
            if (target == instanceRoot) return sourceRoot;
            if (!target || !target.parent) return null;
            Transform sourceParent = SourceTransform(target.parent, instanceRoot, sourceRoot);
            int index = target.GetSiblingIndex();
            if (!sourceParent || index >= sourceParent.childCount) return null;
            Transform candidate = sourceParent.GetChild(index);
            return candidate.name == target.name ? candidate : null;
        }

        private static void Bind(Transform instance, Transform source, Renderer body)
        {
            if (!instance || !source || !body) return;
            // true includes inactive children, so systems not yet enabled are rebound too.
            foreach (ParticleSystem target in instance.GetComponentsInChildren<ParticleSystem>(true))
            {
                Transform sourceTarget = SourceTransform(target.transform, instance, source);
                var sourceSystem = sourceTarget ? sourceTarget.GetComponent<ParticleSystem>() : null;
                if (!sourceSystem) continue;
                var donor = sourceSystem.shape;
                var shape = target.shape;
                // If the prefab system emits from a renderer, the spawned one is switched to the
                // renderer kind that matches body; otherwise it copies the prefab's shape type.
                bool rendererDonor = donor.shapeType == ParticleSystemShapeType.MeshRenderer || donor.shapeType == ParticleSystemShapeType.SkinnedMeshRenderer;
                var wantedShape = rendererDonor ? (body is SkinnedMeshRenderer ? ParticleSystemShapeType.SkinnedMeshRenderer : ParticleSystemShapeType.MeshRenderer) : donor.shapeType;
                // Systems already in the wanted state are skipped, so their live particles are not
                // cleared.
                if (shape.shapeType == wantedShape && (!rendererDonor
                    || (wantedShape == ParticleSystemShapeType.MeshRenderer ? (UnityEngine.Object)shape.meshRenderer : shape.skinnedMeshRenderer) == body)) continue;
                bool restart = target.isPlaying;
                // Clearing removes particles emitted from the old shape; restart remembers whether
                // to resume afterwards.
                target.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                // Both renderer slots are emptied before the type changes, so no earlier renderer
                // stays assigned.
                shape.meshRenderer = null; shape.skinnedMeshRenderer = null; shape.shapeType = wantedShape;
                if (rendererDonor) { if (body is MeshRenderer) shape.meshRenderer = (MeshRenderer)body; else shape.skinnedMeshRenderer = (SkinnedMeshRenderer)body; }
                if (restart) target.Play(false);
            }
        }
        /// <summary>
        /// Harmony passes the stack and weapon positionally as __0 and __1; any missing piece makes
        /// this a no-op.
        /// </summary>
        private static void AfterAttach(ItemVisual __instance, ImbueStack __0, Weapon __1)
        {
            try
            {
                if (!__instance || __0 == null || !__1 || !__0.ImbuedEffectPrefab || !__0.ImbueFX) return;
                // The prefab's ImbueFX is the template that SourceTransform maps spawned nodes
                // back to.
                Transform source = __0.ImbuedEffectPrefab.ImbueFX;
                Renderer body = Body(__instance, __1);
                if (!source || !body) return;
                Bind(__0.ImbueFX, source, body);
                // For dual melee weapons the duplicate effect's parent MeshRenderer serves as its
                // body; the same prefab is the template.
                if (__1 is DualMeleeWeapon && __0.FXDuplicate)
                {
                    Transform duplicateParent = __0.FXDuplicate.parent;
                    MeshRenderer second = duplicateParent ? duplicateParent.GetComponent<MeshRenderer>() : null;
                    if (second) Bind(__0.FXDuplicate, source, second);
                }
            }
            catch (Exception error) { if (!warned) { warned = true; log.LogWarning("Could not rebind an infusion visual. " + error); } }
        }
    }
}
