using UnityEngine;

/// <summary>
/// Plants can be nudged repeatedly. The permanent Alert renderer on foliage is hidden.
/// </summary>
[DisallowMultipleComponent]
public sealed class FoliageBubbleVisibility : MonoBehaviour
{
    /// <summary>
    /// Exact, case-sensitive tag match; an object with any other tag is not foliage.
    /// </summary>
    public static bool IsFoliage(GameObject target)
    {
        string t = target.tag;
        return t == "Tree-Interactive" || t == "DeadTree-Interactive" || t == "Bamboo-Interactive" ||
               t == "Grass-Interactive" || t == "Mushroom-Interactive" || t == "Bush-Interactive" ||
               t == "Editor-Bush" || t == "DeadFoliage-Interactive";
    }

    /// <summary>Hides the always-visible Alert renderer on any foliage object.</summary>
    public static void Hide(GameObject target)
    {
        // Non-foliage objects keep their Alert renderer.
        if (!IsFoliage(target)) return;
        foreach (SpriteRenderer sprite in target.GetComponentsInChildren<SpriteRenderer>(true))
            if (sprite.name == "Alert") sprite.enabled = false;
    }

    /// <summary>
    /// Runs on every enable, so a reactivated plant hides its Alert again.
    /// </summary>
    void OnEnable() { Hide(gameObject); }
}
