/*
 * Fits a repaired fence object onto the spot of the broken one it replaces. Both objects' renderer
 * bounds are measured in each root's own local space. The repaired fence is scaled uniformly to
 * match the broken fence's width, then moved so the bottom-centre points coincide. Its colliders
 * are then raised by FenceJumpBarrier.
 */
using Unity.Cinemachine;
using UnityEngine;

public static class FenceRepairReplacement
{
    public static void Fit(GameObject broken, GameObject repaired)
    {
        if (!TryGetBounds(broken, out Bounds oldBounds) || !TryGetBounds(repaired, out Bounds newBounds)) return;
        // A width or height under 0.01 on either object stops the fit, which also prevents
        // dividing by a tiny width.
        if (oldBounds.size.x < 0.01f || oldBounds.size.y < 0.01f || newBounds.size.x < 0.01f || newBounds.size.y < 0.01f) return;
        // Example: an old width of 2 and a new width of 4 halve the scale. Only the x widths are
        // compared, and height follows in proportion.
        Vector3 scale = repaired.transform.localScale; scale *= oldBounds.size.x / newBounds.size.x; repaired.transform.localScale = scale;
        Vector3 oldLocalFoot = new Vector3(oldBounds.center.x, oldBounds.min.y, oldBounds.center.z);
        Vector3 newLocalFoot = new Vector3(newBounds.center.x, newBounds.min.y, newBounds.center.z);
        // The bounds are in root-local space, so TransformPoint after the rescale gives the new
        // foot's real world position. The shift lines that foot up with the old one.
        repaired.transform.position += broken.transform.TransformPoint(oldLocalFoot) - repaired.transform.TransformPoint(newLocalFoot);
        FenceJumpBarrier.Apply(repaired);
    }

    private static bool TryGetBounds(GameObject root, out Bounds bounds)
    {
        bounds = default(Bounds); bool found = false;
        // Inactive children are included, but disabled renderers, particles, UI under a Canvas,
        // outline objects and anything under a Cinemachine camera are skipped.
        foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
        {
            if (!renderer.enabled || renderer is ParticleSystemRenderer || renderer.GetComponentInParent<Canvas>() != null ||
                renderer.name.IndexOf("outline", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                renderer.GetComponentInParent<CinemachineCamera>() != null) continue;
            Bounds local;
            SpriteRenderer sprite = renderer as SpriteRenderer;
            MeshFilter mesh = renderer.GetComponent<MeshFilter>();
            // Only sprites and meshes give local bounds. Other renderer types are skipped.
            if (sprite != null && sprite.sprite != null) local = sprite.sprite.bounds;
            else if (mesh != null && mesh.sharedMesh != null) local = mesh.sharedMesh.bounds;
            else continue;
            for (int corner = 0; corner < 8; corner++)
            {
                // Bits 0, 1 and 2 of the corner index choose the x, y and z signs. For example,
                // corner 5 (binary 101) is (+, -, +).
                Vector3 sign = new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1);
                Vector3 local3 = local.center + Vector3.Scale(local.extents, sign);
                Vector3 world = renderer.transform.TransformPoint(local3);
                // Each corner is converted into the root's local space, so the result does not
                // depend on the root's own scale.
                Vector3 sceneRoot = root.transform.InverseTransformPoint(world);
                if (!found) { bounds = new Bounds(sceneRoot, Vector3.zero); found = true; } else bounds.Encapsulate(sceneRoot);
            }
        }
        return found;
    }
}
