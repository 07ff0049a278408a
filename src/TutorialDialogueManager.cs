using DG.Tweening;
using DG.Tweening.Core;
using Ink.Runtime;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

/// <summary>
/// Manages tutorial stages, HUD toggles, player teleportation, and item tracking.
/// </summary>
public class TutorialDialogueManager : MonoBehaviour
{
    public static TutorialDialogueManager Instance;
    public static bool TutorialSkippedOrDone;

    [Header("References")]
    [SerializeField] public Animator suitCaseAnimator;
    [SerializeField] public Animator suitCaseItemsAnimator;
    public GameObject exitUpperPoint, DefaultUpperPoint, cabinLock;
    [SerializeField] private NPCDialogueData CecilStoryLine;
    public GameObject tutorialCardHUD;
    public Transform NPCCecil;

    [SerializeField] private Transform shoreTeleportPoint;
    [SerializeField] private Transform baseCampTeleportPoint;
    [SerializeField] private Transform activityPointTeleportPoint;

    public enum TutorialStage
    {
        Boat,
        Land,
        Done
    }
    [SerializeField] private TutorialStage currentStage = TutorialStage.Boat;

    [Header("Suitcase")]
    public UnityEngine.UI.Slider suitcaseSlider;
    public int maxItems = 8;
    private int currentItems = 0;

    [Header("Hold Radial")]
    [SerializeField] private UnityEngine.UI.Image holdRadialFill;
    [SerializeField] private float campHoldTime = 4f;
    private float holdTimer = 0f;
    private bool isHolding = false;

    private bool isTransitioning = false;

    public GameObject skipTutorialHUD;

    //TUTORIAL VARIABLES

    public bool isAxeExplained = false;
    public bool isShovelExplained = false;
    public bool isPickAxeExplained = false;
    public bool isTutorialComplete = false;
    public bool isFoodExplained = false;
    public bool isFishingExplained = false;
    public bool isSeedExplained = false;
    public bool isCraftTableExplained = false;
    public bool isBBQExplained = false;
    public bool isNetExplained = false;
    public bool isCameraExplained = false;
    public bool isFieldExplained = false;
    public bool isUtilityExplained = false;
    public bool isMapExplained = false;
    public const string LearningKey = "Tutorial.Explanations.v1";
    public bool hasFullyUnpacked = false;
    public bool hasActivatedHand = false;

    private bool hasTriggeredLandTutorial = false;
    public const string HQStarterPackKey = "Story.Cecil.HQStarterPackGranted.v1";
    private bool fullTutorialSkipApplied;
    public const float SkipDockDelaySeconds = 3f;
    public NPCDialogueData CecilDialogueData => CecilStoryLine;
    /// <summary>
    /// True only before any resume phase was reached and while the stage is still Boat.
    /// </summary>
    public bool IsBoatTutorialActive =>
        !TutorialSkippedOrDone && currentStage == TutorialStage.Boat
        && TutorialResumeProgress.Phase == 0;

    public int LearnedMask
    {
        get
        {
            // Bit i of the mask is the i-th flag here; this order must match
            // RestoreLearningProgress, or saved lessons load into the wrong flags.
            bool[] values = { isAxeExplained, isShovelExplained, isPickAxeExplained, isFoodExplained, isFishingExplained,
                isSeedExplained, isCraftTableExplained, isBBQExplained, isNetExplained, isCameraExplained,
                isFieldExplained, isUtilityExplained, isMapExplained };
            int mask = 0;
            // Thirteen flags fill bits 0 to 12, so all learned gives 8191 and only axe and shovel
            // give 3.
            for (int i = 0; i < values.Length; i++) if (values[i]) mask |= 1 << i;
            return mask;
        }
    }

    public void RestoreLearningProgress()
    {
        // A missing key reads as 0, which leaves every lesson unlearned on a fresh save.
        int mask = CardenSave.GetInt(LearningKey, 0);
        isAxeExplained = (mask & (1 << 0)) != 0; isShovelExplained = (mask & (1 << 1)) != 0;
        isPickAxeExplained = (mask & (1 << 2)) != 0; isFoodExplained = (mask & (1 << 3)) != 0;
        isFishingExplained = (mask & (1 << 4)) != 0; isSeedExplained = (mask & (1 << 5)) != 0;
        isCraftTableExplained = (mask & (1 << 6)) != 0; isBBQExplained = (mask & (1 << 7)) != 0;
        isNetExplained = (mask & (1 << 8)) != 0; isCameraExplained = (mask & (1 << 9)) != 0;
        isFieldExplained = (mask & (1 << 10)) != 0; isUtilityExplained = (mask & (1 << 11)) != 0;
        isMapExplained = (mask & (1 << 12)) != 0;
    }

    public void SaveLearningProgress()
    {
        // Never clear lessons already learned in an earlier session.
        CardenSave.SetInt(LearningKey, LearnedMask | CardenSave.GetInt(LearningKey, 0));
        CardenSave.RequestCheckpoint();
    }
    private void OnEnable()
    {
        if (Instance == null)
        {
            Instance = this;
        }
    }

    private void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
    }

    private void Awake()
    {
        // A second manager destroys itself, so the first live instance keeps Instance.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
        TutorialBarrierProgress.Bind(cabinLock, "Tutorial.BarrierReleased.v1.CabinLock");

        if (skipTutorialHUD != null)
        {
            skipTutorialHUD.SetActive(false);
        }
        // Phase 2 means the tutorial was finished or skipped in a saved session, so skip state
        // survives a reload.
        TutorialSkippedOrDone = TutorialResumeProgress.Phase == 2;
        RestoreLearningProgress();
    }
    
    private void Start()
    {
        // Phase 1 resumes on land and phase 2 as done; both restore the HUD, tools and cabin lock
        // the boat section would otherwise grant.
        if (TutorialResumeProgress.Phase != 0)
        {
            currentStage = TutorialResumeProgress.Phase == 2
                ? TutorialStage.Done : TutorialStage.Land;
            isTutorialComplete = TutorialResumeProgress.Phase == 2;
            hasActivatedHand = true;
            hasFullyUnpacked = WidgetUnlockProgress.FullyUnpacked(CecilStoryLine);
            NPCBoatTest.Instance?.HideTutorialCheckpoints();
            TutorialBarrierProgress.Release(cabinLock, "Tutorial.BarrierReleased.v1.CabinLock");
            if (TutorialResumeProgress.Phase == 1)
                LandTutorialManager.Instance?.StartLandTutorial();
            if (ToolSystem.Instance != null) ToolSystem.Instance.canPickUpItems = true;
            if (HUDLogic.Instance != null)
            {
                HUDLogic.Instance.LeftHUD.SetActive(true);
                // The right HUD stays hidden until at least one widget has been unlocked.
                HUDLogic.Instance.RightHUD.SetActive(WidgetUnlockProgress.Mask(CecilStoryLine) != 0);
                HUDLogic.Instance.BottomHUD.SetActive(true);
                HUDLogic.Instance.ResetAllHUDAnimations();
            }
        }
        HomeEditorControlsHUD.StyleTutorialControls();
        // Items left equal maxItems minus the saved suitcase step, floored at 0; with 8 items and
        // step 3, the slider starts at 5.
        currentItems = Mathf.Max(0, maxItems - WidgetUnlockProgress.SuitcaseStep(CecilStoryLine));
        if (suitcaseSlider != null)
        {
            suitcaseSlider.maxValue = maxItems;
            suitcaseSlider.value = currentItems;
        }

    }
    private void Update()
    {
        // This runs before the hold check so a queued starter pack is still presented when no hold
        // is active.
        PresentHQStarterPack();
        // Hold duration
        if (!isHolding)
            return;

        // While a transition coroutine runs the timer freezes, so a completed hold cannot start a
        // second move mid-fade.
        if (isTransitioning)
        {
            return; // stop from TP back to base
        }

        holdTimer += Time.deltaTime;

        // Update radial fill
        if (holdRadialFill != null)
        {
            // With campHoldTime 4, a 1 second hold fills the radial to 0.25.
            holdRadialFill.fillAmount = Mathf.Clamp01(holdTimer / campHoldTime);
        }

        // Complete!
        if (holdTimer >= campHoldTime)
        {
            SkipFullTutorial();
        }
    }
    public void LoadStory(TextAsset inkJSON)
    {
        if (inkJSON == null)
        {
            return;
        }

        if (DialogueManager.Instance == null)
        {
            return;
        }

       DialogueManager.Instance.StartStory(inkJSON);
    }
    public void AddSpecificCard(int idNumber)
    {
        if (CardManager.Instance == null)
        {
            Debug.LogError("CardManager is NULL");
            return;
        }

        if (CardManager.Instance.cardIDs == null)
        {
            Debug.LogError("cardIDs is NULL");
            return;
        }

        foreach (var card in CardManager.Instance.cardIDs)
        {
            if (card == null)
            {
                Debug.LogWarning("Null card in cardIDs");
                continue;
            }

            if (card.idNumber == idNumber)
            {
                CardManager.Instance.UnlockCard(idNumber, 1);
                Debug.Log("Added card ID: " + idNumber);
                return;
            }
        }

        Debug.LogWarning("Card ID not found: " + idNumber);
    }

    /// <summary>
    /// Pending also while the pack is on screen as the required reward, not only while it waits in
    /// the queue.
    /// </summary>
    public static bool HQStarterPackPending => PurchasedCardPacks.FindReward(HQStarterPackKey) >= 0
        || BoatPurchasePack.IsRequiredRewardFocused;

    // Retry every frame until the cards and the hand are ready to present the pack.
    private void PresentHQStarterPack()
    {
        int reward = PurchasedCardPacks.FindReward(HQStarterPackKey);
        // Returns until a reward is queued, no pack is already focused, the game is unpaused and
        // the cards and hand exist; the next frame tries again.
        if (reward < 0 || BoatPurchasePack.IsFocused || CardenPauseMenu.IsPaused
            || CardManager.Instance == null || TestingHand.Instance == null) return;
        BoatPurchasePack.ForHand(gameObject).PresentRequiredReward(reward);
    }

    /// <summary>Queues Cecil's HQ starter pack once per save.</summary>
    public static bool QueueHQStarterPack()
    {
        // The save flag makes this a no-op after the first grant, so repeated calls never queue a
        // second pack.
        if (CardenSave.GetInt(HQStarterPackKey, 0) == 1) return false;
        var manager = CardManager.Instance;
        CardID firstCard = manager != null ? manager.GetCardById(46) : null;
        CardID secondCard = manager != null ? manager.GetCardById(16) : null;
        CardID thirdCard = manager != null ? manager.GetCardById(47) : null;
        // Throws instead of queuing a partial pack when any of the three cards is undefined.
        if (firstCard == null || secondCard == null || thirdCard == null)
            throw new System.InvalidOperationException("Cecil's HQ starter pack is missing its card definitions.");
        var cards = new Dictionary<CardID, long> { { firstCard, 1 }, { secondCard, 2 }, { thirdCard, 1 } };
        PurchasedCardPacks.Enqueue(cards, true, HQStarterPackKey);
        // The flag is written only after the enqueue succeeds, so a throw above leaves the pack
        // grantable later.
        CardenSave.SetInt(HQStarterPackKey, 1);
        CardenSave.RequestCheckpoint();
        return true;
    }

    public void RecieveStarterPack()
    {
        QueueHQStarterPack();
        PresentHQStarterPack();
    }

    public void SkippingTutorialPack()
    {
        // Each call unlocks one copy, so card 15 is added five times; a missing id only logs a
        // warning.
        for (int i = 0; i < 5; i++)
            AddSpecificCard(15);
        RecieveStarterPack();
    }
    public void SetTutorialStage(TutorialStage newStage)
    {
        // A stage change during a transition is dropped entirely, and currentStage is not updated.
        if (isTransitioning) return;

        TutorialStage previousStage = currentStage;
        currentStage = newStage;

        switch (currentStage)
        {
            case TutorialStage.Land:
                StartCoroutine(HandleLandTransition(previousStage));
                break;
            case TutorialStage.Done:
                StartCoroutine(HandleBaseCampTransition(true));
                isTutorialComplete = true;
                hasActivatedHand = true;
                break;
        }
    }

    private IEnumerator HandleLandTransition(TutorialStage previousStage)
    {
        isTransitioning = true;

        // Only the boat-to-shore move fades the view out and back; other entries into Land just
        // wait 0.5 seconds.
        if (previousStage == TutorialStage.Boat)
        {
            defaultMapNav.Instance.HUDEyesAnim.SetBool("EyesOpen", false);
            yield return new WaitForSeconds(0.7f);
            TeleportPlayerToShore();
        }

        yield return new WaitForSeconds(0.5f);

        if (previousStage == TutorialStage.Boat)
        {
            defaultMapNav.Instance.HUDEyesAnim.SetBool("EyesOpen", true);
            yield return new WaitForSeconds(0.5f);

            HUDLogic.Instance.BottomHUD.SetActive(true);
            HUDLogic.Instance.MoveBottomSideHUD(false);
        }

        // The first land message is sent once per session, however often the stage is set to Land.
        if (!hasTriggeredLandTutorial)
        {
            hasTriggeredLandTutorial = true;
            LandTutorialManager.Instance.NextLandTutorialMessage();
        }

        isTransitioning = false;
    }

    private IEnumerator HandleBaseCampTransition(bool grantStarterPack = true, bool skipDockConversation = false)
    {
        isTransitioning = true;

        // START HIDE ANIMATION
        defaultMapNav.Instance.HUDEyesAnim.SetBool("EyesOpen", false);

        yield return new WaitForSeconds(0.7f);

        HUDLogic.Instance.LeftMenu.SetActive(true);
        HUDLogic.Instance.MoveLeftSideHUD(false);

        // Cards are granted behind the closed eyes, before the player is moved.
        if (grantStarterPack)
            SkippingTutorialPack();
        TeleportPlayer(baseCampTeleportPoint, skipDockConversation);
        yield return new WaitForSeconds(0.5f);

        defaultMapNav.Instance.HUDEyesAnim.SetBool("EyesOpen", true);
        yield return new WaitForSeconds(0.5f);

        HUDLogic.Instance.BottomHUD.SetActive(true);
        HUDLogic.Instance.MoveBottomSideHUD(false);

        if (DialogueManager.Instance != null)
        {
            // Story progress 11 skips the dock conversation, 7 starts it.
            DialogueManager.Instance.npcStoryProgress[CecilStoryLine] = skipDockConversation ? 11 : 7;
        }

        if (NPCCecil != null)
        {
            var moveTowardTest = NPCCecil.GetComponent<NPCMoveTest>();
            var agent = NPCCecil.GetComponent<UnityEngine.AI.NavMeshAgent>();

            if (moveTowardTest != null && agent != null)
            {
                // Warp moves the agent on the NavMesh without a path, so Cecil appears at camp
                // instead of walking there.
                agent.Warp(moveTowardTest.PlayerCampPoint.position);   // just moves position
            }
        }

        isTransitioning = false;
    }


    public void TeleportPlayerToShore()
    {
        TeleportPlayer(shoreTeleportPoint);
        TutorialResumeProgress.ReachBeach();
    }

    public void TeleportPlayerToBaseCamp()
    {
        TeleportPlayer(baseCampTeleportPoint);
    }

    public void TeleportPlayerToActivity()
    {
        TeleportPlayer(activityPointTeleportPoint);
    }

    private void TeleportPlayer(Transform target, bool snapToTerrain = false)
    {
        if (target != null) TeleportPlayer(target.position, snapToTerrain);
    }

    private void TeleportPlayer(Vector3 destination, bool snapToTerrain = false)
    {
        if (playerMovement.Instance == null) return;

        Transform player = playerMovement.Instance.transform;
        // Detaching first keeps a moving parent, such as the boat, from carrying the player after
        // the move.
        if (player.parent != null) player.SetParent(null);

        CharacterController cc = player.GetComponent<CharacterController>();
        // Height of the capsule bottom relative to the pivot; a 2 m controller centred at 1 m
        // gives 0, so the feet sit on the ground.
        float feetOffset = cc != null
            ? player.TransformVector(cc.center).y - cc.height * Mathf.Abs(player.lossyScale.y) * 0.5f
            : 0f;
        float terrainY = float.NegativeInfinity;
        foreach (Terrain terrain in Terrain.activeTerrains)
        {
            Vector3 local = destination - terrain.transform.position;
            Vector3 size = terrain.terrainData.size;
            // Only terrains whose x/z bounds contain the destination are sampled; with none, the
            // height is left unchanged.
            if (local.x < 0f || local.z < 0f || local.x > size.x || local.z > size.z) continue;
            float y = terrain.SampleHeight(destination) + terrain.transform.position.y;
            terrainY = Mathf.Max(terrainY, y);
        }
        if (!float.IsNegativeInfinity(terrainY))
        {
            // The 0.3 m lift places the feet above the sampled ground.
            float terrainDestinationY = terrainY - feetOffset + 0.3f;
            // Prefer staying at safe terrain height, but never step into a
            // dock, jetty, or other taller authored surface at the chosen x/z.
            destination.y = snapToTerrain ? terrainDestinationY : Mathf.Max(destination.y, terrainDestinationY);
        }

        bool wasEnabled = cc != null && cc.enabled;
        // CharacterController overrides direct position writes while enabled, so it is turned off
        // for the move and restored only if it was on.
        if (wasEnabled) cc.enabled = false;
        player.position = destination;
        if (wasEnabled) cc.enabled = true;
    }

    public void OnHoldTutorial(InputAction.CallbackContext context)
    {
        // Any callback from this action cancels the hold and hides the prompt; it never starts a
        // hold.
        isHolding = false;
        holdTimer = 0f;
        if (skipTutorialHUD != null)
        {
            skipTutorialHUD.SetActive(false);
        }
    }

    private void ResetHold()
    {
        isHolding = false;
        holdTimer = 0f;

        if (holdRadialFill != null)
        {
            holdRadialFill.fillAmount = 0f;
            holdRadialFill.gameObject.SetActive(false);
        }

        HideSkipHUD();
    }

    private void ShowSkipHUDPop()
    {
        if (skipTutorialHUD == null) return;

        skipTutorialHUD.SetActive(true);

        Transform hudTransform = skipTutorialHUD.transform;

        // Killing tweens on the transform first stops a running hide from finishing and
        // deactivating the HUD after it pops up.
        DOTween.Kill(hudTransform);

        hudTransform.localScale = Vector3.zero;

        hudTransform
            .DOScale(Vector3.one, 0.25f)
            .SetEase(Ease.OutBack)
            .SetLink(skipTutorialHUD);

    }

    private void HideSkipHUD()
    {
        if (skipTutorialHUD == null) return;

        Transform hudTransform = skipTutorialHUD.transform;

        DOTween.Kill(hudTransform);

        hudTransform
            .DOScale(Vector3.zero, 0.15f)
            .SetEase(Ease.InBack)
            .SetLink(skipTutorialHUD)
            .OnComplete(() => skipTutorialHUD.SetActive(false));
    }
   
    public void SkipFullTutorial()
    {
        // The flag makes the skip run once, even though Update keeps calling it while the hold
        // stays complete.
        if (fullTutorialSkipApplied) return;
        // Once the HQ terminal is unlocked or HQ is at level 2 or more, the skip is refused so it
        // cannot rewind HQ progress.
        if (CardenSave.GetInt("Story.Cecil.HQTerminalUnlocked", 0) != 0
            || CardenSave.GetInt("Upgrades.HQ.Level", 0) >= 2)
        {
            Debug.LogWarning("Skip to the first HQ meeting is unavailable after that introduction is completed. Existing HQ progress was preserved.");
            return;
        }
        // Every check happens before any state changes, so a refusal leaves the save untouched.
        if (NPCCecil == null || NPCCecil.GetComponent<NPCMoveTest>() == null
            || !TryGetHQSkipPositions(out Vector3 cecilArrival, out Vector3 playerArrival)
            || CecilStoryLine == null || CecilStoryLine.NPCInkStoryJson == null)
        {
            Debug.LogError("Tutorial skip needs Cecil, the HQ terminal, a safe HQ arrival and the HQ introduction story.");
            return;
        }

        // Marked applied and completed before the coroutines stop, so a later failure cannot
        // trigger a second skip.
        fullTutorialSkipApplied = true;
        TutorialResumeProgress.Complete();
        StopAllCoroutines();
        isTransitioning = false;
        ResetHold();
        DialogueManager.Instance?.HideDialogue();
        ToolSystem.Instance?.OnClose();
        TutorialSkippedOrDone = true;
        currentStage = TutorialStage.Done;

        isTutorialComplete = hasFullyUnpacked = hasActivatedHand = true;
        isAxeExplained = isShovelExplained = isPickAxeExplained = isFoodExplained = true;
        isFishingExplained = isSeedExplained = isCraftTableExplained = isBBQExplained = true;
        isNetExplained = isCameraExplained = isFieldExplained = isUtilityExplained = true;
        isMapExplained = true;
        SaveLearningProgress();
        hasTriggeredLandTutorial = true;
        currentItems = 0;
        if (suitcaseSlider != null) suitcaseSlider.value = 0;
        if (skipTutorialHUD != null) skipTutorialHUD.SetActive(false);
        if (tutorialCardHUD != null) tutorialCardHUD.SetActive(false);
        TutorialBarrierProgress.Release(cabinLock, "Tutorial.BarrierReleased.v1.CabinLock");
        NotificationManager.Instance?.tutorialMenuAnim?.SetBool("Open", false);

        // Preserve the ids used by existing widget pickups and resume scripts.
        ToolSystem tools = ToolSystem.Instance;
        // Step 8 is recorded in the save while the live tool system gets 9; both values must stay
        // as they are.
        WidgetUnlockProgress.RecordSuitcaseStep(8, CecilStoryLine);
        if (tools != null)
        {
            tools.suitcaseStep = 9;
            tools.WidgetIcon1?.SetActive(true);
            tools.WidgetIcon2?.SetActive(true);
            tools.WidgetIcon3?.SetActive(true);
        }
        if (suitCaseAnimator != null) suitCaseAnimator.gameObject.SetActive(false);

        if (DialogueManager.Instance != null)
            TutorialBarrierProgress.Release(DialogueManager.Instance.playerBaseCampBlocker, "Tutorial.BarrierReleased.v1.CampBoundary");
        // Quantities are raised to at least these minimums, so cards already owned are never
        // reduced or doubled.
        EnsureStarterCard(46, 1);
        EnsureStarterCard(16, 2);
        EnsureStarterCard(47, 1);
        EnsureStarterCard(15, 5);
        EnsureStarterCard(89, 1);
        StartCoroutine(FinishFullTutorialSkip());
    }

    public static bool TryGetHQSkipPositions(out Vector3 cecil, out Vector3 player)
    {
        player = default;
        // Resolve placement together from the authored HQ meeting point.
        if (!DialogueManager.TryGetHQMeetingPosition(out cecil)) return false;

        var terminal = UnityEngine.Object.FindAnyObjectByType<HQUpgradeTerminal>(FindObjectsInactive.Include);
        if (terminal == null) return false;
        // The player is placed 3 m from Cecil on the flat side facing away from the terminal.
        Vector3 toward = Vector3.ProjectOnPlane(cecil - terminal.transform.position, Vector3.up);
        Vector3 awayFromTerminal = toward.normalized;
        // When Cecil and the terminal share an x/z position, the direction falls back to world
        // forward.
        if (awayFromTerminal.sqrMagnitude < 0.1f) awayFromTerminal = Vector3.forward;

        var tutorialCecil = UnityEngine.Object.FindAnyObjectByType<NPCMoveTest>(FindObjectsInactive.Include);
        var agent = tutorialCecil?.GetComponent<UnityEngine.AI.NavMeshAgent>();
        var filter = new UnityEngine.AI.NavMeshQueryFilter
        {
            agentTypeID = agent != null ? agent.agentTypeID : 0,
            areaMask = agent != null ? agent.areaMask : UnityEngine.AI.NavMesh.AllAreas
        };
        // The arrival must lie within 1.5 m of NavMesh for Cecil's agent type and areas.
        if (!UnityEngine.AI.NavMesh.SamplePosition(
            cecil + awayFromTerminal * 3f, out UnityEngine.AI.NavMeshHit hit, 1.5f, filter))
            return false;

        player = hit.position;
        // Rejects an arrival closer than 2 m to Cecil, so the two never overlap.
        return Vector3.Distance(player, cecil) >= 2f;
    }

    private void EnsureStarterCard(int id, int minimum)
    {
        CardManager manager = CardManager.Instance;
        if (manager == null) return;
        CardID card = manager.GetCardById(id);
        if (card == null) return;
        card.isLocked = false;
        if (card.quantity < minimum) manager.AddQuantityToCard(card, minimum - card.quantity);
    }

    private IEnumerator FinishFullTutorialSkip()
    {
        isTransitioning = true;
        if (NPCCecil != null) NPCCecil.gameObject.SetActive(true);
        if (playerMovement.Instance != null) playerMovement.Instance.CanMove = false;
        defaultMapNav.Instance?.HUDEyesAnim?.SetBool("EyesOpen", false);
        // Realtime wait keeps the 3 second blackout running even when timeScale is zero.
        yield return new WaitForSecondsRealtime(SkipDockDelaySeconds);

        var cecil = NPCCecil != null ? NPCCecil.GetComponent<NPCMoveTest>() : null;
        // Positions are resolved again after the wait; on failure the view and movement are
        // restored but the skip stays applied.
        if (cecil == null || !TryGetHQSkipPositions(out Vector3 meeting, out Vector3 playerArrival)
            || !cecil.PlaceAtMeetingPoint(meeting))
        {
            Debug.LogError("Tutorial skip could not place Cecil and the player at the HQ meeting.");
            isTransitioning = false;
            defaultMapNav.Instance?.HUDEyesAnim?.SetBool("EyesOpen", true);
            if (playerMovement.Instance != null) playerMovement.Instance.CanMove = true;
            yield break;
        }

        TeleportPlayer(playerArrival, true);
        WalkieTalkieManager.PrepareSkippedHQInvitation();
        DialogueManager.Instance?.RestoreHQMeetingProgress();
        // Cecil is placed a second time after the meeting progress is restored.
        cecil.PlaceAtMeetingPoint(meeting);
        cecil.transform.rotation = Quaternion.LookRotation(Vector3.ProjectOnPlane(playerArrival - meeting, Vector3.up));
        playerMovement.Instance?.FaceWorldPoint(meeting + Vector3.up * 1.6f);

        if (CecilStoryLine != null)
        {
            CecilStoryLine.hasMetPlayer = true;
            CecilStoryLine.currentKnot = "MainHQ";
            // Progress 4 with knot MainHQ makes talking to Cecil start the HQ introduction.
            if (DialogueManager.Instance != null) DialogueManager.Instance.npcStoryProgress[CecilStoryLine] = 4;
        }

        LandTutorialManager.Instance?.StartLandTutorial();
        HUDLogic hud = HUDLogic.Instance;
        if (hud != null)
        {
            hud.LeftHUD.SetActive(true);
            hud.RightHUD.SetActive(true);
            hud.BottomHUD.SetActive(true);
            hud.ResetAllHUDAnimations();
            hud.currentWidgetHUD = HUDLogic.WidgetHUDState.Default;
            hud.widgetBarUpdate();
        }
        defaultMapNav.Instance?.HUDEyesAnim?.SetBool("EyesOpen", true);
        ActionMapManager.Instance?.EnableDefaultMap();
        CardenSave.Save();
        isTransitioning = false;

        if (playerMovement.Instance != null)
            playerMovement.Instance.CanMove = playerMovement.Instance.CanLook = true;
        Debug.Log("SKIP_HQ_MEETING_READY — interact with Cecil to begin the HQ introduction. Dock construction was not started.");
    }
    public void SkipTutorialInstant()
    {
        // Completion is saved before the transition check, so a skip pressed mid-transition still
        // counts on the next load.
        TutorialResumeProgress.Complete();
        if (isTransitioning) return;

        TutorialSkippedOrDone = true;

        ResetHold();

        if (NotificationManager.Instance != null)
            NotificationManager.Instance.tutorialMenuAnim.SetBool("Open", false);

        if (ToolSystem.Instance != null)
            ToolSystem.Instance.OnClose();
        SetTutorialStage(TutorialStage.Done);
    }

    public void DecreaseSuitcaseSlider()
    {
        if (suitcaseSlider == null) return;

        currentItems--;

        // Clamped so extra removals never push the slider below empty.
        currentItems = Mathf.Max(currentItems, 0);

        suitcaseSlider.value = currentItems;
    }

}
