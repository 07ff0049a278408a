/*
 * Writes a fixed first-night state into the save store. Seed loads a JSON preset from Resources
 * and validates it. It then sets tutorial, story and barrier flags, the dialogue and quest entries
 * keyed by cecilKey, the location, inventory, world cycle and hunger values, and finally flushes
 * once. A missing or incomplete preset throws before anything is written.
 */
using System;
using UnityEngine;

public static class CardenFirstNightStart
{
    /// <summary>
    /// Filled by JsonUtility; cecilKey serves both as the dialogue save key and as the suffix of
    /// the quest key.
    /// </summary>
    [Serializable]
    public sealed class Preset
    {
        public string cecilKey;
        public PlayerLocationProgress.State player;
        public InventoryProgress.Snapshot inventory;
        public float dayDuration;
    }

    public static void Seed()
    {
        var asset = Resources.Load<TextAsset>("CardenFirstNightStart");
        if (asset == null) throw new InvalidOperationException("First-night startup preset is missing.");
        var p = JsonUtility.FromJson<Preset>(asset.text);
        // cecilKey must be non-empty because it becomes a key; dayDuration is not checked and is 0
        // when absent.
        if (p == null || p.player == null || p.inventory == null || string.IsNullOrEmpty(p.cecilKey))
            throw new InvalidOperationException("First-night startup preset is invalid.");

        CardenSave.SetInt("Tutorial.Resume.Phase.v1", 1);
        CardenSave.SetInt("Tutorial.BoatJumpUnlocked.v1", 1);
        CardenSave.SetInt("Tutorial.CrouchUnlocked.v1", 1);
        CardenSave.SetInt("Tutorial.Explanations.v1", 2057);
        CardenSave.SetInt("Story.Cecil.HQStarterPackGranted.v1", 1);
        CardenSave.SetInt("Tutorial.SuitcaseStep.v1", 0);
        CardenSave.SetInt("Widgets.Unlocked.v1", 0);
        CardenSave.SetInt("Widgets.SuitcaseUnpacked.v1", 0);
        CardenSave.SetInt("Tutorial.HasCompletedSleep.v1", 0);
        CardenSave.SetInt("Story.Cecil.HomePlotUnlocked", 1);
        CardenSave.SetInt("Story.Cecil.HomeEditorUnlocked", 1);
        CardenSave.SetInt("Story.Cecil.WorldEditorExplained", 1);
        CardenSave.SetInt("Tutorial.WaitForNight.SpeedBoost.v1", 2);
        // Every listed barrier is marked released.
        foreach (string barrier in new[]
        {
            "Tutorial.BarrierReleased.v1.CabinLock",
            "Tutorial.BarrierReleased.v1.BoatExit",
            "Tutorial.BarrierReleased.v1.MushroomWall",
            "Tutorial.BarrierReleased.v1.BerryWall"
        })
            CardenSave.SetInt(barrier, 1);
        CardenSave.SetString(p.cecilKey, JsonUtility.ToJson(new NPCDialogueProgress.State
        {
            progress = 6, knot = "repeat_meeting", met = true
        }));
        CardenSave.SetString("QuestGiver.v1." + p.cecilKey,
            "{\"version\":1,\"index\":2}");
        CardenSave.SetString("PlayerLocation.v1", JsonUtility.ToJson(p.player));
        CardenSave.SetString("Inventory.v1", JsonUtility.ToJson(p.inventory));
        // Saves day 1 as night, with elapsed equal to the full dayDuration and nightBlend at 1.
        CardenSave.SetString("WorldCycle.v1", JsonUtility.ToJson(new WorldCycleSave.Snapshot
        {
            day = 1, daytime = false, elapsed = p.dayDuration, dayDuration = p.dayDuration, nightBlend = 1f
        }));
        CardenSave.SetFloat("CurrentHunger", 75f);
        // Flushed once, after every entry has been set.
        CardenSave.Flush();
    }
}
