using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Wipes saved progress and the progress already loaded into assets, so a run starts as a fresh
/// game: used by the launch settings and the developer menu's reset.
/// </summary>
public static class DeveloperSaveReset
{
    public static void ClearStoredData()
    {
        CardenSave.DeleteAll();
        // Flushed without a capture, so the live scene's progress is not written back.
        CardenSave.Flush();
    }

    /// <summary>
    /// Progress that assets carry in memory (quests, achievements, bugs found, cards acquired,
    /// discovered recipes) goes back to its fresh state.
    /// </summary>
    public static void ResetLoadedProgress()
    {
        foreach (var quest in Resources.FindObjectsOfTypeAll<QuestSO>())
        {
            quest.IsQuestComplete = false; quest.QuestEnabled = false; quest.dayCompleted = -1;
            foreach (var requirement in quest.requirements) requirement.currentAmount = 0;
        }
        foreach (var achievement in Resources.FindObjectsOfTypeAll<AchievementData>())
        {
            achievement.currentValue = 0; achievement.isCompleted = false; achievement.dayCompleted = -1;
        }
        foreach (var bug in Resources.FindObjectsOfTypeAll<BugData>()) { bug.isFound = false; bug.hasBeenPhotographed = false; }
        foreach (var card in Resources.FindObjectsOfTypeAll<CardID>()) card.hasBeenAcquired = false;
        RecipeDiscovery.ResetRuntime();
    }

    /// <summary>Wipes everything and reloads the running scene; firstNight starts at camp.</summary>
    public static void RestartFromBeginning(bool firstNight)
    {
        ClearStoredData();
        ResetLoadedProgress();
        if (firstNight) CardenFirstNightStart.Seed();
        SceneManager.LoadScene(SceneManager.GetActiveScene().name);
    }
}
