/*
 * Loads and saves field guide progress for fish and bug assets. Older milestone keys serve as
 * fallback defaults. Before the first scene loads, every loaded fish and bug asset is restored
 * once, and a weak table remembers which objects have already been restored. Record and
 * RecordBugCatch write values back and save straight away.
 */
using System.Runtime.CompilerServices;
using UnityEngine;

public static class FieldGuideProgress
{
    /// <summary>
    /// The weak table notes restored objects without keeping them alive. A stored object is only a
    /// presence marker.
    /// </summary>
    private static ConditionalWeakTable<Object, object> loaded = new ConditionalWeakTable<Object, object>();
    private const string Prefix = "FieldGuide.v1.";

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetSession() { loaded = new ConditionalWeakTable<Object, object>(); }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void RestoreLoadedAssets()
    {
        // FindObjectsOfTypeAll also finds loaded assets that are not in any scene.
        foreach (FishVarietiesManager fish in Resources.FindObjectsOfTypeAll<FishVarietiesManager>()) Ensure(fish);
        foreach (BugData bug in Resources.FindObjectsOfTypeAll<BugData>()) Ensure(bug);
    }

    public static void Ensure(FishVarietiesManager fish)
    {
        // An object already in the table is not restored again, so progress changed at runtime is
        // not overwritten.
        if (fish == null || loaded.TryGetValue(fish, out _)) return;
        loaded.Add(fish, new object());
        Restore(fish);
    }

    public static void Ensure(BugData bug)
    {
        if (bug == null || loaded.TryGetValue(bug, out _)) return;
        loaded.Add(bug, new object());
        Restore(bug);
    }

    public static void Restore(FishVarietiesManager fish)
    {
        string key = Prefix + "Fish." + fish.ID;
        int oldCount = CardenSave.GetInt("Milestones.v1.Fish." + fish.ID, 0);
        // Without a new count, a non-zero old milestone value gives a count of 1. Example: old
        // milestone 3 with no new key gives timesCaught 1. Negative stored values are raised to 0.
        fish.timesCaught = Mathf.Max(0, CardenSave.GetInt(key + ".Count", oldCount != 0 ? 1 : 0));
        // A fish counts as caught if its count is above zero or its Found flag is set.
        fish.hasBeenCaught = fish.timesCaught > 0 || CardenSave.GetInt(key + ".Found", 0) != 0;
    }

    public static void Restore(BugData bug)
    {
        string key = Prefix + "Bug." + bug.bugID;
        // The Found flag defaults to the old bug milestone value when no new key exists.
        bug.isFound = CardenSave.GetInt(key + ".Found", CardenSave.GetInt("Milestones.v1.Bug." + bug.bugID, 0)) != 0;
        bug.hasBeenPhotographed = CardenSave.GetInt(key + ".Photo", 0) != 0;
    }

    public static void Record(FishVarietiesManager fish)
    {
        string key = Prefix + "Fish." + fish.ID;
        CardenSave.SetInt(key + ".Count", Mathf.Max(0, fish.timesCaught));
        CardenSave.SetInt(key + ".Found", fish.hasBeenCaught ? 1 : 0);
        CardenSave.Save();
    }

    public static void Record(BugData bug)
    {
        string key = Prefix + "Bug." + bug.bugID;
        CardenSave.SetInt(key + ".Found", bug.isFound ? 1 : 0);
        CardenSave.SetInt(key + ".Photo", bug.hasBeenPhotographed ? 1 : 0);
        CardenSave.Save();
    }

    public static int BugCatchCount(int id)
    {
        int migrated = CollectionRevealProgress.IsCaught(true, id) ? 1 : 0;
        // The result is at least 1 whenever CollectionRevealProgress reports the bug as caught,
        // even if a lower count is stored.
        return Mathf.Max(migrated, CardenSave.GetInt(Prefix + "Bug." + id + ".Count", migrated));
    }

    public static void RecordBugCatch(BugData bug)
    {
        if (bug == null) return;
        string key = Prefix + "Bug." + bug.bugID;
        int count = BugCatchCount(bug.bugID);
        // The count stops at int.MaxValue instead of wrapping around to a negative number.
        CardenSave.SetInt(key + ".Count", count < int.MaxValue ? count + 1 : int.MaxValue);
        CardenSave.SetInt(key + ".Found", 1);
        CardenSave.Save();
    }
}
