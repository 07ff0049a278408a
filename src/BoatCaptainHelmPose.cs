/*
 * Poses a captain object at a boat's helm for as long as an instance lives, then puts everything
 * back. The constructor snapshots the captain's local transform, active flag, fishing rods, arm
 * bones and, in play mode, the animator's bool parameters, layer states and weights. It then moves
 * the captain to the wheel, hides the rods, forces an idle animation and aims one arm at the
 * wheel. ApplyArms can be called each frame with elapsed seconds to re-pin and re-aim the arms.
 * Dispose restores every snapshot.
 */
using System.Collections.Generic;
using UnityEngine;

public sealed class BoatCaptainHelmPose : System.IDisposable
{
    private readonly Transform captain; private readonly Animator animator; private readonly Vector3 position;
    private readonly Quaternion rotation; private readonly bool active; private readonly bool rootMotion;
    private readonly Transform wheelArm; private readonly Transform relaxedArm; private readonly Transform wheel;
    private readonly Renderer wheelRenderer;
    private readonly Quaternion wheelArmRotation; private readonly Quaternion relaxedArmRotation; private readonly Vector3 armDirection;
    /// <summary>
    /// Shoulder points are stored in torso space so ApplyArms can reattach the arm pivots after the
    /// animated torso moves.
    /// </summary>
    private readonly Transform torso; private readonly Vector3 wheelShoulder; private readonly Vector3 relaxedShoulder;
    private readonly Vector3 wheelArmPosition; private readonly Vector3 relaxedArmPosition; private readonly float torsoAngle;
    /// <summary>
    /// These snapshots are replayed by Dispose; states stays empty unless the animator branch of
    /// the constructor runs.
    /// </summary>
    private readonly Dictionary<int, bool> bools = new Dictionary<int, bool>(); private readonly Dictionary<GameObject, bool> rods = new Dictionary<GameObject, bool>();
    private readonly List<AnimatorStateInfo> states = new List<AnimatorStateInfo>(); private readonly List<float> weights = new List<float>();

    public BoatCaptainHelmPose(Transform captain, Animator animator, Transform boat)
    {
        // Bones are searched under the animator's transform when one is given, otherwise under the
        // captain itself.
        this.captain = captain; this.animator = animator; Transform armRoot = animator != null ? animator.transform : captain;
        wheelArm = armRoot.Find("Arm Pivot-Back"); relaxedArm = armRoot.Find("Arm Pivot-Forward"); torso = armRoot.Find("BodyTop");
        if (torso != null) torsoAngle = torso.localEulerAngles.z;
        wheel = boat.Find("Model/Body_28"); wheelRenderer = wheel != null ? wheel.GetComponent<Renderer>() : null;
        if (wheelArm != null)
        {
            wheelArmRotation = wheelArm.localRotation; wheelArmPosition = wheelArm.localPosition;
            if (torso != null) wheelShoulder = torso.InverseTransformPoint(wheelArm.position);
            Transform shoulderArm = wheelArm.Find("Arm-Back");
            // armDirection is the arm's rest direction and serves as the zero of the steering
            // angle; the fallback (37, -58) points at about -57.5 degrees.
            armDirection = shoulderArm != null ? shoulderArm.localPosition : new Vector3(37f, -58f, 0f);
        }
        if (relaxedArm != null)
        {
            relaxedArmRotation = relaxedArm.localRotation; relaxedArmPosition = relaxedArm.localPosition;
            if (torso != null) relaxedShoulder = torso.InverseTransformPoint(relaxedArm.position);
        }
        position = captain.localPosition; rotation = captain.localRotation; active = captain.gameObject.activeSelf; captain.gameObject.SetActive(true);
        captain.SetPositionAndRotation(boat.TransformPoint(HelmPosition(boat)), boat.rotation);
        foreach (Transform tool in captain.GetComponentsInChildren<Transform>(true)) if (tool.name == "FishingRod") { rods[tool.gameObject] = tool.gameObject.activeSelf; tool.gameObject.SetActive(false); }
        // The first fit runs before the early return so a pose is still produced outside play
        // mode, where the animator is left untouched.
        ApplyArms(0f); FitHandToWheel(boat);
        if (animator == null || !Application.isPlaying) return;
        // Root motion is switched off so the idle clip cannot drift the captain away from the
        // helm.
        rootMotion = animator.applyRootMotion; animator.applyRootMotion = false;
        foreach (AnimatorControllerParameter parameter in animator.parameters)
        {
            if (parameter.type != AnimatorControllerParameterType.Bool) continue;
            // Each bool is recorded before it is overwritten, so Dispose can restore even the ones
            // changed here.
            bools[parameter.nameHash] = animator.GetBool(parameter.nameHash);
            if (parameter.name == "Idle") animator.SetBool(parameter.nameHash, true);
            else if (parameter.name == "Fishing" || parameter.name == "Walking" || parameter.name == "Approachable") animator.SetBool(parameter.nameHash, false);
        }
        for (int i = 0; i < animator.layerCount; i++)
        {
            states.Add(animator.GetCurrentAnimatorStateInfo(i)); weights.Add(animator.GetLayerWeight(i));
            if (animator.GetLayerName(i) == "Fish" || animator.GetLayerName(i) == "Approach") animator.SetLayerWeight(i, 0f);
        }
        foreach (string state in new[] { "Base Layer.NPCSailer-Idle", "Base Layer.Idle" })
            if (animator.HasState(0, Animator.StringToHash(state))) { animator.Play(state, 0, 0f); break; }
        // Update(0) evaluates the idle pose immediately, so the second fit measures that pose
        // rather than the previous one.
        animator.Update(0f); ApplyArms(0f); FitHandToWheel(boat);
    }

    public void ApplyArms(float seconds)
    {
        if (torso != null)
        {
            if (wheelArm != null) wheelArm.position = torso.TransformPoint(wheelShoulder);
            if (relaxedArm != null) relaxedArm.position = torso.TransformPoint(relaxedShoulder);
        }
        if (wheelArm != null)
        {
            // Without a wheel renderer the arm aims at a point 240 units along its parent's x
            // axis.
            Vector3 target = wheelRenderer != null ? wheelRenderer.bounds.ClosestPoint(wheelArm.position) : wheelArm.parent.TransformPoint(wheelArm.localPosition + Vector3.right * 240f);
            Vector3 direction = wheelArm.parent.InverseTransformPoint(target) - wheelArm.localPosition;
            float current = Mathf.Atan2(armDirection.y, armDirection.x) * Mathf.Rad2Deg; float wanted = Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg;
            // The delta from rest to target is clamped to 20..85 degrees; with rest at -57.5 and a
            // target at 45 the delta is 102.5, clamped to 85.
            wheelArm.localRotation = Quaternion.Euler(0f, 0f, SafeSteeringAngle(Mathf.DeltaAngle(current, wanted)));
        }
        if (relaxedArm != null)
        {
            float torsoTilt = torso != null ? Mathf.DeltaAngle(torsoAngle, torso.localEulerAngles.z) : 0f;
            // The relaxed arm follows any torso tilt since construction and sways by plus or minus
            // 2 degrees, one cycle about every 4.8 seconds.
            relaxedArm.localRotation = Quaternion.Euler(0f, 0f, -23.72f + torsoTilt + Mathf.Sin(seconds * 1.3f) * 2f);
        }
    }
    public static float SafeSteeringAngle(float angle) { return Mathf.Clamp(angle, 20f, 85f); }
    private void FitHandToWheel(Transform boat)
    {
        SpriteRenderer hand = wheelArm != null ? wheelArm.Find("Arm-Back")?.GetComponent<SpriteRenderer>() : null; Renderer surface = wheelRenderer;
        if (hand == null || surface == null) return;
        // Three passes are needed because moving the captain re-aims the arm and changes the hand
        // bounds; each pass moves at most 0.75 units.
        for (int i = 0; i < 3; i++)
        {
            Vector3 normal = boat.forward; Vector3 absolute = new Vector3(Mathf.Abs(normal.x), Mathf.Abs(normal.y), Mathf.Abs(normal.z));
            // Projecting an axis-aligned box onto the normal as center·n plus extents·|n| gives
            // its farthest point along n; surfaceBack subtracts to get the wheel's nearest face.
            float handForward = Vector3.Dot(hand.bounds.center, normal) + Vector3.Dot(hand.bounds.extents, absolute);
            float surfaceBack = Vector3.Dot(surface.bounds.center, normal) - Vector3.Dot(surface.bounds.extents, absolute);
            captain.position += normal * Mathf.Clamp(surfaceBack - handForward, -0.75f, 0.75f); ApplyArms(0f);
        }
        // After the hand meets the wheel's back face, the captain is pushed a further 0.55 units
        // along the boat's forward axis.
        captain.position += boat.forward * 0.55f; ApplyArms(0f);
    }
    public static Vector3 HelmPosition(Transform boat)
    {
        Transform wheel = boat.Find("Model/Body_28"); Renderer renderer = wheel != null ? wheel.GetComponent<Renderer>() : null;
        // The result is in boat space: the wheel center, or a fixed fallback, shifted 0.32 down
        // and 0.35 back.
        return (renderer != null ? boat.InverseTransformPoint(renderer.bounds.center) : new Vector3(-0.03f, 0.35f, 3.73f)) + new Vector3(0f, -0.32f, -0.35f);
    }
    public void Dispose()
    {
        // If the captain is already destroyed, nothing is restored.
        if (captain == null) return;
        captain.localPosition = position; captain.localRotation = rotation;
        foreach (KeyValuePair<GameObject, bool> rod in rods) if (rod.Key != null) rod.Key.SetActive(rod.Value);
        if (animator != null && states.Count > 0)
        {
            foreach (KeyValuePair<int, bool> value in bools) animator.SetBool(value.Key, value.Value);
            // Layers whose saved fullPathHash is 0 only get their weight back and are not
            // replayed.
            for (int i = 0; i < states.Count; i++) { animator.SetLayerWeight(i, weights[i]); if (states[i].fullPathHash != 0) animator.Play(states[i].fullPathHash, i, states[i].normalizedTime); }
            animator.Update(0f); animator.applyRootMotion = rootMotion;
        }
        // The arms are reset after the animator update so the saved rest poses are what remain.
        if (wheelArm != null) { wheelArm.localPosition = wheelArmPosition; wheelArm.localRotation = wheelArmRotation; }
        if (relaxedArm != null) { relaxedArm.localPosition = relaxedArmPosition; relaxedArm.localRotation = relaxedArmRotation; }
        captain.gameObject.SetActive(active);
    }
}
