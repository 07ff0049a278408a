/*
 * Creates one persistent host before the first scene loads. On enable and on every scene load, it
 * turns off the Animators on grass inside sale plots, after snapping them to their default pose.
 * Plots are found two ways: by tag, and by walking up from each grass Animator to a tagged or
 * specially named ancestor.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Keeps purchased plots from reanimating missing grass growth curves.
/// </summary>
[DefaultExecutionOrder(-900)]
public sealed class FarmPlotGrassStabilizer : MonoBehaviour
{
    const string SalePlotTag = "Farm4SalePlot";
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void Install()
    {
        // No second host is created if one already exists.
        if (FindAnyObjectByType<FarmPlotGrassStabilizer>() != null) return;
        var host = new GameObject("FarmPlotGrassStabilizer");
        DontDestroyOnLoad(host);
        host.AddComponent<FarmPlotGrassStabilizer>();
    }

    void OnEnable()
    {
        SceneManager.sceneLoaded += OnSceneLoaded;
        StabilizeSalePlotGrass();
    }

    void OnDisable() { SceneManager.sceneLoaded -= OnSceneLoaded; }

    void OnSceneLoaded(Scene scene, LoadSceneMode mode) { StabilizeSalePlotGrass(); }

    static void StabilizeSalePlotGrass()
    {
        GameObject[] plots;
        // FindGameObjectsWithTag throws when the tag is not defined, and the whole pass is then
        // skipped.
        try { plots = GameObject.FindGameObjectsWithTag(SalePlotTag); }
        catch (UnityException) { return; }
        foreach (var plot in plots)
            DisableGrassAnimators(plot);
        // This second sweep includes inactive objects and catches grass whose plot is untagged but
        // named like a purchase plot.
        foreach (var animator in Object.FindObjectsByType<Animator>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            if (IsSalePlotGrass(animator.transform))
                DisableAnimator(animator);
    }

    public static void DisableGrassAnimators(GameObject plot)
    {
        foreach (var animator in plot.GetComponentsInChildren<Animator>(true))
            if (animator.gameObject.name.ToLowerInvariant().Contains("grass"))
                DisableAnimator(animator);
    }

    static bool IsSalePlotGrass(Transform item)
    {
        // Matching ignores case, so "TallGrass" and "grass_01" both qualify.
        if (!item.name.ToLowerInvariant().Contains("grass")) return false;
        for (var parent = item.parent; parent != null; parent = parent.parent)
        {
            var name = parent.name.ToLowerInvariant();
            if (name.Contains("gardenpurchaseplot") || name.Contains("gardenstage1")) return true;
            if (parent.CompareTag(SalePlotTag)) return true;
        }
        return false;
    }

    static void DisableAnimator(Animator animator)
    {
        // Already disabled animators are skipped, so later scene loads do not rebind them again.
        if (animator == null || !animator.enabled) return;
        // Unity can leave growth clips applying fractional scale after this
        // script disables the component. A rebind/evaluate pass restores
        // the authored mesh scale before the curve source disappears.
        animator.Rebind();
        animator.Update(0f);
        animator.enabled = false;
    }
}
