/*
 * Saves and restores an NPC's story progress, current knot and met flag as JSON through
 * CardenSave, using one key per NPC. Restore copies the saved values into the NPCDialogueData, or
 * resets them while the tutorial phase is 0. Capture clamps the progress value and writes it.
 */
using UnityEngine;

/// <summary>Stable persistence state for NPC dialogue; the ScriptableObject remains designer content.</summary>
public static class NPCDialogueProgress
{
    [System.Serializable]
    public sealed class State
    {
        public int version = 1;
        public int progress; public string knot; public bool met;
    }

    /// <summary>
    /// The key uses saveId when it is set and the asset name otherwise, so renaming an asset that
    /// has no saveId changes its key.
    /// </summary>
    public static string Key(NPCDialogueData npc) =>
        "NPC.Dialogue.v1." + (string.IsNullOrEmpty(npc.saveId) ? npc.name : npc.saveId);

    public static bool Restore(NPCDialogueData npc)
    {
        if (npc == null) return false;
        // A start tutorial before the first successful save cannot inherit stock story progress.
        if (TutorialResumeProgress.Phase == 0)
        {
            // Resets the NPC to progress 0, knot "start" and not met, and reports that nothing was
            // restored.
            npc.storyProgress = 0; npc.currentKnot = "start"; npc.hasMetPlayer = false; return false;
        }
        string json = CardenSave.GetString(Key(npc), "");
        if (string.IsNullOrEmpty(json)) return false;
        try
        {
            var state = JsonUtility.FromJson<State>(json);
            // Any invalid field throws here, so the single catch logs the problem and returns
            // false before the npc is changed.
            if (state == null || state.version != 1 || state.progress < 0 || state.knot == null)
                throw new System.InvalidOperationException("Invalid NPC dialogue save.");
            npc.storyProgress = state.progress; npc.currentKnot = state.knot; npc.hasMetPlayer = state.met;
            return true;
        }
        catch (System.Exception ex) { Debug.LogWarning($"Could not restore dialogue for {npc.name}: {ex.Message}"); return false; }
    }

    public static void Capture(NPCDialogueData npc, int progress)
    {
        if (npc == null) return;
        npc.storyProgress = Mathf.Max(0, progress);
        // A null knot is stored as an empty string, which Restore accepts because it only rejects
        // null.
        var state = new State { progress = npc.storyProgress, knot = npc.currentKnot ?? "", met = npc.hasMetPlayer };
        CardenSave.SetString(Key(npc), JsonUtility.ToJson(state));
    }
}
