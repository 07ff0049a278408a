/*
 * Holds Cecil at her waypoints once EnableAreaGreeting arms it, walks her toward the player, and
 * greets them once per save. Tick throttles itself to one check every 0.15 s and one path request
 * every 0.75 s. It starts the approach when the player is within 18 units, using an approach point
 * from CecilMushroomGreeting, and greets within 9 units. Greet saves the flag, requests a
 * checkpoint and releases the mover's meeting hold.
 */
using UnityEngine;
using UnityEngine.AI;

/// <summary>
/// Tutorial only: once Cecil has walked into the berry area (its HUD trigger enables this), she
/// holds where she arrives and walks over to greet the player when they come near, once per save.
/// </summary>
public sealed class CecilBerryGreeting
{
    /// <summary>
    /// Any nonzero saved value counts as already greeted.
    /// </summary>
    public const string GreetedKey = "Story.Cecil.BerryAreaGreeting.v1";
    const float GreetingDistance = 9f;
    const float SightDistance = 18f;
    readonly NPCMoveTest mover;
    readonly NavMeshAgent agent;
    readonly NPCSharedLogic npc;
    readonly NavMeshPath path = new NavMeshPath();
    bool armed, approaching;
    float nextCheck, nextPath;

    public CecilBerryGreeting(NPCMoveTest mover, NavMeshAgent agent)
    {
        this.mover = mover; this.agent = agent;
        npc = mover.GetComponent<NPCSharedLogic>();
    }

    static bool Greeted => CardenSave.GetInt(GreetedKey) != 0;
    /// <summary>
    /// Stops being pending once the greeting is saved, and also whenever
    /// TutorialResumeProgress.Phase is 2.
    /// </summary>
    bool Pending => armed && !Greeted && TutorialResumeProgress.Phase != 2;

    public void EnableAreaGreeting() => armed = true;

    public bool ShouldWaitAt(Transform waypoint) => waypoint != null && Pending;

    public void Tick()
    {
        if (Time.time < nextCheck) return;
        nextCheck = Time.time + 0.15f;
        if (!Pending)
        {
            // The meeting hold is released only if this object started an approach.
            if (approaching) mover.ReleaseMeetingHold();
            approaching = false;
            return;
        }
        var player = playerMovement.Instance; var tools = ToolSystem.Instance; var dialogue = DialogueManager.Instance;
        if (npc == null || player == null || tools == null || dialogue == null || !agent.enabled || !agent.isOnNavMesh) return;
        // A conversation already running with Cecil counts as the greeting.
        if (dialogue.IsDialogueActive && dialogue.ActiveConversationNPC == npc) { Greet(); return; }
        if (!tools.CanStartTutorialGreeting(npc)) return;
        float distance = Vector3.Distance(mover.transform.position, player.transform.position);
        if (distance <= GreetingDistance)
        {
            if (tools.TryStartTutorialGreeting(npc)) Greet();
            return;
        }
        // Once approaching, Cecil keeps following even after the player moves beyond
        // SightDistance.
        if ((!approaching && distance > SightDistance) || Time.time < nextPath) return;
        nextPath = Time.time + 0.75f;
        if (!CecilMushroomGreeting.TryGetApproachPoint(mover.transform.position, player.transform.position,
            agent.agentTypeID, agent.areaMask, path, out Vector3 target)) return;
        // No new move is issued while she is already walking to a destination within 0.75 units of
        // the new point.
        if (approaching && mover.IsMoving() && Vector3.Distance(agent.destination, target) < 0.75f) return;
        approaching = true;
        mover.MoveToMeetingPoint(target);
    }

    void Greet()
    {
        CardenSave.SetInt(GreetedKey, 1);
        CardenSave.RequestCheckpoint();
        mover.ReleaseMeetingHold();
        approaching = false;
    }
}
