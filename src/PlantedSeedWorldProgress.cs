using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Saves the tree seeds planted in dug holes, which no scene holds, and plants each again where it
/// was when its scene loads. Each seed keeps one resource identity, so its ResourceWorldProgress
/// (growth, depletion, regrown variant) follows it across sessions.
/// </summary>
public static class PlantedSeedWorldProgress
{
    const string SaveKey = "PlantedSeed.v1";

    [System.Serializable]
    sealed class Seed
    {
        public string scene, identity;
        public Vector3 position;
        public Quaternion rotation;
    }

    [System.Serializable]
    sealed class State { public List<Seed> seeds = new List<Seed>(); }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void Register()
    {
        SceneManager.sceneLoaded -= Restore;
        SceneManager.sceneLoaded += Restore;
    }

    /// <summary>Records a freshly planted seed; a second planting at the same spot is one seed.</summary>
    public static void Record(GameObject planted)
    {
        string identity = "Resource.v1.Planted." + CardenEarningEvents.WorldId(planted.transform);
        ResourceWorldProgress.Ensure(planted).AdoptPlantingIdentity(identity);
        State state = Load();
        if (state.seeds.Exists(seed => seed.identity == identity)) return;
        state.seeds.Add(new Seed
        {
            scene = planted.scene.path, identity = identity,
            position = planted.transform.position, rotation = planted.transform.rotation
        });
        CardenSave.SetString(SaveKey, JsonUtility.ToJson(state));
        CardenSave.RequestCheckpoint();
    }

    static State Load()
    {
        string json = CardenSave.GetString(SaveKey, "");
        if (string.IsNullOrEmpty(json)) return new State();
        try { return JsonUtility.FromJson<State>(json) ?? new State(); }
        catch (System.Exception) { return new State(); }
    }

    static void Restore(Scene scene, LoadSceneMode mode)
    {
        State state = Load();
        if (state.seeds.Count == 0) return;
        ToolSystem tools = ToolSystem.Instance != null ? ToolSystem.Instance : Object.FindAnyObjectByType<ToolSystem>();
        if (tools == null || tools.SeedPrefab == null) return;
        foreach (Seed seed in state.seeds)
        {
            if (seed.scene != scene.path) continue;
            GameObject planted = Object.Instantiate(tools.SeedPrefab, seed.position, seed.rotation);
            if (planted.scene != scene) SceneManager.MoveGameObjectToScene(planted, scene);
            ResourceWorldProgress.Ensure(planted).AdoptPlantingIdentity(seed.identity);
            planted.SetActive(true);
        }
    }
}
