/*
 * Configures a breakable farm plot's durability, price and prefab variants. purchaseFarmPlot hides
 * the given plot and spawns a randomly chosen replacement at its position, rotation and parent. It
 * then plays the planting sound and destroys the original.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "farmPlotBreakableScriptable", menuName = "ScriptableObjects/farmPlotBreakableScriptable")]
public class farmPlotBreakableScriptable : ScriptableObject
{
    public int Durability;
    public int maxDurability;
    /// <summary>
    /// The inspector keeps the price at 1 or more.
    /// </summary>
    [Min(1)] public int purchasePrice = 50;

    public GameObject[] stagePrefabs;
    public GameObject BrokeObject;
    public GameObject BrokeObjectOption1;
    public GameObject BrokeObjectOption2;
    public GameObject[] NewSpawnObj;
    public Sprite[] FlagStages;

    public void purchaseFarmPlot(GameObject originalObject)
    {
        // Spawn broken version at same position
        GameObject brokenObj = Instantiate(
            BrokeObject,
            originalObject.transform.position,
            originalObject.transform.rotation,
            originalObject.transform.parent
        );

        Debug.Log($"{originalObject.name} is broken!");

        // Deactivate original
        originalObject.SetActive(false);

        // Destroy broken version
        Destroy(brokenObj);

        // With no replacements, the original stays inactive but undestroyed and no sound plays.
        // Otherwise the integer Random.Range excludes its upper bound, so three variants give
        // index 0, 1 or 2.
        if (NewSpawnObj == null || NewSpawnObj.Length == 0)
            return;

        // Pick random spawn variation
        int index = Random.Range(0, NewSpawnObj.Length);

        // Spawn replacement
        Instantiate(
            NewSpawnObj[index],
            originalObject.transform.position,
            originalObject.transform.rotation,
            originalObject.transform.parent
        );

        // Play sound
        CardenSfx.Play(CardenSfxId.PlantSeed, originalObject.transform.position, 1f);

        // Destroy original object
        Destroy(originalObject);
    }
}
