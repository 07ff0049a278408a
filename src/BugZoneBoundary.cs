/*
 * Keeps a bug inside its owning zone, and removes it when the zone is disabled or is no longer the
 * spawn manager's current zone. Each frame inside the zone records the position. A frame outside
 * it warps the agent and the transform back to that spot, and gives a flyer a new destination.
 * Initialize must supply the zone, or the first LateUpdate destroys the bug.
 */
using UnityEngine;
using UnityEngine.AI;

// Active-only containment for animal bugs. A bug that leaves its owning zone
// is an orphan: rubber-band it home and take a fresh wander pick.
[DefaultExecutionOrder(21000), DisallowMultipleComponent]
public sealed class BugZoneBoundary : MonoBehaviour
{
    private ZoneTrigger zone;
    private Vector3 lastInside;
    private NavMeshAgent agent;

    public void Initialize(ZoneTrigger owner)
    {
        zone = owner;
        lastInside = transform.position;
        agent = GetComponent<NavMeshAgent>();
    }

    // Wander destinations may use the same containment test as the bug,
    // without mutating the position, agent path or hover state.
    public bool ContainsPosition(Vector3 point)
    {
        // A missing zone counts as containing every point, so BugSpacing's checks still pass
        // before Initialize.
        return zone == null || zone.ContainsPosition(point);
    }

    private void LateUpdate()
    {
        if (zone == null || !zone.isActiveAndEnabled || BugSpawnManager.Instance == null
            || BugSpawnManager.Instance.currentZone != zone)
        {
            gameObject.SetActive(false);
            Destroy(gameObject);
            return;
        }

        if (zone.ContainsPosition(transform.position))
        {
            lastInside = transform.position;
            return;
        }

        // The agent is warped too, so it does not carry on from the outside position.
        if (agent != null && agent.enabled && agent.isOnNavMesh)
        {
            agent.ResetPath();
            agent.Warp(lastInside);
        }
        transform.position = lastInside;
        FlyingBugWander flyer = GetComponent<FlyingBugWander>();
        if (flyer != null) flyer.PickNewDestination();
    }
}
