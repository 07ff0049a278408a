// Stand-in for UnityEngine (PlayerPrefs): plain replacement kept in a JSON file under Application.persistentDataPath.
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace UnityEngine
{
    /// <summary>Keys with int, float or string values; read lazily from PlayerPrefs.json (again whenever
    /// Application.persistentDataPath changes) and written by Save() and Application.Quit().</summary>
    public static class PlayerPrefs
    {
        const string FileName = "PlayerPrefs.json";
        static readonly object gate = new object();
        static Dictionary<string, object> values;
        static string loadedFrom;

        static Dictionary<string, object> Values
        {
            get
            {
                string dir = Application.persistentDataPath;
                // Each time Application.persistentDataPath changes, the prefs are read again from
                // the new folder and any values not yet saved are dropped; in Unity that path
                // stays the same while the game runs.
                if (values != null && dir == loadedFrom) return values;
                values = new Dictionary<string, object>();
                loadedFrom = dir;
                string file = Path.Combine(dir, FileName);
                if (!File.Exists(file)) return values;
                try
                {
                    if (JsonNode.Parse(File.ReadAllText(file)) is not JsonObject root) return values;
                    Read(root["ints"], v => v.GetValue<int>());
                    Read(root["floats"], v => v.GetValue<float>());
                    Read(root["strings"], v => v.GetValue<string>());
                }
                catch (JsonException) { }
                catch (System.InvalidOperationException) { }
                catch (System.FormatException) { }
                return values;
            }
        }

        static void Read(JsonNode section, System.Func<JsonValue, object> get)
        {
            if (section is not JsonObject obj) return;
            foreach (var pair in obj)
                if (pair.Value is JsonValue v) values[pair.Key] = get(v);
        }

        public static bool HasKey(string key) { lock (gate) return Values.ContainsKey(key); }
        public static void DeleteKey(string key) { lock (gate) Values.Remove(key); }
        public static void DeleteAll() { lock (gate) Values.Clear(); }

        public static int GetInt(string key, int defaultValue = 0) { lock (gate) return Values.TryGetValue(key, out var v) && v is int i ? i : defaultValue; }
        public static float GetFloat(string key, float defaultValue = 0f) { lock (gate) return Values.TryGetValue(key, out var v) && v is float f ? f : defaultValue; }
        public static string GetString(string key, string defaultValue = "") { lock (gate) return Values.TryGetValue(key, out var v) && v is string s ? s : defaultValue; }

        public static void SetInt(string key, int value) { lock (gate) Values[key] = value; }
        public static void SetFloat(string key, float value) { lock (gate) Values[key] = value; }
        public static void SetString(string key, string value) { lock (gate) Values[key] = value ?? ""; }

        public static void Save()
        {
            lock (gate)
            {
                if (values == null) return;
                var ints = new JsonObject(); var floats = new JsonObject(); var strings = new JsonObject();
                foreach (var pair in values)
                {
                    if (pair.Value is int i) ints[pair.Key] = i;
                    else if (pair.Value is float f) floats[pair.Key] = f;
                    else strings[pair.Key] = (string)pair.Value;
                }
                var root = new JsonObject { ["ints"] = ints, ["floats"] = floats, ["strings"] = strings };
                Directory.CreateDirectory(loadedFrom);
                string file = Path.Combine(loadedFrom, FileName), temp = file + ".tmp";
                File.WriteAllText(temp, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
                File.Move(temp, file, true);
            }
        }
    }
}
