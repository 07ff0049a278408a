/*
 * Turns the object's horizontal movement into a trail of foam ripples at a fixed water height.
 * Each LateUpdate passes the position to Tick, which adds up horizontal distance and, at every
 * spacing mark it passes, calls Emit to claim the next slot in a 128-entry ring of line-renderer
 * triples. Tick then redraws every enabled slot from its stored center, heading, birth distance
 * and birth time, fading it through Opacity and disabling it at zero. A jump too long for one
 * frame, or disabling the component, clears the trail and restarts the distance count.
 */
using UnityEngine;

/// <summary>
/// Surface-level boat wake built from pooled line renderers that fade with distance and age.
/// </summary>
public sealed class BoatWakeTrail : MonoBehaviour
{
    /// <summary>
    /// Size of the slot ring; the parallel arrays below share its index, and it also caps how many
    /// ripples one Tick may emit.
    /// </summary>
    const int Capacity = 128;
    readonly LineRenderer[] ripples = new LineRenderer[Capacity];
    readonly LineRenderer[] echoes = new LineRenderer[Capacity];
    readonly LineRenderer[] churn = new LineRenderer[Capacity];
    readonly Vector3[] centers = new Vector3[Capacity];
    readonly Vector3[] directions = new Vector3[Capacity];
    readonly float[] bornAtDistance = new float[Capacity];
    readonly float[] bornAtTime = new float[Capacity];
    GameObject wakeRoot;
    Material material;
    Vector3 previous;
    /// <summary>
    /// Horizontal distance summed since the last clear; nextRipple is the value of it at which the
    /// next ripple is due.
    /// </summary>
    float travelled;
    float nextRipple;
    int nextSlot;
    bool initialized;

    [Min(1f)] public float fadeDistance = 120f;
    [Min(0.25f)] public float rippleSpacing = 3f;
    [Min(1f)] public float maximumAge = 72f;
    public float waterHeight = 2.32f;
    public Vector3 sternOffset = new(0f, 0f, -4.3f);
    public float halfWidth = 5f;
    /// <summary>
    /// Scratch buffers filled for each slot in turn before SetPositions; their sizes match the
    /// point counts passed to CreateLine.
    /// </summary>
    readonly Vector3[] crestPoints = new Vector3[21];
    readonly Vector3[] echoPoints = new Vector3[21];
    readonly Vector3[] churnPoints = new Vector3[5];

    void OnEnable() { previous = transform.position; initialized = false; }

    void LateUpdate()
    {
        if (Time.deltaTime <= 0f) return;
        Tick(transform.position, Time.time);
    }

    public void Tick(Vector3 position, float now)
    {
        // The first call after enabling only records a start point, so no ripples are laid along a
        // path from an old position.
        if (!initialized) { previous = position; initialized = true; return; }
        var step = position - previous; step.y = 0f;
        float distance = step.magnitude;
        // A move longer than 50 units or twice fadeDistance in one call counts as a jump; with
        // fadeDistance 120 the limit is 240, and the trail is wiped instead of being filled across
        // the gap.
        if (distance > Mathf.Max(50f, fadeDistance * 2f)) { ClearRipples(); previous = position; return; }
        if (distance > 0.001f)
        {
            float before = travelled; travelled += distance;
            var forward = Vector3.ProjectOnPlane(transform.forward, Vector3.up).normalized;
            var side = Vector3.Cross(Vector3.up, forward);
            var scale = transform.lossyScale;
            // Stern offset in the boat's horizontal frame, scaled by world scale; its y is ignored
            // because each ripple is placed at waterHeight.
            Vector3 offset = side * sternOffset.x * scale.x + forward * sternOffset.z * scale.z;
            int bounded = 0;
            // One ripple per spacing mark crossed, each placed at the matching fraction of this
            // frame's path: before 10, distance 4 and mark 12 give alpha 0.5, the midpoint.
            while (nextRipple <= travelled && bounded++ < Capacity)
            {
                float alpha = Mathf.Clamp01((nextRipple - before) / distance);
                Vector3 point = Vector3.Lerp(previous, position, alpha) + offset; point.y = waterHeight;
                Emit(point, forward, nextRipple, now);
                nextRipple += Mathf.Max(0.25f, rippleSpacing);
            }
        }
        previous = position;
        for (int i = 0; i < Capacity; i++)
        {
            var crest = ripples[i]; if (crest == null || !crest.enabled) continue;
            float age = Mathf.Max(0f, now - bornAtTime[i]);
            // Fading uses both distance travelled since birth and age, so ripples also fade while
            // the boat sits still.
            float mark = Opacity(travelled - bornAtDistance[i], age, fadeDistance, maximumAge);
            if (mark <= 0f) { crest.enabled = echoes[i].enabled = churn[i].enabled = false; continue; }
            var side = Vector3.Cross(Vector3.up, directions[i]);
            // Phase differs per ripple through its birth distance, so neighbouring crests differ
            // in width and wobble.
            float phase = bornAtDistance[i] * 2.39996f;
            // Dissipation: foam persists while fresh and eases off before it fades.
            float dissipation = Mathf.Clamp01((travelled - bornAtDistance[i]) / Mathf.Max(1f, fadeDistance));
            // With fadeDistance 120, a ripple born 60 units back has dissipation 0.5 and amplitude
            // 0.435, which shrinks the crest, echo and churn widths together.
            float dissipationAmplitude = Mathf.Lerp(0.85f, 0.02f, dissipation);
            float width = halfWidth * (1f + 0.07f * Mathf.Sin(phase)) * dissipationAmplitude;
            // Fades a new ripple in over its first 0.3 seconds.
            float life = Mathf.SmoothStep(0f, 1f, age / 0.30f);
            for (int p = 0; p < 21; p++)
            {
                // Points run from -1 to 1 across the crest, and the squared term pulls both ends
                // back by up to half the width, bending the crest into a curve behind its center.
                // The echo copy sits further back as the ripple ages.
                float normalized = (p - 10) / 10f;
                float hull = normalized * normalized * width * 0.5f;
                float disturbance = Mathf.Sin(normalized * 11f + phase + age * 1.3f) * 0.12f;
                Vector3 point = centers[i] + side * (normalized * width) - directions[i] * (hull + disturbance);
                crestPoints[p] = point;
                echoPoints[p] = point - directions[i] * (0.65f + age * 0.08f);
            }
            crest.SetPositions(crestPoints); echoes[i].SetPositions(echoPoints);
            var crestColor = new Color(0.84f, 0.98f, 1f, mark * life * 0.62f);
            crest.startColor = crest.endColor = crestColor;
            echoes[i].startColor = echoes[i].endColor = new(0.48f, 0.83f, 0.9f, mark * life * 0.22f);
            crest.widthMultiplier = (0.48f + 0.16f * Mathf.Sin(phase)) * dissipationAmplitude;
            echoes[i].widthMultiplier = 0.84f * dissipationAmplitude;
            for (int p = 0; p < 5; p++)
            {
                float normalized = p / 4f;
                // Churn is a short strip reaching up to 2 units behind the center, drifting back
                // with age and swaying sideways.
                churnPoints[p] = centers[i] - directions[i] * (normalized * 2f + age * 0.12f)
                    + side * (Mathf.Sin(phase + normalized * 4f + age) * 0.35f);
            }
            churn[i].SetPositions(churnPoints); churn[i].widthMultiplier = dissipationAmplitude;
            churn[i].startColor = new(0.69f, 0.93f, 0.96f, mark * life * 0.18f);
            churn[i].endColor = new(0.69f, 0.93f, 0.96f, 0f);
        }
    }

    /// <summary>
    /// Product of a distance fade and an age fade, each easing from 1 to 0, with length and
    /// lifetime floored at 1. Distance 60 of 120 at age 0 gives 0.5, and either factor reaching its
    /// limit gives 0.
    /// </summary>
    public static float Opacity(float distance, float age, float length, float lifetime) =>
        (1f - Mathf.SmoothStep(0f, 1f, distance / Mathf.Max(1f, length))) *
        (1f - Mathf.SmoothStep(0f, 1f, age / Mathf.Max(1f, lifetime)));

    void Emit(Vector3 point, Vector3 forward, float distance, float now)
    {
        // The root and shared material are created on the first ripple and destroyed in OnDestroy.
        if (wakeRoot == null) { wakeRoot = new("Boat Surface Wake"); material = new(Shader.Find("Sprites/Default")); }
        // Slots are reused in ring order, so the 129th ripple takes the oldest slot even if that
        // slot is still visible.
        int slot = nextSlot; nextSlot = (nextSlot + 1) % Capacity;
        // A slot's line renderers are built once, then re-enabled and moved on reuse.
        if (ripples[slot] == null)
        {
            ripples[slot] = CreateLine("Foam Crest", 21, 0.48f);
            echoes[slot] = CreateLine("Soft Ripple Echo", 21, 0.84f);
            churn[slot] = CreateLine("Center Churn", 5, 1f);
            ripples[slot].widthCurve = new(new Keyframe(0f, 0f), new Keyframe(0.12f, 1f),
                new Keyframe(0.29f, 0.12f), new Keyframe(0.42f, 0.80f), new Keyframe(0.53f, 0.15f),
                new Keyframe(0.70f, 1f), new Keyframe(0.85f, 0.3f), new Keyframe(1f, 0f));
            echoes[slot].widthCurve = AnimationCurve.EaseInOut(0f, 0.05f, 0.5f, 1f);
            churn[slot].widthCurve = new(new Keyframe(0f, 0f), new Keyframe(0.4f, 1f), new Keyframe(1f, 0f));
        }
        var rider = ripples[slot]; echoes[slot].enabled = churn[slot].enabled = rider.enabled = true;
        centers[slot] = point; directions[slot] = forward; bornAtDistance[slot] = distance; bornAtTime[slot] = now;
    }

    LineRenderer CreateLine(string label, int points, float width)
    {
        var child = new GameObject(label); child.transform.SetParent(wakeRoot.transform, false);
        // The 90 degree tilt about X combined with TransformZ alignment lays each strip flat on
        // the water.
        child.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
        var line = child.AddComponent<LineRenderer>(); line.sharedMaterial = material;
        line.useWorldSpace = true; line.alignment = LineAlignment.TransformZ; line.positionCount = points;
        line.widthMultiplier = width; line.numCornerVertices = 3; line.numCapVertices = 3;
        line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; line.receiveShadows = false;
        return line;
    }

    void ClearRipples()
    {
        foreach (var line in ripples) if (line != null) line.enabled = false;
        foreach (var line in echoes) if (line != null) line.enabled = false;
        foreach (var line in churn) if (line != null) line.enabled = false;
        // Resetting both counters makes the next ripple due as soon as movement resumes; nextSlot
        // is kept.
        travelled = nextRipple = 0f;
    }

    /// <summary>
    /// Clearing initialized makes the next Tick record a fresh start point.
    /// </summary>
    void OnDisable() { ClearRipples(); initialized = false; }
    void OnDestroy() { if (wakeRoot != null) Destroy(wakeRoot); if (material != null) Destroy(material); }
}
