/*
 * Turns select, forward and backward input into navigation and actions on the card hand, and acts
 * as a singleton reached through Instance. OnSelect passes each select phase through a fixed chain
 * of guards: editor readiness, blocked pointer, focused boat pack, the group edit dialog, hand
 * state, storage box, card switching and coin contribution. A press records its time and a release
 * runs the tap action, while Update fires the hold action once the press passes GroupHoldSeconds.
 * The childObjects array mirrors TestingHand.Instance.cards index for index, and currentIndex
 * points into both. Outlines and the quantity label are refreshed after each selection change.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using TMPro;

using UnityEngine.EventSystems;
using System;
using UnityEngine.UI;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.InputSystem;
using UnityEngine.Rendering.Universal.Internal;
using DG.Tweening;


public class CardHandsLogic : MonoBehaviour
{
    /// <summary>
    /// Awake claims this, OnEnable reclaims it while it is empty, and OnDestroy clears it only when
    /// it still points here.
    /// </summary>
    public static CardHandsLogic Instance { get; private set; }
    public GameObject CurrentSelectedObject => previouslySelectedObject;
    /// <summary>
    /// Index into both childObjects and the hand's card list; -1 means no card is highlighted, for
    /// example while a group's return or name stop has focus.
    /// </summary>
    private int currentIndex = -1;


    [Header("Script References")]
    public CardHandsAnimationLogic CardHandsAnimationLogicScript;
    public cardActionsLogic cardActionsLogicScript;
    public CardManager cardManagerScript;
    public ToolSystem toolSystemScript;
    public ActionMapManager actionMapManagerScript;
    public cardUpgradeImageManager cardUpgradeImageManagerScript;
    public breakableLogic breakableLogicScript;
    public ControlSchemeManager ControlSchemeManagerScript;

    private bool selectOnCooldown = false;

    public Transform parentHandMove;

    public GameObject utilityHandParent;
    /// <summary>
    /// Rebuilt by UpdateChildObjectsArray so that slot i holds the object of hand card i; outline
    /// and highlight code relies on that alignment.
    /// </summary>
    public GameObject[] childObjects;

    public GameObject MainHUD;
    public Transform LeftMainHUD;
    public Transform QuickHandHUD;
    /// <summary>
    /// Fallback for assignQuantityText: used only when the selected card has no CardCountDisplay
    /// label.
    /// </summary>
    public string targetTag = "QuantityTag";  // Set this in the Inspector
    public int currentSelectedID = 0;
    public int cardToUnlock;

    public Collider currentCollider;

    public GameObject currentCollidingObj;

    public GameObject previouslySelectedObject;
    public TMPro.TextMeshProUGUI quantityText;

    [SerializeField]
    private float selectCooldownTime = 0.3f;

    /// <summary>
    /// Created on first use by the EditUI property.
    /// </summary>
    private GroupCardEditUI editUI;

    /// <summary>
    /// selectHeld is set on press and cleared on release; selectHoldHandled is set once Update runs
    /// the hold action, so the following release does nothing.
    /// </summary>
    bool selectHeld;
    bool selectHoldHandled;
    float selectPressedAt;
    /// <summary>
    /// One threshold is shared by the card hold in Update and the coin hold: a press at 10.0 s is
    /// acted on by the first frame at or after 10.4 s.
    /// </summary>
    const float GroupHoldSeconds = .4f;

    /// <summary>
    /// The coin hold remembers the target and the selected card at press time, and Update drops the
    /// hold if either of them changes.
    /// </summary>
    bool coinSelectHeld;
    float coinPressedAt;
    GameObject coinTarget;
    CardID coinSelection;

    /// <summary>
    /// Returns true when the phase was consumed, so OnSelect stops. Ending an active coin hold is
    /// consumed before the CanContributeCoins check, so that release never falls through to normal
    /// selection. Otherwise, while coins can be contributed, every phase is consumed.
    /// </summary>
    bool HandleCoinContribution(InputAction.CallbackContext context)
    {
        if (context.canceled && coinSelectHeld)
        {
            coinSelectHeld = false;
            return true;
        }

        if (cardActionsLogicScript == null || !cardActionsLogicScript.CanContributeCoins) return false;
        if (context.started)
        {
            // Disarms the card hold so the same press cannot also start grouping.
            selectHeld = false;
            coinSelectHeld = true;
            coinPressedAt = Time.unscaledTime;
            // An active terminal takes priority over the object being touched.
            coinTarget = ToolSystem.Instance?.ActiveTerminal ?? ToolSystem.Instance?.collidingObj;
            coinSelection = TestingHand.Instance.CurrentSelectedCard;
            // One contribution happens on press; holding past GroupHoldSeconds lets Update call
            // FillCoins instead.
            cardActionsLogicScript.CallCoins();
        }
        return true;
    }

    /// <summary>
    /// The order of the guards decides who owns the press. Each early exit clears the holds it
    /// could leave armed, so a later release or a frame in Update cannot act on a stale press.
    /// </summary>
    public void OnSelect(InputAction.CallbackContext context)
    {
        // Both holds are cleared while the home editor is not ready, so a press started before it
        // was ready cannot finish afterwards.
        if (HomeEditorManager.Instance != null && !HomeEditorManager.Instance.HandInputReady) { selectHeld = coinSelectHeld = false; return; }
        if (context.control.device is Mouse && (HQInteriorEditorView.BlocksPointer || HomeEditorManager.PointerOverEditorCardsToggle)) { selectHeld = false; return; }
        if (BoatPurchasePack.IsFocused) { selectHeld = false; BoatPurchasePack.HandleSelect(context); return; }
        // While the edit dialog is open, it takes all select input and confirms on release.
        if (EditUI.BlocksInput)
        {
            selectHeld = false;
            if (context.canceled) EditUI.ConfirmSelection();
            return;
        }
        TestingHand hand = TestingHand.Instance;
        // When the hand is closed, renaming or animating, pending grouping is cancelled along with
        // both holds.
        if (hand == null || hand.IsRenamingGroup || hand.CurrentState != TestingHand.HandState.InventoryOpen || hand.IsTransitioning)
        {
            coinSelectHeld = false;
            selectHeld = false;
            CardHandGroups.Shared.Cancel();
            return;
        }

        if (CardStorageBox.Active != null)
        {
            selectHeld = coinSelectHeld = false;
            CardStorageBox.Active.HandleHandSelect(context);
            return;
        }

        // Switching and coin contribution are only offered outside grouping and editing modes.
        if (!CardHandGroups.Shared.IsGrouping && !CardHandGroups.Shared.IsEditing && WrongCardSwitch.Handle(context)) { selectHeld = false; return; }

        if (!CardHandGroups.Shared.IsGrouping && !CardHandGroups.Shared.IsEditing && HandleCoinContribution(context)) return;

        // With no selected card, only a focused return or name stop can take a press.
        if (hand.selectedCard == null && !CardHandGroups.Shared.ReturnFocused && !CardHandGroups.Shared.NameFocused) { selectHeld = false; return; }

        // The press only records its start, and all actions wait for the release or for Update's
        // hold check.
        if (context.started && !selectOnCooldown)
        {
            selectHeld = true;
            selectHoldHandled = false;
            selectPressedAt = Time.unscaledTime;
        }
        // Any phase other than the release of an armed press stops here.
        if (!context.canceled || !selectHeld) return;
        selectHeld = false;
        if (selectHoldHandled) return;

        // A purchased pack in the hand opens instead of being played.
        var pack = hand.selectedCard != null ? hand.selectedCard.GetComponent<PurchasedPackHandCard>() : null;
        if (pack != null) { pack.Open(context.action); return; }

        // In grouping mode a tap toggles the card's membership. If that ends grouping, the
        // selection moves to the first navigable card with the same layout id; with ids [0,1,1,2]
        // and selection at index 2, index 1 is chosen.
        if (CardHandGroups.Shared.IsGrouping)
        {
            CardHandGroups.Shared.Toggle(hand.CurrentSelectedCard);
            if (!CardHandGroups.Shared.IsGrouping)
            {
                CardHandGroups.Shared.Layout(hand.cards, out int[] ids, out _, out _);
                int selectedIndex = hand.cards.IndexOf(hand.selectedCard);
                if (selectedIndex >= 0) for (int i = 0; i < hand.cards.Count; i++) if (ids[i] == ids[selectedIndex] && CardHandGroups.Shared.Navigable(i, hand.cards))
                        {
                            currentIndex = i;
                            previouslySelectedObject = hand.cards[i].gameObject;
                            hand.SelectIndex(i);
                            break;
                        }
            }
            RefreshGroupOutlines();
        }
        else if (CardHandGroups.Shared.NameFocused)
        {
            hand.EditFocusedGroupName();
        }
        else if (CardHandGroups.Shared.ReturnFocused)
        {
            ReturnFromGroup();
        }
        else if (hand.CurrentSelectedCard != null)
        {
            // While editing an expanded group, a tap asks whether to remove the card;
            // OnGroupCardRemoved runs as the callback.
            if (CardHandGroups.Shared.IsEditing)
            {
                EditUI.Ask(hand.CurrentSelectedCard, OnGroupCardRemoved);
            }
            else if (CardHandGroups.Shared.Expand(hand.CurrentSelectedCard))
            {
                // Expand succeeded, so the first active, navigable card inside the opened group
                // becomes selected.
                CardenQueuedSfx.Play("GroupExpand", null);
                for (int i = 0; i < hand.cards.Count; i++)
                {
                    var card = hand.cards[i];
                    if (card != null && card.gameObject.activeInHierarchy && CardHandGroups.Shared.Navigable(i, hand.cards))
                    {
                        currentIndex = i;
                        previouslySelectedObject = card.gameObject;
                        hand.SelectIndex(i);
                        break;
                    }
                }
                RefreshGroupOutlines();
                assignQuantityText();
            }
            else
            {
                // A plain card that is not a group gets its card action.
                cardActionsLogicScript.cardCallingOrganizer();

                soundManager.Instance?.PlayRandom("InventoryHand");
            }
        }
    }

    /// <summary>
    /// Adds the component on first access. Unity's overloaded null check also re-adds it if the old
    /// component was destroyed.
    /// </summary>
    private GroupCardEditUI EditUI => editUI == null ? (editUI = gameObject.AddComponent<GroupCardEditUI>()) : editUI;

    /// <summary>
    /// Swaps in a new card set. The old card objects are destroyed and the list is emptied before
    /// LoadNewCardGroup, and childObjects is rebuilt afterwards so its indices match the new cards.
    /// </summary>
    public void ToggleUtilityHand()
    {
        cardManagerScript.spawnHand = 1;
        foreach (RectTransform child in TestingHand.Instance.cards)
            Destroy(child.gameObject);
        TestingHand.Instance.cards.Clear();
        cardManagerScript.LoadNewCardGroup();
        UpdateChildObjectsArray();
    }


    private void Update()
    {
        // An open storage box owns input, so neither hold may fire.
        if (CardStorageBox.Active != null)
        {
            selectHeld = coinSelectHeld = false;
            return;
        }
        // The coin hold is dropped by a pause, a blocking conversation, a closed or moving hand,
        // or a change of card or target. Once it survives GroupHoldSeconds, FillCoins runs once,
        // because the flag is cleared first.
        if (coinSelectHeld)
        {
            TestingHand handPreview = TestingHand.Instance;
            GameObject looking = ToolSystem.Instance?.ActiveTerminal ?? ToolSystem.Instance?.collidingObj;
            if (CardenPauseMenu.IsPaused
                || CardenPauseMenu.IsConversationBlockingMenu || handPreview == null || handPreview.IsTransitioning
                || handPreview.CurrentState != TestingHand.HandState.InventoryOpen
                || handPreview.CurrentSelectedCard != coinSelection || looking != coinTarget
                || cardActionsLogicScript == null || !cardActionsLogicScript.CanContributeCoins)
                coinSelectHeld = false;
            else if (Time.unscaledTime - coinPressedAt >= GroupHoldSeconds)
            {
                coinSelectHeld = false;
                cardActionsLogicScript.FillCoins();
            }
        }

        if (BoatPurchasePack.IsFocused) { selectHeld = false; return; }
        TestingHand hand = TestingHand.Instance;
        // Group state is closed on every frame that the hand is not open and idle.
        if (hand == null || hand.CurrentState != TestingHand.HandState.InventoryOpen || hand.IsTransitioning) { selectHeld = false; CardHandGroups.Shared.Close(); return; }
        // When an expanded group has become too small and is dissolved, the selection is rebuilt
        // as if a card had been removed.
        if (CardHandGroups.Shared.DissolveExpandedIfTooSmall(hand.cards))
        {
            selectHeld = false;
            OnGroupCardRemoved();
            return;
        }

        if (hand.IsRenamingGroup || EditUI.BlocksInput)
        {
            selectHeld = false;
            return;
        }

        // Fires at most once per press. With an expanded group it toggles edit mode. In grouping
        // mode it finishes grouping, and a selected card that is no longer navigable hands the
        // selection to the nearest navigable card before it. Otherwise it starts grouping from the
        // selected card.
        if (selectHeld && hand.CurrentSelectedCard != null && !CardHandGroups.Shared.ReturnFocused && !CardHandGroups.Shared.NameFocused && !selectHoldHandled && Time.unscaledTime - selectPressedAt >= GroupHoldSeconds)
        {
            selectHoldHandled = true;
            if (CardHandGroups.Shared.HasExpandedGroup)
            {
                if (CardHandGroups.Shared.IsEditing) CardHandGroups.Shared.EndEditing();
                else CardHandGroups.Shared.BeginEditing();
            }
            else if (CardHandGroups.Shared.IsGrouping)
            {
                CardHandGroups.Shared.Finish();
                for (int i = 0; i < hand.cards.Count; i++) if (hand.cards[i] == hand.selectedCard && !CardHandGroups.Shared.Navigable(i, hand.cards))
                {
                    currentIndex = FindNextActiveChild(i, -1);
                    if (currentIndex < 0) break;
                    hand.SelectIndex(currentIndex);
                    break;
                }
            }
            else
            {
                CardHandGroups.Shared.Begin(hand.CurrentSelectedCard, hand.cards);
            }
            RefreshGroupOutlines();
        }
    }

    /// <summary>
    /// Clears the holds and group state so nothing carries over while disabled.
    /// </summary>
    void OnDisable()
    {
        coinSelectHeld = selectHeld = false;
        CardHandGroups.Shared.Close();
    }

    /// <summary>
    /// Outlines the current card and every card marked for grouping; a null childObjects array
    /// (before Start) is skipped.
    /// </summary>
    void RefreshGroupOutlines()
    {
        if (childObjects == null) return;
        for (int i = 0; i < childObjects.Length; i++) if (childObjects[i] != null) ToggleOutline(i, i == currentIndex || CardHandGroups.Shared.IsMarked(childObjects[i].GetComponent<RectTransform>()));
    }

    /// <summary>
    /// Selects the first active, navigable card, restores the main hand, then refreshes outlines
    /// and the quantity label.
    /// </summary>
    void OnGroupCardRemoved()
    {
        TestingHand hand = TestingHand.Instance; if (hand == null) return;
        for (int i = 0; i < hand.cards.Count; i++) if (hand.cards[i] != null && hand.cards[i].gameObject.activeInHierarchy && CardHandGroups.Shared.Navigable(i, hand.cards))
            {
                currentIndex = i;
                previouslySelectedObject = hand.cards[i].gameObject;
                hand.SelectIndex(i);
                break;
            }
        hand.RestoreMainHandAfterGroup();
        RefreshGroupOutlines();
        assignQuantityText();
    }

    /// <summary>
    /// Does nothing without an expanded group. After the collapse it selects the first navigable
    /// card in the hand.
    /// </summary>
    public void ReturnFromGroup()
    {
        TestingHand hand = TestingHand.Instance; if (hand == null || !CardHandGroups.Shared.HasExpandedGroup) return;
        CardHandGroups.Shared.Collapse();
        CardenQueuedSfx.Play("GroupCollapse", null);
        for (int i = 0; i < hand.cards.Count; i++) if (CardHandGroups.Shared.Navigable(i, hand.cards)) { currentIndex = i; hand.SelectIndex(i); previouslySelectedObject = hand.cards[i].gameObject; break; }
        hand.RestoreMainHandAfterGroup();
        RefreshGroupOutlines();
    }

    /// <summary>
    /// Moves the hand highlight only while a storage box is open.
    /// </summary>
    public void BrowseStorageHand(int direction)
    {
        if (CardStorageBox.Active != null) MoveHighlight(direction);
    }

    /// <summary>
    /// While a storage box is open, only keyboard input browses it, and mouse and gamepad input is
    /// ignored. Otherwise it steps the highlight once, on the started phase.
    /// </summary>
    public void OnForward(InputAction.CallbackContext context)
    {
        if (HomeEditorManager.Instance != null && !HomeEditorManager.Instance.HandInputReady) return;
        if (CardStorageBox.Active != null && CardStorageBox.Active.IsChoosingQuantity) return;
        if (CardStorageBox.Active != null && (context.control.device is Mouse || context.control.device is Gamepad)) return;
        if (CardStorageBox.Active != null) { if (context.started) CardStorageBox.Active.BrowseFocusedCards(+1); return; }
        if (BoatPurchasePack.IsFocused) return;
        if (context.started && !context.performed)
        {
            MoveHighlight(1);
            Debug.Log("Using Utility Hand Forward");
        }
    }

    /// <summary>
    /// The same as OnForward, stepping backwards.
    /// </summary>
    public void OnBackward(InputAction.CallbackContext context)
    {
        if (HomeEditorManager.Instance != null && !HomeEditorManager.Instance.HandInputReady) return;
        if (CardStorageBox.Active != null && CardStorageBox.Active.IsChoosingQuantity) return;
        if (CardStorageBox.Active != null && (context.control.device is Mouse || context.control.device is Gamepad)) return;
        if (CardStorageBox.Active != null) { if (context.started) CardStorageBox.Active.BrowseFocusedCards(-1); return; }
        if (BoatPurchasePack.IsFocused) return;
        if (context.started && !context.performed)
        {
            MoveHighlight(-1);
            Debug.Log("Using Utility Hand Backward");
        }

    }
    // Start is called before the first frame update
    void Start()
    {
        UpdateChildObjectsArray();


        if (childObjects.Length > 0)
        {
            currentIndex = FindNextActiveChild(-1, 1);
            if (currentIndex != -1)
            {

                ToggleOutline(currentIndex, true); // Enable outline on the first active card
                previouslySelectedObject = childObjects[currentIndex];
                CardHandsAnimationLogicScript.StartPulsing(previouslySelectedObject.transform);
            }
        }
        TestingHand.Instance.ResetSelectionToHand();
    }

    [SerializeField]
    private RectTransform handParent; //parent object for card hand

    [SerializeField]
    private CurvedHand CurvedHandScript;


    /// <summary>
    /// Instantiates each prefab under handParent, then lays out and animates the hand once all of
    /// them exist.
    /// </summary>
    private void PopulateCards(GameObject[] cardPrefabs)
    {

        // Instantiate the prefab, preserving its original settings
        foreach (GameObject prefab in cardPrefabs)
        {
            Instantiate(prefab, handParent);

        }

        // Call AnimateHand after instantiating
        CurvedHandScript.AnimateHand(handParent);
    }

    /// <summary>
    /// Has three modes. With nothing selected it jumps to the first card. Inside an expanded group
    /// it cycles through stops. In the main hand it steps from the selected card with wrap-around.
    /// A navigation sound plays only when the selected card actually changes.
    /// </summary>
    private void MoveHighlight(int direction)
    {
        if (EditUI.BlocksInput) { EditUI.MoveChoice(); return; }
        TestingHand hand = TestingHand.Instance;
        if (hand == null || hand.IsTransitioning || hand.IsRenamingGroup || hand.CurrentState != TestingHand.HandState.InventoryOpen || Time.timeScale <= 0f || childObjects == null || childObjects.Length == 0) return; ;

        RectTransform beforeSelectedCard = hand.selectedCard;
        var group = CardHandGroups.Shared;
        if (hand.selectedCard == null && !group.ReturnFocused && !group.NameFocused)
        {
            currentIndex = FindNextActiveChild(-1, 1);
        }
        else if (group.HasExpandedGroup)
        {
            // The scope holds hand indices of the group cards that are navigable and active, in
            // order.
            List<int> scope = new List<int>(); for (int i = 0; i < hand.cards.Count; i++) if (hand.cards[i] != null && group.Navigable(i, hand.cards) && hand.cards[i].gameObject.activeInHierarchy) scope.Add(i);
            if (scope.Count == 0) return;
            // Stop 0 is the return button, stops 1..n are the scope cards, and stop n+1 is the
            // name field, which counts only while editing. A selected card outside the scope gives
            // IndexOf -1 and therefore stop 0.
            int nameStop = scope.Count + 1, stops = scope.Count + (group.IsEditing ? 2 : 1), stop = group.NameFocused ? nameStop : group.ReturnFocused ? 0 : scope.IndexOf(hand.cards.IndexOf(hand.selectedCard)) + 1;
            // Adding stops keeps the value non-negative for direction -1. With 3 cards, not
            // editing, stops is 4: stop 3 plus 1 gives 0 (return), and stop 0 minus 1 gives 3.
            stop = (stop + direction + stops) % stops;

            if (group.IsEditing && stop == nameStop) { hand.FocusGroupName(); currentIndex = -1; previouslySelectedObject = null; RefreshGroupOutlines(); CardenSfx.PlayCardNavigation(stop, stops, direction); return; }
            if (stop == 0) { hand.FocusGroupReturn(); currentIndex = -1; previouslySelectedObject = null; RefreshGroupOutlines(); CardenSfx.PlayCardNavigation(0, scope.Count + 1, direction); return; }

            group.ReturnFocused = false; group.NameFocused = false;
            // Stop k maps back to the hand index of the k-th card in the scope.
            currentIndex = scope[stop - 1];

        }
        else
        {
            // With the selected card not in the list, IndexOf gives -1, so forward lands on the
            // first card and backward wraps to the last.
            currentIndex = hand.cards.IndexOf(hand.selectedCard);
            currentIndex = FindNextActiveChild(currentIndex, direction);
        }
        if (currentIndex == -1)
        {
            return;
        }

        // Relies on childObjects still matching hand.cards index for index.
        previouslySelectedObject = childObjects[currentIndex];

        hand.SelectIndex(currentIndex);

        if (hand.selectedCard != null && hand.selectedCard != beforeSelectedCard)
        {
            // The sound is given the card's position among active slots: with active slots 0, 2
            // and 3 and current 3, that is position 2 of 3.
            int stopCount = 0, selectedStop = 0;
            for (int i = 0; i < childObjects.Length; i++)
            {
                if (childObjects[i] == null || !childObjects[i].activeInHierarchy) continue;
                if (i == currentIndex) selectedStop = stopCount; stopCount++;
            }
            CardenSfx.PlayCardNavigation(selectedStop, stopCount, direction);
        }

        RefreshGroupOutlines();
        assignQuantityText();
    }

    /// <summary>
    /// Takes at most Length steps with wrap-around, so the start index itself is checked last.
    /// Returns -1 when no slot is active and navigable.
    /// </summary>
    private int FindNextActiveChild(int startIndex, int direction)
    {
        int nextIndex = startIndex;
        for (int i = 0; i < childObjects.Length; i++)
        {
            nextIndex += direction;
            if (nextIndex < 0) nextIndex = childObjects.Length - 1;
            else if (nextIndex >= childObjects.Length) nextIndex = 0;
            if (childObjects[nextIndex] != null && childObjects[nextIndex].activeInHierarchy && CardHandGroups.Shared.Navigable(nextIndex, TestingHand.Instance.cards))
                return nextIndex;
        }
        return -1; // No active child found
    }

    /// <summary>
    /// The Outline sits on the card's first child; a missing child or component only logs a
    /// warning.
    /// </summary>
    private void ToggleOutline(int index, bool enable)
    {
        if (childObjects[index].transform.childCount > 0)
        {
            Transform child = childObjects[index].transform.GetChild(0);
            Outline outline = child.GetComponent<Outline>();
            if (outline != null)
            {
                outline.enabled = enable;
            }
            else
            {
                Debug.LogWarning("No Outline component found on " + child.name);
            }
        }
        else
        {
            Debug.LogWarning("No child found for " + childObjects[index].name);
        }
    }



    /// <summary>
    /// Copies the hand's cards into childObjects and resets currentIndex to -1, so callers must
    /// choose a new index afterwards.
    /// </summary>
    public void UpdateChildObjectsArray()
    {
        if (TestingHand.Instance == null) { Debug.LogError("TestingHand instance missing."); return; }
        var cards = TestingHand.Instance.cards;
        childObjects = new UnityEngine.GameObject[cards.Count];
        for (int i = 0; i < cards.Count; i++) childObjects[i] = cards[i].gameObject;
        currentIndex = -1;
        Debug.Log($"Updated childObjects with {childObjects.Length} curved-hand cards.");
    }

    /// <summary>
    /// Rebuilds the array and aligns the index with the given view; a view that is not in the hand
    /// gives -1.
    /// </summary>
    public void SyncInteractionSelection(RectTransform view)
    {
        UpdateChildObjectsArray();
        currentIndex = TestingHand.Instance != null ? TestingHand.Instance.cards.IndexOf(view) : -1;
        previouslySelectedObject = view != null ? view.gameObject : null;
        selectHeld = false;
        RefreshGroupOutlines();
    }

    public void AssignFirstCard()
    {

    }

    /// <summary>
    /// Leaves nothing focused: no card, return stop or name stop.
    /// </summary>
    public void ClearOpeningSelection()
    {
        UpdateChildObjectsArray();
        currentIndex = -1;
        previouslySelectedObject = null;
        selectHeld = false;
        CardHandGroups.Shared.ReturnFocused = false;
        CardHandGroups.Shared.NameFocused = false;
        RefreshGroupOutlines();
    }

    /// <summary>
    /// Selects the first active, navigable card, and clears the return and name focus only when
    /// such a card exists.
    /// </summary>
    public void SelectOpeningCard()
    {
        TestingHand hand = TestingHand.Instance;
        if (hand == null || hand.CurrentState != TestingHand.HandState.InventoryOpen || hand.IsTransitioning) return;
        UpdateChildObjectsArray();
        int firstRealCard = -1;
        for (int i = 0; i < hand.cards.Count; i++)
        {
            RectTransform card = hand.cards[i];
            if (card != null && card.gameObject.activeInHierarchy && CardHandGroups.Shared.Navigable(i, hand.cards))
            {
                firstRealCard = i;
                break;
            }
        }
        if (firstRealCard < 0) return;
        CardHandGroups.Shared.ReturnFocused = false;
        CardHandGroups.Shared.NameFocused = false;
        currentIndex = firstRealCard;
        previouslySelectedObject = childObjects[currentIndex];
        hand.SelectIndex(currentIndex);
        RefreshGroupOutlines();
        assignQuantityText();
    }


    /// <summary>
    /// Clears both references first so that a stale label never remains. It then looks, including
    /// inactive children, for a CardCountDisplay label and after that for a text under a child
    /// tagged with targetTag.
    /// </summary>
    public void assignQuantityText()
    {
        quantityText = null;
        assignedQuantityParent = null;
        if (previouslySelectedObject == null) return;
        CardCountDisplay count = previouslySelectedObject.GetComponentInChildren<CardCountDisplay>(true);
        if (count != null) quantityText = count.quantityLabel;
        if (quantityText == null && !string.IsNullOrEmpty(targetTag)) foreach (Transform child in previouslySelectedObject.GetComponentsInChildren<Transform>(true)) if (child.CompareTag(targetTag)) { quantityText = child.GetComponentInChildren<TextMeshProUGUI>(true); if (quantityText != null) break; }
        if (quantityText != null) assignedQuantityParent = quantityText.gameObject;
    }


    /// <summary>
    /// Forgets the touched object when leaving an Interactable trigger.
    /// </summary>
    void OnTriggerExit(Collider other)
    {
        if (other.CompareTag("Interactable"))
        {
            currentCollidingObj = null;
        }
    }

    public GameObject assignedQuantityParent;


    /// <summary>
    /// The rebuild leaves currentIndex at -1, so the clamp turns it into 0.
    /// </summary>
    public void RefreshAfterAdd()
    {
        UpdateChildObjectsArray();
        currentIndex = Mathf.Clamp(currentIndex, 0, childObjects.Length - 1);
    }

    void OnDestroy() { if (Instance == this) Instance = null; }
    void OnEnable() { if (Instance == null) Instance = this; }


    /// <summary>
    /// A second instance disables itself and leaves the first one registered.
    /// </summary>
    void Awake()

    {
        if (Instance != null && Instance != this) { enabled = false; return; }
        Instance = this;
    }
}
