/*
 * Keeps Cecil at the player camp waypoint while a story visit is pending, then greets the player
 * on a throttled Tick. GetPendingVisit reads Cecil's story progress from the dialogue manager, and
 * both ShouldWaitAt and Tick depend on it. For visit 7, Tick starts a dialogue-manager
 * conversation in place. For visit 5, it paths Cecil toward the player through the mover and
 * starts a tool-system greeting once he is close. Visits that are already greeted are kept in
 * memory so they are not repeated. The approaching flag records that a meeting move was issued, so
 * the hold can be released later.
 */
using UnityEngine;
using UnityEngine.AI;

// Holds Cecil at the player's camp while a greeting is pending and walks him
// over to greet the player once they come close by.
public sealed class CecilHomeGreeting
{
    readonly NPCMoveTest mover; readonly NavMeshAgent agent; readonly NPCSharedLogic npc;
    readonly NavMeshPath path = new NavMeshPath();
    /// <summary>
    /// Holds visit numbers (5 or 7) that this instance has already greeted. It is kept only in
    /// memory, so a new instance starts empty.
    /// </summary>
    System.Collections.Generic.HashSet<int> greetedVisits =
        new System.Collections.Generic.HashSet<int>();
    /// <summary>
    /// nextCheck and nextPath are Time.time deadlines. approaching becomes true only after
    /// MoveToMeetingPoint is issued.
    /// </summary>
    bool approaching; float nextCheck, nextPath;
    public CecilHomeGreeting(NPCMoveTest mover, NavMeshAgent agent)
    {
        this.mover = mover; this.agent = agent;
        npc = mover.GetComponent<NPCSharedLogic>();
    }

    /// <summary>
    /// Maps story progress to a visit number, with 0 meaning none is pending. Progress 5 gives 5,
    /// progress 7 gives 7, and progress 6 gives 0.
    /// </summary>
    public static int PendingVisit(int progress)
        => progress == 5 || progress == 7 ? progress : 0;

    int GetPendingVisit()
    {
        var dialogue = DialogueManager.Instance;
        // Returns 0 unless this mover is the tutorial manager's Cecil and the dialogue data
        // already has a progress entry.
        if (npc == null || npc.dialogueData == null || dialogue == null
            || TutorialDialogueManager.Instance == null
            || TutorialDialogueManager.Instance.NPCCecil != mover.transform
            || !dialogue.npcStoryProgress.TryGetValue(npc.dialogueData, out int progress))
            return 0;
        return PendingVisit(progress);
    }

    public bool ShouldWaitAt(Transform waypoint)
        => waypoint != null && waypoint == mover.PlayerCampPoint && GetPendingVisit() != 0;

    /// <summary>
    /// Distance 18 passes and 18.1 fails. Any nonzero visit that is not greeted, not busy and has
    /// arrived is accepted within that range.
    /// </summary>
    public static bool CanApproach(int visit, bool greeted, bool busy,
        bool arrived, float distance)
        => visit != 0 && !greeted && !busy
            && arrived && distance <= 18f;

    public void Tick()
    {
        // Checks run at most every 0.15 seconds.
        if (Time.time < nextCheck) return;
        nextCheck = Time.time + 0.15f;

        int visit = GetPendingVisit();
        if (visit == 0)
        {
            // The meeting hold is released only if this class started an approach.
            if (approaching) mover.ReleaseMeetingHold();
            approaching = false;
            return;
        }

        var dialogue = DialogueManager.Instance;
        // Visit 7 never walks. It counts as greeted only when the conversation actually starts,
        // and otherwise retries on the next check. dialogue is non-null here because
        // GetPendingVisit returns 0 without it.
        if (visit == 7)
        {
            if (dialogue.TryStartFirstMorningConversation())
                greetedVisits.Add(visit);
            return;
        }

        var player = playerMovement.Instance;
        var tools = ToolSystem.Instance;
        if (greetedVisits.Contains(visit) || player == null || tools == null
            || mover.PlayerCampPoint == null || !agent.enabled
            || !agent.isOnNavMesh) return;

        float distance = Vector3.Distance(mover.transform.position, player.transform.position);
        // Cecil must be within 8 of the camp point (unless already approaching) and the player
        // within 30 of it, so a greeting never starts away from camp.
        bool sightedAtCamp =
            (approaching
                || Vector3.Distance(mover.transform.position, mover.PlayerCampPoint.position)
                    <= 8f)
            && Vector3.Distance(player.transform.position, mover.PlayerCampPoint.position)
                <= 30f;
        if (!sightedAtCamp) return;

        // A conversation already running with Cecil counts as the greeting.
        if (dialogue.IsDialogueActive && dialogue.ActiveConversationNPC == npc)
        {
            greetedVisits.Add(visit);
            return;
        }
        if (!tools.CanStartTutorialGreeting(npc)) return;

        // Tick passes fixed flags, so only the visit and the 18-unit distance decide here. Once
        // approaching, the distance limit no longer stops the walk.
        if (!approaching && !CanApproach(visit, false, false, true, distance)) return;

        // Within 9 units the greeting starts directly. The hold is released only when the greeting
        // succeeds.
        if (distance <= 9f)
        {
            if (tools.TryStartTutorialGreeting(npc))
            {
                greetedVisits.Add(visit);
                mover.ReleaseMeetingHold();
            }
            return;
        }

        // Path requests are limited to one every 0.75 seconds.
        if (Time.time < nextPath) return;
        nextPath = Time.time + 0.75f;

        Vector3 target;
        if (!CecilMushroomGreeting.TryGetApproachPoint(mover.transform.position,
            player.transform.position, agent.agentTypeID, agent.areaMask, path,
            out target)) return;

        // This avoids re-issuing a move while Cecil is already walking to a destination within
        // 0.75 of the new target.
        if (approaching && mover.IsMoving()
            && Vector3.Distance(agent.destination, target) < 0.75f) return;

        approaching = true;
        mover.MoveToMeetingPoint(target);
    }
}
