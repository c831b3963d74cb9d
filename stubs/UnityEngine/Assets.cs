// Stand-in for Unity's AssetBundle (Unity can't be had here). Its bundle is a plain JSON document, not Unity's format:
// "meshes" (vertices, uv, submeshes, weights as [bone, weight] x4, optional bindposes, blendShapes), "materials"
// (name -> properties) and "prefabs" (an object tree: name, p, r, s, active, layer, components by type name with their
// serialized fields, children). References are {"path": "A/B"} within the prefab (with "component" for a component),
// {"mesh": name} or {"material": name}; an Animator's "human" maps HumanBodyBones names to paths. CRCs are not checked.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    public enum ThreadPriority { Low, BelowNormal, Normal, High }

    public struct BuildCompression
    {
        /// <summary>
        /// LZ4Runtime is just the default struct value in this stub, unlike Unity, where it names
        /// the LZ4 runtime compression setting.
        /// </summary>
        public static readonly BuildCompression LZ4Runtime = default;
    }

    public sealed class AssetBundleCreateRequest : AsyncOperation
    {
        public AssetBundle assetBundle { get; internal set; }
    }

    public sealed class AssetBundleRequest : AsyncOperation
    {
        public Object asset { get; internal set; }
    }

    public sealed class AssetBundleRecompressOperation : AsyncOperation
    {
        public bool success { get; internal set; }
        public string humanReadableResult { get; internal set; }
    }

    public sealed class AssetBundle : Object
    {
        readonly JObject document;
        readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>();

        AssetBundle(string text) { document = JObject.Parse(text); }

        static AssetBundleCreateRequest Load(Func<string> read)
        {
            var request = new AssetBundleCreateRequest();
            try { request.assetBundle = new AssetBundle(read()); }
            catch (Exception error) { Debug.LogError("Unable to read the asset bundle: " + error.Message); }
            // The read runs synchronously, so the request is done before it is returned in this
            // stub; Unity loads in the background and sets isDone on a later frame.
            request.isDone = true;
            return request;
        }

        public static AssetBundleCreateRequest LoadFromStreamAsync(Stream stream, uint crc = 0)
        {
            return Load(() => new StreamReader(stream).ReadToEnd());
        }

        public static AssetBundleCreateRequest LoadFromFileAsync(string path, uint crc = 0)
        {
            return Load(() => File.ReadAllText(path));
        }

        public static AssetBundleRecompressOperation RecompressAssetBundleAsync(string inputBundlePath, string outputBundlePath,
            BuildCompression method, uint expectedCRC = 0, ThreadPriority priority = ThreadPriority.Low)
        {
            var operation = new AssetBundleRecompressOperation();
            try
            {
                JObject.Parse(File.ReadAllText(inputBundlePath));
                // This stub only checks that the input parses as JSON and copies the file,
                // ignoring method, expectedCRC and priority, unlike Unity, which rewrites the
                // bundle with the asked compression.
                File.Copy(inputBundlePath, outputBundlePath, true);
                operation.success = true;
                operation.humanReadableResult = "Success";
            }
            catch (Exception error) { operation.humanReadableResult = error.Message; }
            operation.isDone = true;
            return operation;
        }

        public AssetBundleRequest LoadAssetAsync<T>(string name) where T : Object
        {
            var request = new AssetBundleRequest { asset = LoadAsset(name, typeof(T)) };
            // Loading finishes at once here, while Unity completes the request asynchronously.
            request.isDone = true;
            return request;
        }

        Object LoadAsset(string name, Type type)
        {
            if (loaded.TryGetValue(type.Name + ":" + name, out var found)) return found;
            Object asset = null;
            // Only GameObject, Mesh and Material are found, and only when the asked type is
            // exactly that one, so asking for Texture2D or for Object gives null in this stub,
            // unlike Unity, which returns a matching asset of the type or a subclass.
            if (type == typeof(GameObject) && document["prefabs"]?[name] is JObject prefab) asset = Prefab(prefab);
            else if (type == typeof(Mesh) && document["meshes"]?[name] is JObject mesh) asset = Mesh(name, mesh);
            else if (type == typeof(Material) && document["materials"]?[name] is JObject material) asset = Material(name, material);
            return loaded[type.Name + ":" + name] = asset;
        }

        static float[] Floats(JToken token) { return token.Select(v => (float)v).ToArray(); }
        static Vector3 V3(JToken token) { var f = Floats(token); return new Vector3(f[0], f[1], f[2]); }

        Mesh Mesh(string name, JObject data)
        {
            var mesh = new Mesh { name = name, vertices = data["vertices"].Select(V3).ToArray() };
            if (data["uv"] != null) mesh.uv = data["uv"].Select(t => { var f = Floats(t); return new Vector2(f[0], f[1]); }).ToArray();
            var submeshes = data["submeshes"].Select(t => t.Select(i => (int)i).ToArray()).ToList();
            mesh.subMeshCount = submeshes.Count;
            for (int i = 0; i < submeshes.Count; i++) mesh.SetTriangles(submeshes[i], i, false);
            mesh.RecalculateBounds();
            if (data["weights"] != null)
                mesh.boneWeights = data["weights"].Select(t =>
                {
                    var f = Floats(t).Concat(new float[8]).ToArray();
                    return new BoneWeight
                    {
                        boneIndex0 = (int)f[0], weight0 = f[1], boneIndex1 = (int)f[2], weight1 = f[3],
                        boneIndex2 = (int)f[4], weight2 = f[5], boneIndex3 = (int)f[6], weight3 = f[7]
                    };
                }).ToArray();
            if (data["bindposes"] != null) mesh.bindposes = data["bindposes"].Select(t => Matrix(Floats(t))).ToArray();
            foreach (var shape in data["blendShapes"] ?? new JArray()) mesh.AddBlendShapeFrame((string)shape, 100f, null, null, null);
            return mesh;
        }

        static Matrix4x4 Matrix(float[] f)
        {
            var m = new Matrix4x4();
            for (int i = 0; i < 16; i++) m[i] = f[i];
            return m;
        }

        Material Material(string name, JObject data)
        {
            var material = new Material(name);
            foreach (var property in data.Properties())
            {
                if (property.Value.Type == JTokenType.Float || property.Value.Type == JTokenType.Integer) material.SetFloat(property.Name, (float)property.Value);
                else if (property.Value is JArray color) { var f = Floats(color); material.SetColor(property.Name, new Color(f[0], f[1], f[2], f[3])); }
                else if (property.Value is JObject texture)
                {
                    // Textures are always null in this stub and only their scale and offset (the
                    // _ST vector) are kept, unlike Unity, where a material loaded from a bundle
                    // keeps its textures.
                    material.SetTexture(property.Name, null);
                    if (texture["st"] != null) { var f = Floats(texture["st"]); material.SetVector(property.Name + "_ST", new Vector4(f[0], f[1], f[2], f[3])); }
                }
            }
            return material;
        }

        GameObject Prefab(JObject data)
        {
            var fields = new List<(Component, JObject, GameObject)>();
            GameObject Build(JObject node, Transform parent, GameObject root)
            {
                var gameObject = new GameObject((string)node["name"], false) { layer = (int?)node["layer"] ?? 0 };
                gameObject.SetActiveSilently((bool?)node["active"] ?? true);
                root = root ?? gameObject;
                if (parent != null) gameObject.transform.AttachTo(parent);
                if (node["p"] != null) gameObject.transform.localPosition = V3(node["p"]);
                if (node["r"] != null) { var f = Floats(node["r"]); gameObject.transform.localRotation = new Quaternion(f[0], f[1], f[2], f[3]); }
                if (node["s"] != null) gameObject.transform.localScale = V3(node["s"]);
                foreach (JObject component in node["components"] ?? new JArray())
                {
                    var type = FindType((string)component["type"]);
                    var value = type == typeof(Transform) ? gameObject.transform : gameObject.Attach(type);
                    fields.Add((value, component, root));
                }
                foreach (JObject child in node["children"] ?? new JArray()) Build(child, gameObject.transform, root);
                return gameObject;
            }
            var prefab = Build(data, null, null);
            foreach (var (component, data2, root) in fields)
            {
                foreach (var property in ((JObject)data2["fields"] ?? new JObject()).Properties())
                {
                    var field = Serializer.Fields(component.GetType()).FirstOrDefault(f => f.Name == property.Name)
                        ?? throw new MissingFieldException(component.GetType().Name, property.Name);
                    field.SetValue(component, Read(property.Value, field.FieldType, root, field.GetValue(component)));
                }
                if (component is Animator animator && data2["human"] is JObject human)
                    foreach (var bone in human.Properties())
                        animator.SetBoneTransform((HumanBodyBones)Enum.Parse(typeof(HumanBodyBones), bone.Name), Find(root, (string)bone.Value));
            }
            foreach (var renderer in prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                var mesh = renderer.sharedMesh;
                if (mesh && mesh.bindposes.Length == 0)
                    mesh.bindposes = renderer.bones.Select(b => b.worldToLocalMatrix * renderer.transform.localToWorldMatrix).ToArray();
            }
            return prefab;
        }

        static Type FindType(string name)
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                var type = assembly.GetType(name, false) ?? assembly.GetType("UnityEngine." + name, false);
                if (type != null) return type;
            }
            throw new TypeLoadException("No component type " + name);
        }

        static Transform Find(GameObject root, string path)
        {
            var node = root.transform;
            foreach (var part in path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                Transform next = null;
                for (int i = 0; i < node.childCount && next == null; i++) if (node.GetChild(i).name == part) next = node.GetChild(i);
                node = next ?? throw new ArgumentException("No object at " + path + " in " + root.name);
            }
            return node;
        }

        object Read(JToken token, Type type, GameObject root, object existing)
        {
            if (token.Type == JTokenType.Null) return null;
            if (typeof(Object).IsAssignableFrom(type))
            {
                if (token["mesh"] != null) return LoadAsset((string)token["mesh"], typeof(Mesh));
                if (token["material"] != null) return LoadAsset((string)token["material"], typeof(Material));
                var node = Find(root, (string)token["path"]);
                if (type == typeof(GameObject)) return node.gameObject;
                return node.gameObject.GetComponent(token["component"] != null ? FindType((string)token["component"]) : type);
            }
            if (type.IsEnum) return token.Type == JTokenType.String ? Enum.Parse(type, (string)token) : Enum.ToObject(type, (long)token);
            if (type.IsPrimitive || type == typeof(string)) return token.ToObject(type);
            if (type.IsArray || type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var element = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                var items = token.Select(item => Read(item, element, root, null)).ToList();
                var array = Array.CreateInstance(element, items.Count);
                for (int i = 0; i < items.Count; i++) array.SetValue(items[i], i);
                return type.IsArray ? array : Activator.CreateInstance(type, array);
            }
            var result = existing ?? (type.IsValueType ? Activator.CreateInstance(type) : Activator.CreateInstance(type, true));
            if (token is JArray values)
            {
                var members = type.GetFields(BindingFlags.Instance | BindingFlags.Public);
                for (int i = 0; i < values.Count; i++) members[i].SetValue(result, values[i].ToObject(members[i].FieldType));
                return result;
            }
            foreach (var property in ((JObject)token).Properties())
            {
                var field = Serializer.Fields(type).First(f => f.Name == property.Name);
                field.SetValue(result, Read(property.Value, field.FieldType, root, field.GetValue(result)));
            }
            return result;
        }
    }
}
