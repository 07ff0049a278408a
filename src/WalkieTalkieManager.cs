/*
 * Runs a singleton radio for a Unity scene: a timed queue of story calls, plus a four-state walkie
 * that rings, connects a dialogue and then returns to Idle. Each frame, Update lets other story
 * systems add calls, counts their delays down while play allows, drops calls that no longer apply,
 * and promotes the ready call with the lowest priority number to ReceivingCall. SetState
 * dispatches through OnStateChanged to ringing, incoming dialogue or outgoing dialogue, and
 * FinishCall is the shared way back to Idle: it reports the outcome to the story systems and
 * restores the card that was in hand. The queue, including delivered ids, is written as JSON under
 * one save key and read back in OnEnable. A separate home call is tracked only through its own
 * save keys and rings through incomingOverride instead of the queue.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.SceneManagement;
using System.Collections.Generic;
using UnityEngine.Splines;
using UnityEngine.UI;

public class WalkieTalkieManager : MonoBehaviour
{
    /// <summary>
    /// Claimed in Awake or OnEnable by the first manager, and cleared in OnDestroy only by that
    /// manager; a second copy destroys its own GameObject in Awake.
    /// </summary>
    public static WalkieTalkieManager Instance { get; private set; }

    /// <summary>
    /// Serializable so JsonUtility can write the queue; remaining is the number of seconds before
    /// the call may ring, and it is kept at zero or above.
    /// </summary>
    [System.Serializable]
    private sealed class PendingCall
    {
        public string id;
        public float remaining;
    }

    /// <summary>
    /// Holds everything that is saved for the radio. Ids in delivered block ScheduleIncomingCall
    /// from adding them again, and OnEnable strips them out of pending.
    /// </summary>
    [System.Serializable]
    private sealed class SavedCalls
    {
        public List<PendingCall> pending = new List<PendingCall>();
        public List<string> delivered = new List<string>();
    }

    /// <summary>
    /// A null or empty id returns false without searching the list.
    /// </summary>
    public bool HasDeliveredCall(string id)
    {
        return !string.IsNullOrEmpty(id) && calls.delivered.Contains(id);
    }

    public int PendingCallCount => calls.pending.Count;
    /// <summary>
    /// Uses the same gate as the queue pick in Update, except that MustDelayIncomingCall(false)
    /// ignores the post-conversation wait and the pacing cooldown.
    /// </summary>
    public bool ReadyForVisit =>
        currentState == WalkieState.Idle && !restoreHeldCard &&
        !MustDelayIncomingCall(false);
    public bool IsRinging => currentState == WalkieState.ReceivingCall;
    public string ActiveCallId => activeQueuedCall?.id;
    /// <summary>
    /// Declining is refused only while the tutorial is unfinished, no home call override is set and
    /// the active id begins with "Incoming.", the prefix that TriggerIncomingCallWithDelay gives
    /// its generated calls.
    /// </summary>
    public bool CanDeclineIncomingCall =>
        CecilPhaseTwo.TutorialFinished || incomingOverride != null || ActiveCallId == null ||
        !ActiveCallId.StartsWith("Incoming.", System.StringComparison.Ordinal);
    public string CallMonitorText
    {
        get
        {
            // With no active call, the shown call is the pending one with the smallest remaining
            // time; ties among calls already at zero go to the lower CallPriority. For example,
            // calls at 0 s with priorities 2 and 1 show the priority-1 call. Equal positive times
            // keep the earlier entry in the list.
            PendingCall next = activeQueuedCall;
            if (next == null)
                foreach (PendingCall call in calls.pending)
                    if (next == null || call.remaining < next.remaining ||
                        (call.remaining <= 0f && next.remaining <= 0f &&
                         CallPriority(call.id) < CallPriority(next.id)))
                        next = call;
            string pending = next == null ? "None queued" :
                CecilCallMonitor.CallName(next.id) + " · " + CecilCallMonitor.Clock(next.remaining);
            // The "delivery paused" flag uses the full check, including the quiet interval and
            // pacing, for the active call id.
            return "RADIO: " + currentState + " · Queued " + PendingCallCount +
                   " · Cooldown " + CecilCallMonitor.Clock(CecilCallPacing.Remaining) +
                   (MustDelayIncomingCall() ? " · delivery paused" : "") +
                   "\nPending: " + pending;
        }
    }

    /// <summary>
    /// True from delivery of the home call until the HQ terminal is unlocked, and only when guided
    /// progression is off or its captain transition has been seen.
    /// </summary>
    public static bool AwaitingHQMeeting =>
        (!GuidedIslandProgression.Active || GuidedIslandProgression.CaptainTransitionSeen) &&
        CardenSave.GetInt("Story.Cecil.FirstSleepHomeCall.Delivered") == 1 &&
        CardenSave.GetInt("Story.Cecil.HQTerminalUnlocked") == 0;

    /// <summary>
    /// Clears every home call key to zero, which makes the home call branch in Update return early
    /// until RecordIndependentSleep stores a morning again. It does nothing once the terminal is
    /// unlocked. A running manager also drops its override and returns to Idle through FinishCall.
    /// </summary>
    public static void PrepareSkippedHQInvitation()
    {
        if (CardenSave.GetInt("Story.Cecil.HQTerminalUnlocked") != 0) return;
        CardenSave.SetInt("Story.Cecil.FirstSleepHomeCall.Morning", 0);
        CardenSave.SetInt("Story.Cecil.FirstSleepHomeCall.Delivered", 0);
        CardenSave.SetInt("Story.Cecil.FirstSleepHomeCall.InProgress", 0);
        CardenSave.SetFloat("Story.Cecil.FirstSleepHomeCall.Remaining", 0f);
        if (Instance == null) return;
        Instance.incomingOverride = null;
        Instance.SetState(WalkieState.Idle);
    }
    public static void MarkDockExplanationComplete()
    {
        CardenSave.SetInt("Story.Cecil.FirstSleepHomeCall.DockExplained", 1);
        CardenSave.RequestCheckpoint();
    }
    /// <summary>
    /// True only while the home call has no scheduled morning, has not been delivered and the
    /// terminal is still locked.
    /// </summary>
    public static bool CanCountIndependentSleep =>
        CardenSave.GetInt("Story.Cecil.FirstSleepHomeCall.Morning") == 0 &&
        CardenSave.GetInt("Story.Cecil.FirstSleepHomeCall.Delivered") == 0 &&
        CardenSave.GetInt("Story.Cecil.HQTerminalUnlocked") == 0;

    /// <summary>
    /// For example, morning 3 with nothing scheduled, delivered or met gives true, while morning 2
    /// or an already scheduled call gives false.
    /// </summary>
    public static bool ShouldScheduleHQCall(int morning, bool scheduled, bool delivered, bool met) =>
        morning >= 3 && !scheduled && !delivered && !met;

    public static void RecordIndependentSleep(int morning)
    {
        // First-run islands use the guided path: tutorial first, meetings on land.
        if (GuidedIslandProgression.Active) return;
        if (!ShouldScheduleHQCall(morning,
            CardenSave.GetInt("Story.Cecil.FirstSleepHomeCall.Morning") != 0,
            CardenSave.GetInt("Story.Cecil.FirstSleepHomeCall.Delivered") != 0,
            CardenSave.GetInt("Story.Cecil.HQTerminalUnlocked") != 0)) return;
        // A non-zero morning is what arms the home call branch in Update; Remaining is reset so a
        // new countdown starts from the stored value.
        CardenSave.SetInt("Story.Cecil.FirstSleepHomeCall.Morning", morning);
        CardenSave.SetFloat("Story.Cecil.FirstSleepHomeCall.Remaining", 0f);
        CardenSave.RequestCheckpoint();
        DialogueManager.Instance?.RestoreHQMeetingProgress();
    }

    // Instance variables
    private SavedCalls calls = new SavedCalls();
    /// <summary>
    /// Unscaled time of the next half-second tick for the visit, outing and guidance systems.
    /// </summary>
    private float nextOutingCheck;
    public GameObject heldCard;
    public Image heldCardImage;
    public Sprite WalkieTalkieCard;
    public WalkieState currentState = WalkieState.Idle;
    /// <summary>
    /// The ringing tween, the card it moves and that card's starting position, kept so
    /// StopRingingAnimation can kill the tween and snap the card back.
    /// </summary>
    private Sequence ringingSequence;
    private RectTransform ringingCard;
    private Vector2 ringingHome;
    /// <summary>
    /// Re-entry guard: FinishCall returns at once while it is set, and SetState ignores any
    /// non-Idle request during that time.
    /// </summary>
    private bool finishingCall;
    /// <summary>
    /// True while the connected conversation is the home call; it is copied from incomingOverride
    /// when the dialogue starts.
    /// </summary>
    private bool activeHomeCall;
    /// <summary>
    /// Set when a call ends but the held card cannot yet be put back. While it is set, no queued
    /// call rings and no outgoing call starts; Update clears it once CanRestoreHeldCard passes.
    /// </summary>
    private bool restoreHeldCard;
    private bool outgoingCallRequested;
    /// <summary>
    /// The card active when the walkie left Idle; capturedHeldCard makes sure ResetVisuals gives it
    /// back only once per call.
    /// </summary>
    private CardID previousHeldCard;
    private bool capturedHeldCard;
    private const string QueueKey = "Radio.PendingCalls.v1";
    /// <summary>
    /// Seconds after the last conversation ends before a non-urgent call may ring.
    /// </summary>
    private const float ConversationCallDelay = 5f;
    private const string HomeCallPrefix = "Story.Cecil.FirstSleepHomeCall.";
    /// <summary>
    /// The story asset for the home call. While it is non-null, the ringing call is the home call
    /// rather than a queue entry.
    /// </summary>
    private TextAsset incomingOverride;
    private TextAsset firstSleepHomeCall;
    /// <summary>
    /// The queue entry that is ringing or in conversation. Update does not count it down, and
    /// several pruning rules spare it once it has connected.
    /// </summary>
    private PendingCall activeQueuedCall;
    /// <summary>
    /// Adds up scaled frame time between half-second ticks, so CecilDemoGuidance receives the total
    /// elapsed time and not a single frame.
    /// </summary>
    private float guidanceElapsed;

    // Unity Methods
    private void Update()
    {
        guidanceElapsed += Time.deltaTime;
        CecilMorningCheckIn.QueuePending(this);
        CecilFirstToolBreak.QueuePending(this);
        CecilDockCoalReminder.QueuePending(this);
        // Uses unscaled time, so these ticks keep running while timeScale is zero.
        if (Time.unscaledTime >= nextOutingCheck)
        {
            nextOutingCheck = Time.unscaledTime + .5f;
            CecilVisits.Tick();
            DemoRequiredActivities.Tick(this);
            CecilGardenQuest.Tick(this);
            CecilEveningOuting.Tick(this);
            CecilDemoGuidance.Tick(this, guidanceElapsed);
            guidanceElapsed = 0f;
        }
        CecilMainCardGuidance.Tick(this);
        // The pacing cooldown advances only while the radio could otherwise take a call, without
        // counting the quiet interval.
        if (!MustDelayIncomingCall(false))
            CecilCallPacing.Tick(Time.deltaTime);
        // Iterates backwards because CancelIncomingCall removes entries from calls.pending;
        // indexes not yet visited stay valid after a removal.
        for (int i = calls.pending.Count - 1; i >= 0; i--)
        {
            PendingCall call = calls.pending[i];
            // The walkie is home-only during a visit, so a call scheduled
            // earlier must not ring at the farm now.
            if (CecilVisits.ControlsPresence &&
                (CecilPhaseTwo.IsPhaseTwoCall(call.id) ||
                 CecilMainCardGuidance.IsCall(call.id) ||
                 (CecilEveningOuting.IsCall(call.id) && !CecilVisits.FishingVisit)) &&
                call != activeQueuedCall)
            { CancelIncomingCall(call.id); continue; }
            // The tool-break call never waits on a delay.
            if (call.id == "Cecil.FirstToolBreak")
                call.remaining = 0f;
            // A tool-break call that can no longer be delivered is dropped unless it is the active
            // call already in conversation; a ringing one is still dropped.
            if (call.id == "Cecil.FirstToolBreak" && !CecilFirstToolBreak.CanDeliver && (call != activeQueuedCall || currentState == WalkieState.ReceivingCall))
            {
                CancelIncomingCall(call.id);
                continue;
            }
            if (CecilMorningCheckIn.IsCall(call.id) && !CecilMorningCheckIn.IsCurrent(call.id) &&
                (call != activeQueuedCall || currentState == WalkieState.ReceivingCall))
            { CancelIncomingCall(call.id); continue; }
            // Stale help calls are dropped even when active, while obsolete phase-two calls are
            // spared once they have connected.
            if (GuidedIslandProgression.IsHelpCall(call.id) && !GuidedIslandProgression.HelpCallCurrent(call.id))
                CancelIncomingCall(call.id);
            else if (CecilPhaseTwo.IsPhaseTwoCall(call.id) && CecilPhaseTwo.QueuedCallObsolete(call.id) &&
                     (call != activeQueuedCall || currentState == WalkieState.ReceivingCall))
                CancelIncomingCall(call.id);
        }
        // Retries the card restore that FinishCall had to postpone.
        if (restoreHeldCard && CanRestoreHeldCard())
        {
            restoreHeldCard = false;
            ResetVisuals();
            TestingHand.Instance?.ShowCurrentHeldCard();
        }
        // Delays count down only while the game runs. Morning check-in and dock coal calls also
        // wait for the radio to be free, because && binds tighter than || here. For example, 2 s
        // remaining and a 0.5 s frame leaves 1.5 s, and the value never drops below 0.
        if (Time.timeScale > 0f && !CardenPauseMenu.IsPaused)
            foreach (PendingCall call in calls.pending)
                if (call != activeQueuedCall &&
                    (!CecilMorningCheckIn.IsCall(call.id) && call.id != "Cecil.DockCoal" ||
                     !MustDelayIncomingCall(false)))
                    call.remaining = Mathf.Max(0, call.remaining - Time.deltaTime);
        // An outgoing request is dropped if the walkie is no longer the current tool or the state
        // is busy; otherwise it waits for a free radio and then fires once.
        if (outgoingCallRequested)
        {
            if (ToolSystem.Instance == null ||
                ToolSystem.Instance.currentTool != ToolSystem.ToolType.WalkieTalkie ||
                currentState != WalkieState.Idle)
                outgoingCallRequested = false;
            else if (!restoreHeldCard && !MustDelayIncomingCall(false))
            {
                outgoingCallRequested = false;
                SetState(WalkieState.OutgoingCall);
            }
        }
        // A call that is ringing when the radio becomes blocked is pushed back by 60 s instead of
        // staying on screen.
        if (IsRinging && MustDelayIncomingCall())
        {
            DeferIncomingCall();
            return;
        }
        // Among ready calls (delay finished, not held by pacing, phase-two ready), the lowest
        // CallPriority wins, and the strict < keeps the earliest entry on ties. For example, the
        // tool break at -1 beats a morning check-in at 1.
        if (currentState == WalkieState.Idle && !restoreHeldCard &&
            !MustDelayIncomingCall(false))
        {
            PendingCall nextCall = null;
            foreach (PendingCall call in calls.pending)
                if (call.remaining <= 0f && !MustDelayIncomingCall(true, call.id) &&
                    (!CecilPhaseTwo.IsPhaseTwoCall(call.id) || CecilPhaseTwo.ReadyToRing(call.id)) &&
                    (nextCall == null || CallPriority(call.id) < CallPriority(nextCall.id)))
                    nextCall = call;
            if (nextCall != null)
            {
                // Set before SetState so that SetState adopts this entry and does not generate a
                // new call.
                activeQueuedCall = nextCall;
                SetState(WalkieState.ReceivingCall);
            }
        }
        // First-run farm work begins only after the tutorial meeting.
        if (GuidedIslandProgression.Active && !GuidedIslandProgression.CaptainTransitionSeen) return;
        // Everything below drives the single home call through save keys rather than the queue.
        int morning = CardenSave.GetInt("Story.Cecil.FirstSleepHomeCall.Morning", 0);
        lightingManager lighting = lightingManager.Instance;
        bool liveHomeCall = CardenSave.GetInt("Story.Cecil.FirstSleepHomeCall.InProgress") != 0;

        // This one-time call reuses the incoming-walkie prompt after the
        // player has slept into a later day.
        if ((!liveHomeCall && morning == 0) ||
            CardenSave.GetInt("Story.Cecil.FirstSleepHomeCall.Delivered") != 0 ||
            lighting == null || (!liveHomeCall &&
            (!lighting.isDaytime || lighting.currentDay < Mathf.Max(3, morning))) ||
            (SleepManager.Instance != null && SleepManager.Instance.isSleeping))
            return;

        // A morning below 3 is moved to the current day once that day is reached. For example,
        // morning 1 seen on day 4 is stored as 4.
        if (morning > 0 && morning < 3)
        {
            CardenSave.SetInt("Story.Cecil.FirstSleepHomeCall.Morning", lighting.currentDay);
            CardenSave.SetFloat("Story.Cecil.FirstSleepHomeCall.Remaining", 0f);
            CardenSave.RequestCheckpoint();
            DialogueManager.Instance?.RestoreHQMeetingProgress();
        }
        // The countdown is written back every frame. A missing key starts it at 60 s unless the
        // call is already live, in which case it starts at 0.
        float remaining = Mathf.Max(0f, CardenSave.GetFloat(
            "Story.Cecil.FirstSleepHomeCall.Remaining", liveHomeCall ? 0f : 60f) -
            Time.deltaTime);
        CardenSave.SetFloat("Story.Cecil.FirstSleepHomeCall.Remaining", remaining);
        // The home call rings only when its countdown has reached zero, the walkie is idle, the
        // radio is free and the hand and dialogue objects exist.
        if (remaining > 0f || Time.timeScale <= 0f || currentState != WalkieState.Idle ||
            MustDelayIncomingCall() ||
            ToolSystem.Instance == null || ToolSystem.Instance.isInteractingWithObject ||
            DialogueManager.Instance == null || ActionMapManager.Instance == null || heldCard == null)
            return;

        // The override is set before SetState so the state change treats the call as the home
        // call. If the resource failed to load, nothing rings.
        incomingOverride = firstSleepHomeCall;
        if (incomingOverride != null) SetState(WalkieState.ReceivingCall);
    }
    /// <summary>
    /// Saves the whole SavedCalls object, delivered ids included, as JSON under QueueKey.
    /// </summary>
    public void CapturePendingCalls() => CardenSave.SetString(QueueKey, JsonUtility.ToJson(calls));
    private void OnApplicationPause(bool paused)
    {
        // Saves only when the app is going into pause.
        if (!paused) return; CapturePendingCalls(); CardenSave.RequestCheckpoint();
    }
    private void OnApplicationQuit()
    {
        CapturePendingCalls(); CardenSave.RequestCheckpoint();
    }
    /// <summary>
    /// The player must exist and be active. Movement, look and action map limits are waived while
    /// the incoming radio prompt itself is showing, so that prompt does not block its own call.
    /// Without an ActionMapManager the map name is empty, which fails the allowed-map test.
    /// </summary>
    private bool GameplayReadyForRadio()
    {
        if (playerMovement.Instance == null || !playerMovement.Instance.isActiveAndEnabled ||
            !playerMovement.Instance.gameObject.activeInHierarchy) return false;
        bool promptDialogue = IsRinging && DialogueManager.Instance != null &&
                              DialogueManager.Instance.IsIncomingRadioPrompt;
        string action = ActionMapManager.Instance != null ?
            ActionMapManager.Instance.actionMap1Name : "";
        if (!promptDialogue && (!playerMovement.Instance.CanMoveNow ||
            !playerMovement.Instance.CanLook || playerMovement.Instance.isApproachingNPC ||
            (action != "DefaultMap" && action != "MoveMap" && action != "UseToolMap")))
            return false;
        return !DemoCredits.IsActive && !ControlBindingSettings.IsListening &&
            (HomeEditorManager.Instance == null || !HomeEditorManager.Instance.isEditorOpen) &&
            (defaultMapNav.Instance == null || !defaultMapNav.Instance.isDeveloperOpen) &&
            (systemManager.Instance == null ||
             (!systemManager.Instance.IsFieldGuideVisible &&
              (systemManager.Instance.PhotographyLogicScript == null ||
               !systemManager.Instance.PhotographyLogicScript.IsBusy))) &&
            (cardActionsLogic.Instance == null || !cardActionsLogic.Instance.IsEating) &&
            !CecilPhaseTwo.ActivityBusy;
    }
    /// <summary>
    /// Checks run in layers: missing managers or blocking overlays; busy player, hand, menus or
    /// sleep; dialogue running other than the radio prompt, or less than 5 s since the last
    /// conversation for non-urgent calls; and finally the pacing cooldown. callId defaults to the
    /// active call. Passing false skips both timed waits. For example, a conversation that ended at
    /// 100 s blocks a normal call until 105 s.
    /// </summary>
    private bool MustDelayIncomingCall(bool includeQuietInterval = true, string callId = null)
    {
        DialogueManager dialogue = DialogueManager.Instance;
        string id = callId ?? ActiveCallId;
        // Urgent calls skip both timed waits; the dinner call counts as urgent only while dinner
        // is available.
        bool urgent = id == "Cecil.FirstToolBreak" ||
                      (id == "Cecil.EveningOuting.Dinner" && CecilEveningOuting.DinnerAvailable);
        // Phase-two and main-guidance calls stay held while the evening outing runs.
        bool outingCall = CecilEveningOuting.Active &&
                          (CecilPhaseTwo.IsPhaseTwoCall(id) || CecilMainCardGuidance.IsCall(id));
        if (ToolSystem.Instance == null || ActionMapManager.Instance == null || dialogue == null ||
            BoatWakeUpIntro.BlocksConversation || CecilCardGifts.HasPending ||
            BoatPurchasePack.IsFocused ||
            CardenPauseMenu.IsPaused || Time.timeScale <= 0f || outingCall ||
            !GameplayReadyForRadio())
            return true;
        if ((systemManager.Instance != null && systemManager.Instance.IsAnyMenuOpen) ||
            ToolSystem.Instance.IsPerformingAction ||
            (cardActionsLogic.Instance != null && cardActionsLogic.Instance.IsReplacingBrokenTool) ||
            (ToolSystem.Instance.collidingObjCamera != null &&
             ToolSystem.Instance.collidingObjCamera.activeInHierarchy) ||
            (cardActionsLogic.Instance != null && cardActionsLogic.Instance.HasArmedStationPlacement) ||
            (TestingHand.Instance != null && TestingHand.Instance.CurrentState != TestingHand.HandState.Closed) ||
            (SleepManager.Instance != null && SleepManager.Instance.isSleeping))
            return true;
        if ((dialogue.IsDialogueRunning() && !dialogue.IsIncomingRadioPrompt) ||
            (includeQuietInterval && !urgent &&
             Time.time < dialogue.LastConversationEndedAt + ConversationCallDelay))
            return true;
        // Morning check-in, dock coal and visit arrival calls skip the pacing cooldown but still
        // respect the 5 s wait.
        if (!includeQuietInterval || urgent || CecilMorningCheckIn.IsCall(id) ||
            id == "Cecil.DockCoal" || (id != null && id.StartsWith("Cecil.Visit.Arrival.")))
            return false;
        return CecilCallPacing.Remaining > 0f;
    }
    /// <summary>
    /// Only the owning instance hangs up any live call and saves the queue; a duplicate just drops
    /// its outgoing request.
    /// </summary>
    private void OnDisable()
    {
        outgoingCallRequested = false;
        if (Instance != this) return;
        FinishCall(false, true);
        CapturePendingCalls();
        CardenSave.RequestCheckpoint();
    }
    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    /// <summary>
    /// A second manager destroys itself before adding components. The owner makes sure a
    /// CecilPhaseTwo component sits beside it.
    /// </summary>
    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
        if (GetComponent<CecilPhaseTwo>() == null) gameObject.AddComponent<CecilPhaseTwo>();
    }
    /// <summary>
    /// Loads the queue from saved JSON. A parse error or a null result gives an empty queue, and
    /// missing lists are replaced. Entries with blank ids or ids already delivered are removed, and
    /// delays that are NaN, infinite or negative become 0.
    /// </summary>
    private void OnEnable()
    {
        if (Instance != null && Instance != this) return;
        Instance = this;
        firstSleepHomeCall = Resources.Load<TextAsset>("CecilFirstSleepHomeCall");
        if (Application.isPlaying && GetComponent<GuidedIslandProgression>() == null)
            gameObject.AddComponent<GuidedIslandProgression>();
        try { calls = JsonUtility.FromJson<SavedCalls>(
              CardenSave.GetString(QueueKey, "")) ?? new SavedCalls(); }
        catch (System.ArgumentException) { calls = new SavedCalls(); }
        if (calls.pending == null) calls.pending = new List<PendingCall>();
        if (calls.delivered == null) calls.delivered = new List<string>();
        calls.pending.RemoveAll(call => call == null || string.IsNullOrWhiteSpace(call.id) ||
                                        calls.delivered.Contains(call.id));
        foreach (PendingCall call in calls.pending)
            call.remaining = float.IsNaN(call.remaining) || float.IsInfinity(call.remaining) ?
                0f : Mathf.Max(0f, call.remaining);
    }
    private void Start() { CecilVisits.Initialize(); DialogueManager.Instance?.RestoreHQMeetingProgress(); }

    /// <summary>
    /// Only records the wish; Update starts the call once the walkie is still equipped and the
    /// radio is free.
    /// </summary>
    public void RequestOutgoingCall()
    {
        if (isActiveAndEnabled && currentState == WalkieState.Idle) outgoingCallRequested = true;
    }
    /// <summary>
    /// Using the walkie while idle starts an outgoing call if it is the current tool, and while
    /// ringing it answers; other states ignore the use.
    /// </summary>
    public void HandleWalkieUse()
    {
        switch (currentState)
        {
            case WalkieState.Idle:
                if (ToolSystem.Instance != null &&
                    ToolSystem.Instance.currentTool == ToolSystem.ToolType.WalkieTalkie &&
                    !MustDelayIncomingCall(false)) SetState(WalkieState.OutgoingCall);
                break;
            case WalkieState.ReceivingCall: AnswerIncomingCall(); break;
        }
    }
    /// <summary>
    /// Checks the ringing call again before connecting. Stale calls are cancelled, a morning
    /// check-in with no next step is finished and removed, and a phase-two call that is not yet
    /// deliverable is pushed back instead.
    /// </summary>
    public void AnswerIncomingCall()
    {
        if (!IsRinging || MustDelayIncomingCall()) return;
        if (CecilMainCardGuidance.IsCall(ActiveCallId) &&
            !CecilMainCardGuidance.IsCurrent(ActiveCallId))
        { CancelIncomingCall(ActiveCallId); return; }
        if (ActiveCallId == "Cecil.DockCoal" && !CecilDockCoalReminder.CanDeliver)
        { CancelIncomingCall(ActiveCallId); return; }
        if (ActiveCallId == "Cecil.FirstToolBreak" && !CecilFirstToolBreak.CanDeliver)
        { CancelIncomingCall(ActiveCallId); return; }
        if (CecilMorningCheckIn.IsCall(ActiveCallId))
        {
            if (!CecilMorningCheckIn.IsCurrent(ActiveCallId) ||
                string.IsNullOrEmpty(CecilMorningCheckIn.NextStep))
            {
                CecilMorningCheckIn.Finish(ActiveCallId);
                CancelIncomingCall(ActiveCallId);
                return;
            }
        }
        if (GuidedIslandProgression.IsHelpCall(ActiveCallId) &&
            !GuidedIslandProgression.HelpCallCurrent(ActiveCallId))
        { CancelIncomingCall(ActiveCallId); FinishCall(false, true); return; }
        if (CecilPhaseTwo.IsPhaseTwoCall(ActiveCallId) && !CecilPhaseTwo.CanDeliver(ActiveCallId))
        { DeferIncomingCall(); return; }
        // Stops the shake and dismisses the prompt before the state moves to InIncomingCall.
        StopRingingAnimation();
        DialogueManager.Instance?.DismissIncomingRadioPrompt(false);
        SetState(WalkieState.InIncomingCall);
    }
    /// <summary>
    /// Morning check-ins and the tool break are finished and removed outright. Help calls are
    /// declined and removed after the deferral. Any other call is pushed back, and phase-two calls
    /// are also recorded as skipped and removed.
    /// </summary>
    public void SkipIncomingCall()
    {
        if (!IsRinging || !CanDeclineIncomingCall) return;
        string id = ActiveCallId;
        if (CecilMorningCheckIn.IsCall(id))
        {
            CecilMorningCheckIn.Finish(id);
            CancelIncomingCall(id);
            return;
        }
        if (id == "Cecil.FirstToolBreak")
        {
            CecilFirstToolBreak.Finish();
            CancelIncomingCall(id);
            return;
        }
        bool help = GuidedIslandProgression.IsHelpCall(id);
        if (help) GuidedIslandProgression.DeclineHelp();
        DeferIncomingCall();
        if (help) CancelIncomingCall(id);
        CecilPhaseTwo.RecordSkip(id);
        if (CecilPhaseTwo.IsPhaseTwoCall(id)) CancelIncomingCall(id);
    }
    /// <summary>
    /// Pushes the ringing call back 60 s; the home call uses its save key because it has no queue
    /// entry. The id is read first because FinishCall clears the active call, and demo guidance
    /// calls are removed rather than retried.
    /// </summary>
    public void DeferIncomingCall()
    {
        if (!IsRinging) return;
        string id = ActiveCallId;
        CecilPhaseTwo.Postponed(id);
        if (activeQueuedCall != null) activeQueuedCall.remaining = 60f;
        else CardenSave.SetFloat("Story.Cecil.FirstSleepHomeCall.Remaining", 60f);
        FinishCall(false, true);
        CecilDemoGuidance.Postponed(id);
        if (CecilDemoGuidance.IsCall(id)) CancelIncomingCall(id);
        CapturePendingCalls(); CardenSave.RequestCheckpoint();
    }
    /// <summary>
    /// Idle always goes through FinishCall. Any other state is ignored while the component is
    /// disabled, while a call is finishing or when it is already the current state.
    /// </summary>
    public void SetState(WalkieState newState)
    {
        if (newState == WalkieState.Idle) { FinishCall(false, true); return; }
        if (!isActiveAndEnabled || finishingCall) return;
        if (currentState == newState)
            return;
        // When the radio is blocked and there is neither a home call nor an active entry, a
        // generated call is queued to ring later.
        if (newState == WalkieState.ReceivingCall && MustDelayIncomingCall())
        { if (incomingOverride == null && activeQueuedCall == null) TriggerIncomingCallWithDelay(0f); return; }
        // Concurrent card or pop-up callers must not insert an outgoing state
        // after the player has already started a radio dialogue.
        if (newState == WalkieState.OutgoingCall &&
            DialogueManager.Instance != null && DialogueManager.Instance.IsDialogueActive) return;
        // Leaving Idle records the card in hand, unless a restore from the last call is still
        // pending, in which case the change is refused.
        if (currentState == WalkieState.Idle)
        {
            if (restoreHeldCard) return;
            previousHeldCard = cardActionsLogic.Instance?.ActiveCard;
            capturedHeldCard = true;
        }
        // With no source for the ring, a generated call is queued and the first entry with no
        // delay left is adopted; this may be an older ready call rather than the new one.
        if (newState == WalkieState.ReceivingCall && incomingOverride == null && activeQueuedCall == null)
        {
            TriggerIncomingCallWithDelay(0f);
            activeQueuedCall = calls.pending.Find(call => call.remaining <= 0f);
            if (activeQueuedCall == null) return;
        }
        if (newState == WalkieState.OutgoingCall) outgoingCallRequested = false;
        currentState = newState;
        OnStateChanged(currentState);
    }
    /// <summary>
    /// Dispatches each new state to its start routine; Idle only resets the visuals.
    /// </summary>
    private void OnStateChanged(WalkieState state)
    {
        switch(state)
        {
            case WalkieState.Idle:
                ResetVisuals();
                break;
            case WalkieState.ReceivingCall:
                StartReceivingCall();
                break;
            case WalkieState.InIncomingCall:
                StartIncomingDialogue();
                break;
            case WalkieState.OutgoingCall:
                StartOutgoingDialogue();
                break;
        }
    }
    // Story calls open immediately. Other timed radio calls keep their
    // normal prompt.
    public static bool ShouldAutoAnswerIncomingCall(string id, bool hasHomeStory) =>
        hasHomeStory || (id != null && !CecilDemoGuidance.IsCall(id) &&
        (id.StartsWith("Cecil", System.StringComparison.Ordinal) ||
         id.StartsWith("Incoming.", System.StringComparison.Ordinal) ||
         id == "SuitcaseFollowup" || GuidedIslandProgression.IsHelpCall(id)));
    /// <summary>
    /// Calls that ShouldAutoAnswerIncomingCall accepts connect at once. The others put card 89 in
    /// hand, or switch to the walkie tool if that card is missing, then shake, sound and show the
    /// prompt; a refused prompt ends the call.
    /// </summary>
    private void StartReceivingCall()
    {
        if (ShouldAutoAnswerIncomingCall(ActiveCallId, incomingOverride != null)) {
            AnswerIncomingCall();
            return;
        }

        // Spawn the walkie in the player's hand and begin ringing, so the
        // player can decline or answer.
        CardID walkie = CardManager.Instance?.GetCardById(89);
        if (walkie != null) cardActionsLogic.Instance?.RestoreRadioHeldCard(walkie);
        else ToolSystem.Instance?.SwitchTool(ToolSystem.ToolType.WalkieTalkie);
        DialogueManager.Instance.ShowDialogVisual(DialogueManager.DialogVisualType.RadioSign);
        PlayIncomingCallShake();
        CardenSfx.PlayRadioIncoming();
        if (!DialogueManager.Instance.ShowIncomingRadioPrompt(this))
        { FinishCall(false, true); return; }

        Debug.Log("Incoming call ringing.");
    }
    private void StartIncomingDialogue()
    {
        // The story is chosen by id in a fixed order: visit arrival, evening outing, main
        // guidance, phase two, tool break, dock coal, morning check-in, help, then the home call
        // override, and finally the library's default incoming story.
        TextAsset story = ActiveCallId != null && ActiveCallId.StartsWith("Cecil.Visit.Arrival.") ?
            Resources.Load<TextAsset>("CecilVisits/Arrival") :
            (CecilEveningOuting.IsCall(ActiveCallId) ?
            CecilEveningOuting.CallStory(ActiveCallId) :
            CecilMainCardGuidance.IsCall(ActiveCallId) ? CecilMainCardGuidance.Story :
            (CecilPhaseTwo.IsPhaseTwoCall(ActiveCallId) ? CecilPhaseTwo.CallStory(ActiveCallId) :
             (ActiveCallId == "Cecil.FirstToolBreak" ? CecilFirstToolBreak.Story :
             (ActiveCallId == "Cecil.DockCoal" ? CecilDockCoalReminder.Story :
             (CecilMorningCheckIn.IsCall(ActiveCallId) ? CecilMorningCheckIn.Story :
             (GuidedIslandProgression.IsHelpCall(ActiveCallId) ?
              GuidedIslandProgression.HelpStory(ActiveCallId) :
              (incomingOverride != null ? incomingOverride :
               WalkieTalkieStoryLibrary.Instance?.incomingStory)))))));
        // With no story, or if the dialogue does not start as an active radio dialogue, the call
        // ends as a hang-up.
        if (story == null || DialogueManager.Instance == null)
        { FinishCall(false, true); return; }
        activeHomeCall = incomingOverride != null;
        CecilRadioMeetings.PrepareIncoming(ActiveCallId, activeHomeCall);
        CardenSfx.Play(100);
        ActionMapManager.Instance.DialogueMapActive();
        DialogueManager.Instance.StartWalkieTalkieStory(story);
        if (!DialogueManager.Instance.IsRadioDialogue || !DialogueManager.Instance.IsDialogueActive)
        { FinishCall(false, true); return; }
        QuestIntroductions.RadioConnected(ActiveCallId, activeHomeCall);
        // Once the home call connects, InProgress is saved, so a hang-up or a restart keeps it
        // armed; the override is cleared because activeHomeCall now marks the call.
        if (activeHomeCall)
        {
            incomingOverride = null;
            CardenSave.SetInt("Story.Cecil.FirstSleepHomeCall.InProgress", 1);
            CardenSave.RequestCheckpoint();
        }
        Debug.Log("Incoming call connected.");
        DialogueManager.Instance.DialogHUDAnimator.SetBool("show", true);
        DialogueManager.Instance.ShowDialogVisual(DialogueManager.DialogVisualType.RadioSign);
    }
    /// <summary>
    /// Plays the library's outgoing story and ends the call if that story or the radio dialogue
    /// cannot start.
    /// </summary>
    private void StartOutgoingDialogue()
    {
        TextAsset outgoingStory = WalkieTalkieStoryLibrary.Instance?.outgoingStory;
        if (outgoingStory == null || DialogueManager.Instance == null)
        { FinishCall(false, true); return; }
        CardenSfx.Play(100);
        ToolSystem.Instance.SwitchTool(ToolSystem.ToolType.WalkieTalkie);
        ActionMapManager.Instance.DialogueMapActive();
        DialogueManager.Instance.StartWalkieTalkieStory(outgoingStory);
        if (!DialogueManager.Instance.IsRadioDialogue || !DialogueManager.Instance.IsDialogueActive)
        { FinishCall(false, true); return; }
        if (WalkieTalkieStoryLibrary.Instance.outgoingStory != null)
            CardenMilestoneRewards.CardUsed(89);
        Debug.Log("Outgoing call started.");
        DialogueManager.Instance.DialogHUDAnimator.SetBool("show", true);
        DialogueManager.Instance.ShowDialogVisual(DialogueManager.DialogVisualType.RadioSign);
    }

    public void ResetWalkie() => FinishCall(false, true);
    /// <summary>
    /// The single way back to Idle. completed true removes the queue entry and records it as
    /// delivered, except phase-two ids, which stay eligible to be scheduled again. false keeps the
    /// entry with at least 60 s left. The try/finally clears the guard even if a callback throws.
    /// </summary>
    public void FinishCall(bool completed, bool closeDialogue = true)
    {
        if (finishingCall) return;
        finishingCall = true;
        try
        {
        // Captures the call details before the fields below are reset, because the callbacks and
        // the route display need them afterwards.
        bool wasInCall = currentState != WalkieState.Idle;
        bool wasConversation = currentState == WalkieState.InIncomingCall ||
                               currentState == WalkieState.OutgoingCall;
        bool homeCall = activeHomeCall;
        string completedCallId = ActiveCallId;
        DialogueManager.Instance?.DismissIncomingRadioPrompt(true);
        StopRingingAnimation();
        outgoingCallRequested = false;
        // The state becomes Idle before the story callbacks run. An Idle request made during them
        // returns through the guard, and any other state is ignored.
        currentState = WalkieState.Idle;
        activeHomeCall = false;
        incomingOverride = null;
        if (activeQueuedCall != null)
        {
            CecilDemoGuidance.CallFinished(activeQueuedCall.id, completed);
            CecilEveningOuting.CallFinished(activeQueuedCall.id, completed);
            CecilPhaseTwo.CallFinished(activeQueuedCall.id, completed);
            CecilMainCardGuidance.Finished(activeQueuedCall.id, completed);
            if (completed && activeQueuedCall.id == "Cecil.FirstToolBreak")
                CecilFirstToolBreak.Finish();
            if (completed && activeQueuedCall.id == "Cecil.DockCoal")
                CecilDockCoalReminder.Finish();
            GuidedIslandProgression.HelpFinished(activeQueuedCall.id, completed);
            if (completed && CecilMorningCheckIn.IsCall(activeQueuedCall.id))
            {
                CecilMorningCheckIn.Finish(activeQueuedCall.id);
                GuidedIslandProgression.MorningHelpDelivered();
            }
            if (completed)
            {
                if (!CecilPhaseTwo.IsPhaseTwoCall(activeQueuedCall.id))
                    calls.delivered.Add(activeQueuedCall.id);
                // Removes the entry by reference, so only the finishing entry leaves the queue.
                calls.pending.Remove(activeQueuedCall);
            }
            else activeQueuedCall.remaining = Mathf.Max(activeQueuedCall.remaining, 60f);
            activeQueuedCall = null;
            CapturePendingCalls();
            CardenSave.RequestCheckpoint();
        }
        // Capture before CloseDialogue mutates the shared dialogue flag.
        DialogueManager dialogue = DialogueManager.Instance;
        if (closeDialogue && dialogue != null && dialogue.IsRadioDialogue) dialogue.HideDialogue();
        // A completed home call is marked delivered and the HQ meeting is prepared.
        if (homeCall && completed)
        {
            CardenSave.SetInt("Story.Cecil.FirstSleepHomeCall.Delivered", 1);
            CardenSave.SetInt("Story.Cecil.FirstSleepHomeCall.InProgress", 0);
            CardenSave.RequestCheckpoint();
            dialogue?.PrepareHQMeeting();
        }
        else if (homeCall)
        {
            // A hang-up keeps the home call armed.
            CardenSave.SetInt("Story.Cecil.FirstSleepHomeCall.InProgress", 1);
            CardenSave.RequestCheckpoint();
        }
        if (completed)
        {
            CecilRadioMeetings.PrepareIncoming(completedCallId, homeCall);
            CecilRadioMeetings.ShowRouteForCall(completedCallId, homeCall);
        }

        // If the card cannot be returned yet, restoreHeldCard stays set, and Update retries while
        // new calls wait.
        if (wasInCall)
        {
            // Prevent a conversation from immediately dictating the next one.
            if (wasConversation) CecilCallPacing.ConversationStarted();
            // A finished conversation starts the pacing cooldown, so the next call does not follow
            // at once.
            CardenQueuedSfx.Play("RadioEnd");
            ResetVisuals();
            restoreHeldCard = true;
            if (CanRestoreHeldCard())
            {
                restoreHeldCard = false;
                ResetVisuals();
                TestingHand.Instance?.ShowCurrentHeldCard();
            }
        }
        }
        finally
        {
            finishingCall = false;
        }
    }
    /// <summary>
    /// True only when no pause, active dialogue, open menu, object interaction, open hand or
    /// focused boat pack is present; each missing manager counts as not blocking.
    /// </summary>
    private static bool CanRestoreHeldCard()
    {
        return !CardenPauseMenu.IsPaused && (DialogueManager.Instance == null ||
            !DialogueManager.Instance.IsDialogueActive) && (systemManager.Instance == null ||
            !systemManager.Instance.IsAnyMenuOpen) && (ToolSystem.Instance == null ||
            !ToolSystem.Instance.isInteractingWithObject) && (TestingHand.Instance == null ||
            TestingHand.Instance.CurrentState == TestingHand.HandState.Closed) && !BoatPurchasePack.IsFocused;
    }
    /// <summary>
    /// The radio visual is cleared only when no dialogue is active. The held card and default map
    /// come back only when CanRestoreHeldCard passes, and the saved card is handed back once.
    /// </summary>
    private void ResetVisuals()
    {
        if (DialogueManager.Instance != null && !DialogueManager.Instance.IsDialogueActive)
            DialogueManager.Instance.ShowDialogVisual(DialogueManager.DialogVisualType.None);
        if (!CanRestoreHeldCard()) return;
        if (capturedHeldCard)
        {
            capturedHeldCard = false;
            cardActionsLogic.Instance?.RestoreRadioHeldCard(previousHeldCard);
            previousHeldCard = null;
        }
        ActionMapManager.Instance?.EnableDefaultMap();
        Debug.Log("Walkie returned to Idle.");
    }


    // Visual Methods
    public void PlayIncomingCallShake()
    {
        // Any earlier tween is stopped first, so a card caught mid-shake is snapped home before
        // its position is recorded.
        RectTransform card = heldCard != null ? heldCard.GetComponent<RectTransform>() : null;
        if (card == null) return;
        StopRingingAnimation();
        DOTween.Kill(card);
        ringingCard = card;
        ringingHome = card.anchoredPosition;
        // The timeline rises 40 units in 0.15 s, then makes 6 left-right pairs of 0.05 s each (0.6
        // s), then returns in 0.12 s, for 0.87 s in total, played once.
        float outDistance = 40f;
        float duration = 0.15f;
        float shakeIntensity = 12f;
        float shakeDuration = 0.05f;
        int vibrations = 6;
        Vector2 home = card.anchoredPosition;
        ringingSequence?.Kill();
        Sequence sequence = DOTween.Sequence();
        ringingSequence = sequence;
        sequence.Append(card.DOAnchorPos(home + new Vector2(0f, outDistance), duration));
        for (int i = 0; i < vibrations; i++)
        {
            sequence.Append(card.DOAnchorPos(home + new Vector2(shakeIntensity, outDistance), shakeDuration));
            sequence.Append(card.DOAnchorPos(home + new Vector2(-shakeIntensity, outDistance), shakeDuration));
        }
        sequence.Append(card.DOAnchorPos(home, 0.12f).SetEase(Ease.OutBack));
        sequence.Play();
    }

    /// <summary>
    /// Kills the ringing tween and puts the card back at the position it had when the shake began.
    /// </summary>
    private void StopRingingAnimation()
    {
        ringingSequence?.Kill();
        ringingSequence = null;
        if (ringingCard != null) ringingCard.anchoredPosition = ringingHome;
        ringingCard = null;
    }
    /// <summary>
    /// Each generated call gets a unique id: "Incoming." followed by a GUID in "N" form, which is
    /// 32 hex digits with no hyphens.
    /// </summary>
    public void TriggerIncomingCallWithDelay(float delay) => ScheduleIncomingCall(
        "Incoming." + System.Guid.NewGuid().ToString("N"), delay);
    /// <summary>
    /// Ignored while disabled, for blank ids, and for ids already delivered or already pending, so
    /// a repeated id keeps its old delay. A NaN, infinite or negative delay becomes 0.
    /// </summary>
    public void ScheduleIncomingCall(string id, float delay)
    {
        if (!isActiveAndEnabled || string.IsNullOrWhiteSpace(id) || calls.delivered.Contains(id) ||
            calls.pending.Exists(call => call.id == id)) return;
        calls.pending.Add(new PendingCall
        { id = id, remaining = float.IsNaN(delay) || float.IsInfinity(delay) ? 0f : Mathf.Max(0f, delay) });
        CapturePendingCalls();
        CardenSave.RequestCheckpoint();
    }
    /// <summary>
    /// Lower numbers ring first: -1 for the tool break; 0 for phase-two call 70 and for any id not
    /// classified below; 1 for help, morning check-in and main guidance; 2 for other phase-two
    /// calls. For example, a generated "Incoming." call at 0 rings before a morning check-in at 1.
    /// </summary>
    public static int CallPriority(string id) => id == "Cecil.FirstToolBreak" ? -1 :
        id == "Cecil.PhaseTwo.70" ? 0 :
        CecilPhaseTwo.IsPhaseTwoCall(id) ? 2 : GuidedIslandProgression.IsHelpCall(id) ||
        CecilMorningCheckIn.IsCall(id) || CecilMainCardGuidance.IsCall(id) ? 1 : 0;

    // Abandon a queued call.
    public void CancelIncomingCall(string id)
    {
        if (string.IsNullOrEmpty(id)) return;
        // The active entry is cleared before FinishCall, so it gets neither the story callbacks
        // nor the 60 s push; then every entry with the id is removed, and the queue is saved only
        // if something was removed.
        if (activeQueuedCall?.id == id) { activeQueuedCall = null; FinishCall(false, true); }
        if (calls.pending.RemoveAll(call => call.id == id) == 0) return;
        CapturePendingCalls(); CardenSave.RequestCheckpoint();
    }

    // State Machine
    public enum WalkieState
    {
        /// <summary>
        /// Idle moves to ReceivingCall and then InIncomingCall, or straight to OutgoingCall; every
        /// state goes back to Idle through FinishCall.
        /// </summary>
        Idle,
        ReceivingCall,
        InIncomingCall,
        OutgoingCall
    }

}
