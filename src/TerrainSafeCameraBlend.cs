/*
 * Keeps a Cinemachine blend into or out of one camera above terrain, and can lengthen those
 * blends. The constructor subscribes Apply to camera updates. When a time scale exceeds one, it
 * also installs a blend override that chains to the previous one. For each active blend that uses
 * the camera, Apply first measures how much a sine arc must lift the straight path to clear the
 * ground. On every update it then raises the output camera along that arc and clamps it above
 * ground plus clearance. Dispose undoes both hooks.
 */
using System;
using Unity.Cinemachine;
using UnityEngine;

public sealed class TerrainSafeCameraBlend : IDisposable
{
    private const float Clearance = 3f;
    private readonly CinemachineCamera destination;
    private readonly Terrain[] terrains;
    private CinemachineBlend measuredBlend;
    private ICinemachineCamera measuredFrom, measuredTo;
    private float lift;
    private float clearance = Clearance;
    private readonly float incomingTimeScale;
    private readonly float outgoingTimeScale;
    private readonly float outgoingLift;
    private readonly bool outgoingOnly;
    private readonly CinemachineCore.GetBlendOverrideDelegate previousBlendOverride;
    private readonly CinemachineCore.GetBlendOverrideDelegate blendOverride;

    public TerrainSafeCameraBlend(CinemachineCamera camera, float incomingTimeScale = 1f,
        float outgoingTimeScale = 1f, float outgoingLift = 0f, bool outgoingOnly = false)
    {
        destination = camera;
        // Scales are floored at one so they can only lengthen blends, and the override is
        // installed only when one of them does.
        this.incomingTimeScale = Mathf.Max(1f, incomingTimeScale);
        this.outgoingTimeScale = Mathf.Max(1f, outgoingTimeScale);
        this.outgoingLift = Mathf.Max(0f, outgoingLift);
        this.outgoingOnly = outgoingOnly;
        // Terrains are captured once, here, so terrains enabled later are never sampled.
        terrains = Terrain.activeTerrains;
        if (this.incomingTimeScale > 1f || this.outgoingTimeScale > 1f)
        {
            previousBlendOverride = CinemachineCore.GetBlendOverride;
            blendOverride = GetBlend;
            CinemachineCore.GetBlendOverride = blendOverride;
        }
        CinemachineCore.CameraUpdatedEvent.AddListener(Apply);
    }

    private CinemachineBlendDefinition GetBlend(ICinemachineCamera from,
        ICinemachineCamera to, CinemachineBlendDefinition blend, UnityEngine.Object owner)
    {
        // The previous override runs first, so its result is scaled rather than replaced.
        if (previousBlendOverride != null)
            blend = previousBlendOverride(from, to, blend, owner);
        if (destination != null && to == (ICinemachineCamera)destination)
            blend.Time *= incomingTimeScale;
        if (destination != null && from == (ICinemachineCamera)destination)
            blend.Time *= outgoingTimeScale;
        return blend;
    }

    /// <summary>Half-wave envelope: zero at both ends, one at the midpoint.</summary>
    public static float Arc(float progress)
    {
        return progress <= 0f || progress >= 1f ? 0f : Mathf.Sin(Mathf.PI * progress);
    }

    /// <summary>
    /// Squaring the arc gives it zero slope at both ends, so the outgoing lift eases in and out.
    /// </summary>
    public static float SmoothArc(float progress)
    {
        float value = Arc(progress);
        return value * value;
    }

    /// <summary>Lift required for the envelope to clear the floor at all samples.</summary>
    public static float RequiredLift(Vector3 start, Vector3 end, Func<Vector3, float> floor)
    {
        const int Samples = 256;
        float required = 0f;
        // The endpoints are skipped because Arc is zero there. Each interior deficit is divided by
        // the arc height: a floor 2 above the path at progress 0.25 (Arc about 0.707) needs a lift
        // of about 2.83. Required starts at zero, so a clear path gets no lift.
        for (int i = 1; i < Samples; i++)
        {
            float progress = i / (float)Samples;
            var point = Vector3.Lerp(start, end, progress);
            required = Mathf.Max(required, (floor(point) - point.y) / Arc(progress));
        }
        return required;
    }

    private float Ground(Vector3 point)
    {
        // Stays negative infinity where no active terrain covers the point, so the floor imposes
        // nothing there.
        float ground = float.NegativeInfinity;
        foreach (var terrain in terrains)
        {
            if (terrain == null || !terrain.isActiveAndEnabled
                || terrain.terrainData == null) continue;
            var local = point - terrain.transform.position;
            var size = terrain.terrainData.size;
            if (local.x < 0f || local.z < 0f || local.x > size.x || local.z > size.z)
                continue;
            ground = Mathf.Max(ground,
                terrain.SampleHeight(point) + terrain.transform.position.y);
        }
        return ground;
    }

    private float Floor(Vector3 point)
    {
        return Ground(point) + clearance;
    }

    private void Apply(CinemachineBrain brain)
    {
        var blend = brain != null ? brain.ActiveBlend : null;
        if (destination == null || blend == null || !blend.Uses(destination) || brain.OutputCamera == null)
            return;
        bool outgoing = blend.CamA == (ICinemachineCamera)destination;
        if (outgoingOnly && !outgoing)
            return;
        // Lift is measured once per blend and camera pair, not every frame.
        if (measuredBlend != blend || measuredFrom != blend.CamA || measuredTo != blend.CamB)
        {
            measuredBlend = blend;
            measuredFrom = blend.CamA;
            measuredTo = blend.CamB;
            lift = 0f;
            if (blend.CamA != null && blend.CamB != null)
            {
                var start = blend.CamA.State.GetFinalPosition();
                var end = blend.CamB.State.GetFinalPosition();
                // Near the endpoints Arc is tiny, so any deficit there would demand an enormous
                // lift. Capping clearance at each endpoint's height above ground avoids this: a
                // start 1.5 above ground gives a clearance of 1.5, and 0.1 is the minimum.
                clearance = Mathf.Max(0.1f, Mathf.Min(Clearance,
                    start.y - Ground(start), end.y - Ground(end)));
                lift = RequiredLift(start, end, Floor);
            }
        }
        var position = brain.OutputCamera.transform.position;
        float outgoingLiftAmount = outgoing ? outgoingLift * SmoothArc(blend.BlendWeight) : 0f;
        // Adds the arc lift and the outgoing lift, then keeps the camera at or above ground plus
        // clearance at its actual position.
        position.y = Mathf.Max(position.y + lift * Arc(blend.BlendWeight) + outgoingLiftAmount, Floor(position));
        brain.OutputCamera.transform.position = position;
    }

    public void Dispose()
    {
        CinemachineCore.CameraUpdatedEvent.RemoveListener(Apply);
        // Restores the previous override only if this one is still installed, so an override set
        // later is left in place.
        if (blendOverride != null && CinemachineCore.GetBlendOverride == blendOverride)
            CinemachineCore.GetBlendOverride = previousBlendOverride;
    }
}
