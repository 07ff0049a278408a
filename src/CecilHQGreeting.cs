/*
 * Decides which tutorial meeting with Cecil is pending, lays a breadcrumb trail toward it, and
 * starts her greeting once the player reaches her. Each Tick runs at most once every 0.15 unscaled
 * seconds and reads the pending visit (0 to 4). It sends Cecil to the HQ meeting point for the
 * crafting visit, works out whether she has arrived, refreshes the trail through UpdateRoute, and
 * finally tries the greeting. greetedVisit records the last greeted visit, so each visit greets
 * only once. The static predicates take plain values, which keeps the decision rules apart from
 * the scene lookups.
 */
using System;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.EventSystems;

/// <summary>
/// Tutorial only: guides the player to Cecil's pending meeting point and starts
/// her greeting once both have arrived.
/// </summary>
public sealed class CecilHQGreeting
{
    readonly NPCMoveTest mover;
    readonly NPCSharedLogic npc;
    float nextCheck;
    /// <summary>
    /// Visit number last greeted. A pending visit equal to it counts as done, so that visit neither
    /// guides nor greets again. It starts at 0, which also means no visit.
    /// </summary>
    int greetedVisit;
    /// <summary>
    /// The trail component and its target transform are created on first guidance and reused
    /// afterwards; the target is moved rather than recreated.
    /// </summary>
    MapGroundRoute meetingRoute;
    Transform meetingDestination;
    /// <summary>
    /// Unscaled time before which no new trail is started. ClearRoute resets it to 0, so guidance
    /// can restart at once.
    /// </summary>
    float nextRouteAttempt;
    /// <summary>
    /// Shared threshold: the trail shows only beyond this distance, and the greeting starts only
    /// within it.
    /// </summary>
    const float GreetingDistance = 10.5f;
    /// <summary>
    /// Latches the move order for visit 4, so Cecil is sent to the meeting point only once. It
    /// resets whenever a different visit is pending.
    /// </summary>
    bool craftingMeetingRequested;

    /// <summary>
    /// GetPendingVisit turns a true result into visit 4, the crafting visit.
    /// </summary>
    public static bool CraftingVisitReady(int progress, bool tablePlaced, int crafts,
                                          bool terminalUnlocked)
    {
        return progress == 10 && tablePlaced && crafts > 0 && !terminalUnlocked;
    }

    public CecilHQGreeting(NPCMoveTest mover)
    {
        this.mover = mover;
        npc = mover.GetComponent<NPCSharedLogic>();
    }

    /// <summary>
    /// Maps story state to a visit. Progress 8 gives 3 and progress 4 gives 1. Otherwise an HQ
    /// invitation with the terminal still locked gives 2, and anything else gives 0. Progress is
    /// checked first, so PendingVisit(8, true, false) returns 3, not 2.
    /// </summary>
    public static int PendingVisit(int progress, bool invited, bool terminalUnlocked)
    {
        if (progress == 8) return 3;
        if (progress == 4) return 1;
        return invited && !terminalUnlocked ? 2 : 0;
    }

    int GetPendingVisit()
    {
        // Nothing is pending while another meetup is active, when this mover is not the tutorial's
        // Cecil, when her story progress is unknown, or once her quest is turned in.
        if (CecilPhaseTwo.HasActiveMeetup) return 0;
        var dialogues = DialogueManager.Instance;
        if (npc == null || npc.dialogueData == null || dialogues == null ||
            TutorialDialogueManager.Instance == null ||
            TutorialDialogueManager.Instance.NPCCecil != mover.transform ||
            !dialogues.npcStoryProgress.TryGetValue(npc.dialogueData, out int progress) ||
            CecilQuestTurnIn.HasCompletedQuest(npc, progress)) return 0;
        // In tutorial phase 1 the crafting visit takes precedence over every visit PendingVisit
        // could return.
        if (TutorialResumeProgress.Phase == 1 &&
            CraftingVisitReady(progress,
                CardenSave.GetInt("Milestones.v1.Card.34", 0) != 0,
                CardFactsProgress.Count("crafts"),
                CardenSave.GetInt("Story.Cecil.HQTerminalUnlocked", 0) != 0))
            return 4;
        return PendingVisit(progress, WalkieTalkieManager.AwaitingHQMeeting,
                            CardenSave.GetInt("Story.Cecil.HQTerminalUnlocked", 0) != 0);
    }

    /// <summary>Whether Cecil should stop at this waypoint to wait for a pending greeting.</summary>
    public bool ShouldWaitAt(Transform waypoint)
    {
        // Only visits 1 and 3 meet at the camp base, so only those make Cecil hold at that
        // waypoint.
        int visit = GetPendingVisit();
        return waypoint != null && waypoint == mover.CampBasePoint && (visit == 1 || visit == 3);
    }

    /// <summary>
    /// Example: visit 2, greeted 0, arrived, not busy and the player 10 units away gives true. At
    /// 11 units it gives false, and guidance applies instead.
    /// </summary>
    public static bool CanGreet(int visit, int greeted, bool arrived, bool busy,
                                float playerDistance)
    {
        return visit != 0 && visit != greeted && arrived && !busy &&
               playerDistance <= GreetingDistance;
    }

    /// <summary>
    /// Visit 3 also needs the pickaxe return request before it is guided. The optional arguments
    /// default to an active tutorial and no request.
    /// </summary>
    public static bool ShouldGuide(int visit, int greeted, bool suppressed, float distance,
                                   bool tutorialActive = true, bool meetingRequested = false)
    {
        return tutorialActive && visit != 0 && visit != greeted && !suppressed &&
               distance > GreetingDistance && (visit != 3 || meetingRequested);
    }

    static bool PickaxeMeetingRequested =>
        LandTutorialManager.Instance != null &&
        LandTutorialManager.Instance.HasRequestedReturnToCecil;

    static bool TutorialTrailActive =>
        LandTutorialManager.Instance != null &&
        LandTutorialManager.Instance.isLandTutorialActive &&
        !TutorialDialogueManager.TutorialSkippedOrDone;

    /// <summary>Removes the guidance trail.</summary>
    public void ClearRoute()
    {
        meetingRoute?.Clear();
        nextRouteAttempt = 0f;
    }

    /// <summary>Guides the player to the pending meeting point.</summary>
    void UpdateRoute(int visit, bool arrived, playerMovement player)
    {
        // A trail requested through the radio meetings takes over, so the HQ trail is dropped.
        if (CecilRadioMeetings.HasRequestedTrail)
        {
            ClearRoute();
            return;
        }
        // Any of these states hides the trail. A missing player counts as suppressed, which keeps
        // player non-null at the Begin call below.
        bool suppressed = player == null || !player.CanMoveNow ||
            mover.IsGuidingPlayer || CardenPauseMenu.IsPaused ||
            (DialogueManager.Instance != null && DialogueManager.Instance.IsDialogueActive) ||
            (SleepManager.Instance != null && SleepManager.Instance.isSleeping) ||
            (systemManager.Instance != null && systemManager.Instance.IsAnyMenuOpen) ||
            (HomeEditorManager.Instance != null && HomeEditorManager.Instance.isEditorOpen) ||
            (defaultMapNav.Instance != null && defaultMapNav.Instance.isDeveloperOpen);
        // Once Cecil has arrived, the trail points at her. Otherwise visits 1 and 3 head for the
        // camp base and the rest for the HQ meeting position; if that position is unavailable,
        // there is no trail.
        Vector3 destination;
        if (arrived) destination = mover.transform.position;
        else if ((visit == 1 || visit == 3) && mover.CampBasePoint != null)
            destination = mover.CampBasePoint.position;
        else if (!DialogueManager.TryGetHQMeetingPosition(out destination))
        {
            ClearRoute();
            return;
        }
        float distance = player != null
            ? Vector3.Distance(player.transform.position, destination) : 0f;
        if (!ShouldGuide(visit, greetedVisit, suppressed, distance, TutorialTrailActive,
                         PickaxeMeetingRequested))
        {
            ClearRoute();
            return;
        }
        // Moving the existing target keeps a running trail pointed at the current destination
        // without restarting it.
        if (meetingDestination != null) meetingDestination.position = destination;
        if (meetingRoute != null && meetingRoute.IsFollowing(meetingDestination)) return;
        // A new start is attempted at most once every 10 unscaled seconds.
        if (Time.unscaledTime < nextRouteAttempt) return;
        nextRouteAttempt = Time.unscaledTime + 10f;
        var breadcrumbs = NPCBreadCrumb.Instance;
        if (breadcrumbs == null || breadcrumbs.BreadcrumbPrefab == null) return;
        // The target is parented to Cecil, then placed at the destination in world space.
        if (meetingDestination == null)
        {
            meetingDestination = new GameObject("HQ Meeting Trail Destination").transform;
            meetingDestination.SetParent(mover.transform, false);
            meetingDestination.position = destination;
        }
        if (meetingRoute == null)
            meetingRoute = mover.gameObject.AddComponent<MapGroundRoute>();
        // The callback keeps the trail alive only while the tutorial trail is active and this same
        // ungreeted visit is still pending. The visit value is captured from this call.
        meetingRoute.Begin(null, player.transform, meetingDestination,
            breadcrumbs.BreadcrumbPrefab, false, GreetingDistance,
            MapGroundRoute.TrailReason.TutorialHQMeeting, () =>
                TutorialTrailActive && visit != greetedVisit && GetPendingVisit() == visit &&
                (visit != 3 || PickaxeMeetingRequested));
    }

    public void Tick()
    {
        // Uses unscaled time, so checks continue while the time scale is 0.
        if (Time.unscaledTime < nextCheck) return;
        nextCheck = Time.unscaledTime + 0.15f;
        int visit = GetPendingVisit();
        if (visit != 4) craftingMeetingRequested = false;
        var player = playerMovement.Instance;
        var tools = ToolSystem.Instance;
        // For the crafting visit Cecil is sent once to the HQ meeting point. This happens only
        // when no dialogue is running and her NavMeshAgent is on the navmesh; otherwise a later
        // tick tries again.
        if (visit == 4 && !craftingMeetingRequested &&
            (DialogueManager.Instance == null || !DialogueManager.Instance.IsDialogueActive) &&
            DialogueManager.TryGetHQMeetingPosition(out Vector3 craftingDestination))
        {
            var agent = mover.GetComponent<NavMeshAgent>();
            if (agent != null && agent.enabled && agent.isOnNavMesh)
            {
                mover.MoveToMeetingPoint(craftingDestination);
                craftingMeetingRequested = true;
            }
        }
        if (visit == 0 || visit == greetedVisit || player == null || tools == null)
        {
            ClearRoute();
            return;
        }

        // Arrival means Cecil is within 4 units of the camp base for visits 1 and 3, or within 4
        // units of the HQ meeting point for any visit.
        bool arrived = (visit == 1 || visit == 3) && mover.CampBasePoint != null &&
            Vector3.Distance(mover.transform.position, mover.CampBasePoint.position) <= 4f;
        if (!arrived && DialogueManager.TryGetHQMeetingPosition(out Vector3 meetingPoint))
            arrived |= Vector3.Distance(mover.transform.position, meetingPoint) <= 4f;
        UpdateRoute(visit, arrived, player);
        // A conversation already running with this NPC after arrival counts as the greeting.
        if (arrived &&
            DialogueManager.Instance.IsDialogueActive &&
            DialogueManager.Instance.ActiveConversationNPC == npc)
        {
            greetedVisit = visit;
            ClearRoute();
            return;
        }
        // This distance is measured to Cecil herself, not to the trail's destination.
        float distance = Vector3.Distance(player.transform.position, mover.transform.position);
        if (!CanGreet(visit, greetedVisit, arrived, !tools.CanStartTutorialGreeting(npc), distance))
            return;
        // greetedVisit advances only when the greeting actually starts, so a refused attempt is
        // retried on a later tick.
        if (tools.TryStartTutorialGreeting(npc))
        {
            greetedVisit = visit;
            ClearRoute();
        }
    }
}
