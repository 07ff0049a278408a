/*
 * Coordinates the player's full-screen views (the polaroid camera, the map, the field guide book
 * and the inventory hand) from one singleton component. Each opener passes a shared gate, then
 * snapshots the current HUD widget and action map before switching, and the matching closer
 * restores that snapshot. Update and LateUpdate recompute the map animator and the hidden state of
 * several HUD pieces every frame, based on which views are open. The hide helpers save each
 * piece's alpha or enabled state and act only when that state changes. OnDisable puts every piece
 * back.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.Rendering.Universal;
using DG.Tweening;
using UnityEngine.UI;

public class systemManager : MonoBehaviour
{
    //ToolSets
    public ToolSystem ToolSystemScript;
    public CardHandsLogic CardHandsLogicScript;
    public ActionMapManager ActionMapManagerScript;
    public FieldGuideNav FieldGuideNavScript;
    public playerMovement PlayerMovementScript;

    public CardHandsAnimationLogic CardHandsAnimationLogicScript;
    public PhotographyLogic PhotographyLogicScript;
    public HUDLogic HUDLogicScript;
    public CardManager CardManagerScript;
    public HelpOverLayLogic HelpOverLayLogicScript;
    
    public Volume postProcessVolume;
    /// <summary>
    /// Fetched from the post-process profile in Start and stays null without a volume or override;
    /// UpdateMapAnimation turns it off while the map is fully open.
    /// </summary>
    private MotionBlur motionBlur;

    //// Polaroid references
    [SerializeField] GameObject defaultCam;
    [SerializeField] public GameObject cameraHUDFrame;
    [SerializeField] public Animator polaroidAnimator;
    [SerializeField] public Animator polaroidPrintAnimator;

    //map objects
    [SerializeField] public Animator MapAnimator;
    /// <summary>
    /// Written every frame in UpdateMapAnimation from mapNavigationActive.
    /// </summary>
    readonly OptionalAnimatorBool routeCompassParameter = new OptionalAnimatorBool("routeCompass");
    /// <summary>
    /// Read through IsRadarActive, which decides whether UpdateRadarHUD moves the bottom HUD.
    /// </summary>
    readonly OptionalAnimatorBool radarParameter = new OptionalAnimatorBool("radar");
    /// <summary>
    /// Holds the alpha each control-hint group had before the map hid it. It is filled on hide,
    /// then written back and cleared on show.
    /// </summary>
    readonly Dictionary<CanvasGroup, float> mapControlHintAlphas = new Dictionary<CanvasGroup, float>();
    public bool IsRadarActive => radarParameter.Get(MapAnimator);

    /// <summary>
    /// The position is only the starting point passed to TentGroundPlacement.TryFindPlacement; the
    /// tent spawns at the position found there, with this object's rotation.
    /// </summary>
    public GameObject spawnPoint; //this is where the tent will be placed
    /// <summary>
    /// Also used as the anchor for finding the root HUD canvas when looking up the bottom
    /// indicator, control hints and aiming dot; if it is null those lookups find nothing.
    /// </summary>
    public RectTransform heldCardMenu;

    private bool isAnimating = false;


    //SINGLETON
    public static systemManager Instance { get; private set; }
    /// <summary>
    /// False whenever no TutorialDialogueManager exists.
    /// </summary>
    public static bool IsInventoryUnlocked =>
        TutorialDialogueManager.Instance != null && TutorialDialogueManager.Instance.hasActivatedHand;

    [Header("Menus")]
    public bool isCameraOpen = false;
    public bool mapOpen = false;
    /// <summary>
    /// Set from outside through SetMapNavigationActive; it keeps the map animator open and the held
    /// card hidden even while mapOpen is false.
    /// </summary>
    bool mapNavigationActive;
    CanvasGroup navigationHeldCardGroup;
    /// <summary>
    /// The last hidden state applied by SetNavigationHeldCardHidden, compared so that repeated
    /// per-frame calls do nothing.
    /// </summary>
    bool navigationHidesHeldCard;
    CanvasVisibilityGate navigationHeldCardVisibility;
    /// <summary>
    /// The HUD widget and action-map choice recorded when a view opens, written back when it
    /// closes.
    /// </summary>
    HUDLogic.WidgetHUDState navigationPreviousHUD;
    bool navigationPreviousSecondaryMap;
    /// <summary>
    /// While true, further suspends are ignored. This way the first snapshot (the state before any
    /// view) survives a nested open, such as viewPhotoGallery opening the guide.
    /// </summary>
    bool navigationHasHeldContext;

    /// <summary>
    /// Every clause must hold. Because AnyMenuOpen is included, no view can open while another is
    /// open. Missing editor, sleep, tool, movement or hand singletons count as not blocking, but a
    /// missing TutorialDialogueManager blocks.
    /// </summary>
    public bool CanOpenNavigationView =>
        CardStorageBox.Active == null &&
        !CardenPauseMenu.IsPaused &&
        !CardenPauseMenu.IsConversationBlockingMenu &&
        !BoatPurchasePack.IsFocused &&
        !AnyMenuOpen() &&
        !IsFieldGuideVisible &&
        TutorialDialogueManager.Instance != null &&
        TutorialDialogueManager.Instance.hasFullyUnpacked &&
        (HomeEditorManager.Instance == null || !HomeEditorManager.Instance.isEditorOpen) &&
        (SleepManager.Instance == null || !SleepManager.Instance.isSleeping) &&
        (ToolSystem.Instance == null || !ToolSystem.Instance.IsPerformingAction) &&
        (playerMovement.Instance == null || (playerMovement.Instance.CanMove && playerMovement.Instance.CanLook)) &&
        (TestingHand.Instance == null || !TestingHand.Instance.IsTransitioning);

    /// <summary>
    /// Records the state only once per open/close pair. navigationPreviousSecondaryMap is true when
    /// actionMap1Name reads "DefaultMap"; the restore path then calls EnableSecondaryToolMap.
    /// </summary>
    void SuspendNavigationHeldContext()
    {
        if (navigationHasHeldContext)
        {
            return;
        }
        navigationHasHeldContext = true;
        navigationPreviousHUD = HUDLogicScript.currentWidgetHUD;
        navigationPreviousSecondaryMap = ActionMapManagerScript.actionMap1Name == "DefaultMap";
        SetNavigationHeldCardHidden(true);
    }

    void RestoreNavigationHeldContext()
    {
        if (!navigationHasHeldContext)
        {
            return;
        }
        // The flag is cleared first, so a second restore call returns at once.
        navigationHasHeldContext = false;
        if (navigationPreviousSecondaryMap)
        {
            ActionMapManagerScript.EnableSecondaryToolMap();
        }
        else
        {
            ActionMapManagerScript.EnableDefaultMap();
        }
        HUDLogicScript.currentWidgetHUD = navigationPreviousHUD;
        HUDLogicScript.widgetBarUpdate();
        // Visibility is recomputed from all views instead of simply shown, so the held card stays
        // hidden if map navigation, the camera or a still-closing guide needs it hidden.
        SetNavigationHeldCardHidden(mapOpen || mapNavigationActive || isCameraOpen || IsFieldGuideVisible);
    }

    /// <summary>
    /// Applies the new state at once instead of waiting for the next Update.
    /// </summary>
    public void SetMapNavigationActive(bool active)
    {
        mapNavigationActive = active;
        UpdateMapAnimation();
    }

    /// <summary>
    /// Acts only on a change of state. If hiding is requested while heldCardMenu is null, it
    /// returns before recording the state, so TestingHand is not told and the next call tries
    /// again.
    /// </summary>
    void SetNavigationHeldCardHidden(bool hidden, bool animate = true)
    {
        if (hidden == navigationHidesHeldCard)
        {
            return;
        }

        if (hidden)
        {
            if (heldCardMenu == null)
            {
                return;
            }
            // A CanvasGroup is added when missing so the visibility gate has a group to act on.
            navigationHeldCardGroup = heldCardMenu.GetComponent<CanvasGroup>();
            if (navigationHeldCardGroup == null)
            {
                navigationHeldCardGroup = heldCardMenu.gameObject.AddComponent<CanvasGroup>();
            }
            navigationHeldCardVisibility = CanvasVisibilityGate.For(navigationHeldCardGroup);
            // With animate false the last argument is 0, which OnDisable uses when it restores.
            navigationHeldCardVisibility.SetHidden(this, true, animate ? 0.25f : 0f);
        }
        else if (navigationHeldCardGroup != null)
        {
            navigationHeldCardVisibility?.SetHidden(this, false, animate ? 0.25f : 0f);
        }

        navigationHidesHeldCard = hidden;
        // TestingHand is told of every applied change, for both hiding and showing.
        if (TestingHand.Instance != null)
        {
            TestingHand.Instance.SetMapHeldCardHidden(hidden);
        }
    }
    /// <summary>
    /// Looked up lazily, only the first time it must be hidden.
    /// </summary>
    Image mapBottomIndicator;
    bool mapHidesBottomIndicator;
    /// <summary>
    /// The indicator's enabled state just before hiding, written back on show.
    /// </summary>
    bool bottomIndicatorWasEnabled;
    bool controlsOverlapBottomIndicator;
    /// <summary>
    /// Two separate reasons for hiding; the applied state is their OR.
    /// </summary>
    bool contextHidesBottomIndicator;
    bool mapHidesControlHints;

    /// <summary>
    /// Re-evaluates using the last context reason stored by SetMapBottomIndicatorHidden.
    /// </summary>
    public void SetControlsOverlapBottomIndicator(bool overlapping)
    {
        controlsOverlapBottomIndicator = overlapping;
        SetMapBottomIndicatorHidden(contextHidesBottomIndicator);
    }

    /// <summary>
    /// Stores the caller's reason and ORs in the overlap flag. Example: hidden=false with
    /// controlsOverlapBottomIndicator=true still hides the indicator.
    /// </summary>
    void SetMapBottomIndicatorHidden(bool hidden)
    {
        contextHidesBottomIndicator = hidden;
        hidden |= controlsOverlapBottomIndicator;
        if (hidden == mapHidesBottomIndicator)
        {
            return;
        }
        // The lookup runs only when hiding. If the image is not found, mapHidesBottomIndicator
        // stays unchanged, so a later call retries.
        if (mapBottomIndicator == null && hidden)
        {
            Canvas hudCanvas = heldCardMenu != null ? heldCardMenu.GetComponentInParent<Canvas>() : null;
            Transform indicator = hudCanvas != null
                ? hudCanvas.rootCanvas.transform.Find("UtilityHandHUD/Bottom/Image")
                : null;
            if (indicator != null)
            {
                mapBottomIndicator = indicator.GetComponent<Image>();
            }
        }
        if (mapBottomIndicator == null)
        {
            return;
        }
        if (hidden)
        {
            // The early return means this captures the enabled state only on a shown-to-hidden
            // change, never on repeat hides.
            bottomIndicatorWasEnabled = mapBottomIndicator.enabled;
            mapBottomIndicator.enabled = false;
        }
        else
        {
            mapBottomIndicator.enabled = bottomIndicatorWasEnabled;
        }
        mapHidesBottomIndicator = hidden;
    }

    /// <summary>
    /// Called every frame through UpdateMapAnimation; the flag check limits the work to open and
    /// close changes. If no canvas is found, the flag is not set and the next frame retries.
    /// </summary>
    void SetMapControlHintsHidden(bool hidden)
    {
        if (hidden == mapHidesControlHints)
        {
            return;
        }

        if (hidden)
        {
            Canvas hudCanvas = heldCardMenu != null ? heldCardMenu.GetComponentInParent<Canvas>() : null;
            if (hudCanvas == null)
            {
                return;
            }

            string[] hintRoots = { "Default Control HUDS" };
            foreach (string rootName in hintRoots)
            {
                Transform hintRoot = hudCanvas.rootCanvas.transform.Find(rootName);
                if (hintRoot == null)
                {
                    continue;
                }
                CanvasGroup group = hintRoot.GetComponent<CanvasGroup>();
                if (group == null)
                {
                    group = hintRoot.gameObject.AddComponent<CanvasGroup>();
                }
                // Stores the group's alpha before zeroing it so the show path can write it back.
                mapControlHintAlphas[group] = group.alpha;
                group.alpha = 0f;
            }
        }
        else
        {
            foreach (KeyValuePair<CanvasGroup, float> hint in mapControlHintAlphas)
            {
                // Unity's null check skips groups destroyed while hidden.
                if (hint.Key != null)
                {
                    hint.Key.alpha = hint.Value;
                }
            }
            mapControlHintAlphas.Clear();
        }

        mapHidesControlHints = hidden;
    }

    /// <summary>
    /// Puts every HUD piece back. The overlap flag is cleared first so the indicator call can
    /// really re-enable it, and the held card is shown without animation.
    /// </summary>
    void OnDisable()
    {
        SetFieldGuideAimingDotHidden(false);
        SetMapControlHintsHidden(false);
        controlsOverlapBottomIndicator = false;
        SetMapBottomIndicatorHidden(false);
        SetNavigationHeldCardHidden(false, false);
    }
    //field guide book 
    [SerializeField] public bool isUtilityHandOpen;
    
    [SerializeField] private bool fieldBookOpen;
    public bool IsFieldGuideOpen => fieldBookOpen;
    /// <summary>
    /// Also true while the close coroutine runs, because the book is still on screen during its
    /// closing animation.
    /// </summary>
    public bool IsFieldGuideVisible => fieldBookOpen || fieldGuideCloseCoroutine != null;
    CanvasGroup fieldGuideAimingDotGroup;
    bool fieldGuideHidesAimingDot;
    /// <summary>
    /// Saved alpha of the aiming dot, written back when the guide is fully gone.
    /// </summary>
    float fieldGuideAimingDotAlpha;
    public InputActionReference fieldGuideActionHomeBinding;
    public InputActionReference fieldGuideActionCloseBinding;
    public InputActionReference fieldGuideActionForwardBinding;
    public InputActionReference fieldGuideActionBackwardBinding;
    public InputActionReference fieldGuideActionSelectBinding;
    public TextMeshProUGUI fieldGuideTabActionHomeText;
    public TextMeshProUGUI fieldGuideTabActionCloseText;
    public TextMeshProUGUI fieldGuideTabActionForwardText;
    public TextMeshProUGUI fieldGuideTabActionBackwardText;
    public TextMeshProUGUI fieldGuideTabActionSelectText;
    /// <summary>
    /// Set when opening the guide hid the NPC locator, so closing the guide shows it again.
    /// </summary>
    bool reopenNPCLocatorAfterFieldGuide;
    Coroutine fieldGuideCloseCoroutine;
    /// <summary>
    /// Set on close when the guide was on page index 9; the next open then starts in the editor
    /// section.
    /// </summary>
    bool reopenEditorGuidePage;

    /// <summary>
    /// The dot is looked up only when it must hide. Alpha is captured only on the first hide, so
    /// the per-frame hides from LateUpdate don't overwrite the saved value with 0.
    /// </summary>
    void SetFieldGuideAimingDotHidden(bool hidden)
    {
        if (fieldGuideAimingDotGroup == null)
        {
            if (!hidden)
            {
                return;
            }
            Canvas hudCanvas = heldCardMenu != null ? heldCardMenu.GetComponentInParent<Canvas>() : null;
            Transform dot = hudCanvas != null ? hudCanvas.rootCanvas.transform.Find("Cursor point HUD") : null;
            if (dot == null)
            {
                return;
            }
            fieldGuideAimingDotGroup = dot.GetComponent<CanvasGroup>();
            if (fieldGuideAimingDotGroup == null)
            {
                fieldGuideAimingDotGroup = dot.gameObject.AddComponent<CanvasGroup>();
            }
        }

        if (hidden)
        {
            if (!fieldGuideHidesAimingDot)
            {
                fieldGuideAimingDotAlpha = fieldGuideAimingDotGroup.alpha;
            }
            fieldGuideAimingDotGroup.alpha = 0f;
        }
        else if (fieldGuideHidesAimingDot)
        {
            fieldGuideAimingDotGroup.alpha = fieldGuideAimingDotAlpha;
        }

        fieldGuideHidesAimingDot = hidden;
    }

    void LateUpdate()
    {
        // Enforced every frame, so the dot stays hidden for the whole time the guide is visible,
        // including its close animation, and comes back after.
        SetFieldGuideAimingDotHidden(IsFieldGuideVisible);
    }

    public enum MapState
    {
        Closed,
        Opening,
        Open,
        Closing
    }

    /// <summary>
    /// Opens or closes the camera.
    /// </summary>
    public void SetCameraState(bool isOpen)
    {
        // Block any attempt to OPEN the camera while the editor holds it closed
        if (isOpen && HomeEditorManager.Instance != null && HomeEditorManager.Instance.isEditorOpen)
            return;

        // The flag is set even if PhotographyLogicScript is null; only the session calls are
        // skipped.
        isCameraOpen = isOpen;
        if (PhotographyLogicScript != null)
        {
            if (isOpen)
            {
                PhotographyLogicScript.BeginCameraSession();
                PhotographyLogicScript.PrepareCameraHUD();
            }
            else
            {
                PhotographyLogicScript.CancelCameraSession();
            }
        }
    }

    /// <summary>
    /// Acts as a toggle: a press while the camera is open closes it. All references are checked
    /// before SuspendNavigationHeldContext, so a refused open leaves no snapshot.
    /// </summary>
    public void OnCameraOpen()
    {
        if (CardenPauseMenu.IsConversationBlockingMenu || ToolSystem.IsCraftingInteraction)
            return;

        if (BoatPurchasePack.IsFocused)
        {
            return;
        }

        if (isCameraOpen)
        {
            QuitCamera();
            return;
        }

        if (!CanOpenNavigationView ||
            PhotographyLogicScript == null ||
            !PhotographyLogicScript.isActiveAndEnabled ||
            cameraHUDFrame == null ||
            ToolSystemScript == null ||
            ToolSystemScript.polaroidCamera == null ||
            polaroidAnimator == null)
        {
            return;
        }

        // The snapshot is taken before the camera changes the HUD, so it records the state before
        // the camera.
        SuspendNavigationHeldContext();
        SetCameraState(true);
        if (SurfaceLockedSpawnPoint.Instance != null)
        {
            SurfaceLockedSpawnPoint.Instance.groundLockEnabled = true;
        }

        // SetCameraState can leave the flag false while the home editor is open, so the flag is
        // read again here instead of assumed.
        if (isCameraOpen)
        {
            ToolSystemScript.polaroidCamera.SetActive(true);
            ActionMapManagerScript.UseCameraMapActive();

            // Restarts the delayed frame reveal so only one is ever pending.
            if (cameraFrameCoroutine != null) StopCoroutine(cameraFrameCoroutine);
            cameraFrameCoroutine = StartCoroutine(cameraFrameEnable());

            HUDLogicScript.DisableWidgets();
            HUDLogicScript.MoveRightSideHUD(true);
            HUDLogicScript.MoveLeftSideHUD(true);
            HUDLogicScript.MoveBottomSideHUD(true);
            polaroidAnimator.SetInteger("CameraOpen", 1);
            soundManager.Instance.PlayRandom("OpenCamera");
            HelpOverLayLogicScript.HideAllGroups();
            HelpOverLayLogicScript.isShowingCamera = true;
        }
        else
        {
            QuitCamera();
            polaroidAnimator.SetInteger("CameraOpen", 0);
            soundManager.Instance.PlayRandom("CloseCamera");
            HelpOverLayLogicScript.isShowingCamera = false;
        }
        HUDLogicScript.widgetBarUpdate();
    }
    
    /// <summary>
    /// Reacts only to the started phase, so one press closes once.
    /// </summary>
    public void OnQuitCameraInput(InputAction.CallbackContext context)
    {
        if (context.started)
        {
            QuitCamera();
        }
    }

    /// <summary>
    /// May be called while already closed. wasOpen then skips the back-input consume, the close
    /// sound and the context restore, but the UI teardown still runs.
    /// </summary>
    public void QuitCamera()
    {
        bool wasOpen = isCameraOpen;
        if (wasOpen)
        {
            DemoKeyboardInput.ConsumeBackThisFrame();
        }
        SetCameraState(false);
        if (wasOpen && soundManager.Instance != null)
        {
            soundManager.Instance.PlayRandom("CloseCamera");
        }
        if (ToolSystemScript != null && ToolSystemScript.polaroidCamera != null)
            ToolSystemScript.polaroidCamera.SetActive(false);

        ActionMapManagerScript.EnableDefaultMap();
        // The frame is hidden at once and its pending reveal coroutine stopped, so it cannot turn
        // the frame back on after closing.
        cameraHUDFrame.SetActive(false);

        if (cameraFrameCoroutine != null)
        {
            StopCoroutine(cameraFrameCoroutine);
            cameraFrameCoroutine = null;
        }
        HideHUD();

        if (SurfaceLockedSpawnPoint.Instance != null)
        {
            SurfaceLockedSpawnPoint.Instance.groundLockEnabled = false;
        }
        if(HelpOverLayLogicScript != null)
        {
            HelpOverLayLogicScript.isShowingCamera = false;
        }
        if(polaroidAnimator != null)
        polaroidAnimator.SetInteger("CameraOpen", 0);
        HUDLogicScript.MoveRightSideHUD(false);
        HUDLogicScript.MoveLeftSideHUD(false);
        HUDLogicScript.MoveBottomSideHUD(false);
        if (wasOpen)
        {
            // Restored after the side HUDs move back, and only if this call actually closed the
            // camera.
            RestoreNavigationHeldContext();
        }
        Debug.Log("gagGAGA");
    }

    /// <summary>
    /// After the delay, destroys the object and also its parent when the object is that parent's
    /// only child; a null object (already destroyed) is ignored.
    /// </summary>
    IEnumerator DestroyAfterDelay(GameObject cameraObject, float delay)
    {
        yield return new WaitForSeconds(delay);

        if (cameraObject != null)
        {
            // Destroy the parent if the camera is its only child
            if (cameraObject.transform.parent != null && cameraObject.transform.parent.childCount == 1)
            {
                Destroy(cameraObject.transform.parent.gameObject);
            }

            // Destroy the camera object
            Destroy(cameraObject);
        }
    }

    /// <summary>
    /// Closing is allowed in any state that passes the first checks; opening is also refused while
    /// the camera, the map or the inventory hand is open.
    /// </summary>
    public void ToggleFieldGuide()
    {
        if (CardenPauseMenu.IsConversationBlockingMenu || ToolSystem.IsCraftingInteraction)
            return;

        if (BoatPurchasePack.IsFocused)
        {
            return;
        }

        if (fieldBookOpen)
        {
            CloseFieldGuide();
            return;
        }

        if (isCameraOpen || mapOpen)
            return;

        // Prevent opening while utility hand inventory is open
        if (TestingHand.Instance != null && TestingHand.Instance.CurrentState == TestingHand.HandState.InventoryOpen)
            return;

        if (fieldBookOpen)
        {
            CloseFieldGuide();
            Debug.Log("CLOSE CLOSE");
            return;
        }
        else
        {
            OpenFieldGuide();
            Debug.Log("OPEN OPEN");
            return;
        }
    }


    /// <summary>
    /// Checks placement first so no coroutine starts when there is nowhere to put the camp. The
    /// coroutine checks again after its wait.
    /// </summary>
    public void DelayedSpawnNight()
    {
        if (!TryFindNightCampPlacement(out _))
        {
            return;
        }

        StartCoroutine(SpawnNightCampDelay());
    }

    /// <summary>
    /// False when spawnPoint or FieldGuideNavScript is missing. Otherwise both the tent placement
    /// search and the player's own position must pass; with no player, the terrain check is
    /// skipped.
    /// </summary>
    bool TryFindNightCampPlacement(out Vector3 position)
    {
        position = default;
        if (spawnPoint == null)
        {
            return false;
        }

        playerMovement mover = playerMovement.Instance;
        Transform player = mover != null ? mover.transform : null;
        return FieldGuideNavScript != null &&
               TentGroundPlacement.TryFindPlacement(FieldGuideNavScript.campingObj, spawnPoint.transform.position,
                   spawnPoint.transform.rotation, out position, player) &&
               (mover == null || TentGroundPlacement.CanPlaceOnTerrain(mover.transform.position, player));
    }

    IEnumerator SpawnNightCampDelay()
    {
        // After the 1 s wait the player may have moved, so placement is searched again and the
        // spawn is dropped if it now fails.
        yield return new WaitForSeconds(1f);

        if (!TryFindNightCampPlacement(out Vector3 campPosition))
        {
            yield break;
        }

        // Spawns a poof effect and the camp at the found position with spawnPoint's rotation. It
        // records the camp and adds TentGroundPlacement if the prefab lacks it.
        Instantiate(FieldGuideNavScript.poofObj, campPosition, spawnPoint.transform.rotation);
        CardenSfx.PlayPlacementPoof(campPosition);
        GameObject camp = Instantiate(FieldGuideNavScript.campingObj, campPosition, spawnPoint.transform.rotation);
        TentSuitcasePosition.Record(camp);
        if (camp.GetComponent<TentGroundPlacement>() == null)
        {
            camp.AddComponent<TentGroundPlacement>();
        }
    }

    /// <summary>
    /// A looser gate than CanOpenNavigationView, used by viewPhotoGallery; OpenFieldGuide still
    /// applies the full gate afterwards.
    /// </summary>
    bool CanOpenFieldGuide()
    {
        return !ToolSystem.IsCraftingInteraction &&
               (HomeEditorManager.Instance == null || !HomeEditorManager.Instance.isEditorOpen) &&
               TutorialDialogueManager.Instance != null &&
               TutorialDialogueManager.Instance.hasFullyUnpacked &&
               !CardenPauseMenu.IsConversationBlockingMenu;
    }

    /// <summary>
    /// On first use the tutorial flag is set and saved before the tutorial starts, and
    /// pendingAction re-runs this method. That re-run skips the branch because the flag is now
    /// true. The tutorial dereference relies on CanOpenNavigationView having required a non-null
    /// instance.
    /// </summary>
    void OpenFieldGuide()
    {
        if (!CanOpenNavigationView)
        {
            return;
        }

        TutorialDialogueManager tutorial = TutorialDialogueManager.Instance;
        cardActionsLogic card = cardActionsLogic.Instance;
        if (!tutorial.isFieldExplained && card != null && card.tutorialFieldGuideInk != null &&
            DialogueManager.Instance != null)
        {
            tutorial.isFieldExplained = true;
            tutorial.SaveLearningProgress();
            DialogueManager.Instance.pendingAction = OpenFieldGuide;
            card.StartFirstUseTutorial(card.tutorialFieldGuideInk);
            return;
        }

        // Reopening during the close animation stops that coroutine, so it cannot deactivate the
        // view afterwards.
        if (fieldGuideCloseCoroutine != null)
        {
            StopCoroutine(fieldGuideCloseCoroutine);
            fieldGuideCloseCoroutine = null;
        }
        // The view is activated before ResetFieldGuideState and before fieldBookOpen is set, so
        // the reset works on an active hierarchy.
        SuspendNavigationHeldContext();
        SetFieldGuideViewActive(true);
        FieldGuideNavScript.ResetFieldGuideState();
        fieldBookOpen = true;
        SetFieldGuideAimingDotHidden(true);
        if (card != null && card.cursorHUDPoint != null)
        {
            card.cursorHUDPoint.SetActive(false);
        }
        soundManager.Instance?.RefreshGuideMusicPause();
        reopenNPCLocatorAfterFieldGuide = false;
        if (NPCCompassBar.Instance != null && NPCCompassBar.Instance.IsOpen)
        {
            reopenNPCLocatorAfterFieldGuide = true;
            NPCCompassBar.Instance.NPCLocatorHide();
        }
        FieldGuideNavScript.fieldGuideAnimator.SetInteger("FieldGuidePage", 1);
        // Returns to the editor places page when the last close happened there.
        if (reopenEditorGuidePage)
        {
            FieldGuideNavScript.OpenEditorPlaces();
        }
        FieldGuideNavScript.spreadBook?.BeginOpeningAt(reopenEditorGuidePage
            ? GuidebookSection.Editor
            : GuidebookSection.Contents);
        CardenUiSfx.OpenBook();
        ActionMapManagerScript.FieldGuideMapActive();
        HUDLogicScript.ShowMainHUD();
        HelpOverLayLogicScript.HideAllGroups();
        HelpOverLayLogicScript.isShowingFieldGuide = true;

        // update text to match new page

        callBindingUpdates();
        FieldGuideNavScript.HighlightCurrentItem();

        Debug.Log("Field Guide Opened");
    }

    /// <summary>
    /// reopenEditorGuidePage is read before anything resets the page. fieldBookOpen drops at once,
    /// but the view stays active until CloseFieldGuideSequence ends.
    /// </summary>
    void CloseFieldGuide()
    {
        reopenEditorGuidePage = FieldGuideNavScript != null && FieldGuideNavScript.currentPage == 9;
        DemoKeyboardInput.ConsumeBackThisFrame();
        CardenUiSfx.CloseBook();
        if (photoGalleryCoroutine != null)
        {
            StopCoroutine(photoGalleryCoroutine);
            photoGalleryCoroutine = null;
        }
        fieldBookOpen = false;
        soundManager.Instance?.RefreshGuideMusicPause();
        ActionMapManagerScript.EnableDefaultMap();
        PlayerMovementScript.CanMove = true;
        HUDLogicScript.HideMainHUD();
        HelpOverLayLogicScript.isShowingFieldGuide = false;
        HelpOverLayLogicScript.isShowingFieldGuidePhotoDisplay = false;
        HelpOverLayLogicScript.isShowingFieldGuideCardDisplay = false;
        FieldGuideNavScript.spreadBook?.BeginClosing();
        ControlBindingSettings.Cancel();
        fieldGuideCloseCoroutine = StartCoroutine(CloseFieldGuideSequence());
        // fieldGuideCloseCoroutine is already set, so IsFieldGuideVisible is still true here and
        // the held card stays hidden. UpdateMapAnimation shows it once the coroutine clears.
        RestoreNavigationHeldContext();
        if (reopenNPCLocatorAfterFieldGuide && NPCCompassBar.Instance != null)
        {
            NPCCompassBar.Instance.NPCLocatorShow();
        }

        Debug.Log("Field Guide Closed");
    }
    /// <summary>
    /// Waits in real time, so a zero timeScale does not stall the close. It uses the spread book's
    /// cover time when one exists, else the animator's duration. Teardown is skipped if the book
    /// was reopened meanwhile.
    /// </summary>
    IEnumerator CloseFieldGuideSequence()
    {
        FieldGuideNavScript.fieldGuideAnimator.SetInteger("FieldGuidePage", 0);
        if (FieldGuideNavScript.spreadBook == null)
        {
            FieldGuideNavScript.fieldGuideAnimator.Play("CloseBook", 0, 0f);
        }
        yield return new WaitForSecondsRealtime(FieldGuideNavScript.spreadBook != null
            ? FieldGuideNavScript.spreadBook.CoverDuration
            : FieldGuideNavScript.animationDuration);
        fieldGuideCloseCoroutine = null;
        if (!fieldBookOpen)
        {
            FieldGuideNavScript.ResetFieldGuideState();
            SetFieldGuideViewActive(false);
            SetFieldGuideAimingDotHidden(false);
        }
    }

    /// <summary>
    /// Expects the hierarchy FieldGuideNav → canvas → view. It adds FieldGuideAspectFit to the
    /// canvas once, then toggles only the view object.
    /// </summary>
    void SetFieldGuideViewActive(bool active)
    {
        if (FieldGuideNavScript == null)
        {
            return;
        }

        // The holder stays active; only the view above its canvas is toggled.
        Transform viewCanvas = FieldGuideNavScript.transform.parent;
        if (viewCanvas != null && viewCanvas.GetComponent<FieldGuideAspectFit>() == null)
        {
            viewCanvas.gameObject.AddComponent<FieldGuideAspectFit>();
        }
        Transform view = viewCanvas != null ? viewCanvas.parent : null;
        if (view != null)
        {
            view.gameObject.SetActive(active);
        }
    }
    //photo stuff 
    public GameObject enablePolaroidSS;
    Coroutine showHUDCoroutine;   // debounce coroutine
    /// <summary>
    /// Delayed reveal of the camera HUD frame after opening; non-null while pending.
    /// </summary>
    Coroutine cameraFrameCoroutine;

    /// <summary>
    /// Delayed gallery open started by viewPhotoGallery and stopped when the guide closes.
    /// </summary>
    Coroutine photoGalleryCoroutine;

    /// <summary>
    /// The camera is quit first because AnyMenuOpen would otherwise make OpenFieldGuide refuse. If
    /// the guide still fails to open, the delayed coroutine finds fieldBookOpen false and does
    /// nothing.
    /// </summary>
    public void viewPhotoGallery()
    {
        if (!CanOpenFieldGuide())
        {
            return;
        }

        if (isCameraOpen)
        {
            QuitCamera();
        }
        if (!fieldBookOpen)
        {
            OpenFieldGuide();
        }

        if (photoGalleryCoroutine != null)
        {
            StopCoroutine(photoGalleryCoroutine);
        }
        photoGalleryCoroutine = StartCoroutine(DelayFieldBookGallery());
    }

    IEnumerator DelayFieldBookGallery()
    {
        // Waits in scaled time, giving the book time to open before the gallery page is shown.
        yield return new WaitForSeconds(0.5f);
        photoGalleryCoroutine = null;
        if (!fieldBookOpen)
        {
            yield break;
        }
        FieldGuideNavScript.galleryOpenLogic();
    }



    /// <summary>
    /// Precedence: an open editor ignores input; an active storage box toggles its own hand;
    /// conversations and crafting ignore input; a focused boat pack is dismissed. Only then does
    /// the inventory hand toggle. Storage box and boat pack consume every phase but act only on
    /// performed.
    /// </summary>
    public void OnToggle(InputAction.CallbackContext context)
    {
        if (HomeEditorManager.Instance != null && HomeEditorManager.Instance.isEditorOpen)
            return;

        if (CardStorageBox.Active != null)
        {
            if (context.performed)
            {
                CardStorageBox.Active.ToggleHand();
            }
            return;
        }

        if (CardenPauseMenu.IsConversationBlockingMenu || ToolSystem.IsCraftingInteraction)
            return;

        if (BoatPurchasePack.IsFocused)
        {
            if (context.performed)
            {
                BoatPurchasePack.DismissUnopened();
            }
            return;
        }
        if (!context.performed) return;

        if (TestingHand.Instance == null) return;

        // DENY if system is locked
        if (!IsInventoryUnlocked) return;

        if (TestingHand.Instance.IsTransitioning) return;

        // Any state other than Closed, including InventoryOpen, takes the close path below.
        bool handClosed = TestingHand.Instance.CurrentState == TestingHand.HandState.Closed;

        // --------- OPEN INVENTORY ---------
        if (handClosed)
        {
            // The hand label is set only when the scene has a home editor instance.
            if (HomeEditorManager.Instance != null)
                HomeEditorManager.Instance.InventoryHandLabel.text = HomeEditorManager.Instance.isEditorOpen
                    ? "EDITOR HAND" : "INVENTORY";
            // Opens the hand, labels it and switches input to the utility hand map before hiding
            // the held card.
            CardManager.Instance.OpenMasterInventoryHand();
            TestingHand.Instance.ShowInventoryLabel();
            TestingHand.Instance.SetHandState(TestingHand.HandState.InventoryOpen);

            // Action map → Inventory
            ActionMapManager.Instance.UtilityHandMapActive();

            // Hide held card
            TestingHand.Instance.HideHeldCard(heldCardMenu);
            return;
        }

        // When spawnHand equals 16, closing goes through cardActionsLogic.CallExitCard instead of
        // closing the hand directly.
        if (CardManager.Instance != null && CardManager.Instance.spawnHand == 16)
        {
            cardActionsLogic.Instance?.CallExitCard();
        }
        else
        {
            TestingHand.Instance.CloseUtilityHandFinal();
            TestingHand.Instance.ShowHeldCard(heldCardMenu);
        }
    }


    /// <summary>
    /// Only resets the animator page parameter; no other guide state changes.
    /// </summary>
    public void ResetFieldGuideBook()
    {

        FieldGuideNavScript.fieldGuideAnimator.SetInteger("FieldGuidePage", 1);
        Debug.Log("Field guide reset!");
    }

    void Start()
    {
        if (heldCardMenu == null)
        {
            Debug.LogWarning("HeldCardMenu is not assigned in the SystemManager.");
        }
        // TryGet leaves motionBlur null when the profile has no MotionBlur override.
        if (postProcessVolume != null)
        {
            postProcessVolume.profile.TryGet<MotionBlur>(out motionBlur);
        }


        if (heldCardMenu == null)
        {
            Debug.LogWarning("HeldCardMenu is not assigned in the SystemManager.");
        }

    }

    // Update is called once per frame
    void Update()
    {
        // Runs every frame, so navigation, dialogue, sleep and movement changes reach the map
        // animator and HUD pieces without explicit calls.
        UpdateMapAnimation();
        if (mapOpen)
            UpdateRadarHUD();
    }




    /// <summary>
    /// Acts as a toggle. The gate applies only to opening, so the map can always close. The
    /// snapshot is taken before mapOpen flips.
    /// </summary>
    public void OnMapOpen()
    {
        if (CardenPauseMenu.IsConversationBlockingMenu || ToolSystem.IsCraftingInteraction)
            return;

        if (BoatPurchasePack.IsFocused)
        {
            return;
        }

        if (!mapOpen && !CanOpenNavigationView)
        {
            return;
        }
        if (!mapOpen)
        {
            SuspendNavigationHeldContext();
        }
        mapOpen = !mapOpen;

        if (mapOpen)
        {
            MapAnimator.SetBool("Open", true);

            // Applied at once so the HUD pieces and animator change in the same frame as the
            // input.
            UpdateMapAnimation();

            Debug.Log("Opened Map");

            // Falls back to a scene search when the singleton is not yet set.
            ActionMapManager m = ActionMapManager.Instance != null ? ActionMapManager.Instance : FindAnyObjectByType<ActionMapManager>();
            if (m != null)
            {
                m.UseMapMapActive();
            }
        }
        else
        {
            DemoKeyboardInput.ConsumeBackThisFrame();
            UpdateMapAnimation();
            
            ActionMapManager m = ActionMapManager.Instance != null ? ActionMapManager.Instance : FindAnyObjectByType<ActionMapManager>();
            if (m != null)
            {
                m.EnableDefaultMap();
            }
            RestoreNavigationHeldContext();

            Debug.Log("Closed Map");
        }
    }

    // Keep isMoving updating while the map is open
    private void UpdateMapAnimation()
    {
        SetMapControlHintsHidden(mapOpen);

        // Either dialogue system being active counts.
        bool dialogueIsActive =
            (DialogueManager.Instance != null && DialogueManager.Instance.IsDialogueActive) ||
            (DialogManager.Instance != null && DialogManager.Instance.dialogueIsPlaying);

        // Counts as active unless the skip-or-done flag is set; a missing manager counts as
        // active.
        bool isTutorialActive =
            !TutorialDialogueManager.TutorialSkippedOrDone &&
            (TutorialDialogueManager.Instance == null ||
             !TutorialDialogueManager.Instance.isTutorialComplete);

        bool isSleeping = SleepManager.Instance != null && SleepManager.Instance.isSleeping;

        // The bottom indicator is hidden for any of these reasons; the controls-overlap reason is
        // ORed in inside the helper.
        SetMapBottomIndicatorHidden(mapOpen || dialogueIsActive || isTutorialActive || isSleeping);
        SetNavigationHeldCardHidden(mapOpen || mapNavigationActive || isCameraOpen || IsFieldGuideVisible);

        if (motionBlur != null) motionBlur.active = !mapOpen;

        if (MapAnimator == null) return;

        routeCompassParameter.Set(MapAnimator, mapNavigationActive);
        // Map navigation alone keeps the animator's Open state on, showing the route compass view.
        MapAnimator.SetBool("Open", mapOpen || mapNavigationActive);

        bool shouldPlayMoving = MapUsesWalkingPose(
            mapOpen,
            mapNavigationActive,
            PlayerMovementScript != null && PlayerMovementScript.isMoving);

        MapAnimator.SetBool("isMoving", shouldPlayMoving);
    }

    /// <summary>
    /// Example: navigating but not fully open gives true whatever walking is. Fully open and
    /// walking gives true. Fully open and standing gives false, as does neither open nor
    /// navigating.
    /// </summary>
    public static bool MapUsesWalkingPose(bool fullyOpen, bool navigating, bool walking = false)
    {
        return (navigating && !fullyOpen) || (fullyOpen && walking);
    }

    /// <summary>
    /// Hides the frame while the camera is closed, the player moves or a shot is in progress;
    /// otherwise it starts a single delayed reveal.
    /// </summary>
    void HandleHUDVisibility(bool isCurrentlyMoving)
    {
        if (!isCameraOpen)
        {
            HideHUD();
            return;
        }

        // hide while moving OR while the shutter animation is playing
        if (isCurrentlyMoving || PhotographyLogicScript.IsBusy)
        {
            HideHUD();
            return;
        }

        // start show coroutine if not already running
        if (showHUDCoroutine == null)
            showHUDCoroutine = StartCoroutine(ShowHUDAfterDelay(0.01f));
    }

    /// <summary>
    /// Also stops a pending reveal so it cannot turn the frame back on.
    /// </summary>
    void HideHUD()
    {
        cameraHUDFrame.SetActive(false);
        if (showHUDCoroutine != null)
        {
            StopCoroutine(showHUDCoroutine);
            showHUDCoroutine = null;
        }
    }

    IEnumerator ShowHUDAfterDelay(float delay)
    {
        yield return new WaitForSeconds(delay);      
        showHUDCoroutine = null;
        // Conditions are checked again after the delay, since the camera may have closed or
        // started a shot.
        if (!isCameraOpen || PhotographyLogicScript.IsBusy)
        {
            yield break;
        }
        cameraHUDFrame.SetActive(true);
    }
    //reseting animation 

    IEnumerator ResetAnimatingFlag()
    {
        // Wait for a short duration before allowing the state to toggle again
        float delay = 0.5f;  // You can adjust the delay based on your preference
        yield return new WaitForSeconds(delay);
        isAnimating = false;  // Allow toggling again
    }

    IEnumerator cameraFrameEnable()
    {
        // Scaled-time delay after opening. QuitCamera stops it, and the checks after it catch a
        // close or shot that happens during the wait.
        yield return new WaitForSeconds(0.8f);
        cameraFrameCoroutine = null;
        if (!isCameraOpen || PhotographyLogicScript.IsBusy)
        {
            yield break;
        }
        PhotographyLogicScript.PrepareCameraHUD();
        cameraHUDFrame.SetActive(true);
    }
   


    public void callBindingUpdates()
    {
        // A null reference gives a null string; that label is then skipped and keeps its current
        // text.
        string bindingHome = fieldGuideActionHomeBinding?.action.GetBindingDisplayString();
        string bindingClose = fieldGuideActionCloseBinding?.action.GetBindingDisplayString();
        string bindingForward = fieldGuideActionForwardBinding?.action.GetBindingDisplayString();
        string bindingBackward = fieldGuideActionBackwardBinding?.action.GetBindingDisplayString();
        string bindingSelect = fieldGuideActionSelectBinding?.action.GetBindingDisplayString();

        if (fieldGuideTabActionHomeText != null && bindingHome != null)
        {
            fieldGuideTabActionHomeText.text = bindingHome;
        }

        if (fieldGuideTabActionCloseText != null && bindingClose != null)
        {
            fieldGuideTabActionCloseText.text = bindingClose;
        }

        if (fieldGuideTabActionForwardText != null && bindingForward != null)
        {
            fieldGuideTabActionForwardText.text = bindingForward;
        }

        if (fieldGuideTabActionBackwardText != null && bindingBackward != null)
        {
            fieldGuideTabActionBackwardText.text = bindingBackward;
        }

        if (fieldGuideTabActionSelectText != null && bindingSelect != null)
        {
            fieldGuideTabActionSelectText.text = bindingSelect;
        }
    }
    void OnEnable()
    {
        // Claims the slot only when it is empty, such as after the previous instance was
        // destroyed.
        if (Instance == null) Instance = this;
    }

    void Awake()
    {
        // Awake runs before OnEnable, so the first manager claims Instance here and later
        // duplicates switch themselves off.
        if (Instance != null && Instance != this)
        {
            // Duplicate system manager (e.g. during additive scene transitions).
            // Disable this copy so only one instance drives the menus.
            enabled = false;
            return;
        }
        Instance = this;
    }

    void OnDestroy()
    {
        // Clears the slot only if this manager owns it, so a disabled duplicate's destruction
        // leaves the live instance in place.
        if (Instance == this)
            Instance = null;
    }

    public bool IsAnyMenuOpen => AnyMenuOpen();

    bool AnyMenuOpen()
    {
        // The inventory hand counts as open only in its InventoryOpen state.
        return BoatPurchasePack.IsFocused || isCameraOpen || mapOpen || fieldBookOpen ||
               (TestingHand.Instance != null && TestingHand.Instance.CurrentState == TestingHand.HandState.InventoryOpen);
    }

    void UpdateRadarHUD()
    {
        if (!mapOpen) return;
        bool isActive = IsRadarActive;

        // With radar active, walking calls MoveBottomSideHUD(false) and standing calls it with
        // true, once per frame.
        if (!isActive) return;
        
        if (PlayerMovementScript.isMoving)
        {
            HUDLogicScript.MoveBottomSideHUD(false);
        }
        else
        {
            HUDLogicScript.MoveBottomSideHUD(true);
        }
    }
}
