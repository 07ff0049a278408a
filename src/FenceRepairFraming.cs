/*
 * Places a Cinemachine camera so it frames a fence. It merges the world bounds of the fence's
 * visible renderers, leaving out particles, outlines and anything under the camera itself. It then
 * looks down 12 degrees along the fence's yaw and backs off far enough for the bounds to fit on
 * screen. The method returns without changes if there is no fence, no camera component, or no
 * renderer that qualifies.
 */
using Unity.Cinemachine;
using UnityEngine;

public static class FenceRepairFraming
{
    public static void Apply(GameObject fence, GameObject cameraObject)
    {
        if (fence == null || cameraObject == null) return;
        CinemachineCamera virtualCamera = cameraObject.GetComponent<CinemachineCamera>();
        if (virtualCamera == null) return;
        Bounds bounds = new Bounds(fence.transform.position, Vector3.zero);
        bool found = false;
        foreach (Renderer renderer in fence.GetComponentsInChildren<Renderer>())
            if (renderer.enabled && !(renderer is ParticleSystemRenderer) &&
                !renderer.transform.IsChildOf(virtualCamera.transform) &&
                renderer.name.IndexOf("outline", System.StringComparison.OrdinalIgnoreCase) < 0)
            {
                if (!found) { bounds = renderer.bounds; found = true; } else bounds.Encapsulate(renderer.bounds);
            }
        if (!found) return;
        Quaternion rotation = Quaternion.Euler(12f, fence.transform.eulerAngles.y, 0f);
        Vector3 cameraRight = rotation * Vector3.right, cameraUp = rotation * Vector3.up, cameraForward = rotation * Vector3.forward;
        Vector3 e = bounds.extents;
        // Each extent is the half-size of the axis-aligned box measured along one camera axis: the
        // sum of the absolute axis components times the box extents.
        float widthExtent = Mathf.Abs(cameraRight.x) * e.x + Mathf.Abs(cameraRight.y) * e.y + Mathf.Abs(cameraRight.z) * e.z;
        float heightExtent = Mathf.Abs(cameraUp.x) * e.x + Mathf.Abs(cameraUp.y) * e.y + Mathf.Abs(cameraUp.z) * e.z;
        float depthExtent = Mathf.Abs(cameraForward.x) * e.x + Mathf.Abs(cameraForward.y) * e.y + Mathf.Abs(cameraForward.z) * e.z;
        var lens = virtualCamera.Lens; lens.FieldOfView = 67.2f; virtualCamera.Lens = lens;
        float aspect = Camera.main != null ? Camera.main.aspect : 16f / 9f;
        // With a 67.2 degree field of view, halfVertical is tan(33.6 degrees), about 0.664.
        float halfVertical = Mathf.Tan(lens.FieldOfView * Mathf.Deg2Rad * 0.5f);
        // The height fills at most 65% of the half-view and the width at most 70%, with the aspect
        // clamped to at least 0.5. Adding depthExtent measures from the box's near face. Example:
        // heightExtent 1 needs 1 / (0.664 * 0.65), about 2.3, so the floor of 4 applies.
        float distance = Mathf.Max(4f, Mathf.Max(heightExtent / (halfVertical * 0.65f),
            widthExtent / (halfVertical * Mathf.Max(0.5f, aspect) * 0.7f)) + depthExtent);
        // Follow and LookAt are cleared so no Cinemachine target steers the camera away from the
        // pose set below.
        virtualCamera.Follow = null; virtualCamera.LookAt = null;
        virtualCamera.transform.SetPositionAndRotation(bounds.center - cameraForward * distance, rotation);
    }
}
