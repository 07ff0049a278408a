/*
 * Places loot dropped from a source object in a spreading spiral around it, and caps how many
 * drops each source may produce. A LootScatter component is added to the source on first use. It
 * holds the per-source slot counter, the drop cap and a random base angle. Spawn takes the next
 * slot offset, instantiates the prefab through LootTerrainSafety.Spawn and stops the loot
 * colliding with the source. For non-kinematic bodies it then relaunches the loot from above the
 * stump in an outward arc.
 */
using UnityEngine;

[DisallowMultipleComponent]
public sealed class LootScatter : MonoBehaviour
{
    /// <summary>
    /// Number of drops already spawned from this source, which is also the index of the next slot.
    /// </summary>
    int nextSlot;
    /// <summary>
    /// Starts uncapped, and the Limit methods can only lower it.
    /// </summary>
    int dropLimit = int.MaxValue;
    float rotation;

    public static void LimitFoliageDrops(Transform source)
    {
        LootScatter scatter = source.GetComponent<LootScatter>();
        if (scatter == null) scatter = source.gameObject.AddComponent<LootScatter>();
        // Mathf.Min keeps the tighter cap when both limits are applied, so calling LimitGrassDrops
        // and then LimitFoliageDrops still leaves the cap at 2.
        scatter.dropLimit = Mathf.Min(scatter.dropLimit, 3);
    }

    public static void LimitGrassDrops(Transform source)
    {
        LootScatter scatter = source.GetComponent<LootScatter>();
        if (scatter == null) scatter = source.gameObject.AddComponent<LootScatter>();
        scatter.dropLimit = Mathf.Min(scatter.dropLimit, 2);
    }

    void Awake()
    {
        // Each source gets its own random base angle, so the drop patterns of neighbouring sources
        // do not line up.
        rotation = Random.Range(0f, 360f);
    }

    public static Vector3 OffsetForSlot(int slot, float rotationDegrees)
    {
        slot = Mathf.Max(0, slot);
        // Each slot turns a fixed angle further than the one before, so consecutive drops do not
        // stack in the same direction.
        float angle = (rotationDegrees + slot * 137.50776405003785f) * Mathf.Deg2Rad;
        // Outward ring radius.
        float radius = .9f * Mathf.Sqrt(1f + slot * .5f);
        // Slot 0 lands 0.9 from the source, slot 2 about 1.27 and slot 6 exactly 1.8, always 0.4
        // above the source's origin.
        return new Vector3(Mathf.Cos(angle) * radius, .4f, Mathf.Sin(angle) * radius);
    }

    public static GameObject Spawn(Transform source, GameObject prefab, Quaternion rotation)
    {
        if (source == null || prefab == null) return null;
        LootScatter scatter = source.GetComponent<LootScatter>();
        if (scatter == null) scatter = source.gameObject.AddComponent<LootScatter>();
        // Once the cap is reached nothing is spawned and null is returned, and the counter only
        // advances past this check.
        if (scatter.nextSlot >= scatter.dropLimit) return null;
        Vector3 origin = source.position;
        Vector3 spawnPosition = origin + OffsetForSlot(scatter.nextSlot++, scatter.rotation);
        GameObject loot = LootTerrainSafety.Spawn(prefab, spawnPosition, rotation);
        // The true argument includes inactive colliders, so source parts enabled later still do
        // not collide with the loot.
        Collider[] sourceColliders = source.GetComponentsInChildren<Collider>(true);
        foreach (Collider lootCollider in loot.GetComponentsInChildren<Collider>(true))
        {
            foreach (Collider sourceCollider in sourceColliders) Physics.IgnoreCollision(lootCollider, sourceCollider, true);
        }
        // Loot without a rigidbody, or with a kinematic one, stays at the slot position.
        if (!loot.TryGetComponent(out Rigidbody body) || body.isKinematic) return loot;

        // Launch from the top of the stump (or the source itself when it has none).
        // Attraction is delayed while the loot is in flight.
        Transform stump = source.Find("Stump");
        if (stump == null) stump = source;
        // The bounds start as a zero-size box at the source's pivot, so the pivot is always
        // included even when the stump has no enabled renderer or solid collider.
        Bounds stumpBounds = new Bounds(source.position, Vector3.zero);
        MeshRenderer[] stumpVisuals = stump.GetComponentsInChildren<MeshRenderer>();
        for (int i = 0; i < stumpVisuals.Length; i++)
        {
            if (stumpVisuals[i].enabled) stumpBounds.Encapsulate(stumpVisuals[i].bounds);
        }
        Collider[] stumpColliders = stump.GetComponentsInChildren<Collider>();
        for (int i = 0; i < stumpColliders.Length; i++)
        {
            if (stumpColliders[i].enabled && !stumpColliders[i].isTrigger) stumpBounds.Encapsulate(stumpColliders[i].bounds);
        }
        Vector3 outward = spawnPosition - source.position;
        outward.y = 0f;
        float spawnRadius = outward.magnitude;
        outward.Normalize();
        // The launch point sits 0.15 above the top of the stump and is shifted outward by the same
        // horizontal distance as the slot offset.
        Vector3 publicPosition = new Vector3(stumpBounds.center.x, stumpBounds.max.y + .15f, stumpBounds.center.z);
        publicPosition += outward * spawnRadius;
        float generatedBottom = loot.transform.position.y;
        MeshRenderer[] lootVisuals = loot.GetComponentsInChildren<MeshRenderer>();
        for (int i = 0; i < lootVisuals.Length; i++)
        {
            if (lootVisuals[i].enabled) generatedBottom = Mathf.Min(generatedBottom, lootVisuals[i].bounds.min.y);
        }
        Collider[] lootColliders = loot.GetComponentsInChildren<Collider>();
        for (int i = 0; i < lootColliders.Length; i++)
        {
            if (lootColliders[i].enabled && !lootColliders[i].isTrigger) generatedBottom = Mathf.Min(generatedBottom, lootColliders[i].bounds.min.y);
        }
        // Lifts the loot by the distance from its pivot down to its lowest enabled renderer or
        // solid collider, so that bottom rests at the launch height rather than the pivot.
        publicPosition.y += loot.transform.position.y - generatedBottom;
        body.position = publicPosition;
        loot.transform.position = publicPosition;
        body.useGravity = true;
        float footprintRadius = new Vector2(stumpBounds.extents.x, stumpBounds.extents.z).magnitude;
        // Outward speed is the footprint radius, raised to at least 0.8, divided by 0.7. A
        // footprint radius of 0.5 becomes 0.8 and gives about 1.14 units per second outward, while
        // the upward speed is fixed at 3.5.
        body.linearVelocity = outward * (Mathf.Max(.8f, footprintRadius) / .7f) + Vector3.up * 3.5f;
        body.WakeUp();
        if (loot.TryGetComponent(out LootTerrainSafety safety))
        {
            // Pickup attraction waits the same 0.7 seconds that the outward speed is scaled by.
            safety.DelayAttraction(.7f);
            safety.EnsureAboveTerrain();
        }
        return loot;
    }
}
