/*
 * Makes a NavMeshAgent wander around the position the object had in Awake. A coroutine started in
 * OnEnable picks a random NavMesh point within wanderRadius and lets an optional BugSpacing reject
 * it. It then walks there until arrival or a 20-second limit, idles, and waits wanderDelay before
 * the next try.
 */
using UnityEngine;
using UnityEngine.AI;

public class BugMovement : MonoBehaviour
{
    public float wanderRadius = 4f;
    public float wanderDelay = 2f;
    public float idleTimeMin = 1f;
    public float idleTimeMax = 3f;

    private NavMeshAgent agent;
    private Vector3 origin;
    private BugSpacing spacing;
    private Coroutine wanderRoutine;

    void Awake()
    {
        agent = GetComponent<NavMeshAgent>();
        // Fixed once in Awake, so wandering stays centred on the spawn point however far the bug
        // moves.
        origin = transform.position;
    }

    void OnEnable()
    {
        wanderRoutine = StartCoroutine(WanderLoop());
    }

    void OnDisable()
    {
        if (wanderRoutine != null) StopCoroutine(wanderRoutine);
        wanderRoutine = null;
        if (CanNavigate) agent.ResetPath();
    }

    /// <summary>
    /// Every agent call is gated on this check, so no path calls are made while the agent is
    /// disabled or off the NavMesh.
    /// </summary>
    bool CanNavigate => agent != null && agent.isActiveAndEnabled && agent.isOnNavMesh;

    System.Collections.IEnumerator WanderLoop()
    {
        while (enabled)
        {
            // BugSpacing is looked up lazily, so a component added after OnEnable is still found.
            if (spacing == null) spacing = GetComponent<BugSpacing>();
            if (CanNavigate && NavMesh.SamplePosition(origin + Random.insideUnitSphere * wanderRadius,
                out NavMeshHit hit, Mathf.Max(.1f, wanderRadius), agent.areaMask)
                && (spacing == null || spacing.PrefersDestination(hit.position))
                && agent.SetDestination(hit.position))
            {
                float deadline = Time.time + 20f;
                // Waits one frame so that pathPending reflects the new destination request.
                yield return null;
                // Keeps walking while the path is pending, or while it is valid with more than
                // max(0.2, stoppingDistance) left, until 20 seconds have passed.
                while (CanNavigate && (Time.time < deadline && (agent.pathPending ||
                    (agent.hasPath && agent.pathStatus != NavMeshPathStatus.PathInvalid &&
                     agent.remainingDistance > Mathf.Max(.2f, agent.stoppingDistance)))))
                    yield return null;
                if (CanNavigate) agent.ResetPath();
                // The idle time is drawn from idleTimeMin to max(idleTimeMin, idleTimeMax), so a
                // maximum below the minimum yields idleTimeMin.
                yield return new WaitForSeconds(Mathf.Max(0f, Random.Range(idleTimeMin,
                    Mathf.Max(idleTimeMin, idleTimeMax))));
            }
            // Runs after both successful and failed picks; the 0.05-second floor keeps a zero
            // delay from retrying every frame.
            yield return new WaitForSeconds(Mathf.Max(.05f, wanderDelay));
        }
        wanderRoutine = null;
    }
}
