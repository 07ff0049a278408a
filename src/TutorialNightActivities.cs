/*
 * Measures tree, branch and grass progress for the tutorial's night tasks against a snapshot taken
 * when they start. EnsureStarted stores the current lifetime counts once, and Read returns how
 * many of each were added since, capped at the required amount.
 */
using UnityEngine;

public static class TutorialNightActivities
{
    const string Prefix = "Tutorial.NightActivities.v1.";

    public struct Progress { public int trees, branches, grass; }
    public const int TreesRequired = 2;
    public const int BranchesRequired = 5;
    public const int GrassRequired = 5;

    public static void EnsureStarted()
    {
        // No snapshot is taken while writes are suspended, and a later call can still take it.
        if (CardenSave.GetInt(Prefix + "Started") != 0 || CardenSave.WritesSuspended) return;
        CardenSave.SetInt(Prefix + "Trees", CardFactsProgress.Count("trees"));
        CardenSave.SetInt(Prefix + "Branches", CardFactsProgress.Count("item:1"));
        CardenSave.SetInt(Prefix + "Grass", CardFactsProgress.Count("grass"));
        CardenSave.SetInt(Prefix + "Started", 1);
        CardenSave.Save();
    }

    public static Progress Read()
    {
        // Before the snapshot exists, all counts read zero.
        if (CardenSave.GetInt(Prefix + "Started") == 0) return default;
        return new Progress
        {
            trees = Mathf.Clamp(CardFactsProgress.Count("trees") - CardenSave.GetInt(Prefix + "Trees"), 0, TreesRequired),
            branches = Mathf.Clamp(CardFactsProgress.Count("item:1") - CardenSave.GetInt(Prefix + "Branches"), 0, BranchesRequired),
            grass = Mathf.Clamp(CardFactsProgress.Count("grass") - CardenSave.GetInt(Prefix + "Grass"), 0, GrassRequired)
        };
    }
}
