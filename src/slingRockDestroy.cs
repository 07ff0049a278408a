/*
 * Handles a sling rock's first trigger contact with anything outside the player's hierarchy. It
 * shows an impact effect, destroys the rock, then reacts by the hit collider's tag: targets and
 * trees drop a random prefab from an inspector loot array, and pickups and pots are passed to
 * their WorldObjRespawn.
 */
using UnityEngine;

public class slingRockDestroy : MonoBehaviour
{
    public GameObject impactEffect;
    public GameObject[] treeLoot;
    public GameObject[] palmTreeLoot;
    public GameObject brokenPot;

    /// <summary>
    /// Set on the first processed hit so later triggers are ignored, because Destroy only removes
    /// the rock at the end of the frame.
    /// </summary>
    private bool impactProcessed;

    private void Start()
    {
    }

    private void OnTriggerEnter(Collider other)
    {
        // The rock leaves from inside the player's own loot pickup zones: only what it meets beyond
        // the player ends its flight.
        if (impactProcessed || other == null || other.GetComponentInParent<playerMovement>() != null)
            return;

        impactProcessed = true;

        // Captured once so the effect and any loot appear at the rock's impact point.
        Vector3 spawnPos = transform.position;
        if (impactEffect != null)
            Instantiate(impactEffect, spawnPos, Quaternion.identity);
        // Destruction is deferred, so the tag checks below still run this call.
        Destroy(gameObject);

        // ======================
        // TAG-BASED HIT LOGIC
        // ======================

        if (other.CompareTag("Target"))
        {
            // Targets draw from the same table as interactive trees.
            GameObject loot = GetRandomLoot(treeLoot);
            if (loot != null)
            {
                LootTerrainSafety.Spawn(loot, spawnPos, Quaternion.identity);
            }
        }

        if (other.CompareTag("PickUp"))
        {
            Debug.Log("DAMAGE HERE");
            WorldObjRespawn respawner = other.GetComponent<WorldObjRespawn>();
            if (respawner != null)
            {
                respawner.DestroyBarrel();
            }
        }

        if (other.CompareTag("Tree-Interactive"))
        {
            Debug.Log("Tree Hit!");

            GameObject loot = GetRandomLoot(treeLoot);
            if (loot != null)
            {
                LootTerrainSafety.Spawn(loot, spawnPos, Quaternion.identity);
            }
        }

        if (other.CompareTag("Palm-Tree-Interactive"))
        {
            Debug.Log("PalmTree Hit!");

            GameObject loot = GetRandomLoot(palmTreeLoot);
            if (loot != null)
            {
                LootTerrainSafety.Spawn(loot, spawnPos, Quaternion.identity);
            }
        }

        if (other.CompareTag("Pots"))
        {
            Debug.Log("Pot Hit!");

            // Clay pots should break on landing after being hit by a weapon.
            BreakOnDrop breakOnDrop = other.GetComponent<BreakOnDrop>();
            if (breakOnDrop != null)
                breakOnDrop.MarkAsThrown(other.transform.position);

            WorldObjRespawn respawner = other.GetComponent<WorldObjRespawn>();
            if (respawner != null)
            {
                respawner.DestroyBarrel();
            }
        }

    }

    GameObject GetRandomLoot(GameObject[] lootArray)
    {
        if (lootArray == null || lootArray.Length == 0)
            return null;

        // The integer overload excludes the maximum, so a length of 3 yields 0, 1 or 2.
        int randomIndex = Random.Range(0, lootArray.Length);
        return lootArray[randomIndex];
    }
}
