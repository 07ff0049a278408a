/*
 * Settles a placeable station onto the ground and removes it automatically once the player leaves.
 * Attach lifts the station just above any terrain beneath it and hands its rigidbody to gravity.
 * It then adds this component, which publishes a padded ground-dirt footprint every tenth of a
 * second. Each frame Update checks the player's distance, closes any open craft or grill
 * interaction when the player is out of range, and runs a countdown. The countdown removes the
 * station after a short absence if MarkUsed was called, or after a longer one if not.
 */
using DG.Tweening;
using UnityEngine;

[DisallowMultipleComponent]
public sealed class PortableStationCleanup : MonoBehaviour
{
    /// <summary>
    /// Seconds out of range before removal, for used and for untouched stations.
    /// </summary>
    public const float CleanupDelay = 4f, UnusedCleanupDelay = 30f;
    [Min(1)] public float cleanupRange = 10f;
    bool used; float outsideSeconds; Collider stationCollider; CookingManager cooking;
    Collider[] footprintColliders; float nextFootprintRefresh;
    public static void Attach(GameObject station) {
        if (station == null) return;
        if (station.TryGetComponent(out Rigidbody body)) {
            Physics.SyncTransforms();
            float lowest = float.PositiveInfinity, terrain = float.NegativeInfinity;
            // Only enabled, solid colliders moved by this body count. Terrain is sampled at each
            // one's four bounds corners and centre, keeping the highest sample that lies inside a
            // terrain's area.
            foreach (Collider part in station.GetComponentsInChildren<Collider>()) if (part.enabled && !part.isTrigger && part.attachedRigidbody == body) {
                Bounds part_bounds = part.bounds; lowest = Mathf.Min(lowest, part_bounds.min.y);
                foreach (Terrain field in Terrain.activeTerrains) {
                    Vector3 origin = field.transform.position; Vector3 size = field.terrainData.size;
                    for (int point=0; point < 5; point++) {
                        Vector3 p = point == 4 ? part_bounds.center : new Vector3((point & 1) == 0 ? part_bounds.min.x : part_bounds.max.x, 0f, (point & 2) == 0 ? part_bounds.min.z : part_bounds.max.z);
                        if (p.x >= origin.x && p.x <= origin.x + size.x && p.z >= origin.z && p.z <= origin.z + size.z)
                            terrain = Mathf.Max(terrain, field.SampleHeight(p) + origin.y);
                    }
                }
            }
            // Lifts the body so its lowest collider sits 0.05 above that sample. For example,
            // lowest 1.00 over terrain 1.20 moves it up 0.25. Skipped when no collider or no
            // terrain sample was found.
            if (!float.IsInfinity(lowest) && !float.IsInfinity(terrain) && lowest < terrain + 0.05f)
                body.position += Vector3.up * (terrain + 0.05f - lowest);
            body.isKinematic = false; body.useGravity = true;
            body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            body.interpolation = RigidbodyInterpolation.Interpolate;
        }
        if (station.GetComponent<TentGroundPlacement>() == null) station.AddComponent<TentGroundPlacement>();
        if (station.GetComponent<PortableStationCleanup>() == null) station.AddComponent<PortableStationCleanup>();
        station.GetComponent<PortableStationCleanup>().RefreshDirtFootprint();
    }
    /// <summary>
    /// Searches upward from target, so any child of a station works; null or unrelated targets are
    /// ignored.
    /// </summary>
    public static void MarkUsed(GameObject target) {
        PortableStationCleanup station = target == null ? null : target.GetComponentInParent<PortableStationCleanup>();
        if (station == null) return; station.used = true; station.outsideSeconds = 0f;
    }
    void Awake() { stationCollider = GetComponent<Collider>(); cooking = GetComponentInChildren<CookingManager>(true); footprintColliders = GetComponentsInChildren<Collider>(true); }
    /// <summary>
    /// Uses unscaled time so the footprint keeps refreshing while paused.
    /// </summary>
    void LateUpdate() { if (Time.unscaledTime < nextFootprintRefresh) return; nextFootprintRefresh = Time.unscaledTime + 0.1f; RefreshDirtFootprint(); }
    void RefreshDirtFootprint() {
        if (footprintColliders == null) footprintColliders = GetComponentsInChildren<Collider>(true);
        bool found=false; Bounds bounds=new();
        foreach (Collider part in footprintColliders) {
            if (part == null || !part.enabled || part.isTrigger || part.gameObject.activeInHierarchy == false) continue;
            if (!found) { bounds = part.bounds; found=true; } else bounds.Encapsulate(part.bounds);
        }
        if (!found) return;
        // Pads the union of active solid colliders' horizontal half-extents by 35% plus 0.35, so 1
        // by 2 becomes 1.7 by 3.05. With no such collider the previous footprint stays.
        ResourceGroundDirt.SetFootprint(gameObject, bounds.center, new Vector2(bounds.extents.x, bounds.extents.z) * 1.35f + Vector2.one * 0.35f);
    }
    /// <summary>
    /// Being in range resets the count and never removes, even when paused. A pause freezes the
    /// count, and negative deltas add nothing. A used station at 3.98 with delta 0.03 reaches 4.01
    /// and returns true.
    /// </summary>
    public static bool AdvanceCountdown(ref float elapsed, bool used, bool inRange, bool paused, float delta) {
        if (inRange) { elapsed = 0f; return false; }
        if (!paused) elapsed += Mathf.Max(0f, delta);
        return !paused && elapsed >= (used ? CleanupDelay : UnusedCleanupDelay);
    }
    void Update() {
        playerMovement player = playerMovement.Instance;
        if (player == null) return;
        float range = Mathf.Max(1, cleanupRange);
        // Measures from the nearest point on the root collider only, falling back to the pivot
        // when that collider is missing or disabled.
        Vector3 nearbyPoint = stationCollider != null && stationCollider.enabled ? stationCollider.ClosestPoint(player.transform.position) : transform.position;
        bool inRange = (nearbyPoint - player.transform.position).sqrMagnitude <= range * range;
        bool cleanup = AdvanceCountdown(ref outsideSeconds, used, inRange, CardenPauseMenu.IsPaused || Time.timeScale <= 0f, Time.deltaTime);
        if (!inRange) {
            CloseStationInteraction();
        }
        // The countdown keeps running while food cooks, so removal happens on the first frame
        // after cooking stops.
        if (!cleanup || cooking != null && cooking.IsCooking) return;
        CloseStationInteraction();
        RaycastShowAlert highlight = RaycastShowAlert.Instance;
        if (highlight != null && highlight.lastHitObject != null && highlight.lastHitObject.transform.IsChildOf(transform))
            highlight.ResetToolTarget();
        GameObject smoke = SleepManager.Instance != null ? SleepManager.Instance.closeSmoke : null;
        if (smoke != null) Destroy(Instantiate(smoke, transform.position, Quaternion.identity), 10f);
        CardenSfx.PlayPlacementPoof(transform.position);
        // Deactivating hides the station at once, since Destroy takes effect only at the end of
        // the frame.
        gameObject.SetActive(false); Destroy(gameObject);
    }
    void CloseStationInteraction() {
        ToolSystem tools = ToolSystem.Instance;
        // Acts only when the current interaction target lies inside this station; other tags are
        // left open.
        if (tools == null || !tools.isInteractingWithObject || tools.collidingObj == null || !tools.collidingObj.transform.IsChildOf(transform)) return;
        if (tools.collidingObj.CompareTag("CraftTable")) tools.ExitCraftTable();
        else if (tools.collidingObj.CompareTag("BBQFire")) tools.ExitBBQInteraction(tools.collidingObj);
    }
}
