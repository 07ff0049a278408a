using UnityEngine;

/// <summary>
/// The player's frame-rate cap (30 or 60 FPS), chosen in the pause menu's settings and kept in
/// the save.
/// </summary>
public static class CardenDisplaySettings
{
    const string Key = "Display.TargetFrameRate.v1";

    /// <summary>The saved cap; anything but 30 reads as 60.</summary>
    public static int Target => CardenSave.GetInt(Key, 60) == 30 ? 30 : 60;

    public static void SetTarget(int target)
    {
        CardenSave.SetInt(Key, target == 30 ? 30 : 60);
        CardenSave.RequestCheckpoint();
        Apply();
    }

    public static void Apply()
    {
        // v-sync must be off or the cap is ignored.
        QualitySettings.vSyncCount = 0;
        Application.targetFrameRate = Target;
    }
}
