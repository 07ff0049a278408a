/*
 * Saves each farm plot's chosen build, resource counts and final farm state as JSON under one key,
 * and rebuilds the plot from that JSON when its scene loads. On load, every breakable plot gets a
 * key, legacy data is copied across, and Restore replaces the plot with the saved prefab, handing
 * the save over through TransferTo. Writes go through CaptureChanges, which skips unchanged JSON;
 * a shared timer flushes all live saves every five seconds, and disable, pause and quit write as
 * well.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;

/// Small JSON under one save key per plot containing the very numbers
/// already displayed by resource UI. No scene object or asset is serialised.
public sealed class FarmPlotSave : MonoBehaviour
{
    /// <summary>
    /// Every enabled instance, across all plots, so that FlushAll can write them in a single Save
    /// call.
    /// </summary>
    static readonly HashSet<FarmPlotSave> activeSaves = new HashSet<FarmPlotSave>();
    /// <summary>
    /// Shared by all instances: whichever Update first passes this time runs the batch and pushes
    /// it five seconds on.
    /// </summary>
    static float nextBatch;
    [Serializable] public sealed class State
    {
        public int version = 1, choice = -1;
        public bool finished;
        public int dirt, clay, branch, log;
        public float water = 100f, growth;
        public bool growing, harvest;
        public CropType[] crops;
        public bool[] gardenQuestCrops;
    }
    public string SaveKey { get; private set; }
    State state = new State();
    string lastSavedJson;
    bool transferred;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void Register()
    {
        // Clears static state before the first scene loads; removing the handler before adding it
        // keeps a second registration from subscribing twice.
        activeSaves.Clear();
        nextBatch = 0f;
        SceneManager.sceneLoaded -= OnSceneLoaded;
        SceneManager.sceneLoaded += OnSceneLoaded;
    }

    static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        foreach (GameObject root in scene.GetRootGameObjects())
        {
            // Restore every plot in the loaded scene.
            foreach (var marker in root.GetComponentsInChildren<FarmPlotbreakableLogic>(true))
            {
                var save = marker.GetComponent<FarmPlotSave>();
                if (save == null) save = marker.gameObject.AddComponent<FarmPlotSave>();
                string path = marker.name;
                // Builds a path of sibling indices from the marker up to its root: a marker "Plot"
                // at index 1 under a root at index 0 gives "0/1/Plot".
                for (Transform t = marker.transform; t != null; t = t.parent) path = t.GetSiblingIndex() + "/" + path;
                string legacy = string.IsNullOrEmpty(marker.legacySaveKey)
                    ? "FarmPlot.v1." + scene.path + ":" + path : marker.legacySaveKey;
                save.SaveKey = string.IsNullOrEmpty(marker.stableSaveId)
                    ? legacy : "FarmPlot.v2." + marker.stableSaveId;
                // One-time migration from the legacy key to the stable key.
                if (save.SaveKey != legacy && !CardenSave.HasKey(save.SaveKey) && CardenSave.HasKey(legacy))
                {
                    CardenSave.SetString(save.SaveKey, CardenSave.GetString(legacy, ""));
                    CardenSave.Save();
                }
                save.Restore(marker);
            }
        }
    }

    void Restore(FarmPlotbreakableLogic marker)
    {
        string json = CardenSave.GetString(SaveKey, "");
        if (string.IsNullOrEmpty(json)) return;
        try { state = JsonUtility.FromJson<State>(json); }
        catch (Exception) { state = new State(); return; }
        // Any unreadable, wrong-version or out-of-range choice (valid choices are 0, 1 and 2)
        // resets to a fresh state and leaves the plot as it is.
        if (state == null || state.version != 1 || state.choice < 0 || state.choice > 2)
        { state = new State(); return; }
        farmPlotBreakableScriptable data = marker.breakableItem;
        if (data == null) return;
        GameObject prefab = state.choice == 0 ? data.BrokeObject
            : state.choice == 1 ? data.BrokeObjectOption1 : data.BrokeObjectOption2;
        if (prefab == null) return;
        farmPlotBuildStats dirtStats = prefab.GetComponentInChildren<farmPlotBuildStats>(true);
        bool stagedCompleted = false;
        if (!state.finished && dirtStats != null && dirtStats.baseData != null)
        {
            FarmPlotConstructionScriptable origin = dirtStats.baseData;
            // Saved counts that meet every requirement of the chosen prefab's base data mark the
            // plot finished, and the result is written once further down.
            stagedCompleted = state.dirt >= origin.RequiredDirt
                && state.clay >= origin.RequiredClay && state.branch >= origin.RequiredBranch
                && state.log >= origin.RequiredLog;
            if (stagedCompleted) state.finished = true;
        }
        // Once finished, resolve the matching pre-final build pack, not the raw construction layer.
        if (state.finished && dirtStats != null && dirtStats.baseData != null)
        {
            FarmPlotConstructionScriptable c = dirtStats.baseData;
            prefab = c.isPreFinalRowPlot ? c.buildPackRow
                : c.isPreFinalPotPlot ? c.buildPackPot : c.isPreFinalBedPlot ? c.buildPackBed : null;
        }
        if (prefab == null) return;
        // Spawn directly at this plot's pose and attach its save object in the
        // same transition.
        GameObject picked = Instantiate(prefab, transform.position, transform.rotation, transform.parent);
        picked.transform.localScale = transform.localScale;
        // Called before this object is disabled, so the OnDisable write on this object is skipped
        // and the replacement holds the key.
        FarmPlotSave completedSave = TransferTo(picked, state.choice, state.finished);
        farmPlotBuildStats dirt = picked.GetComponentInChildren<farmPlotBuildStats>(true);
        if (!state.finished && dirt != null && dirt.containerData != null)
        {
            FarmPlotConstructionScriptable c = dirt.containerData;
            // Counts are clamped into range: saved dirt 7 with RequiredDirt 5 becomes 5, and
            // NeedsDirt is then false.
            c.Dirt = Mathf.Clamp(state.dirt, 0, c.RequiredDirt);
            c.Clay = Mathf.Clamp(state.clay, 0, c.RequiredClay);
            c.Branch = Mathf.Clamp(state.branch, 0, c.RequiredBranch);
            c.Log = Mathf.Clamp(state.log, 0, c.RequiredLog);
            c.NeedsDirt = c.Dirt < c.RequiredDirt; c.NeedsClay = c.Clay < c.RequiredClay;
            c.NeedsBranch = c.Branch < c.RequiredBranch; c.NeedsLog = c.Log < c.RequiredLog;
            dirt.UpdateDirtUI();
        }
        var setup = picked.GetComponentInChildren<PlotFinalSetupLogic>(true);
        if (state.finished && setup != null) setup.RestoreFarmState(state);
        if (stagedCompleted) completedSave.SaveNow();
        gameObject.SetActive(false);
        Destroy(gameObject);
    }

    public FarmPlotSave TransferTo(GameObject replacement, int choice, bool finished)
    {
        FarmPlotSave save = replacement.GetComponent<FarmPlotSave>();
        if (save == null) save = replacement.AddComponent<FarmPlotSave>();
        save.SaveKey = SaveKey;
        // State is a class, so the replacement shares this same object rather than a copy.
        save.state = state;
        save.state.choice = choice;
        save.state.finished = finished;
        // Ownership belongs wholly to the replacement. If this object is
        // destroyed before its same-frame OnDisable, no zero key may remain.
        transferred = true;
        return save;
    }

    /// Used only when finishing a still-staged plot: one completion write.
    public void CompleteInto(GameObject replacement)
    {
        FarmPlotSave save = TransferTo(replacement, state.choice, true);
        if (replacement.GetComponentInChildren<PlotFinalSetupLogic>() != null)
            CecilMeetupQuests.Record("plot");
        save.SaveNow();
    }

    public void SaveNow()
    {
        if (CaptureChanges()) CardenSave.Save();
    }

    bool CaptureChanges()
    {
        // Returns false once ownership has moved, when no build was chosen, or when there is no
        // key.
        if (transferred || state.choice < 0 || string.IsNullOrEmpty(SaveKey)) return false;
        var stats = GetComponentInChildren<farmPlotBuildStats>(true);
        if (stats != null && stats.containerData != null)
        {
            var c = stats.containerData;
            state.dirt = c.Dirt; state.clay = c.Clay; state.branch = c.Branch; state.log = c.Log;
        }
        var setup = GetComponentInChildren<PlotFinalSetupLogic>(true);
        if (setup != null) setup.CaptureFarmState(state);
        string json = JsonUtility.ToJson(state);
        // Comparing with the last written JSON avoids a save write when nothing changed.
        if (json == lastSavedJson) return false;
        CardenSave.SetString(SaveKey, json);
        lastSavedJson = json;
        return true;
    }

    void OnEnable() { activeSaves.Add(this); }
    void Update()
    {
        if (Time.unscaledTime >= nextBatch) { nextBatch = Time.unscaledTime + 5f; FlushAll(); }
    }
    public static void FlushAll()
    {
        bool wrote = false;
        foreach (FarmPlotSave save in activeSaves)
            if (save != null) wrote |= save.CaptureChanges();
        if (wrote) CardenSave.Save();
    }
    /// <summary>
    /// Writes before leaving the active set, so a plot disabled between batches still saves its
    /// latest counts.
    /// </summary>
    void OnDisable() { SaveNow(); activeSaves.Remove(this); }
    void OnApplicationPause(bool paused) { if (paused) FlushAll(); }
    void OnApplicationQuit() { FlushAll(); }
}
