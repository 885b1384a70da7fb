// Stand-in for the Unity engine, written for this project (not Unity's code): PlayerPrefs kept in
// a plain text file under Application.persistentDataPath, and JsonUtility handed on to
// System.Text.Json (public fields of [Serializable] types, [NonSerialized] skipped, no properties).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace UnityEngine
{
    /// <summary>
    /// One line a key in prefs.txt: "type key=value", type being int, float or string; a string's
    /// backslashes and line breaks are written as \\ and \n.
    /// </summary>
    public static class PlayerPrefs
    {
        static readonly Dictionary<string, (string type, string value)> values = new Dictionary<string, (string, string)>();
        static string loadedFrom;

        static string FilePath => Path.Combine(Application.persistentDataPath, "prefs.txt");
        static void Load()
        {
            if (loadedFrom == FilePath) return;
            loadedFrom = FilePath; values.Clear();
            if (!File.Exists(loadedFrom)) return;
            foreach (var line in File.ReadAllLines(loadedFrom))
            {
                int space = line.IndexOf(' '), eq = line.IndexOf('=');
                if (space < 0 || eq < space) continue;
                values[line.Substring(space + 1, eq - space - 1)] = (line.Substring(0, space), Unescape(line.Substring(eq + 1)));
            }
        }
        static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r");
        static string Unescape(string s)
        {
            var b = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
                if (s[i] == '\\' && i + 1 < s.Length) { i++; b.Append(s[i] == 'n' ? '\n' : s[i] == 'r' ? '\r' : s[i]); }
                else b.Append(s[i]);
            return b.ToString();
        }
        static string Get(string key, string type) { Load(); return values.TryGetValue(key, out var v) && v.type == type ? v.value : null; }
        static void Set(string key, string type, string value) { Load(); values[key] = (type, value); }

        public static int GetInt(string key, int defaultValue) =>
            int.TryParse(Get(key, "int"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : defaultValue;
        public static float GetFloat(string key, float defaultValue) =>
            float.TryParse(Get(key, "float"), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : defaultValue;
        public static string GetString(string key, string defaultValue) => Get(key, "string") ?? defaultValue;
        public static void SetInt(string key, int value) => Set(key, "int", value.ToString(CultureInfo.InvariantCulture));
        public static void SetFloat(string key, float value) => Set(key, "float", value.ToString("R", CultureInfo.InvariantCulture));
        public static void SetString(string key, string value) => Set(key, "string", value ?? "");
        public static void Save()
        {
            Load();
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            var lines = new List<string>();
            foreach (var v in values) lines.Add(v.Value.type + " " + v.Key + "=" + Escape(v.Value.value));
            File.WriteAllLines(FilePath, lines);
        }
    }

    public static class JsonUtility
    {
        static readonly JsonSerializerOptions compact = Options(false), pretty = Options(true);

        static JsonSerializerOptions Options(bool indented) => new JsonSerializerOptions
        {
            WriteIndented = indented,
            IncludeFields = true,
            NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
            TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { FieldsOnly } }
        };
        /// <summary>
        /// Unity's JsonUtility also writes private fields marked [SerializeField], and skips fields
        /// whose class type lacks [Serializable]. This modifier keeps only fields that are public
        /// and not [NonSerialized], and never looks for [Serializable]. So such private fields are
        /// dropped here, and such class-typed fields are written.
        /// </summary>
        static void FieldsOnly(JsonTypeInfo info)
        {
            if (info.Kind != JsonTypeInfoKind.Object) return;
            for (int i = info.Properties.Count - 1; i >= 0; i--)
                if (info.Properties[i].AttributeProvider is not FieldInfo field || field.IsNotSerialized || !field.IsPublic)
                    info.Properties.RemoveAt(i);
            var type = info.Type;
            if (!type.IsValueType && type.GetConstructor(Type.EmptyTypes) == null)
                info.CreateObject = () => RuntimeHelpers.GetUninitializedObject(type);
        }

        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint) =>
            obj == null ? "" : JsonSerializer.Serialize(obj, obj.GetType(), prettyPrint ? pretty : compact);
        public static T FromJson<T>(string json)
        {
            if (string.IsNullOrEmpty(json)) return default;
            try { return JsonSerializer.Deserialize<T>(json, compact); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
        }
    }
}
