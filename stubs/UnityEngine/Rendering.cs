// Stand-in for Unity's rendering types (Unity can't be had here; nothing is drawn): renderers, meshes, materials,
// property blocks per material slot, lights, cameras, textures and the humanoid Animator hold and return what is set.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum HumanBodyBones
    {
        Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head,
        LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand,
        LeftToes, RightToes, LeftEye, RightEye, Jaw,
        LeftThumbProximal, LeftThumbIntermediate, LeftThumbDistal, LeftIndexProximal, LeftIndexIntermediate, LeftIndexDistal,
        LeftMiddleProximal, LeftMiddleIntermediate, LeftMiddleDistal, LeftRingProximal, LeftRingIntermediate, LeftRingDistal,
        LeftLittleProximal, LeftLittleIntermediate, LeftLittleDistal,
        RightThumbProximal, RightThumbIntermediate, RightThumbDistal, RightIndexProximal, RightIndexIntermediate, RightIndexDistal,
        RightMiddleProximal, RightMiddleIntermediate, RightMiddleDistal, RightRingProximal, RightRingIntermediate, RightRingDistal,
        RightLittleProximal, RightLittleIntermediate, RightLittleDistal,
        UpperChest, LastBone
    }

    public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }
    public enum CameraType { Game = 1, SceneView = 2, Preview = 4, VR = 8, Reflection = 16 }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }

    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public sealed class Shader : Object
    {
        /// <summary>
        /// Any name gives a new Shader here, so a lookup never fails, unlike Unity, which returns
        /// null when no shader of that name is found.
        /// </summary>
        public static Shader Find(string name) { return new Shader { name = name }; }
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly List<string> names = new List<string>();
        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out int id)) { ids[name] = id = names.Count + 1; names.Add(name); }
            return id;
        }
        internal static string Name(int id) { return names[id - 1]; }
    }

    public class Texture : Object { }

    public class Texture2D : Texture
    {
        Color[] pixels;
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
            isReadable = true;
        }
        public int width { get; }
        public int height { get; }
        public bool isReadable { get; private set; }
        public void SetPixels(Color[] colors)
        {
            if (!isReadable) throw new InvalidOperationException("Texture '" + name + "' is not readable.");
            if (colors.Length != pixels.Length) throw new ArgumentException("Array size must match the texture's pixel count.");
            pixels = (Color[])colors.Clone();
        }
        /// <summary>
        /// Coordinates index the array directly, so an x past the width reads the next row and
        /// other out-of-range values throw, unlike Unity, which clamps or repeats them by the
        /// texture's wrap mode.
        /// </summary>
        public Color GetPixel(int x, int y) { return pixels[y * width + x]; }
        /// <summary>
        /// Nothing is uploaded here: Apply only marks the texture unreadable when asked, whereas
        /// Unity also sends the pixels to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { if (makeNoLongerReadable) isReadable = false; }
    }

    public class Material : Object
    {
        internal readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        public Material(Material source)
        {
            name = source.name;
            foreach (var pair in source.properties) properties[pair.Key] = pair.Value;
        }
        /// <summary>
        /// The material starts with no properties, so HasProperty stays false until a setter stores
        /// one, unlike Unity, where the shader's declared properties exist with their defaults from
        /// the start.
        /// </summary>
        public Material(Shader shader) { name = shader ? shader.name : ""; }
        internal Material(string name) { this.name = name; }

        public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }
        public bool HasProperty(string property) { return properties.ContainsKey(property); }
        public bool HasProperty(int id) { return HasProperty(Shader.Name(id)); }
        public float GetFloat(string property) { return properties.TryGetValue(property, out var v) && v is float f ? f : 0f; }
        public Color GetColor(string property) { return properties.TryGetValue(property, out var v) && v is Color c ? c : default; }
        public Color GetColor(int id) { return GetColor(Shader.Name(id)); }
        public Vector4 GetVector(string property) { return properties.TryGetValue(property, out var v) && v is Vector4 c ? c : default; }
        public Texture GetTexture(string property) { return properties.TryGetValue(property, out var v) ? v as Texture : null; }
        public void SetFloat(string property, float value) { properties[property] = value; }
        public void SetColor(string property, Color value) { properties[property] = value; }
        public void SetVector(string property, Vector4 value) { properties[property] = value; }
        public void SetTexture(string property, Texture value)
        {
            properties[property] = value;
            if (!properties.ContainsKey(property + "_ST")) properties[property + "_ST"] = new Vector4(1, 1, 0, 0);
        }
        Vector4 ST(string property) { return properties.TryGetValue(property + "_ST", out var v) && v is Vector4 st ? st : new Vector4(1, 1, 0, 0); }
        public Vector2 GetTextureScale(string property) { var st = ST(property); return new Vector2(st.x, st.y); }
        public Vector2 GetTextureOffset(string property) { var st = ST(property); return new Vector2(st.z, st.w); }
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, object> values = new Dictionary<int, object>();
        public bool isEmpty { get { return values.Count == 0; } }
        public void Clear() { values.Clear(); }
        public void SetFloat(string name, float value) { values[Shader.PropertyToID(name)] = value; }
        public void SetFloat(int id, float value) { values[id] = value; }
        public void SetVector(string name, Vector4 value) { values[Shader.PropertyToID(name)] = value; }
        public void SetVector(int id, Vector4 value) { values[id] = value; }
        public void SetColor(int id, Color value) { values[id] = value; }
        public void SetColor(string name, Color value) { values[Shader.PropertyToID(name)] = value; }
        public float GetFloat(string name) { return values.TryGetValue(Shader.PropertyToID(name), out var v) && v is float f ? f : 0f; }
        public Vector4 GetVector(string name) { return values.TryGetValue(Shader.PropertyToID(name), out var v) && v is Vector4 f ? f : default; }
        public Color GetColor(string name) { return values.TryGetValue(Shader.PropertyToID(name), out var v) && v is Color f ? f : default; }
        public bool HasProperty(string name) { return values.ContainsKey(Shader.PropertyToID(name)); }
    }

    public class Mesh : Object
    {
        Vector3[] m_Vertices = new Vector3[0];
        List<int[]> m_SubMeshes = new List<int[]>();
        List<string> m_BlendShapes = new List<string>();
        readonly Dictionary<int, Vector4[]> uvs = new Dictionary<int, Vector4[]>();
        public Mesh() { isReadable = true; }

        public bool isReadable { get; internal set; }
        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        public int vertexCount { get { return m_Vertices.Length; } }
        public Vector3[] vertices { get { return (Vector3[])m_Vertices.Clone(); } set { m_Vertices = (Vector3[])value.Clone(); } }
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector4[] tangents { get; set; } = new Vector4[0];
        public Color32[] colors32 { get; set; } = new Color32[0];
        public BoneWeight[] boneWeights { get; set; } = new BoneWeight[0];
        public Matrix4x4[] bindposes { get; set; } = new Matrix4x4[0];
        public Vector2[] uv
        {
            get { return uvs.TryGetValue(0, out var values) ? values.Select(v => new Vector2(v.x, v.y)).ToArray() : new Vector2[0]; }
            set { uvs[0] = value.Select(v => new Vector4(v.x, v.y, 0, 0)).ToArray(); }
        }
        public void GetUVs(int channel, List<Vector4> values)
        {
            values.Clear();
            if (uvs.TryGetValue(channel, out var found)) values.AddRange(found);
        }
        public void SetUVs(int channel, Vector4[] values) { uvs[channel] = (Vector4[])values.Clone(); }

        public int subMeshCount
        {
            get { return m_SubMeshes.Count; }
            set { while (m_SubMeshes.Count < value) m_SubMeshes.Add(new int[0]); if (m_SubMeshes.Count > value) m_SubMeshes.RemoveRange(value, m_SubMeshes.Count - value); }
        }
        public int[] GetTriangles(int submesh) { return (int[])m_SubMeshes[submesh].Clone(); }
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true)
        {
            m_SubMeshes[submesh] = (int[])triangles.Clone();
            if (calculateBounds) RecalculateBounds();
        }
        public void RecalculateBounds()
        {
            var used = m_SubMeshes.SelectMany(t => t).Distinct().Select(i => m_Vertices[i]).ToList();
            if (used.Count == 0) { bounds = default; return; }
            var result = new Bounds(used[0], Vector3.zero);
            foreach (var point in used) result.Encapsulate(point);
            bounds = result;
        }

        public int blendShapeCount { get { return m_BlendShapes.Count; } }
        public int GetBlendShapeIndex(string shape) { return m_BlendShapes.IndexOf(shape); }
        public string GetBlendShapeName(int index) { return m_BlendShapes[index]; }
        /// <summary>
        /// Only the shape's name is recorded: the weight and delta arrays are dropped unchecked,
        /// whereas Unity stores them as a frame of the shape.
        /// </summary>
        public void AddBlendShapeFrame(string shape, float weight, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents) { if (!m_BlendShapes.Contains(shape)) m_BlendShapes.Add(shape); }
    }

    public class Renderer : Component
    {
        [SerializeField] bool m_Enabled = true;
        [SerializeField] Material[] m_Materials = new Material[0];
        [SerializeField] ShadowCastingMode m_CastShadows = ShadowCastingMode.On;
        readonly Dictionary<int, Dictionary<int, object>> blocks = new Dictionary<int, Dictionary<int, object>>();
        Bounds? worldBounds, ownBounds;

        public bool enabled { get { return m_Enabled; } set { m_Enabled = value; } }
        public ShadowCastingMode shadowCastingMode { get { return m_CastShadows; } set { m_CastShadows = value; } }
        public Material[] sharedMaterials { get { return (Material[])m_Materials.Clone(); } set { m_Materials = (Material[])value.Clone(); } }
        public Material sharedMaterial { get { return m_Materials.Length > 0 ? m_Materials[0] : null; } set { m_Materials = new[] { value }; } }
        public void GetSharedMaterials(List<Material> materials) { materials.Clear(); materials.AddRange(m_Materials); }

        public void GetPropertyBlock(MaterialPropertyBlock block) { GetPropertyBlock(block, -1); }
        public void GetPropertyBlock(MaterialPropertyBlock block, int materialIndex)
        {
            block.Clear();
            if (blocks.TryGetValue(materialIndex, out var stored)) foreach (var pair in stored) block.values[pair.Key] = pair.Value;
        }
        public void SetPropertyBlock(MaterialPropertyBlock block) { SetPropertyBlock(block, -1); }
        public void SetPropertyBlock(MaterialPropertyBlock block, int materialIndex)
        {
            blocks[materialIndex] = block == null ? new Dictionary<int, object>() : new Dictionary<int, object>(block.values);
        }
        public bool HasPropertyBlock() { return blocks.Values.Any(b => b.Count > 0); }

        protected virtual Bounds MeshBounds { get { return default; } }
        public Bounds localBounds { get { return ownBounds ?? MeshBounds; } set { ownBounds = value; } }
        public Bounds bounds
        {
            get
            {
                if (worldBounds.HasValue) return worldBounds.Value;
                var local = localBounds;
                var matrix = transform.localToWorldMatrix;
                var result = new Bounds(matrix.MultiplyPoint3x4(local.center), Vector3.zero);
                for (int corner = 0; corner < 8; corner++)
                    result.Encapsulate(matrix.MultiplyPoint3x4(local.center + Vector3.Scale(local.extents,
                        new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1))));
                return result;
            }
            set { worldBounds = value; }
        }
        public void ResetBounds() { worldBounds = ownBounds = null; }
        public void ResetLocalBounds() { ownBounds = null; }

        // Plainly: seen while enabled and active within the far plane of an enabled camera.
        public bool isVisible
        {
            get
            {
                // Only distance is tested, so a camera facing away still counts, unlike Unity,
                // where the renderer must fall within what a camera renders.
                if (!m_Enabled || !gameObject.activeInHierarchy || !gameObject.inScene) return false;
                var center = bounds.center;
                return Object.FindObjectsByType<Camera>(FindObjectsSortMode.None).Any(c => c.isActiveAndEnabled
                    && (c.transform.position - center).magnitude <= c.farClipPlane + bounds.extents.magnitude);
            }
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        [SerializeField] Mesh m_Mesh;
        [SerializeField] Transform[] m_Bones = new Transform[0];
        [SerializeField] List<float> m_BlendShapeWeights = new List<float>();
        public Mesh sharedMesh { get { return m_Mesh; } set { m_Mesh = value; } }
        public Transform[] bones { get { return (Transform[])m_Bones.Clone(); } set { m_Bones = (Transform[])value.Clone(); } }
        public SkinQuality quality { get; set; }
        public bool updateWhenOffscreen { get; set; }
        protected override Bounds MeshBounds { get { return m_Mesh ? m_Mesh.bounds : default; } }
        public float GetBlendShapeWeight(int index) { return index >= 0 && index < m_BlendShapeWeights.Count ? m_BlendShapeWeights[index] : 0f; }
        public void SetBlendShapeWeight(int index, float value)
        {
            if (index < 0 || m_Mesh && index >= m_Mesh.blendShapeCount) return;
            while (m_BlendShapeWeights.Count <= index) m_BlendShapeWeights.Add(0f);
            m_BlendShapeWeights[index] = value;
        }
    }

    public class MeshFilter : Component
    {
        [SerializeField] Mesh m_Mesh;
        public Mesh sharedMesh { get { return m_Mesh; } set { m_Mesh = value; } }
    }

    public class MeshRenderer : Renderer
    {
        protected override Bounds MeshBounds { get { var filter = GetComponent<MeshFilter>(); return filter && filter.sharedMesh ? filter.sharedMesh.bounds : default; } }
    }

    public class Light : Behaviour
    {
        [SerializeField] float m_Intensity = 1f;
        [SerializeField] float m_Range = 10f;
        [SerializeField] Color m_Color = Color.white;
        public float intensity { get { return m_Intensity; } set { m_Intensity = value; } }
        public float range { get { return m_Range; } set { m_Range = value; } }
        public Color color { get { return m_Color; } set { m_Color = value; } }
    }

    public class Camera : Behaviour
    {
        [SerializeField] float m_FarClipPlane = 1000f;
        [SerializeField] CameraType m_Type = CameraType.Game;
        public float farClipPlane { get { return m_FarClipPlane; } set { m_FarClipPlane = value; } }
        public CameraType cameraType { get { return m_Type; } set { m_Type = value; } }
    }

    public struct AnimatorStateInfo
    {
        internal string fullPath;
        /// <summary>
        /// Only an exact match of the stored path counts here, unlike Unity, which also accepts the
        /// state's short name.
        /// </summary>
        public bool IsName(string name) { return fullPath == name; }
    }

    public class Animator : Behaviour
    {
        [SerializeField] Transform[] m_HumanBones = new Transform[(int)HumanBodyBones.LastBone];
        [SerializeField] string[] m_States = new string[0];
        /// <summary>
        /// Any assigned bone makes the animator humanoid here, whereas Unity takes this from the
        /// avatar's rig type.
        /// </summary>
        public bool isHuman { get { return m_HumanBones.Any(b => b != null); } }
        public int layerCount { get { return m_States.Length; } }
        public Transform GetBoneTransform(HumanBodyBones bone)
        {
            if (bone < 0 || bone >= HumanBodyBones.LastBone) throw new IndexOutOfRangeException("Invalid human bone " + bone);
            return (int)bone < m_HumanBones.Length ? m_HumanBones[(int)bone] : null;
        }
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) { return new AnimatorStateInfo { fullPath = m_States[layerIndex] }; }
        // Stand-in entries for the host: the humanoid bone map and each layer's current state, as an avatar and controller would give them.
        public void SetBoneTransform(HumanBodyBones bone, Transform value) { m_HumanBones[(int)bone] = value; }
        public void SetCurrentState(int layerIndex, string fullPath)
        {
            if (m_States.Length <= layerIndex) Array.Resize(ref m_States, layerIndex + 1);
            m_States[layerIndex] = fullPath;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum IndexFormat { UInt16, UInt32 }
    public struct ScriptableRenderContext { }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, List<Camera>> beginContextRendering;
        internal static void BeginContextRendering(List<Camera> cameras) { beginContextRendering?.Invoke(default, cameras); }
    }
}
