/*
 * Drives one NavMeshAgent NPC through a three-state machine (Idle, MoveToWaypoint, Roam) that
 * Update runs each frame, together with outing-escort pacing, tutorial travel controls, dock
 * departure and area greeting ticks, before it sets agent speed and animator parameters. Ink
 * functions, radio meetings and interaction systems call the public methods, which reset the path,
 * flags and pace, and the per-frame logic then carries on from that state. While roaming, the NPC
 * may stop to watch a nearby bug, claiming it through CecilObservedBug and releasing it in
 * EndBugObservation. When leading, speed follows the player's pace, is then capped by braking,
 * corner and heading limits, and the animation playback rate follows the speed actually reached.
 * Flags such as isInteracting, walkingConversation, movementFrozen and holdAtDestination are
 * shared by these paths and gate one another.
 */
using UnityEngine;
using UnityEngine.AI; 
using System.Collections;

/// <summary>
/// Awake reads agent.speed straight after GetComponent with no null check, so this attribute must
/// keep the agent on the object.
/// </summary>
[RequireComponent(typeof(NavMeshAgent))]
public class NPCMoveTest : MonoBehaviour
{
    public bool IsObserving => isObserving;
    /// <summary>
    /// lessonObservation alone is not enough; it must be paired with an observation still running,
    /// because lesson claims are cleared together with isObserving in EndBugObservation.
    /// </summary>
    public bool IsLessonObservation => lessonObservation && isObserving;

    // Public entry point for Ink
    public void EnableBerryAreaGreeting()
    {
        // The null-conditional covers an Ink call that arrives before Awake has built the helper.
        berryGreeting?.EnableAreaGreeting();
    }

    public enum NPCState { Idle, MoveToWaypoint, Roam }

    /// <summary>
    /// Ink passes these names as strings to System.Enum.TryParse, so they must match the Ink text
    /// exactly. None has no transform in GetWaypointTransform, so a move to it starts nothing.
    /// </summary>
    public enum WaypointLocation
    {
        None,
        GardenWP,
        StartBeachWP,
        DockStationWP,
        BaseStairsWP,
        TopStairsWP,
        MainWorldStartWP,
        PlayerCampWP,
        CampPondWP,
        CampBaseWP,
        FirePitBaseWP
    }

    [Header("Waypoint Transforms")]
    public Transform GardenPoint;
    public Transform StartBeachPoint;
    public Transform DockStationPoint;
    public Transform BaseStairsPoint;
    public Transform TopStairsPoint;
    public Transform MainWorldStartPoint;
    public Transform PlayerCampPoint;
    public Transform CampPondPoint;
    public Transform CampBasePoint;
    public Transform FirePitBasePoint;

    // -------------------------
    // STATE
    // -------------------------
    [SerializeField] private NPCState currentState = NPCState.Idle;
    /// <summary>
    /// Null while heading to meetingPosition instead of a named waypoint. Greeting helpers test
    /// this transform in ShouldWaitAt, and tutorial travel uses it as the target when set.
    /// </summary>
    private Transform currentWaypoint;

    // -------------------------
    // ROAM
    // -------------------------
    private float roamTimer;

    // -------------------------
    // OBSERVE
    // -------------------------
    private bool isObserving;
    /// <summary>
    /// Counts down during a timed observation and ends it at zero. Lesson observations never
    /// decrement it.
    /// </summary>
    private float observeTimer;
    /// <summary>
    /// Length of the NPC-Observe clip found in Awake. It stays zero when no such clip exists, which
    /// blocks flying observations because they need a clip longer than NotebookStartTime.
    /// </summary>
    private float observeClipDuration;
    /// <summary>
    /// A Time.time value; spontaneous observations are refused before it.
    /// </summary>
    private float nextBugObservationAt;
    private bool observingFlyingBug;
    /// <summary>
    /// Seconds left in the initial look at a flying bug, shown with the Idle pose, before the clip
    /// jumps to its notebook section.
    /// </summary>
    private float flyingLookTimer;
    /// <summary>
    /// Seconds into the observe clip where flying observations begin. It is divided by the clip
    /// length to get a normalized start, e.g. 3.8 / 5 s = 0.76.
    /// </summary>
    private const float NotebookStartTime = 3.8f;
    /// <summary>
    /// The claim component on the watched bug. Every claim that succeeds is handed back through
    /// Release in EndBugObservation.
    /// </summary>
    private CecilObservedBug observedBug;
    /// <summary>
    /// Set when BeginLessonObservation succeeds. Such an observation loops until
    /// FinishLessonObservation or an interruption ends it.
    /// </summary>
    private bool lessonObservation;

    // -------------------------
    // BLINK
    // -------------------------
    private Coroutine blinkRoutine;

    // -------------------------
    // Interaction Flag
    // -------------------------
    private bool isInteracting;
    /// <summary>
    /// A conversation during which the NPC keeps walking. UpdateStateLogic still runs, speed is
    /// raised, and reaching the destination leads to close roaming.
    /// </summary>
    private bool walkingConversation;
    /// <summary>
    /// Centre of the roam circle. It is set when roaming starts, so roaming stays near where the
    /// NPC stopped instead of drifting with each leg.
    /// </summary>
    private Vector3 roamAnchor;
    private bool hasRoamAnchor;
    /// <summary>
    /// Selects conversationRoamRadius instead of roamRadius for roam targets.
    /// </summary>
    private bool closeRoaming;
    /// <summary>
    /// Records that a move was issued during a conversation, so EndInteraction resumes that trip
    /// instead of switching to close roaming.
    /// </summary>
    private bool travelRequestedDuringInteraction;

    [Header("Components")]
    [SerializeField] private Animator NPCAnim;

    [Header("Observe Settings")]
    [SerializeField] private bool allowObserve = true;
    /// <summary>
    /// The minimum observation length; a longer observe clip extends it.
    /// </summary>
    [SerializeField] private float observeDuration = 2f;
    /// <summary>
    /// A horizontal radius for spontaneous observations. BeginLessonObservation compares it with
    /// full 3D distance.
    /// </summary>
    [SerializeField, Min(0.5f)] private float bugObservationRange = 3f;
    /// <summary>
    /// Rolled only after a candidate is found and the cooldown is already scheduled, so a failed
    /// roll still waits a full cooldown.
    /// </summary>
    [SerializeField, Range(0f, 1f)] private float bugObservationChance = 0.6f;
    /// <summary>
    /// When the max is below the min, ScheduleNextBugObservation uses the min exactly.
    /// </summary>
    [SerializeField, Min(1f)] private float bugObservationCooldownMin = 20f;
    [SerializeField, Min(1f)] private float bugObservationCooldownMax = 35f;

    [Header("Blink Settings")]
    [SerializeField] private bool enableBlink = true;
    /// <summary>
    /// One blink cycle lasts blinkInterval + blinkDuration, e.g. 5 + 1 = 6 seconds.
    /// </summary>
    [SerializeField] private float blinkInterval = 5f;
    [SerializeField] private float blinkDuration = 1f;

    [Header("Roam Settings")]
    [SerializeField] private bool allowRoam = true;
    /// <summary>
    /// Used for normal roaming; close roaming after a conversation uses conversationRoamRadius.
    /// </summary>
    [SerializeField] private float roamRadius = 5f;
    /// <summary>
    /// A random pause in this range follows each roam leg and each ended observation.
    /// </summary>
    [SerializeField] private float roamDelayMin = 3f;
    [SerializeField] private float roamDelayMax = 6f;
    [SerializeField, Min(0.5f)] private float conversationRoamRadius = 3f;

    private NavMeshAgent agent;
    /// <summary>
    /// The inspector speed captured in Awake. It is the floor for lead pace and the value
    /// RestoreStandardPace puts back.
    /// </summary>
    private float standardMoveSpeed;
    private float standardAnimationSpeed;
    private bool leadingPlayer;
    private bool movementFrozen;
    /// <summary>
    /// When true, arriving at the destination leaves the NPC Idle instead of roaming.
    /// </summary>
    private bool holdAtDestination;
    private bool radioMeetingPending;
    /// <summary>
    /// The last meeting target. It also serves as the escort and tutorial target when no waypoint
    /// transform is set.
    /// </summary>
    private Vector3 meetingPosition;
    /// <summary>
    /// While leading, speed is at least the player's pace times this, e.g. player walk 4 → 4.6.
    /// </summary>
    private const float LeadSpeedMultiplier = 1.15f;
    /// <summary>
    /// Smoothed toward the requested rate each frame in UpdateAnimation and reset to 1 whenever
    /// pace is restored.
    /// </summary>
    private float movementPlaybackRate = 1f;
    /// <summary>
    /// SetFloat on the rate parameter happens only when Awake found a float parameter with this
    /// hash in the animator.
    /// </summary>
    private bool hasMovementPlaybackRate;
    /// <summary>
    /// A preallocated buffer for GetCornersNonAlloc. Only the first three corners are read, to
    /// judge the next turn.
    /// </summary>
    private readonly Vector3[] pathCorners = new Vector3[32];
    private static readonly int MovementPlaybackRate =
        Animator.StringToHash("MovementPlaybackRate");
    /// <summary>
    /// Slack added to stoppingDistance for arrival checks, e.g. stoppingDistance 0.5 counts as
    /// arrived at 0.52.
    /// </summary>
    private const float ArrivalTolerance = 0.02f;
    private CecilBerryGreeting berryGreeting;
    private CecilMushroomGreeting mushroomGreeting;
    private CecilHQGreeting hqGreeting;
    private CecilHomeGreeting homeGreeting;
    private CecilQuestTurnIn questTurnIn;
    private CecilBeachGreeting beachGreeting;
    private CecilDockDeparture dockDeparture;
    private CecilTutorialTravel tutorialTravel;
    public bool IsWalkingConversation => walkingConversation;
    public bool HasRadioMeeting => radioMeetingPending;
    /// <summary>
    /// Every dock-departure branch depends on this; a helper that is missing counts as not
    /// departing.
    /// </summary>
    public bool IsDockDeparting => dockDeparture != null && dockDeparture.Active;
    /// <summary>
    /// 1 while a dock departure is in progress, so Start can resume it after a reload;
    /// ReturnForHQMeeting writes 0.
    /// </summary>
    private const string DockDepartureSaveKey = "Story.Cecil.DockDeparture";
    /// <summary>
    /// outingEscort turns on player-aware pacing toward a meeting point; outingWaiting holds the
    /// hysteresis result between frames.
    /// </summary>
    private bool outingEscort, outingWaiting;
    /// <summary>
    /// Raised when a waypoint or meeting is reached, except when that arrival ends a walking
    /// conversation.
    /// </summary>
    public System.Action OnArrivedAtDestination;

    // =========================
    // INIT
    // =========================
    private void Awake()
    {
        // The helpers below receive this agent, so it must be fetched before they are built.
        agent = GetComponent<NavMeshAgent>();
        berryGreeting = new CecilBerryGreeting(this, agent);
        mushroomGreeting = new CecilMushroomGreeting(this, agent);
        hqGreeting = new CecilHQGreeting(this);
        homeGreeting = new CecilHomeGreeting(this, agent);
        questTurnIn = new CecilQuestTurnIn(this);
        beachGreeting = new CecilBeachGreeting(this);
        dockDeparture = new CecilDockDeparture(this, agent);
        tutorialTravel = new CecilTutorialTravel(this, agent);
        // Captured before any pace change, so it is the inspector speed that later restores return
        // to.
        standardMoveSpeed = agent.speed;
        agent.autoBraking = true;
        // Falls back to 1 when no animator is assigned, so the later divisions by this value stay
        // defined.
        standardAnimationSpeed = NPCAnim != null ? NPCAnim.speed : 1f;

        // Scans the controller's parameters once so that per-frame SetFloat calls run only when
        // the parameter exists as a float.
        if (NPCAnim != null)
        {
            foreach (var parameter in NPCAnim.parameters)
            {
                if (parameter.nameHash == MovementPlaybackRate &&
                    parameter.type == AnimatorControllerParameterType.Float)
                {
                    hasMovementPlaybackRate = true;
                }
            }
        }

        // Looks up the observe clip by name; when several clips share that name, the last one
        // listed sets the duration.
        if (NPCAnim != null && NPCAnim.runtimeAnimatorController != null)
        {
            foreach (AnimationClip clip in NPCAnim.runtimeAnimatorController.animationClips)
            {
                if (clip.name == "NPC-Observe")
                {
                    observeClipDuration = clip.length;
                }
            }
        }

        // Adds a footsteps component only when the object does not already have one.
        if (GetComponent<RenlaniaNpcFootsteps>() == null)
            gameObject.AddComponent<RenlaniaNpcFootsteps>();
    }

    public void EscortEveningOuting(Vector3 destination)
    {
        // A new radio meeting is requested only when no escort is active or its meeting has
        // lapsed; a refused request leaves the escort off and skips pacing.
        if (!outingEscort || !HasRadioMeeting)
        {
            if (!CecilRadioMeetings.Request(this, destination, "Cecil.EveningOuting.Dinner"))
                return;
            outingEscort = true;
        }

        UpdateOutingEscortPace();
    }

    private void UpdateOutingEscortPace()
    {
        // Pacing only touches a usable agent and never overrides a conversation or freeze, which
        // set isStopped themselves.
        if (agent == null || !agent.enabled || !agent.isOnNavMesh || isInteracting || movementFrozen)
            return;

        // With no player instance, a fixed vector of length about 173 is used, so the distance
        // rules treat the player as far away.
        Vector3 player = playerMovement.Instance != null
            ? playerMovement.Instance.transform.position - transform.position
            : Vector3.one * 100f;
        // Uses the agent's next steering corner once the path is ready; before that, the straight
        // line to the meeting point gives the travel direction.
        Vector3 target = agent.hasPath && !agent.pathPending
            ? agent.steeringTarget - transform.position
            : meetingPosition - transform.position;
        // Distance is taken before y is zeroed, so height differences count toward it; the
        // direction test below uses only the flat vectors.
        float distance = player.magnitude;
        player.y = target.y = 0f;

        // A positive dot product means the player lies in the direction of travel, so the NPC
        // never waits. Otherwise it stops beyond 12 units and moves again under 9; between 9 and
        // 12 it keeps the previous choice, e.g. it stays stopped at 10 units after a wait has
        // started.
        if (Vector3.Dot(player, target) > 0f) outingWaiting = false;
        else if (distance > 12f) outingWaiting = true;
        else if (distance < 9f) outingWaiting = false;

        agent.isStopped = outingWaiting;
    }

    private void Update()
    {
        // During a celebration every update, including state, animation and pacing, is skipped.
        if (GetComponent<NPCSharedLogic>()?.IsCelebrating == true) return;
        // Escort pacing runs before UpdateStateLogic, so its isStopped value is already in place
        // when arrival is checked; HandleWaypointMovement ignores a stopped agent.
        if (outingEscort) UpdateOutingEscortPace();
        UpdateTutorialTravel();
        UpdateStateLogic();
        // A dock departure replaces all area greeting ticks, but pace and animation still update.
        if (IsDockDeparting)
        {
            dockDeparture.Tick();
            UpdateLeadPace();
            UpdateAnimation();
            return;
        }
        // Automatic Area Trigger Logic
        beachGreeting?.Tick();
        mushroomGreeting?.Tick();
        questTurnIn?.Tick();
        berryGreeting?.Tick();
        hqGreeting?.Tick();
        homeGreeting?.Tick();

        UpdateLeadPace();
        UpdateAnimation();
    }

    private void UpdateTutorialTravel()
    {
        TutorialDialogueManager dialogue = TutorialDialogueManager.Instance;
        // Tutorial travel is active for the tutorial's NPC when a radio meeting without escort is
        // pending, or while the land phase (Phase 1) is unfinished.
        bool tutorialActive = dialogue != null &&
             dialogue.NPCCecil == transform &&
             ((!outingEscort && radioMeetingPending) ||
              (TutorialResumeProgress.Phase == 1 &&
               !dialogue.isTutorialComplete));
        // Controls are offered only while heading to a waypoint unescorted and nothing else owns
        // input: no conversation, freeze, pause, dialogue other than a radio call about this
        // meeting, sleep, menu, home editor or developer map.
        bool controlsAvailable = tutorialActive &&
            currentState == NPCState.MoveToWaypoint && !leadingPlayer &&
            !IsDockDeparting && !isInteracting && !movementFrozen &&
            !CardenPauseMenu.IsPaused &&
            (DialogueManager.Instance == null ||
             !DialogueManager.Instance.IsDialogueActive || (radioMeetingPending && DialogueManager.Instance.IsRadioDialogue)) &&
            (SleepManager.Instance == null || !SleepManager.Instance.isSleeping) &&
            (systemManager.Instance == null || !systemManager.Instance.IsAnyMenuOpen) &&
            (HomeEditorManager.Instance == null || !HomeEditorManager.Instance.isEditorOpen) &&
            (defaultMapNav.Instance == null || !defaultMapNav.Instance.isDeveloperOpen);
        // Ticked every frame, so the helper also sees when controls turn unavailable; the target
        // falls back to meetingPosition when no waypoint transform is set.
        tutorialTravel?.Tick(controlsAvailable,
            currentWaypoint != null ? currentWaypoint.position : meetingPosition,
            radioMeetingPending);
    }

    // =========================
    // INK TRIGGERS
    // =========================
    public void MoveFromInk(string waypointName)
    {
        // An unknown name only logs an error; a known name without a transform gives no movement.
        if (System.Enum.TryParse(waypointName, out WaypointLocation targetWaypoint))
        {
            // During a radio call the move becomes a radio meeting at the waypoint, tagged with
            // the active call id, instead of an immediate walk.
            if (DialogueManager.Instance != null &&
                DialogueManager.Instance.IsRadioDialogue)
            {
                Transform destination = GetWaypointTransform(targetWaypoint);
                if (destination != null)
                {
                    CecilRadioMeetings.Request(this, destination.position,
                        WalkieTalkieManager.Instance?.ActiveCallId);
                }
                return;
            }

            MoveToWaypoint(targetWaypoint);
        }
        else
        {
            Debug.LogError("Invalid waypoint name: " + waypointName);
        }
    }

    public void LeadPlayerFromInk(string waypointName)
    {
        // Passing true only asks for an escort; StartWaypoint keeps it only for tutorial
        // checkpoint waypoints.
        if (System.Enum.TryParse(waypointName, out WaypointLocation targetWaypoint))
        {
            StartWaypoint(targetWaypoint, true);
            return;
        }

        Debug.LogError("Invalid lead-player waypoint: " + waypointName);
    }

    // Kept public so other systems (Tutorial) can still use it
    public void MoveToWaypoint(WaypointLocation waypoint)
    {
        // Plain travel with no escort and no breadcrumb lead.
        StartWaypoint(waypoint, false);
    }

    private void StartWaypoint(WaypointLocation waypoint, bool leadPlayer)
    {
        // The radio meeting and any observation are dropped before the transform lookup, so an
        // unassigned waypoint still cancels them.
        ClearRadioMeeting();
        EndBugObservation(false);
        // A guidance request stays queued until the conversation closes.
        if (isInteracting) travelRequestedDuringInteraction = true;

        // Guidance Ink may name a future destination. Only checkpoint arrivals
        // earn the escort this run.
        leadPlayer &= IsTutorialLeadWaypoint(waypoint);

        Transform targetPoint = GetWaypointTransform(waypoint);

        if (targetPoint == null) return;

        // The old path is reset before the new destination so a stale route cannot be checked for
        // arrival.
        agent.ResetPath();
        // In a non-walking conversation the path is planned but held stopped; EndInteraction later
        // releases it through travelRequestedDuringInteraction.
        agent.isStopped = isInteracting && !walkingConversation;
        currentWaypoint = targetPoint;
        holdAtDestination = false;
        leadingPlayer = leadPlayer;
        agent.SetDestination(targetPoint.position);
        currentState = NPCState.MoveToWaypoint;
        // Applies lead speed straight away instead of waiting for the next Update.
        UpdateLeadPace();
        // Breadcrumb guidance gets a predicate instead of a snapshot, so it can stop as soon as
        // the lead conditions fail.
        NPCBreadCrumb.Instance?.SetTravelGuidance(leadPlayer,
            () => IsTutorialLeadActive);
    }

    public static bool IsTutorialLeadWaypoint(WaypointLocation waypoint)
    {
        // Only these four checkpoints allow the NPC to lead the player.
        return waypoint == WaypointLocation.DockStationWP ||
               waypoint == WaypointLocation.BaseStairsWP ||
               waypoint == WaypointLocation.CampBaseWP ||
               waypoint == WaypointLocation.PlayerCampWP;
    }

    public bool IsGuidingPlayer => IsTutorialLeadActive;

    /// <summary>
    /// Leading counts only while travelling to a waypoint as the tutorial's NPC during an active
    /// land tutorial that has not been skipped or finished.
    /// </summary>
    private bool IsTutorialLeadActive =>
        isActiveAndEnabled && leadingPlayer &&
        currentState == NPCState.MoveToWaypoint && !IsDockDeparting &&
        LandTutorialManager.Instance != null &&
        LandTutorialManager.Instance.isLandTutorialActive &&
        !TutorialDialogueManager.TutorialSkippedOrDone &&
        TutorialDialogueManager.Instance != null &&
        TutorialDialogueManager.Instance.NPCCecil == transform;

    public void EnableRoam()
    {
        // With roaming disabled, state and anchor stay unchanged.
        if (!allowRoam) return;
        // The roam circle is centred where the NPC is now; an existing path is still followed
        // until HandleRoam sees it reached.
        roamAnchor = transform.position;
        hasRoamAnchor = true;
        closeRoaming = false;
        // Zero lets HandleRoam choose the first roam leg, or start an observation, on its next
        // pass.
        roamTimer = 0f;
        currentState = NPCState.Roam;
        leadingPlayer = false;
        RestoreStandardPace();
        NPCBreadCrumb.Instance?.ClearAllBreadcrumbs();
    }

    public void MoveToMeetingPoint(Vector3 position)
    {
        // Escort flags are cleared here, so a caller that wants escort pacing must set
        // outingEscort after this runs.
        outingEscort = outingWaiting = false;
        EndBugObservation(false);
        if (isInteracting) travelRequestedDuringInteraction = true;
        // The observation is ended and the travel flag set before this check, so they happen even
        // when the agent cannot move.
        if (agent == null || !agent.enabled || !agent.isOnNavMesh) return;
        meetingPosition = position;
        // Meetings always finish Idle at the point instead of roaming away.
        holdAtDestination = true;
        currentWaypoint = null;
        leadingPlayer = false;
        agent.ResetPath();
        agent.isStopped = false;
        agent.SetDestination(position);
        currentState = NPCState.MoveToWaypoint;
        UpdateLeadPace();
        NPCBreadCrumb.Instance?.ClearAllBreadcrumbs();
    }

    public bool RequestRadioMeeting(Vector3 position)
    {
        // While visit logic controls presence, the tutorial's NPC accepts meetings only during a
        // visit.
        if (CecilVisits.ControlsPresence &&
            TutorialDialogueManager.Instance?.NPCCecil == transform &&
            !CecilVisits.IsVisiting)
            return false;
        // A repeat request for the same meeting, within 0.1 units (0.01 squared), returns true
        // without restarting, as long as the NPC is still travelling or already idle within 2
        // units of the point.
        if (radioMeetingPending && !movementFrozen && currentWaypoint == null &&
            (meetingPosition - position).sqrMagnitude < 0.01f &&
            (currentState == NPCState.MoveToWaypoint ||
             (currentState == NPCState.Idle && Vector3.Distance(transform.position, position) <= 2f)))
            return true;
        // A departing or hidden NPC is brought back and reactivated before navigation is set up.
        if (IsDockDeparting || !gameObject.activeInHierarchy) ReturnForHQMeeting();
        // May snap the NPC onto the NavMesh; the agent check after it refuses the meeting when no
        // surface was found.
        InitializeNavigation();
        if (agent == null || !agent.enabled || !agent.isOnNavMesh) return false;
        movementFrozen = false;
        MoveToMeetingPoint(position);
        // Set last, after MoveToMeetingPoint has reset the travel state.
        radioMeetingPending = true;
        return true;
    }

    private void ClearRadioMeeting()
    {
        // Escort flags are cleared on every call; the meeting registry is told only when a meeting
        // was pending.
        outingEscort = outingWaiting = false;
        if (!radioMeetingPending) return;
        radioMeetingPending = false;
        CecilRadioMeetings.Clear(this);
    }

    /// <summary>
    /// Teleports instead of walking, and reports false when the agent is missing, disabled or the
    /// warp fails.
    /// </summary>
    public bool PlaceAtMeetingPoint(Vector3 position)
    {
        outingEscort = outingWaiting = false;
        if (agent == null) agent = GetComponent<NavMeshAgent>();
        InitializeNavigation();
        if (agent == null || !agent.enabled || !agent.Warp(position)) return false;
        meetingPosition = position;
        holdAtDestination = true;
        currentWaypoint = null;
        // isObserving is cleared before SetIdle, so EndBugObservation inside it releases any
        // claimed bug without rescheduling the cooldown.
        movementFrozen = isInteracting = isObserving = false;
        SetIdle();
        if (NPCAnim != null) NPCAnim.SetBool("Observe", false);
        NPCBreadCrumb.Instance?.ClearAllBreadcrumbs();
        return true;
    }

    /// <summary>
    /// Ends the observation, clears the path, drops the lead and restores normal pace; flags such
    /// as holdAtDestination stay unchanged.
    /// </summary>
    public void SetIdle()
    {
        EndBugObservation(false);
        StopMovement(clearPath: true);
        currentState = NPCState.Idle;
        leadingPlayer = false;
        RestoreStandardPace();
    }

    /// <summary>
    /// Freezing stops the agent but keeps its path, so unfreezing resumes the same route.
    /// </summary>
    public void FreezeMovement(bool freeze)
    {
        movementFrozen = freeze;

        if (freeze)
        {
            EndBugObservation(false);
            StopMovement(clearPath: false);
            RestoreStandardPace();
        }
        else
        {
            agent.isStopped = false;
        }
    }

    public bool IsMoving()
    {
        // Follows state rather than velocity, so it stays true while stopped for a conversation or
        // escort wait.
        return currentState == NPCState.MoveToWaypoint;
    }

    public bool IsStationaryForTutorialGreeting()
    {
        // Any planned travel counts as not stationary, even when the agent is currently still.
        if (currentState == NPCState.MoveToWaypoint || agent == null ||
            !agent.enabled || !agent.isOnNavMesh)
            return false;
        // Stationary means no pending path and either no path or one within tolerance of its end.
        return !agent.pathPending && (!agent.hasPath ||
            agent.remainingDistance <= agent.stoppingDistance + ArrivalTolerance);
    }

    public NPCState GetState()
    {
        return currentState;
    }

    // =========================
    // STATE MACHINE
    // =========================
    private void UpdateStateLogic()
    {
        // Walking conversations keep the state machine running; other conversations and freezes
        // pause it.
        if ((isInteracting && !walkingConversation) || movementFrozen) return;

        switch (currentState)
        {
            case NPCState.MoveToWaypoint:
                HandleWaypointMovement();
                break;

            case NPCState.Roam:
                HandleRoam();
                break;

            case NPCState.Idle:
                break;
        }
    }

    private void HandleWaypointMovement()
    {
        // Only a settled, moving, complete path can arrive. A stopped agent, such as one waiting
        // for the player, and a partial path never trigger arrival.
        if (agent.pathPending || agent.isStopped ||
            !agent.hasPath || agent.pathStatus != NavMeshPathStatus.PathComplete)
            return;

        if (agent.remainingDistance > agent.stoppingDistance + ArrivalTolerance) return;

        // Captured before clearing, because arrival during a walking conversation ends it
        // differently.
        bool resumeAfterGreeting = walkingConversation;
        walkingConversation = false;
        StopMovement(clearPath: true);
        leadingPlayer = false;
        NPCBreadCrumb.Instance?.ClearAllBreadcrumbs();

        RestoreStandardPace();
        // When the conversation has already closed, the NPC goes straight to close roaming and
        // fires no arrival callback.
        if (resumeAfterGreeting && !isInteracting) { ResumeCloseRoam(); return; }

        // Any greeting helper may ask the NPC to wait at this waypoint, which pins the meeting
        // position and turns the hold on.
        if ((berryGreeting != null && berryGreeting.ShouldWaitAt(currentWaypoint)) ||
            (hqGreeting != null && hqGreeting.ShouldWaitAt(currentWaypoint)) ||
            (homeGreeting != null && homeGreeting.ShouldWaitAt(currentWaypoint)) ||
            (questTurnIn != null && questTurnIn.ShouldWaitAt(currentWaypoint)))
        {
            meetingPosition = transform.position;
            holdAtDestination = true;
        }
        // With roaming allowed and no hold the NPC starts roaming around the arrival point;
        // otherwise it stays Idle.
        if (allowRoam && !holdAtDestination) EnableRoam();
        else currentState = NPCState.Idle;
        if (!resumeAfterGreeting) OnArrivedAtDestination?.Invoke();
    }

    private void HandleRoam()
    {
        // Waits for the current roam leg to finish, clears it, then counts down the pause before
        // the next decision.
        if (agent.pathPending) return;

        if (agent.hasPath && agent.remainingDistance > agent.stoppingDistance + ArrivalTolerance)
            return;

        if (agent.hasPath)
            StopMovement(clearPath: true);

        roamTimer -= Time.deltaTime;

        // While observing, roamTimer has already expired, so each frame reaches the observe block
        // below.
        if (roamTimer > 0f) return;

        // ---- Observe Logic ----
        if (isObserving)
        {
            // The observation ends when the bug is destroyed or its claim now belongs to someone
            // else.
            if (observedBug == null || !observedBug.IsObservedBy(this))
            {
                EndBugObservation(false);
                return;
            }

            // A lesson replays the observe clip from the start whenever it finishes and has no
            // countdown.
            if (lessonObservation)
            {
                FaceObservedBug();
                int layer = NPCAnim.GetLayerIndex("Observe");
                if (layer >= 0 && !NPCAnim.IsInTransition(layer) &&
                    NPCAnim.GetCurrentAnimatorStateInfo(layer).normalizedTime >= 1f)
                {
                    NPCAnim.Play("Observe.NPC-Observe", layer, 0f);
                }

                return;
            }

            // Flying bugs are tracked every frame because they move.
            if (observingFlyingBug)
            {
                FaceObservedBug();
                if (flyingLookTimer > 0f)
                {
                    flyingLookTimer -= Time.deltaTime;
                    // When the look window ends, the animator jumps to the notebook section;
                    // Update(0) applies it in the same frame.
                    if (flyingLookTimer <= 0f)
                    {
                        NPCAnim.SetBool("Observe", true);
                        int layer = NPCAnim.GetLayerIndex("Observe");
                        NPCAnim.Play(
                            "Observe.NPC-Observe",
                            layer,
                            NotebookStartTime / observeClipDuration);
                        NPCAnim.Update(0f);
                    }
                }
            }

            // Spontaneous observations end as completed when this countdown runs out.
            observeTimer -= Time.deltaTime;
            if (observeTimer <= 0f)
                EndBugObservation(true);

            return;
        }

        // A started observation uses this frame instead of a new roam leg.
        if (allowObserve && TryBeginBugObservation()) return;

        // ---- Roam movement ----
        Vector3 target = GetRandomNavmeshPoint(
            closeRoaming ? conversationRoamRadius : roamRadius);
        agent.isStopped = false;
        agent.SetDestination(target);

        // The next leg waits for this random delay after the current one arrives.
        roamTimer = Random.Range(roamDelayMin, roamDelayMax);
    }

    private bool TryBeginBugObservation()
    {
        // Spontaneous observations are refused during cooldown, without an animator, while already
        // observing, in a conversation, frozen, departing or while any dialogue runs.
        if (Time.time < nextBugObservationAt || NPCAnim == null || isObserving ||
            isInteracting || movementFrozen || IsDockDeparting ||
            (DialogueManager.Instance != null && DialogueManager.Instance.IsDialogueActive))
            return false;

        BugReactionLogic nearest = null;
        // nearestSqr starts at the squared range and shrinks to each accepted candidate's
        // distance, e.g. range 3 → 9, a bug at 2 units → 4, so only closer bugs replace it.
        float nearestSqr = bugObservationRange * bugObservationRange;
        foreach (BugReactionLogic candidate in FindObjectsByType<BugReactionLogic>(FindObjectsSortMode.None))
        {
            bool flyingObservation = candidate.CanBeObservedInFlight;
            if (!candidate.CanBeObserved && !flyingObservation) continue;
            // Flying bugs may be up to 8 units above or below, ground bugs 1.5.
            if (Mathf.Abs(candidate.transform.position.y - transform.position.y) >
                (flyingObservation ? 8f : 1.5f)) continue;
            float sqr = Vector3.ProjectOnPlane(
                candidate.transform.position - transform.position,
                Vector3.up).sqrMagnitude;
            if (sqr > nearestSqr) continue;
            var candidateBug = candidate.GetComponent<CecilObservedBug>();
            // Bugs claimed by others are skipped; a bug without the component is still eligible
            // and gets one in BeginBugObservation.
            if (candidateBug != null && !candidateBug.IsAvailable) continue;
            nearest = candidate;
            nearestSqr = sqr;
        }
        if (nearest == null) return false;
        // The cooldown starts as soon as a candidate exists, before the chance roll.
        ScheduleNextBugObservation();
        if (Random.value >= bugObservationChance) return false;

        return BeginBugObservation(nearest);
    }

    public bool BeginLessonObservation(BugReactionLogic bug)
    {
        // A second request during a running lesson reports success without restarting it.
        if (IsLessonObservation) return true;
        if (bug == null || !bug.CanBeObserved || NPCAnim == null || isObserving ||
            isInteracting || movementFrozen ||
            Vector3.Distance(transform.position, bug.transform.position) > bugObservationRange)
            return false;

        // Clear movement first. A bug lesson can interrupt a locked gather route.
        currentState = NPCState.Roam;
        // Roam state makes HandleRoam drive the observation each frame; the state stays Roam even
        // when the claim fails.
        roamTimer = 0f;
        lessonObservation = BeginBugObservation(bug);
        return lessonObservation;
    }

    public void FinishLessonObservation()
    {
        if (lessonObservation) EndBugObservation(true);
    }

    private bool BeginBugObservation(BugReactionLogic nearest)
    {
        // A flying observation needs an observe clip longer than NotebookStartTime and an Observe
        // layer; without them it is refused before any claim.
        observingFlyingBug = nearest.CanBeObservedInFlight;
        if (observingFlyingBug && (observeClipDuration <= NotebookStartTime ||
                                   NPCAnim.GetLayerIndex("Observe") < 0))
            return false;

        observedBug = nearest.GetComponent<CecilObservedBug>();
        if (observedBug == null) observedBug = nearest.gameObject.AddComponent<CecilObservedBug>();
        // Flying bugs are watched with TryWatch, ground bugs held with TryHold; a refused claim
        // leaves nothing recorded.
        if (!(observingFlyingBug ? observedBug.TryWatch(this) : observedBug.TryHold(this)))
        {
            observedBug = null;
            return false;
        }

        StopMovement(true);
        FaceObservedBug();
        isObserving = true;
        flyingLookTimer = observingFlyingBug ? 0.6f : 0f;
        float watchDuration = observingFlyingBug
            ? observeClipDuration - NotebookStartTime
            : observeClipDuration;
        // The time equals the look window plus the larger of observeDuration and the clip part at
        // animator speed plus 0.25, e.g. a 6 s clip at speed 1: ground max(2, 6.25) = 6.25 s;
        // flying 0.6 + max(2, 2.2 + 0.25) = 3.05 s.
        observeTimer = flyingLookTimer + Mathf.Max(
            observeDuration,
            watchDuration / Mathf.Max(0.1f, standardAnimationSpeed) + 0.25f);
        // Ground bugs show Observe at once; flying bugs begin in Idle for the look window.
        NPCAnim.SetBool("Observe", !observingFlyingBug);
        return true;
    }

    private void FaceObservedBug()
    {
        // Turns only around the vertical axis and skips a bug almost directly overhead, where the
        // flat direction is near zero.
        if (observedBug == null) return;
        Vector3 toBug = Vector3.ProjectOnPlane(
            observedBug.transform.position - transform.position, Vector3.up);
        if (toBug.sqrMagnitude > 0.001f)
            transform.rotation = Quaternion.LookRotation(toBug);
    }

    private void ScheduleNextBugObservation()
    {
        // Picks a delay in [min, max], e.g. 20 to 35 seconds; a max below the min gives exactly
        // min.
        nextBugObservationAt = Time.time + Random.Range(
            bugObservationCooldownMin,
            Mathf.Max(bugObservationCooldownMin, bugObservationCooldownMax));
    }

    private void EndBugObservation(bool completed)
    {
        // Callers use this even when nothing is observed; the cooldown is scheduled only when an
        // observation was running.
        if (isObserving) ScheduleNextBugObservation();
        if (observedBug != null)
            observedBug.Release(this, completed || lessonObservation);
        lessonObservation = false;
        observedBug = null;
        observingFlyingBug = false;
        flyingLookTimer = 0f;
        isObserving = false;
        observeTimer = 0f;
        // Reset unconditionally, so every caller gives the next roam leg a fresh random pause.
        roamTimer = Random.Range(roamDelayMin, roamDelayMax);
        if (NPCAnim != null)
            NPCAnim.SetBool("Observe", false);
    }

    private Vector3 GetRandomNavmeshPoint(float radius)
    {
        // Up to eight random tries are sampled in the roam circle around the anchor. Each must
        // snap to the mesh within 1 unit, stay inside the radius horizontally and have a complete
        // path. If every try fails, the current position is returned, which gives a roam leg of
        // zero length.
        Vector3 center = hasRoamAnchor ? roamAnchor : transform.position;
        var path = new NavMeshPath();
        var filter = new NavMeshQueryFilter
        {
            agentTypeID = agent.agentTypeID,
            areaMask = agent.areaMask
        };

        for (int attempt = 0; attempt < 8; attempt++)
        {
            Vector2 offset = Random.insideUnitCircle * radius;
            if (!NavMesh.SamplePosition(center + new Vector3(offset.x, 0f, offset.y),
                out NavMeshHit hit, 1f, filter)) continue;
            if (Vector3.ProjectOnPlane(hit.position - center, Vector3.up).sqrMagnitude > radius * radius) continue;
            if (!agent.CalculatePath(hit.position, path) ||
                path.status != NavMeshPathStatus.PathComplete) continue;
            return hit.position;
        }
        return transform.position;
    }

    // =========================
    // ANIMATION CONTROL (ROAM & OBSERVE)
    // =========================
    private void UpdateAnimation()
    {
        // Re-enables and resets a disabled animator, for example one left disabled by a
        // celebration, before parameters are written.
        if (NPCAnim == null) return;
        if (!NPCAnim.enabled) RestoreReturnedAnimation();

        // Lead playback speeds up only while actually moving on an escorted or led trip outside
        // conversation.
        bool animationLeading = (leadingPlayer || outingEscort) &&
            currentState == NPCState.MoveToWaypoint && !isInteracting &&
            !agent.isStopped &&
            agent.velocity.sqrMagnitude > 0.1f;
        float actualSpeed = new Vector2(agent.velocity.x, agent.velocity.z).magnitude;
        // Walking conversations scale playback with real speed, e.g. 6 / 3.5 = 1.71, clamped to
        // 1.7.
        float requestedPlaybackRate = walkingConversation
            ? Mathf.Clamp(actualSpeed / Mathf.Max(0.1f, standardMoveSpeed), 1f, 1.7f)
            : ResolveAnimationRate(standardMoveSpeed, actualSpeed, animationLeading);
        // Exponential smoothing with a 0.25 s time constant; at 60 fps each frame moves about 6.4%
        // toward the requested rate.
        float response = 1f - Mathf.Exp(-Time.deltaTime / 0.25f);
        movementPlaybackRate = Mathf.Lerp(
            movementPlaybackRate, requestedPlaybackRate, response);
        // The overall animator speed stays at the standard value; faster movement is shown only
        // through the rate parameter.
        NPCAnim.speed = standardAnimationSpeed;
        if (hasMovementPlaybackRate)
            NPCAnim.SetFloat(MovementPlaybackRate, movementPlaybackRate);

        // A non-walking conversation forces the idle pose whatever the agent velocity.
        if (isInteracting && !walkingConversation)
        {
            NPCAnim.SetBool("Walking", false);
            NPCAnim.SetBool("Observe", false);
            NPCAnim.SetBool("Idle", true);
            return;
        }

        // Check velocity directly instead of currentState so clicking the NPC
        // mid-travel instantly overrides walking with an idle pose.
        // Use a threshold (0.1f) rather than == 0 so the lock-on gesture (NavMeshAgent
        // nudges itself forward each frame) doesn't flicker Idle → Walking every frame.
        if (agent.velocity.sqrMagnitude > 0.1f)
        {
            // Movement cancels an observation, so walking and observing never show together.
            if (isObserving) EndBugObservation(false);
            NPCAnim.SetBool("Walking", true);
            NPCAnim.SetBool("Observe", false);
            NPCAnim.SetBool("Idle", false);
        }
        else
        {
            if (isObserving)
            {
                // Bugs flying overhead use Idle during the initial look window.
                // Bugs on the ground use Observe straight away.
                bool flyingWindow = observingFlyingBug && flyingLookTimer > 0f;
                NPCAnim.SetBool("Walking", false);
                NPCAnim.SetBool("Observe", !flyingWindow);
                NPCAnim.SetBool("Idle", flyingWindow);
            }
            else
            {
                NPCAnim.SetBool("Walking", false);
                NPCAnim.SetBool("Observe", false);
                NPCAnim.SetBool("Idle", true);
            }
        }
    }

    // Normal walking is the floor; movement may speed up to keep pace with the player
    // while leading. Cecil never steps off the path or walks ahead to another route.
    private void UpdateLeadPace()
    {
        // A nearby player's speed, sprint or walk, sets the lead pace; without a player the
        // standard speed is used.
        if (agent == null) return;
        var player = playerMovement.Instance;
        bool playerAhead = (leadingPlayer || outingEscort) &&
            currentState == NPCState.MoveToWaypoint && !isInteracting &&
            agent.enabled && agent.isOnNavMesh && !agent.isStopped;
        float playerSpeed = player != null
            ? (player.isSprinting
                ? Mathf.Max(player.walkSpeed, player.sprintSpeed)
                : player.walkSpeed)
            : standardMoveSpeed;
        float requestedSpeed = ResolveMovementSpeed(standardMoveSpeed, playerSpeed, playerAhead);
        // Walking conversations override lead pace with at least 6, e.g. standard 3.5 → max(6,
        // 5.6) = 6.
        if (walkingConversation)
            requestedSpeed = Mathf.Max(6f, standardMoveSpeed * 1.6f);
        // The requested speed is then capped by braking, cornering and heading limits.
        agent.speed = ResolveNavigationSpeed(requestedSpeed);
    }

    private void StopMovement(bool clearPath)
    {
        // A disabled or off-mesh agent is left unchanged; zeroing velocity stops sliding at once.
        if (agent == null || !agent.enabled || !agent.isOnNavMesh) return;
        agent.isStopped = true;
        agent.velocity = Vector3.zero;
        if (clearPath) agent.ResetPath();
    }

    private float ResolveNavigationSpeed(float requestedSpeed)
    {
        // Without a settled path on the mesh, the requested speed passes through unchanged.
        if (!agent.enabled || !agent.isOnNavMesh || agent.isStopped ||
            agent.pathPending || !agent.hasPath || agent.isOnOffMeshLink)
            return requestedSpeed;

        float deceleration = Mathf.Max(0.1f, agent.acceleration);
        float navigableSpeed = requestedSpeed;
        // Braking to a stop is applied only on complete paths, because the end of a partial path
        // is not the destination.
        if (agent.pathStatus == NavMeshPathStatus.PathComplete)
        {
            navigableSpeed = ResolveBrakingSpeed(
                navigableSpeed,
                0f,
                agent.remainingDistance - agent.stoppingDistance,
                deceleration);
        }

        // Corner 0 is the current position, so a third corner means a turn ahead; speed is capped
        // so the agent can brake to corner speed 0.3 units before it.
        if (agent.path.GetCornersNonAlloc(pathCorners) > 2)
        {
            Vector3 inwardPath = pathCorners[1] - transform.position;
            Vector3 outwardPath = pathCorners[2] - pathCorners[1];
            inwardPath.y = outwardPath.y = 0;
            float corner = Vector3.Angle(inwardPath, outwardPath);
            float cornerSpeed = ResolveCornerSpeed(requestedSpeed, corner, agent.angularSpeed);
            navigableSpeed = Mathf.Min(
                navigableSpeed,
                ResolveBrakingSpeed(requestedSpeed, cornerSpeed,
                    inwardPath.magnitude - 0.3f, deceleration));
        }

        Vector3 steering = agent.steeringTarget - transform.position;
        steering.y = 0;
        if (steering.sqrMagnitude > 0.001f)
        {
            // Turning speed drops with heading error, e.g. 60° off → InverseLerp(20, 100, 60) =
            // 0.5 → 0.575 × requested.
            float offset = Vector3.Angle(transform.forward, steering);
            navigableSpeed = Mathf.Min(
                navigableSpeed,
                requestedSpeed * Mathf.Lerp(1f, 0.15f, Mathf.InverseLerp(20f, 100f, offset)));
        }

        return navigableSpeed;
    }

    // Movement mechanics are deliberately static and scene-free.
    private static float ResolveBrakingSpeed(
        float requested,
        float target,
        float distance,
        float acceleration)
    {
        // Kinematic speed from which the agent can slow to target within distance: sqrt(target² +
        // 2·a·d), e.g. target 0, a 8, d 1 → 4. A negative distance gives target speed.
        return Mathf.Min(requested,
            Mathf.Sqrt(target * target +
                2f * Mathf.Max(0.1f, acceleration) * Mathf.Max(0f, distance)));
    }

    private static float ResolveCornerSpeed(
        float requested,
        float angle,
        float angularSpeed)
    {
        // Turn rate in radians per second times 0.25, floored at 0.5, e.g. 120°/s → 0.52. It
        // blends in from 15° to 90° of bend.
        float available = Mathf.Max(0.5f, angularSpeed * Mathf.Deg2Rad * 0.25f);
        return Mathf.Lerp(requested, Mathf.Min(requested, available),
            Mathf.InverseLerp(15f, 90f, angle));
    }

    private static float ResolveMovementSpeed(float standard, float playerSpeed, bool leading)
    {
        // While leading, the NPC never goes slower than normal, e.g. standard 3.5 and player 5 →
        // 5.75.
        if (!leading) return standard;
        return Mathf.Max(standard, playerSpeed * LeadSpeedMultiplier);
    }

    private static float ResolveAnimationRate(float standard, float actualSpeed, bool leading)
    {
        // Playback rises at 30% of the extra speed, e.g. ratio 1.5 → 1.15, and reaches the 1.45
        // cap at ratio 2.5.
        if (!leading) return 1f;
        float actualRatio = actualSpeed / Mathf.Max(0.1f, standard);
        // A modest visible hurry prevents a sprinting walk cycle from sliding.
        return Mathf.Clamp(1f + (actualRatio - 1f) * 0.3f, 1f, 1.45f);
    }

    private void RestoreStandardPace()
    {
        // Returns speed, animator speed and smoothed rate to their base values together.
        if (agent != null) agent.speed = standardMoveSpeed;
        if (NPCAnim != null) NPCAnim.speed = standardAnimationSpeed;
        movementPlaybackRate = 1f;
        if (NPCAnim != null && hasMovementPlaybackRate)
            NPCAnim.SetFloat(MovementPlaybackRate, 1f);
    }

    private void OnEnable()
    {
        // Reactivation resets the animator first; blinking starts only when no loop is recorded.
        RestoreReturnedAnimation();
        if (enableBlink && blinkRoutine == null)
            blinkRoutine = StartCoroutine(BlinkLoop());
    }

    private void OnDisable()
    {
        // Releases any claimed bug and clears the blink handle so the next OnEnable starts a new
        // loop.
        EndBugObservation(false);
        if (blinkRoutine != null)
            StopCoroutine(blinkRoutine);
        blinkRoutine = null;
        walkingConversation = false;
        hqGreeting?.ClearRoute();
        // Breadcrumbs are cleared only when this NPC was leading.
        if (leadingPlayer) NPCBreadCrumb.Instance?.ClearAllBreadcrumbs();
        RestoreStandardPace();
    }

    private Transform GetWaypointTransform(WaypointLocation waypoint)
    {
        // None and any other value give null, which callers treat as nothing to move to.
        switch (waypoint)
        {
            case WaypointLocation.GardenWP: return GardenPoint;
            case WaypointLocation.StartBeachWP: return StartBeachPoint;
            case WaypointLocation.DockStationWP: return DockStationPoint;
            case WaypointLocation.BaseStairsWP: return BaseStairsPoint;
            case WaypointLocation.TopStairsWP: return TopStairsPoint;
            case WaypointLocation.MainWorldStartWP: return MainWorldStartPoint;
            case WaypointLocation.PlayerCampWP: return PlayerCampPoint;
            case WaypointLocation.CampPondWP: return CampPondPoint;
            case WaypointLocation.CampBaseWP: return CampBasePoint;
            case WaypointLocation.FirePitBaseWP: return FirePitBasePoint;
        }
        return null;
    }

    // =========================
    // INTERACTION
    // =========================
    public bool IsInteractable()
    {
        // Travelling NPCs and dock departures cannot be engaged.
        return !IsDockDeparting && currentState != NPCState.MoveToWaypoint;
    }

    public void StartInteraction()
    {
        // The radio meeting counts as reached and is cleared even during a dock departure, which
        // otherwise blocks the conversation.
        CecilRadioMeetings.MarkArrivedAtNPC(this);
        ClearRadioMeeting();
        if (IsDockDeparting) return;
        walkingConversation = false;
        // SetIdle below drops any current trip, so only a move requested during this conversation
        // is resumed afterwards.
        travelRequestedDuringInteraction = false;
        isInteracting = true;
        EndBugObservation(false);
        if (NPCAnim != null)
            NPCAnim.SetBool("Observe", false);
        SetIdle();
    }

    public void StartMushroomHintInteraction()
    {
        StartInteraction();
        // Set after StartInteraction, which clears it, so the NPC can keep moving while talking.
        if (!IsDockDeparting) walkingConversation = true;
    }

    public void CompleteMushroomHintApproach()
    {
        walkingConversation = false;
        // Stays put at the current spot as a held meeting point.
        meetingPosition = transform.position;
        holdAtDestination = true;
        SetIdle();
    }

    public void EndInteraction()
    {
        if (IsDockDeparting) return;
        isInteracting = false;
        // While a walking conversation still has a path, it keeps going; on arrival
        // HandleWaypointMovement switches to close roaming because isInteracting is now false.
        if (walkingConversation && agent != null && agent.enabled && agent.isOnNavMesh &&
            (agent.pathPending || agent.hasPath))
            return;
        walkingConversation = false;
        // A trip requested during the conversation resumes by releasing the stopped agent, since
        // its path is still set.
        if (travelRequestedDuringInteraction && currentState == NPCState.MoveToWaypoint)
        {
            travelRequestedDuringInteraction = false;
            if (agent != null && agent.enabled && agent.isOnNavMesh)
            {
                agent.isStopped = false;
            }

            return;
        }

        travelRequestedDuringInteraction = false;
        ResumeCloseRoam();
    }

    public void ResumeCloseRoam()
    {
        // Drops any meeting, departure, hold, freeze and observation, then roams tightly around
        // the current spot.
        ClearRadioMeeting();
        dockDeparture?.Cancel();
        holdAtDestination = false;
        currentWaypoint = null;
        movementFrozen = isInteracting = walkingConversation = false;
        EndBugObservation(false);
        StopMovement(clearPath: true);
        // closeRoaming is set after EnableRoam because EnableRoam resets it to false.
        EnableRoam(); closeRoaming = true;
        // A one-second pause before the first close-roam leg, overriding the delays set above.
        roamAnchor = transform.position; hasRoamAnchor = true; roamTimer = 1f;
    }

    public bool BeginAmbientRoam(Vector3 position, float radius = 8f)
    {
        // Fails without roaming when the warp fails.
        if (!PlaceAtMeetingPoint(position)) return false;
        ResumeCloseRoam();
        // Permanently turns roaming and observation on for this instance.
        allowRoam = allowObserve = true;
        roamRadius = Mathf.Max(1f, radius);
        // Called again because the earlier EnableRoam may have returned while roaming was off; it
        // also clears closeRoaming, so the wider radius applies.
        EnableRoam();
        return true;
    }

    public void ReleaseMeetingHold() { holdAtDestination = false; }

    public void BeginDockDeparture()
    {
        if (dockDeparture == null) return;
        // Flags are cleared before SetIdle, so EndBugObservation inside it releases a bug without
        // rescheduling.
        isInteracting = movementFrozen = isObserving = false;
        holdAtDestination = true;
        SetIdle();
        dockDeparture.Begin();
        // Saved at once so Start can resume the departure after a reload.
        CardenSave.SetInt(DockDepartureSaveKey, 1);
        CardenSave.Save();
        NPCBreadCrumb.Instance?.ClearAllBreadcrumbs();
        if (NPCCompassBar.Instance != null && NPCCompassBar.Instance.npcTarget == transform)
            NPCCompassBar.Instance.NPCLocatorHide();
    }

    public void ReturnForHQMeeting()
    {
        // The same visit rule as RequestRadioMeeting blocks reappearance outside a visit.
        if (CecilVisits.ControlsPresence &&
            TutorialDialogueManager.Instance?.NPCCecil == transform &&
            !CecilVisits.IsVisiting)
            return;

        dockDeparture?.Cancel();
        CardenSave.SetInt(DockDepartureSaveKey, 0);
        CardenSave.Save();

        bool wasActive = gameObject.activeInHierarchy;
        gameObject.SetActive(true);

        // Start/OnEnable do not repeat when the object was already active after
        // the player left Cecil mid-celebration.  Cancel the celebration state
        // explicitly.
        if (wasActive)
            RestoreReturnedAnimation();
    }

    // Returning Cecil can be activated while she is still inside the
    // celebration pose, so reset to normal locomotion here.
    private void RestoreReturnedAnimation()
    {
        // Cancels any celebration, finds the animator (including inactive children) when
        // unassigned, rebinds it, and leaves Idle as the only true bool.
        GetComponent<NPCCelebration>()?.Cancel();
        if (NPCAnim == null) NPCAnim = GetComponentInChildren<Animator>(true);
        if (NPCAnim == null || NPCAnim.runtimeAnimatorController == null) return;

        NPCAnim.enabled = true;
        NPCAnim.Rebind();
        // Guards against a zero or negative saved speed, which would freeze the animator.
        NPCAnim.speed = standardAnimationSpeed > 0f ? standardAnimationSpeed : 1f;
        movementPlaybackRate = 1f;
        if (hasMovementPlaybackRate)
            NPCAnim.SetFloat(MovementPlaybackRate, 1f);
        foreach (AnimatorControllerParameter parameter in NPCAnim.parameters)
        {
            if (parameter.type == AnimatorControllerParameterType.Bool)
                NPCAnim.SetBool(parameter.nameHash,
                    parameter.name == "Idle");
        }
        // Applies the reset pose in this frame instead of the next one.
        NPCAnim.Update(0f);
    }

    // =========================
    // START
    // =========================
    private void Start()
    {
        // The agent must be on the mesh before a saved departure or radio meeting restarts
        // movement.
        InitializeNavigation();
        // Saved departures resume only for the tutorial's NPC.
        if (CardenSave.GetInt(DockDepartureSaveKey, 0) == 1 &&
            TutorialDialogueManager.Instance != null &&
            TutorialDialogueManager.Instance.NPCCecil == transform)
            BeginDockDeparture();
        CecilRadioMeetings.Restore(this);
    }

    private void InitializeNavigation()
    {
        // Does nothing when the agent is already usable; otherwise it snaps to the nearest
        // matching surface within 2 units.
        if (agent == null || (agent.enabled && agent.isOnNavMesh)) return;

        var filter = new NavMeshQueryFilter
        {
            agentTypeID = agent.agentTypeID,
            areaMask = agent.areaMask
        };
        if (!NavMesh.SamplePosition(transform.position, out NavMeshHit hit, 2f, filter))
        {
            Debug.LogError("NPC navigation has no matching surface near " + name, this);
            return;
        }

        // The agent is disabled while the transform moves, then warped, so it rejoins the mesh at
        // the snapped point.
        agent.enabled = false;
        transform.position = hit.position;
        agent.enabled = true;
        agent.Warp(hit.position);
    }

    // =========================
    // BLINK
    // =========================
    private IEnumerator BlinkLoop()
    {
        // Runs until stopped in OnDisable; a missing animator only skips the bool writes.
        while (true)
        {
            yield return new WaitForSeconds(blinkInterval);

            if (NPCAnim != null)
                NPCAnim.SetBool("Blink", true);

            yield return new WaitForSeconds(blinkDuration);

            if (NPCAnim != null)
                NPCAnim.SetBool("Blink", false);
        }
    }

}
