using UnityEngine;

public static class TutorialNightActivities
{
    const string Prefix = "Tutorial.NightActivities.v1.";

    public struct Progress { public int trees, branches, grass; }
    public const int TreesRequired = 2;
    public const int BranchesRequired = 5;
    public const int GrassRequired = 5;

    /// <summary>
    /// The counts at the moment the tutorial starts are saved as baselines. Progress only counts
    /// items collected after that. Nothing is written while saves are suspended, so it runs again
    /// later.
    /// </summary>
    public static void EnsureStarted()
    {
        if (RenlaniaSave.GetInt(Prefix + "Started") != 0 || RenlaniaSave.WritesSuspended) return;
        RenlaniaSave.SetInt(Prefix + "Trees", CardFactsProgress.Count("trees"));
        RenlaniaSave.SetInt(Prefix + "Branches", CardFactsProgress.Count("item:1"));
        RenlaniaSave.SetInt(Prefix + "Grass", CardFactsProgress.Count("grass"));
        RenlaniaSave.SetInt(Prefix + "Started", 1);
        RenlaniaSave.Save();
    }

    /// <summary>
    /// Example: baseline of 3 trees and a current count of 7 gives min(4, 2) = 2. Before the start
    /// it reads all zeros.
    /// </summary>
    public static Progress Read()
    {
        if (RenlaniaSave.GetInt(Prefix + "Started") == 0) return default;
        return new Progress
        {
            trees = Mathf.Clamp(CardFactsProgress.Count("trees") - RenlaniaSave.GetInt(Prefix + "Trees"), 0, TreesRequired),
            branches = Mathf.Clamp(CardFactsProgress.Count("item:1") - RenlaniaSave.GetInt(Prefix + "Branches"), 0, BranchesRequired),
            grass = Mathf.Clamp(CardFactsProgress.Count("grass") - RenlaniaSave.GetInt(Prefix + "Grass"), 0, GrassRequired)
        };
    }
}
