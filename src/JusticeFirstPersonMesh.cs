/*
 * Builds first-person arm meshes from a humanoid avatar and turns the avatar into a view model.
 * ArmBones gathers every transform under the shoulder, upper-arm and hand bones. Get copies from
 * each skinned mesh only the triangles whose vertices are weighted purely to those bones, compacts
 * vertices, bones and submeshes, and caches the result per source mesh. Convert moves each
 * renderer onto its pruned mesh with remapped bones and materials, removes renderers that keep
 * nothing, strips simulation and billboard components, and sets up the view-model pose. Prime and
 * PrimeIncremental fill the same cache ahead of time, and Clear destroys the cached meshes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace JusticeSuit
{
    public static class JusticeFirstPersonMesh
    {
        /// <summary>
        /// Holds a pruned mesh and the maps back to its source. BoneIndices[k] is the index in the
        /// source renderer's bones array for new bone k. MaterialSlots[k] is the source submesh,
        /// and so the material slot, that new submesh k came from.
        /// </summary>
        private sealed class Entry
        {
            public Mesh Mesh;
            public int[] BoneIndices;
            public int[] MaterialSlots;
        }

        /// <summary>
        /// Keyed by source shared mesh. A null value records a mesh with no arm-only triangles, so
        /// later lookups return null without scanning it again.
        /// </summary>
        private static readonly Dictionary<Mesh, Entry> Cache = new Dictionary<Mesh, Entry>();

        /// <summary>
        /// Counts null entries too, so this is the number of source meshes examined, not the number
        /// of meshes built.
        /// </summary>
        public static int CachedMeshes => Cache.Count;

        /// <summary>
        /// Throws when the model has no Animator or a non-humanoid one. Bones the avatar does not
        /// map are skipped. Inactive children are included, and overlapping subtrees, such as the
        /// upper arm under the shoulder, are deduplicated by the set.
        /// </summary>
        private static HashSet<Transform> ArmBones(GameObject model)
        {
            Animator animator = model.GetComponentInChildren<Animator>(true);
            if (animator == null || !animator.isHuman)
                throw new InvalidOperationException("Justice first-person avatar must be humanoid.");
            HashSet<Transform> bones = new HashSet<Transform>();
            HumanBodyBones[] roots =
            {
                HumanBodyBones.LeftShoulder, HumanBodyBones.RightShoulder,
                HumanBodyBones.LeftUpperArm, HumanBodyBones.RightUpperArm,
                HumanBodyBones.LeftHand, HumanBodyBones.RightHand
            };
            for (int i = 0; i < roots.Length; i++)
            {
                Transform root = animator.GetBoneTransform(roots[i]);
                if (root == null)
                {
                    continue;
                }
                Transform[] transforms = root.GetComponentsInChildren<Transform>(true);
                for (int j = 0; j < transforms.Length; j++)
                {
                    bones.Add(transforms[j]);
                }
            }
            return bones;
        }

        /// <summary>
        /// Builds and caches every renderer's pruned mesh in one call, so a later Convert only
        /// reads the cache.
        /// </summary>
        public static void Prime(GameObject model)
        {
            HashSet<Transform> arms = ArmBones(model);
            SkinnedMeshRenderer[] renderers = model.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                Get(renderers[i], arms);
            }
        }

        /// <summary>
        /// Coroutine form of Prime that builds one renderer's mesh per yielded frame to spread the
        /// cost. Nothing runs until the iterator is first advanced, including the humanoid check.
        /// </summary>
        public static System.Collections.IEnumerator PrimeIncremental(GameObject model)
        {
            HashSet<Transform> arms = ArmBones(model);
            SkinnedMeshRenderer[] renderers = model.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                Get(renderers[i], arms);
                yield return null;
            }
        }

        /// <summary>
        /// A vertex is kept only when every influence with positive weight points at an arm bone;
        /// zero-weight slots are ignored whatever index they hold. For example, 0.7 on a forearm
        /// bone and 0.3 on a spine bone rejects the vertex.
        /// </summary>
        private static bool Allowed(BoneWeight weight, bool[] bones)
        {
            if (weight.weight0 > 0f && !bones[weight.boneIndex0]) return false;
            if (weight.weight1 > 0f && !bones[weight.boneIndex1]) return false;
            if (weight.weight2 > 0f && !bones[weight.boneIndex2]) return false;
            return weight.weight3 <= 0f || bones[weight.boneIndex3];
        }

        /// <summary>
        /// Returns the cached entry for the renderer's shared mesh, building it the first time that
        /// mesh is seen. The arm flags and BoneIndices come from the bones array of the first
        /// renderer that presents a given mesh. Later renderers with the same mesh reuse that entry
        /// unchanged.
        /// </summary>
        private static Entry Get(SkinnedMeshRenderer renderer, HashSet<Transform> arms)
        {
            Mesh source = renderer.sharedMesh;
            if (source == null)
            {
                return null;
            }
            Entry existing;
            if (Cache.TryGetValue(source, out existing))
                return existing;
            // The vertex, weight and triangle data read below require CPU-readable mesh data.
            if (!source.isReadable)
                throw new InvalidOperationException("Justice first-person source mesh is not readable: " + source.name);
            Transform[] bones = renderer.bones;
            bool[] arm = new bool[bones.Length];
            // Null bone slots count as non-arm, so any vertex weighted to them is dropped.
            for (int i = 0; i < bones.Length; i++) arm[i] = bones[i] != null && arms.Contains(bones[i]);
            BoneWeight[] sourceWeights = source.boneWeights;
            // The retained flags and the weight remapping below need exactly one weight record per
            // vertex.
            if (sourceWeights.Length != source.vertexCount)
                throw new InvalidOperationException("Justice arms require four-weight source skinning.");
            bool[] retained = new bool[source.vertexCount];
            for (int i = 0; i < sourceWeights.Length; i++) retained[i] = Allowed(sourceWeights[i], arm);
            List<int> sourceVertices = new List<int>();
            Dictionary<int, int> vertexMap = new Dictionary<int, int>();
            List<int[]> submeshes = new List<int[]>();
            List<int> materialSlots = new List<int>();
            // A triangle survives only if all three corners are retained. Surviving vertices get
            // new indices in first-use order, so a vertex shared by several triangles or submeshes
            // is copied once, and sourceVertices[new] gives its old index. Example: kept triangles
            // (40,41,42) then (42,41,50) become (0,1,2) and (2,1,3).
            for (int submesh = 0; submesh < source.subMeshCount; submesh++)
            {
                int[] triangles = source.GetTriangles(submesh);
                List<int> kept = new List<int>();
                for (int i = 0; i < triangles.Length; i += 3)
                {
                    if (!retained[triangles[i]] || !retained[triangles[i + 1]] || !retained[triangles[i + 2]]) continue;
                    for (int corner = 0; corner < 3; corner++)
                    {
                        int old = triangles[i + corner];
                        int mapped;
                        if (!vertexMap.TryGetValue(old, out mapped))
                        {
                            mapped = sourceVertices.Count;
                            vertexMap.Add(old, mapped);
                            sourceVertices.Add(old);
                        }
                        kept.Add(mapped);
                    }
                }
                // Empty submeshes are dropped rather than kept as empty, so submesh indices can
                // shift; materialSlots remembers the original index of each kept one.
                if (kept.Count == 0) continue;
                materialSlots.Add(submesh);
                submeshes.Add(kept.ToArray());
            }
            // The mesh has no arm triangles at all, so the miss is cached to avoid scanning it
            // again.
            if (sourceVertices.Count == 0)
            {
                Cache.Add(source, null);
                return null;
            }
            // Compacts bones the same way: each bone used with positive weight gets a new index in
            // first-use order, and sourceBones[new] holds the old one. Zero-weight slots are
            // pointed at bone 0. Example: if the first kept vertex is weighted to old bones 12 and
            // 7, they map to 0 and 1, so BoneIndices starts [12, 7].
            List<int> sourceBones = new List<int>();
            Dictionary<int, int> boneMap = new Dictionary<int, int>();
            BoneWeight[] newWeights = new BoneWeight[sourceVertices.Count];
            for (int i = 0; i < newWeights.Length; i++)
            {
                BoneWeight weight = sourceWeights[sourceVertices[i]];
                int[] indices = { weight.boneIndex0, weight.boneIndex1, weight.boneIndex2, weight.boneIndex3 };
                float[] weights = { weight.weight0, weight.weight1, weight.weight2, weight.weight3 };
                for (int j = 0; j < 4; j++)
                {
                    if (weights[j] <= 0f) { indices[j] = 0; continue; }
                    int mapped;
                    if (!boneMap.TryGetValue(indices[j], out mapped))
                    {
                        mapped = sourceBones.Count;
                        boneMap.Add(indices[j], mapped);
                        sourceBones.Add(indices[j]);
                    }
                    indices[j] = mapped;
                }
                weight.boneIndex0 = indices[0]; weight.boneIndex1 = indices[1];
                weight.boneIndex2 = indices[2]; weight.boneIndex3 = indices[3];
                newWeights[i] = weight;
            }
            Mesh pruned = new Mesh();
            pruned.name = source.name + "_JusticeFirstPerson";
            // More than 65535 kept vertices switches the mesh to 32-bit indices; smaller meshes
            // use 16-bit indices.
            pruned.indexFormat = sourceVertices.Count > 65535 ? IndexFormat.UInt32 : IndexFormat.UInt16;
            pruned.vertices = Subset(source.vertices, sourceVertices);
            // Optional channels are copied only when the source has one value per vertex. Absent
            // channels come back empty and stay unset.
            if (source.normals.Length == source.vertexCount) pruned.normals = Subset(source.normals, sourceVertices);
            if (source.tangents.Length == source.vertexCount) pruned.tangents = Subset(source.tangents, sourceVertices);
            if (source.colors32.Length == source.vertexCount) pruned.colors32 = Subset(source.colors32, sourceVertices);
            // All eight UV channels are read as Vector4 so that channels storing more than two
            // components keep them.
            for (int channel = 0; channel < 8; channel++)
            {
                List<Vector4> values = new List<Vector4>();
                source.GetUVs(channel, values);
                if (values.Count == source.vertexCount) pruned.SetUVs(channel, Subset(values.ToArray(), sourceVertices));
            }
            pruned.boneWeights = newWeights;
            // Bindposes follow the compacted bone order, so bindposes[k] pairs with source bone
            // BoneIndices[k].
            pruned.bindposes = Subset(source.bindposes, sourceBones);
            pruned.subMeshCount = submeshes.Count;
            // Bounds are not computed per submesh here; they are recalculated once after all
            // triangles are set.
            for (int i = 0; i < submeshes.Count; i++) pruned.SetTriangles(submeshes[i], i, false);
            pruned.RecalculateBounds();
            Entry entry = new Entry { Mesh = pruned, BoneIndices = sourceBones.ToArray(), MaterialSlots = materialSlots.ToArray() };
            Cache.Add(source, entry);
            return entry;
        }

        /// <summary>
        /// Gathers source elements in the order of the index list. The result has as many elements
        /// as the list.
        /// </summary>
        private static T[] Subset<T>(T[] source, List<int> indices)
        {
            T[] values = new T[indices.Count];
            for (int i = 0; i < indices.Count; i++) values[i] = source[indices[i]];
            return values;
        }

        /// <summary>
        /// Rewrites the given model in place and returns the same object. The rotation grants are
        /// read before StripSimulation, because it removes the component that holds them.
        /// </summary>
        public static GameObject Convert(GameObject model)
        {
            JusticeSourceRotationGrant grant = model.GetComponent<JusticeSourceRotationGrant>();
            JusticeSourceRotationGrant.Grant[] sourceGrants = grant == null ? null : grant.grants;
            HashSet<Transform> arms = ArmBones(model);
            SkinnedMeshRenderer[] renderers = model.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                Entry entry = Get(renderers[i], arms);
                // Renderers with nothing to show are disabled first, because Destroy during play
                // only takes effect at the end of the frame.
                if (entry == null)
                {
                    renderers[i].enabled = false;
                    Remove(renderers[i]);
                    continue;
                }
                Transform[] bones = renderers[i].bones;
                Material[] materials = renderers[i].sharedMaterials;
                Transform[] remapped = new Transform[entry.BoneIndices.Length];
                Material[] remappedMaterials = new Material[entry.MaterialSlots.Length];
                // Rebuilds the bone and material arrays in the pruned mesh's order through the
                // entry's back-maps, so they line up with its compacted bone indices and
                // submeshes.
                for (int j = 0; j < remapped.Length; j++) remapped[j] = bones[entry.BoneIndices[j]];
                for (int j = 0; j < remappedMaterials.Length; j++) remappedMaterials[j] = materials[entry.MaterialSlots[j]];
                renderers[i].sharedMesh = entry.Mesh;
                renderers[i].bones = remapped;
                renderers[i].sharedMaterials = remappedMaterials;
                // Four-bone skinning matches the four weights kept per vertex. updateWhenOffscreen
                // makes Unity recompute the skinned bounds every frame even while the renderer is
                // off screen. Shadow casting is turned off for the view model.
                renderers[i].quality = SkinQuality.Bone4;
                renderers[i].updateWhenOffscreen = true;
                renderers[i].shadowCastingMode = ShadowCastingMode.Off;
            }
            StripSimulation(model);
            JusticeSourceBillboard[] billboards = model.GetComponentsInChildren<JusticeSourceBillboard>(true);
            for (int i = 0; i < billboards.Length; i++)
            {
                // A billboard's spherical target is removed together with its whole GameObject,
                // not just the component.
                if (billboards[i].sphericalTarget != null)
                {
                    billboards[i].sphericalTarget.enabled = false;
                    Remove(billboards[i].sphericalTarget.gameObject);
                }
                billboards[i].enabled = false;
                Remove(billboards[i]);
            }
            JusticeSourceFlipbook[] flipbooks = model.GetComponentsInChildren<JusticeSourceFlipbook>(true);
            for (int i = 0; i < flipbooks.Length; i++)
            {
                flipbooks[i].enabled = false;
                Remove(flipbooks[i]);
            }
            // Reuses an existing pose component or adds one, then hands it the grants read at the
            // start before initialising it. The outfit and lighting components rebind afterwards
            // when present.
            JusticeViewModelPose pose = model.GetComponent<JusticeViewModelPose>() ?? model.AddComponent<JusticeViewModelPose>();
            pose.SourceGrants = sourceGrants;
            pose.Initialize();
            model.GetComponent<JusticeOutfitState>()?.Rebind();
            model.GetComponent<JusticeAdaptiveLighting>()?.Rebind();
            return model;
        }

        /// <summary>
        /// Removes each flame light together with its Light's GameObject, every collider, and the
        /// MonoBehaviours whose full type name is in the fixed list below; all other behaviours
        /// stay. The patch class also calls this on the shadow model.
        /// </summary>
        public static void StripSimulation(GameObject model)
        {
            JusticeFlameLight[] fire = model.GetComponentsInChildren<JusticeFlameLight>(true);
            for (int i = 0; i < fire.Length; i++)
            {
                Light light = fire[i].target;
                fire[i].enabled = false;
                Remove(fire[i]);
                if (light != null) Remove(light.gameObject);
            }
            Collider[] colliders = model.GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < colliders.Length; i++)
            {
                colliders[i].enabled = false;
                Remove(colliders[i]);
            }
            MonoBehaviour[] behaviours = model.GetComponentsInChildren<MonoBehaviour>(true);
            for (int i = 0; i < behaviours.Length; i++)
            {
                // Matching is done on the full type name string, so a type that is renamed or
                // moved to another namespace is no longer removed.
                string name = behaviours[i].GetType().FullName;
                if (name != "JusticeSuit.JusticeSecondaryMotion" &&
                    name != "JusticeSuit.JusticeHeadTracking" &&
                    name != "JusticeSuit.JusticeFace" &&
                    name != "JusticeSuit.JusticeToonFrame" &&
                    name != "JusticeSuit.JusticeSourceGearRotation" &&
                    name != "JusticeSuit.JusticeGigiPropellers" &&
                    name != "JusticeSuit.JusticeSourceRotationGrant" &&
                    name != "JusticeSuit.JusticePlayerReaction" &&
                    name != "JigglePhysics.JiggleRigBuilder") continue;
                behaviours[i].enabled = false;
                Remove(behaviours[i]);
            }
        }

        /// <summary>
        /// Destroy is deferred to the end of the frame and is meant for play mode. Outside play
        /// mode, DestroyImmediate removes the object at once.
        /// </summary>
        private static void Remove(UnityEngine.Object component)
        {
            if (Application.isPlaying) UnityEngine.Object.Destroy(component);
            else UnityEngine.Object.DestroyImmediate(component);
        }

        /// <summary>
        /// Destroys every built mesh and empties the cache. Renderers converted earlier still
        /// reference these meshes, and the next Get or Prime rebuilds from scratch.
        /// </summary>
        public static void Clear()
        {
            foreach (Entry entry in Cache.Values)
            {
                if (entry != null && entry.Mesh != null) Remove(entry.Mesh);
            }
            Cache.Clear();
        }
    }

}
