/*
 * Lets Cecil skip long walks while no camera can see him, warping him along the navmesh closer to
 * his destination. Tick runs the check at most every 0.25 seconds. Once Cecil has been out of view
 * long enough and is far enough from the destination, it places him at the meeting point itself
 * for radio meetings, or at an unseen point on rings around the destination. Moving the
 * destination by more than 2 units restarts the unseen timer.
 */
using UnityEngine;
using UnityEngine.AI;

public sealed class CecilTutorialTravel
{
    readonly NPCMoveTest mover;
    readonly NavMeshAgent agent;
    readonly Renderer[] renderers;
    /// <summary>
    /// Grows when the scene has more cameras than fit, and is reused between ticks to avoid
    /// allocating.
    /// </summary>
    Camera[] cameras = new Camera[4];
    float nextCheck;
    /// <summary>
    /// Time Cecil was first found unseen, or -1 while he is visible or the timer has been reset.
    /// </summary>
    float unseenSince = -1f;
    Vector3 lastDestination;
    bool hasDestination;
    readonly Plane[] planes = new Plane[6];
    readonly NavMeshPath path = new NavMeshPath();

    public CecilTutorialTravel(NPCMoveTest mover, NavMeshAgent agent)
    {
        this.mover = mover;
        this.agent = agent;
        renderers = mover.GetComponentsInChildren<Renderer>(true);
    }

    /// <summary>
    /// Ordinary travel needs more than 80 units to go and radio meetings more than 5; both need at
    /// least 0.75 seconds unseen.
    /// </summary>
    public static bool MayShortcut(bool allowed, float distance, bool visible, float unseenSeconds, bool radioMeeting = false)
    {
        return allowed && distance > (radioMeeting ? 5f : 80f) && !visible && unseenSeconds >= 0.75f;
    }

    public static bool IsOutsideView(Camera camera, Bounds bounds, Plane[] planes)
    {
        if (camera == null) return false;
        GeometryUtility.CalculateFrustumPlanes(camera, planes);
        // Expand grows the box's size by 2, a 1-unit margin on each side, so a character just at
        // the frame edge still counts as visible.
        bounds.Expand(2f);
        return !GeometryUtility.TestPlanesAABB(planes, bounds);
    }

    Bounds BoundsAt(Vector3 position)
    {
        // Starts from a 2x3x2 box around the current position, adds the enabled, active
        // non-particle renderers, then shifts the whole box to the queried position.
        var result = new Bounds(mover.transform.position + Vector3.up, new Vector3(2f, 3f, 2f));
        foreach (var renderer in renderers)
            if (renderer != null && renderer.enabled && renderer.gameObject.activeInHierarchy && !(renderer is ParticleSystemRenderer))
                result.Encapsulate(renderer.bounds);
        result.center += position - mover.transform.position;
        return result;
    }

    bool IsUnseen(Vector3 position, int cameraCount)
    {
        var sawCamera = false;
        var bounds = BoundsAt(position);
        for (var index = 0; index < cameraCount; index++)
        {
            var camera = cameras[index];
            if (camera == null || !camera.isActiveAndEnabled || camera.targetTexture != null) continue;
            sawCamera = true;
            if (!IsOutsideView(camera, bounds, planes)) return false;
        }
        // With no usable camera (all inactive or rendering to textures) this returns false, so
        // Cecil counts as seen and never warps.
        return sawCamera;
    }

    public void Tick(bool allowed, Vector3 destination, bool radioMeeting = false)
    {
        if (!allowed || agent == null || !agent.enabled || !agent.isOnNavMesh)
        {
            unseenSince = -1f;
            hasDestination = false;
            return;
        }
        if (Time.time < nextCheck) return;
        nextCheck = Time.time + 0.25f;
        // sqrMagnitude above 4 means the destination moved more than 2 units.
        if (!hasDestination || (destination - lastDestination).sqrMagnitude > 4f)
        {
            unseenSince = -1f;
            lastDestination = destination;
            hasDestination = true;
        }
        if (Camera.allCamerasCount > cameras.Length) cameras = new Camera[Camera.allCamerasCount];
        var cameraCount = Camera.GetAllCameras(cameras);
        var visible = !IsUnseen(mover.transform.position, cameraCount);
        if (visible) unseenSince = -1f;
        else if (unseenSince < 0f) unseenSince = Time.time;
        if (!MayShortcut(true, Vector3.Distance(mover.transform.position, destination), visible, unseenSince < 0f ? 0f : Time.time - unseenSince, radioMeeting)) return;
        // After passing the shortcut test, the next check waits 2 seconds whether or not a warp
        // succeeds.
        nextCheck = Time.time + 2f;

        var filter = new NavMeshQueryFilter { agentTypeID = agent.agentTypeID, areaMask = agent.areaMask };
        if (!NavMesh.SamplePosition(destination, out var arrival, 3f, filter)) return;
        var player = playerMovement.Instance;
        // A radio meeting first tries to place Cecil directly at the meeting point when it is
        // unseen, at least 5 units from the player, and clear of colliders.
        if (radioMeeting && IsUnseen(arrival.position, cameraCount))
        {
            if (player == null || Vector3.Distance(arrival.position, player.transform.position) >= 5f)
            {
                var blockedByPlayer = !MapRoutePath.HasColliderClearance(arrival.position, arrival.position, player != null ? player.transform : null);
                if (!blockedByPlayer && IsUnseen(mover.transform.position, cameraCount) && IsUnseen(arrival.position, cameraCount) && mover.PlaceAtMeetingPoint(arrival.position))
                {
                    unseenSince = -1f;
                    return;
                }
            }
        }
        // The search starts on the side of the destination Cecil is coming from, so angle 0 lies
        // between him and the goal.
        var backward = Vector3.ProjectOnPlane(mover.transform.position - arrival.position, Vector3.up);
        var direction = backward.normalized;
        if (direction.sqrMagnitude < .001f) direction = Vector3.forward;
        // Radio meetings place Cecil nearer the meeting point. Ordinary travel keeps its
        // fairly distant off-camera placement.
        for (var radius = 0; radius < 3; radius++)
        for (var angle = 0; angle < 12; angle++)
        {
            // Tries 3 rings of 12 points 30 degrees apart; radio meetings use radii 8, 14 and 20,
            // ordinary travel 18, 24 and 30.
            if (!NavMesh.SamplePosition(arrival.position + Quaternion.AngleAxis(angle * 30f, Vector3.up) * direction * (radioMeeting ? 8f + radius * 6f : 18f + radius * 6f), out var candidate, 3f, filter))
                continue;
            if (player != null && Vector3.Distance(candidate.position, player.transform.position) < (radioMeeting ? 5f : 15f)) continue;
            if (!IsUnseen(candidate.position, cameraCount)) continue;
            if (!MapRoutePath.HasColliderClearance(candidate.position, candidate.position, player != null ? player.transform : null)
                || !NavMesh.CalculatePath(candidate.position, arrival.position, filter, path)) continue;
            if (path.status != NavMeshPathStatus.PathComplete || path.corners.Length < 2) continue;
            var length = 0f;
            for (var index = 1; index < path.corners.Length; index++) length += Vector3.Distance(path.corners[index - 1], path.corners[index]);
            // Paths shorter than 2 units (radio) or 8 units (ordinary) are skipped, as are paths
            // longer than 60 units.
            if (length < (radioMeeting ? 2f : 8f) || length > 60f) continue;
            // Visibility is checked again just before the warp; if Cecil or the candidate has come
            // into view, or the warp fails, the search ends for this tick.
            if (!IsUnseen(mover.transform.position, cameraCount) || !IsUnseen(candidate.position, cameraCount) || !agent.Warp(candidate.position)) return;
            agent.velocity = Vector3.zero;
            agent.isStopped = false;
            agent.SetDestination(destination);
            unseenSince = -1f;
            var breadCrumbs = NPCBreadCrumb.Instance;
            if (breadCrumbs != null) breadCrumbs.ClearAllBreadcrumbs();
            return;
        }
    }

}
