/*
 * Saves and restores each scene tree's stage under a key derived from its world position: 0
 * standing, possibly as a named variant, 1 stump, 2 cleared. RestoreScene attaches this component
 * to every active TreeChopPresentation tree that lacks one and replays its saved state, replacing
 * the scene tree with the saved stump or variant. Transfer passes the key and state to whichever
 * object replaces a tree, and Record writes a new stage and saves at once.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;

public sealed class TreeWorldProgress : MonoBehaviour
{
    /// <summary>
    /// Saved JSON is rejected unless version is 1 and stage is 0 to 2.
    /// </summary>
    [Serializable] public sealed class State { public int version = 1, stage; public string variant; public int lastSleepNight = -1; }
    State state = new State();
    public string SaveKey { get; private set; }

    public static void RestoreScene(Scene scene)
    {
        foreach (var root in scene.GetRootGameObjects())
        foreach (var components in root.GetComponentsInChildren<TreeChopPresentation>(true))
        {
            // Inactive trees and trees that already carry the component are skipped, so no tree is
            // restored twice.
            if (!components.gameObject.activeInHierarchy || components.GetComponent<TreeWorldProgress>() != null) continue;
            var progress = components.gameObject.AddComponent<TreeWorldProgress>();
            progress.SaveKey = "Tree.v1." + CardenEarningEvents.WorldId(components.transform);
            progress.Restore();
        }
    }

    void Restore()
    {
        string json = CardenSave.GetString(SaveKey);
        // With nothing saved, the tree stays as placed in the scene.
        if (string.IsNullOrEmpty(json)) return;
        try
        {
            var next = JsonUtility.FromJson<State>(json);
            // Corrupt or out-of-range data is logged and ignored, so the tree keeps its scene form
            // and the default state.
            if (next == null || next.version != 1 || next.stage < 0 || next.stage > 2)
                throw new InvalidOperationException("Invalid tree state.");
            state = next;
        }
        catch (Exception error)
        {
            Debug.LogError("Could not restore tree: " + error.Message);
            return;
        }
        if (state.stage == 2)
        {
            // A cleared tree is charged to the region's clearing budget, the same way TryCommitDig
            // charged it when it was dug.
            RegionTreeClearing.At(gameObject)?.TryRemove();
            gameObject.SetActive(false);
            Destroy(gameObject);
            return;
        }

        var breakable = GetComponent<breakableLogic>()?.breakableItem;
        if (breakable == null) return;
        // Stage 1 uses the broken form; stage 0 looks up the saved variant name among
        // AllRockPrefabs, and no match keeps the scene tree.
        var prefab = state.stage == 1 ? breakable.BrokeObject
            : Array.Find(breakable.AllRockPrefabs ?? Array.Empty<GameObject>(), p => p != null && p.name == state.variant);
        if (prefab == null) return;
        var broken = Instantiate(prefab, transform.position, transform.rotation, transform.parent);
        broken.transform.localScale = transform.localScale;
        Transfer(broken);
        if (state.stage == 1)
        {
            // Rebuilds the stump without replaying the chop: particles are marked as already
            // spawned, loose broken pieces are removed, and emitters are stopped and cleared.
            foreach (var particle in broken.GetComponentsInChildren<particleLogic>(true)) particle.hasSpawned = true;
            foreach (var piece in broken.GetComponentsInChildren<BrokenTreeScript>(true)) { piece.gameObject.SetActive(false); Destroy(piece.gameObject); }
            foreach (var particle in broken.GetComponentsInChildren<ParticleSystem>(true)) particle.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var stump = broken.TryGetComponent(out TreeStumpRegrowth regrowth) ? regrowth : broken.AddComponent<TreeStumpRegrowth>();
            stump.Configure(breakable.AllRockPrefabs);
            // Restores the sleep night so a load cannot grant a second roll for the same night.
            stump.RestoreLastSleep(state.lastSleepNight);
        }
        gameObject.SetActive(false);
        Destroy(gameObject);
    }

    public TreeWorldProgress Transfer(GameObject replacement)
    {
        var next = replacement.TryGetComponent(out TreeWorldProgress existing) ? existing : replacement.AddComponent<TreeWorldProgress>();
        next.SaveKey = SaveKey;
        // State is a class, so both components share one instance and later Records on the new
        // component change it.
        next.state = state;
        return next;
    }

    public void Record(int stage, string variant = null, int lastSleepNight = -1)
    {
        // Components without a key, which RestoreScene or Transfer would have set, never save.
        if (string.IsNullOrEmpty(SaveKey)) return;
        state.stage = stage;
        state.variant = variant;
        // Every call overwrites lastSleepNight, so a call that omits it resets it to -1.
        state.lastSleepNight = lastSleepNight;
        CardenSave.SetString(SaveKey, JsonUtility.ToJson(state));
        CardenSave.Save();
    }
}
