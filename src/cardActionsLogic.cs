/*
 * Turns the card the player uses into a game action, and keeps the equipped card, the held-card
 * display and the station placement preview in step. Input reaches cardCallingOrganizer or
 * ConfirmStationPlacement. CallCardByID then screens the card for hand visibility, quantity, lock,
 * portable-station arming and construction material, and a switch on idNumber picks a handler that
 * equips a tool, eats food, adds an ingredient or material, pays into an upgrade terminal, swaps
 * the card group or spawns an editor placement. Tool handlers go through CallBasicTool: ToolSystem
 * switches first, then SetActiveCard updates ActiveCard, the held-card layout, the pop tween and
 * the HUD. EndActiveCardContext and callHandCard lead back to the Hand tool. Station spawns wait
 * one frame behind per-station in-progress flags, broken tools go through tear coroutines guarded
 * by replacingBrokenTool, and LateUpdate and Update refresh the preview, the cursor dot and the
 * "Moving" animator bools each frame.
 */
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;


/// <summary>
/// Most public entry points take no card argument. They read
/// TestingHand.Instance.CurrentSelectedCard when called, so the hand's selection must already point
/// at the right card before they run.
/// </summary>
public class cardActionsLogic : MonoBehaviour
{
    /// <summary>
    /// Running scale-pop sequence for the held card. StopCardSwitchPop kills it and puts the target
    /// back at cardSwitchRestScale, so a new pop never starts from a half-scaled card.
    /// </summary>
    Sequence cardSwitchPop;
    /// <summary>
    /// Cached ancestor of targetImage named "Forward Card". It is found once on the first pop, and
    /// cardSwitchRestScale is captured at that same moment.
    /// </summary>
    Transform cardSwitchPopTarget;
    Vector3 cardSwitchRestScale;
    public CardManager CardManagerScript;
    public CardHandsAnimationLogic CardHandsAnimationLogicScript;
    public CardHandsLogic CardHandsLogicScript;
    public CardUpgradeLogic CardUpgradeLogicScript;
    public systemManager systemManagerScript;
    public ToolSystem ToolSystemScript;
    public ActionMapManager ActionMapManagerScript;
    public NotificationManager NotificationManagerScript;
    public HungerMeter HungerMeterScript;
    public HUDLogic HUDLogicScript;
    public playerMovement playerMovementScript;
    public Transform HoldPointNonInteraction;
    public CardID CardID;
    public CardID currentSelectedCard;
    /// <summary>
    /// Both wrappers drive an animator bool named "Moving". One writes to SlingShotAnimator and the
    /// other to FishingRodAnimator, and Update sets them from player movement and the current tool.
    /// </summary>
    readonly OptionalAnimatorBool slingMoving = new OptionalAnimatorBool("Moving");
    readonly OptionalAnimatorBool fishingMoving = new OptionalAnimatorBool("Moving");
    /// <summary>
    /// Ghost shown in LateUpdate only while a portable station card is armed. SetActiveCard and
    /// OnDisable hide it, and OnDestroy disposes it.
    /// </summary>
    readonly StationPlacementPreview stationPreview = new StationPlacementPreview();
    /// <summary>
    /// Set to HandCardID in Awake.
    /// </summary>
    public CardID cardData;
    /// <summary>
    /// Ink stories passed to StartFirstUseTutorial the first time a card type is used. In this
    /// class only the axe, pickaxe, shovel, fishing rod, net, BBQ, craft table and seed assets are
    /// read.
    /// </summary>
    public TextAsset tutorialAxeInk;
    public TextAsset tutorialPickAxeInk;
    public TextAsset tutorialShovelInk;
    public TextAsset tutorialFishingRodlInk;
    public TextAsset tutorialNetInk;
    public TextAsset tutorialBBQInk;
    public TextAsset tutorialCraftTableInk;
    public TextAsset tutorialSeedInk;
    public TextAsset tutorialFoodInk;
    public TextAsset tutorialFoliageInk;
    public TextAsset tutorialCameraInk;
    public TextAsset tutorialFieldGuideInk;
    public TextAsset tutorialRadioInk;
    public TextAsset tutorialMapInk;
    public TextAsset tutorialUtilityInk;

    /// <summary>
    /// Singleton reference. Awake claims it or disables a duplicate, OnEnable re-claims it when it
    /// is empty, and OnDestroy clears it only if it still points here.
    /// </summary>
    public static cardActionsLogic Instance { get; private set; }
    // Placement
    public int placementCard;
    // BBQ Instance
    GameObject activeBBQInstance;
    /// <summary>
    /// True from a successful BBQ tap until SpawnBBQNextFrame finishes. It blocks repeat taps,
    /// hides the cursor dot and the preview, and makes ConfirmStationPlacement refuse input.
    /// </summary>
    bool bbqSpawnInProgress;
    // Craft Table Instance
    GameObject activeCraftTableInstance;
    /// <summary>
    /// Same role as bbqSpawnInProgress, for the craft table spawn.
    /// </summary>
    bool craftTableSpawnInProgress;
    /// <summary>
    /// Prefab for the craft table. The placement test, the preview and SpawnCraftTableNextFrame all
    /// use it.
    /// </summary>
    public GameObject craftingTable;
    public Transform PlayerSpawnPoint;
    //Farm Logic
    public GameObject fishIngredientPrefab;
    /// <summary>
    /// The kabob and steak prefabs are passed to a BBQ CookingManager by callKabobCard and
    /// callSteakCard.
    /// </summary>
    public GameObject kabobIngredientPrefab;
    public GameObject steakIngredientPrefab;

    /// <summary>
    /// Front image of the held card. ApplyHeldCardLayout resizes and re-sprites it, and
    /// PlayCardSwitchPop searches its parents for the pop target.
    /// </summary>
    public Image targetImage;
    public Image targetImageBack;
    public RectTransform heldCardMenu;
    public GameObject Player;
    public GameObject newToolPrefab;
    public GameObject foodFX;
    public Transform SpawnPoint;
    public GameObject FishingRod;
    public GameObject FishingRodSpawn;
    public GameObject SlingShot;
    public GameObject SlingShotSpawn;
    public Animator SlingShotAnimator;
    public Animator FishingRodAnimator;
    public TextMeshProUGUI HeldCardName;
    public TextMeshProUGUI HeldCardQuantity;
    public CardID rockCardID;
    public CardID HandCardID;
    public bool slingShotCanFire;
    public GameObject fishingRodInstance;
    public GameObject slingShotInstance;
    public float launchVelocity;

    /// <summary>
    /// Seconds EatCooldownRoutine waits before isEating clears, so with 0.5 a second food tap
    /// within half a second is refused.
    /// </summary>
    public float eatCooldown = 0.5f;
    /// <summary>
    /// Set by edibleFoodCardDefaults and cleared by EatCooldownRoutine or OnDisable. While true,
    /// every food handler returns without eating.
    /// </summary>
    bool isEating = false;

    public GameObject quantityHeldCardBubble;
    public TextMeshProUGUI heldCardQuantityLabel;
    public TextMeshProUGUI heldCardNameLabel;

    public GameObject HeldBobberCardAnimLayer;
    /// <summary>
    /// Card whose tool is equipped. It changes only through SetActiveCard, which ignores null, so
    /// it keeps its last card until another is set.
    /// </summary>
    public CardID ActiveCard { get; private set; }
    public Sprite fishingReel;
    public GameObject cursorHUDPoint;
    public GameObject HelpSignButtons;
    public GameObject tentPrefab;
    /// <summary>
    /// The one live tent. SpawnTentNextFrame destroys it before a new tent is made, and the
    /// placement test receives it as the previous instance.
    /// </summary>
    GameObject activeTentInstance;
    /// <summary>
    /// Guards the tent's one-frame spawn delay in the same way as the BBQ flag.
    /// </summary>
    bool tentSpawnInProgress;
    /// <summary>
    /// Portable station card waiting for a second use to spawn. It is cleared when SetActiveCard
    /// equips any other card, or in OnDisable.
    /// </summary>
    CardID armedStationCard;
    /// <summary>
    /// Time.frameCount when the station was armed. ConfirmStationPlacement refuses input on that
    /// same frame, so the press that armed cannot also place.
    /// </summary>
    int stationArmedFrame;
    /// <summary>
    /// True while a broken tool's tear or replacement coroutine runs. It blocks a second break from
    /// starting and is cleared in each coroutine's finally block or in OnDisable.
    /// </summary>
    bool replacingBrokenTool;

    /// <summary>
    /// Both conditions are needed because ActiveCard can move on to another card while
    /// armedStationCard still holds the old one.
    /// </summary>
    public bool HasArmedStationPlacement => armedStationCard != null && ActiveCard == armedStationCard;

    /// <summary>
    /// Ids 32, 34 and 47 are the BBQ, craft table and tent. RefreshStationPreview and the
    /// CallCardByID switch map them the same way.
    /// </summary>
    static bool IsPortableStationCard(CardID card)
    {
        return card != null && (card.idNumber == 32 || card.idNumber == 34 || card.idNumber == 47);
    }

    /// <summary>
    /// Keeps only the yaw, so a spawn point tilted to Euler (20, 90, 5) places stations at (0, 90,
    /// 0), standing upright and facing the same way.
    /// </summary>
    static Quaternion FlatPlacementRotation(Quaternion rotation)
    {
        return Quaternion.Euler(0f, rotation.eulerAngles.y, 0f);
    }

    /// <summary>
    /// Equips the station card on the Hand tool instead of spawning it. armedStationCard is
    /// assigned after SetActiveCard, because SetActiveCard clears the armed card whenever it
    /// differs from the card being set.
    /// </summary>
    void ArmStationPlacement(CardID card)
    {
        ToolSystem.Instance.SwitchTool(ToolSystem.ToolType.Hand);
        SetActiveCard(card);
        armedStationCard = card;
        stationArmedFrame = Time.frameCount;
        TestingHand.Instance.CloseUtilityHandFinal();
        TestingHand.Instance.ShowHeldCard(TestingHand.Instance.selectedCard);
    }

    /// <summary>
    /// Returns true whenever a station is armed, even for the started and canceled phases, so the
    /// caller can treat the input as consumed. Only the performed phase tries to place.
    /// </summary>
    public bool HandleStationPlacementInput(InputAction.CallbackContext context)
    {
        if (!HasArmedStationPlacement)
        {
            return false;
        }

        if (context.performed)
        {
            ConfirmStationPlacement();
        }

        return true;
    }

    /// <summary>
    /// Places the armed station only when the hand is settled, the frame has moved past the arming
    /// frame, and no menu, editor, dialogue, camera, map, interaction or other station spawn is
    /// active. Otherwise it returns silently and stays armed.
    /// </summary>
    public void ConfirmStationPlacement()
    {
        var hand = TestingHand.Instance;
        // Prefers the serialized reference and falls back to the singleton. When both are null,
        // the field guide, map and camera checks are skipped.
        var runtime = systemManagerScript != null ? systemManagerScript : systemManager.Instance;
        if (!HasArmedStationPlacement || Time.frameCount <= stationArmedFrame ||
            hand == null || hand.IsTransitioning || hand.CurrentState != TestingHand.HandState.Closed ||
            CardenPauseMenu.IsPaused || CardManager.Instance == null || !CardManager.Instance.IsNormalInventory ||
            !WrongCardSwitch.IsUsable(armedStationCard) || BoatPurchasePack.IsFocused ||
            tentSpawnInProgress || bbqSpawnInProgress || craftTableSpawnInProgress ||
            (runtime != null && (runtime.IsFieldGuideVisible || runtime.mapOpen ||
                                  runtime.isCameraOpen)) ||
            (HomeEditorManager.Instance != null && HomeEditorManager.Instance.isEditorOpen) ||
            (DialogueManager.Instance != null && DialogueManager.Instance.IsDialogueRunning()) ||
            (ToolSystemScript != null && ToolSystemScript.isInteractingWithObject))
        {
            return;
        }

        // Re-selects the armed card, then runs the normal dispatch. Because the card is still
        // armed and the hand is Closed, CallCardByID goes past the arming branch into the
        // station's own call.
        hand.SelectInteractionCard(armedStationCard);
        CallCardByID(armedStationCard);
    }

    /// <summary>
    /// Runs every frame from LateUpdate. It hides the ghost under the same blocking conditions as
    /// ConfirmStationPlacement, and also when there is no spawn point or the card is locked or used
    /// up.
    /// </summary>
    void RefreshStationPreview()
    {
        var hand = TestingHand.Instance;
        var card = HasArmedStationPlacement ? armedStationCard : null;
        var runtime = systemManagerScript != null ? systemManagerScript : systemManager.Instance;
        if (CardenPauseMenu.IsPaused || tentSpawnInProgress || bbqSpawnInProgress ||
            craftTableSpawnInProgress || hand == null || hand.IsTransitioning ||
            hand.CurrentState != TestingHand.HandState.Closed || PlayerSpawnPoint == null ||
            card == null || card.isLocked || card.quantity <= 0 || CardManager.Instance == null ||
            !CardManager.Instance.IsNormalInventory || BoatPurchasePack.IsFocused ||
            (runtime != null && (runtime.IsFieldGuideVisible || runtime.mapOpen || runtime.isCameraOpen)) ||
            (HomeEditorManager.Instance != null && HomeEditorManager.Instance.isEditorOpen) ||
            (DialogueManager.Instance != null && DialogueManager.Instance.IsDialogueRunning()) ||
            ToolSystemScript != null && ToolSystemScript.isInteractingWithObject)
        {
            stationPreview.Hide();
            return;
        }

        // Chooses the prefab and the live instance for the armed station. That instance is passed
        // to Show together with the player transform, as in the real placement test.
        GameObject prefab = null;
        GameObject previous = null;
        if (card.idNumber == 47)
        {
            prefab = tentPrefab;
            previous = activeTentInstance;
        }
        else if (card.idNumber == 32)
        {
            prefab = ToolSystemScript?.BBQPrefabSpawn;
            previous = activeBBQInstance;
        }
        else if (card.idNumber == 34)
        {
            prefab = craftingTable;
            previous = activeCraftTableInstance;
        }

        // Uses the same spawn point position and flattened rotation as TryFindStationPlacement, so
        // the ghost stands where the spawn will be tested.
        var rotation = FlatPlacementRotation(PlayerSpawnPoint.rotation);
        stationPreview.Show(prefab, PlayerSpawnPoint.position, rotation,
            playerMovement.Instance != null ? playerMovement.Instance.transform : null,
            previous != null ? previous.transform : null);
    }

    /// <summary>
    /// Acts only when the given tool is current. If there is an object to interact with, Player is
    /// deactivated; otherwise the delegate receives HoldPointNonInteraction to create or move the
    /// tool there.
    /// </summary>
    void HandleToolInteraction(ToolSystem.ToolType toolType, System.Action<Transform> instantiateOrMoveTool)
    {
        if (ToolSystemScript.currentTool == toolType)
        {
            if (ToolSystemScript.collidingObj != null)
            {
                Player.SetActive(false);
            }
            else
            {
                Transform spawnPoint = HoldPointNonInteraction;
                instantiateOrMoveTool(spawnPoint);
            }
        }
    }

    /// <summary>
    /// Hides the tutorial card HUD if there is one, starts the ink story through DialogueManager,
    /// and labels the speaker "Tutorial".
    /// </summary>
    public void StartFirstUseTutorial(TextAsset ink)
    {
        var hand = TutorialDialogueManager.Instance;
        if (hand != null && hand.tutorialCardHUD != null)
        {
            hand.tutorialCardHUD.SetActive(false);
        }

        // Load tutorial dialogue
        DialogueManager.Instance.StartStory(ink);

        if (DialogueManager.Instance.npcNameText != null)
        {
            DialogueManager.Instance.npcNameText.text = "Tutorial";
        }
    }

    public void callAxeCard()
    {
        // The first use shows the tutorial instead of equipping. EquipAxe is stored as
        // pendingAction, and the explained flag is saved at once, so every later call equips
        // directly.
        if (!TutorialDialogueManager.Instance.isAxeExplained)
        {
            DialogueManager.Instance.pendingAction = EquipAxe;

            StartFirstUseTutorial(tutorialAxeInk);
            DialogueManager.Instance.DialogHUDAnimator.SetBool("show", true);
            ActionMapManager.Instance.DialogueMapActive();
            TutorialDialogueManager.Instance.isAxeExplained = true;
            TutorialDialogueManager.Instance.SaveLearningProgress();
        }
        else
        {
            EquipAxe();
        }
    }

    /// <summary>
    /// Order matters here. Pause or editor stops everything, a letter table or one hit by the
    /// raycast takes priority, and only then is the held letter card (id 97) equipped on the Hand
    /// tool.
    /// </summary>
    public void callLetter()
    {
        if (CardenPauseMenu.IsPaused || CardenPauseMenu.IsConversationBlockingMenu ||
            HomeEditorManager.Instance != null && HomeEditorManager.Instance.isEditorOpen)
        {
            return;
        }

        if (LetterTableManager.IsAtLetterTable)
        {
            // Opens the letter table when the player is already at one, without needing a letter
            // card.
            LetterTableManager.Instance?.startLetterTable();
            return;
        }

        ToolSystem toolSystem = ToolSystem.Instance;
        if (toolSystem == null || toolSystem.isInteractingWithObject ||
            ToolSystem.IsCraftingInteraction)
        {
            return;
        }

        GameObject hit = RaycastShowAlert.Instance != null ? RaycastShowAlert.Instance.lastHitObject : null;
        // Uses the object last hit by RaycastShowAlert. If ToolSystem accepts it as a letter
        // table, nothing is equipped.
        if (toolSystem != null && toolSystem.TryUseLetterTable(hit))
        {
            return;
        }

        var hand = TestingHand.Instance;
        CardID selected = hand != null ? hand.CurrentSelectedCard : null;
        // Requires the selected card to be an unlocked letter, id 97, with at least one left.
        if (toolSystem == null || selected == null || selected.idNumber != 97 ||
            selected.isLocked || selected.quantity <= 0)
        {
            return;
        }

        CallBasicTool(ToolSystem.ToolType.Hand, selected);
        hand.CloseUtilityHandFinal();
        hand.ShowHeldCard(hand.selectedCard);
    }

    // Effects
    void EquipAxe()
    {
        // Reads the hand's current selection, because EquipAxe can also run later as
        // DialogueManager.pendingAction after the tutorial.
        CardID selected = TestingHand.Instance.CurrentSelectedCard;
        if (selected == null)
        {
            Debug.LogWarning("Axe called with no selected card");
            return;
        }

        // Basic setup
        CallBasicTool(ToolSystem.ToolType.Axe, selected);
        // Runs after the card is equipped, so an axe with no durability left goes straight to
        // ToolSystem's broken-tool handling.
        toolHealthDurabilityCheck();
        TestingHand.Instance.CloseUtilityHandFinal();
        TestingHand.Instance.ShowHeldCard(TestingHand.Instance.selectedCard);
    }

    public void callHammerCard()
    {
        // Hammer has no tutorial gate. It equips, checks durability and closes the utility hand,
        // in the same order as the axe.
        CardID selected = TestingHand.Instance.CurrentSelectedCard;
        if (selected == null)
        {
            Debug.LogWarning("Hammer called with no selected card");
            return;
        }

        // Basic setup
        CallBasicTool(ToolSystem.ToolType.Hammer, selected);
        toolHealthDurabilityCheck();
        TestingHand.Instance.CloseUtilityHandFinal();
        TestingHand.Instance.ShowHeldCard(TestingHand.Instance.selectedCard);
    }
    public void callPickAxeCard()
    {
        if (!TutorialDialogueManager.Instance.isPickAxeExplained)
        {
            // Stores this method itself as pendingAction. When it runs again, isPickAxeExplained
            // is already true, so the call reaches the equip branch.
            DialogueManager.Instance.pendingAction = callPickAxeCard;
            StartFirstUseTutorial(tutorialPickAxeInk);
            DialogueManager.Instance.DialogHUDAnimator.SetBool("show", true);
            ActionMapManager.Instance.DialogueMapActive();
            TutorialDialogueManager.Instance.isPickAxeExplained = true;
            TutorialDialogueManager.Instance.SaveLearningProgress();
        }
        else
        {
            CardID selected = TestingHand.Instance.CurrentSelectedCard;
            if (selected == null)
            {
                Debug.LogWarning("PickAxe called with no selected card");
                return;
            }

            // Basic setup
            CallBasicTool(ToolSystem.ToolType.PickAxe, selected);
            toolHealthDurabilityCheck();
            TestingHand.Instance.CloseUtilityHandFinal();
            TestingHand.Instance.ShowHeldCard(TestingHand.Instance.selectedCard);
        }
    }

    public void callShovelCard()
    {
        if (!TutorialDialogueManager.Instance.isShovelExplained)
        {
            // Same self-reentry pattern as the pickaxe. Shovels also get the durability check
            // after equipping.
            DialogueManager.Instance.pendingAction = callShovelCard;
            StartFirstUseTutorial(tutorialShovelInk);
            DialogueManager.Instance.DialogHUDAnimator.SetBool("show", true);
            ActionMapManager.Instance.DialogueMapActive();
            TutorialDialogueManager.Instance.isShovelExplained = true;
            TutorialDialogueManager.Instance.SaveLearningProgress();
        }
        else
        {
            CardID selected = TestingHand.Instance.CurrentSelectedCard;
            if (selected == null)
            {
                Debug.LogWarning("Shovel called with no selected card");
                return;
            }

            // Basic setup
            CallBasicTool(ToolSystem.ToolType.Shovel, selected);
            toolHealthDurabilityCheck();
            TestingHand.Instance.CloseUtilityHandFinal();
            TestingHand.Instance.ShowHeldCard(TestingHand.Instance.selectedCard);
        }
    }

    public void callNetCard()
    {
        if (!TutorialDialogueManager.Instance.isNetExplained)
        {
            // The net gets no durability check. It additionally turns on the secondary tool action
            // map after the utility hand closes.
            DialogueManager.Instance.pendingAction = callNetCard;
            StartFirstUseTutorial(tutorialNetInk);
            DialogueManager.Instance.DialogHUDAnimator.SetBool("show", true);
            ActionMapManager.Instance.DialogueMapActive();
            TutorialDialogueManager.Instance.isNetExplained = true;
            TutorialDialogueManager.Instance.SaveLearningProgress();
        }
        else
        {
            CardID selected = TestingHand.Instance.CurrentSelectedCard;
            if (selected == null)
            {
                Debug.LogWarning("Net called with no selected card");
                return;
            }

            // Basic setup
            CallBasicTool(ToolSystem.ToolType.Net, selected);
            TestingHand.Instance.CloseUtilityHandFinal();

            // Custom behavior
            ActionMapManagerScript.EnableSecondaryToolMap();

            TestingHand.Instance.ShowHeldCard(TestingHand.Instance.selectedCard);
        }
    }

    public void callBBQCard()
    {
        // The BBQ placement is tested now, so a blocked spot is reported immediately, and tested
        // again in SpawnBBQNextFrame, because the player can move during the one-frame wait.
        if (!TutorialDialogueManager.Instance.isBBQExplained)
        {
            DialogueManager.Instance.pendingAction = callBBQCard;
            StartFirstUseTutorial(tutorialBBQInk);
            DialogueManager.Instance.DialogHUDAnimator.SetBool("show", true);
            ActionMapManager.Instance.DialogueMapActive();
            TutorialDialogueManager.Instance.isBBQExplained = true;
            TutorialDialogueManager.Instance.SaveLearningProgress();
        }
        else
        {
            // Ignore extra taps while the previous station spawn is still
            // queued for the next frame.
            if (bbqSpawnInProgress)
            {
                return;
            }

            if (!TryFindStationPlacement(ToolSystemScript.BBQPrefabSpawn,
                activeBBQInstance, out _))
            {
                CardenSfx.Play(CardenSfxId.PlacementBlocked);
                return;
            }

            bbqSpawnInProgress = true;
            TestingHand.Instance.CloseUtilityHandFinal();

            // Ground lock turns on before the deferred spawn. OnDisable turns it off again if the
            // spawn is cut short while the flag is still set.
            SurfaceLockedSpawnPoint.Instance.groundLockEnabled = true;

            // Spawn next frame instead
            StartCoroutine(SpawnBBQNextFrame());
        }

    }

    /// <summary>
    /// Places editor items. Inside an open editor it first asks whether the card may be used,
    /// passing the object linked to the currently selected hand card as the pickup source.
    /// </summary>
    public void CallPlacementCard(int id)
    {
        var editor = HomeEditorManager.Instance;
        var pickupObject = CardManager.Instance.CardHandsLogicScript.CurrentSelectedObject;
        var pickupLink = pickupObject != null ? pickupObject.GetComponent<PlacedCardLink>() : null;
        var pickupSource = pickupLink != null ? pickupLink.linkedObject : null;
        if (editor != null && editor.isEditorOpen && !editor.CanUseEditorCard(
            CardManager.Instance.GetCardById(id), pickupSource))
        {
            editor.ReportUnavailableEditorCard(CardManager.Instance.GetCardById(id));
            return;
        }

        // spawnHand 15 is the group CallCardByID pairs with Editor cards. Here the selected
        // object's PlacedCardLink resumes editing the existing placed object instead of spawning a
        // new one.
        if (CardManager.Instance.spawnHand == 15)
        {
            GameObject selected = CardManager.Instance.CardHandsLogicScript.CurrentSelectedObject;
            if (selected == null) return;

            PlacedCardLink link = selected.GetComponent<PlacedCardLink>();
            if (link != null && link.linkedObject != null)
            {
                HomeEditorManager.Instance.ResumeEditingObject(link.linkedObject);
            }
            else
            {
                Debug.LogWarning($"PlacementCard {id}: Missing link or object");
            }

            // The catalog closes only when the editor really took over the linked object.
            if (link != null && HomeEditorManager.Instance.EditingObject == link.linkedObject)
            {
                HomeEditorManager.Instance.CloseCatalog();
            }
            return;
        }

        // In any other hand, the card must exist and have a positive quantity, and the editor must
        // be present, before a spawn is tried.
        CardID card = CardManager.Instance.GetCardById(id);
        if (card == null)
        {
            Debug.LogWarning($"Card {id} not found");
            return;
        }

        if (card.quantity <= 0) return;

        if (HomeEditorManager.Instance == null) return;

        // Do not close until spawn succeeds.
        if (!HomeEditorManager.Instance.TrySpawnByID(id)) return;

        HomeEditorManager.Instance.CloseCatalog();
    }

    /// <summary>
    /// Waits one frame, then tests the placement again. On failure it clears the flag, returns to
    /// the Hand tool and plays the blocked sound, so the player is not left holding an unusable
    /// card.
    /// </summary>
    IEnumerator SpawnBBQNextFrame()
    {
        yield return null;
        if (!TryFindStationPlacement(ToolSystemScript.BBQPrefabSpawn,
            activeBBQInstance, out Vector3 bbqPosition))
        {
            bbqSpawnInProgress = false;
            EndActiveCardContext();
            callHandCard();
            CardenSfx.Play(CardenSfxId.PlacementBlocked);
            yield break;
        }

        // Destroy previous BBQ if exists
        if (activeBBQInstance != null)
        {
            // If ToolSystem is interacting with part of the old BBQ, that interaction ends before
            // the object is destroyed.
            ToolSystem toolSystem = ToolSystem.Instance;
            if (toolSystem != null && toolSystem.collidingObj != null &&
                toolSystem.collidingObj.transform.IsChildOf(activeBBQInstance.transform))
            {
                toolSystem.ExitBBQInteraction(toolSystem.collidingObj);
            }
            // Deactivated first because Unity's Destroy only takes effect at the end of the frame,
            // and the old BBQ should vanish as the new one appears.
            activeBBQInstance.SetActive(false);
            Destroy(activeBBQInstance);
        }

        if (ToolSystemScript.BBQPrefabSpawn != null && PlayerSpawnPoint != null)
        {
            Vector3 spawnPosition = bbqPosition;
            Quaternion spawnRotation = FlatPlacementRotation(PlayerSpawnPoint.rotation);
            activeBBQInstance = Instantiate(
                ToolSystemScript.BBQPrefabSpawn,
                spawnPosition,
                spawnRotation);
            // The new BBQ becomes the only tracked instance. It gets cleanup and spawn-appearance
            // behaviour, and card 32 counts toward milestone rewards.
            PortableStationCleanup.Attach(activeBBQInstance);
            StationSpawnAppearance.Play(activeBBQInstance);

            CardenMilestoneRewards.CardUsed(32);
            CardenSfx.PlayPlacementPoof(activeBBQInstance.transform.position);
        }
        else
        {
            Debug.LogWarning("BBQ prefab or spawn point missing!");
        }
        // The flag stays set through EndActiveCardContext and is cleared just before callHandCard
        // re-equips the hand.
        EndActiveCardContext();
        bbqSpawnInProgress = false;

        callHandCard();
    }

    /// <summary>
    /// Does nothing for no card, for cards without durability, or while durability remains. Only a
    /// card with exhausted durability goes to ToolSystem's broken-tool handling.
    /// </summary>
    public void toolHealthDurabilityCheck()
    {
        if (ActiveCard == null)
            return;

        if (!ActiveCard.UsesDurability)
        {
            return;
        }

        if (ActiveCard.CanUseDurability)
        {
            return;
        }

        ToolSystem.Instance.HandleBrokenToolAndReturnToHand();
    }

    /// <summary>
    /// Every plain tool equip goes through here. The tool switches before SetActiveCard, so the HUD
    /// refresh in SetActiveCard sees the new tool.
    /// </summary>
    void CallBasicTool(ToolSystem.ToolType toolType, CardID cardData)
    {
        ToolSystem.Instance.SwitchTool(toolType);
        SetActiveCard(cardData);
    }

    // Equips a card the player used at an interaction. Terminals only adopt
    // the card; otherwise the card's own tool call runs.
    public void EquipInteractionCard(CardID card, bool terminal)
    {
        if (!WrongCardSwitch.IsUsable(card) || TestingHand.Instance == null)
        {
            return;
        }

        // Selects the exact card instance in the hand first, so handlers that read
        // CurrentSelectedCard pick up this card.
        TestingHand.Instance.SelectInteractionCard(card);
        if (terminal)
        {
            // A terminal keeps the current tool. The card only becomes ActiveCard, and the
            // utility-hand map takes over input.
            SetActiveCard(card);
            ActionMapManager.Instance.UtilityHandMapActive();
            CardenSfx.Play(CardenSfxId.PortableStationOpen);
            return;
        }

        // Tool types not listed fall out of the switch with the card selected but nothing
        // equipped.
        switch (card.toolType)
        {
            case ToolSystem.ToolType.Axe: callAxeCard(); break;
            case ToolSystem.ToolType.PickAxe: callPickAxeCard(); break;
            case ToolSystem.ToolType.Shovel: callShovelCard(); break;
            case ToolSystem.ToolType.Hammer: callHammerCard(); break;
            case ToolSystem.ToolType.WaterCan: callWaterCan(); break;
            case ToolSystem.ToolType.Net: callNetCard(); break;
            case ToolSystem.ToolType.FishingRod: CallFishingRodCard(); break;
            case ToolSystem.ToolType.Hand: callHandCard(); break;
            // Seed and slingshot cards are only selected, without switching tools.
        }
    }

    void SetActiveCard(CardID cardData)
    {
        // A null card leaves ActiveCard, the armed station and the display unchanged.
        if (cardData == null)
        {
            return;
        }

        // Equipping any card other than the armed station disarms it and hides the ghost. This is
        // why ArmStationPlacement sets armedStationCard afterwards.
        if (armedStationCard != cardData)
        {
            armedStationCard = null;
            stationPreview.Hide();
        }
        // Compared before ActiveCard is overwritten, so re-equipping the same card updates the
        // layout but plays no pop.
        bool cardChanged = ActiveCard != cardData;
        cardData.NormalizeDurability();
        ActiveCard = cardData;
        // Missing references are filled lazily, from this GameObject and from the ActionMapManager
        // singleton. Each later use is skipped while it stays null.
        if (CardUpgradeLogicScript == null)
            CardUpgradeLogicScript = GetComponent<CardUpgradeLogic>();

        if (ActionMapManagerScript == null)
            ActionMapManagerScript = ActionMapManager.Instance;

        if (CardUpgradeLogicScript != null)
            CardUpgradeLogicScript.currentCardData = cardData;

        if (ActionMapManagerScript != null)
            ActionMapManagerScript.UseToolMapActive();
        ApplyHeldCardLayout(cardData);
        if (cardChanged)
        {
            PlayCardSwitchPop();
        }
        heldCardNameLabel.text = cardData.cardName;
        RefreshHUDForCard(cardData);
    }

    // Refreshes the right-side HUD for the tool of the equipped card.
    void RefreshHUDForCard(CardID cardData)
    {
        // Picks the right-side widget state from the card's tool type, redraws the widget bar, and
        // calls MoveRightSideHUD with false.
        if (HUDLogicScript == null || cardData == null)
        {
            return;
        }
        HUDLogicScript.currentWidgetHUD = HUDLogic.WidgetStateForTool(cardData.toolType);
        HUDLogicScript.widgetBarUpdate();
        HUDLogicScript.MoveRightSideHUD(false);
    }

    public void callWaterCan()
    {
        // The water can has no tutorial or durability check. After the equip it replaces the
        // widgets with the watering-can state, updates the help HUD and hides the quantity bubble.
        CardID selected = TestingHand.Instance.CurrentSelectedCard;
        if (selected == null)
        {
            Debug.LogWarning("Water Can called with no selected card");
            return;
        }

        // Basic setup
        CallBasicTool(ToolSystem.ToolType.WaterCan, selected);
        TestingHand.Instance.CloseUtilityHandFinal();

        // Custom behavior
        HUDLogicScript.DisableWidgets();
        HUDLogicScript.currentWidgetHUD = HUDLogic.WidgetHUDState.WateringCan;
        HUDLogicScript.widgetBarUpdate();
        HUDLogicScript.widgetHelpHUDUpdate();
        quantityHeldCardBubble.SetActive(false);

        TestingHand.Instance.ShowHeldCard(TestingHand.Instance.selectedCard);
    }

    public void CallFishingRodCard()
    {
        // On first use the tutorial plays and this method is stored as pendingAction. Later calls
        // equip the rod from the current selection.
        if (!TutorialDialogueManager.Instance.isFishingExplained)
        {
            DialogueManager.Instance.pendingAction = CallFishingRodCard;
            StartFirstUseTutorial(tutorialFishingRodlInk);
            DialogueManager.Instance.DialogHUDAnimator.SetBool("show", true);
            ActionMapManager.Instance.DialogueMapActive();
            TutorialDialogueManager.Instance.isFishingExplained = true;
            TutorialDialogueManager.Instance.SaveLearningProgress();
        }
        else
        {
            EquipFishingRod(TestingHand.Instance.CurrentSelectedCard);
        }
    }

    void EquipFishingRod(CardID selected)
    {
        // Ground lock is turned off at the start of every rod equip, even when no card is
        // selected.
        SurfaceLockedSpawnPoint.Instance.groundLockEnabled = false;

        if (selected == null)
        {
            Debug.LogWarning("Fishing Rod called with no selected card");
            return;
        }

        // Basic setup
        CallBasicTool(ToolSystem.ToolType.FishingRod, selected);
        toolHealthDurabilityCheck();
        TestingHand.Instance.CloseUtilityHandFinal();

        // The instance, then its animator, then the fishing HUD. SetupFishingRodAnimator reads the
        // rod object that the line before it provides.
        AssignFishingRodInstance();
        SetupFishingRodAnimator();
        SetupFishingHUD();

        // Custom behavior
        cursorHUDPoint.SetActive(false);
        // The cursor dot is hidden here, although LateUpdate recomputes it on the next frame.
        // Raycasting stays on and the secondary tool map is enabled for casting input.
        RaycastShowAlert.Instance.allowRaycast = true;
        ActionMapManagerScript.EnableSecondaryToolMap();

        TestingHand.Instance.ShowHeldCard(TestingHand.Instance.selectedCard);
    }

    void AssignFishingRodInstance()
    {
        // Only spawns while FishingRod is the current tool.
        if (ToolSystem.Instance.currentTool != ToolSystem.ToolType.FishingRod)
        {
            Debug.Log("Blocked fishing rod spawn — tool not active");
            return;
        }
        
        // An existing rod is reused: it is reactivated and rebound to the current card for its
        // wear cracks, instead of being duplicated.
        if (fishingRodInstance != null)
        {
            fishingRodInstance.SetActive(true);
            ToolWearCracks.Bind(fishingRodInstance, ActiveCard);
            return;
        }

        // A new rod is parented to FishingRodSpawn, so it follows that hold point.
        fishingRodInstance = Instantiate(this.FishingRod, FishingRodSpawn.transform.position, FishingRodSpawn.transform.rotation);
        fishingRodInstance.transform.SetParent(FishingRodSpawn.transform);
        ToolWearCracks.Bind(fishingRodInstance, ActiveCard);

        Debug.Log("Fishing rod SPAWNED");
    }

    void SetupFishingRodAnimator()
    {
        // Looks for the animator anywhere under the rod. Update drives its "Moving" bool only
        // while this field is set.
        FishingRodAnimator = fishingRodInstance.GetComponentInChildren<Animator>();

        if (FishingRodAnimator != null)
        {
            Debug.Log("Fishing Rod Animator successfully assigned.");
        }
        else
        {
            Debug.LogError("Animator component missing in Fishing Rod prefab.");
        }
    }

    void SetupFishingHUD()
    {
        // Clears the widgets, then shows the fishing widget state.
        HUDLogicScript.DisableWidgets();
        HUDLogicScript.currentWidgetHUD = HUDLogic.WidgetHUDState.Fishing;
        HUDLogicScript.widgetBarUpdate();
    }


    public void fishingRodReelCard()
    {
        // Relabels the held card name as a reel prompt. SetActiveCard writes the card name back on
        // the next equip.
        heldCardNameLabel.text = "Reel!";
    }

    void FinalizeFishingRodCard()
    {
        // Shows card 35, the fishing rod card in CallCardByID, in the held image through
        // UpdateImage.
        UpdateImage(35);
    }

    public void callWalkieTalkieCard()
    {
        // A call is started only from the Idle state and only with the walkie-talkie card, id 89,
        // selected. Otherwise nothing changes.
        var walkieTalkie = WalkieTalkieManager.Instance;
        if (walkieTalkie == null || walkieTalkie.currentState != WalkieTalkieManager.WalkieState.Idle)
        {
            return;
        }

        var selected = TestingHand.Instance.CurrentSelectedCard;
        if (selected == null || selected.idNumber != 89)
        {
            return;
        }

        // Equips the walkie-talkie tool before requesting the outgoing call. OnWalkieTalkieEnded
        // later puts the state back to Idle.
        CallBasicTool(ToolSystem.ToolType.WalkieTalkie, selected);
        TestingHand.Instance.CloseUtilityHandFinal();
        walkieTalkie.RequestOutgoingCall();
    }

    public void RestoreRadioHeldCard(CardID card)
    {
        // A card that can no longer be used falls back to the bare hand.
        if (!WrongCardSwitch.IsUsable(card))
        {
            callHandCard();
            return;
        }

        // Selection remembers the exact instance; fishing rods and slingshots
        // also restore their spawned tool objects.
        TestingHand.Instance?.SelectInteractionCard(card);
        // The rod and the slingshot need their spawned objects rebuilt. Every other tool only
        // needs CallBasicTool.
        if (card.toolType == ToolSystem.ToolType.FishingRod)
        {
            EquipFishingRod(card);
        }
        else if (card.toolType == ToolSystem.ToolType.SlingShot)
        {
            EquipSlingshot(card);
        }
        else
        {
            CallBasicTool(card.toolType, card);
        }
    }

    public void callHandCard()
    {
        // Nothing happens until the default hand card is unlocked. The same check also gates the
        // hand return in CallExitCard.
        if (!CardManager.IsDefaultHandUnlocked(HandCardID))
        {
            return;
        }

        // Selection is forced to the hand card before equipping, so the held-card display and
        // ActiveCard agree.
        TestingHand.Instance.ForceSelectHandCard();

        CallBasicTool(ToolSystem.ToolType.Hand, HandCardID);

        HUDLogicScript.widgetReset();

        TestingHand.Instance.CloseUtilityHandFinal();
        TestingHand.Instance.ShowHeldCard(TestingHand.Instance.selectedCard);
    }

    public void CallSlingShotCard()
    {
        // Routes the current selection into EquipSlingshot, which quietly refuses a null card or
        // one without usable durability.
        EquipSlingshot(TestingHand.Instance.CurrentSelectedCard);
    }

    void EquipSlingshot(CardID selected)
    {
        // A slingshot with no usable durability is never equipped, so the broken-tool path is not
        // reached from here.
        if (selected == null || !selected.CanUseDurability)
        {
            return;
        }

        ToolSystem.Instance.SwitchTool(ToolSystem.ToolType.SlingShot);
        SetActiveCard(selected);
        // The slingshot object is built only once and then reused. Later equips only switch the
        // tool and reset the HUD.
        if (slingShotInstance == null)
        {
            slingShotInstance = Instantiate(SlingShot, SlingShotSpawn.transform.position, SlingShotSpawn.transform.rotation);
            slingShotInstance.transform.SetParent(SlingShotSpawn.transform);

            // Copies ToolSystem's references into the throw logic. If the prefab left them empty,
            // it uses the child named "RockSpawn" as the spawn point and the slingshot itself as
            // the projectile parent.
            VelocityThrowCardLogic logic = slingShotInstance.GetComponent<VelocityThrowCardLogic>();
            if (logic != null)
            {
                ToolSystemScript.VelocityThrowCardLogicScript = logic;
                logic.cardActionsLogicScript = ToolSystemScript.cardActionsLogicScript;
                logic.CardHandsAnimationLogicScript = ToolSystemScript.CardHandsAnimationLogicScript;

                if (logic.SpawnPoint == null)
                {
                    Transform found = slingShotInstance.transform.Find("RockSpawn");
                    if (found != null)
                        logic.SpawnPoint = found;
                }
                if (logic.projectileParent == null)
                {
                    logic.projectileParent = slingShotInstance.transform;
                }
            }

            SlingShotAnimator = slingShotInstance.GetComponentInChildren<Animator>();
            if (SlingShotAnimator != null)
            {
                Debug.Log("Slingshot Animator successfully assigned.");
            }
            else
            {
                Debug.LogError("Animator component missing in Slingshot prefab.");
            }

            StartCoroutine(EnableSlingshotInputDelay());
        }

        // Unlike SetActiveCard's generic HUD refresh, this sets the SlingShot widget state
        // explicitly after the object exists.
        HUDLogicScript.currentWidgetHUD = HUDLogic.WidgetHUDState.SlingShot;
        HUDLogicScript.widgetBarUpdate();
        HUDLogicScript.MoveRightSideHUD(false);
    }

    public void DestroySlingShot()
    {
        // Switches back to the Hand tool only when a slingshot object existed. Calling it with
        // none does nothing.
        if (slingShotInstance != null)
        {
            Destroy(slingShotInstance);
            slingShotInstance = null;
            SlingShotAnimator = null;
            ToolSystem.Instance.SwitchTool(ToolSystem.ToolType.Hand);
        }
    }

    public void DestroyFishingRod()
    {
        if (fishingRodInstance != null)
        {
            // The fields are cleared before the object goes, so Update stops touching the
            // animator. The rod component is looked up even when inactive, so it can be
            // unregistered from FishingManager.
            GameObject rod = fishingRodInstance;
            fishingRodInstance = null;
            FishingRodAnimator = null;
            FishingRod rodComponent = rod.GetComponentInChildren<FishingRod>(true);
            if (rodComponent != null)
            {
                FishingManager.Instance?.UnregisterRod(rodComponent);
            }
            rod.SetActive(false);
            Destroy(rod);
        }
    }

    /// <summary>
    /// Shows the card with the given id in the held card image.
    /// </summary>
    public void UpdateImage(int cardID)
    {
        // Linear search over CardManager.cardIDs, stopping at the first card whose idNumber
        // matches. An unknown id only logs a warning.
        CardID selectedCard = null;
        foreach (CardID card in CardManagerScript.cardIDs)
        {
            if (card.idNumber == cardID)
            {
                selectedCard = card;
                break;
            }
        }

        if (selectedCard != null)
        {
            targetImage.sprite = selectedCard.cardNormal;
            HeldCardName.text = selectedCard.cardName.ToString();
            // The quantity is shown as "X" plus the count, so 3 becomes "X3".
            HeldCardQuantity.text = "X" + selectedCard.quantity.ToString();
            Debug.Log($"Updated image to {selectedCard.cardNormal.name} for card ID: {cardID}");
        }
        else
        {
            Debug.LogWarning($"No card found with ID: {cardID}");
        }
    }

    /// <summary>
    /// Decreases the quantity of the designated card through CardID prefab
    /// </summary>

    public void DecreaseCardQuantity()
    {
        // Always works on rockCardID, not on the selected card. It takes one item, reports the
        // use, and updates the quantity label when it is assigned.
        if (rockCardID != null && rockCardID.quantity > 0)
        {
            rockCardID.ConsumeQuantity();
            CardenMilestoneRewards.CardUsed(rockCardID);

            if (HeldCardQuantity != null)
            {
                HeldCardQuantity.text = "X" + rockCardID.quantity.ToString();
            }
        }
        else
        {
            Debug.LogWarning("Fixed card is not assigned!");
        }
    }

    public void defaultCardCalls()
    {
        // Hides the quantity bubble and turns raycasting back on. EndActiveCardContext calls this
        // as its last step.
        quantityHeldCardBubble.SetActive(false);
        updateHeldCardImage();
        RaycastShowAlert.Instance.allowRaycast = true;
    }

    //Resources
    public void callApple()
    {
        // Also used for cards 11, 13, 14 and 16. A card found already at zero is removed from the
        // inventory without eating.
        CardID selected = TestingHand.Instance.CurrentSelectedCard;
        if (selected == null)
            return;

        if (selected.quantity <= 0)
        {
            Debug.LogWarning("No apples left!");
            CardManagerScript.RemoveCardByID(selected.idNumber);
            return;
        }

        // The cooldown and full-hunger gate. When it returns true, the eat FX and animation have
        // already started, so the handler always goes on to consume.
        if (!edibleFoodCardDefaults())
        {
            return;
        }

        NotificationManagerScript.InstantiatePrefab("Apple", NotificationManagerScript.AppleBubble);

        // Apples call AddHungerBasic. Nuts, berries, carrots and pepper call AddHungerGrown.
        HungerMeterScript.AddHungerBasic();

        selected.ConsumeQuantity();
        CardenMilestoneRewards.CardUsed(selected);

        soundManager.Instance?.PlaySFX("FoodChomp");

        // Removes the card as soon as the last one is eaten, so a 1-count apple leaves the hand
        // after this bite.
        if (selected.quantity <= 0)
        {
            CardManagerScript.RemoveCardByID(selected.idNumber);
        }
    }

    public void callNut()
    {
        // Same flow as callApple, with the nut bubble and AddHungerGrown.
        CardID selected = TestingHand.Instance.CurrentSelectedCard;
        if (selected == null)
            return;

        if (selected.quantity <= 0)
        {
            Debug.LogWarning("No nuts left!");
            CardManagerScript.RemoveCardByID(selected.idNumber);
            return;
        }

        if (!edibleFoodCardDefaults())
        {
            return;
        }

        NotificationManagerScript.InstantiatePrefab("Nut", NotificationManagerScript.NutsBubble);

        HungerMeterScript.AddHungerGrown();

        selected.ConsumeQuantity();
        CardenMilestoneRewards.CardUsed(selected);

        soundManager.Instance?.PlaySFX("FoodChomp");

        if (selected.quantity <= 0)
        {
            CardManagerScript.RemoveCardByID(selected.idNumber);
        }
    }

    public void callBerries()
    {
        // Same flow as callApple, with the berry bubble and AddHungerGrown.
        CardID selected = TestingHand.Instance.CurrentSelectedCard;
        if (selected == null)
            return;

        if (selected.quantity <= 0)
        {
            Debug.LogWarning("No berries left!");
            CardManagerScript.RemoveCardByID(selected.idNumber);
            return;
        }

        if (!edibleFoodCardDefaults())
        {
            return;
        }

        NotificationManagerScript.InstantiatePrefab("Berry", NotificationManagerScript.BerriesBubble);

        HungerMeterScript.AddHungerGrown();

        selected.ConsumeQuantity();
        CardenMilestoneRewards.CardUsed(selected);

        soundManager.Instance?.PlaySFX("FoodChomp");

        if (selected.quantity <= 0)
        {
            CardManagerScript.RemoveCardByID(selected.idNumber);
        }
    }

    public void callCarrot()
    {
        // Unlike the apple, a carrot found at zero returns without removing the card. It consumes
        // before showing the bubble and adding hunger.
        CardID selected = TestingHand.Instance.CurrentSelectedCard;
        if (selected == null)
            return;

        if (selected.quantity <= 0)
            return;

        if (!edibleFoodCardDefaults())
        {
            return;
        }

        selected.ConsumeQuantity();
        CardenMilestoneRewards.CardUsed(selected);

        soundManager.Instance?.PlaySFX("FoodChomp");

        NotificationManagerScript.InstantiatePrefab("Carrot", NotificationManagerScript.CarrotBubble);

        HungerMeterScript.AddHungerGrown();

        if (selected.quantity <= 0)
        {
            CardManagerScript.RemoveCardByID(selected.idNumber);
        }
    }

    public void spawnFoodFX()
    {
        // Needs both the prefab and a spawn point. The FX object is destroyed after one second.
        if (foodFX == null || SpawnPoint == null)
            return;

        GameObject fx = Instantiate(foodFX, SpawnPoint.position, SpawnPoint.rotation);
        Destroy(fx, 1f); // Fallback cleanup
    }


    //Held Card
    public void updateHeldCardImage()
    {

    }

    // Set up craft table
    public void callCraftTableCard()
    {
        // Same tutorial pattern as the other cards. After the tutorial, the craft table uses the
        // BBQ's two-stage placement test and one-frame spawn.
        if (!TutorialDialogueManager.Instance.isCraftTableExplained)
        {
            DialogueManager.Instance.pendingAction = callCraftTableCard;
            StartFirstUseTutorial(tutorialCraftTableInk);
            DialogueManager.Instance.DialogHUDAnimator.SetBool("show", true);
            ActionMapManager.Instance.DialogueMapActive();
            TutorialDialogueManager.Instance.isCraftTableExplained = true;
            TutorialDialogueManager.Instance.SaveLearningProgress();
        }
        else
        {
            // Same guard as the BBQ — stations keep an exclusive prefab
            // reference, so a queued spawn must not be doubled by taps.
            if (craftTableSpawnInProgress)
            {
                return;
            }

            if (!TryFindStationPlacement(craftingTable,
                activeCraftTableInstance, out _))
            {
                CardenSfx.Play(CardenSfxId.PlacementBlocked);
                return;
            }

            craftTableSpawnInProgress = true;
            SurfaceLockedSpawnPoint.Instance.groundLockEnabled = true;
            // The in-progress flag is already set, so it is cleared again here. A missing
            // selection does not block future taps, although the ground lock stays enabled.
            if (TestingHand.Instance.CurrentSelectedCard == null)
            {
                craftTableSpawnInProgress = false;
                return;
            }

            TestingHand.Instance.CloseUtilityHandFinal();
            StartCoroutine(SpawnCraftTableNextFrame());
        }
    }


    IEnumerator SpawnCraftTableNextFrame()
    {
        // Waits one frame and tests the placement again. On failure it returns to the hand and
        // plays the blocked sound.
        yield return null;
        if (!TryFindStationPlacement(craftingTable,
            activeCraftTableInstance, out Vector3 craftPosition))
        {
            craftTableSpawnInProgress = false;
            // Return safely to Hand so the player is not stranded.
            EndActiveCardContext();
            callHandCard();
            CardenSfx.Play(CardenSfxId.PlacementBlocked);
            yield break;
        }

        // Destroy previous craft table if exists
        if (activeCraftTableInstance != null)
        {
            // Leaves the craft table first, but only if ToolSystem is both touching part of the
            // old table and in the CraftTable use state.
            ToolSystem toolSystem = ToolSystem.Instance;
            if (toolSystem != null && toolSystem.collidingObj != null &&
                toolSystem.collidingObj.transform.IsChildOf(activeCraftTableInstance.transform) &&
                toolSystem.currentUseState == ToolSystem.ToolUsageState.CraftTable)
            {
                toolSystem.ExitCraftTable();
            }
            activeCraftTableInstance.SetActive(false);
            Destroy(activeCraftTableInstance);
        }

        if (craftingTable != null && PlayerSpawnPoint != null)
        {
            Vector3 spawnPosition = craftPosition;
            Quaternion spawnRotation = FlatPlacementRotation(PlayerSpawnPoint.rotation);
            // Builds the single tracked craft table with cleanup and spawn-appearance behaviour,
            // then reports card 34 for milestone rewards.
            activeCraftTableInstance = Instantiate(
                craftingTable,
                spawnPosition,
                spawnRotation);
            PortableStationCleanup.Attach(activeCraftTableInstance);
            StationSpawnAppearance.Play(activeCraftTableInstance);
            CardenMilestoneRewards.CardUsed(34);
            CardenSfx.PlayPlacementPoof(activeCraftTableInstance.transform.position);
        }
        else
        {
            Debug.LogWarning("Crafting Table prefab or spawn point missing!");
        }
        EndActiveCardContext();

        craftTableSpawnInProgress = false;

        callHandCard();
    }

    public void callFarmRowsCard()
    {
        // Acts only on an active object tagged "Farm4SalePlot" under FarmToolSystem.
        var hit = FarmToolSystem.Instance != null ? FarmToolSystem.Instance.collidingObj : null;
        if (hit == null || !hit.activeInHierarchy || !hit.CompareTag("Farm4SalePlot")) return;
        var breakable = hit.GetComponent<FarmPlotbreakableLogic>();
        if (breakable != null)
        {
            // Option 0 is passed to TryPurchase. Pots pass 1 and beds pass 2. A refused purchase
            // leaves the interaction open, and a plot with no FarmPlotbreakableLogic still exits.
            const int rows = 0;
            if (!breakable.TryPurchase(hit, rows))
            {
                return;
            }
        }

        CallExitCard();
    }

    public void callFarmPotsCard()
    {
        // Same plot checks as the rows card, buying option 1.
        var hit = FarmToolSystem.Instance != null ? FarmToolSystem.Instance.collidingObj : null;
        if (hit == null || !hit.activeInHierarchy || !hit.CompareTag("Farm4SalePlot")) return;
        var breakable = hit.GetComponent<FarmPlotbreakableLogic>();
        if (breakable != null)
        {
            const int pots = 1;
            if (!breakable.TryPurchase(hit, pots))
            {
                return;
            }
        }

        CallExitCard();
    }

    public void callFarmBedCard()
    {
        // Same plot checks as the rows card, buying option 2.
        var hit = FarmToolSystem.Instance != null ? FarmToolSystem.Instance.collidingObj : null;
        if (hit == null || !hit.activeInHierarchy || !hit.CompareTag("Farm4SalePlot")) return;
        var breakable = hit.GetComponent<FarmPlotbreakableLogic>();
        if (breakable != null)
        {
            const int beds = 2;
            if (!breakable.TryPurchase(hit, beds))
            {
                return;
            }
        }

        CallExitCard();
    }

    public void callToolBoxCard()
    {
        // Each of these card-group switches stores a card id in placementCard, sets spawnHand,
        // then has CardManager reload the hand for that group.
        placementCard = 22;
        CardManagerScript.spawnHand = 5;
        CardManagerScript.LoadNewCardGroup();
    }

    public void callGardenToolBoxCard()
    {
        placementCard = 23;
        CardManagerScript.spawnHand = 5;
        CardManagerScript.LoadNewCardGroup();
    }

    /// <summary>
    /// Card 7 reaches this handler, and it changes nothing.
    /// </summary>
    public void callSleepCard()
    {
    }

    public void callCoin()
    {

    }
    public void callTentCard()
    {
        // Same exclusive prefab-reference invariant as the BBQ and Craft
        // Table; repeated taps before the next frame must not spawn twice.
        if (tentSpawnInProgress)
        {
            return;
        }

        if (!TryFindTentPlacement(out _))
        {
            CardenSfx.Play(CardenSfxId.PlacementBlocked);
            return;
        }

        tentSpawnInProgress = true;
        TestingHand.Instance.CloseUtilityHandFinal();

        SurfaceLockedSpawnPoint.Instance.groundLockEnabled = true;

        // Spawn next frame instead
        StartCoroutine(SpawnTentNextFrame());
    }


    IEnumerator SpawnTentNextFrame()
    {
        // The tent is tested again after the frame, through the tent-specific placement check.
        yield return null;
        if (!TryFindTentPlacement(out Vector3 tentPosition))
        {
            tentSpawnInProgress = false;
            EndActiveCardContext();
            CardenSfx.Play(CardenSfxId.PlacementBlocked);
            callHandCard();
            yield break;
        }

        // The old tent is destroyed only when a new one can actually be built, so a missing prefab
        // or spawn point keeps the existing tent.
        if (tentPrefab != null && PlayerSpawnPoint != null)
        {
            if (activeTentInstance != null)
            {
                activeTentInstance.SetActive(false);
                Destroy(activeTentInstance);
                activeTentInstance = null;
            }

            Quaternion spawnRotation = FlatPlacementRotation(PlayerSpawnPoint.rotation);
            activeTentInstance = Instantiate(
                tentPrefab,
                tentPosition,
                spawnRotation);
            // Besides the milestone, the tent's position is recorded by TentSuitcasePosition. A
            // TentGroundPlacement component is added when the prefab lacks one.
            CardenMilestoneRewards.CardUsed(47);
            TentSuitcasePosition.Record(activeTentInstance);
            CardenSfx.PlayPlacementPoof(activeTentInstance.transform.position);

            if (activeTentInstance.GetComponent<TentGroundPlacement>() == null)
            {
                activeTentInstance.AddComponent<TentGroundPlacement>();
            }
            StationSpawnAppearance.Play(activeTentInstance);

        }
        else
        {
            Debug.LogWarning("Tent prefab or spawn point missing!");
        }
        EndActiveCardContext();

        tentSpawnInProgress = false;

        // Returns to the hand only when a tent exists. After a missing-prefab warning with no
        // earlier tent, the tool is left as EndActiveCardContext set it.
        if (activeTentInstance != null)
        {
            callHandCard();
        }
    }

    bool TryFindTentPlacement(out Vector3 position)
    {
        // Position stays at zero and the result is false when there is no spawn point.
        position = Vector3.zero;
        if (PlayerSpawnPoint == null)
        {
            return false;
        }

        // Tests against the player transform and the current tent, using the spawn point and its
        // flattened rotation.
        return TentGroundPlacement.TryPreviewPlacement(tentPrefab, PlayerSpawnPoint.position,
            FlatPlacementRotation(PlayerSpawnPoint.rotation), out position,
            playerMovement.Instance != null ? playerMovement.Instance.transform : null,
            activeTentInstance != null ? activeTentInstance.transform : null);
    }

    bool TryFindStationPlacement(GameObject prefab, GameObject previous, out Vector3 position)
    {
        position = Vector3.zero;
        // The same test as the tent's, for any station prefab. It short-circuits to false, with a
        // zero position, when PlayerSpawnPoint is missing.
        return PlayerSpawnPoint != null &&
               TentGroundPlacement.TryPreviewPlacement(prefab, PlayerSpawnPoint.position,
                   FlatPlacementRotation(PlayerSpawnPoint.rotation), out position,
                   playerMovement.Instance != null ?
                       playerMovement.Instance.transform : null,
                   previous != null ? previous.transform : null);
    }




    //COOKING
    // Add fish ingredient
    public void callFishCard()
    {
        // Records 36 in placementCard. It adds a fish ingredient only when ToolSystem is touching
        // an object tagged "BBQFire" that has a CookingManager, and it does not consume the card
        // here.
        placementCard = 36;
        if (ToolSystem.Instance != null &&
            ToolSystem.Instance.collidingObj != null &&
            ToolSystem.Instance.collidingObj.CompareTag("BBQFire"))
        {
            CookingManager cooking = ToolSystem.Instance.collidingObj.GetComponent<CookingManager>();
            if (cooking != null && fishIngredientPrefab != null)
            {
                cooking.AddIngredient(fishIngredientPrefab);
                Debug.Log("Fish ingredient added to BBQ!");
            }
            else
            {
                Debug.LogWarning("CookingManager or FishPrefab missing!");
            }
        }
        else
        {
            Debug.Log("Not at BBQ — fish card won't add ingredient.");
        }
    }


    // Add Kabob ingredient
    public void callKabobCard()
    {
        // Same BBQ check as callFishCard, adding the kabob ingredient and recording 43.
        placementCard = 43;
        if (ToolSystem.Instance != null &&
            ToolSystem.Instance.collidingObj != null &&
            ToolSystem.Instance.collidingObj.CompareTag("BBQFire"))
        {
            CookingManager cooking = ToolSystem.Instance.collidingObj.GetComponent<CookingManager>();
            if (cooking != null && kabobIngredientPrefab != null)
            {
                cooking.AddIngredient(kabobIngredientPrefab);
                Debug.Log("Kabob ingredient added to BBQ!");
            }
            else
            {
                Debug.LogWarning("CookingManager or kabob missing!");
            }
        }
        else
        {
            Debug.Log("Not at BBQ — kabob card won't add ingredient.");
        }
    }

    // Add Steak ingredient
    public void callSteakCard()
    {
        // Same BBQ check as callFishCard, adding the steak ingredient and recording 53.
        placementCard = 53;
        if (ToolSystem.Instance != null &&
            ToolSystem.Instance.collidingObj != null &&
            ToolSystem.Instance.collidingObj.CompareTag("BBQFire"))
        {
            CookingManager cooking = ToolSystem.Instance.collidingObj.GetComponent<CookingManager>();
            if (cooking != null && steakIngredientPrefab != null)
            {
                cooking.AddIngredient(steakIngredientPrefab);
                Debug.Log("steak ingredient added to BBQ!");
            }
            else
            {
                Debug.LogWarning("CookingManager or steak missing!");
            }
        }
        else
        {
            Debug.Log("Not at BBQ — kabob card won't add ingredient.");
        }
    }

    //MORE FARM STUFF
    public void callFishingCard()
    {
        // Besides loading card group 5, this points CardUpgradeLogic at entry 3 of its cardIDList.
        // That list must have at least four entries.
        placementCard = 25;
        CardManagerScript.spawnHand = 5;
        CardManagerScript.LoadNewCardGroup();
        CardUpgradeLogicScript.currentCardData = CardUpgradeLogicScript.cardIDList[3];
    }

    public void callSeedCard()
    {
        // The selection is read before the tutorial check, but it is used only in the equip
        // branch.
        CardID selected = TestingHand.Instance.CurrentSelectedCard;

        if (!TutorialDialogueManager.Instance.isSeedExplained)
        {
            DialogueManager.Instance.pendingAction = callSeedCard;
            StartFirstUseTutorial(tutorialSeedInk);
            DialogueManager.Instance.DialogHUDAnimator.SetBool("show", true);
            ActionMapManager.Instance.DialogueMapActive();
            TutorialDialogueManager.Instance.isSeedExplained = true;
            TutorialDialogueManager.Instance.SaveLearningProgress();
        }
        else
        {
            // The seed tool equips like other tools, then resets the widgets instead of showing a
            // tool widget.
            if (selected == null)
            {
                Debug.LogWarning("Seed called with no selected card");
                return;
            }

            // Basic setup
            CallBasicTool(ToolSystem.ToolType.Seed, selected);

            // Custom behavior
            HUDLogicScript.widgetReset();

            TestingHand.Instance.CloseUtilityHandFinal();
            TestingHand.Instance.ShowHeldCard(TestingHand.Instance.selectedCard);
        }
    }

    //FOOD CHOP

    public void callStewPotCard()
    {
        // These switch the hand to card group 2 (stew pot) or 3 (pan chop). placementCard is not
        // touched.
        CardManagerScript.spawnHand = 2;
        CardManagerScript.LoadNewCardGroup();
    }

    public void callPanChopCard()
    {
        CardManagerScript.spawnHand = 3;
        CardManagerScript.LoadNewCardGroup();
    }
    public void callPlaceStewCard()
    {
        placementCard = 27;
        CardManagerScript.spawnHand = 5;
        CardManagerScript.LoadNewCardGroup();
    }


    //UTILITY CALLS

    public void callBaitChangeCard()
    {
        // Loads card group 6 with the utility-hand map, then sets the rod animator's
        // BaitChangeCard bool. FishingRodAnimator must be set by an earlier rod equip.
        clearUtilityHand();
        CardManagerScript.spawnHand = 6;
        CardManagerScript.LoadNewCardGroup();
        ActionMapManagerScript.UtilityHandMapActive();

        FishingRodAnimator.SetBool("BaitChangeCard", true);
    }

    public void callBaitType1()
    {
        //ID - 61
    }
    public void callBaitType2()
    {
        //ID - 62
        Debug.Log("call em!");
    }

    public void callBaitType3()
    {
        //ID - 63
        Debug.Log("call em!");
    }

    public void callBaitType4()
    {
        //ID - 64
        Debug.Log("call em!");
    }

    public void callBaitType5()
    {
        //ID - 65
        Debug.Log("call em!");
    }

    public void callDirtCard()
    {
        // The dirt card goes through the same construction-material path that CallCardByID tries
        // before its switch.
        TryUseConstructionMaterial(TestingHand.Instance?.CurrentSelectedCard);
    }

    bool TryUseConstructionMaterial(CardID card)
    {
        // Returns false, changing nothing, for a missing, locked or used-up card.
        if (card == null || card.isLocked || card.quantity <= 0)
        {
            return false;
        }

        // Only ids 90, 1 and 2 count as materials (Dirt, Branch and Log). Any other id gives null,
        // so the method returns false.
        string material = card.idNumber == 90 ? "Dirt" :
            card.idNumber == 1 ? "Branch" : card.idNumber == 2 ? "Log" : null;
        // An open terminal takes priority over the object ToolSystem is touching when looking for
        // the build slot.
        GameObject active = ToolSystem.Instance != null
            ? ToolSystem.Instance.ActiveTerminal != null ? ToolSystem.Instance.ActiveTerminal : ToolSystem.Instance.collidingObj
            : null;
        var slot = active != null ? active.GetComponentInChildren<farmPlotBuildStats>() : null;
        // The slot must accept one unit, so a full or missing slot keeps the card and CallCardByID
        // goes on to its switch.
        if (slot == null || material == null || !slot.AddMaterial(material, 1))
        {
            return false;
        }

        // One card is taken per accepted unit. A card that reaches zero stays in the inventory
        // here.
        card.ConsumeQuantity();
        CardenMilestoneRewards.CardUsed(card);

        if (HeldCardQuantity != null)
        {
            HeldCardQuantity.text = "X" + card.quantity.ToString();
        }

        // Closes the interaction once the slot reports that its finished object has spawned.
        if (slot.hasSpawnedPostBuildObj)
        {
            CallExitCard();
        }

        return true;
    }

    // Change Coal Value
    public void CallCoal()
    {
        // Coal, logs and coins each contribute one unit through HandleResource.
        Debug.Log("COAL PRESSED");
        HandleResource("Coal", 1);
    }

    // Change Log Value
    public void CallLogs()
    {
        Debug.Log("LOG PRESSED");
        HandleResource("Log", 1);
    }

    public void CallCoins()
    {
        HandleResource("Coin", 1);
    }

    // Whether the held coin card can be contributed to the active upgrade terminal.
    public bool CanContributeCoins
    {
        // True only for an unlocked coin card, id 132, aimed at an HQ or dock upgrade terminal. An
        // open terminal wins over the touched object, and parents are searched including inactive
        // ones.
        get
        {
            CardID selected = TestingHand.Instance?.CurrentSelectedCard;
            GameObject target = ToolSystem.Instance?.ActiveTerminal ??
                ToolSystem.Instance?.collidingObj;
            return selected != null && selected.idNumber == 132 &&
                !selected.isLocked && target != null &&
                (target.GetComponentInParent<HQUpgradeTerminal>(true) != null ||
                 target.GetComponentInParent<DockUpgradeTerminal>(true) != null);
        }
    }

    public void FillCoins()
    {
        // Requests int.MaxValue coins, so the terminal's TryContributeCoins decides how many it
        // takes.
        HandleResource("Coin", int.MaxValue);
    }

    void HandleResource(string type, int requestedAmount = 1)
    {
        CardID selected = TestingHand.Instance != null ? TestingHand.Instance.CurrentSelectedCard : null;
        // Coins are checked against coinFXScript.Balance instead of the card's quantity, so a coin
        // card can be spent while any balance remains.
        if (selected == null || selected.isLocked ||
            (type == "Coin" ? coinFXScript.Balance : selected.quantity) <= 0)
        {
            return;
        }

        // Each type must match its card: Coin 132, Coal 12, Log 2. Any other type maps to -1,
        // which no card matches.
        int expectedId = type == "Coin" ? 132 : type == "Coal" ? 12 : type == "Log" ? 2 : -1;
        if (selected.idNumber != expectedId)
        {
            return;
        }

        GameObject target = ToolSystem.Instance?.ActiveTerminal ??
            ToolSystem.Instance?.collidingObj;
        if (target == null)
        {
            return;
        }

        bool accepted = false;
        // An HQ terminal found in the parents takes priority. The dock is tried only when there is
        // no HQ.
        var hq = target.GetComponentInParent<HQUpgradeTerminal>(true);
        if (hq != null)
        {
            accepted = type == "Coin" ? hq.TryContributeCoins(requestedAmount) :
                hq.TryAddFromCard(type);
        }
        else
        {
            var dock = target.GetComponentInParent<DockUpgradeTerminal>(true);
            if (dock != null)
            {
                accepted = type == "Coin" ? dock.TryContributeCoins(requestedAmount) :
                    dock.TryAddFromCard(type);
            }
        }

        if (accepted)
        {
            // A coin card's count is refreshed from the balance instead of consumed. Other
            // resources remove one card and leave the tool context.
            if (type == "Coin")
            {
                selected.RefreshCoinQuantity();
                CardenMilestoneRewards.CardUsed(selected);
                CardenSfx.Play(CardenSfxId.QuestUpdateMonetary);
            }
            else
            {
                ConsumeCard(selected);
            }
        }
        else if (type == "Coin")
        {
            // A refused coin payment plays the terminal-close sound. A refused coal or log does
            // nothing.
            CardenSfx.Play(CardenSfxId.TerminalClose);
        }
    }

    void ConsumeCard(CardID selected)
    {
        // Takes one card, reports the use, removes the card at zero, then returns to the Hand
        // tool.
        selected.ConsumeQuantity();
        CardenMilestoneRewards.CardUsed(selected);
        if (selected.quantity <= 0)
        {
            CardManagerScript.RemoveCardByID(selected.idNumber);
        }
        EndActiveCardContext();
    }

    /// <summary>
    /// Restore the default hand when leaving a card interaction.
    /// </summary>
    public void CallExitCard()
    {
        // Exit is refused during a pause, a conversation menu, or while either upgrade terminal is
        // building.
        if (CardenPauseMenu.IsConversationBlockingMenu || CardenPauseMenu.IsPaused)
        {
            return;
        }

        GameObject exitTarget = ToolSystem.Instance != null ?
            ToolSystem.Instance.collidingObj : null;
        HQUpgradeTerminal exitHQ = exitTarget != null ?
            exitTarget.GetComponentInParent<HQUpgradeTerminal>(true) : null;
        DockUpgradeTerminal exitDock = exitTarget != null ?
            exitTarget.GetComponentInParent<DockUpgradeTerminal>(true) : null;
        if ((exitHQ != null && exitHQ.IsBuilding) ||
            (exitDock != null && exitDock.IsBuilding))
        {
            return;
        }
        // Plays the closing chest sound for whichever terminal is being left, then ends the
        // terminal interaction.
        if (exitHQ != null && ToolSystem.Instance.HQTerminal != null)
        {
            CardenSfx.CloseTerminalChest(ToolSystem.Instance.HQTerminal);
        }
        if (exitDock != null && ToolSystem.Instance.DockTerminal != null)
        {
            CardenSfx.CloseTerminalChest(ToolSystem.Instance.DockTerminal);
        }
        ToolSystem.Instance?.EndTerminalInteraction();
        // In card group 9 at a CookingManager, leaving starts cooking. If an interaction was
        // active, ExitBBQInteraction takes over the exit and the rest of this reset is skipped.
        if (CardManager.Instance != null && CardManager.Instance.spawnHand == 9 &&
            ToolSystem.Instance != null && ToolSystem.Instance.collidingObj != null)
        {
            CookingManager cookingManager = ToolSystem.Instance.collidingObj.GetComponent<CookingManager>();
            if (cookingManager != null)
            {
                GameObject activeBBQ = cookingManager.gameObject;
                bool wasInteracting = ToolSystem.Instance.isInteractingWithObject;
                cookingManager.TryStartCooking();
                if (wasInteracting)
                {
                    ToolSystem.Instance.ExitBBQInteraction(activeBBQ);
                    return;
                }
            }
        }

        if (ToolSystem.Instance != null)
        {
            ToolSystem.Instance.isInteractingWithObject = false;

            // Also reset utility-open state if needed
            if (ToolSystem.Instance.SystemManagerScript != null)
            {
                ToolSystem.Instance.SystemManagerScript.isUtilityHandOpen = false;
            }

            // If camera was opened through ToolSystem
            if (ToolSystem.Instance.collidingObjCamera != null)
            {
                ToolSystem.Instance.collidingObjCamera.SetActive(false);
            }

        }

        // 1. Reset card-hand state
        if (CardManager.Instance != null)
        {
            // The card group goes back to 0 before the hand is re-equipped, so CardManager is in
            // its default group first.
            CardManager.Instance.spawnHand = 0;
        }

        // Generic interaction exits return through normal card selection.
        if (CardManager.IsDefaultHandUnlocked(HandCardID))
        {
            callHandCard();
        }

        // 2. Restore held card
        if (TestingHand.Instance != null)
        {
            // The utility hand closes and the selected card is shown again. A plot the farm tool
            // is touching also closes its UI.
            TestingHand.Instance.CloseUtilityHandFinal();

            if (TestingHand.Instance.selectedCard != null)
            {
                TestingHand.Instance.ShowHeldCard(TestingHand.Instance.selectedCard);
            }
            else
            {
                Debug.LogWarning("Exit card: No selected card to restore");
            }

            if (FarmToolSystem.Instance != null &&
                FarmToolSystem.Instance.collidingObj != null)
            {
                PlotFinalSetupLogic plot = FarmToolSystem.Instance
                    .collidingObj.GetComponent<PlotFinalSetupLogic>();
                if (plot != null)
                {
                    plot.OnClosePlotUI();
                }
            }
        }

        // 3. HUD cleanup
        if (HUDLogic.Instance != null)
        {
            HUDLogic.Instance.MoveLeftSideHUD(false);
        }

        // 4. Input map reset
        if (ActionMapManagerScript != null)
        {
            // Restores the use-tool input map, raycasting and movement, so the player can walk and
            // look again.
            ActionMapManagerScript.UseToolMapActive();
        }

        // 5. Reset raycast and movement
        if (RaycastShowAlert.Instance != null)
        {
            RaycastShowAlert.Instance.allowRaycast = true;
        }

        if (playerMovement.Instance != null)
        {
            playerMovement.Instance.CanMove = true;
            playerMovement.Instance.CanLook = true;
        }

        Debug.Log("Exit card → standard hand restored");
    }


    public void cardCallingOrganizer()
    {
        // Entry point for using the selected card. It only logs when nothing is selected.
        CardID card = TestingHand.Instance.CurrentSelectedCard;

        if (card == null)
        {
            Debug.LogWarning("No card selected");
            return;
        }

        CallCardByID(card);
    }

    void CallCardByID(CardID card)
    {
        if (card == null)
        {
            return;
        }

        // Cards that may not appear in the hand right now, with the editor state taken into
        // account, do nothing.
        if (!CardManager.CanShowInHand(card,
            HomeEditorManager.Instance != null && HomeEditorManager.Instance.isEditorOpen))
        {
            return;
        }

        // In the editor hand (spawnHand 15), unlocked Editor cards always go to placement before
        // any other rule.
        if (!card.isLocked && card.cardTypes != null &&
            card.cardTypes.Contains(CardID.CardType.Editor) &&
            CardManager.Instance != null && CardManager.Instance.spawnHand == 15)
        {
            CallPlacementCard(card.idNumber);
            return;
        }

        // Empty cards are refused unless they are the default hand, a farm plot choice or a menu
        // card. Menu cards keep working at zero quantity.
        if (!card.IsDefaultHand && !card.IsFarmPlotChoice && card.quantity <= 0)
        {
            if (card.cardTypes == null || !card.cardTypes.Contains(CardID.CardType.menu))
            {
                return;
            }
        }

        // Locked cards play the blocked sound.
        if (card.isLocked)
        {
            Debug.Log("Card is locked: " + card.cardName);
            CardenSfx.Play(CardenSfxId.PlacementBlocked);
            return;
        }

        if (IsPortableStationCard(card))
        {
            // A portable station card first arms placement and shows the preview. Only a second
            // use, while it is still armed and the hand is settled in the Closed state, falls
            // through to the station's own call and spawns it.
            if (!HasArmedStationPlacement || armedStationCard != card ||
                TestingHand.Instance.CurrentState != TestingHand.HandState.Closed ||
                TestingHand.Instance.IsTransitioning)
            {
                ArmStationPlacement(card);
                return;
            }
        }

        // A material accepted by a build slot stops here. A log (id 2) not taken by a slot then
        // falls through to CallLogs in the switch.
        if (TryUseConstructionMaterial(card))
        {
            return;
        }

        // Dispatch on idNumber. Ids 1, 98 and 99 are matched but do nothing, and several food ids
        // share callApple.
        switch (card.idNumber)
        {
            case 46:
                callAxeCard();
                break;
            case 1:
                break;
            case 2:
                CallLogs();
                break;
            case 4:
                callFishingCard();
                break;
            case 5:
                callSeedCard();
                break;
            case 6:
                callGardenToolBoxCard();
                break;
            case 7:
                callSleepCard();
                break;
            case 8:
                callStewPotCard();
                break;
            case 10:
                callPanChopCard();
                break;
            case 11:
                callApple();
                break;
            case 12:
                CallCoal();
                break;
            case 13:
                callApple();
                break;
            case 14:
                callApple();
                break;
            case 15:
                callBerries();
                break;
            case 16:
                callApple();
                break;
            case 17:
                callNut();
                break;
            case 24:
                CallExitCard();
                break;
            case 29:
                callCarrot();
                break;
            case 30:
                CallSlingShotCard();
                break;
            case 31:
                callHandCard();
                break;
            case 32:
                callBBQCard();
                break;
            case 34:
                callCraftTableCard();
                break;
            case 35:
                CallFishingRodCard(); break;
            case 36:
                callFishCard();
                break;
            case 47:
                callTentCard();
                break;
            case 43:
                callKabobCard();
                break;
            case 45:
                callPickAxeCard();
                break;

            case 49:
                callShovelCard();
                break;
            case 53:
                callSteakCard();
                break;
            case 59:
                callWaterCan();
                break;
            case 61:
                callBaitType1();
                break;
            case 62:
                callBaitType2();
                break;
            case 63:
                callBaitType3();
                break;
            case 64:
                callBaitType4();
                break;
            case 65:
                callBaitType5();
                break;
            case 70:
                callFarmRowsCard();
                break;
            case 71:
                callFarmPotsCard();
                break;
            case 72:
                callFarmBedCard();
                break;
            case 73:
            case 74:
            case 75:
                // Seed cards 73 to 75 pass their crop type and prefab to the farm tool instead of
                // equipping the seed tool.
                FarmToolSystem.Instance.CallSeedCard(card.cropType, card.cropPrefab);
                break;
            case 76:
                callHammerCard();
                break;
            case 88:
                callNetCard();
                break;
            case 89:
                callWalkieTalkieCard();
                Debug.Log("Walkie Talkie card selected — waiting for explicit use");
                break;
            case 90:
                callDirtCard();
                break;



            // EDITOR
            case 91:
                callCrateCard();
                break;
            case 92:
                callChairCard();
                break;
            case 93:
                callTableCard();
                break;
            case 94:
                callBarrelCard();
                break;
            case 95:
                callClothsLineCard();
                break;
            case 96:
                callMailBoxCard();
                break;
            case 97:
                callLetter();
                break;
            case 100:
                callBench();
                break;
            case 101:
                callChestStorage();
                break;
            case 102:
                callSign();
                break;
            case 103:
                callSolarPanel();
                break;
            case 104:
                callWaterWell();
                break;
            case 105:
                callGameSystem();
                break;
            case 106:
                callSafetyHorse();
                break;
            case 107:
                callGlasses();
                break;
            case 108:
                callTrashCan();
                break;
            case 109:
                callClayPot();
                break;
            case 110:
                callSquarePot();
                break;
            case 111:
                callCirclePot();
                break;
            case 112:
                callBook();
                break;
            case 113:
                callTreeOne();
                break;
            case 114:
                callTreeTwo();
                break;
            case 115:
                callTreeThree();
                break;
            case 116:
                callTreeFour();
                break;
            case 117:
                callTreeFive();
                break;
            case 118:
                callRockOne();
                break;
            case 119:
                callRockTwo();
                break;
            case 120:
                callRockThree();
                break;
            case 121:
                callRockFour();
                break;
            case 132:
                CallCoins();
                break;
            case 77:
            case 78:
            case 79:
                CallCookedFood();
                break;
            case 138:
                CallPepperFood();
                break;
            case 153:
                CallCoconutFood();
                break;
            case 98:
                break;
            case 99:
                break;
            case 123:
                callEditorBush1();
                break;
            case 124:
                callEditorBush2();
                break;
            case 125:
                callEditorBush3();
                break;
            case 126:
                callEditorBush4();
                break;
            case 127:
                callEditorMushroom1();
                break;
            case 128:
                callEditorMushroom2();
                break;
            case 129:
                callEditorMushroom3();
                break;
            case 130:
                callEditorMushroom4();
                break;
            default:
                // Ids with no case still place, when they are editor cards with an editor prefab.
                if (CardManager.IsEditorCard(card) && card.editorPrefab != null)
                {
                    CallPlacementCard(card.idNumber);
                }
                else
                {
                    Debug.Log("No action defined for this card.");
                }
                break;
        }
    }

    public void clearUtilityHand()
    {
        var ogCards = TestingHand.Instance.cards;
    }



    //OTher
    public void CallNotification(InputAction.CallbackContext context)
    {
        // Reacts only to the press's start phase. It shows a bubble named after the object
        // ToolSystem is touching, with the apple bubble sprite.
        if (context.started && !context.performed) // Trigger only on the first press, ignore HOLD
        {
            NotificationManagerScript.InstantiatePrefab(ToolSystemScript.collidingObj.name, NotificationManagerScript.AppleBubble);
        }
    }

    void LateUpdate()
    {
        // The preview refresh runs before the cursor check, so it still happens when no cursor dot
        // is assigned.
        RefreshStationPreview();
        if (cursorHUDPoint == null)
        {
            return;
        }

        // Show ONLY in normal free-roam: camera open OR default/move/tool
        // gameplay HUD with gameplay menus closed.
        bool show = ShouldShowGameplayDot();
        // SetActive is called only when visibility changes, not every frame.
        if (cursorHUDPoint.activeSelf != show)
        {
            cursorHUDPoint.SetActive(show);
        }
    }

    bool ShouldShowGameplayDot()
    {
        // Checks run in a fixed order. Station placement or a pending spawn, pause, field guide,
        // developer menu, dialogue and active fishing all hide the dot before the camera exception
        // is reached.
        if (HasArmedStationPlacement || tentSpawnInProgress ||
            bbqSpawnInProgress || craftTableSpawnInProgress)
        {
            return false;
        }

        // Gameplay menus, Field Guide, developer menu and dialogue never
        // draw this gameplay point.
        if (CardenPauseMenu.IsPaused)
        {
            return false;
        }

        var runtime = systemManagerScript != null ? systemManagerScript : systemManager.Instance;
        if (runtime != null && runtime.IsFieldGuideVisible)
        {
            return false;
        }

        if (defaultMapNav.Instance != null && defaultMapNav.Instance.isDeveloperOpen)
        {
            return false;
        }

        if (DialogueManager.Instance != null && DialogueManager.Instance.IsDialogueRunning())
        {
            return false;
        }

        var fishingDotManager = FishingManager.Instance;
        if (fishingDotManager != null && fishingDotManager.isActiveAndEnabled)
        {
            // Hidden while casting, while a bobber is out, or while the
            // fishing mini-game is past the equipped state.
            if (fishingDotManager.isHoldingCast || fishingDotManager.bobberActive ||
                fishingDotManager.CurrentState != FishingManager.FishingState.Idle &&
                fishingDotManager.CurrentState != FishingManager.FishingState.Equipped)
            {
                return false;
            }
        }

        // Photography is allowed so taking a photo still gives aim feedback.
        if (systemManagerScript != null && systemManagerScript.isCameraOpen)
        {
            return true;
        }

        if (CardenPauseMenu.IsPaused ||
            ActionMapManagerScript == null || playerMovementScript == null ||
            !playerMovementScript.isActiveAndEnabled || !playerMovementScript.CanMoveNow ||
            !playerMovementScript.CanLook)
        {
            return false;
        }

        // Only the DefaultMap, MoveMap and UseToolMap action maps count as free roam. Any other
        // map hides the dot.
        string active = ActionMapManagerScript.actionMap1Name;
        if (active != "DefaultMap" && active != "MoveMap" && active != "UseToolMap")
        {
            return false;
        }

        if (systemManagerScript != null && systemManagerScript.IsAnyMenuOpen)
        {
            return false;
        }

        if (defaultMapNav.Instance != null && defaultMapNav.Instance.isDeveloperOpen)
        {
            return false;
        }

        if (DialogueManager.Instance != null && DialogueManager.Instance.IsDialogueRunning())
        {
            return false;
        }

        if (ToolSystemScript != null && ToolSystemScript.isInteractingWithObject)
        {
            return false;
        }

        // Only a settled hand in the Closed state counts as default.
        if (TestingHand.Instance != null)
        {
            // A hand that is moving, or not Closed, hides the dot. With no TestingHand at all, the
            // check is skipped.
            if (TestingHand.Instance.IsTransitioning ||
                TestingHand.Instance.CurrentState != TestingHand.HandState.Closed)
            {
                return false;
            }
        }

        return true;
    }


    void Update()
    {

        //Slingshot Animator
        if (playerMovementScript != null && ToolSystemScript != null && SlingShotAnimator != null)
        {
            // Check if slingshot is equipped and player is moving
            bool shouldMove = playerMovementScript.isMoving &&
                  ToolSystemScript.currentTool == ToolSystem.ToolType.SlingShot;

            // "Moving" is true only while the player moves with the slingshot as the current tool.
            // It is skipped while no slingshot animator is assigned.
            slingMoving.Set(SlingShotAnimator, shouldMove);
        }


        //FishingRod Animator
        if (playerMovementScript != null && ToolSystemScript != null && FishingRodAnimator != null)
        {
            // Check if fishing rod is equipped and player is moving
            bool shouldMove = playerMovementScript.isMoving &&
                  ToolSystemScript.currentTool == ToolSystem.ToolType.FishingRod;

            // Same rule for the fishing rod's animator.
            fishingMoving.Set(FishingRodAnimator, shouldMove);
        }


    }

    public void resetToHand()
    {
        // Shows the hand card's sprite and name without changing ActiveCard or the tool.
        targetImage.sprite = HandCardID.cardNormal;
        HeldCardName.text = HandCardID.cardName.ToString();
    }

    IEnumerator EnableSlingshotInputDelay()
    {
        // Waits 0.3 seconds and ends. It is started once for each newly built slingshot.
        yield return new WaitForSeconds(0.3f);
    }

    void OnDisable()
    {
        // Every instance drops its armed station, preview and pop. Only the live singleton also
        // stops its coroutines and resets its flags.
        armedStationCard = null;
        stationPreview.Hide();
        StopCardSwitchPop();
        if (Instance != this)
        {
            return;
        }

        StopAllCoroutines();
        isEating = false;
        // Spawn coroutines stopped here never release the ground lock. It is released only when
        // one of them held it.
        bool stationOwnedGroundLock = tentSpawnInProgress || bbqSpawnInProgress ||
            craftTableSpawnInProgress;
        tentSpawnInProgress = bbqSpawnInProgress = craftTableSpawnInProgress = false;
        replacingBrokenTool = false;
        if (stationOwnedGroundLock && SurfaceLockedSpawnPoint.Instance != null)
        {
            SurfaceLockedSpawnPoint.Instance.groundLockEnabled = false;
        }
    }

    void OnDestroy()
    {
        stationPreview.Dispose();
        StopCardSwitchPop();
        if (Instance == this)
        {
            Instance = null;
        }
    }

    void OnEnable()
    {
        // Re-claims the empty singleton slot, for example when the object is enabled again after
        // another instance cleared it.
        if (Instance == null)
        {
            Instance = this;
        }
    }

    void Awake()
    {
        // A second instance disables itself in Awake, so its OnEnable never runs and it never
        // takes over Instance.
        if (Instance != null && Instance != this)
        {
            enabled = false;
            return;
        }
        Instance = this;
        cardData = HandCardID;
    }
    public void CallPepperFood()
    {
        CardID selected = TestingHand.Instance != null ? TestingHand.Instance.CurrentSelectedCard : null;
        // Pepper (id 138) eats without a notification bubble, and a pepper card at zero is not
        // removed here.
        if (selected == null || selected.idNumber != 138 || selected.quantity <= 0 ||
            !edibleFoodCardDefaults())
        {
            return;
        }

        selected.ConsumeQuantity();
        CardenMilestoneRewards.CardUsed(selected);
        soundManager.Instance?.PlaySFX("FoodChomp");
        HungerMeterScript.AddHungerGrown();
    }

    public void CallCoconutFood()
    {
        CardID selected = TestingHand.Instance != null ? TestingHand.Instance.CurrentSelectedCard : null;
        if (selected == null || selected.idNumber != 153)
        {
            return;
        }

        // A coconut card found at zero is removed without eating. The bubble uses the card's own
        // name and sprite.
        if (selected.quantity <= 0)
        {
            CardManagerScript.RemoveCardByID(selected.idNumber);
            return;
        }

        if (!edibleFoodCardDefaults())
        {
            return;
        }

        NotificationManagerScript?.InstantiatePrefab(selected.cardName, selected.cardNormal);
        HungerMeterScript.AddHungerBasic();
        selected.ConsumeQuantity();
        CardenMilestoneRewards.CardUsed(selected);
        soundManager.Instance?.PlaySFX("FoodChomp");

        if (selected.quantity <= 0)
        {
            CardManagerScript.RemoveCardByID(selected.idNumber);
        }
    }

    void CallCookedFood()
    {
        CardID selected = TestingHand.Instance != null ? TestingHand.Instance.CurrentSelectedCard : null;
        // Cooked food covers ids 77 to 79 inclusive and adds hunger through AddHungerCooked. Its
        // bubble uses the card name with a null sprite.
        if (selected == null || selected.idNumber < 77 || selected.idNumber > 79 ||
            selected.quantity <= 0)
        {
            return;
        }

        if (!edibleFoodCardDefaults())
        {
            return;
        }

        selected.ConsumeQuantity();
        HungerMeterScript.AddHungerCooked();
        CardenMilestoneRewards.CardUsed(selected);
        soundManager.Instance?.PlaySFX("FoodChomp");
        NotificationManagerScript?.InstantiatePrefab(selected.cardName.ToString(), null);

        if (selected.quantity <= 0)
        {
            CardManagerScript.RemoveCardByID(selected.idNumber);
        }
    }

    public bool IsEating => isEating;

    public bool edibleFoodCardDefaults()
    {
        // Refused while the cooldown runs or while time is stopped (timeScale 0). A full hunger
        // meter shakes the card instead.
        if (isEating || Time.timeScale <= 0f)
        {
            return false;
        }

        if (HungerMeter.Instance.currentHunger >= HungerMeter.Instance.maxHunger)
        {
            TestingHand.Instance?.ShakeFullFoodCard();
            return false;
        }

        // From here the eat is committed. The cooldown starts, the FX spawn, and the previously
        // selected card object plays the eat animation over 0.5.
        isEating = true;

        StartCoroutine(EatCooldownRoutine());

        // Spawn FX
        spawnFoodFX();

        if (CardHandsAnimationLogicScript != null && CardHandsLogicScript != null &&
            CardHandsLogicScript.previouslySelectedObject != null)
        {
            CardHandsAnimationLogicScript.SuccessfullyEatFoodCardAnimation(
                CardHandsLogicScript.previouslySelectedObject, 0.5f);
        }

        return true;
    }

    IEnumerator EatCooldownRoutine()
    {
        // With the default eatCooldown of 0.5, isEating clears half a second after the bite.
        yield return new WaitForSeconds(eatCooldown);
        isEating = false;
    }

    void StopCardSwitchPop()
    {
        // Killed without completing. The scale is then snapped back to rest, so an interrupted pop
        // never leaves the card at 0.94 or 1.08.
        cardSwitchPop?.Kill(false);
        cardSwitchPop = null;
        if (cardSwitchPopTarget != null)
        {
            cardSwitchPopTarget.localScale = cardSwitchRestScale;
        }
    }

    void PlayCardSwitchPop()
    {
        // Does nothing in edit mode or without a target image.
        if (!Application.isPlaying || targetImage == null)
        {
            return;
        }

        StopCardSwitchPop();
        if (cardSwitchPopTarget == null)
        {
            // Animate only the sized Forward Card.
            for (Transform parent = targetImage.transform; parent != null; parent = parent.parent)
            {
                if (parent.name == "Forward Card")
                {
                    cardSwitchPopTarget = parent;
                    break;
                }
            }
            if (cardSwitchPopTarget == null)
            {
                return;
            }
            cardSwitchRestScale = cardSwitchPopTarget.localScale;
        }

        var poppedTarget = cardSwitchPopTarget;
        // With a rest scale of 1, the card snaps to 0.94, grows to 1.08 in 0.08 s, then settles
        // back to 1 in 0.14 s. SetUpdate(true) runs it on unscaled time, so it still plays while
        // time is stopped.
        poppedTarget.localScale = cardSwitchRestScale * .94f;
        // The Forward Card can be destroyed during the pop. Kill the tween with
        // the target's lifetime so it never writes localScale on a dead object.
        cardSwitchPop = DOTween.Sequence()
            .Append(poppedTarget.DOScale(cardSwitchRestScale * 1.08f, .08f)
                .SetEase(Ease.OutCubic))
            .Append(poppedTarget.DOScale(cardSwitchRestScale, .14f)
                .SetEase(Ease.OutQuad))
            .SetUpdate(true)
            .SetLink(poppedTarget.gameObject, LinkBehaviour.KillOnDestroy);
    }

    void ApplyHeldCardLayout(CardID cardID)
    {
        if (targetImage == null || cardID == null)
        {
            return;
        }

        // Copies the card's layout to the held image: size, anchored position, scale and rotation.
        RectTransform holder = targetImage.rectTransform;
        targetImage.sprite = cardID.cardNormal;
        holder.sizeDelta = cardID.childImageLayout.WidthHeight;
        holder.anchoredPosition = cardID.childImageLayout.anchoredPos;
        Vector2 scale = cardID.childImageLayout.Scale;
        // Axe and net art is mirrored horizontally, so a layout scale of (1.2, 1.2) becomes (-1.2,
        // 1.2).
        if (cardID.toolType == ToolSystem.ToolType.Axe ||
            cardID.toolType == ToolSystem.ToolType.Net)
        {
            scale.x = -scale.x;
        }
        holder.localScale = new Vector3(scale.x, scale.y, 1f);
        Vector2 rotation = cardID.childImageLayout.Rotation;
        // Only portable station cards use the layout's Z rotation. Every other card is drawn with
        // Z at 0.
        holder.localEulerAngles = new Vector3(
            rotation.x, rotation.y, IsPortableStationCard(cardID) ?
                cardID.childImageLayout.ZRotation : 0f);
        targetImageBack.color = cardID.childImageLayout.imageColor;
        Debug.Log("Called xox");
    }

    // Returns to the Hand tool; the optional callback runs before the reset.
    public void EndActiveCardContext(System.Action onBeforeReset = null)
    {
        // When the Hand tool is already current, nothing runs, not even the callback.
        if (ToolSystem.Instance.currentTool == ToolSystem.ToolType.Hand)
        {
            return;
        }

        onBeforeReset?.Invoke();

        ToolSystem.Instance.SwitchTool(ToolSystem.ToolType.Hand);
        // Resets CardUpgradeLogic to entry 4 of its cardIDList, along with the tool map, widgets
        // and default card state. The list must have at least five entries.
        CardUpgradeLogicScript.currentCardData = CardUpgradeLogicScript.cardIDList[4];
        ActionMapManagerScript.UseToolMapActive();
        HUDLogicScript.widgetReset();
        defaultCardCalls();
    }

    public void OnWalkieTalkieEnded()
    {
        // Clears the dialog visual and the tool use state, sets the walkie back to Idle, restores
        // the default input map, and shows the held card again.
        DialogueManager.Instance.ShowDialogVisual(DialogueManager.DialogVisualType.None);
        ToolSystem.Instance.currentUseState = ToolSystem.ToolUsageState.None;
        WalkieTalkieManager.Instance.SetState(WalkieTalkieManager.WalkieState.Idle);
        ActionMapManager.Instance.EnableDefaultMap();
        TestingHand.Instance.ShowCurrentHeldCard();
    }
    public bool IsReplacingBrokenTool => replacingBrokenTool;

    /// <summary>
    /// Final durability loss for the equipped tool. The tool body is removed
    /// first; after the tear animation the card is either removed or replaced.
    /// </summary>
    public void DestroyCurrentToolCardAndReturnToHand()
    {
        // A break already being handled is ignored.
        if (replacingBrokenTool)
        {
            return;
        }

        // Only an active card that uses durability and has none left is handled.
        CardID broken = ActiveCard;
        if (broken == null || !broken.UsesDurability || broken.CanUseDurability)
        {
            return;
        }

        replacingBrokenTool = true;
        // RetireBrokenCopy decides the outcome. If it provides a replacement, the card is
        // re-equipped after the tear; otherwise the card is torn and removed. The rod and
        // slingshot objects are destroyed either way.
        bool replacedFromSave = broken.RetireBrokenCopy();
        DestroySlingShot();
        DestroyFishingRod();

        if (!replacedFromSave)
        {
            StartCoroutine(TearFinalToolCard(broken));
            return;
        }

        StartCoroutine(ReplaceBrokenTool(broken));
    }

    IEnumerator TearFinalToolCard(CardID broken)
    {
        // The try/finally clears replacingBrokenTool once the tear and removal finish.
        try
        {
            TestingHand hand = TestingHand.Instance;
            yield return ToolCardTear.PlayCard(
                broken, hand != null ? hand.GetToolBreakVisual(broken) : null);

            if (hand != null)
            {
                hand.RemoveCardByCardID(broken);
            }
            // Returns to the hand only if the broken card is still the active one, so a tool
            // chosen during the tear is left alone.
            if (ActiveCard == broken)
            {
                callHandCard();
            }
        }
        finally
        {
            replacingBrokenTool = false;
        }
    }

    IEnumerator ReplaceBrokenTool(CardID replacement)
    {
        TestingHand hand = TestingHand.Instance;
        yield return ToolCardTear.PlayCard(
            replacement, hand != null ? hand.GetToolBreakVisual(replacement) : null);

        // The replacement is re-equipped only if it is still active and the tool has returned to
        // Hand. Otherwise the flag clears and nothing more happens.
        if (hand == null || ActiveCard != replacement ||
            ToolSystem.Instance == null || ToolSystem.Instance.currentTool != ToolSystem.ToolType.Hand)
        {
            replacingBrokenTool = false;
            yield break;
        }

        // Hide the held card until it has finished moving before re-equipping.
        hand.SetHeldCardVisible(false);
        // Waits the held card's move duration plus 0.05 s, for example 0.3 becomes 0.35 s, then
        // checks the same conditions again.
        yield return new WaitForSeconds(hand.HeldCardMoveDuration + .05f);

        try
        {
            if (ActiveCard != replacement || ToolSystem.Instance.currentTool != ToolSystem.ToolType.Hand)
            {
                yield break;
            }

            // Rods and slingshots rebuild their objects. Other tools only need CallBasicTool. The
            // held card is shown again after the equip.
            if (replacement.toolType == ToolSystem.ToolType.FishingRod)
            {
                EquipFishingRod(replacement);
            }
            else if (replacement.toolType == ToolSystem.ToolType.SlingShot)
            {
                EquipSlingshot(replacement);
            }
            else
            {
                CallBasicTool(replacement.toolType, replacement);
            }

            hand.SetHeldCardVisible(true);
        }
        finally
        {
            replacingBrokenTool = false;
        }
    }

    public void callBushCard()
    {
        // Sends id 97 to CallPlacementCard.
        CallPlacementCard(97);
    }

    public void callTableCard()
    {
        // Each of these fixed-id wrappers sends one editor card id to CallPlacementCard.
        // CallCardByID calls them for ids 91 to 130.
        CallPlacementCard(93);               // Table ID 93
    }
    public void callChairCard()
    {
        CallPlacementCard(92);               // Chair ID 92
    }
    public void callCrateCard()
    {
        CallPlacementCard(91);               // Crate ID 91
    }
    public void callClothsLineCard()
    {
        CallPlacementCard(95);
    }

    public void callBarrelCard()
    {
        CallPlacementCard(94);
    }

    public void callMailBoxCard()
    {
        CallPlacementCard(96);
    }

    public void callBench()
    {
        CallPlacementCard(100);
    }

    public void callChestStorage()
    {
        CallPlacementCard(101);
    }

    public void callSign()
    {
        CallPlacementCard(102);
    }

    public void callSolarPanel()
    {
        CallPlacementCard(103);
    }

    public void callWaterWell()
    {
        CallPlacementCard(104);
    }

    public void callGameSystem()
    {
        CallPlacementCard(105);
    }

    public void callSafetyHorse()
    {
        CallPlacementCard(106);
    }

    public void callGlasses()
    {
        CallPlacementCard(107);

    }

    public void callTrashCan()
    {
        CallPlacementCard(108);
    }

    public void callClayPot()
    {
        CallPlacementCard(109);

    }

    public void callSquarePot()
    {
        CallPlacementCard(110);

    }

    public void callCirclePot()
    {
        CallPlacementCard(111);

    }

    public void callBook()
    {
        CallPlacementCard(112);

    }
    public void callTreeOne()
    {
        CallPlacementCard(113);

    }

    public void callTreeTwo()
    {
        CallPlacementCard(114);
    }

    public void callTreeThree()
    {
        CallPlacementCard(115);
    }

    public void callTreeFour()
    {
        CallPlacementCard(116);
    }

    public void callTreeFive()
    {
        CallPlacementCard(117);
    }
    public void callRockOne()
    {
        CallPlacementCard(118);
    }

    public void callRockTwo()
    {
        CallPlacementCard(119);
    }

    public void callRockThree()
    {
        CallPlacementCard(120);
    }

    public void callRockFour()
    {
        CallPlacementCard(121);
    }

    public void callEditorBush1()
    {
        CallPlacementCard(123);
    }

    public void callEditorBush2()
    {
        CallPlacementCard(124);
    }

    public void callEditorBush3()
    {
        CallPlacementCard(125);
    }

    public void callEditorBush4()
    {
        CallPlacementCard(126);
    }

    public void callEditorMushroom1()
    {
        CallPlacementCard(127);
    }

    public void callEditorMushroom2()
    {
        CallPlacementCard(128);
    }

    public void callEditorMushroom3()
    {
        CallPlacementCard(129);
    }

    public void callEditorMushroom4()
    {
        CallPlacementCard(130);
    }
}
