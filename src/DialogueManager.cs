/*
 * Runs every Ink-scripted conversation in the scene. It chooses which compiled story to load for
 * an NPC, radio call or cinematic, binds game callbacks into that story, types each line out
 * letter by letter, builds choice buttons, and when the story ends it saves the story_progress
 * variable per NPC and runs queued follow-up actions. StartDialogue, StartStory,
 * StartWalkieTalkieStory and ShowIncomingRadioPrompt open a session. ContinueStory and the input
 * handlers step through it, and EndDialogue or HideDialogue close it. A non-null story (or an
 * incoming radio prompt) marks a session as active, and npcStoryProgress is the per-NPC progress
 * cache shared by restore, start and end. Update also polls, on throttled timers, the tutorial
 * barrier state, the first-morning auto-conversation and the control-prompt text.
 */
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Ink.Runtime;

public class DialogueManager : MonoBehaviour
{
    /// <summary>
    /// Claimed by the first instance in Awake or OnEnable. A later instance finds it set in Awake
    /// and destroys its own GameObject, so every static caller reaches the same manager.
    /// </summary>
    public static DialogueManager Instance;
    [SerializeField] private float typingSpeed = 0.02f;

    /// <summary>
    /// Cache of story_progress per dialogue asset. RestoreNPCProgress fills it once per asset from
    /// the save. EndDialogue and HandleStoryProgressChanged write conversation results into it.
    /// CaptureNPCProgress copies every entry back to the save layer. Because a key that is present
    /// blocks any further restore, a value set during play is never overwritten by older saved
    /// data.
    /// </summary>
    public Dictionary<NPCDialogueData, int> npcStoryProgress = new Dictionary<NPCDialogueData, int>();

    [Header("UI")]
    private CardID craftingTable;

    public CheckpointTrigger currentTutorialTrigger;
    public GameObject tutorialBlock1, tutorialBlock2, tutorialControlsHUD, tutorialControlLook, tutorialControlMove;
    Coroutine typingCoroutine;
    bool isTyping;
    /// <summary>
    /// currentLine is the text actually shown, after DialogueControlText.Resolve. authoredLine
    /// (below) keeps the raw Ink line so Update can resolve it again every 0.15 s and swap in new
    /// control wording mid-line.
    /// </summary>
    string currentLine;
    string authoredLine;
    float nextControlTextRefresh;
    /// <summary>
    /// stageTwoReachedLand latches on the player's first confirmed landing and ends the landing
    /// checks for the session. stageTwoUnlocked is ORed from the saved berry-wall milestone and set
    /// directly when quest index 1 advances.
    /// </summary>
    bool stageTwoReachedLand, stageTwoUnlocked;
    float nextStageTwoLandCheck, nextTutorialBarrierCheck;
    /// <summary>
    /// startingFirstMorning is true only while TryStartFirstMorningConversation is inside its
    /// nested greeting call. StartDialogue reads it there to choose the day-two knot.
    /// firstMorningStarted stops the polling once the conversation has opened.
    /// </summary>
    bool startingFirstMorning, firstMorningStarted;
    float nextFirstMorningCheck;
    /// <summary>
    /// Holds the turn-in knot name only during TryStartTutorialTurnIn's nested greeting call.
    /// StartDialogue jumps to that knot when it sees a non-null value.
    /// </summary>
    string startingTurnIn;
    bool startingMushroomCaveHint;
    /// <summary>
    /// Set when the cave-hint knot is chosen. It is consumed by EndDialogue, which plays the cave
    /// objective reveal only if the conversation ran to completion.
    /// </summary>
    bool pendingMushroomCaveReveal;
    public NPCSharedLogic ActiveConversationNPC { get; private set; }
    public bool IsRadioDialogue { get; private set; }
    public bool IsIncomingRadioPrompt { get; private set; }
    TMP_Text dialogueProgressText;
    GameObject dialogueProgressBadge;
    /// <summary>
    /// The Ink container counted as the current round for the progress badge, plus the 1-based line
    /// number within it. ResetDialogueProgressCounter clears both between sessions.
    /// </summary>
    Ink.Runtime.Container currentDialogueRound;
    int currentDialogueLine;
    /// <summary>
    /// True only while the character sign is shown and either the head or the body image has a
    /// sprite. A radio call (sprites cleared) or a portrait-less cinematic therefore reports false.
    /// </summary>
    public bool HasConversationPortrait => DialogSignCharacterMaster != null &&
        DialogSignCharacterMaster.activeSelf &&
        ((NPCHead != null && NPCHead.sprite != null) ||
         (NPCBody != null && NPCBody.sprite != null));

    /// <summary>
    /// Null while the radio sign is hidden. Otherwise it returns the RectTransforms of the sign's
    /// active child images that are enabled and have a sprite, so empty placeholders are left out.
    /// </summary>
    public RectTransform[] RadioVisualRects =>
        DialogShowRadioSign != null && DialogShowRadioSign.activeSelf
            ? DialogShowRadioSign.GetComponentsInChildren<Image>(false)
                .Where(image => image.enabled && image.sprite != null)
                .Select(image => image.rectTransform)
                .ToArray()
            : null;

    public GameObject playerBaseCampBlocker;
    public NPCDialogueData activeNPCData;
    public GameObject tutPoint1, tutPoint2, tutPoint3;
    public Image NPCHead;
    public Image NPCBody;
    public Image NPCArm;
    public Image NPCArmBack;
    public TMP_Text npcNameText;

    public Animator DialogHUDAnimator;
    public GameObject DialogSignMainContainer;
    [SerializeField] private GameObject DialogShowRadioSign,
        DialogSignLocationNote,
        DialogSignCharacterMaster;

    private List<Button> choiceButtons = new List<Button>();
    [SerializeField] private NPCMoveTest cecilMover;

    public Transform choicesContainer;
    public GameObject choiceButtonPrefab;
    int currentChoiceIndex = 0;
    private List<GameObject> activeChoiceButtons = new List<GameObject>();
    bool isCaptainSalesConversation;
    bool pendingDockDeparture;
    bool bridgeSurveyTurnInConversation;
    bool eveningOutingConversation;
    TextAsset eveningOutingStory;
    /// <summary>
    /// During an HQ terminal conversation, Ink's UnlockHQTerminal, MoveNPC and LeadPlayer calls are
    /// not applied at once. They are parked in pendingHQTerminalUnlock and deferredHQMovement, and
    /// EndDialogue applies them after the terminal reveal sequence.
    /// </summary>
    bool isHQTerminalConversation;
    bool pendingHQTerminalUnlock;
    System.Action deferredHQMovement;
    /// <summary>
    /// When the HQ starter pack panel is pending, ContinueStory stops. A line already pulled from
    /// Ink is kept in deferredStarterLine, and LeadPlayer movement is kept in
    /// deferredStarterMovement. Update replays both once the panel closes and the game is unpaused.
    /// </summary>
    bool waitingForStarterPack;
    string deferredStarterLine;
    System.Action deferredStarterMovement;
    HQTerminalReveal hqReveal;
    /// <summary>
    /// Lookups for the HQ terminal and the first NPCMoveTest's NavMeshAgent, tied to
    /// hqMeetingScene. TryGetHQMeetingPosition drops them whenever the active scene differs from
    /// the stored one.
    /// </summary>
    private static HQUpgradeTerminal hqMeetingTerminal;
    private static NavMeshAgent hqMeetingAgent;
    private static Scene hqMeetingScene;

    /// <summary>
    /// Unity calls this at the SubsystemRegistration stage, before any scene loads, each time play
    /// starts. The statics therefore begin empty even when the editor keeps the previous domain.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    /// Scene-bound lookup cache. A recompiled/paused editor domain can retain this
    /// static class, causing a destroyed scene reference to leak into the rebuilt scene.
    static void ResetHQMeetingLookup()
    {
        hqMeetingTerminal = null;
        hqMeetingAgent = null;
        hqMeetingScene = default;
    }

    /// <summary>
    /// The running Ink story. Non-null means a scripted conversation is in progress. EndDialogue
    /// nulls it, and IsDialogueActive, Update and the externals all depend on it.
    /// </summary>
    Ink.Runtime.Story story;

    public TMP_Text dialogueText;
    NPCMoveTest currentNPCMover;

    // Dialogue VIsuals

    public enum DialogVisualType
    {
        None,
        RadioSign,
        Character,
        LocationSign
    }

    /// <summary>
    /// Called every frame from Update. Every 0.2 s it reloads the saved barrier milestones and ORs
    /// the berry-wall release into stageTwoUnlocked. Until the player's first real landing it keeps
    /// tutorialBlock2 hidden. On that landing it decides once whether the berry wall should block.
    /// </summary>
    void RefreshStageTwoArrival()
    {
        if (Time.time >= nextTutorialBarrierCheck)
        {
            nextTutorialBarrierCheck = Time.time + 0.2f;
            TutorialBarrierProgress.RestoreMilestones(this);
            stageTwoUnlocked |= TutorialBarrierProgress.IsReleased(
                "Tutorial.BarrierReleased.v1.BerryWall");
        }

        if (tutorialBlock2 == null || stageTwoReachedLand) return;
        // The wall stays hidden before landing, even if something enabled it, so the player is
        // never blocked while still arriving by boat.
        if (tutorialBlock2.activeSelf) tutorialBlock2.SetActive(false);
        if (Time.time < nextStageTwoLandCheck) return;

        nextStageTwoLandCheck = Time.time + 0.2f;
        var player = playerMovement.Instance;
        // Landing checks are throttled to every 0.2 s. They bail out while the player is swimming
        // or is parented under a boat.
        if (player == null || player.isInWater
            || player.GetComponentInParent<NPCBoatTest>() != null) return;

        var character = player.GetComponent<CharacterController>();
        // The ray starts at the controller's centre and reaches half its height plus 0.5 m, so it
        // just passes the feet. It tests every layer (~0) and ignores triggers. A hit on a
        // collider belonging to a boat does not count as land.
        if (character == null || !character.isGrounded
            || !Physics.Raycast(character.bounds.center, Vector3.down,
                out RaycastHit floor, character.bounds.extents.y + 0.5f,
                ~0, QueryTriggerInteraction.Ignore)
            || floor.collider.GetComponentInParent<NPCBoatTest>() != null) return;

        var cecil = TutorialDialogueManager.Instance != null
            ? TutorialDialogueManager.Instance.NPCCecil : null;
        var quests = cecil != null ? cecil.GetComponent<QuestGiver>() : null;
        // Without the tutorial NPC's QuestGiver nothing is latched, so the landing check simply
        // repeats on the next tick.
        if (quests == null) return;

        /// First land arrival: restore quest progress before deciding on the barrier.
        quests.RestoreProgress();
        stageTwoReachedLand = true;
        // The wall blocks only if it has not been unlocked and the quest index is still below 2.
        // For example, index 1 with no saved release gives blocked, while index 2 or any saved
        // release gives open.
        TutorialBarrierProgress.SetBlocked(tutorialBlock2, "Tutorial.BarrierReleased.v1.BerryWall",
            !stageTwoUnlocked && quests.currentQuestIndex < 2);
    }

    /// <summary>
    /// Handles three polled jobs: resuming a story held back by the starter pack, the tutorial
    /// landing and first-morning checks, and re-resolving the control-prompt text of the visible
    /// line and choices.
    /// </summary>
    private void Update()
    {
        // The held story resumes only when the game is unpaused and the pack is no longer pending.
        // The flag is cleared first so the resume runs once.
        if (waitingForStarterPack && !CardenPauseMenu.IsPaused
            && !TutorialDialogueManager.HQStarterPackPending)
        {
            waitingForStarterPack = false;
            var starterMovement = deferredStarterMovement;
            deferredStarterMovement = null;
            // Queued LeadPlayer movement runs before the next line is typed, so the NPC starts
            // walking as the dialogue continues.
            starterMovement?.Invoke();
            if (story != null)
            {
                // The saved line was already consumed from Ink by Continue, so it is typed
                // directly. Calling ContinueStory here would skip it.
                if (!string.IsNullOrEmpty(deferredStarterLine))
                {
                    string line = deferredStarterLine;
                    deferredStarterLine = null;
                    StartTyping(line);
                }
                else ContinueStory();
            }
        }

        RefreshStageTwoArrival();
        // Uses unscaled time so the 0.15 s first-morning poll keeps running even when
        // Time.timeScale is zero.
        if (Time.unscaledTime >= nextFirstMorningCheck)
        {
            nextFirstMorningCheck = Time.unscaledTime + 0.15f;
            TryStartFirstMorningConversation();
        }

        // Control-text refresh runs only during a story and at most every 0.15 s. It catches
        // input-binding changes made while a line is on screen.
        if (story == null || Time.unscaledTime < nextControlTextRefresh) return;
        nextControlTextRefresh = Time.unscaledTime + 0.15f;
        var resolved = DialogueControlText.Resolve(authoredLine);
        if (resolved != currentLine && resolved != null)
        {
            currentLine = resolved;
            DialogueFontStyle.FitBubble(this, currentLine);
            // While typing, the text is not written here. TypeLine rebuilds each frame from
            // currentLine, so the new wording appears from the next letter on.
            if (!isTyping) dialogueText.text = currentLine;
        }
        // Choice labels are refreshed only after typing has finished. The loop is bounded by both
        // lists, so a mismatch between buttons and Ink choices never indexes past either.
        for (int i = 0; !isTyping && i < choiceButtons.Count &&
                        i < story.currentChoices.Count; i++)
        {
            TMP_Text label = choiceButtons[i].GetComponentInChildren<TMP_Text>(true);
            string choice = DialogueControlText.Resolve(story.currentChoices[i].text.Trim());
            if (label.text != choice) label.text = choice;
        }
    }

    public bool IsCaptainBoatIntroduction { get; private set; }
    public bool HasResponseChoices => choiceButtons.Count > 0;
    /// <summary>
    /// Looks up the quest at questIndex on ToolSystem's current NPC. It returns false, with a log,
    /// when there is no current NPC, no QuestGiver or the index is out of range, and returns false
    /// silently for a null quest slot.
    /// </summary>
    bool IsNPCQuestComplete(int questIndex)
    {
        if (ToolSystem.Instance == null || ToolSystem.Instance.currentNPC == null)
        {
            Debug.LogWarning("[Ink] No current NPC for quest check");
            return false;
        }

        QuestGiver giver =
            ToolSystem.Instance.currentNPC.GetComponent<QuestGiver>();

        if (giver == null)
        {
            Debug.LogWarning("[Ink] NPC has no QuestGiver");
            return false;
        }

        if (questIndex < 0 || questIndex >= giver.quests.Count)
        {
            Debug.LogWarning($"[Ink] Quest index {questIndex} out of range");
            return false;
        }

        QuestSO quest = giver.quests[questIndex].quest;

        if (quest == null)
            return false;


        // ✅ THIS is the correct complete flag for NPC quests
        bool complete = quest.IsQuestComplete;

        Debug.Log($"[Ink] NPC quest[{questIndex}] complete = {complete}");
        return complete;
    }

    /// <summary>
    /// Claims Instance if it is still free, applies the dialogue font to the text fields and HUD
    /// children, builds the progress badge, and gives this object exactly one
    /// DialogueContinuePrompt, reusing any existing one.
    /// </summary>
    void OnEnable()
    {
        if (Instance == null) Instance = this;
        DialogueFontStyle.Apply(dialogueText);
        DialogueFontStyle.Apply(npcNameText);
        DialogueFontStyle.ApplyToChildren(DialogHUDAnimator != null
            ? DialogHUDAnimator.gameObject : null);
        EnsureDialogueProgressCounter();

        /// Reuse the continue prompt on this object, adding one when it is missing.
        DialogueContinuePrompt continuePrompt = GetComponent<DialogueContinuePrompt>();
        if (continuePrompt == null)
            continuePrompt = gameObject.AddComponent<DialogueContinuePrompt>();
        continuePrompt.Initialize(this);
    }


    /// <summary>
    /// Sets up the singleton, binds the three tutorial barriers to their save keys, resets every
    /// part of the dialogue UI to hidden and empty, and pre-loads saved progress for every NPC.
    /// </summary>
    void Awake()
    {
        if (Instance == null)
            Instance = this;
        else if (Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        ConfigurePortraitLighting();
        TutorialBarrierProgress.Bind(tutorialBlock1, "Tutorial.BarrierReleased.v1.MushroomWall");
        TutorialBarrierProgress.Bind(tutorialBlock2, "Tutorial.BarrierReleased.v1.BerryWall");
        TutorialBarrierProgress.Bind(playerBaseCampBlocker, "Tutorial.BarrierReleased.v1.CampBoundary");
        // The berry wall starts hidden. RefreshStageTwoArrival decides its real state after the
        // player's first landing.
        if (tutorialBlock2 != null) tutorialBlock2.SetActive(false);
        ClearChoices();

        // 🔒 Force dialogue visual OFF at startup
        ShowDialogVisual(DialogueManager.DialogVisualType.None);

        // Clear text once
        if (dialogueText != null)
            dialogueText.text = "";

        if (npcNameText != null)
            npcNameText.text = "";

        // Animator reset (ONLY here, not every update)
        if (DialogHUDAnimator != null)
        {
            DialogHUDAnimator.SetBool("show", false);
            DialogHUDAnimator.transform.localScale = Vector3.zero;
        }

        EnsureDialogueBubbleEdgeWave();
        EnsureDialogueProgressCounter();

        // Inactive NPCs are included so NPCs disabled at load also have their saved Ink progress
        // cached before any conversation reads it.
        foreach (var npc in FindObjectsByType<NPCSharedLogic>(FindObjectsInactive.Include))
            RestoreNPCProgress(npc.dialogueData);

    }

    /// Dialogue portraits use their plain artwork with a night tint component.
    public void ConfigurePortraitLighting()
    {
        // Each of the four portrait images that is assigned gets its material cleared and a
        // DialogueArtworkNightTint with full daylight brightness. The tint is added only when
        // missing, so repeated calls do not stack components.
        Image[] portraitParts = { NPCHead, NPCBody, NPCArm, NPCArmBack };
        foreach (Image image in portraitParts)
        {
            if (image == null) continue;
            image.material = null;
            DialogueArtworkNightTint tint = image.GetComponent<DialogueArtworkNightTint>();
            if (tint == null) tint = image.gameObject.AddComponent<DialogueArtworkNightTint>();
            tint.fullBrightnessInDaylight = true;
            tint.additionalNightBrightness = 1f;
        }
    }

    /// Restores one NPC's saved Ink progress the first time it is seen.
    public void RestoreNPCProgress(NPCDialogueData npc)
    {
        // The key check makes the restore run only once per asset. Later values come from
        // conversations, not from the save.
        if (npc == null || npcStoryProgress.ContainsKey(npc)) return;
        bool restored = NPCDialogueProgress.Restore(npc);
        // The value is cached even when Restore reports nothing was restored, using whatever
        // progress the asset currently holds.
        npcStoryProgress[npc] = npc.storyProgress;
        NPCDialogueData cecilDialogue = cecilMover != null
            ? cecilMover.GetComponent<NPCSharedLogic>()?.dialogueData : null;
        // Unlocks the home plot only on a real restore of cecilMover's own dialogue at progress 6
        // or higher. For example, saved progress 7 unlocks it on load, while a fresh asset does
        // not.
        if (restored && npc == cecilDialogue && npc.storyProgress >= 6)
            WorldEditorProgression.UnlockHomePlot();
    }

    public void CaptureNPCProgress()
    {
        // Pushes every cached progress value into the save layer. It does not request a checkpoint
        // itself.
        foreach (var entry in npcStoryProgress)
            NPCDialogueProgress.Capture(entry.Key, entry.Value);
    }

    void OnApplicationPause(bool paused)
    {
        // A checkpoint is requested when the app is paused (not on resume) and again on quit, so
        // progress cached since the last checkpoint is flushed.
        if (paused) CardenSave.RequestCheckpoint();
    }

    void OnApplicationQuit()
    {
        CardenSave.RequestCheckpoint();
    }

    /// <summary>
    /// Adds the edge-wave and frosted-bubble components to the bubble's Background child, once
    /// each. A missing Background (or one without an Image) logs a warning and adds nothing.
    /// </summary>
    void EnsureDialogueBubbleEdgeWave()
    {
        if (DialogHUDAnimator == null)
        {
            return;
        }

        Transform background = DialogHUDAnimator.transform.Find("Background");
        if (background == null || background.GetComponent<Image>() == null)
        {
            Debug.LogWarning("Dialogue bubble Background image was not found.");
            return;
        }

        if (background.GetComponent<DialogueBubbleEdgeWave>() == null)
            background.gameObject.AddComponent<DialogueBubbleEdgeWave>();

        if (background.GetComponent<DialogueFrostedBubble>() == null)
            background.gameObject.AddComponent<DialogueFrostedBubble>();
    }

    /// Creates the progress badge beside the existing dialogue bubble.
    /// This intentionally owns its runtime objects so scene/prefab setup remains untouched.
    void EnsureDialogueProgressCounter()
    {
        // Idempotent. The badge and its text are found by name before being created, so the calls
        // from OnEnable, Awake and UpdateDialogueProgressCounter never make duplicates. If the
        // Background child is missing, the HUD root is used as the parent.
        if (DialogHUDAnimator == null) return;

        Transform background = DialogHUDAnimator.transform.Find("Background");
        if (background == null) background = DialogHUDAnimator.transform;

        Transform badge = background.Find("Dialogue Progress Badge");
        if (badge == null) {
            badge = new GameObject("Dialogue Progress Badge",
                typeof(RectTransform), typeof(CanvasRenderer),
                typeof(GroupEditCircle)).transform;
            badge.SetParent(background, false);
        }
        dialogueProgressBadge = badge.gameObject;

        /// The badge uses the same layer as its speech bubble.
        dialogueProgressBadge.layer = background.gameObject.layer;
        if (badge.GetComponent<CanvasRenderer>() == null)
            badge.gameObject.AddComponent<CanvasRenderer>();

        GroupEditCircle mark = badge.GetComponent<GroupEditCircle>();
        if (mark == null) mark = badge.gameObject.AddComponent<GroupEditCircle>();
        mark.color = new Color(0.79f, 0.68f, 0.5f, 0.65f);
        mark.SetAllDirty();
        if (badge.GetComponent<DialogueBadgeFlow>() == null)
            badge.gameObject.AddComponent<DialogueBadgeFlow>();

        /// A previous runtime build may have parented this directly beside the
        /// dialogue box. Move it inside the badge.
        Transform legacyText = background.Find("Dialogue Progress") ?? badge.Find("Dialogue Progress");
        // The text object is reused from either place it may sit and is reparented under the
        // badge. A new one is created only when neither exists.
        GameObject textObject = legacyText != null ? legacyText.gameObject :
            new GameObject("Dialogue Progress",
                typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
        textObject.layer = background.gameObject.layer;
        textObject.transform.SetParent(badge, false);

        RectTransform rect = (RectTransform)badge;
        // A negative x scale means the bubble is mirrored. The badge then anchors to the top-left
        // corner instead of the top-right, so it stays on the bubble's outer side.
        bool rightFacing = background.localScale.x < 0f;
        Vector2 outerCorner = new Vector2(rightFacing ? 0f : 1f, 1f);
        rect.anchorMin = outerCorner;
        rect.anchorMax = outerCorner;
        rect.pivot = Vector2.one;
        /// Position in pre-bubble-scale space. Bubble scale remains independent.
        float sideOverhang = 28f * Mathf.Abs(background.localScale.y) /
            Mathf.Max(0.001f, Mathf.Abs(background.localScale.x));
        rect.anchoredPosition = new Vector2(
            rightFacing ? sideOverhang : -sideOverhang, -28f);
        rect.sizeDelta = new Vector2(34.8f, 34.8f);
        // Inverts the parent's scale so the badge keeps a fixed size and reads un-mirrored. A
        // scale of (-1, 1) gives the badge (-1, 1), which flips it back. Axes near zero keep 1 to
        // avoid a huge factor.
        rect.localScale = new Vector3(
            Mathf.Abs(background.localScale.x) > 0.001f
                ? 1f / background.localScale.x : 1f,
            Mathf.Abs(background.localScale.y) > 0.001f
                ? 1f / background.localScale.y : 1f,
            1f);

        dialogueProgressText = textObject.GetComponent<TextMeshProUGUI>();
        RectTransform textRect = dialogueProgressText.rectTransform;
        textRect.anchorMin = Vector2.zero;
        textRect.anchorMax = Vector2.one;
        textRect.offsetMin = new Vector2(4.2f, 4.2f);
        textRect.offsetMax = new Vector2(-4.2f, -4.2f);
        textRect.localScale = Vector3.one;
        dialogueProgressText.raycastTarget = false;
        dialogueProgressText.alignment = TextAlignmentOptions.Center;
        dialogueProgressText.fontStyle = FontStyles.Bold;
        dialogueProgressText.textWrappingMode = TextWrappingModes.NoWrap;
        dialogueProgressText.enableAutoSizing = true;
        dialogueProgressText.fontSizeMin = 1f;
        dialogueProgressText.fontSizeMax = 13.2f;
        dialogueProgressText.color = new Color(0.72f, 0.49f, 0.29f, 0.92f);

        // The badge is shown only when its text is non-blank, so a freshly built badge stays
        // hidden until the first counted line.
        dialogueProgressBadge.SetActive(!string.IsNullOrWhiteSpace(dialogueProgressText.text));

        if (dialogueText != null && dialogueText.font != null)
            dialogueProgressText.font = dialogueText.font;
    }

    /// <summary>
    /// Called after each typed line. Entering a new round resets the count to 1, and each further
    /// line in the same round adds one. A story position outside any round clears and hides the
    /// badge.
    /// </summary>
    void UpdateDialogueProgressCounter()
    {
        if (dialogueProgressText == null || dialogueProgressBadge == null)
            EnsureDialogueProgressCounter();
        if (dialogueProgressText == null || story == null) return;

        /// Count the lines of the current block of dialogue.
        Container round = GetCurrentDialogueRound();
        if (round == null)
        {
            dialogueProgressText.text = string.Empty;
            if (dialogueProgressBadge != null) dialogueProgressBadge.SetActive(false);
            return;
        }

        if (round != currentDialogueRound)
        {
            currentDialogueRound = round;
            currentDialogueLine = 1;
        }
        else currentDialogueLine++;

        /// Never let the total drop below the lines already shown.
        int total = Mathf.Max(currentDialogueLine, CountDialogueLines(round));
        dialogueProgressText.text = $"{currentDialogueLine}/{total}";
        if (dialogueProgressBadge != null) dialogueProgressBadge.SetActive(true);
    }

    /// Returns the top-level container below the story root that holds the
    /// current pointer, or null when Ink is not inside one.
    Container GetCurrentDialogueRound()
    {
        var storyRoot = story.mainContentContainer;
        Container round = story.state.currentPointer.container;
        while (round != null)
        {
            Container level = round.parent as Container;
            if (level == null || level == storyRoot) break;
            round = level;
        }
        return round != storyRoot ? round : null;
    }

    /// <summary>
    /// Recursively counts every non-whitespace Ink StringValue in the container and its nested
    /// containers. These are text fragments rather than finished lines, so the sum is an upper
    /// figure that the caller bounds below with Max.
    /// </summary>
    static int CountDialogueLines(Container container)
    {
        int total = 0;
        foreach (Ink.Runtime.Object item in container.content)
        {
            var text = item as Ink.Runtime.StringValue;
            if (text != null && text.isNonWhitespace) total++;
            else if (item is Container nested) total += CountDialogueLines(nested);
        }
        return total;
    }

    /// <summary>
    /// Clears the round and line count and hides the badge, so the next session starts again at 1.
    /// </summary>
    void ResetDialogueProgressCounter()
    {
        currentDialogueRound = null;
        currentDialogueLine = 0;
        if (dialogueProgressBadge != null)
            dialogueProgressBadge.SetActive(false);
        if (dialogueProgressText != null) dialogueProgressText.text = string.Empty;
    }
    /// <summary>
    /// With a 1 s cooldown, a conversation ending at 10.0 blocks restarts at 10.5 and allows them
    /// from 11.0. LastConversationEndedAt starts at negative infinity, so the first conversation is
    /// never blocked.
    /// </summary>
    public static bool IsConversationRestartCoolingDown(float now, float endedAt) =>
        now < endedAt + ConversationRestartCooldown;
    public const float ConversationRestartCooldown = 1f;
    public bool IsConversationRestartOnCooldown =>
        IsConversationRestartCoolingDown(Time.time, LastConversationEndedAt);

    public float LastConversationEndedAt { get; private set; } = float.NegativeInfinity;

    /// <summary>
    /// An incoming radio prompt counts as active even though no story exists, so nothing else can
    /// start over the Answer/Later buttons.
    /// </summary>
    public bool IsDialogueActive =>
        story != null || IsIncomingRadioPrompt;


    /// <summary>
    /// A callback run once when the current conversation ends: after the HQ reveal in the terminal
    /// handoff, otherwise directly in EndDialogue. It is cleared before it runs and when a radio
    /// call starts.
    /// </summary>
    public System.Action pendingAction;

    public bool dialogueIsPlaying;

    /// <summary>
    /// Requires a running story. It writes story_progress and then calls the Ink function
    /// OnStoryProgressChanged with the same value.
    /// </summary>
    public void SetStoryProgress(int value)
    {
        story.variablesState["story_progress"] = value;
        story.EvaluateFunction("OnStoryProgressChanged", value);
    }
    public void PrepareHQMeeting()
    {
        // Does nothing without cecilMover or a valid meeting point. Otherwise it asks
        // CecilRadioMeetings to send that mover to the point under the "HQ" label.
        if (cecilMover == null || !TryGetHQMeetingPosition(out Vector3 position)) return;
        CecilRadioMeetings.Request(cecilMover, position, "HQ");
    }

    public static bool TryGetHQMeetingPosition(out Vector3 position)
    {
        position = default;
        Scene activeScene = SceneManager.GetActiveScene();
        // A change of active scene discards both cached lookups, so objects from an unloaded scene
        // are never reused.
        if (activeScene != hqMeetingScene) { ResetHQMeetingLookup(); hqMeetingScene = activeScene; }
        if (hqMeetingTerminal == null) hqMeetingTerminal = FindAnyObjectByType<HQUpgradeTerminal>(FindObjectsInactive.Include);
        HQUpgradeTerminal terminal = hqMeetingTerminal;
        if (hqMeetingAgent == null) hqMeetingAgent = FindAnyObjectByType<NPCMoveTest>(FindObjectsInactive.Include)?.GetComponent<NavMeshAgent>();
        NavMeshAgent cecilAgent = hqMeetingAgent;
        // Sampling uses the cached agent's type and area mask, so the chosen point lies on NavMesh
        // that agent can walk. Without an agent it falls back to agent type 0 and all areas.
        var filter = new NavMeshQueryFilter {
            agentTypeID = cecilAgent != null ? cecilAgent.agentTypeID : 0,
            areaMask = cecilAgent != null ? cecilAgent.areaMask : NavMesh.AllAreas
        };
        if (terminal == null)
        {
            // Without a terminal, a point is returned only when the world editor is unlocked and
            // the exterior front wall surface is known. The target is 4 m out along the wall
            // normal, snapped within 3 m and checked for clearance.
            if (!WorldEditorProgression.IsUnlocked) return false;
            if (!HQWallFurnitureFacing.TrySurface(
                    HomeEditorManager.WallView.ExteriorFront,
                    out Vector3 wall, out Vector3 normal))
                return false;
            Vector3 outdoorTarget = wall + normal * 4f;
            if (!NavMesh.SamplePosition(outdoorTarget, out NavMeshHit wallHit, 3f, filter)
                || !MapRoutePath.HasColliderClearance(wallHit.position, wallHit.position))
                return false;
            position = wallHit.position;
            return true;
        }

        Transform signParent = terminal.transform.Find("Sign parent");
        Transform chest = terminal.transform.Find("StorageChest");
        // inward and right come from the sign parent's axes flattened onto the ground, or from
        // world left and forward when there is no sign parent. The first try is 1.5 m inward and 3
        // m right of the chest (or the terminal).
        Vector3 inward = Vector3.ProjectOnPlane(signParent != null ? signParent.forward : Vector3.left, Vector3.up).normalized;
        Vector3 right = Vector3.ProjectOnPlane(signParent != null ? signParent.right : Vector3.forward, Vector3.up).normalized;
        Vector3 frontTarget = (chest != null ? chest.position : terminal.transform.position) + inward * 1.5f + right * 3f;
        if (NavMesh.SamplePosition(frontTarget, out NavMeshHit hit, 3f, filter)
            && MapRoutePath.HasColliderClearance(hit.position, hit.position))
        {
            position = hit.position;
            return true;
        }

        Vector3 outward = Vector3.ProjectOnPlane(frontTarget - terminal.transform.position, Vector3.up).normalized;
        // The ring search points away from the terminal through the first try. If that target sits
        // on the terminal's own vertical axis, inward is used instead.
        if (outward.sqrMagnitude < 0.001f) outward = inward;
        /// Test nearby positions across a forward arc around the terminal.
        for (float distance = 6.5f; distance <= 7.5f; distance++)
            for (int step = 0; step < 16; step++)
            {
                // The angles alternate outward from straight ahead: step 0 gives 0°, 1 gives
                // +22.5°, 2 gives −22.5°, 3 gives +45°, and step 15 gives +180°. Distances 6.5 and
                // 7.5 give two rings of 16 candidates, 32 in all.
                float angle = step == 0 ? 0f :
                    ((step + 1) / 2 * 22.5f) * (step % 2 == 1 ? 1f : -1f);
                Vector3 farTarget = terminal.transform.position +
                    Quaternion.AngleAxis(angle, Vector3.up) * outward * distance;
                // Each candidate is snapped within 1.5 m and must stay within 8 m of the terminal
                // and have collider clearance. The first one to pass is returned.
                if (NavMesh.SamplePosition(farTarget, out NavMeshHit exterior, 1.5f, filter)
                    && Vector3.Distance(exterior.position, terminal.transform.position) <= 8f
                    && MapRoutePath.HasColliderClearance(exterior.position, exterior.position))
                {
                    position = exterior.position;
                    return true;
                }
            }
        return false;
    }

    /// <summary>
    /// Shows the terminal when the saved unlock flag is 1 and no terminal conversation is running.
    /// It prepares the meeting when a radio HQ meeting is awaited, or when the morning counter is
    /// at least 3 and the terminal is still locked.
    /// </summary>
    public void RestoreHQMeetingProgress()
    {
        SetHQTerminalVisible(CardenSave.GetInt("Story.Cecil.HQTerminalUnlocked", 0) == 1
            && !isHQTerminalConversation);
        if (WalkieTalkieManager.AwaitingHQMeeting
            || (CardenSave.GetInt("Story.Cecil.FirstSleepHomeCall.Morning", 0) >= 3
                && CardenSave.GetInt("Story.Cecil.HQTerminalUnlocked", 0) == 0))
            PrepareHQMeeting();
    }
    void RevealHQTerminal() => SetHQTerminalVisible(true);

    void SetHQTerminalVisible(bool visible)
    {
        // Any request to show the terminal is overridden once the HQ level is 2 or more. For
        // example, visible true at level 2 still hides every terminal.
        visible &= CardenSave.GetInt("Upgrades.HQ.Level", 0) < 2;
        foreach (HQUpgradeTerminal terminal in FindObjectsByType<HQUpgradeTerminal>(
            FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            // Each terminal first restores its saved scene state, in play mode only, and then has
            // its active state set, including terminals that are currently inactive.
            if (Application.isPlaying) terminal.RestoreSavedSceneState();
            terminal.gameObject.SetActive(visible);
        }
    }

    void BeginHQTerminalConversation()
    {
        // Hides the terminal and clears any earlier unlock request, so only an UnlockHQTerminal
        // call made during this conversation leads to the reveal.
        pendingHQTerminalUnlock = false;
        SetHQTerminalVisible(false);
    }

    void CompleteHQTerminalConversation()
    {
        // Runs only if Ink asked to unlock during this conversation. It then saves both the
        // unlocked and revealed flags, requests a checkpoint and shows the terminal.
        if (!pendingHQTerminalUnlock) return;
        CardenSave.SetInt("Story.Cecil.HQTerminalUnlocked", 1);
        GuidedIslandProgression.IntroduceCurrentStep();
        pendingHQTerminalUnlock = false;
        CardenSave.SetInt("Story.Cecil.HQTerminalRevealed", 1);
        CardenSave.RequestCheckpoint();
        RevealHQTerminal();
    }

    public bool CanStartDialogue(NPCDialogueData npcData, NPCSharedLogic npc = null)
    {
        // Gates are checked in order. While CecilVisits controls presence and no visit is running,
        // that NPC's dialogue is refused. The restart cooldown, a running HQ reveal, the boat
        // wake-up intro and a dock-departing mover all refuse silently.
        if (CecilVisits.ControlsPresence && !CecilVisits.IsVisiting &&
            (npcData == TutorialDialogueManager.Instance?.CecilDialogueData))
            return false;
        if (IsConversationRestartOnCooldown) return false;
        if (hqReveal != null || BoatWakeUpIntro.BlocksConversation) return false;

        if (npc != null && npc.GetComponentInParent<NPCMoveTest>() is NPCMoveTest mover
            && mover.IsDockDeparting) return false;

        if (npcData == null || npcData.NPCInkStoryJson == null)
        {
            Debug.LogError("StartDialogue failed: NPC data or Ink JSON missing.");
            return false;
        }

        BoatCaptainMovement captain = npc != null ? npc.GetComponentInParent<BoatCaptainMovement>() : null;
        // A captain in merchant mode needs its sales story in Resources. Checking here refuses the
        // conversation before any state is touched.
        if (captain != null && captain.IsMerchantMode && Resources.Load<TextAsset>("BoatCaptainSales") == null)
        {
            Debug.LogError("Captain sales Ink story is missing.");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Polled every 0.15 s from Update. It starts the day-two conversation once for the NPC behind
    /// cecilMover, when its progress is 7, or 6 after the player has slept, and the tutorial
    /// greeting is allowed.
    /// </summary>
    public bool TryStartFirstMorningConversation()
    {
        if (firstMorningStarted || startingFirstMorning || cecilMover == null
            || ToolSystem.Instance == null) return false;

        var npc = cecilMover.GetComponent<NPCSharedLogic>();
        if (npc == null || npc.dialogueData == null
            || !npcStoryProgress.TryGetValue(npc.dialogueData, out int progress)
            || !ShouldAutoStartFirstMorning(progress, SleepManager.Instance != null
                && SleepManager.Instance.hasPlayerSlept))
            return false;

        // When a progress-7 conversation with this NPC is already running, the morning
        // conversation counts as started, so the poll stops without opening it again.
        if (progress == 7 && IsDialogueActive && ActiveConversationNPC == npc)
        {
            firstMorningStarted = true;
            return false;
        }
        if (!ToolSystem.Instance.CanStartTutorialGreeting(npc)) return false;

        /// Temporarily show the real morning line to the shared Ink entry point.
        npcStoryProgress[npc.dialogueData] = 7;
        startingFirstMorning = true;
        try
        {
            firstMorningStarted = ToolSystem.Instance.TryStartTutorialGreeting(npc);
            if (!firstMorningStarted) npcStoryProgress[npc.dialogueData] = progress;
            return firstMorningStarted;
        }
        finally { startingFirstMorning = false; }
    }

    /// <summary>
    /// (7, false) and (6, true) give true. (6, false) and (5, true) give false.
    /// </summary>
    public static bool ShouldAutoStartFirstMorning(int progress, bool hasSlept) =>
        progress == 7 || (progress == 6 && hasSlept);

    public bool TryStartTutorialTurnIn(NPCSharedLogic npc, int stage)
    {
        // Only the NPC behind cecilMover can do a turn-in, only when its cached progress equals
        // stage exactly, and never while another turn-in is starting.
        if (startingTurnIn != null || npc == null || npc.dialogueData == null
            || cecilMover == null || npc.gameObject != cecilMover.gameObject
            || ToolSystem.Instance == null
            || !npcStoryProgress.TryGetValue(npc.dialogueData, out int progress)
            || progress != stage || !ToolSystem.Instance.CanStartTutorialGreeting(npc))
            return false;

        var giver = npc.GetComponent<QuestGiver>();
        var quest = giver != null ? giver.GetCurrentQuest() : null;
        if (quest == null || !CecilQuestTurnIn.IsComplete(
                stage, giver.currentQuestIndex, quest.IsQuestComplete)) return false;

        // The knot name is published only for the nested greeting call, where StartDialogue jumps
        // to it. The finally block clears it whatever the outcome.
        startingTurnIn = CecilQuestTurnIn.Knot(stage);
        try { return ToolSystem.Instance.TryStartTutorialGreeting(npc); }
        finally { startingTurnIn = null; }
    }

    public bool TryStartMushroomCaveHint(NPCSharedLogic npc)
    {
        if (startingMushroomCaveHint || npc == null || npc.dialogueData == null
            || cecilMover == null || npc.gameObject != cecilMover.gameObject
            || ToolSystem.Instance == null
            || !npcStoryProgress.TryGetValue(npc.dialogueData, out int progress))
            return false;

        var giver = npc.GetComponent<QuestGiver>();
        var quest = giver != null ? giver.GetCurrentQuest() : null;
        // The hint is offered only when CecilMushroomGreeting.IsPending agrees, given the
        // progress, quest index, the quest's enabled and complete states, the collected count and
        // earlier delivery, and when the greeting is allowed.
        if (giver == null || !CecilMushroomGreeting.IsPending(
                progress, giver.currentQuestIndex, quest != null && quest.QuestEnabled,
                quest != null && quest.IsQuestComplete, CecilMushroomGreeting.Collected(quest),
                CecilMushroomGreeting.WasDelivered)
            || !ToolSystem.Instance.CanStartTutorialGreeting(npc)) return false;

        startingMushroomCaveHint = true;
        try
        {
            // The save flag and checkpoint are written only after the greeting actually started,
            // so a refused start can be retried.
            if (!ToolSystem.Instance.TryStartTutorialGreeting(npc)) return false;
            CardenSave.SetInt("Story.Cecil.MushroomCaveHint.v1", 1);
            CardenSave.RequestCheckpoint();
            return true;
        }
        finally { startingMushroomCaveHint = false; }
    }

    public void StartDialogue(NPCDialogueData npcData)
    {
        // The NPC checked is ToolSystem's current NPC, the same one that becomes
        // ActiveConversationNPC below.
        if (!CanStartDialogue(npcData, ToolSystem.Instance != null ? ToolSystem.Instance.currentNPC : null)) return;
        /// Restore saved progress before fresh Ink defaults can be used.
        RestoreNPCProgress(npcData);

        // Any earlier NPC is released (interaction ended, arrival handler removed) before the new
        // one is taken.
        ReleaseConversationNPC();
        ActiveConversationNPC = ToolSystem.Instance != null ? ToolSystem.Instance.currentNPC : null;
        CecilPhaseTwo.CecilConversationStarted(ActiveConversationNPC);
        if ((currentTutorialTrigger == null || !currentTutorialTrigger.tutPointActive)
            && NotificationManager.Instance != null && NotificationManager.Instance.tutorialMenuAnim != null)
        {
            NotificationManager.Instance.tutorialMenuAnim.SetBool("Open", false);
        }

        currentNPCMover = ActiveConversationNPC != null ? ActiveConversationNPC.GetComponent<NPCMoveTest>() : null;
        if (currentNPCMover != null)
        {
            if (startingMushroomCaveHint && currentNPCMover == cecilMover)
                currentNPCMover.StartMushroomHintInteraction();
            else
                currentNPCMover.StartInteraction();
            // The handler is removed before it is added, so a mover that is reused never fires
            // OnNPCMoveArrived twice.
            currentNPCMover.OnArrivedAtDestination -= OnNPCMoveArrived;
            currentNPCMover.OnArrivedAtDestination += OnNPCMoveArrived;
        }

        activeNPCData = npcData;

        // The story is chosen by precedence. A scheduled visit beats everything else. Then
        // tutorial crafting practice, the captain's sales story, the HQ assets, the evening
        // outing, the bridge-survey turn-in and the phase-two encounter follow, and finally the
        // NPC's own story. The flags below each exclude the higher cases.
        bool bridgeSurveyTurnIn = BridgeSurveyQuest.CanTurnIn(ActiveConversationNPC)
            && BridgeSurveyQuest.TurnInStory != null;
        TextAsset eveningStory = bridgeSurveyTurnIn ? null
            : CecilEveningOuting.MeetingStory(ActiveConversationNPC);
        eveningOutingConversation = eveningStory != null;
        eveningOutingStory = eveningStory;
        bridgeSurveyTurnInConversation = bridgeSurveyTurnIn;
        bool dayTwoIntroduction = startingFirstMorning && currentNPCMover == cecilMover;
        bool returnTurnIn = startingTurnIn != null && currentNPCMover == cecilMover;
        bool caveHint = startingMushroomCaveHint && currentNPCMover == cecilMover;
        // Both location tests apply only to cecilMover's NPC and use an 8 m radius, around the
        // camp point and around the computed HQ meeting point.
        bool atPlayerCamp = currentNPCMover != null && currentNPCMover == cecilMover
            && cecilMover.PlayerCampPoint != null
            && Vector3.Distance(cecilMover.transform.position, cecilMover.PlayerCampPoint.position) <= 8f;
        bool atHQ = currentNPCMover != null && currentNPCMover == cecilMover
            && TryGetHQMeetingPosition(out Vector3 hqPosition)
            && Vector3.Distance(cecilMover.transform.position, hqPosition) <= 8f;
        /// Either side of the generated wall is the HQ plot; keep distant
        /// camp/field banter away from the purchase conversation.
        bool atTutorialHQPlot = currentNPCMover != null
            && currentNPCMover == cecilMover
            && (atHQ || (cecilMover.CampBasePoint != null
                && Vector3.Distance(cecilMover.transform.position, cecilMover.CampBasePoint.position) <= 8f));

        npcStoryProgress.TryGetValue(npcData, out int progress);
        // Example: progress 8 on the HQ plot picks quest_5_intro, unless a bridge turn-in, an
        // evening outing or the day-two introduction applies.
        bool hqCraftingIntroduction = !bridgeSurveyTurnIn && !eveningOutingConversation
            && !dayTwoIntroduction && UsesHQCraftingIntroduction(progress, atTutorialHQPlot);
        TextAsset captainEncounterAsset = bridgeSurveyTurnIn
            || eveningOutingConversation || dayTwoIntroduction || returnTurnIn
            || caveHint || hqCraftingIntroduction ? null
            : CecilPhaseTwo.MeetingStory(ActiveConversationNPC);
        // Applies only to cecilMover's NPC. It passes the tutorial phase, the progress, a saved
        // milestone flag as tablePlaced, and the recorded craft count.
        bool tutorialCraftingPractice = !bridgeSurveyTurnIn && !eveningOutingConversation
            && currentNPCMover != null && currentNPCMover == cecilMover
            && ShouldWaitForTutorialCraft(TutorialResumeProgress.Phase, progress,
                CardenSave.GetInt("Milestones.v1.Card.34", 0) != 0,
                CardFactsProgress.Count("crafts"));

        // Explains the home editor once: at the camp or HQ, after the editor is unlocked and while
        // its explained flag is still 0, and only when no higher story case applies.
        bool homeEditorExplainer = !bridgeSurveyTurnIn
            && !eveningOutingConversation
            && captainEncounterAsset == null && !dayTwoIntroduction && !returnTurnIn && !caveHint
            && !hqCraftingIntroduction &&
            (atPlayerCamp || atHQ)
            && WorldEditorProgression.IsUnlocked &&
            CardenSave.GetInt("Story.Cecil.WorldEditorExplained", 0) == 0;
        // Uses the older HQ knot "MainHQ" when the NPC's knot is MainHQ or its progress is 4, and
        // only at the HQ point.
        bool escortHQIntroduction = !bridgeSurveyTurnIn && !eveningOutingConversation
            && captainEncounterAsset == null && !dayTwoIntroduction && !returnTurnIn && !caveHint
            && !hqCraftingIntroduction && atHQ
            && UsesOriginalHQIntroduction(npcData.currentKnot,
                npcStoryProgress.TryGetValue(npcData, out int escortProgress) ? escortProgress : 0);
        // The funding conversation runs only at HQ while a radio HQ meeting is awaited and no
        // other case applies. It switches on the deferrals in the Ink externals.
        isHQTerminalConversation = !bridgeSurveyTurnIn && !eveningOutingConversation
            && captainEncounterAsset == null && !dayTwoIntroduction && !returnTurnIn && !caveHint
            && !hqCraftingIntroduction && atHQ
            && !escortHQIntroduction
            && WalkieTalkieManager.AwaitingHQMeeting;

        deferredHQMovement = null;
        if (isHQTerminalConversation) BeginHQTerminalConversation();
        TextAsset hqMeetingAsset = escortHQIntroduction ? null
            : isHQTerminalConversation ? Resources.Load<TextAsset>("CecilHQFunding")
            : homeEditorExplainer ? Resources.Load<TextAsset>("CecilHomeEditorUnlock") : null;
        // The letter-gift story replaces any HQ asset picked above for the NPCCecil object while
        // the editor introduction runs and the table gift is unclaimed. isHQTerminalConversation
        // keeps its value.
        if (!bridgeSurveyTurnIn && !eveningOutingConversation && captainEncounterAsset == null
            && ActiveConversationNPC != null
            && TutorialDialogueManager.Instance?.NPCCecil == ActiveConversationNPC.transform
            && GuidedIslandProgression.EditorIntroduction
            && CardenSave.GetInt("IslandJourney.v1.TableGift", 0) == 0)
            hqMeetingAsset = Resources.Load<TextAsset>("IslandJourney/CecilLetterGift");
        BoatCaptainMovement captain = ActiveConversationNPC != null
            ? ActiveConversationNPC.GetComponentInParent<BoatCaptainMovement>() : null;
        isCaptainSalesConversation = captain != null && captain.IsMerchantMode;
        IsCaptainBoatIntroduction = isCaptainSalesConversation
            && !BoatMerchantSales.HasIntroducedBoat;
        TextAsset salesAsset = isCaptainSalesConversation ? Resources.Load<TextAsset>("BoatCaptainSales") : null;
        // A missing sales story ends the start here, before a story is created, so story stays
        // null.
        if (isCaptainSalesConversation && salesAsset == null)
        {
            Debug.LogError("Captain sales Ink story is missing.");
            isCaptainSalesConversation = false;
            IsCaptainBoatIntroduction = false;
            return;
        }
        var meetingAsset = eveningStory != null ? eveningStory :
            bridgeSurveyTurnIn ? BridgeSurveyQuest.TurnInStory : captainEncounterAsset;
        /// A scheduled visit's meeting story takes precedence over every other choice.
        var meetingReturn = CecilVisits.MeetingStory(ActiveConversationNPC);
        // A visit's meeting story clears the evening, bridge, HQ and practice choices, so none of
        // their finishing logic runs in EndDialogue.
        if (meetingReturn != null)
        {
            eveningOutingConversation = bridgeSurveyTurnInConversation = false;
            eveningOutingStory = null;
            hqMeetingAsset = null;
            tutorialCraftingPractice = false;
            meetingAsset = meetingReturn;
        }
        story = new Ink.Runtime.Story(
            tutorialCraftingPractice ? npcData.NPCInkStoryJson.text :
            salesAsset != null ? salesAsset.text :
            hqMeetingAsset != null ? hqMeetingAsset.text :
            meetingAsset != null ? meetingAsset.text : npcData.NPCInkStoryJson.text);
        TakeConversationPresentation();

        // The player is frozen and ToolSystem is flagged as talking and interacting until
        // EndDialogue or the HQ handoff releases them.
        playerMovement.Instance.CanMove = false;
        ToolSystem.Instance.isTalkingToNPC = true;
        ToolSystem.Instance.isInteractingWithObject = true;

        if (RaycastShowAlert.Instance != null)
        {
            RaycastShowAlert.Instance.allowRaycast = false;
        }
        ActionMapManager.Instance?.DialogueMapActive();

        BindInkExternals();

        // Set Ink state BEFORE continuing story
        int progressBefore = npcStoryProgress.ContainsKey(npcData) ? npcStoryProgress[npcData] : 0;


        // The variable is set before the first Continue so Ink branches on the saved value. A
        // sales story always gets 0, and stories without the variable are left alone.
        if (story.variablesState.GlobalVariableExistsWithName("story_progress"))
        {
            story.variablesState["story_progress"] = isCaptainSalesConversation ? 0 : progressBefore;
        }

        Debug.Log($"[Dialogue] Starting {npcData.npcName} with story_progress = {progressBefore}");

        // Knot choice follows the same precedence as the story choice. Every alternative asset
        // starts at "start". With no rule and no saved knot, Ink runs from its default entry.
        if (dayTwoIntroduction)
        {
            story.ChoosePathString("day_2_intro");
        }
        else if (returnTurnIn)
        {
            story.ChoosePathString(startingTurnIn);
        }
        else if (caveHint)
        {
            story.ChoosePathString("quest_1_cave_hint");
            pendingMushroomCaveReveal = true;
        }
        else if (hqCraftingIntroduction)
            story.ChoosePathString("quest_5_intro");
        else if (hqMeetingAsset != null || isCaptainSalesConversation || meetingAsset != null)
        {
            story.ChoosePathString("start");
        }
        else if (escortHQIntroduction)
        {
            story.ChoosePathString("MainHQ");
        }
        else if (!string.IsNullOrEmpty(npcData.currentKnot))
        {
            story.ChoosePathString(npcData.currentKnot);
        }
        TutorialResumeProgress.PrepareConversation(npcData, story);
        // Tutorial crafting practice jumps last, so it overrides both the path chosen above and
        // whatever PrepareConversation set.
        if (tutorialCraftingPractice) story.ChoosePathString("crafting_practice_wait");
        ShowDialogCharacter(npcData);
        DialogHUDAnimator.SetBool("show", true);
        npcData.hasMetPlayer = true;
        CardenSave.RequestCheckpoint();
        ContinueStory();

        // Breadcrumb dropping stops and existing crumbs are cleared for the length of the
        // conversation.
        NPCBreadCrumb.Instance.canDropCrumb = false;
        NPCBreadCrumb.Instance.ClearAllBreadcrumbs();
    }

    /// <summary>
    /// Raised when the conversation's mover reaches an Ink-requested destination, so the story
    /// continues after the walk. It does nothing once the story has ended.
    /// </summary>
    void OnNPCMoveArrived()
    {
        UnityEngine.Debug.Log("[Dialogue] NPC arrived → resuming story");

        if (story == null)
            return;

        ContinueStory();
        if (activeNPCData != null)
        {
            Debug.Log("Dialogue started for: " + activeNPCData.npcName);


        }
    }

    /// Starts an Ink story without NPC data or portraits, for cinematics and
    /// other non-conversational presenters.
    public void StartStory(TextAsset inkJson)
    {
        if (BoatWakeUpIntro.BlocksConversation || inkJson == null) return;
        // A cinematic replaces any running NPC conversation's mover hold. It has no NPC data, so
        // progress is neither read nor saved.
        ReleaseConversationNPC();
        activeNPCData = null;
        MapManager.Instance?.HidePinPrompt();
        story = new Ink.Runtime.Story(inkJson.text);
        TakeConversationPresentation();
        BindInkExternals();

        // currentNPC and all portrait sprites are cleared, and the visual is set to None, so the
        // bubble shows text without a speaker.
        ToolSystem.Instance.currentNPC = null;
        npcNameText.text = "";
        NPCHead.sprite = NPCBody.sprite = NPCArm.sprite = NPCArmBack.sprite = null;
        ShowDialogVisual(DialogueManager.DialogVisualType.None);
        DialogHUDAnimator.SetBool("show", true);

        playerMovement.Instance.CanMove = false;
        ActionMapManager.Instance.DialogueMapActive();
        ContinueStory();
    }

    public void Advance()
    {
        // Public entry for external presenters. Like a key press it finishes typing first or
        // advances, but it does nothing when no session is active.
        if (!IsDialogueActive) return;
        ContinueStory();
    }

    /// <summary>
    /// Acts on the index before advancing. Index 0 releases the mushroom wall, index 1 releases the
    /// berry wall and sets stageTwoUnlocked, and index 2 schedules the follow-up radio call with no
    /// delay. AdvanceToNextQuest is called for every index.
    /// </summary>
    void AdvanceNPCQuestIndex()
    {
        QuestGiver giver =
            ToolSystem.Instance.currentNPC.GetComponent<QuestGiver>();

        if (giver == null)
            return;
        if (giver.currentQuestIndex == 0)
        {
            TutorialBarrierProgress.Release(tutorialBlock1, "Tutorial.BarrierReleased.v1.MushroomWall");
            Debug.Log("HideBlock1");
        }
        if (giver.currentQuestIndex == 1)
        {
            stageTwoUnlocked = true;
            TutorialBarrierProgress.Release(tutorialBlock2, "Tutorial.BarrierReleased.v1.BerryWall");
            Debug.Log("HideBlock2");
        }
        if(giver.currentQuestIndex == 2)
        {
            WalkieTalkieManager.Instance.ScheduleIncomingCall("CecilQuestFollowup", 0f);
            Debug.Log("Call Player to start return to start crafting cycle");
        }
        giver.AdvanceToNextQuest();
    }

    public void OnSelectOrAdvance(InputAction.CallbackContext ctx)
    {
        // While the starter pack panel is pending, every input phase goes to BoatPurchasePack, and
        // dialogue does not react at all.
        if (TutorialDialogueManager.HQStarterPackPending)
        {
            BoatPurchasePack.HandleSelect(ctx);
            return;
        }
        if (ctx.phase != InputActionPhase.Started) return;
        if (!IsDialogueActive) return;

        // One press is spent finishing the current line, so a fast double press cannot skip a line
        // unread.
        if (isTyping)
        {
            StopTypingInstant();

            return;
        }

        // 🔢 Auto-choose if choices exist using keyboard settings
        if (choiceButtons.Count > 0)
        {
            // With choices shown, Select invokes the highlighted button, which picks that Ink
            // choice and continues.
            choiceButtons[currentChoiceIndex].onClick.Invoke();

            return;
        }

        // Otherwise continue as normal
        ContinueStory();
    }
    /// <summary>
    /// Resets the selection to the first choice. The container is hidden and each child deactivated
    /// because Destroy takes effect only at the end of the frame, and until then stale buttons
    /// would still render.
    /// </summary>
    void ClearChoices()
    {
        choiceButtons.Clear();
        currentChoiceIndex = 0;

        if (choicesContainer == null)
            return;

        // ✅ Completely disable container so no empty boxes render
        choicesContainer.gameObject.SetActive(false);

        // ✅ Destroy ALL children inside container (even ones we didn't track)
        foreach (Transform child in choicesContainer)
        {
            child.gameObject.SetActive(false);
            Destroy(child.gameObject);
        }
    }
    /// <summary>
    /// Buttons are built only once typing has finished. TypeLine and StopTypingInstant both call
    /// this afterwards, so choices never appear before their line.
    /// </summary>
    private void DisplayChoices()
    {
        // ✅ FIRST — wipe any previous container children
        ClearChoices();

        // ✅ Then validate
        if (choicesContainer == null || isTyping || story == null || story.currentChoices.Count == 0)
            return;

        // ✅ Create new
        for (int i = 0; i < story.currentChoices.Count; i++)
        {

            Choice choice = story.currentChoices[i];
           

            var buttonGO = Instantiate(choiceButtonPrefab, choicesContainer);
            var btn = buttonGO.GetComponent<Button>();
            var label = buttonGO.GetComponentInChildren<TMP_Text>(true);
            DialogueFontStyle.ApplyToChildren(buttonGO);
            label.text = DialogueControlText.Resolve(choice.text.Trim());

            // A per-iteration copy is captured, because the lambda would otherwise share the loop
            // variable and every button would pick index Count.
            int choiceIndex = i;
            btn.onClick.AddListener(() =>
            {
                story.ChooseChoiceIndex(choiceIndex);
                ContinueStory();
            });

            choiceButtons.Add(btn);
        }

        // ClearChoices has just reset the index to 0, so the first choice starts highlighted.
        HighlightChoice(currentChoiceIndex);

        // Re-enable container NOW that we have buttons
        choicesContainer.gameObject.SetActive(true);
        // The bubble is refitted after the buttons exist, so its size accounts for them.
        DialogueFontStyle.FitBubble(this, currentLine);
    }
    /// <summary>
    /// Only normalColor changes: yellow for the selected button and white for the others. Other
    /// button states keep their prefab colours.
    /// </summary>
    void HighlightChoice(int index)
    {
        for (int i = 0; i < choiceButtons.Count; i++)
        {
            var colors = choiceButtons[i].colors;

            if (i == index)
            {
               
                // Selected
                colors.normalColor = Color.yellow;
            }
            else
            {
                colors.normalColor =Color.white;
            }
            

            choiceButtons[i].colors = colors;
        }
    }
    /// <summary>
    /// Moves the selection to the previous button and wraps from 0 to the last one. OnBackward
    /// below does the opposite, wrapping from the last button to 0.
    /// </summary>
    public void OnForward(InputAction.CallbackContext ctx)
    {
        if (ctx.phase == InputActionPhase.Started && choiceButtons.Count > 0)
        {
            currentChoiceIndex--;
            if (currentChoiceIndex < 0)
            {
                currentChoiceIndex = choiceButtons.Count - 1;
            }

            HighlightChoice(currentChoiceIndex);
        }
    }
    public void OnBackward(InputAction.CallbackContext ctx)
    {
        if (ctx.phase == InputActionPhase.Started && choiceButtons.Count > 0)
        {
            currentChoiceIndex++;
            if (currentChoiceIndex >= choiceButtons.Count)
            {
                currentChoiceIndex = 0;
            }

            HighlightChoice(currentChoiceIndex);
        }
    }

    void ContinueStory()
    {
        // When the starter pack is pending, the story is held and Update calls ContinueStory again
        // once the panel closes.
        if (TutorialDialogueManager.HQStarterPackPending)
        {
            /// Wait for the gift panel; Update resumes the story afterwards.
            waitingForStarterPack = true;
            return;
        }

        if (story == null)
        {
            return;
        }
        if (isTyping)
        {
            StopTypingInstant();
            return;
        }
        else
        {

            // Empty lines are consumed silently. The first non-empty line is typed and counted.
            // When Ink can no longer continue, the session shows choices or ends.
            while (story.canContinue)
            {
                string line = story.Continue().Trim();
                // The pack can become pending during Continue, through an external function. The
                // line just produced is kept so that it is not lost.
                if (TutorialDialogueManager.HQStarterPackPending)
                {
                    waitingForStarterPack = true;
                    deferredStarterLine = line;
                    return;
                }

                if (!string.IsNullOrEmpty(line))
                {
                    StartTyping(line);
                    UpdateDialogueProgressCounter();
                    return;
                }

            }
            if (story.currentChoices.Count > 0)
            {
                DisplayChoices();
            }
            else
            {
                EndDialogue();
            }

        }
    }
    /// <summary>
    /// Stops any running typewriter and removes old choices. authoredLine keeps the raw Ink text,
    /// while the resolved currentLine is what gets fitted and typed.
    /// </summary>
    private void StartTyping(string line)
    {
        if (typingCoroutine != null)
            StopCoroutine(typingCoroutine);
        ClearChoices();
        authoredLine = line;
        currentLine = DialogueControlText.Resolve(line);
        DialogueFontStyle.FitBubble(this, currentLine);
        typingCoroutine = StartCoroutine(TypeLine(line));
    }

    /// <summary>
    /// Types one character every typingSpeed seconds. At 0.02 s a 100-character line takes about 2
    /// s. The voice starts on the first character and stops after the last, and then the choices
    /// appear.
    /// </summary>
    IEnumerator TypeLine(string line)
    {
        isTyping = true;
        dialogueText.text = "";

        bool voiceStarted = false;
        for (int i = 0; i < currentLine.Length; i++)
        {
            dialogueText.text = currentLine.Substring(0, i + 1);
            if (!voiceStarted)
            {
                CardenDialogueVoice.Play(this, true);
                voiceStarted = true;
            }
            yield return new WaitForSeconds(typingSpeed);
        }
        isTyping = false;
        CardenDialogueVoice.Stop(this);
        DisplayChoices(); // ✅ NOW buttons appear — after text finishes
    }

    /// <summary>
    /// Shows the full line at once and lets the choices appear as if typing had finished normally.
    /// </summary>
    private void StopTypingInstant()
    {
        /// Advancing early must not let this dialogue's last voiced letters keep
        /// speaking into the next Ink line, radio branch or NPC conversation.
        CardenDialogueVoice.Stop(this);
        if (typingCoroutine != null)
            StopCoroutine(typingCoroutine);

        typingCoroutine = null;
        dialogueText.text = currentLine;
        isTyping = false;
        DisplayChoices(); // ✅ show any remaining choices after skip
    }

    /// <summary>
    /// Ends the mover's interaction and unsubscribes its arrival handler, stops any cave reveal and
    /// forgets the active NPC.
    /// </summary>
    void ReleaseConversationNPC()
    {
        pendingMushroomCaveReveal = false;
        GetComponent<MushroomCaveReveal>()?.Stop();
        if (currentNPCMover != null)
        {
            currentNPCMover.OnArrivedAtDestination -= OnNPCMoveArrived;
            currentNPCMover.EndInteraction();
            currentNPCMover = null;
        }
        ActiveConversationNPC = null;
    }

    /// <summary>
    /// completed is false only when HideDialogue ends a session early. Cave reveals, evening-outing
    /// and bridge turn-ins, HQ visit completion and radio call completion depend on it. Progress is
    /// saved either way.
    /// </summary>
    void EndDialogue(bool completed = true)
    {
        bool revealMushroomCaveObjective = completed && pendingMushroomCaveReveal;
        pendingMushroomCaveReveal = false;
        bool radioCall = IsRadioDialogue;
        // An ordinary post-unlock conversation with NPCCecil, outside radio and visit control.
        // Such a conversation finishes the HQ visit once its follow-up actions have run.
        bool ordinaryCecilHQConversation = completed && !radioCall
            && !CecilVisits.ControlsPresence
            && ActiveConversationNPC != null
            && ActiveConversationNPC.transform == TutorialDialogueManager.Instance?.NPCCecil
            && CardenSave.GetInt("Story.Cecil.HQTerminalUnlocked", 0) != 0;
        bool finishHQVisit = ordinaryCecilHQConversation;
        bool finishEveningOuting = eveningOutingConversation;
        eveningOutingConversation = false;
        // These turn-ins are finished only for a completed, non-radio conversation. Their flags
        // are cleared regardless, so they cannot leak into the next session.
        if (completed && finishEveningOuting && !radioCall)
            CecilEveningOuting.FinishConversation(ActiveConversationNPC, eveningOutingStory);
        eveningOutingStory = null;
        bool finishBridgeSurvey = bridgeSurveyTurnInConversation;
        bridgeSurveyTurnInConversation = false;
        if (completed && finishBridgeSurvey && !radioCall)
            BridgeSurveyQuest.TurnIn(ActiveConversationNPC);
        IsRadioDialogue = false;
        bool completesDockDeparture = pendingDockDeparture;
        /// The dialogue can release its own mover, so retain the walk-off target.
        NPCMoveTest keepWatchMover = pendingDockDeparture ? currentNPCMover : null;
        pendingDockDeparture = false;

        ClearChoices();
        CardenDialogueVoice.Stop(this);
        ResetDialogueProgressCounter();
        if (typingCoroutine != null)
        {
            StopCoroutine(typingCoroutine);
            typingCoroutine = null;
        }

        isTyping = false;

        // -------------------------
        // SAVE FINAL INK PROGRESS (KEEP THIS BLOCK)
        // -------------------------
        int finalProgress = -1;

        // The final Ink story_progress is cached and checkpointed for NPC conversations. The
        // captain's sales story is skipped, because its variable was forced to 0 at start.
        if (story != null && activeNPCData != null)
        {
            if (!isCaptainSalesConversation && story.variablesState.GlobalVariableExistsWithName("story_progress"))
            {
                finalProgress = (int)story.variablesState["story_progress"];
                npcStoryProgress[activeNPCData] = finalProgress;
                CardenSave.RequestCheckpoint();
                Debug.Log($"[Dialogue] Saved story_progress {finalProgress} for {activeNPCData.npcName}");
            }

        }
        /// During the HQ terminal handoff the NPC stays held until the reveal finishes.
        bool hqHandoffConversation = isHQTerminalConversation && pendingHQTerminalUnlock;
        isHQTerminalConversation = false;
        // In the handoff case the mover keeps its interaction but loses its arrival handler, since
        // the story is about to end.
        if (!hqHandoffConversation) ReleaseConversationNPC();
        else if (currentNPCMover != null)
            currentNPCMover.OnArrivedAtDestination -= OnNPCMoveArrived;
        activeNPCData = null;
        story = null;
        // Set by the DockProjectStart external. Ending the land tutorial waits until the dialogue
        // closes.
        if (completesDockDeparture) LandTutorialManager.Instance?.EndLandTutorial();
        ShowDialogVisual(DialogueManager.DialogVisualType.None);
        // Stamps the restart cooldown used by CanStartDialogue.
        LastConversationEndedAt = Time.time;

        // -------------------------
        // UI state
        // -------------------------
        if (playerMovement.Instance != null)
        {
            // The player stays frozen during the HQ handoff. FinishHQTerminalHandoff restores
            // movement after the reveal.
            playerMovement.Instance.CanMove = !hqHandoffConversation;
        }

        if (DialogHUDAnimator != null)
        {
            DialogHUDAnimator.SetBool("show", false);
        }

        Debug.Log("Dialogue ended");

        // -------------------------
        // HIDE TUTORIAL CARD HUD (SAFE VERSION)
        // -------------------------
        if (TutorialDialogueManager.Instance != null &&
            TutorialDialogueManager.Instance.tutorialCardHUD != null)
        {
            if (TutorialDialogueManager.Instance.tutorialCardHUD.activeSelf)
            {
                TutorialDialogueManager.Instance.tutorialCardHUD.SetActive(false);
            }
        }


        // -------------------------
        // CHECKPOINT TRIGGER (KEEP ORDER!)
        // -------------------------
        if (!radioCall && !finishBridgeSurvey && !finishEveningOuting
            && !isCaptainSalesConversation && currentTutorialTrigger != null && currentTutorialTrigger.tutPointActive)
        {
            
            // Radio calls, bridge and evening turn-ins and sales conversations never complete a
            // tutorial checkpoint. Otherwise the assigned active trigger is completed.
            currentTutorialTrigger.CompleteFromDialogue();
        }
        else if (!radioCall && !finishBridgeSurvey && !finishEveningOuting
            && !isCaptainSalesConversation)
        {
            // Without an assigned active trigger, the first active trigger found is completed. The
            // search is unsorted, so when several are active, which one gets completed is not
            // fixed.
            CheckpointTrigger[] triggers = FindObjectsByType<CheckpointTrigger>(FindObjectsSortMode.None);

            foreach (CheckpointTrigger trigger in triggers)
            {
                if (trigger != null && trigger.tutPointActive)
                {
                    trigger.CompleteFromDialogue();

                    break;
                }
            }
        }


        // -------------------------
        // EXTRA SAFETY (optional but good)
        // -------------------------
        isCaptainSalesConversation = false;
        IsCaptainBoatIntroduction = false;
        if (ToolSystem.Instance != null)
        {
            ToolSystem.Instance.isTalkingToNPC = false;
            ToolSystem.Instance.EndInteraction();
        }
        // Both callbacks are copied and cleared before running, so one that opens a new
        // conversation can queue fresh actions without them being wiped here.
        System.Action deferredAction = pendingAction;
        pendingAction = null;
        System.Action hqMovement = deferredHQMovement;
        deferredHQMovement = null;
        keepWatchMover?.ResumeCloseRoam();
        if (hqHandoffConversation)
        {
            CompleteHQTerminalConversation();
            deferredHQMovement = null;

            HQUpgradeTerminal terminal =
                FindAnyObjectByType<HQUpgradeTerminal>(FindObjectsInactive.Include);

            NPCMoveTest mover = currentNPCMover;
            // While the reveal plays, hqReveal is non-null and CanStartDialogue refuses new
            // conversations. The movement and the pending action run together, in that order, when
            // the reveal calls back.
            hqReveal = HQTerminalReveal.Play(transform, terminal,
                mover != null ? mover.transform : null, () => {
                    hqReveal = null;
                    FinishHQTerminalHandoff(mover, hqMovement + deferredAction);
                });

        }
        else
        {
            hqMovement?.Invoke();
            deferredAction?.Invoke();
            // Outside a handoff, movement runs before the pending action, and the HQ visit is
            // finished last.
            if (finishHQVisit) CecilVisits.FinishHQConversation();
        }


        /// A rejected radio prompt is not an accepted call. Complete then; a
        /// deferred one must be rediscoverable by pressing the walkie.
        if (radioCall) WalkieTalkieManager.Instance?.FinishCall(completed);
        // The cave objective begins only after a completed cave-hint conversation. The checklist
        // is refreshed and the reveal component, if present, plays.
        if (revealMushroomCaveObjective)
        {
            CecilMushroomGreeting.BeginCaveObjective();
            FindAnyObjectByType<TutorialCollectionChecklist>(FindObjectsInactive.Include)?.Refresh();
            GetComponent<MushroomCaveReveal>()?.Play();
        }
    }

    void FinishHQTerminalHandoff(NPCMoveTest mover, System.Action action)
    {
        /// Release Cecil and the player only after the terminal reveal finishes.
        if (mover != null) mover.ReleaseMeetingHold();
        ReleaseConversationNPC();
        if (playerMovement.Instance != null)
            playerMovement.Instance.CanMove = true;
        action?.Invoke();
        CecilVisits.FinishHQConversation();
    }

    /// <summary>
    /// "MainHQ" with any progress, or progress 4 with any knot, gives true.
    /// </summary>
    public static bool UsesOriginalHQIntroduction(string knot, int progress)
        => knot == "MainHQ" || progress == 4;

    /// <summary>
    /// Only progress 8 exactly, and only on the HQ plot, gives true.
    /// </summary>
    public static bool UsesHQCraftingIntroduction(int progress, bool atHQ)
        => progress == 8 && atHQ;

    /// True while the tutorial still waits for the table to be placed and a first craft.
    public static bool ShouldWaitForTutorialCraft(int phase, int progress,
        bool tablePlaced, int crafts) =>
        phase == 1 && progress == 10 && (!tablePlaced || crafts <= 0);

    // ==========================================
    // WALKIE TALKIE CALL
    // ==========================================
    public void StartWalkieTalkieStory(TextAsset inkJson)
    {
        // A call cannot interrupt any session, including the incoming prompt. IsRadioDialogue
        // makes EndDialogue report the call to WalkieTalkieManager.
        if (IsDialogueActive) return;
        if (inkJson == null)
        {
            Debug.LogError("WalkieTalkie: Missing Ink JSON!");
            return;
        }

        ReleaseConversationNPC();
        activeNPCData = null;
        IsRadioDialogue = true;
        /// A newly accepted radio call is a new conversation; an old Cecil
        /// dialogue's action must never run when Ink ends this call.
        pendingAction = null;
        MapManager.Instance?.HidePinPrompt();
        story = new Ink.Runtime.Story(inkJson.text);
        TakeConversationPresentation();
        BindInkExternals();

        NPCHead.sprite = NPCBody.sprite = NPCArm.sprite = NPCArmBack.sprite = null;
        npcNameText.text = "Cecil · Radio";
        DialogSignMainContainer.SetActive(true);

        ToolSystem.Instance.currentNPC = null;

        ContinueStory();
    }

    /// Shows an incoming radio call with Answer/Later choices.
    public bool ShowIncomingRadioPrompt(WalkieTalkieManager radio)
    {
        // A prompt needs the choice container and button prefab. It is refused while any session
        // is active.
        if (IsDialogueActive || radio == null || choicesContainer == null ||
            choiceButtonPrefab == null)
        {
            return false;
        }

        // Match normal dialogue ownership: Cecil may already be walking over,
        // but the dialogue presentation must belong to the call.
        ReleaseConversationNPC();
        TakeConversationPresentation();
        activeNPCData = null;
        // No story is created. IsIncomingRadioPrompt alone makes the session active, and
        // IsRadioDialogue marks it as a call.
        IsIncomingRadioPrompt = true;
        IsRadioDialogue = true;
        ResetDialogueProgressCounter();
        pendingAction = null;
        isTyping = false;
        // Both fields hold the literal prompt text, so fitting the bubble and later radio-sign
        // refits use it.
        currentLine = authoredLine = "Cecil is calling.";
        dialogueText.text = currentLine;
        npcNameText.text = "Cecil · Radio";
        NPCHead.sprite = NPCBody.sprite = NPCArm.sprite = NPCArmBack.sprite = null;
        ClearChoices();
        AddRadioResponse("Answer", radio.AnswerIncomingCall);
        // Answer is always offered. Later is added only when the radio allows declining, so
        // OnSelectOrAdvance can reach only the offered callbacks.
        if (radio.CanDeclineIncomingCall) AddRadioResponse("Later", radio.SkipIncomingCall);
        choicesContainer.gameObject.SetActive(true);
        HighlightChoice(0);
        DialogSignMainContainer.SetActive(true);
        ShowDialogVisual(DialogVisualType.RadioSign);
        DialogHUDAnimator.SetBool("show", true);
        DialogueFontStyle.FitBubble(this, currentLine);
        ActionMapManager.Instance?.DialogueMapActive();
        return true;
    }

    /// <summary>
    /// Builds a button outside Ink. Its click runs the given radio callback directly and picks no
    /// story choice.
    /// </summary>
    void AddRadioResponse(string caption, UnityEngine.Events.UnityAction callback)
    {
        GameObject buttonGO = UnityEngine.Object.Instantiate(
            choiceButtonPrefab, choicesContainer);
        DialogueFontStyle.ApplyToChildren(buttonGO);
        buttonGO.GetComponentInChildren<TMP_Text>(true).text = caption;
        Button button = buttonGO.GetComponent<Button>();
        button.onClick.AddListener(callback);
        choiceButtons.Add(button);
    }

    /// <summary>
    /// With hide set to false only the flags and buttons are cleared, and the bubble and radio sign
    /// stay up. With true both are hidden as well.
    /// </summary>
    public void DismissIncomingRadioPrompt(bool hide = true)
    {
        if (!IsIncomingRadioPrompt) return;
        IsIncomingRadioPrompt = false;
        IsRadioDialogue = false;
        ClearChoices();
        if (!hide) return;
        ShowDialogVisual(DialogVisualType.None);
        if (DialogHUDAnimator != null) DialogHUDAnimator.SetBool("show", false);
    }

    // ==========================================
    // HIDE DIALOGUE (CALLED WHEN PLAYER STEPS AWAY)
    // ==========================================
    public void HideDialogue()
    {
        // Only hide if NO actual conversation is active
        if (IsIncomingRadioPrompt)
        {
            if (WalkieTalkieManager.Instance != null &&
                WalkieTalkieManager.Instance.CanDeclineIncomingCall)
                WalkieTalkieManager.Instance.DeferIncomingCall();
            return;
        }
        if (!IsDialogueActive)
        {
            ShowDialogVisual(DialogVisualType.None);

            if (DialogHUDAnimator != null)
            {
                DialogHUDAnimator.SetBool("show", false);
            }
        }
        else
            EndDialogue(false);
    }
    /// <summary>
    /// Dismisses the map help and the raycast alert sign while the dialogue is shown.
    /// </summary>
    void TakeConversationPresentation()
    {
        /// Dismiss map help and alert signs while the conversation is shown.
        MapManager.Instance?.DismissHelpForConversation();
        RaycastShowAlert.Instance?.DismissSignForConversation();
    }

    /// <summary>
    /// Ink calls this mid-story through OnStoryProgressChanged, so progress is cached and
    /// checkpointed before the conversation ends. Sessions without NPC data ignore it.
    /// </summary>
    void HandleStoryProgressChanged(int progress)
    {
        if (activeNPCData == null)
            return;

        npcStoryProgress[activeNPCData] = progress;
        CardenSave.RequestCheckpoint();

        Debug.Log($"Saved story_progress {progress} for {activeNPCData.npcName}");
    }

    /// <summary>
    /// Must run on each newly created Story before the first Continue, since the bindings belong to
    /// that story instance.
    /// </summary>
    void BindInkExternals()
    {
        CecilPhaseTwo.Bind(story);
        TutorialResumeProgress.Bind(story, "CecilRequestReturn",
            () => CecilVisits.RequestReturn());
        TutorialResumeProgress.Bind(story, "CecilVisitAdvice",
            () => CecilVisits.Advice, true);
        TutorialResumeProgress.Bind(story, "CecilVisitText",
            () => CecilVisits.MeetingText, true);
        TutorialResumeProgress.Bind(story, "CecilVisitBegin",
            () => CecilVisits.BeginActivity());
        TutorialResumeProgress.Bind(story, "CecilVisitArrival",
            () => CecilVisits.ArrivalText, true);
        story.BindExternalFunction("CecilFishingLesson", () => CecilEveningOuting.FishingLesson);
        story.BindExternalFunction("CecilDinnerLesson", () => CecilEveningOuting.DinnerLesson);
        story.BindExternalFunction("CecilOutingAdvice", () => CecilEveningOuting.Advice);
        story.BindExternalFunction("CecilMainCardText", () => CecilMainCardGuidance.Text);
        story.BindExternalFunction("CecilMorningText", () => CecilMorningCheckIn.Text);
        story.BindExternalFunction("CecilFirstToolBreakText", () => CecilFirstToolBreak.Text);
        TutorialResumeProgress.Bind(story, "IslandHelpText",
            () => GuidedIslandProgression.HelpText, true);
        TutorialResumeProgress.Bind(story, "IslandCaptainTransitionPending",
            () => GuidedIslandProgression.Active && GuidedIslandProgression.Purchased &&
                  !GuidedIslandProgression.CaptainTransitionSeen, true);
        TutorialResumeProgress.Bind(story, "IslandCaptainTransitionComplete",
            () => GuidedIslandProgression.FinishCaptainTransition());
        TutorialResumeProgress.Bind(story, "IslandReceiveLetterTable",
            () => GuidedIslandProgression.GiftLetterTable());
        TutorialResumeProgress.Bind(story, "CaptainHasThankedPlayer",
            () => BoatMerchantSales.HasThankedPlayer, true);
        TutorialResumeProgress.Bind(story, "CaptainDiscountAvailable",
            () => BoatMerchantSales.DiscountAvailable, true);
        TutorialResumeProgress.Bind(story, "CaptainHasIntroducedBoat",
            () => BoatMerchantSales.HasIntroducedBoat, true);
        TutorialResumeProgress.Bind(story, "CaptainCompleteBoatIntroduction",
            () => BoatMerchantSales.CompleteIntroduction());
        TutorialResumeProgress.Bind(story, "CaptainMarkThanked",
            () => { BoatMerchantSales.MarkThanked(); GuidedIslandProgression.IntroduceCurrentStep(); });
        TutorialResumeProgress.Bind(story, "CaptainHasShoppingItems",
            () => BoatMerchantSales.Cart != null && BoatMerchantSales.Cart.Count > 0, true);
        // The cart total is clamped to int.MaxValue before the cast, so a value beyond int range
        // reports the largest int rather than wrapping.
        TutorialResumeProgress.Bind(story, "CaptainShoppingTotal",
            () => BoatMerchantSales.Cart != null
                ? (int)System.Math.Min(int.MaxValue, BoatMerchantSales.Cart.Total) : 0, true);
        // Affordable only for a positive total within the coin balance. An empty cart with total 0
        // reports false.
        TutorialResumeProgress.Bind(story, "CaptainCanAffordCart",
            () => BoatMerchantSales.Cart != null && BoatMerchantSales.Cart.Total > 0 &&
                  BoatMerchantSales.Cart.Total <= coinFXScript.Balance, true);
        TutorialResumeProgress.Bind(story, "CaptainBuyShopping",
            () => BoatMerchantSales.Cart != null && BoatMerchantSales.Cart.TryCheckout());
        TutorialResumeProgress.Bind(story, "CaptainReturnShopping",
            () => { if (BoatMerchantSales.Cart != null) BoatMerchantSales.Cart.CancelAll(); });
        TutorialResumeProgress.Bind<int>(story, "OnStoryProgressChanged", (progress) => HandleStoryProgressChanged(progress));

        TutorialResumeProgress.Bind(story, "showControlHelp", () => ShowControlHelp());
        TutorialResumeProgress.Bind(story, "UnlockCrouch", TutorialResumeProgress.UnlockCrouch);
        // True only while the cave objective is active and the current quest's collected count is
        // exactly 2.
        TutorialResumeProgress.Bind(story, "NeedsCaveMushroomReminder",
            () => CecilMushroomGreeting.CaveObjectiveActive
                && cecilMover != null
                && CecilMushroomGreeting.Collected(cecilMover.GetComponent<QuestGiver>()?.GetCurrentQuest()) == 2, true);

        TutorialResumeProgress.Bind(story, "IsCurrentQuestComplete", () =>
        {
            // Answers Ink about ToolSystem's current NPC's current quest. For quest index 0 it
            // also clears blockCabinPackItems each time it is asked.
            QuestGiver g = ToolSystem.Instance.currentNPC.GetComponent<QuestGiver>();
            if (g == null) return false;

            QuestSO q = g.GetCurrentQuest();
            if (q == null) return false;

            if (g.currentQuestIndex == 0)
            {
                UnityEngine.Debug.Log($"[Quest 0] {q.questName} complete = {q.IsQuestComplete}");
                RaycastShowAlert.Instance.blockCabinPackItems = false;
            }
            else if (g.currentQuestIndex == 1)
            {
                UnityEngine.Debug.Log($"[Quest 1] {q.questName} complete = {q.IsQuestComplete}");
            }
            else if (g.currentQuestIndex == 2)
            {
                UnityEngine.Debug.Log($"[Quest 2] {q.questName} complete = {q.IsQuestComplete}");
            }
            else
            {
                UnityEngine.Debug.Log(
                    $"[Quest {g.currentQuestIndex}] {q.questName} complete = {q.IsQuestComplete}");
            }
            return q.IsQuestComplete;
        });


        TutorialResumeProgress.Bind(story, "ReturnToCecilTutorial", () =>
        {
            LandTutorialManager.Instance?.RequestReturnToCecil();
            
        });

        TutorialResumeProgress.Bind(story, "NextLandTutorial", () =>
        {
            LandTutorialManager.Instance.NextLandTutorialMessage();
        });

        TutorialResumeProgress.Bind(story, "EnableCurrentQuest", () =>
        {
            EnableCurrentNPCQuest();
        });

        TutorialResumeProgress.Bind(story, "EnableBoatPickupItems", () =>
        {
            EnableBoatPickupItems();
        });

        TutorialResumeProgress.Bind(story, "EnableNPCLocator", () =>
        {
            NPCCompassBar.Instance.NPCLocatorShow();
        });

        TutorialResumeProgress.Bind(story, "StartLandTutorial", () =>
        {   

            LandTutorialManager.Instance.StartLandTutorial();
            Debug.Log("GABABA");
        });

        // Moves cecilMover whatever NPC is speaking. During an HQ terminal conversation only the
        // latest request is kept, and it runs after the reveal.
        TutorialResumeProgress.Bind<string>(story, "MoveNPC", (waypointName) =>
        {
            if (cecilMover == null)
            {
                Debug.LogError("MoveNPC failed: cecilMover not assigned");
                return;
            }

            Debug.Log("MoveNPC called from Ink: " + waypointName);
            if (isHQTerminalConversation)
            {
                deferredHQMovement = () => cecilMover.MoveFromInk(waypointName);
                return;
            }
            cecilMover.MoveFromInk(waypointName);
        });

        TutorialResumeProgress.Bind<string>(story, "LeadPlayer", (waypointName) =>
        {
            if (cecilMover == null)
                return;

            // The starter-pack deferral is checked before the HQ one, so while the panel is
            // pending Update replays the movement when the story resumes.
            if (TutorialDialogueManager.HQStarterPackPending)
            {
                deferredStarterMovement =
                    () => cecilMover.LeadPlayerFromInk(waypointName);
                return;
            }
            if (isHQTerminalConversation)
            {
                deferredHQMovement = () => cecilMover.LeadPlayerFromInk(waypointName);
                return;
            }
            cecilMover.LeadPlayerFromInk(waypointName);
        });

        TutorialResumeProgress.Bind(story, "AdvanceToNextQuest", () =>{

            AdvanceNPCQuestIndex();

        });

        TutorialResumeProgress.Bind(story, "ConfirmNPCQuest", () =>{

            ToolSystem.Instance?.currentNPC?.GetComponent<QuestGiver>()?.ConfirmCurrentQuest();

        });

        TutorialResumeProgress.Bind(story, "StarterPack", () =>{

            TutorialDialogueManager.Instance.RecieveStarterPack();

        });

        //Give players field deck
        TutorialResumeProgress.Bind(story, "GiveFieldDeck", () =>{

            NotificationManager.Instance.InstantiatePrefab("Field Deck", NotificationManager.Instance.BasicBubble);
            TutorialDialogueManager.Instance.hasActivatedHand = true;

        });

        //Crafting table move script then next  quest
        TutorialResumeProgress.Bind(story, "CraftingTableCall", () =>{

            ToolSystem.Instance?.currentNPC?.GetComponent<QuestGiver>()?.ConfirmCurrentQuest();
            Debug.LogWarning("Error from hello");
            CecilCardGifts.Queue(CardManager.Instance.GetCardById(34),
                1, "Story.Cecil.CraftingTableGift.v1");
        });

        TutorialResumeProgress.Bind(story, "HasPlayerSlept", () =>{

            return SleepManager.Instance.hasPlayerSlept;

        });

        TutorialResumeProgress.Bind(story, "DropSuitCase", () =>{

            // Suitcase state is restored first. From suitcaseStep 8 on, the unpack object and
            // notification are not shown again.
            WidgetUnlockProgress.RestoreSuitcase(ToolSystem.Instance,
                TutorialDialogueManager.Instance.CecilDialogueData);
            if (ToolSystem.Instance.suitcaseStep >= 8) return;
            lightingManager.Instance.unPackSuitCase.SetActive(true);
            NotificationManager.Instance.InstantiatePrefab("Suit Case", NotificationManager.Instance.BasicBubble);

        });

        TutorialResumeProgress.Bind(story, "DockProjectStart", () =>{

            // Marks the dock departure so EndDialogue ends the land tutorial and lets the mover
            // resume roaming after the dialogue closes.
            pendingDockDeparture = true;
            DockManager.Instance.startDockProjectBasic();
            QuestManager.AcceptQuest(Resources.Load<QuestSO>("IslandJourney/Quest0"));

        });

        TutorialResumeProgress.Bind(story, "DemonstrateHQContribution", () =>{

            HQUpgradeTerminal terminal =
                FindAnyObjectByType<HQUpgradeTerminal>(FindObjectsInactive.Include);

            if (terminal != null) terminal.DemonstrateCecilContribution();

        });

        TutorialResumeProgress.Bind(story, "UnlockHQTerminal", () =>{

            // Inside a terminal conversation the unlock waits for EndDialogue's reveal. Otherwise
            // it saves, checkpoints and shows the terminal at once.
            if (isHQTerminalConversation)
                pendingHQTerminalUnlock = true;
            else
            {
                CardenSave.SetInt("Story.Cecil.HQTerminalUnlocked", 1);
                GuidedIslandProgression.IntroduceCurrentStep();
                CardenSave.RequestCheckpoint();
                RevealHQTerminal();
            }

        });

        TutorialResumeProgress.Bind(story, "UnlockHomeEditor", () =>{

            WorldEditorProgression.UnlockHomePlot();

        });

        TutorialResumeProgress.Bind(story, "UnpackSuitCase", () =>{

            Debug.Log("Called Packed");
            ToolSystem.Instance.canPickUpItems = true;

        });

        TutorialResumeProgress.Bind(story, "isTimeToSleep", () =>{

            if (lightingManager.Instance == null)
            {
                Debug.LogWarning("[Ink] lightingManager missing");
                return false;
            }

            // When sleep is allowed, the camp boundary is re-blocked before returning true.
            if (lightingManager.Instance.CanSleepNow)
            {
                Debug.Log("Sleepy TIme!");
                /// Restore the authored boundary and reactivate its pieces; a bare
                /// parent SetActive(true) would revive nothing after being hidden.
                TutorialBarrierProgress.SetBlocked(playerBaseCampBlocker,
                    "Tutorial.BarrierReleased.v1.CampBoundary", true);
                return true;
            }
            else
            {
                Debug.Log("no sleepy TIme!");
                return false;
            }
        });

    }

    void ShowControlHelp()
    {
        Debug.Log("[Ink] showControlHelp called");

        tutorialControlMove.SetActive(true);
        tutorialControlLook.SetActive(true);


    }
    /// <summary>
    /// Logs which quest index is starting, then calls StartCurrentQuest on the current NPC's giver.
    /// Without a giver or a current quest it does nothing.
    /// </summary>
    void EnableCurrentNPCQuest()
    {
        QuestGiver giver =
            ToolSystem.Instance.currentNPC.GetComponent<QuestGiver>();

        if (giver == null)
            return;

        QuestSO quest = giver.GetCurrentQuest();

        if (quest == null)
            return;

        if (giver.currentQuestIndex == 0)
        {
            UnityEngine.Debug.Log($"[Quest START] Quest 0 started: {quest.questName}");
        }
        else if (giver.currentQuestIndex == 1)
        {
            UnityEngine.Debug.Log($"[Quest START] Quest 1 started: {quest.questName}");
        }
        else if (giver.currentQuestIndex == 2)
        {
            UnityEngine.Debug.Log($"[Quest START] Quest 2 started: {quest.questName}");
        }
        else
        {
            UnityEngine.Debug.Log(
                $"[Quest START] Quest {giver.currentQuestIndex} started: {quest.questName}");
        }

        giver.StartCurrentQuest();
    }

    public void EnableBoatPickupItems()
    {
        ToolSystem.Instance.canPickUpItems = true;
    }

    public bool IsDialogueRunning()
    {
        return IsDialogueActive;
    }

    public void ShowDialogVisual(DialogVisualType type)
    {
        // Each call clears the responsive fit's centre targets and restarts its horizontal
        // presentation before the sign changes.
        ResponsivePanelFit responsiveFit = DialogHUDAnimator != null
            ? DialogHUDAnimator.GetComponentInParent<ResponsivePanelFit>()
            : null;
        if (responsiveFit != null)
        {
            responsiveFit.horizontalCenterTarget = null;
            responsiveFit.horizontalAdditionalTargets = null;
            responsiveFit.BeginHorizontalPresentation();
        }
        // All three signs are hidden first, so at most one is ever shown.
        if (DialogShowRadioSign != null) DialogShowRadioSign.SetActive(false);
        if (DialogSignLocationNote != null) DialogSignLocationNote.SetActive(false);
        if (DialogSignCharacterMaster != null) DialogSignCharacterMaster.SetActive(false);

        switch (type)
        {
            case DialogVisualType.RadioSign:
                DialogShowRadioSign.SetActive(true);
                // The radio sign changes the bubble layout, so a running session refits the
                // current line.
                if (IsDialogueActive) DialogueFontStyle.FitBubble(this, currentLine);
                break;

            case DialogVisualType.Character:
                DialogSignCharacterMaster.SetActive(true);
                break;

            case DialogVisualType.LocationSign:
                DialogSignLocationNote.SetActive(true);
                break;

            case DialogVisualType.None:
            default:
                break;
        }
    }

    /// <summary>
    /// A null NPC hides the speaker visual. Otherwise it shows the character sign and fills the
    /// portrait and name. NPCArmBack reuses the arm sprite, since the data has a single arm image.
    /// </summary>
    public void ShowDialogCharacter(NPCDialogueData npcData)
    {
        if (npcData == null)
        {
            ShowDialogVisual(DialogVisualType.None);
            return;
        }

        ShowDialogVisual(DialogVisualType.Character);



        NPCHead.sprite = npcData.NPCDialogHead;
        NPCBody.sprite = npcData.NPCDialogBody;
        NPCArm.sprite = npcData.NPCDialogArm;
        NPCArmBack.sprite = npcData.NPCDialogArm;

        npcNameText.text = npcData.npcName;

    }
}
