/*
 * Spawns a short burst of leaf particles from a tree's foliage renderers. Renderers count as
 * foliage by shader name or by words in their name path. Eight particles take their position,
 * color and size from randomly picked renderers. TreeLeafBurstState on the tree remembers the last
 * burst, so no new burst starts while its particles are alive.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public static class TreeHitLeaves
{
    /// <summary>
    /// Loaded once from Resources and cached; a failed load is retried on the next call.
    /// </summary>
    static ParticleSystem prefab;
    // bush=true scatters leaves from the upper half of the canopy and lifts
    // them; the default drops them from the lower half. foliageOnly keeps a
    // bush burst from taking every renderer under the model.
    public static void Emit(GameObject tree, bool bush = false, Transform visualOverride = null, bool foliageOnly = false)
    {
        if (tree == null) return;
        var state = tree.GetComponent<TreeLeafBurstState>();
        if (state != null && state.IsShowingLeaves) return;
        if (prefab == null) prefab = Resources.Load<ParticleSystem>("TreeHitLeaves");
        if (prefab == null) return;
        Transform model = visualOverride != null ? visualOverride : tree.transform.Find("Model");
        if (model == null) return;
        var canopies = new List<MeshRenderer>();
        foreach (var mr in model.GetComponentsInChildren<MeshRenderer>())
        {
            string path = mr.name;
            // The path joins the renderer's name with each ancestor's name up to the model, so a
            // matching word on any parent counts.
            for (Transform parent = mr.transform.parent; parent != null && parent != model; parent = parent.parent)
                path = path + " " + parent.name;
            bool foliage = Array.Exists(mr.sharedMaterials, material => material != null && (material.shader.name.Contains("Canopy") || material.shader.name.Contains("Frond")));
            if ((bush && !foliageOnly) || foliage ||
                path.IndexOf("bush", StringComparison.OrdinalIgnoreCase) >= 0 ||
                path.IndexOf("leav", StringComparison.OrdinalIgnoreCase) >= 0 ||
                path.IndexOf("frond", StringComparison.OrdinalIgnoreCase) >= 0) canopies.Add(mr);
        }
        if (canopies.Count == 0) return;
        var burst = UnityEngine.Object.Instantiate(prefab, tree.transform.position, Quaternion.identity);
        if (state == null) state = tree.AddComponent<TreeLeafBurstState>();
        state.ActiveBurst = burst;
        burst.Play();
        for (int i = 0; i < 8; i++)
        {
            var mr = canopies[UnityEngine.Random.Range(0, canopies.Count)];
            var b = mr.bounds;
            Color col = new Color(0.30f, 0.52f, 0.16f);
            var mat = mr.sharedMaterial;
            // Color comes from the first material's _BaseColor when present, otherwise a fixed
            // green; the random factor also scales alpha, which is then reset to 1.
            if (mat != null && mat.HasProperty("_BaseColor")) col = mat.GetColor("_BaseColor");
            col *= UnityEngine.Random.Range(0.85f, 1.1f);
            col.a = 1f;
            // Spawn points lie inside the chosen renderer's world bounds, limited to its lower
            // half, or its upper half for a bush.
            var p = new ParticleSystem.EmitParams
            {
                position = new Vector3(UnityEngine.Random.Range(b.min.x, b.max.x), UnityEngine.Random.Range(bush ? b.center.y : b.min.y, bush ? b.max.y : b.center.y), UnityEngine.Random.Range(b.min.z, b.max.z)),
                velocity = new Vector3(UnityEngine.Random.Range(-0.6f, 0.6f), bush ? UnityEngine.Random.Range(0.5f, 1.0f) : UnityEngine.Random.Range(-0.5f, 0f), UnityEngine.Random.Range(-0.6f, 0.6f)),
                startColor = col,
                startSize = bush ? UnityEngine.Random.Range(0.14f, 0.24f) : UnityEngine.Random.Range(0.16f, 0.30f),
                rotation3D = new Vector3(UnityEngine.Random.Range(0f, 360f), UnityEngine.Random.Range(0f, 360f), UnityEngine.Random.Range(0f, 360f))
            };
            burst.Emit(p, 1);
        }
        // Once the burst is destroyed after 1.5 s, ActiveBurst compares equal to null and
        // IsShowingLeaves turns false.
        UnityEngine.Object.Destroy(burst.gameObject, 1.5f);
    }
}

/// <summary>
/// Added to a tree on its first burst.
/// </summary>
public sealed class TreeLeafBurstState : MonoBehaviour
{
    public ParticleSystem ActiveBurst { get; set; }
    public bool IsShowingLeaves => ActiveBurst != null && ActiveBurst.particleCount > 0;
}
