/*
 * Marks a renderer-bounded water area for one habitat and answers fishing queries about it.
 * Enabled zones register in a shared static list. ContainsWater accepts points inside the
 * renderer's horizontal bounds where terrain lies below the surface. AllowsPlayer accepts a stance
 * that stands on terrain near the surface height, on sand for ocean zones, with this zone's water
 * found nearby. AllowsCast checks only the bobber.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Authoritative water/bank area for one authored fishing habitat. Put it on the existing
/// water-volume/surface object and let its water surface renderer bound the ocean or pond.
/// </summary>
public sealed class FishingWaterZone : MonoBehaviour
{
    /// <summary>
    /// Shared by every zone. OnEnable and OnDisable keep it in step with which zones are enabled.
    /// </summary>
    static readonly List<FishingWaterZone> activeZones = new List<FishingWaterZone>();
    /// <summary>
    /// Scratch list that GetActiveTerrains refills on each TryGetTerrain call.
    /// </summary>
    static readonly List<Terrain> terrainQuery = new List<Terrain>();

    public FishVarietiesManager.Habitat habitat;
    public Renderer waterSurface;
    public TerrainLayer[] beachLayers;
    [Min(1)] public float maximumCastDistance = 35f;
    /// <summary>
    /// Radius for the water search around a stance, sampled in 2-unit steps.
    /// </summary>
    [Min(1)] public float bankDistance = 12f;

    void OnEnable() { activeZones.Add(this); }
    void OnDisable() { activeZones.Remove(this); }

    public static bool TryGetSurfaceHeight(Vector3 point, out float height)
    {
        // Starting at negative infinity lets any containing zone raise the value. Where zones
        // overlap, the highest surface wins.
        height = float.NegativeInfinity;
        foreach (var zone in activeZones)
        {
            if (zone != null && zone.ContainsWater(point))
                height = Mathf.Max(height, zone.SurfaceHeight);
        }
        return !float.IsNegativeInfinity(height);
    }

    /// <summary>
    /// Uses the renderer bounds centre height, falling back to the object's own height when no
    /// renderer is set.
    /// </summary>
    public float SurfaceHeight => waterSurface != null ? waterSurface.bounds.center.y : transform.position.y;

    public bool ContainsWater(Vector3 point)
    {
        if (!isActiveAndEnabled || waterSurface == null || !waterSurface.enabled) return false;
        var bounds = waterSurface.bounds;
        // Only x and z are tested. The point's height does not matter.
        if (point.x < bounds.min.x || point.x > bounds.max.x || point.z < bounds.min.z || point.z > bounds.max.z) return false;

        // Inactive off-screen biomes retain their volumes, but must not answer gameplay queries.
        return !TryGetTerrain(point, out var terrain) || terrain.SampleHeight(point) + terrain.transform.position.y < SurfaceHeight - 0.05f;
    }

    public bool AllowsPlayer(Vector3 playerPosition)
    {
        if (!isActiveAndEnabled || waterSurface == null) return false;
        var player = playerMovement.Instance;
        var controller = player != null ? player.GetComponent<CharacterController>() : null;
        // The ray starts 0.5 above the given position, hits every layer and ignores triggers.
        var hits = Physics.RaycastAll(playerPosition + Vector3.up * 0.5f, Vector3.down, GroundProbeDistance(controller), ~0, QueryTriggerInteraction.Ignore);
        var nearest = new RaycastHit();
        var nearestDistance = Mathf.Infinity;
        foreach (var hit in hits)
        {
            // Picks the nearest hit that does not belong to the player's own colliders.
            if (hit.collider.GetComponentInParent<playerMovement>() == null && hit.distance < nearestDistance)
            {
                nearestDistance = hit.distance;
                nearest = hit;
            }
        }
        if (nearest.collider == null || !(nearest.collider is TerrainCollider)) return false;

        var relativeHeight = nearest.point.y - SurfaceHeight;
        // For example, with the surface at 10, ground at 13 passes for both habitats. Ground at 15
        // passes for a pond but fails for ocean (5 > 4). Ground down to 9.85 is still allowed.
        if (relativeHeight < -0.15f || relativeHeight > (habitat == FishVarietiesManager.Habitat.CoastalOcean ? 4f : 8f)) return false;
        if (habitat == FishVarietiesManager.Habitat.CoastalOcean && !IsSand(nearest.point)) return false;

        // The player's tile only proves exposed bank. A casting stance must also be this
        // zone's selected water, so opening another direction reliably stops fishing.
        for (var i = 0; i < 16; i++)
        {
            // Searches 16 directions, 22.5° apart.
            var angle = i * Mathf.PI * 2f / 16f;
            var direction = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
            // With the default bankDistance of 12, each direction samples 2, 4 … 12, which is 96
            // checks in total. Below 2, no sample is taken and the stance is rejected.
            for (var distance = 2f; distance <= bankDistance; distance += 2f)
            {
                if (ContainsWater(nearest.point + direction * distance)) return true;
            }
        }
        return false;
    }

    public static float GroundProbeDistance(CharacterController controller)
    {
        // A fixed 4-unit probe is used when there is no usable controller.
        if (controller == null || !controller.enabled || !controller.gameObject.activeInHierarchy) return 4f;

        var bounds = controller.bounds;
        var distanceFromFootToCenter = Mathf.Max(0f, controller.transform.position.y - bounds.min.y);
        // The skin width is scaled by the absolute vertical scale. For example, with
        // foot-to-centre 1 and skin 0.08, 1 + 0.08 + 0.85 = 1.93, so the probe stays at 4.
        var skin = controller.skinWidth * Mathf.Abs(controller.transform.lossyScale.y);

        // The probe must pass the feet through the shore tile and still reject lower dry
        // ground at the search limit.
        return Mathf.Max(4f, distanceFromFootToCenter + skin + 0.85f);
    }

    /// <summary>
    /// The player position plays no part here; only the bobber must be in this zone's water.
    /// </summary>
    public bool AllowsCast(Vector3 playerPosition, Vector3 bobberPosition) => ContainsWater(bobberPosition);

    bool IsSand(Vector3 point)
    {
        if (!TryGetTerrain(point, out var terrain) || beachLayers == null) return false;
        var data = terrain.terrainData;
        var local = point - terrain.transform.position;
        // The world point maps to an alphamap cell. For example, on a terrain of size 100 with
        // alphamap width 512, local x 50 gives cell 256. Points at the edges clamp to valid cells.
        var x = Mathf.Clamp(Mathf.FloorToInt(local.x / data.size.x * data.alphamapWidth), 0, data.alphamapWidth - 1);
        var z = Mathf.Clamp(Mathf.FloorToInt(local.z / data.size.z * data.alphamapHeight), 0, data.alphamapHeight - 1);
        var alphas = data.GetAlphamaps(x, z, 1, 1);
        var layers = data.terrainLayers;
        float beachWeight = 0f;
        for (var i = 0; i < layers.Length; i++)
        {
            // Sums the blend weights of every terrain layer listed in beachLayers. A total of at
            // least 0.25 counts as sand.
            if (System.Array.IndexOf(beachLayers, layers[i]) >= 0) beachWeight += alphas[0, 0, i];
        }
        return beachWeight >= 0.25f;
    }

    /// <summary>
    /// Returns the first active terrain whose horizontal footprint, edges included, contains the
    /// point.
    /// </summary>
    static bool TryGetTerrain(Vector3 point, out Terrain result)
    {
        Terrain.GetActiveTerrains(terrainQuery);
        foreach (var terrain in terrainQuery)
        {
            var local = point - terrain.transform.position;
            var size = terrain.terrainData.size;
            if (local.x < 0f || local.z < 0f || local.x > size.x || local.z > size.z) continue;
            result = terrain;
            return true;
        }
        result = null;
        return false;
    }
}
