/*
 * Places a tree's chopping camera and axe anchor around a contact point on the trunk, and pulls
 * downward dash decals under the tree into range of that point. ContactPoint moves the serialized
 * local point into world space and clamps its height onto the tallest bark renderer. Apply uses
 * that point for both the decals and the rig, and runs from Awake and from Configure.
 */
using Unity.Cinemachine;
using UnityEngine;

[DisallowMultipleComponent]
public sealed class TreeChopPresentation : MonoBehaviour
{
    static readonly Vector3 CameraToAxe = new Vector3(-0.6f, -9.21f, 14.4f);
    const float AxeScale = 5.83f;
    [SerializeField] CinemachineCamera choppingCamera; [SerializeField] Transform axeAnchor; [SerializeField] Vector3 localContactPoint;
    public Vector3 ContactPoint
    {
        get
        {
            var contact = transform.TransformPoint(localContactPoint);
            var model = transform.Find("Model");
            if (model == null) return contact;
            MeshRenderer best = null;
            foreach (var renderer in model.GetComponentsInChildren<MeshRenderer>(true))
                if (System.Array.Exists(renderer.sharedMaterials, material => material != null && material.shader.name.Contains("Bark")) && (best == null || renderer.bounds.size.y > best.bounds.size.y)) best = renderer;
            if (best != null)
            {
                var bounds = best.bounds;
                // Inset is the smaller of a quarter of the height and half the wider horizontal
                // extent; for example, height 4 with extents 0.3 and 0.4 gives 0.2, so y stays at
                // least 0.2 from the bottom and the top.
                float inset = Mathf.Min(bounds.size.y * 0.25f, Mathf.Max(bounds.extents.x, bounds.extents.z) * 0.5f);
                contact.y = Mathf.Clamp(contact.y, bounds.min.y + inset, bounds.max.y - inset);
            }
            return contact;
        }
    }
    public void Configure(CinemachineCamera camera, Transform anchor, Vector3 contactPoint) { choppingCamera = camera; axeAnchor = anchor; localContactPoint = contactPoint; Apply(); }
    /// <summary>
    /// Returns true only when both references are set.
    /// </summary>
    public bool TryGetChopRig(out GameObject camera, out GameObject anchor) { camera = choppingCamera != null ? choppingCamera.gameObject : null; anchor = axeAnchor != null ? axeAnchor.gameObject : null; return camera != null && anchor != null; }
    void Awake() { AnchoredTreeWind.EnsureTree(gameObject); if (choppingCamera != null && choppingCamera.GetComponent<TreeChopCameraBlendGuard>() == null) choppingCamera.gameObject.AddComponent<TreeChopCameraBlendGuard>(); Apply(); }
    public void Apply()
    {
        var contact = ContactPoint; ConfigureGroundOutlines(contact);
        // Ground outlines are adjusted even when the rig is incomplete.
        if (choppingCamera == null || axeAnchor == null) return;
        var look = Quaternion.Euler(19.27f, transform.eulerAngles.y, 0f);
        // The camera is pitched 19.27 degrees along the tree's yaw and placed so the contact sits
        // at CameraToAxe in its rotated frame.
        choppingCamera.transform.SetPositionAndRotation(contact - look * CameraToAxe, look);
        var lens = choppingCamera.Lens; lens.FieldOfView = 67.2f; choppingCamera.Lens = lens;
        axeAnchor.SetPositionAndRotation(contact, look * Quaternion.Euler(-12.8f, 0f, 1.35f));
        // Local scale is reset first so lossyScale gives only the parent's effect; dividing
        // AxeScale by it brings the world scale near 5.83, and 0.001 guards against zero.
        axeAnchor.localScale = Vector3.one;
        var l = axeAnchor.lossyScale;
        axeAnchor.localScale = new Vector3(AxeScale / Mathf.Max(Mathf.Abs(l.x), .001f), AxeScale / Mathf.Max(Mathf.Abs(l.y), .001f), AxeScale / Mathf.Max(Mathf.Abs(l.z), .001f));
    }
    void ConfigureGroundOutlines(Vector3 contact)
    {
        foreach (var projector in GetComponentsInChildren<UnityEngine.Rendering.Universal.DecalProjector>(true))
        {
            // Only projectors named Decal-Dash that point almost straight down are changed.
            if (projector.name != "Decal-Dash" || projector.transform.forward.y > -.99f) continue;
            float scale = projector.scaleMode == UnityEngine.Rendering.Universal.DecalScaleMode.InheritFromHierarchy ? Mathf.Max(.001f, Mathf.Abs(projector.transform.lossyScale.z)) : 1f;
            float minY = Mathf.Min(projector.transform.position.y, contact.y - .4f);
            Vector3 position = projector.transform.position; position.y = minY; projector.transform.position = position;
            // The projector sits at most 0.4 below the contact. Its depth, in its own scale, is
            // capped to reach 0.75 below the tree's origin, with a minimum of 0.1, and the pivot
            // at half depth starts the box at the projector.
            Vector3 size = projector.size; size.z = Mathf.Min(size.z, Mathf.Max(.1f, minY - transform.position.y + .75f) / scale); projector.size = size;
            Vector3 pivot = projector.pivot; pivot.z = size.z * .5f; projector.pivot = pivot;
            TerrainDashProjection.Configure(projector);
        }
    }
}
