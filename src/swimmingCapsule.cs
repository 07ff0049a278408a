/*
 * Called every frame with the swim state. On entering a swim it saves the controller's standing
 * height and centre once, then holds the height at swimHeight, clamped between the capsule's
 * diameter and that saved height. After swimming it grows the height back, at most the full height
 * per quarter second, raising the body by half of each step. It finishes once the saved height is
 * reached.
 */
using UnityEngine;

/// <summary>
/// Shortens the player's grounded capsule while swimming and restores it only
/// when the expanded standing capsule has enough overhead clearance. The height
/// never goes above the standing height.
/// </summary>
public sealed class SwimmingCapsule
{
    /// <summary>
    /// Fixed buffer for the overlap query; a full buffer is treated as blocked.
    /// </summary>
    readonly Collider[] clearance = new Collider[16];
    float originalHeight;
    Vector3 originalCenter;
    public bool Active { get; private set; }

    public void Update(CharacterController controller, bool swimming,
        float swimHeight, float deltaTime)
    {
        if (controller == null || !controller.enabled) return;

        if (swimming)
        {
            if (!Active)
            {
                originalHeight = controller.height;
                originalCenter = controller.center;
                Active = true;
            }
            // The centre stays at the saved value, so the shorter capsule shrinks toward it from
            // both ends.
            controller.height = Mathf.Clamp(swimHeight, controller.radius * 2f, originalHeight);
            controller.center = originalCenter;
            return;
        }

        if (!Active || deltaTime <= 0f) return;

        var tf = controller.transform;
        // Growth per frame is capped at the full height per 0.25 s; for example, a height of 2 at
        // 60 fps gives about 0.133 per frame.
        float step = Mathf.Min(originalHeight - controller.height, originalHeight * deltaTime / 0.25f);
        if (step > 0f)
        {
            float scale = Mathf.Max(0.001f, Mathf.Abs(tf.lossyScale.y));
            // Use the actual expanded capsule bounds.
            var originalBounds = controller.bounds;
            float radius = Mathf.Min(originalBounds.extents.x, originalBounds.extents.z);
            float skin = Mathf.Max(0.01f, controller.skinWidth * scale);
            // Probes the capsule as it would be after growing, with the centre moved up by half
            // the growth and converted to world units through the Y scale.
            var target = originalBounds.center + Vector3.up * (step * scale * 0.5f);
            float cylinder = Mathf.Max(0f, originalBounds.extents.y + step * scale * 0.5f - radius);
            var p0 = target + Vector3.up * cylinder;
            var p1 = target - Vector3.up * cylinder;
            int count = Physics.OverlapCapsuleNonAlloc(p0, p1,
                Mathf.Max(0.01f, radius - skin), clearance,
                Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            if (count == clearance.Length)
                return; // too many overlaps to prove this permitted placement
            for (int i = 0; i < count; i++)
                if (clearance[i] != controller && !clearance[i].transform.IsChildOf(tf))
                    return; // no headroom; remain swimming-height under the obstruction

            float before = tf.position.y;
            controller.Move(Vector3.up * (step * scale * 0.5f));
            float actualRaise = Mathf.Max(0f, tf.position.y - before);
            // Height grows only by what the move actually achieved, converted back to local units,
            // so a blocked move does not grow the capsule into a ceiling.
            controller.height += Mathf.Min(step, actualRaise * 2f / scale);
        }
        // Within 0.001 of the target, it snaps to the exact saved values and ends the state.
        if (Mathf.Abs(controller.height - originalHeight) < 0.001f)
        {
            controller.height = originalHeight;
            controller.center = originalCenter;
            Active = false;
        }
    }
}
