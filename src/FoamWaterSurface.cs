/*
 * Estimates the water height at a world point by rebuilding the FoamWater mesh on the CPU. Each
 * vertex is pushed along its normal by a gradient noise value and moved to world space. The
 * triangle under the point in the XZ plane is then interpolated. TryGetHeight drives the sampling,
 * while Direction and Noise supply the per-vertex displacement.
 */
using UnityEngine;

/// <summary>
/// Samples the displacement of a readable FoamWater surface on the CPU.
/// This mirrors the shader's noise displacement over the mesh's triangles
/// without a render target readback or extra GPU dispatches.
/// </summary>
public static class FoamWaterSurface
{
    public static bool TryGetHeight(MeshRenderer surface, Vector3 point, float time, out float height)
    {
        // Fallback result: callers that get false still receive the height of the renderer's
        // bounds centre.
        height = surface.bounds.center.y;
        Material material = surface.sharedMaterial;
        Mesh mesh = surface.GetComponent<MeshFilter>()?.sharedMesh;
        if (material == null || material.shader.name != "Shader Graphs/FoamWater" || mesh == null || !mesh.isReadable)
            return false;

        Vector3[] vertices = mesh.vertices;
        Vector3[] normals = mesh.normals;
        Vector2[] texcoords = mesh.uv;
        int[] triangles = mesh.triangles;
        if (normals.Length != vertices.Length || texcoords.Length != vertices.Length)
            return false;

        float noiseOffset = time * material.GetFloat("_WaveSpeed");
        float noiseScale = material.GetFloat("_WaveScale");
        for (int i = 0; i < vertices.Length; i++)
        {
            float displacement = Noise((texcoords[i] + Vector2.one * noiseOffset) * noiseScale);
            vertices[i] = surface.transform.TransformPoint(vertices[i] + normals[i] * displacement);
        }

        for (int i = 0; i < triangles.Length; i += 3)
        {
            Vector3 a = vertices[triangles[i]], b = vertices[triangles[i + 1]], c = vertices[triangles[i + 2]];
            float denominator = (b.z - c.z) * (a.x - c.x) + (c.x - b.x) * (a.z - c.z);
            // Triangles with no area when seen from above, such as vertical faces, cannot contain
            // the point and are skipped.
            if (Mathf.Abs(denominator) < 0.000001f) continue;

            // Barycentric weights in the XZ plane. For a=(0,0), b=(1,0), c=(0,1) and point
            // (0.25,0.25), the denominator is 1, u=0.5, v=0.25 and w=0.25, so the height is
            // 0.5·a.y + 0.25·b.y + 0.25·c.y.
            float u = ((b.z - c.z) * (point.x - c.x) + (c.x - b.x) * (point.z - c.z)) / denominator;
            float v = ((c.z - a.z) * (point.x - c.x) + (a.x - c.x) * (point.z - c.z)) / denominator;
            float w = 1f - u - v;
            // The small negative tolerance lets points on a shared edge count, and the first
            // covering triangle wins.
            if (u < -0.0001f || v < -0.0001f || w < -0.0001f) continue;

            height = u * a.y + v * b.y + w * c.y;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Hashes a lattice cell into a unit gradient direction, so the same cell always yields the
    /// same vector.
    /// </summary>
    private static Vector2 Direction(Vector2 cell)
    {
        cell.x %= 289f;
        cell.y %= 289f;
        float value = (34f * cell.x + 1f) * cell.x % 289f + cell.y;
        value = (34f * value + 1f) * value % 289f;
        value = (value / 41f - Mathf.Floor(value / 41f)) * 2f - 1f;
        return new Vector2(value - Mathf.Floor(value + 0.5f), Mathf.Abs(value) - 0.5f).normalized;
    }

    private static float Noise(Vector2 p)
    {
        Vector2 cell = new Vector2(Mathf.Floor(p.x), Mathf.Floor(p.y));
        Vector2 fraction = p - cell;
        float a = Vector2.Dot(Direction(cell), fraction);
        float b = Vector2.Dot(Direction(cell + Vector2.up), fraction - Vector2.up);
        float c = Vector2.Dot(Direction(cell + Vector2.right), fraction - Vector2.right);
        float d = Vector2.Dot(Direction(cell + Vector2.one), fraction - Vector2.one);
        // The quintic fade 6t^5 − 15t^4 + 10t^3 smooths the blend between the four corner
        // gradients.
        float x = fraction.x * fraction.x * fraction.x * (fraction.x * (fraction.x * 6f - 15f) + 10f);
        float y = fraction.y * fraction.y * fraction.y * (fraction.y * (fraction.y * 6f - 15f) + 10f);
        return Mathf.Lerp(Mathf.Lerp(a, b, y), Mathf.Lerp(c, d, y), x) + 0.5f;
    }
}
