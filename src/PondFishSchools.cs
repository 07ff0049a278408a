/*
 * Draws fish silhouettes circling below the water as one dynamic mesh, in the editor as well as in
 * play. Rebuild sizes the vertex array and builds a fixed triangle fan per fish. Update then
 * rewrites only the vertex positions every frame, and rebuilds first if the school or fish count
 * no longer matches the array. LateUpdate tints the shared material through a property block using
 * FishNightLighting. OnDisable destroys the generated mesh.
 */
using UnityEngine;

// Small dark silhouettes below the water using one combined fill mesh.
[ExecuteAlways, RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
public sealed class PondFishSchools : MonoBehaviour
{
    static readonly int BaseColor = Shader.PropertyToID("_BaseColor");
    /// <summary>
    /// Twelve points form the body outline. Positive y is the nose at 0.65, and the tail reaches
    /// -0.7.
    /// </summary>
    static readonly Vector2[] Outline =
    {
        new Vector2(0, .65f), new Vector2(.13f, .32f), new Vector2(.20f, .05f),
        new Vector2(.12f, -.25f), new Vector2(.045f, -.48f), new Vector2(.14f, -.7f),
        new Vector2(0, -.61f), new Vector2(-.14f, -.7f), new Vector2(-.045f, -.48f),
        new Vector2(-.12f, -.25f), new Vector2(-.2f, .05f), new Vector2(-.13f, .32f)
    };
    public Vector3[] schoolCenters = new Vector3[0];
    [Range(3, 8)] public int fishPerSchool = 5;
    public float waterHeight = 0;
    public float swimRadius = 2f;
    public float swimSpeed = 0.16f;
    Mesh mesh;
    MeshRenderer fishRenderer;
    MaterialPropertyBlock appearance;
    Vector3[] vertices;

    void OnEnable() { Rebuild(); }
    void OnValidate() { if (isActiveAndEnabled) Rebuild(); }

    void Rebuild()
    {
        if (mesh == null)
        {
            // DontSave keeps the generated mesh out of saved scenes.
            mesh = new Mesh { name = "Pond fish silhouettes", hideFlags = HideFlags.DontSave };
            mesh.MarkDynamic();
        }
        // Each fish has its outline points plus one center vertex, so 13 vertices and 12
        // triangles.
        int fishCount = schoolCenters.Length * fishPerSchool, vertexCount = Outline.Length + 1;
        vertices = new Vector3[fishCount * vertexCount];
        var triangles = new int[fishCount * Outline.Length * 3];
        for (int fish = 0; fish < fishCount; fish++)
            for (int i = 0; i < Outline.Length; i++)
            {
                int t = (fish * Outline.Length + i) * 3;
                triangles[t] = fish * vertexCount;
                triangles[t + 1] = fish * vertexCount + i + 1;
                // The modulo closes the fan. For fish 1 at i = 11 the triangle is 13, 25, 14.
                triangles[t + 2] = fish * vertexCount + (i + 1) % Outline.Length + 1;
            }
        mesh.Clear();
        mesh.vertices = vertices;
        mesh.triangles = triangles;
        GetComponent<MeshFilter>().sharedMesh = mesh;
        // Fills in the vertex positions immediately so the new mesh is never drawn with every
        // vertex at the origin.
        Update();
    }

    void Update()
    {
        if (mesh == null || vertices == null) return;
        if (vertices.Length != schoolCenters.Length * fishPerSchool * (Outline.Length + 1)) { Rebuild(); return; }
        // Wrapping the time keeps the float small enough for smooth sine inputs in long sessions.
        float time = (float)(Time.timeAsDouble % 10000);
        for (int school = 0; school < schoolCenters.Length; school++)
            for (int fish = 0; fish < fishPerSchool; fish++)
            {
                // Each school goes around its own center at swimRadius. The 1.7 offset per school
                // keeps schools out of step.
                float angle = time * swimSpeed + school * 1.7f;
                // Fish fill three lanes at -0.65, 0 and 0.65, with one row of three per 0.8
                // behind. For example, fish 4 is in the middle lane, one row back.
                float lane = (fish % 3 - 1) * 0.65f;
                var forward = new Vector3(-Mathf.Sin(angle), 0f, Mathf.Cos(angle));
                var side = new Vector3(forward.z, 0f, -forward.x);
                var world = (schoolCenters[school] + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * swimRadius) +
                    side * lane - forward * (fish / 3) * 0.8f + side * Mathf.Sin(time * .6f + fish) * 0.12f;
                // Every fish is held 0.2 below waterHeight, in world units.
                world.y = waterHeight - 0.2f;
                // Sizes follow the lane: 0.65, 0.78 and 0.91.
                float scale = 0.65f + fish % 3 * 0.13f;
                int start = (school * fishPerSchool + fish) * (Outline.Length + 1);
                // Positions are computed in world space and converted back, because mesh vertices
                // are in the object's local space.
                vertices[start] = transform.InverseTransformPoint(world);
                for (int i = 0; i < Outline.Length; i++)
                {
                    var p = Outline[i];
                    // The factor 0.7 - p.y makes the wiggle grow toward the tail. It is about 0.05
                    // at the nose and 1.4 at the tail tip.
                    float wiggle = Mathf.Sin(time * 2.3f + fish + school - p.y * 2f) * 0.065f * (0.7f - p.y);
                    vertices[start + i + 1] = transform.InverseTransformPoint(world + side * (p.x + wiggle) * scale + forward * p.y * scale);
                }
            }
        mesh.vertices = vertices;
        mesh.RecalculateBounds();
    }

    void LateUpdate()
    {
        if (fishRenderer == null) fishRenderer = GetComponent<MeshRenderer>();
        var material = fishRenderer.sharedMaterial;
        if (material == null || !material.HasProperty(BaseColor)) return;
        // A property block tints this renderer only and leaves the shared material asset
        // unchanged.
        appearance ??= new MaterialPropertyBlock();
        fishRenderer.GetPropertyBlock(appearance);
        appearance.SetColor(BaseColor, FishNightLighting.Apply(material.GetColor(BaseColor)));
        fishRenderer.SetPropertyBlock(appearance);
    }

    void OnDisable()
    {
        if (mesh == null) return;
        if (Application.isPlaying) Destroy(mesh); else DestroyImmediate(mesh);
        mesh = null;
    }
}
