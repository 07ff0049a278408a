using UnityEngine;

public class UseHammerTool : MonoBehaviour
{
    public Animator animator;

    // Marks that the current swing should damage the fence.
    private bool impactPending;

    private void Awake()
    {
        animator = GetComponentInChildren<Animator>(true);
    }

    public void BeginSwing()
    {
        impactPending = false;
    }

    public void MarkImpact()
    {
        impactPending = true;
    }

    /// <summary>
    /// Reports each MarkImpact once, then clears it, so one swing damages at most once.
    /// </summary>
    public bool ConsumeImpact()
    {
        bool value = impactPending;
        impactPending = false;
        return value;
    }

    // Aligns the tool to the fence relative to the camera's facing.
    public void AlignToFence(GameObject fence, Transform cameraView)
    {
        if (fence == null || cameraView == null) return;

        // Get the fence's renderers for a stable center point.
        Renderer[] renderers = fence.GetComponentsInChildren<Renderer>();
        if (renderers == null || renderers.Length == 0) return;

        // The first kept renderer replaces this seed box, so the fence pivot itself never ends up
        // inside the bounds.
        Bounds centerBounds = new Bounds(fence.transform.position, Vector3.zero);
        bool first = false;
        foreach (Renderer r in renderers)
        {
            // Disabled renderers, particles, anything under the camera (such as held tools) and
            // outline meshes are skipped, so the center follows the visible fence body.
            if (!r.enabled) continue;
            if (r is ParticleSystemRenderer) continue;
            if (r.transform.IsChildOf(cameraView)) continue;
            if (r.name.IndexOf("outline", System.StringComparison.OrdinalIgnoreCase) >= 0) continue;
            if (!first)
            {
                centerBounds = r.bounds;
                first = true;
            }
            else
            {
                centerBounds.Encapsulate(r.bounds);
            }
        }

        // If no renderer qualified, the tool is left untouched.
        if (!first) return;

        // Normalize scale then restore the full-hand size.
        transform.localScale = Vector3.one;
        // With local scale at one, lossyScale is the parent's world scale. Dividing 16 by it gives
        // a world scale of 16, e.g. a parent at 2 gives a local scale of 8. The 0.001 floor avoids
        // dividing by zero.
        Vector3 scale = transform.lossyScale;
        transform.localScale = new Vector3(16f / Mathf.Max(0.001f, Mathf.Abs(scale.x)), 16f / Mathf.Max(0.001f, Mathf.Abs(scale.y)), 16f / Mathf.Max(0.001f, Mathf.Abs(scale.z)));

        // Camera-space offsets, then map them into the tool's local space.
        Quaternion cameraUpright = Quaternion.Euler(0f, cameraView.eulerAngles.y, 0f);
        Quaternion targetRotation = cameraUpright * Quaternion.Euler(0f, -30f, -18f);
        Vector3 cameraSpaceOffset = cameraUpright * new Vector3(0f, 0f, -0.12f);
        // The hand offset is multiplied by 16 to match the world scale set above.
        Vector3 handSpaceOffset = Quaternion.Euler(14f, 0f, 0f) * new Vector3(0f, 0.02f, 0.2f) * 16f;
        // Subtracting the rotated hand offset puts the hand point on the fence center, pulled 0.12
        // back along the camera's flat facing.
        Vector3 targetWorldPosition = centerBounds.center + cameraSpaceOffset - targetRotation * handSpaceOffset;

        // Apply the final tool transform.
        transform.SetPositionAndRotation(targetWorldPosition, targetRotation);
    }
}
