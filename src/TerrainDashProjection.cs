/*
 * Fits a decal projector to the terrain beneath it. Configure limits the decal to the terrain
 * rendering layer and turns it to face straight down. It then samples terrain heights on a 3×3
 * grid over its footprint and lifts it above the highest sample, stretching its depth to cover the
 * height range, or caps the depth when no terrain lies below. The terrain list sits in static
 * fields shared by every instance, and OnEnable runs the fit in play mode only.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;

[DisallowMultipleComponent]
[RequireComponent(typeof(DecalProjector))]
public sealed class TerrainDashProjection : MonoBehaviour
{
    // Only terrain recognizes Dash_* decals; every other receiver ignores them.
    public const uint TerrainReceiverMask = 1u << 7;

    /// <summary>
    /// Filled on first use and refetched when the loaded scene count changes or when the first
    /// cached terrain has been destroyed.
    /// </summary>
    static Terrain[] terrains;
    static int sceneCount = -1;

    void OnEnable()
    {
        if (Application.isPlaying) Configure(GetComponent<DecalProjector>());
    }

    public static bool IsDashed(DecalProjector projector)
        => projector != null && projector.name.IndexOf("Dash", System.StringComparison.OrdinalIgnoreCase) >= 0;

    public static bool Configure(DecalProjector projector)
    {
        projector.renderingLayerMask = TerrainReceiverMask;
        if (terrains == null || sceneCount != SceneManager.sceneCount || (terrains.Length > 0 && terrains[0] == null))
        {
            terrains = FindObjectsByType<Terrain>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            sceneCount = SceneManager.sceneCount;
        }
        Vector3 position = projector.transform.position;
        float minimum = float.PositiveInfinity;
        float maximum = float.NegativeInfinity;
        // The projector's up axis flattened onto the ground plane becomes the decal's up once it
        // looks straight down; a near-vertical up falls back to world forward.
        Vector3 flat = Vector3.ProjectOnPlane(projector.transform.up, Vector3.up).normalized;
        if (flat.sqrMagnitude < 0.1f) flat = Vector3.forward;
        projector.transform.rotation = Quaternion.LookRotation(Vector3.down, flat);
        Vector3 scale = projector.scaleMode == DecalScaleMode.InheritFromHierarchy
            ? projector.transform.lossyScale
            : Vector3.one;

        // Read after the rotation above, so this is the new horizontal right axis; footprint x
        // runs along it and footprint y along flat.
        Vector3 lateral = Vector3.ProjectOnPlane(projector.transform.right, Vector3.up).normalized;
        if (lateral.sqrMagnitude < 0.1f) lateral = Vector3.right;
        for (int up = -1; up <= 1; up++)
        {
            for (int side = -1; side <= 1; side++)
            {
                Vector3 point = position
                    + lateral * (side * projector.size.x * Mathf.Abs(scale.x) * 0.5f)
                    + flat * (up * projector.size.y * Mathf.Abs(scale.y) * 0.5f);
                foreach (Terrain terrain in terrains)
                {
                    if (terrain == null || terrain.terrainData == null) continue;
                    Vector3 origin = terrain.GetPosition();
                    Vector3 extent = terrain.terrainData.size;
                    if (point.x < origin.x || point.z < origin.z || point.x > origin.x + extent.x || point.z > origin.z + extent.z)
                        continue;
                    float height = origin.y + terrain.terrainData.GetInterpolatedHeight(
                        (point.x - origin.x) / extent.x, (point.z - origin.z) / extent.z);
                    minimum = Mathf.Min(minimum, height);
                    maximum = Mathf.Max(maximum, height);
                    // The first terrain whose XZ bounds hold the point gives its height; points
                    // off every terrain add nothing.
                    break;
                }
            }
        }

        Vector3 adjusted = projector.size;
        float thickness = Mathf.Max(0.001f, Mathf.Abs(scale.z));
        bool onTerrain = !float.IsPositiveInfinity(minimum);
        if (onTerrain)
        {
            // Example: heights 10 to 11.2 put the projector at 11.45 and give a world depth of
            // 1.7, or a local size of 0.85 when scale.z is 2.
            position.y = maximum + 0.25f;
            projector.transform.position = position;
            adjusted.z = Mathf.Max(0.5f, maximum - minimum + 0.5f) / thickness;
        }
        else
        {
            adjusted.z = Mathf.Min(adjusted.z, 2.0f / thickness);
        }

        projector.size = adjusted;
        Vector3 pivot = projector.pivot;
        // Moving the pivot half the depth forward makes the box reach from the projector downward
        // rather than around it.
        pivot.z = adjusted.z * 0.5f;
        projector.pivot = pivot;
        return onTerrain;
    }
}
