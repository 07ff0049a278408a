/*
 * Draws five schools of flat, translucent fish silhouettes that circle the boat at widening radii
 * below the water line, all in one mesh whose vertices are rebuilt every frame. OnEnable measures
 * the hull, creates a non-saved object with its own mesh and material, and builds a fixed triangle
 * fan for each fish. LateUpdate calls Tick, which moves a lagging school origin, places each fish,
 * lifts it above terrain through SampleBottom, fades it near the hull and over shallow ground, and
 * writes positions and colors. A static owner set shared by every instance forces rendering off
 * while any owner asks for it. OnDisable destroys what OnEnable made, so the next enable rebuilds
 * it.
 */
using System.Collections.Generic;
using UnityEngine;

// Translucent depth silhouettes of fish schools circling the boat below the water surface.
[DisallowMultipleComponent]
public sealed class BoatFishSchools : MonoBehaviour
{
    [Min(0.3f)] public float shallowDepth = 0.8f;
    [Min(1f)] public float deepDepth = 4.8f;
    [Min(0.1f)] public float swimSpeed = 1.1f;
    [Min(0.2f)] public float fishSize = 2.4f;
    [Min(2f)] public float hullClearance = 8f;
    public float waterHeight = 2.32f;
    /// <summary>
    /// Fish per school, 43 in total. Tick treats the index as the school number, and its depth and
    /// tint blends divide by 4, so the spread across schools assumes five entries.
    /// </summary>
    private static readonly int[] Counts = { 4, 8, 14, 6, 11 };
    /// <summary>
    /// One fish outline in body units: x runs across the body and y along it. Tick multiplies y by
    /// the heading, so the point at .65 leads and the forked end near -.7 trails.
    /// </summary>
    private static readonly Vector2[] Outline = {
        new Vector2(0f, .65f), new Vector2(.13f, .32f), new Vector2(.2f, .05f), new Vector2(.12f, -.25f),
        new Vector2(.045f, -.48f), new Vector2(.14f, -.7f), new Vector2(0f, -.61f), new Vector2(-.14f, -.7f),
        new Vector2(-.045f, -.48f), new Vector2(-.12f, -.25f), new Vector2(-.2f, .05f), new Vector2(-.13f, .32f)
    };
    private GameObject root; private Mesh mesh; private Material material; private Vector3[] vertices;
    private Color[] colors; private Vector3[] previousPositions; private bool hasPreviousPositions; private Terrain[] terrains;
    private Vector3 schoolOrigin;
    private float hullRadius;
    /// <summary>
    /// Static, so it is shared by all instances: while any owner is in the set, every school is
    /// hidden.
    /// </summary>
    private static readonly HashSet<Object> dockingLoops = new HashSet<Object>();
    /// <summary>
    /// previousRenderingOff keeps the renderer's own forceRenderingOff from before hiding, so
    /// unhiding restores an outside value rather than forcing the mesh on.
    /// </summary>
    private bool loopSuppressed; private bool previousRenderingOff;

    /// <summary>
    /// Null owners are ignored, and adding the same owner twice has no extra effect because this is
    /// a set. The new state is pushed at once to every instance, inactive ones included.
    /// </summary>
    public static void SetDockLoopHidden(Object owner, bool hidden)
    {
        if (owner == null) return;
        if (hidden) dockingLoops.Add(owner); else dockingLoops.Remove(owner);
        foreach (BoatFishSchools schools in FindObjectsByType<BoatFishSchools>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            schools.ApplyLoopVisibility();
    }
    private void ApplyLoopVisibility()
    {
        if (root == null) return;
        MeshRenderer renderer = root.GetComponent<MeshRenderer>();
        // Only a change between hidden and shown does anything, so calling this every frame in
        // Tick costs one comparison.
        bool hidden = dockingLoops.Count > 0; if (hidden == loopSuppressed) return;
        // When hiding, the current flag is saved first. When showing again, hidden is false and
        // the saved flag is restored.
        if (hidden) previousRenderingOff = renderer.forceRenderingOff; renderer.forceRenderingOff = hidden || previousRenderingOff; loopSuppressed = hidden;
    }
    private void OnEnable()
    {
        // OnDisable clears root, so this guard only skips a second enable that has no disable
        // between them.
        if (root != null) return;
        Shader shader = Resources.Load<Shader>("BoatFishSchools");
        // With no shader, root stays null and Tick returns early every frame.
        if (shader == null) { Debug.LogError("Boat fish shader is missing", this); return; }
        Transform hull = transform.Find("Model/Body_13_(2)"); Renderer hullRenderer = hull != null ? hull.GetComponent<Renderer>() : null;
        // The radius comes from the hull's horizontal bounds, with 32 as the fallback. For
        // example, extents of x 3 and z 4 give a radius of 5.
        hullRadius = hullRenderer != null ? new Vector2(hullRenderer.bounds.extents.x, hullRenderer.bounds.extents.z).magnitude : 32f;
        // A wake component on the same object overrides the inspector water height.
        BoatWakeTrail wake = GetComponent<BoatWakeTrail>(); if (wake != null) waterHeight = wake.waterHeight;
        // Terrains are captured once here, so terrains added later are not sampled.
        terrains = Terrain.activeTerrains;
        schoolOrigin = transform.position;
        root = new GameObject("Boat Ambient Fish Schools", typeof(MeshFilter), typeof(MeshRenderer));
        root.hideFlags = HideFlags.DontSave;
        material = new Material(shader) { name = "Boat fish depth silhouettes", hideFlags = HideFlags.DontSave };
        material.SetFloat("_WaterHeight", waterHeight + .12f);
        MeshRenderer r = root.GetComponent<MeshRenderer>(); r.sharedMaterial = material; r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; r.receiveShadows = false;
        // Each fish has a centre vertex plus 12 outline vertices, which makes 13 per fish. For 43
        // fish that is 559 vertices.
        int fish = 0; foreach (int count in Counts) fish += count; int verticesPerFish = Outline.Length + 1; vertices = new Vector3[fish * verticesPerFish]; colors = new Color[vertices.Length];
        previousPositions = new Vector3[fish]; hasPreviousPositions = false;
        int[] triangles = new int[fish * Outline.Length * 3];
        for (int f = 0; f < fish; f++) for (int i = 0; i < Outline.Length; i++)
        {
            // Fan triangle from the centre to outline points i and i+1, wrapping at the end. For
            // example, fish 1 with i=11 uses vertices 13, 25 and 14.
            int t = (f * Outline.Length + i) * 3; triangles[t] = f * verticesPerFish; triangles[t + 1] = f * verticesPerFish + i + 1; triangles[t + 2] = f * verticesPerFish + ((i + 1) % Outline.Length) + 1;
        }
        mesh = new Mesh { name = "Boat fish schools", hideFlags = HideFlags.DontSave }; mesh.MarkDynamic(); mesh.vertices = vertices; mesh.triangles = triangles;
        // The first Tick runs with a zero delta, so the fish appear straight away and the origin
        // does not drift.
        root.GetComponent<MeshFilter>().sharedMesh = mesh; Tick(Time.time, 0f);
    }

    private void LateUpdate() { Tick(Time.time, Time.deltaTime); }

    public void Tick(float time, float deltaTime)
    {
        if (root == null || mesh == null) return;
        ApplyLoopVisibility();
        // 22500 is 150 squared. A jump of more than 150 units snaps the origin and discards
        // previous positions, so headings do not point along the teleport.
        if ((schoolOrigin - transform.position).sqrMagnitude > 22500f) { schoolOrigin = transform.position; hasPreviousPositions = false; }
        // Frame-rate independent smoothing. After one second, 1-e^-0.35, about 30% of the gap to
        // the boat, is closed.
        schoolOrigin = Vector3.Lerp(schoolOrigin, transform.position, 1f - Mathf.Exp(-deltaTime * .35f));
        root.transform.position = new Vector3(schoolOrigin.x, waterHeight, schoolOrigin.z);
        int fish = 0; int verticesPerFish = Outline.Length + 1;
        for (int school = 0; school < Counts.Length; school++)
        {
            // Each school sits 4 units further out than the last, and the schools alternate their
            // circling direction.
            float radius = hullRadius + hullClearance + school * 4f; float direction = school % 2 == 0 ? 1f : -1f;
            // Dividing the linear speed by the radius gives an angular speed, so the
            // (1+school*.13) factor makes outer schools swim faster along their path. The first
            // term sets a different starting angle for each school.
            float angle = school * 2.39996f + time * swimSpeed * (1f + school * .13f) / radius * direction;
            // This is the tangent of the circle, flipped by direction, so it points where the
            // school is moving.
            Vector3 heading = new Vector3(-Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * direction;
            Vector3 side = new Vector3(heading.z, 0f, -heading.x);
            Vector3 schoolCenter = root.transform.position + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius;
            // Depth blends from shallow for school 0 to deep for school 4. The Max calls keep the
            // depth at least .3 and keep deep no shallower than shallow.
            float configuredDepth = Mathf.Lerp(Mathf.Max(.3f, shallowDepth), Mathf.Max(shallowDepth, deepDepth), school / 4f);
            for (int n = 0; n < Counts[school]; n++, fish++)
            {
                float seed = n * 2.39996f + school; float scale = fishSize * (.7f + school * .16f) * (1f + .16f * Mathf.Sin(seed));
                // Fish form rows of three. n%3-1 gives lateral slots -1, 0 and 1, spaced 1.7
                // apart, and each row of three sits 2.1 further back. For example, n=7 is in the
                // middle slot, 4.2 behind the school centre.
                Vector3 p = schoolCenter + side * ((n % 3 - 1) * 1.7f + Mathf.Sin(time * .4f + seed) * .35f) - heading * (n / 3 * 2.1f);
                float bottom = SampleBottom(p, scale);
                // shallow shrinks the depth when the ground is near. With waterHeight 2.32, bottom
                // -1 and deep 4.8, clearance is 3.02 and shallow is 3.02/4.92, about .61.
                float clearance = waterHeight - bottom - .3f; float shallow = Mathf.Min(1f, Mathf.Max(0f, clearance) / (Mathf.Max(shallowDepth, deepDepth) + .12f));
                p.y = waterHeight - (configuredDepth - Mathf.Sin(time * .35f + seed) * .12f) * shallow;
                // The heading follows the actual motion since the last frame, sway included. With
                // zero delta or no history, it falls back to the school's tangent.
                Vector3 currentHeading = hasPreviousPositions && deltaTime > 0f ? MovementHeading(previousPositions[fish], p, heading) : heading;
                Vector3 currentSide = new Vector3(currentHeading.z, 0f, -currentHeading.x);
                previousPositions[fish] = p;
                // A fish is invisible at .4 clearance or less and fully opaque from 1.1.
                float alpha = Mathf.InverseLerp(.4f, 1.1f, clearance);
                // Fish also fade out near the hull, measured from the boat's real position rather
                // than the lagging origin.
                Vector2 xz = new Vector2(p.x - transform.position.x, p.z - transform.position.z); alpha *= Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(hullRadius + scale, hullRadius + hullClearance, xz.magnitude));
                Color tint = Color.Lerp(new Color(.04f,.19f,.20f,.68f), new Color(.12f,.29f,.32f,.32f), school/4f); tint=FishNightLighting.Apply(tint); tint.a *= alpha;
                // Vertices are stored relative to root, because root was moved to the origin at
                // water height.
                int firstVertex = fish * verticesPerFish; vertices[firstVertex] = p - root.transform.position; colors[firstVertex] = tint;
                for (int j = 0; j < Outline.Length; j++)
                {
                    // A tail wave whose amplitude grows toward the tail through (.7-o.y). Its
                    // phase shifts along the body, so the wave travels.
                    Vector2 o = Outline[j]; float wave=Mathf.Sin(time*2.1f+seed-o.y*2f)*.065f*(.7f-o.y);
                    vertices[firstVertex+j+1] = vertices[firstVertex] + currentSide * ((o.x+wave) * scale) + currentHeading * (o.y * scale);
                    colors[firstVertex+j+1] = tint;
                }
            }
        }
        // Bounds are recalculated so culling follows the moved fish.
        mesh.vertices = vertices; mesh.colors = colors; mesh.RecalculateBounds(); hasPreviousPositions = true;
    }
    /// <summary>
    /// Returns the horizontal direction of travel. If the fish barely moved, it returns the
    /// flattened fallback, and Vector3.forward if both are near zero.
    /// </summary>
    public static Vector3 MovementHeading(Vector3 previous, Vector3 current, Vector3 fallback)
    {
        Vector3 d = current - previous; d.y = 0f; if (d.sqrMagnitude > 1e-10f) return d.normalized;
        fallback.y = 0f; return fallback.sqrMagnitude > 1e-10f ? fallback.normalized : Vector3.forward;
    }

    private float SampleBottom(Vector3 position, float size)
    {
        // Default bottom used when no terrain is hit. It gives clearance of max depth + .7, so
        // shallow is 1 and alpha is 1.
        float bottom = waterHeight - Mathf.Max(shallowDepth, deepDepth) - 1f;
        foreach (Terrain terrain in terrains)
        {
            if (terrain == null) continue;
            Vector3 origin = terrain.transform.position; Vector3 dimensions = terrain.terrainData.size;
            for (int i = 0; i < 5; i++)
            {
                // Samples the centre and four points at ±size along x and z, keeping the highest
                // ground so larger fish clear nearby slopes.
                Vector3 sample = position + (i == 0 ? Vector3.zero : new Vector3(i < 3 ? (i == 1 ? size : -size) : 0f, 0f, i >= 3 ? (i == 3 ? size : -size) : 0f));
                Vector3 local = sample - origin;
                // Samples outside this terrain's footprint are skipped.
                if (local.x < 0f || local.z < 0f || local.x > dimensions.x || local.z > dimensions.z) continue;
                float height = terrain.SampleHeight(sample) + origin.y;
                bottom = Mathf.Max(bottom, height);
            }
        }
        return bottom;
    }
    /// <summary>
    /// Edit mode needs DestroyImmediate. Clearing the fields lets OnEnable rebuild, and resetting
    /// loopSuppressed makes the next ApplyLoopVisibility re-apply hiding to the new renderer.
    /// </summary>
    private void OnDisable() { if (Application.isPlaying) { Destroy(root); Destroy(mesh); Destroy(material); } else { DestroyImmediate(root); DestroyImmediate(mesh); DestroyImmediate(material); } root=null; mesh=null; material=null; previousPositions=null; hasPreviousPositions=false; loopSuppressed=false; previousRenderingOff=false; }
}
