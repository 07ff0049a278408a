using UnityEngine;
using UnityEngine.AI;

// A rewarded NPC plays a brief spinning jump with raised arms and squinting
// eyes, and a star and confetti burst at the midpoint. It drives the rig's
// visual root directly with the animator disabled. A second Play while one
// is running is ignored; Cancel (also OnDisable) restores every transform.
[DisallowMultipleComponent]
public sealed class NPCCelebration : MonoBehaviour
{
    /// <summary>
    /// Min only limits inspector edits; EffectiveDuration enforces the same 0.75 floor in code.
    /// </summary>
    [SerializeField, Min(0.75f)] private float duration = 0.75f;
    [SerializeField, Min(0f)] private float jumpHeight = 0.55f;
    [SerializeField] private Animator animator;
    [SerializeField] private Transform visualRoot;
    [SerializeField] private Transform backArm;
    [SerializeField] private Transform frontArm;
    [SerializeField] private Transform leftEye;
    [SerializeField] private Transform rightEye;

    private float elapsed;
    private Vector3 rootPosition, leftEyeScale, rightEyeScale, jumpOffset;
    private Quaternion rootRotation, backRotation, frontRotation, backRaised, frontRaised;
    private bool animatorEnabled;
    private NavMeshAgent agent;
    private float agentSpeed, agentAngularSpeed;
    private bool heldNavigation;
    private bool effectsEmitted;
    private NPCCelebrationBurst activeBurst;
    private float EffectiveDuration => Mathf.Max(0.75f, duration);
    public bool IsPlaying { get; private set; }

    public bool Play()
    {
        // Rejecting a second Play keeps the stored rest pose from being overwritten by a
        // mid-animation pose.
        if (!isActiveAndEnabled || IsPlaying || !BindRig()) return false;
        rootPosition = visualRoot.localPosition;
        rootRotation = visualRoot.localRotation;
        backRotation = backArm.localRotation;
        frontRotation = frontArm.localRotation;
        leftEyeScale = leftEye.localScale;
        rightEyeScale = rightEye.localScale;
        // Raised targets point up and slightly outward in opposite X directions, so the two arms
        // splay apart.
        backRaised = RaisedArm(backArm, "Arm-Back", new Vector3(0.3f, 1f, 0f));
        frontRaised = RaisedArm(frontArm, "Arm-Forward", new Vector3(-0.3f, 1f, 0f));
        // The jump is along the NPC's own up (the root's parent may be
        // rotated; root-local Y would jump off to the side).
        jumpOffset = visualRoot.parent != null
            ? visualRoot.parent.InverseTransformVector(transform.up * jumpHeight)
            : transform.up * jumpHeight;
        // Remembers whether the animator was on, so Finish restores its earlier state instead of
        // forcing it on.
        animatorEnabled = animator != null && animator.enabled;
        if (animator != null) animator.enabled = false;
        // Hold the nav agent still for the celebration; its speeds are
        // restored on Finish.
        agent = GetComponentInParent<NavMeshAgent>();
        // Speeds are captured and zeroed only for an agent that is active on a NavMesh; otherwise
        // Finish has nothing to restore.
        heldNavigation = agent != null && agent.enabled && agent.isOnNavMesh;
        if (heldNavigation)
        {
            agentSpeed = agent.speed;
            agentAngularSpeed = agent.angularSpeed;
            agent.speed = agent.angularSpeed = 0f;
            agent.velocity = Vector3.zero;
        }
        elapsed = 0f; IsPlaying = true; effectsEmitted = false;
        ApplyPose(0f);
        return true;
    }

    private bool BindRig()
    {
        // Inspector links win; missing ones are found by the rig's
        // hierarchy names.
        if (animator == null) animator = GetComponentInChildren<Animator>(true);
        if (visualRoot == null && animator != null) visualRoot = animator.transform;
        if (visualRoot == null || visualRoot == transform) return false;
        // These checks use "==", which treats a destroyed Unity object as missing, like the
        // checks below.
        if (backArm == null) backArm = visualRoot.Find("Arm Pivot-Back");
        if (frontArm == null) frontArm = visualRoot.Find("Arm Pivot-Forward");
        // The first occurrence of each eye name is kept.
        foreach (Transform t in visualRoot.GetComponentsInChildren<Transform>(true))
        {
            if (leftEye == null && t.name == "Eye 1") leftEye = t;
            if (rightEye == null && t.name == "Eye 2") rightEye = t;
        }
        return backArm != null && frontArm != null && leftEye != null && rightEye != null;
    }

    private static Quaternion RaisedArm(Transform pivot, string artworkName, Vector3 target)
    {
        // Without the artwork child the arm is assumed to hang straight down.
        var artwork = pivot.Find(artworkName);
        var direction = artwork != null ? artwork.localPosition : Vector3.down;
        // The rotation stays in the pivot's XY plane, so the arm swings within the sprite plane
        // rather than out of it.
        direction.z = 0f;
        if (direction.sqrMagnitude < 0.001f) direction = Vector3.down;
        return Quaternion.FromToRotation(direction, target);
    }

    private void LateUpdate()
    {
        // Time is frozen while paused or at zero time scale, so the pose holds rather than jumping
        // ahead on resume.
        if (!IsPlaying || CardenPauseMenu.IsPaused || Time.timeScale <= 0f || Time.deltaTime <= 0f) return;
        elapsed += Time.deltaTime;
        var progress = Mathf.Clamp01(elapsed / EffectiveDuration);
        if (!effectsEmitted && progress >= 0.5f) EmitCelebration();
        ApplyPose(progress);
        if (progress >= 1f) Finish(false);
    }

    private void EmitCelebration()
    {
        effectsEmitted = true;
        // The pose is set to the exact midpoint before the burst position is read, so a large
        // frame step cannot misplace it.
        ApplyPose(0.5f);
        // The burst appears at head height: the centre of a "BodyTop"
        // RectTransform child, or 0.8 units above the visual root.
        var body = visualRoot.Find("BodyTop") as RectTransform;
        var headPoint = body != null ? body.TransformPoint(body.rect.center) : visualRoot.position + transform.up * 0.8f;
        activeBurst = NPCCelebrationBurst.Play(headPoint);
    }

    private void ApplyPose(float progress)
    {
        // Ramps in over the first 16% and out over the last 18%, reaching 0 at both ends; for
        // example, at progress 0.08 the input is 0.5.
        var easeIn = Mathf.SmoothStep(0f, 1f, Mathf.Min(progress / 0.16f, (1f - progress) / 0.18f));
        // Airborne runs 0..1 from progress 0.18 to 0.82; arc 4a(1-a) peaks at 1 when a = 0.5,
        // which is progress 0.5, the burst moment.
        var airborne = Mathf.Clamp01((progress - 0.18f) / 0.64f);
        var arc = 4f * airborne * (1f - airborne);
        visualRoot.localPosition = rootPosition + jumpOffset * arc;
        visualRoot.localRotation = rootRotation * Quaternion.Euler(0f, 360f * Mathf.SmoothStep(0f, 1f, airborne), 0f);
        // Both arms rise for the whole celebration, as rotations from the
        // stored pose.
        backArm.localRotation = Quaternion.Slerp(backRotation, backRaised, easeIn);
        frontArm.localRotation = Quaternion.Slerp(frontRotation, frontRaised, easeIn);
        // The eyes squint by flattening their vertical scale.
        var squint = Mathf.Lerp(1f, 0.06f, easeIn);
        leftEye.localScale = Vector3.Scale(leftEyeScale, new Vector3(1f, squint, 1f));
        rightEye.localScale = Vector3.Scale(rightEyeScale, new Vector3(1f, squint, 1f));
    }

    public void Cancel() { Finish(true); }
    // Only a cancel destroys a still-running burst; on normal completion the
    // burst is released and removes itself when its lifetime ends.
    private void Finish(bool destroyBurst)
    {
        // Runs before the IsPlaying check so that a cancel after completion still clears any burst
        // still being tracked.
        if (destroyBurst && activeBurst != null) Destroy(activeBurst.gameObject);
        activeBurst = null;
        if (!IsPlaying) return;
        IsPlaying = false;
        if (visualRoot != null) { visualRoot.localPosition = rootPosition; visualRoot.localRotation = rootRotation; }
        if (backArm != null) backArm.localRotation = backRotation;
        if (frontArm != null) frontArm.localRotation = frontRotation;
        if (leftEye != null) leftEye.localScale = leftEyeScale;
        if (rightEye != null) rightEye.localScale = rightEyeScale;
        if (animator != null) animator.enabled = animatorEnabled;
        // Only restore speeds that are still held at zero, so speeds set by
        // something else in the meantime are kept.
        if (heldNavigation && agent != null)
        {
            // Only speeds still at zero are restored, so a speed set by something else during the
            // celebration is kept.
            if (agent.speed == 0f) agent.speed = agentSpeed;
            if (agent.angularSpeed == 0f) agent.angularSpeed = agentAngularSpeed;
        }
        heldNavigation = false;
    }

    private void OnDisable() => Cancel();
}
