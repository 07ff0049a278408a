using UnityEngine;

/// <summary>
/// Cheap distance culling for the island's many world objects.
/// </summary>
public static class CardenWorldPerformance
{
    /// <summary>Screen height fraction below which a tree is no longer drawn.</summary>
    const float TreeCullHeight = 0.02f;

    /// <summary>
    /// Gives a tree one LOD level holding all its renderers, so it is culled when small on screen.
    /// A tree that already has an LODGroup keeps it.
    /// </summary>
    public static void AddTreeLod(GameObject tree)
    {
        if (tree.GetComponent<LODGroup>() != null) return;
        Renderer[] renderers = tree.GetComponentsInChildren<Renderer>(true);
        if (renderers.Length == 0) return;
        LODGroup group = tree.AddComponent<LODGroup>();
        group.SetLODs(new[] { new LOD(TreeCullHeight, renderers) });
        group.RecalculateBounds();
    }
}
