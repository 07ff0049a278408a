/*
 * Builds a flat keep-clear walkway on the ground in front of the house's exterior front wall,
 * stores it as triangles, tests furniture footprints against it, and can show it as a translucent
 * overlay. The walkway spans the gap between the renderers named "Body_67" and "Body_67_(1)" and
 * runs inward until it reaches the edge of the garden zone box. Blocks and Refresh both call
 * Prepare first. Prepare keeps its result until the house or garden bounds change, and calls
 * Dispose before it rebuilds.
 */
using System.Collections.Generic;
using UnityEngine;
using static HomeEditorManager;

public sealed class HQEntranceWalkway : System.IDisposable
{
    /// <summary>
    /// Triangle corners in world space, three entries per triangle; an empty list means there is no
    /// walkway and nothing is blocked.
    /// </summary>
    readonly List<Vector3> triangles = new List<Vector3>();
    GameObject house, overlay; Mesh mesh; Material material; Bounds preparedGardenBounds;
    public int TriangleCount => triangles.Count / 3;
    public bool Visible => overlay != null && overlay.activeSelf;

    void Prepare(HQWallPhotoDisplay wall)
    {
        var garden = HomeEditorManager.Instance?.HQGardenZone?.zoneBounds;
        if (wall == null || wall.hq3 == null || garden == null) return;
        // Cache check: the walkway is rebuilt only when the house object or the garden bounds
        // differ from the last build.
        if (house == wall.hq3 && preparedGardenBounds == garden.bounds) return;
        if (!HQWallFurnitureFacing.TrySurface(WallView.ExteriorFront, out var plane, out var inward)) return;
        Dispose(); house = wall.hq3; preparedGardenBounds = garden.bounds;
        Vector3 across = Vector3.Cross(Vector3.up, inward).normalized;
        // Half-width of an axis-aligned box along across; with extents (1,*,2) and across
        // (0.6,0,0.8) this gives 0.6+1.6=2.2.
        float Extent(Bounds bounds) => Vector3.Dot(bounds.extents, new Vector3(Mathf.Abs(across.x), 0, Mathf.Abs(across.z)));
        Renderer front = null, rear = null;
        foreach (var r in house.GetComponentsInChildren<Renderer>(true))
        {
            if (r.name == "Body_67") front = r;
            if (r.name == "Body_67_(1)") rear = r;
        }
        if (front == null || rear == null) return;
        Vector3 housePlane = (front.bounds.center + rear.bounds.center) * 0.5f;
        // Moves the wall point along inward to the depth midway between the two renderers'
        // centres.
        plane += inward * Vector3.Dot(housePlane - plane, inward);
        float frontCenter = Vector3.Dot(front.bounds.center, across);
        float rearCenter = Vector3.Dot(rear.bounds.center, across);
        // Orders the pair so that front has the lower coordinate along across; the face
        // calculations below depend on this.
        if (frontCenter > rearCenter) { var swap = rear; rear = front; front = swap; float value = rearCenter; rearCenter = frontCenter; frontCenter = value; }
        float frontFace = frontCenter + Extent(front.bounds);
        float rearFace = rearCenter - Extent(rear.bounds);
        // The inner faces overlap or touch, so there is no gap to keep clear.
        if (rearFace <= frontFace) return;
        plane += across * ((frontFace + rearFace) * 0.5f - Vector3.Dot(plane, across));
        // Height comes from the garden floor unless a sprite whose name starts with "Path-" is
        // found; in that case the first one found sets it.
        plane.y = garden.bounds.min.y;
        foreach (var path in house.GetComponentsInChildren<SpriteRenderer>(true))
            if (path.name.StartsWith("Path-", System.StringComparison.Ordinal)) { plane.y = path.bounds.center.y; break; }
        var localPlane = garden.transform.InverseTransformPoint(plane);
        var localInward = garden.transform.InverseTransformVector(inward);
        var local = new Bounds(garden.center, garden.size);
        float depth = float.PositiveInfinity;
        // Distance t at which plane + inward*t leaves the garden box, taken as the smallest exit
        // across the non-parallel axes; e.g. localPlane.z=1, max.z=5, localInward.z=2 gives 2. The
        // point and the vector go through the same transform, so t holds in world space too.
        for (int axis = 0; axis < 3; axis++)
            if (Mathf.Abs(localInward[axis]) > 0.00001f)
                depth = Mathf.Min(depth, ((localInward[axis] > 0 ? local.max[axis] : local.min[axis]) - localPlane[axis]) / localInward[axis]);
        // Infinite or non-positive depth means the start point is outside the box or inward points
        // away from it.
        if (!float.IsFinite(depth) || depth <= 0) return;
        var a = plane - across * ((rearFace - frontFace) * 0.5f);
        var b = plane + across * ((rearFace - frontFace) * 0.5f);
        var c = b + inward * depth; var d = a + inward * depth;
        // Quad a-b-c-d, one gap wide and depth deep, split into two triangles.
        Add(a, b, c); Add(a, c, d);
    }
    void Add(Vector3 a, Vector3 b, Vector3 c)
    { if (Mathf.Abs(Vector3.Cross(b - a, c - a).y) < 0.00001f) return; triangles.Add(a); triangles.Add(b); triangles.Add(c); }
    public bool Blocks(GameObject item, HQWallPhotoDisplay wall)
    {
        Vector2 P(Vector3 p) => new Vector2(p.x, p.z); Prepare(wall);
        if (item == null || triangles.Count == 0) return false;
        var bounds = HQWallFurnitureFacing.BoundsOf(item);
        var grounding = item.GetComponent<EditorBushGrounding>();
        // Visual bounds from the grounding component, when it has them, replace the object's
        // general bounds.
        if (grounding != null && grounding.TryVisualBounds(out var visual, out var _)) bounds = visual;
        // Footprint of the item on the ground plane, tested against each walkway triangle in XZ.
        Rect r = Rect.MinMaxRect(bounds.min.x, bounds.min.z, bounds.max.x, bounds.max.z);
        for (int i = 0; i < triangles.Count; i += 3)
            if (HQWallObstructionSilhouettes.Intersects(r, P(triangles[i]), P(triangles[i + 1]), P(triangles[i + 2]))) return true;
        return false;
    }
    public void Refresh(HQWallPhotoDisplay wall, bool show)
    {
        // Hiding only deactivates the overlay; Dispose is what destroys it.
        if (!show || wall == null) { if (overlay != null) overlay.SetActive(false); return; }
        Prepare(wall);
        if (triangles.Count == 0) return;
        // Dispose sets overlay to null whenever Prepare rebuilds, so a stale overlay is never
        // reused.
        if (overlay == null) BuildOverlay();
        overlay.SetActive(true);
    }
    void BuildOverlay()
    {
        overlay = new GameObject("HQ entrance walkway · keep clear", typeof(MeshFilter), typeof(MeshRenderer)); overlay.hideFlags = HideFlags.DontSave;
        var vertices = new List<Vector3>(); var indices = new List<int>();
        // Lifted 0.035 to sit just above the ground; indices run 0..n because triangles already
        // lists the corners in order.
        for (int i = 0; i < triangles.Count; i++) { vertices.Add(triangles[i] + Vector3.up * 0.035f); indices.Add(i); }
        mesh = new Mesh { name = "HQ entrance keep-clear area", hideFlags = HideFlags.DontSave };
        mesh.SetVertices(vertices); mesh.SetTriangles(indices, 0); mesh.RecalculateBounds();
        overlay.GetComponent<MeshFilter>().sharedMesh = mesh;
        material = new Material(Resources.Load<Shader>("HQEntranceWalkway")) { hideFlags = HideFlags.DontSave };
        material.SetColor("_Color", new Color(0.8f, 0.8f, 0.8f, 0.55f));
        var renderer = overlay.GetComponent<MeshRenderer>(); renderer.sharedMaterial = material;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows = false;
    }
    public void Dispose()
    {
        // Destroy is deferred and only works in play mode, so edit mode uses DestroyImmediate.
        void Remove(Object obj) { if (obj == null) return; if (Application.isPlaying) Object.Destroy(obj); else Object.DestroyImmediate(obj); }
        Remove(overlay); Remove(mesh); Remove(material); overlay = null; mesh = null; material = null; house = null; triangles.Clear();
    }
}
