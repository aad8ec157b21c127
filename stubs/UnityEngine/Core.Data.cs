// Stand-in for the Unity engine: PlayerPrefs (kept in a file under Application.persistentDataPath) and JsonUtility
// (Unity's rules: public and [SerializeField] instance fields that are not [NonSerialized] or readonly; primitives,
// strings, enums as numbers, [Serializable] classes and structs, the engine's value types, arrays and List<T> of those;
// everything else, properties and dictionaries included, is skipped).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        static Dictionary<string, object> values;
        static readonly object gate = new object();

        /// <summary>
        /// Unity keeps PlayerPrefs in a platform store, such as the registry on Windows or a plist
        /// on macOS; this stub keeps them as JSON in PlayerPrefs.json under
        /// Application.persistentDataPath, loads that file the first time any key is read or
        /// written, and starts with no keys if the file cannot be read.
        /// </summary>
        static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        static Dictionary<string, object> Values
        {
            get
            {
                if (values != null) return values;
                values = new Dictionary<string, object>();
                try
                {
                    if (File.Exists(FilePath))
                        using (var doc = JsonDocument.Parse(File.ReadAllText(FilePath)))
                            foreach (var p in doc.RootElement.EnumerateObject())
                            {
                                // Each entry is [kind, value]: "i" int, "f" float, "s" string.
                                var kind = p.Value[0].GetString();
                                var v = p.Value[1];
                                values[p.Name] = kind == "i" ? v.GetInt32() : kind == "f" ? (object)v.GetSingle() : v.GetString();
                            }
                }
                catch (Exception e) { Debug.LogWarning("PlayerPrefs: could not read " + FilePath + ": " + e.Message); }
                return values;
            }
        }

        static T Get<T>(string key, T defaultValue)
        {
            lock (gate) return Values.TryGetValue(key, out var v) && v is T t ? t : defaultValue;
        }

        static void Set(string key, object value)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));
            lock (gate) Values[key] = value;
        }

        public static int GetInt(string key) => Get(key, 0);
        public static int GetInt(string key, int defaultValue) => Get(key, defaultValue);
        public static float GetFloat(string key) => Get(key, 0f);
        public static float GetFloat(string key, float defaultValue) => Get(key, defaultValue);
        public static string GetString(string key) => Get(key, "");
        public static string GetString(string key, string defaultValue) => Get(key, defaultValue);
        public static void SetInt(string key, int value) => Set(key, value);
        public static void SetFloat(string key, float value) => Set(key, value);
        public static void SetString(string key, string value) => Set(key, value ?? "");

        public static bool HasKey(string key) { lock (gate) return key != null && Values.ContainsKey(key); }
        public static void DeleteKey(string key) { lock (gate) if (key != null) Values.Remove(key); }
        public static void DeleteAll() { lock (gate) Values.Clear(); }

        /// <summary>Writes every key to the file (through a temporary file, so a crash leaves the old one whole).</summary>
        public static void Save()
        {
            // The file is written only when Save is called. Unity also writes PlayerPrefs to disk
            // by itself when the application quits, which this class does not do.
            lock (gate)
            {
                var sb = new StringBuilder("{");
                bool first = true;
                foreach (var kv in Values)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    sb.Append('\n').Append(JsonUtility.Quote(kv.Key)).Append(":[");
                    switch (kv.Value)
                    {
                        case int i: sb.Append("\"i\",").Append(i.ToString(CultureInfo.InvariantCulture)); break;
                        case float f: sb.Append("\"f\",").Append(JsonUtility.Number(f)); break;
                        default: sb.Append("\"s\",").Append(JsonUtility.Quote((string)kv.Value)); break;
                    }
                    sb.Append(']');
                }
                sb.Append("\n}\n");
                try
                {
                    string tmp = FilePath + ".tmp";
                    File.WriteAllText(tmp, sb.ToString());
                    File.Move(tmp, FilePath, true);
                }
                catch (Exception e) { Debug.LogWarning("PlayerPrefs: could not write " + FilePath + ": " + e.Message); }
            }
        }
    }

    public static class JsonUtility
    {
        const int MaxDepth = 10;

        // ---- writing ---------------------------------------------------------------------------------------

        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            if (obj is Object uo && !uo) throw new ArgumentException("JsonUtility.ToJson: the object has been destroyed.");
            Type t = obj.GetType();
            if (!IsObjectType(t)) return "{}";
            var sb = new StringBuilder();
            WriteObject(sb, obj, prettyPrint, 0);
            return sb.ToString();
        }

        static bool IsObjectType(Type t) => !t.IsPrimitive && !t.IsEnum && t != typeof(string) && !t.IsArray && !IsList(t)
                                            && !typeof(Delegate).IsAssignableFrom(t);

        static void WriteObject(StringBuilder sb, object obj, bool pretty, int depth)
        {
            sb.Append('{');
            bool first = true;
            foreach (var f in Fields(obj.GetType()))
            {
                object v = f.GetValue(obj);
                if (depth >= MaxDepth && IsNested(f.FieldType)) continue;
                if (!first) sb.Append(',');
                first = false;
                NewLine(sb, pretty, depth + 1);
                sb.Append(Quote(f.Name)).Append(pretty ? ": " : ":");
                WriteValue(sb, v, f.FieldType, pretty, depth + 1);
            }
            if (!first) NewLine(sb, pretty, depth);
            sb.Append('}');
        }

        static bool IsNested(Type t) => !(t.IsPrimitive || t.IsEnum || t == typeof(string));

        static void WriteValue(StringBuilder sb, object v, Type type, bool pretty, int depth)
        {
            if (type == typeof(string)) { sb.Append(Quote((string)v ?? "")); return; }
            if (type == typeof(bool)) { sb.Append((bool)v ? "true" : "false"); return; }
            if (type == typeof(float)) { sb.Append(Number((float)v)); return; }
            if (type == typeof(double)) { sb.Append(Number((double)v)); return; }
            if (type == typeof(char)) { sb.Append(((int)(char)v).ToString(CultureInfo.InvariantCulture)); return; }
            if (type.IsEnum) { sb.Append(Convert.ToInt64(v, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture)); return; }
            if (type.IsPrimitive) { sb.Append(Convert.ToString(v, CultureInfo.InvariantCulture)); return; }
            if (typeof(Object).IsAssignableFrom(type))
            {
                var o = v as Object;
                sb.Append("{\"instanceID\":").Append(o ? o.GetInstanceID() : 0).Append('}');
                return;
            }
            Type element = ElementType(type);
            if (element != null)
            {
                sb.Append('[');
                var items = (IEnumerable)v;
                bool first = true;
                if (items != null)
                    foreach (var item in items)
                    {
                        if (!first) sb.Append(',');
                        first = false;
                        NewLine(sb, pretty, depth + 1);
                        WriteValue(sb, item, element, pretty, depth + 1);
                    }
                if (!first) NewLine(sb, pretty, depth);
                sb.Append(']');
                return;
            }
            // A null nested object is written as a fresh one, as Unity keeps no nulls for them.
            WriteObject(sb, v ?? New(type), pretty, depth);
        }

        static void NewLine(StringBuilder sb, bool pretty, int depth)
        {
            if (pretty) sb.Append('\n').Append(' ', depth * 4);
        }

        internal static string Number(double d)
        {
            string s = d.ToString("R", CultureInfo.InvariantCulture);
            if (double.IsFinite(d) && s.IndexOfAny(new[] { '.', 'E', 'e' }) < 0) s += ".0";
            return s;
        }

        internal static string Number(float f)
        {
            string s = f.ToString("R", CultureInfo.InvariantCulture);
            if (float.IsFinite(f) && s.IndexOfAny(new[] { '.', 'E', 'e' }) < 0) s += ".0";
            return s;
        }

        internal static string Quote(string s)
        {
            var sb = new StringBuilder(s.Length + 2);
            sb.Append('"');
            foreach (char c in s)
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            return sb.Append('"').ToString();
        }

        // ---- what is serialized ----------------------------------------------------------------------------

        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();

        static FieldInfo[] Fields(Type t)
        {
            lock (fieldCache)
            {
                if (fieldCache.TryGetValue(t, out var cached)) return cached;
                var chain = new List<Type>();
                for (Type c = t; c != null && c != typeof(object) && c != typeof(Object) && c != typeof(Component)
                     && c != typeof(Behaviour) && c != typeof(MonoBehaviour) && c != typeof(ScriptableObject) && c != typeof(ValueType); c = c.BaseType)
                    chain.Insert(0, c);
                var list = new List<FieldInfo>();
                foreach (var c in chain)
                    foreach (var f in c.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (f.IsInitOnly || f.IsNotSerialized || f.IsDefined(typeof(CompilerGeneratedAttribute), false)) continue;
                        if (!f.IsPublic && !f.IsDefined(typeof(SerializeField), false)) continue;
                        if (!Serializable(f.FieldType, true)) continue;
                        list.Add(f);
                    }
                return fieldCache[t] = list.ToArray();
            }
        }

        static bool Serializable(Type t, bool allowCollection)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string)) return t != typeof(IntPtr) && t != typeof(UIntPtr);
            if (typeof(Object).IsAssignableFrom(t)) return true;
            Type element = ElementType(t);
            if (element != null) return allowCollection && Serializable(element, false);
            if (t.IsAbstract || t.IsInterface || typeof(Delegate).IsAssignableFrom(t) || t.IsPointer) return false;
            if (t.IsGenericTypeDefinition) return false;
            if (t.IsValueType && t.Assembly == typeof(Object).Assembly) return true;
            return t.IsDefined(typeof(SerializableAttribute), false) && (t.Namespace == null || !t.Namespace.StartsWith("System"));
        }

        static bool IsList(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);

        static Type ElementType(Type t)
        {
            if (t.IsArray) return t.GetArrayRank() == 1 ? t.GetElementType() : null;
            return IsList(t) ? t.GetGenericArguments()[0] : null;
        }

        static object New(Type t)
        {
            if (t.IsValueType) return Activator.CreateInstance(t);
            return t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(t, true)
                : RuntimeHelpers.GetUninitializedObject(t);
        }

        // ---- reading ---------------------------------------------------------------------------------------

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            if (type == null) throw new ArgumentNullException(nameof(type));
            if (typeof(Object).IsAssignableFrom(type))
                throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            if (!IsObjectType(type) || type.IsAbstract || type.IsInterface)
                throw new ArgumentException("JSON must represent an object type.");
            object target = New(type);
            Fill(json, ref target);
            return target;
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (string.IsNullOrWhiteSpace(json)) return;
            if (objectToOverwrite == null) throw new ArgumentNullException(nameof(objectToOverwrite));
            if (objectToOverwrite.GetType().IsValueType) throw new ArgumentException("FromJsonOverwrite needs a class instance.");
            Fill(json, ref objectToOverwrite);
        }

        static void Fill(string json, ref object target)
        {
            JsonDocument doc;
            try { doc = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip }); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
            using (doc)
            {
                if (doc.RootElement.ValueKind != JsonValueKind.Object) throw new ArgumentException("JSON must represent an object type.");
                target = ReadObject(doc.RootElement, target, 0);
            }
        }

        static object ReadObject(JsonElement e, object target, int depth)
        {
            var fields = Fields(target.GetType());
            foreach (var p in e.EnumerateObject())
            {
                FieldInfo f = Array.Find(fields, x => x.Name == p.Name);
                if (f == null) continue;
                if (TryRead(p.Value, f.FieldType, f.GetValue(target), depth + 1, out object v)) f.SetValue(target, v);
            }
            return target;
        }

        static bool TryRead(JsonElement e, Type t, object current, int depth, out object value)
        {
            value = null;
            try
            {
                switch (e.ValueKind)
                {
                    case JsonValueKind.Null:
                        // null empties a string or a collection; a nested object keeps what it holds.
                        if (t.IsValueType) return false;
                        value = t == typeof(string) || ElementType(t) != null ? null : current;
                        return true;
                    case JsonValueKind.True:
                    case JsonValueKind.False:
                        if (t == typeof(bool)) { value = e.GetBoolean(); return true; }
                        if (t == typeof(string)) { value = e.GetBoolean() ? "true" : "false"; return true; }
                        if (t.IsPrimitive) { value = Convert.ChangeType(e.GetBoolean() ? 1 : 0, t, CultureInfo.InvariantCulture); return true; }
                        return false;
                    case JsonValueKind.Number:
                        return ReadNumber(e, t, out value);
                    case JsonValueKind.String:
                        if (t == typeof(string)) { value = e.GetString(); return true; }
                        if (t == typeof(char)) { var s = e.GetString(); value = s.Length > 0 ? s[0] : '\0'; return true; }
                        if (t.IsEnum && Enum.TryParse(t, e.GetString(), out object ev)) { value = ev; return true; }
                        if (t.IsPrimitive && double.TryParse(e.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
                        {
                            value = Convert.ChangeType(d, t, CultureInfo.InvariantCulture);
                            return true;
                        }
                        return false;
                    case JsonValueKind.Array:
                    {
                        Type element = ElementType(t);
                        if (element == null || depth > MaxDepth) return false;
                        var items = new List<object>();
                        foreach (var item in e.EnumerateArray())
                            items.Add(TryRead(item, element, null, depth + 1, out object iv) ? iv : Default(element));
                        if (t.IsArray)
                        {
                            var arr = Array.CreateInstance(element, items.Count);
                            for (int i = 0; i < items.Count; i++) arr.SetValue(items[i], i);
                            value = arr;
                        }
                        else
                        {
                            var list = (IList)Activator.CreateInstance(t);
                            foreach (var item in items) list.Add(item);
                            value = list;
                        }
                        return true;
                    }
                    case JsonValueKind.Object:
                    {
                        if (typeof(Object).IsAssignableFrom(t)) { value = current; return true; }
                        if (!IsObjectType(t) || t.IsAbstract || t.IsInterface || depth > MaxDepth) return false;
                        value = ReadObject(e, current ?? New(t), depth);
                        return true;
                    }
                }
            }
            catch (Exception x) when (x is FormatException || x is OverflowException || x is InvalidCastException) { }
            return false;
        }

        static bool ReadNumber(JsonElement e, Type t, out object value)
        {
            value = null;
            string raw = e.GetRawText();
            if (t == typeof(string)) { value = raw; return true; }
            if (t == typeof(float)) { value = (float)e.GetDouble(); return true; }
            if (t == typeof(double)) { value = e.GetDouble(); return true; }
            if (t == typeof(bool)) { value = e.GetDouble() != 0; return true; }
            if (t == typeof(decimal)) { value = e.GetDecimal(); return true; }
            Type target = t.IsEnum ? Enum.GetUnderlyingType(t) : t;
            if (!target.IsPrimitive) return false;
            object n;
            if (e.TryGetInt64(out long l)) n = l;
            else if (e.TryGetUInt64(out ulong ul)) n = ul;
            else n = Math.Truncate(e.GetDouble());
            n = target == typeof(char) ? (object)(char)Convert.ToUInt16(n, CultureInfo.InvariantCulture) : Convert.ChangeType(n, target, CultureInfo.InvariantCulture);
            value = t.IsEnum ? Enum.ToObject(t, n) : n;
            return true;
        }

        static object Default(Type t) => t.IsValueType ? Activator.CreateInstance(t) : null;
    }
}
