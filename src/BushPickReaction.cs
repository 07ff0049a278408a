/*
 * Plays a wiggle, leaf burst and rustle sound on a bush when it is picked. The visual to shake is
 * either supplied or found under the bush. Wiggle adds a TreeChopHitShake the first time it is
 * needed and pushes the visual away from the player.
 */
using UnityEngine;

/// <summary>
/// Visual and audio reaction when berries are picked from a bush.
/// </summary>
public static class BushPickReaction
{
    public static void Play(GameObject bush, Transform visual = null)
    {
        if (bush == null || !bush.activeInHierarchy) return;
        visual = ResolveVisual(bush, visual);
        Wiggle(bush, visual);
        TreeHitLeaves.Emit(bush, true, visual);
        CardenSfx.PlayGroup("BushPickRustle", bush.transform.position, 1f, 1f);
    }

    /// <summary>Cosmetic shrub wiggle only; useful before a normal pick-up.</summary>
    public static void Wiggle(GameObject bush, Transform visual = null)
    {
        if (bush == null || !bush.activeInHierarchy) return;
        visual = ResolveVisual(bush, visual);
        if (visual == null) return;
        TreeChopHitShake shake = bush.GetComponent<TreeChopHitShake>();
        // The shake component is added the first time it is needed and reused afterwards.
        if (shake == null) shake = bush.AddComponent<TreeChopHitShake>();
        // Pushes the visual away from the player, or along the bush's forward direction when there
        // is no player.
        Vector3 away = playerMovement.Instance != null
            ? bush.transform.position - playerMovement.Instance.transform.position
            : bush.transform.forward;
        shake.Hit(away, visual);
    }

    static Transform ResolveVisual(GameObject bush, Transform visual)
    {
        if (visual != null) return visual;
        // Prefers a child named Model, but only when it holds a mesh renderer.
        Transform model = bush.transform.Find("Model");
        if (model != null && model.GetComponentInChildren<MeshRenderer>() != null) return model;

        MeshRenderer renderer = bush.GetComponentInChildren<MeshRenderer>();
        if (renderer == null) return null;
        model = renderer.transform;
        while (model != bush.transform && model.parent != null && model.parent != bush.transform) model = model.parent;
        // A renderer on the bush root itself gives null, so the root object is never shaken.
        return model != bush.transform ? model : null;
    }
}
