/*
 * Asset describing one bug species: identity, prefab, alert sprites, repath settings, found and
 * photographed flags, and spawn rules. CanSpawn filters on prefab, demo mode, time of day and
 * weather, and SpawnWeight combines spawnChance with a weight for the bug's rarity.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "BugData", menuName = "ScriptableObjects/BugData")]
public class BugData : ScriptableObject
{
    public enum BugType
    {
        Ground, Flying, Water, Jumping, UnderRock
    }

    public enum Rarity
    {
        Common, Uncommon, Rare, UltraRare
    }

    public string bugName;
    public int bugID;
    public GameObject bugPrefab;

    public bool isFlying;
    public bool hasBeenPhotographed;

    [Header("Interactions Conditions")]
    public int RepathMax;
    public int RepathCount;

    public bool shouldDestroy;

    [Header("Alert Sprites")]
    public Sprite repathSprite1;
    public Sprite repathSprite2;
    public Sprite repathSprite3;

    public bool isFound;

    [Header("Spawn Conditions")]
    public bool availableInDemo;
    public bool canSpawnInRain;
    public bool canSpawnInFog;
    public bool canSpawnInClear = true;
    public bool canSpawnDay = true;
    public bool canSpawnNight = true;
    public Rarity rarity;
    public BugType bugType;
    public float spawnChance = 1f;

    /// <summary>
    /// Registers with FieldGuideProgress when the asset is enabled during play, and not in edit
    /// mode.
    /// </summary>
    void OnEnable() { if (Application.isPlaying) FieldGuideProgress.Ensure(this); }

    public float SpawnWeight
    {
        get
        {
            // Example: spawnChance 0.5 on a Rare bug gives 0.5 × 10 = 5; a rarity value outside
            // the listed ones falls back to 5.
            float rarityWeight = rarity switch
            {
                Rarity.Common => 60f,
                Rarity.Uncommon => 25f,
                Rarity.Rare => 10f,
                Rarity.UltraRare => 5f,
                _ => 5f
            };
            return spawnChance * rarityWeight;
        }
    }

    public bool CanSpawn(bool isDay, WeatherLogic.WeatherType weather, bool demoOnly)
    {
        // A missing prefab, or a spawnChance that is zero, negative, NaN or infinite, blocks
        // spawning in every weather.
        if (bugPrefab == null || (demoOnly && !availableInDemo) || spawnChance <= 0f ||
            float.IsNaN(spawnChance) || float.IsInfinity(spawnChance)) return false;
        if (isDay ? !canSpawnDay : !canSpawnNight) return false;
        // Both rain types use the rain flag, fog uses its own flag, and every other weather uses
        // the clear flag.
        return weather switch
        {
            WeatherLogic.WeatherType.Rain or
            WeatherLogic.WeatherType.RainLightning => canSpawnInRain,
            WeatherLogic.WeatherType.Fog => canSpawnInFog,
            _ => canSpawnInClear
        };
    }

}
