using UnityEngine;

/// <summary>
/// What the player earns by doing things in the world: each event feeds the day's recap and the
/// achievements of its kind. Collections and world jobs count each species, crop, place or
/// world object once, across sessions.
/// </summary>
public static class CardenEarningEvents
{
    const string UniquePrefix = "Earning.Unique.v1.";

    /// <summary>The in-game day: the live clock's, else the saved cycle's (day 1 at the start).</summary>
    public static int Day
    {
        get
        {
            if (lightingManager.Instance != null) return Mathf.Max(1, lightingManager.Instance.GetCurrentDay());
            var saved = WorldCycleSave.Read();
            return saved != null ? Mathf.Max(1, saved.day) : 1;
        }
    }

    /// <summary>True only the first time a tag is seen in a scope; the mark is saved.</summary>
    public static bool Unique(string scope, string tag)
    {
        if (string.IsNullOrEmpty(tag)) return false;
        string key = UniquePrefix + scope + "." + tag;
        if (CardenSave.GetInt(key, 0) != 0) return false;
        CardenSave.SetInt(key, 1);
        CardenSave.RequestCheckpoint();
        return true;
    }

    /// <summary>
    /// A stable id for a placed world object: its scene and its position in centimetres, so the
    /// same object gets the same id every run.
    /// </summary>
    public static string WorldId(Transform target)
    {
        Vector3 p = target.position;
        return target.gameObject.scene.name + "." + Mathf.RoundToInt(p.x * 100f) + "_" + Mathf.RoundToInt(p.y * 100f) + "_" + Mathf.RoundToInt(p.z * 100f);
    }

    /// <summary>"cleanup" and "repair" jobs advance their achievements once per world object.</summary>
    public static void WorldCompleted(string kind, Transform target)
    {
        if (target == null) return;
        if (kind == "cleanup") Achieve(AchievementData.AchievementType.CleanUp, kind + ":" + WorldId(target));
        else if (kind == "repair") Achieve(AchievementData.AchievementType.Repair, kind + ":" + WorldId(target));
    }

    public static void CropHarvested(CardID crop)
    {
        if (crop != null) Achieve(AchievementData.AchievementType.CropCollection, "crop:" + crop.idNumber);
    }

    public static void Species(bool fish, string id)
    {
        Achieve(fish ? AchievementData.AchievementType.FishCollection : AchievementData.AchievementType.BugCollection, (fish ? "fish:" : "bug:") + id);
    }

    public static void Location(int signId) => Achieve(AchievementData.AchievementType.Exploration, "location:" + signId);

    public static void Photo(Collider subject) => DailyActivityRecap.Record("photos", "Photos taken", 1);

    public static void Collected(CardID card, int amount)
    {
        if (card != null && amount > 0) DailyActivityRecap.Record("card:" + card.idNumber, card.cardName + " collected", amount);
    }

    // Every achievement of the type gets the tag once (TriggerOnceByTag keeps the mark per reward).
    static void Achieve(AchievementData.AchievementType type, string tag)
    {
        var manager = AchievementManager.Instance;
        if (manager == null || manager.categories == null) return;
        foreach (var category in manager.categories)
            if (category != null && category.achievements != null)
                foreach (var achievement in category.achievements)
                    if (achievement != null && achievement.type == type) manager.TriggerOnceByTag(tag, achievement);
    }
}
