/*
 * Keeps a shadow copy of a character body in sync with its source and animates parts of the
 * source: a spinning gear bone, a frame-stepped flame texture and a flame quad drawn as a
 * camera-facing billboard. JusticeShadowPose.Initialize pairs bones and skinned renderers by name
 * once, then every late update copies local pose, blend-shape weights and outfit state and steps
 * the copy's billboards. Each JusticeSourceBillboard captures its quad from the skinned mesh in
 * CaptureSource and then writes shader properties per material slot through property blocks, also
 * feeding an optional spherical renderer that the flipbook refreshes too. Lower
 * DefaultExecutionOrder values run first, so in each LateUpdate the gear (350), flipbook (450) and
 * billboard (460) update before the shadow copy (500) reads the pose. The gear integrates its
 * angle from the server clock while networked, otherwise from local time.
 */
using System;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace JusticeSuit
{
    // Copies a source body's bone pose, blend-shape weights and outfit state onto this
    // copy every late update, so the copy never drifts from its source.
    [DefaultExecutionOrder(500)]
    public class JusticeShadowPose : MonoBehaviour
    {
        /// <summary>
        /// Parallel arrays: sourceBones[i] is copied onto targetBones[i]; both stay null until
        /// Initialize, and Step does nothing while they are null.
        /// </summary>
        private Transform[] sourceBones;
        private Transform[] targetBones;
        /// <summary>
        /// Parallel arrays of paired renderers that share one mesh asset, so blend-shape index n
        /// means the same shape on both.
        /// </summary>
        private SkinnedMeshRenderer[] sourceFaces, targetFaces;
        /// <summary>
        /// shapeCounts[i] is the blend-shape count of sourceFaces[i]; because the pair shares its
        /// mesh, it also bounds the target's indices.
        /// </summary>
        private int[] shapeCounts;
        private JusticeOutfitState sourceOutfit, targetOutfit;
        private JusticeSourceBillboard[] billboards;
        /// <summary>
        /// Number of paired bones, or 0 before Initialize has run.
        /// </summary>
        public int CopiedBones { get { return sourceBones == null ? 0 : sourceBones.Length; } }

        /// <summary>
        /// Must run before Step has any effect; calling it again rebuilds every pairing from the
        /// current hierarchies.
        /// </summary>
        public void Initialize(GameObject source)
        {
            // Share the source's lighting context and cache the outfit state and billboards.
            GetComponent<JusticeAdaptiveLighting>()?.InheritContext(source.GetComponent<JusticeAdaptiveLighting>());
            sourceOutfit = source.GetComponent<JusticeOutfitState>();
            targetOutfit = GetComponent<JusticeOutfitState>();
            billboards = GetComponentsInChildren<JusticeSourceBillboard>(true);
            // Name lookup over the whole copy, its root included; the first transform found for a
            // name wins and later duplicates are ignored.
            Dictionary<string, Transform> copiedBones = new Dictionary<string, Transform>();
            foreach (Transform transform in GetComponentsInChildren<Transform>(true))
                if (!copiedBones.ContainsKey(transform.name)) copiedBones.Add(transform.name, transform);

            List<Transform> sources = new List<Transform>(), targets = new List<Transform>();
            HashSet<Transform> visited = new HashSet<Transform>();
            // Walk every skinned bone up to the source root and pair each one with the
            // copy's bone of the same name, stopping at bones already visited.
            foreach (SkinnedMeshRenderer renderer in source.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                foreach (Transform start in renderer.bones)
                    for (Transform bone = start;
                        bone && !ReferenceEquals(bone, source.transform);
                        bone = bone.parent)
                    {
                        // visited is shared across all renderers, so a bone reached again means
                        // its ancestors were already walked and the climb can stop; the loop also
                        // stops at the source root, which is never paired, or at a null parent.
                        if (!visited.Add(bone)) break;
                        // A bone with no same-named transform in the copy is skipped, but the
                        // climb still goes on to its parents.
                        if (copiedBones.TryGetValue(bone.name, out Transform copy)) {
                            sources.Add(bone); targets.Add(copy);
                        }
                    }
            sourceBones = sources.ToArray(); targetBones = targets.ToArray();

            Dictionary<string, SkinnedMeshRenderer> renderers = new Dictionary<string, SkinnedMeshRenderer>();
            // Unlike the bone lookup, a later renderer with a duplicate name overwrites an earlier
            // one here.
            foreach (SkinnedMeshRenderer renderer in GetComponentsInChildren<SkinnedMeshRenderer>(true)) renderers[renderer.name] = renderer;
            List<SkinnedMeshRenderer> faces = new List<SkinnedMeshRenderer>(), counterpartsList = new List<SkinnedMeshRenderer>();
            // Only renderers that have a mesh, are not ink outlines and have a same-named
            // counterpart using the very same mesh asset are paired, so shape indices line up.
            foreach (SkinnedMeshRenderer renderer in source.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if (renderer.sharedMesh && !JusticeInkOutline.IsInk(renderer) && renderers.TryGetValue(renderer.name, out SkinnedMeshRenderer counterpart) && counterpart.sharedMesh == renderer.sharedMesh) {
                    faces.Add(renderer); counterpartsList.Add(counterpart);
                }
            sourceFaces = faces.ToArray(); targetFaces = counterpartsList.ToArray();
            shapeCounts = new int[sourceFaces.Length];
            // Blend-shape counts do not change, so cache them once.
            for (int i = 0; i < shapeCounts.Length; i++) shapeCounts[i] = sourceFaces[i].sharedMesh.blendShapeCount;

            // Syncs once right away so the copy matches its source before the first late update.
            Step();
        }
        /// <summary>
        /// Order per call: outfit, bone pose, blend-shape weights, then billboards, so any
        /// billboard attached to a copied bone reads the pose written just above.
        /// </summary>
        public void Step()
        {
            if (sourceBones == null) return;
            // Mirror the source's player binding and outfit.
            if (sourceOutfit && targetOutfit) {
                // A target binding is only overwritten when the source has one; otherwise the
                // target keeps whatever binding it had.
                if (sourceOutfit.HasPlayerBinding) targetOutfit.BindPlayer(sourceOutfit.PlayerClientId, sourceOutfit.CharacterId);
                targetOutfit.Apply(sourceOutfit.AlternateMask);
            }
            // Only local position and rotation are copied, not scale; pairs whose transforms were
            // destroyed are skipped.
            for (int i = 0; i < sourceBones.Length; i++) if (sourceBones[i] && targetBones[i])
            {
                targetBones[i].localPosition = sourceBones[i].localPosition;
                targetBones[i].localRotation = sourceBones[i].localRotation;
            }
            if (sourceFaces != null)
                for (int renderer = 0; renderer < sourceFaces.Length; renderer++)
                    if (sourceFaces[renderer] && targetFaces[renderer])
                    {
                        for (int shape = 0; shape < shapeCounts[renderer]; shape++)
                        {
                            // Copy only weights that changed.
                            float weight = sourceFaces[renderer].GetBlendShapeWeight(shape);
                            // An exact comparison is enough because the target only ever receives
                            // values read from the source.
                            if (targetFaces[renderer].GetBlendShapeWeight(shape) != weight)
                                targetFaces[renderer].SetBlendShapeWeight(shape, weight);
                        }
                    }
            // Passing true also refits each billboard's render bounds to the copy's current pose.
            if (billboards != null)
                foreach (JusticeSourceBillboard billboard in billboards) if (billboard) billboard.Step(true);
        }
        /// <summary>
        /// Runs after animation each frame, and after the lower-ordered source scripts in this
        /// document.
        /// </summary>
        private void LateUpdate() { Step(); }
        /// <summary>
        /// Resyncs on re-enable so a hidden copy does not show a stale pose for one frame.
        /// </summary>
        private void OnEnable() { Step(); }
    }
}

namespace JusticeSuit
{
    // Turns the flame quad of one material slot into a camera-facing billboard through
    // shader properties, and widens the renderer's bounds so culling follows the quad.
    [DefaultExecutionOrder(460)]
    public sealed class JusticeSourceBillboard : MonoBehaviour
    {
        /// <summary>
        /// Renderer whose material slot is drawn as a billboard; Bind checks it against the
        /// expected flame material.
        /// </summary>
        public SkinnedMeshRenderer target;
        public int materialSlot;
        /// <summary>
        /// Optional renderer for a spherical copy of the flame; while it is set, the source quad is
        /// flagged hidden.
        /// </summary>
        public MeshRenderer sphericalTarget;
        private MaterialPropertyBlock sphereBlock;
        /// <summary>
        /// localPivot is the bottom-centre of the quad in this transform's space.
        /// </summary>
        public Transform attachment;
        public Vector3 localPivot;
        /// <summary>
        /// Width (x) and height (y) of the quad in attachment-space units.
        /// </summary>
        public Vector2 size;

        // Quad axes in attachment space, captured from the skinned source mesh.
        public Vector3 localNormal = Vector3.forward;
        public Vector3 localRightDirection = Vector3.right;
        public Vector3 localUpDirection = Vector3.up;

        /// <summary>
        /// Falls back to the world origin when no attachment is set.
        /// </summary>
        public Vector3 WorldPivot
        {
            get { return attachment ? attachment.TransformPoint(localPivot) : Vector3.zero; }
        }
        public Vector2 WorldSize
        {
            get
            {
                if (!attachment) return Vector2.zero;
                // Scaled axes are transformed, so the attachment's scale is included: size (0.2,
                // 0.5) under a uniform scale of 2 gives (0.4, 1.0).
                return new Vector2(
                    attachment.TransformVector(localRightDirection * size.x).magnitude,
                    attachment.TransformVector(localUpDirection * size.y).magnitude);
            }
        }
        public Vector3 WorldUp
        {
            // Direction only; WorldSize.y owns magnitude.
            get
            {
                return attachment
                    ? attachment.TransformVector(localUpDirection).normalized
                    : Vector3.up;
            }
        }
        // Unit normal of the quad, from its world up and right axes.
        public Vector3 WorldNormal
        {
            get
            {
                if (!attachment) return Vector3.forward;
                Vector3 upDirection = WorldUp;
                Vector3 rightDirection = attachment.TransformVector(localRightDirection);
                // Cross(up, right) gives the quad normal in the same order CaptureSource uses for
                // localNormal; the variable name is kept though it holds the normal.
                rightDirection = Vector3.Cross(upDirection, rightDirection.normalized);
                return rightDirection.normalized;
            }
        }
        public Vector3 WorldCenter
        {
            // Quad centre: bottom pivot plus half height along the up axis.
            get { return WorldPivot + WorldUp * (WorldSize.y * 0.5f); }
        }
        // The pivot already sits on the source contact, so no extra clearance is added.
        public float WorldClearance { get { return 0f; } }

        /// <summary>
        /// Only normalizes the given camera axes; none of the billboard's own state is used.
        /// </summary>
        public void ViewAxes(
            Vector3 cameraRight,
            Vector3 cameraUp,
            out Vector3 right,
            out Vector3 up)
        {
            right = cameraRight.normalized;
            up = cameraUp.normalized;
        }
        /// <summary>
        /// Derives the quad from the skinned mesh at the bones' current pose and stores it in
        /// attachment space, so it must be called while the source is posed as intended; it throws
        /// on any mismatch rather than storing a partial capture.
        /// </summary>
        public void CaptureSource(
            SkinnedMeshRenderer renderer, int slot, Transform sourceAttachment)
        {
            if (!renderer || !renderer.sharedMesh || !sourceAttachment)
                throw new ArgumentException("Source billboard needs a skin and attachment.");
            // The name must match exactly here, while Bind also accepts names that extend it.
            if (slot < 0 || slot >= renderer.sharedMaterials.Length
                || renderer.sharedMaterials[slot].name != "ElizabethRoseBloodflame_Material_32")
                throw new ArgumentException(
                    "Billboard must use visible source flame material32.");

            Mesh mesh = renderer.sharedMesh;
            int[] triangles = mesh.GetTriangles(slot);
            HashSet<int> indices = new HashSet<int>(triangles);
            // 24 indices make 8 triangles over 9 distinct vertices, a count consistent with a 3 by
            // 3 vertex grid; Find below checks the UV positions that are actually used.
            if (triangles.Length != 24 || indices.Count != 9)
                throw new ArgumentException(
                    "Unexpected source flame topology.");
            Vector3[] vertices = mesh.vertices;
            Vector2[] uv = mesh.uv;
            BoneWeight[] weights = mesh.boneWeights;
            Matrix4x4[] bind = mesh.bindposes;
            Transform[] bones = renderer.bones;
            // Linear blend skinning on the CPU: each of four bone influences maps the bind-pose
            // vertex through bone world matrix times bind pose, and the results are summed by
            // weight into a world position.
            Vector3 Skin(int index)
            {
                // Evaluate the skinned vertex at the current bone pose.
                Vector3 BonePoint(int bone) {
                    return (bones[bone].localToWorldMatrix * bind[bone])
                        .MultiplyPoint3x4(vertices[index]);
                }
                BoneWeight weight = weights[index];
                return BonePoint(weight.boneIndex0) * weight.weight0
                    + BonePoint(weight.boneIndex1) * weight.weight1
                    + BonePoint(weight.boneIndex2) * weight.weight2
                    + BonePoint(weight.boneIndex3) * weight.weight3;
            }
            // Returns the first slot vertex whose UV lies within 0.0001 of (u, v) on both axes;
            // throws when no vertex is there.
            int Find(float u, float v)
            {
                foreach (int index in indices)
                    if (Mathf.Abs(uv[index].x - u) < 0.0001f
                        && Mathf.Abs(uv[index].y - v) < 0.0001f) return index;
                throw new ArgumentException(
                    "Source flame is not the expected UV grid.");
            }
            // UV bounding box of the slot's vertices; it becomes sourceUVRect and picks the grid
            // corners.
            float minimumU = float.MaxValue, maximumU = float.MinValue;
            float minimumV = float.MaxValue, maximumV = float.MinValue;
            foreach (int index in indices)
            {
                minimumU = Mathf.Min(minimumU, uv[index].x);
                maximumU = Mathf.Max(maximumU, uv[index].x);
                minimumV = Mathf.Min(minimumV, uv[index].y);
                maximumV = Mathf.Max(maximumV, uv[index].y);
            }
            if (maximumU - minimumU < 0.001f || maximumV - minimumV < 0.001f)
                throw new ArgumentException(
                    "Source billboard UV range is empty.");
            // With U from 0.2 to 0.6 and V from 0.9 to 1.0, the pivot is the vertex at UV (0.4,
            // 0.9), right spans (0.2, 0.9) to (0.6, 0.9), and up runs from the pivot to (0.4,
            // 1.0).
            Vector3 pivot = Skin(
                Find((minimumU + maximumU) * 0.5f, minimumV));
            // InverseTransformVector keeps attachment scale in the stored vectors, so WorldSize
            // later reproduces the captured world size.
            Vector3 right = sourceAttachment.InverseTransformVector(
                Skin(Find(maximumU, minimumV)) - Skin(Find(minimumU, minimumV)));
            Vector3 up = sourceAttachment.InverseTransformVector(
                Skin(Find((minimumU + maximumU) * 0.5f, maximumV)) - pivot);

            target = renderer;
            materialSlot = slot;
            attachment = sourceAttachment;
            localPivot = attachment.InverseTransformPoint(pivot);
            size = new Vector2(right.magnitude, up.magnitude);
            localRightDirection = right.normalized;
            localUpDirection = up.normalized;
            localNormal = Vector3.Cross(localUpDirection, localRightDirection).normalized;
            // Offset then extent, so the example above stores (0.2, 0.9, 0.4, 0.1).
            sourceUVRect = new Vector4(
                minimumU, minimumV, maximumU - minimumU, maximumV - minimumV);
            // Force the next Step to recapture this renderer/slot after an equipment change.
            boundTarget = null; boundSlot = -1; enabled = true;
            // Applies the shader properties at once without touching render bounds.
            Step(false);
        }
        private MaterialPropertyBlock block;
        private int boundSlot = -1;
        private SkinnedMeshRenderer boundTarget;
        /// <summary>
        /// The renderer's local bounds as first seen for the current target; growth always starts
        /// from this, so widening does not compound frame after frame.
        /// </summary>
        private Bounds sourceLocalBounds;
        /// <summary>
        /// Reused list so reading shared materials each frame does not allocate.
        /// </summary>
        private readonly List<Material> materials = new List<Material>();
        private bool validSlot;
        /// <summary>
        /// Until CaptureSource runs, the rectangle covers the full U range and the top tenth of V.
        /// </summary>
        public Vector4 sourceUVRect = new Vector4(0f, 0.9f, 1f, 0.1f);

        private static readonly int EnabledID =
            Shader.PropertyToID("_JusticeBillboard");
        private static readonly int PivotID =
            Shader.PropertyToID("_JusticeBillboardPivotWS");
        private static readonly int SizeID =
            Shader.PropertyToID("_JusticeBillboardSize");
        private static readonly int UVID =
            Shader.PropertyToID("_JusticeBillboardUV");
        private static readonly int UpID =
            Shader.PropertyToID("_JusticeBillboardSourceUpWS");
        private static readonly int SurfaceID =
            Shader.PropertyToID("_JusticeBillboardSurfaceWS");

        /// <summary>
        /// Records the target and slot even when validation fails, which lets Step tell a renderer
        /// that became unusable from one that was never set.
        /// </summary>
        private bool Bind()
        {
            if (!target || !attachment || materialSlot < 0) return false;
            materials.Clear();
            target.GetSharedMaterials(materials);
            // Local bounds are captured only when the renderer changes, because UpdateRenderBounds
            // overwrites target.localBounds afterwards.
            if (!ReferenceEquals(boundTarget, target))
                sourceLocalBounds = target.localBounds;
            boundTarget = target;
            boundSlot = materialSlot;
            validSlot = materialSlot < materials.Count && materials[materialSlot]
                && materials[materialSlot].name.StartsWith(
                    "ElizabethRoseBloodflame_Material_32",
                    StringComparison.Ordinal);
            return validSlot;
        }
        /// <summary>
        /// reach is the distance from the bottom-centre pivot to a top corner, so a sphere of that
        /// radius around the pivot holds the quad in any orientation; width 0.4 and height 1 give
        /// sqrt(0.04 + 1) + 0.001, about 1.021.
        /// </summary>
        private void UpdateRenderBounds(Vector2 worldSize, Vector3 surfaceNormal)
        {
            // Grow the renderer's original local bounds by the quad's reach around the
            // pivot, then refit a conservative world AABB for culling.
            float reach = Mathf.Sqrt(
                worldSize.x * worldSize.x * 0.25f + worldSize.y * worldSize.y) + 0.001f;
            Vector3 worldPivot = WorldPivot;
            Matrix4x4 worldToLocal = target.transform.worldToLocalMatrix;
            // Each row length of worldToLocal is how much one world unit stretches along that
            // local axis, so this turns the world reach into per-axis local extents.
            Vector3 localExtents = new Vector3(
                new Vector3(worldToLocal.m00, worldToLocal.m01, worldToLocal.m02).magnitude,
                new Vector3(worldToLocal.m10, worldToLocal.m11, worldToLocal.m12).magnitude,
                new Vector3(worldToLocal.m20, worldToLocal.m21, worldToLocal.m22).magnitude)
                * reach;
            Vector3 localCenter = worldToLocal.MultiplyPoint3x4(worldPivot);
            // Starts from the captured original bounds, not from the already widened ones.
            Bounds localBounds = sourceLocalBounds;
            localBounds.Encapsulate(localCenter - localExtents);
            localBounds.Encapsulate(localCenter + localExtents);
            target.localBounds = localBounds;

            Matrix4x4 localToWorld = target.transform.localToWorldMatrix;
            Vector3 extents = localBounds.extents;
            // World-space AABB of the rotated local box: each world extent is the sum of the
            // absolute contributions of the three transformed half-axes.
            Vector3 ex = localToWorld.MultiplyVector(
                new Vector3(extents.x, 0f, 0f));
            Vector3 ey = localToWorld.MultiplyVector(
                new Vector3(0f, extents.y, 0f));
            Vector3 ez = localToWorld.MultiplyVector(
                new Vector3(0f, 0f, extents.z));
            Vector3 worldExtents = new Vector3(
                Mathf.Abs(ex.x) + Mathf.Abs(ey.x) + Mathf.Abs(ez.x),
                Mathf.Abs(ex.y) + Mathf.Abs(ey.y) + Mathf.Abs(ez.y),
                Mathf.Abs(ex.z) + Mathf.Abs(ey.z) + Mathf.Abs(ez.z));
            target.bounds = new Bounds(
                localToWorld.MultiplyPoint3x4(localBounds.center),
                worldExtents * 2f);
        }
        /// <summary>
        /// Rebinds and validates, then writes pivot, size, UV rect, up and normal into the slot's
        /// property block; true also widens the renderer bounds.
        /// </summary>
        public void Step(bool refreshRenderBounds = false)
        {
            // Bind sets boundSlot before validating, so a wrong material slot also disables the
            // component; one that was never configured stays enabled and idles.
            if (!Bind())
            {
                // Disable once a bound slot or a present renderer is no longer usable.
                if (boundSlot >= 0 || target) enabled = false;
                return;
            }
            // Zero sizes or an empty UV rect write nothing, so earlier block values stay as they
            // were.
            if (size.x <= 0f || size.y <= 0f
                || sourceUVRect.z <= 0f || sourceUVRect.w <= 0f)
                return;
            Vector3 pivot = WorldPivot; Vector2 world = WorldSize;
            // Only the x components are checked as a sign of a non-finite transform.
            if (float.IsNaN(pivot.x) || float.IsInfinity(pivot.x)
                || float.IsNaN(world.x) || float.IsInfinity(world.x))
                return;
            if (block == null) block = new MaterialPropertyBlock();
            // Reads the existing block first so values other code set on this slot, such as
            // flipbook tiling on the same renderer, are kept.
            target.GetPropertyBlock(block, materialSlot);
            // Hide the source quad while the spherical copy draws it.
            block.SetFloat("_JusticeFlameSourceHidden", sphericalTarget ? 1f : 0f);
            block.SetFloat(EnabledID, 1f);
            // Points carry w = 1 and directions w = 0; the surface vector's w carries the
            // clearance.
            block.SetVector(PivotID, new Vector4(pivot.x, pivot.y, pivot.z, 1f));
            block.SetVector(SizeID, new Vector4(world.x, world.y, 0f, 0f));
            block.SetVector(UVID, sourceUVRect);
            Vector3 upDirection = WorldUp;
            Vector3 surfaceNormal = WorldNormal;
            // Bounds are only refit on the true path, which LateUpdate and the shadow copy take;
            // OnEnable and CaptureSource skip it.
            if (refreshRenderBounds) UpdateRenderBounds(world, surfaceNormal);
            block.SetVector(
                UpID,
                new Vector4(upDirection.x, upDirection.y, upDirection.z, 0f));
            block.SetVector(
                SurfaceID,
                new Vector4(
                    surfaceNormal.x, surfaceNormal.y, surfaceNormal.z, WorldClearance));
            target.SetPropertyBlock(block, materialSlot);
            // Runs after the source block is written so the spherical copy receives this frame's
            // values.
            RefreshSpherical();
        }

        /// <summary>
        /// Copies the source slot's whole block, billboard values and tiling included, onto the
        /// sphere's first material, clearing the hidden flag and setting spherical mode; the
        /// flipbook also calls it after a frame change.
        /// </summary>
        public void RefreshSpherical()
        {
            if (!sphericalTarget || !target || materialSlot < 0
                || materialSlot >= target.sharedMaterials.Length) return;
            if (sphereBlock == null) sphereBlock = new MaterialPropertyBlock();
            target.GetPropertyBlock(sphereBlock, materialSlot);
            sphereBlock.SetFloat("_JusticeFlameSourceHidden", 0f);
            sphereBlock.SetFloat("_JusticeSphericalBillboard", 1f);
            sphericalTarget.SetPropertyBlock(sphereBlock, 0);
            // Show the spherical copy only while the billboard is on and the source renderer visible.
            sphericalTarget.enabled = enabled && target.enabled && target.gameObject.activeInHierarchy;
            // Keep its bounds centred on the quad and sized to it.
            Vector2 world = WorldSize;
            // Width 0.4 and height 1 give sqrt(0.08 + 0.25) + 0.002, about 0.576, around the quad
            // centre.
            float radius = Mathf.Sqrt(
                (world.x * world.x) * 0.5f + world.y * world.y * 0.25f) + 0.002f;
            sphericalTarget.bounds = new Bounds(
                WorldCenter, Vector3.one * (radius * 2f));
        }

        private void OnEnable() { Step(false); }
        /// <summary>
        /// Order 460 runs after the flipbook, so the spherical copy receives the frame the flipbook
        /// just wrote.
        /// </summary>
        private void LateUpdate() { Step(true); }
        /// <summary>
        /// Hides the spherical copy, returns the renderer to automatic bounds, then clears the
        /// billboard flag while the slot is still valid.
        /// </summary>
        private void OnDisable()
        {
            if (sphericalTarget) sphericalTarget.enabled = false;
            if (target) target.ResetBounds();
            if (!Bind()) return;
            if (block == null) block = new MaterialPropertyBlock();
            target.GetPropertyBlock(block, materialSlot);
            block.SetFloat(EnabledID, 0f);
            target.SetPropertyBlock(block, materialSlot);
        }
    }

    // Steps a vertical frame strip on a material slot's base map at a fixed rate.
    [DefaultExecutionOrder(450)]
    public sealed class JusticeSourceFlipbook : MonoBehaviour
    {
        public Renderer target;
        public int materialSlot;
        /// <summary>
        /// Number of frames stacked along V, with the first frame in the top cell.
        /// </summary>
        public int frames = 10;
        public float fps = 30f;
        /// <summary>
        /// V scale of the base map; the offset below is derived from it.
        /// </summary>
        public float scaleY = 1f;
        private MaterialPropertyBlock block;
        private int boundSlot = -1;
        private Renderer boundTarget;
        /// <summary>
        /// Last written state; -1 never equals a valid frame, count or scale, so the first call
        /// always writes.
        /// </summary>
        private int previousFrame = -1;
        private int previousFrames = -1;
        private float previousScaleY = -1f;
        private bool validSlot;
        public int CurrentFrame { get; private set; }
        private static readonly int BaseColorMapST =
            Shader.PropertyToID("_BaseColorMap_ST");
        /// <summary>
        /// time is in seconds; non-finite or non-positive settings leave the block untouched.
        /// </summary>
        public void Step(float time)
        {
            if (!target || materialSlot < 0 || frames < 1 || fps <= 0f
                || float.IsNaN(fps) || float.IsInfinity(fps)
                || float.IsNaN(time) || float.IsInfinity(time)
                || scaleY <= 0f || float.IsNaN(scaleY)
                || float.IsInfinity(scaleY)) return;
            // A new renderer or slot re-validates the slot and forces a write; slot validity is
            // not rechecked while both stay the same.
            if (!ReferenceEquals(boundTarget, target) || boundSlot != materialSlot)
            {
                boundTarget = target; boundSlot = materialSlot;
                validSlot = materialSlot < target.sharedMaterials.Length;
                previousFrame = previousFrames = -1;
            }
            if (!validSlot) return;
            // With 10 frames at 30 fps the cycle lasts 1/3 s; time 1.25 wraps to 0.25 s, times 30
            // gives 7.5, so frame 7; the clamp catches rounding at the end of a cycle.
            int frame = Mathf.FloorToInt(
                Mathf.Repeat(time, frames / fps) * fps);
            frame = Mathf.Clamp(frame, 0, frames - 1);
            CurrentFrame = frame;
            // Skips the property block write when nothing visible changed.
            if (frame == previousFrame && frames == previousFrames && scaleY == previousScaleY) return;
            previousFrame = frame; previousFrames = frames; previousScaleY = scaleY;
            if (block == null) block = new MaterialPropertyBlock();
            target.GetPropertyBlock(block, materialSlot);
            // With 10 frames, scaleY 0.1 and frame 7 the V offset is 1 - 0.1 - 0.7 = 0.2, showing
            // V 0.2 to 0.3; frame 0 shows 0.9 to 1.0.
            float tile = 1f / frames;
            // Scale V by scaleY and offset it down to the current frame's cell.
            block.SetVector(BaseColorMapST, new Vector4(
                1f, scaleY, 0f, 1f - scaleY - frame * tile));
            target.SetPropertyBlock(block, materialSlot);
            // Keep the spherical copy in step with the new frame.
            target.GetComponent<JusticeSourceBillboard>()?.RefreshSpherical();
        }
        /// <summary>
        /// Clears the cache so re-enabling rewrites the block even if the frame is unchanged.
        /// </summary>
        private void OnEnable() { previousFrame = previousFrames = -1; Step(Time.time); }
        private void LateUpdate() { Step(Time.time); }
    }

    // Spins a source bone about its authored axis, speeding up while talking, when
    // frightened and when enemies are near.
    [DefaultExecutionOrder(350)]
    public sealed class JusticeSourceGearRotation : MonoBehaviour
    {
        public Transform sourceBone;
        /// <summary>
        /// Local rotation at capture time; every applied angle is measured from it.
        /// </summary>
        public Quaternion sourceRestRotation = Quaternion.identity;
        public Vector3 sourceAxis = new Vector3(
            0.2885341f, 0.807964f, 0.513753f);
        /// <summary>
        /// Base speed; BaseSpeed clamps it to 0 to 480, using 300 when non-finite.
        /// </summary>
        public float degreesPerSecond = 300f;
        // Upper limit for reactions above the base speed.
        public float maximumDegreesPerSecond = 1440f;
        /// <summary>
        /// Reaction multipliers are clamped to 1 to 6 by Multiplier, with each default as the
        /// non-finite fallback.
        /// </summary>
        public float fearMultiplier = 4.8f;
        public float talkingMultiplier = 1.2f;
        public float enemyMultiplier = 2.4f;
        // Talking stays neutral until the threshold, then eases up to full pressure.
        public float talkingThresholdSeconds = 3f;
        public float talkingFullPressureSeconds = 10f;
        // Time constants for speeding up, for fear bursts and for slowing down.
        public float rampUpSeconds = 1f;
        public float fearRampUpSeconds = 0.2f;
        public float rampDownSeconds = 1.5f;
        /// <summary>
        /// Offset in seconds added to the clock in Step, so gears on one clock can sit at different
        /// angles.
        /// </summary>
        public double phaseSeconds;
        private double angularSpeed = 300d;
        private double phaseDegrees;
        /// <summary>
        /// Clock reading of the last Advance; it is only meaningful while anchored.
        /// </summary>
        private double lastTime;
        private double talkingDuration;
        private bool anchored;
        private bool paused;
        /// <summary>
        /// When directTalkingPressure is set, talkingPressure comes straight from
        /// SetActivityPressure instead of from the accumulated talking time.
        /// </summary>
        private bool talking, directTalkingPressure;
        private float talkingPressure, fearPressure, proximityPressure;
        /// <summary>
        /// Frames longer than this, such as hitches or clock jumps, add no spin at all.
        /// </summary>
        private const double MaximumClockGap = 0.5;
        public float CurrentAngle { get; private set; }
        public float CurrentSpeed { get { return (float)angularSpeed; } }
        public double PhaseDegrees { get { return phaseDegrees; } }
        public float TalkingDuration { get { return (float)talkingDuration; } }
        public float TalkingPressure { get { return directTalkingPressure ? talkingPressure : DurationPressure(talkingDuration); } }
        // Alias of TalkingPressure.
        public float TalkPressure { get { return TalkingPressure; } }
        public float CurrentTargetSpeed { get { return (float)TargetSpeed; } }
        /// <summary>
        /// Fraction of the way from base to maximum speed: base 300, maximum 1440 and target 720
        /// give 420 / 1140, about 0.37.
        /// </summary>
        public float CurrentPressure
        {
            get
            {
                if (MaximumSpeed <= BaseSpeed) return 0f;
                return Unit((float)((TargetSpeed - BaseSpeed) / (MaximumSpeed - BaseSpeed)));
            }
        }
        public bool FearActive { get { return fearPressure > 0f; } }
        public bool IsPaused { get { return paused; } }

        private static bool Finite(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }

        private static float Unit(float value)
        {
            return Finite(value) ? Mathf.Clamp01(value) : 0f;
        }

        /// <summary>
        /// Fear is all or nothing: any positive finite input counts as full fear.
        /// </summary>
        private static float Fear(float value)
        {
            return Finite(value) && value > 0f ? 1f : 0f;
        }

        private static double Multiplier(float value, double fallback)
        {
            return Finite(value) ? Math.Max(1d, Math.Min(6d, value)) : fallback;
        }

        private double BaseSpeed
        {
            get
            {
                return Finite(degreesPerSecond)
                    ? Math.Max(0d, Math.Min(480d, degreesPerSecond))
                    : 300d;
            }
        }

        private double MaximumSpeed
        {
            get
            {
                return Finite(maximumDegreesPerSecond)
                    ? Math.Max(BaseSpeed, Math.Min(1440d, maximumDegreesPerSecond))
                    : 1440d;
            }
        }

        /// <summary>
        /// Fear replaces the other reactions; otherwise the larger of the talking and enemy boosts
        /// applies. Defaults with talking pressure 1 and proximity 0.5 give 1 + max(0.2, 0.7) =
        /// 1.7, so 510 deg/s; fear gives 4.8 times 300 = 1440.
        /// </summary>
        private double TargetSpeed
        {
            get
            {
                double target;
                if (FearActive) target = Multiplier(fearMultiplier, 4.8d);
                else target = 1d + Math.Max(
                    (Multiplier(talkingMultiplier, 1.2d) - 1d) * TalkingPressure,
                    (Multiplier(enemyMultiplier, 2.4d) - 1d) * proximityPressure);
                return Math.Min(MaximumSpeed, BaseSpeed * target);
            }
        }

        /// <summary>
        /// The % operator keeps the sign, so -30 stays -30 and the branch lifts it to 330.
        /// </summary>
        private static double Wrap(double angle)
        {
            angle %= 360d;
            return angle < 0d ? angle + 360d : angle;
        }

        /// <summary>
        /// Linear ramp from the threshold to full time: threshold 3, full 10 and 6.5 s of talking
        /// give 3.5 / 7 = 0.5; full is kept above the threshold so the divisor is never zero.
        /// </summary>
        private float DurationPressure(double duration)
        {
            double threshold = Finite(talkingThresholdSeconds)
                ? Math.Max(0d, talkingThresholdSeconds)
                : 3d;
            double full = Finite(talkingFullPressureSeconds)
                ? Math.Max(threshold + 0.001d, talkingFullPressureSeconds)
                : 10d;
            return Unit((float)((duration - threshold) / (full - threshold)));
        }

        /// <summary>
        /// The spin is applied after the rest rotation, so the axis is expressed in the bone's rest
        /// frame.
        /// </summary>
        private void ApplyPhase()
        {
            CurrentAngle = (float)phaseDegrees;
            if (sourceBone && sourceAxis.sqrMagnitude >= 1e-8f)
                sourceBone.localRotation = sourceRestRotation
                    * Quaternion.AngleAxis(CurrentAngle, sourceAxis.normalized);
        }

        /// <summary>
        /// Stores the bone's current local rotation as rest, so it must be called while the bone is
        /// at rest; Step(0) then sets the phase and clears reactions.
        /// </summary>
        public void CaptureSource(
            Transform bone, Vector3 axis, float speed = 300f)
        {
            if (!bone || axis.sqrMagnitude < 1e-8f
                || !Finite(axis.x) || !Finite(axis.y) || !Finite(axis.z))
                throw new ArgumentException("Source gear needs its authored bone and axis.");
            sourceBone = bone; sourceRestRotation = bone.localRotation;
            sourceAxis = axis.normalized; degreesPerSecond = speed;
            Step(0d);
        }
        /// <summary>
        /// Only the talking flag is set here; the talking pressure builds up from it inside
        /// Advance.
        /// </summary>
        public void SetActivity(
            bool isTalking, float fear01, float enemyProximity01)
        {
            talking = isTalking;
            directTalkingPressure = false;
            fearPressure = Fear(fear01);
            proximityPressure = Unit(enemyProximity01);
        }
        /// <summary>
        /// While direct pressure is used, Advance leaves talkingDuration unchanged.
        /// </summary>
        public void SetActivityPressure(
            float talk01, float fear01, float enemyProximity01)
        {
            directTalkingPressure = true;
            talkingPressure = Unit(talk01);
            fearPressure = Fear(fear01);
            proximityPressure = Unit(enemyProximity01);
        }
        /// <summary>
        /// The default NaN leaves the gear unanchored, so the next Advance only anchors; a finite
        /// time anchors at once.
        /// </summary>
        public void ResetReaction(double absoluteSeconds = double.NaN)
        {
            talking = false;
            directTalkingPressure = false;
            talkingPressure = fearPressure = proximityPressure = 0f;
            talkingDuration = 0d;
            angularSpeed = BaseSpeed;
            paused = false;
            anchored = Finite(absoluteSeconds);
            if (anchored) lastTime = absoluteSeconds;
        }
        /// <summary>
        /// Un-anchoring makes the next Advance restart timing from that frame.
        /// </summary>
        public void SetPaused(bool value)
        {
            if (paused == value) return;
            paused = value;
            // Re-anchor so the gap around the pause is not counted as one spin.
            anchored = false;
        }
        /// <summary>
        /// Sets an absolute phase from the clock alone: time 10, phaseSeconds 0.5 and 300 deg/s
        /// give 3150, which wraps to 270; it then clears reactions and anchors at time so Advance
        /// continues from there.
        /// </summary>
        public void Step(double time)
        {
            if (!sourceBone || sourceAxis.sqrMagnitude < 1e-8f
                || !Finite(time) || !Finite(phaseSeconds)) return;
            double angle = (time + phaseSeconds) * BaseSpeed;
            if (!Finite(angle)) return;
            phaseDegrees = Wrap(angle);
            ResetReaction(time);
            ApplyPhase();
        }
        /// <summary>
        /// Integrates speed and phase over the time since the last call; the first call after
        /// un-anchoring only records the clock.
        /// </summary>
        public void Advance(double absoluteSeconds)
        {
            if (!sourceBone || sourceAxis.sqrMagnitude < 1e-8f
                || !Finite(absoluteSeconds)) return;
            if (!anchored)
            {
                lastTime = absoluteSeconds;
                anchored = true;
                ApplyPhase();
                return;
            }

            double elapsed = absoluteSeconds - lastTime;
            lastTime = absoluteSeconds;
            // lastTime is already updated, so after a skipped frame the next one measures from now
            // instead of counting the gap.
            if (paused || elapsed <= 0d || elapsed > MaximumClockGap)
            {
                ApplyPhase();
                return;
            }

            // Target speed at the start of this frame, before talking time advances.
            double target = TargetSpeed;
            // Talking time rises at real time up to the full-pressure time and falls at twice that
            // rate when silent: 4 s of talking then 1 s of silence leaves 2 s.
            if (!directTalkingPressure)
            {
                // Capping at the full-pressure time lets pressure start falling soon after long
                // talking ends.
                double ceiling = Finite(talkingFullPressureSeconds)
                    ? Math.Max(0f, talkingFullPressureSeconds)
                    : 10f;
                talkingDuration = talking
                    ? Math.Min(ceiling, talkingDuration + elapsed)
                    : Math.Max(0d, talkingDuration - elapsed * 2d);
            }

            double floor = BaseSpeed, maximum = MaximumSpeed;
            double endTarget = TargetSpeed;
            double previous = angularSpeed;
            // The target ramps linearly across the frame; speed eases toward it with the
            // rise or fall time constant, and the phase advances by the exact travel.
            double ramp = endTarget > previous
                ? (FearActive ? fearRampUpSeconds : rampUpSeconds)
                : rampDownSeconds;
            // The 0.01 s floor keeps the exponential below from dividing by zero.
            double constant = Finite(ramp) ? Math.Max(0.01d, ramp) : (FearActive ? 0.2d : 1d);
            // Closed-form first-order lag towards a target that moves linearly from target to
            // endTarget; travel is the exact integral of that speed over the frame. A steady
            // target of 600 from 300 deg/s with a 1 s constant over 0.1 s gives decay 0.905,
            // travel about 31.5 degrees and a new speed near 328.6.
            double targetAcceleration = (endTarget - target) / elapsed;
            double decay = Math.Exp(-elapsed / constant);
            double speedDeviation = previous - target + targetAcceleration * constant;
            double travel = target * elapsed + targetAcceleration * elapsed * elapsed * 0.5d
                - targetAcceleration * constant * elapsed
                + speedDeviation * constant * (1d - decay);
            angularSpeed = Math.Max(floor, Math.Min(maximum,
                endTarget - targetAcceleration * constant + speedDeviation * decay));
            // Travel is held between base and maximum speed times elapsed, matching the clamp on
            // angularSpeed.
            phaseDegrees = Wrap(phaseDegrees + Math.Max(
                floor * elapsed,
                Math.Min(maximum * elapsed, travel)));
            ApplyPhase();
        }
        public static double Clock()
        {
            NetworkManager manager = NetworkManager.Singleton;
            // Use the shared server clock while networked, otherwise local time.
            if (manager && manager.IsListening) return manager.ServerTime.Time;
            return Time.timeAsDouble;
        }

        /// <summary>
        /// Runs before the flipbook, the billboard and the shadow copy, so a copy of this bone's
        /// body sees this frame's angle.
        /// </summary>
        private void LateUpdate()
        {
            double time = Clock();
            if (Time.timeScale <= 0f)
            {
                // While time is stopped, keep re-anchoring so the pause adds no spin.
                if (Finite(time)) { lastTime = time; anchored = true; }
                return;
            }
            Advance(time);
        }
    }
}
