/*
 * Routes the player's single "use" and "close" inputs to whichever tool, station, NPC or pickup is
 * targeted, and unwinds each interaction afterwards. Raycast enter and exit callbacks fill
 * collidingObj along with its camera, hold point, slider and effects references. OnUseAnyTool and
 * InteractWorld then act on that target according to currentTool, and the per-tool handlers start
 * coroutines for swings, digs and catches. Each coroutine captures toolActionVersion or
 * netActionVersion and stops once SwitchTool, CancelObjectToolAction or a finished repair bumps
 * the counter. isInteractingWithObject locks the current target until OnClose, SwitchTool,
 * PerformHardReset or an exit method clears it. Targeting must come before use, because the
 * handlers read only the references that targeting cached.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;

public class ToolSystem : MonoBehaviour
{
    /// <summary>
    /// Set by HandleNPC when a dialogue starts. Cleared by EndInteraction, PerformHardReset, or
    /// Update once ShouldReleaseInactiveConversation reports the story has ended. While true,
    /// IsPerformingAction stays true.
    /// </summary>
    public bool isTalkingToNPC;
    /// <summary>
    /// When false, InteractWorld ignores hand taps on NPCs that sit under a CheckpointTrigger. NPCs
    /// without that trigger are unaffected.
    /// </summary>
    public bool isInsideNPCZone;
    public BugCollector RockBugCollection;
    /// <summary>
    /// Gate for rock-lift bug spawns. RockBugCooldownRoutine holds it false for rockBugCooldownTime
    /// seconds after a bug spawns. PerformHardReset restarts that routine if it was interrupted.
    /// </summary>
    public bool canSpawnRockBug = true;
    public float rockBugCooldownTime = 10f;
    /// <summary>
    /// Effect spawned at a lifted rock when the spawn roll in TrySpawnRockBug finds no bug.
    /// </summary>
    public GameObject noBugPoof;
    public GameObject smallPoof;
    public Animator npcAnimator;

    //Trash Variables
    [Header("Trash Pickup System")]
    public Transform holdPoint;
    /// <summary>
    /// Trash item currently parented to holdPoint. Update re-pins it to the hold point every frame,
    /// and a second tap in HandleTrash throws it and clears this field.
    /// </summary>
    private GameObject heldTrashObject;
    public float throwForce = 5f;
    public NPCSharedLogic currentNPC;
    /// <summary>
    /// True while a suitcase unpack step runs or CloseSuitcaseAndRemove is waiting. HandleSuitcase
    /// ignores taps while it is set, and it counts toward IsPerformingAction.
    /// </summary>
    private bool suitcaseBusy;
    /// <summary>
    /// Suitcase being closed, kept so PerformHardReset can restart the close after
    /// StopAllCoroutines kills the running coroutine.
    /// </summary>
    private GameObject closingSuitcase;
    /// <summary>
    /// Time.frameCount of the last ExitCraftTable that left a crafting interaction; -1 means none
    /// yet. OnClose compares it to the current frame so one press cannot exit crafting and then
    /// also run the rest of the close path.
    /// </summary>
    private int craftingExitFrame = -1;

    /// <summary>
    /// When false, HandleSuitcase swallows every suitcase tap (returns true) without advancing any
    /// step.
    /// </summary>
    public bool canPickUpItems;
    /// <summary>
    /// SwitchTool maps None to Hand, so currentTool never holds None after a switch.
    /// </summary>
    public enum ToolType { None, Hand, Axe, Hammer, PickAxe, Shovel, WaterCan, Seed, SlingShot, FishingRod, Net, WalkieTalkie }
    /// <summary>
    /// Assigned in Awake or OnEnable only when empty, and cleared in OnDestroy only by the owning
    /// instance. A second instance disables itself in Awake.
    /// </summary>
    public static ToolSystem Instance { get; private set; }
    /// <summary>
    /// True only while the active instance is interacting with an object under the CraftTable use
    /// state. OnClose and TryUseLetterTable read it to route or refuse input.
    /// </summary>
    public static bool IsCraftingInteraction =>
        Instance != null &&
        Instance.isInteractingWithObject &&
        Instance.currentUseState == ToolUsageState.CraftTable;

    /// <summary>
    /// True only during the frame in which ExitCraftTable recorded a crafting exit. OnClose reads
    /// it to drop the duplicate close that the same button press would otherwise cause.
    /// </summary>
    public static bool CraftingExitConsumedThisFrame =>
        Instance != null && Instance.craftingExitFrame == Time.frameCount;
    public UseHammerTool UseHammerToolScript;
    public breakableLogic breakableLogicScript;
    public UseSlingShot UseSlingShotScript;
    public ActionMapManager ActionMapManagerScript;
    public CardHandsAnimationLogic CardHandsAnimationLogicScript;
    public cardActionsLogic cardActionsLogicScript;
    public useAxeTool useAxeToolScript;
    public UsePickAxeTool UsePickAxeToolScript;
    public UseShovelTool UseShovelToolScript;
    public useWaterCanTool useWaterCanToolScript;
    public VelocityThrowCardLogic VelocityThrowCardLogicScript;
    public FishingLogic FishingLogicscript;
    public craftingTable craftingTableScript;
    public systemManager SystemManagerScript;
    public playerMovement playerMovementScript;
    public CardManager CardManagerScript;
    public NotificationManager NotificationManagerScript;
    public PhotographyLogic PhotographyLogicScript;
    public Animator unpackSuitCaseAnim;

    /// <summary>
    /// Aggregate busy flag that TryInteractWithTerminal, CanStartTutorialGreeting and
    /// TryStartCaptainBoardingConversation check. Any swing, dig, pending net catch, suitcase step,
    /// card animation, dialogue or active pour makes it true.
    /// </summary>
    public bool IsPerformingAction =>
        isInteractingWithObject ||
        isTalkingToNPC ||
        isShoveling ||
        breakInProgress ||
        axeSwingInProgress ||
        pickAxeSwingInProgress ||
        hammerSwingInProgress ||
        netCatchPending ||
        suitcaseBusy ||
        isCardUseAnimPlaying ||
        (useWaterCanToolScript != null && useWaterCanToolScript.IsPouring);

    /// <summary>
    /// Central lock for the current target. While it is set, TryRaycastInteraction ignores new
    /// hits, HandleExit keeps the references, hideOutline leaves the outline on, and Update cancels
    /// object tools whose target disappears.
    /// </summary>
    public bool isInteractingWithObject;
    /// <summary>
    /// Debounce for HandleHQTerminal. UnlockHQUse clears it after 0.1 s, and PerformHardReset
    /// clears it directly because StopAllCoroutines would otherwise leave it stuck.
    /// </summary>
    private bool hqUseLocked;
    private bool DockUseLocked;
    private GameObject activeTerminal;
    /// <summary>
    /// Closest point on the terminal collider to the player when the session began, stored in the
    /// terminal's local space. Storing it locally means the exit check still follows the terminal
    /// if the terminal moves.
    /// </summary>
    private Vector3 terminalLocalAnchor;
    /// <summary>
    /// Walk-away radius fixed when the session begins. It is never below 3 units.
    /// </summary>
    private float terminalExitDistance;
    public GameObject ActiveTerminal => activeTerminal;

    /// <summary>
    /// Records where the player stood relative to the terminal and derives the exit radius as the
    /// larger of 3 and that distance plus 0.75. Example: standing 2 units from the collider gives
    /// max(3, 2.75) = 3; standing 4 units away gives 4.75. Without a collider or a player, the
    /// terminal's pivot and a radius of 3 are used.
    /// </summary>
    private void BeginTerminalInteraction(GameObject terminal)
    {
        activeTerminal = terminal;
        playerMovement movement = playerMovement.Instance;
        Collider terminalCollider = terminal.GetComponent<Collider>();
        Vector3 sourcePoint = terminalCollider != null && movement != null
            ? terminalCollider.ClosestPoint(movement.transform.position)
            : terminal.transform.position;
        terminalLocalAnchor = terminal.transform.InverseTransformPoint(sourcePoint);
        terminalExitDistance = movement != null
            ? Mathf.Max(3f, Vector3.Distance(movement.transform.position, sourcePoint) + 0.75f)
            : 3f;
        if (movement != null)
        {
            // Leaves the player free to walk while the terminal hand is open. Walking out of range
            // is the exit that UpdateTerminalWalkAway watches for.
            movement.CanMove = true;
        }
    }

    public void EndTerminalInteraction()
    {
        activeTerminal = null;
    }

    /// <summary>
    /// Runs every Update and closes an open terminal session through the card exit path once the
    /// player walks beyond terminalExitDistance or the terminal deactivates.
    /// </summary>
    private void UpdateTerminalWalkAway()
    {
        if (activeTerminal == null)
        {
            return;
        }

        // Once CardManager's spawnHand holds any value other than 16, the stored terminal is
        // dropped without calling the exit card, so later frames skip all checks.
        if (CardManager.Instance == null || CardManager.Instance.spawnHand != 16)
        {
            EndTerminalInteraction();
            return;
        }

        // Pausing only suspends the distance test; the session is kept.
        if (CardenPauseMenu.IsPaused || CardenPauseMenu.IsConversationBlockingMenu)
        {
            return;
        }

        HQUpgradeTerminal hqTerminal = activeTerminal.GetComponentInParent<HQUpgradeTerminal>(true);
        DockUpgradeTerminal dockTerminal = activeTerminal.GetComponentInParent<DockUpgradeTerminal>(true);
        // A terminal that is building never closes on distance, whichever of the two terminal
        // types owns the hit object.
        if ((hqTerminal != null && hqTerminal.IsBuilding) || (dockTerminal != null && dockTerminal.IsBuilding))
        {
            return;
        }

        playerMovement movement = playerMovement.Instance;
        if (movement == null)
        {
            return;
        }

        // Converts the stored local anchor back to world space on every frame, so a moved terminal
        // is measured correctly.
        Vector3 terminalPoint = activeTerminal.transform.TransformPoint(terminalLocalAnchor);
        // Compares squared lengths to avoid a square root. Example: a radius of 3 gives a
        // threshold of 9, so a player 3.1 units away (9.61) triggers the exit.
        if (!activeTerminal.activeInHierarchy ||
            (movement.transform.position - terminalPoint).sqrMagnitude > terminalExitDistance * terminalExitDistance)
        {
            // Exits through cardActionsLogic rather than EndTerminalInteraction, so the hand and
            // card state unwind the same way as a manual exit.
            cardActionsLogic.Instance?.CallExitCard();
        }
    }
    public ToolType currentTool = ToolType.Hand;
    public SpriteRenderer flagSpriteRenderer;
    public GameObject axePrefab;
    public GameObject HammerPrefab;
    public GameObject pickAxePrefab;
    public GameObject shovelPrefab;
    public GameObject waterCanPrefab;
    public GameObject EmptyHolePrefab;
    public GameObject SeedPrefab;
    public GameObject WateringPrefab;
    public GameObject polaroidCamera;
    public GameObject poof;
    public GameObject collidingCameraHoldPoint;
    public GameObject collidingLootFXPoint;
    public GameObject collidingShovelHoldPoint;
    public GameObject collidingPickAxeHoldPoint;
    public GameObject collidingObj;
    public GameObject ObjModel;
    public GameObject bugSpawnTest;
    public GameObject collidingObjCamera;
    public GameObject sleepHoverCam;
    public GameObject innerCam;
    public GameObject BBQPrefabSpawn;
    public GameObject SpawnPointPlayer;
    private bool hasUsedNetOnce;

    public GameObject particleFX;
    public GameObject craftingTableHUD;
    public GameObject LetterTableHUD;


    public Animator HQTerminal;
    public Animator DockTerminal;



    /// <summary>
    /// Live instances of the held tool models. Each is created lazily by its InstantiateOrMove
    /// method and destroyed by its Clear method, except the axe, which is hidden instead.
    /// </summary>
    private GameObject axe;
    private GameObject hammer;
    private GameObject pickAxe;
    private GameObject shovel;
    private GameObject waterCan;
    /// <summary>
    /// Instantiated flags track whether a tool model or anvil spawn exists. clearAnyBools and the
    /// Clear methods reset them.
    /// </summary>
    private bool AxeInstantiated;
    private bool axeSwingInProgress;
    private bool HammerInstantiated;
    private bool PickAxeInstantiated;
    private bool pickAxeSwingInProgress;
    private bool hammerSwingInProgress;
    /// <summary>
    /// Set when the hammer is pressed mid-swing. PerformHammerSwing repeats one repair afterwards
    /// if the fence is still the live target.
    /// </summary>
    private bool hammerSwingQueued;
    private bool ShovelInstantiated;
    private bool WaterCanInstantiated;

    public bool canEnterCollider;
    public bool isPlayerHoldingTool;
    public bool isShoveling;

    public Volume postProcessingVolume;
    private DepthOfField depthOfField;

    public GameObject SuitCaseRadio;
    public GameObject SuitCaseFieldBook;
    public GameObject SuitCaseMap;
    public GameObject SuitCaseGlasses;
    public GameObject SuitCaseCamera;
    public GameObject SuitCaseBook;
    public GameObject SuitGameSystem;
    public GameObject WidgetIcon1;
    public GameObject WidgetIcon2;
    public GameObject WidgetIcon3;

    [Header("Boat packing display (separate from island unpacking)")]
    public GameObject BoatPackedCamera;
    public GameObject BoatPackedGlasses;
    public GameObject BoatPackedGame;
    public GameObject BoatPackedBook;
    /// <summary>
    /// Number of distinct packed boat items that AreBoatItemsPacked requires.
    /// </summary>
    private const int requiredBoatPackedItems = 4;
    /// <summary>
    /// Source objects packed into the boat suitcase. Because it is a set, packing the same object
    /// twice counts only once toward the requirement.
    /// </summary>
    private readonly HashSet<GameObject> packedBoatItems = new HashSet<GameObject>();

    public int PackedBoatItemCount => packedBoatItems.Count;
    /// <summary>
    /// True once four distinct source objects have been packed, e.g. camera, glasses, game and
    /// book.
    /// </summary>
    public bool AreBoatItemsPacked => PackedBoatItemCount >= requiredBoatPackedItems;
    public enum ToolUsageState
    {
        None,
        PickAxe,
        Shovel,
        SlingShot,
        Hand,
        WaterCan,
        FishingRod,
        Seed,
        BackHandCard,
        CraftTable,
        LetterTable,
        PullFish,
        RevealFish,
        TouchingWater,
        MailBox,
        WalkieTalkie
    }
    public ToolUsageState currentUseState = ToolUsageState.None;
    /// <summary>
    /// True while a regenerating breakable finishes its 0.4 s break sequence in
    /// FinalizeBreakAfterDelay. It counts toward IsPerformingAction.
    /// </summary>
    public bool breakInProgress;

    public Image fillImage;
    /// <summary>
    /// Indexed 0 to 2 by UpdateFillImage from high to low health. Fewer than three entries disables
    /// the swap.
    /// </summary>
    public Sprite[] fillSprites;
    public GameObject VelocityHUD;
    public GameObject collidingAxeHoldPoint;
    public GameObject dropDownConfirm;

    /// <summary>
    /// Tag whitelists, one per tool, consulted at the end of IsValidToolTarget and by
    /// TryRaycastInteraction. Component-based rules earlier in IsValidToolTarget take priority over
    /// them.
    /// </summary>
    public List<string> interactiveAxeTags = new List<string> { "Bamboo-Interactive" };
    public List<string> interactivePickAxeTags = new List<string> { "Test" };
    public List<string> interactiveShovelTags = new List<string> { "Test" };
    public List<string> interactiveHandTags = new List<string> { "Test" };
    public List<string> interactiveWaterCanTags = new List<string> { "Test" };
    public List<string> interactiveSeedTags = new List<string> { "Test" };
    public List<string> interactiveNetTags = new List<string> { "Test" };
    public List<string> interactiveHammerTags = new List<string> { "Test" };
    public List<string> interactiveMasterList = new List<string> { "Test" };

    private int fishingRodState;
    /// <summary>
    /// True means the next press frames the target and places the tool before swinging. Cleared on
    /// that press, and set again by a finished break, a cancel or a tool switch.
    /// </summary>
    private bool isFirstPickAxeUse = true;
    private bool isFirstAxeUse = true;
    public bool isFirstHammerUse = true;

    public GameObject FishPrefab;
    public GameObject SteakPrefab;
    public GameObject KabobPrefab;

    private float cooldownTime = 1f;
    private bool isCooldownActive;

    public Slider HealthSlider;
    public BreakableScriptable durabilityHealth;
    public Animator collidingRockAnimator;
    public GameObject heldCard;
    private bool isCardUseAnimPlaying;
    private GameObject fishingRodInstance;

    /// <summary>
    /// Bumped by SwitchTool, CancelObjectToolAction and CompleteFenceRepair. Swing, dig and break
    /// coroutines capture it at start and stop silently once it differs.
    /// </summary>
    private int toolActionVersion;
    private bool netCatchPending;
    /// <summary>
    /// Same scheme for net catches, also bumped by clearAnyBools, so a queued CatchAfterDelay does
    /// nothing after any reset.
    /// </summary>
    private int netActionVersion;
    /// <summary>
    /// Suitcase unpack progress, from 0 to 8. HandleSuitcase increments it per tap and stops
    /// accepting taps at 8.
    /// </summary>
    public int suitcaseStep;

    /// <summary>
    /// Water added to a final plot per pour through PlotFinalSetupLogic.TryAddWater.
    /// </summary>
    public const float plotWaterPerUse = 20f;

    /// <summary>
    /// Parameters for one SmoothDamp step toward targetValue applied to the health slider when a
    /// pickaxe target is acquired. currentVelocity carries the damping state between calls.
    /// </summary>
    public float targetValue = 1f;
    public float smoothTime = 0.5f;
    private float currentVelocity;
    /// <summary>
    /// While true, Update adds elapsed seconds to cardActionsLogic.launchVelocity each frame.
    /// </summary>
    private bool slingShotTimerRunning;

    /// <summary>
    /// Decides whether a tool may act on an object. The checks run in a fixed order and the first
    /// matching rule decides. Example: a VineAxeCuttable with a shovel tag still returns false for
    /// the shovel, because the vine rule returns before the tag lists are reached. Null or inactive
    /// targets are always rejected.
    /// </summary>
    public bool IsValidToolTarget(ToolType tool, GameObject target)
    {
        if (target == null || !target.activeInHierarchy)
        {
            return false;
        }
        // The letter table is accepted for the hand before the fixed-furniture rule, so it stays
        // usable even if it counts as furniture.
        if (tool == ToolType.Hand && target.CompareTag("LetterTable"))
        {
            return true;
        }
        // Fixed boat furniture is rejected for every other tool.
        if (BoatDockFurniture.IsFixedFurniture(target))
        {
            return false;
        }
        // A rock with a RockLiftCycle trigger is a net target, so OnUseNet can lift it instead of
        // swinging at a bug.
        if (tool == ToolType.Net && IsLiftableRock(target))
        {
            return true;
        }
        // Stumps accept only watering when CanWater is true or digging when CanDig is true. Every
        // other tool is refused even if the stump's tag appears in a list.
        if (target.TryGetComponent<TreeStumpRegrowth>(out TreeStumpRegrowth stump))
        {
            return (tool == ToolType.WaterCan && stump.CanWater) ||
                (tool == ToolType.Shovel && stump.CanDig);
        }
        if (tool == ToolType.Hand && target.TryGetComponent<TreeAppleDrop>(out TreeAppleDrop appleTree) && appleTree.CanShake)
        {
            return true;
        }
        if (tool == ToolType.Shovel && target.TryGetComponent<DeadFoliage>(out DeadFoliage deadFoliage) && deadFoliage.canDigWithShovel)
        {
            return true;
        }
        // Vines accept only the axe, which cuts them, and the hand, which shakes them.
        if (target.GetComponent<VineAxeCuttable>() != null)
        {
            return tool == ToolType.Axe || tool == ToolType.Hand;
        }
        if (target.CompareTag("AnvilRepairTable"))
        {
            return tool == ToolType.Axe || tool == ToolType.PickAxe || tool == ToolType.Shovel;
        }
        if (target.CompareTag("WaterPoint"))
        {
            return tool == ToolType.WaterCan;
        }
        if (target.CompareTag("Water") && tool == ToolType.FishingRod)
        {
            return true;
        }
        if (target.GetComponent<PlotFinalSetupLogic>() != null)
        {
            return tool == ToolType.Hand || tool == ToolType.WaterCan;
        }
        // Fallback by tag list. Tools without a list (fishing rod, slingshot, walkie-talkie, none)
        // get null and return false here, so the fishing rod only reaches water through the
        // earlier rule.
        List<string> tags = tool switch
        {
            ToolType.Axe => interactiveAxeTags,
            ToolType.PickAxe => interactivePickAxeTags,
            ToolType.Shovel => interactiveShovelTags,
            ToolType.Hammer => interactiveHammerTags,
            ToolType.WaterCan => interactiveWaterCanTags,
            ToolType.Seed => interactiveSeedTags,
            ToolType.Net => interactiveNetTags,
            ToolType.Hand => interactiveHandTags,
            _ => null
        };
        return tags != null && tags.Contains(target.tag);
    }

    /// <summary>
    /// Requires the equipped tool to match and the current collidingObj to pass IsValidToolTarget.
    /// Anvils skip the breakable test. With requireBreakable, this also overwrites
    /// breakableLogicScript from the target and needs durability above 0.
    /// </summary>
    private bool CanUseTarget(ToolType tool, bool requireBreakable = false)
    {
        if (currentTool != tool || !IsValidToolTarget(tool, collidingObj))
        {
            return false;
        }
        if (collidingObj.CompareTag("AnvilRepairTable"))
        {
            return true;
        }
        if (!requireBreakable)
        {
            return true;
        }
        breakableLogicScript = collidingObj.GetComponent<breakableLogic>();
        return breakableLogicScript != null && breakableLogicScript.currentDurability > 0;
    }

    /// <summary>
    /// Prefers the card active in cardActionsLogic and falls back to TestingHand's selected card.
    /// Returns null when neither card's toolType matches the requested tool.
    /// </summary>
    public CardID EquippedToolCard(ToolType tool)
    {
        CardID card = cardActionsLogicScript != null ? cardActionsLogicScript.ActiveCard : null;
        if (card == null && TestingHand.Instance != null)
        {
            card = TestingHand.Instance.CurrentSelectedCard;
        }
        return card != null && card.toolType == tool ? card : null;
    }

    /// <summary>
    /// Single entry point for the use button, called for each input phase. Earlier handlers that
    /// consume the press (terminal, storage box, walkie, station placement, wrong-card switch) stop
    /// it before any tool logic runs.
    /// </summary>
    public void OnUseAnyTool(InputAction.CallbackContext context)
    {
        if (CardenPauseMenu.IsPaused)
        {
            return;
        }

        // The terminal check runs first so a press that opens a terminal never also fires the
        // equipped tool.
        if (HandleTerminalInput(context))
        {
            return;
        }

        // The storage box also sees the press while it owns world input, even if a tool other than
        // the hand is equipped.
        if (currentTool == ToolType.Hand || CardStorageBox.OwnsWorldInput)
        {
            if (CardStorageBox.HandleWorldInput(context))
            {
                return;
            }
        }

        // The walkie acts only on performed; started and canceled phases are swallowed so they
        // reach no other handler.
        if (currentTool == ToolType.WalkieTalkie)
        {
            if (context.performed)
            {
                WalkieTalkieManager.Instance?.HandleWalkieUse();
            }
            return;
        }

        if (cardActionsLogicScript != null && cardActionsLogicScript.HandleStationPlacementInput(context))
        {
            return;
        }

        if (WrongCardSwitch.Handle(context))
        {
            return;
        }

        Debug.Log($"[UseAnyTool] phase={context.phase} device={context.control?.device}");

        // An open or moving utility hand blocks presses. Canceled phases still pass, so a held
        // fishing cast can always be released.
        if (!context.canceled && TestingHand.Instance != null)
        {
            if (TestingHand.Instance.IsTransitioning ||
                TestingHand.Instance.CurrentState != TestingHand.HandState.Closed)
            {
                return;
            }
        }

        // Fishing is driven by press and release rather than performed. A press reels when the
        // manager accepts reel input and otherwise starts a held cast; a release ends both.
        if (currentTool == ToolType.FishingRod)
        {
            if (FishingManager.Instance == null) return;

            if (context.started)
            {
                if (FishingManager.Instance.CanAcceptReelInput)
                {
                    FishingManager.Instance.ReelFish();
                }
                else
                {
                    FishingManager.Instance.BeginHoldCast();
                }
            }

            if (context.canceled)
            {
                FishingManager.Instance.EndReelInput();
                FishingManager.Instance.ReleaseCast();
            }
            return;
        }

        // All remaining tools act once per press, on the performed phase.
        if (!context.performed)
        {
            return;
        }

        // Every accepted tool press plays the held card's select animation and a pop sound, even
        // if the tool handler then rejects the target.
        if (CardHandsAnimationLogicScript != null && heldCard != null)
        {
            CardHandsAnimationLogicScript.cardHandSelectAnim(heldCard);
            soundManager.Instance.PlayRandom("UISinglePop");
        }

        switch (currentTool)
        {
            case ToolType.Axe: OnUseAxe(); break;
            case ToolType.Hammer: OnUseHammer(); break;
            case ToolType.PickAxe: OnUsePickAxe(); break;
            case ToolType.Shovel: OnUseShovel(); break;
            // The watering can refills when the raycast reports a water refill target and
            // otherwise pours. Both paths use this one button.
            case ToolType.WaterCan:
                if (RaycastShowAlert.Instance != null &&
                    RaycastShowAlert.Instance.TryGetWaterRefillTarget(out _))
                {
                    onFillWaterCan();
                }
                else
                {
                    onUseWaterCan();
                }
                break;
            case ToolType.Net: OnUseNet(); break;
            case ToolType.Hand: onUseHand(); break;
            case ToolType.Seed: OnUseSeed(); break;
            case ToolType.WalkieTalkie: OnUseWalkieTalkie(); break;
        }
    }

    /// <summary>
    /// Bamboo chopping uses its own sound id; other axe hits draw from the random chop group.
    /// </summary>
    private void PlayToolSound()
    {
        if (soundManager.Instance == null)
            return;

        switch (currentTool)
        {
            case ToolType.Axe:
                if (collidingObj != null && collidingObj.CompareTag("Bamboo-Interactive"))
                {
                    CardenSfx.Play(CardenSfxId.BambooWoodChop);
                }
                else
                {
                    soundManager.Instance.PlayRandom("AxeChopGroup");
                }
                break;

            case ToolType.Hammer:

                soundManager.Instance.PlayRandom("HammerHitGroup");
                break;

            case ToolType.PickAxe:

                soundManager.Instance.PlayRandom("RockHit-Group");
                break;

            case ToolType.Shovel:

                soundManager.Instance.PlayRandom("ShovelDigGroup");
                break;

            case ToolType.Net:

                soundManager.Instance.PlayRandom("NetSwingGroup");
                break;

            case ToolType.Hand:

                soundManager.Instance.PlayRandom("InteractConfirm");
                break;
        }
    }

    void OnUseWalkieTalkie()
    {
        Debug.Log("Walkie used.");

        if (WalkieTalkieManager.Instance == null)
            return;

        WalkieTalkieManager.Instance.HandleWalkieUse();
    }

    /// <summary>
    /// Handles the anvil for axe, pickaxe and shovel. The first press spawns the tool through
    /// spawnAction and shows its material card. Each later press plays the mallet animation only if
    /// WidgetLogic's first-use flag for that branch is already true, then sets the flag, so the
    /// first repeat only arms it. Returns true whenever a spawn point exists, and false on other
    /// targets or with no spawn point.
    /// </summary>
    bool TryAnvilTool(ToolType toolType, Action spawnAction)
    {
        if (collidingObj != null && collidingObj.CompareTag("AnvilRepairTable"))
        {
            if (WidgetLogic.Instance.anvilToolSpawnPoint != null)
            {
                switch (toolType)
                {
                    case ToolType.Axe:
                        if (!AxeInstantiated)
                        {
                            spawnAction();
                            AxeInstantiated = true;
                            Debug.Log("Spawned Axe on Anvil.");
                            WidgetLogic.Instance.displayMaterialCard();
                            hideOutline();
                        }
                        else
                        {
                            if (WidgetLogic.Instance.firstPickAxeAnvilUse)
                            {
                                WidgetLogic.Instance.callMalletAnim();
                            }
                            WidgetLogic.Instance.firstPickAxeAnvilUse = true;
                        }
                        break;

                    case ToolType.PickAxe:
                        if (!PickAxeInstantiated)
                        {
                            spawnAction();
                            PickAxeInstantiated = true;
                            WidgetLogic.Instance.displayMaterialCard();
                            Debug.Log("Spawned PickAxe on Anvil.");
                            hideOutline();
                        }
                        else
                        {
                            if (WidgetLogic.Instance.firstPickAxeAnvilUse)
                            {
                                WidgetLogic.Instance.callMalletAnim();
                            }
                            WidgetLogic.Instance.firstPickAxeAnvilUse = true;

                        }
                        break;
                    case ToolType.Shovel:
                        if (!ShovelInstantiated)
                        {
                            spawnAction();
                            ShovelInstantiated = true;
                            WidgetLogic.Instance.displayMaterialCard();
                            Debug.Log("Spawned Shovel on Anvil.");
                            hideOutline();
                        }
                        else
                        {
                            if (WidgetLogic.Instance.firstShovelAnvilUse)
                            {
                                WidgetLogic.Instance.callMalletAnim();
                            }
                            WidgetLogic.Instance.firstShovelAnvilUse = true;
                        }
                        break;

                }

                // The anvil camera turns on for every branch that reached the spawn-point check.
                collidingObjCamera?.SetActive(true);
                return true;
            }
            else
            {
                Debug.LogWarning("Anvil spawn point is not set.");
            }
        }
        return false;
    }
    /// <summary>
    /// Holds isCooldownActive true for cooldownTime seconds (1 by default).
    /// </summary>
    IEnumerator ActivateCooldown()
    {
        isCooldownActive = true;
        yield return new WaitForSeconds(cooldownTime);
        isCooldownActive = false;
    }

    /// <summary>
    /// Runs after every Update each frame so props already collected stay hidden.
    /// </summary>
    void LateUpdate()
    {
        WidgetUnlockProgress.HideCollectedProps(this);
    }

    /// <summary>
    /// Deactivates the object instead of destroying it, after a pickup effect at its pose. This
    /// lets restored progress turn it back on.
    /// </summary>
    void Poof(GameObject obj)
    {
        if (obj == null)
            return;

        SpawnPickupParticle(obj.transform.position, obj.transform.rotation);
        obj.SetActive(false);
    }

    public void onUseHand()
    {
        if (currentTool != ToolType.Hand) return;
        InteractWorld();
    }

    /// <summary>
    /// Hand interaction against RaycastShowAlert's last hit rather than collidingObj. The handlers
    /// are tried in a fixed priority order and the first one that claims the object ends the call.
    /// </summary>
    public void InteractWorld()
    {
        if (CardenPauseMenu.IsPaused || CardenPauseMenu.IsConversationBlockingMenu)
        {
            return;
        }

        if (TryInteractWithTerminal())
        {
            return;
        }

        GameObject obj = RaycastShowAlert.Instance != null
            ? RaycastShowAlert.Instance.lastHitObject
            : null;

        if (TryUseLetterTable(obj)) return;

        // Magnetic tap-collect runs before the null check, so it can collect even when the ray hit
        // nothing.
        magnetic mag = playerMovement.Instance != null
            ? playerMovement.Instance.GetComponent<magnetic>()
            : null;
        if (mag != null && mag.TryTapCollect(Camera.main))
        {
            return;
        }

        Debug.Log("Hand hit: " + obj);
        if (obj == null) { Debug.Log("Hand use ignored: no interactable object."); return; }

        CardStorageBox storage;
        if (obj.TryGetComponent(out storage))
        {
            storage.TryOpen();
            return;
        }

        HQ3WindowInteraction windowInteraction;
        if (obj.TryGetComponent(out windowInteraction))
        {
            windowInteraction.TryToggle();
            return;
        }

        RecordPlayerInteraction recordPlayer;
        if (obj.TryGetComponent(out recordPlayer))
        {
            recordPlayer.TryNextRecord();
            return;
        }

        BoatShopStockItem boatStockItem;
        if (obj.TryGetComponent(out boatStockItem))
        {
            boatStockItem.TrySelect();
            return;
        }

        if (obj.CompareTag("SleepZone"))
        {
            if (HQTentSleep.IsUpgradeBlocked(obj))
            {
                return;
            }
            SleepManager.Instance?.EnterSleep();
            return;
        }

        if (obj.TryGetComponent(out TreeAppleDrop appleTree))
        {
            appleTree.ShakeByHand(obj.transform.position - transform.position);
            return;
        }

        VineAxeCuttable vine = obj.GetComponentInParent<VineAxeCuttable>();
        if (vine != null) { vine.HitWithHand(transform.position); return; }

        if (EditorInteractiveManager.Instance.HandleEditorBush(obj)) return;

        BoatCaptainMovement captain = obj.GetComponentInParent<BoatCaptainMovement>();
        if (captain != null && captain.IsMerchantMode)
        {
            HandleNPC(captain.gameObject);
            return;
        }

        // Checkpoint NPCs answer only inside their zone. Outside it, the tap is dropped without
        // trying any other handler.
        if (obj.CompareTag("NPC")
            && obj.GetComponentInParent<CheckpointTrigger>() != null
            && !isInsideNPCZone) return;

        Debug.Log("Calling hand!");

        // A hit on any child of the unpacking suitcase is resolved to the suitcase first. Without
        // this, a child tagged as a loose pickup would be grabbed instead of advancing the unpack.
        if (ResolveUnpackingSuitcaseTarget(obj, lightingManager.Instance != null
            ? lightingManager.Instance.unPackSuitCase
            : null) != null &&
            HandleSuitcase(obj)) return;
        // The handlers below are tried in order. Each returns true once it owns the object, even
        // when it then does nothing, so a later handler never sees that object.
        if (HandleLoosePickup(obj)) return;
        if (HandleSuitcase(obj)) return;
        if (HandleFarmPlots(obj)) return;
        if (HandleNPC(obj)) return;
        if (HandleBBQ(obj)) return;
        if (HandleGate(obj)) return;
        if (HandleTrash(obj)) return;
        if (HandleCraftTable()) return;
        if (HandleRock(obj)) return;
        if (HandleDeadFoliage(obj)) return;
        if (HandleHQTerminal(obj)) return;
        if (HandleDockTerminal(obj)) return;
        if (HandleMailBox(obj)) return;
        // The fallback damages through the cached breakableLogicScript from targeting, not through
        // a component looked up on obj.
        HandleBreakables(obj);
    }

    /// <summary>
    /// Claims every loose-pickup tag. While cabin packing is blocked, the tap is swallowed.
    /// Otherwise packing into the suitcase is tried before the push-pull grab.
    /// </summary>
    bool HandleLoosePickup(GameObject obj)
    {
        if (!IsLoosePickupTag(obj))
        {
            return false;
        }

        if (RaycastShowAlert.Instance != null && RaycastShowAlert.Instance.blockCabinPackItems)
        {
            // Cabin pack items and the suitcase stay inert while packing is blocked.
            return true;
        }

        if (TryPackBoatItemInSuitcase(obj))
        {
            return true;
        }

        if (PushPullLogic.Instance != null)
        {
            PushPullLogic.Instance.TryPickUp(obj);
        }
        return true;
    }

    bool IsLoosePickupTag(GameObject obj)
    {
        // A suitcase mapping counts as a pickup even without one of the listed tags, e.g. an
        // object carrying SuitCaseTutObjLogic.
        return GetPackedSuitcaseObjectFor(obj) != null ||
            obj.CompareTag("PickUp") ||
            obj.CompareTag("BoatItem") ||
            obj.CompareTag("CabinItem") ||
            obj.CompareTag("TrashItem") ||
            obj.CompareTag("Pots") ||
            obj.CompareTag("PickUp-SuitCaseItem") ||
            obj.CompareTag("PickUp-SuitCaseCam") ||
            obj.CompareTag("PickUp-FieldGuide") ||
            obj.CompareTag("PickUp-SuitCaseRadio") ||
            obj.CompareTag("PickUp-SuitCaseMap");
    }

    /// <summary>
    /// Shows the packed copy of a boat item, records its source in packedBoatItems, and sets the
    /// suitcase item animator's bool named after the item type. Returns false only when the object
    /// has no packed counterpart.
    /// </summary>
    bool TryPackBoatItemInSuitcase(GameObject obj)
    {
        SuitCaseTutObjLogic item = obj.GetComponentInParent<SuitCaseTutObjLogic>();
        // When the hit is a child of a suitcase item, the item root becomes the source that is
        // recorded and destroyed.
        GameObject sourceObject = item != null ? item.gameObject : obj;
        GameObject packedObject = GetPackedSuitcaseObjectFor(obj);
        if (packedObject == null)
        {
            return false;
        }

        if (smallPoof != null)
        {
            Instantiate(smallPoof, sourceObject.transform.position, sourceObject.transform.rotation);
        }
        packedBoatItems.Add(sourceObject);
        CardenSfx.Play(CardenSfxId.CabinItemPickup);
        packedObject.SetActive(true);

        if (item != null && TutorialDialogueManager.Instance != null)
        {
            Animator itemsAnim = TutorialDialogueManager.Instance.suitCaseItemsAnimator;
            if (itemsAnim != null && packedObject.transform.IsChildOf(itemsAnim.transform))
            {
                // Only the animator that actually parents the packed copy is driven, so packed
                // objects outside that rig change no animator state.
                itemsAnim.SetBool(item.Type.ToString(), true);
            }
        }

        if (packedObject != sourceObject)
        {
            // Boat inventory pickups use a generic tag, while the portable
            // suitcase can pack more than one authored resource. Destroy the
            // cabin pickup here, not its unrelated model-viewer props.
            SpawnPickupParticle(packedObject.transform.position, packedObject.transform.rotation);
            Destroy(sourceObject);
        }

        return true;
    }

    public bool IsBoatSuitcaseItem(GameObject obj)
    {
        return obj != null && GetPackedSuitcaseObjectFor(obj) != null;
    }

    /// <summary>
    /// Maps an object to the display object it packs into. The SuitCaseTutObjLogic type wins over
    /// tags: camera, glasses, game and book go to the boat display objects, while the field guide,
    /// radio and map tags go to the island suitcase objects. Returns null otherwise.
    /// </summary>
    GameObject GetPackedSuitcaseObjectFor(GameObject obj)
    {
        SuitCaseTutObjLogic item = obj.GetComponentInParent<SuitCaseTutObjLogic>();
        if (item != null)
        {
            switch (item.Type)
            {
                case SuitCaseTutObjLogic.SuitCaseItem.Camera:
                    return BoatPackedCamera;
                case SuitCaseTutObjLogic.SuitCaseItem.Glasses:
                    return BoatPackedGlasses;
                case SuitCaseTutObjLogic.SuitCaseItem.Game:
                    return BoatPackedGame;
                case SuitCaseTutObjLogic.SuitCaseItem.Book:
                    return BoatPackedBook;
            }
        }

        if (obj.CompareTag("PickUp-FieldGuide"))
        {
            return SuitCaseFieldBook;
        }
        if (obj.CompareTag("PickUp-SuitCaseRadio"))
        {
            return SuitCaseRadio;
        }
        if (obj.CompareTag("PickUp-SuitCaseMap"))
        {
            return SuitCaseMap;
        }

        return null;
    }

    /// <summary>
    /// Advances the island suitcase unpack one step per tap. Each step reveals and poofs one item,
    /// records progress and restores widgets. Non-suitcase tags in the suitcase family are routed
    /// to packing instead. Returns true for every suitcase-family tag.
    /// </summary>
    bool HandleSuitcase(GameObject obj)
    {
        GameObject resolved = ResolveUnpackingSuitcaseTarget(obj, lightingManager.Instance != null
            ? lightingManager.Instance.unPackSuitCase
            : null);
        if (resolved != null) obj = resolved;
        if (!IsSuitcasePickupTag(obj)) return false;

        Debug.Log("canPickUpItems = " + canPickUpItems);

        if (!canPickUpItems) return true;

        if (obj.CompareTag("PickUp-SuitCase"))
        {
            // Ignore the opening drag and any extra step before the tutorial is
            // waiting for the next suitcase action.
            if (suitcaseBusy || suitcaseStep >= 8)
            {
                return true;
            }

            // Read once per tap; it orders steps 4 and 5. True gives camera then glasses, false
            // gives glasses then camera.
            bool secondStepIsCamera = WidgetUnlockProgress.CameraFirstOrder;
            suitcaseBusy = true;
            // Incremented before the switch, so the first tap runs case 1 and the seventh tap runs
            // case 7.
            suitcaseStep++;
            TutorialDialogueManager.Instance.DecreaseSuitcaseSlider();

            switch (suitcaseStep)
            {
                case 1:
                    Poof(SuitCaseRadio);
                    NotificationManager.Instance.InstantiatePrefab(
                        "Radio", NotificationManager.Instance.BasicBubble);
                    // Card id 89 is unlocked and added, then the hand array and durability display
                    // are refreshed so the new card appears at once.
                    CardManager.Instance.UnlockCard(89, 1);
                    CardManager.Instance.AddCardById(89);
                    CardManager.Instance.CardHandsLogicScript.UpdateChildObjectsArray();
                    CardManager.Instance.CardUpgradeLogicScript.durabilityRefresh();
                    break;

                case 2:
                    Poof(SuitCaseFieldBook);
                    HUDLogic.Instance.RightHUD.SetActive(true);
                    HUDLogic.Instance.MoveRightSideHUD(false);
                    WidgetIcon1.SetActive(true);
                    NotificationManager.Instance.InstantiatePrefab(
                        "FieldGuide", NotificationManager.Instance.BasicBubble);
                    break;

                case 3:
                    Poof(SuitCaseMap);
                    unpackSuitCaseAnim.SetBool("open", true);
                    WidgetIcon3.SetActive(true);
                    break;

                case 4:
                    Poof(secondStepIsCamera ? SuitCaseCamera : SuitCaseGlasses);
                    break;

                case 5:
                    Poof(secondStepIsCamera ? SuitCaseGlasses : SuitCaseCamera);
                    break;

                case 6:
                    Poof(SuitCaseBook);
                    break;

                // The last item releases the camp barrier, schedules a follow-up call after 100
                // seconds, and jumps the step to 8. It returns without clearing suitcaseBusy; the
                // close coroutine clears it later.
                case 7:
                    Poof(SuitGameSystem);
                    TutorialBarrierProgress.Release(
                        DialogueManager.Instance.playerBaseCampBlocker,
                        "Tutorial.BarrierReleased.v1.CampBoundary");
                    WalkieTalkieManager.Instance.ScheduleIncomingCall("SuitcaseFollowup", 100f);
                    TutorialDialogueManager.Instance.hasFullyUnpacked = true;
                    suitcaseStep = 8;
                    TutorialDialogueManager.Instance.DecreaseSuitcaseSlider();
                    WidgetUnlockProgress.RecordSuitcaseStep(
                        suitcaseStep, TutorialDialogueManager.Instance.CecilDialogueData);
                    WidgetUnlockProgress.Restore(
                        this, TutorialDialogueManager.Instance.CecilDialogueData);
                    StartCoroutine(CloseSuitcaseAndRemove(obj));
                    return true;
                // Reached only when a tap starts with suitcaseStep at 7; it records step 8 and
                // closes.
                case 8:
                    // The final step closes the suitcase through the same tidy path.
                    WidgetUnlockProgress.RecordSuitcaseStep(
                        suitcaseStep, TutorialDialogueManager.Instance.CecilDialogueData);
                    StartCoroutine(CloseSuitcaseAndRemove(obj));
                    return true;
            }
            // Steps 1 to 6 record progress and restore widgets before releasing the busy flag for
            // the next tap.
            WidgetUnlockProgress.RecordSuitcaseStep(
                suitcaseStep, TutorialDialogueManager.Instance.CecilDialogueData);
            WidgetUnlockProgress.Restore(
                this, TutorialDialogueManager.Instance.CecilDialogueData);
            suitcaseBusy = false;
            return true;
        }

        // Suitcase-family items that are not the case itself are packed. The result is ignored, so
        // the tap is consumed even when nothing maps.
        TryPackBoatItemInSuitcase(obj);
        return true;
    }

    /// <summary>
    /// Returns the suitcase only when the hit lies in its hierarchy, otherwise null. Null arguments
    /// return null.
    /// </summary>
    public static GameObject ResolveUnpackingSuitcaseTarget(GameObject hit, GameObject suitcase)
    {
        if (hit == null || suitcase == null || !hit.transform.IsChildOf(suitcase.transform))
        {
            return null;
        }
        return suitcase;
    }

    bool IsSuitcasePickupTag(GameObject obj)
    {
        return obj.CompareTag("PickUp-SuitCase") ||
               obj.CompareTag("PickUp-SuitCaseItem") ||
               obj.CompareTag("PickUp-SuitCaseCam") ||
               obj.CompareTag("PickUp-FieldGuide") ||
               obj.CompareTag("PickUp-SuitCaseRadio") ||
               obj.CompareTag("PickUp-SuitCaseMap");
    }

    /// <summary>
    /// Sets the open flag false, waits one frame plus one second so the close animation can play,
    /// then poofs and deactivates the case. suitcaseBusy stays true for the whole wait.
    /// </summary>
    IEnumerator CloseSuitcaseAndRemove(GameObject obj)
    {
        suitcaseBusy = true;
        closingSuitcase = obj;
        if (unpackSuitCaseAnim != null)
        {
            unpackSuitCaseAnim.SetBool("open", false);
        }
        yield return null;
        yield return new WaitForSeconds(1f);
        if (obj != null)
        {
            if (poof != null)
            {
                Instantiate(poof, obj.transform.position, Quaternion.identity);
            }
            CardenSfx.PlayPlacementPoof(obj.transform.position);
            obj.SetActive(false);
        }
        suitcaseBusy = false;
    }

    /// <summary>
    /// Sale plots and construction plots open their card hands. A harvestable, unlocked final plot
    /// collects the harvest instead of opening. Plots refused by CanOpenPlot or missing the
    /// component consume the tap without acting.
    /// </summary>
    bool HandleFarmPlots(GameObject obj)
    {
        if (obj.CompareTag("Farm4SalePlot"))
        {
            BeginPlotInteraction(obj);
            CardManager.Instance.openSalesPlotHand();
            return true;
        }
        if (obj.CompareTag("FarmConstructionRow") ||
            obj.CompareTag("FarmConstructionPot") ||
            obj.CompareTag("FarmConstructionBed"))
        {
            BeginPlotInteraction(obj);
            CardManager.Instance.openDirtRowPlotHand();
            return true;
        }
        if (obj.CompareTag("FarmFinalRow") ||
            obj.CompareTag("FarmFinalPot") ||
            obj.CompareTag("FarmFinalBed"))
        {
            PlotFinalSetupLogic finalPlot = obj.GetComponent<PlotFinalSetupLogic>();
            if (finalPlot == null)
            {
                return true;
            }
            if (finalPlot.instancePlotData.canHarvest && !finalPlot.instancePlotData.isLocked)
            {
                finalPlot.TryCollectHarvest();
                return true;
            }
            if (!finalPlot.CanOpenPlot())
            {
                return true;
            }
            BeginPlotInteraction(obj);
            CardManager.Instance.openFinalRowPlotHand();
            return true;
        }
        return false;
    }

    /// <summary>
    /// Locks onto the plot: it stops raycasting, assigns the plot's camera rig and activates the
    /// camera, and moves the left HUD away.
    /// </summary>
    void BeginPlotInteraction(GameObject obj)
    {
        isInteractingWithObject = true;
        RaycastShowAlert.Instance.allowRaycast = false;
        collidingObj = obj;
        Collider col = obj.GetComponent<Collider>();
        if (col != null) assignCollisionCam(col);
        if (collidingObjCamera != null) collidingObjCamera.SetActive(true);
        HUDLogic.Instance.MoveLeftSideHUD(true);
    }

    /// <summary>
    /// Every listed blocker must be clear, ending with DialogueManager's own CanStartDialogue
    /// check. Any null dependency makes it return false instead of throwing.
    /// </summary>
    public bool CanStartTutorialGreeting(NPCSharedLogic npc)
    {
        if (npc == null || npc.dialogueData == null || IsPerformingAction ||
            BoatWakeUpIntro.BlocksConversation ||
            CardenPauseMenu.IsPaused ||
            playerMovement.Instance == null || !playerMovement.Instance.CanMove ||
            DialogueManager.Instance == null || DialogueManager.Instance.IsDialogueActive ||
            ActionMapManagerScript == null || RaycastShowAlert.Instance == null ||
            (SleepManager.Instance != null && SleepManager.Instance.isSleeping) ||
            (systemManager.Instance != null && (systemManager.Instance.IsAnyMenuOpen ||
            systemManager.Instance.IsFieldGuideVisible)) ||
            (SystemManagerScript != null && (SystemManagerScript.isCameraOpen ||
            SystemManagerScript.isUtilityHandOpen)) ||
            (TestingHand.Instance != null && (TestingHand.Instance.IsTransitioning ||
            TestingHand.Instance.CurrentState != TestingHand.HandState.Closed)) ||
            !DialogueManager.Instance.CanStartDialogue(npc.dialogueData, npc))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Returns true only if a dialogue is active and owned by this NPC after the tap path runs, so
    /// a refusal inside HandleNPC still reports failure.
    /// </summary>
    public bool TryStartTutorialGreeting(NPCSharedLogic npc)
    {
        if (!CanStartTutorialGreeting(npc))
        {
            return false;
        }

        // Reuse the same input-locked interaction path as a direct NPC tap.
        HandleNPC(npc.gameObject);
        return DialogueManager.Instance.IsDialogueActive &&
            DialogueManager.Instance.ActiveConversationNPC == npc;
    }

    // The reachable captain starts only the boarding conversation; free
    // browsing begins after the boat has been introduced.
    public bool TryStartCaptainBoardingConversation(BoatCaptainMovement captain)
    {
        // Refuses once the boat has been introduced, and whenever dialogue or another action is
        // already running.
        if (captain == null || !captain.IsMerchantMode || BoatMerchantSales.HasIntroducedBoat ||
            IsPerformingAction || BoatWakeUpIntro.BlocksConversation ||
            DialogueManager.Instance == null || DialogueManager.Instance.IsDialogueActive ||
            ActionMapManagerScript == null || RaycastShowAlert.Instance == null)
        {
            return false;
        }

        // The captain needs NPCSharedLogic with an ink story. Without one, HandleNPC could not
        // start a conversation.
        NPCSharedLogic npc = captain.GetComponent<NPCSharedLogic>();
        if (npc == null || npc.dialogueData == null || npc.dialogueData.NPCInkStoryJson == null)
        {
            return false;
        }

        HandleNPC(captain.gameObject);
        return DialogueManager.Instance.IsDialogueActive;
    }

    /// <summary>
    /// Returns true for any NPC tag, even when the NPC has no logic or dialogue cannot start, so
    /// the tap never falls through to later handlers.
    /// </summary>
    bool HandleNPC(GameObject obj)
    {
        if (!obj.CompareTag("NPC")) { return false; }

        NPCSharedLogic npcLogic = obj.GetComponent<NPCSharedLogic>();
        if (npcLogic == null) { Debug.LogWarning("NPC missing NPCSharedLogic."); return true; }
        if (DialogueManager.Instance == null ||
            !DialogueManager.Instance.CanStartDialogue(npcLogic.dialogueData, npcLogic))
        {
            return true;
        }

        // Locks the interaction and raycast and switches input to the dialogue map before the
        // story starts. Update releases isTalkingToNPC once the story ends.
        isTalkingToNPC = true;
        isInteractingWithObject = true;
        RaycastShowAlert.Instance.allowRaycast = false;
        currentNPC = npcLogic;
        ActionMapManagerScript.DialogueMapActive();
        DialogueManager.Instance.StartDialogue(npcLogic.dialogueData);
        return true;
    }

    /// <summary>
    /// A station with ingredients flips them all. With no ingredients, a CookableIngredient on the
    /// fire itself is flipped. Otherwise the BBQ card hand opens, but only while the utility hand
    /// is closed. Any BBQFire tag is consumed.
    /// </summary>
    bool HandleBBQ(GameObject obj)
    {
        if (!obj.CompareTag("BBQFire"))
        {
            return false;
        }

        CookingManager station = obj.GetComponent<CookingManager>();
        if (station == null)
        {
            return true;
        }
        // Marks the portable station as used on every tap, before any branch.
        PortableStationCleanup.MarkUsed(obj);

        List<CookableIngredient> activeIngredients = station.GetActiveIngredients();
        if (activeIngredients != null && activeIngredients.Count > 0)
        {
            foreach (CookableIngredient ingredient in activeIngredients)
            {
                ingredient.Flip();
            }
            return true;
        }

        CookableIngredient cookableIngredient = obj.GetComponent<CookableIngredient>();
        if (cookableIngredient != null)
        {
            cookableIngredient.Flip();
            return true;
        }

        if (!SystemManagerScript.isUtilityHandOpen)
        {
            isInteractingWithObject = true;
            if (RaycastShowAlert.Instance != null)
            {
                RaycastShowAlert.Instance.allowRaycast = false;
            }

            collidingObjCamera?.SetActive(true);
            HUDLogic.Instance.MoveLeftSideHUD(true);
            CardManager.Instance.OpenBBQHand();
        }

        return true;
    }

    bool HandleGate(GameObject obj)
    {
        // Searches parents, so a tap on any part of the gate opens it.
        GateInteract gate = obj.GetComponentInParent<GateInteract>();
        if (gate == null)
        {
            return false;
        }
        gate.Interact();
        return true;
    }

    /// <summary>
    /// Makes one physical press open a terminal exactly once. Trace: started sets terminalInputHeld
    /// and tries the terminal; if that succeeds, the following performed is swallowed and canceled
    /// clears the flag and is swallowed too. A fresh started while still held resets the flag and
    /// is handled as a new press. A failed attempt clears the flag and returns false.
    /// </summary>
    public bool HandleTerminalInput(InputAction.CallbackContext context)
    {
        if (terminalInputHeld)
        {
            if (context.canceled)
            {
                terminalInputHeld = false;
            }
            else if (context.started)
            {
                // A throttled terminal cannot make the next real press invisible.
                terminalInputHeld = false;
            }
            else
            {
                return true;
            }
            if (context.canceled)
            {
                return true;
            }
        }

        if (!context.started)
        {
            return false;
        }

        terminalInputHeld = true;
        if (TryInteractWithTerminal())
        {
            return true;
        }
        terminalInputHeld = false;
        return false;
    }

    /// <summary>
    /// Refuses while any menu, editor, busy action or open hand is active. A terminal that is
    /// building swallows the press without opening. Otherwise the tool switches to the hand and the
    /// HQ or dock handler runs.
    /// </summary>
    public bool TryInteractWithTerminal()
    {
        TestingHand hand = TestingHand.Instance;
        if (CardenPauseMenu.IsPaused || CardenPauseMenu.IsConversationBlockingMenu ||
            IsPerformingAction || ControlBindingSettings.IsListening ||
            CardStorageBox.Active != null ||
            (systemManager.Instance != null && systemManager.Instance.IsAnyMenuOpen) ||
            (HomeEditorManager.Instance != null && HomeEditorManager.Instance.isEditorOpen) ||
            (hand != null && (hand.IsTransitioning || hand.CurrentState != TestingHand.HandState.Closed)))
        {
            return false;
        }

        RaycastShowAlert raycast = RaycastShowAlert.Instance;
        if (raycast == null || !raycast.TryGetTerminalTarget(out GameObject obj))
        {
            return false;
        }

        HQUpgradeTerminal hqTerminal = obj.GetComponent<HQUpgradeTerminal>();
        DockUpgradeTerminal dockTerminal = obj.GetComponent<DockUpgradeTerminal>();
        if ((hqTerminal != null && hqTerminal.IsBuilding) ||
            (dockTerminal != null && dockTerminal.IsBuilding))
        {
            return true;
        }
        if (currentTool != ToolType.Hand)
        {
            SwitchTool(ToolType.Hand);
        }
        return hqTerminal != null ? HandleHQTerminal(obj) : HandleDockTerminal(obj);
    }

    // Prevents one physical press from being handled more than once.
    private bool terminalInputHeld;

    /// <summary>
    /// Opens the HQ terminal through its shared animator and card hand with a 0.1 s debounce. It
    /// clamps stored resources to the requirements before refreshing the sliders. Example: 12 logs
    /// stored against 10 required becomes 10. The chest sound plays only on the closed-to-open
    /// transition.
    /// </summary>
    bool HandleHQTerminal(GameObject obj)
    {
        if (!obj.CompareTag("HQUpgradeTerminal")) return false;
        if (hqUseLocked)
            return true;
        hqUseLocked = true;
        StartCoroutine(UnlockHQUse());

        // HQTerminal is the serialized animator, not the hit object. When it is unassigned, no
        // hand opens and no terminal session begins, but the clamping below still runs.
        if (HQTerminal != null)
        {
            if (!HQTerminal.GetBool("Open"))
            {
                CardenAnimationSfx.AtClip(
                    HQTerminal, "HQUpgradeTerminal", 0f,
                    () => CardenSfx.PlayChestOpen(HQTerminal.transform.position),
                    () => HQTerminal != null && HQTerminal.GetBool("Open"));
            }
            HQTerminal.SetBool("Open", true);
            CardManager.Instance.OpenHQTerminalHand();
            TestingHand.Instance.ForceSelectHandCard();
            BeginTerminalInteraction(obj);
        }

        HQUpgradeTerminal hqTerminalLogic = obj.GetComponent<HQUpgradeTerminal>();
        if (hqTerminalLogic == null)
        {
            Debug.LogWarning("HQUpgradeTerminal missing on object.");
            return true;
        }

        hqTerminalLogic.upgradeData.logs =
            Mathf.Min(hqTerminalLogic.upgradeData.logs, hqTerminalLogic.logsRequired);
        hqTerminalLogic.upgradeData.coal =
            Mathf.Min(hqTerminalLogic.upgradeData.coal, hqTerminalLogic.coalRequired);
        hqTerminalLogic.upgradeData.coins =
            Mathf.Min(hqTerminalLogic.upgradeData.coins, hqTerminalLogic.coinsRequired);
        hqTerminalLogic.UpdateSliders();
        hqTerminalLogic.CheckAllRequirements();
        return true;
    }

    /// <summary>
    /// Clears the HQ debounce after 0.1 s.
    /// </summary>
    private IEnumerator UnlockHQUse()
    {
        yield return new WaitForSeconds(0.1f);
        hqUseLocked = false;
    }

    /// <summary>
    /// Dock version of the HQ terminal flow: the same debounce, animator gating, session start and
    /// resource clamping, using the dock animator and the dock card hand.
    /// </summary>
    bool HandleDockTerminal(GameObject obj)
    {
        if (!obj.CompareTag("DockUpgradeTerminal")) return false;
        if (DockUseLocked)
            return true;
        DockUseLocked = true;
        StartCoroutine(UnlockDockUse());

        if (DockTerminal != null)
        {
            if (!DockTerminal.GetBool("Open"))
            {
                CardenAnimationSfx.AtClip(
                    DockTerminal, "HQUpgradeTerminal", 0f,
                    () => CardenSfx.PlayChestOpen(DockTerminal.transform.position),
                    () => DockTerminal != null && DockTerminal.GetBool("Open"));
            }
            DockTerminal.SetBool("Open", true);
            CardManager.Instance.OpenDockTerminalHand();
            TestingHand.Instance.ForceSelectHandCard();
            BeginTerminalInteraction(obj);
        }

        DockUpgradeTerminal dockTerminalLogic = obj.GetComponent<DockUpgradeTerminal>();
        if (dockTerminalLogic == null)
        {
            Debug.LogWarning("DockUpgradeTerminal missing on object.");
            return true;
        }

        dockTerminalLogic.upgradeData.logs =
            Mathf.Min(dockTerminalLogic.upgradeData.logs, dockTerminalLogic.logsRequired);
        dockTerminalLogic.upgradeData.coal =
            Mathf.Min(dockTerminalLogic.upgradeData.coal, dockTerminalLogic.coalRequired);
        dockTerminalLogic.upgradeData.coins =
            Mathf.Min(dockTerminalLogic.upgradeData.coins, dockTerminalLogic.coinsRequired);
        dockTerminalLogic.UpdateSliders();
        dockTerminalLogic.CheckAllRequirements();
        return true;
    }

    /// <summary>
    /// Clears the dock debounce after 0.1 s.
    /// </summary>
    private IEnumerator UnlockDockUse()
    {
        yield return new WaitForSeconds(0.1f);
        DockUseLocked = false;
    }
    /// <summary>
    /// The first tap picks trash up onto holdPoint as a kinematic body without gravity. A tap while
    /// holding throws it, but only during the land tutorial. Outside the tutorial the held item
    /// stays held and the tap is consumed.
    /// </summary>
    bool HandleTrash(GameObject obj)
    {
        if (!obj.CompareTag("TrashItem"))
            return false;

        bool isTutorialActive =
            LandTutorialManager.Instance != null &&
            LandTutorialManager.Instance.isLandTutorialActive;

        // Held trash can only be thrown while the tutorial is active
        if (heldTrashObject != null)
        {
            if (!isTutorialActive)
                return true;

            Rigidbody heldRb = heldTrashObject.GetComponent<Rigidbody>();

            if (heldRb != null)
            {
                heldRb.isKinematic = false;
                heldRb.useGravity = true;

                heldRb.transform.SetParent(null);
                // Example: throwForce 5 launches the item at 5 units per second along the player's
                // forward axis, after which gravity takes over.
                heldRb.linearVelocity = transform.forward * throwForce;
            }

            heldTrashObject = null;

            return true;
        }

        Rigidbody rb = obj.GetComponent<Rigidbody>();

        if (rb == null)
            return true;

        rb.isKinematic = true;
        rb.useGravity = false;

        obj.transform.SetParent(holdPoint);

        obj.transform.localPosition = Vector3.zero;
        obj.transform.localRotation = Quaternion.identity;

        // Child 0 is the outline child throughout this class; it is turned off so a carried item
        // shows no outline.
        if (obj.transform.childCount > 0)
        {
            obj.transform.GetChild(0).gameObject.SetActive(false);
        }

        heldTrashObject = obj;

        return true;
    }

    /// <summary>
    /// Needs currentUseState already set to CraftTable and an active table as collidingObj. A
    /// second tap during the session is swallowed. Otherwise it hides the held card and outline,
    /// opens the HUD and the table, and switches to the craft input map.
    /// </summary>
    bool HandleCraftTable()
    {
        if (currentUseState != ToolUsageState.CraftTable ||
            collidingObj == null ||
            !collidingObj.activeInHierarchy ||
            !collidingObj.CompareTag("CraftTable"))
        {
            return false;
        }

        if (isInteractingWithObject)
        {
            return true;
        }
        PortableStationCleanup.MarkUsed(collidingObj);
        RaycastShowAlert.HideCraftingOutline(collidingObj);
        isInteractingWithObject = true;
        TestingHand.Instance?.SetHeldCardVisible(false);

        RaycastShowAlert.Instance.allowRaycast = false;
        collidingObjCamera?.SetActive(true);
        if (craftingTableHUD != null)
        {
            craftingTableHUD.SetActive(true);

            HUDLogic.Instance.MoveLeftSideHUD(true);
            HUDLogic.Instance.MoveRightSideHUD(true);
            HUDLogic.Instance.MoveBottomSideHUD(true);
        }
        if (craftingTableScript != null)
        {
            craftingTableScript.BeginInteraction();
        }
        ActionMapManagerScript.CraftMapActive();
        return true;
    }

    /// <summary>
    /// Moves the table's Cinemachine camera to priority 70 and makes it the interaction camera. It
    /// then locks interaction, raycast and movement.
    /// </summary>
    public void callLetterCheck(GameObject obj)
    {
        if (obj == null || !obj.CompareTag("LetterTable")) return;
        CinemachineCamera letterCam = obj.GetComponentInChildren<CinemachineCamera>(true);
        if (letterCam != null)
        {
            collidingObjCamera = letterCam.gameObject;
            letterCam.Priority = 70;
            letterCam.enabled = true;
        }
        isInteractingWithObject = true;
        RaycastShowAlert.Instance.allowRaycast = false;
        collidingObj = obj;
        collidingObjCamera?.SetActive(true);

        HUDLogic.Instance.MoveLeftSideHUD(true);
        HUDLogic.Instance.MoveRightSideHUD(true);
        HUDLogic.Instance.MoveBottomSideHUD(true);

        playerMovement.Instance.CanMove = false;
    }

    /// <summary>
    /// Refuses while crafting, while the editor is open, or while interacting with another object;
    /// demo requirements and station references must also pass. The table is entered through
    /// callLetterCheck before the manager starts.
    /// </summary>
    public bool TryUseLetterTable(GameObject obj)
    {
        if (obj == null || !obj.activeInHierarchy || !obj.CompareTag("LetterTable"))
        {
            return false;
        }

        if (LetterTableManager.Instance == null || CardenPauseMenu.IsPaused ||
            CardenPauseMenu.IsConversationBlockingMenu || IsCraftingInteraction ||
            (HomeEditorManager.Instance != null && HomeEditorManager.Instance.isEditorOpen) ||
            (isInteractingWithObject && collidingObj != obj))
        {
            return false;
        }
        if (!DemoRequiredActivities.RequireCompletion())
        {
            return false;
        }
        if (!LetterTableManager.Instance.EnsureStationReferences(obj))
        {
            return false;
        }
        callLetterCheck(obj);
        LetterTableManager.Instance.startLetterTable();
        return true;
    }

    public bool IsLiftableRock(GameObject obj)
    {
        return FindRockLiftAnimator(obj) != null;
    }

    /// <summary>
    /// Returns the first child animator, including inactive ones, whose controller has a trigger
    /// parameter named RockLiftCycle. Animators without a controller are skipped, and any other tag
    /// returns null.
    /// </summary>
    static Animator FindRockLiftAnimator(GameObject obj)
    {
        if (obj == null || !obj.CompareTag("Rock-Interactive"))
        {
            return null;
        }
        Animator[] animators = obj.GetComponentsInChildren<Animator>(true);
        foreach (Animator animator in animators)
        {
            if (animator.runtimeAnimatorController == null)
            {
                continue;
            }
            foreach (AnimatorControllerParameter p in animator.parameters)
            {
                if (p.name == "RockLiftCycle" && p.type == AnimatorControllerParameterType.Trigger)
                {
                    return animator;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Claims every Rock-Interactive tag. A lift and a bug roll happen only when the animator is
    /// not already in the RockLiftCycle state, so tapping during a lift rolls nothing new.
    /// </summary>
    bool HandleRock(GameObject obj)
    {
        if (!obj.CompareTag("Rock-Interactive"))
        {
            return false;
        }
        collidingRockAnimator = FindRockLiftAnimator(obj);
        if (collidingRockAnimator == null)
        {
            return true;
        }
        if (!collidingRockAnimator.GetCurrentAnimatorStateInfo(0).IsName("RockLiftCycle"))
        {
            collidingRockAnimator.SetTrigger("RockLiftCycle");
            TrySpawnRockBug();
        }
        return true;
    }

    /// <summary>
    /// Vines in this tag are shaken rather than removed. Other dead foliage is recorded as depleted
    /// before it is destroyed, so it stays cleared when progress is reloaded.
    /// </summary>
    bool HandleDeadFoliage(GameObject obj)
    {
        if (!obj.CompareTag("DeadFoliage-Interactive"))
        {
            return false;
        }
        if (obj.TryGetComponent<VineAxeCuttable>(out var vine))
        {
            vine.HitWithHand(transform.position);
            return true;
        }
        Vector3 pos = obj.transform.position;
        Quaternion rot = obj.transform.rotation;
        // Record the removal so hand-cleared foliage stays cleared.
        CardenMilestoneRewards.ActiveToolUsed();
        ResourceWorldProgress.Ensure(obj).RecordDepleted();
        Destroy(obj);
        if (poof != null)
        {
            // The poof is instantiated at the saved pose, because obj is destroyed before it, and
            // lives for 1 second.
            Destroy(Instantiate(poof, pos, rot), 1f);
        }
        EndInteraction();
        return true;
    }

    void HandleBreakables(GameObject obj)
    {
        if (breakableLogicScript != null)
        {
            breakableLogicScript.DecreaseDurability(obj);
        }
    }

    /// <summary>
    /// Falls back to a scene search when the singleton is unset, and normalizes the water data
    /// before any caller reads levels.
    /// </summary>
    HUDLogic ResolveWaterHUD()
    {
        HUDLogic hud = HUDLogic.Instance;
        if (hud == null)
        {
            hud = FindAnyObjectByType<HUDLogic>();
        }
        if (hud != null && hud.waterCanData != null)
        {
            hud.waterCanData.Normalize();
        }
        return hud;
    }

    /// <summary>
    /// Water and soil messages reuse the photography alert and its label text.
    /// </summary>
    void ShowWaterAlert(string message)
    {
        if (PhotographyLogicScript == null)
        {
            return;
        }
        PhotographyLogicScript.showMainAlert();
        if (PhotographyLogicScript.emptyPhotoAlertLabel != null)
        {
            PhotographyLogicScript.emptyPhotoAlertLabel.text = message;
        }
    }

    public void ShowWaterRefillWidget()
    {
        if (ActionMapManagerScript != null)
        {
            ActionMapManagerScript.UseToolMapActive();
        }
        SetContextWidget(HUDLogic.WidgetHUDState.WateringCan);
    }

    /// <summary>
    /// Adds one water slot when refilling is possible. When the can is full, it shows "Max Water"
    /// and plays the full sound instead. The widget is refreshed either way, and the filled slot
    /// pulses only after a successful refill.
    /// </summary>
    public void onFillWaterCan()
    {
        if (currentTool != ToolType.WaterCan)
        {
            return;
        }

        RaycastShowAlert raycast = RaycastShowAlert.Instance != null
            ? RaycastShowAlert.Instance
            : FindAnyObjectByType<RaycastShowAlert>();
        if (raycast == null || !raycast.TryGetWaterRefillTarget(out GameObject waterObj, out Vector3 refillPoint))
        {
            return;
        }
        collidingObj = waterObj;

        HUDLogic hud = ResolveWaterHUD();
        if (hud == null || hud.waterCanData == null)
        {
            return;
        }

        bool refilled = hud.waterCanData.TryRefillOne();
        if (refilled)
        {
            CardenMilestoneRewards.ActiveToolUsed();
            if (NotificationManagerScript != null)
            {
                NotificationManagerScript.InstantiatePrefab("Water", NotificationManagerScript.WaterBubble);
            }
        }
        else
        {
            ShowWaterAlert("Max Water");
            CardenQueuedSfx.Play("WaterCanFull");
        }
        SetContextWidget(HUDLogic.WidgetHUDState.WateringCan);
        hud.widgetBarUpdate();
        if (refilled)
        {
            // Show which water slot was just filled.
            hud.PulseFilledWaterSlot(hud.waterCanData.currentWaterLevel);
            CardenSfx.PlayWaterRefill();
            FishingManager.Instance?.PlayRefillRipple(refillPoint);
        }
    }

    /// <summary>
    /// Pours one water use on a stump, a final plot or a breakable that accepts water. An empty
    /// can, a target still planting, or a refused pour leaves the water level unchanged.
    /// </summary>
    public void onUseWaterCan()
    {
        if (useWaterCanToolScript != null && useWaterCanToolScript.IsPouring)
        {
            return;
        }
        // Refill points are excluded because the refill path owns them.
        if (!CanUseTarget(ToolType.WaterCan) || collidingObj.CompareTag("WaterPoint")) return;
        if (collidingObj.TryGetComponent<SeedPlantingPresentation>(out var plantingTarget) &&
            plantingTarget.IsPlanting)
        {
            return;
        }
        HUDLogic hud = ResolveWaterHUD();
        if (hud == null || hud.waterCanData == null)
        {
            return;
        }
        if (hud.waterCanData.currentWaterLevel <= 0)
        {
            CardenSfx.PlayWaterCanEmpty();
            ShowWaterAlert("No Water");
            return;
        }

        if (collidingObj.TryGetComponent<TreeStumpRegrowth>(out TreeStumpRegrowth stump))
        {
            InstantiateOrMoveWaterCan(stump.transform);
            // For a stump, water is spent only if the stump pour animation actually started.
            if (useWaterCanToolScript == null || !useWaterCanToolScript.PlayStumpPour(stump))
            {
                return;
            }
            CardenMilestoneRewards.ActiveToolUsed();
            DemoSystemTrials.Record("water");
            hud.waterCanData.TryConsumeOne();
            SetContextWidget(HUDLogic.WidgetHUDState.WateringCan);
            hud.widgetBarUpdate();
            return;
        }

        // The Final Plot is a standing crop without durability; its live water
        // value, rather than a breakable's final child, owns the HUD meter.
        if (collidingObj.TryGetComponent<PlotFinalSetupLogic>(out PlotFinalSetupLogic finalPlot))
        {
            // A plot that refuses the water, e.g. because it is already full, ends the pour before
            // any water is spent.
            if (!finalPlot.TryAddWater(plotWaterPerUse))
            {
                return;
            }
        }
        else
        {
            // Breakables pass the durability check first, then lose durability through the
            // watering hit.
            if (!CanUseTarget(ToolType.WaterCan, requireBreakable: true))
            {
                return;
            }
            Vector3 target = collidingObj.transform.position;
            breakableLogicScript.DecreaseDurability(collidingObj);
            if (poof != null)
            {
                Destroy(Instantiate(poof, target, Quaternion.identity), 1f);
            }
        }

        Transform attachPoint = null;
        if (finalPlot != null)
        {
            InstantiateOrMoveWaterCan(finalPlot.transform);
            if (useWaterCanToolScript != null)
            {
                useWaterCanToolScript.PlayPlotPour(finalPlot);
            }
        }
        else if (collidingObj != null)
        {
            // The can attaches to a child named "Hold Point" whose parent is named
            // "BreakableCamera". If no such child exists, water is still spent but no pour
            // animation plays.
            Transform[] childTransforms = collidingObj.GetComponentsInChildren<Transform>(true);
            foreach (Transform child in childTransforms)
            {
                if (child.name == "Hold Point" && child.parent != null && child.parent.name == "BreakableCamera")
                {
                    attachPoint = child;
                    break;
                }
            }
        }
        if (attachPoint != null)
        {
            InstantiateOrMoveWaterCan(attachPoint);
            if (useWaterCanToolScript != null)
            {
                useWaterCanToolScript.PlayPour();
            }
        }
        // Reached by every successful non-stump pour; exactly one water use is consumed.
        CardenMilestoneRewards.ActiveToolUsed();
        DemoSystemTrials.Record("water");
        hud.waterCanData.TryConsumeOne();
        SetContextWidget(HUDLogic.WidgetHUDState.WateringCan);
        hud.widgetBarUpdate();
    }

    /// <summary>
    /// Creates the can once, then reuses it and places it at the given anchor. A null anchor or
    /// missing prefab does nothing.
    /// </summary>
    public void InstantiateOrMoveWaterCan(Transform parent)
    {
        if (parent == null || waterCanPrefab == null) return;
        if (waterCan == null)
        {
            waterCan = Instantiate(waterCanPrefab, parent.position, parent.rotation);
            WaterCanInstantiated = true;
            useWaterCanToolScript = waterCan.GetComponent<useWaterCanTool>();
            if (useWaterCanToolScript == null)
            {
                Debug.LogWarning("useWaterCanToolScript is not assigned. Ensure the watering can prefab has the script attached.");
            }
        }
        MoveWaterCanToParent(parent);
    }

    public void updateWateringCanWidget()
    {
        CardManagerScript.GetCardById(59);
    }

    /// <summary>
    /// Keeps the can unparented but copies the anchor's world pose and lossyScale, so the can's
    /// size matches the anchor's world size.
    /// </summary>
    void MoveWaterCanToParent(Transform parent)
    {
        waterCan.transform.SetParent(null);
        waterCan.transform.SetPositionAndRotation(parent.position, parent.rotation);
        waterCan.transform.localScale = parent.lossyScale;

        if (useWaterCanToolScript == null)
        {
            useWaterCanToolScript = waterCan.GetComponent<useWaterCanTool>();
        }
    }

    /// <summary>
    /// Close button handler with a strict priority order. The first of these wins: credits or
    /// letter finishing, a ringing walkie, a crafting exit this frame, active crafting, the hand
    /// returning, an open map, a BBQ session, an object-tool disconnect, or the utility hand guard.
    /// Anything left over falls through to a full hard reset.
    /// </summary>
    public void OnClose()
    {
        if (DemoCredits.IsActive ||
            (LetterTableManager.Instance != null && LetterTableManager.Instance.IsFinishing))
        {
            return;
        }

        if (WalkieTalkieManager.Instance != null && WalkieTalkieManager.Instance.IsRinging)
        {
            // A ringing walkie defers its call and swallows the close.
            WalkieTalkieManager.Instance.DeferIncomingCall();
            return;
        }

        if (CraftingExitConsumedThisFrame)
        {
            return;
        }

        if (IsCraftingInteraction)
        {
            ExitCraftTable();
            return;
        }
        if (TestingHand.Instance != null && TestingHand.Instance.IsReturningToHand)
        {
            return;
        }

        // An open map is closed through its own path.
        if (systemManager.Instance != null && systemManager.Instance.mapOpen)
        {
            systemManager.Instance.OnMapOpen();
            return;
        }

        if (collidingObj != null &&
            collidingObj.TryGetComponent(out CookingManager closingStation) &&
            isInteractingWithObject)
        {
            // Placement faces first, then the clean return path still starts.
            GameObject closingObject = collidingObj;
            // The station is asked to start cooking before the session closes, so placed
            // ingredients begin cooking on exit.
            closingStation.TryStartCooking();
            ExitBBQInteraction(closingObject);
            return;
        }

        // The letter table is always asked to close; the call is null-safe.
        LetterTableManager.Instance?.CloseLetterTable();

        if (TryDisconnectObjectInteraction())
        {
            return;
        }

        if (SystemManagerScript.isUtilityHandOpen)
        {
            // Outside the editor, an open utility hand with no interaction
            // blocks the close.
            if (HomeEditorManager.Instance == null || !HomeEditorManager.Instance.isEditorOpen)
            {
                if (currentUseState == ToolUsageState.None && !isInteractingWithObject)
                {
                    Debug.Log("Cannot exit while Utility Hand is open");
                    return;
                }
            }
        }

        if (HomeEditorManager.Instance != null && HomeEditorManager.Instance.pictureFrameHUD != null && HomeEditorManager.Instance.pictureFrameHUD.activeSelf)
        {
            HomeEditorManager.Instance.pictureFrameHUD.SetActive(false);
        }
        if (isInteractingWithObject && collidingObj != null && collidingObj.CompareTag("CraftTable"))
        {
            ExitCraftTable();
            return;
        }

        if (EditorInteractiveManager.Instance != null)
            EditorInteractiveManager.Instance.HideAllZoneOutlines();

        if (HomeEditorManager.Instance != null && HomeEditorManager.Instance.isEditorOpen)
        {
            HomeEditorManager.Instance.ExitEditor();
        }

        if (collidingObj != null && collidingObj.CompareTag("MailBox"))
        {
            currentUseState = ToolUsageState.None;
        }

        // Every other path ends in a full reset to the hand. After it, the widget is set to
        // Default and movement is restored.
        PerformHardReset();

        if (HUDLogic.Instance != null)
        {
            // Leave every tool's context back on its ordinary guidance immediately.
            HUDLogic.Instance.currentWidgetHUD = HUDLogic.WidgetHUDState.Default;
            HUDLogic.Instance.widgetBarUpdate();
        }

        if (playerMovement.Instance != null && !playerMovement.Instance.CanMove)
        {
            playerMovement.Instance.CanMove = true;
        }
    }

    // Object tools leave their target but stay equipped.
    public bool TryDisconnectObjectInteraction()
    {
        // Only the axe, pickaxe, hammer and shovel keep the tool when released, and only while
        // they are locked onto a live target.
        if (!(currentTool == ToolType.Hammer || currentTool == ToolType.PickAxe ||
              currentTool == ToolType.Axe || currentTool == ToolType.Shovel) ||
            !isInteractingWithObject || collidingObj == null)
        {
            return false;
        }

        // Switching to the same tool clears the target without the switch sound, because oldTool
        // equals newTool inside SwitchTool.
        ToolType stayingTool = currentTool;
        DisableBreakableInteractionVisuals();
        HideAxeModel();
        SwitchTool(stayingTool);
        HealthSlider = null;
        fillImage = null;
        currentUseState = ToolUsageState.None;
        SetContextWidget(HUDLogic.WidgetStateForTool(stayingTool));
        if (playerMovement.Instance != null)
        {
            playerMovement.Instance.CanMove = true;
            playerMovement.Instance.CanLook = true;
        }
        HUDLogic.Instance?.ShowAllHUD();
        if (ActionMapManagerScript != null)
        {
            ActionMapManagerScript.UseToolMapActive();
        }
        if (cardActionsLogicScript != null && cardActionsLogicScript.cursorHUDPoint != null)
        {
            cardActionsLogicScript.cursorHUDPoint.SetActive(true);
        }
        if (TestingHand.Instance != null)
        {
            TestingHand.Instance.ForceRefreshHeldCard();
        }
        return true;
    }

    /// <summary>
    /// Returns everything to the plain hand: stops all coroutines on this component, restarts the
    /// suitcase close and rock bug cooldown, releases the terminal locks, exits fishing and
    /// slingshot, hides interaction visuals, saves an open editor layout, and animates back to the
    /// hand card.
    /// </summary>
    private void PerformHardReset()
    {
        // Force-stop all coroutines
        StopAllCoroutines();
        // Timers stopped above are restarted or released so their flags still reset.
        if (suitcaseBusy) StartCoroutine(CloseSuitcaseAndRemove(closingSuitcase));
        // The rock-bug cooldown restarts at full length rather than resuming where it stopped.
        if (!canSpawnRockBug) StartCoroutine(RockBugCooldownRoutine());
        hqUseLocked = false;
        DockUseLocked = false;

        if (currentTool == ToolSystem.ToolType.FishingRod && FishingManager.Instance != null)
        {
            FishingManager.Instance.ForceExitFishing();
        }

        // Reset all tools to hand state immediately
        SwitchTool(ToolSystem.ToolType.Hand);

        // Clean up all animations and states
        cardActionsLogicScript.DestroySlingShot();
        DestroyFishingRod();
        // Ground locking on the surface anchor is turned off on every hard reset.
        SurfaceLockedSpawnPoint.Instance.groundLockEnabled = false;

        if (FishingManager.Instance != null)
        {
            FishingManager.Instance.FullResetFishing();
        }

        // Reset all object interactions
        if (collidingRockAnimator != null)
        {
            collidingRockAnimator.SetBool("RockLift", false);
        }

        if (collidingObj != null)
        {
            hideOutline();
        }

        if (collidingObjCamera != null)
        {
            collidingObjCamera.SetActive(false);
        }

        if (HealthSlider != null)
        {
            HealthSlider.gameObject.SetActive(false);
            HealthSlider.value = HealthSlider.maxValue;
            UpdateFillImage();
        }
        // An open base editor camera is closed and its layout saved before references are cleared.
        if (HomeEditorManager.Instance.PlayerBaseEditorCam.activeSelf)
        {
            HomeEditorManager.Instance.PlayerBaseEditorCam.SetActive(false);
            HomeEditorManager.Instance.SaveLayout();
        }
        // Clear all references
        clearCollidingAssignments();
        clearAnyBools();

        // Reset state flags
        isTalkingToNPC = false;
        isInteractingWithObject = false;
        RaycastShowAlert.Instance.allowRaycast = true;
        cardActionsLogicScript.cursorHUDPoint.SetActive(true);


        if (TestingHand.Instance != null)
        {
            // The hand card is called only after the return animation finishes, so the card swap
            // does not cut into the animation.
            TestingHand.Instance.AnimateReturnToHand(() =>
            {
                // Immediately call hand card when animation completes
                cardActionsLogic.Instance?.callHandCard();
            });
        }
        else
        {
            cardActionsLogic.Instance?.callHandCard();
        }
        Debug.Log("HARD RESET → Returned to HAND state");
    }

    private void DestroyFishingRod()
    {
        if (fishingRodInstance != null)
        {
            Destroy(fishingRodInstance);         // ← removes the actual GameObject
            fishingRodInstance = null;
            Debug.Log("Fishing rod DESTROYED 3");
        }
    }

    /// <summary>
    /// Resets tool instantiation and swing flags, cancels pending net catches, hides the axe and
    /// destroys the pickaxe and hammer. It leaves currentUseState at Hand, not None.
    /// </summary>
    public void clearAnyBools()
    {
        netActionVersion++;
        netCatchPending = false;
        AxeInstantiated = false;
        axeSwingInProgress = false;
        HideAxeModel();
        HammerInstantiated = false;
        ClearPickAxeModel();
        ClearHammerModel();
        ShovelInstantiated = false;
        WaterCanInstantiated = false;
        canEnterCollider = false;
        isPlayerHoldingTool = false;
        isShoveling = false;

        isFirstPickAxeUse = true;
        isFirstAxeUse = true;
        isFirstHammerUse = true;

        isCooldownActive = false;
        currentUseState = ToolUsageState.Hand;
    }

    /// <summary>
    /// Switches to the hand immediately and refreshes the held card.
    /// </summary>
    public void CloseSwitchToHand()
    {
        SwitchTool(ToolType.Hand);
        CardHandsAnimationLogicScript.HeldCardRefreshAnimation();
        cardActionsLogic.Instance.resetToHand(); // Immediately reset to hand
    }

    /// <summary>
    /// Same as CloseSwitchToHand, delayed one frame.
    /// </summary>
    private IEnumerator HandleCloseAndSwitchToHand()
    {
        yield return null;
        SwitchTool(ToolType.Hand);
        CardHandsAnimationLogicScript.HeldCardRefreshAnimation();
        cardActionsLogic.Instance.resetToHand();
    }

    /// <summary>
    /// Holds the rod animator's Cast bool true for 1.5 seconds.
    /// </summary>
    private IEnumerator resetFishing()
    {
        cardActionsLogicScript.FishingRodAnimator.SetBool("Cast", true);
        yield return new WaitForSeconds(1.5f);
        cardActionsLogicScript.FishingRodAnimator.SetBool("Cast", false);
    }
    /// <summary>
    /// Stores the rod so DestroyFishingRod can remove it on a reset or a switch away from fishing.
    /// </summary>
    public void RegisterFishingRod(GameObject rod)
    {
        fishingRodInstance = rod;
        Debug.Log("ToolSystem registered: " + rod.name);
    }

    /// <summary>
    /// Places the axe at the hold point with identity local pose and unit scale, creating it once
    /// and reusing it later. Each call rebinds the rest pose from the prefab's animator, resets the
    /// animator and makes the axe visible.
    /// </summary>
    public void InstantiateOrMoveAxe(Transform parent)
    {
        // Chopped stumps reshape the same one-child hierarchy: shared or heavy
        // trees use TreeChop, entry-sized ones use the smaller StumpChoppedUp.
        parent.GetComponentInParent<TreeChopPresentation>()?.Apply();

        if (axe == null)
        {
            axe = Instantiate(axePrefab, parent.position, parent.rotation);
            axe.transform.SetParent(parent);
            axe.transform.localPosition = Vector3.zero;
            axe.transform.localRotation = Quaternion.identity;
            axe.transform.localScale = Vector3.one;

            // Animator lives on the visual mesh child, not the root with the BoxCollider
            // (same pattern as hammer).
            Animator animator = axe.GetComponentInChildren<Animator>(true);
            if (animator == null)
            {
                Debug.LogWarning("Animator component is missing on the axe prefab.");
            }
            else
            {
                useAxeToolScript = axe.GetComponent<useAxeTool>();
                if (useAxeToolScript != null)
                {
                    useAxeToolScript.animator = animator;
                    useAxeToolScript.ConfigureRestPose(axePrefab.GetComponentInChildren<Animator>(true));
                }
                else
                {
                    Debug.LogWarning("UseAxeTool script is missing on the axe prefab.");
                }
            }
            ResetAxeAnimator(animator);
            SetAxeVisible(true);

            AxeInstantiated = true;
        }
        else
        {
            axe.transform.SetParent(parent);
            axe.transform.localPosition = Vector3.zero;
            axe.transform.localRotation = Quaternion.identity;
            axe.transform.localScale = Vector3.one;
            useAxeToolScript = axe.GetComponent<useAxeTool>();
            if (useAxeToolScript != null)
            {
                useAxeToolScript.ConfigureRestPose(axePrefab.GetComponentInChildren<Animator>(true));
            }
            ResetAxeAnimator(axe.GetComponentInChildren<Animator>(true));
            SetAxeVisible(true);
        }

        // Dim a durable tool's artwork by its equipped card's health.
        ToolWearCracks.Bind(axe, EquippedToolCard(ToolType.Axe));
    }

    /// <summary>
    /// Requires a live target and, except at the anvil, an axe card with usable durability. Vines
    /// take a one-stroke cut. Other targets must be breakable. The first press frames the target;
    /// later presses swing if no swing is running. Non-chop targets take damage immediately.
    /// </summary>
    public void OnUseAxe()
    {
        if (currentTool != ToolType.Axe) return;

        if (collidingObj == null || !collidingObj.activeInHierarchy)
        {
            Debug.Log("Axe use ignored: no valid object.");
            return;
        }
        CardID activeAxeCard = EquippedToolCard(ToolType.Axe);
        if (!collidingObj.CompareTag("AnvilRepairTable"))
        {
            if (activeAxeCard == null || !activeAxeCard.CanUseDurability)
            {
                return;
            }
        }

        VineAxeCuttable vine = collidingObj.GetComponent<VineAxeCuttable>();
        if (vine != null)
        {
            UseAxeOnVine(vine);
            return;
        }

        if (!CanUseTarget(ToolType.Axe, requireBreakable: true)) return;

        // Computed before isFirstAxeUse is cleared below, so a fresh tree chop target can tell
        // that this press only frames the tree.
        bool firstTreeChop = isFirstAxeUse &&
            collidingObj.GetComponent<TreeChopPresentation>() != null;

        if (collidingObj.CompareTag("AnvilRepairTable"))
        {
            if (WidgetLogic.Instance != null)
            {
                TryAnvilTool(ToolType.Axe, WidgetLogic.Instance.SpawnAxeOnAnvil);
            }
            return;
        }

        // The first press places the axe, locks the interaction and raycast, and syncs the slider
        // to current durability.
        if (isFirstAxeUse)
        {
            if (collidingCameraHoldPoint != null)
            {
                InstantiateOrMoveAxe(collidingCameraHoldPoint.transform);
            }
            else
            {
                Debug.LogWarning("Axe HoldPoint missing!");
            }

            isFirstAxeUse = false;
            isInteractingWithObject = true;

            if (HealthSlider != null)
                HealthSlider.value = breakableLogicScript != null ? breakableLogicScript.currentDurability : HealthSlider.maxValue;

            if (RaycastShowAlert.Instance != null)
                RaycastShowAlert.Instance.allowRaycast = false;
        }

        if (collidingObjCamera != null && !collidingObjCamera.activeSelf)
        {
            collidingObjCamera.SetActive(true);
            Debug.Log("Break camera enabled for Axe interaction.");
        }

        if (HealthSlider != null)
            HealthSlider.gameObject.SetActive(true);

        // The first press on a fresh Tree Chop only frames the tree and its axe.
        if (firstTreeChop)
        {
            return;
        }

        // Ignore input while the current swing's lifecycle is still animating.
        if (axeSwingInProgress)
        {
            return;
        }

        if (useAxeToolScript?.animator != null)
        {
            SetAxeVisible(true);
            ResetAxeAnimator(useAxeToolScript.animator);

            // The relay is added once to the animator object and re-armed on every swing with the
            // target and the direction from the player.
            var relay = useAxeToolScript.animator.GetComponent<TreeChopImpactRelay>();
            if (relay == null)
            {
                relay = useAxeToolScript.animator.gameObject.AddComponent<TreeChopImpactRelay>();
            }
            Vector3 toTarget = collidingObj.transform.position - transform.position;
            relay.Arm(collidingObj, toTarget);

            axeSwingInProgress = true;

            // Same state as PickAxeChop: AxeToolChop (forward swing to peak),
            // then AxeToolChopLoop_A from the Animator.
            useAxeToolScript.animator.ResetTrigger("UseAxe");
            // The swing restarts from time 0 even if the animator was mid-clip.
            useAxeToolScript.animator.Play("AxeToolChop", 0, 0f);

            StartCoroutine(ReleaseAxeSwingWhenAnimationCompletes(
                useAxeToolScript.animator, toolActionVersion));
        }
        else
        {
            Debug.LogWarning("Cannot swing axe, animator missing!");
            axeSwingInProgress = false;
            isFirstAxeUse = true;
            EndInteraction();
            return;
        }

        // Tree Chop targets take their damage at the swing's impact event instead.
        if (collidingObj.GetComponent<TreeChopPresentation>() == null)
        {
            ApplyDurabilityChange(collidingObj);
        }
    }

    /// <summary>
    /// Waits for the chop state to begin and then to finish, with one 2-second budget shared by
    /// both phases. Example: 0.5 s spent waiting to enter leaves at most 1.5 s for the clip. A
    /// version change exits silently; a vanished target cancels the whole action.
    /// </summary>
    private IEnumerator ReleaseAxeSwingWhenAnimationCompletes(Animator animator, int version)
    {
        const float maxSwingWait = 2f;
        float elapsed = 0f;

        // Wait until the swing lands back at Idle, with animator-active and
        // wall-clock fail-safes.
        yield return null;
        while (animator != null && animator.isActiveAndEnabled && elapsed < maxSwingWait)
        {
            if (version != toolActionVersion)
            {
                yield break;
            }
            if (animator.GetCurrentAnimatorStateInfo(0).IsName("AxeToolChop"))
            {
                break;
            }
            elapsed += Time.deltaTime;
            yield return null;
        }

        while (animator != null && animator.isActiveAndEnabled && elapsed < maxSwingWait)
        {
            if (version != toolActionVersion)
            {
                yield break;
            }
            AnimatorStateInfo state = animator.GetCurrentAnimatorStateInfo(0);
            if (!state.IsName("AxeToolChop") || state.normalizedTime >= 1f)
            {
                break;
            }
            elapsed += Time.deltaTime;
            yield return null;
        }

        // A switch or cancel has already cleaned up, so the swing flag is left to that path.
        if (version != toolActionVersion || currentTool != ToolType.Axe)
        {
            yield break;
        }
        if (collidingObj == null || !collidingObj.activeInHierarchy)
        {
            CancelObjectToolAction();
            yield break;
        }

        ResetAxeAnimator(animator);
        // The axe stays visible only while it is still locked onto a live target.
        SetAxeVisible(currentTool == ToolType.Axe && isInteractingWithObject && collidingObj != null && collidingObj.activeInHierarchy);
        axeSwingInProgress = false;
    }

    /// <summary>
    /// Hides the axe by turning off its renderers while keeping its root active, then returns the
    /// animator to rest.
    /// </summary>
    private void HideAxeModel()
    {
        if (axe == null) return;
        SetAxeVisible(false);
        if (!axe.activeSelf)
        {
            axe.SetActive(true);
        }
        ResetAxeAnimator(useAxeToolScript != null ? useAxeToolScript.animator
            : axe.GetComponentInChildren<Animator>(true));
    }

    private void SetAxeVisible(bool visible)
    {
        if (axe == null) return;

        // Don't deactivate axe root: use Animator + camera rig live under it.
        Renderer[] renderers = axe.GetComponentsInChildren<Renderer>(true);
        foreach (Renderer r in renderers)
        {
            r.enabled = visible;
        }
    }

    /// <summary>
    /// Prefers the tool's own rest-pose reset. Otherwise it clears the trigger and, only if the
    /// animator is active, rebinds it and forces Idle at time 0 with an immediate update.
    /// </summary>
    private static void ResetAxeAnimator(Animator animator)
    {
        if (animator == null) return;
        useAxeTool tool = animator.GetComponentInParent<useAxeTool>(true);
        if (tool != null)
        {
            tool.ResetToRestPose();
            return;
        }

        animator.ResetTrigger("UseAxe");
        if (!animator.isActiveAndEnabled) return;
        animator.Rebind();
        animator.Play("Idle", 0, 0f);
        animator.Update(0f);
    }

    // Called at the swing's peak by the Tree Chop event.
    public void ApplyAxeDamageAtImpact(GameObject target)
    {
        if (!CanApplyAxeImpact(target))
        {
            return;
        }

        // Impact feedback has already played at the event, so the generic axe impact sound is
        // skipped.
        ApplyDurabilityChangeCore(target, impactFeedbackAlreadyPlayed: true);
    }

    // Checks the frame context without applying the impact.
    public bool CanApplyAxeImpact(GameObject target)
    {
        // Accepts only the current target while the axe is equipped, and only while its breakable
        // still has durability and has not begun breaking.
        if (target == null || target != collidingObj || currentTool != ToolType.Axe)
        {
            return false;
        }
        breakableLogic breakable = target.GetComponent<breakableLogic>();
        return breakable != null &&
            breakable.currentDurability > 0 &&
            !breakable.hasTriggeredBreak;
    }

    private void UseAxeOnVine(VineAxeCuttable vine)
    {
        // TryArm refuses vines that cannot be cut now, and nothing happens in that case.
        if (vine == null || !vine.TryArm()) return;

        vine.CutAtAxeImpact();
    }

    // Completes a one-stroke vine cut and releases the target.
    public void CompleteOneShotAxeCut(GameObject target)
    {
        // Ignored unless the vine is still the current target. It resets axe state and raycasting
        // so the next target starts fresh.
        if (collidingObj != target)
        {
            return;
        }

        isFirstAxeUse = true;
        AxeInstantiated = false;
        isInteractingWithObject = false;
        if (RaycastShowAlert.Instance != null)
        {
            RaycastShowAlert.Instance.allowRaycast = true;
        }

        clearCollidingAssignments();
    }

    private void ApplyDurabilityChange(GameObject target)
    {
        ApplyDurabilityChangeCore(target, impactFeedbackAlreadyPlayed: false);
    }

    /// <summary>
    /// Applies one hit through breakableLogic. It captures the tool and prior durability first,
    /// because DecreaseDurability may end the target. Achievements count only on the change from
    /// above 0 to 0 or less. Feedback plays only when durability actually dropped. Break handling
    /// then runs once.
    /// </summary>
    private void ApplyDurabilityChangeCore(GameObject target, bool impactFeedbackAlreadyPlayed)
    {
        if (target == null)
        {
            Debug.LogWarning("Durability update skipped: target is null.");
            return;
        }

        if (!target.activeInHierarchy)
        {
            Debug.LogWarning($"Durability update skipped: {target.name} is inactive.");
            return;
        }

        breakableLogic breakable = target.GetComponent<breakableLogic>();
        if (breakable == null)
        {
            Debug.LogWarning($"No breakableLogic found on {target.name}");
            return;
        }

        ToolSystem.ToolType activeTool = currentTool;
        int durabilityBeforeDamage = breakable.currentDurability;
        Vector3 impactPosition = target.transform.position;
        bool isBambooAxeTarget = target.CompareTag("Bamboo-Interactive");
        breakable.DecreaseDurability(target);

        if (breakable != null &&
            durabilityBeforeDamage > 0 &&
            breakable.currentDurability <= 0)
        {
            if (activeTool == ToolType.Axe)
            {
                AchievementManager.Instance?.IncrementByType(AchievementData.AchievementType.Axe, 1);
            }
            else if (activeTool == ToolType.PickAxe)
            {
                AchievementManager.Instance?.IncrementByType(AchievementData.AchievementType.PickAxe, 1);
            }
        }

        if (breakable != null && breakable.currentDurability < durabilityBeforeDamage)
        {
            if (activeTool == ToolType.Axe)
            {
                // Tree Chop targets show a notch sized by the damage taken so far.
                if (target.activeInHierarchy && target.TryGetComponent<TreeChopPresentation>(out var treeChop))
                {
                    // The notch grows with the damage fraction. Example: 2 hits left of 5 required
                    // gives 1 - 2/5 = 0.6.
                    TreeChopNotch.Show(
                        target,
                        treeChop.ContactPoint,
                        1f - ((float)breakable.currentDurability / breakable.TreeHitsRequired));
                }

                if (isBambooAxeTarget)
                {
                    CardenSfx.Play(CardenSfxId.BambooWoodChop, impactPosition);
                }
                else if (!impactFeedbackAlreadyPlayed)
                {
                    CardenSfx.Play(CardenSfxId.AxeImpact);
                }
            }
            else if (activeTool == ToolType.PickAxe)
            {
                CardenSfx.Play(CardenSfxId.RockHit, impactPosition);
                RockHitChips.Play(target, impactPosition);
                RockImpactShake.Play(target);
            }
        }

        // Equals(null) catches a breakable that Unity destroyed during DecreaseDurability.
        if (breakable == null || breakable.Equals(null))
        {
            Debug.LogWarning("BreakableLogic destroyed mid-call.");
            return;
        }

        if (HealthSlider != null && HealthSlider.gameObject.activeInHierarchy)
        {
            HealthSlider.value = breakable.currentDurability;
            UpdateFillImage();
        }

        // hasTriggeredBreak ensures the break sequence runs once even if later hits reach this
        // point again.
        if (breakable.currentDurability <= 0 && !breakable.hasTriggeredBreak)
        {
            breakable.hasTriggeredBreak = true;

            Debug.Log($"{target.name} destroyed by {currentTool}");
            QuestAlertLogic.Instance.QuestDropDownIcon.sprite = QuestAlertLogic.Instance.QuestDropDownAchievementIcon;

            if (activeTool == ToolType.Axe)
            {
                if (target.GetComponent<TreeChopPresentation>() == null)
                {
                    soundManager.Instance.PlayRandom("TreeFall");
                }
                isFirstAxeUse = true;
            }
            else if (activeTool == ToolType.PickAxe)
            {
                isFirstPickAxeUse = true;
            }

            // Regenerating objects finish their break sequence after a short delay.
            if (breakable.breakableItem != null && breakable.breakableItem.regenerates)
            {
                breakInProgress = true;
                DisableBreakableInteractionVisuals();
                StartCoroutine(FinalizeBreakAfterDelay());
                return;
            }

            // Non-regenerating objects release the interaction immediately.
            isInteractingWithObject = false;
            clearCollidingAssignments();
        }
    }

    /// <summary>
    /// Releases the break lock after 0.4 s unless a switch or cancel changed the version first.
    /// </summary>
    private IEnumerator FinalizeBreakAfterDelay()
    {
        int version = toolActionVersion;
        yield return new WaitForSeconds(0.4f);

        if (version != toolActionVersion)
        {
            yield break;
        }

        breakInProgress = false;
        isInteractingWithObject = false;
        clearCollidingAssignments();

        Debug.Log("Tree break lifecycle finished.");
    }

    /// <summary>
    /// Waits 0.2 s before the broken-tool check and the return to hand.
    /// </summary>
    private IEnumerator ReturnToHandAfterToolBreak()
    {
        yield return new WaitForSeconds(0.2f);

        // Return tool & destroy holder
        HandleBrokenToolAndReturnToHand();
    }

    /// <summary>
    /// After 0.15 s, clears references only if no new interaction has started and the version is
    /// unchanged.
    /// </summary>
    private IEnumerator ClearAfterBreakDelay()
    {
        int version = toolActionVersion;
        yield return new WaitForSeconds(0.15f);

        if (version != toolActionVersion)
        {
            yield break;
        }

        // Only clear if player isn't still interacting
        if (!isInteractingWithObject)
        {
            clearCollidingAssignments();
            Debug.Log("Cleared colliding references after short delay (post-break).");
        }
    }

    /// <summary>
    /// Syncs the slider to cached durability for an axe or pickaxe that has its tool script.
    /// </summary>
    public void UpdateSlider()
    {
        if (HealthSlider != null)
        {
            if (currentTool == ToolType.Axe && useAxeToolScript != null)
            {
                if (breakableLogicScript != null)
                {
                    HealthSlider.value = breakableLogicScript.currentDurability;
                    UpdateFillImage();
                }
            }

            if (currentTool == ToolType.PickAxe && UsePickAxeToolScript != null)
            {
                if (breakableLogicScript != null)
                {
                    HealthSlider.value = breakableLogicScript.currentDurability;
                    UpdateFillImage();
                }
                return;
            }
        }
        else
        {
            Debug.LogWarning("HealthSlider is not assigned!");
        }
    }

    /// <summary>
    /// Chooses one of three fill sprites from the slider's normalized value. Example: 0.7 gives
    /// sprite 0, 0.5 gives sprite 1, and 0.2 gives sprite 2. Sliders under TreeChopProgress keep
    /// their own look.
    /// </summary>
    private void UpdateFillImage()
    {
        if (HealthSlider != null && HealthSlider.GetComponentInParent<TreeChopProgress>() != null)
        {
            return;
        }
        if (fillImage == null || fillSprites.Length < 3)
        {
            Debug.LogWarning("Fill Image or Sprites are not properly assigned!");
            return;
        }

        float normalizedValue = HealthSlider.normalizedValue;

        if (normalizedValue > 0.66f)
        {
            fillImage.sprite = fillSprites[0]; // Health 100%-66%
        }
        else if (normalizedValue > 0.33f)
        {
            fillImage.sprite = fillSprites[1]; // Health 66%-33%
        }
        else
        {
            fillImage.sprite = fillSprites[2]; // Health 33%-0%
        }
    }
    /// <summary>
    /// Creates the pickaxe once at the anchor with identity local pose, then reparents it on later
    /// calls, wiring the animator only on creation.
    /// </summary>
    public void InstantiateOrMovePickAxe(Transform parent)
    {
        if (parent == null || pickAxePrefab == null)
        {
            return;
        }

        if (pickAxe == null)
        {
            pickAxe = Instantiate(pickAxePrefab, parent.position, parent.rotation);
            pickAxe.transform.SetParent(parent);
            pickAxe.transform.localPosition = Vector3.zero;
            pickAxe.transform.localRotation = Quaternion.identity;
            pickAxe.transform.localScale = Vector3.one;

            Animator animator = pickAxe.GetComponentInChildren<Animator>(true);
            if (animator == null)
            {
                Debug.LogWarning("Animator component is missing on the pickaxe prefab.");
            }
            else
            {
                UsePickAxeToolScript = pickAxe.GetComponent<UsePickAxeTool>();
                if (UsePickAxeToolScript != null)
                {
                    UsePickAxeToolScript.animator = animator;
                }
                else
                {
                    Debug.LogWarning("UsePickAxeTool script is missing on the pickaxe prefab.");
                }
            }

            PickAxeInstantiated = true;
        }
        else
        {
            pickAxe.transform.SetParent(parent);
            pickAxe.transform.localPosition = Vector3.zero;
            pickAxe.transform.localRotation = Quaternion.identity;
        }

        // Dim a durable tool's artwork by its equipped card's health.
        ToolWearCracks.Bind(pickAxe, EquippedToolCard(ToolType.PickAxe));
    }

    /// <summary>
    /// Swings at a breakable or uses the anvil. A press during a swing is dropped. It needs a
    /// durable card and an animator with a PickAxeChop state, and clears the model if the state is
    /// missing. Damage lands mid-swing inside PerformPickAxeSwing.
    /// </summary>
    public void OnUsePickAxe()
    {
        if (pickAxeSwingInProgress ||
            !CanUseTarget(ToolType.PickAxe, requireBreakable: true))
        {
            return;
        }

        if (collidingObj.CompareTag("AnvilRepairTable"))
        {
            if (WidgetLogic.Instance != null)
            {
                TryAnvilTool(ToolType.PickAxe, WidgetLogic.Instance.SpawnPickAxeOnAnvil);
            }
            return;
        }

        CardID pickAxeCard = EquippedToolCard(ToolType.PickAxe);
        if (pickAxeCard == null || pickAxeCard.durability <= 0)
        {
            return;
        }

        if (isFirstPickAxeUse)
        {
            if (collidingCameraHoldPoint == null || pickAxePrefab == null)
            {
                return;
            }
            InstantiateOrMovePickAxe(collidingCameraHoldPoint.transform);
        }

        if (collidingObjCamera != null)
        {
            collidingObjCamera.SetActive(true);
        }

        Animator animator = UsePickAxeToolScript != null ? UsePickAxeToolScript.animator : null;
        if (animator == null || animator.runtimeAnimatorController == null
            || !animator.HasState(0, Animator.StringToHash("PickAxeChop")))
        {
            ClearPickAxeModel();
            return;
        }

        if (collidingObjCamera != null)
        {
            collidingObjCamera.SetActive(true);
        }
        if (!animator.isActiveAndEnabled)
        {
            return;
        }

        isFirstPickAxeUse = false;
        isInteractingWithObject = true;

        SetContextWidget(HUDLogic.WidgetHUDState.PickAxe);

        if (HealthSlider != null)
        {
            HealthSlider.minValue = 0f;
            // The maximum is at least 1, which keeps a zero maximum durability from collapsing the
            // slider range.
            HealthSlider.maxValue = Mathf.Max(1, breakableLogicScript.breakableItem.maxDurability);
            HealthSlider.value = breakableLogicScript.currentDurability;
            HealthSlider.gameObject.SetActive(true);
        }

        pickAxeSwingInProgress = true;
        StartCoroutine(PerformPickAxeSwing(collidingObj, animator, toolActionVersion));
    }

    /// <summary>
    /// Plays the chop and applies one hit when the clip passes 35% of its length. It stops early
    /// when the tool, target or state changes, with a 3-second deadline. A lost target cancels the
    /// action; otherwise the swing flag clears after a 0.25 s settle.
    /// </summary>
    private IEnumerator PerformPickAxeSwing(GameObject target, Animator animator, int version)
    {
        animator.SetBool("UsePickAxe", true);
        animator.Play("PickAxeChop", 0, 0f);
        animator.Update(0f);

        bool hitApplied = false;
        float deadline = Time.time + 3f;
        while (animator != null && animator.isActiveAndEnabled && Time.time < deadline)
        {
            if (version != toolActionVersion)
            {
                yield break;
            }
            if (currentTool != ToolType.PickAxe
                || target != collidingObj
                || !IsValidToolTarget(ToolType.PickAxe, target))
            {
                break;
            }
            AnimatorStateInfo state = animator.GetCurrentAnimatorStateInfo(0);
            if (!state.IsName("PickAxeChop"))
            {
                break;
            }
            // Example: on a 1-second clip, the hit lands about 0.35 s in, and only once per swing.
            if (!hitApplied && state.normalizedTime >= 0.35f)
            {
                hitApplied = true;
                ApplyDurabilityChange(target);
                if (version != toolActionVersion)
                {
                    yield break;
                }
            }
            if (state.normalizedTime >= 1f)
            {
                break;
            }
            yield return null;
        }

        if (version != toolActionVersion)
        {
            yield break;
        }
        if (target == null || !target.activeInHierarchy || target != collidingObj)
        {
            CancelObjectToolAction();
            yield break;
        }

        if (animator != null)
        {
            animator.SetBool("UsePickAxe", false);
        }
        yield return new WaitForSeconds(0.25f);
        if (version == toolActionVersion)
        {
            pickAxeSwingInProgress = false;
        }
    }

    /// <summary>
    /// Destroys the pickaxe and resets every pickaxe flag so the next press starts as a first use.
    /// </summary>
    private void ClearPickAxeModel()
    {
        if (pickAxe != null)
        {
            Destroy(pickAxe);
        }
        pickAxe = null;
        UsePickAxeToolScript = null;
        PickAxeInstantiated = false;
        pickAxeSwingInProgress = false;
        isFirstPickAxeUse = true;
    }

    /// <summary>
    /// Swings the net with a durable, unbroken card. A liftable rock within reach is lifted
    /// instead. Otherwise the bug under the ray is remembered, and the catch resolves after 0.25 s.
    /// </summary>
    public void OnUseNet()
    {
        if (!isActiveAndEnabled || currentTool != ToolType.Net
            || netCatchPending) return;
        CardID netCard = EquippedToolCard(ToolType.Net);
        if (netCard == null)
        {
            return;
        }
        if (netCard.isBroken || netCard.durability <= 0) return;

        // Liftable bush rocks are not catchable creatures; the hard lift guard
        // lives in HandleRock (caller dependency: RaycastShowAlert.lastHitObject).
        GameObject rockTarget = RaycastShowAlert.Instance != null
            ? RaycastShowAlert.Instance.lastHitObject
            : null;
        if (IsLiftableRock(rockTarget))
        {
            if (RaycastShowAlert.Instance.IsWithinNetReach(rockTarget))
            {
                collidingObj = rockTarget;
                HandleRock(rockTarget);
            }
            return;
        }

        // Captured at swing time so CatchAfterDelay can require the same bug to still be under the
        // ray.
        BugReactionLogic pending = IsValidToolTarget(ToolType.Net, rockTarget)
            ? rockTarget.GetComponentInParent<BugReactionLogic>()
            : null;
        netCatchPending = true;
        soundManager.Instance?.PlayRandom("NetSwingGroup");
        StartCoroutine(CatchAfterDelay(0.25f, pending, netCard, netActionVersion));
    }

    /// <summary>
    /// Resolves a net swing after the delay. A stale version or a changed, broken or swapped card
    /// drops it silently. A different or out-of-reach target plays the miss sound. A successful
    /// catch increments the bug achievement.
    /// </summary>
    private IEnumerator CatchAfterDelay(float delay, BugReactionLogic owner, CardID card,
        int version)
    {
        yield return new WaitForSeconds(delay);
        if (version != netActionVersion)
        {
            yield break;
        }

        netCatchPending = false;
        if (currentTool != ToolType.Net || EquippedToolCard(ToolType.Net) != card
            || card == null || card.isBroken || card.durability <= 0)
        {
            yield break;
        }

        RaycastShowAlert raycast = RaycastShowAlert.Instance;
        GameObject target = raycast != null ? raycast.lastHitObject : null;
        if (owner == null || !owner.gameObject.activeInHierarchy
            || !IsValidToolTarget(ToolType.Net, target)
            || target.GetComponentInParent<BugReactionLogic>() != owner
            || !raycast.IsWithinNetReach(target))
        {
            CardenSfx.Play(CardenSfxId.NetMiss);
            yield break;
        }

        if (PlayerBugDetector.Instance != null &&
            PlayerBugDetector.Instance.TryCatchBug(target))
        {
            AchievementManager.Instance?.IncrementByType(AchievementData.AchievementType.Bug, 1);
        }
    }

    /// <summary>
    /// Only the active singleton cancels object-tool state, so a disabled duplicate cannot reset
    /// the real controller.
    /// </summary>
    void OnDisable()
    {
        WrongCardSwitch.Cancel(this);

        // Only the active instance releases its object-tool state.
        if (Instance != this)
        {
            return;
        }

        CancelObjectToolAction();
    }

    /// <summary>
    /// Stops every object-tool action at once. It bumps both versions so running coroutines exit,
    /// removes held tool models, hides the camera, slider and effects, and clears the target
    /// references and use state.
    /// </summary>
    private void CancelObjectToolAction()
    {
        // Clear cards and every held-tool rig. A deactivated target must not be
        // left in an object-tool state, especially through the editor.
        toolActionVersion++;
        netActionVersion++;
        netCatchPending = false;
        ClearShovelModel();
        ClearPickAxeModel();
        ClearHammerModel();
        HideAxeModel();
        if (collidingObjCamera != null)
        {
            collidingObjCamera.SetActive(false);
        }
        if (HealthSlider != null)
        {
            HealthSlider.gameObject.SetActive(false);
        }
        if (particleFX != null)
        {
            particleFX.SetActive(false);
        }
        isInteractingWithObject = false;
        isShoveling = false;
        breakInProgress = false;
        axeSwingInProgress = false;
        isFirstAxeUse = isFirstPickAxeUse = isFirstHammerUse = true;
        collidingCameraHoldPoint = collidingObjCamera = collidingObj = null;
        collidingShovelHoldPoint = collidingAxeHoldPoint = collidingPickAxeHoldPoint = null;
        breakableLogicScript = null;
        particleFX = null;
        currentNPC = null;
        currentUseState = ToolUsageState.None;
        RaycastShowAlert.Instance?.ResetToolTarget();
    }

    /// <summary>
    /// Holds the pickaxe's UsePickAxe bool true for 1 second.
    /// </summary>
    private IEnumerator resetPickAxeAnim()
    {
        if (pickAxe == null || UsePickAxeToolScript == null || UsePickAxeToolScript.animator == null)
        {
            Debug.LogWarning("Pickaxe or its animator is missing. Cannot reset animation.");
            yield break;
        }
        UsePickAxeToolScript.animator.SetBool("UsePickAxe", true);
        yield return new WaitForSeconds(1f);
        if (pickAxe != null && UsePickAxeToolScript.animator != null)
        {
            UsePickAxeToolScript.animator.SetBool("UsePickAxe", false);
        }
    }

    /// <summary>
    /// Creates the shovel once, keeps it unparented at prefab scale, and places it at the dig
    /// anchor. FollowDigPoint then keeps it on the anchor.
    /// </summary>
    public void InstantiateOrMoveShovel(Transform parent)
    {
        if (parent == null || shovelPrefab == null)
        {
            return;
        }
        if (shovel == null)
        {
            shovel = Instantiate(shovelPrefab, parent.position, parent.rotation);
        }

        // The shovel stays unparented and follows its dig point instead.
        shovel.transform.SetParent(null, false);
        shovel.transform.localScale = shovelPrefab.transform.localScale;
        shovel.transform.SetPositionAndRotation(parent.position, parent.rotation);

        UseShovelToolScript = shovel.GetComponent<UseShovelTool>();
        if (UseShovelToolScript != null)
        {
            // A Light Foliage hole follows its lifting anchor each frame.
            UseShovelToolScript.FollowDigPoint(parent);
        }
        else
        {
            Debug.LogWarning("UseShovelToolScript is missing on prefab!");
        }
        ShovelInstantiated = true;

        // Dim a durable tool's artwork by its equipped card's health.
        ToolWearCracks.Bind(shovel, EquippedToolCard(ToolType.Shovel));
    }

    // The dig target's alert flag is hidden during shovel use and restored afterwards.
    private GameObject diggingFlag;
    private TreeStumpRegrowth diggingStump;
    /// <summary>
    /// Active state of the hidden flag before digging, restored exactly rather than forced on.
    /// </summary>
    private bool diggingFlagWasActive;

    /// <summary>
    /// Restores any previously hidden flag first, so at most one flag is hidden at a time. It looks
    /// for Outline/Alert, then Outline/Bubble.
    /// </summary>
    private void HideDiggingFlag(GameObject target)
    {
        RestoreDiggingFlag();
        Transform alert = target.transform.Find("Outline/Alert");
        if (alert == null)
        {
            alert = target.transform.Find("Outline/Bubble");
        }
        if (alert == null)
        {
            return;
        }
        diggingFlag = alert.gameObject;
        diggingFlagWasActive = diggingFlag.activeSelf;
        diggingFlag.SetActive(false);
    }

    private void RestoreDiggingFlag()
    {
        if (diggingFlag != null)
        {
            diggingFlag.SetActive(diggingFlagWasActive);
        }
        diggingFlag = null;
    }

    /// <summary>
    /// Starts a dig on a valid shovel target with a durable card, or uses the anvil. Stumps must
    /// reserve the dig first. The shovel is rebuilt at the hold point, and the dig aborts if the
    /// animator lacks shovelToolDigAnim.
    /// </summary>
    public void OnUseShovel()
    {
        if (!CanUseTarget(ToolType.Shovel))
        {
            return;
        }

        if (collidingObj == null || !collidingObj.activeInHierarchy)
        {
            Debug.Log("Shovel use ignored: no active object.");
            return;
        }

        if (currentTool != ToolType.Shovel)
        {
            return;
        }

        if (collidingObj.CompareTag("AnvilRepairTable"))
        {
            if (WidgetLogic.Instance != null)
            {
                TryAnvilTool(ToolType.Shovel, WidgetLogic.Instance.SpawnShovelOnAnvil);
            }
            return;
        }

        CardID shovelCard = EquippedToolCard(ToolType.Shovel);
        if (isShoveling || shovelCard == null || shovelCard.durability <= 0)
        {
            return;
        }

        if (shovelPrefab == null)
        {
            return;
        }
        if (EmptyHolePrefab == null)
        {
            Debug.LogWarning("Shovel dig cancelled: empty-hole prefab is missing.");
            return;
        }

        // A tree/shrub stump may need clearing on several sides, capped at half
        // the dig points of its map region. Placement happens only after the
        // dig animation has fully played out (TryCommitDig below).
        TreeStumpRegrowth stump = collidingObj.GetComponent<TreeStumpRegrowth>();
        if (stump != null)
        {
            // A refused stump shows its reason, if any, and spends nothing.
            if (!stump.TryBeginDig(out var blockedReason))
            {
                if (!string.IsNullOrEmpty(blockedReason))
                {
                    ShowWaterAlert(blockedReason);
                }
                return;
            }
            // The stump is remembered so ClearShovelModel can cancel the reservation if the dig
            // aborts.
            diggingStump = stump;
            collidingShovelHoldPoint = stump.ShovelAnchor().gameObject;
        }

        if (collidingShovelHoldPoint != null)
        {
            // The old shovel is destroyed so every dig starts from a fresh instance.
            if (shovel != null)
            {
                Destroy(shovel);
                shovel = null;
            }

            HideDiggingFlag(collidingObj);

            InstantiateOrMoveShovel(collidingShovelHoldPoint.transform);
        }
        else
        {
            Debug.LogWarning("Shovel HoldPoint missing!");
            ClearShovelModel();
            return;
        }

        Animator shovelAnimator = UseShovelToolScript != null ? UseShovelToolScript.animator : null;
        if (shovelAnimator == null || !shovelAnimator.isActiveAndEnabled
            || shovelAnimator.runtimeAnimatorController == null
            || !shovelAnimator.HasState(0, Animator.StringToHash("shovelToolDigAnim")))
        {
            Debug.LogWarning("Shovel dig cancelled: valid dig animator/state is missing.");
            ClearShovelModel();
            return;
        }

        SetContextWidget(HUDLogic.WidgetHUDState.Shovel);
        isInteractingWithObject = true;
        StartCoroutine(HandleShovelUsage(collidingObj, shovelCard, toolActionVersion));
    }

    /// <summary>
    /// Plays the dig clip while driving audio and object lift from its progress, with a 5-second
    /// deadline. It commits only when the clip finishes on the same valid target with a durable
    /// card. The commit spends 1 durability, destroys the object, spawns an empty hole and loot,
    /// and returns to hand if the card broke.
    /// </summary>
    private IEnumerator HandleShovelUsage(GameObject target, CardID shovelCard, int version)
    {
        if (version != toolActionVersion || UseShovelToolScript == null
            || UseShovelToolScript.animator == null
            || !UseShovelToolScript.animator.isActiveAndEnabled)
        {
            ClearShovelModel();
            isInteractingWithObject = false;
            yield break;
        }

        isShoveling = true;
        Animator animator = UseShovelToolScript.animator;

        UseShovelToolScript.BeginDigAudio();

        UseShovelToolScript.BeginDigLift(target);

        if (target.TryGetComponent<TreeStumpRegrowth>(out var digStump))
        {
            UseShovelToolScript.AlignForStump();
        }

        animator.Play("shovelToolDigAnim", 0, 0f);
        animator.Update(0f);

        float deadline = Time.time + 5f;
        while (animator != null && animator.isActiveAndEnabled
            && animator.GetCurrentAnimatorStateInfo(0).normalizedTime < 1f
            && Time.time < deadline)
        {
            if (version != toolActionVersion)
            {
                yield break;
            }
            if (currentTool != ToolType.Shovel || target != collidingObj
                || !IsValidToolTarget(ToolType.Shovel, target))
            {
                ClearShovelModel();
                isInteractingWithObject = false;
                yield break;
            }
            float digTime = animator.GetCurrentAnimatorStateInfo(0).normalizedTime;
            UseShovelToolScript.UpdateDigAudio(digTime);
            UseShovelToolScript.UpdateDigLift(digTime);
            yield return null;
        }

        if (version != toolActionVersion)
        {
            yield break;
        }

        // A clip cut short by the deadline or a disabled animator is cancelled without spending
        // durability.
        if (animator == null || !animator.isActiveAndEnabled
            || animator.GetCurrentAnimatorStateInfo(0).normalizedTime < 1f)
        {
            ClearShovelModel();
            isInteractingWithObject = false;
            yield break;
        }
        if (version != toolActionVersion)
        {
            yield break;
        }
        if (currentTool != ToolType.Shovel || target != collidingObj
            || !IsValidToolTarget(ToolType.Shovel, target)
            || shovelCard == null || shovelCard.durability <= 0)
        {
            ClearShovelModel();
            isInteractingWithObject = false;
            yield break;
        }

        // Commit point: the finished stump dig spends a region point. A stump
        // whose region already hit its half-dug cap stays put and returns the
        // tool to hand without spending durability.
        bool digSucceeded = target.TryGetComponent<TreeStumpRegrowth>(out TreeStumpRegrowth stump);
        if (digSucceeded && !stump.TryCommitDig())
        {
            ShowWaterAlert("Tree clearing limit reached (50% of this region)");
            ClearShovelModel();
            isInteractingWithObject = false;
            yield break;
        }

        CardenMilestoneRewards.CardUsed(shovelCard);
        shovelCard.SpendDurability(1);
        if (HUDLogic.Instance != null)
        {
            HUDLogic.Instance.RefreshToolDurabilityHUD();
        }

        if (collidingObj != null)
        {
            string dugTag = collidingObj.tag;
            Vector3 pos = collidingObj.transform.position;
            Quaternion rot = collidingObj.transform.rotation;
            // The tag and pose are captured before Destroy so achievements and hole placement can
            // still use them.
            particleLogic.SpawnDigLoot(collidingObj);
            if (!digSucceeded)
            {
                // Stumps regrow on their own, so only other dug objects are
                // recorded as depleted.
                ResourceWorldProgress.Ensure(collidingObj).RecordDepleted();
            }
            DailyActivityRecap.Record("digs", "Objects dug up");
            Destroy(collidingObj);
            collidingObj = null;

            if (AchievementManager.Instance != null)
            {
                AchievementManager.Instance.IncrementByType(AchievementData.AchievementType.Shovel, 1);
                DetectShovelAchievement(dugTag);
            }

            // The empty hole takes the dug object's pose and is then aligned to the ground.
            FoliageGroundPlacement.AlignHole(Instantiate(EmptyHolePrefab, pos, rot));
            if (poof != null)
            {
                Destroy(Instantiate(poof, pos, rot), 1f);
            }

            CardenSfx.PlayGroup("ShovelRemovalPoof", null, 1f, 1f, true);
            CardenSfx.PlayGroup("ShovelCollect", null, 1f, 1f, true);

            Debug.Log("Shovel dug object and reduced durability.");
        }

        isInteractingWithObject = false;
        ClearShovelModel();
        SoftClearColliding();

        // The durability check runs after cleanup, so a broken shovel returns to the hand with no
        // target left.
        if (shovelCard.durability <= 0)
        {
            HandleBrokenToolAndReturnToHand();
        }
    }

    /// <summary>
    /// Plants a seed in an empty hole. Only the plain tree seed card (no crop type) is accepted. Resting
    /// soil refuses and spends nothing. hasTriggeredBreak marks the hole so a second press cannot
    /// plant twice before it is destroyed.
    /// </summary>
    public void OnUseSeed()
    {
        // Requires the seed tool on an empty-hole target that is not already in an interaction,
        // plus a seed prefab.
        if (!CanUseTarget(ToolType.Seed, requireBreakable: true) || isInteractingWithObject ||
            !collidingObj.CompareTag("EmptyHole-Interactive") || SeedPrefab == null) return;
        CardID seedCard = EquippedToolCard(ToolType.Seed);
        // Only card id 5 with no crop type, a positive quantity and no lock can plant.
        if (seedCard == null || seedCard.idNumber != 5 || seedCard.cropType != CropType.None ||
            seedCard.toolType != ToolType.Seed || seedCard.quantity <= 0 || seedCard.isLocked) return;

        GameObject hole = collidingObj;
        float soilRest = SeedPlantingPresentation.ReplantSecondsRemaining(
            hole.transform.position, hole.scene.path);
        // Example: 12.3 seconds of rest left shows "Soil resting: 13s".
        if (soilRest > 0f)
        {
            // Resting soil cannot be replanted yet; no seed is spent.
            ShowWaterAlert($"Soil resting: {Mathf.CeilToInt(soilRest)}s");
            return;
        }
        // Marking the hole before planting stops a repeated press from planting twice in the same
        // hole.
        if (breakableLogicScript.hasTriggeredBreak) return;
        breakableLogicScript.hasTriggeredBreak = true;

        // The plant takes the hole's pose and parent, so it stays in the same hierarchy the hole
        // was in.
        GameObject planted = Instantiate(SeedPrefab, hole.transform.position, hole.transform.rotation, hole.transform.parent);
        FoliageGroundPlacement.AlignPlantedHole(planted);
        PlantedSeedWorldProgress.Record(planted);
        planted.SetActive(true);
        hole.SetActive(false);
        Destroy(hole);
        seedCard.ConsumeQuantity(1);
        CardenMilestoneRewards.CardUsed(seedCard);
        soundManager.Instance?.PlaySFX("SeedPlant");

        if (cardActionsLogicScript != null && cardActionsLogicScript.HeldCardQuantity != null)
            cardActionsLogicScript.HeldCardQuantity.text = "X" + seedCard.quantity;

        SoftClearColliding();
        RaycastShowAlert.Instance?.ResetToolTarget();
        // The last seed removes the card and calls the hand card.
        if (seedCard.quantity == 0)
        {
            CardManager.Instance?.RemoveCardByID(seedCard.idNumber);
            cardActionsLogic.Instance?.callHandCard();
        }
    }

    /// <summary>
    /// Spawns a portable BBQ with a poof and sound at SpawnPointPlayer, and attaches station
    /// cleanup to it.
    /// </summary>
    public void OnUseBBQ()
    {
        if (BBQPrefabSpawn != null && BBQPrefabSpawn != null)
        {
            Instantiate(poof, SpawnPointPlayer.transform.position, SpawnPointPlayer.transform.rotation);
            CardenSfx.PlayPlacementPoof(SpawnPointPlayer.transform.position);
            PortableStationCleanup.Attach(
                Instantiate(BBQPrefabSpawn, SpawnPointPlayer.transform.position, SpawnPointPlayer.transform.rotation));
            Debug.Log("BBQ spawned!");
        }
        else
        {
            Debug.LogWarning("BBQPrefab or BBQPrefabSpawn not assigned!");
        }
    }

    public void EnterColliderMode()
    {
        CardHandsAnimationLogicScript.HeldCardRefreshAnimation();
        cardActionsLogicScript.updateHeldCardImage();
    }

    /// <summary>
    /// Targeting pass run when the ray enters an object. It caches collidingObj and the rig
    /// references for the current tool and switches to the tool input map. Nothing changes during
    /// an interaction or with the camera open. Checks run in order and the first matching branch
    /// returns.
    /// </summary>
    public void TryRaycastInteraction(GameObject hitObject)
    {
        if (BoatDockFurniture.IsFixedFurniture(hitObject))
        {
            return;
        }
        if (isInteractingWithObject) return;
        if (SystemManagerScript.isCameraOpen || hitObject == null) return;


        string tag = hitObject.tag;

        // Sleeping is an explicit (E/A) action, not a side effect of targeting
        // the bed when opening an unrelated utility hand or the map.
        if (tag == "SleepZone")
        {
            if (HQTentSleep.IsUpgradeBlocked(hitObject))
            {
                return;
            }
            collidingObj = hitObject;
            SleepManager.Instance?.BindSleepTarget(hitObject);
            ActionMapManagerScript.UseToolMapActive();
            return;
        }

        // A stump or planting-row well becomes a watering target while the
        // Watering Can is equipped - checked before the generic divot tap.
        if (currentTool == ToolType.WaterCan &&
            (hitObject.GetComponent<PlotFinalSetupLogic>() != null ||
             hitObject.GetComponent<TreeStumpRegrowth>() != null))
        {
            collidingObj = hitObject;
            showOutline();
            ActionMapManagerScript.UseToolMapActive();
            return;
        }

        if (tag == "Farm4SalePlot" || tag == "FarmConstructionRow" ||
            tag == "FarmConstructionPot" || tag == "FarmConstructionBed" ||
            tag == "FarmFinalRow" || tag == "FarmFinalPot" || tag == "FarmFinalBed")
        {
            if (currentTool != ToolType.Hand) return;

            collidingObj = hitObject;
            assignCollisionCam(hitObject.GetComponent<Collider>());
            showOutline();
            ActionMapManagerScript.UseToolMapActive();
            return;
        }
        if (tag == "BBQFire")
        {
            if (currentTool != ToolType.Hand) return;

            collidingObj = hitObject;
            assignCollisionCam(hitObject.GetComponent<Collider>());
            ActionMapManagerScript.UseToolMapActive();
            return;
        }
        else if (tag == "NPC")
        {
            collidingObj = hitObject;
            currentNPC = hitObject.GetComponent<NPCSharedLogic>();
            Debug.Log("Looking at NPC: " + hitObject.name);
            return;
        }
        else if (tag == "BrokenFence")
        {
            // Broken fences are only targeted with the hammer, which gets the full slider, camera
            // and effects setup.
            if (currentTool == ToolType.Hammer)
            {
                collidingObj = hitObject;
                showOutline();
                AssignCollidingHammerHoldPoint(hitObject.GetComponent<Collider>());
                assignCollisionCam(hitObject.GetComponent<Collider>());
                breakableLogicScript = collidingObj.GetComponent<breakableLogic>();             
                assignFX(hitObject.GetComponent<Collider>());
                assignHealthSlider();
                assignHealth();
                ActionMapManagerScript.UseToolMapActive();
            }
            else
            {
                Debug.Log("Ignoring BrokenFence because Hammer is not active.");
            }

            return;
        }
        else if (interactiveAxeTags.Contains(tag) || hitObject.GetComponent<VineAxeCuttable>() != null)
        {
            if (currentTool == ToolType.Axe)
            {
                collidingObj = hitObject;
                SetContextWidget(HUDLogic.WidgetHUDState.Axe);
                showOutline();

                // Cuttable vines are soft-body targets — HoldPoint / durability
                // pipeline does not apply (fences + breakables keep that path).
                if (hitObject.GetComponent<VineAxeCuttable>() != null)
                {
                    breakableLogicScript = null;
                    HealthSlider = null;
                    collidingObjCamera = null;
                    collidingCameraHoldPoint = null;
                    ActionMapManagerScript.UseToolMapActive();
                    return;
                }

                assignAnvilToolSpawnPoint();
                AssignCollidingAxeHoldPoint(hitObject.GetComponent<Collider>());
                assignCollisionCam(hitObject.GetComponent<Collider>());
                breakableLogicScript = collidingObj.GetComponent<breakableLogic>();
                assignFX(hitObject.GetComponent<Collider>());
                assignHealthSlider();
                assignHealth();
                ActionMapManagerScript.UseToolMapActive();
                return;
            }
        }

        // Anvils get the tool spawn point; other pickaxe targets get a slider nudged by one
        // SmoothDamp step toward targetValue.
        if (interactivePickAxeTags.Contains(tag) && currentTool == ToolType.PickAxe)
        {
            collidingObj = hitObject;
            showOutline();

            AssignCollidingPickAxeHoldPoint(hitObject.GetComponent<Collider>());
            assignCollisionCam(hitObject.GetComponent<Collider>());
            breakableLogicScript = collidingObj.GetComponent<breakableLogic>();
            assignFX(hitObject.GetComponent<Collider>());
            ActionMapManagerScript.UseToolMapActive();

            if (tag == "AnvilRepairTable")
            {
                assignAnvilToolSpawnPoint();
            }
            else
            {
                assignHealthSlider();
                assignHealth();
                if (HealthSlider != null)
                {
                    HealthSlider.value = Mathf.SmoothDamp(HealthSlider.value, targetValue, ref currentVelocity, smoothTime);
                }
            }
            return;
        }
        else if (currentTool == ToolType.Shovel && IsValidToolTarget(ToolType.Shovel, hitObject))
        {
            collidingObj = hitObject;

            // Stumps only refresh their shovel anchor and widget; they build their own outline.
            if (hitObject.TryGetComponent<TreeStumpRegrowth>(out TreeStumpRegrowth stump))
            {
                // Stumps only refresh their shovel anchor here.
                collidingShovelHoldPoint = stump.ShovelAnchor().gameObject;
                SetContextWidget(HUDLogic.WidgetHUDState.Shovel);
                ActionMapManagerScript.UseToolMapActive();
                return;
            }

            assignAnvilToolSpawnPoint();
            showOutline();

            AssignCollidingShovelHoldPoint(hitObject.GetComponent<Collider>());
            breakableLogicScript = collidingObj.GetComponent<breakableLogic>();
            assignFX(hitObject.GetComponent<Collider>());
            ActionMapManagerScript.UseToolMapActive();
            return;
        }
        else if (IsValidToolTarget(ToolType.Hand, hitObject) && currentTool == ToolType.Hand)
        {
            collidingObj = hitObject;
            showOutline();

            // Skip generic breakable logic for tree apple drops (tap = shake only)
            if (hitObject.GetComponent<TreeAppleDrop>() != null)
                return;

            // Crafting tables, rocks and dead foliage skip breakable caching, because their hand
            // handlers do not use it.
            if (tag != "CraftTable" && tag != "Rock-Interactive" && tag != "DeadFoliage-Interactive")
            {
                breakableLogicScript = collidingObj.GetComponent<breakableLogic>();
                assignFX(hitObject.GetComponent<Collider>());
            }

            return;
        }
        else if (IsValidToolTarget(ToolType.WaterCan, hitObject) && currentTool == ToolType.WaterCan)
        {
            collidingObj = hitObject;
            // Final plots stay targetable without breakable data, so they get only an outline.
            if (hitObject.GetComponent<PlotFinalSetupLogic>() != null)
            {
                // The planted Final crop carries water and growth data, not a
                // BreakableItem. It must remain a target even with zero wear.
                showOutline();
                ActionMapManagerScript.UseToolMapActive();
                return;
            }
            assignCollisionCam(hitObject.GetComponent<Collider>());
            breakableLogicScript = collidingObj.GetComponent<breakableLogic>();
            assignFX(hitObject.GetComponent<Collider>());
            ActionMapManagerScript.UseToolMapActive();
            return;
        }
        else if (interactiveSeedTags.Contains(tag) && currentTool == ToolType.Seed)
        {
            collidingObj = hitObject;
            showOutline();
            breakableLogicScript = collidingObj.GetComponent<breakableLogic>();
            assignFX(hitObject.GetComponent<Collider>());
            ActionMapManagerScript.UseToolMapActive();
            return;
        }
    }

    /// <summary>
    /// Does nothing when the HUD is missing or already in that state. Otherwise it updates the
    /// widget bar and syncs WidgetLogic.
    /// </summary>
    void SetContextWidget(HUDLogic.WidgetHUDState state)
    {
        HUDLogic hudLogic = HUDLogic.Instance;
        if (hudLogic == null)
        {
            hudLogic = FindAnyObjectByType<HUDLogic>();
        }

        if (hudLogic == null || hudLogic.currentWidgetHUD == state)
        {
            return;
        }

        hudLogic.currentWidgetHUD = state;
        hudLogic.widgetBarUpdate();

        WidgetLogic widget = WidgetLogic.Instance != null
            ? WidgetLogic.Instance
            : FindAnyObjectByType<WidgetLogic>();
        if (widget != null)
        {
            widget.SyncWidgetStateFromHUD();
        }
    }

    /// <summary>
    /// Restores the current tool's widget only if the axe widget is still showing after the axe was
    /// unequipped.
    /// </summary>
    void ClearAxeContextWidget()
    {
        HUDLogic hudLogic = HUDLogic.Instance;
        if (hudLogic == null)
        {
            hudLogic = FindAnyObjectByType<HUDLogic>();
        }
        if (hudLogic != null && hudLogic.currentWidgetHUD == HUDLogic.WidgetHUDState.Axe &&
            currentTool != ToolType.Axe)
        {
            SetContextWidget(HUDLogic.WidgetStateForTool(currentTool));
        }
    }

    /// <summary>
    /// Turns on child 0 as the outline. Upgrade-blocked targets have it forced off. Furniture and
    /// stumps are left alone. A crafting table shows its outline only while the ray is on it and no
    /// interaction is running. Slider graphics in the outline get the overlay material and one
    /// night-tint component each.
    /// </summary>
    public void showOutline()
    {
        if (HQTentSleep.IsUpgradeBlocked(collidingObj))
        {
            if (collidingObj.transform.childCount > 0)
            {
                collidingObj.transform.GetChild(0).gameObject.SetActive(false);
            }
            return;
        }
        if (BoatDockFurniture.IsFixedFurniture(collidingObj))
        {
            return;
        }
        // Stumps/divots build their own outline.
        if (collidingObj != null && collidingObj.GetComponent<TreeStumpRegrowth>() != null)
        {
            return;
        }
        if (collidingObj == null)
        {
            Debug.LogWarning("showOutline called but collidingObj is null!");
            return;
        }

        // Use the immediate child only.
        Transform outlineChild = collidingObj.transform.childCount > 0
            ? collidingObj.transform.GetChild(0)
            : null;

        if (collidingObj.CompareTag("CraftTable"))
        {
            RaycastShowAlert raycast = RaycastShowAlert.Instance;
            if (outlineChild != null)
            {
                outlineChild.gameObject.SetActive(
                    raycast != null && raycast.allowRaycast &&
                    raycast.lastHitObject == collidingObj &&
                    !isInteractingWithObject);
            }
            return;
        }

        if (outlineChild != null)
        {
            // Sliders in the outline use the progress overlay material and a night tint.
            Material holoMaterial = Resources.Load<Material>("UI/HQProgressOverlay");
            if (holoMaterial != null)
            {
                foreach (Slider slider in outlineChild.GetComponentsInChildren<Slider>(true))
                {
                    foreach (Graphic graphic in slider.GetComponentsInChildren<Graphic>(true))
                    {
                        graphic.material = holoMaterial;
                        if (graphic.GetComponent<DialogueArtworkNightTint>() == null)
                        {
                            graphic.gameObject.AddComponent<DialogueArtworkNightTint>();
                        }
                    }
                }
            }
            outlineChild.gameObject.SetActive(true);
        }
        else
        {
            Debug.LogWarning("No child found to show outline!");
        }
    }

    /// <summary>
    /// Turns the outline child off unless the target is fixed furniture or a stump, or an
    /// interaction is still running.
    /// </summary>
    public void hideOutline()
    {
        if (collidingObj == null) return;
        if (BoatDockFurniture.IsFixedFurniture(collidingObj))
        {
            return;
        }
        if (collidingObj.GetComponent<TreeStumpRegrowth>() != null)
        {
            return;
        }
        if (isInteractingWithObject) return;

        Transform outlineChild = collidingObj.transform.childCount > 0
            ? collidingObj.transform.GetChild(0)
            : null;

        if (outlineChild != null)
        {
            outlineChild.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Hides the interaction camera and slider without clearing any references.
    /// </summary>
    public void hideCameraAndUI()
    {
        if (collidingObjCamera != null) collidingObjCamera.SetActive(false);
        if (HealthSlider != null) HealthSlider.gameObject.SetActive(false);
    }

    /// <summary>
    /// Finds the first descendant tagged HealthSlider, depth-first, and caches it with its fill
    /// image. Targets whose breakable hides tree UI get neither. Tree-hit targets size the slider
    /// to TreeHitsRequired.
    /// </summary>
    public void assignHealthSlider()
    {
        HealthSlider = null;
        fillImage = null;
        if (collidingObj == null) return;

        breakableLogic breakable = collidingObj.GetComponent<breakableLogic>();
        if (breakable != null && breakable.HidesTreeInteractionUI)
        {
            breakable.HideTreeInteractionUI();
            return;
        }

        Transform sliderObject = collidingObj.transform;
        Transform sliderTransform = FindChildWithTag(sliderObject, "HealthSlider");

        if (sliderTransform != null)
        {
            HealthSlider = sliderTransform.GetComponent<Slider>();
            breakableLogic breakableTarget = sliderObject.GetComponent<breakableLogic>();
            if (breakableTarget != null && breakableTarget.UsesTreeHitCount)
            {
                HealthSlider.maxValue = breakableTarget.TreeHitsRequired;
                HealthSlider.value = breakableTarget.currentDurability;
            }

            if (HealthSlider != null && HealthSlider.fillRect != null)
            {
                fillImage = HealthSlider.fillRect.GetComponent<Image>();
            }
        }
        else
        {
            Debug.LogWarning("No object with tag 'HealthSlider' found within colliding object.");
        }
    }

    /// <summary>
    /// Caches the target's breakable item data in durabilityHealth.
    /// </summary>
    public void assignHealth()
    {
        if (collidingObj == null)
        {
            Debug.LogWarning("assignHealth called but collidingObj is null!");
            return;
        }

        breakableLogic breakable = collidingObj.GetComponent<breakableLogic>();

        if (breakable != null)
        {
            durabilityHealth = breakable.breakableItem;
            Debug.Log("Item health assigned successfully!");
        }
        else
        {
            Debug.LogWarning("BreakableLogic not found on collided object.");
        }
    }

    /// <summary>
    /// Depth-first, pre-order search. A child is tested before its own descendants, then the search
    /// moves to the next sibling.
    /// </summary>
    private Transform FindChildWithTag(Transform parent, string tag)
    {
        foreach (Transform child in parent)
        {
            if (child.CompareTag(tag))
                return child;

            Transform found = FindChildWithTag(child, tag);
            if (found != null) return found;
        }

        return null;
    }

    /// <summary>
    /// Turns on the cached effects object assigned by assignFX.
    /// </summary>
    public void callRockParticleFX()
    {
        if (particleFX == null)
        {
            Debug.Log("particleFX is null! Coroutine will exit.");
            return;
        }
        particleFX.SetActive(true);
    }

    /// <summary>
    /// Child 1 is taken as the effects object. Targets with fewer than two children leave
    /// particleFX unchanged.
    /// </summary>
    public void assignFX(Collider other)
    {
        if (collidingObj != null && collidingObj.transform.childCount > 1)
        {
            Transform targetTransform = collidingObj.transform.GetChild(1);
            if (targetTransform != null)
            {
                particleFX = targetTransform.gameObject;
                Debug.Log("Particle FX assigned: " + particleFX.name);
            }
            else
            {
                Debug.LogWarning("Particle FX not found as the second child!");
            }
        }
        else
        {
            Debug.LogWarning("collidingObj is null or does not have enough children!");
        }
    }

    public void assignCollidingRockAnimator()
    {
        collidingRockAnimator = FindRockLiftAnimator(collidingObj);
    }

    /// <summary>
    /// The hammer rig is child 3, and its child 0 becomes both the hold point and the camera
    /// reference.
    /// </summary>
    public void AssignCollidingHammerHoldPoint(Collider other)
    {
        collidingCameraHoldPoint = null;
        if (other == null) return;

        // Check if the fourth child exists (index 3)
        if (other.transform.childCount > 3)
        {
            Transform cameraTransform = other.transform.GetChild(3);

            // Check if the child has at least one child
            if (cameraTransform.childCount > 0)
            {
                collidingCameraHoldPoint = cameraTransform.GetChild(0).gameObject;

                // Make sure the hold point isn't null before overwriting
                if (collidingCameraHoldPoint != null)
                {
                    collidingObjCamera = collidingCameraHoldPoint;
                    Debug.Log("[Hammer] Hold point assigned: " + collidingCameraHoldPoint.name);
                    return; // Only return after successful assignment
                }
            }
            else
            {
                Debug.LogWarning("Hammer parent exists but has no children.");
                return;
            }
        }
        else
        {
            Debug.LogWarning("Not enough children to assign Hammer hold point.");
        }
    }

    /// <summary>
    /// Tree chop targets supply their own camera and hold point. Others use child 3 as the camera
    /// and its child 0 as the hold point. All three references are cleared first, so a failed
    /// lookup leaves nothing stale.
    /// </summary>
    public void AssignCollidingAxeHoldPoint(Collider other)
    {
        collidingCameraHoldPoint = null;
        collidingObjCamera = null;
        collidingAxeHoldPoint = null;
        if (other == null) return;

        // Chopped stumps as well as large trees use the Tree Chop rig.
        TreeChopPresentation chop = other.GetComponentInParent<TreeChopPresentation>();
        if (chop != null && chop.TryGetChopRig(out collidingObjCamera, out collidingCameraHoldPoint))
        {
            collidingAxeHoldPoint = collidingCameraHoldPoint;
            return;
        }

        if (other.transform.childCount > 3)
        {
            Transform cameraTransform = other.transform.GetChild(3);
            collidingObjCamera = cameraTransform.gameObject;

            if (cameraTransform.childCount > 0)
            {
                collidingAxeHoldPoint = cameraTransform.GetChild(0).gameObject;
                collidingCameraHoldPoint = collidingAxeHoldPoint;
                Debug.Log("[Axe] Camera: " + collidingObjCamera.name + " | HoldPoint: " + collidingCameraHoldPoint.name);
                return;
            }

            Debug.LogWarning("[Axe] Camera parent has no child for hold point.");
            return;
        }

        Debug.LogWarning("[Axe] Collider does not have enough children to assign hold point.");
    }

    /// <summary>
    /// The pickaxe rig's child 0 becomes the hold point, the camera and the camera hold point.
    /// </summary>
    public void AssignCollidingPickAxeHoldPoint(Collider other)
    {
        collidingPickAxeHoldPoint = null;
        collidingCameraHoldPoint = null;

        if (other != null && other.transform.childCount > 3)
        {
            Transform cameraTransform = other.transform.GetChild(3);

            if (cameraTransform.childCount > 0)
            {
                collidingPickAxeHoldPoint = cameraTransform.GetChild(0).gameObject;

                if (collidingPickAxeHoldPoint != null)
                {
                    collidingObjCamera = collidingPickAxeHoldPoint;
                    collidingCameraHoldPoint = collidingPickAxeHoldPoint;
                    Debug.Log("[PickAxe] Hold point assigned: " + collidingCameraHoldPoint.name);
                    return;
                }
            }
            else
            {
                Debug.LogWarning("Child 3 exists but has no children.");
                return;
            }
        }
        else
        {
            Debug.LogWarning("Not enough children to access child 3.");
        }
    }

    /// <summary>
    /// The first descendant named "Hold Point" or "Shovel Hold Point" wins. Diggable dead foliage
    /// without one gets a new anchor at local (0.9, -4.3, 7), created once per object.
    /// </summary>
    public void AssignCollidingShovelHoldPoint(Collider other)
    {
        collidingShovelHoldPoint = null;
        if (other == null) return;

        // Match only the reusable hold point names.
        foreach (Transform child in other.GetComponentsInChildren<Transform>(true))
        {
            if (child.name == "Hold Point" || child.name == "Shovel Hold Point")
            {
                collidingShovelHoldPoint = child.gameObject;
                return;
            }
        }

        // Diggable dead foliage without an authored hold point gets one the
        // first time the player reaches it.
        if (other.TryGetComponent<DeadFoliage>(out DeadFoliage deadFoliage) &&
            deadFoliage.canDigWithShovel)
        {
            GameObject anchor = new GameObject("Shovel Hold Point");
            Transform anchorTransform = anchor.transform;
            anchorTransform.SetParent(other.transform, false);
            anchorTransform.localPosition = new Vector3(0.9f, -4.3f, 7f);
            collidingShovelHoldPoint = anchor;
            return;
        }

        Debug.LogWarning("Shovel target '" + other.name + "' has no shovel hold point.");
    }

    /// <summary>
    /// Releases any stump reservation, restores the hidden flag, and destroys the shovel, so the
    /// next dig starts clean.
    /// </summary>
    private void ClearShovelModel()
    {
        if (diggingStump != null)
        {
            diggingStump.CancelDig();
        }
        diggingStump = null;
        RestoreDiggingFlag();
        if (shovel != null)
        {
            Destroy(shovel);
        }
        shovel = null;
        UseShovelToolScript = null;
        ShovelInstantiated = false;
        isShoveling = false;
    }

    /// <summary>
    /// Takes child 4 as the inner camera and child 3 as the hover camera of the bed target.
    /// </summary>
    public void assignSleepHoverCam()
    {
        innerCam = collidingObj.transform.GetChild(4).gameObject;
        sleepHoverCam = collidingObj.transform.GetChild(3).gameObject;
    }

    /// <summary>
    /// Tree chop rigs win. Farm plots ask FarmPlotInteractionReferences. Other targets use child 3
    /// as the camera and its child 0 as the hold point. A missing camera leaves both references
    /// null.
    /// </summary>
    public void assignCollisionCam(Collider other)
    {
        if (other == null) return;

        TreeChopPresentation chop = other.GetComponentInParent<TreeChopPresentation>();
        if (chop != null && chop.TryGetChopRig(out collidingObjCamera, out collidingCameraHoldPoint))
        {
            return;
        }

        // Farm plots use their own camera reference; other targets use child 3.
        Transform collisionObjectCameraChild =
            other.GetComponent<FarmPlotbreakableLogic>() != null
            || other.GetComponent<farmPlotBuildStats>() != null
            || other.GetComponent<PlotFinalSetupLogic>() != null
            ? FarmPlotInteractionReferences.CameraFor(other.transform)
            : other.transform.childCount > 3 ? other.transform.GetChild(3) : null;

        collidingObjCamera = null;
        collidingCameraHoldPoint = null;
        if (collisionObjectCameraChild != null)
        {
            collidingObjCamera = collisionObjectCameraChild.gameObject;
        }
        else
        {
            Debug.LogWarning("Colliding camera not found!");
            return;
        }

        if (collisionObjectCameraChild.childCount > 0)
        {
            Transform tcollidingObjCameraholdPoint = collisionObjectCameraChild.GetChild(0);
            if (tcollidingObjCameraholdPoint != null)
            {
                collidingCameraHoldPoint = tcollidingObjCameraholdPoint.gameObject;
                Debug.Log("Hold point assigned: " + collidingCameraHoldPoint.name);
            }
            else
            {
                Debug.LogWarning("Colliding camera hold point is missing.");
                return;
            }
        }
        else
        {
            Debug.LogWarning("Colliding camera does not have enough children for hold point.");
            return;
        }
    }

    /// <summary>
    /// Changes the equipped tool and unwinds everything tied to the old one: BBQ, photo camera,
    /// crafting, held models and pending coroutines through the version bumps, target references,
    /// fishing and slingshot. An open hand closes. None becomes Hand. The sound plays only when the
    /// tool actually changes.
    /// </summary>
    public void SwitchTool(ToolType newTool)
    {
        if (isInteractingWithObject && collidingObj != null &&
            collidingObj.GetComponent<CookingManager>() != null)
        {
            ExitBBQInteraction(collidingObj);
        }
        if (SystemManagerScript != null && SystemManagerScript.isCameraOpen)
        {
            SystemManagerScript.QuitCamera();
        }

        if (currentUseState == ToolUsageState.CraftTable && isInteractingWithObject)
        {
            CloseCraftingUI();
            if (ActionMapManagerScript != null)
            {
                ActionMapManagerScript.EnableDefaultMap();
            }
        }
        ToolType oldTool = currentTool;

        // Destroy held tool instances on tool switch
        ClearShovelModel();
        ClearPickAxeModel();
        ClearHammerModel();
        toolActionVersion++;
        netActionVersion++;
        netCatchPending = false;

        // Check if colliding object has stuck breakableLogic and prune world state
        if (collidingObj != null && collidingObj.GetComponent<breakableLogic>() != null)
        {
            DisableBreakableInteractionVisuals();
        }
        else
        {
            if (collidingObjCamera != null) collidingObjCamera.SetActive(false);
            if (HealthSlider != null)
            {
                HealthSlider.gameObject.SetActive(false);
            }
            if (particleFX != null) particleFX.SetActive(false);
        }

        isInteractingWithObject = false;
        isShoveling = false;
        breakInProgress = false;
        isFirstAxeUse = isFirstPickAxeUse = isFirstHammerUse = true;
        axeSwingInProgress = false;
        collidingCameraHoldPoint = collidingObjCamera = collidingObj = null;
        collidingShovelHoldPoint = collidingAxeHoldPoint = collidingPickAxeHoldPoint = null;
        breakableLogicScript = null;
        particleFX = null;
        currentNPC = null;
        currentUseState = ToolUsageState.None;
        currentTool = newTool == ToolType.None ? ToolType.Hand : newTool;
        if (currentTool != oldTool)
        {
            CardenSfx.Play(currentTool == ToolType.Hand
                ? CardenSfxId.CardSwitchToHand
                : CardenSfxId.CardSwitchToTool);
        }

        if (oldTool == ToolType.FishingRod && currentTool != oldTool)
        {
            FishingManager.Instance?.ForceExitFishing();
            (cardActionsLogicScript != null ? cardActionsLogicScript
                : cardActionsLogic.Instance)?.DestroyFishingRod();
            DestroyFishingRod();
        }

        if (oldTool == ToolType.SlingShot && currentTool != oldTool && VelocityThrowCardLogicScript != null)
        {
            VelocityThrowCardLogicScript.CancelShot();
        }

        if (RaycastShowAlert.Instance != null)
        {
            RaycastShowAlert.Instance.ResetToolTarget();
        }

        if (TestingHand.Instance != null)
        {
            if (TestingHand.Instance.IsTransitioning ||
                TestingHand.Instance.CurrentState != TestingHand.HandState.Closed)
            {
                TestingHand.Instance.CloseUtilityHandFinal();
            }
        }
    }

    /// <summary>
    /// Clears target references after the given number of seconds.
    /// </summary>
    private IEnumerator ClearCollidingAfterDelay(float delay)
    {
        yield return new WaitForSeconds(delay);
        clearCollidingAssignments();
    }

    /// <summary>
    /// Drops every target and rig reference. The tool input map is restored only when the utility
    /// hand is closed, so an open BBQ or station hand keeps its input state.
    /// </summary>
    public void clearCollidingAssignments()
    {

        collidingCameraHoldPoint = null;
        collidingObjCamera = null;
        collidingObj = null;
        breakableLogicScript = null;
        particleFX = null;
        collidingAxeHoldPoint = null;
        collidingShovelHoldPoint = null;
        collidingPickAxeHoldPoint = null;

        if (ActionMapManagerScript != null && ActionMapManagerScript.RuntimeActions != null)
        {
            // Only restore Hand-mode tool input. If the utility hand is still open
            // (BBQ or temporary station after switching tools), leave Input Action State as-is.
            if (SystemManagerScript == null || !SystemManagerScript.isUtilityHandOpen)
            {
                ActionMapManagerScript.UseToolMapActive();
            }
        }
    }
    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }
    private void OnEnable()
    {
        if (Instance == null) Instance = this;
    }
    /// <summary>
    /// Finds the slingshot animator among children if unassigned. A second instance disables itself
    /// before claiming the singleton.
    /// </summary>
    private void Awake()
    {
        if (cardActionsLogicScript != null &&
            cardActionsLogicScript.SlingShotAnimator == null)
        {
            cardActionsLogicScript.SlingShotAnimator =
                GetComponentInChildren<Animator>();
        }

        if (cardActionsLogicScript != null &&
            cardActionsLogicScript.SlingShotAnimator == null)
        {
            Debug.LogError("SlingShotAnimator is not assigned in the ToolSystem.");
        }

        if (Instance != null && Instance != this)
        {
            enabled = false;
            return;
        }
        Instance = this;
    }

    public void BackHeldCard(InputAction.CallbackContext context)
    {
    }

    /// <summary>
    /// Restores suitcase progress, starts in hand mode with the tool map active, and schedules the
    /// hand card for the next frame.
    /// </summary>
    void Start()
    {
        WidgetUnlockProgress.RestoreSuitcase(
            this,
            TutorialDialogueManager.Instance != null
                ? TutorialDialogueManager.Instance.CecilDialogueData
                : null);
        UpdateFillImage();
        ActionMapManagerScript.UseToolMapActive();
        currentTool = ToolType.Hand;
        currentUseState = ToolUsageState.Hand;
        isInteractingWithObject = false;
        StartCoroutine(CallHandCardDelayed());
    }

    // Delay to ensure everything initializes correctly
    private IEnumerator CallHandCardDelayed()
    {
        yield return null; // Wait one frame

        // Widget progress is restored one frame later, after other components have run Start.
        WidgetUnlockProgress.Restore(
            this,
            TutorialDialogueManager.Instance != null
                ? TutorialDialogueManager.Instance.CecilDialogueData
                : null);
        
        if (cardActionsLogic.Instance != null)
        {
            cardActionsLogic.Instance.callHandCard();
        }
    }


    private void Update()
    {
        // If an object tool is actively interacting with something, verify
        // the object still exists. Destroyed props should release the tool
        // rather than leaving stale anchors or swing state behind.
        if (isInteractingWithObject && !CardenPauseMenu.IsPaused && !CardenPauseMenu.IsConversationBlockingMenu)
        {
            if (currentTool == ToolType.Axe || currentTool == ToolType.PickAxe || currentTool == ToolType.Shovel || currentTool == ToolType.Hammer)
            {
                if (collidingObj == null || !collidingObj.activeInHierarchy)
                {
                    CancelObjectToolAction();
                }
            }
        }

        UpdateTerminalWalkAway();

        DialogueManager dialogueManager = DialogueManager.Instance;
        // Releases the NPC flag half a second after a story ends without an owner; raycasting
        // comes back only if no object interaction holds it.
        if (ShouldReleaseInactiveConversation(
            isTalkingToNPC,
            dialogueManager != null && dialogueManager.IsDialogueActive,
            dialogueManager != null && dialogueManager.ActiveConversationNPC != null,
            CardenPauseMenu.IsPaused,
            dialogueManager != null ? Time.time - dialogueManager.LastConversationEndedAt : 0f))
        {
            isTalkingToNPC = false;
            if (!isInteractingWithObject && RaycastShowAlert.Instance != null)
            {
                RaycastShowAlert.Instance.allowRaycast = true;
            }
        }

        // Crafting can be dismissed independently of the tool object. When the
        // table is gone, restore Hand rather than remaining trapped on a dead prop.
        if (currentUseState == ToolUsageState.CraftTable && isInteractingWithObject)
        {
            if (collidingObj == null || !collidingObj.activeInHierarchy)
            {
                // A vanished crafting table ends crafting through the normal exit, which also
                // restores the hand.
                ExitCraftTable();
            }
        }

        if (slingShotTimerRunning)
        {
            cardActionsLogicScript.launchVelocity += Time.deltaTime;
        }

        // Held trash follows the hold point every frame, even though it is already parented there.
        if (heldTrashObject != null)
        {
            heldTrashObject.transform.position = holdPoint.position;
            heldTrashObject.transform.rotation = holdPoint.rotation;
        }
    }

    /// <summary>
    /// Uses child 2 as the anvil's health spawn point, but only when the anvil has more than four
    /// children.
    /// </summary>
    public void assignAnvilHealthSpawnPoint()
    {
        if (collidingObj.CompareTag("AnvilRepairTable"))
        {
            Transform spawnPoint = collidingObj.transform.childCount > 4
                ? collidingObj.transform.GetChild(2)
                : null;

            if (spawnPoint != null)
            {
                WidgetLogic.Instance.anvilHealthSpawnPoint = spawnPoint;
            }
        }
    }

    /// <summary>
    /// Uses child 4 as the anvil tool spawn point, then also wires the animator and the health
    /// point.
    /// </summary>
    public void assignAnvilToolSpawnPoint()
    {
        if (collidingObj.CompareTag("AnvilRepairTable"))
        {
            Transform spawnPoint = collidingObj.transform.childCount > 4
                ? collidingObj.transform.GetChild(4)
                : null;

            if (spawnPoint != null)
            {
                WidgetLogic.Instance.anvilToolSpawnPoint = spawnPoint;
                assignAnvilToolAnim();
                assignAnvilHealthSpawnPoint();
            }
        }
    }

    /// <summary>
    /// Child 5's animator becomes the anvil tool animator when present.
    /// </summary>
    public void assignAnvilToolAnim()
    {
        if (collidingObj.CompareTag("AnvilRepairTable") && collidingObj.transform.childCount > 5)
        {
            Animator anim = collidingObj.transform.GetChild(5).GetComponent<Animator>();
            if (anim != null)
            {
                WidgetLogic.Instance.anvilToolAnimator = anim;
            }
        }
    }

    public bool IsBeingHeld(GameObject obj)
    {
        return PushPullLogic.Instance.IsHolding(obj);
    }

    /// <summary>
    /// Caches the hit as collidingObj before the targeting pass runs, so it is set even when no
    /// branch claims the hit.
    /// </summary>
    public void OnRaycastTriggerEnter(GameObject hitObject)
    {
        if (BoatDockFurniture.IsFixedFurniture(hitObject))
        {
            return;
        }
        if (SystemManagerScript.isCameraOpen || hitObject == null) return;

        Debug.Log("[Raycast Enter] " + hitObject.name);
        collidingObj = hitObject;
        TryRaycastInteraction(hitObject);
    }
    /// <summary>
    /// Ignored while the ray is still on the object or an interaction is running. Otherwise it
    /// hides the outline, soft-clears the references and drops the axe widget if this object was
    /// the target.
    /// </summary>
    void HandleExit(GameObject obj)
    {
        if (RaycastShowAlert.Instance != null && RaycastShowAlert.Instance.lastHitObject == obj)
        {
            return;
        }

        // Never clear references while an object tool is mid-animation.
        // The player is still facing the target; cleanup happens on Close instead.
        if (isInteractingWithObject) return;

        bool wasCollidingWithObjExiting = collidingObj == obj;
        if (collidingObj != null)
        {
            hideOutline();
        }

        SoftClearColliding();
        if (wasCollidingWithObjExiting)
        {
            ClearAxeContextWidget();
        }
    }

    public void OnRaycastTriggerExit(GameObject hitObject)
    {
        HandleExit(hitObject);
    }

    /// <summary>
    /// Keeps isTalkingToNPC while a dialogue is still active; it always unlocks interaction and
    /// raycasting and clears targets.
    /// </summary>
    public void EndInteraction()
    {
        if (DialogueManager.Instance == null || !DialogueManager.Instance.IsDialogueActive)
        {
            isTalkingToNPC = false;
        }
        isInteractingWithObject = false;
        RaycastShowAlert.Instance.allowRaycast = true;
        clearCollidingAssignments();
    }

    /// <summary>
    /// Pure check used by Update. Example: talking, no story, no owner, not paused and 0.6 s since
    /// the end gives true; 0.4 s gives false.
    /// </summary>
    public static bool ShouldReleaseInactiveConversation(
        bool talking,
        bool activeStory,
        bool ownedByNPC,
        bool paused,
        float timeSinceEnd)
    {
        return talking && !activeStory && !ownedByNPC && !paused && timeSinceEnd > 0.5f;
    }

    public void OnPickUpObject(GameObject obj)
    {
        Debug.Log($"Picked up {obj.name}");
    }

    /// <summary>
    /// Creates the hammer once under the anchor, then reparents it on every call with identity pose
    /// and unit scale and rewires the animator.
    /// </summary>
    public void InstantiateOrMoveHammer(Transform parent)
    {
        if (parent == null || HammerPrefab == null)
        {
            return;
        }

        if (hammer == null)
        {
            hammer = Instantiate(HammerPrefab, parent);
        }

        hammer.transform.SetParent(parent, false);
        hammer.transform.localPosition = Vector3.zero;
        hammer.transform.localRotation = Quaternion.identity;
        hammer.transform.localScale = Vector3.one;

        UseHammerToolScript = hammer.GetComponent<UseHammerTool>();
        if (UseHammerToolScript != null)
        {
            UseHammerToolScript.animator = hammer.GetComponentInChildren<Animator>(true);
        }
        HammerInstantiated = true;
    }

    /// <summary>
    /// Repairs a broken fence with a durable hammer card. A press mid-swing is queued instead of
    /// dropped. It frames the fence, places the hammer, and needs a HammerPivot or HammerAnim state
    /// before starting the swing coroutine.
    /// </summary>
    public void OnUseHammer()
    {
        if (!CanUseTarget(ToolType.Hammer, requireBreakable: true))
        {
            return;
        }

        if (hammerSwingInProgress)
        {
            hammerSwingQueued = true;
            return;
        }

        if (collidingObj == null || !collidingObj.CompareTag("BrokenFence")) return;
        CardID hammerCard = EquippedToolCard(ToolType.Hammer);
        if (hammerCard == null || hammerCard.durability <= 0 || collidingCameraHoldPoint == null) return;

        breakableLogicScript = collidingObj.GetComponent<breakableLogic>();
        if (breakableLogicScript == null || !breakableLogicScript.CanRepairFence) return;
        FenceRepairFraming.Apply(collidingObj, collidingObjCamera);

        InstantiateOrMoveHammer(collidingCameraHoldPoint.transform);

        Animator animator = UseHammerToolScript != null
            ? UseHammerToolScript.animator : null;
        if (animator == null || animator.runtimeAnimatorController == null)
        {
            return;
        }
        if (collidingObjCamera != null)
        {
            collidingObjCamera.SetActive(true);
        }
        collidingCameraHoldPoint.SetActive(true);
        if (!animator.isActiveAndEnabled)
        {
            return;
        }
        UseHammerToolScript.AlignToFence(
            collidingObj, collidingObjCamera != null ? collidingObjCamera.transform : null);
        // HammerPivot is preferred when present; HammerAnim is the fallback.
        string stateName = animator.HasState(0, Animator.StringToHash("HammerPivot"))
            ? "HammerPivot"
            : "HammerAnim";
        if (!animator.HasState(0, Animator.StringToHash(stateName)))
        {
            return;
        }

        isFirstHammerUse = false;
        isInteractingWithObject = true;

        if (HealthSlider != null)
        {
            HealthSlider.minValue = 0f;
            HealthSlider.maxValue = Mathf.Max(1, breakableLogicScript.breakableItem.maxDurability);
            HealthSlider.value = breakableLogicScript.currentDurability;
            HealthSlider.gameObject.SetActive(true);
        }

        hammerSwingInProgress = true;
        StartCoroutine(PerformHammerSwing(collidingObj, animator, stateName, toolActionVersion));
    }

    /// <summary>
    /// Plays the hammer state and applies one repair when the tool reports an impact. It stops
    /// early on tool, target, card or state changes, with a 3-second deadline. After a 0.06 s
    /// settle, one queued press repeats the repair.
    /// </summary>
    private IEnumerator PerformHammerSwing(
        GameObject target, Animator animator, string stateName, int version)
    {
        UseHammerToolScript.BeginSwing();
        animator.SetBool("UseHammer", true);
        animator.Play(stateName, 0, 0f);
        animator.Update(0f);

        bool hitApplied = false;
        float deadline = Time.time + 3f;
        while (animator != null && animator.isActiveAndEnabled && Time.time < deadline)
        {
            if (version != toolActionVersion)
            {
                yield break;
            }
            if (currentTool != ToolType.Hammer || target != collidingObj
                || !IsValidToolTarget(ToolType.Hammer, target)
                || EquippedToolCard(ToolType.Hammer) == null)
            {
                break;
            }

            AnimatorStateInfo state = animator.GetCurrentAnimatorStateInfo(0);
            if (!state.IsName(stateName)) break;
            // The hammer tool reports its impact once per swing.
            if (!hitApplied && UseHammerToolScript != null && UseHammerToolScript.ConsumeImpact())
            {
                hitApplied = true;
                ApplyDurabilityChange(target);
                if (version != toolActionVersion)
                {
                    yield break;
                }
                if (target != null && target.activeInHierarchy && HealthSlider != null)
                {
                    HealthSlider.value = target.GetComponent<breakableLogic>().currentDurability;
                }
            }
            if (state.normalizedTime >= 1f) break;
            yield return null;
        }

        if (version != toolActionVersion)
        {
            yield break;
        }
        if (animator != null)
        {
            animator.SetBool("UseHammer", false);
        }
        yield return new WaitForSeconds(0.06f);
        if (version == toolActionVersion)
        {
            hammerSwingInProgress = false;
            bool queuedRepair = hammerSwingQueued;
            hammerSwingQueued = false;
            // A press during the swing repeats the repair on the same live fence.
            if (queuedRepair && target != null && target == collidingObj &&
                target.activeInHierarchy)
            {
                OnUseHammer();
            }
        }
    }

    /// <summary>
    /// Ignored unless the fence is the current target. Bumping the version stops the running swing
    /// coroutine before the hammer is removed.
    /// </summary>
    public void CompleteFenceRepair(GameObject fence)
    {
        if (collidingObj != fence)
        {
            return;
        }

        toolActionVersion++;
        DisableBreakableInteractionVisuals();
        ClearHammerModel();
        isInteractingWithObject = false;
        clearCollidingAssignments();
        HealthSlider = null;
        fillImage = null;
        RaycastShowAlert.Instance?.ResetToolTarget();
    }

    /// <summary>
    /// Destroys the hammer and resets its swing, queue and first-use flags.
    /// </summary>
    private void ClearHammerModel()
    {
        if (hammer != null)
        {
            Destroy(hammer);
        }
        hammer = null;
        UseHammerToolScript = null;
        HammerInstantiated = false;
        hammerSwingInProgress = false;
        hammerSwingQueued = false;
        isFirstHammerUse = true;
    }

    /// <summary>
    /// Claims every MailBox tag; only the mailbox singleton acts on it.
    /// </summary>
    bool HandleMailBox(GameObject obj)
    {
        if (!obj.CompareTag("MailBox")) return false;

        MailSystemInteractions mailbox = MailSystemInteractions.Instance;
        if (mailbox == null)
        {
            Debug.LogWarning("Mailbox configuration is missing.");
            return true;
        }

        mailbox.CheckMailBox(obj);
        return true;
    }

    /// <summary>
    /// Holds the given bool true for the duration, 1 second by default.
    /// </summary>
    private IEnumerator ResetToolAnim(Animator animator, string boolName, float duration = 1f)
    {
        if (animator == null)
        {
            Debug.LogWarning("Animator missing for " + boolName + " reset.");
            yield break;
        }

        // Start animation
        animator.SetBool(boolName, true);

        // Wait for animation duration
        yield return new WaitForSeconds(duration);

        // Safety check in case the animator got destroyed during animation
        if (animator != null)
        {
            animator.SetBool(boolName, false);
        }
    }
    /// <summary>
    /// Switches to the hand one frame later and forces the hand card again.
    /// </summary>
    private IEnumerator ResetFishingAndSwitchToHand()
    {
        yield return null; // Wait one frame for state to update

        SwitchTool(ToolType.Hand);

        CardHandsAnimationLogicScript.HeldCardRefreshAnimation();
        cardActionsLogic.Instance.resetToHand();     // force hand card again

        Debug.Log("Switched back to Hand after closing fishing (safe cleanup).");
    }
    /// <summary>
    /// Destroys the object after the delay and clears references, unless the object is already
    /// gone.
    /// </summary>
    private IEnumerator RemoveBrokenObjectAfterDelay(GameObject obj, float delay)
    {
        yield return new WaitForSeconds(delay);

        if (obj != null)
        {
            Destroy(obj);
            clearCollidingAssignments();
            Debug.Log("Destroyed " + obj.name + " after delay.");
        }
    }

    /// <summary>
    /// Mushroom and grass tags add their own achievement on top of the shovel count; grass also
    /// plays the worm sound.
    /// </summary>
    private void DetectShovelAchievement(string ShovelTag)
    {
        if (ShovelTag == "Mushroom-Interactive")
        {
            Debug.Log("Dug up a mushroom!");
            AchievementManager.Instance.IncrementByType(
            AchievementData.AchievementType.Mushroom, 1);
        }
        else if (ShovelTag == "Grass-Interactive")
        {
            Debug.Log("Dug up a worm!");
            CardenSfx.Play(CardenSfxId.WormCollect);
            AchievementManager.Instance.IncrementByType(
            AchievementData.AchievementType.Grass, 1);
        }

    }

    /// <summary>
    /// Turns on the break camera, outline and slider, but only when the camera was off.
    /// </summary>
    private void EnableBreakCamUI()
    {
        // Enable breaking camera for chosen object
        if (collidingObjCamera != null && !collidingObjCamera.activeSelf)
        {
            collidingObjCamera.SetActive(true);

            // Enable the immediate outline/progress child only.
            Transform outlineChild = collidingObj.transform.childCount > 0
                ? collidingObj.transform.GetChild(0)
                : null;

            if (outlineChild != null)
            {
                outlineChild.gameObject.SetActive(true);
            }

            // Enable the slider now because health tracking is still relevant after camera switch
            if (HealthSlider != null) HealthSlider.gameObject.SetActive(true);

            Debug.Log("Enabled break camera for " + collidingObj.name);
        }

    }

    /// <summary>
    /// Drops the main target references while keeping the interaction flag and swing state; a
    /// crafting use state is reset only when no interaction is running.
    /// </summary>
    public void SoftClearColliding()
    {
        // Only soft clear the object references; animation-driven state is kept.
        // An active crafting interaction keeps its use state.
        if (!isInteractingWithObject && currentUseState == ToolUsageState.CraftTable)
        {
            currentUseState = ToolUsageState.None;
        }
        // The craft-table interaction flag is left as it is; ExitCraftTable and
        // SwitchTool perform explicit cleanup for this state.
        collidingObj = null;
        collidingObjCamera = null;
        collidingCameraHoldPoint = null;
        particleFX = null;
        breakableLogicScript = null;
    }

    /// <summary>
    /// Picks a ground bug allowed in the current zone by spawn weight. Example: weights 1 and 3
    /// give a total of 4; a roll of 2 leaves 1 after the first bug and goes below 0 at the second,
    /// which is chosen. The last bug is the default if the subtraction never drops below 0.
    /// </summary>
    public void SpawnRockBug()
    {
        if (RockBugCollection == null || RockBugCollection.allBugs.Count == 0)
        {
            Debug.LogWarning("Bug collection is empty or missing!");
            return;
        }

        BugSpawnManager manager = BugSpawnManager.Instance;
        if (manager == null) return;

        // Only ground bugs eligible for the current zone participate.
        List<BugData> eligible = RockBugCollection.allBugs.FindAll(b =>
            b != null && !b.isFlying && manager.CanSpawnInZone(b, manager.currentZone));
        if (eligible.Count == 0) return;

        double totalWeight = 0;
        foreach (BugData b in eligible) totalWeight += b.SpawnWeight;
        double randomValue = UnityEngine.Random.value * totalWeight;

        BugData randomBug = eligible[eligible.Count - 1];
        foreach (BugData b in eligible)
        {
            randomValue -= b.SpawnWeight;
            if (randomValue < 0)
            {
                randomBug = b;
                break;
            }
        }

        StartCoroutine(SpawnRockBugWithDelay(randomBug));
    }

    /// <summary>
    /// Requires the lifted rock inside the current zone. It poofs, waits 0.5 s, checks zone
    /// eligibility again at the saved position, then spawns and registers the bug.
    /// </summary>
    private IEnumerator SpawnRockBugWithDelay(BugData randomBug)
    {
        BugSpawnManager manager = BugSpawnManager.Instance;
        ZoneTrigger zone = manager != null ? manager.currentZone : null;

        // The lifted rock must be inside the current bug zone.
        if (collidingObj == null || zone == null ||
            !zone.ContainsPosition(collidingObj.transform.position))
        {
            yield break;
        }

        Vector3 spawnPos = collidingObj.transform.position;
        Instantiate(poof, spawnPos, Quaternion.identity);

        yield return new WaitForSeconds(0.5f); // small delay so poof shows before bug appears

        // Re-check at the actual delayed spawn instant.
        if (manager == null || !manager.CanSpawnInZone(randomBug, zone) ||
            !zone.ContainsPosition(spawnPos))
        {
            yield break;
        }

        GameObject spawnedBug = Instantiate(randomBug.bugPrefab, spawnPos, Quaternion.identity);
        BugRuntimeSetup.Configure(spawnedBug, randomBug);
        manager.RegisterZoneBug(spawnedBug, randomBug, zone);
        CardenQueuedSfx.Play("RockBugFound", spawnPos);
        Debug.Log("Spawned random bug: " + randomBug.bugName);
    }

    /// <summary>
    /// Range(1, 6) returns an integer from 1 to 5, so a bug spawns on 1 in 5 lifts. Only a spawn
    /// starts the cooldown; a miss shows the empty poof.
    /// </summary>
    private void TrySpawnRockBug()
    {
        // Cooldown prevents instant spam on later rocks
        if (!canSpawnRockBug)
        {
            Debug.Log("Rock bug spawn on cooldown, skipping.");
            return;
        }

        bool canSpawn = UnityEngine.Random.Range(1, 6) == 1;
        if (canSpawn)
        {
            SpawnRockBug();
            StartCoroutine(RockBugCooldownRoutine());
        }
        else
        {
            Debug.Log("Rock lifted — no bug this time.");
            Vector3 noBugPos = collidingObj.transform.position;
            Instantiate(noBugPoof, noBugPos, Quaternion.identity);
            CardenQueuedSfx.Play("RockEmpty", noBugPos);
        }
    }

    /// <summary>
    /// Holds canSpawnRockBug false for rockBugCooldownTime seconds.
    /// </summary>
    private IEnumerator RockBugCooldownRoutine()
    {
        canSpawnRockBug = false;
        Debug.Log("Rock bug cooldown started (10s).");
        yield return new WaitForSeconds(rockBugCooldownTime);
        canSpawnRockBug = true;
        Debug.Log("Rock bug cooldown finished — can spawn again.");
    }




    /// <summary>
    /// Acts only when the equipped card uses durability and can no longer use it. It clears the
    /// interaction, switches to the hand and consumes the broken card.
    /// </summary>
    public void HandleBrokenToolAndReturnToHand()
    {
        CardID brokenTool = EquippedToolCard(currentTool);

        if (brokenTool == null || !brokenTool.UsesDurability || brokenTool.CanUseDurability)
        {
            return;
        }

        // === 1. End interaction state ===
        isInteractingWithObject = false;
        clearCollidingAssignments();
        clearAnyBools();

        // === 2. Snap to Hand tool + clear BREAK state ===
        SwitchTool(ToolType.Hand);


        if (cardActionsLogicScript != null)
        {
            cardActionsLogicScript.DestroyCurrentToolCardAndReturnToHand();
        }

        Debug.Log("Tool broke → consumed one copy and refreshed equipment.");
    }


    /// <summary>
    /// Hides the camera, outline child, slider and effects without clearing any references.
    /// </summary>
    public void DisableBreakableInteractionVisuals()
    {
        if (collidingObjCamera != null) collidingObjCamera.SetActive(false);

        if (collidingObj != null && collidingObj.transform.childCount > 0)
            collidingObj.transform.GetChild(0).gameObject.SetActive(false);

        if (HealthSlider != null) HealthSlider.gameObject.SetActive(false);
        if (particleFX != null) particleFX.SetActive(false);
    }

    /// <summary>
    /// Cancels the table, hides its help and HUD, restores the HUD edges and re-enables raycasting.
    /// </summary>
    void CloseCraftingUI()
    {
        RaycastShowAlert.HideCraftingOutline(collidingObj);

        if (craftingTableScript != null)
        {
            craftingTableScript.CancelInteraction();
        }

        if (craftingTableScript != null &&
            craftingTableScript.HelpOverLayLogicScript != null)
        {
            craftingTableScript.HelpOverLayLogicScript.isShowingCraftingTable = false;
        }

        if (craftingTableHUD != null)
        {
            craftingTableHUD.SetActive(false);
        }

        if (HUDLogic.Instance != null)
        {
            HUDLogic.Instance.MoveLeftSideHUD(false);
            HUDLogic.Instance.MoveRightSideHUD(false);
            HUDLogic.Instance.MoveBottomSideHUD(false);
        }

        if (RaycastShowAlert.Instance != null)
        {
            RaycastShowAlert.Instance.allowRaycast = true;
        }
    }

    /// <summary>
    /// Ignored unless the station is the current target of a running interaction. It closes the BBQ
    /// hand, sets the hand tool directly without SwitchTool, and restores the HUD, raycasting and
    /// the default map.
    /// </summary>
    public void ExitBBQInteraction(GameObject station)
    {
        if (station == null || collidingObj != station || !isInteractingWithObject)
        {
            return;
        }
        if (collidingObjCamera != null)
        {
            collidingObjCamera.SetActive(false);
        }
        isInteractingWithObject = false;
        currentUseState = ToolUsageState.None;
        clearCollidingAssignments();

        if (SystemManagerScript != null)
        {
            SystemManagerScript.isUtilityHandOpen = false;
        }
        if (CardManager.Instance != null)
        {
            CardManager.Instance.CloseCurrentHand();
        }
        if (TestingHand.Instance != null)
        {
            TestingHand.Instance.CloseUtilityHandFinal();
        }
        currentTool = ToolType.Hand;

        if (HUDLogic.Instance != null)
        {
            HUDLogic.Instance.MoveLeftSideHUD(false);
            HUDLogic.Instance.MoveRightSideHUD(false);
            HUDLogic.Instance.MoveBottomSideHUD(false);
        }
        if (RaycastShowAlert.Instance != null)
        {
            RaycastShowAlert.Instance.allowRaycast = true;
            RaycastShowAlert.Instance.ResetToolTarget();
        }
        if (ActionMapManager.Instance != null)
        {
            ActionMapManager.Instance.EnableDefaultMap();
        }
    }

    /// <summary>
    /// Recording the exit frame first lets OnClose ignore the same press. It closes the UI and
    /// hand, resets every flag, switches to the hand and calls the hand card, then resets the HUD.
    /// </summary>
    public void ExitCraftTable()
    {
        if (currentUseState == ToolUsageState.CraftTable ||
            (isInteractingWithObject && collidingObj != null &&
            collidingObj.CompareTag("CraftTable")))
        {
            craftingExitFrame = Time.frameCount;
        }

        Debug.Log("Exiting Craft Table");

        // Reset interaction states
        currentUseState = ToolUsageState.None;
        isInteractingWithObject = false;

        CloseCraftingUI();

        if (CardManager.Instance != null)
        {
            CardManager.Instance.CloseCurrentHand();
        }
        if (TestingHand.Instance != null)
        {
            TestingHand.Instance.CloseUtilityHandFinal();
        }
        if (SystemManagerScript != null)
        {
            SystemManagerScript.isUtilityHandOpen = false;
        }

        // Clear camera
        if (collidingObjCamera != null)
        {
            collidingObjCamera.SetActive(false);
            collidingObjCamera = null;
        }

        // Then clear state
        currentUseState = ToolUsageState.None;
        isInteractingWithObject = false;
        clearCollidingAssignments();
        clearAnyBools();
        SwitchTool(ToolType.Hand);

        if (ActionMapManager.Instance != null)
        {
            ActionMapManager.Instance.EnableDefaultMap();
        }

        // Call hand AFTER directing to Hand
        cardActionsLogic.Instance?.callHandCard();

        if (HUDLogic.Instance != null)
        {
            HUDLogic.Instance.currentWidgetHUD = HUDLogic.WidgetHUDState.Default;
            HUDLogic.Instance.widgetBarUpdate();
        }

        if (RaycastShowAlert.Instance != null)
        {
            RaycastShowAlert.Instance.allowRaycast = true;
        }

        if (HUDLogic.Instance != null)
        {
            HUDLogic.Instance.MoveLeftSideHUD(false);
            HUDLogic.Instance.MoveRightSideHUD(false);
            HUDLogic.Instance.MoveBottomSideHUD(false);
        }

        if (craftingTableHUD != null)
        {
            craftingTableHUD.SetActive(false);
        }

        Debug.Log("Craft Table fully exited → Hand restored");
    }

    /// <summary>
    /// Hides all interaction visuals, drops target references, resets tool flags and restores the
    /// tool map.
    /// </summary>
    private void ClearInteraction()
    {
        isInteractingWithObject = false;

        if (collidingObjCamera != null) collidingObjCamera.SetActive(false);
        if (collidingObj != null && collidingObj.transform.childCount > 0)
            collidingObj.transform.GetChild(0).gameObject.SetActive(false);
        if (HealthSlider != null) HealthSlider.gameObject.SetActive(false);
        if (particleFX != null) particleFX.SetActive(false);

        collidingObj = null;
        collidingObjCamera = null;
        collidingCameraHoldPoint = null;
        breakableLogicScript = null;
        particleFX = null;

        clearAnyBools();
        RaycastShowAlert.Instance.allowRaycast = true;

        ActionMapManagerScript.UseToolMapActive();
        Debug.Log("Cleared interaction cleanly");
    }


    /// <summary>
    /// Plays the held card's select animation when both the card and its animator script exist.
    /// </summary>
    private void PlayCardUseFeedback()
    {
        if (CardHandsAnimationLogicScript == null)
        {
            return;
        }

        if (heldCard == null)
        {
            return;
        }

        CardHandsAnimationLogicScript.cardHandSelectAnim(heldCard);
    }

    /// <summary>
    /// Makes the surface anchor the target with its camera, unless another interaction is running.
    /// The anchor needs a collider for the camera lookup.
    /// </summary>
    public void LockToSurfaceAnchor()
    {
        if (isInteractingWithObject)
        {
            return;
        }
        SurfaceLockedSpawnPoint anchor = SurfaceLockedSpawnPoint.Instance;
        if (anchor == null)
        {
            Debug.LogWarning("SurfaceLockedSpawnPoint missing.");
            return;
        }

        Collider col = anchor.GetComponent<Collider>();
        if (col == null)
        {
            Debug.LogWarning("SurfaceLockedSpawnPoint needs a collider.");
            return;
        }

        collidingObj = anchor.gameObject;
        assignCollisionCam(col);
        if (collidingObjCamera != null) collidingObjCamera.SetActive(true);

        isInteractingWithObject = true;
        RaycastShowAlert.Instance.allowRaycast = false;
    }

    /// <summary>
    /// Prefers the small poof and falls back to the regular one; the effect is destroyed after 1
    /// second.
    /// </summary>
    private void SpawnPickupParticle(Vector3 position, Quaternion rotation)
    {
        GameObject obj = smallPoof != null ? smallPoof : poof;
        if (obj != null)
        {
            Destroy(Instantiate(obj, position, rotation), 1f);
        }
    }

    /// <summary>
    /// Per-tag pickup reactions: it destroys the item with a particle, and the field guide and map
    /// also open the suitcase or the right HUD.
    /// </summary>
    private void HandleSuitcaseAction(GameObject obj)
    {
        switch (obj.tag)
        {
            case "PickUp-SuitCase":
                Debug.Log("Opening suitcase...");
                break;

            case "PickUp-SuitCaseItem":
                Debug.Log("Picked up suitcase item");
                SpawnPickupParticle(obj.transform.position, obj.transform.rotation);
                OnPickUpObject(obj);
                Destroy(obj);
                break;

            case "PickUp-SuitCaseCam":
                Debug.Log("Picked up suitcase Cam");
                SpawnPickupParticle(obj.transform.position, obj.transform.rotation);
                OnPickUpObject(obj);
                Destroy(obj);
                break;

            case "PickUp-FieldGuide":
                Debug.Log("Picked up field guide");
                SpawnPickupParticle(obj.transform.position, obj.transform.rotation);
                OnPickUpObject(obj);
                Destroy(obj);
                unpackSuitCaseAnim.SetBool("open", true);
                break;

            case "PickUp-SuitCaseMap":
                Debug.Log("Picked up Map");
                SpawnPickupParticle(obj.transform.position, obj.transform.rotation);
                OnPickUpObject(obj);
                Destroy(obj);
                HUDLogic.Instance.RightHUD.SetActive(true);
                HUDLogic.Instance.MoveRightSideHUD(false);
                break;

            case "PickUp-SuitCaseRadio":
                Debug.Log("Picked up field guide");
                SpawnPickupParticle(obj.transform.position, obj.transform.rotation);
                OnPickUpObject(obj);
                Destroy(obj);
                break;
        }
    }
}
