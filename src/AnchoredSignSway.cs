using UnityEngine;

/// <summary>
/// Local-space pendulum for signs/hanging decorations. Keeps authored hook position while pivoting
/// from an anchor in the object's own coordinate frame.
/// </summary>
[ExecuteAlways]
[DisallowMultipleComponent]
public sealed class AnchoredSignSway : MonoBehaviour
{
    public Vector3 localAnchor;
    public Vector3 localAxis = Vector3.forward;
    [Range(0f, 4f)] public float angle = 1.1f;
    [Min(2f)] public float period = 9f;

    public AudioSource creakSource;

    private float previousVelocity;
    private float nextCreakTime;
    private bool hasPreviousVelocity;

    [SerializeField, HideInInspector] private Vector3 restPosition;
    [SerializeField, HideInInspector] private Quaternion restRotation;
    [SerializeField, HideInInspector] private bool initialized;

    private bool hasAppliedPose;
    private float appliedTheta;
    private Vector3 appliedPosition;
    private Quaternion appliedRotation;

    private void OnEnable()
    {
        // Clearing the previous velocity stops a stale sign from the last enable from firing a
        // creak on the first frame.
        hasPreviousVelocity = false;
        nextCreakTime = 0f;
        hasAppliedPose = false;
        // The rest pose is serialized, so it is captured here only once; moving the sign in the
        // editor rebases it in LateUpdate. Re-enabling the component or
        // reloading the object keeps the authored pose instead of a mid-swing one.
        if (initialized) return;
        restPosition = transform.localPosition;
        restRotation = transform.localRotation;
        initialized = true;
    }

    private void LateUpdate()
    {
        // Wrapping time at 10000 s keeps the float small enough for a smooth phase in long
        // sessions. Period is clamped to at least 2 s, so the phase rate is at most π per second.
        float phase = (float)(Time.timeAsDouble % 10000d) * (Mathf.PI * 2f / Mathf.Max(2f, period));
        // Two sine terms, 80% at the base period and 20% at 0.47 times that rate, give an uneven
        // sway whose peak never exceeds angle degrees. With angle 1.1 the swing stays within about
        // ±1.1°.
        float theta = angle * (Mathf.Sin(phase) * 0.8f + Mathf.Sin(phase * 0.47f) * 0.2f);
        // The anchor is given in unscaled local units, so it is scaled to match how the rotation
        // moves the scaled geometry.
        Vector3 scaledAnchor = Vector3.Scale(localAnchor, transform.localScale);
        if (!Application.isPlaying && hasAppliedPose
            && (transform.localPosition != appliedPosition || transform.localRotation != appliedRotation))
        {
            // The sign was moved in the editor: take the new placement as the rest pose.
            restRotation = transform.localRotation * Quaternion.Inverse(Quaternion.AngleAxis(appliedTheta, localAxis.normalized));
            restPosition = transform.localPosition + transform.localRotation * scaledAnchor - restRotation * scaledAnchor;
        }
        Vector3 targetAnchor = restPosition + restRotation * scaledAnchor;
        Quaternion rotation = restRotation * Quaternion.AngleAxis(theta, localAxis.normalized);
        // Keep this on local values.
        transform.localRotation = rotation;
        // Moves the object so the anchor point stays fixed while it rotates. At theta 0 this
        // returns exactly restPosition.
        transform.localPosition = targetAnchor - rotation * scaledAnchor;
        appliedPosition = transform.localPosition;
        appliedRotation = transform.localRotation;
        appliedTheta = theta;
        hasAppliedPose = true;

        // The creak check runs only in play mode and while unpaused. In edit mode ExecuteAlways
        // still animates the pose but stays silent.
        if (Application.isPlaying && Time.timeScale > 0f)
        {
            // Derivative of the two-term pendulum profile. Play threshold constrains the creak to direction reversals.
            float angularVelocity = angle * (0.8f * Mathf.Cos(phase) + (0.2f * 0.47f) * Mathf.Cos(phase * 0.47f));
            // Very small swings (angle 0.05 or less) stay silent. A missing source or clip, or one
            // that is still playing, skips the creak without error.
            if (hasPreviousVelocity && previousVelocity * angularVelocity < 0f && angle > 0.05f
                && Time.time >= nextCreakTime && creakSource != null && creakSource.clip != null && !creakSource.isPlaying)
            {
                creakSource.Play();
                // The next creak waits at least 80% of a period, or the clip's length at its
                // current pitch if that is longer. For example, period 9 gives a gap of at least
                // 7.2 s.
                nextCreakTime = Time.time + Mathf.Max(period * 0.8f, creakSource.clip.length / creakSource.pitch);
            }
            previousVelocity = angularVelocity;
            hasPreviousVelocity = true;
        }
    }

    private void OnDisable()
    {
        if (creakSource != null) creakSource.Stop();
        // Restores the authored pose so a disabled sign is not left tilted mid-swing.
        if (!initialized) return; // No stored rest pose: keep the authored placement untouched.
        transform.localPosition = restPosition;
        transform.localRotation = restRotation;
    }
}
