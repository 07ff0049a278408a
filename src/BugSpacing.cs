/*
 * Keeps active bugs from overlapping on the horizontal plane. Each enabled bug registers in a
 * shared list with a radius measured from its renderers. Once per frame, the first LateUpdate to
 * run restores every bug to its last accepted spot while remembering where movement put it. Then,
 * in list order, it either finds a clear supported station for a new bug or accepts a move whose
 * path clears every other bug's disk. Blocked bugs stay put and get a new route at most every half
 * second, and a bug with no clear station is destroyed.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

// Packed pests stay individually clickable without overlapping by adopting a
// deterministic cycle-safe footprint after the original owner has moved.
[DefaultExecutionOrder(22000), DisallowMultipleComponent]
public sealed class BugSpacing : MonoBehaviour
{
    /// <summary>
    /// Frame is a snapshot, because disabling a bug during the pass removes it from Active in
    /// OnDisable.
    /// </summary>
    private static readonly List<BugSpacing> Active = new List<BugSpacing>();
    private static readonly List<BugSpacing> Frame = new List<BugSpacing>();
    // The owning object may be disabled after a late separation on its first
    // frame, and a newly enabled object can share the same frame number.
    private static int processedFrame = -1;
    /// <summary>
    /// accepted is the last committed position; proposed is where this frame's movement had placed
    /// the bug before the restore.
    /// </summary>
    private Vector3 accepted, proposed;
    private bool hasAccepted;
    private float radius, nextAvoidanceRepath;
    private GroundBugGrounding grounding;
    private FlyingBugWander flyer;
    private NavMeshAgent agent;
    private BugZoneBoundary boundary;

    /// <summary>
    /// Measures the widest horizontal reach of the renderer bounds from the pivot, skipping
    /// particles and any Bubble, Alert, Tag or Outline branch, with a 0.15 minimum. Example: reach
    /// 0.2 and 0.15 gives 0.25, and 0.25 x 1.2 + 0.1 = 0.4; the minimum yields 0.28.
    /// </summary>
    public static float MeasureRadius(GameObject bug)
    {
        float served = 0.15f;
        foreach (Renderer r in bug.GetComponentsInChildren<Renderer>(true))
        {
            if (r is ParticleSystemRenderer) continue;
            bool excluded = false;
            for (Transform t = r.transform; t != null && t != bug.transform; t = t.parent)
                if (t.name.Contains("Bubble") || t.name.Contains("Alert") || t.name.StartsWith("Tag") || t.name.Contains("Outline"))
                    excluded = true;
            if (excluded) continue;
            Bounds b = r.bounds;
            float x = Mathf.Abs(b.center.x - bug.transform.position.x) + b.extents.x;
            float z = Mathf.Abs(b.center.z - bug.transform.position.z) + b.extents.z;
            served = Mathf.Max(served, Mathf.Sqrt(x * x + z * z));
        }
        return served * 1.2f + 0.1f;
    }

    /// <summary>
    /// The radius is measured once per enable, and clearing hasAccepted makes the next pass search
    /// for a station.
    /// </summary>
    private void OnEnable()
    {
        radius = MeasureRadius(gameObject);
        grounding = GetComponent<GroundBugGrounding>();
        flyer = GetComponent<FlyingBugWander>();
        agent = GetComponent<NavMeshAgent>();
        if (!Active.Contains(this)) Active.Add(this);
        hasAccepted = false;
    }
    private void OnDisable() { Active.Remove(this); hasAccepted = false; }

    /// <summary>
    /// Compares horizontal distance with the summed radii plus extraSpace. Example: radii 0.4 and
    /// 0.3 need at least 0.7 apart.
    /// </summary>
    public static bool IsClear(Vector3 point, float bodyRadius, BugSpacing self = null, float extraSpace = 0f)
    {
        foreach (BugSpacing other in Active)
        {
            if (other == null || other == self || !other.isActiveAndEnabled) continue;
            Vector3 delta = point - other.transform.position; delta.y = 0f;
            float allowed = bodyRadius + other.radius + extraSpace;
            if (delta.sqrMagnitude < allowed * allowed) return false;
        }
        return true;
    }

    // Available space steers routine picks. A bug already standing too close
    // may still leave, and nearby transit may pass, while separation resolves
    // the overlap.
    public bool PrefersDestination(Vector3 point)
    {
        // The extra 1.5 margin applies only to picking destinations, not to separation checks.
        return IsClear(point, radius, this, 1.5f);
    }

    /// <summary>
    /// Finds the segment point closest to center in XZ; a near-zero segment tests start alone.
    /// </summary>
    public static bool SegmentIsClear(Vector3 start, Vector3 end, Vector3 center, float clearance)
    {
        start.y = end.y = center.y = 0f;
        Vector3 leg = end - start;
        float t = leg.sqrMagnitude > 0.000001f
            ? Mathf.Clamp01(Vector3.Dot(center - start, leg) / leg.sqrMagnitude) : 0f;
        return (start + leg * t - center).sqrMagnitude >= clearance * clearance;
    }

    private bool ClearTravel(Vector3 start, Vector3 end)
    {
        // Bugs with no grounding but a flyer must also pass the flyer's own path test.
        if (grounding == null && flyer != null && !flyer.IsFlightPathClear(start, end))
            return false;
        foreach (BugSpacing other in Active)
        {
            if (other == null || other == this || !other.isActiveAndEnabled) continue;
            if (!SegmentIsClear(start, end, other.transform.position, radius + other.radius))
                return false;
        }
        return true;
    }

    /// <summary>
    /// The point must lie in the zone, be reachable by grounding or flight, and sample the NavMesh
    /// within 0.35 with the agent's filter. The snapped point is checked against the zone again.
    /// </summary>
    private bool Supported(Vector3 point, out Vector3 supported)
    {
        supported = point;
        if (boundary == null) boundary = GetComponent<BugZoneBoundary>();
        if (boundary != null && !boundary.ContainsPosition(point)) return false;
        if (grounding != null && !grounding.TryReachableDestination(point, out supported)) return false;
        if (grounding == null && flyer != null && !flyer.TryFlightPoint(point, false, out supported)) return false;
        if (agent != null && agent.enabled)
        {
            var filter = new NavMeshQueryFilter { agentTypeID = agent.agentTypeID, areaMask = agent.areaMask };
            if (!NavMesh.SamplePosition(supported, out NavMeshHit hit, 0.35f, filter))
                return false;
            supported = hit.position;
            if (boundary != null && !boundary.ContainsPosition(supported)) return false;
        }
        return true;
    }

    /// <summary>
    /// Tries the current spot first, then 6 rings of 12 points at 30 degree steps, spaced max(1, 2
    /// x radius) apart. Example: radius 0.4 gives rings at 1 to 6 units.
    /// </summary>
    private bool RecoverPosition()
    {
        Vector3 origin = transform.position;
        if (IsClear(origin, radius, this) && Supported(origin, out accepted))
            return true;
        for (int ring = 1; ring <= 6; ring++)
        for (int i = 0; i < 12; i++)
        {
            float angle = i * Mathf.PI / 6f;
            Vector3 candidate = origin + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle))
                * ring * Mathf.Max(1f, radius * 2f);
            // Candidates need a 0.2 margin, and the snapped result must still be clear without it.
            if (IsClear(candidate, radius, this, 0.2f) && Supported(candidate, out accepted)
                && IsClear(accepted, radius, this)) return true;
        }
        return false;
    }

    private void Commit()
    {
        transform.position = accepted;
        if (grounding != null) grounding.AcceptSeparatedPosition(accepted);
        // nextPosition is set only when the agent is on the NavMesh.
        if (agent != null && agent.enabled && agent.isOnNavMesh) agent.nextPosition = accepted;
    }

    private void LateUpdate()
    {
        // Every enabled synchronous bug runs LateUpdate. A repeated global pass
        // makes whichever neighbour happens to run first shift its own earlier
        // disk commitment for the whole frame.
        if (processedFrame == Time.frameCount || Time.timeScale <= 0f) return;
        // The static frame stamp lets the first bug's LateUpdate do the pass for all of them; when
        // time is paused the pass is skipped.
        processedFrame = Time.frameCount;
        Frame.Clear(); Frame.AddRange(Active);
        foreach (BugSpacing bug in Frame)
        {
            if (bug == null || !bug.isActiveAndEnabled) continue;
            bug.proposed = bug.transform.position;
            // Restoring before any checks makes neighbours test against committed positions, not
            // half-moved ones.
            if (bug.hasAccepted) bug.transform.position = bug.accepted;
        }
        // Movement is applied before this pass. All existing commitments are
        // restored first; each bug then either claims a clear station or has
        // its proposed move checked against its neighbours.
        foreach (BugSpacing bug in Frame)
        {
            if (bug == null || !bug.isActiveAndEnabled) continue;
            if (!bug.hasAccepted)
            {
                if (bug.RecoverPosition()) { bug.hasAccepted = true; bug.Commit(); }
                else { bug.gameObject.SetActive(false); Destroy(bug.gameObject); }
                continue;
            }
            // Both the raw proposal and its snapped point must be reachable from accepted without
            // crossing another bug's disk.
            if (bug.ClearTravel(bug.accepted, bug.proposed) && bug.Supported(bug.proposed, out Vector3 supported)
                && bug.ClearTravel(bug.accepted, supported))
            {
                // A committed footprint is a movement gate, not a permanent
                // leash. Scatter/alert pushes can move the real bug through it.
                bug.accepted = supported;
            }
            else if (Time.time >= bug.nextAvoidanceRepath)
            {
                // Keep the accepted station; only replace the blocked route.
                bug.nextAvoidanceRepath = Time.time + 0.5f;
                if (bug.flyer != null) bug.flyer.PickNewDestination();
                if (bug.agent != null && bug.agent.enabled && bug.agent.isOnNavMesh) bug.agent.ResetPath();
            }
            // A blocked bug is pulled back to accepted here.
            bug.Commit();
        }
    }
}
