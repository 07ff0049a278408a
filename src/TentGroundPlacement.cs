/*
 * Decides whether a tent or table prefab fits on terrain, and clears foliage under a placed one.
 * Every test goes through TryTerrainSupport, which needs the nearest non-ignored downward hit to
 * be terrain no steeper than 20 degrees. TryGetFootprint builds a world box from the prefab's
 * visible meshes, and CanPlaceFootprint probes a grid under that box, then checks an overlap box
 * for blockers. Only tagged foliage and ignored or replaced hierarchies are allowed inside. Place
 * runs once per enable and hides intersecting foliage and terrain grass. It shares a static
 * reference count with other instances, so RestoreFoliage reactivates an object only when no other
 * tent still hides it.
 */
using System.Collections.Generic;
using UnityEngine;

public sealed class TentGroundPlacement : MonoBehaviour
{
    /// <summary>
    /// Used both as the slope limit in degrees and as the downward ray length.
    /// </summary>
    public const float MaximumSlope = 20f;
    /// <summary>
    /// The largest allowed ground height spread, in world units, across a footprint, and the
    /// largest allowed gap between a nearby candidate and the requested height.
    /// </summary>
    public const float MaximumFootprintHeightVariation = 1f;
    public const float NearbyPlacementRadius = 1.5f;

    readonly List<GameObject> foliage = new List<GameObject>();
    readonly List<TentTerrainGrassMask> grassMasks = new List<TentTerrainGrassMask>();
    /// <summary>
    /// Maps each hidden foliage object to the set of tents hiding it, shared across all instances.
    /// </summary>
    static readonly Dictionary<GameObject, HashSet<TentGroundPlacement>> hidden = new Dictionary<GameObject, HashSet<TentGroundPlacement>>();
    /// <summary>
    /// Shared hit buffers; a result is only valid until the next query from any instance.
    /// </summary>
    static readonly RaycastHit[] supportHits = new RaycastHit[128];
    static readonly Collider[] occupiedHits = new Collider[256];
    /// <summary>
    /// Guards Place so that Start and OnEnable don't clear twice; RestoreFoliage resets it.
    /// </summary>
    bool hasClearedFootprint;

    void Start() { Place(); }
    /// <summary>
    /// In play mode, Place runs only once the scene is loaded; in the editor it always runs.
    /// </summary>
    void OnEnable() { if (!Application.isPlaying || gameObject.scene.isLoaded) Place(); }

    public static bool CanPlaceOnTerrain(Vector3 position, Transform ignoredRoot = null)
    {
        return TryTerrainSupport(position, ignoredRoot, out RaycastHit _);
    }

    static bool TryTerrainSupport(Vector3 position, Transform ignoredRoot, out RaycastHit support, Transform replacingRoot = null)
    {
        // The ray starts 5 units above the position and reaches 15 units below it.
        int hitCount = Physics.RaycastNonAlloc(position + Vector3.up * 5f, Vector3.down, supportHits, MaximumSlope, ~0, QueryTriggerInteraction.Ignore);
        support = default;
        // A full buffer means hits may have been dropped, so the spot is refused.
        if (hitCount == supportHits.Length) return false;
        float nearest = float.PositiveInfinity;
        for (int hit = 0; hit < hitCount; hit++)
        {
            RaycastHit candidate = supportHits[hit];
            if (ignoredRoot != null && candidate.collider.transform.IsChildOf(ignoredRoot)) continue;
            if (replacingRoot != null && candidate.collider.transform.IsChildOf(replacingRoot)) continue;
            if (candidate.distance >= nearest) continue;
            nearest = candidate.distance;
            support = candidate;
        }
        // With no usable hit, support keeps a null collider and the result is false.
        return support.collider is TerrainCollider && Vector3.Angle(support.normal, Vector3.up) <= MaximumSlope;
    }

    public static bool CanPlaceTent(GameObject prefab, Vector3 position, Quaternion rotation, Transform ignoredRoot = null)
    {
        if (prefab == null || !TryTerrainSupport(position, ignoredRoot, out _) || !TryGetFootprint(prefab, position, rotation, out Bounds footprint)) return false;
        return CanPlaceFootprint(footprint, position, ignoredRoot);
    }

    public static bool TryPreviewPlacement(GameObject prefab, Vector3 position, Quaternion rotation, out Vector3 grounded, Transform ignoredRoot = null, Transform replacingRoot = null)
    {
        grounded = position;
        if (!TryTerrainSupport(position, ignoredRoot, out RaycastHit surface, replacingRoot)) return false;
        // The surface height is raised by 0.05 to get the base height.
        grounded.y = surface.point.y + .05f;
        if (prefab != null && prefab.TryGetComponent(out BoxCollider groundAnchor) && groundAnchor.enabled && !groundAnchor.isTrigger)
        {
            float lowest = float.PositiveInfinity;
            Matrix4x4 transform = Matrix4x4.TRS(Vector3.zero, rotation, prefab.transform.localScale);
            for (int corner = 0; corner < 8; corner++)
            {
                Vector3 sign = new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1);
                // Tracks the lowest corner of the rotated and scaled anchor box relative to the
                // pivot.
                lowest = Mathf.Min(lowest, transform.MultiplyPoint3x4(groundAnchor.center + Vector3.Scale(groundAnchor.size * .5f, sign)).y);
            }
            // Lifts the pivot so that box doesn't sink. For example, center (0, 0.1, 0) and size
            // (2, 1, 2) with scale 1 give a lowest corner of -0.4, so the pivot rises by 0.4.
            grounded.y += Mathf.Max(0, -lowest);
        }
        return prefab != null && TryGetFootprint(prefab, grounded, rotation, out Bounds footprint) && CanPlaceFootprint(footprint, grounded, ignoredRoot, replacingRoot);
    }

    public static bool TryFindPlacement(GameObject prefab, Vector3 position, Quaternion rotation, out Vector3 placementPosition, Transform ignoredRoot = null, Transform replacingRoot = null)
    {
        placementPosition = position;
        if (prefab == null || !TryGetFootprint(prefab, position, rotation, out Bounds footprint)) return false;
        // The exact spot wins if it passes; otherwise rings of candidates are tried.
        if (TryTerrainSupport(position, ignoredRoot, out _, replacingRoot) && CanPlaceFootprint(footprint, position, ignoredRoot, replacingRoot)) return true;

        Quaternion heading = Quaternion.Euler(0, rotation.eulerAngles.y, 0);
        // Three rings of radius 0.5, 1 and 1.5, each with 8 directions 45 degrees apart about the
        // yaw, give 24 candidates in all. The first one that passes is returned.
        for (float radius = .5f; radius <= NearbyPlacementRadius; radius += .5f)
        {
            for (int sample = 0; sample < 8; sample++)
            {
                float angle = sample * Mathf.PI * .25f;
                Vector3 candidate = position + heading * new Vector3(Mathf.Sin(angle), 0, Mathf.Cos(angle)) * radius;
                if (!TryTerrainSupport(candidate, ignoredRoot, out RaycastHit nearbySurface, replacingRoot)) continue;
                // Compared with the requested y, not with ground under the requested point.
                if (Mathf.Abs(nearbySurface.point.y - position.y) > MaximumFootprintHeightVariation) continue;
                candidate.y = nearbySurface.point.y + .05f;
                Bounds nearbyFootprint = footprint;
                // The footprint is shifted by the offset instead of being rebuilt.
                nearbyFootprint.center += candidate - position;
                if (CanPlaceFootprint(nearbyFootprint, candidate, ignoredRoot, replacingRoot))
                {
                    placementPosition = candidate;
                    return true;
                }
            }
        }
        return false;
    }

    public static bool TryGetFootprint(GameObject prefab, Vector3 position, Quaternion rotation, out Bounds footprint)
    {
        Transform prefabRoot = prefab.transform;
        // Measures only the Tent or Table subtree when one exists, else the whole prefab.
        Transform tentRoot = prefabRoot.Find("AnimLayer/Tent");
        if (tentRoot == null) tentRoot = prefabRoot.Find("AnimLayer/CraftTable/Table");
        if (tentRoot == null) tentRoot = prefabRoot;
        footprint = default;
        bool foundGeometry = false;
        Matrix4x4 poseTransform = Matrix4x4.TRS(position, rotation, prefabRoot.localScale);
        foreach (MeshFilter mesh in tentRoot.GetComponentsInChildren<MeshFilter>(true))
        {
            if (!IsPlacementMesh(mesh, prefabRoot)) continue;
            // Apply the local poses of the ancestors below the prefab root,
            // ignoring the scale of the animation layers.
            Matrix4x4 transform = Matrix4x4.identity;
            for (Transform ancestor = mesh.transform; ancestor != null && ancestor != prefabRoot; ancestor = ancestor.parent)
            {
                Vector3 ancestorScale = ancestor.name == "AnimLayer" || ancestor.name == "AnimationLayer" ? Vector3.one : ancestor.localScale;
                transform = Matrix4x4.TRS(ancestor.localPosition, ancestor.localRotation, ancestorScale) * transform;
            }
            // Applies the requested position and rotation with the prefab's root scale.
            transform = poseTransform * transform;
            Bounds meshBounds = mesh.sharedMesh.bounds;
            for (int corner = 0; corner < 8; corner++)
            {
                Vector3 sign = new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1);
                Vector3 point = transform.MultiplyPoint3x4(meshBounds.center + Vector3.Scale(meshBounds.extents, sign));
                // The first corner seeds the bounds so the default zero-size box at the origin
                // isn't included.
                if (!foundGeometry) { footprint = new Bounds(point, Vector3.zero); foundGeometry = true; }
                else footprint.Encapsulate(point);
            }
        }
        if (!foundGeometry) return false;
        // Grows the size by 0.2 on x and z, which is 0.1 per side; the height is unchanged.
        footprint.Expand(new Vector3(.2f, 0, .2f));
        return true;
    }

    public static bool TryGetPreviewCircle(GameObject prefab, out Vector3 centerOffset, out float radius)
    {
        centerOffset = Vector3.zero; radius = 0;
        // The footprint at the origin with no rotation gives the horizontal center offset of the
        // circle.
        if (prefab == null || !TryGetFootprint(prefab, Vector3.zero, Quaternion.identity, out Bounds footprint)) return false;
        centerOffset = new Vector3(footprint.center.x, 0, footprint.center.z);
        Transform prefabRoot = prefab.transform;
        Transform tentRoot = prefabRoot.Find("AnimLayer/Tent") ?? prefabRoot.Find("AnimLayer/CraftTable/Table") ?? prefabRoot;
        Matrix4x4 scale = Matrix4x4.Scale(prefabRoot.localScale);
        float maximumSquaredDistance = 0;
        foreach (MeshFilter mesh in tentRoot.GetComponentsInChildren<MeshFilter>(true))
        {
            if (!IsPlacementMesh(mesh, prefabRoot)) continue;
            Matrix4x4 transform = Matrix4x4.identity;
            for (Transform ancestor = mesh.transform; ancestor != null && ancestor != prefabRoot; ancestor = ancestor.parent)
                transform = Matrix4x4.TRS(ancestor.localPosition, ancestor.localRotation, ancestor.name == "AnimLayer" || ancestor.name == "AnimationLayer" ? Vector3.one : ancestor.localScale) * transform;
            Bounds meshBounds = mesh.sharedMesh.bounds;
            for (int corner = 0; corner < 8; corner++)
            {
                Vector3 sign = new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1);
                Vector3 point = (scale * transform).MultiplyPoint3x4(meshBounds.center + Vector3.Scale(meshBounds.extents, sign));
                // Squared horizontal distance of each raw mesh-bounds corner from that center.
                maximumSquaredDistance = Mathf.Max(maximumSquaredDistance, new Vector2(point.x - centerOffset.x, point.z - centerOffset.z).sqrMagnitude);
            }
        }
        // For example, a farthest corner at 1.2 gives a radius of 1.3; the radius is never below
        // 0.3.
        radius = Mathf.Max(.3f, Mathf.Sqrt(maximumSquaredDistance) + .1f);
        return true;
    }

    static bool IsPlacementMesh(MeshFilter mesh, Transform root)
    {
        // A mesh counts only if it has a mesh and an enabled MeshRenderer, and it and its
        // ancestors up to the root are active. The root itself isn't checked.
        if (mesh.sharedMesh == null || !mesh.TryGetComponent(out MeshRenderer renderer) || !renderer.enabled) return false;
        for (Transform part = mesh.transform; part != null && part != root; part = part.parent)
        {
            if (!part.gameObject.activeSelf) return false;
        }
        return true;
    }

    static bool CanPlaceFootprint(Bounds footprint, Vector3 position, Transform ignoredRoot, Transform replacingRoot = null)
    {
        // One sample column per 0.5 units, kept between 4 and 32. For example, a 3 x 1 footprint
        // gives 6 columns and 4 rows, so 7 x 5 = 35 probes.
        int columns = Mathf.Clamp(Mathf.CeilToInt(footprint.size.x / .5f), 4, 32);
        int rows = Mathf.Clamp(Mathf.CeilToInt(footprint.size.z / .5f), 4, 32);
        float lowest = float.PositiveInfinity, highest = float.NegativeInfinity;
        for (int x = 0; x <= columns; x++)
        for (int z = 0; z <= rows; z++)
        {
            // Probes start from the given position's height, not from the footprint's y.
            Vector3 sample = new Vector3(Mathf.Lerp(footprint.min.x, footprint.max.x, x / (float)columns), position.y, Mathf.Lerp(footprint.min.z, footprint.max.z, z / (float)rows));
            if (!TryTerrainSupport(sample, ignoredRoot, out RaycastHit groundProbe, replacingRoot)) return false;
            lowest = Mathf.Min(lowest, groundProbe.point.y);
            highest = Mathf.Max(highest, groundProbe.point.y);
            // Fails as soon as the running spread exceeds the limit, without probing the rest.
            if (highest - lowest > MaximumFootprintHeightVariation) return false;
        }
        // The box reaches from the lowest ground up by at least 0.5 or the footprint height, plus
        // the spread. For example, a height of 2 and a spread of 0.4 give 2.4, centered 1.22 above
        // the lowest ground.
        float height = Mathf.Max(.5f, footprint.size.y) + highest - lowest;
        Vector3 center = new Vector3(footprint.center.x, lowest + height * .5f + .02f, footprint.center.z);
        int hitCount = Physics.OverlapBoxNonAlloc(center, new Vector3(footprint.extents.x, height * .5f, footprint.extents.z), occupiedHits, Quaternion.identity, ~0, QueryTriggerInteraction.Ignore);
        // A full buffer might hide a blocker, so the footprint is refused.
        if (hitCount == occupiedHits.Length) return false;
        for (int hit = 0; hit < hitCount; hit++)
        {
            Collider collider = occupiedHits[hit];
            if (collider is TerrainCollider) continue;
            if (ignoredRoot != null && collider.transform.IsChildOf(ignoredRoot)) continue;
            if (replacingRoot != null && collider.transform.IsChildOf(replacingRoot)) continue;
            // Tagged foliage is removable. Anything else still blocks placement.
            bool isFoliage = false;
            for (Transform source = collider.transform; source != null; source = source.parent)
            {
                if (source.CompareTag("Grass-Interactive") || source.CompareTag("Mushroom-Interactive") || source.CompareTag("Bush-Interactive") || source.CompareTag("DeadFoliage-Interactive")) { isFoliage = true; break; }
            }
            if (!isFoliage) return false;
        }
        return true;
    }

    /// <summary>
    /// World bounds of a renderer; inactive mesh renderers are measured from their mesh, since
    /// their renderer bounds are empty.
    /// </summary>
    static Bounds WorldBounds(Renderer renderer)
    {
        // Active renderers, and renderers without a usable mesh, return renderer.bounds directly.
        if (renderer.gameObject.activeInHierarchy || !renderer.TryGetComponent(out MeshFilter filter) || filter.sharedMesh == null) return renderer.bounds;
        Matrix4x4 matrix = renderer.transform.localToWorldMatrix;
        Bounds local = filter.sharedMesh.bounds;
        Bounds world = new Bounds(matrix.MultiplyPoint3x4(local.center), Vector3.zero);
        for (int corner = 0; corner < 8; corner++)
        {
            Vector3 sign = new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1);
            world.Encapsulate(matrix.MultiplyPoint3x4(local.center + Vector3.Scale(local.extents, sign)));
        }
        return world;
    }

    public void Place()
    {
        if (hasClearedFootprint) return;
        // Only the Table subtree is measured when it exists; inactive meshes are skipped by
        // GetComponentsInChildren.
        Transform deck = transform.Find("AnimLayer/CraftTable/Table") ?? transform;
        MeshFilter[] groundMeshes = deck.GetComponentsInChildren<MeshFilter>();
        if (groundMeshes.Length == 0) return;
        Bounds area = default;
        bool foundGeometry = false;
        foreach (MeshFilter meshFilter in groundMeshes)
        {
            if (meshFilter.sharedMesh == null) continue;
            Matrix4x4 transform = Matrix4x4.identity;
            for (Transform ancestor = meshFilter.transform; ancestor != null && ancestor != this.transform; ancestor = ancestor.parent)
            {
                Vector3 ancestorScale = ancestor.name == "AnimLayer" || ancestor.name == "AnimationLayer" ? Vector3.one : ancestor.localScale;
                transform = Matrix4x4.TRS(ancestor.localPosition, ancestor.localRotation, ancestorScale) * transform;
            }
            // Unlike TryGetFootprint, the real world matrix is used and no 0.2 margin is added.
            transform = this.transform.localToWorldMatrix * transform;
            Bounds meshBounds = meshFilter.sharedMesh.bounds;
            for (int corner = 0; corner < 8; corner++)
            {
                Vector3 sign = new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1);
                Vector3 point = transform.MultiplyPoint3x4(meshBounds.center + Vector3.Scale(meshBounds.extents, sign));
                if (!foundGeometry) { area = new Bounds(point, Vector3.zero); foundGeometry = true; }
                else area.Encapsulate(point);
            }
        }
        if (!foundGeometry) return;

        // Set before any clearing, so a later Place does nothing until RestoreFoliage runs.
        hasClearedFootprint = true;
        foreach (Terrain terrain in Terrain.activeTerrains)
        {
            Bounds terrainBounds = new Bounds(terrain.transform.position + terrain.terrainData.size * .5f, terrain.terrainData.size);
            // Terrains are matched on x and z overlap only.
            if (area.max.x < terrainBounds.min.x || area.min.x > terrainBounds.max.x ||
                area.max.z < terrainBounds.min.z || area.min.z > terrainBounds.max.z) continue;
            TentTerrainGrassMask mask = terrain.GetComponent<TentTerrainGrassMask>();
            if (mask == null) mask = terrain.gameObject.AddComponent<TentTerrainGrassMask>();
            mask.Hide(this, area);
            if (!grassMasks.Contains(mask)) grassMasks.Add(mask);
        }

        // Scans every renderer in loaded scenes, inactive ones included. Renderers that are
        // particle renderers or belong to this tent are skipped.
        foreach (Renderer renderer in Object.FindObjectsByType<Renderer>(FindObjectsInactive.Include))
        {
            if (renderer is ParticleSystemRenderer || renderer.transform.IsChildOf(transform)) continue;
            Bounds bounds = WorldBounds(renderer);
            if (!area.Intersects(bounds)) continue;
            GameObject owner = null;
            for (Transform source = renderer.transform; source != null; source = source.parent)
            {
                if (source.CompareTag("Grass-Interactive") || source.CompareTag("Mushroom-Interactive") || source.CompareTag("Bush-Interactive") || source.CompareTag("DeadFoliage-Interactive"))
                { owner = source.gameObject; break; }
            }
            // The owner is the nearest ancestor or self with a foliage tag.
            if (owner == null || foliage.Contains(owner)) continue;
            if (!hidden.TryGetValue(owner, out HashSet<TentGroundPlacement> owners))
            {
                // Untracked foliage that is already inactive isn't claimed. Foliage another tent
                // already hid is shared through the same set, even though it is inactive.
                if (!owner.activeInHierarchy) continue;
                owners = new HashSet<TentGroundPlacement>();
                hidden.Add(owner, owners);
            }
            owners.Add(this);
            foliage.Add(owner);
            // Deactivates the whole tagged owner, not just the renderer.
            owner.SetActive(false);
        }
        hasClearedFootprint = true;
    }

    void OnDisable() { RestoreFoliage(); }
    void OnDestroy() { RestoreFoliage(); }

    void RestoreFoliage()
    {
        // Disabling/destroying a placed tent should leave its own footprint usable.
        hasClearedFootprint = false;
        // Each mask releases this tent; the list is cleared so that OnDisable followed by
        // OnDestroy does nothing the second time.
        foreach (TentTerrainGrassMask mask in grassMasks) if (mask != null) mask.Release(this);
        grassMasks.Clear();
        foreach (GameObject item in foliage)
        {
            if (!hidden.TryGetValue(item, out HashSet<TentGroundPlacement> owners)) continue;
            owners.Remove(this);
            // Foliage comes back only when the last tent hiding it lets go.
            if (owners.Count == 0)
            {
                hidden.Remove(item);
                if (item != null) item.SetActive(true);
            }
        }
        foliage.Clear();
    }
}
