/*
 * Receives the default action map's input and routes each press through a priority chain. OnSelect
 * lets the pause menu, terminal, storage box, station placement, dialogue and boat pack claim a
 * press first. It then dispatches by current tool: a fishing-rod flow driven by FishingManager's
 * state, slingshot hold and release, the net, hand interactions such as sleep, shop stock, pick-up
 * and drop, or any other tool. OnExit runs a similar chain for back and close. One instance is
 * kept in the static Instance, and the developer menu toggle is gated by the release policy.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using static ActionMapManager;

public class defaultMapNav : MonoBehaviour
{
    public ToolSystem ToolSystemScript;
    public cardActionsLogic cardActionsLogicScript;
    public ActionMapManager ActionMapManagerScript;
    public VelocityThrowCardLogic VelocityThrowCardLogicScript;
    public HUDLogic HUDLogicScript;

    public CardUpgradeLogic CardUpgradeLogicScript;
    /// <summary>
    /// The pending delayed-shake coroutine while the slingshot is held; null when none is running.
    /// </summary>
    private Coroutine slingshotHoldCoroutine;
    public craftingTable craftingTableScript;
    public systemManager systemManagerScript;
    public NPCMoveTest NpcMoveTestScript;
    public FishingRod fishingRodScript;
    public Animator HUDEyesAnim;
    public FishRevealSystem FishRevealSystemScript;
    public GameObject sleepCamBur;
    public GameObject SleepReceipt;


    public int fishingCompleteClickCount;

    /// <summary>
    /// Cleared together when the fishing rod is put away in PerformToolExitLogic.
    /// </summary>
    public bool hasCast;
    public bool canReel;
    /// <summary>
    /// Cleared when a revealed catch is dismissed.
    /// </summary>
    public bool hasRevealedFish;



    public GameObject DialogCharacterImage;
    public GameObject DialogSignImage;
    public GameObject DialogButtonContainer;
    public Animator DialogHUDAnimator;
    public GameObject developerMenu;
    public GameObject DialogMenu;

    public static defaultMapNav Instance { get; private set; }
    public bool isDeveloperOpen = false;

    public GameObject alertPopUpNoSleep;
    public TextMeshProUGUI alertPopUpNoSleepText;

    private void Awake()
    {
        // A duplicate only disables itself; its GameObject and component remain.
        if (Instance != null && Instance != this)
        {
            // Nur wenn wirklich mehrfach vorhanden
            this.enabled = false;
            return;
        }

        Instance = this;

        // Builds without the developer menu force it closed and hidden at startup.
        if (!CardenReleasePolicy.DeveloperMenuEnabled)
        {
            isDeveloperOpen = false;
            if (developerMenu != null)
            {
                developerMenu.SetActive(false);
            }
        }
    }

    void OnEnable()
    {
        // Only claims Instance when it is empty, so an enabled component never replaces a live
        // owner.
        if (Instance == null)
        {
            Instance = this;
        }
    }

    void OnDestroy()
    {
        // Only the current owner clears the reference, so destroying a duplicate leaves the owner
        // in place.
        if (Instance == this)
        {
            Instance = null;
        }
    }

    //-----------------------//
    //   Default Mapactions  //
    //-----------------------//

    public static bool TrySelectMerchantStock(GameObject target)
    {
        // Returns true whenever the target carries BoatShopStockItem, whatever TrySelect does, so
        // the caller stops handling that press.
        BoatShopStockItem merchantStock = target != null
            ? target.GetComponent<BoatShopStockItem>()
            : null;
        if (merchantStock == null)
        {
            return false;
        }

        merchantStock.TrySelect();
        return true;
    }

    public void OnSelect(InputAction.CallbackContext context)
    {

        // While paused, every phase is dropped, including releases.
        if (CardenPauseMenu.IsPaused)
        {
            return;
        }

        // Each handler returns true when it consumed the input; this order gives them priority
        // over dialogue and tool use.
        if (ToolSystemScript != null && ToolSystemScript.HandleTerminalInput(context))
        {
            return;
        }

        if (CardStorageBox.HandleWorldInput(context))
        {
            return;
        }

        if (cardActionsLogicScript != null && cardActionsLogicScript.HandleStationPlacementInput(context))
        {
            return;
        }

        Debug.Log("Reached default tool use check");

        Debug.Log("ToolSystemScript null: " + (ToolSystemScript == null));
        Debug.Log("isInteractingWithObject: " + (ToolSystemScript != null && ToolSystemScript.isInteractingWithObject));
        Debug.Log("DialogueActive: " + (DialogueManager.Instance != null && DialogueManager.Instance.IsDialogueActive));

        // Dialogue only blocks what comes after the storage and placement handlers.
        if (DialogueManager.Instance != null && DialogueManager.Instance.IsDialogueActive)
        {
            return;
        }

        if (BoatPurchasePack.HandleSelect(context))
        {
            return;
        }

        // ---------------------------------------//
        // tools fishing rod start               //
        //--------------------------------------//
        if (ToolSystemScript != null && ToolSystemScript.currentTool == ToolSystem.ToolType.FishingRod)
        {
            // On press: a caught fish is revealed on the first press and dismissed on the next;
            // otherwise an accepted reel input reels, and failing that a hold-cast begins.
            if (context.phase == InputActionPhase.Started)
            {
                if (FishingManager.Instance == null) return;

                // ----------------------//
                // Caught Fish: Reveal first; later clicks dismiss into ready.
                // ----------------------//

                if (FishingManager.Instance.CurrentState == FishingManager.FishingState.Caught)
                {
                    if (!FishingManager.Instance.CatchRevealed)
                    {
                        if (FishRevealSystemScript != null)
                            FishRevealSystemScript.RevealFish();
                    }
                    else
                    {
                        hasRevealedFish = false;
                        // Dismissing the catch returns the manager to idle so the next press
                        // starts a new cast.
                        FishingManager.Instance.FullResetFishing(); // back to idle
                    }
                    return;
                }

                if (FishingManager.Instance.CanAcceptReelInput)
                {
                    FishingManager.Instance.ReelFish();
                    return;
                }

                if (cardActionsLogicScript != null &&
                    cardActionsLogicScript.FishingRodAnimator != null)
                {
                    cardActionsLogicScript.FishingRodAnimator.SetBool("Cast", true);
                }

                FishingManager.Instance.BeginHoldCast();
                return;
            }

            //-----------------------------------//
            // MouseUp                           //
            //-----------------------------------//

            if (context.phase == InputActionPhase.Canceled)
            {
                // Every release ends reel input and releases the cast, whichever press branch ran
                // before.
                FishingManager.Instance.EndReelInput();

                if (cardActionsLogicScript != null &&
                    cardActionsLogicScript.FishingRodAnimator != null)
                {
                    cardActionsLogicScript.FishingRodAnimator.SetBool("Cast", false);
                }

                FishingManager.Instance.ReleaseCast();
                return;
            }

            // Performed and other phases are ignored while the rod is held.
            return;
        }

        // Press and release map to the slingshot's charge and fire.
        if (ToolSystemScript != null && ToolSystemScript.currentTool == ToolSystem.ToolType.SlingShot)
        {
            if (context.started) HandleSlingshotInput(true);
            else if (context.canceled) HandleSlingshotInput(false);
            return;
        }

        // Default behavior: only act on "started" phase
        if (context.phase != InputActionPhase.Started)
            return;
        // The pop sound plays on every press that reaches the tool dispatch, before any tool acts.
        soundManager.Instance.PlayRandom("UISinglePop");


        // net tool
        if (ToolSystemScript != null && ToolSystemScript.currentTool == ToolSystem.ToolType.Net)
        {
            ToolSystemScript.OnUseNet();
        }
        // hand connected to CardHandsTool
        else if (ToolSystemScript != null && ToolSystemScript.currentTool == ToolSystem.ToolType.Hand)
        {

            Debug.Log("Entered Hand block");
            Debug.Log("lastHitObject: " + RaycastShowAlert.Instance.lastHitObject);
            Debug.Log("IsCurrentlyHolding: " + PushPullLogic.Instance.IsCurrentlyHolding());

            // A sleep zone under the cursor takes precedence over every other hand action.
            if (RaycastShowAlert.Instance.lastHitObject != null &&
                RaycastShowAlert.Instance.lastHitObject.CompareTag("SleepZone"))
            {
                SleepManager.Instance.EnterSleep();
                return;
            }

            if (PushPullLogic.Instance != null && RaycastShowAlert.Instance != null)
            {
                // Shop stock is checked before pick-up, so stock items are never picked up here.
                if (TrySelectMerchantStock(RaycastShowAlert.Instance.lastHitObject))
                {
                    return;
                }

                // With nothing held, suitcase items go to the hand tool and the tagged objects are
                // picked up; any other target falls through to onUseHand.
                if (!PushPullLogic.Instance.IsCurrentlyHolding() && RaycastShowAlert.Instance.lastHitObject != null)
                {
                    GameObject ggObject = RaycastShowAlert.Instance.lastHitObject;

                    if (ToolSystemScript.IsBoatSuitcaseItem(ggObject))
                    {
                        ToolSystemScript.onUseHand();
                        return;
                    }
                    if (ggObject.CompareTag("CabinItem") || ggObject.CompareTag("PickUp") || ggObject.CompareTag("Pots") || ggObject.CompareTag("TrashItem")
                        || ggObject.CompareTag("BoatItem"))

                    {
                        PushPullLogic.Instance.TryPickUp(ggObject);
                        Debug.Log("called me here!");
                        return;
                    }
                }
                else if (PushPullLogic.Instance.IsCurrentlyHolding())
                {
                    PushPullLogic.Instance.ForceDrop();
                    return;
                }
            }

            // Reached when no target matched or when the push/pull or raycast singletons are
            // missing.
            ToolSystemScript.onUseHand();
        }
        else if (ToolSystemScript != null && !ToolSystemScript.isInteractingWithObject)
        {
            // Prevent tool use during dialogue
            if (DialogueManager.Instance == null || !DialogueManager.Instance.IsDialogueActive)
            {
                // Any other tool is used only when no object interaction is in progress.
                ToolSystemScript.OnUseAnyTool(context);
            }
        }
    }

    public void HandleSlingshotInput(bool pressed)
    {
        if (ToolSystemScript == null || ToolSystemScript.currentTool != ToolSystem.ToolType.SlingShot)
            return;

        VelocityThrowCardLogic Slingshot = ToolSystemScript.VelocityThrowCardLogicScript;
        if (Slingshot == null) return;

        // Press prepares a projectile and starts the charge; release stops the pending shake timer
        // and fires.
        if (pressed)
        {
            Slingshot.PrepareRock();
            Slingshot.StartVelocityCharge();
        }
        else
        {
            if (slingshotHoldCoroutine != null) StopCoroutine(slingshotHoldCoroutine);
            slingshotHoldCoroutine = null;
            Slingshot.ReleaseProjectile();
        }

        if (cardActionsLogicScript != null && cardActionsLogicScript.SlingShotAnimator != null)
        {
            // The pull animation mirrors the button, and releasing also clears the shake.
            cardActionsLogicScript.SlingShotAnimator.SetBool("Pull", pressed);
            if (!pressed) cardActionsLogicScript.SlingShotAnimator.SetBool("Shake", false);
        }

        // Start the shake coroutine only while pressed, and stop it properly on release
        if (pressed)
        {
            // Restarting the timer keeps repeated presses from stacking coroutines; the shake
            // starts after 1 s of holding.
            if (slingshotHoldCoroutine != null) StopCoroutine(slingshotHoldCoroutine);
            slingshotHoldCoroutine = StartCoroutine(enableShakeAnim(1.0f));
        }
    }

    IEnumerator enableShakeAnim(float delay)
    {
        yield return new WaitForSeconds(delay);
        // The tool is checked again after the delay, so switching away within the second skips the
        // shake.
        if (ToolSystemScript.currentTool == ToolSystem.ToolType.SlingShot && cardActionsLogicScript.SlingShotAnimator != null)
            cardActionsLogicScript.SlingShotAnimator.SetBool("Shake", true);
    }


    IEnumerator EnableDisableSleepAlert()
    {
        alertPopUpNoSleepText.text = "Still Day Time";
        alertPopUpNoSleep.SetActive(true);

        // The popup stays visible for 2 s before it hides and its text is restored.
        yield return new WaitForSeconds(2.0f);

        alertPopUpNoSleep.SetActive(false);
        //Reset alert to default.
        alertPopUpNoSleepText.text = "No Photos";

    }



    public void OnExit(InputAction.CallbackContext context)
    {
        // While the developer menu owns navigation, exit presses are left to it.
        if (DeveloperMenuView.OwnsNavigation)
        {
            return;
        }

        if (!context.started)
        {
            return;
        }

        // Escape always goes back through the keyboard handler, ahead of the editor and crafting
        // checks; with no keyboard the comparison is simply false.
        if (context.control == Keyboard.current?.escapeKey)
        {
            DemoKeyboardInput.TryBack();
            return;
        }

        if (CardStorageBox.Active != null)
        {
            DemoKeyboardInput.TryBack();
            return;
        }

        // An in-progress editor action is cancelled first; the editor closes only when there was
        // nothing to cancel.
        if (HomeEditorManager.Instance != null && HomeEditorManager.Instance.isEditorOpen)
        {
            var editor = HomeEditorManager.Instance;
            if (!editor.TryCancelEditorAction())
                editor.ExitEditor();
            return;
        }

        // The crafting browser's back step is only taken for gamepad input.
        if (context.control?.device is Gamepad &&
            ToolSystem.IsCraftingInteraction &&
            craftingTable.Instance != null &&
            craftingTable.Instance.TryBrowserBack())
        {
            return;
        }

        // Rod objects are removed before the tool closes.
        if (ToolSystem.Instance.currentTool == ToolSystem.ToolType.FishingRod)
        {
            DestroyFishingRodByTag();
        }
        Debug.Log("Exit pressed → ToolSystem.OnClose");
        ToolSystem.Instance.OnClose();
    }

    void DestroyFishingRodByTag()
    {
        // Finds only active tagged objects; Destroy takes effect at the end of the frame.
        var fishingRods = GameObject.FindGameObjectsWithTag("FishingRod");

        foreach (var fishingRodGo in fishingRods)
        {

            Destroy(fishingRodGo);
            Debug.Log("FishingRod (tagged) DESTROYED");
        }
    }

    public void OnFullHand(InputAction.CallbackContext context)
    {
        // Developer-only shortcut that grants the starter pack on press.
        if (!CardenReleasePolicy.DeveloperMenuEnabled)
        {
            return;
        }

        if (context.started)
        {
            Debug.LogWarning("Hello!");
            CardManager.Instance.GiveStarterPack();
        }
    }

    void PerformToolExitLogic()
    {

        // Read before the tool switch so the held card's name can be restored on the label.
        CardID card = TestingHand.Instance.CurrentSelectedCard;

        if (ToolSystemScript.currentTool == ToolSystem.ToolType.SlingShot)
        {

            cardActionsLogicScript.DestroySlingShot();
            CardUpgradeLogicScript.currentCardData = CardUpgradeLogicScript.cardIDList[4];

            if (card != null)
            {
                cardActionsLogicScript.heldCardNameLabel.text = card.cardName;
            }

            ToolSystemScript.SwitchTool(ToolSystem.ToolType.Hand);
        }
        else if (ToolSystemScript.currentTool == ToolSystem.ToolType.FishingRod)
        {
            // Putting the rod away resets the hand, the bottom HUD and the widget state, and
            // clears the cast flags.
            cardActionsLogicScript.resetToHand();


            HUDLogicScript.MoveBottomSideHUD(false);
            HUDLogicScript.currentWidgetHUD = HUDLogic.WidgetHUDState.Default;
            HUDLogicScript.widgetBarUpdate();

            hasCast = false;
            canReel = false;

            ToolSystemScript.SwitchTool(ToolSystem.ToolType.Hand);

        }
        // Runs for every tool, including the hand, where neither branch above applies.
        HUDLogicScript.refreshHUD();
        HUDLogicScript.refreshBottomHUD();
        HUDLogicScript.MoveLeftSideHUD(false);
        ActionMapManagerScript.EnableDefaultMap();
        cardActionsLogicScript.resetToHand();
        cardActionsLogicScript.quantityHeldCardBubble.SetActive(false);
        HUDLogicScript.widgetReset();

    }

    //NPC Move Test

    public void assignNPCMoveTest()
    {
        GameObject npc = RaycastShowAlert.Instance.lastHitObject;
        npc.GetComponent<NPCMoveTest>();
    }

    //----fishing ---//
    public void fishingReelOneTapAnim()
    {
        // Each call starts its own timer, so a second call within 1 s is cut short when the first
        // timer clears Reel.
        StartCoroutine(ReelOneTapRoutine());
    }

    IEnumerator ReelOneTapRoutine()
    {
        cardActionsLogicScript.FishingRodAnimator.SetBool("Reel", true);

        yield return new WaitForSeconds(1f);

        cardActionsLogicScript.FishingRodAnimator.SetBool("Reel", false);
    }

    public void OnDeveloper(InputAction.CallbackContext context)
    {
        if (!CardenReleasePolicy.DeveloperMenuEnabled)
        {
            return;
        }

        if (!context.started)
        {
            return;
        }

        // The menu cannot open during dialogue, whether the manager reports it or the dialogue map
        // is active.
        if ((DialogueManager.Instance != null && DialogueManager.Instance.IsDialogueRunning()) ||
            (ActionMapManager.Instance != null && ActionMapManager.Instance.actionMap1Name == "DialogueMap"))
        {
            return;
        }

        // A second started callback in the same frame would otherwise flip the menu straight back.
        if (lastDeveloperFrame == Time.frameCount)
        {
            return;
        }
        lastDeveloperFrame = Time.frameCount;

        isDeveloperOpen = !isDeveloperOpen;

        if (isDeveloperOpen)
        {
            Debug.Log("Open");
            developerMenu.SetActive(isDeveloperOpen);
            // Opening switches to the developer action map; closing restores the default map.
            ActionMapManager.Instance.UseDeveloperMapActive();
        }
        else
        {
            Debug.Log("Close");
            developerMenu.SetActive(isDeveloperOpen);
            ActionMapManager.Instance.EnableDefaultMap();
        }
    }

    /// <summary>
    /// Starts at -1 so the first toggle is never mistaken for a repeat within the same frame.
    /// </summary>
    int lastDeveloperFrame = -1;

}
