/*
 * Tracks how wet the ground is from rain and draws it as small puddle patches that follow the
 * terrain near the player. GroundPuddleState holds the wetness, the last rain day and a drying
 * snapshot; Advance saves it as JSON under SaveKey on every step, and RestoreState reads it back.
 * Update steps the state every half second from the weather and the day cycle, then RefreshSurface
 * rebuilds the mesh when the player changes cell or after 8 seconds. Build scatters patches over
 * an 11×11 cell grid using a deterministic hash, and ContainsGroundPoint tests points against the
 * patches kept.
 */
using UnityEngine;
using UnityEngine.Rendering;
using Unity.Cinemachine;
using System.Collections.Generic;

[System.Serializable]
public sealed class GroundPuddleState
{
    public int version = 1;
    public float wetness;
    public int lastRainDay;
    public int dryingDay;
    public float dryingWetness;
    /// <summary>
    /// Rain fills the ground from 0 to 1 in 120 s, so a 0.5 s step adds about 0.0042.
    /// </summary>
    public const float FillSeconds = 120f;
    /// <summary>
    /// These are fractions of the day, so drying runs from 0.5 to 0.56 of it.
    /// </summary>
    public const float DryStart = 0.5f, DryEnd = 0.56f;
    public bool Valid => version == 1 && float.IsFinite(wetness) && wetness >= 0 && wetness <= 1 &&
        lastRainDay >= 0 && dryingDay >= 0 && float.IsFinite(dryingWetness) && dryingWetness >= 0 && dryingWetness <= 1;
    /// <summary>
    /// The ground dries only on a day after the last rain. At the first step past DryStart the
    /// current wetness is stored, and the wetness then fades linearly. For example, 0.8 at a day
    /// fraction of 0.53 gives 0.8 × (1 − 0.5) = 0.4.
    /// </summary>
    public void Advance(bool raining, int day, bool daytime, float dayFraction, float seconds)
    {
        if (raining)
        {
            lastRainDay = Mathf.Max(lastRainDay, day);
            dryingDay = 0;
            // Non-finite steps are skipped and negative steps add nothing.
            if (float.IsFinite(seconds)) wetness = Mathf.MoveTowards(wetness, 1, Mathf.Max(0, seconds) / FillSeconds);
        }
        else if (wetness > 0 && day > lastRainDay)
        {
            if (daytime && dayFraction >= DryStart)
            {
                if (dryingDay == 0) { dryingDay = day; dryingWetness = wetness; }
                wetness = dryingWetness * (1 - Mathf.InverseLerp(DryStart, DryEnd, dayFraction));
            }
            else if (dryingDay > 0 && (!daytime || day > dryingDay)) wetness = 0;
        }
    }
}

/// <summary>
/// Accumulated rain puddles on exposed ground. The surface is intentionally coarse but follows
/// the active terrain, skips holes, underwater and covered cells, and is rebuilt around the player;
/// no objects are recreated.
/// </summary>
[DisallowMultipleComponent]
public sealed class GroundRainPuddles : MonoBehaviour
{
    public const string SaveKey = "Weather.GroundPuddles.v1";
    const float CellSize = 8f;
    GroundPuddleState state;
    public static GroundRainPuddles Instance { get; private set; }
    public float Wetness => state?.wetness ?? 0f;
    public int LastRainDay => state?.lastRainDay ?? 0;
    public int PatchCount { get; private set; }
    public Mesh SurfaceMesh => mesh;
    readonly List<Patch> patches = new();
    /// <summary>
    /// This sentinel matches no real cell, so the next refresh always rebuilds.
    /// </summary>
    Vector2Int builtCell = new(int.MinValue, int.MinValue);
    WeatherLogic weather;
    GameObject surface;
    Mesh mesh;
    Material material;
    MeshRenderer meshRenderer;
    readonly List<Terrain> terrains = new();
    readonly List<Vector3> vertices = new(), normals = new();
    readonly List<Vector2> uvs = new();
    readonly List<Color> colors = new();
    readonly List<int> triangles = new();
    /// <summary>
    /// Each patch holds (grid + 1)² = 25 samples, with grid set to 4.
    /// </summary>
    readonly Vector3[] patchVertices = new Vector3[25], patchNormals = new Vector3[25];
    readonly RaycastHit[] hits = new RaycastHit[32];
    float nextBuild, elapsed;
    void Start() { Instance = this; weather = GetComponent<WeatherLogic>(); RestoreState(); }

    /// <summary>
    /// Re-reads persisted wetness after a new or existing save is assigned. The component
    /// can initialize before CardenSave loads, so a long-wet world could otherwise draw
    /// no puddles until the player started another rain.
    /// </summary>
    public void RestoreState()
    {
        // Data that is missing, cannot be parsed or fails Valid falls back to a fresh dry state.
        try { state = JsonUtility.FromJson<GroundPuddleState>(CardenSave.GetString(SaveKey, "")); } catch (System.ArgumentException) { state = null; }
        if (state == null || !state.Valid) state = new GroundPuddleState();
        builtCell = new Vector2Int(int.MinValue, int.MinValue);
    }
    void Update()
    {
        // These early returns come before elapsed is increased, so time spent paused or suspended
        // never counts toward wetting or drying.
        if (weather == null || !weather.HasInitialized || weather.DeveloperCycleActive || BoatDeparturePreview.IsActive ||
            CardenSave.WritesSuspended || CardenPauseMenu.IsPaused || Time.timeScale <= 0) return;
        elapsed += Time.deltaTime; if (elapsed < .5f) return;
        float seconds = elapsed; elapsed = 0;
        lightingManager cycle = weather.LightingManagerScript; if (cycle == null) return;
        // The day fraction is ElapsedDaySeconds divided by the day length, and the 0.01 floor
        // avoids dividing by zero.
        Advance(weather.isCurrentlyRaining, cycle.currentDay, cycle.isDaytime, cycle.ElapsedDaySeconds / Mathf.Max(.01f, cycle.dayDurationInSeconds), seconds);
        RefreshSurface();
    }
    public void Advance(bool raining, int day, bool daytime, float dayFraction, float seconds)
    {
        if (CardenSave.WritesSuspended) return;
        if (state == null) state = new GroundPuddleState();
        int lastRainBefore = state.lastRainDay; float wetnessBefore = state.wetness;
        state.Advance(raining, day, daytime, dayFraction, seconds);
        CardenSave.SetString(SaveKey, JsonUtility.ToJson(state));
        // A checkpoint is requested only when a new rain day is recorded or the puddles have just
        // dried to zero.
        if (lastRainBefore != state.lastRainDay || (wetnessBefore > 0 && state.wetness == 0)) CardenSave.RequestCheckpoint();
    }
    public void RefreshSurface()
    {
        // Below 0.005 the surface is hidden without being created or rebuilt.
        if (Wetness < .005f) { if (meshRenderer != null) meshRenderer.enabled = false; return; }
        if (!EnsureSurface()) return;
        Transform focus = playerMovement.Instance != null ? playerMovement.Instance.transform : Camera.main != null ? Camera.main.transform : null;
        if (focus == null) return;
        material.SetFloat("_Wetness", Wetness);
        material.SetVector("_Anchor", focus.position);
        meshRenderer.enabled = true;
        // For example, x = −3 gives floor(−0.375) = −1.
        var cell = new Vector2Int(Mathf.FloorToInt(focus.position.x / CellSize), Mathf.FloorToInt(focus.position.z / CellSize));
        if (cell == builtCell && Time.unscaledTime < nextBuild) return;
        builtCell = cell; nextBuild = Time.unscaledTime + 8;
        Build(cell);
    }
    /// <summary>
    /// The surface is created once. If the shader is missing or unsupported, it returns false and
    /// the load is tried again on the next refresh.
    /// </summary>
    bool EnsureSurface()
    {
        if (surface != null) return true;
        Shader shader = Resources.Load<Shader>("GroundRainPuddles");
        if (shader == null || !shader.isSupported) return false;
        material = new Material(shader) { name = "Subtle accumulated rain puddles" };
        mesh = new Mesh { name = "Terrain rain puddles" };
        mesh.MarkDynamic();
        surface = new GameObject("Rain puddles (ground)", typeof(MeshFilter), typeof(MeshRenderer));
        // This is layer 2, which the raycast mask in IsExposed leaves out.
        surface.layer = 2;
        surface.GetComponent<MeshFilter>().sharedMesh = mesh;
        meshRenderer = surface.GetComponent<MeshRenderer>();
        meshRenderer.sharedMaterial = material;
        meshRenderer.shadowCastingMode = ShadowCastingMode.Off;
        meshRenderer.receiveShadows = false;
        return true;
    }
    void Build(Vector2Int center)
    {
        vertices.Clear(); normals.Clear(); uvs.Clear(); colors.Clear(); triangles.Clear(); patches.Clear(); PatchCount = 0;
        Terrain.GetActiveTerrains(terrains); const int grid = 4;
        RainRoofOcclusion roofs = weather != null && weather.rainWeather != null ? weather.rainWeather.GetComponent<RainRoofOcclusion>() : null;
        for (int z = center.y - 5; z <= center.y + 5; z++) for (int x = center.x - 5; x <= center.x + 5; x++)
        {
            // Cells whose hash is above 0.78 get no patch. The hash depends only on the cell, so
            // each rebuild places the same patches.
            if (Hash(x, z, 0) > .78f) continue;
            Vector3 origin = new((x + .2f + Hash(x, z, 1) * .6f) * CellSize, 0, (z + .2f + Hash(x, z, 2) * .6f) * CellSize);
            if (!TryGround(origin, out Terrain terrain, out origin, out Vector3 sampleNormal) || !IsExposed(origin, roofs)) continue;
            // rx is between 2.5 and 4.5, and rz is 50% to 90% of rx.
            float rx = Mathf.Lerp(2.5f, 4.5f, Hash(x, z, 3)), rz = rx * Mathf.Lerp(.5f, .9f, Hash(x, z, 4));
            Quaternion rotation = Quaternion.Euler(0, Hash(x, z, 5) * 360f, 0); bool complete = true;
            // If any of the 25 samples is off this terrain, differs from the centre by more than
            // 0.16 in height, or is covered, the whole patch is rejected. Setting complete to
            // false also stops the outer loop.
            for (int row = 0; row <= grid && complete; row++) for (int col = 0; col <= grid; col++)
            {
                Vector3 sample = origin + rotation * new Vector3((col / (float)grid * 2 - 1) * rx, 0, (row / (float)grid * 2 - 1) * rz);
                if (!TryGround(sample, out Terrain sampleTerrain, out Vector3 point, out Vector3 normal) || sampleTerrain != terrain ||
                    Mathf.Abs(point.y - origin.y) > .16f || !IsExposed(point, roofs)) { complete = false; break; }
                // Vertices sit 0.018 above the sampled ground.
                patchVertices[row * (grid + 1) + col] = point + Vector3.up * .018f; patchNormals[row * (grid + 1) + col] = normal;
            }
            if (!complete) continue;
            int baseVertex = vertices.Count;
            for (int row = 0; row <= grid; row++) for (int col = 0; col <= grid; col++)
            {
                int i = row * (grid + 1) + col;
                vertices.Add(patchVertices[i]); normals.Add(patchNormals[i]); uvs.Add(new Vector2(col / (float)grid, row / (float)grid));
                colors.Add(new Color(Hash(x, z, 6), 1, 1, 1));
            }
            for (int row = 0; row < grid; row++) for (int col = 0; col < grid; col++)
            {
                // Each quad becomes two triangles. With a = row × 5 + col, these are (a, a + 5, a
                // + 1) and (a + 1, a + 5, a + 6).
                int a = baseVertex + row * (grid + 1) + col; triangles.Add(a); triangles.Add(a + grid + 1); triangles.Add(a + 1);
                triangles.Add(a + 1); triangles.Add(a + grid + 1); triangles.Add(a + grid + 2);
            }
            patches.Add(new Patch { center = origin, inverseRotation = Quaternion.Inverse(rotation), rx = rx, rz = rz, seed = Hash(x, z, 6) * 6.283f });
            PatchCount++;
        }
        mesh.Clear(); mesh.SetVertices(vertices); mesh.SetNormals(normals); mesh.SetUVs(0, uvs); mesh.SetColors(colors);
        mesh.SetTriangles(triangles, 0); mesh.RecalculateBounds();
    }
    /// <summary>
    /// Whether a ground point lies inside a visible puddle patch; puddles below 4% wetness
    /// count as dry.
    /// </summary>
    public bool ContainsGroundPoint(Vector3 ground)
    {
        if (!isActiveAndEnabled || Wetness < .04f || meshRenderer == null || !meshRenderer.enabled) return false;
        // Patches grow with the square root of wetness. For example, wetness 0.25 gives a scale of
        // 0.725.
        float scale = Mathf.Lerp(.45f, 1, Mathf.Sqrt(Mathf.Clamp01(Wetness)));
        foreach (Patch candidate in patches)
        {
            if (Mathf.Abs(ground.y - candidate.center.y) > .25f) continue;
            Vector3 local = candidate.inverseRotation * (ground - candidate.center);
            // A result of 1 lies on the scaled ellipse.
            Vector2 point = new(local.x / (candidate.rx * scale), local.z / (candidate.rz * scale));
            float angle = Mathf.Atan2(point.y, point.x);
            // The wavy boundary lies between 0.70 and 0.96 and is inset by 0.07, so any point
            // under 0.63 is always inside.
            float boundary = .83f + .08f * Mathf.Sin(angle * 3f + candidate.seed) + .05f * Mathf.Cos(angle * 5f - candidate.seed);
            if (point.magnitude < boundary - .07f) return true;
        }
        return false;
    }
    /// <summary>
    /// Only the first terrain whose XZ area contains the sample is used. Holes, slopes with a
    /// normal y below 0.985, and points outside every terrain all fail.
    /// </summary>
    bool TryGround(Vector3 sample, out Terrain owner, out Vector3 point, out Vector3 normal)
    {
        owner = null; point = sample; normal = Vector3.up;
        foreach (Terrain terrain in terrains)
        {
            TerrainData data = terrain.terrainData; Vector3 local = sample - terrain.transform.position;
            if (local.x < 0 || local.z < 0 || local.x >= data.size.x || local.z >= data.size.z) continue;
            float u = local.x / data.size.x, v = local.z / data.size.z;
            if (data.IsHole(Mathf.Clamp((int)(u * data.holesResolution), 0, data.holesResolution - 1), Mathf.Clamp((int)(v * data.holesResolution), 0, data.holesResolution - 1))) return false;
            normal = data.GetInterpolatedNormal(u, v); if (normal.y < .985f) return false;
            point.y = terrain.SampleHeight(sample) + terrain.transform.position.y; owner = terrain; return true;
        }
        return false;
    }
    /// <summary>Rejects submerged terrain and overhead cover.</summary>
    bool IsExposed(Vector3 ground, RainRoofOcclusion roof)
    {
        if (FishingWaterZone.TryGetSurfaceHeight(ground, out float water) && ground.y < water + .05f ||
            roof != null && roof.IsSheltered(ground)) return false;
        // The ray starts 12 units above the point and reaches 0.1 below it. It ignores triggers
        // and layer 2.
        int count = Physics.RaycastNonAlloc(ground + Vector3.up * 12f, Vector3.down, hits, 12.1f, ~(1 << 2), QueryTriggerInteraction.Ignore);
        for (int i = 0; i < count; i++)
        {
            RaycastHit hit = hits[i]; Collider collider = hit.collider;
            // The terrain, hits within 0.06 above the ground, players, NPCs, grass and mushrooms
            // do not count as cover. Any other hit does.
            if (collider is TerrainCollider || hit.point.y < ground.y + .06f || collider.GetComponentInParent<playerMovement>() != null ||
                collider.GetComponentInParent<NPCSharedLogic>() != null ||
                collider.CompareTag("Grass-Interactive") || collider.CompareTag("Mushroom-Interactive")) continue;
            return false;
        }
        // A full hit buffer may have missed cover, so it counts as sheltered.
        return count < hits.Length;
    }
    static float Hash(int x, int z, uint salt)
    {
        // The low 24 bits are divided by 2²⁴, giving a value in [0, 1).
        unchecked { uint h = (uint)(x * 374761393 + z * 668265263 + salt * 1442695041); h = (h ^ (h >> 13)) * 1274126177; return ((h ^ (h >> 16)) & 16777215) / 16777216f; }
    }
    void OnDisable() { if (meshRenderer != null) meshRenderer.enabled = false; }
    void OnDestroy() { if (Instance == this) Instance = null; if (surface != null) Destroy(surface); if (mesh != null) Destroy(mesh); if (material != null) Destroy(material); }

    struct Patch { public Vector3 center; public Quaternion inverseRotation; public float rx, rz, seed; }
}
