/*
 * Marks green-dominant foliage materials that support the bush surface property by giving them
 * per-renderer leaf height bounds through property blocks, so shared materials stay untouched.
 * ExecuteAlways makes it run in the editor too. Afterwards it reapplies a parent's
 * AnchoredTreeWind.
 */
using UnityEngine;

/// <summary>
/// Marks green foliage materials that support the bush surface shader by
/// setting per-renderer leaf bounds, then reapplies tree wind if present.
/// </summary>
[DisallowMultipleComponent]
[ExecuteAlways]
public sealed class BushFoliageSurface : MonoBehaviour
{
    void OnEnable()
    {
        Apply();
    }

    public void Apply()
    {
        MaterialPropertyBlock block = new MaterialPropertyBlock();
        foreach (MeshRenderer renderer in GetComponentsInChildren<MeshRenderer>(true))
        {
            Material[] materials = renderer.sharedMaterials;
            for (int index = 0; index < materials.Length; index++)
            {
                Material material = materials[index];
                if (material == null || !material.HasProperty("_BushSurface"))
                    continue;
                Color color = material.GetColor(material.HasProperty("_BaseColor")
                    ? "_BaseColor" : "_Color");
                // Only colours where green exceeds both red and blue pass; for example,
                // (0.3,0.6,0.2) passes and (0.5,0.5,0.2) does not.
                if (color.g <= color.r || color.g <= color.b)
                    continue;
                block.Clear();
                // Reads the block already on this material slot, so other per-slot values survive
                // the overwrite.
                renderer.GetPropertyBlock(block, index);
                Bounds bounds = renderer.localBounds;
                // Stores the local minimum y and the height, with the height kept at least 0.001
                // even for flat meshes.
                block.SetVector("_LeafBounds", new Vector4(
                    bounds.min.y, Mathf.Max(.001f, bounds.size.y), 0f, 0f));
                block.SetVector("_BushSurface", new Vector4(1f, 0f, 0f, 0f));
                renderer.SetPropertyBlock(block, index);
            }
        }

        // Runs after the blocks are set so the wind setup applies on top of the new values.
        AnchoredTreeWind wind = GetComponentInParent<AnchoredTreeWind>();
        if (wind != null) wind.Apply();
    }
}
