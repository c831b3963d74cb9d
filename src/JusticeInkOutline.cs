/*
 * Keeps outline renderers matched to the skinned meshes they trace. Any child renderer whose name
 * starts with Prefix is paired once with the SkinnedMeshRenderer on its parent object. Each
 * LateUpdate, late in execution order, the source's enabled state, layer, mesh, bounds and blend
 * shape weights are copied to the ink renderer.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace JusticeSuit
{
    [DefaultExecutionOrder(1000)]
    public sealed class JusticeInkOutline : MonoBehaviour
    {
        public const string Prefix = "Justice Ink ";
        private sealed class Pair
        {
            public SkinnedMeshRenderer Source, Ink;
            public Mesh Mesh;
            public int Shapes;
            public Bounds Bounds;
        }
        private readonly List<Pair> pairs = new List<Pair>();
        private bool initialized;
        public int RendererPairs { get { Initialize(); return pairs.Count; } }
        public static bool IsInk(SkinnedMeshRenderer r) => r && r.name.StartsWith(Prefix, StringComparison.Ordinal);

        public void Initialize()
        {
            if (initialized) return;
            // Set before the scan, so pairs are built once; ink renderers added later are not
            // picked up.
            initialized = true;
            foreach (var ink in GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (!IsInk(ink) || !ink.transform.parent) continue;
                var source = ink.transform.parent.GetComponent<SkinnedMeshRenderer>();
                if (source) pairs.Add(new Pair { Source = source, Ink = ink });
            }
        }

        public void Step(bool forceShapes = false)
        {
            Initialize();
            foreach (var pair in pairs)
            {
                if (!pair.Source || !pair.Ink) continue;
                var source = pair.Source;
                var ink = pair.Ink;
                // The outline is hidden whenever its source is disabled or only casts shadows.
                var inkEnabled = source.enabled && source.shadowCastingMode != ShadowCastingMode.ShadowsOnly;
                if (ink.enabled != inkEnabled) ink.enabled = inkEnabled;
                var layer = source.gameObject.layer;
                if (ink.gameObject.layer != layer) ink.gameObject.layer = layer;

                // The cached mesh keeps sharedMesh from being reassigned every frame; the blend
                // shape count is reread only on a change and is 0 when there is no mesh.
                if (pair.Mesh != source.sharedMesh)
                {
                    pair.Mesh = source.sharedMesh;
                    ink.sharedMesh = pair.Mesh;
                    pair.Shapes = pair.Mesh ? pair.Mesh.blendShapeCount : 0;
                }
                var bounds = source.localBounds;
                // Bounds are copied only when they differ from the last copied value.
                if (pair.Bounds != bounds) { pair.Bounds = bounds; ink.localBounds = bounds; }
                if (!ink.enabled) continue;
                // Weights are copied only when either renderer is visible, unless forceShapes asks
                // for a full sync.
                if (!forceShapes && !source.isVisible && !ink.isVisible) continue;
                for (var s = 0; s < pair.Shapes; s++)
                {
                    var weight = source.GetBlendShapeWeight(s);
                    // Only weights that differ are written.
                    if (ink.GetBlendShapeWeight(s) != weight) ink.SetBlendShapeWeight(s, weight);
                }
            }
        }
        private void Awake() => Initialize();
        private void LateUpdate() => Step();
    }
}
