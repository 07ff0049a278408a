/*
 * Builds and animates a grid mesh of a wave breaking toward a beach, in both edit and play mode.
 * Build fits a shoreline curve across the width and places each grid row along that curve's
 * normals, from the approach offset to the wash offset. It also records the terrain height under
 * every vertex. Animate then raises a moving crest over those stored positions and writes a
 * per-vertex colour whose red holds crest strength and whose alpha holds opacity. Build must run
 * before Animate, because Animate reads the arrays Build allocates.
 */
using UnityEngine;

[ExecuteAlways]
[RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
public sealed class ShoreBreakingWave : MonoBehaviour
{
    [Min(2f)] public float width = 18f;
    [Range(0.1f, 2f)] public float crestHeight = 0.65f;
    [Min(3f)] public float cycleSeconds = 9f;
    [Tooltip("Local +Z points toward the beach. Position the object at sea level.")]
    public float approachDistance = 7f;
    public float washDistance = 3f;
    [Tooltip("Fit the breaker to the terrain shoreline at this object's water level.")]
    public bool followShoreline = true;
    [Min(2f)] public float shorelineSearchDistance = 25f;

    /// <summary>
    /// Per-column shoreline points and their beachward unit normals in local space, plus the flat
    /// un-animated position of each vertex; filled by FitShoreline and Build.
    /// </summary>
    Vector3[] shoreline, shoreDirections, surfacePositions;
    /// <summary>
    /// Grid resolution is Across columns along the shore and Along rows toward the beach, giving
    /// (48+1)*(32+1) = 1617 vertices.
    /// </summary>
    const int Across = 48, Along = 32;
    Mesh mesh;
    Vector3[] vertices;
    Color[] colors;
    /// <summary>
    /// Per-vertex resting height in local space: the highest terrain under the vertex, or the
    /// object's own level, plus a small lift.
    /// </summary>
    float[] ground;

    /// <summary>
    /// Rebuilding on enable recreates the mesh that OnDisable destroyed.
    /// </summary>
    void OnEnable() => Build();

    void OnValidate()
    {
        // Inspector edits rebuild only while enabled, because otherwise OnDisable has already
        // released the mesh.
        if (isActiveAndEnabled) Build();
    }

    void Build()
    {
        // The mesh is created once and reused; DontSave keeps it out of the saved scene, and
        // MarkDynamic suits the per-frame vertex rewrites.
        if (mesh == null) { mesh = new Mesh { name = "Shore Breaker Preview", hideFlags = HideFlags.DontSave }; mesh.MarkDynamic(); }
        int n = (Across + 1) * (Along + 1);
        vertices = new Vector3[n];
        colors = new Color[n];
        ground = new float[n];
        surfacePositions = new Vector3[n];
        // Must run after the arrays are allocated and before the loop below, which reads shoreline
        // and shoreDirections.
        FitShoreline();
        var uvs = new Vector2[n];
        var triangles = new int[Across * Along * 6];
        for (int z = 0; z <= Along; z++)
        for (int x = 0; x <= Across; x++)
        {
            int i = z * (Across + 1) + x;
            uvs[i] = new Vector2(x / (float)Across, z / (float)Along);
            // Row z slides from -approachDistance to +washDistance along the column's shore
            // normal; with the defaults 7 and 3, the middle row (v = 0.5) sits 2 units seaward of
            // the shoreline point.
            var flat = shoreline[x] + shoreDirections[x] * Mathf.Lerp(-approachDistance, washDistance, uvs[i].y);
            surfacePositions[i] = flat;
            var worldPoint = transform.TransformPoint(flat);
            // Ground defaults to the object's water level, so vertices over open water or outside
            // every terrain stay flat; terrains can only raise it.
            var groundY = transform.position.y;
            foreach (var active in Terrain.activeTerrains)
            {
                var offset = worldPoint - active.transform.position;
                var size = active.terrainData.size;
                // Only terrains whose footprint contains the point are sampled, and where terrains
                // overlap the highest one wins.
                if (offset.x >= 0f && offset.z >= 0f && offset.x <= size.x && offset.z <= size.z)
                    groundY = Mathf.Max(groundY, active.SampleHeight(worldPoint) + active.transform.position.y);
            }
            // Stored relative to the object's height, with a small constant lift added.
            ground[i] = groundY - transform.position.y + 0.045f;
        }
        int t = 0;
        // Two triangles per grid cell: first v, the vertex above it (v+Across+1) and v+1; then
        // v+1, the upper vertex and the upper-right vertex (v+Across+2).
        for (int z = 0; z < Along; z++)
        for (int x = 0; x < Across; x++)
        {
            int v = z * (Across + 1) + x;
            triangles[t++] = v;
            triangles[t++] = v + Across + 1;
            triangles[t++] = v + 1;
            triangles[t++] = v + 1;
            triangles[t++] = v + Across + 1;
            triangles[t++] = v + Across + 2;
        }
        // Clearing first means the new triangle indices are never checked against an older vertex
        // array.
        mesh.Clear();
        mesh.vertices = vertices;
        mesh.uv = uvs;
        mesh.triangles = triangles;
        GetComponent<MeshFilter>().sharedMesh = mesh;
        // The vertex array assigned above is still all zeros; Animate(0) fills it and the colours
        // for the start of the cycle.
        Animate(0f);
    }

    /// <summary>
    /// Returns the height of the first active terrain whose footprint contains the local point, or
    /// false when none does; unlike the loop in Build, it does not take the maximum over
    /// overlapping terrains.
    /// </summary>
    bool SampleGround(Vector3 local, out float height)
    {
        var worldPoint = transform.TransformPoint(local);
        foreach (var active in Terrain.activeTerrains)
        {
            var offset = worldPoint - active.transform.position;
            var size = active.terrainData.size;
            if (offset.x < 0f || offset.z < 0f || offset.x > size.x || offset.z > size.z) continue;
            height = active.SampleHeight(worldPoint) + active.transform.position.y;
            return true;
        }
        height = 0f;
        return false;
    }

    /// <summary>
    /// For each of the Across+1 columns spread over the width, this finds where the terrain rises
    /// through the object's water level, then smooths the resulting curve and derives its normals.
    /// </summary>
    void FitShoreline()
    {
        shoreline = new Vector3[Across + 1];
        shoreDirections = new Vector3[Across + 1];
        for (int x = 0; x <= Across; x++)
        {
            // Columns span -width/2 to +width/2; with width 18, column 12 of 48 sits at -4.5.
            float lateral = (x / (float)Across - 0.5f) * width;
            // If no crossing is found, or followShoreline is off, shoreZ stays 0, which gives a
            // straight line through the object.
            float best = float.PositiveInfinity, shoreZ = 0f;
            if (followShoreline)
            {
                float previousZ = -shorelineSearchDistance;
                bool previousHit = SampleGround(new Vector3(lateral, 0f, previousZ), out float previousHeight);
                // Marches 160 equal steps from -search to +search along local Z; with a search
                // distance of 25, each step is 50/160 = 0.3125 units.
                for (int step = 1; step <= 160; step++)
                {
                    float currentZ = Mathf.Lerp(-shorelineSearchDistance, shorelineSearchDistance, step / 160f);
                    bool currentHit = SampleGround(new Vector3(lateral, 0f, currentZ), out float currentHeight);
                    // A crossing is a step where the ground goes from at or below the water level
                    // to above it, that is, from water to land moving toward +Z; both samples must
                    // hit terrain.
                    if (currentHit && previousHit && previousHeight <= transform.position.y && currentHeight > transform.position.y)
                    {
                        // Interpolates the exact crossing within the step; for example, heights
                        // -0.2 and 0.3 around level 0 place it 40% of the way from previousZ.
                        float acrossShore = Mathf.Lerp(previousZ, currentZ, Mathf.InverseLerp(previousHeight, currentHeight, transform.position.y));
                        // Among several crossings, the one nearest the object's origin is kept.
                        if (Mathf.Abs(acrossShore) < best) { best = Mathf.Abs(acrossShore); shoreZ = acrossShore; }
                    }
                    previousHeight = currentHeight;
                    previousHit = currentHit;
                    previousZ = currentZ;
                }
            }
            shoreline[x] = new Vector3(lateral, 0f, shoreZ);
        }
        // Four passes of a 1-2-1 kernel on Z, with the two end columns left unchanged; cloning the
        // source keeps each pass from reading values it has already changed.
        for (int smooth = 0; smooth < 4; smooth++)
        {
            var source = (Vector3[])shoreline.Clone();
            for (int x = 1; x < Across; x++) shoreline[x].z = (source[x - 1].z + source[x].z * 2f + source[x + 1].z) * 0.25f;
        }
        for (int x = 0; x <= Across; x++)
        {
            // Uses a central difference, falling back to one-sided at the ends; the normal rotates
            // this tangent by 90° in the XZ plane, so a tangent along +X gives +Z, which is
            // beachward.
            var tangent = shoreline[Mathf.Min(x + 1, Across)] - shoreline[Mathf.Max(x - 1, 0)];
            shoreDirections[x] = new Vector3(-tangent.z, 0f, tangent.x).normalized;
        }
    }

    void Update()
    {
        // Skips frames while disabled, since OnDisable nulls the mesh.
        if (mesh == null) return;
        double time = Time.timeAsDouble;
        // Phase is the normalised 0..1 position in the current cycle; the modulo is taken in
        // double so large time values keep their precision.
        Animate((float)(time % cycleSeconds) / cycleSeconds);
    }

    void Animate(float phase)
    {
        // The crest travels, eased, during the first 85% of the cycle and then holds at the end
        // for the rest.
        float phaseX = Mathf.SmoothStep(0f, 1f, Mathf.Min(phase / 0.85f, 1f));
        // The crest starts 1 unit inside the far edge and ends at the wash edge; with the defaults
        // it runs from -6 to 3.
        float crest = Mathf.Lerp(-approachDistance + 1f, washDistance, phaseX);
        float strength = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(-1.5f, 1f, crest));
        // Falls from 1 to 0 as the crest moves from 0.3 seaward of the shoreline to 2 units
        // beachward, flattening the wave as it washes up.
        float waterAvailable = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(-0.3f, 2f, crest));
        // Fades in over the first 12% of the cycle and out between 77% and 96%, so the wave is
        // invisible when the phase wraps from 1 back to 0.
        float visibility = Mathf.SmoothStep(0f, 1f, phase / 0.12f) * (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.77f, 0.96f, phase)));

        for (int z = 0; z <= Along; z++)
        for (int x = 0; x <= Across; x++)
        {
            int i = z * (Across + 1) + x;
            float along = x / (float)Across;
            float approach = Mathf.Lerp(-approachDistance, washDistance, z / (float)Along);
            // Signed distance from this row to the crest, with a small sine wobble along the shore
            // so the crest line is not straight.
            float bowX = approach - crest - Mathf.Sin(along * 8f) * 0.25f;
            // Gaussian bump around the crest; its denominator grows with strength from 0.65 to
            // 2.2, widening the bump near shore.
            float curl = Mathf.Exp(-bowX * bowX / Mathf.Lerp(0.65f, 2.2f, strength));
            // Tapers the two lateral ends, so the outer 15% of the width on each side ramps from 0
            // to 1.
            float edge = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(Mathf.Min(along, 1f - along) / 0.15f));
            float offset = curl * strength * waterAvailable * crestHeight * .65f;
            // Pushes vertices near the crest beachward along the column's shore normal.
            vertices[i] = surfacePositions[i] + shoreDirections[x] * offset;
            // Height overwrites y outright; the edge taper applies here but not to the horizontal
            // push above.
            vertices[i].y = ground[i] + curl * crestHeight * waterAvailable * edge;
            // Alpha is scaled from 1 at the shoreline down to 0.4 by 1.5 units beachward.
            float wetShore = Mathf.Lerp(1f, .4f, Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0f, 1.5f, approach)));
            // Red carries strength, and alpha combines the crest, the end taper, the cycle fade
            // and the shore fade.
            colors[i] = new Color(strength, 0f, 0f, curl * edge * visibility * wetShore);
        }
        mesh.vertices = vertices;
        mesh.colors = colors;
        // Bounds must follow the moving vertices so culling does not clip the crest.
        mesh.RecalculateBounds();
    }

    void OnDisable()
    {
        if (mesh == null) return;
        // Destroy is only allowed in play mode; edit mode needs DestroyImmediate.
        if (Application.isPlaying) Object.Destroy(mesh);
        else Object.DestroyImmediate(mesh);
        mesh = null;
    }

    /// <summary>
    /// Returns the nearest of the Across+1 shoreline samples in world space, not a point on a
    /// continuous curve; before any build it returns the object's position.
    /// </summary>
    public Vector3 ClosestShorePoint(Vector3 listener)
    {
        var best = transform.position;
        float bestDistance = float.PositiveInfinity;
        if (shoreline == null) return best;
        foreach (var local in shoreline)
        {
            var candidate = transform.TransformPoint(local);
            float distance = (listener - candidate).sqrMagnitude;
            if (distance < bestDistance) { bestDistance = distance; best = candidate; }
        }
        return best;
    }
}
