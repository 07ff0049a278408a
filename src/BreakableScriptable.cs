/*
 * Holds the durability, replacement prefabs and regrowth settings for one kind of breakable world
 * object, and swaps a broken object for its broken prefab. HandleBreak hides the original and
 * spawns BrokeObject with the original's position, rotation, parent and local scale. It then adds
 * loot, sounds and progress records. Trees get stump regrowth fed from AllRockPrefabs, and their
 * original is destroyed at once. Other resources are recorded as depleted; when regenerates is
 * false, both objects are destroyed after a delay. Delayed work runs on the CoroutineManager host,
 * because a ScriptableObject cannot start coroutines itself.
 */
using System.Collections;
using UnityEngine;

[CreateAssetMenu(fileName = "BreakableScriptable", menuName = "ScriptableObjects/BreakableItem")]
public class BreakableScriptable : ScriptableObject
{


    [Header("Durability Settings")]
    public int Durability = 5;
    public int maxDurability = 5;

    [Header("Prefab References")]
    public GameObject BrokeObject;
    /// <summary>
    /// Passed to TreeStumpRegrowth.Configure as the regrowth pool for trees. breakableLogic also
    /// uses it as the pool of fence replacements, where null entries are filtered out.
    /// </summary>
    public GameObject[] AllRockPrefabs;

    [Header("Regrowth Settings")]
    public bool regenerates = true;
    public float respawnDelay = 10f;

    [Header("Flag / Visual Stages (Optional)")]
    public Sprite[] FlagStages;

    [Min(0f)]
    [Tooltip("Delay ready regrowth while the player is within this distance. Zero disables the check.")]
    public float regrowthPlayerClearance;


    public void HandleBreak(GameObject originalObject)
    {
        // The inactive check also rejects an object that an earlier call already hid at the
        // SetActive(false) step below.
        if (originalObject == null || !originalObject.activeInHierarchy)
        {
            Debug.LogWarning("[BREAK_LOG] HandleBreak called with null object!");
            return;
        }
        if (BrokeObject == null)
        {
            Debug.LogWarning("[BREAK_LOG] No BrokeObject assigned in " + name);
            return;
        }

        Transform t = originalObject.transform;

        if (originalObject.CompareTag("Rock-Interactive"))
        {
            CecilPhaseTwo.ActivityCompleted(45);
        }

        // Pose and scale are captured before the original is deactivated or destroyed, so the
        // broken prefab can copy them.
        Vector3 pos = t.position;
        Quaternion rot = t.rotation;
        Vector3 scale = t.localScale;
        // A tree is recognised by its tag or by a TreeChopPresentation component. This flag drives
        // the census, stump regrowth and immediate destruction of the original.
        bool isTree = originalObject.CompareTag("Tree-Interactive") ||
                      originalObject.GetComponent<TreeChopPresentation>() != null;

        if (isTree)
        {
            // Runs while the original is still active in its scene.
            RegionTreeClearing.EnsureCensus(originalObject.scene);
        }

        Debug.Log("[BREAK_LOG] HandleBreak for " + originalObject.name);

        originalObject.SetActive(false);

        GameObject broken = Object.Instantiate(BrokeObject, pos, rot);
        broken.SetActive(true);

        if (originalObject.GetComponent<TreeChopPresentation>() != null)
        {
            CardenSfx.PlayGroup("TreeFall");
        }

        broken.name = originalObject.name + "_Broken";
        // Spawned without a parent, then reparented with world position kept. Local scale is set
        // only after that, so it is relative to the same parent as the original.
        broken.transform.SetParent(t.parent, true);
        broken.transform.localScale = scale;

        SeedPlantingPresentation seedSoil = originalObject.GetComponent<SeedPlantingPresentation>();
        // Soil hands the broken instance to its growth setup before any loot spawns on it.
        if (seedSoil != null) seedSoil.PrepareGrowth(broken);

        if (isTree)
        {
            TreeStumpRegrowth regrowth = broken.GetComponent<TreeStumpRegrowth>();
            if (regrowth == null) regrowth = broken.AddComponent<TreeStumpRegrowth>();
            regrowth.Configure(AllRockPrefabs);

            BrokenTreeScript fallenTree = broken.GetComponentInChildren<BrokenTreeScript>(true);
            if (fallenTree != null) TreeHitLeaves.Emit(broken, true, fallenTree.transform, true);

            TreeWorldProgress progress = originalObject.GetComponent<TreeWorldProgress>();
            if (progress != null) progress.Transfer(broken).Record(1);
        }

        // True for grass, mushroom and bush. Grass first has its drops limited on the broken
        // transform, then both branches spawn loot the same way.
        bool hasVisualHits =
            originalObject.CompareTag("Grass-Interactive") ||
            originalObject.CompareTag("Mushroom-Interactive") ||
            originalObject.CompareTag("Bush-Interactive");

        if (originalObject.CompareTag("Grass-Interactive"))
        {
            LootScatter.LimitGrassDrops(broken.transform);
            particleLogic.SpawnHarvestLoot(broken, hasVisualHits);
        }
        else
        {
            particleLogic.SpawnHarvestLoot(broken, hasVisualHits);
        }
        if (originalObject.CompareTag("Bush-Interactive")) BushPickReaction.Play(broken);

        Debug.Log("[BREAK_LOG] Spawned broken prefab: " + broken.name);

        // The tree's stump now carries regrowth, so its original can go. Other originals stay
        // hidden for ResourceWorldProgress to track.
        if (isTree)
        {
            Object.Destroy(originalObject);
        }
        else
        {
            ResourceWorldProgress.Ensure(originalObject).RecordDepleted(this, broken);
            if (!regenerates)
                CoroutineManager.Instance.RunCoroutine(CleanupBrokenOnly(broken, originalObject));
        }
    }

    /// <summary>
    /// Non-trees always pass; trees pass only on a roll of 0. For example, a roll of 3 fails for a
    /// tree but passes for a rock.
    /// </summary>
    public static bool PassesRegrowthRoll(bool isTree, int rollOutOfTen)
    {
        return !isTree || rollOutOfTen == 0;
    }

    /// <summary>
    /// Trees end at once. Otherwise, after respawnDelay, the broken visual is destroyed and a
    /// random AllRockPrefabs entry is spawned unparented at the saved pose (int Random.Range
    /// excludes its maximum, so 4 prefabs give index 0 to 3). Then the hidden original is
    /// destroyed.
    /// </summary>
    private IEnumerator ReinstateRandomObject(Vector3 pos, Quaternion rot, Vector3 scale, GameObject brokenVisual, GameObject original, bool isTree)
    {
        if (isTree)
        {
            yield break;
        }

        yield return new WaitForSeconds(respawnDelay);

        if (brokenVisual != null)
        {
            Object.Destroy(brokenVisual);
            Debug.Log("Destroyed broken stump prefab.");
        }

        if (AllRockPrefabs != null && AllRockPrefabs.Length > 0)
        {
            int randomIndex = Random.Range(0, AllRockPrefabs.Length);
            GameObject rockPrefab = AllRockPrefabs[randomIndex];

            if (rockPrefab != null)
            {
                GameObject newTree = Object.Instantiate(rockPrefab, pos, rot);
                newTree.transform.localScale = scale;
                Debug.Log($"Respawned new {rockPrefab.name} at {pos}");
            }
        }
        else
        {
            Debug.LogWarning("AllRockPrefabs array is empty — cannot regrow!");
        }

        if (original != null)
        {
            Object.Destroy(original);
            Debug.Log("Cleaned up old hidden tree.");
        }
    }

    private IEnumerator CleanupBrokenOnly(GameObject brokenVisual, GameObject original)
    {
        // Fixed 3-second delay, independent of respawnDelay.
        yield return new WaitForSeconds(3f);

        if (brokenVisual != null)
            Object.Destroy(brokenVisual);

        if (original != null)
            Object.Destroy(original);

        Debug.Log("Destroyed broken object and original (non-regrowing).");
    }
}
