// Stand-in for UnityEngine (Resources, TextAsset): plain replacement that loads from registered makers and from
// the Resources folder copied next to the build.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace UnityStandIn
{
    /// <summary>Assets the start provides by path (prefabs and the like); Resources.Load asks these first.</summary>
    public static class Assets
    {
        static readonly Dictionary<string, Func<UnityEngine.Object>> makers = new(StringComparer.OrdinalIgnoreCase);

        public static void Register(string path, Func<UnityEngine.Object> make) { lock (makers) makers[Normalize(path)] = make; UnityEngine.Resources.Forget(); }
        public static void Clear() { lock (makers) makers.Clear(); UnityEngine.Resources.Forget(); }

        internal static Func<UnityEngine.Object> Find(string path) { lock (makers) return makers.TryGetValue(path, out var m) ? m : null; }
        internal static string Normalize(string path) => (path ?? "").Replace('\\', '/').Trim().Trim('/');
    }
}

namespace UnityEngine
{
    public class TextAsset : Object
    {
        readonly byte[] data;
        string text_;

        public TextAsset() : this("") { }
        public TextAsset(string text) { text_ = text ?? ""; data = Encoding.UTF8.GetBytes(text_); }
        internal TextAsset(byte[] bytes) { data = bytes; }

        public string text => text_ ??= new UTF8Encoding(false).GetString(data.AsSpan(data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF ? 3 : 0));
        public byte[] bytes => data;
        public override string ToString() => text;
    }

    public static class Resources
    {
        static readonly string[] textExtensions = { ".json", ".txt", ".bytes", ".csv", ".xml" };
        static readonly Dictionary<(string, Type), Object> loaded = new();
        static bool hooked;

        internal static void Forget() { lock (loaded) loaded.Clear(); }

        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;
        public static Object Load(string path) => Load(path, typeof(Object));

        /// <summary>Registered makers first, then Resources/&lt;path&gt;.*; the same object for the same path and type until it is destroyed.</summary>
        public static Object Load(string path, Type systemTypeInstance)
        {
            Type type = systemTypeInstance ?? typeof(Object);
            path = UnityStandIn.Assets.Normalize(path);
            lock (loaded)
            {
                if (!hooked) { hooked = true; UnityStandIn.Host.Resetting += Forget; }
                if (loaded.TryGetValue((path, type), out Object cached) && cached != null) return cached;
            }
            Object result = FromMaker(path, type) ?? FromFile(path, type);
            if (result != null) lock (loaded) loaded[(path, type)] = result;
            return result;
        }

        static Object FromMaker(string path, Type type)
        {
            var make = UnityStandIn.Assets.Find(path);
            if (make == null) return null;
            Object made;
            lock (loaded) made = loaded.TryGetValue((path, typeof(Object)), out Object c) && c != null ? c : null;
            if (made == null) { made = make(); if (made != null) lock (loaded) loaded[(path, typeof(Object))] = made; }
            if (made == null) return null;
            if (type.IsInstanceOfType(made)) return made;
            if (made is GameObject go && typeof(Component).IsAssignableFrom(type)) return go.GetComponent(type);
            return null;
        }

        static Object FromFile(string path, Type type)
        {
            string dir = Path.Combine(AppContext.BaseDirectory, "Resources"), name = Path.GetFileName(path);
            string[] parts = path.Split('/');
            for (int i = 0; i < parts.Length - 1 && dir != null; i++)   // folder names match case-insensitively, as in Unity
                dir = Directory.Exists(Path.Combine(dir, parts[i])) ? Path.Combine(dir, parts[i])
                    : Directory.Exists(dir) ? Directory.EnumerateDirectories(dir).FirstOrDefault(d => string.Equals(Path.GetFileName(d), parts[i], StringComparison.OrdinalIgnoreCase)) : null;
            if (name.Length == 0 || dir == null || !Directory.Exists(dir)) return null;
            string[] files = Directory.GetFiles(dir, name + ".*", new EnumerationOptions { MatchCasing = MatchCasing.CaseInsensitive })
                .Where(f => string.Equals(Path.GetFileNameWithoutExtension(f), name, StringComparison.OrdinalIgnoreCase)
                            && !f.EndsWith(".meta", StringComparison.OrdinalIgnoreCase))
                .OrderBy(f => f, StringComparer.Ordinal).ToArray();
            if (files.Length == 0) return null;
            string json = files.FirstOrDefault(f => f.EndsWith(".json", StringComparison.OrdinalIgnoreCase));
            string textFile = files.FirstOrDefault(f => textExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()));

            Object result = null;
            // Files are read only as a TextAsset, a ScriptableObject or an empty instance of
            // another constructible Object type. Unlike Unity, a GameObject or Component type read
            // from files gives null here, so a prefab loads only through a registered maker, and
            // other asset types come back without their file's contents.
            if (type.IsAssignableFrom(typeof(TextAsset)) && textFile != null)
                result = new TextAsset(File.ReadAllBytes(textFile));
            else if (typeof(ScriptableObject).IsAssignableFrom(type) && !type.IsAbstract)
            {
                // Unity loads a ScriptableObject from its .asset file. This stub makes a fresh
                // instance and fills it from a same-named .json through
                // JsonUtility.FromJsonOverwrite, or leaves its defaults when no .json exists.
                var so = ScriptableObject.CreateInstance(type);
                if (json != null) JsonUtility.FromJsonOverwrite(File.ReadAllText(json), so);
                result = so;
            }
            else if (!type.IsAbstract && !typeof(TextAsset).IsAssignableFrom(type) && !typeof(GameObject).IsAssignableFrom(type) && !typeof(Component).IsAssignableFrom(type)
                     && type.GetConstructor(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
                result = (Object)Activator.CreateInstance(type, true);
            if (result != null) result.name = name;
            return result;
        }

        /// <summary>Every live object of the type, inactive ones and loaded assets included.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => FindObjectsOfTypeAll(typeof(T)).Cast<T>().ToArray();

        public static Object[] FindObjectsOfTypeAll(Type type) => Object.Live().Where(type.IsInstanceOfType).ToArray();
    }
}
