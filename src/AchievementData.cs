using UnityEngine;

[CreateAssetMenu(fileName = "NewAchievement", menuName = "Achievements/Achievement")]
public class AchievementData : ScriptableObject
{
    public enum AchievementType
    {
        Axe,
        PickAxe,
        Shovel,
        Fishing,
        Photography,
        Cooking,
        Gardening,
        CleanUp,
        Camping,
        Mushroom,
        Grass,
        Treasure,
        WaterTrash,
        Fish,
        Tire,
        Bug,
        Exploration,
        FishCollection,
        BugCollection,
        Repair,
        CropCollection
    }

    // Stable asset identity; never exposed as an editable serialized field, so new
    // and existing assets both work without touching any .asset file.
    [SerializeField, HideInInspector]
    string rewardId;

    /// <summary>
    /// Assets with no saved ID fall back to a per-session entity ID, so their save keys are not
    /// stable across runs.
    /// </summary>
    public string RewardId => string.IsNullOrEmpty(rewardId) ? "runtime:" + GetEntityId() : rewardId;

    public string achievementName;
    public string description;
    public Sprite icon;
    public int targetValue;
    public int currentValue;
    public bool isCompleted;
    public AchievementType type;

    [Min(0)] public int coinReward = 50;
    /// <summary>
    /// Overwritten from save on restore; -1 means never completed.
    /// </summary>
    public int dayCompleted = 1;
}
