/*
 * Shows or hides pieces of the boat's docked dressing and records the world bounds of each visible
 * mesh that appears or vanishes, so that a smoke burst can later be played for each one. SetGroup
 * and SetItem switch active state and add Bounds to a list the caller owns, reading bounds while
 * the item is active. TryGetBounds builds those bounds from enabled mesh renderers. Play then
 * creates the ToolSystem poof prefab at each bounds, resizes and times it through ConfigureSmoke,
 * and plays a single placement sound for the whole list.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Runtime visibility swaps for the boat's docked dressing, with a smoke poof sized to
/// each item that appears or disappears.
/// </summary>
public static class BoatDockAccessoryPoof
{
    /// <summary>Extra multiplier applied to the smoke scale.</summary>
    public const float SizeMultiplier = 3f;

    public static void SetGroup(Transform group, bool visible, List<Bounds> bursts)
    {
        // Does nothing when the group is already in the requested state, so repeat calls add no
        // bursts.
        if (group == null || group.gameObject.activeSelf == visible) return;
        if (visible) group.gameObject.SetActive(true);  // active before its bounds are read
        foreach (Transform item in group)
        {
            if (!item.gameObject.activeSelf) continue;
            // The boarding ramps get one burst per active child mesh, instead of one box around
            // all of them.
            if (item.name == "Walk on Boards")
            {
                foreach (Transform mesh in item)
                    if (mesh.gameObject.activeSelf && TryGetBounds(mesh, out Bounds meshBounds))
                        bursts.Add(meshBounds);
                continue;
            }
            if (TryGetBounds(item, out Bounds bounds)) bursts.Add(bounds);
        }
        if (!visible) group.gameObject.SetActive(false);
    }

    public static void SetItem(GameObject item, bool visible, List<Bounds> bursts)
    {
        if (item == null || item.activeSelf == visible) return;
        // An item that is hidden under an inactive parent was not on screen, so hiding it adds no
        // burst.
        bool wasActive = item.activeInHierarchy;
        if (visible) item.SetActive(true);
        if (visible || wasActive)
        {
            // Only an item that appears or was actually visible gets a burst.
            if (item.name == "Walk on Boards")
            {
                foreach (Transform mesh in item.transform)
                    if (mesh.gameObject.activeSelf && TryGetBounds(mesh, out Bounds meshBounds))
                        bursts.Add(meshBounds);
            }
            else if (TryGetBounds(item.transform, out Bounds bounds)) bursts.Add(bounds);
        }
        if (!visible) item.SetActive(false);
    }

    /// <summary>
    /// Only enabled MeshRenderers with a mesh count. A mesh is skipped if it, or any ancestor up to
    /// and including item, is inactive or named PlaceCheck or Outline. Returns false with default
    /// bounds when nothing counts.
    /// </summary>
    public static bool TryGetBounds(Transform item, out Bounds bounds)
    {
        bounds = default(Bounds);
        bool found = false;
        foreach (MeshFilter filter in item.GetComponentsInChildren<MeshFilter>(true))
        {
            MeshRenderer meshRenderer = filter.GetComponent<MeshRenderer>();
            if (filter.sharedMesh == null || meshRenderer == null || !meshRenderer.enabled)
                continue;
            bool contributes = true;
            for (Transform ancestor = filter.transform; ancestor != null; ancestor = ancestor.parent)
            {
                if (!ancestor.gameObject.activeSelf || ancestor.name == "PlaceCheck"
                    || ancestor.name == "Outline")
                { contributes = false; break; }
                if (ancestor == item) break;
            }
            if (!contributes) continue;
            // Encapsulate the world-space corners of the mesh's local bounds.
            Bounds b = filter.sharedMesh.bounds;
            for (int i = 0; i < 8; i++)
            {
                // Bit 0 picks the x sign, bit 1 the y sign and bit 2 the z sign, so i = 5 gives
                // the corner (+x, −y, +z). Transforming all eight corners accounts for the mesh's
                // rotation and scale.
                Vector3 point = b.center + Vector3.Scale(b.extents, new Vector3(
                    (i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                Vector3 world = filter.transform.TransformPoint(point);
                if (!found) { bounds = new Bounds(world, Vector3.zero); found = true; }
                else bounds.Encapsulate(world);
            }
        }
        return found;
    }

    public static Vector3 SmokeScale(Bounds bounds)
    {
        // Scale to the item's size, with a small minimum.
        return Vector3.Max(bounds.size, Vector3.one * 0.4f)
             * 0.38333333f * SizeMultiplier;
    }

    public static float ConfigureSmoke(GameObject effect, Bounds bounds)
    {
        effect.transform.localScale = SmokeScale(bounds);
        float lifetime = 0f;
        // Child systems whose material name lacks "Smoke" are deactivated and left out of the
        // lifetime. With hierarchy scaling, the root's localScale also scales the particles.
        foreach (ParticleSystem system in effect.GetComponentsInChildren<ParticleSystem>(true))
        {
            ParticleSystem.MainModule main = system.main;
            // Stop and clear so the system can be reconfigured before it plays.
            main.stopAction = ParticleSystemStopAction.None;
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystemRenderer render = system.GetComponent<ParticleSystemRenderer>();
            if (render != null && render.sharedMaterial != null
                && !render.sharedMaterial.name.Contains("Smoke"))
            { system.gameObject.SetActive(false); continue; } // keep smoke children only
            main.loop = false;
            main.startSpeed = 0.35f;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            lifetime = Mathf.Max(lifetime,
                main.startDelay.constantMax + main.duration + main.startLifetime.constantMax);
        }
        // Returns the longest delay plus duration plus particle lifetime, with 0.5 s added and a
        // floor of 2 s; for example 0 + 1 + 1.5 gives 3 s.
        return Mathf.Max(2f, lifetime + 0.5f);
    }

    public static void Play(List<Bounds> bursts, Vector3 soundPosition)
    {
        // Does nothing in edit mode or when no bursts were collected. The prefab lookup falls back
        // to a search that includes inactive objects.
        if (!Application.isPlaying || bursts.Count == 0) return;
        ToolSystem tools = ToolSystem.Instance != null
            ? ToolSystem.Instance : UnityEngine.Object.FindAnyObjectByType<ToolSystem>(
                FindObjectsInactive.Include);
        GameObject prefab = tools != null ? tools.poof : null;
        if (prefab == null) { Debug.LogWarning("Boat accessory swap smoke prefab missing."); return; }
        // One world burst per collected bounds.
        foreach (Bounds bounds in bursts)
        {
            GameObject effect = UnityEngine.Object.Instantiate(prefab, bounds.center,
                                                               Quaternion.identity);
            effect.name = "Boat docking accessory poof";
            float lifetime = ConfigureSmoke(effect, bounds);
            foreach (ParticleSystem system in effect.GetComponentsInChildren<ParticleSystem>(true))
                if (system.gameObject.activeInHierarchy) system.Play(false);
            UnityEngine.Object.Destroy(effect, lifetime);
        }
        CardenSfx.PlayPlacementPoof(soundPosition);
    }
}
