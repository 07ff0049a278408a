/*
 * Walks an NPC away from the player and deactivates it once it is out of sight. Begin records the
 * starting point, and repeated Tick calls, throttled to every 0.2 s and skipped while paused,
 * check whether any of its renderers lies inside the main camera's frustum. After the NPC has
 * walked 8 m from the start and stayed unseen for 0.75 s, it is set idle and its object is
 * disabled. Otherwise, once the agent has no route left, Tick picks a reachable point away from
 * the player at most every 3 s.
 */
using UnityEngine;
using UnityEngine.AI;

public sealed class CecilDockDeparture
{
    readonly NPCMoveTest mover;
    readonly NavMeshAgent agent;
    readonly Renderer[] renderers;
    readonly Plane[] planes = new Plane[6];
    readonly NavMeshPath path = new NavMeshPath();
    /// <summary>
    /// unseenSince is -1 while the NPC is visible; otherwise it holds the time it was first unseen.
    /// </summary>
    Vector3 start; float nextCheck, nextRoute, unseenSince = -1f;
    public bool Active { get; private set; }
    public CecilDockDeparture(NPCMoveTest owner, NavMeshAgent navigation) { mover = owner; agent = navigation; renderers = mover.GetComponentsInChildren<Renderer>(true); }
    public void Begin() { if (Active) return; Active = true; start = mover.transform.position; nextCheck = nextRoute = 0f; unseenSince = -1f; }
    public void Cancel() => Active = false;
    public static bool MayDisappear(float walkedDistance, bool visible) => walkedDistance >= 8f && !visible;
    public void Tick()
    {
        if (!Active || Time.time < nextCheck || CardenPauseMenu.IsPaused) return; nextCheck = Time.time + 0.2f;
        // With no main camera the NPC counts as visible, so it never disappears.
        var camera = Camera.main; bool visible = camera == null;
        if (camera != null)
        {
            GeometryUtility.CalculateFrustumPlanes(camera, planes);
            // Only frustum bounds are tested, so an NPC hidden behind geometry still counts as
            // visible; particle renderers and layers the camera culls are ignored.
            foreach (Renderer item in renderers) if (item != null && item.enabled && item.gameObject.activeInHierarchy && item is not ParticleSystemRenderer && (camera.cullingMask & (1 << item.gameObject.layer)) != 0 && GeometryUtility.TestPlanesAABB(planes, item.bounds)) { visible = true; break; }
        }
        if (visible) unseenSince = -1f; else if (unseenSince < 0f) unseenSince = Time.time;
        if (MayDisappear(Vector3.Distance(start, mover.transform.position), visible) && unseenSince >= 0f && Time.time - unseenSince >= 0.75f) { mover.SetIdle(); mover.gameObject.SetActive(false); return; }
        if (agent == null || !agent.enabled || !agent.isOnNavMesh || agent.pathPending || (agent.hasPath && agent.remainingDistance > agent.stoppingDistance + 0.1f) || Time.time < nextRoute) return; nextRoute = Time.time + 3f;
        // The direction is flattened, falling back to the NPC's forward when it is on top of the
        // player.
        var player = playerMovement.Instance; Vector3 away = player != null ? mover.transform.position - player.transform.position : mover.transform.forward; away.y = 0f; if (away.sqrMagnitude < 0.01f) away = mover.transform.forward; away.Normalize();
        var filter = new NavMeshQueryFilter { agentTypeID = agent.agentTypeID, areaMask = agent.areaMask }; float best = float.NegativeInfinity; Vector3 destination = mover.transform.position;
        for (int ring = 0; ring < 3; ring++) for (int offset = 0; offset < 12; offset++)
        {
            // 12 steps of 30° cover the full circle on rings of 25, 50 and 75 m.
            Vector3 sample = mover.transform.position + Quaternion.AngleAxis(offset * 30f, Vector3.up) * away * (25f + ring * 25f);
            // A sample must snap to the mesh within 6 m, have a complete path and land at least 10
            // m away.
            if (!NavMesh.SamplePosition(sample, out NavMeshHit hit, 6f, filter) || !agent.CalculatePath(hit.position, path) || path.status != NavMeshPathStatus.PathComplete || Vector3.Distance(hit.position, mover.transform.position) < 10f) continue;
            // The score is the distance along the away direction plus 100 when off screen, e.g. 50
            // m ahead on screen scores about 50, and sideways off screen about 100.
            float score = Vector3.Dot(hit.position - mover.transform.position, away); if (camera != null && !GeometryUtility.TestPlanesAABB(planes, new Bounds(hit.position + Vector3.up, Vector3.one * 3f))) score += 100f;
            if (score > best) { best = score; destination = hit.position; }
        }
        // If no sample qualifies the NPC stays put, and another route is tried 3 s later.
        if (!float.IsNegativeInfinity(best)) mover.MoveToMeetingPoint(destination);
    }
}
