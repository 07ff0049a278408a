/*
 * Blends a Dirt-Default splat layer into terrain around registered ResourceGroundDirt owners while
 * leaving the authored TerrainData as it was. The first time a terrain is painted, GetSurface
 * gives it a DontSave copy of its data, adding the dirt layer if it is missing, and points the
 * terrain and its collider at that copy. In play mode Add only queues owners. A DontDestroyOnLoad
 * driver then calls FlushPending from LateUpdate, which turns queued owners into stamps and
 * rebuilds each dirty rectangle from the original alphamaps plus a radial dirt falloff. RestoreAll
 * puts the original data and property blocks back and destroys the copies.
 */
using System.Collections.Generic;
using UnityEngine;

/// Paints nearby terrain under resource holes. Runtime copies keep authored assets untouched.
public sealed class ResourceTerrainPaint : MonoBehaviour
{
    /// <summary>
    /// The one object whose LateUpdate flushes pending work and whose destruction restores the
    /// terrains; it is null until EnsureDriver creates it in play mode.
    /// </summary>
    private static ResourceTerrainPaint driver;

    /// <summary>
    /// Runs when a play session starts, before scenes load. Static fields can outlive a session, so
    /// any terrain still holding a runtime copy is restored here and the old driver reference is
    /// dropped.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetSession()
    {
        RestoreAll();
        driver = null;
    }

    /// <summary>
    /// Returns the first non-null layer named exactly Dirt-Default on any active terrain, or null
    /// when none has it.
    /// </summary>
    static TerrainLayer DirtLayer()
    {
        foreach (Terrain active in Terrain.activeTerrains)
            foreach (TerrainLayer layer in active.terrainData.terrainLayers)
                if (layer != null && layer.name == "Dirt-Default") return layer;
        return null;
    }

    public static void Add(ResourceGroundDirt owner)
    {
        // In play mode the owner is only queued for the driver's next FlushPending. In edit mode
        // it is stamped at once, and its cells wait in the surface's dirty rectangle until a flush
        // runs.
        if (owner == null) return;
        if (Application.isPlaying)
        {
            // pendingOwners is a set, so adding the same owner twice before a flush queues it
            // once.
            pendingOwners.Add(owner);
            EnsureDriver();
            return;
        }
        ApplyOwner(owner);
    }

    /// <summary>
    /// Adds one stamp to each active terrain that the owner's padded radius reaches. A terrain with
    /// no dirt layer, or one that already holds a stamp for this owner, is skipped, so applying an
    /// owner again adds no second stamp.
    /// </summary>
    static void ApplyOwner(ResourceGroundDirt owner)
    {
        if (owner == null || !owner.isActiveAndEnabled) return;

        foreach (Terrain terrain in Terrain.activeTerrains)
        {
            if (terrain == null || terrain.terrainData == null) continue;
            TerrainData data = terrain.terrainData;
            // Offset from the terrain origin in world units; only x and z are used.
            Vector3 local = owner.PaintCenter - terrain.transform.position;

            // World size of one alphamap cell. For example, a 1000 m terrain with a 512 alphamap
            // gives about 1.95 m per cell.
            float cellWidth = data.size.x / data.alphamapWidth;
            float cellHeight = data.size.z / data.alphamapHeight;

            // Paint only a small guaranteed footprint.
            float minimum = Mathf.Max(0.8f, owner.MinimumCellRadius);
            // Example: with PaintRadius.x 0.5 m, a 1.95 m cell and a minimum of 0.8, radius.x
            // becomes 1.56 m.
            Vector2 radius = new Vector2(
                Mathf.Max(owner.PaintRadius.x, cellWidth * minimum),
                Mathf.Max(owner.PaintRadius.y, cellHeight * minimum));

            // Tests the padded rectangle against the terrain's extent in local space, so an owner
            // near a seam stamps both neighbouring terrains.
            bool overlaps = local.x + radius.x >= 0f && local.z + radius.y >= 0f &&
                            local.x - radius.x <= data.size.x && local.z - radius.y <= data.size.z;
            if (!overlaps) continue;
            // GetSurface is reached only for terrains that overlap, so a data copy is made only
            // for terrains that are actually painted.
            Surface surface = GetSurface(terrain);
            if (surface == null || surface.dirtLayer < 0 || surface.stamps.ContainsKey(owner)) continue;

            // The cell rectangle is measured on the runtime copy, which is the data FlushPending
            // later rewrites.
            Stamp stamp = new Stamp { center = owner.PaintCenter, radius = radius, cells = Cells(local, radius, surface.runtime) };
            surface.stamps.Add(owner, stamp);
            Dirty(surface, stamp.cells);
        }
    }

    /// <summary>
    /// Returns the runtime copy now assigned to the terrain and passes the unpainted authored data
    /// out through baseline; calling it creates the copy if it does not exist yet.
    /// </summary>
    public static TerrainData GetPlacementData(Terrain terrain, out TerrainData baseline)
    {
        Surface surface = GetSurface(terrain);
        baseline = surface.original;
        return surface.runtime;
    }

    static Surface GetSurface(Terrain terrain)
    {
        Surface surface;
        if (!surfaces.TryGetValue(terrain, out surface))
        {
            TerrainData original = terrain.terrainData;
            TerrainLayer dirtLayer = DirtLayer();

            // The Dirt layer is appended to the copy only when it is missing,
            // so it is never added twice.
            TerrainData runtime = Object.Instantiate(original);
            // DontSave keeps the copy out of saved scenes and assets; RestoreAll destroys it.
            runtime.name = original.name + " (resource paint runtime)";
            runtime.hideFlags = HideFlags.DontSave;

            // The index found or appended here is the splat channel FlushPending writes dirt into.
            // It stays -1 when no terrain has a dirt layer, and ApplyOwner then skips this
            // terrain.
            List<TerrainLayer> layers = new List<TerrainLayer>(runtime.terrainLayers);
            int dirt = layers.FindIndex(candidate => candidate != null && candidate.name == "Dirt-Default");
            if (dirt < 0 && dirtLayer != null)
            {
                dirt = layers.Count;
                layers.Add(dirtLayer);
                runtime.terrainLayers = layers.ToArray();
            }
            surface = new Surface
            {
                terrain = terrain,
                original = original,
                runtime = runtime,
                collider = terrain.GetComponent<TerrainCollider>(),
                dirtLayer = dirt,
                originalProperties = new MaterialPropertyBlock(),
                paintProperties = new MaterialPropertyBlock()
            };
            // Takes two snapshots of the current splat block: RestoreAll reapplies the first
            // unchanged, and BindPaintMaps reuses and changes the second.
            terrain.GetSplatMaterialPropertyBlock(surface.originalProperties);
            terrain.GetSplatMaterialPropertyBlock(surface.paintProperties);
            terrain.terrainData = runtime;
            // The collider is switched only if it used the authored data, so a collider bound to
            // other data keeps it.
            if (surface.collider != null && surface.collider.terrainData == original)
                surface.collider.terrainData = runtime;
            surfaces.Add(terrain, surface);
            BindPaintMaps(surface);
        }
        // Called on every lookup, so the driver also exists for surfaces first reached through
        // GetPlacementData.
        EnsureDriver();
        return surface;
    }

    static void EnsureDriver()
    {
        if (Application.isPlaying && driver == null)
        {
            driver = new GameObject("Resource terrain paint").AddComponent<ResourceTerrainPaint>();
            DontDestroyOnLoad(driver.gameObject);
        }
    }

    /// <summary>
    /// Turns a local rectangle into texel indices. The minimum is clamped to [0, size-1] and the
    /// exclusive maximum to [1, size]. For example, a 513 map on 1000 m gives a scale of 0.512;
    /// local.x 100 with radius 2 gives floor(50.18)=50 to ceil(52.22)+1=54, which is 4 texels wide.
    /// </summary>
    static RectInt Cells(Vector3 local, Vector2 radius, TerrainData data)
    {
        float xScale = (data.alphamapWidth - 1) / data.size.x;
        float yScale = (data.alphamapHeight - 1) / data.size.z;
        int minX = Mathf.Clamp(Mathf.FloorToInt((local.x - radius.x) * xScale), 0, data.alphamapWidth - 1);
        int minY = Mathf.Clamp(Mathf.FloorToInt((local.z - radius.y) * yScale), 0, data.alphamapHeight - 1);
        int maxX = Mathf.Clamp(Mathf.CeilToInt((local.x + radius.x) * xScale) + 1, 1, data.alphamapWidth);
        int maxY = Mathf.Clamp(Mathf.CeilToInt((local.z + radius.y) * yScale) + 1, 1, data.alphamapHeight);
        return new RectInt(minX, minY, maxX - minX, maxY - minY);
    }

    /// <summary>
    /// Grows the surface's single dirty rectangle to the bounding box of itself and cells; if
    /// nothing is pending, the old rectangle is replaced instead. For example, (10,10,4,4) plus
    /// (20,12,2,2) gives (10,10,12,4).
    /// </summary>
    static void Dirty(Surface surface, RectInt cells)
    {
        if (!surface.pending)
        {
            surface.dirty = cells;
        }
        else
        {
            int minX = Mathf.Min(surface.dirty.xMin, cells.xMin);
            int minY = Mathf.Min(surface.dirty.yMin, cells.yMin);
            surface.dirty = new RectInt(minX, minY,
                Mathf.Max(surface.dirty.xMax, cells.xMax) - minX,
                Mathf.Max(surface.dirty.yMax, cells.yMax) - minY);
        }
        surface.pending = true;
    }

    /// <summary>
    /// Dequeues the owner and drops its stamp from every surface. Its cells are marked dirty, so
    /// the next flush repaints them from the original alphamaps without it.
    /// </summary>
    public static void Remove(ResourceGroundDirt owner)
    {
        pendingOwners.Remove(owner);
        foreach (Surface surface in surfaces.Values)
        {
            if (!surface.stamps.TryGetValue(owner, out Stamp stamp)) continue;
            surface.stamps.Remove(owner);
            Dirty(surface, stamp.cells);
        }
    }

    public static void FlushPending()
    {
        // The queue is copied to a buffer first because the loop re-adds owners whose scene has
        // not loaded yet.
        ownerBuffer.Clear();
        ownerBuffer.AddRange(pendingOwners);
        pendingOwners.Clear();
        foreach (ResourceGroundDirt owner in ownerBuffer)
        {
            // Destroyed or disabled owners are dropped rather than retried.
            if (owner == null || !owner.isActiveAndEnabled) continue;
            if (!owner.gameObject.scene.isLoaded) { pendingOwners.Add(owner); continue; }
            ApplyOwner(owner);
        }
        ownerBuffer.Clear();
        foreach (Surface surface in surfaces.Values)
        {
            // Surfaces whose terrain or authored data has been destroyed keep their pending flag
            // and are skipped.
            if (!surface.pending || surface.terrain == null || surface.original == null) continue;
            surface.pending = false;
            RectInt region = surface.dirty;
            // Every flush rebuilds the region from the authored alphamaps, so removed stamps
            // vanish and repeated flushes do not pile up dirt.
            float[,,] source = surface.original.GetAlphamaps(region.x, region.y,
                region.width, region.height);
            int layerCount = surface.runtime.alphamapLayers;
            // When the copy gained an appended dirt layer, the source has one channel fewer. Its
            // data is copied into a wider array whose extra channel starts at zero.
            float[,,] runtime = source.GetLength(2) == layerCount
                ? source : new float[region.height, region.width, layerCount];
            if (runtime != source)
                for (int y = 0; y < region.height; y++)
                    for (int x = 0; x < region.width; x++)
                        for (int layer = 0; layer < source.GetLength(2); layer++)
                            runtime[y, x, layer] = source[y, x, layer];

            float[,] wetness = new float[region.height, region.width];
            // Texel spacing that matches Cells: texel 0 lies on the near edge of the terrain and
            // the last texel lies on the far edge.
            float cellWidth = surface.runtime.size.x / (surface.runtime.alphamapWidth - 1);
            float cellHeight = surface.runtime.size.z / (surface.runtime.alphamapHeight - 1);
            foreach (Stamp stamp in surface.stamps.Values)
            {
                if (!region.Overlaps(stamp.cells)) continue;
                for (int y = Mathf.Max(region.yMin, stamp.cells.yMin);
                     y < Mathf.Min(region.yMax, stamp.cells.yMax); y++)
                    for (int x = Mathf.Max(region.xMin, stamp.cells.xMin);
                         x < Mathf.Min(region.xMax, stamp.cells.xMax); x++)
                    {
                        float worldX = surface.terrain.transform.position.x +
                                       x * cellWidth;
                        float worldZ = surface.terrain.transform.position.z +
                                       y * cellHeight;
                        float nx = (worldX - stamp.center.x) / stamp.radius.x;
                        float nz = (worldZ - stamp.center.z) / stamp.radius.y;
                        // Falloff by normalised elliptical distance d: full dirt for d ≤ 0.45,
                        // easing to zero at d ≥ 1. For example, d 0.725 gives InverseLerp 0.5,
                        // then SmoothStep 0.5, so t is 0.5.
                        float t = 1f - Mathf.SmoothStep(0f, 1f,
                            Mathf.InverseLerp(0.45f, 1f, Mathf.Sqrt(nx * nx + nz * nz)));
                        // Overlapping stamps keep the stronger value instead of adding, so
                        // coverage stays within 0 to 1.
                        wetness[y - region.y, x - region.x] =
                            Mathf.Max(wetness[y - region.y, x - region.x], t);
                    }
            }

            for (int y = 0; y < region.height; y++)
                for (int x = 0; x < region.width; x++)
                {
                    // Scaling every layer by 1 - amount and adding amount to the dirt channel
                    // keeps the texel's weight sum. For example, (0.6, 0.4, 0) with amount 0.5 and
                    // dirt at index 2 becomes (0.3, 0.2, 0.5).
                    float amount = wetness[y, x];
                    if (amount <= 0f) continue;
                    for (int layer = 0; layer < layerCount; layer++)
                        runtime[y, x, layer] *= 1f - amount;
                    runtime[y, x, surface.dirtLayer] += amount;
                }

            surface.runtime.SetAlphamaps(region.x, region.y, runtime);
            // Rebinding after the write points the material at the updated alphamap textures.
            BindPaintMaps(surface);
        }
    }

    // Runtime-generated alphamaps are not acknowledged by this terrain material,
    // even when their resolution and channel count match. Supply the runtime
    // alphamap textures and the per-layer edge controls.
    static void BindPaintMaps(Surface surface)
    {
        Material material = surface.terrain.materialTemplate;
        // Only materials that expose _EdgeControlCount are rebound; for any other material the
        // terrain keeps its own splat block.
        if (material == null || !material.HasProperty("_EdgeControlCount")) return;
        Texture2D[] maps = surface.runtime.alphamapTextures;
        MaterialPropertyBlock properties = surface.paintProperties;
        // The block is first refreshed from the terrain, so properties set elsewhere are kept.
        surface.terrain.GetSplatMaterialPropertyBlock(properties);
        properties.SetFloat("_EdgeControlCount", maps.Length);
        // Five control slots are always written, and slots past the runtime textures get the black
        // texture.
        for (int i = 0; i < 5; i++)
        {
            properties.SetTexture("_EdgeControl" + i, i < maps.Length ? maps[i] : Texture2D.blackTexture);
            foreach (string prefix in new[] { "_EdgeGrass", "_EdgeDirt", "_EdgeSand", "_MountainLayer" })
            {
                string property = prefix + i;
                if (!material.HasProperty(property)) continue;
                Vector4 vector = material.GetVector(property);
                // The vector is changed only when the dirt layer was appended past the authored
                // layers, and only for slot dirtLayer / 4: its component becomes 1 for _EdgeDirt
                // and 0 for the other prefixes. For example, dirt index 5 sets component 1 of the
                // slot-1 vectors.
                if (surface.dirtLayer >= surface.original.terrainLayers.Length &&
                    surface.dirtLayer / 4 == i)
                    vector[surface.dirtLayer % 4] = prefix == "_EdgeDirt" ? 1f : 0f;
                properties.SetVector(property, vector);
            }
        }
        surface.terrain.SetSplatMaterialPropertyBlock(properties);
    }

    /// <summary>
    /// The terrain and collider are reverted only while they still use the runtime copy. Copies are
    /// destroyed with Destroy in play mode and DestroyImmediate otherwise, and every surface and
    /// its stamps are forgotten.
    /// </summary>
    public static void RestoreAll()
    {
        pendingOwners.Clear();
        ownerBuffer.Clear();
        foreach (Surface surface in surfaces.Values)
        {
            if (surface.terrain != null && surface.terrain.terrainData == surface.runtime)
            {
                surface.terrain.terrainData = surface.original;
                surface.terrain.SetSplatMaterialPropertyBlock(surface.originalProperties);
            }
            if (surface.collider != null && surface.collider.terrainData == surface.runtime)
                surface.collider.terrainData = surface.original;
            if (surface.runtime != null)
            {
                if (Application.isPlaying) Destroy(surface.runtime);
                else DestroyImmediate(surface.runtime);
            }
        }
        surfaces.Clear();
    }

    void LateUpdate()
    {
        // Flushing after all Update calls means owners added this frame are painted in the same
        // frame.
        FlushPending();
    }

    void OnApplicationQuit()
    {
        // Only the registered driver restores, so another instance of this component leaves the
        // paint in place.
        if (driver == this) RestoreAll();
    }

    void OnDestroy()
    {
        if (driver != this) return;
        RestoreAll();
        driver = null;
    }

    /// <summary>
    /// One Surface per painted terrain, keyed by the Terrain component.
    /// </summary>
    static readonly Dictionary<Terrain, Surface> surfaces = new Dictionary<Terrain, Surface>();
    static readonly HashSet<ResourceGroundDirt> pendingOwners = new HashSet<ResourceGroundDirt>();
    static readonly List<ResourceGroundDirt> ownerBuffer = new List<ResourceGroundDirt>();

    sealed class Stamp
    {
        public Vector3 center;
        public Vector2 radius;
        public RectInt cells;
    }

    /// <summary>
    /// dirty is meaningful only while pending is true; together they hold the one rectangle waiting
    /// for repaint.
    /// </summary>
    sealed class Surface
    {
        public Terrain terrain;
        public TerrainCollider collider;
        public TerrainData original;
        public TerrainData runtime;
        /// <summary>
        /// Splat channel of the dirt layer in the runtime copy, or -1 if there is none.
        /// </summary>
        public int dirtLayer;
        public MaterialPropertyBlock originalProperties;
        public MaterialPropertyBlock paintProperties;
        public RectInt dirty;
        public bool pending;
        public readonly Dictionary<ResourceGroundDirt, Stamp> stamps = new Dictionary<ResourceGroundDirt, Stamp>();
    }
}
