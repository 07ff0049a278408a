using UnityEngine;

/// <summary>
/// Anchors the global foliage wind (_CardenWind) at a tree's base: each renderer gets the base
/// point and the tree's height, so the sway grows with height and the trunk foot stays put.
/// </summary>
[DisallowMultipleComponent]
public sealed class AnchoredTreeWind : MonoBehaviour
{
    static readonly int AnchorId = Shader.PropertyToID("_WindAnchor");

    /// <summary>The foot of the tree in local space: bottom centre of its renderers.</summary>
    public Vector3 localBase;

    public static void EnsureTree(GameObject tree)
    {
        (tree.TryGetComponent(out AnchoredTreeWind wind) ? wind : tree.AddComponent<AnchoredTreeWind>()).Apply();
    }

    /// <summary>Only bamboo gets the wind; any other breakable is left alone.</summary>
    public static void EnsureBamboo(GameObject resource)
    {
        if (resource.CompareTag("Bamboo-Interactive")) EnsureTree(resource);
    }

    /// <summary>
    /// Writes the anchor into each material slot's property block, keeping the slot's other
    /// overrides.
    /// </summary>
    public void Apply()
    {
        Renderer[] renderers = GetComponentsInChildren<Renderer>(true);
        if (renderers.Length == 0) return;
        Bounds bounds = renderers[0].bounds;
        foreach (Renderer renderer in renderers) bounds.Encapsulate(renderer.bounds);
        Vector3 foot = new Vector3(bounds.center.x, bounds.min.y, bounds.center.z);
        localBase = transform.InverseTransformPoint(foot);
        Vector4 anchor = new Vector4(foot.x, foot.y, foot.z, Mathf.Max(.001f, bounds.size.y));

        MaterialPropertyBlock block = new MaterialPropertyBlock();
        foreach (Renderer renderer in renderers)
            for (int index = 0; index < renderer.sharedMaterials.Length; index++)
            {
                block.Clear();
                renderer.GetPropertyBlock(block, index);
                block.SetVector(AnchorId, anchor);
                renderer.SetPropertyBlock(block, index);
            }
    }
}
