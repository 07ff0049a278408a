/*
 * Makes the solid fence colliders under a root at least MinimumWorldHeight tall in world space, so
 * they cannot be jumped over. Colliders that belong to a gate are left alone. Apply runs on Awake
 * and is also called on freshly placed repaired fences.
 */
using UnityEngine;

[DisallowMultipleComponent]
public sealed class FenceJumpBarrier : MonoBehaviour
{
    public const float MinimumWorldHeight = 8f;

    private void Awake() { Apply(gameObject); }

    public static bool IsFenceSection(BoxCollider box)
    {
        if (box == null || box.isTrigger) return false;
        // Walks from the box up to the scene root. Any ancestor with a GateInteract, or with
        // "gate" in its name in any letter case, excludes the box.
        for (Transform t = box.transform; t != null; t = t.parent)
            if (t.GetComponent<GateInteract>() != null ||
                t.name.IndexOf("gate", System.StringComparison.OrdinalIgnoreCase) >= 0)
                return false;
        string name = box.name;
        return name.StartsWith("Fence Regular") || name.StartsWith("BrokenFence") ||
               name.StartsWith("Fence-Broken") || name.StartsWith("Fence Wood Continue") ||
               name.StartsWith("WoodFence") || name.StartsWith("FenceExtend") ||
               name.StartsWith("Fence-Flat-Straight");
    }

    public static void Apply(GameObject root)
    {
        foreach (BoxCollider box in root.GetComponentsInChildren<BoxCollider>(true))
        {
            if (!IsFenceSection(box)) continue;
            float yScale = box.transform.TransformVector(Vector3.up).magnitude;
            // A near-zero vertical scale is skipped to avoid dividing by it.
            if (yScale < 0.001f) continue;
            Vector3 size = box.size;
            // Worked example: local height 2 with a world y-scale of 2 gives max(2, 8/2) = 4 local
            // units, which is 8 world units. A taller box keeps its own height.
            float desiredHeight = Mathf.Max(size.y, MinimumWorldHeight / yScale);
            Vector3 center = box.center;
            // The centre moves up by half the added height, here (4 - 2) * 0.5 = 1, so the bottom
            // of the box stays where it was.
            center.y += (desiredHeight - size.y) * 0.5f;
            size.y = desiredHeight;
            box.center = center; box.size = size;
        }
    }
}
