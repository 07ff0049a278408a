// Stand-in for UnityEngine (JsonUtility): plain replacement that serializes as Unity does, written on System.Text.Json.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace UnityEngine
{
    /// <summary>Unity's rules: public or [SerializeField] instance fields through the class hierarchy (not
    /// [NonSerialized], readonly or const), nested [Serializable] classes/structs, List/arrays, enums as ints;
    /// UnityEngine structs (Vector3, Color...) by their fields; UnityEngine.Object references as {"instanceID":0}
    /// (when reading, a string in their place is loaded as a Resources path).</summary>
    public static class JsonUtility
    {
        const int MaxDepth = 10;
        static readonly ConcurrentDictionary<Type, FieldInfo[]> fieldCache = new();

        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            using var stream = new MemoryStream();
            using (var w = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = prettyPrint, IndentSize = 4, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping, SkipValidation = true }))
                WriteObject(w, obj, obj.GetType(), 0);
            return System.Text.Encoding.UTF8.GetString(stream.ToArray());
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        public static object FromJson(string json, Type type)
        {
            if (type == null) throw new ArgumentNullException(nameof(type));
            if (typeof(Object).IsAssignableFrom(type))
                throw new ArgumentException($"Cannot deserialize JSON to new instances of type '{type.Name}.'");
            if (string.IsNullOrEmpty(json)) return null;
            JsonObject root = Parse(json);
            object target = Create(type);
            Populate(root, target, type, 0);
            return target;
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (objectToOverwrite == null) throw new ArgumentNullException(nameof(objectToOverwrite));
            if (string.IsNullOrEmpty(json)) return;
            Populate(Parse(json), objectToOverwrite, objectToOverwrite.GetType(), 0);
        }

        static JsonObject Parse(string json)
        {
            JsonNode node;
            try { node = JsonNode.Parse(json, null, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip }); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
            return node as JsonObject ?? throw new ArgumentException("JSON must represent an object type.");
        }

        static object Create(Type type)
        {
            if (type.IsValueType) return Activator.CreateInstance(type);
            if (type == typeof(string)) return "";
            return type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(type, true) : RuntimeHelpers.GetUninitializedObject(type);
        }

        // ---- which fields and types Unity serializes ----

        static bool IsStandInType(Type t) => t.Namespace != null &&
            (t.Namespace == "UnityEngine" || t.Namespace.StartsWith("UnityEngine.") || t.Namespace == "TMPro" || t.Namespace.StartsWith("Unity."));

        static FieldInfo[] Fields(Type type) => fieldCache.GetOrAdd(type, t =>
        {
            var chain = new List<Type>();
            for (Type c = t; c != null && c != typeof(object) && c != typeof(ValueType); c = c.BaseType)
            {
                if (typeof(Object).IsAssignableFrom(c) && IsStandInType(c)) break; // the stand-in's own bookkeeping
                chain.Insert(0, c);
            }
            var list = new List<FieldInfo>();
            bool unityStruct = t.IsValueType && IsStandInType(t);
            foreach (Type c in chain)
                foreach (FieldInfo f in c.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsNotSerialized || f.IsDefined(typeof(NonSerializedAttribute))) continue;
                    if (!f.IsPublic && (unityStruct || !f.IsDefined(typeof(SerializeField)))) continue;
                    if (Supported(f.FieldType, 0)) list.Add(f);
                }
            return list.ToArray();
        });

        // Unity's structs whose values are properties in the stand-in (written under these names).
        static readonly Dictionary<string, string[]> structProperties = new()
        {
            ["Rect"] = new[] { "x", "y", "width", "height" },
            ["Bounds"] = new[] { "m_Center:center", "m_Extent:extents" }, ["LayerMask"] = new[] { "m_Bits:value" },
        };

        static readonly ConcurrentDictionary<Type, List<(string name, PropertyInfo prop)>> propCache = new();
        static List<(string name, PropertyInfo prop)> StructProps(Type type) => propCache.GetOrAdd(type, t =>
        {
            if (!t.IsValueType || !IsStandInType(t) || !structProperties.TryGetValue(t.Name, out var names)) return null;
            var list = new List<(string, PropertyInfo)>();
            foreach (string n in names)
            {
                string[] parts = n.Split(':');
                PropertyInfo p = t.GetProperty(parts[^1], BindingFlags.Instance | BindingFlags.Public);
                if (p != null && p.CanRead && p.CanWrite) list.Add((parts[0], p));
            }
            return list.Count == names.Length ? list : null;
        });

        static Type ElementType(Type t)
        {
            if (t.IsArray) return t.GetArrayRank() == 1 ? t.GetElementType() : null;
            return t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) ? t.GetGenericArguments()[0] : null;
        }

        static bool IsLeaf(Type t) => t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal);

        static bool Supported(Type t, int depth)
        {
            if (IsLeaf(t) || typeof(Object).IsAssignableFrom(t)) return true;
            Type e = ElementType(t);
            if (e != null) return depth == 0 && ElementType(e) == null && Supported(e, 1);
            if (t.IsAbstract || t.IsInterface || typeof(Delegate).IsAssignableFrom(t) || t.IsPointer) return false;
            if (t.IsValueType && IsStandInType(t)) return true;
            if (t.Namespace != null && (t.Namespace == "System" || t.Namespace.StartsWith("System."))) return false;
            return t.IsDefined(typeof(SerializableAttribute), false) && !(t.IsGenericType && typeof(IEnumerable).IsAssignableFrom(t));
        }

        // ---- writing ----

        static void WriteObject(Utf8JsonWriter w, object obj, Type type, int depth)
        {
            w.WriteStartObject();
            var props = StructProps(type);
            if (props != null)
                foreach (var (name, p) in props) { w.WritePropertyName(name); WriteValue(w, p.GetValue(obj), p.PropertyType, depth + 1); }
            else
                foreach (FieldInfo f in Fields(type))
                {
                    Type ft = f.FieldType;
                    bool nested = !IsLeaf(ft) && !typeof(Object).IsAssignableFrom(ft);
                    if (nested && depth >= MaxDepth) continue;
                    w.WritePropertyName(f.Name);
                    WriteValue(w, f.GetValue(obj), ft, depth + 1);
                }
            w.WriteEndObject();
        }

        static void WriteValue(Utf8JsonWriter w, object v, Type t, int depth)
        {
            // Every reference is written as an instanceID of 0, whether null or not, where Unity
            // writes the referenced object's real instance ID.
            if (typeof(Object).IsAssignableFrom(t)) { w.WriteStartObject(); w.WriteNumber("instanceID", 0); w.WriteEndObject(); return; }
            if (t == typeof(string)) { w.WriteStringValue((string)v ?? ""); return; }
            if (t == typeof(bool)) { w.WriteBooleanValue((bool)v); return; }
            if (t.IsEnum) { w.WriteNumberValue(Convert.ToInt64(v, CultureInfo.InvariantCulture)); return; }
            if (t == typeof(float) || t == typeof(double))
            {
                double d = Convert.ToDouble(v, CultureInfo.InvariantCulture);
                if (!double.IsFinite(d)) w.WriteStringValue(d.ToString(CultureInfo.InvariantCulture));
                else if (t == typeof(float)) w.WriteNumberValue((float)v); else w.WriteNumberValue(d);
                return;
            }
            if (t == typeof(char)) { w.WriteNumberValue((char)v); return; }
            if (t == typeof(ulong)) { w.WriteNumberValue((ulong)v); return; }
            if (t.IsPrimitive || t == typeof(decimal)) { w.WriteNumberValue(Convert.ToDecimal(v, CultureInfo.InvariantCulture)); return; }
            Type e = ElementType(t);
            if (e != null)
            {
                w.WriteStartArray();
                if (v is IList list) foreach (object item in list) WriteValue(w, item, e, depth);
                w.WriteEndArray();
                return;
            }
            WriteObject(w, v ?? Create(t), t, depth);
        }

        // ---- reading ----

        static void Populate(JsonObject json, object target, Type type, int depth)
        {
            var props = StructProps(type);
            if (props != null)
            {
                foreach (var (name, p) in props)
                    if (json.TryGetPropertyValue(name, out JsonNode n) && n != null)
                    {
                        object value = Read(n, p.PropertyType, p.GetValue(target), depth + 1, out bool ok);
                        if (ok) p.SetValue(target, value);
                    }
                return;
            }
            foreach (FieldInfo f in Fields(type))
            {
                if (!json.TryGetPropertyValue(f.Name, out JsonNode n) || n == null) continue;
                object value = Read(n, f.FieldType, f.GetValue(target), depth + 1, out bool ok);
                if (ok) f.SetValue(target, value);
            }
        }

        static object Read(JsonNode n, Type t, object existing, int depth, out bool ok)
        {
            ok = false;
            if (typeof(Object).IsAssignableFrom(t))
            {
                // Stand-in extension for data files: a string names a Resources path ({"instanceID":..} is skipped as in Unity).
                if (n is not JsonValue rv || !rv.TryGetValue(out string resourcePath)) return null;
                ok = true;
                return Resources.Load(resourcePath, t);
            }
            if (IsLeaf(t))
            {
                if (n is not JsonValue jv) return null;
                JsonElement el = jv.GetValue<JsonElement>();
                try
                {
                    object r;
                    if (t == typeof(string)) r = el.ValueKind == JsonValueKind.String ? el.GetString() : el.GetRawText();
                    else if (t == typeof(bool)) r = el.ValueKind == JsonValueKind.True || el.ValueKind == JsonValueKind.False ? el.GetBoolean()
                        : el.ValueKind == JsonValueKind.Number ? el.GetDouble() != 0 : bool.Parse(el.GetString());
                    else
                    {
                        Type nt = t.IsEnum ? Enum.GetUnderlyingType(t) : t;
                        string text = el.ValueKind == JsonValueKind.String ? el.GetString() : el.GetRawText();
                        if (el.ValueKind == JsonValueKind.True || el.ValueKind == JsonValueKind.False) text = el.GetBoolean() ? "1" : "0";
                        if (t.IsEnum && el.ValueKind == JsonValueKind.String && !double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                            r = Enum.Parse(t, text, true);
                        else if (nt == typeof(float) || nt == typeof(double) || nt == typeof(decimal))
                            r = Convert.ChangeType(double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture), nt, CultureInfo.InvariantCulture);
                        else if (nt == typeof(char)) r = (char)ushort.Parse(text, CultureInfo.InvariantCulture);
                        else
                        {
                            r = decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out decimal dec)
                                ? Convert.ChangeType(decimal.Truncate(dec), nt, CultureInfo.InvariantCulture)
                                : Convert.ChangeType(double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture), nt, CultureInfo.InvariantCulture);
                            if (t.IsEnum) r = Enum.ToObject(t, r);
                        }
                    }
                    ok = true;
                    return r;
                }
                catch (Exception e) when (e is FormatException || e is OverflowException || e is InvalidOperationException || e is ArgumentException) { return null; }
            }
            Type e2 = ElementType(t);
            if (e2 != null)
            {
                if (n is not JsonArray arr) return null;
                IList list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(e2));
                foreach (JsonNode item in arr)
                {
                    object v = item == null ? null : Read(item, e2, null, depth, out bool itemOk);
                    list.Add(v ?? (e2.IsValueType ? Activator.CreateInstance(e2) : IsLeaf(e2) || typeof(Object).IsAssignableFrom(e2) ? null : Create(e2)));
                }
                ok = true;
                if (!t.IsArray) return list;
                Array a = Array.CreateInstance(e2, list.Count);
                list.CopyTo(a, 0);
                return a;
            }
            if (n is not JsonObject obj || depth > MaxDepth) return null;
            object target = existing ?? Create(t);
            Populate(obj, target, t, depth);
            ok = true;
            return target;
        }
    }
}
