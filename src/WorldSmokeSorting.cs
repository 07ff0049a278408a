using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

/// <summary>
/// Keeps smoke and campfire particles in the default sorting layer at order zero,
/// sorted by distance, so the player and NPCs are not hidden beside/behind them.
/// </summary>
public static class WorldSmokeSorting
{
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void Register()
    {
        // Perspective mode sorts transparents by distance to the camera position rather than along
        // the view axis.
        GraphicsSettings.transparencySortMode = TransparencySortMode.Perspective;
        // Unsubscribing first keeps a repeated Register from adding the handlers twice.
        RenderPipelineManager.beginCameraRendering -= ConfigureCamera;
        RenderPipelineManager.beginCameraRendering += ConfigureCamera;
        SceneManager.sceneLoaded -= OnSceneLoaded;
        SceneManager.sceneLoaded += OnSceneLoaded;
    }

    static void ConfigureCamera(ScriptableRenderContext context, Camera camera)
    {
        // Orthographic cameras keep their own sort mode.
        if (camera != null && !camera.orthographic) camera.transparencySortMode = TransparencySortMode.Perspective;
    }

    static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        // Only objects present at scene load are fixed; particles spawned later must call Apply
        // themselves.
        foreach (GameObject root in scene.GetRootGameObjects())
        {
            foreach (ParticleSystemRenderer renderer in root.GetComponentsInChildren<ParticleSystemRenderer>(true))
                if (IsSmoke(renderer) || IsCampfireFlame(renderer)) Apply(renderer);
            // NPC Layer is below Default, so group sorting can hide shopkeepers behind static floor.
            foreach (SortingGroup group in root.GetComponentsInChildren<SortingGroup>(true))
                if (group.sortingLayerName.StartsWith("NPC Layer")) { group.sortingLayerID = 0; group.sortingOrder = 0; }
        }
    }

    /// <summary>
    /// Matches smoke effects by renderer or material name rather than by one inspector reference.
    /// </summary>
    public static bool IsSmoke(ParticleSystemRenderer renderer)
    {
        string name = renderer.name.ToLowerInvariant();
        if (name.Contains("smoke") || name.Contains("poof")) return true;
        foreach (Material material in renderer.sharedMaterials)
        {
            if (material == null) continue;
            name = material.name.ToLowerInvariant();
            if (name.Contains("smoke") || name.Contains("poof")) return true;
        }
        return false;
    }

    static bool IsCampfireFlame(ParticleSystemRenderer renderer)
    {
        // Only a renderer named exactly "Flame" under some ancestor named "Camp Fire" counts.
        if (renderer.name != "Flame") return false;
        for (Transform cursor = renderer.transform.parent; cursor != null; cursor = cursor.parent)
            if (cursor.name == "Camp Fire") return true;
        return false;
    }

    public static void Apply(ParticleSystemRenderer renderer)
    {
        // Layer ID zero is the default layer; zero order and fudge leave distance as the only sort
        // key.
        renderer.sortingLayerID = 0;
        renderer.sortingOrder = 0;
        renderer.sortingFudge = 0f;
        renderer.sortMode = ParticleSystemSortMode.Distance;
    }
}
