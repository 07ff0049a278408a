using UnityEngine;
using UnityEngine.AI;

/// <summary>Finite greeting-time correction for Cecil's first mushroom instruction.</summary>
public sealed class CecilMushroomGreeting
{
    public const string DeliveredKey = "Story.Cecil.MushroomCaveHint.v1";
    public const string CaveObjectiveKey = "Story.Cecil.CaveMushroomObjective.v1";

    /// <summary>
    /// The NPC greeting covers every first entry; this durable guard keeps
    /// ordinary re-entries neutral without invalidating an already committed
    /// Whispering Cave reward when the player exits and re-enters.
    /// </summary>
    public static bool CaveObjectiveActive => CardenSave.GetInt(CaveObjectiveKey) != 0;
    public static void BeginCaveObjective()
    {
        if (CaveObjectiveActive) return;
        CardenSave.SetInt(CaveObjectiveKey, 1);
        CardenSave.RequestCheckpoint();
    }
    public const float MinimumConversationDistance = 5f;
    public const float MaximumConversationDistance = 6.5f;
    public const float ApproachDistance = 6f;

    private readonly NPCMoveTest mover;
    private readonly NPCSharedLogic npc;
    private readonly QuestGiver giver;
    private readonly NavMeshAgent agent;
    private readonly NavMeshPath path = new NavMeshPath();
    private bool approaching;
    private float nextPath;
    private float? previousStoppingDistance;

    public CecilMushroomGreeting(NPCMoveTest mover, NavMeshAgent agent)
    {
        this.mover = mover; this.agent = agent;
        npc = mover.GetComponent<NPCSharedLogic>(); giver = mover.GetComponent<QuestGiver>();
    }

    public static bool WasDelivered => CardenSave.GetInt(DeliveredKey) != 0;
    public static int Collected(QuestSO quest)
    {
        if (quest == null) return 0;
        foreach (QuestRequirement r in quest.requirements) if (r.itemId == "Mushroom") return r.currentAmount;
        return 0;
    }
    /// <summary>Pure gate: only the step-two gather, not a fully delivered quest, is eligible.</summary>
    public static bool IsPending(int stage, int questIndex, bool enabled, bool complete, int collected, bool delivered) =>
        stage == 1 && questIndex == 0 && enabled && !complete && collected == 2 && !delivered;
    public static bool InRange(Vector3 cecil, Vector3 playerGround)
    {
        // Distances are horizontal; the height check allows at most 2.5 units of vertical
        // difference.
        Vector3 d = Vector3.ProjectOnPlane(cecil - playerGround, Vector3.up);
        return Mathf.Abs(cecil.y - playerGround.y) <= 2.5f &&
            d.sqrMagnitude >= MinimumConversationDistance * MinimumConversationDistance &&
            d.sqrMagnitude <= MaximumConversationDistance * MaximumConversationDistance;
    }
    public static bool TooClose(Vector3 cecil, Vector3 playerGround)
    {
        return Mathf.Abs(cecil.y - playerGround.y) <= 2.5f &&
            Vector3.ProjectOnPlane(cecil - playerGround, Vector3.up).sqrMagnitude <
            MinimumConversationDistance * MinimumConversationDistance;
    }
    /// <summary>Search a horizontal ring around the player and prove Cecil can reach it by NavMesh.</summary>
    public static bool TryGetApproachPoint(Vector3 cecil, Vector3 player, int agentType, int areas,
        NavMeshPath path, out Vector3 destination)
    {
        destination = default;
        Vector3 away = Vector3.ProjectOnPlane(cecil - player, Vector3.up).normalized;
        // When Cecil stands on the player, the direction is undefined, so forward is used as the
        // search origin.
        if (away.sqrMagnitude < 0.01f) away = Vector3.forward;
        const float sampleRadius = ApproachDistance;
        var filter = new NavMeshQueryFilter { agentTypeID = agentType, areaMask = areas };
        // Some player poses leave the whole straight-in sector NavMesh-blocked, including inside
        // the already-valid five-unit conversation ring. Search wider only as a bounded fallback.
        for (int i = 0; i < 12; i++)
        {
            int step = (i + 1) / 2;
            // Angles alternate around the straight-in direction: 0, +30, -30, +60, -60 and so on
            // to +180 at i = 11.
            float angle = i == 0 ? 0f : step * 30f * (i % 2 == 1 ? 1f : -1f);
            if (!NavMesh.SamplePosition(player + Quaternion.Euler(0f, angle, 0f) * away * sampleRadius,
                out NavMeshHit hit, 0.65f, filter) || !InRange(hit.position, player)) continue;
            if (!NavMesh.CalculatePath(cecil, hit.position, filter, path) || path.status != NavMeshPathStatus.PathComplete) continue;
            // Unless Cecil already starts too close, a path that cuts inside five units of the
            // player is rejected.
            if (!TooClose(cecil, player) && !PathKeepsDistance(path.corners, player)) continue;
            destination = hit.position;
            return true;
        }
        return false;
    }
    /// <summary>The conversation point is precise, but every progressive corner and terminal stop must leave Cecil speakable.</summary>
    public static bool PathKeepsDistance(Vector3[] corners, Vector3 player)
    {
        const float minimum = MinimumConversationDistance;
        Vector2 p = new Vector2(player.x, player.z);
        for (int i = 1; i < corners.Length; i++)
        {
            Vector2 a = new Vector2(corners[i - 1].x, corners[i - 1].z);
            Vector2 b = new Vector2(corners[i].x, corners[i].z) - a;
            // Projects the player onto each corner segment, clamped to the segment; a degenerate
            // segment uses its start.
            float t = b.sqrMagnitude > 0.0001f ? Mathf.Clamp01(Vector2.Dot(p - a, b) / b.sqrMagnitude) : 0f;
            if ((a + b * t - p).sqrMagnitude < minimum * minimum) return false;
        }
        // An empty corner list is never accepted as a path.
        return corners.Length > 0;
    }

    public void Tick()
    {
        // The saved stopping distance is put back once neither an approach nor a walking
        // conversation still needs it.
        if (previousStoppingDistance.HasValue && !mover.IsWalkingConversation && !approaching) RestoreStoppingDistance();
        var tutorial = TutorialDialogueManager.Instance; var dialogues = DialogueManager.Instance;
        if (npc == null || npc.dialogueData == null || giver == null ||
            tutorial == null || tutorial.NPCCecil != mover.transform ||
            dialogues == null || !dialogues.npcStoryProgress.TryGetValue(npc.dialogueData, out int stage)) return;
        var player = playerMovement.Instance;
        if (player == null || CardenPauseMenu.IsPaused || !agent.enabled || !agent.isOnNavMesh || mover.IsDockDeparting ||
            (SleepManager.Instance != null && SleepManager.Instance.isSleeping)) return;
        if (dialogues.IsDialogueActive && dialogues.ActiveConversationNPC == npc && WasDelivered)
        {
            // A walk/wait stop can place Cecil just inside the firm greeting distance. Re-open that
            // large authored answer as soon as the player asks again; only exact greeting beats defer.
            if (mover.IsWalkingConversation || TooClose(mover.transform.position, PlayerGround(player))) RequestApproach(player);
            return;
        }
        QuestSO quest = giver.GetCurrentQuest();
        if (!IsPending(stage, giver.currentQuestIndex, quest != null && quest.QuestEnabled,
            quest != null && quest.IsQuestComplete, Collected(quest), WasDelivered))
        {
            // The greeting may have started just as delivery completed. End only systemic walking;
            // never restart greeting or manufacture an interaction from this fallback.
            if (approaching)
            {
                approaching = false;
                RestoreStoppingDistance();
                mover.ReleaseMeetingHold();
                // Only stage 1 sends Cecil back to the dock; other stages keep their own routing.
                if (stage == 1) mover.MoveToWaypoint(NPCMoveTest.WaypointLocation.DockStationWP);
            }
            return;
        }
        var tools = ToolSystem.Instance;
        // Any approach/greeting release already gets a same-frame replacement from Dialogue or the
        // read-only conversation fallback. Waiting here would add a one-frame return to ordinary patrol.
        if (player == null || tools == null || CardenPauseMenu.IsPaused || dialogues.IsDialogueActive ||
            (SleepManager.Instance != null && SleepManager.Instance.isSleeping) || !agent.enabled ||
            !agent.isOnNavMesh || mover.IsDockDeparting) return;
        if (tools.CanStartTutorialGreeting(npc) && dialogues.TryStartMushroomCaveHint(npc))
        {
            // AlreadyInGreetingDistance releases and advances stage 1 -> 2 synchronously. A
            // disposable approach is awaiting commit until the NEXT tutorial sentence arrives
            // (>=MinimumSecondsToEnd), so a timed artwall/cave cutoff just in that window would
            // strand Cecil at 5-6.5 units forever. The only permanent state must be stage 2.
            approaching = false;
            nextPath = 0f;
            RequestApproach(player);
            // The approach is treated as disposable here, so a cutoff cannot leave approaching
            // set; only stage 2 persists.
            approaching = false;
        }
        else RequestApproach(player);
    }

    private void RequestApproach(playerMovement player)
    {
        Vector3 ground = PlayerGround(player);
        if (InRange(mover.transform.position, ground)) {
            // A walk/wait release already preserves his committed walking stop. Wait for
            // playerMovement's next-tick authoritative ground, then resume it and let Dialogue's
            // same-tick walking branch assert; no competing non-walking fallback can appear here.
            if (mover.IsWalkingConversation) mover.CompleteMushroomHintApproach();
            RestoreStoppingDistance();
            return;
        }
        // Path searches run at most every 0.25 seconds, and after a failed search only every 2
        // seconds.
        if (Time.time < nextPath) return;
        nextPath = Time.time + .25f;
        if (!TryGetApproachPoint(mover.transform.position, ground, agent.agentTypeID, agent.areaMask, path, out Vector3 sample))
        {
            nextPath = Time.time + 2f;  // Reconsider slowly if the mesh or player pose changes.
            return;
        }
        // NavMesh resampling above is throttled to 4 Hz; an unchanged destination keeps the current walk.
        if ((approaching || mover.IsWalkingConversation) && mover.IsMoving() &&
            Vector3.Distance(agent.destination, sample) < 0.75f) return;
        // Release an impossible walk stop before committing the stronger approach privilege.
        if (!mover.IsWalkingConversation && TooClose(mover.transform.position, ground) &&
            DialogueManager.Instance != null && DialogueManager.Instance.ActiveConversationNPC == npc)
            mover.StartMushroomHintInteraction();
        approaching = !mover.IsWalkingConversation;
        // Only the first override saves the original stopping distance, so nested approaches
        // restore the true value.
        if (!previousStoppingDistance.HasValue) previousStoppingDistance = agent.stoppingDistance;
        // The conversation point is already five metres into safety. A finite stopping tolerance
        // must not make Cecil report arrival while still 4.6-4.8 units away; DialogueManager can
        // release an approach with 6.0 strictly required, but must never force a short fallback.
        agent.stoppingDistance = Mathf.Min(agent.stoppingDistance, .15f);
        mover.MoveToMeetingPoint(sample);
    }

    private void RestoreStoppingDistance()
    {
        if (!previousStoppingDistance.HasValue) return;
        if (agent != null) agent.stoppingDistance = previousStoppingDistance.Value;
        previousStoppingDistance = null;
    }
    private static Vector3 PlayerGround(playerMovement player)
    {
        Vector3 p = player.transform.position;
        var cc = player.GetComponent<CharacterController>();
        // Uses the controller's bottom so height tests compare feet to Cecil's ground position.
        if (cc != null && cc.enabled) p.y = cc.bounds.min.y;
        return p;
    }
}
