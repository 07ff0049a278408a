// Stand-in for UnityEngine (renderer and mesh modules): plain replacement so the game's scripts run without Unity.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum SpriteDrawMode { Simple, Sliced, Tiled }

    public class Renderer : Component
    {
        bool _enabled = true;
        public bool enabled { get => _enabled; set => _enabled = value; }
        /// <summary>
        /// Unity sets isVisible only when some camera actually rendered the object; here it just
        /// means enabled and active in the hierarchy, so off-screen objects count as visible.
        /// </summary>
        public bool isVisible => enabled && gameObject.activeInHierarchy;
        Material[] shared = new Material[0];
        bool instanced;
        MaterialPropertyBlock block;

        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true, forceRenderingOff;
        public int sortingOrder, sortingLayerID;
        public uint renderingLayerMask = 1;
        public string sortingLayerName { get => SortingLayer.IDToName(sortingLayerID); set => sortingLayerID = SortingLayer.NameToID(value); }

        public Material sharedMaterial { get => shared.Length > 0 ? shared[0] : null; set { if (shared.Length == 0) shared = new Material[1]; shared[0] = value; instanced = false; } }
        public Material[] sharedMaterials { get => (Material[])shared.Clone(); set { shared = value == null ? new Material[0] : (Material[])value.Clone(); instanced = false; } }
        public Material material
        {
            get { Instance(); return sharedMaterial; }
            set { sharedMaterial = value; instanced = true; }
        }
        public Material[] materials
        {
            get { Instance(); return (Material[])shared.Clone(); }
            set { sharedMaterials = value; instanced = true; }
        }
        // A copy made by Instantiate shares the original's materials until its own are asked for, as in Unity.
        internal override void OnStandInAdded() { base.OnStandInAdded(); instanced = false; }
        void Instance()
        {
            if (instanced) return; instanced = true;
            for (int i = 0; i < shared.Length; i++)
                if (shared[i] != null) shared[i] = new Material(shared[i]) { name = shared[i].name + " (Instance)" };
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties) => block = properties == null ? null : properties.Copy();
        /// <summary>
        /// The material index is ignored and one block is kept for the whole renderer, while Unity
        /// keeps a separate block per material slot.
        /// </summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) => SetPropertyBlock(properties);
        public void GetPropertyBlock(MaterialPropertyBlock dest) { dest.Clear(); if (block != null) dest.CopyFrom(block); }
        public void GetPropertyBlock(MaterialPropertyBlock dest, int materialIndex) => GetPropertyBlock(dest);

        internal virtual Bounds? LocalMeshBounds()
        {
            var mf = GetComponent<MeshFilter>();
            return mf != null && mf.sharedMesh != null ? mf.sharedMesh.bounds : (Bounds?)null;
        }
        public Bounds localBounds
        {
            get => localOverride ?? LocalMeshBounds() ?? new Bounds(Vector3.zero, Vector3.one);
            set => localOverride = value;
        }
        Bounds? localOverride, worldOverride;
        public Bounds bounds
        {
            get
            {
                if (worldOverride.HasValue) return worldOverride.Value;
                var local = localOverride ?? LocalMeshBounds();
                if (!local.HasValue) return new Bounds(transform.position, Vector3.one);
                return TransformBounds(transform.localToWorldMatrix, local.Value);
            }
            set => worldOverride = value;
        }
        internal static Bounds TransformBounds(Matrix4x4 m, Bounds b)
        {
            Vector3 c = m.MultiplyPoint3x4(b.center), e = b.extents;
            Vector3 ax = m.MultiplyVector(new Vector3(e.x, 0, 0)), ay = m.MultiplyVector(new Vector3(0, e.y, 0)), az = m.MultiplyVector(new Vector3(0, 0, e.z));
            var ext = new Vector3(Mathf.Abs(ax.x) + Mathf.Abs(ay.x) + Mathf.Abs(az.x), Mathf.Abs(ax.y) + Mathf.Abs(ay.y) + Mathf.Abs(az.y), Mathf.Abs(ax.z) + Mathf.Abs(ay.z) + Mathf.Abs(az.z));
            return new Bounds(c, ext * 2f);
        }
    }

    public struct SortingLayer
    {
        static readonly List<string> names = new List<string> { "Default" };
        public static int NameToID(string name) { if (string.IsNullOrEmpty(name)) return 0; int i = names.IndexOf(name); if (i < 0) { names.Add(name); i = names.Count - 1; } return i; }
        public static string IDToName(int id) => id >= 0 && id < names.Count ? names[id] : "";
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        internal override Bounds? LocalMeshBounds() => sharedMesh != null ? sharedMesh.bounds : (Bounds?)null;
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite;
        public Color color = Color.white;
        public bool flipX, flipY;
        public SpriteDrawMode drawMode;
        Vector2? sizeSet;
        public Vector2 size { get => sizeSet ?? (sprite != null ? (Vector2)sprite.bounds.size : Vector2.one); set => sizeSet = value; }
        internal override Bounds? LocalMeshBounds() => sprite != null ? new Bounds(sprite.bounds.center, new Vector3(size.x, size.y, 0)) : (Bounds?)null;
    }

    public class MeshFilter : Component
    {
        Mesh shared; bool instanced;
        internal override void OnStandInAdded() { base.OnStandInAdded(); instanced = false; }
        public Mesh sharedMesh { get => shared; set { shared = value; instanced = false; } }
        public Mesh mesh
        {
            get
            {
                if (!instanced && shared != null) { var m = new Mesh(); m.CopyFrom(shared); m.name = shared.name + " Instance"; shared = m; }
                instanced = true;
                if (shared == null) shared = new Mesh();
                return shared;
            }
            set { shared = value; instanced = true; }
        }
    }

    public sealed class Mesh : Object
    {
        List<Vector3> verts = new List<Vector3>(), norms = new List<Vector3>();
        List<Vector4> tans = new List<Vector4>();
        List<Color> cols = new List<Color>();
        List<Vector4>[] uvs = { new List<Vector4>(), new List<Vector4>(), new List<Vector4>(), new List<Vector4>() };
        List<int[]> subs = new List<int[]> { new int[0] };
        public Bounds bounds;
        public IndexFormat indexFormat;
        /// <summary>
        /// Always true here, whereas a Unity mesh imported without read/write access reports false.
        /// </summary>
        public bool isReadable => true;
        public Mesh() { name = ""; }

        public Vector3[] vertices { get => verts.ToArray(); set => verts = new List<Vector3>(value ?? new Vector3[0]); }
        public Vector3[] normals { get => norms.ToArray(); set => norms = new List<Vector3>(value ?? new Vector3[0]); }
        public Vector4[] tangents { get => tans.ToArray(); set => tans = new List<Vector4>(value ?? new Vector4[0]); }
        public Color[] colors { get => cols.ToArray(); set => cols = new List<Color>(value ?? new Color[0]); }
        public Color32[] colors32
        {
            get { var a = new Color32[cols.Count]; for (int i = 0; i < a.Length; i++) a[i] = cols[i]; return a; }
            set { cols = new List<Color>(); if (value != null) foreach (var c in value) cols.Add(c); }
        }
        public Vector2[] uv { get => UV2(0); set => SetUVs(0, value ?? new Vector2[0]); }
        public Vector2[] uv2 { get => UV2(1); set => SetUVs(1, value ?? new Vector2[0]); }
        Vector2[] UV2(int ch) { var a = new Vector2[uvs[ch].Count]; for (int i = 0; i < a.Length; i++) a[i] = uvs[ch][i]; return a; }
        public int[] triangles
        {
            get { var all = new List<int>(); foreach (var s in subs) all.AddRange(s); return all.ToArray(); }
            set { subs = new List<int[]> { (int[])(value ?? new int[0]).Clone() }; RecalculateBounds(); }
        }
        public int vertexCount => verts.Count;
        public int subMeshCount
        {
            get => subs.Count;
            set { while (subs.Count < value) subs.Add(new int[0]); while (subs.Count > value && subs.Count > 1) subs.RemoveAt(subs.Count - 1); }
        }

        public void Clear() => Clear(true);
        public void Clear(bool keepVertexLayout)
        {
            verts.Clear(); norms.Clear(); tans.Clear(); cols.Clear(); foreach (var u in uvs) u.Clear();
            subs = new List<int[]> { new int[0] }; bounds = default;
        }
        public void MarkDynamic() { }
        public void RecalculateBounds()
        {
            if (verts.Count == 0) { bounds = default; return; }
            Vector3 mn = verts[0], mx = verts[0];
            foreach (var v in verts) { mn = Vector3.Min(mn, v); mx = Vector3.Max(mx, v); }
            bounds = new Bounds((mn + mx) * 0.5f, mx - mn);
        }
        public void RecalculateNormals()
        {
            var n = new Vector3[verts.Count];
            foreach (var t in subs)
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    var fn = Vector3.Cross(verts[t[i + 1]] - verts[t[i]], verts[t[i + 2]] - verts[t[i]]);
                    n[t[i]] += fn; n[t[i + 1]] += fn; n[t[i + 2]] += fn;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            norms = new List<Vector3>(n);
        }
        /// <summary>
        /// Tangents come only from each normal crossed with forward (or up when nearly parallel),
        /// with w fixed at 1, while Unity derives them from the UV layout, so normal-mapped results
        /// differ.
        /// </summary>
        public void RecalculateTangents()
        {
            var t = new Vector4[verts.Count];
            for (int i = 0; i < t.Length; i++)
            {
                var nrm = i < norms.Count ? norms[i] : Vector3.up;
                var tan = Vector3.Cross(nrm, Vector3.forward); if (tan.sqrMagnitude < 1e-6f) tan = Vector3.Cross(nrm, Vector3.up);
                tan.Normalize(); t[i] = new Vector4(tan.x, tan.y, tan.z, 1f);
            }
            tans = new List<Vector4>(t);
        }

        public void SetVertices(List<Vector3> v) => verts = new List<Vector3>(v);
        public void SetVertices(Vector3[] v) => verts = new List<Vector3>(v);
        public void SetNormals(List<Vector3> v) => norms = new List<Vector3>(v);
        public void SetNormals(Vector3[] v) => norms = new List<Vector3>(v);
        public void SetColors(List<Color> v) => cols = new List<Color>(v);
        public void SetColors(Color[] v) => cols = new List<Color>(v);
        public void SetUVs(int channel, IEnumerable<Vector2> v) { uvs[channel] = new List<Vector4>(); foreach (var u in v) uvs[channel].Add(u); }
        public void SetUVs(int channel, List<Vector2> v) => SetUVs(channel, (IEnumerable<Vector2>)v);
        public void SetUVs(int channel, List<Vector4> v) => uvs[channel] = new List<Vector4>(v);
        public void GetUVs(int channel, List<Vector2> v) { v.Clear(); foreach (var u in uvs[channel]) v.Add(u); }
        public void GetUVs(int channel, List<Vector4> v) { v.Clear(); v.AddRange(uvs[channel]); }

        public void SetTriangles(int[] t, int submesh) => SetTriangles(t, submesh, true);
        public void SetTriangles(int[] t, int submesh, bool calculateBounds)
        {
            // A submesh index past the end grows the submesh list here, where Unity reports an
            // error and sets nothing for an out-of-range submesh.
            if (submesh >= subs.Count) subMeshCount = submesh + 1;
            subs[submesh] = (int[])t.Clone();
            if (calculateBounds) RecalculateBounds();
        }
        public void SetTriangles(List<int> t, int submesh) => SetTriangles(t.ToArray(), submesh, true);
        public int[] GetTriangles(int submesh) => (int[])subs[submesh].Clone();

        internal override void OnStandInCopied() { var o = (Mesh)MemberwiseClone(); uvs = new List<Vector4>[4]; CopyFrom(o); }
        internal void CopyFrom(Mesh o)
        {
            verts = new List<Vector3>(o.verts); norms = new List<Vector3>(o.norms); tans = new List<Vector4>(o.tans); cols = new List<Color>(o.cols);
            for (int i = 0; i < uvs.Length; i++) uvs[i] = new List<Vector4>(o.uvs[i]);
            subs = new List<int[]>(); foreach (var s in o.subs) subs.Add((int[])s.Clone());
            bounds = o.bounds; indexFormat = o.indexFormat;
        }
    }
}
