/*
 * Drives a HUD checklist panel that shows one set of rows at a time, chosen from several sources.
 * Update animates the rows every frame and calls Refresh at most every 0.15 s of unscaled time.
 * Refresh tries its sources in a fixed order: dock-build cinematic, recipe notice, pinned tracker,
 * dock guidance, boat packing, story-gated quest steps, wait-for-night and the collapsed tutorial
 * note; if none matches it hides the panel. Each source calls Show with a key object for its set
 * and then SetRow per row. A new key clears the shared entrance, completion and position
 * dictionaries, so rows slide in again, staggered from the right edge. A completed row gets a
 * growing cross-out line; once that finishes, the row moves below unfinished rows and fades to
 * half opacity.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public sealed class TutorialCollectionChecklist : MonoBehaviour
{
    /// <summary>
    /// Designer-assigned row widgets plus runtime animation and layout state; the NonSerialized
    /// fields are not saved with the scene and are rebuilt while playing.
    /// </summary>
    [System.Serializable] public class Row
    {
        public GameObject root;
        public Image icon;
        public TMP_Text itemName;
        public TMP_Text count;
        [System.NonSerialized] public Image completionLine;
        [System.NonSerialized] public RectTransform rect;
        /// <summary>
        /// Target anchored position; AnimateRow adds the entrance and move offsets on top of it.
        /// </summary>
        [System.NonSerialized] public Vector2 restingPosition;
        [System.NonSerialized] public float entranceStart;
        [System.NonSerialized] public float entranceOffset;
        [System.NonSerialized] public float completionStart;
        [System.NonSerialized] public CanvasGroup completionOpacity;
        /// <summary>
        /// Identity of the item drawn in this row, compared by reference in SetRow to detect that a
        /// different item has landed here.
        /// </summary>
        [System.NonSerialized] public object key;
        [System.NonSerialized] public float moveStart;
        [System.NonSerialized] public float moveOffset;
        [System.NonSerialized] public bool completionSorted;
        [System.NonSerialized] public bool genericLayout;
        [System.NonSerialized] public bool isOptional;
        /// <summary>
        /// The four original* fields hold the layout from before genericLayout resized the row, and
        /// SetRow puts them back.
        /// </summary>
        [System.NonSerialized] public Vector2 originalNameSize;
        [System.NonSerialized] public Vector2 originalNamePosition;
        [System.NonSerialized] public float originalRowHeight;
        [System.NonSerialized] public Vector2 originalRestingPosition;
    }
    [System.Serializable] public class BoatItem
    {
        public string name;
        public Sprite icon;
        public GameObject packedObject;
    }
    [System.Serializable] public class QuestStep
    {
        public QuestSO quest;
        /// <summary>
        /// Story progress range is half-open: a step applies while fromStoryProgress &lt;= progress
        /// &lt; untilStoryProgress.
        /// </summary>
        public int fromStoryProgress;
        public int untilStoryProgress;
        public Sprite[] icons;
    }
    public GameObject panel;
    public TMP_Text heading;
    public Row[] rows;
    public BoatItem[] boatItems;
    public QuestStep[] steps;
    public NPCDialogueData cecil;
    public ToolSystem tools;
    public TutorialDialogueManager tutorial;
    public RaycastShowAlert raycast;

    float nextRefresh;
    const float EntranceDuration = 0.28f;
    const float CrossOutDuration = 0.5f;
    const float RepositionDuration = 0.28f;
    /// <summary>
    /// Key of the set on screen; Show compares it by reference to decide whether to restart
    /// animations, and Hide clears it.
    /// </summary>
    object displayedQuest;
    /// <summary>
    /// Seconds the current set has stayed up during idle play; after 4 s LateUpdate closes the
    /// tutorial menu animation.
    /// </summary>
    float tutorialNoteElapsed;
    /// <summary>
    /// Earliest start time for the next new row's entrance, so new rows enter one after another.
    /// Three new keys at t=10 start at 10, 10.28 and 10.56.
    /// </summary>
    float nextEntrance;
    /// <summary>
    /// Cropped background sprite made once and shared by every row; OnDestroy destroys it.
    /// </summary>
    Sprite flatRightPaper;
    /// <summary>
    /// Panel scale captured in the first LateUpdate and put back before each layout fit.
    /// </summary>
    Vector3? questLayoutScale;
    RectTransform headingTape;
    float headingTapeMinimumWidth;
    float headingFontSize;
    string fittedHeading;
    /// <summary>
    /// Last anchored position per key, captured at the start of each Refresh so a key that moves to
    /// another row can slide from where it was.
    /// </summary>
    readonly Dictionary<object, Vector2> positions = new();
    readonly Dictionary<object, float> entrances = new();
    /// <summary>
    /// Time each key was first seen complete; it drives the cross-out length and the later re-sort.
    /// </summary>
    readonly Dictionary<object, float> completions = new();
    /// <summary>
    /// Sentinel keys: each new object() is a distinct identity, so these sets never match each
    /// other or any data object.
    /// </summary>
    readonly object waitForNightKey = new();
    readonly object nightTreesKey = new();
    readonly object nightBranchesKey = new();
    readonly object nightGrassKey = new();
    string taskMessage;
    string[] taskLines;
    DemoDockGuidance dockGuidance;
    PinnedQuestTracker pinnedTracker;
    readonly object dockProjectKey = new();
    readonly object dockStepKey = new();
    readonly object dockReminderKey = new();
    readonly object caveMushroomKey = new();
    /// <summary>
    /// Unscaled time of the last recipe-notice advance, used to compute the delta passed to
    /// AdvanceNotice.
    /// </summary>
    float recipeNoticeTime;

    void Awake()
    {
        // Both helper components are created on this GameObject if missing, so later code can call
        // them without extra null checks.
        pinnedTracker = GetComponent<PinnedQuestTracker>();
        if (pinnedTracker == null) pinnedTracker = gameObject.AddComponent<PinnedQuestTracker>();
        dockGuidance = GetComponent<DemoDockGuidance>();
        if (dockGuidance == null) dockGuidance = gameObject.AddComponent<DemoDockGuidance>();
    }

    /// <summary>
    /// Non-string keys count as current whenever they are set. String keys hold tutorial objective
    /// text and count only while they still equal the shown message, so a replaced objective stops
    /// counting.
    /// </summary>
    public static bool IsCurrentObjective(object objective, string currentMessage) =>
        objective != null && (!(objective is string) || Equals(objective, currentMessage));

    void LateUpdate()
    {
        if (HideForDockCinematic()) return;
        if (panel == null || !panel.activeInHierarchy) return;
        FitHeadingTape();
        // Tutorial goals stay on the wall until a greeting, objective, or prompt replaces them.
        if (IsCurrentObjective(displayedQuest, NotificationManager.Instance?.CurrentTutorialMessage) && !CardenPauseMenu.IsPaused &&
            (DialogueManager.Instance == null || !DialogueManager.Instance.IsDialogueActive) &&
            (SleepManager.Instance == null || !SleepManager.Instance.isSleeping))
        {
            // Time counts only while not paused, in dialogue or sleeping. Show resets it on a new
            // key and Hide resets it too.
            tutorialNoteElapsed += Time.deltaTime;
            if (tutorialNoteElapsed >= 4f)
                NotificationManager.Instance?.tutorialMenuAnim?.SetBool("Open", false);
        }
        RectTransform rect = (RectTransform)panel.transform;
        questLayoutScale ??= rect.localScale;
        // Restoring the first-seen scale gives QuestHudLayout.Fit the same starting scale every
        // frame.
        rect.localScale = questLayoutScale.Value;
        QuestHudLayout.Fit(rect, heading.transform.parent as RectTransform, rect.rect.height, false);
    }

    /// <summary>
    /// Sizes the heading's parent tape to fit the heading text, clamped between the tape's original
    /// width and the panel width less 24. The text sits 24 in from the left and is 48 narrower than
    /// the tape.
    /// </summary>
    void FitHeadingTape()
    {
        if (heading == null || panel == null) return;
        // First call only: caches the tape's authored width as its minimum and the authored font
        // size as the auto-size maximum. The minimum font is 20, or lower if the authored size is
        // smaller.
        if (headingTape == null)
        {
            headingTape = heading.transform.parent as RectTransform;
            if (headingTape == null || headingTape.GetComponent<Image>() == null) return;
            headingTapeMinimumWidth = headingTape.rect.width;
            headingFontSize = heading.fontSize;
            heading.enableAutoSizing = true;
            heading.fontSizeMax = headingFontSize;
            heading.fontSizeMin = Mathf.Min(20f, headingFontSize);
            heading.textWrappingMode = TextWrappingModes.NoWrap;
        }
        float panelWidth = ((RectTransform)panel.transform).rect.width;
        // fittedHeadingPanelWidth starts at -1, so the first call always fits; after that,
        // refitting happens only when the text or panel width changes.
        if (fittedHeading == heading.text && Mathf.Approximately(panelWidth, fittedHeadingPanelWidth)) return;
        fittedHeading = heading.text;
        fittedHeadingPanelWidth = panelWidth;
        // Example: panel 300 wide gives a maximum of 276; text measuring 150 needs 198, so the
        // tape is 198 unless its minimum is larger, and the text box is 150.
        float maximum = Mathf.Max(49f, panelWidth - 24f);
        float measured = heading.GetPreferredValues(heading.text, float.PositiveInfinity, float.PositiveInfinity).x;
        float tapeWidth = Mathf.Min(maximum, Mathf.Max(headingTapeMinimumWidth, measured + 48f));
        headingTape.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, tapeWidth);
        RectTransform text = heading.rectTransform;
        text.anchorMin = text.anchorMax = new Vector2(0f, 1f);
        text.pivot = new Vector2(0f, 1f);
        text.anchoredPosition = new Vector2(24f, text.anchoredPosition.y);
        text.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, tapeWidth - 48f);
    }

    void OnDestroy()
    {
        // The sprite came from Sprite.Create in SetRow, so this component owns it and must destroy
        // it.
        if (flatRightPaper != null) Destroy(flatRightPaper);
    }

    /// <summary>
    /// Zeroing nextRefresh makes the next Update refresh at once instead of waiting out the
    /// throttle.
    /// </summary>
    void OnEnable() { nextRefresh = 0f; }
    /// <summary>
    /// Hide also clears the dictionaries and displayed key, so re-enabling starts with fresh
    /// entrance animations.
    /// </summary>
    void OnDisable() { Hide(); }
    /// <summary>
    /// Row animation runs every frame; the heavier Refresh and tint pass run at most every 0.15 s.
    /// </summary>
    void Update()
    {
        if (HideForDockCinematic()) return;
        AnimateRows(Time.unscaledTime);
        if (Time.unscaledTime < nextRefresh) return;
        nextRefresh = Time.unscaledTime + 0.15f;
        Refresh();
        EnsureNightArtworkTint();
    }

    /// <summary>
    /// While the dock terminal is building, hides both this panel and the pinned tracker. It zeroes
    /// nextRefresh so a refresh follows as soon as building ends, and keeps recipeNoticeTime
    /// current so the build time is not counted toward the notice.
    /// </summary>
    bool HideForDockCinematic()
    {
        if (DockUpgradeTerminal.Instance == null || !DockUpgradeTerminal.Instance.IsBuilding) return false;
        if (panel != null) panel.SetActive(false);
        pinnedTracker?.HideForRecipeNotice();
        nextRefresh = 0f;
        recipeNoticeTime = Time.unscaledTime;
        return true;
    }

    readonly List<Image> questArtwork = new List<Image>();
    readonly HashSet<Image> tintedQuestArtwork = new HashSet<Image>();
    float fittedHeadingPanelWidth = -1f;

    void EnsureNightArtworkTint()
    {
        if (panel == null) return;
        // Includes inactive children, so artwork on hidden rows is covered too.
        panel.GetComponentsInChildren(true, questArtwork);
        for (int i = 0; i < questArtwork.Count; i++)
        {
            Image image = questArtwork[i];
            // The HashSet makes each Image get its tint component configured only once across
            // refreshes.
            if (!tintedQuestArtwork.Add(image)) continue;
            var tint = image.GetComponent<DialogueArtworkNightTint>();
            if (tint == null) tint = image.gameObject.AddComponent<DialogueArtworkNightTint>();
            tint.fullBrightnessInDaylight = true;
        }
    }

    /// <summary>
    /// Sources are checked in priority order; each branch that shows something returns, and Hide
    /// runs only when none applies.
    /// </summary>
    public void Refresh()
    {
        if (HideForDockCinematic()) return;
        if (panel == null) return;
        if (pinnedTracker == null) pinnedTracker = GetComponent<PinnedQuestTracker>();
        if (pinnedTracker == null) pinnedTracker = gameObject.AddComponent<PinnedQuestTracker>();
        if (Application.isPlaying) RecipeDiscovery.EnsureInitialized();
        float currentTime = Time.unscaledTime;
        // Idle means playing with no pause, dialogue, sleep or open menu; AdvanceNotice receives
        // it along with the time step.
        bool gameplayIdle = Application.isPlaying && !CardenPauseMenu.IsPaused &&
            (DialogueManager.Instance == null || !DialogueManager.Instance.IsDialogueActive) &&
            (DialogManager.Instance == null || !DialogManager.Instance.dialogueIsPlaying) &&
            (SleepManager.Instance == null || !SleepManager.Instance.isSleeping) &&
            (systemManager.Instance == null || !systemManager.Instance.IsAnyMenuOpen);
        // The step is capped at 0.2 s, so a long gap between refreshes advances the notice by at
        // most 0.2 s.
        var recipeNotice = RecipeDiscovery.AdvanceNotice(Mathf.Min(0.2f, currentTime - recipeNoticeTime), gameplayIdle);
        recipeNoticeTime = currentTime;
        // The notice object is the key, so each new notice restarts the row entrance. The heading
        // is set after Show, because Show resets it to "QUEST".
        if (recipeNotice != null && rows != null && rows.Length > 0)
        {
            pinnedTracker.HideForRecipeNotice();
            Show(recipeNotice, 1);
            heading.text = "New recipe unlocked!";
            SetProjectRow(0, recipeNotice.result.cardName, recipeNotice);
            // SetRow writes "0/1"; the count is blanked because a notice has no progress.
            rows[0].count.text = string.Empty;
            return;
        }
        if (pinnedTracker.Refresh(this)) { Hide(); return; }
        // Positions must be captured before any SetRow reassigns rows, or moved keys would have no
        // start point.
        foreach (var row in rows)
            if (row.key != null && row.rect != null)
                positions[row.key] = row.rect.anchoredPosition;
        // Needs at least two rows. The third reminder row appears only if a third row exists and
        // the reminder text is non-empty.
        if (dockGuidance != null && dockGuidance.Visible && rows.Length >= 2)
        {
            bool radio = rows.Length > 2 && !string.IsNullOrEmpty(dockGuidance.RadioReminder);
            Show(dockProjectKey, radio ? 3 : 2);
            heading.text = "YOUR NEXT PROJECT";
            DemoDockGuidance.State guidance = dockGuidance.Current;
            SetProjectRow(0, "BUILD THE DOCK", dockProjectKey);
            SetProjectRow(1, guidance.instruction, dockStepKey);
            if (radio) SetProjectRow(2, dockGuidance.RadioReminder, dockReminderKey);
            // Blanks the "0/1" counts SetRow wrote, since these rows are instructions, not
            // counters.
            foreach (var row in rows) if (row.root.activeSelf) row.count.text = string.Empty;
            return;
        }
        if (TutorialDialogueManager.TutorialSkippedOrDone || tutorial == null) { Hide(); return; }

        // Boat packing list shows only while the cabin lock is active, packing is not blocked and
        // the items are not yet packed.
        if (tools != null && raycast != null && !raycast.blockCabinPackItems &&
            tutorial.cabinLock != null && tutorial.cabinLock.activeInHierarchy && !tools.AreBoatItemsPacked)
        {
            // The boatItems array itself is the key, so the set stays the same across refreshes.
            Show(boatItems, boatItems.Length);
            RefreshBoatRows();
            return;
        }

        if (cecil != null && DialogueManager.Instance != null &&
            DialogueManager.Instance.npcStoryProgress.TryGetValue(cecil, out int progress))
        {
            // The first enabled step whose range contains the progress wins. Example: progress 3
            // skips a step with from 1 and until 3.
            foreach (var step in steps)
            {
                QuestSO quest = step.quest;
                if (quest == null || !quest.QuestEnabled || progress < step.fromStoryProgress || progress >= step.untilStoryProgress) continue;
                // A completed delivery quest falls through to later steps instead of showing a
                // finished list.
                if (quest.deliveryQuest && quest.IsQuestComplete) continue;
                int count = quest.requirements.Count;
                // The extra cave row appears only on the step starting at progress 1, with at
                // least 2 collected and a spare row after the requirements.
                bool showCave = step.fromStoryProgress == 1 && CecilMushroomGreeting.CaveObjectiveActive &&
                                CecilMushroomGreeting.Collected(quest) >= 2 && quest.requirements.Count < rows.Length;
                Show(quest, count + (showCave ? 1 : 0));
                RefreshQuestRows(step);
                if (showCave)
                {
                    Sprite sprite = step.icons != null && step.icons.Length > 0 ? step.icons[0] : null;
                    // Shows 1/1 once 3 are collected, otherwise 0/1; it uses the step's first icon
                    // if present.
                    SetRow(count, "Find the cave mushroom", sprite, CecilMushroomGreeting.Collected(quest) >= 3 ? 1 : 0, 1, caveMushroomKey);
                }
                return;
            }
        }

        // First night: wait for nightfall, with optional gathering tasks meanwhile.
        var landTutorial = LandTutorialManager.Instance;
        if (landTutorial != null && landTutorial.ShowWaitForNightQuest && rows.Length > 0)
        {
            // Asks for 4 rows, but only rows that exist are set; Show caps the panel height at
            // rows.Length.
            Show(waitForNightKey, 4);
            SetRow(0, "Wait for night", null,
                landTutorial.WaitForNightComplete ? 1 : 0, 1, waitForNightKey);
            rows[0].count.text = string.Empty;
            TutorialNightActivities.Progress nightProgress = TutorialNightActivities.Read();
            if (rows.Length > 1) SetOptionalRow(1, "Chop trees", nightProgress.trees, 2, nightTreesKey);
            if (rows.Length > 2) SetOptionalRow(2, "Gather branches", nightProgress.branches, 5, nightBranchesKey);
            if (rows.Length > 3) SetOptionalRow(3, "Gather grass", nightProgress.grass, 5, nightGrassKey);
            return;
        }

        // Keep the useful final objective on the wall once the full prompt note
        // has been collapsed, instead of hiding the tutorial HUD immediately.
        var notification = NotificationManager.Instance;
        if (rows.Length > 0 && notification != null && notification.TutorialNoteCollapsed &&
            !string.IsNullOrWhiteSpace(notification.CurrentTutorialMessage) &&
            (tutorial.IsBoatTutorialActive || (landTutorial != null && landTutorial.isLandTutorialActive)))
        {
            // The objective string is the key, so when the message changes Show treats the list as
            // new; Show compares keys by reference.
            string objective = notification.CurrentTutorialMessage;
            // Re-parses the objective into task lines only when the message text changes.
            if (taskMessage != objective)
            {
                taskMessage = objective;
                taskLines = TutorialObjectiveText.Tasks(objective);
            }
            Show(objective, taskLines.Length);
            heading.text = "TUTORIAL";
            float offset = 0f;
            for (int index = 0; index < taskLines.Length && index < rows.Length; index++)
            {
                string task = taskLines[index];
                // Completion uses the suitcase step, a saved milestone flag and the crafts count.
                bool complete = TutorialObjectiveText.IsComplete(task, tools != null ? tools.suitcaseStep : 0,
                    CardenSave.GetInt("Milestones.v1.Card.34", 0) != 0,
                    CardFactsProgress.Count("crafts"));
                SetRow(index, task, null, complete ? 1 : 0, 1, task);
                Row row = rows[index];
                row.count.text = string.Empty;
                RectTransform text = row.itemName.rectTransform;
                // SetRow has just restored any earlier generic layout, so these saved values are
                // the authored ones that SetRow puts back later.
                row.originalNameSize = text.sizeDelta;
                row.originalNamePosition = text.anchoredPosition;
                row.originalRowHeight = ((RectTransform)row.root.transform).rect.height;
                row.originalRestingPosition = row.restingPosition;
                row.genericLayout = true;
                // Text is row width less 32. Height is the wrapped text height plus 16, at least
                // 66. Example: a 400-wide row gives 368; text 80 high makes the row 96.
                float width = Mathf.Max(100f, ((RectTransform)row.root.transform).rect.width - 32f);
                float height = Mathf.Max(66f, row.itemName.GetPreferredValues(task, width, float.PositiveInfinity).y + 16f);
                text.sizeDelta = new Vector2(width, height - 16f);
                text.anchoredPosition = new Vector2(16f, text.anchoredPosition.y);
                row.rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
                // Rows stack from row 0's authored y, each placed below the sum of the heights
                // before it.
                row.restingPosition = new Vector2(row.originalRestingPosition.x, rows[0].originalRestingPosition.y - offset);
                AnimateRow(row, Time.unscaledTime);
                offset += height;
            }
            ((RectTransform)panel.transform).SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, 52f + offset);
            return;
        }

        Hide();
    }

    /// <summary>
    /// Single-line project rows: saves the authored layout (restored by the next SetRow), then uses
    /// a 60-high name box inset 16 with font auto-sizing from 18 to 27.
    /// </summary>
    void SetProjectRow(int index, string text, object key)
    {
        SetRow(index, text, null, 0, 1, key);
        Row row = rows[index];
        RectTransform rect = row.itemName.rectTransform;
        row.originalNameSize = rect.sizeDelta;
        row.originalNamePosition = rect.anchoredPosition;
        row.originalRowHeight = row.rect.rect.height;
        row.originalRestingPosition = row.restingPosition;
        row.genericLayout = true;
        rect.sizeDelta = new Vector2(Mathf.Max(100f, row.rect.rect.width - 32f), 60f);
        rect.anchoredPosition = new Vector2(16f, rect.anchoredPosition.y);
        row.itemName.enableAutoSizing = true;
        row.itemName.fontSizeMin = 18f;
        row.itemName.fontSizeMax = 27f;
    }

    void SetOptionalRow(int index, string text, int current, int required, object key)
    {
        // isOptional is set after SetRow, because SetRow clears it.
        SetRow(index, "Optional: " + text, null, current, required, key);
        rows[index].isOptional = true;
        rows[index].itemName.enableAutoSizing = true;
        rows[index].itemName.fontSizeMin = 18f;
        rows[index].itemName.fontSizeMax = 27f;
    }

    /// <summary>
    /// Two passes: the first places items that are unpacked or still being crossed out, and the
    /// second places items whose cross-out has finished. A packed item sinks to the bottom only 0.5
    /// s after packing.
    /// </summary>
    void RefreshBoatRows()
    {
        int place = 0;
        for (int state = 0; state < 2; state++)
        {
            for (int i = 0; i < boatItems.Length && place < rows.Length; i++)
            {
                var item = boatItems[i];
                bool packed = item.packedObject != null && item.packedObject.activeSelf;
                if (ReadyToReposition(item, packed) != (state == 1)) continue;
                SetRow(place++, item.name, item.icon, packed ? 1 : 0, 1, item);
            }
        }
    }

    /// <summary>
    /// Same two-pass ordering as the boat rows, with the requirement object as key. Delivery quests
    /// read the delivery card's quantity instead of currentAmount.
    /// </summary>
    void RefreshQuestRows(QuestStep step)
    {
        QuestSO quest = step.quest;
        int place = 0;
        for (int state = 0; state < 2 && place < rows.Length; state++)
        {
            for (int i = 0; i < quest.requirements.Count && place < rows.Length; i++)
            {
                QuestRequirement requirement = quest.requirements[i];
                int current = quest.deliveryQuest && requirement.deliveryCard != null ? requirement.deliveryCard.quantity : requirement.currentAmount;
                bool complete = current >= requirement.requiredAmount;
                if (ReadyToReposition(requirement, complete) != (state == 1)) continue;
                Sprite icon = step.icons != null && i < step.icons.Length ? step.icons[i] : requirement.requireentBubble;
                SetRow(place++, requirement.requirementName, icon, current, requirement.requiredAmount, requirement);
            }
        }
    }

    /// <summary>
    /// True once a key has been complete for the full cross-out time. Example: completed at 10.0
    /// gives false at 10.4 and true at 10.5.
    /// </summary>
    bool ReadyToReposition(object key, bool complete) =>
        complete && completions.TryGetValue(key, out float completedAt) && Time.unscaledTime - completedAt >= CrossOutDuration;

    /// <summary>
    /// Activates the panel with the first count rows, pinned to the parent's top-right corner. On a
    /// new key it resets all animation bookkeeping so the rows enter again.
    /// </summary>
    void Show(object questKey, int count)
    {
        // Reference comparison, so an equal but distinct key object still counts as a new set.
        if (displayedQuest != questKey)
        {
            tutorialNoteElapsed = 0f;
            entrances.Clear(); completions.Clear(); positions.Clear();
            nextEntrance = Time.unscaledTime;
            displayedQuest = questKey;
        }
        panel.SetActive(true);
        // Callers that want another heading must set it after calling Show.
        if (heading.text != "QUEST") heading.text = "QUEST";
        for (int i = 0; i < rows.Length; i++) rows[i].root.SetActive(i < count);
        RectTransform rect = (RectTransform)panel.transform;
        rect.anchorMin = rect.anchorMax = Vector2.one;
        rect.pivot = Vector2.one;
        rect.anchoredPosition = new Vector2(0f, rect.anchoredPosition.y);
        // 52 for the heading plus 66 per shown row; 3 rows give 250. The size is set only when it
        // changes.
        float height = 52 + Mathf.Min(count, rows.Length) * 66;
        if (!Mathf.Approximately(rect.sizeDelta.y, height))
            rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
    }

    /// <summary>
    /// Lays out one row and updates its count, colour, cross-out and animation state. A row left in
    /// generic layout is first restored to its saved authored layout.
    /// </summary>
    void SetRow(int index, string name, Sprite sprite, int current, int required, object key)
    {
        rows[index].isOptional = false;
        Row row = rows[index];
        if (row.genericLayout)
        {
            row.itemName.rectTransform.sizeDelta = row.originalNameSize;
            row.itemName.rectTransform.anchoredPosition = row.originalNamePosition;
            ((RectTransform)row.root.transform).SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, row.originalRowHeight);
            row.restingPosition = row.originalRestingPosition;
            row.genericLayout = false;
        }
        // The first row background seen is cropped to its left 95% and kept as a full-rect sprite;
        // that one sprite then replaces the background of every row.
        var image = row.root.GetComponent<Image>();
        if (image != null && image.sprite != null)
        {
            if (flatRightPaper == null)
            {
                Sprite source = image.sprite;
                Rect rect = source.rect;
                // Reference the bitmap's right inset, but render it as a straight sheet.
                rect.width *= 95f / 100f;
                flatRightPaper = Sprite.Create(source.texture, rect, new Vector2(0.5f, 0.5f), source.pixelsPerUnit, 0, SpriteMeshType.FullRect);
                flatRightPaper.name = "QuestPaperFlatRight";
            }
            image.sprite = flatRightPaper;
        }
        // Count box is 60x60, anchored to the row's top-right corner and inset 24, with font
        // auto-sizing from 18 to 27.
        RectTransform countRect = row.count.rectTransform;
        countRect.anchorMin = countRect.anchorMax = Vector2.one;
        countRect.pivot = Vector2.one;
        countRect.anchoredPosition = new Vector2(-24f, 0f);
        countRect.sizeDelta = new Vector2(60f, 60f);
        row.count.enableAutoSizing = true;
        row.count.fontSizeMin = 18f;
        row.count.fontSizeMax = 27f;
        if (row.itemName.text != name) row.itemName.text = name;
        // This checklist is data-driven; any icon prefabs from another UI should stay hidden.
        row.icon.enabled = false;
        row.icon.gameObject.SetActive(false);
        RectTransform text = row.itemName.rectTransform;
        // The name is inset 24 and is 108 narrower than the row, at least 100, which leaves room
        // for the count box.
        text.anchoredPosition = new Vector2(24f, text.anchoredPosition.y);
        text.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal,
            Mathf.Max(100f, ((RectTransform)row.root.transform).rect.width - 108f));
        // Clamps for display: 7 of 5 shows "5/5", negative shows 0, and required 0 shows "0/0" as
        // complete.
        current = Mathf.Clamp(current, 0, Mathf.Max(0, required));
        string countText = current + "/" + required;
        if (row.count.text != countText) row.count.text = countText;
        row.count.color = current >= required
            ? new Color(0.22f, 0.43f, 0.26f)
            : new Color(0.36f, 0.24f, 0.15f);
        SetCompletionLine(row, current >= required, key);
        PrepareEntrance(row, key);
        // When a different key lands here, the row starts at that key's last y and moves to its
        // rest. Example: last at -118, now resting at -52, so moveOffset is -66 and it rises 66
        // over 0.28 s.
        if (row.key != key)
        {
            row.moveOffset = positions.TryGetValue(key, out Vector2 old) ? old.y - row.restingPosition.y : 0f;
            row.moveStart = Time.unscaledTime;
            row.key = key;
        }
        row.completionSorted = ReadyToReposition(key, current >= required);
        AnimateRow(row, Time.unscaledTime);
    }

    /// <summary>
    /// First use caches the row rect and its authored position as the rest. Each new key gets a
    /// staggered start time, kept in entrances so later refreshes don't restart it.
    /// </summary>
    void PrepareEntrance(Row row, object key)
    {
        if (row.rect == null) { row.rect = (RectTransform)row.root.transform; row.restingPosition = row.rect.anchoredPosition; }
        if (!entrances.TryGetValue(key, out float start))
        {
            start = Mathf.Max(Time.unscaledTime, nextEntrance);
            entrances.Add(key, start);
            nextEntrance = start + EntranceDuration;
        }
        row.entranceStart = start;
        // Snaps to rest before measuring, so the offset is computed from the resting spot.
        row.rect.anchoredPosition = row.restingPosition;
        Canvas canvas = row.root.GetComponentInParent<Canvas>();
        float width = row.rect.rect.width + 32f;
        if (canvas != null)
        {
            // Converts the root canvas's right edge into the row's parent space. The offset then
            // carries the row's left edge 32 past that edge, and is never less than the row width
            // plus 32.
            RectTransform canvasRect = (RectTransform)canvas.rootCanvas.transform;
            // Account for the outside anchor and every nested rescaling of the checklist.
            Vector3 outside = row.rect.parent.InverseTransformPoint(canvasRect.TransformPoint(
                new Vector3(canvasRect.rect.xMax, 0f, 0f)));
            float left = row.rect.localPosition.x - row.rect.rect.width * row.rect.pivot.x;
            width = Mathf.Max(width, outside.x - left + 32f);
        }
        row.entranceOffset = width;
    }

    void AnimateRows(float now)
    {
        if (rows == null) return;
        foreach (var row in rows)
            if (row != null && row.rect != null && row.root.activeSelf)
                AnimateRow(row, now);
    }

    /// <summary>
    /// Entrance offset eases out cubically: (1-p)^3, so halfway leaves 1/8 of it. The vertical move
    /// uses SmoothStep over 0.28 s. The cross-out scales from 0 to 1 over 0.5 s from its left
    /// pivot.
    /// </summary>
    static void AnimateRow(Row row, float now)
    {
        float progress = Mathf.Clamp01((now - row.entranceStart)
            / EntranceDuration);
        float ease = 1f - progress;
        ease = ease * ease * ease;
        float move = Mathf.Clamp01((now - row.moveStart) / RepositionDuration);
        move = Mathf.SmoothStep(0f, 1f, move);
        row.rect.anchoredPosition = row.restingPosition
            + Vector2.right * row.entranceOffset * ease
            + Vector2.up * row.moveOffset * (1f - move);
        if (row.completionLine != null && row.completionLine.gameObject.activeSelf)
            row.completionLine.rectTransform.localScale = new Vector3(
                Mathf.Clamp01((now - row.completionStart) / CrossOutDuration), 1f, 1f);
        // Half opacity only after the row is crossed out, re-sorted and done moving; otherwise
        // fully opaque.
        if (row.completionOpacity != null)
            row.completionOpacity.alpha = row.completionLine != null && row.completionLine.gameObject.activeSelf && row.completionSorted && now - row.moveStart >= RepositionDuration
                ? 0.5f : 1f;
    }

    void Hide()
    {
        if (panel != null) panel.SetActive(false);
        displayedQuest = null;
        tutorialNoteElapsed = 0f;
        entrances.Clear(); completions.Clear(); positions.Clear();
        nextEntrance = 0f;
        if (rows == null) return;
        // Puts rows back at rest so none stay off-screen mid-entrance when the panel reappears.
        foreach (var row in rows)
            if (row != null && row.rect != null)
                row.rect.anchoredPosition = row.restingPosition;
    }

    /// <summary>
    /// Shows or hides the row's cross-out line. It records the first time a key was complete so the
    /// line doesn't restart each refresh; a key that becomes incomplete loses its time and restarts
    /// later.
    /// </summary>
    void SetCompletionLine(Row row, bool complete, object key)
    {
        if (row.completionOpacity == null)
        {
            row.completionOpacity = row.root.GetComponent<CanvasGroup>();
            if (row.completionOpacity == null) row.completionOpacity = row.root.AddComponent<CanvasGroup>();
        }
        if (!complete) completions.Remove(key);
        else if (!completions.TryGetValue(key, out row.completionStart))
        {
            row.completionStart = Time.unscaledTime;
            completions.Add(key, row.completionStart);
        }
        if (row.completionLine == null)
        {
            // Reuses an existing child named CompletionLine before creating one, and creates one
            // only when the row is complete.
            Transform existing = row.root.transform.Find("CompletionLine");
            if (existing != null) row.completionLine = existing.GetComponent<Image>();
        }
        if (row.completionLine == null && complete)
        {
            var line = new GameObject("CompletionLine", typeof(RectTransform), typeof(Image));
            line.layer = row.root.layer;
            line.transform.SetParent(row.root.transform, false);
            row.completionLine = line.GetComponent<Image>();
            row.completionLine.raycastTarget = false;
            row.completionLine.color = new Color32(116, 194, 235, 255);
            var rect = row.completionLine.rectTransform;
            rect.anchorMin = new Vector2(0f, 0.5f);
            rect.anchorMax = new Vector2(1f, 0.5f);
            rect.pivot = new Vector2(0f, 0.5f);
            // Stretch anchors with -24 width and a 12 offset leave a 3-high line inset 12 on each
            // side of the row.
            rect.sizeDelta = new Vector2(-24f, 3f);
            rect.anchoredPosition = new Vector2(12f, 0f);
        }
        if (row.completionLine != null)
        {
            row.completionLine.rectTransform.pivot = new Vector2(0f, 0.5f);
            row.completionLine.rectTransform.anchoredPosition = new Vector2(12f, 0f);
            row.completionLine.gameObject.SetActive(complete);
            // Moved to last sibling so it draws over the row's text.
            if (complete) row.completionLine.transform.SetAsLastSibling();
        }
    }
}
