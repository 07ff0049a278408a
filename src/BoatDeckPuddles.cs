using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Rain puddles on the boat's deck. They take the island's puddle wetness, so the deck is wet
/// while the ground is and dries with it. The patches are a child mesh, so they ride with the boat.
/// </summary>
[DisallowMultipleComponent]
public sealed class BoatDeckPuddles : MonoBehaviour
{
    /// <summary>Patch centres along the boat, as fractions of the hull's half length.</summary>
    static readonly float[] Stations = { -.45f, 0f, .45f };
    MeshRenderer surface;
    Material material;
    Mesh mesh;

    void Start()
    {
        Shader shader = Resources.Load<Shader>("GroundRainPuddles");
        if (shader == null || !BoatProduceBarrels.TryBounds(transform, out Bounds hull)) return;
        var vertices = new List<Vector3>(); var uvs = new List<Vector2>(); var triangles = new List<int>();
        float halfLength = Mathf.Max(hull.extents.x, hull.extents.z);
        foreach (float station in Stations)
        {
            // Each patch is dropped onto the deck from above the hull; one that finds no boat
            // surface underneath is left out.
            Vector3 above = hull.center + transform.forward * station * halfLength + Vector3.up * (hull.extents.y + 1f);
            if (!Physics.Raycast(above, Vector3.down, out RaycastHit hit, hull.size.y + 2f) || !hit.collider.transform.IsChildOf(transform)) continue;
            Vector3 centre = transform.InverseTransformPoint(hit.point + Vector3.up * .02f);
            int first = vertices.Count;
            for (int corner = 0; corner < 4; corner++)
            {
                var uv = new Vector2(corner & 1, corner >> 1);
                vertices.Add(centre + new Vector3((uv.x - .5f) * .9f, 0f, (uv.y - .5f) * 1.3f));
                uvs.Add(uv);
            }
            triangles.AddRange(new[] { first, first + 2, first + 1, first + 1, first + 2, first + 3 });
        }
        if (vertices.Count == 0) return;
        mesh = new Mesh { name = "Boat deck puddles" };
        mesh.SetVertices(vertices); mesh.SetUVs(0, uvs); mesh.SetTriangles(triangles, 0); mesh.RecalculateBounds();
        var patches = new GameObject("Rain puddles (deck)", typeof(MeshFilter), typeof(MeshRenderer));
        patches.transform.SetParent(transform, false);
        patches.GetComponent<MeshFilter>().sharedMesh = mesh;
        material = new Material(shader) { name = "Boat deck rain puddles" };
        surface = patches.GetComponent<MeshRenderer>();
        surface.sharedMaterial = material;
        surface.enabled = false;
    }

    void LateUpdate()
    {
        if (surface == null) return;
        float wetness = GroundRainPuddles.Instance != null ? GroundRainPuddles.Instance.Wetness : 0f;
        // Below 0.5% wetness the deck counts as dry, as the ground puddles do.
        surface.enabled = wetness >= .005f;
        if (!surface.enabled) return;
        material.SetFloat("_Wetness", wetness);
        material.SetVector("_Anchor", transform.position);
    }

    void OnDestroy()
    {
        if (material != null) Destroy(material);
        if (mesh != null) Destroy(mesh);
    }
}
