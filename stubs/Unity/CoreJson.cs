// Stand-in of the Unity engine (plain, no renderer): JsonUtility (Unity's field rules, System.Text.Json underneath) and PlayerPrefs (a JSON file).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    public static class JsonUtility
    {
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var t = obj.GetType();
            if (t.IsPrimitive || t == typeof(string) || t.IsArray || t.IsEnum
                || (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)))
                return "{}";
            using var ms = new MemoryStream();
            using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions
            {
                Indented = prettyPrint,
                IndentSize = 4,
                Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            }))
            {
                WriteObject(w, obj, t, 0);
            }
            return Encoding.UTF8.GetString(ms.ToArray());
        }

        static FieldInfo[] Fields(Type t)
        {
            if (SerializationRules.IsEngineType(t) && t.IsValueType)
                return t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            return SerializationRules.UserFields(t);
        }

        static void WriteObject(Utf8JsonWriter w, object obj, Type t, int depth)
        {
            w.WriteStartObject();
            if (depth < 10)
            {
                foreach (var fi in Fields(t))
                {
                    if (typeof(Object).IsAssignableFrom(fi.FieldType)) continue; // Object references are not written
                    var v = fi.GetValue(obj);
                    // Lists and arrays of Object are dropped as well, so no Object reference
                    // appears in the output of this stub; Unity writes each referenced object as
                    // its instance ID.
                    if (IsObjectList(fi.FieldType)) continue;
                    w.WritePropertyName(fi.Name);
                    WriteValue(w, v, fi.FieldType, depth + 1);
                }
            }
            w.WriteEndObject();
        }

        static bool IsObjectList(Type t)
        {
            Type e = t.IsArray ? t.GetElementType() : (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) ? t.GetGenericArguments()[0] : null);
            return e != null && typeof(Object).IsAssignableFrom(e);
        }

        static void WriteValue(Utf8JsonWriter w, object v, Type t, int depth)
        {
            if (t.IsEnum)
            {
                w.WriteNumberValue(Convert.ToInt64(v ?? 0));
                return;
            }
            switch (Type.GetTypeCode(t))
            {
                case TypeCode.Boolean: w.WriteBooleanValue((bool)v); return;
                case TypeCode.Char: w.WriteNumberValue((int)(char)v); return;
                case TypeCode.SByte: w.WriteNumberValue((sbyte)v); return;
                case TypeCode.Byte: w.WriteNumberValue((byte)v); return;
                case TypeCode.Int16: w.WriteNumberValue((short)v); return;
                case TypeCode.UInt16: w.WriteNumberValue((ushort)v); return;
                case TypeCode.Int32: w.WriteNumberValue((int)v); return;
                case TypeCode.UInt32: w.WriteNumberValue((uint)v); return;
                case TypeCode.Int64: w.WriteNumberValue((long)v); return;
                case TypeCode.UInt64: w.WriteNumberValue((ulong)v); return;
                case TypeCode.Single:
                {
                    float f = (float)v;
                    if (float.IsNaN(f) || float.IsInfinity(f)) w.WriteRawValue(float.IsNaN(f) ? "NaN" : (f > 0 ? "Infinity" : "-Infinity"), true);
                    else w.WriteNumberValue(f);
                    return;
                }
                case TypeCode.Double:
                {
                    double d = (double)v;
                    if (double.IsNaN(d) || double.IsInfinity(d)) w.WriteRawValue(double.IsNaN(d) ? "NaN" : (d > 0 ? "Infinity" : "-Infinity"), true);
                    else w.WriteNumberValue(d);
                    return;
                }
                case TypeCode.Decimal: w.WriteNumberValue((decimal)v); return;
                case TypeCode.String: w.WriteStringValue((string)v ?? ""); return;
            }
            if (t.IsArray || (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)))
            {
                var et = t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
                w.WriteStartArray();
                if (v is IEnumerable e)
                    foreach (var item in e) WriteValue(w, item ?? DefaultOf(et), et, depth + 1);
                w.WriteEndArray();
                return;
            }
            if (v == null) v = DefaultOf(t);
            if (v == null)
            {
                w.WriteStartObject();
                w.WriteEndObject();
                return;
            }
            WriteObject(w, v, v.GetType(), depth);
        }

        static object DefaultOf(Type t)
        {
            if (t == typeof(string)) return "";
            if (t.IsValueType) return Activator.CreateInstance(t);
            if (t.IsAbstract || t.IsInterface) return null;
            try { return Activator.CreateInstance(t, true); } catch (Exception) { return null; }
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            if (type == null) throw new ArgumentNullException(nameof(type));
            if (typeof(MonoBehaviour).IsAssignableFrom(type) || typeof(ScriptableObject).IsAssignableFrom(type))
                throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            object obj = type.IsValueType ? Activator.CreateInstance(type) : Activator.CreateInstance(type, true);
            return Overwrite(json, obj, type);
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (objectToOverwrite == null) throw new ArgumentNullException(nameof(objectToOverwrite));
            if (string.IsNullOrEmpty(json)) return;
            Overwrite(json, objectToOverwrite, objectToOverwrite.GetType());
        }

        static object Overwrite(string json, object obj, Type type)
        {
            JsonDocument doc;
            try
            {
                doc = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
            }
            catch (JsonException e)
            {
                throw new ArgumentException("JSON parse error: " + e.Message);
            }
            using (doc)
            {
                if (doc.RootElement.ValueKind != JsonValueKind.Object)
                    throw new ArgumentException("JSON must represent an object type.");
                ReadInto(doc.RootElement, obj, type, 0);
            }
            return obj;
        }

        static void ReadInto(JsonElement el, object obj, Type type, int depth)
        {
            if (depth > 10) return;
            foreach (var fi in Fields(type))
            {
                if (!el.TryGetProperty(fi.Name, out var v)) continue;
                if (typeof(Object).IsAssignableFrom(fi.FieldType) || IsObjectList(fi.FieldType)) continue;
                var current = fi.GetValue(obj);
                if (TryRead(v, fi.FieldType, current, depth, out var result)) fi.SetValue(obj, result);
            }
        }

        static bool TryRead(JsonElement v, Type t, object current, int depth, out object result)
        {
            result = null;
            try
            {
                if (t.IsEnum)
                {
                    if (v.ValueKind == JsonValueKind.Number) { result = Enum.ToObject(t, v.GetInt64()); return true; }
                    if (v.ValueKind == JsonValueKind.String && Enum.TryParse(t, v.GetString(), out var ev)) { result = ev; return true; }
                    return false;
                }
                switch (Type.GetTypeCode(t))
                {
                    case TypeCode.Boolean:
                        if (v.ValueKind == JsonValueKind.True || v.ValueKind == JsonValueKind.False) { result = v.GetBoolean(); return true; }
                        if (v.ValueKind == JsonValueKind.Number) { result = v.GetDouble() != 0; return true; }
                        return false;
                    case TypeCode.String:
                        if (v.ValueKind == JsonValueKind.String) { result = v.GetString(); return true; }
                        if (v.ValueKind == JsonValueKind.Null) { result = ""; return true; }
                        if (v.ValueKind == JsonValueKind.Number) { result = v.GetRawText(); return true; }
                        return false;
                    case TypeCode.Char:
                    case TypeCode.SByte:
                    case TypeCode.Byte:
                    case TypeCode.Int16:
                    case TypeCode.UInt16:
                    case TypeCode.Int32:
                    case TypeCode.UInt32:
                    case TypeCode.Int64:
                    case TypeCode.UInt64:
                    case TypeCode.Single:
                    case TypeCode.Double:
                    case TypeCode.Decimal:
                    {
                        double d;
                        if (v.ValueKind == JsonValueKind.Number) d = v.GetDouble();
                        else if (v.ValueKind == JsonValueKind.String && double.TryParse(v.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out d)) { }
                        else if (v.ValueKind == JsonValueKind.True || v.ValueKind == JsonValueKind.False) d = v.GetBoolean() ? 1 : 0;
                        else return false;
                        TypeCode tc = Type.GetTypeCode(t);
                        if (tc == TypeCode.Single) result = (float)d;
                        else if (tc == TypeCode.Double) result = d;
                        else if (tc == TypeCode.Decimal) result = (decimal)d;
                        else if (tc == TypeCode.Int64 && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var l)) result = l;
                        else if (tc == TypeCode.UInt64 && v.ValueKind == JsonValueKind.Number && v.TryGetUInt64(out var ul)) result = ul;
                        else result = Convert.ChangeType(Math.Truncate(d), t, CultureInfo.InvariantCulture);
                        return true;
                    }
                }
                if (t.IsArray || (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)))
                {
                    if (v.ValueKind != JsonValueKind.Array) return false;
                    var et = t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
                    var items = new List<object>();
                    foreach (var item in v.EnumerateArray())
                    {
                        object fresh = DefaultOf(et);
                        if (TryRead(item, et, fresh, depth + 1, out var r)) items.Add(r);
                        else items.Add(fresh);
                    }
                    if (t.IsArray)
                    {
                        var arr = Array.CreateInstance(et, items.Count);
                        for (int i = 0; i < items.Count; i++) arr.SetValue(items[i], i);
                        result = arr;
                    }
                    else
                    {
                        var list = (IList)Activator.CreateInstance(t);
                        foreach (var i in items) list.Add(i);
                        result = list;
                    }
                    return true;
                }
                if (v.ValueKind != JsonValueKind.Object) return false;
                object target = current ?? DefaultOf(t);
                if (target == null) return false;
                if (t.IsValueType) target = RuntimeBox(target);
                ReadInto(v, target, target.GetType(), depth + 1);
                result = target;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        static object RuntimeBox(object boxedStruct)
        {
            // A fresh box, so filling it does not touch the original value.
            var t = boxedStruct.GetType();
            var copy = Activator.CreateInstance(t);
            foreach (var fi in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                fi.SetValue(copy, fi.GetValue(boxedStruct));
            return copy;
        }
    }

    public static class PlayerPrefs
    {
        /// <summary>
        /// Prefs live in a JSON file under persistentDataPath in this stub; Unity keeps them in a
        /// platform store, such as the registry on Windows or a plist on macOS.
        /// </summary>
        const string FileName = "PlayerPrefs.json";
        static Dictionary<string, object> s_Values;
        static bool s_Dirty;

        static string FilePath => Path.Combine(Application.persistentDataPath, FileName);

        static Dictionary<string, object> Values
        {
            get
            {
                if (s_Values != null) return s_Values;
                s_Values = new Dictionary<string, object>(StringComparer.Ordinal);
                try
                {
                    if (File.Exists(FilePath))
                    {
                        using var doc = JsonDocument.Parse(File.ReadAllText(FilePath));
                        foreach (var p in doc.RootElement.EnumerateObject())
                        {
                            if (p.Value.ValueKind != JsonValueKind.Object || !p.Value.TryGetProperty("t", out var t) || !p.Value.TryGetProperty("v", out var v)) continue;
                            switch (t.GetString())
                            {
                                case "i": s_Values[p.Name] = v.GetInt32(); break;
                                case "f": s_Values[p.Name] = v.GetSingle(); break;
                                case "s": s_Values[p.Name] = v.GetString() ?? ""; break;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Debug.LogWarning("PlayerPrefs: could not read " + FilePath + ": " + e.Message);
                }
                return s_Values;
            }
        }

        public static void SetString(string key, string value) { Values[key] = value ?? ""; s_Dirty = true; }

        public static string GetString(string key, string defaultValue) => Values.TryGetValue(key, out var v) && v is string s ? s : defaultValue;

        public static void Save()
        {
            if (s_Values == null || !s_Dirty) return;
            try
            {
                Directory.CreateDirectory(Application.persistentDataPath);
                using var ms = new MemoryStream();
                using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions { Indented = true }))
                {
                    w.WriteStartObject();
                    foreach (var kv in s_Values)
                    {
                        w.WritePropertyName(kv.Key);
                        w.WriteStartObject();
                        switch (kv.Value)
                        {
                            case int i: w.WriteString("t", "i"); w.WriteNumber("v", i); break;
                            case float f: w.WriteString("t", "f"); w.WriteNumber("v", f); break;
                            default: w.WriteString("t", "s"); w.WriteString("v", (string)kv.Value); break;
                        }
                        w.WriteEndObject();
                    }
                    w.WriteEndObject();
                }
                File.WriteAllBytes(FilePath, ms.ToArray());
                s_Dirty = false;
            }
            catch (Exception e)
            {
                Debug.LogWarning("PlayerPrefs: could not write " + FilePath + ": " + e.Message);
            }
        }

        /// <summary>Drops the in-memory cache (unsaved changes are lost, as after a crash); the file is read again on next use.</summary>
        internal static void ResetState()
        {
            s_Values = null;
            s_Dirty = false;
        }
    }
}
