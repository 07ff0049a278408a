using UnityEngine;

/// <summary>
/// Closed-form strike response shared by every collectible trunk. Each hit
/// carries its own direction and visual, and the wobble settles back to rest
/// once the shot ends.
/// </summary>
public sealed class TreeChopHitShake : MonoBehaviour
{
    private const float Duration = 0.5f;

    private Transform model;
    private Vector3 restPosition;
    private Quaternion restRotation;
    private Vector3 localPivot;
    private Vector3 localAxis;
    private float elapsed;
    private bool shaking;

    public void Hit(Vector3 direction, Transform visualOverride = null)
    {
        // Snaps any wobble still playing back to rest first, so the rest pose is never captured
        // mid-shake.
        Restore();
        if (visualOverride != null) model = visualOverride;
        if (model == null) model = transform.Find("Model");
        if (model == null) return;

        restPosition = model.localPosition;
        restRotation = model.localRotation;

        // Rotate a rooted stump about its ground contact. For a floating
        // tree, use the lowest visual point rather than the root
        // origin, which may be far above the grass.
        Vector3 pivotWorld = transform.position;
        var visuals = model.GetComponentsInChildren<MeshRenderer>();
        if (visuals.Length > 0)
        {
            // Pivot is the bottom of the renderer that reaches lowest.
            Bounds visualBounds = visuals[0].bounds;
            foreach (var visual in visuals)
                if (visual.bounds.min.y < visualBounds.min.y) visualBounds = visual.bounds;
            pivotWorld = new Vector3(
                visualBounds.center.x,
                visualBounds.min.y,
                visualBounds.center.z);
        }
        localPivot = transform.InverseTransformPoint(pivotWorld);

        direction.y = 0f;
        // A vertical or zero direction falls back to the tree's forward direction.
        if (direction.sqrMagnitude < 0.001f) direction = transform.forward;
        // Tilt axis lies flat and at a right angle to the hit, so the top leans away from the
        // strike.
        localAxis = transform.InverseTransformDirection(
            Vector3.Cross(Vector3.up, direction.normalized)).normalized;

        elapsed = 0f;
        shaking = true;
        enabled = true;
    }

    /// <summary>
    /// Two and a half oscillations of at most 2.2 degrees, dying off quadratically to 0 at 0.5 s.
    /// </summary>
    public static float RecoilAngle(float time)
    {
        float progress = Mathf.Clamp01(time / Duration);
        return Mathf.Sin(progress * Mathf.PI * 5f) * (1f - progress) * (1f - progress) * 2.2f;
    }

    private void LateUpdate()
    {
        if (!shaking || model == null) return;
        elapsed += Time.deltaTime;
        if (elapsed >= Duration)
        {
            Restore();
            enabled = false;
            return;
        }

        Quaternion delta = Quaternion.AngleAxis(RecoilAngle(elapsed), localAxis);
        // Rotates the model about the pivot rather than its own origin.
        model.localPosition = localPivot + delta * (restPosition - localPivot);
        model.localRotation = delta * restRotation;
    }

    private void Restore()
    {
        if (shaking && model != null)
        {
            model.localPosition = restPosition;
            model.localRotation = restRotation;
        }
        shaking = false;
    }

    private void OnDisable() => Restore();
}
