/*
 * Builds one docking route from a boat's offshore start to its berth and samples it by travelled
 * distance, so speed follows an eased curve rather than the uneven Bezier parameter. The
 * constructor lays out four cubic segments and a 513-entry cumulative length table. The public
 * samplers turn progress into a distance, SampleDistance binary-searches the table, and Evaluate
 * returns point and tangent. The approach covers the first segment, ending at the turn point, and
 * arrival covers the other three.
 */
using UnityEngine;

public sealed class BoatDockPose : ScriptableObject
{
    public Vector3 position;
    public Quaternion rotation = Quaternion.identity;
}

/// <summary>Path and distance-based velocity shared by arrival, wandering and departure.</summary>
public sealed class BoatDockingPath
{
    public const float TurnRadius = 55f;
    public const float ArrivalSeconds = 8f;

    private const int SamplesPerSegment = 128; // 512 samples, 513 cumulative values
    public float Length => distances[distances.Length - 1];
    public float Duration => Mathf.Max(12f, Length / TurnRadius);
    /// <summary>
    /// Cumulative length at the end of segment 0, the distance from the route start to the turn
    /// point.
    /// </summary>
    private float ApproachLength => distances[SamplesPerSegment];
    public Vector3 OffshoreDirection => -Vector3.Cross(Vector3.up,
        Vector3.ProjectOnPlane(endRotation * Vector3.forward, Vector3.up).normalized);
    private readonly Vector3 start;
    private readonly Vector3 end;
    private readonly Quaternion startRotation;
    private readonly Quaternion endRotation;
    private readonly Vector3[] points = new Vector3[13];
    private readonly float[] distances = new float[SamplesPerSegment * 4 + 1];

    public BoatDockingPath(Vector3 start, Quaternion startRotation, Vector3 end, Quaternion endRotation)
    {
        this.start = start;
        this.end = end;
        this.startRotation = startRotation;
        this.endRotation = endRotation;

        Vector3 forward = Vector3.ProjectOnPlane(endRotation * Vector3.forward, Vector3.up).normalized;
        Vector3 startForward = Vector3.ProjectOnPlane(startRotation * Vector3.forward, Vector3.up).normalized;
        // Left-hand starboard is forward x up.
        Vector3 starboard = -Vector3.Cross(Vector3.up, forward);
        // The boat lines up 70 units astern of end, the turn point sits 110 to starboard of that,
        // and the centre waypoint 55 starboard and 55 astern, so segments 1 and 2 are two
        // radius-55 quarter arcs reversing the heading from -forward to +forward.
        Vector3 lineup = end - forward * 70f;
        Vector3 turn = lineup + starboard * 110f;
        Vector3 center = lineup + starboard * TurnRadius - forward * TurnRadius;
        // Every control point shares end.y, so the spline is flat; Sample and SampleApproach blend
        // height separately and arrival stays at berth height.
        Vector3 infiltration = new Vector3(start.x, end.y, start.z);
        // Example: a 300-unit gap gives 105; 50 gives 17.5, clamped to 35; 1000 gives 350, clamped
        // to 180.
        float handleLength = Mathf.Clamp(Vector3.Distance(infiltration, turn) * 0.35f, 35f, 180f);
        // Quarter-circle Bezier handle length for TurnRadius.
        const float ArcHandle = 30.375662f;

        // One C1 cubic spline from the infiltration to the final berth.
        points[0] = infiltration;
        points[1] = infiltration + startForward * handleLength;
        points[2] = turn + forward * handleLength;
        points[3] = turn;
        points[4] = turn - forward * ArcHandle;
        points[5] = center + starboard * ArcHandle;
        points[6] = center;
        points[7] = center - starboard * ArcHandle;
        points[8] = lineup - forward * ArcHandle;
        points[9] = lineup;
        points[10] = lineup + forward * (70f / 3f);
        points[11] = end - forward * (70f / 3f);
        points[12] = end;

        Vector3 previous = points[0];
        // Sums chord lengths at parameters i/128, so entry 128 ends segment 0 and entry 512 is the
        // full Length; entry 0 stays 0.
        for (int i = 1; i < distances.Length; i++)
        {
            Evaluate(i / (float)SamplesPerSegment, out Vector3 point, out _);
            distances[i] = distances[i - 1] + Vector3.Distance(previous, point);
            previous = point;
        }
    }

    public void Sample(float progress, out Vector3 position, out Quaternion rotation)
    {
        float time = Mathf.Clamp01(progress);
        if (time <= 0f) { position = start; rotation = startRotation; return; }
        if (time >= 1f) { position = end; rotation = endRotation; return; }

        // The same eased time drives both the distance along the route and the height blend.
        float easedTime = Mathf.SmoothStep(0f, 1f, time);
        SampleDistance(easedTime * Length, out position, out rotation);
        position.y = Mathf.Lerp(start.y, end.y, easedTime);
    }

    public void SampleApproach(float progress, out Vector3 position, out Quaternion rotation)
    {
        float time = Mathf.Clamp01(progress);
        // No shortcut at progress 1: SampleDistance(ApproachLength) lands on the turn point.
        if (time == 0f) { position = start; rotation = startRotation; return; }
        SampleDistance(Mathf.SmoothStep(0f, 1f, time) * ApproachLength, out position, out rotation);
        position.y = Mathf.Lerp(start.y, end.y, Mathf.SmoothStep(0f, 1f, time));
    }

    public void SampleArrival(float progress, out Vector3 position, out Quaternion rotation)
    {
        float time = Mathf.Clamp01(progress);
        if (time == 1f) { position = end; rotation = endRotation; return; }
        SampleDistance(Mathf.Lerp(ApproachLength, Length, Mathf.SmoothStep(0f, 1f, time)), out position, out rotation);
    }

    public Bounds GetArrivalBounds()
    {
        Bounds bounds = new Bounds(points[3], Vector3.zero);
        // Takes 129 arrival samples from the turn to the berth; Expand then grows the box size by
        // 80, 40 and 80 units.
        for (int i = 0; i <= SamplesPerSegment; i++)
        {
            SampleArrival(i / (float)SamplesPerSegment, out Vector3 position, out _);
            bounds.Encapsulate(position);
        }
        bounds.Expand(new Vector3(80f, 40f, 80f));
        return bounds;
    }

    private void SampleDistance(float distance, out Vector3 position, out Quaternion rotation)
    {

        // Bisection keeps distances[low] < distance <= distances[high]; e.g. two-fifths of the way
        // from entry 130 to 131 gives parameter 130.4 / 128 ≈ 1.02, early in segment 1.
        int low = 0, high = distances.Length - 1;
        while (high - low > 1)
        {
            int mid = (low + high) / 2;
            if (distances[mid] < distance) low = mid; else high = mid;
        }
        float segmentProgress = Mathf.InverseLerp(distances[low], distances[high], distance);
        Evaluate((low + segmentProgress) / SamplesPerSegment, out position, out Vector3 tangent);
        rotation = Quaternion.LookRotation(tangent, Vector3.up);
        // Over the last 65 units the heading eases from the tangent to the exact berth rotation,
        // so the boat ends aligned.
        if (distance > Length - 65f)
            rotation = Quaternion.Slerp(rotation, endRotation, Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(Length - 65f, Length, distance)));
    }

    private void Evaluate(float routeParameter, out Vector3 point, out Vector3 tangent)
    {
        // Parameter 0..4 picks one of four segments sharing end points; 4.0 is capped to segment 3
        // with t = 1, giving points[12].
        int segment = Mathf.Min(3, Mathf.FloorToInt(routeParameter));
        float t = Mathf.Clamp01(routeParameter - segment);
        float u = 1f - t;
        int p = segment * 3;
        point = u*u*u * points[p] + 3f*u*u*t * points[p+1] + 3f*u*t*t * points[p+2] + t*t*t * points[p+3];
        tangent = 3f*u*u * (points[p+1] - points[p]) + 6f*u*t * (points[p+2] - points[p+1]) + 3f*t*t * (points[p+3] - points[p+2]);
    }
}
