using UnityEngine;

/// <summary>
/// The short cut stalks left where bamboo was chopped, shown while it regrows. The caller
/// destroys the visual when the bamboo is back.
/// </summary>
public static class BambooRegrowthVisual
{
    /// <summary>Stalk height kept after the cut, as a fraction of the grown stalk.</summary>
    const float StubbleHeight = 0.12f;

    /// <summary>
    /// Builds the stubble beside the bamboo (not under it, since the bamboo itself is hidden)
    /// from its own meshes, squashed to stubble height (stalks stand on their pivots). Anything but bamboo gets
    /// none (null).
    /// </summary>
    public static GameObject Create(GameObject bamboo)
    {
        if (bamboo == null || !bamboo.CompareTag("Bamboo-Interactive")) return null;
        Transform source = bamboo.transform;
        GameObject stubble = new GameObject(bamboo.name + " stubble");
        stubble.transform.SetParent(source.parent, false);
        stubble.transform.SetPositionAndRotation(source.position, source.rotation);
        stubble.transform.localScale = source.localScale;
        foreach (MeshFilter filter in bamboo.GetComponentsInChildren<MeshFilter>(true))
        {
            MeshRenderer renderer = filter.GetComponent<MeshRenderer>();
            if (filter.sharedMesh == null || renderer == null) continue;
            GameObject stalk = new GameObject(filter.name);
            stalk.transform.SetParent(stubble.transform, false);
            stalk.transform.localPosition = source.InverseTransformPoint(filter.transform.position);
            stalk.transform.localRotation = Quaternion.Inverse(source.rotation) * filter.transform.rotation;
            Vector3 scale = filter.transform.lossyScale;
            stalk.transform.localScale = new Vector3(scale.x / source.lossyScale.x,
                scale.y / source.lossyScale.y * StubbleHeight, scale.z / source.lossyScale.z);
            stalk.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
            stalk.AddComponent<MeshRenderer>().sharedMaterials = renderer.sharedMaterials;
        }
        return stubble;
    }
}
