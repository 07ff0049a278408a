/*
 * Reads the launch choice from a JSON text asset in Resources and may wipe or reset progress
 * before the first scene loads. ClearPreviousSession runs earlier, before the splash screen, and
 * clears stored data when restartFromBeginning is set. ResetLoadedProgress starts fresh when that
 * flag is set or the saved tutorial phase is 0. It clears stored data itself only if the earlier
 * hook did not, and seeds the first-night preset when startPoint is firstNight. Both hooks do
 * nothing while CardenSave.IsTest is true.
 */
using System;
using UnityEngine;

/// <summary>
/// Source-controlled launch choice. Edit
/// <see cref="AssetPath"/>: firstNight sleeps at camp, boatTutorial starts
/// at the tutorial boat. Set restartFromBeginning to true to force a
/// fresh first tutorial on every launch; false preserves normal saving.
/// </summary>
public static class CardenLaunchSettings
{
    public const string AssetPath = "Assets/Resources/CardenLaunchSettings.json";

    [Serializable]
    sealed class Settings
    {
        public bool restartFromBeginning;
        public string startPoint;
    }

    public static bool FirstNight
    {
        get
        {
            var asset = Resources.Load<TextAsset>("CardenLaunchSettings");
            // Each access loads and parses the asset again; a missing asset yields false.
            return asset != null && JsonUtility.FromJson<Settings>(asset.text).startPoint == "firstNight";
        }
    }

    public static bool RestartFromBeginning
    {
        get
        {
            var asset = Resources.Load<TextAsset>("CardenLaunchSettings");
            return asset != null && JsonUtility.FromJson<Settings>(asset.text).restartFromBeginning;
        }
    }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSplashScreen)]
    static void ClearPreviousSession()
    {
        if (CardenSave.IsTest || !RestartFromBeginning) return;
        DeveloperSaveReset.ClearStoredData();
    }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void ResetLoadedProgress()
    {
        if (CardenSave.IsTest) return;
        int phase = TutorialResumeProgress.Phase;
        if (!ShouldStartFresh(RestartFromBeginning, phase)) return;
        if (!RestartFromBeginning) DeveloperSaveReset.ClearStoredData();
        DeveloperSaveReset.ResetLoadedProgress();
        if (FirstNight) CardenFirstNightStart.Seed();
        Debug.Log(FirstNight
            ? "Fresh launch: first night at camp, ready to sleep."
            : "Boat tutorial/fresh-start launch: all game progress begins consistently.");
    }

    /// <summary>
    /// ShouldStartFresh(false, 0) and ShouldStartFresh(true, 2) are true; ShouldStartFresh(false,
    /// 2) is false.
    /// </summary>
    public static bool ShouldStartFresh(bool forced, int phase)
    {
        return forced || phase == 0;
    }
}
