// Stand-in for UnityEngine (material and shader module): plain replacement so the game's scripts run without Unity.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    // Named shader properties kept by id (Shader.PropertyToID), shared by Material, MaterialPropertyBlock and Shader globals.
    internal class PropertyStore
    {
        public readonly Dictionary<int, Color> colors = new Dictionary<int, Color>();
        public readonly Dictionary<int, float> floats = new Dictionary<int, float>();
        public readonly Dictionary<int, int> ints = new Dictionary<int, int>();
        public readonly Dictionary<int, Vector4> vectors = new Dictionary<int, Vector4>();
        public readonly Dictionary<int, Texture> textures = new Dictionary<int, Texture>();
        public readonly Dictionary<int, Matrix4x4> matrices = new Dictionary<int, Matrix4x4>();
        public bool Has(int id) => colors.ContainsKey(id) || floats.ContainsKey(id) || ints.ContainsKey(id) || vectors.ContainsKey(id) || textures.ContainsKey(id) || matrices.ContainsKey(id);
        public bool Empty => colors.Count + floats.Count + ints.Count + vectors.Count + textures.Count + matrices.Count == 0;
        public void Clear() { colors.Clear(); floats.Clear(); ints.Clear(); vectors.Clear(); textures.Clear(); matrices.Clear(); }
        public void CopyFrom(PropertyStore o)
        {
            foreach (var k in o.colors) colors[k.Key] = k.Value; foreach (var k in o.floats) floats[k.Key] = k.Value;
            foreach (var k in o.ints) ints[k.Key] = k.Value; foreach (var k in o.vectors) vectors[k.Key] = k.Value;
            foreach (var k in o.textures) textures[k.Key] = k.Value; foreach (var k in o.matrices) matrices[k.Key] = k.Value;
        }
        // A color and a vector are the same slot to a shader, and so are float and int.
        public void SetColor(int id, Color c) { colors[id] = c; vectors[id] = new Vector4(c.r, c.g, c.b, c.a); }
        public void SetVector(int id, Vector4 v) { vectors[id] = v; colors[id] = new Color(v.x, v.y, v.z, v.w); }
        public void SetFloat(int id, float f) { floats[id] = f; ints[id] = (int)f; }
        public void SetInt(int id, int i) { ints[id] = i; floats[id] = i; }
        public Color GetColor(int id) => colors.TryGetValue(id, out var c) ? c : default;
        public Vector4 GetVector(int id) => vectors.TryGetValue(id, out var v) ? v : default;
        public float GetFloat(int id) => floats.TryGetValue(id, out var f) ? f : 0f;
        public int GetInt(int id) => ints.TryGetValue(id, out var i) ? i : 0;
        public Texture GetTexture(int id) => textures.TryGetValue(id, out var t) ? t : null;
        public Matrix4x4 GetMatrix(int id) => matrices.TryGetValue(id, out var m) ? m : Matrix4x4.identity;
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
        internal static readonly PropertyStore globals = new PropertyStore();
        static readonly HashSet<string> globalKeywords = new HashSet<string>();
        public Shader() { }
        internal Shader(string n) { name = n; }
        /// <summary>
        /// Always true in this stub, unlike Unity, which returns false for a shader that cannot run
        /// on the current hardware.
        /// </summary>
        public bool isSupported => true;
        /// <summary>
        /// Every shader here starts with queue 2000, while in Unity a shader's render queue comes
        /// from its Queue tag.
        /// </summary>
        internal int renderQueue = 2000;
        public static int PropertyToID(string name)
        {
            lock (ids) { if (!ids.TryGetValue(name ?? "", out var id)) ids[name ?? ""] = id = ids.Count + 1; return id; }
        }
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // Any non-empty name yields a shader in this stub, created on the first request and
            // reused afterwards, while Unity returns null for a name it has no shader for.
            if (!found.TryGetValue(name, out var s) || s == null) found[name] = s = new Shader(name);
            return s;
        }
        public static void SetGlobalFloat(string n, float v) => globals.SetFloat(PropertyToID(n), v);
        public static void SetGlobalFloat(int id, float v) => globals.SetFloat(id, v);
        public static void SetGlobalColor(string n, Color v) => globals.SetColor(PropertyToID(n), v);
        public static void SetGlobalColor(int id, Color v) => globals.SetColor(id, v);
        public static void SetGlobalVector(string n, Vector4 v) => globals.SetVector(PropertyToID(n), v);
        public static void SetGlobalVector(int id, Vector4 v) => globals.SetVector(id, v);
        public static void SetGlobalTexture(string n, Texture v) => globals.textures[PropertyToID(n)] = v;
        public static void SetGlobalTexture(int id, Texture v) => globals.textures[id] = v;
        public static float GetGlobalFloat(string n) => globals.GetFloat(PropertyToID(n));
        public static float GetGlobalFloat(int id) => globals.GetFloat(id);
        public static void EnableKeyword(string k) => globalKeywords.Add(k);
        public static void DisableKeyword(string k) => globalKeywords.Remove(k);
        public static bool IsKeywordEnabled(string k) => globalKeywords.Contains(k);
    }

    public class Material : Object
    {
        internal PropertyStore props = new PropertyStore();
        HashSet<string> keywords = new HashSet<string>();
        static readonly string[] common = { "_Color", "_BaseColor", "_MainTex", "_BaseMap" };
        public Shader shader;
        int? queue;
        public bool enableInstancing;

        public Material(Shader shader) { this.shader = shader; name = ""; }
        // Blank placeholder (Resources.Load of a material asset).
        Material() : this(Shader.Find("Universal Render Pipeline/Lit")) { }
        /// <summary>
        /// Texture offsets and scales are not carried over by this constructor, while Unity's copy
        /// constructor copies them with the rest of the material.
        /// </summary>
        public Material(Material source)
        {
            shader = source.shader; name = source.name; CopyPropertiesFromMaterial(source);
            queue = source.queue; enableInstancing = source.enableInstancing;
        }
        public int renderQueue { get => queue ?? (shader != null ? shader.renderQueue : 2000); set => queue = value < 0 ? (int?)null : value; }
        public Color color { get => GetColor(ColorId()); set => SetColor(ColorId(), value); }
        public Texture mainTexture { get => GetTexture(TexId()); set => SetTexture(TexId(), value); }
        /// <summary>
        /// Picks _BaseColor only when it has been set and _Color has not, judging by the values
        /// stored on the material, rather than by the shader's properties as Unity does.
        /// </summary>
        int ColorId() => props.Has(Shader.PropertyToID("_BaseColor")) && !props.Has(Shader.PropertyToID("_Color")) ? Shader.PropertyToID("_BaseColor") : Shader.PropertyToID("_Color");
        int TexId() => props.Has(Shader.PropertyToID("_BaseMap")) && !props.Has(Shader.PropertyToID("_MainTex")) ? Shader.PropertyToID("_BaseMap") : Shader.PropertyToID("_MainTex");

        /// <summary>
        /// Unlike Unity, which checks the properties the shader declares, this is true for any id
        /// already set on the material and for the four common names, whatever the shader.
        /// </summary>
        public bool HasProperty(int id)
        {
            if (props.Has(id)) return true;
            foreach (var c in common) if (Shader.PropertyToID(c) == id) return true;
            return false;
        }
        public bool HasProperty(string n) => HasProperty(Shader.PropertyToID(n));
        public bool HasColor(string n) => props.colors.ContainsKey(Shader.PropertyToID(n));

        public void SetColor(string n, Color v) => props.SetColor(Shader.PropertyToID(n), v);
        public void SetColor(int id, Color v) => props.SetColor(id, v);
        public Color GetColor(string n) => props.GetColor(Shader.PropertyToID(n));
        public Color GetColor(int id) => props.GetColor(id);
        public void SetFloat(string n, float v) => props.SetFloat(Shader.PropertyToID(n), v);
        public void SetFloat(int id, float v) => props.SetFloat(id, v);
        public float GetFloat(string n) => props.GetFloat(Shader.PropertyToID(n));
        public float GetFloat(int id) => props.GetFloat(id);
        public void SetInt(string n, int v) => props.SetInt(Shader.PropertyToID(n), v);
        public void SetInt(int id, int v) => props.SetInt(id, v);
        public void SetInteger(string n, int v) => props.SetInt(Shader.PropertyToID(n), v);
        public void SetInteger(int id, int v) => props.SetInt(id, v);
        public int GetInt(string n) => props.GetInt(Shader.PropertyToID(n));
        public int GetInt(int id) => props.GetInt(id);
        public void SetVector(string n, Vector4 v) => props.SetVector(Shader.PropertyToID(n), v);
        public void SetVector(int id, Vector4 v) => props.SetVector(id, v);
        public Vector4 GetVector(string n) => props.GetVector(Shader.PropertyToID(n));
        public Vector4 GetVector(int id) => props.GetVector(id);
        public void SetTexture(string n, Texture v) => props.textures[Shader.PropertyToID(n)] = v;
        public void SetTexture(int id, Texture v) => props.textures[id] = v;
        public Texture GetTexture(string n) => props.GetTexture(Shader.PropertyToID(n));
        public Texture GetTexture(int id) => props.GetTexture(id);
        public void SetMatrix(string n, Matrix4x4 v) => props.matrices[Shader.PropertyToID(n)] = v;
        public void SetMatrix(int id, Matrix4x4 v) => props.matrices[id] = v;
        internal override void OnStandInCopied()
        {
            var (p, k) = (props, keywords);
            props = new PropertyStore(); props.CopyFrom(p); keywords = new HashSet<string>(k);
            offsets = new Dictionary<int, Vector2>(offsets); scales = new Dictionary<int, Vector2>(scales);
        }

        // Texture offsets/scales kept per texture property.
        Dictionary<int, Vector2> offsets = new Dictionary<int, Vector2>(), scales = new Dictionary<int, Vector2>();
        public void SetTextureOffset(string n, Vector2 v) => offsets[Shader.PropertyToID(n)] = v;
        public void SetTextureOffset(int id, Vector2 v) => offsets[id] = v;
        public Vector2 GetTextureOffset(string n) => offsets.TryGetValue(Shader.PropertyToID(n), out var v) ? v : Vector2.zero;
        public void SetTextureScale(string n, Vector2 v) => scales[Shader.PropertyToID(n)] = v;
        public Vector2 GetTextureScale(string n) => scales.TryGetValue(Shader.PropertyToID(n), out var v) ? v : Vector2.one;
        public void EnableKeyword(string k) => keywords.Add(k);
        public void DisableKeyword(string k) => keywords.Remove(k);
        public bool IsKeywordEnabled(string k) => keywords.Contains(k);
        public void CopyPropertiesFromMaterial(Material m) { props.CopyFrom(m.props); foreach (var k in m.keywords) keywords.Add(k); }
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly PropertyStore props = new PropertyStore();
        public bool isEmpty => props.Empty;
        public void Clear() => props.Clear();
        internal MaterialPropertyBlock Copy() { var b = new MaterialPropertyBlock(); b.props.CopyFrom(props); return b; }
        internal void CopyFrom(MaterialPropertyBlock o) => props.CopyFrom(o.props);
        public void SetColor(string n, Color v) => props.SetColor(Shader.PropertyToID(n), v);
        public void SetColor(int id, Color v) => props.SetColor(id, v);
        public Color GetColor(string n) => props.GetColor(Shader.PropertyToID(n));
        public Color GetColor(int id) => props.GetColor(id);
        public bool HasColor(string n) => props.colors.ContainsKey(Shader.PropertyToID(n));
        public bool HasColor(int id) => props.colors.ContainsKey(id);
        public void SetFloat(string n, float v) => props.SetFloat(Shader.PropertyToID(n), v);
        public void SetFloat(int id, float v) => props.SetFloat(id, v);
        public float GetFloat(string n) => props.GetFloat(Shader.PropertyToID(n));
        public float GetFloat(int id) => props.GetFloat(id);
        public void SetInt(string n, int v) => props.SetInt(Shader.PropertyToID(n), v);
        public void SetInt(int id, int v) => props.SetInt(id, v);
        public void SetInteger(int id, int v) => props.SetInt(id, v);
        public void SetVector(string n, Vector4 v) => props.SetVector(Shader.PropertyToID(n), v);
        public void SetVector(int id, Vector4 v) => props.SetVector(id, v);
        public Vector4 GetVector(string n) => props.GetVector(Shader.PropertyToID(n));
        public Vector4 GetVector(int id) => props.GetVector(id);
        public void SetTexture(string n, Texture v) => props.textures[Shader.PropertyToID(n)] = v;
        public void SetTexture(int id, Texture v) => props.textures[id] = v;
        public Texture GetTexture(int id) => props.GetTexture(id);
        public void SetMatrix(string n, Matrix4x4 v) => props.matrices[Shader.PropertyToID(n)] = v;
        public void SetMatrix(int id, Matrix4x4 v) => props.matrices[id] = v;
    }
}
