/*
 * Swaps wood materials loaded from resources onto the "Body" renderers of table and garden-bowl
 * props, then sets per-renderer shader values that fit the grain to each mesh's bounds. Apply
 * selects the renderers, MaterialKey names the resource for each material slot, and FitGrain
 * writes the property block.
 */
using UnityEngine;

// Gives the boat's tables and garden bowls their wood materials from resources and fits the
// wood grain to each body's mesh bounds.
public static class BoatFurnitureWood
{
    /// <summary>
    /// Builds a key from the bowls or table prefix, the renderer's path below the prop and the slot
    /// index, with non-alphanumeric characters replaced. For example, prop "GardenInside2" with
    /// "Bowl A/Body", slot 0, gives "Bowls_Bowl_A_Body_0".
    /// </summary>
    public static string MaterialKey(Transform prop, MeshRenderer renderer, int index)
    {
        string path = renderer.name;
        // The walk stops at the prop, so the prop's own name is not part of the path.
        for (Transform current = renderer.transform.parent; current != null && current != prop; current = current.parent)
            path = current.name + "/" + path;
        var key = new System.Text.StringBuilder(prop.name.StartsWith("GardenInside") ? "Bowls_" : "Table_");
        foreach (char character in path) key.Append(char.IsLetterOrDigit(character) ? character : '_');
        return key.Append('_').Append(index).ToString();
    }

    public static void Apply(Transform furniture)
    {
        // Only direct children of furniture are checked as props.
        foreach (Transform prop in furniture)
        {
            if (!prop.name.StartsWith("Table") && !prop.name.StartsWith("GardenInside")) continue;
            MeshRenderer[] renderers = prop.GetComponentsInChildren<MeshRenderer>(true);
            foreach (MeshRenderer body in renderers)
            {
                // Bodies inside shop stock items are skipped.
                if (!body.name.StartsWith("Body") || body.GetComponentInParent<BoatShopStockItem>(true) != null) continue;
                bool helper = false;
                // Bodies under an "Outline" or "PlaceCheck" object, up to the prop, are helpers
                // and keep their materials.
                for (Transform parent = body.transform;
                     parent != prop && parent != null;
                     parent = parent.parent)
                    if (parent.name == "Outline" || parent.name == "PlaceCheck") { helper = true; break; }
                if (helper) continue;
                Material[] materials = body.sharedMaterials;
                bool changed = false;
                for (int index = 0; index < materials.Length; index++)
                {
                    Material wood = Resources.Load<Material>(
                        "BoatFurnitureWood/" + MaterialKey(prop, body, index));
                    // A slot changes only when a resource exists for its key, so slots without one
                    // keep their material.
                    if (wood != null && wood != materials[index])
                    {
                        materials[index] = wood; changed = true;
                    }
                }
                // The array is written back only if a slot changed.
                if (changed) body.sharedMaterials = materials;
                // Grain is fitted even when no material was replaced.
                FitGrain(body);
            }
        }
    }

    private static void FitGrain(MeshRenderer renderer)
    {
        MeshFilter filter = renderer.GetComponent<MeshFilter>();
        if (filter == null || filter.sharedMesh == null) return;
        Bounds bounds = filter.sharedMesh.bounds; Vector3 size = bounds.size;
        // World up expressed in the mesh's local axes.
        Vector3 shade = renderer.transform.InverseTransformDirection(Vector3.up).normalized;
        Vector3 edge = Vector3.Cross(shade, Vector3.forward).normalized;
        // When the local up lies along local forward, the cross product is near zero, so local
        // right is used instead.
        if (edge.sqrMagnitude < .1f) edge = Vector3.right;
        float minShade = float.MaxValue, maxShade = float.MinValue, minEdge = float.MaxValue, maxEdge = float.MinValue;
        // Bits 0, 1 and 2 of i choose the sign on x, y and z, which visits all eight corners of
        // the bounds.
        for (int i = 0; i < 8; i++)
        {
            Vector3 corner = bounds.center + Vector3.Scale(bounds.extents,
                new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
            float shadePosition = Vector3.Dot(corner, shade), edgePosition = Vector3.Dot(corner, edge);
            minShade = Mathf.Min(minShade, shadePosition); maxShade = Mathf.Max(maxShade, shadePosition);
            minEdge = Mathf.Min(minEdge, edgePosition); maxEdge = Mathf.Max(maxEdge, edgePosition);
        }
        var properties = new MaterialPropertyBlock(); renderer.GetPropertyBlock(properties);
        // Inverse sizes, clamped so a flat axis does not divide by zero.
        properties.SetVector("_WoodScale", new Vector4(1f / Mathf.Max(size.x, .0001f),
            1f / Mathf.Max(size.y, .0001f), 1f / Mathf.Max(size.z, .0001f), 0f));
        // The grain runs along the longest axis. Ties favour x, then y.
        properties.SetVector("_WoodAxis", size.x >= size.y && size.x >= size.z ? Vector3.right
            : size.y >= size.z ? Vector3.up : Vector3.forward);
        properties.SetVector("_WoodShadeAxis", shade);
        properties.SetVector("_WoodEdgeAxis", edge);
        // Packs the start and span of the bounds along the edge and shade axes, with spans kept
        // above zero.
        properties.SetVector("_WoodBounds", new Vector4(minEdge, Mathf.Max(maxEdge - minEdge, .0001f),
            minShade, Mathf.Max(maxShade - minShade, .0001f)));
        renderer.SetPropertyBlock(properties);
    }
}
