/*
 * Spawns break, harvest and dig loot from prefab lists. A standalone instance spawns in Start.
 * Instances under a breakableLogic wait for SpawnLootOnce or for the static helpers, which visit
 * every particleLogic in a broken visual, including inactive ones. SpawnLootAt resolves each
 * component's loot at most once, while SpawnDigLoot resolves fresh copies without that guard.
 * FarmGatheringDrops roots and foliage cap drops at two.
 */
using UnityEngine;

public class particleLogic : MonoBehaviour {
    public GameObject[] spawnableObjects;
    [Min(0)]
    [Tooltip("Random pickups in addition to guaranteed loot, independent of particles.")]
    public int dropsPerBreak = 2;
    [Tooltip("Every entry drops once. Repeat entries to guarantee more than one pickup.")]
    public GameObject[] guaranteedObjects;
    /// <summary>
    /// Set on the first SpawnLootAt or by SuppressLoot; nothing shown clears it.
    /// </summary>
    [HideInInspector]
    public bool hasSpawned;

    readonly OneShotLootDrop loot = new OneShotLootDrop();

    /// <summary>
    /// Inactive children are included, so pieces that are not yet enabled are blocked too.
    /// </summary>
    public static void SuppressLoot(GameObject visual)
    {
        if (visual == null) return;
        foreach (particleLogic drop in visual.GetComponentsInChildren<particleLogic>(true))
            drop.hasSpawned = true;
    }

    void Start() {
        // Under a breakableLogic, spawning waits for an explicit call instead of running in Start.
        if (GetComponentInParent<breakableLogic>() != null) return;
        bool configured = false;
        if (guaranteedObjects != null)
            foreach (GameObject candidate in guaranteedObjects)
                configured |= candidate != null;
        if (spawnableObjects != null)
            foreach (GameObject candidate in spawnableObjects)
                configured |= candidate != null;
        // Arrays that are null or hold only null entries skip spawning without reaching the
        // warning in SpawnLootAt.
        if (!configured) return;
        SpawnLootOnce();
    }

    public void SpawnLootOnce()
    {
        // A complete break/harvest pair spawns once through its root.
        FarmGatheringDrops farmGathering = GetComponentInParent<FarmGatheringDrops>();
        // Under a FarmGatheringDrops root, supplies spawn and loot scatters from that root with
        // the two-drop cap. Otherwise loot scatters from this object, uncapped.
        if (farmGathering != null) farmGathering.SpawnSupplies();
        SpawnLootAt(farmGathering != null ? farmGathering.transform : transform, farmGathering != null);
    }

    // Foliage drops at most two pickups.
    void SpawnLootAt(Transform source, bool foliage = false) {
        if (hasSpawned) return;
        // The flag is set before resolving, so even an empty result counts as the one spawn.
        hasSpawned = true;
        GameObject[] drops = loot.ResolveWithGuaranteed(
                guaranteedObjects, spawnableObjects, dropsPerBreak);
        if (drops.Length == 0)
        {
            if (dropsPerBreak > 0)
                Debug.LogWarning($"{name}: no valid loot prefab is assigned; break loot skipped.", this);
            return;
        }
        // Entries spawn in resolved order: five resolved drops give two for foliage and five
        // otherwise.
        int count = foliage ? Mathf.Min(2, drops.Length) : drops.Length;
        for (int i = 0; i < count; i++)
            LootScatter.Spawn(source, drops[i], drops[i].transform.rotation);
    }

    public static void SpawnBreakLoot(GameObject brokenVisual)
    {
        SpawnHarvestLoot(brokenVisual, false);
    }

    public static void SpawnHarvestLoot(GameObject brokenVisual, bool foliage)
    {
        if (brokenVisual == null) return;
        if (foliage) LootScatter.LimitFoliageDrops(brokenVisual.transform);
        foreach (FarmGatheringDrops farmGathering in
                 brokenVisual.GetComponentsInChildren<FarmGatheringDrops>(true))
            farmGathering.SpawnSupplies();
        // Every piece scatters from the broken visual's transform rather than its own.
        foreach (particleLogic drop in brokenVisual.GetComponentsInChildren<particleLogic>(true))
            drop.SpawnLootAt(brokenVisual.transform, foliage);
    }

    public static void SpawnDigLoot(GameObject source)
    {
        if (source == null) return;
        // The dirt pickup spawns before any other dig loot, half a unit above the source.
        GameObject guaranteed = Resources.Load<GameObject>("Loot/DigDirt");
        if (guaranteed != null)
            LootTerrainSafety.Spawn(guaranteed, source.transform.position + Vector3.up * 0.5f, guaranteed.transform.rotation);
        else
            Debug.LogError("Guaranteed dig dirt pickup is missing.");
        if (source.CompareTag("Grass-Interactive"))
            LootScatter.LimitGrassDrops(source.transform);
        bool foliage = source.CompareTag("Grass-Interactive") || source.CompareTag("Mushroom-Interactive") ||
                       source.CompareTag("Bush-Interactive") || source.GetComponent<DeadFoliage>() != null;
        if (foliage) LootScatter.LimitFoliageDrops(source.transform);
        breakableLogic breakable = source.GetComponent<breakableLogic>();
        // Falls back to the source itself when any link to a broken object is missing.
        GameObject brokenVisual = breakable != null && breakable.breakableItem != null &&
                                  breakable.breakableItem.BrokeObject != null ? breakable.breakableItem.BrokeObject : source;
        FarmGatheringDrops farmGathering = source.CompareTag("Grass-Interactive") ?
            brokenVisual.GetComponentInChildren<FarmGatheringDrops>(true) : null;
        // Grass with farm drops copies that setup onto the source, adding the component if absent.
        // It spawns supplies there and returns, so no particleLogic loot follows.
        if (farmGathering != null)
        {
            FarmGatheringDrops gathered = source.TryGetComponent(out FarmGatheringDrops drops) ? drops : source.AddComponent<FarmGatheringDrops>();
            gathered.dirtPickup = farmGathering.dirtPickup;
            gathered.cropSeedPickups = farmGathering.cropSeedPickups;
            gathered.SpawnSupplies();
            return;
        }
        foreach (particleLogic drop in brokenVisual.GetComponentsInChildren<particleLogic>(true))
        {
            // A fresh resolver per piece, with hasSpawned neither read nor set, keeps dig loot
            // independent of break loot.
            OneShotLootDrop once = new OneShotLootDrop();
            GameObject[] objects = once.ResolveWithGuaranteed(
                drop.guaranteedObjects, drop.spawnableObjects, drop.dropsPerBreak);
            int count = foliage ? Mathf.Min(2, objects.Length) : objects.Length;
            for (int index = 0; index < count; index++)
                LootScatter.Spawn(source.transform, objects[index], objects[index].transform.rotation);
        }
    }
}
