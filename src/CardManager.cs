/*
 * Keeps the card catalogue (cardIDs) and builds the hand of card views shown by TestingHand.
 * spawnHand holds the current numbered hand group. LoadNewCardGroup first adjusts that group for
 * editor mode, then hands it to RebuildHandFromIDs, RebuildHandWithAllAvailableCards or
 * RebuildPlacedHand. Each of these clears the hand, adds a prefab for every card that passes the
 * availability rules, and then refreshes CardHandsLogicScript. Cards that run out go through a
 * queue drained by a single coroutine, which can play a tear animation before the view is removed.
 * Awake claims the singleton, merges editor cards into the catalogue and resets per-session card
 * state before Start restores specific cards.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using UnityEngine;
using DG.Tweening;
using System.Linq;

/// <summary>
/// The negative execution order makes Unity run this Awake and OnEnable before most other scripts,
/// so Instance is normally set before they read it.
/// </summary>
[DefaultExecutionOrder(-10000)]
public class CardManager : MonoBehaviour
{
    // Singleton instance
    public static CardManager Instance { get; private set; }
    public CardHandsLogic CardHandsLogicScript;
    public cardActionsLogic cardActionsLogicScript;
    public CardUpgradeLogic CardUpgradeLogicScript;
    public CardHandsAnimationLogic CardHandsAnimationLogicScript;

    /// <summary>
    /// Matches case 30 in LoadNewCardGroup, and ResolveInventoryGroup maps group 14 to it whenever
    /// the editor is closed.
    /// </summary>
    public const int HAND_ALL_AVAILABLE = 30;
    /// <summary>
    /// Used as the first id of hand group 1 in LoadNewCardGroup.
    /// </summary>
    public const int AXE_CARD_ID = 46;

    /// <summary>
    /// Lookups by idNumber scan this array in order and return the first match. Awake appends the
    /// editor cards and drops repeated references.
    /// </summary>
    public CardID[] cardIDs;
    /// <summary>
    /// Current hand group. CloseCurrentHand sets it to 0, and IsNormalInventory treats both 0 and
    /// HAND_ALL_AVAILABLE as the normal inventory.
    /// </summary>
    public int spawnHand;
    [SerializeField]
    private GameObject poofFXPrefab;
    public int maxHandSize;
    public Transform spawnPoint;
    public GameObject cardPrefab;
    public bool acquiredStarterPack;

    /// <summary>
    /// Each entry stores the animate flag decided when the card was queued, not when it is drained.
    /// </summary>
    private readonly Queue<(CardID card, bool animate)> depletedCards = new Queue<(CardID, bool)>();
    /// <summary>
    /// Holds a card from queueing until the drain loop finishes with it, so repeated depletion
    /// reports for the same card add only one entry.
    /// </summary>
    private readonly HashSet<CardID> pendingDepletion = new HashSet<CardID>();
    /// <summary>
    /// Non-null only while a drain coroutine is running.
    /// </summary>
    private Coroutine depletionRoutine;
    /// <summary>
    /// When set, the master inventory rebuild skips cards that do not match it, except default-hand
    /// cards.
    /// </summary>
    private CardID.CardType? currentFilter = null;

    public CardID.CardType? CurrentFilter => currentFilter;

    /// <summary>
    /// Default-hand and currency cards never deplete, and cards that still have quantity are
    /// ignored. HashSet.Add returns false for a card already pending, which also ends the call.
    /// </summary>
    public void QueueDepletedCard(CardID card)
    {
        if (card == null || card.IsDefaultHand || card.IsCurrency || card.quantity > 0 || !pendingDepletion.Add(card))
            return;

        // Without a ToolSystem instance, depletion is always animated.
        bool animate = ToolSystem.Instance == null
            || ShouldAnimateDepletion(ToolSystem.Instance.currentUseState);
        depletedCards.Enqueue((card, animate));

        // Starts a drain only when none is running. A card queued during a running drain is picked
        // up by that drain's loop instead.
        depletionRoutine ??= StartCoroutine(DrainDepletedCards());
    }

    public static bool ShouldAnimateDepletion(ToolSystem.ToolUsageState usageState)
    {
        // The craft table state is the only usage state that suppresses the tear animation.
        return usageState != ToolSystem.ToolUsageState.CraftTable;
    }

    /// <summary>
    /// The loop re-reads Count on each pass, so cards queued while an animation is playing are
    /// handled in the same run.
    /// </summary>
    private IEnumerator DrainDepletedCards()
    {
        // Let the use action start before tearing the previous hand down.
        yield return null;

        while (depletedCards.Count > 0)
        {
            var transition = depletedCards.Dequeue();
            var card = transition.card;
            // Quantity is checked again because the card may have been refilled after it was
            // queued. A refilled card is skipped, but it is still released from pendingDepletion.
            if (card != null && card.quantity <= 0)
            {
                RectTransform cardView = null;
                var testingHand = TestingHand.Instance;
                // While the inventory is open, the view is the hand card whose cardInfo points at
                // this card. Otherwise it is the tool-break visual, but only when the card is the
                // active card. In any other case PlayCard receives null.
                if (testingHand != null
                    && testingHand.CurrentState == TestingHand.HandState.InventoryOpen)
                {
                    cardView = testingHand.cards.FirstOrDefault(view =>
                        view != null && view.GetComponentInChildren<cardInfo>(true)?.cardID == card);
                }
                else if (testingHand != null
                    && cardActionsLogic.Instance != null
                    && cardActionsLogic.Instance.ActiveCard == card)
                {
                    cardView = testingHand.GetToolBreakVisual(card);
                }
                // When animate is set, the loop yields whatever PlayCard returns before it removes
                // anything.
                if (transition.animate)
                    yield return ToolCardTear.PlayCard(card, cardView);
                // Checked again after the animation, since the card can be refilled while the
                // animation plays.
                if (card.quantity <= 0 && TestingHand.Instance != null)
                {
                    TestingHand.Instance.RemoveCardByCardID(card);
                    CardHandsLogicScript?.UpdateChildObjectsArray();
                }
            }

            // Releasing the card here lets it be queued again the next time it runs out.
            pendingDepletion.Remove(card);
        }

        // Cleared so that the next QueueDepletedCard call starts a fresh coroutine.
        depletionRoutine = null;
    }

    /// <summary>
    /// ResetAllCardRuntimeData uses this to decide which cards stay unlocked. These are
    /// default-hand, currency, farm-plot-choice and menu cards. Every other card starts locked.
    /// </summary>
    public static bool StartsDiscovered(CardID card)
    {
        return card != null
            && (card.IsDefaultHand
                || card.IsCurrency
                || card.IsFarmPlotChoice
                || (card.cardTypes != null && card.cardTypes.Contains(CardID.CardType.menu)));
    }

    /// <summary>
    /// True only while a HomeEditorManager exists and reports its editor as open.
    /// </summary>
    public bool IsEditorInventory
    {
        get
        {
            return HomeEditorManager.Instance != null
                && HomeEditorManager.Instance.isEditorOpen;
        }
    }

    /// <summary>
    /// Storage sorting is active whenever a CardStorageBox is set as active.
    /// </summary>
    public bool IsStorageSorting
        => CardStorageBox.Active != null;

    /// <summary>
    /// Editor mode overrides the group number. Outside the editor, only group 0 or the master group
    /// counts as the normal inventory.
    /// </summary>
    public bool IsNormalInventory
    {
        get
        {
            return !IsEditorInventory
                && (spawnHand == 0 || spawnHand == HAND_ALL_AVAILABLE);
        }
    }

    public static bool IsEditorCard(CardID card)
    {
        return card != null && card.cardTypes != null
            && card.cardTypes.Contains(CardID.CardType.Editor);
    }

    /// <summary>
    /// A card must pass BoatShopCatalog.IsDemoCard. Editor-typed cards are also allowed only when
    /// editorOpen is true, and callers pass storage sorting in as well.
    /// </summary>
    public static bool CanShowInHand(CardID card, bool editorOpen)
    {
        return BoatShopCatalog.IsDemoCard(card) && (!IsEditorCard(card) || editorOpen);
    }

    /// <summary>
    /// Editor closed: 14 becomes 30 and any other value passes through unchanged (7 stays 7).
    /// Editor open: only 15 is kept, and every other value, such as 30 or 7, becomes 14.
    /// </summary>
    public static int ResolveInventoryGroup(int requested, bool editorOpen)
    {
        if (!editorOpen)
            return requested == 14 ? HAND_ALL_AVAILABLE : requested;

        return requested == 15 ? 15 : 14;
    }

    /// <summary>
    /// In browse-all mode, cards only need to be browsable and the category check is skipped.
    /// Otherwise they must be available and, while the editor is open, match the current category.
    /// Ids keep catalogue order and Distinct drops repeats.
    /// </summary>
    public static int[] EditorInventoryIDs(IEnumerable<CardID> cards)
    {
        if (cards == null) return Array.Empty<int>();
        return cards
            .Where(card => HomeEditorManager.Instance?.BrowseAllEditorCards == true
                ? IsBrowsableEditorCard(card)
                : IsAvailableEditorCard(card))
            .Where(card => HomeEditorManager.Instance?.BrowseAllEditorCards == true
                || HomeEditorManager.Instance == null
                || !HomeEditorManager.Instance.isEditorOpen
                || HomeEditorManager.Instance.MatchesInventoryCategory(card))
            .Select(card => card.idNumber)
            .Distinct()
            .ToArray();
    }

    /// <summary>
    /// When there is no TutorialDialogueManager, the tutorial condition counts as met.
    /// </summary>
    public static bool IsDefaultHandUnlocked(CardID card)
    {
        return card != null
            && card.IsDefaultHand
            && !card.isLocked
            && (TutorialDialogueManager.Instance == null
                || TutorialDialogueManager.Instance.hasActivatedHand);
    }

    /// <summary>
    /// The group is resolved first so that editor mode can redirect the request. Coin cards are
    /// refreshed before any rebuild so the currency quantity shown is current. An unknown group
    /// only logs a warning and leaves the hand as it is.
    /// </summary>
    public void LoadNewCardGroup()
    {
        spawnHand = ResolveInventoryGroup(spawnHand, IsEditorInventory);
        RefreshCoinCard();

        switch (spawnHand)
        {
            case 30:
                Debug.Log("Loading MASTER inventory hand (all available cards)");
                RebuildHandWithAllAvailableCards();
                break;

            // An empty id list still clears the hand and runs the rebuild's refresh steps.
            case 13:
                RebuildHandFromIDs(new int[0]);
                break;
            case 2:
                RebuildHandFromIDs(new[] { 24,11, 12, 13, 14});
                break;
            case 3:
                RebuildHandFromIDs(new int[] { 24, 18, 19 });
                break;
            case 4:
                RebuildHandFromIDs(new int[] { 24, 17, 16, 15 });
                break;
            case 5:
                // The placement card id is read from cardActionsLogicScript each time this group
                // loads.
                RebuildHandFromIDs(new int[] { 24, cardActionsLogicScript.placementCard, 20 });
                break;
            case 6:
                RebuildHandFromIDs(new int[] { 24, 61, 62, 63, 64, 65 });
                break;
            case 7:
                Debug.Log("Loading Farm Purchase Hand...");
                RebuildHandFromIDs(new int[] { 24, 70 });
                break;
            case 8:
                Debug.Log("Loading Farm Seed Pick Hand...");
                RebuildHandFromIDs(new int[] { 24, 73, 74, 75 });
                break;
            case 9:
                Debug.Log("Loading BBQ Pick Hand...");
                RebuildHandFromIDs(new int[] { 24, 36, 43, 53 });
                break;
            // Uses the same ids as group 7. IsCardAvailable allows farm plot choice cards only in
            // groups 7 and 10.
            case 10:
                Debug.Log("Loading BBQ Pick Hand...");
                RebuildHandFromIDs(new int[] { 24, 70 });
                break;
            case 11:
                Debug.Log("Loading Farm Construction Hand...");
                RebuildHandFromIDs(new int[] { 24, 90,1, 2});
                break;
            case 12:
                Debug.Log("Loading Farm Final Row Hand...");
                RebuildHandFromIDs(new int[] { 24, 73, 74, 75 });
                break;
            case 1:
                Debug.Log("Starter Pack Hand");
                RebuildHandFromIDs(new int[] { AXE_CARD_ID, 16, 47 });
                break;
            case 14:
                Debug.Log("EditorHand...");
                RebuildHandFromIDs(EditorInventoryIDs(cardIDs));
                break;
            case 15:
                Debug.Log("Loading Placed Objects Hand...");
                // RebuildPlacedHand builds this hand from the placedObjects list.
                RebuildPlacedHand(new int[] { 24, 91, 92, 93, 94, 95, 96, 97,98,99,100,101,102,103,104,105,106,107,108,109,
                110,111,112,113 ,114 ,115 ,116 ,117 ,118, 119, 120 ,121,122 ,123 ,124 ,125,126,127,128,129,130});
                break;
            case 16:
                Debug.Log("Loading HQUpgrade Objects Hand...");
                RebuildHandFromIDs(new int[] { 24, 12,2, 132 });
                break;
            case 17:
                Debug.Log("Loading Letter Table Objects Hand...");
                RebuildHandFromIDs(new int[] { 24, 97 });
                break;
            default:
                Debug.LogWarning("Invalid spawnHand value.");
                break;
        }
    }

    /// <summary>
    /// Adds a single card view without rebuilding the hand. The checks run in order and any failure
    /// returns without adding. Card 24 is left out of the normal inventory, as it is in the full
    /// rebuilds.
    /// </summary>
    public void AddCardById(int cardId)
    {
        if (cardId == 24 && IsNormalInventory)
            return;

        CardID card = GetCardById(cardId);

        if (card == null)
        {
            Debug.LogWarning($"AddCardById failed: invalid card ID {cardId}");
            return;
        }
        if (!CanShowInHand(card, IsEditorInventory || IsStorageSorting)) return;
        if (IsStorageSorting && !CardStorageBox.CanStoreCard(card)) return;

        if (card.cardPrefab == null)
        {
            Debug.LogWarning($"AddCardById failed: missing prefab for {card.cardName}");
            return;
        }

        if (IsEditorInventory && !IsAvailableEditorCard(card)) return;
        if (IsStorageSorting && IsEditorCard(card) && !IsAvailableEditorCard(card)) return;
        // Prevents a second view of a card that already has a view or a placeholder in the hand.
        if (IsCardAlreadyInstantiated(card)) return;

        TestingHand.Instance.AddCardPrefab(card.cardPrefab);
        CardHandsLogicScript.RefreshAfterAdd();
    }

    /// <summary>
    /// Matches either a cardInfo on the rect itself with the same idNumber, or a rect named
    /// Placeholder_ followed by the id.
    /// </summary>
    private bool IsCardAlreadyInstantiated(CardID cardID)
    {
        foreach (RectTransform rect in TestingHand.Instance.cards)
        {
            cardInfo info = rect.GetComponent<cardInfo>();

            if (info != null && info.cardID != null && info.cardID.idNumber == cardID.idNumber)
                return true;

            if (rect.name == $"Placeholder_{cardID.idNumber}")
                return true;
        }

        return false;
    }

    /// <summary>
    /// Currency cards re-read their quantity on every successful lookup. A miss logs a warning and
    /// returns null, which callers check.
    /// </summary>
    public CardID GetCardById(int idNumber)
    {
        foreach (var card in cardIDs)
        {
            if (card != null && card.idNumber == idNumber)
            {
                if (card.IsCurrency)
                    card.RefreshCoinQuantity();
                return card;
            }
        }

        Debug.LogWarning($"Card with ID {idNumber} not found.");
        return null;
    }

    /// <summary>
    /// Returns -1 when no card has the id.
    /// </summary>
    public int GetDurabilityByIdNumber(int targetIdNumber)
    {
        foreach (var card in cardIDs)
        {
            if (card.idNumber == targetIdNumber)
            {
                return card.durability;
            }
        }

        Debug.LogWarning($"Card with ID {targetIdNumber} not found.");
        return -1;
    }

    /// <summary>
    /// Default-hand cards are never removed. A card already at zero quantity goes through the
    /// depletion queue instead, which handles animation and removal. Otherwise the first hand view
    /// with a matching id is removed, with the poof effect.
    /// </summary>
    public void RemoveCardByID(int idToRemove)
    {
        CardID removedCard = GetCardById(idToRemove);
        if (removedCard != null && removedCard.IsDefaultHand) return;

        if (removedCard != null && removedCard.quantity <= 0)
        {
            QueueDepletedCard(removedCard);
            return;
        }

        for (int i = 0; i < TestingHand.Instance.cards.Count; i++)
        {
            RectTransform cardRect = TestingHand.Instance.cards[i];
            // Searches children, including inactive ones, because the cardInfo may sit below the
            // rect.
            cardInfo info = cardRect.GetComponentInChildren<cardInfo>(true);

            if (info != null && info.cardID.idNumber == idToRemove)
            {
                SpawnPoofFX();

                TestingHand.Instance.RemoveCardByCardID(removedCard);
                CardHandsLogicScript.UpdateChildObjectsArray();

                return;
            }
        }

        Debug.LogWarning($"No card found with ID {idToRemove}");
    }

    void OnDestroy()
    {
        // Clears the singleton only if this object owns it, so destroying a duplicate leaves the
        // real instance in place.
        if (Instance == this)
            Instance = null;
    }

    void OnEnable()
    {
        // Claims the singleton only when it is empty.
        if (Instance == null)
            Instance = this;
    }

    // Duplicates are not destroyed, just disabled
    void Awake()
    {
        // The CardManager referenced by systemManager takes priority. If that one is active and is
        // not this, or another instance already owns the singleton, this copy disables its hand
        // logic object (or its own object) and skips all setup.
        systemManager systems = FindAnyObjectByType<systemManager>(FindObjectsInactive.Include);
        CardManager authority = systems != null ? systems.CardManagerScript : null;
        if (authority != null
            && authority.gameObject.activeInHierarchy
            && authority != this
            || Instance != null && Instance != this)
        {
            (CardHandsLogicScript != null ? CardHandsLogicScript.gameObject : gameObject).SetActive(false);
            return;
        }
        Instance = this;
        // Editor cards from the earning settings are appended to the catalogue. Distinct removes
        // any reference that appears in both lists.
        cardIDs = (cardIDs ?? Array.Empty<CardID>())
            .Concat(CardenEarningContent.Settings?.editorCards ?? Array.Empty<CardID>())
            .Distinct()
            .ToArray();

        // Runtime fields are reset before InventoryProgress receives the catalogue, so whatever
        // Initialize applies is laid over the reset values.
        ResetAllCardRuntimeData();

        InventoryProgress progress = GetComponent<InventoryProgress>();
        // The component is added if it is missing, so Initialize always has a target.
        if (progress == null) progress = gameObject.AddComponent<InventoryProgress>();
        progress.Initialize(cardIDs);
    }


    public void OpenHomeEditorHand()
    {
        // This check and the one in OpenMasterInventoryHand test opposite conditions, so the two
        // methods hand off to each other at most once.
        if (!IsEditorInventory)
        {
            OpenMasterInventoryHand();
            return;
        }
        ActionMapManager.Instance.UtilityHandMapActive();
        spawnHand = 14;
        LoadNewCardGroup();
        TestingHand.Instance.SetHandState(TestingHand.HandState.InventoryOpen);
    }
    /// <summary>
    /// Each Open method follows the same order: switch to the utility input map, set the group,
    /// load it, and then mark the hand as open.
    /// </summary>
    public void OpenHQTerminalHand()
    {
        ActionMapManager.Instance.UtilityHandMapActive();
        spawnHand = 16;
        LoadNewCardGroup();
        TestingHand.Instance.SetHandState(TestingHand.HandState.InventoryOpen);
    }
    /// <summary>
    /// Loads the same group 16 as the HQ terminal.
    /// </summary>
    public void OpenDockTerminalHand()
    {
        ActionMapManager.Instance.UtilityHandMapActive();
        spawnHand = 16;
        LoadNewCardGroup();
        TestingHand.Instance.SetHandState(TestingHand.HandState.InventoryOpen);
    }
    public void OpenLetterTableHand()
    {
        ActionMapManager.Instance.UtilityHandMapActive();
        spawnHand = 17;
        LoadNewCardGroup();
        TestingHand.Instance.SetHandState(TestingHand.HandState.InventoryOpen);
    }
    public void OpenBBQHand()
    {
        ActionMapManager.Instance.UtilityHandMapActive();
        spawnHand = 9;
        LoadNewCardGroup();
        TestingHand.Instance.SetHandState(TestingHand.HandState.InventoryOpen);
    }
    public void openFinalRowPlotHand()
    {
        ActionMapManager.Instance.UtilityHandMapActive();
        spawnHand = 12;
        LoadNewCardGroup();
        TestingHand.Instance.SetHandState(TestingHand.HandState.InventoryOpen);
    }
    public void openSalesPlotHand()
    {
        ActionMapManager.Instance.UtilityHandMapActive();
        spawnHand = 7;
        LoadNewCardGroup();
        TestingHand.Instance.SetHandState(TestingHand.HandState.InventoryOpen);
    }
    public void openDirtRowPlotHand()
    {
        ActionMapManager.Instance.UtilityHandMapActive();
        spawnHand = 11;
        LoadNewCardGroup();
        TestingHand.Instance.SetHandState(TestingHand.HandState.InventoryOpen);
    }
    public void AddQuantityToCard(int idNumber, int amount = 1)
    {
        // Non-positive amounts are dropped. An unknown id yields null, which the CardID overload
        // ignores.
        if (amount <= 0) return;

        AddQuantityToCard(GetCardById(idNumber), amount);
    }

    public void AddQuantityToCard(CardID card, int amount = 1)
    {
        if (card == null || amount <= 0) return;

        // Currency is added to the coin wallet through coinFXScript. The card then re-reads its
        // quantity from the wallet.
        if (card.IsCurrency)
        {
            coinFXScript.AwardCoins(amount);
            card.RefreshCoinQuantity();
            return;
        }

        // An overflowing add is skipped entirely, not clamped. With quantity int.MaxValue-2 and
        // amount 5, the quantity exceeds int.MaxValue-5, so nothing changes.
        if (card.quantity > int.MaxValue - amount) return;

        card.AddAcquiredQuantity(amount);
    }

    /// <summary>
    /// Same as TryDeductQuantityFromCard, with the success result discarded.
    /// </summary>
    public void DeductQuantityFromCard(CardID card, int amount = 1)
    {
        TryDeductQuantityFromCard(card, amount);
    }

    public bool TryDeductQuantityFromCard(CardID card, int amount = 1)
    {
        // Currency goes straight to TrySpendCoins, before the amount and quantity checks below.
        if (card != null && card.IsCurrency)
            return coinFXScript.TrySpendCoins(amount, null);

        // Nothing is deducted partially. With quantity 2 and amount 3 the call returns false and
        // the quantity stays 2.
        if (card == null || card.IsDefaultHand || amount <= 0 || card.quantity < amount)
            return false;

        card.ConsumeQuantity(amount);
        return true;
    }

    private void ClearHand()
    {
        if (TestingHand.Instance == null)
        {
            return;
        }

        // The selection is cleared because the selected view is about to be destroyed.
        if (TestingHand.Instance.cards.Contains(TestingHand.Instance.selectedCard))
        {
            TestingHand.Instance.selectedCard = null;
        }

        foreach (var card in TestingHand.Instance.cards)
        {
            if (card != null)
            {
                // Kill any DOTween animations on this card and all its children
                foreach (Transform t in card.GetComponentsInChildren<Transform>(true))
                {
                    // Tweens are killed on every descendant transform so that no tween keeps
                    // running on a destroyed object.
                    DOTween.Kill(t);
                }

                Destroy(card.gameObject);
            }
        }

        TestingHand.Instance.cards.Clear(); // Clear after destroying
    }


    /// <summary>
    /// Views are added in the order of the id list. Unknown ids and cards that fail IsCardAvailable
    /// are skipped.
    /// </summary>
    public void RebuildHandFromIDs(int[] cardIdNumbers)
    {
        ClearHand();

        foreach (int id in cardIdNumbers)
        {
            CardID cardData = GetCardById(id);
            if (cardData == null)
            {
                Debug.LogWarning($"CardID {id} not found.");
                continue;
            }

            if (!IsCardAvailable(cardData))
                continue;

            // ✅ Let TestingHand place card directly into `cards` list
            GameObject card = TestingHand.Instance.AddCardPrefab(cardData.cardPrefab);
            // The Card_ prefix plus idNumber names the view after its card.
            card.name = $"Card_{cardData.idNumber}";
            // Editor availability is attached only while the editor inventory is open.
            if (IsEditorInventory)
                EditorCardAvailability.Attach(card, cardData);

        }

        // Purchased pack cards are synced only in the normal inventory.
        if (IsNormalInventory)
            PurchasedPackHandCard.Sync(TestingHand.Instance);

        // Layout and durability displays are refreshed once, after all views exist.
        CardHandsLogicScript.UpdateChildObjectsArray();
        CardUpgradeLogicScript.durabilityRefresh();



    }



    private void SpawnPoofFX()
    {
        if (poofFXPrefab == null)
        {
            Debug.Log("PoofFX prefab missing");
            return;
        }

        if (Camera.main == null)
        {
            Debug.Log("Main camera missing");
            return;
        }

        // The effect spawns 1.2 units in front of the main camera and is destroyed after two
        // seconds.
        Vector3 spawnPos = Camera.main.transform.position + Camera.main.transform.forward * 1.2f;

        GameObject poof = Instantiate(poofFXPrefab, spawnPos, Quaternion.identity);
        Destroy(poof, 2f);
    }


    public void CloseCurrentHand()
    {
        // Without a TestingHand, spawnHand is left unchanged.
        if (TestingHand.Instance == null)
        {
            return;
        }

        spawnHand = 0;


        ClearHand();
    }



    public static bool IsAvailableEditorCard(CardID card)
    {
        // Every condition must hold. The zone rule applies only while the editor is open, and the
        // durability rule only to cards that use durability.
        return BoatShopCatalog.IsDemoCard(card)
            && !card.isLocked
            && card.quantity > 0
            && card.cardPrefab != null
            && card.editorPrefab != null
            && card.cardTypes != null
            && card.cardTypes.Contains(CardID.CardType.Editor)
            && (HomeEditorManager.Instance == null
                || !HomeEditorManager.Instance.isEditorOpen
                || HomeEditorManager.Instance.IsCardAllowedInCurrentZone(card))
            && (!card.UsesDurability || card.CanUseDurability);
    }

    // Full-house browse intentionally ignores quantity, and zone, durability, and lock rules.
    public static bool IsBrowsableEditorCard(CardID card)
    {
        // Used instead of IsAvailableEditorCard whenever the editor's browse-all or show-all
        // option is on.
        return BoatShopCatalog.IsDemoCard(card)
            && IsEditorCard(card)
            && card.cardPrefab != null
            && card.editorPrefab != null;
    }

        /// <summary>
        /// The first branch that applies decides the result. Storage-sorted editor cards need
        /// editor availability. Editor inventory uses the browse or availability rules. Farm plot
        /// choices appear only in groups 7 and 10. Menu and default-hand cards ignore quantity. All
        /// other cards need to be unlocked, have positive quantity, have usable durability and have
        /// a prefab.
        /// </summary>
        private bool IsCardAvailable(CardID card)
    {
        if (!CanShowInHand(card, IsEditorInventory || IsStorageSorting))
            return false;

        if (IsStorageSorting && !CardStorageBox.CanStoreCard(card))
            return false;

        if (IsStorageSorting && IsEditorCard(card))
            return IsAvailableEditorCard(card);

        if (card != null && card.idNumber == 24 && IsNormalInventory)
            return false;

        // HomeEditorManager.Instance is non-null here because IsEditorInventory was true.
        if (IsEditorInventory)
            return HomeEditorManager.Instance.ShowAllEditorCards ? IsBrowsableEditorCard(card) : IsAvailableEditorCard(card);

        // Farm plot choices have no quantity/durability.
        if (card != null && card.IsFarmPlotChoice)
            return (spawnHand == 7 || spawnHand == 10)
                && !card.isLocked
                && card.cardPrefab != null;

        if (card != null && card.cardTypes != null
            && card.cardTypes.Contains(CardID.CardType.menu))
            return !card.isLocked && card.cardPrefab != null;

        if (card != null && card.IsDefaultHand)
            return IsDefaultHandUnlocked(card)
                && card.cardPrefab != null;

        if (card == null) return false;
        if (card.isLocked) return false;
        if (card.quantity <= 0) return false;
        if (card.UsesDurability && !card.CanUseDurability) return false;
        if (card.cardPrefab == null) return false;

        return true;
    }




    /// <summary>
    /// Outside the editor, the whole catalogue is walked in order with the filter and availability
    /// rules applied. Editor mode hands off to the editor builders instead.
    /// </summary>
    public void RebuildHandWithAllAvailableCards()
    {
        if (IsEditorInventory)
        {
            // Group 15 keeps the placed-objects hand. Any other group is forced to 14 and built
            // from the editor ids.
            if (spawnHand == 15) // Placed-object inventory handles its own hydration
                RebuildPlacedHand(Array.Empty<int>());
            else
            {
                spawnHand = 14;
                RebuildHandFromIDs(EditorInventoryIDs(cardIDs));
            }
            return;
        }

        ClearHand();

        foreach (var card in cardIDs)
        {
            if (card == null || card.idNumber == 24) continue;
            // Default-hand cards bypass the filter, so they stay in the hand whatever type is
            // selected.
            if (currentFilter.HasValue && !card.IsDefaultHand && !MatchesDeveloperCardFilter(card, currentFilter.Value)) continue;

            if (IsCardAvailable(card))
                TestingHand.Instance.AddCardPrefab(card.cardPrefab).name = $"Card_{card.idNumber}";
        }
        // Outside the editor this rebuild always runs the purchased pack sync.
        PurchasedPackHandCard.Sync(TestingHand.Instance);

        CardHandsLogicScript.UpdateChildObjectsArray();
        CardUpgradeLogicScript.durabilityRefresh();
    }

    /// <summary>
    /// Only stores the filter. It takes effect on the next master inventory rebuild.
    /// </summary>
    public void SetFilter(CardID.CardType? filter)
    {
        currentFilter = filter;
    }

    /// <summary>
    /// Unlocks and repairs every card. Non-currency quantity is clamped to 0 through 64, so 100
    /// becomes 64 and -3 becomes 0. The filter is then cleared and the master inventory opened.
    /// </summary>
    public void ShowAllCards(int quantity = 5)
    {
        foreach (var card in cardIDs)
        {
            if (card == null) continue;

            card.isLocked = false;
            if (!card.IsCurrency)
                card.quantity = Mathf.Clamp(quantity, 0, 64);
            card.durability = card.MaximumDurability;
            card.isBroken = false;
        }

        currentFilter = null;
        OpenMasterInventoryHand();

    }

    /// <summary>
    /// Changes only cards that match the type, then sets that type as the filter, so the hand shows
    /// them plus the default-hand cards.
    /// </summary>
    public void ShowCardsByType(CardID.CardType type, int quantity = 5)
    {
        foreach (var card in cardIDs)
        {
            if (card == null || !MatchesDeveloperCardFilter(card, type)) continue;

            card.isLocked = false;
            if (!card.IsCurrency)
                card.quantity = Mathf.Clamp(quantity, 0, 64);
            card.durability = card.MaximumDurability;
            card.isBroken = false;
        }

        currentFilter = type;
        OpenMasterInventoryHand();


    }

    /// <summary>
    /// The Demo filter also matches card 32 regardless of its type list.
    /// </summary>
    public static bool MatchesDeveloperCardFilter(CardID card, CardID.CardType type)
    {
        return card != null
            && ((type == CardID.CardType.Demo && card.idNumber == 32)
                || (card.cardTypes != null && card.cardTypes.Contains(type)));
    }



    /// <summary>
    /// Affects only Demo-typed cards. The sum is computed as a long and capped, so quantity
    /// int.MaxValue-1 plus 5 becomes int.MaxValue. A non-positive amount leaves quantity alone but
    /// still unlocks the card and restores its durability.
    /// </summary>
    public void AddAllCardsPlus(int amount)
    {
        foreach (var card in cardIDs)
        {
            if (card == null) continue;

            if (card.cardTypes == null || !card.cardTypes.Contains(CardID.CardType.Demo)) continue;

            card.isLocked = false;

            if (amount > 0)
                card.SetQuantity((int)Math.Min(int.MaxValue, (long)card.quantity + amount));

            card.durability = card.MaximumDurability;
        }

        currentFilter = CardID.CardType.Demo;
        OpenMasterInventoryHand();


    }

    public void OpenMasterInventoryHand()
    {
        if (IsEditorInventory)
        {
            OpenHomeEditorHand();
            return;
        }
        // Loads the master group directly, since group 30 passes through ResolveInventoryGroup
        // unchanged outside the editor.
        ActionMapManager.Instance.UtilityHandMapActive();
        spawnHand = HAND_ALL_AVAILABLE;
        LoadNewCardGroup();
        TestingHand.Instance.SetHandState(TestingHand.HandState.InventoryOpen);
    }




    // Keep the Coin card bound to the real, persisted wallet.
    public void RefreshCoinCard()
    {
        if (cardIDs == null) return;
        foreach (var card in cardIDs)
            if (card != null && card.IsCurrency) card.RefreshCoinQuantity();
    }

    // Card action quantities and depletion are play-session state, not disk state.
    private void ResetAllCardRuntimeData()
    {
        // Currency cards stay unlocked and re-read the wallet. Every other card is emptied,
        // repaired, set back to stage 0 and marked not acquired, and stays locked unless
        // StartsDiscovered says otherwise.
        if (cardIDs == null) return;

        foreach (var card in cardIDs)
        {
            if (card == null) continue;

            if (card.IsCurrency)
            {
                card.isLocked = false;
                card.RefreshCoinQuantity();
                continue;
            }

            card.quantity = 0;
            card.durability = card.MaximumDurability;
            card.isBroken = false;
            card.currentStage = 0;
            card.isLocked = !StartsDiscovered(card);
            card.hasBeenAcquired = false;
        }
    }


    public void GiveStarterPack()
    {
        // Each pack card is unlocked and given one copy through AddQuantityToCard, so currency
        // cards credit the wallet instead.
        foreach (var card in AllCardsPack)
        {
            if (card == null) continue;

            card.isLocked = false;
            AddQuantityToCard(card, 1);
            Debug.Log("[CardManager] " + card.cardName + " quantity = " + card.quantity);

        }

        Debug.Log("Starter pack granted.");
    }
    [Header("all cards Pack Cards")]
    public List<CardID> AllCardsPack = new List<CardID>();

    void Start()
    {
        // GetCardById returns null if card 97 is missing from the catalogue.
        MailProgress.RestoreInventory(GetCardById(97));
        // Card 31 is unlocked with one copy at every start, after Awake has restored the saved
        // inventory, unless the save already holds it.
        CardID hand = GetCardById(31);
        if (hand != null && hand.quantity < 1) Instance.UnlockCard(31, 1);
        if (acquiredStarterPack == false)
        {
            acquiredStarterPack = true;
        }
    }

    public void AddPlacedCount(int idNumber, int amount = 1)
    {
        CardID card = GetCardById(idNumber);
        // Unknown ids are ignored.
        if (card != null) card.placedCount += amount;
    }

    public void RemovePlacedCount(int idNumber, int amount = 1)
    {
        CardID card = GetCardById(idNumber);
        if (card != null) card.placedCount -= amount;
    }

    /// <summary>
    /// RebuildPlacedHand reads this list and skips null entries.
    /// </summary>
    public List<GameObject> placedObjects = new List<GameObject>();

    public void OpenPlacedObjectsHand()
    {
        ActionMapManager.Instance.UtilityHandMapActive();
        spawnHand = 15;
        LoadNewCardGroup();
        TestingHand.Instance.SetHandState(TestingHand.HandState.InventoryOpen);
    }

    /// <summary>
    /// Creates one hand card per placed object, linked back to that object through PlacedCardLink.
    /// In the editor, objects outside the current zone or category, objects that are not selectable
    /// floor items, and authored floor furniture are skipped.
    /// </summary>
    public void RebuildPlacedHand(int[] cardIdNumbers)
    {
        ClearHand();

        foreach (GameObject obj in placedObjects)
        {
            if (obj == null) continue;

            PlacedObject placed = obj.GetComponent<PlacedObject>();
            if (placed == null || placed.cardID == null) continue;
            if (!CanShowInHand(placed.cardID, IsEditorInventory)) continue;
            if (IsEditorInventory && (!HomeEditorManager.Instance.IsCardAllowedInCurrentZone(placed.cardID)
                || !HomeEditorManager.Instance.MatchesInventoryCategory(placed.cardID)
                || !HomeEditorManager.Instance.CanSelectFloorItem(obj)
                || HomeEditorManager.Instance.IsAuthoredFloorFurniture(obj)))
                continue;

            GameObject card = TestingHand.Instance.AddCardPrefab(placed.cardID.cardPrefab);

            PlacedCardLink link = card.GetComponent<PlacedCardLink>();
            // An existing link on the prefab is reused rather than duplicated.
            if (link == null) link = card.AddComponent<PlacedCardLink>();

            link.linkedObject = obj;
            card.name = "Placed_" + placed.cardID.idNumber;
        }

        CardHandsLogicScript.UpdateChildObjectsArray();
    }

    /// <summary>
    /// Adds one linked card for a single placed object without rebuilding the hand.
    /// </summary>
    public void AddPlacedCard(int idNumber, GameObject placedObject)
    {
        CardID card = GetCardById(idNumber);
        if (!CanShowInHand(card, IsEditorInventory)) return;
        GameObject handCard = TestingHand.Instance.AddCardPrefab(card.cardPrefab);

        PlacedCardLink link = handCard.GetComponent<PlacedCardLink>();
        if (link == null) link = handCard.AddComponent<PlacedCardLink>();

        link.linkedObject = placedObject;
        handCard.name = "Placed_" + card.idNumber;

        CardHandsLogicScript.UpdateChildObjectsArray();
    }

    public void UnlockCard(int id, int amount = 1)
    {
        if (amount <= 0) return;

        CardID card = GetCardById(id);
        if (card == null) return;
        card.isLocked = false;
        // Durability is reset only when the card is empty, so a card that still has copies keeps
        // its current wear.
        if (card.quantity <= 0 && card.UsesDurability)
        {
            card.durability = card.MaximumDurability;
            card.isBroken = false;
        }

        AddQuantityToCard(card, amount);
    }

    public int maxSpacing = 50;
    public int minSpacing = 10;
    public float fanRadius = 5f;
    public float duration = 1f;
    public float rotationAngle = 15f;
    public Ease easeType = Ease.OutQuad;
    private List<RectTransform> childRects = new List<RectTransform>();

}
