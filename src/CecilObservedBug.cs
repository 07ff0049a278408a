using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

/// <summary>A player-owned bug freeze, separate from repeated lurk retargeting.</summary>
[DisallowMultipleComponent]
public sealed class CecilObservedBug : MonoBehaviour
{
    private readonly List<Behaviour> paused = new List<Behaviour>();
    private readonly Dictionary<Animator, float> animationSpeeds = new Dictionary<Animator, float>();
    private NPCMoveTest observer;
    private NavMeshAgent agent;
    private bool wasStopped;
    private float availableAt;
    private bool holdingGroundBug;

    public bool IsHeld => observer != null && holdingGroundBug;
    /// <summary>A just-escaped bug is ineligible for fresh player approaches; Cecil remains untouched.</summary>
    public bool IsAvailable => observer == null && Time.time >= availableAt;
    public bool IsObservedBy(NPCMoveTest owner) => observer == owner;
    /// <summary>Flying insects keep their normal flight; the reserved approach still ends at a conversation.</summary>
    public bool TryWatch(NPCMoveTest owner)
    {
        var reaction = GetComponent<BugReactionLogic>();
        // Watching flying bugs pauses nothing; the observer is recorded and the bug flies
        // normally.
        if (owner == null || !IsAvailable || reaction == null || !reaction.CanBeObservedInFlight) return false;
        observer = owner;
        holdingGroundBug = false;
        return true;
    }

    public bool TryHold(NPCMoveTest owner)
    {
        var reaction = GetComponent<BugReactionLogic>();
        if (owner == null || !IsAvailable || reaction == null || !reaction.CanBeObserved) return false;
        observer = owner; holdingGroundBug = true;
        foreach (var behaviour in GetComponents<Behaviour>())
        {
            // Only behaviours enabled now are paused, so Release does not enable ones that were
            // already off.
            if (!behaviour.enabled) continue;
            if (behaviour is FlyingBugWander || behaviour is BugMovement || behaviour is BugMovementLogic || behaviour is BugSpacing)
            { paused.Add(behaviour); behaviour.enabled = false; }
        }
        agent = GetComponent<NavMeshAgent>();
        if (agent != null && agent.isActiveAndEnabled && agent.isOnNavMesh)
        { wasStopped = agent.isStopped; agent.isStopped = true; agent.velocity = Vector3.zero; }
        // Freeze the authored insect animation at its current frame so even a supporting avatar
        // cannot keep casting self-induced motion, and restore its previous speed afterwards.
        foreach (var animator in GetComponentsInChildren<Animator>(true))
        { animationSpeeds[animator] = animator.speed; animator.speed = 0f; }
        return true;
    }

    public void Release(NPCMoveTest owner, bool completed)
    {
        // Only the current observer can release; a null owner matches only when no one observes.
        if (observer != owner) return;
        // The position is taken before clearing observer so the bug flees from where Cecil stood.
        Vector3 observerPosition = observer != null ? observer.transform.position : transform.position;
        observer = null;
        bool wasHolding = holdingGroundBug;
        holdingGroundBug = false;
        // A released bug gets a brief cooldown before it can be observed again.
        availableAt = Time.time + 30f;
        foreach (var pair in animationSpeeds) if (pair.Key != null) pair.Key.speed = pair.Value;
        animationSpeeds.Clear();
        foreach (var behaviour in paused) if (behaviour != null) behaviour.enabled = true;
        paused.Clear();
        if (agent != null && agent.isActiveAndEnabled && agent.isOnNavMesh) agent.isStopped = wasStopped;
        // A completed hold sends the bug away from Cecil immediately rather than waiting for separation.
        if (completed && wasHolding && gameObject.activeInHierarchy)
        {
            var flyer = GetComponent<FlyingBugWander>();
            if (flyer != null && flyer.enabled) { flyer.WalkAwayFrom(observerPosition); return; }
            // An agent stopped before the hold stays stopped and is not sent away.
            if (agent != null && agent.isActiveAndEnabled && agent.isOnNavMesh && !agent.isStopped)
            {
                Vector3 away = Vector3.ProjectOnPlane(transform.position - observerPosition, Vector3.up).normalized;
                // Aims two units away from Cecil, snapped to NavMesh within 1; no destination is
                // set if sampling fails.
                if (NavMesh.SamplePosition(transform.position + away * 2f, out NavMeshHit hit, 1f, agent.areaMask))
                    agent.SetDestination(hit.position);
            }
        }
    }
    /// <summary>
    /// Disabling the bug releases it so paused behaviours and animator speeds are restored.
    /// </summary>
    private void OnDisable() { if (observer != null) Release(observer, false); }
}
