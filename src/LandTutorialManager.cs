/*
 * Turns Cecil's story progress into land-tutorial hints shown through NotificationManager. Update
 * polls that progress every 0.15 s of unscaled time and maps it to a message index with
 * MessageIndexForProgress. Each frame it also runs two side tasks: an optional wait-for-night
 * objective at index 5 and compass guidance to the unpack suitcase at index 9. Setting
 * lastStoryProgress to -1 forces the next poll to apply and show the message again. Other code
 * starts the tutorial with StartLandTutorial and finishes it with EndLandTutorial.
 */
using System.Collections.Generic;
using System;
using TMPro;
using UnityEngine;

/// <summary>Progress-linked land tutorial hints.</summary>
public class LandTutorialManager : MonoBehaviour
{
    /// <summary>
    /// Set by the first instance to wake; later copies destroy their own GameObject.
    /// </summary>
    public static LandTutorialManager Instance;

    [Header("Runtime")]
    public bool isLandTutorialActive = false;
    /// <summary>
    /// Index into messages; 5 is the wait-for-night step, 8 uses fixed return-to-Cecil text, and 9
    /// is the suitcase step.
    /// </summary>
    public int currentIndex = 0;
    public int lastStoryProgress = -1;
    [TextArea]
    public List<string> messages = new List<string>();
    [SerializeField] NPCDialogueData cecilStory;
    /// <summary>
    /// Set by EndLandTutorial and cleared only by StartLandTutorial.
    /// </summary>
    bool tutorialEnded;
    bool returnToCecilRequested;
    /// <summary>
    /// A non-zero saved value keeps HasRequestedReturnToCecil true across sessions, even after
    /// StartLandTutorial clears the field.
    /// </summary>
    const string PickaxeMeetingKey = "Tutorial.CecilPickaxeMeetingRequested.v1";
    MapGroundRoute suitcaseRoute;
    float nextRefresh;
    /// <summary>
    /// Builds up scaled frame time while the objective runs; the quest shows after 4 s or as soon
    /// as night falls.
    /// </summary>
    float exploreNoteSeconds;
    /// <summary>
    /// Makes sure TutorialNightActivities.EnsureStarted runs once each time the objective begins.
    /// </summary>
    bool waitForNightStarted;

    /// <summary>Use when the player must end lookout and actually remove the pickaxe.</summary>
    public bool HasRequestedReturnToCecil =>
        returnToCecilRequested || CardenSave.GetInt(PickaxeMeetingKey, 0) != 0;

    /// <summary>Optional objective. Completion still comes only from Cecil returning night 0 to day 1.</summary>
    public bool ShowWaitForNightQuest { get; private set; }
    /// <summary>
    /// Latched true the first time lighting reports night during index 5; only
    /// ResetWaitForNightObjective clears it.
    /// </summary>
    public bool WaitForNightComplete { get; private set; }

    /// <summary>
    /// The objective and suitcase checks run every frame. The story poll is throttled on unscaled
    /// time, so it keeps running when timeScale is 0.
    /// </summary>
    void Update()
    {
        UpdateWaitForNightObjective();
        UpdateSuitcaseRoute();
        if (Time.unscaledTime < nextRefresh) return;
        nextRefresh = Time.unscaledTime + 0.15f;
        RefreshFromStory();
    }

    public static bool ShouldGuideToSuitcase(bool active, bool ended, int messageIndex,
                                             int unpackStep, bool suitcaseAvailable, bool suppressed)
    {
        return active && !ended && messageIndex == 9 && unpackStep < 7 &&
               suitcaseAvailable && !suppressed;
    }

    /// <summary>
    /// Unlike ShouldGuideToSuitcase, this ignores availability and suppression, so the locator
    /// stays hidden while guidance is paused by a menu or dialogue.
    /// </summary>
    public static bool ShouldHideLocatorForSuitcase(bool active, bool ended, int messageIndex, int unpackStep)
    {
        return active && !ended && messageIndex == 9 && unpackStep < 7;
    }

    // The first wake shows no compass guidance.
    public static bool ShouldGuideFirstWake(bool active, bool ended, bool slept, int progress)
    {
        return false;
    }

    /// <summary>
    /// Hides the persistent locator during the three wake objectives after sleeping.
    /// </summary>
    public static bool ShouldSuppressMorningLocator(
        bool active, bool ended, bool slept, int progress, int unpackStep)
    {
        // Applies after sleeping at progress 6 or 7, or at progress 8 until the suitcase step
        // reaches 8. For example, progress 8 at step 7 stays suppressed, but step 8 shows the
        // locator again.
        return active && !ended && slept &&
               (progress == 6 || progress == 7 || (progress == 8 && unpackStep < 8));
    }

    public bool IsMorningLocatorSuppressed
    {
        get
        {
            // Counts the tutorial as ended when it was ended here or skipped globally. A missing
            // SleepManager counts as not slept, and a missing ToolSystem as step 0.
            return ShouldSuppressMorningLocator(
                isLandTutorialActive,
                tutorialEnded || TutorialDialogueManager.TutorialSkippedOrDone,
                SleepManager.Instance != null && SleepManager.Instance.hasPlayerSlept,
                CurrentStoryProgress(),
                ToolSystem.Instance != null ? ToolSystem.Instance.suitcaseStep : 0);
        }
    }

    /// <summary>
    /// Returns -1 when the story asset or DialogueManager is missing, or when there is no entry for
    /// Cecil.
    /// </summary>
    int CurrentStoryProgress()
    {
        if (cecilStory != null && DialogueManager.Instance != null &&
            DialogueManager.Instance.npcStoryProgress.TryGetValue(cecilStory, out int progress))
            return progress;
        return -1;
    }

    /// <summary>True only while Cecil should guide the player to unpack.</summary>
    public bool IsSuitcaseGuidanceActive
    {
        get
        {
            // A missing ToolSystem counts as step 0, so this reports true at index 9 even without
            // tools.
            return ShouldHideLocatorForSuitcase(isLandTutorialActive, tutorialEnded,
                                                currentIndex,
                                                ToolSystem.Instance != null ? ToolSystem.Instance.suitcaseStep : 0);
        }
    }

    /// <summary>
    /// A usable collider moves the target to its closest point, so a large suitcase counts as in
    /// reach at its edge rather than its pivot. Negative reach is clamped to 0, and the
    /// squared-distance compare avoids a square root.
    /// </summary>
    public static bool IsWithinSuitcaseReach(Vector3 origin, Vector3 target, Collider surface, float reach)
    {
        if (surface != null && surface.enabled && surface.gameObject.activeInHierarchy)
            target = surface.ClosestPoint(origin);
        return (origin - target).sqrMagnitude <= Mathf.Max(0f, reach) * Mathf.Max(0f, reach);
    }

    void UpdateSuitcaseRoute()
    {
        suitcaseRoute?.Clear();
        GameObject suitcase = lightingManager.Instance != null ? lightingManager.Instance.unPackSuitCase : null;
        playerMovement player = playerMovement.Instance;
        ToolSystem tools = ToolSystem.Instance;
        // Pause, dialogue, sleep, any open menu, the home editor or the developer panel all block
        // guidance for this frame.
        bool blocked = CardenPauseMenu.IsPaused || player == null || !player.CanMoveNow ||
                       (DialogueManager.Instance != null && DialogueManager.Instance.IsDialogueActive) ||
                       (SleepManager.Instance != null && SleepManager.Instance.isSleeping) ||
                       (systemManager.Instance != null && systemManager.Instance.IsAnyMenuOpen) ||
                       (HomeEditorManager.Instance != null && HomeEditorManager.Instance.isEditorOpen) ||
                       (defaultMapNav.Instance != null && defaultMapNav.Instance.isDeveloperOpen);
        // A missing ToolSystem passes step 7, which fails the "< 7" test, so no guidance starts
        // without tools.
        bool guidanceActive = ShouldGuideToSuitcase(
            isLandTutorialActive, tutorialEnded, currentIndex,
            tools != null ? tools.suitcaseStep : 7, suitcase != null && suitcase.activeInHierarchy, blocked);
        if (!guidanceActive)
        {
            NPCCompassBar.Instance?.EndSuitcaseGuidance();
            return;
        }

        float reach = RaycastShowAlert.Instance != null
            ? RaycastShowAlert.Instance.toolDistances.hand
            : 3f;
        Camera playerView = Camera.main;
        // Distance is taken from the camera, where the player looks from; player is non-null here
        // because a null player counts as blocked.
        Vector3 origin = playerView != null ? playerView.transform.position : player.transform.position;
        // Once the suitcase is within hand reach, the compass stops pointing at it.
        if (IsWithinSuitcaseReach(origin, suitcase.transform.position,
                                  suitcase.GetComponent<Collider>(), reach))
        {
            NPCCompassBar.Instance?.EndSuitcaseGuidance();
            return;
        }

        NPCCompassBar.Instance?.GuideToSuitcase(suitcase.transform);
    }

    /// <summary>
    /// Ends guidance so the compass is not left pointing at the suitcase while this component is
    /// off.
    /// </summary>
    void OnDisable()
    {
        suitcaseRoute?.Clear();
        NPCCompassBar.Instance?.EndSuitcaseGuidance();
    }

    /// <summary>
    /// Runs only at message index 5 before the first sleep; any other state resets the objective. A
    /// missing lightingManager returns without resetting.
    /// </summary>
    void UpdateWaitForNightObjective()
    {
        if (!isLandTutorialActive || tutorialEnded || currentIndex != 5 ||
            (SleepManager.Instance != null && SleepManager.Instance.hasPlayerSlept))
        {
            ResetWaitForNightObjective();
            return;
        }

        lightingManager lighting = lightingManager.Instance;
        if (lighting == null)
            return;
        if (!waitForNightStarted)
        {
            waitForNightStarted = true;
            TutorialNightActivities.EnsureStarted();
        }
        if (!lighting.isDaytime)
            WaitForNightComplete = true;
        // Dialogue and sleep pause the pacing and the timer without resetting them.
        if (DialogueManager.Instance != null && DialogueManager.Instance.IsDialogueActive)
            return;
        if (SleepManager.Instance != null && SleepManager.Instance.isSleeping)
            return;
        TutorialNightPacing.Update(true, lighting.isDaytime);
        lighting.BeginTutorialSunset();
        exploreNoteSeconds += Time.deltaTime;
        if (exploreNoteSeconds < 4f && !WaitForNightComplete)
            return;

        // Once this is set, ShowCurrentMessage and ShowTutorialMessageOnly leave index 5 alone
        // while the quest is up.
        ShowWaitForNightQuest = true;
        // Close the tutorial panel while the optional wait-for-night task is shown.
        NotificationManager.Instance?.tutorialMenuAnim?.SetBool("Open", false);
    }

    void ResetWaitForNightObjective()
    {
        exploreNoteSeconds = 0f;
        waitForNightStarted = false;
        ShowWaitForNightQuest = false;
        WaitForNightComplete = false;
    }

    /// <summary>
    /// During dialogue, lastStoryProgress is cleared so any progress change is applied once the
    /// dialogue closes.
    /// </summary>
    void RefreshFromStory()
    {
        if (!isLandTutorialActive || tutorialEnded || TutorialDialogueManager.TutorialSkippedOrDone)
            return;
        if (cecilStory == null || DialogueManager.Instance == null)
            return;
        if (SleepManager.Instance != null && SleepManager.Instance.isSleeping)
            return;
        if (DialogueManager.Instance.IsDialogueActive)
        {
            lastStoryProgress = -1;
            return;
        }
        if (DialogueManager.Instance.npcStoryProgress.TryGetValue(cecilStory, out int p))
            ApplyIfProgressChanged(p);
    }

    /// <summary>
    /// Saves the request and asks for a checkpoint, then forces a reapply so progress 8 switches to
    /// message 6 at once.
    /// </summary>
    public void RequestReturnToCecil()
    {
        returnToCecilRequested = true;
        CardenSave.SetInt(PickaxeMeetingKey, 1);
        CardenSave.RequestCheckpoint();
        lastStoryProgress = -1;
        RefreshFromStory();
    }

    /// <summary>
    /// Progress 0 or 1 maps to 0, and 2–5 map one lower. Progress 6 maps to 5, or to 8 after
    /// sleeping. Progress 7 maps to 8, 8 maps to 6 with a return request or 9 without, and 9 maps
    /// to 7. Anything else, including -1, maps to 10, so messages needs 11 entries for that text to
    /// show.
    /// </summary>
    public static int MessageIndexForProgress(
        int progress, bool radioReturn, bool hasSlept = false)
    {
        switch (progress)
        {
            case 0:
            case 1: return 0;
            case 2: return 1;
            case 3: return 2;
            case 4: return 3;
            case 5: return 4;
            case 6:
                // After the first sleep, show the same message as progress 7.
                return hasSlept ? 8 : 5;
            case 7: return 8;
            case 8: return radioReturn ? 6 : 9;
            case 9: return 7;
            default: return 10;
        }
    }

    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
    }

    /// <summary>
    /// Replaces the list and resets the index; -1 makes the next poll show the message again.
    /// </summary>
    public void SetMessages(List<string> newMessages)
    {
        messages = newMessages;
        currentIndex = 0;
        lastStoryProgress = -1;
    }

    public void AddMessage(string msg)
    {
        if (string.IsNullOrWhiteSpace(msg))
            return;

        messages.Add(msg);
    }

    /// <summary>
    /// Does nothing if the tutorial is already active. Only the field is cleared here; the saved
    /// pickaxe-meeting key is kept.
    /// </summary>
    public void StartLandTutorial()
    {
        if (isLandTutorialActive)
            return;

        isLandTutorialActive = true;
        tutorialEnded = false;
        ResetWaitForNightObjective();
        returnToCecilRequested = false;
        suitcaseRoute?.Clear();
        NPCCompassBar.Instance?.EndSuitcaseGuidance();
        currentIndex = 0;
        lastStoryProgress = -1;
        RefreshFromStory();
    }

    /// <summary>
    /// Compares the index as well as the progress, because sleeping or a return request can change
    /// the index while progress stays the same.
    /// </summary>
    public void ApplyIfProgressChanged(int newProgress)
    {
        if (!isLandTutorialActive)
            return;

        if (tutorialEnded)
            return;

        bool hasSlept = SleepManager.Instance != null && SleepManager.Instance.hasPlayerSlept;
        int expectedIndex = MessageIndexForProgress(newProgress, HasRequestedReturnToCecil, hasSlept);

        if (lastStoryProgress == newProgress && currentIndex == expectedIndex)
            return;

        lastStoryProgress = newProgress;
        currentIndex = expectedIndex;

        // Leaving index 9 stops the suitcase compass guidance.
        if (!IsSuitcaseGuidanceActive) NPCCompassBar.Instance?.EndSuitcaseGuidance();
        ShowCurrentMessage();
    }

    public void NextLandTutorialMessage()
    {
        RefreshFromStory();
    }
    
    private void ShowCurrentMessage()
    {
        if (currentIndex == 5 && ShowWaitForNightQuest)
            return;
        if (DialogueManager.Instance != null && DialogueManager.Instance.IsDialogueActive)
        {
            // Deliberately retry when DialogueManager closes.
            lastStoryProgress = -1;
            return;
        }
        if (NotificationManager.Instance == null) return;

        // An index out of range, such as 10 with fewer than 11 messages, shows nothing.
        if (messages.Count == 0) return;

        if (currentIndex < 0 || currentIndex >= messages.Count)
            return;

        NotificationManager.Instance.tutorialMenuAnim.SetBool("Open", true);
        NotificationManager.Instance.SetTutorialText(
            currentIndex == 8 ? "Return to Cecil at your camp." : messages[currentIndex]);
    }
    
    /// <summary>
    /// Reopens the panel without changing its text.
    /// </summary>
    public void ShowTutorialMessageOnly()
    {
        if (currentIndex == 5 && ShowWaitForNightQuest) return;
        if (DialogueManager.Instance != null && DialogueManager.Instance.IsDialogueActive) return;
        if (NotificationManager.Instance == null) return;
        
        NotificationManager.Instance.tutorialMenuAnim.SetBool("Open", true);
    }
    
    
    /// <summary>
    /// Also sets the global skip-or-done flag and the TutorialDialogueManager completion flag, and
    /// hides the NPC locator.
    /// </summary>
    public void EndLandTutorial()
    {
        TutorialResumeProgress.Complete();
        bool wasActive = isLandTutorialActive;
        tutorialEnded = true;
        suitcaseRoute?.Clear();
        ResetWaitForNightObjective();
        isLandTutorialActive = false;
        TutorialDialogueManager.TutorialSkippedOrDone = true;
        if (TutorialDialogueManager.Instance != null)
            TutorialDialogueManager.Instance.isTutorialComplete = true;

        NPCCompassBar.Instance?.NPCLocatorHide();
        if (NotificationManager.Instance != null)
        {
            NotificationManager.Instance.tutorialMenuAnim?.SetBool("Open", false);
            // The "Tutorial complete!" bubble appears only if the tutorial was active, so a second
            // call, or ending a tutorial that never started, shows none.
            if (wasActive)
                NotificationManager.Instance.InstantiatePrefab("Tutorial complete!", NotificationManager.Instance.BasicBubble);
        }
    }
    
    /// <summary>
    /// Shows the current index again without re-mapping it from story progress.
    /// </summary>
    public void RefreshCurrentMessage()
    {
        if (!isLandTutorialActive) return;

        ShowCurrentMessage();
    }
}
