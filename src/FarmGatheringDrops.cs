/*
 * Spawns loot once when the object starts: a seed pickup chosen by a 0–99 roll and, on a separate
 * roll, a dirt pickup. The seed roll maps to a card id, which is matched against the cardInfo on
 * each candidate prefab.
 */
using UnityEngine;

public sealed class FarmGatheringDrops : MonoBehaviour
{
    public GameObject dirtPickup;
    public GameObject[] cropSeedPickups;
    private bool spawned;

    private void Start()
    {
        SpawnSupplies();
    }

    public static int SeedCardForRoll(int roll)
    {
        // Rolls 90–99 give 74, rolls 80–89 give 75, and every lower roll gives 5.
        if (roll >= 80)
            return roll >= 90 ? 74 : 75;
        return 5;
    }

    public static bool DropsDirtForRoll(int roll)
    {
        // With rolls from Random.Range(0, 100), this is a 50% chance.
        return roll < 50;
    }

    public GameObject SeedPickupForRoll(int roll)
    {
        var id = SeedCardForRoll(roll);
        if (cropSeedPickups != null)
            foreach (var pickup in cropSeedPickups)
            {
                if (pickup == null) continue;
                var info = pickup.GetComponentInChildren<cardInfo>(true);
                if (info != null && info.cardID != null && info.cardID.idNumber == id)
                    return pickup;
            }
        // With no prefab carrying the matching id, no seed drops.
        return null;
    }

    public void SpawnSupplies()
    {
        if (spawned || !isActiveAndEnabled) return;
        // The flag is set before spawning, so any second call does nothing.
        spawned = true;
        particleLogic.SuppressLoot(gameObject);

        var seedObject = SeedPickupForRoll(Random.Range(0, 100));
        var drops = DropsDirtForRoll(Random.Range(0, 100));

        LootScatter.LimitGrassDrops(transform);
        if (seedObject != null)
            LootScatter.Spawn(transform, seedObject, Quaternion.identity);

        if (drops && dirtPickup != null)
            LootScatter.Spawn(transform, dirtPickup, Quaternion.identity);
    }
}
