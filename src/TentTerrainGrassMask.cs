/*
 * Hides terrain detail under one or more tent footprints and brings it back when they are
 * released. Hide turns a world-space box into a rectangle of detail cells for each owner, and on
 * first use captures an untouched original plus a working copy. Refresh rebuilds a region from the
 * original, then zeroes the cells that any footprint covers. When no footprints remain, or the
 * component is destroyed, the captured data is dropped.
 */
using System.Collections.Generic;
using UnityEngine;

public sealed class TentTerrainGrassMask : MonoBehaviour
{
    /// <summary>
    /// Footprints can overlap, so a cell stays cleared until every footprint covering it is
    /// released.
    /// </summary>
    private readonly Dictionary<TentGroundPlacement, RectInt> footprints = new();
    private Terrain terrain;
    private TerrainData original;
    private TerrainData working;

    public void Hide(TentGroundPlacement owner, Bounds bounds)
    {
        terrain = GetComponent<Terrain>();
        // Once the original is captured, the detail dimensions are read from it rather than from
        // what the terrain currently holds.
        var data = original != null ? original : terrain.terrainData;
        var origin = terrain.transform.position;
        var width = data.detailWidth;
        var height = data.detailHeight;
        if (width == 0 || height == 0 || data.detailPrototypes.Length == 0)
            return;

        // Floor at the start and ceiling at the end, so partly covered cells are included. For
        // example, terrain size 1000, detailWidth 1024 and bounds from 100 to 110 give cells 102
        // to 113.
        int x0 = Mathf.Clamp(Mathf.FloorToInt((bounds.min.x - origin.x) / data.size.x * width), 0, width);
        int x1 = Mathf.Clamp(Mathf.CeilToInt((bounds.max.x - origin.x) / data.size.x * width), 0, width);
        int y0 = Mathf.Clamp(Mathf.FloorToInt((bounds.min.z - origin.z) / data.size.z * height), 0, height);
        int y1 = Mathf.Clamp(Mathf.CeilToInt((bounds.max.z - origin.z) / data.size.z * height), 0, height);
        // A box wholly off the terrain clamps to an empty range and changes nothing.
        if (x0 >= x1 || y0 >= y1)
            return;
        var region = new RectInt(x0, y0, x1 - x0, y1 - y0);
        if (original == null)
            working = ResourceTerrainPaint.GetPlacementData(terrain, out original);
        // When an owner moves, the refresh spans its old and new areas, so the cells it left get
        // their detail back.
        if (footprints.TryGetValue(owner, out var previous))
            region = Union(region, previous);
        footprints[owner] = new RectInt(x0, y0, x1 - x0, y1 - y0);
        Refresh(region);
    }

    public void Release(TentGroundPlacement owner)
    {
        if (!footprints.TryGetValue(owner, out var region))
            return;
        footprints.Remove(owner);
        Refresh(region);
        if (footprints.Count == 0)
            Restore();
    }

    private void Refresh(RectInt region)
    {
        if (working == null || original == null)
            return;
        for (int layer = 0; layer < original.detailPrototypes.Length; layer++)
        {
            var source = original.GetDetailLayer(region.x, region.y, region.width,
                region.height, layer);
            // Detail layers index as [y, x] in both GetDetailLayer and SetDetailLayer, so the fresh
            // array read from the original serves as the cutout as it is.
            var cutout = source;
            // Only each footprint's overlap with the region is zeroed; every other cell comes
            // straight from the original.
            foreach (var item in footprints.Values)
                for (int y = Mathf.Max(region.yMin, item.yMin);
                     y < Mathf.Min(region.yMax, item.yMax); y++)
                    for (int x = Mathf.Max(region.xMin, item.xMin);
                         x < Mathf.Min(region.xMax, item.xMax); x++)
                        cutout[y - region.y, x - region.x] = 0;
            working.SetDetailLayer(region.x, region.y, layer, cutout);
        }
    }

    private static RectInt Union(RectInt a, RectInt b)
    {
        int x = Mathf.Min(a.xMin, b.xMin);
        int y = Mathf.Min(a.yMin, b.yMin);
        return new RectInt(x, y, Mathf.Max(a.xMax, b.xMax) - x,
            Mathf.Max(a.yMax, b.yMax) - y);
    }

    private void Restore()
    {
        // Unions the remaining footprints so that one refresh, run after the clear, copies the
        // original detail back over all of them.
        var region = new RectInt();
        bool first = false;
        foreach (var item in footprints.Values)
        {
            region = first ? Union(region, item) : item;
            first = true;
        }
        footprints.Clear();
        if (first)
            Refresh(region);
        working = original = null;
    }

    private void OnDestroy()
    {
        Restore();
    }
}
