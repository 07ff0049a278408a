/*
 * Chooses three boat-local sales positions on each docked table and fills a stock slot at each
 * one. ShelfPositions uses the table's "Merchant Spot 1..3" children when all three exist;
 * otherwise it calls MeasureTop to find the table's top face and spaces three points along its
 * longer side. Restock walks every "Table" child of "Docked-Accessories", creates any missing spot
 * markers at those positions, and hands each marker's BoatTableStockSlot a save key and a running
 * ordinal. All positions and surface data are kept in the boat's local space, so they stay valid
 * when the boat moves.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A tabletop's own three bounded sales slots; no hidden stock can escape
/// through an abutting wall or beam.
/// </summary>
public static class BoatTableStock
{
    public const int SpotsPerTable = 3;

    public static List<Vector3> ShelfPositions(Transform boat, Transform table)
    {
        var shelves = new List<Vector3>();
        // A missing boat or table gives an empty list, which Restock treats as a table without
        // three shelves.
        if (boat == null || table == null)
        {
            return shelves;
        }

        bool hasAuthoredSlots = true;
        for (int i = 1; i <= SpotsPerTable; i++)
        {
            // Authored markers win only as a complete set: if any one of the three is missing, the
            // partial list is dropped and all three are recomputed from the measured top.
            var spot = table.Find("Merchant Spot " + i);
            if (spot == null)
            {
                hasAuthoredSlots = false;
                shelves.Clear();
                break;
            }
            shelves.Add(boat.InverseTransformPoint(spot.position));
        }
        if (hasAuthoredSlots)
        {
            return shelves;
        }

        var top = MeasureTop(boat, table);
        if (top == null)
        {
            return shelves;
        }
        // Picks the longer side in world units by scaling each local extent by the boat's scale on
        // that axis, so a non-uniform boat scale can't flip the choice.
        bool longX = top.bounds.size.x * boat.TransformVector(Vector3.right).magnitude >=
            top.bounds.size.z * boat.TransformVector(Vector3.forward).magnitude;
        for (int i = 0; i < SpotsPerTable; i++)
        {
            Vector3 point = top.bounds.center;
            // Offsets are -1/3, 0 and +1/3 of the side's length from the center; a 1.2-unit side
            // gives -0.4, 0 and +0.4.
            if (longX) point.x += (i - 1) * top.bounds.size.x / 3f;
            else point.z += (i - 1) * top.bounds.size.z / 3f;
            // Lifts each point 0.03 world units above the mesh, converted to boat-local units; a
            // boat scaled by 2 on Y gets a local offset of 0.015.
            point.y = SurfaceHeight(top, point) + 0.03f / boat.TransformVector(Vector3.up).magnitude;
            shelves.Add(point);
        }
        return shelves;
    }

    public static bool TryTopBounds(Transform boat, Transform table, out Bounds bounds)
    {
        // Bounds are boat-local and stay default when no top is found.
        var top = boat != null && table != null ? MeasureTop(boat, table) : null;
        bounds = top == null ? default : top.bounds;
        return top != null;
    }

    public static Vector3 PointOnTop(Transform boat, Transform table, Vector3 localPoint)
    {
        // Keeps the caller's X and Z, snaps Y to the measured top when there is one, and returns
        // the point in world space.
        var top = MeasureTop(boat, table);
        if (top != null)
        {
            localPoint.y = SurfaceHeight(top, localPoint);
        }
        return boat.TransformPoint(localPoint);
    }

    /// <summary>
    /// Gathers upward-facing triangles from readable "Body_01" meshes, groups them by height, and
    /// returns the highest group that is large enough. Meshes under stock slots, shop items or card
    /// storage boxes are skipped, so stock already on display never counts as table surface.
    /// </summary>
    private static Surface MeasureTop(Transform boat, Transform table)
    {
        var surfaces = new List<Surface>();
        foreach (var filter in table.GetComponentsInChildren<MeshFilter>(true))
        {
            if (!filter.name.StartsWith("Body_01") || filter.sharedMesh == null ||
                filter.GetComponentInParent<BoatTableStockSlot>(true) != null ||
                filter.GetComponentInParent<BoatShopStockItem>(true) != null ||
                filter.GetComponentInParent<CardStorageBox>(true) != null ||
                !filter.sharedMesh.isReadable)
            {
                continue;
            }
            var vertices = filter.sharedMesh.vertices;
            var triangles = filter.sharedMesh.triangles;
            for (int i = 0; i < triangles.Length; i += 3)
            {
                var a = boat.InverseTransformPoint(filter.transform.TransformPoint(vertices[triangles[i]]));
                var b = boat.InverseTransformPoint(filter.transform.TransformPoint(vertices[triangles[i + 1]]));
                var c = boat.InverseTransformPoint(filter.transform.TransformPoint(vertices[triangles[i + 2]]));
                var cross = Vector3.Cross(b - a, c - a);
                // Keeps only triangles whose normal points within roughly 25.8 degrees of straight
                // up.
                if (cross.normalized.y < 0.9f) continue;
                float area = cross.magnitude * 0.5f;
                var center = (a + b + c) / 3f;
                // center holds an area-weighted sum, so center.y / area is the group's mean
                // height; a triangle joins the first group whose mean height is within 0.1 local
                // units of its own.
                var surface = surfaces.Find(s => Mathf.Abs(s.center.y / s.area - center.y) < 0.1f);
                if (surface == null)
                {
                    // A new group's bounds start as a zero-size box at one vertex, so the
                    // Encapsulate calls below never reach back to the origin.
                    surface = new Surface { bounds = new Bounds(a, Vector3.zero) };
                    surfaces.Add(surface);
                }
                surface.area += area;
                surface.center += center * area;
                surface.bounds.Encapsulate(a);
                surface.bounds.Encapsulate(b);
                surface.bounds.Encapsulate(c);
                surface.triangles.Add(a);
                surface.triangles.Add(b);
                surface.triangles.Add(c);
            }
        }
        if (surfaces.Count == 0)
        {
            return null;
        }
        surfaces.Sort((a, b) => b.area.CompareTo(a.area));
        // Groups with less than a quarter of the largest group's area are dropped; with areas 1.0
        // and 0.2, the 0.2 group goes even if it sits higher. The highest remaining group is then
        // returned.
        float minimumArea = surfaces[0].area * 0.25f;
        surfaces.RemoveAll(surface => surface.area < minimumArea);
        surfaces.Sort((a, b) => b.bounds.max.y.CompareTo(a.bounds.max.y));
        return surfaces[0];
    }

    /// <summary>
    /// Finds the highest triangle above the given point in the XZ plane using barycentric
    /// coordinates u and v. The small tolerances keep points on shared edges from falling through,
    /// and edge-on triangles are skipped. A point outside every triangle gets the top of the
    /// bounds.
    /// </summary>
    private static float SurfaceHeight(Surface top, Vector3 point)
    {
        float height = float.NegativeInfinity;
        for (int i = 0; i < top.triangles.Count; i += 3)
        {
            var a = top.triangles[i];
            var b = top.triangles[i + 1];
            var c = top.triangles[i + 2];
            var ab = b - a;
            var ac = c - a;
            var ap = point - a;
            float denominator = ab.x * ac.z - ab.z * ac.x;
            if (Mathf.Abs(denominator) < 0.000001f) continue;
            float u = (ap.x * ac.z - ap.z * ac.x) / denominator;
            float v = (ab.x * ap.z - ab.z * ap.x) / denominator;
            if (u >= -0.001f && v >= -0.001f && u + v <= 1.001f)
            {
                height = Mathf.Max(height, a.y + u * ab.y + v * ac.y);
            }
        }
        return float.IsNegativeInfinity(height) ? top.bounds.max.y : height;
    }

    private sealed class Surface
    {
        public readonly List<Vector3> triangles = new List<Vector3>();
        public float area;
        public Vector3 center;
        public Bounds bounds;
    }

    /// <summary>Fills the bounded table shelves.</summary>
    public static List<BoatShopCatalog.Item> Restock(Transform boat, BoatShopCatalog catalog, int day,
        BoatShopCatalog seedCatalog = null)
    {
        var restocked = new List<BoatShopCatalog.Item>();
        // Garden stands are removed even when there is nothing to restock.
        RemoveUpperSeedStands(boat);
        var accessories = boat != null ? boat.Find("Docked-Accessories") : null;
        if (accessories == null || catalog == null)
        {
            return restocked;
        }
        var editorCardTable = BoatEditorCardStock.DisplayTable(boat);
        // The card-display table is stocked by BoatEditorCardStock and is skipped in the loop
        // below.
        BoatEditorCardStock.Ensure(boat, editorCardTable, null, day);

        // The ordinal runs across every slot of every table, including slots that come back empty,
        // so each position asks the catalog for a distinct pick.
        int ordinal = 0;
        foreach (Transform child in accessories)
        {
            if (!child.name.StartsWith("Table", System.StringComparison.Ordinal))
                continue;
            if (child == editorCardTable)
            {
                continue;
            }

            var shelves = ShelfPositions(boat, child);
            if (shelves.Count != BoatTableStock.SpotsPerTable)
            {
                Debug.LogWarning("Boat stock: expected three shelves on " + child.name);
                continue;
            }

            for (int i = 0; i < BoatTableStock.SpotsPerTable; i++)
            {
                var spotName = "Merchant Spot " + (i + 1);
                var spot = child.Find(spotName);
                if (spot == null)
                {
                    spot = new GameObject(spotName).transform;
                    // A new marker is placed at the computed shelf position with the boat's
                    // rotation; markers that already exist keep their own pose.
                    spot.SetParent(child, false);
                    spot.position = boat.TransformPoint(shelves[i]);
                    spot.rotation = boat.rotation;
                }
                var slot = spot.GetComponent<BoatTableStockSlot>();
                if (slot == null) slot = spot.gameObject.AddComponent<BoatTableStockSlot>();
                slot.ConfigureTableDisplay();
                // flush is false, so filling a slot does not request a save checkpoint.
                BoatShopCatalog.Item offer = slot.Fill(catalog, day, ordinal,
                    "Boat.Stock.v1." + child.name + "." + i, null, false);
                if (offer != null) restocked.Add(offer);
                ordinal++;
            }
        }
        return restocked;
    }

    public static List<BoatShopCatalog.Item> RestockSeedBowls(Transform boat, BoatShopCatalog catalog, int day)
    {
        RemoveUpperSeedStands(boat);
        return new List<BoatShopCatalog.Item>();
    }

    public static void RemoveUpperSeedStands(Transform boat)
    {
        var accessories = boat != null ? boat.Find("Docked-Accessories") : null;
        if (accessories == null)
        {
            return;
        }
        // Matches are collected first and destroyed afterwards so the child list is not changed
        // while it is being enumerated. Deactivating hides each stand at once, because Destroy
        // only takes effect at the end of the frame.
        var retired = new List<GameObject>();
        foreach (Transform child in accessories)
        {
            if (child.name.StartsWith("GardenInside", System.StringComparison.Ordinal))
            {
                child.gameObject.SetActive(false);
                retired.Add(child.gameObject);
            }
        }
        foreach (var stand in retired)
        {
            if (Application.isPlaying) Object.Destroy(stand);
            else Object.DestroyImmediate(stand);
        }
    }
}
