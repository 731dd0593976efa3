// Stand-in for the Unity engine (not Unity's code): PlayerPrefs persisted to PlayerPrefs.json under persistentDataPath.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    /// <summary>Saved key/value settings (int, float, string), written through to a file.</summary>
    public static class PlayerPrefs
    {
        static readonly Dictionary<string, object> values = new Dictionary<string, object>();
        static string loadedFile;

        static string FilePath { get { return Path.Combine(Application.persistentDataPath, "PlayerPrefs.json"); } }

        static Dictionary<string, object> Values
        {
            get
            {
                if (FilePath != loadedFile) Reload();
                return values;
            }
        }

        internal static void Reload()
        {
            values.Clear();
            loadedFile = FilePath;
            if (!File.Exists(loadedFile)) return;
            using var doc = JsonDocument.Parse(File.ReadAllText(loadedFile));
            foreach (var p in doc.RootElement.EnumerateObject())
            {
                if (p.Value.ValueKind == JsonValueKind.String) values[p.Name] = p.Value.GetString();
                else if (p.Value.TryGetInt32(out int i) && !p.Value.GetRawText().Contains('.')) values[p.Name] = i;
                else values[p.Name] = p.Value.GetSingle();
            }
        }

        static void Set(string key, object value)
        {
            Values[key] = value;
            Save();
        }

        static T Get<T>(string key, T defaultValue)
        {
            if (!Values.TryGetValue(key, out object v)) return defaultValue;
            if (v is T t) return t;
            // A value set from outside the game (the player's --pref) may be stored as text.
            try { return (T)Convert.ChangeType(v, typeof(T), CultureInfo.InvariantCulture); }
            catch (Exception) { return defaultValue; }
        }

        /// <summary>Stores an int.</summary>
        public static void SetInt(string key, int value) { Set(key, value); }
        /// <summary>Reads an int (defaultValue when missing or not an int).</summary>
        public static int GetInt(string key, int defaultValue = 0) { return Get(key, defaultValue); }
        /// <summary>Stores a float.</summary>
        public static void SetFloat(string key, float value) { Set(key, value); }
        /// <summary>Reads a float (defaultValue when missing or not a float).</summary>
        public static float GetFloat(string key, float defaultValue = 0f) { return Get(key, defaultValue); }
        /// <summary>Stores a string.</summary>
        public static void SetString(string key, string value) { Set(key, value); }
        /// <summary>Reads a string (defaultValue when missing or not a string).</summary>
        public static string GetString(string key, string defaultValue = "") { return Get(key, defaultValue); }
        /// <summary>True when the key is stored.</summary>
        public static bool HasKey(string key) { return Values.ContainsKey(key); }
        /// <summary>Removes a key.</summary>
        public static void DeleteKey(string key)
        {
            if (Values.Remove(key)) Save();
        }
        /// <summary>Removes every key.</summary>
        public static void DeleteAll()
        {
            Values.Clear();
            Save();
        }
        /// <summary>Writes the values to the file.</summary>
        public static void Save()
        {
            var dict = Values;
            string tmp = loadedFile + ".tmp";
            using (var stream = File.Create(tmp))
                WriteValues(stream, dict);
            File.Move(tmp, loadedFile, true);
        }

        static void WriteValues(Stream stream, Dictionary<string, object> dict)
        {
            using var w = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true });
            w.WriteStartObject();
            foreach (var pair in dict)
            {
                if (pair.Value is string s) w.WriteString(pair.Key, s);
                else if (pair.Value is int i) w.WriteNumber(pair.Key, i);
                else
                {
                    string f = ((float)pair.Value).ToString("R", CultureInfo.InvariantCulture);
                    w.WritePropertyName(pair.Key);
                    w.WriteRawValue(f.Contains('.') || f.Contains('E') ? f : f + ".0");
                }
            }
            w.WriteEndObject();
        }
    }
}
