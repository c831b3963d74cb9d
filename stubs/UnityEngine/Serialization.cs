// Stand-in for Unity's serialization (Unity can't be had here): the fields Unity keeps (public or [SerializeField], not
// [NonSerialized] or readonly, of a serializable type), used by Instantiate and JsonUtility. JSON text goes through Newtonsoft.Json.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    internal static class Serializer
    {
        static readonly Dictionary<Type, FieldInfo[]> fields = new Dictionary<Type, FieldInfo[]>();

        internal static FieldInfo[] Fields(Type type)
        {
            if (fields.TryGetValue(type, out var found)) return found;
            var list = new List<FieldInfo>();
            for (var t = type; t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
                foreach (var field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!field.IsInitOnly && !field.IsNotSerialized && (field.IsPublic || field.IsDefined(typeof(SerializeField)))
                        && Serializable(field.FieldType)) list.Add(field);
            return fields[type] = list.ToArray();
        }

        static Type Element(Type type)
        {
            if (type.IsArray) return type.GetElementType();
            return type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>) ? type.GetGenericArguments()[0] : null;
        }

        internal static bool Serializable(Type type, bool nested = false)
        {
            var element = Element(type);
            if (element != null) return !nested && Serializable(element, true);
            return type.IsPrimitive || type.IsEnum || type == typeof(string) || typeof(Object).IsAssignableFrom(type)
                || type.IsValueType && type.Namespace == "UnityEngine"
                || type.IsDefined(typeof(SerializableAttribute), false) && !type.IsAbstract && !type.IsGenericTypeDefinition
                    && Nullable.GetUnderlyingType(type) == null;
        }

        static object New(Type type)
        {
            return type.IsValueType ? Activator.CreateInstance(type) : Activator.CreateInstance(type, true);
        }

        internal static object Copy(object value, Type type, Func<Object, Object> remap)
        {
            // A null field of a serializable class stays null in the copy here, while Unity's
            // serializer gives it a new default instance.
            if (value == null) return null;
            if (typeof(Object).IsAssignableFrom(type)) return remap((Object)value);
            if (type.IsPrimitive || type.IsEnum || type == typeof(string)) return value;
            var element = Element(type);
            if (type.IsArray)
            {
                var source = (Array)value;
                var copy = Array.CreateInstance(element, source.Length);
                for (int i = 0; i < source.Length; i++) copy.SetValue(Copy(source.GetValue(i), element, remap), i);
                return copy;
            }
            if (element != null)
            {
                var copy = (IList)New(type);
                foreach (var item in (IList)value) copy.Add(Copy(item, element, remap));
                return copy;
            }
            var result = New(type);
            CopyFields(value, result, remap);
            return result;
        }

        internal static void CopyFields(object source, object target, Func<Object, Object> remap)
        {
            foreach (var field in Fields(source.GetType()))
                field.SetValue(target, Copy(field.GetValue(source), field.FieldType, remap));
        }

        // Copies a GameObject tree without running any script; references into the tree point at the copies.
        internal static Dictionary<Object, Object> CloneTree(GameObject source)
        {
            var map = new Dictionary<Object, Object>();
            var pairs = new List<(Component, Component)>();
            void Build(GameObject original, Transform parent)
            {
                var copy = new GameObject(original.name, true) { layer = original.layer, tag = original.tag };
                copy.SetActiveSilently(original.activeSelf);
                map[original] = copy;
                if (parent != null) copy.transform.AttachTo(parent);
                foreach (var component in original.components)
                {
                    var twin = component is Transform ? copy.transform : copy.Attach(component.GetType());
                    map[component] = twin;
                    pairs.Add((component, twin));
                }
                for (int i = 0; i < original.transform.childCount; i++) Build(original.transform.GetChild(i).gameObject, copy.transform);
            }
            Build(source, null);
            Object Remap(Object value) { return value != null && map.TryGetValue(value, out var copy) ? copy : value; }
            foreach (var (original, copy) in pairs) CopyFields(original, copy, Remap);
            return map;
        }

        internal static JToken ToJson(object value, Type type)
        {
            if (value == null) return JValue.CreateNull();
            if (typeof(Object).IsAssignableFrom(type)) return new JObject { ["instanceID"] = ((Object)value) ? ((Object)value).GetInstanceID() : 0 };
            if (type.IsEnum) return new JValue(Convert.ToInt64(value));
            if (type.IsPrimitive || type == typeof(string)) return new JValue(value);
            var element = Element(type);
            if (element != null) return new JArray(((IEnumerable)value).Cast<object>().Select(item => ToJson(item, element)));
            var result = new JObject();
            foreach (var field in Fields(type)) result[field.Name] = ToJson(field.GetValue(value), field.FieldType);
            return result;
        }

        internal static object FromJson(JToken token, Type type, object existing = null)
        {
            if (token == null || token.Type == JTokenType.Null) return typeof(Object).IsAssignableFrom(type) ? null : existing;
            if (typeof(Object).IsAssignableFrom(type)) return Object.FindById((int)token["instanceID"]);
            if (type.IsEnum) return Enum.ToObject(type, (long)token);
            if (type.IsPrimitive || type == typeof(string)) return token.ToObject(type);
            var element = Element(type);
            if (type.IsArray)
            {
                var items = ((JArray)token).Select(item => FromJson(item, element)).ToArray();
                var array = Array.CreateInstance(element, items.Length);
                for (int i = 0; i < items.Length; i++) array.SetValue(items[i], i);
                return array;
            }
            if (element != null)
            {
                var list = (IList)New(type);
                foreach (var item in (JArray)token) list.Add(FromJson(item, element));
                return list;
            }
            var result = existing ?? New(type);
            foreach (var field in Fields(type))
                if (token[field.Name] != null) field.SetValue(result, FromJson(token[field.Name], field.FieldType, field.GetValue(result)));
            return result;
        }
    }

    public static class JsonUtility
    {
        public static string ToJson(object value) { return value == null ? "" : Serializer.ToJson(value, value.GetType()).ToString(Newtonsoft.Json.Formatting.None); }
        /// <summary>
        /// Malformed JSON throws Newtonsoft's reader exception here, while Unity throws
        /// ArgumentException.
        /// </summary>
        public static T FromJson<T>(string json) { return (T)Serializer.FromJson(JToken.Parse(json), typeof(T)); }
        public static void FromJsonOverwrite(string json, object target) { Serializer.FromJson(JToken.Parse(json), target.GetType(), target); }
    }
}
