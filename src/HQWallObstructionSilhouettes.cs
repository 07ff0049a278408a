/*
 * Builds a flat silhouette of the renderers standing in front of a wall, then tests whether an
 * object's projected box overlaps it. Refresh fixes the wall plane, a horizontal axis along the
 * wall and a placement rectangle. It then projects each qualifying renderer's mesh triangles, or
 * its bounding box when the mesh is unreadable, into (along-wall, height) coordinates, clips them
 * to that rectangle and stores the pieces. Blocks projects an object's bounds the same way and
 * checks the padded box against every stored triangle, so Refresh must run first.
 */
using System.Collections.Generic;
using UnityEngine;

public sealed class HQWallObstructionSilhouettes
{
    /// <summary>
    /// Clipped triangles in (along-wall, height) coordinates, three consecutive points per
    /// triangle, which is why TriangleCount divides by three.
    /// </summary>
    readonly List<Vector2> footprint = new List<Vector2>();
    /// <summary>
    /// Scratch buffers for clipping one triangle; four clip passes can grow three vertices to at
    /// most seven.
    /// </summary>
    readonly List<Vector2> polygon = new List<Vector2>(8);
    readonly List<Vector2> clipped = new List<Vector2>(8);
    /// <summary>
    /// Set by Refresh and read by Project, Distance and Blocks.
    /// </summary>
    Vector3 plane;
    Vector3 normal;
    Vector3 across;
    Rect area;

    public int TriangleCount => footprint.Count / 3;
    public void Clear() { footprint.Clear(); }
    public void Dispose() { Clear(); }

    public void Refresh(IEnumerable<Renderer> hidden, HomeEditorManager.WallView view, ZoneEditor zone)
    {
        Clear();
        // On early return the footprint stays empty, so Blocks reports false for everything.
        if (!HQWallFurnitureFacing.TrySurface(view, out plane, out normal) || zone.zoneBounds == null) return;

        across = Vector3.Cross(Vector3.up, normal).normalized;
        Bounds z = zone.zoneBounds.bounds;
        // Absolute components project the box half-size onto the along-wall axis: extents (2,1,2)
        // with across (0.707,0,0.707) give an extent of about 2.83.
        Vector3 outward = new Vector3(Mathf.Abs(across.x), 0f, Mathf.Abs(across.z));
        float center = Vector3.Dot(z.center, across), extent = Vector3.Dot(z.extents, outward);
        area = Rect.MinMaxRect(center - extent, z.min.y + zone.minPlacementHeight,
            center + extent, Mathf.Min(z.min.y + zone.maxPlacementHeight, HQWallPhotoDisplay.Instance.BackWall.bounds.max.y));

        foreach (Renderer renderer in hidden)
        {
            // A negative dot product puts the renderer's center behind the wall plane, so only
            // renderers on the normal's side count.
            if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy
                || renderer is ParticleSystemRenderer || renderer is TrailRenderer || renderer is LineRenderer
                || renderer.GetComponentInParent<PlacementProximity>() != null || renderer.name.Contains("Outline")
                || Vector3.Dot(renderer.bounds.center - plane, normal) < 0f) continue;
            Bounds bounds = renderer.bounds;
            // Only horizontal overlap with the zone is checked here; height is limited later by
            // clipping to area.
            if (bounds.max.x < z.min.x || bounds.min.x > z.max.x || bounds.max.z < z.min.z || bounds.min.z > z.max.z) continue;
            MeshFilter filter = renderer.GetComponent<MeshFilter>();
            Mesh mesh = filter != null ? filter.sharedMesh : null;
            if (mesh != null && mesh.isReadable)
            {
                Vector3[] vertices = mesh.vertices; int[] indices = mesh.triangles;
                for (int i = 0; i + 2 < indices.Length; i += 3)
                    AddTriangle(renderer.transform.TransformPoint(vertices[indices[i]]),
                        renderer.transform.TransformPoint(vertices[indices[i + 1]]),
                        renderer.transform.TransformPoint(vertices[indices[i + 2]]));
            }
            else
            {
                Vector3[] c = new Vector3[8];
                // Bits 0, 1 and 2 of i choose the sign on x, y and z, so corner 0 is bounds.min
                // and corner 7 is bounds.max.
                for (int i = 0; i < 8; i++) c[i] = bounds.center + Vector3.Scale(bounds.extents,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                // Quad-like faces are emitted as two deterministic, axis-aligned triangles.
                int[] faces = { 0, 1, 3, 0, 3, 2, 4, 6, 7, 4, 7, 5, 0, 4, 5, 0, 5, 1,
                    2, 3, 7, 2, 7, 6, 0, 2, 6, 0, 6, 4, 1, 5, 7, 1, 7, 3 };
                for (int i = 0; i < faces.Length; i += 3) AddTriangle(c[faces[i]], c[faces[i + 1]], c[faces[i + 2]]);
            }
        }
    }

    Vector2 Project(Vector3 point) { return new Vector2(Vector3.Dot(point, across), point.y); }
    void AddTriangle(Vector3 a, Vector3 b, Vector3 c)
    {
        polygon.Clear(); polygon.Add(Project(a)); polygon.Add(Project(b)); polygon.Add(Project(c));
        // Each pass keeps the part of the polygon inside one rectangle edge, and the loop stops
        // early once nothing is left.
        for (int edge = 0; edge < 4 && polygon.Count > 0; edge++)
        {
            clipped.Clear(); Vector2 previous = polygon[polygon.Count - 1]; float previousDistance = Distance(previous, edge);
            foreach (Vector2 current in polygon)
            {
                float distance = Distance(current, edge);
                if ((previousDistance >= 0f) != (distance >= 0f))
                    clipped.Add(Vector2.LerpUnclamped(previous, current, previousDistance / (previousDistance - distance)));
                if (distance >= 0f) clipped.Add(current);
                previous = current; previousDistance = distance;
            }
            polygon.Clear(); polygon.AddRange(clipped);
        }
        // Fan triangulation turns a clipped polygon of n vertices into n-2 triangles.
        for (int i = 1; i + 1 < polygon.Count; i++)
        {
            Vector2 p0 = polygon[0], p1 = polygon[i], p2 = polygon[i + 1];
            // Triangles seen edge-on, such as box faces perpendicular to the wall, project to
            // near-zero area and are dropped.
            if (Mathf.Abs(Cross(p1 - p0, p2 - p0)) < 0.00001f) continue;
            footprint.Add(p0); footprint.Add(p1); footprint.Add(p2);
        }
    }
    /// <summary>
    /// Signed distance to one rectangle edge, positive inside: 0 left, 1 right, 2 bottom, otherwise
    /// top.
    /// </summary>
    float Distance(Vector2 point, int edge)
    {
        switch (edge) { case 0: return point.x - area.xMin; case 1: return area.xMax - point.x;
            case 2: return point.y - area.yMin; default: return area.yMax - point.y; }
    }
    static float Cross(Vector2 a, Vector2 b) { return a.x * b.y - a.y * b.x; }

    public bool Blocks(GameObject obj)
    {
        if (obj == null || footprint.Count == 0) return false;
        Bounds bounds = HQWallFurnitureFacing.BoundsOf(obj); float reach = Vector3.Dot(bounds.extents,
            new Vector3(Mathf.Abs(across.x), 0f, Mathf.Abs(across.z)));
        // Half-sizes are padded by 0.025 so near-touching contact also counts as blocked.
        Vector2 center = Project(bounds.center), helf = new Vector2(reach + 0.025f, bounds.extents.y + 0.025f);
        Rect rect = Rect.MinMaxRect(center.x - helf.x, center.y - helf.y, center.x + helf.x, center.y + helf.y);
        for (int i = 0; i < footprint.Count; i += 3) if (Intersects(rect, footprint[i], footprint[i + 1], footprint[i + 2])) return true;
        return false;
    }

    internal static bool Intersects(Rect rect, Vector2 a, Vector2 b, Vector2 c)
    {
        // The min/max test covers the rectangle's own axes; the three triangle edge normals
        // complete the separating-axis test.
        if (Mathf.Max(a.x, Mathf.Max(b.x, c.x)) < rect.xMin || Mathf.Min(a.x, Mathf.Min(b.x, c.x)) > rect.xMax
            || Mathf.Max(a.y, Mathf.Max(b.y, c.y)) < rect.yMin || Mathf.Min(a.y, Mathf.Min(b.y, c.y)) > rect.yMax) return false;
        return !Separated(b - a, a, rect, a, b, c) && !Separated(c - b, b, rect, a, b, c) && !Separated(a - c, c, rect, a, b, c);
    }
    static bool Separated(Vector2 edge, Vector2 origin, Rect rect, Vector2 a, Vector2 b, Vector2 c)
    {
        Vector2 axis = new Vector2(-edge.y, edge.x);
        float p0 = Vector2.Dot(a, axis), p1 = Vector2.Dot(b, axis), p2 = Vector2.Dot(c, axis);
        float center = Vector2.Dot(rect.center, axis);
        // Half of the rectangle's width when projected onto the axis.
        float half = Mathf.Abs(axis.x) * rect.width * 0.5f + Mathf.Abs(axis.y) * rect.height * 0.5f;
        return Mathf.Max(p0, Mathf.Max(p1, p2)) < center - half || Mathf.Min(p0, Mathf.Min(p1, p2)) > center + half;
    }
}
