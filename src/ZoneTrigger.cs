using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Tracks whether any player collider is inside this zone and reports one ZoneEntered on the first
/// collider and one ZoneExited after the last.
/// </summary>
public class ZoneTrigger : MonoBehaviour
{
    public BugCategory BugCategory;

    /// <summary>
    /// Default cap of 10.
    /// </summary>
    public int bugCap = 10;

    public Transform[] groundSpawnPoints;

    // Trigger colliders on this object that make up the zone's footprint.
    private Collider[] zoneBounds;
    private readonly HashSet<Collider> playerColliders = new HashSet<Collider>();
    private float nextOccupancyCheck;

    void Awake()
    {
        PrepareSpawnPoints();
    }

    /// <summary>
    /// Disables colliders on spawn points so they do not block or trigger anything. Terrain
    /// colliders and CharacterControllers stay on, and a spawn point set to this transform is
    /// skipped so the zone's own trigger stays enabled.
    /// </summary>
    public void PrepareSpawnPoints()
    {
        if (groundSpawnPoints == null)
        {
            return;
        }

        foreach (Transform spawnPoint in groundSpawnPoints)
        {
            if (spawnPoint == null || spawnPoint == transform)
            {
                continue;
            }

            foreach (Collider spawnCollider in spawnPoint.GetComponents<Collider>())
            {
                if (spawnCollider is TerrainCollider || spawnCollider is CharacterController)
                {
                    continue;
                }

                spawnCollider.enabled = false;
            }
        }
    }

    /// <summary>
    /// True when the world-space XZ point lies within any enabled trigger collider on this zone,
    /// tested by casting downward through the collider from just above its top.
    /// </summary>
    public bool ContainsPosition(Vector3 point)
    {
        if (!isActiveAndEnabled)
        {
            return false;
        }

        // Cached on first use, so colliders added later are not checked.
        if (zoneBounds == null)
        {
            zoneBounds = GetComponents<Collider>();
        }

        foreach (Collider volume in zoneBounds)
        {
            if (volume == null || !volume.enabled || !volume.isTrigger)
            {
                continue;
            }

            Bounds bounds = volume.bounds;
            // The ray starts 1 unit above the top and travels height plus 2, so it always passes
            // fully through the volume. Only XZ matters; point.y is ignored.
            Vector3 origin = new Vector3(point.x, bounds.max.y + 1f, point.z);
            if (volume.Raycast(new Ray(origin, Vector3.down), out _, bounds.size.y + 2f))
            {
                return true;
            }
        }

        return false;
    }

    // True when the collider's bounds still touch any enabled trigger collider on this zone.
    private bool OverlapsZone(Collider other)
    {
        if (zoneBounds == null)
        {
            zoneBounds = GetComponents<Collider>();
        }

        foreach (Collider volume in zoneBounds)
        {
            if (volume != null && volume.enabled && volume.isTrigger &&
                volume.bounds.Intersects(other.bounds))
            {
                return true;
            }
        }

        return false;
    }

    static bool IsPlayer(Collider other)
    {
        // The player tag may sit on a parent of the collider, so walk up the parent chain.
        for (Transform current = other != null ? other.transform : null;
             current != null;
             current = current.parent)
        {
            if (current.CompareTag("Player"))
                return true;
        }

        return false;
    }

    void OnTriggerEnter(Collider other)
    {
        // The set's Add rejects duplicates, which is what lets OnTriggerStay call this every
        // physics step without repeating the entry.
        if (!IsPlayer(other) || !playerColliders.Add(other))
        {
            return;
        }

        // Entering a volume already filled by other colliders is not a zone entry.
        if (playerColliders.Count == 1 && BugSpawnManager.Instance != null)
        {
            BugSpawnManager.Instance.ZoneEntered(this);
        }
    }

    // Re-admits player colliders that the occupancy check dropped while they are still inside.
    void OnTriggerStay(Collider other)
    {
        OnTriggerEnter(other);
    }

    void Update()
    {
        // Checks at most every 0.25 s. It catches colliders that were disabled or moved out
        // without an exit event.
        if (Time.time < nextOccupancyCheck || playerColliders.Count == 0)
            return;

        nextOccupancyCheck = Time.time + 0.25f;
        playerColliders.RemoveWhere(c =>
            c == null || !c.enabled || !c.gameObject.activeInHierarchy ||
            !OverlapsZone(c));
        if (playerColliders.Count == 0 && BugSpawnManager.Instance != null)
            BugSpawnManager.Instance.ZoneExited(this);
    }

    void OnTriggerExit(Collider other)
    {
        if (!playerColliders.Remove(other))
        {
            return;
        }

        // Only the last player collider leaving counts as a zone exit.
        if (playerColliders.Count == 0 && BugSpawnManager.Instance != null)
        {
            BugSpawnManager.Instance.ZoneExited(this);
        }
    }

    /// <summary>
    /// Reports an exit whenever disabled, even if no player was inside.
    /// </summary>
    void OnDisable()
    {
        playerColliders.Clear();

        if (BugSpawnManager.Instance != null)
        {
            BugSpawnManager.Instance.ZoneExited(this);
        }
    }
}
