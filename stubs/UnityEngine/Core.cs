// Stand-in for the Unity engine's object model (Unity can't be had here): Unity's null rules, GameObjects with components,
// script messages (Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy) and Destroy at the frame's end.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ExecuteAlways : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public class Object
    {
        static int lastId;
        static readonly Dictionary<int, WeakReference<Object>> byId = new Dictionary<int, WeakReference<Object>>();
        int id;
        string objectName = "";
        internal bool destroyed;

        public Object()
        {
            id = ++lastId;
            byId[id] = new WeakReference<Object>(this);
        }

        public string name
        {
            get { return this is Component c && c.owner != null ? c.owner.objectName : objectName; }
            set { if (this is Component c && c.owner != null) c.owner.objectName = value ?? ""; else objectName = value ?? ""; }
        }

        public int GetInstanceID() { return id; }

        internal static Object FindById(int id)
        {
            return byId.TryGetValue(id, out var reference) && reference.TryGetTarget(out var value) && value ? value : null;
        }

        static bool Dead(Object value) { return ReferenceEquals(value, null) || value.destroyed; }
        public static implicit operator bool(Object value) { return !Dead(value); }
        public static bool operator ==(Object a, Object b)
        {
            bool deadA = Dead(a), deadB = Dead(b);
            return deadA || deadB ? deadA && deadB : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override bool Equals(object other) { return other is Object value ? this == value : other == null && Dead(this); }
        public override int GetHashCode() { return id; }
        public override string ToString() { return name + " (" + GetType().FullName + ")"; }

        public static void Destroy(Object value) { if (value) Engine.pendingDestroy.Add(value); }
        public static void DestroyImmediate(Object value) { if (value) Engine.DestroyNow(value); }

        public static T Instantiate<T>(T original) where T : Object { return Instantiate(original, null); }
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                // Objects other than GameObjects and components are copied with MemberwiseClone in
                // this stub, so their reference fields stay shared with the original, unlike
                // Unity, which gives the clone its own copy of the data.
                var copy = (T)original.MemberwiseClone();
                copy.Renew(original.name + "(Clone)");
                return copy;
            }
            var map = Serializer.CloneTree(source);
            var root = (GameObject)map[source];
            root.name = source.name + "(Clone)";
            if (parent) root.transform.SetParent(parent, false);
            Engine.Activate(root);
            return (T)map[original];
        }

        void Renew(string newName)
        {
            id = ++lastId;
            byId[id] = new WeakReference<Object>(this);
            objectName = newName;
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object
        {
            // Only components are searched in this stub, so asking for GameObject gives an empty
            // array, unlike Unity, which finds GameObjects too.
            var found = Engine.sceneObjects.Where(o => !o.destroyed && o.owner.activeInHierarchy).OfType<T>();
            return (mode == FindObjectsSortMode.InstanceID ? found.OrderBy(o => o.GetInstanceID()) : found).ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool inScene;
        bool active = true;
        public Transform transform { get; }
        public int layer { get; set; }
        /// <summary>
        /// Any tag is accepted in this stub, unlike Unity, which throws when the tag is not
        /// defined.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public GameObject gameObject { get { return this; } }

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, true) { }
        public GameObject(string name, params Type[] types) : this(name, true)
        {
            foreach (var type in types) AddComponent(type);
        }
        internal GameObject(string name, bool scene)
        {
            this.name = name;
            inScene = scene;
            transform = (Transform)Attach(typeof(Transform));
        }

        public bool activeSelf { get { return active; } }
        public bool activeInHierarchy { get { return active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }

        internal void SetActiveSilently(bool value) { active = value; }

        public void SetActive(bool value)
        {
            if (active == value) return;
            active = value;
            Engine.Activate(this);
        }

        internal Component Attach(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.owner = this;
            components.Add(component);
            if (inScene) Engine.sceneObjects.Add(component);
            return component;
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(Type type)
        {
            var component = Attach(type);
            if (inScene) Engine.Activate(this, component);
            return component;
        }

        public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }
        public Component GetComponent(Type type) { return components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c)); }
        public T[] GetComponents<T>() { return components.Where(c => !c.destroyed).OfType<T>().ToArray(); }
        public T GetComponentInChildren<T>(bool includeInactive = false) { return GetComponentsInChildren<T>(includeInactive).FirstOrDefault(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }
        static void Collect<T>(Transform node, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !node.gameObject.activeInHierarchy) return;
            found.AddRange(node.gameObject.GetComponents<T>());
            for (int i = 0; i < node.childCount; i++) Collect(node.GetChild(i), includeInactive, found);
        }
    }

    public class Component : Object
    {
        internal GameObject owner;
        internal bool awoken, enabledCalled, started;
        public GameObject gameObject { get { return owner; } }
        public Transform transform { get { return owner.transform; } }
        public string tag { get { return owner.tag; } set { owner.tag = value; } }
        public T GetComponent<T>() { return owner.GetComponent<T>(); }
        public Component GetComponent(Type type) { return owner.GetComponent(type); }
        public T[] GetComponents<T>() { return owner.GetComponents<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive = false) { return owner.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return owner.GetComponentsInChildren<T>(includeInactive); }
    }

    public class Behaviour : Component
    {
        [SerializeField] bool m_Enabled = true;
        public bool enabled
        {
            get { return m_Enabled; }
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (owner != null && owner.inScene) Engine.Activate(owner, this);
            }
        }
        public bool isActiveAndEnabled { get { return !destroyed && m_Enabled && owner.activeInHierarchy; } }
    }

    public class MonoBehaviour : Behaviour
    {
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();

        public Coroutine StartCoroutine(System.Collections.IEnumerator routine)
        {
            // This stub starts the coroutine even when the GameObject is inactive, unlike Unity,
            // which logs an error and starts nothing.
            var coroutine = new Coroutine(this, routine);
            coroutines.Add(coroutine);
            coroutine.Advance();
            return coroutine;
        }
        public void StopAllCoroutines() { foreach (var c in coroutines) c.done = true; coroutines.Clear(); }
    }

    public static class Application
    {
        /// <summary>
        /// Always true in this stub; Unity returns false in the editor outside Play mode.
        /// </summary>
        public static bool isPlaying { get { return true; } }
    }

    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine("[Info   : Unity Log] " + message); }
        public static void LogWarning(object message) { Console.WriteLine("[Warning: Unity Log] " + message); }
        public static void LogError(object message) { Console.WriteLine("[Error  : Unity Log] " + message); }
        public static void LogException(Exception exception) { LogError(exception); }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static double timeAsDouble { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
        public static float timeScale { get; set; } = 1f;
    }

    public static class Random
    {
        static System.Random source = new System.Random();
        public static void InitState(int seed) { source = new System.Random(seed); }
        public static int Range(int min, int max) { return max <= min ? min : source.Next(min, max); }
        /// <summary>
        /// The result stays below max here, and value below 1, unlike Unity, whose float Range and
        /// value may also return the upper bound.
        /// </summary>
        public static float Range(float min, float max) { return min + (float)source.NextDouble() * (max - min); }
        public static float value { get { return (float)source.NextDouble(); } }
    }
}

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only the constructor runs in this stub, unlike Unity, which also calls Awake and
        /// OnEnable on the new instance.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject { return (T)Activator.CreateInstance(typeof(T), true); }
    }
}
