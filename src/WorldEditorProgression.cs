/// <summary>
/// The story gates of the world editor, read from saved flags: Cecil unlocks the home plot and
/// camp editing, and upgrading HQ to stage 3 (level 2) unlocks the HQ areas and the editor catalog.
/// </summary>
public static class WorldEditorProgression
{
    public const string HomePlotKey = "Story.Cecil.HomePlotUnlocked";
    public const string EditorKey = "Story.Cecil.HomeEditorUnlocked";
    const string HQLevelKey = "Upgrades.HQ.Level";

    /// <summary>True once HQ reached stage 3 (upgrade level 2).</summary>
    public static bool IsUnlocked => CardenSave.GetInt(HQLevelKey, 0) >= 2;

    /// <summary>True once Cecil handed over camp editing.</summary>
    public static bool IsEditorAvailable => CardenSave.GetInt(EditorKey, 0) != 0;

    /// <summary>
    /// Home opens with the home plot; the HQ areas open with HQ stage 3. Unknown is always locked.
    /// </summary>
    public static bool IsAreaUnlocked(WorldEditorArea area) => area switch
    {
        WorldEditorArea.Home => CardenSave.GetInt(HomePlotKey, 0) != 0,
        WorldEditorArea.HQLeft or WorldEditorArea.HQRight or WorldEditorArea.HQInterior => IsUnlocked,
        _ => false,
    };

    /// <summary>Unlocks the home plot and camp editing; calling it again changes nothing.</summary>
    public static void UnlockHomePlot()
    {
        if (CardenSave.GetInt(HomePlotKey, 0) != 0 && IsEditorAvailable) return;
        CardenSave.SetInt(HomePlotKey, 1);
        CardenSave.SetInt(EditorKey, 1);
        CardenSave.RequestCheckpoint();
    }
}
