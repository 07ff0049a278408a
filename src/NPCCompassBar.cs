using UnityEngine.UI;
using UnityEngine;

public class NPCCompassBar : MonoBehaviour
{
    public static NPCCompassBar Instance;
    public Transform player;        //Player object representing when the player icon will be off center
    public Transform playerCamera;  //Camera used to get player's viewing angle
    public Transform npcTarget;     //NPC target to track

    /// <summary>True while the compass is pointed at the suitcase.</summary>
    public bool IsGuidingToSuitcase => suitcaseTarget != null && npcTarget == suitcaseTarget;

    public RectTransform marker;    //Icon used for target on compass
    public Image targetIcon;        //Optional image used for the moving target marker
    public Sprite cecilIcon;        //Default NPC locator image captured at Awake
    public Sprite suitcaseIcon;     //Optional image shown while crate unboxing

    public float compassWidth = 500f;   //Width of compass in pixels

    public float maxAngle = 90f;
    private int displayedFeet = int.MinValue;
    private Transform previousNpcTarget; //Remember the NPC so the crate is only a guiding detour
    private Transform suitcaseTarget; //Temporary crate target while boat arrival unboxing
    public Animator NPCLocatorAnim; //Optional: UI.Animator for open/close
    [Header("Distance UI")]
    public TMPro.TextMeshProUGUI distanceLabel; //Shows distance to NPC in ft
    //3.28084 ft = 1 meter

    private CanvasGroup alertVisibility;
    private bool hiddenForAlert;
    private bool hiddenForActivity;
    private bool locatingRequested;
    private bool visibilityInitialized;
    private float alphaBeforeAlert;
    private bool interactionBeforeAlert;
    private bool raycastsBeforeAlert;

    // Unboxing should not draw the player's eyes to a floating marker.
    private static bool IsBlockedByBoatTutorial =>
        !TutorialDialogueManager.TutorialSkippedOrDone &&
        ((!TutorialDialogueManager.Instance || !TutorialDialogueManager.Instance.isTutorialComplete) &&
         (!LandTutorialManager.Instance || !LandTutorialManager.Instance.isLandTutorialActive) &&
         (!MainStoryManager.Instance || !MainStoryManager.Instance.IsPhaseAtLeast(MainStoryManager.StoryPhase.ArriveIsland)));

    private static bool IsBlockedByTutorial =>
        IsBlockedByBoatTutorial ||
        (LandTutorialManager.Instance != null &&
         LandTutorialManager.Instance.IsMorningLocatorSuppressed);

    /// <summary>
    /// The suitcase hides the compass only while it is visible and the unpack step is below 7; from
    /// step 7 onward the compass may show again.
    /// </summary>
    public static bool ShouldHideForSuitcase(bool visible, int unpackStep) =>
        visible && unpackStep < 7;

    // The compass is a pre-unpack guide, not a permanent map/status fixture.
    private static bool IsBlockedBySuitcase =>
        ShouldHideForSuitcase(
            lightingManager.Instance != null &&
            lightingManager.Instance.unPackSuitCase != null &&
            lightingManager.Instance.unPackSuitCase.activeInHierarchy,
            ToolSystem.Instance != null ? ToolSystem.Instance.suitcaseStep : 0
        );

    public void GuideToSuitcase(Transform target)
    {
        EndSuitcaseGuidance();
    }

    public void EndSuitcaseGuidance()
    {
        // With no crate target set there is nothing to restore, so repeat calls do nothing.
        if (suitcaseTarget == null) return;
        // Only hand the compass back to the remembered NPC if the crate is still the active
        // target, and close it so the NPC guidance needs a fresh request.
        if (npcTarget == suitcaseTarget)
        {
            npcTarget = previousNpcTarget;
            NPCLocatorHide();
        }
        suitcaseTarget = null;
        previousNpcTarget = null;
        RefreshTargetIcon();
    }


    private void RefreshTargetIcon()
    {
        // Falls back to the marker's own Image, so the icon swap works without assigning
        // targetIcon.
        if (targetIcon == null && marker != null)
            targetIcon = marker.GetComponent<Image>();
        if (targetIcon == null) return;

        // Capture the default icon only while not guiding to the suitcase, so the suitcase sprite
        // is never stored as the NPC icon.
        if (cecilIcon == null && !IsGuidingToSuitcase)
            cecilIcon = targetIcon.sprite;

        var desired = IsGuidingToSuitcase ? suitcaseIcon : cecilIcon;
        // Assign only when the sprite differs, since this runs every LateUpdate.
        if (desired != null && targetIcon.sprite != desired)
            targetIcon.sprite = desired;
    }


    /// <summary>
    /// The alert flag is one of several hide reasons; the locator shows only when none of them
    /// apply.
    /// </summary>
    public void SetHiddenForAlert(bool hidden)
    {
        hiddenForAlert = hidden;
        RefreshVisibility();
    }

    void LateUpdate()
    {
        RefreshTargetIcon();

        // Another surface may animate this shared canvas later, so enforce
        // absence while the first-island guidance is active.
        if (IsBlockedByTutorial)
            NPCLocatorHide();

        var pm = playerMovement.Instance;
        var toolSys = ToolSystem.Instance;
        var testingHand = TestingHand.Instance;
        var fishManager = FishingManager.Instance;
        var scheme = ActionMapManager.Instance ? ActionMapManager.Instance.actionMap1Name : "";

        // This runs after every controller, so it owns the final hide decision.
        hiddenForActivity = CardenPauseMenu.IsPaused
            || pm == null
            || !pm.CanMoveNow
            || !pm.CanLook
            || pm.isInWater
            || pm.isApproachingNPC
            || pm.EnableMovableWaterCan
            || pm.EnableMovableRock
            || (toolSys != null && toolSys.IsPerformingAction)
            || !(scheme == "DefaultMap" || scheme == "MoveMap" || scheme == "UseToolMap")
            || (SleepManager.Instance != null && SleepManager.Instance.isSleeping)
            || (systemManager.Instance != null && systemManager.Instance.IsAnyMenuOpen)
            || (HomeEditorManager.Instance != null && HomeEditorManager.Instance.isEditorOpen)
            || (defaultMapNav.Instance != null && defaultMapNav.Instance.isDeveloperOpen)
            || (testingHand != null && (testingHand.IsTransitioning || testingHand.CurrentState != TestingHand.HandState.Closed))
            || (fishManager != null
                && (fishManager.isHoldingCast || fishManager.bobberActive
                    || (fishManager.CurrentState != FishingManager.FishingState.Idle
                        && fishManager.CurrentState != FishingManager.FishingState.Equipped)));
        RefreshVisibility();
    }

    private void RefreshVisibility()
    {
        if (NPCLocatorAnim == null) return;

        // Trust only the component state. Start(), sleep, party, or level code
        // can restore the serialized Open bool without a matching input press.
        var hasTarget = npcTarget != null && npcTarget.gameObject.activeInHierarchy;
        // All four must hold: a request, an active target, the animator's Open bool and no
        // suppression.
        var hidden = !ShouldShowLocator(
            locatingRequested,
            hasTarget,
            NPCLocatorAnim.GetBool("Open"),
            hiddenForAlert || hiddenForActivity || IsBlockedByTutorial || IsBlockedBySuitcase);
        // Visibility is driven through a CanvasGroup, which is created on the animator object if
        // it is missing.
        if (alertVisibility == null)
        {
            alertVisibility = NPCLocatorAnim.GetComponent<CanvasGroup>();
            if (alertVisibility == null)
                alertVisibility = NPCLocatorAnim.gameObject.AddComponent<CanvasGroup>();
        }
        if (!visibilityInitialized)
        {
            // The authored state is captured once; a starting alpha of 0 is treated as 1 so
            // showing never restores an invisible panel.
            alphaBeforeAlert = alertVisibility.alpha > 0f ? alertVisibility.alpha : 1f;
            interactionBeforeAlert = alertVisibility.interactable;
            raycastsBeforeAlert = alertVisibility.blocksRaycasts;
            visibilityInitialized = true;
        }
        // Animator timing is intentionally irrelevant here.
        alertVisibility.alpha = hidden ? 0f : alphaBeforeAlert;
        // Hiding also turns off interaction and raycasts; showing restores only what was authored.
        alertVisibility.interactable = !hidden && interactionBeforeAlert;
        alertVisibility.blocksRaycasts = !hidden && raycastsBeforeAlert;
    }

    public static bool ShouldShowLocator(bool locating, bool hasTarget, bool animatorOpen, bool suppressed)
    {
        return locating && hasTarget && animatorOpen && !suppressed;
    }


    private void OnEnable()
    {
        // Sleep disables this root transaction-style. Rebinding on enable prevents
        // the restarted NPC root from being ignored by a stale singleton.
        if (Instance == null)
            Instance = this;
    }

    private void OnDestroy()
    {
        // Clear the singleton only if it still points here, so destroying a duplicate leaves the
        // live one in place.
        if (Instance == this)
            Instance = null;
    }


    private void Awake()
    {
        // A second compass destroys its own GameObject and keeps the first instance.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
        RefreshTargetIcon();
        // Always start closed at scene load.
        NPCLocatorHide();
    }

    private void Update()
    {
        // Update the arrow position and distance every frame.
        if (!locatingRequested || npcTarget == null || player == null || playerCamera == null || marker == null)
            return; // skip updates when the locating is closed

        // Compass only uses horizontal direction. Vertical offsets are allowed,
        // but ignored, so elevation/camera X does not create a false direction.
        Vector3 toTarget = npcTarget.position - player.position;
        // Flattening both vectors keeps height differences from moving the marker.
        toTarget.y = 0f;

        Vector3 cameraForward = playerCamera.forward;
        cameraForward.y = 0f;

        // maxAngle degrees in either direction uses the full compass travel.
        var clamped = Mathf.Clamp(Vector3.SignedAngle(cameraForward, toTarget, Vector3.up), -maxAngle, maxAngle);
        // Example: with maxAngle 90 and compassWidth 500, a target 45 degrees to the right gives
        // 45/90 * 250 = 125 px; anything beyond 90 degrees stays pinned at the edge.
        var markerPosition = clamped / maxAngle * (compassWidth * .5f);
        marker.anchoredPosition = new Vector2(markerPosition, marker.anchoredPosition.y);


        // Update the distance label
        var feet = Vector3.Distance(player.position, npcTarget.position);
        // The distance is in metres and is converted to feet, rounding up; under 0.5 m shows 0.
        // Example: 10 m * 3.28084 = 32.8 is shown as 33 ft.
        var feetInt = feet < 0.5f ? 0 : Mathf.CeilToInt(feet * 3.28084f);
        // The string is rebuilt only when the whole-foot value changes, so most frames allocate
        // nothing.
        if (distanceText == null || feetInt != displayedFeet)
        {
            displayedFeet = feetInt;
            distanceText = feetInt + " ft";
        }
        if (distanceLabel != null && distanceLabel.text != distanceText)
            distanceLabel.text = distanceText;
    }
    string distanceText;


    //Open locating
    public void NPCLocatorShow()
    {
        // A new run-start hide intentionally clears an old request, so entering
        // gameplay replays the same action-triggered welcome guidance.
        if (IsBlockedByTutorial)
        {
            // A blocked request still goes through the hide path, so any earlier request and the
            // Open bool are cleared.
            NPCLocatorHide();
            return;
        }
        locatingRequested = true;
        if (NPCLocatorAnim != null)
            NPCLocatorAnim.SetBool("Open", true);
        RefreshVisibility();
    }


    //Close locating
    public void NPCLocatorHide()
    {
        locatingRequested = false;
        if (NPCLocatorAnim != null)
            NPCLocatorAnim.SetBool("Open", false);
        RefreshVisibility();
    }

    /// <summary>
    /// Same rule as RefreshVisibility except the pause, alert and activity hide flags, which are
    /// not checked here.
    /// </summary>
    public bool IsOpen => locatingRequested && npcTarget != null &&
npcTarget.gameObject.activeInHierarchy && !IsBlockedByTutorial &&
!IsBlockedBySuitcase &&
NPCLocatorAnim != null && NPCLocatorAnim.GetBool("Open");
}
