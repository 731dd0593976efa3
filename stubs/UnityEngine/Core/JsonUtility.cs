// Stand-in for the Unity engine (not Unity's code): JsonUtility with Unity's field mapping, over System.Text.Json.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace UnityEngine
{
    /// <summary>JSON of public and [SerializeField] fields of [Serializable] types.</summary>
    public static class JsonUtility
    {
        static readonly ConcurrentDictionary<Type, Dictionary<string, FieldInfo>> fieldCache = new ConcurrentDictionary<Type, Dictionary<string, FieldInfo>>();

        /// <summary>Creates a T from JSON (an object; unknown keys ignored, missing keys left at defaults).</summary>
        public static T FromJson<T>(string json) { return (T)FromJson(json, typeof(T)); }
        /// <summary>Creates an object of the given type from JSON.</summary>
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            // Unity throws an ArgumentException when the type derives from UnityEngine.Object,
            // such as a MonoBehaviour or ScriptableObject. This stub has no such check and builds
            // any type with Activator.
            object obj = Activator.CreateInstance(type, true);
            FromJsonOverwrite(json, obj);
            return obj;
        }
        /// <summary>Overwrites the fields of an existing object from JSON.</summary>
        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            JsonDocument doc;
            try
            {
                doc = JsonDocument.Parse(json);
            }
            catch (JsonException e)
            {
                throw new ArgumentException("JSON parse error: " + e.Message, e);
            }
            using (doc)
            {
                if (doc.RootElement.ValueKind != JsonValueKind.Object) throw new ArgumentException("JSON must represent an object type.");
                ReadInto(doc.RootElement, objectToOverwrite);
            }
        }
        /// <summary>Writes the object's serializable fields as JSON.</summary>
        public static string ToJson(object obj) { return ToJson(obj, false); }
        /// <summary>Writes the object's serializable fields as JSON, indented when prettyPrint.</summary>
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            using var ms = new MemoryStream();
            using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions { Indented = prettyPrint, IndentSize = 4, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
                WriteObject(w, obj);
            return Encoding.UTF8.GetString(ms.ToArray());
        }

        static Dictionary<string, FieldInfo> Fields(Type type)
        {
            return fieldCache.GetOrAdd(type, t =>
            {
                var chain = new List<Type>();
                for (Type b = t; b != null && b != typeof(object) && b != typeof(ValueType); b = b.BaseType) chain.Insert(0, b);
                var map = new Dictionary<string, FieldInfo>();
                // A field whose type derives from UnityEngine.Object fails Supported here, so it
                // is neither read nor written. Unity writes such a reference as an instanceID.
                foreach (Type b in chain)
                    foreach (var f in b.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (!f.IsNotSerialized && !f.IsInitOnly && (f.IsPublic || f.IsDefined(typeof(SerializeField), false)) && Supported(f.FieldType))
                            map[f.Name] = f;
                return map;
            });
        }

        static Type ElementType(Type t)
        {
            if (t.IsArray) return t.GetArrayRank() == 1 ? t.GetElementType() : null;
            return t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) ? t.GetGenericArguments()[0] : null;
        }

        /// <summary>A [Serializable] class or struct of the game, or an engine struct (Vector3, Color...).</summary>
        internal static bool IsComposite(Type t)
        {
            return !t.IsPrimitive && !t.IsEnum && !typeof(Object).IsAssignableFrom(t) && !typeof(Delegate).IsAssignableFrom(t)
                && !(t.Namespace ?? "").StartsWith("System", StringComparison.Ordinal)
                && ((t.Attributes & TypeAttributes.Serializable) != 0 || (t.IsValueType && t.Assembly == typeof(Object).Assembly));
        }

        static bool Supported(Type t)
        {
            Type e = ElementType(t);
            if (e != null) return ElementType(e) == null && Supported(e);
            return t.IsPrimitive || t.IsEnum || t == typeof(string) || IsComposite(t);
        }

        static void ReadInto(JsonElement e, object target)
        {
            var fields = Fields(target.GetType());
            foreach (var p in e.EnumerateObject())
                if (fields.TryGetValue(p.Name, out var f) && TryRead(p.Value, f.FieldType, f.GetValue(target), out object v))
                    f.SetValue(target, v);
        }

        static bool TryRead(JsonElement v, Type t, object existing, out object value)
        {
            value = null;
            JsonValueKind k = v.ValueKind;
            if (k == JsonValueKind.Null) return !t.IsValueType;
            if (t == typeof(string))
            {
                value = k == JsonValueKind.String ? v.GetString() : v.GetRawText();
                return true;
            }
            if (t == typeof(bool))
            {
                if (k == JsonValueKind.True || k == JsonValueKind.False) value = k == JsonValueKind.True;
                else if (k == JsonValueKind.Number) value = v.GetDouble() != 0;
                return value != null;
            }
            if (t.IsPrimitive || t.IsEnum)
            {
                if (k != JsonValueKind.Number) return false;
                Type n = t.IsEnum ? Enum.GetUnderlyingType(t) : t;
                object num = n == typeof(float) || n == typeof(double)
                    ? Convert.ChangeType(v.GetDouble(), n, CultureInfo.InvariantCulture)
                    : v.TryGetInt64(out long l) ? Convert.ChangeType(l, n, CultureInfo.InvariantCulture)
                    : n == typeof(ulong) && v.TryGetUInt64(out ulong ul) ? ul
                    : Convert.ChangeType(Math.Truncate(v.GetDouble()), n, CultureInfo.InvariantCulture);
                value = t.IsEnum ? Enum.ToObject(t, num) : num;
                return true;
            }
            Type et = ElementType(t);
            if (et != null)
            {
                if (k != JsonValueKind.Array) return false;
                var items = new List<object>();
                foreach (var item in v.EnumerateArray())
                    items.Add(TryRead(item, et, null, out object x) ? x : Default(et));
                if (t.IsArray)
                {
                    var arr = Array.CreateInstance(et, items.Count);
                    for (int i = 0; i < items.Count; i++) arr.SetValue(items[i], i);
                    value = arr;
                }
                else
                {
                    var list = (IList)Activator.CreateInstance(t);
                    foreach (var x in items) list.Add(x);
                    value = list;
                }
                return true;
            }
            if (k != JsonValueKind.Object) return false;
            value = existing ?? Activator.CreateInstance(t, true);
            ReadInto(v, value);
            return true;
        }

        static object Default(Type t) { return t.IsValueType ? Activator.CreateInstance(t) : null; }

        static void WriteObject(Utf8JsonWriter w, object obj)
        {
            w.WriteStartObject();
            foreach (var f in Fields(obj.GetType()).Values)
            {
                w.WritePropertyName(f.Name);
                WriteValue(w, f.GetValue(obj), f.FieldType);
            }
            w.WriteEndObject();
        }

        static void WriteValue(Utf8JsonWriter w, object v, Type t)
        {
            Type et = ElementType(t);
            if (t == typeof(string)) w.WriteStringValue((string)v ?? "");
            else if (t == typeof(bool)) w.WriteBooleanValue((bool)v);
            else if (t == typeof(float)) w.WriteNumberValue((float)v);
            else if (t == typeof(double)) w.WriteNumberValue((double)v);
            else if (t == typeof(ulong)) w.WriteNumberValue((ulong)v);
            else if (t.IsPrimitive || t.IsEnum) w.WriteNumberValue(Convert.ToInt64(v, CultureInfo.InvariantCulture));
            else if (et != null)
            {
                w.WriteStartArray();
                if (v != null) foreach (var x in (IEnumerable)v) WriteValue(w, x, et);
                w.WriteEndArray();
            }
            else WriteObject(w, v ?? Activator.CreateInstance(t, true));
        }
    }
}
