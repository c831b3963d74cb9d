/*
 * Patches ModelReplacement's BodyReplacementBase so that body types sharing GarneNexLod's
 * namespace get bounds from their own skinned renderers and a shadow model that copies the visible
 * one. Install patches only after matching an exact API version and the private method signatures.
 * BoundsPrefix asks GarneNexRenderState for the combined renderer bounds and falls back to the
 * original method when it has none. BodyReady runs after Awake: it binds that state, attaches
 * GarneNexShadowPose to the shadow root, and strips listed behaviours and contact colliders from
 * the shadow. GarneNexShadowPose then copies local transforms, active flags and blend shape
 * weights every LateUpdate.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using ModelReplacement;
using UnityEngine;

namespace JusticeSuit
{
    internal static class GarneNexRendering
    {
        internal static void Install(ConfigFile config, ManualLogSource log)
        {
            if (typeof(BodyReplacementBase).Assembly.GetName().Version !=
                new Version(2, 4, 20, 0))
            {
                log.LogWarning("GarneNex rendering: unverified MRAPI version; bounds/shadow hooks skipped.");
                return;
            }
            // DeclaredOnly limits the lookup to methods declared on BodyReplacementBase itself,
            // not inherited ones.
            BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly;
            MethodInfo bounds = typeof(BodyReplacementBase).GetMethod("GetBounds", flags, null,
                new[] { typeof(GameObject) }, null);
            MethodInfo awake = typeof(BodyReplacementBase).GetMethod("Awake", flags, null,
                Type.EmptyTypes, null);
            // The return type is checked because the prefix writes a Bounds through its ref
            // __result.
            if (bounds == null || bounds.ReturnType != typeof(Bounds) || awake == null)
            {
                log.LogWarning("GarneNex rendering: verified MRAPI signatures missing; hooks skipped.");
                return;
            }
            string id = "GarneNex.Suits.Rendering." + typeof(GarneNexLod).Namespace;
            var harmony = new Harmony(id);
            harmony.Patch(bounds, prefix: new HarmonyMethod(typeof(GarneNexRendering), nameof(BoundsPrefix)));
            // Priority.Last orders this postfix after other postfixes on Awake.
            harmony.Patch(awake, postfix: new HarmonyMethod(typeof(GarneNexRendering), nameof(BodyReady)) { priority = Priority.Last });
        }

        /// <summary>
        /// Returns the model's existing render state, or adds one on first use.
        /// </summary>
        internal static GarneNexRenderState Ensure(GameObject model)
        {
            return model.GetComponent<GarneNexRenderState>() ??
                model.AddComponent<GarneNexRenderState>();
        }

        /// <summary>
        /// True only for a live body whose runtime type shares GarneNexLod's namespace; bodies from
        /// other mods pass through unchanged.
        /// </summary>
        private static bool Own(BodyReplacementBase body)
        {
            return body && body.GetType().Namespace == typeof(GarneNexLod).Namespace;
        }

        /// <summary>
        /// Returning true lets the original GetBounds run; returning false skips it and uses
        /// __result. Only calls about this body's own replacementModel are answered here.
        /// </summary>
        private static bool BoundsPrefix(BodyReplacementBase __instance, GameObject __0, ref Bounds __result)
        {
            if (!Own(__instance) || !__0 || __0 != __instance.replacementModel)
            {
                return true;
            }
            Bounds local;
            // With no active renderer there is nothing to measure, so the original method decides.
            if (!Ensure(__0).TryBounds(out local))
            {
                return true;
            }
            __result = local;
            return false;
        }

        private static void BodyReady(BodyReplacementBase __instance)
        {
            if (!Own(__instance) || !__instance.replacementModel)
            {
                return;
            }
            // Binding rebuilds the state's renderer cache for the new model.
            Ensure(__instance.replacementModel).Bind(__instance);
            GameObject shadow = __instance.replacementModelShadow;
            if (!shadow)
            {
                return;
            }
            bool resident = false;
            // Only components on the shadow root are checked. Any type named with the ShadowPose
            // suffix counts, including GarneNexShadowPose itself, so an existing pose driver is
            // neither duplicated nor re-bound.
            foreach (MonoBehaviour behaviour in shadow.GetComponents<MonoBehaviour>())
            {
                if (behaviour && behaviour.GetType().Name.EndsWith("ShadowPose", StringComparison.Ordinal))
                {
                    resident = true;
                }
            }
            if (!resident)
            {
                (shadow.GetComponent<GarneNexShadowPose>() ??
                    shadow.AddComponent<GarneNexShadowPose>()).Bind(__instance.replacementModel);
            }
            // Inactive children are included so that disabled objects are also stripped.
            foreach (MonoBehaviour behaviour in shadow.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (!behaviour)
                {
                    continue;
                }
                Type type = behaviour.GetType();
                bool managed = type == typeof(GarneNexLod) || type == typeof(GarneNexRenderState);
                if (type.Namespace == typeof(GarneNexLod).Namespace)
                {
                    // The prefix is the namespace minus "Suit"; for a namespace JusticeSuit it is
                    // Justice, so a type JusticeFace yields the local name Face. A name without
                    // the prefix stays whole and matches no case below.
                    string prefix = type.Namespace.Replace("Suit", "");
                    string local = type.Name.StartsWith(prefix, StringComparison.Ordinal) ?
                        type.Name.Substring(prefix.Length) : type.Name;
                    switch (local)
                    {
                        case "SecondaryMotion":
                        case "NativeMotion":
                        case "GarmentMotion":
                        case "ChainMotion":
                        case "HeadTracking":
                        case "Face":
                        case "ReactionFace":
                        case "ToonFrame":
                        case "SourceRotationGrant":
                        case "OriginalWingPhysics":
                        case "LegacyWingMotion":
                        case "RenderDiagnostics":
                        case "RuntimeMotionAudit":
                        case "NaturalEyeSockets":
                        case "RigidAccessories":
                        case "RigidBadge":
                        case "SpeechGrin":
                        case "PelvisCorrective":
                        case "ChestCorrectives":
                        case "GarmentFit":
                        case "FootAlignment":
                        case "HandAlignment":
                        case "ClothContacts":
                        case "ClothSurface":
                        case "WingRestPose":
                            managed = true;
                            break;
                    }
                }
                // Matched by full name, so no reference to the jiggle library's assembly is
                // needed.
                if (type.FullName == "JigglePhysics.JiggleRigBuilder")
                {
                    managed = true;
                }
                if (managed)
                {
                    // Destroy takes effect only after the current frame, so the behaviour is
                    // disabled first to stop its remaining callbacks in that frame.
                    behaviour.enabled = false;
                    UnityEngine.Object.Destroy(behaviour);
                }
            }
            foreach (Collider collider in shadow.GetComponentsInChildren<Collider>(true))
            {
                // Colliders with this name prefix are removed, so the shadow copy carries none of
                // them.
                if (collider.name.StartsWith("_RemielleBodyContact_", StringComparison.Ordinal))
                {
                    collider.enabled = false;
                    UnityEngine.Object.Destroy(collider);
                }
            }
        }
    }

    /// <summary>
    /// Caches the model's skinned renderers and answers bounds and visibility queries. The cache is
    /// refreshed at most every half second of unscaled time, or sooner after Invalidate.
    /// </summary>
    [DefaultExecutionOrder(1200)]
    public sealed class GarneNexRenderState : MonoBehaviour
    {
        private SkinnedMeshRenderer[] renderers;
        private float nextRefresh;
        private float lastVisible;
        private bool visibilityStarted;

        internal void Bind(BodyReplacementBase value)
        {
            Refresh();
        }

        private void Refresh()
        {
            // Inactive renderers are cached too; each query filters by activity, so toggling
            // objects needs no refresh.
            renderers = GetComponentsInChildren<SkinnedMeshRenderer>(true);
            nextRefresh = Time.unscaledTime + 0.5f;
        }

        /// <summary>
        /// Returns the union of the world-space bounds of renderers active in the hierarchy. It
        /// returns false when none are active, e.g. when the whole model is hidden.
        /// </summary>
        internal bool TryBounds(out Bounds result)
        {
            if (renderers == null || Time.unscaledTime >= nextRefresh)
            {
                Refresh();
            }
            result = new Bounds();
            bool found = false;
            for (int index = 0; index < renderers.Length; index++)
            {
                SkinnedMeshRenderer source = renderers[index];
                if (!source || !source.gameObject.activeInHierarchy)
                {
                    continue;
                }
                Bounds bounds = source.bounds;
                if (!found)
                {
                    result = bounds;
                    found = true;
                }
                else
                {
                    result.Encapsulate(bounds);
                }
            }
            return found;
        }

        internal void Invalidate()
        {
            // Zero is never later than the current unscaled time, so the next query refreshes the
            // cache.
            nextRefresh = 0.0f;
        }

        /// <summary>
        /// True if any enabled, active renderer is visible now, or was visible within the last
        /// second. For example, last seen at 10.0 gives true at 10.8 and false at 11.2. The first
        /// read seeds lastVisible with the current time, so a new model counts as visible for its
        /// first second.
        /// </summary>
        internal bool RecentlyVisible
        {
            get
            {
                if (!visibilityStarted)
                {
                    visibilityStarted = true;
                    lastVisible = Time.unscaledTime;
                }
                if (renderers == null || Time.unscaledTime >= nextRefresh)
                {
                    Refresh();
                }
                for (int index = 0; index < renderers.Length; index++)
                {
                    SkinnedMeshRenderer renderer = renderers[index];
                    if (renderer && renderer.enabled &&
                        renderer.gameObject.activeInHierarchy && renderer.isVisible)
                    {
                        lastVisible = Time.unscaledTime;
                        return true;
                    }
                }
                return Time.unscaledTime - lastVisible <= 1.0f;
            }
        }

        /// <summary>
        /// Added or removed children can add or remove renderers, so the cache is marked stale.
        /// </summary>
        private void OnTransformChildrenChanged()
        {
            Invalidate();
        }
    }

    /// <summary>
    /// The high execution order makes its LateUpdate run after lower-order scripts, so it copies
    /// the source's final pose for the frame.
    /// </summary>
    [DefaultExecutionOrder(10500)]
    public sealed class GarneNexShadowPose : MonoBehaviour
    {
        /// <summary>
        /// These four lists are parallel: sources[i] drives targets[i], and sourceSkins[i] drives
        /// targetSkins[i].
        /// </summary>
        private readonly List<Transform> sources = new List<Transform>();
        private readonly List<Transform> targets = new List<Transform>();
        private readonly List<SkinnedMeshRenderer> sourceSkins =
            new List<SkinnedMeshRenderer>();
        private readonly List<SkinnedMeshRenderer> targetSkins =
            new List<SkinnedMeshRenderer>();

        /// <summary>
        /// Rebinding clears all pairs before rebuilding them, then copies the pose once at once.
        /// </summary>
        internal void Bind(GameObject source)
        {
            sources.Clear();
            targets.Clear();
            sourceSkins.Clear();
            targetSkins.Clear();
            // The roots themselves are not added to the transform lists; only descendants are
            // copied, though a skin on the roots can still be paired.
            Pair(source.transform, transform);
            Step();
        }

        private void Pair(Transform source, Transform target)
        {
            SkinnedMeshRenderer sourceSkin = source.GetComponent<SkinnedMeshRenderer>();
            SkinnedMeshRenderer targetSkin = target.GetComponent<SkinnedMeshRenderer>();
            // Blend shapes are paired only when both renderers use the same mesh, so shape indices
            // line up.
            if (sourceSkin && targetSkin && sourceSkin.sharedMesh &&
                sourceSkin.sharedMesh == targetSkin.sharedMesh)
            {
                sourceSkins.Add(sourceSkin);
                targetSkins.Add(targetSkin);
            }
            // Children are matched by index up to the shorter child count. A name mismatch at an
            // index skips that child and its whole subtree.
            for (int index = 0; index < source.childCount && index < target.childCount; index++)
            {
                Transform sourceChild = source.GetChild(index);
                Transform targetChild = target.GetChild(index);
                if (sourceChild.name != targetChild.name)
                {
                    continue;
                }
                sources.Add(sourceChild);
                targets.Add(targetChild);
                Pair(sourceChild, targetChild);
            }
        }

        internal void Step()
        {
            for (int index = 0; index < sources.Count; index++)
            {
                if (!sources[index] || !targets[index])
                {
                    continue;
                }
                Transform source = sources[index];
                Transform target = targets[index];
                // Local values are copied, so the target matches the source only relative to its
                // own root.
                target.localPosition = source.localPosition;
                target.localRotation = source.localRotation;
                target.localScale = source.localScale;
                // SetActive is called only on a change, to avoid repeated activation work each
                // frame.
                if (target.gameObject.activeSelf != source.gameObject.activeSelf)
                {
                    target.gameObject.SetActive(source.gameObject.activeSelf);
                }
            }
            for (int index = 0; index < sourceSkins.Count; index++)
            {
                if (!sourceSkins[index] || !targetSkins[index])
                {
                    continue;
                }
                SkinnedMeshRenderer source = sourceSkins[index];
                SkinnedMeshRenderer target = targetSkins[index];
                for (int shape = 0; shape < source.sharedMesh.blendShapeCount; shape++)
                {
                    float weight = source.GetBlendShapeWeight(shape);
                    // Only changed weights are written back.
                    if (target.GetBlendShapeWeight(shape) != weight)
                    {
                        target.SetBlendShapeWeight(shape, weight);
                    }
                }
            }
        }

        private void LateUpdate()
        {
            Step();
        }
    }
}
