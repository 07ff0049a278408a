/*
 * Resolves loot once per instance: non-null guaranteed items first, then count random picks, with
 * repeats, from the non-null candidates; every later call returns an empty array.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>Resolves an object's drops exactly once.</summary>
public sealed class OneShotLootDrop
{
    bool resolved;

    public GameObject[] Resolve(GameObject[] candidates, int count) =>
        ResolveWithGuaranteed(null, candidates, count);

    public GameObject[] ResolveWithGuaranteed(GameObject[] guaranteed, GameObject[] candidates, int count)
    {
        if (resolved) return Array.Empty<GameObject>();
        // Set before the input checks, so even a call with null inputs spends the single
        // resolution.
        resolved = true;
        var spawned = new List<GameObject>();
        // The guaranteed yield is always granted, independent of the random picks.
        if (guaranteed != null)
            foreach (var item in guaranteed)
                if (item != null) spawned.Add(item);

        if (candidates == null || count <= 0) return spawned.ToArray();
        var safe = new List<GameObject>(candidates.Length);
        foreach (var candidate in candidates) if (candidate != null) safe.Add(candidate);
        if (safe.Count == 0) return spawned.ToArray();
        // Range's int max is exclusive, so indices stay within 0 to Count minus 1.
        for (int i = 0; i < count; i++) spawned.Add(safe[UnityEngine.Random.Range(0, safe.Count)]);
        return spawned.ToArray();
    }
}
