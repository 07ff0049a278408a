/*
 * Keeps dropped loot from sinking below terrain and freezes it once it lands. In Awake,
 * FixedUpdate and LateUpdate, EnsureAboveTerrain measures the loot's solid colliders and visible
 * renderers. It samples the highest terrain under a 3 by 3 grid across that footprint, lifts the
 * body to a small clearance above it and remembers the last position found over terrain.
 * Upward-facing collision contacts, or a lift while the body is not rising after a short grace
 * period, call Settle. Settle stops the body, makes it kinematic and plays a landing sound chosen
 * by card id, and a terrain list kept in static fields is shared by all instances.
 */
using UnityEngine;
using DG.Tweening;

/// <summary>
/// Execution order 10000 runs these callbacks after components with a lower order, so the terrain
/// check sees their moves for the frame.
/// </summary>
[DisallowMultipleComponent][RequireComponent(typeof(Rigidbody))][DefaultExecutionOrder(10000)]
public sealed class LootTerrainSafety : MonoBehaviour
{
    /// <summary>
    /// Gap kept between the loot's lowest point and the terrain surface.
    /// </summary>
    const float Clearance = .025f;
    Rigidbody body;
    Collider[] colliders;
    Renderer[] visuals;
    Vector3 lastSafePosition;
    bool hasSafePosition;
    bool settled;
    /// <summary>
    /// Kinematic state the object started with, restored when a settled object is enabled again.
    /// </summary>
    bool initiallyKinematic;
    float spawnedAt;
    /// <summary>
    /// Time.time before which CanAttract is false; it is zero by default, so attraction is allowed
    /// at once unless delayed.
    /// </summary>
    float attractAfter;

    public bool CanAttract => Time.time >= attractAfter;

    public void DelayAttraction(float seconds)
    {
        // Negative delays are clamped to zero, so passing -1 allows attraction immediately instead
        // of moving the time into the past.
        attractAfter = Time.time + Mathf.Max(0f, seconds);
    }
    static Terrain[] terrains;
    static float terrainRefreshAt;

    void Awake()
    {
        spawnedAt = Time.time;
        body = GetComponent<Rigidbody>();
        LoosePickupCollision.Ensure(gameObject);
        initiallyKinematic = body.isKinematic;
        // Collider and renderer lists are cached once here, so children added later are not
        // measured.
        colliders = GetComponentsInChildren<Collider>();
        visuals = GetComponentsInChildren<Renderer>();
        body.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
        EnsureAboveTerrain();
    }

    void FixedUpdate()
    {
        EnsureAboveTerrain();
    }

    void OnEnable()
    {
        // Only an object that settled is switched back, which lets it fall again after
        // reactivation; resetting spawnedAt restarts the grace period.
        if (settled && body != null) body.isKinematic = initiallyKinematic;
        settled = false;
        spawnedAt = Time.time;
    }

    void OnCollisionEnter(Collision collision)
    {
        SettleOnGroundContact(collision);
    }

    void OnCollisionStay(Collision collision)
    {
        SettleOnGroundContact(collision);
    }

    void SettleOnGroundContact(Collision collision)
    {
        if (settled) return;
        for (int i = 0; i < collision.contactCount; i++)
        {
            // A normal with y above 0.5 means a surface tilted less than 60 degrees from flat, so
            // hitting a wall does not settle the loot.
            if (collision.GetContact(i).normal.y > .5f) { Settle(); return; }
        }
    }

    void Settle()
    {
        // Bodies that are already kinematic, including those kinematic from the start, never
        // settle and play no landing sound.
        if (settled || body == null || body.isKinematic) return;
        settled = true;
        body.linearVelocity = Vector3.zero;
        body.angularVelocity = Vector3.zero;
        body.isKinematic = true;
        cardInfo info = GetComponentInParent<cardInfo>();
        if (info == null) info = GetComponentInChildren<cardInfo>();
        // Id 4 plays its own landing sound and returns, so it never also gets the wood sound.
        if (info != null && info.cardID != null && info.cardID.idNumber == 4)
        {
            CardenSfx.PlayStoneLootLanding(transform.position);
            return;
        }

        if (info != null && info.cardID != null && (info.cardID.idNumber == 1 || info.cardID.idNumber == 2 || info.cardID.idNumber == 10))
            CardenQueuedSfx.Play("WoodLootLanding", transform.position, 1f);
    }

    void LateUpdate()
    {
        EnsureAboveTerrain();
    }

    public static GameObject Spawn(GameObject prefab, Vector3 position, Quaternion rotation)
    {
        GameObject loot = Object.Instantiate(prefab, position, rotation);
        // Objects without a rigidbody get no terrain protection.
        if (loot.TryGetComponent<Rigidbody>(out _))
        {
            LootTerrainSafety safety = loot.GetComponent<LootTerrainSafety>();
            if (safety == null) safety = loot.AddComponent<LootTerrainSafety>();
            safety.EnsureAboveTerrain();
        }
        return loot;
    }

    public bool EnsureAboveTerrain()
    {
        if (body == null) return false;
        Bounds bounds = new Bounds(transform.position, Vector3.zero);
        bool hasVisual = false;
        foreach (Collider collider in colliders)
        {
            if (collider == null || !collider.enabled || collider.isTrigger) continue;
            // Colliders that belong to another rigidbody, such as a nested one, are left out of
            // the footprint.
            if (!collider.gameObject.activeInHierarchy || collider.attachedRigidbody != body) continue;
            if (!hasVisual) { bounds = collider.bounds; hasVisual = true; }
            else bounds.Encapsulate(collider.bounds);
        }
        foreach (Renderer visual in visuals)
        {
            if (visual == null || !visual.enabled || !visual.gameObject.activeInHierarchy) continue;
            if (visual is ParticleSystemRenderer || visual is TrailRenderer || visual is LineRenderer) continue;
            if (!hasVisual) { bounds = visual.bounds; hasVisual = true; }
            else bounds.Encapsulate(visual.bounds);
        }

        float terrainHeight = float.NegativeInfinity;
        // Test across the whole footprint, not only the centre.
        for (int x = 0; x < 3; x++)
        {
            for (int z = 0; z < 3; z++)
            {
                // Samples the corners, edge midpoints and centre of the footprint at x and z
                // fractions 0, 0.5 and 1, keeping the highest terrain height found.
                Vector3 point = new Vector3(Mathf.Lerp(bounds.min.x,bounds.max.x,x*.5f),transform.position.y,Mathf.Lerp(bounds.min.z,bounds.max.z,z*.5f));
                if (TryGetTerrainHeight(point, out float height)) terrainHeight = Mathf.Max(terrainHeight, height);
            }
        }
        if (float.IsNegativeInfinity(terrainHeight))
        {
            // With no terrain under any sample point, the loot goes back to the last spot where
            // terrain was found, and the method returns false either way.
            if (hasSafePosition) MoveSafely(lastSafePosition);
            return false;
        }

        // Terrain at 10 with the loot's bottom at 9.9 gives a lift of 0.125, which puts the bottom
        // at 10.025.
        float requiredLift = terrainHeight + Clearance - bounds.min.y;
        if (requiredLift > 0f)
        {
            MoveSafely(transform.position + Vector3.up * requiredLift);
            // Settle once the spawn moment has passed and the body is no longer rising.
            if (Time.time - spawnedAt >= .08f && !body.isKinematic && body.linearVelocity.y <= .1f) Settle();
        }
        // Every call that finds terrain records the current position as safe, whether or not it
        // lifted the loot.
        lastSafePosition = transform.position;
        hasSafePosition = true;
        return true;
    }

    void MoveSafely(Vector3 position)
    {
        body.position = position;
        transform.position = position;
        if (!body.isKinematic)
        {
            Vector3 velocity = body.linearVelocity;
            // Only downward velocity is cancelled, so horizontal motion and upward launches
            // survive the lift.
            if (velocity.y < 0f) { velocity.y = 0f; body.linearVelocity = velocity; }
        }
    }

    public static bool TryGetTerrainHeight(Vector3 point, out float height)
    {
        // Refresh twice a second and take the highest containing terrain at edges/overlaps.
        if (terrains == null || Time.unscaledTime >= terrainRefreshAt)
        {
            // Unscaled time keeps the refresh going while the time scale is zero.
            terrains = Terrain.activeTerrains; terrainRefreshAt = Time.unscaledTime + .5f;
        }
        height = float.NegativeInfinity;
        foreach (Terrain terrain in terrains)
        {
            if (terrain == null || !terrain.isActiveAndEnabled || terrain.terrainData == null) continue;
            Vector3 origin = terrain.transform.position;
            Vector3 size = terrain.terrainData.size;
            // Points on an edge count as inside, so two neighbouring terrains both report at a
            // shared border.
            if (point.x < origin.x || point.z < origin.z || point.x > origin.x + size.x || point.z > origin.z + size.z) continue;
            // SampleHeight is measured from the terrain's own position, so the terrain's y origin
            // is added.
            height = Mathf.Max(height, terrain.SampleHeight(point) + origin.y);
        }
        return !float.IsNegativeInfinity(height);
    }
}
