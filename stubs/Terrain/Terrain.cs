// Stand-in for UnityEngine (terrain and grid modules): plain replacement so the game's scripts run without Unity.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Terrain : Behaviour
    {
        static readonly List<Terrain> all = new List<Terrain>();
        static Terrain() { UnityStandIn.Host.Resetting += () => all.Clear(); }
        internal override void OnStandInAdded() { base.OnStandInAdded(); if (!all.Contains(this)) all.Add(this); }
        internal override void OnStandInDestroyed() { all.Remove(this); base.OnStandInDestroyed(); }

        public TerrainData terrainData;
        public Material materialTemplate;
        public bool drawTreesAndFoliage = true;
        MaterialPropertyBlock splat;

        public static Terrain[] activeTerrains
        {
            get { var l = new List<Terrain>(); GetActiveTerrains(l); return l.ToArray(); }
        }
        public static Terrain activeTerrain { get { var a = activeTerrains; return a.Length > 0 ? a[0] : null; } }
        public static void GetActiveTerrains(List<Terrain> terrainList)
        {
            terrainList.Clear();
            foreach (var t in all.ToArray()) if (t != null && t.isActiveAndEnabled) terrainList.Add(t);
        }
        public Vector3 GetPosition() => transform.position;
        // Height of the terrain surface under worldPosition, relative to the terrain's own position (as Unity answers).
        public float SampleHeight(Vector3 worldPosition)
        {
            if (terrainData == null) return 0f;
            var local = worldPosition - GetPosition(); var size = terrainData.size;
            return terrainData.GetInterpolatedHeight(size.x > 0 ? Mathf.Clamp01(local.x / size.x) : 0f, size.z > 0 ? Mathf.Clamp01(local.z / size.z) : 0f);
        }
        /// <summary>
        /// Flush does nothing in this stub; Unity uses it to push pending terrain changes to
        /// rendering.
        /// </summary>
        public void Flush() { }
        public void GetSplatMaterialPropertyBlock(MaterialPropertyBlock dest) { dest.Clear(); if (splat != null) dest.CopyFrom(splat); }
        public void SetSplatMaterialPropertyBlock(MaterialPropertyBlock properties) => splat = properties?.Copy();
    }

    public sealed class TerrainLayer : Object
    {
        public Texture2D diffuseTexture;
        public Vector2 tileSize = new Vector2(15, 15), tileOffset;
    }

    [Serializable]
    public sealed class DetailPrototype
    {
        public GameObject prototype;
        public Texture2D prototypeTexture;
        public float minWidth = 1f, maxWidth = 2f, minHeight = 1f, maxHeight = 2f;
        public bool usePrototypeMesh;
    }

    // Heights, alphamaps, details and holes kept in arrays indexed [y, x] as Unity's API hands them out.
    public sealed class TerrainData : Object
    {
        // The maps live in a holder of their own, copied whole when the data is instantiated.
        sealed class Maps
        {
            public int hRes = 33, aRes = 16, dW, dH;
            public float[,] heights = new float[33, 33];
            public float[,,] alphas = new float[16, 16, 0];
            public bool[,] holes;
            public List<int[,]> details = new List<int[,]>();
            public DetailPrototype[] detailProtos = new DetailPrototype[0];
            public TerrainLayer[] layers = new TerrainLayer[0];
            public Maps Copy()
            {
                var c = (Maps)MemberwiseClone();
                c.heights = (float[,])heights.Clone(); c.alphas = (float[,,])alphas.Clone(); c.holes = (bool[,])holes?.Clone();
                c.details = new List<int[,]>(); foreach (var d in details) c.details.Add((int[,])d.Clone());
                c.detailProtos = (DetailPrototype[])detailProtos.Clone(); c.layers = (TerrainLayer[])layers.Clone();
                return c;
            }
        }
        Maps m = new Maps();
        Vector3 m_size = new Vector3(1000, 600, 1000);
        internal override void OnStandInCopied() => m = m.Copy();

        public Vector3 size { get => m_size; set => m_size = value; }
        public Vector3 heightmapScale => new Vector3(m_size.x / (m.hRes - 1), m_size.y, m_size.z / (m.hRes - 1));
        public Bounds bounds => new Bounds(new Vector3(m_size.x * 0.5f, MaxHeight() * 0.5f, m_size.z * 0.5f), new Vector3(m_size.x, MaxHeight(), m_size.z));
        float MaxHeight() { float mx = 0; foreach (var h in m.heights) mx = Mathf.Max(mx, h); return mx * m_size.y; }

        public int heightmapResolution
        {
            get => m.hRes;
            // Any value of 2 or more is kept as given here, and heights and holes are cleared;
            // Unity instead rounds the resolution to a power of two plus one within its limits.
            set { m.hRes = Mathf.Max(2, value); m.heights = new float[m.hRes, m.hRes]; m.holes = null; }
        }
        public float GetHeight(int x, int y) => m.heights[Mathf.Clamp(y, 0, m.hRes - 1), Mathf.Clamp(x, 0, m.hRes - 1)] * m_size.y;
        public float[,] GetHeights(int xBase, int yBase, int width, int height)
        {
            var r = new float[height, width];
            for (int y = 0; y < height; y++) for (int x = 0; x < width; x++) r[y, x] = m.heights[yBase + y, xBase + x];
            return r;
        }
        public void SetHeights(int xBase, int yBase, float[,] h)
        {
            // Entries past the heightmap edge are dropped silently here, where Unity throws for a
            // region out of bounds.
            for (int y = 0; y < h.GetLength(0); y++) for (int x = 0; x < h.GetLength(1); x++)
                    if (yBase + y < m.hRes && xBase + x < m.hRes) m.heights[yBase + y, xBase + x] = Mathf.Clamp01(h[y, x]);
        }
        // Bilinear over the heightmap; x and y are normalized 0..1.
        public float GetInterpolatedHeight(float x, float y)
        {
            int n = m.hRes; float fx = Mathf.Clamp01(x) * (n - 1), fy = Mathf.Clamp01(y) * (n - 1);
            int x0 = Mathf.Min((int)fx, n - 2), y0 = Mathf.Min((int)fy, n - 2); float tx = fx - x0, ty = fy - y0;
            float a = Mathf.Lerp(m.heights[y0, x0], m.heights[y0, x0 + 1], tx), b = Mathf.Lerp(m.heights[y0 + 1, x0], m.heights[y0 + 1, x0 + 1], tx);
            return Mathf.Lerp(a, b, ty) * m_size.y;
        }
        public Vector3 GetInterpolatedNormal(float x, float y)
        {
            float d = 1f / (m.hRes - 1);
            float hl = GetInterpolatedHeight(x - d, y), hr = GetInterpolatedHeight(x + d, y), hd = GetInterpolatedHeight(x, y - d), hu = GetInterpolatedHeight(x, y + d);
            return new Vector3(-(hr - hl) / (m_size.x * 2f * d), 1f, -(hu - hd) / (m_size.z * 2f * d)).normalized;
        }
        public float GetSteepness(float x, float y) => Vector3.Angle(GetInterpolatedNormal(x, y), Vector3.up);

        public int alphamapResolution
        {
            get => m.aRes;
            set { m.aRes = Mathf.Max(1, value); m.alphas = new float[m.aRes, m.aRes, m.layers.Length]; FillFirstLayer(); }
        }
        public int alphamapWidth => m.aRes;
        public int alphamapHeight => m.aRes;
        public int alphamapLayers => m.alphas.GetLength(2);
        void FillFirstLayer() { if (m.alphas.GetLength(2) > 0) for (int y = 0; y < m.aRes; y++) for (int x = 0; x < m.aRes; x++) m.alphas[y, x, 0] = 1f; }
        // Setting the layers keeps the weights of the layers that stay; a first layer starts fully painted.
        public TerrainLayer[] terrainLayers
        {
            get => (TerrainLayer[])m.layers.Clone();
            set
            {
                var old = m.alphas; int oldN = old.GetLength(2), r = m.aRes;
                m.layers = value == null ? new TerrainLayer[0] : (TerrainLayer[])value.Clone();
                m.alphas = new float[r, r, m.layers.Length];
                if (oldN == 0) FillFirstLayer();
                else for (int y = 0; y < r; y++) for (int x = 0; x < r; x++) for (int l = 0; l < Math.Min(oldN, m.layers.Length); l++) m.alphas[y, x, l] = old[y, x, l];
            }
        }
        public float[,,] GetAlphamaps(int x, int y, int width, int height)
        {
            int n = alphamapLayers; var r = new float[height, width, n];
            for (int j = 0; j < height; j++) for (int i = 0; i < width; i++) for (int l = 0; l < n; l++) r[j, i, l] = m.alphas[y + j, x + i, l];
            return r;
        }
        public void SetAlphamaps(int x, int y, float[,,] map)
        {
            int n = Math.Min(alphamapLayers, map.GetLength(2));
            for (int j = 0; j < map.GetLength(0); j++) for (int i = 0; i < map.GetLength(1); i++)
                    if (y + j < m.aRes && x + i < m.aRes) for (int l = 0; l < n; l++) m.alphas[y + j, x + i, l] = map[j, i, l];
        }
        // One RGBA texture per four layers, built from the kept weights.
        public Texture2D[] alphamapTextures
        {
            // Each read builds new textures from the kept weights, so edits to them never reach
            // the terrain, whereas Unity hands out the textures it paints with.
            get
            {
                int r = m.aRes, n = alphamapLayers; var result = new Texture2D[(n + 3) / 4];
                for (int t = 0; t < result.Length; t++)
                {
                    var tex = new Texture2D(r, r, TextureFormat.RGBA32, false) { name = "alphamap" + t };
                    var px = new Color[r * r];
                    for (int y = 0; y < r; y++) for (int x = 0; x < r; x++)
                        {
                            float W(int c) => t * 4 + c < n ? m.alphas[y, x, t * 4 + c] : 0f;
                            px[y * r + x] = new Color(W(0), W(1), W(2), W(3));
                        }
                    tex.SetPixels(px); result[t] = tex;
                }
                return result;
            }
        }

        public int holesResolution => m.hRes - 1;
        public bool IsHole(int x, int y) => m.holes != null && m.holes[y, x];
        // solid[y, x] true = ground, false = hole, as Unity takes it.
        public void SetHoles(int xBase, int yBase, bool[,] solid)
        {
            if (m.holes == null) m.holes = new bool[m.hRes - 1, m.hRes - 1];
            for (int y = 0; y < solid.GetLength(0); y++) for (int x = 0; x < solid.GetLength(1); x++) m.holes[yBase + y, xBase + x] = !solid[y, x];
        }

        public int detailWidth => m.dW;
        public int detailHeight => m.dH;
        /// <summary>
        /// resolutionPerPatch is ignored here and every detail layer is cleared to the new size,
        /// while Unity uses that value to size its detail patches.
        /// </summary>
        public void SetDetailResolution(int detailResolution, int resolutionPerPatch)
        {
            m.dW = m.dH = Mathf.Max(0, detailResolution);
            for (int i = 0; i < m.details.Count; i++) m.details[i] = new int[m.dH, m.dW];
        }
        public DetailPrototype[] detailPrototypes
        {
            get => (DetailPrototype[])m.detailProtos.Clone();
            set
            {
                m.detailProtos = value == null ? new DetailPrototype[0] : (DetailPrototype[])value.Clone();
                while (m.details.Count < m.detailProtos.Length) m.details.Add(new int[m.dH, m.dW]);
                while (m.details.Count > m.detailProtos.Length) m.details.RemoveAt(m.details.Count - 1);
            }
        }
        public int[,] GetDetailLayer(int xBase, int yBase, int width, int height, int layer)
        {
            var r = new int[height, width]; var d = m.details[layer];
            for (int y = 0; y < height; y++) for (int x = 0; x < width; x++) r[y, x] = d[yBase + y, xBase + x];
            return r;
        }
        public void SetDetailLayer(int xBase, int yBase, int layer, int[,] map)
        {
            var d = m.details[layer];
            for (int y = 0; y < map.GetLength(0); y++) for (int x = 0; x < map.GetLength(1); x++)
                    if (yBase + y < m.dH && xBase + x < m.dW) d[yBase + y, xBase + x] = map[y, x];
        }
    }

    /// <summary>
    /// Only a rectangular grid with no cell gap or swizzle is modelled here, whereas Unity's Grid
    /// also has cellGap, cellLayout and cellSwizzle settings.
    /// </summary>
    public class GridLayout : Behaviour
    {
        public Vector3 cellSize = Vector3.one;
        public Vector3Int WorldToCell(Vector3 worldPosition)
        {
            var l = transform.InverseTransformPoint(worldPosition);
            return new Vector3Int(Mathf.FloorToInt(l.x / cellSize.x), Mathf.FloorToInt(l.y / cellSize.y), Mathf.FloorToInt(l.z / Mathf.Max(1e-6f, cellSize.z)));
        }
        public Vector3 CellToWorld(Vector3Int cell) => transform.TransformPoint(Vector3.Scale(cell, cellSize));
        public Vector3 GetCellCenterWorld(Vector3Int cell) => transform.TransformPoint(Vector3.Scale(cell, cellSize) + cellSize * 0.5f);
    }
    public class Grid : GridLayout { }
}
