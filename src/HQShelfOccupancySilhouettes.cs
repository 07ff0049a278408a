/*
 * Builds one combined world-space overlay mesh marking each visible box on the zone's four-wide
 * shelves. Refresh is throttled to once per 0.2 s of unscaled time. Each rebuild takes every
 * shelf's box children and unions their mesh renderer bounds in shelf-local space. It then culls
 * them against the main camera and sorts them left to right. Each box gets a fill and four border
 * strips, and each neighbouring pair gets a divider, all just in front of the frontmost box face.
 * Quad appends to shared vertex, color and index lists that are uploaded once at the end. Clear
 * only hides the overlay; Dispose destroys the object, mesh and material.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

// Shows LOCALIZED occupied box footprints while installing a multi-cube shelf.
// Each occupied box gets a translucent quad with a border on the shelf's front,
// and adjacent boxes are separated by a divider line.
public sealed class HQShelfOccupancySilhouettes
{
    const string Name = "Shelf occupied box silhouettes";
    /// <summary>
    /// Reused buffers: boxes is refilled per shelf by GetShelfBoxes, and bounds holds that shelf's
    /// surviving box footprints.
    /// </summary>
    readonly List<CardStorageBox> boxes = new List<CardStorageBox>();
    readonly List<Bounds> bounds = new List<Bounds>();
    readonly List<Vector3> vertices = new List<Vector3>();
    readonly List<Color> colors = new List<Color>();
    readonly List<int> triangles = new List<int>();
    GameObject root;
    Mesh mesh;
    Material material;
    /// <summary>
    /// Clear resets this to 0, so the next Refresh rebuilds immediately.
    /// </summary>
    float nextRefresh;

    public int BoxCount { get; private set; }
    public int DividerCount { get; private set; }

    public void Clear()
    {
        nextRefresh = 0;
        BoxCount = DividerCount = 0;
        if (root != null) root.SetActive(false);
    }

    public void Refresh(ZoneEditor zone)
    {
        if (Time.unscaledTime < nextRefresh) return;
        // Hides the overlay first, so a rebuild that produces no geometry leaves it hidden.
        Clear();
        vertices.Clear(); colors.Clear(); triangles.Clear();
        // The throttle is set even when zone is null.
        nextRefresh = Time.unscaledTime + 0.2f;
        if (zone == null) return;

        // Skip a box that cannot be on screen: it would contribute no pixel, and the draw
        // count scaling with every open shelf's boxes was this overlay's idle cost.
        var camera = Camera.main;
        // Without a main camera, the frustum is null and no box is culled.
        var frustum = camera != null ? GeometryUtility.CalculateFrustumPlanes(camera) : null;
        foreach (var target in zone.placedObjects)
        {
            if (target == null || !target.activeInHierarchy) continue;
            var target_surface = target.GetComponent<CardStorageSurface>();
            if (target_surface == null || !target_surface.IsFourWideShelf) continue;
            // Shared/instanced render bounds stack every child at the same coordinate;
            // a multi-cube shelf needs each physical box child's own footprint.
            target_surface.GetShelfBoxes(boxes);
            bounds.Clear();
            foreach (var box in boxes)
            {
                bool found = false, usable = false;
                Bounds box_bounds = default;
                foreach (var renderer in box.GetComponentsInChildren<Renderer>())
                {
                    // Highlight rigs and outline/proxy overlays never belong in a footprint.
                    if (!(renderer is MeshRenderer) || !renderer.enabled ||
                        !renderer.gameObject.activeInHierarchy ||
                        renderer.name.Contains("Outline") || PlacementProximity.IsProxyRenderer(renderer))
                        continue;
                    // A box whose renderers all have forceRenderingOff is skipped. A forced-off
                    // renderer still widens the bounds of a box that has a visible one.
                    usable |= !renderer.forceRenderingOff;
                    // Each renderer's world bounds are taken into the shelf's local frame
                    // corner by corner, so the union stays aligned with the shelf.
                    var item = renderer.bounds;
                    // Bits 0, 1 and 2 of i pick the sign per axis; for example, i = 5 gives corner
                    // (+x, −y, +z).
                    for (int i = 0; i < 8; i++)
                    {
                        var local = target.transform.InverseTransformPoint(item.center +
                                    Vector3.Scale(item.extents, new Vector3((i & 1) == 0 ? -1 : 1,
                                        (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
                        // The first corner seeds the bounds so the union does not include the
                        // local origin.
                        if (!found) { box_bounds = new Bounds(local, Vector3.zero); found = true; }
                        else box_bounds.Encapsulate(local);
                    }
                }
                if (!usable || !found) continue;
                if (frustum != null)
                {
                    var footprint = target.transform.TransformPoint(box_bounds.center);
                    // Bounds takes a size, so this is a deliberately generous cube whose side is
                    // the box diagonal times the scale magnitude (about 1.73× for unit scale).
                    var footprint_radius = Vector3.one * box_bounds.size.magnitude * target.transform.lossyScale.magnitude;
                    if (!GeometryUtility.TestPlanesAABB(frustum, new Bounds(footprint, footprint_radius))) continue;
                }
                bounds.Add(box_bounds);
            }
            // Each silhouette names ITS OWN box footprint in a row. Left-to-right also
            // gives the divider pass every adjacent pair.
            bounds.Sort((a, b) => a.center.x.CompareTo(b.center.x));
            if (bounds.Count == 0) continue;
            float front = float.NegativeInfinity;
            foreach (var item in bounds)
                front = Mathf.Max(front, item.max.z);
            // Converts 0.025 world units to shelf-local z; a z scale of 0.5 gives 0.05. The 0.001
            // floor avoids dividing by zero scale.
            front += 0.025f / Mathf.Max(0.001f, Mathf.Abs(target.transform.lossyScale.z));
            foreach (var item in bounds)
            {
                Quad(target.transform, item.min.x, item.min.y, item.max.x, item.max.y, front,
                     new Color(1f, 0.65f, 0.2f, 0.34f));
                const float cornerWidth = 0.014f;
                // Border strips are 0.014 world units wide, converted separately for the x and y
                // scales.
                float thickness = cornerWidth / Mathf.Max(0.001f, Mathf.Abs(target.transform.lossyScale.x));
                float vertical_thickness = cornerWidth / Mathf.Max(0.001f, Mathf.Abs(target.transform.lossyScale.y));
                var border = new Color(1f, 0.84f, 0.47f, 0.95f);
                // Borders sit 0.001 and dividers 0.002 in front of the fill, so later layers stay
                // on top.
                Quad(target.transform, item.min.x, item.min.y, item.min.x + thickness, item.max.y, front + 0.001f, border);
                Quad(target.transform, item.max.x - thickness, item.min.y, item.max.x, item.max.y, front + 0.001f, border);
                Quad(target.transform, item.min.x, item.min.y, item.max.x, item.min.y + vertical_thickness, front + 0.001f, border);
                Quad(target.transform, item.min.x, item.max.y - vertical_thickness, item.max.x, item.max.y, front + 0.001f, border);
                BoxCount++;
            }
            // The divider sits midway across the gap: left.max.x 0.5 and right.min.x 0.6 give
            // 0.55. It spans both boxes' combined height.
            for (int i = 1; i < bounds.Count; i++)
            {
                var left = bounds[i - 1]; var right = bounds[i];
                float center_x = (left.max.x + right.min.x) * 0.5f;
                const float dividerWidth = 0.024f;
                float thickness = dividerWidth / Mathf.Max(0.001f, Mathf.Abs(target.transform.lossyScale.x));
                Quad(target.transform, center_x - thickness * 0.5f, Mathf.Min(left.min.y, right.min.y),
                     center_x + thickness * 0.5f, Mathf.Max(left.max.y, right.max.y), front + 0.002f, new Color(1, 1, 0.9f, 1));
                DividerCount++;
            }
        }
        // Nothing to draw, so the root stays hidden from Clear.
        if (vertices.Count == 0) return;
        if (root == null)
        {
            root = new GameObject(Name, typeof(UnityEngine.MeshFilter), typeof(UnityEngine.MeshRenderer))
            {
                hideFlags = HideFlags.DontSave
            };
            mesh = new UnityEngine.Mesh
            {
                name = "Shelf occupancy overlay", hideFlags = HideFlags.DontSave,
                indexFormat = IndexFormat.UInt32
            };
            material = new Material(Shader.Find("Renlania/ShelfOccupancy")) { hideFlags = HideFlags.DontSave };
            root.GetComponent<UnityEngine.MeshFilter>().sharedMesh = mesh;
            var overlay_renderer = root.GetComponent<UnityEngine.MeshRenderer>();
            overlay_renderer.sharedMaterial = material;
            overlay_renderer.shadowCastingMode = ShadowCastingMode.Off;
            overlay_renderer.receiveShadows = false;
        }
        mesh.Clear();
        mesh.SetVertices(vertices);
        mesh.SetColors(colors);
        mesh.SetTriangles(triangles, 0);
        mesh.RecalculateBounds();
        root.SetActive(true);
    }

    /// <summary>
    /// Vertices are converted to world space, so the overlay root relies on keeping its default
    /// identity transform.
    /// </summary>
    void Quad(Transform frame, float left, float bottom, float right, float top, float front, Color color)
    {
        var start = vertices.Count;
        vertices.Add(frame.TransformPoint(new Vector3(left, bottom, front)));
        vertices.Add(frame.TransformPoint(new Vector3(right, bottom, front)));
        vertices.Add(frame.TransformPoint(new Vector3(right, top, front)));
        vertices.Add(frame.TransformPoint(new Vector3(left, top, front)));
        for (int i = 0; i < 4; i++) colors.Add(color);
        triangles.Add(start); triangles.Add(start + 1); triangles.Add(start + 2);
        triangles.Add(start); triangles.Add(start + 2); triangles.Add(start + 3);
    }

    /// <summary>
    /// Releases the DontSave objects explicitly, since they are not tied to any scene object's
    /// lifetime.
    /// </summary>
    public void Dispose()
    {
        Clear();
        if (root != null) Object.Destroy(root);
        if (mesh != null) Object.Destroy(mesh);
        if (material != null) Object.Destroy(material);
    }
}
