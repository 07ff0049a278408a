/*
 * Defines one card as a ScriptableObject asset: its type tags, image layouts, home-editor
 * placement rules, tool and crop data, guidebook text, durability and stack quantity. Every
 * quantity write passes through ApplyQuantity, which clamps, unlocks the card, sends coin amounts
 * to the coin balance and raises OnQuantityChanged. Durability is tracked only for the tool types
 * listed in UsesDurability: SpendDurability drains it, and RetireBrokenCopy removes a broken copy
 * and refills durability for the next one. For Editor cards, the placement enums are copied into
 * canPlaceIndoors and isStackable whenever the asset is validated or ConfigureEditorPlacement
 * runs.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using static ToolSystem;

[CreateAssetMenu(fileName = "NewCardID", menuName = "Card/ID/New Card")]
public class CardID : ScriptableObject
{
    public const int PepperCardId = 138;
    public const int CoconutCardId = 153;
    // ####################################################################
    // Types of Card
    // ####################################################################
    public enum CardType
    {
        Tool,
        Mineral,
        Ingredient,
        Editor,
        Demo,
        FullGame,
        nonStackingCard,
        menu,
        food,
        placePlot,
        work,
    }

    [Header("Card Type")]
    public List<CardType> cardTypes;

    [Serializable]
    public struct ChildImageLayout
    {
        public Vector2 anchoredPos;
        public Vector2 WidthHeight;
        public Vector2 Scale;
        public Vector2 Rotation;
        public float ZRotation;
        public Color imageColor;
    }
    [Header("Vault Layout")]
    public ChildImageLayout vaultLayout;
    [Header("Child Image Layout")]
    public ChildImageLayout childImageLayout;

    public enum EditorEnvironment
    {
        Unassigned,
        IndoorOnly,
        OutdoorOnly,
        Any
    }

    public enum EditorGroup
    {
        Unassigned,
        Furniture,
        Storage,
        WallShelves,
        WallArt,
        DeskDecorations,
        Nature,
        Utilities,
        Rugs,
        WindowPlanters,
        ExteriorWallItems
    }

    public enum EditorStacking
    {
        Unassigned,
        Stackable,
        SeparateCards
    }

    public enum ItemSupport
    {
        Unassigned,
        CannotSupportItems,
        CanSupportItems
    }

    public enum FurnitureSurfaceRule
    {
        None,
        CenterTableDecoration,
        Pencil
    }

    /// <summary>
    /// Values are bit flags, so a card can allow several surfaces at once; for example Wall | Shelf
    /// is 2 + 8 = 10.
    /// </summary>
    [Flags]
    public enum EditorSurface
    {
        None = 0,
        FloorOrGround = 1 << 0,
        Wall = 1 << 1,
        Desk = 1 << 2,
        Shelf = 1 << 3,
        Tabletop = 1 << 4,
    }

    [Header("Editor Placement")]
    [Tooltip("Required for every Editor card. Choose its inventory group before authoring a build.")]
    public EditorGroup editorGroup = EditorGroup.Unassigned;
    [Tooltip("Whether other items may be placed on this furniture. Supporting items also need an authored shelf/tabletop surface.")]
    public ItemSupport itemSupport = ItemSupport.Unassigned;
    public EditorEnvironment editorEnvironment = EditorEnvironment.Unassigned;
    public EditorSurface editorSurfaces = EditorSurface.None;
    public EditorStacking editorStacking = EditorStacking.Unassigned;
    [Tooltip("Reserves one card-box slot on shelves and box-compatible tables.")]
    public bool usesSingleCardBoxSlot;
    [Tooltip("Model-axis correction applied after the placement surface's yaw. Leave zero for root-up authored props.")]
    public Vector3 editorPlacementEuler;
    public GameObject editorPrefab;
    [Tooltip("May be placed in indoor editor areas as well as outdoor areas.")]
    public bool canPlaceIndoors;
    [Tooltip("Decorative editor cards only. Pencil is the only new decoration allowed on shelves.")]
    public FurnitureSurfaceRule furnitureSurfaceRule = FurnitureSurfaceRule.None;

    public ToolType toolType;
    [Header("Crop Cards ONLY")]
    public CropType cropType;
    public GameObject cropPrefab;

    [Header("Card Basics")]
    public string cardName;
    public int idNumber;

    [Header("Guidebook Reference")]
    [TextArea(2, 6)]
    public string guideDescription;
    [TextArea(2, 6)]
    public string guideAcquisition;

    public GameObject cardPrefab;

    [Header("Card Details")]
    public bool isLocked;
    /// <summary>
    /// Not serialized, so Unity does not save this in the asset and it starts false on each load.
    /// </summary>
    [NonSerialized]
    public bool hasBeenAcquired;
    /// <summary>
    /// A card counts as discovered if any one of three sources says so: it starts discovered, it
    /// was acquired this session, or its recipe was received.
    /// </summary>
    public bool IsDiscovered =>
        CardManager.StartsDiscovered(this) || hasBeenAcquired || CecilPhaseTwo.RecipeReceived(idNumber);
    public int durability;
    public int currentStage;
    public bool isBroken;
    public bool inuse;
    /// <summary>
    /// The Min attribute only limits values entered in the inspector, so MaximumDurability clamps
    /// again at runtime.
    /// </summary>
    [Min(1)] public int maximumDurability = 100;
    [Header("Editor Placement Data")]
    public int placedCount;

    [Header("Field Book Preference")]
    public bool isBreakable;
    public bool isStackable;
    public bool isCraftable;
    public bool isUpgradable;
    [Header("Recipe")]
    public RecipeScriptable recipe; // Recipe object that defines how to craft this item
    // ####################################################################
    // Sprites for States of the Card
    // ####################################################################

    [Header("Card Sprites")]
    public Sprite cardNormal;
    public Sprite cardBroken;
    public Sprite cardMulti;

    public const int CoinCardId = 132;
    public int quantity;
    public const int StackLimit = 64;
    /// <summary>
    /// ConsumeQuantity refuses this card, so its count is never spent.
    /// </summary>
    public bool IsDefaultHand => idNumber == 31 && toolType == ToolType.Hand;
    /// <summary>
    /// Covers ids 70, 71 and 72 inclusive.
    /// </summary>
    public bool IsFarmPlotChoice => idNumber is >= 70 and <= 72;
    /// <summary>
    /// Coins always show the badge. Other cards need a positive count and must be stackable or hold
    /// more than one, e.g. a non-stackable card shows the badge at 2 but not at 1. A null type list
    /// counts as not tagged nonStackingCard.
    /// </summary>
    public bool ShowsQuantityBadge => IsCurrency ||
        (!IsDefaultHand && quantity > 0 && (isStackable || quantity > 1) &&
        (cardTypes == null || !cardTypes.Contains(CardType.nonStackingCard)));
    public bool CanSupportItems => itemSupport == ItemSupport.CanSupportItems;

    /// <summary>
    /// True only when none of the five placement settings is left at Unassigned or None.
    /// </summary>
    public bool HasEditorPlacementRules =>
        editorGroup != EditorGroup.Unassigned &&
        editorEnvironment != EditorEnvironment.Unassigned &&
        editorSurfaces != EditorSurface.None &&
        editorStacking != EditorStacking.Unassigned &&
        itemSupport != ItemSupport.Unassigned;
    /// <summary>
    /// True if any bit overlaps, so a combined mask passes when at least one of its surfaces is
    /// allowed.
    /// </summary>
    public bool SupportsEditorSurface(EditorSurface surface) =>
        (editorSurfaces & surface) != 0;
    /// <summary>
    /// Any allows both places. Unassigned matches neither branch, so it allows nothing.
    /// </summary>
    public bool AllowsEditorEnvironment(bool indoors) =>
        editorEnvironment == EditorEnvironment.Any ||
        editorEnvironment == (indoors
            ? EditorEnvironment.IndoorOnly : EditorEnvironment.OutdoorOnly);
    public void ConfigureEditorPlacement(
        EditorEnvironment environment, EditorSurface surfaces, EditorStacking stacking)
    {
        editorEnvironment = environment;
        editorSurfaces = surfaces;
        editorStacking = stacking;
        // Keeps the derived booleans in step with the values just set.
        SyncEditorPlacementFlags();
    }

    private void OnValidate() { SyncEditorPlacementFlags(); }

    private void SyncEditorPlacementFlags()
    {
        // Only cards tagged Editor are synced. A setting left at Unassigned leaves its boolean as
        // it was.
        if (cardTypes == null || !cardTypes.Contains(CardType.Editor)) return;
        if (editorEnvironment != EditorEnvironment.Unassigned)
            canPlaceIndoors = AllowsEditorEnvironment(true);
        if (editorStacking != EditorStacking.Unassigned)
            isStackable = editorStacking == EditorStacking.Stackable;
    }
    public event Action OnQuantityChanged;

    public bool UsesDurability => toolType is ToolType.Axe or ToolType.PickAxe or ToolType.Shovel or ToolType.FishingRod or ToolType.Net or ToolType.Hammer or ToolType.SlingShot;
    /// <summary>
    /// Tools without durability always count as usable.
    /// </summary>
    public bool CanUseDurability => !UsesDurability || (!isBroken && durability > 0);

    public void SpendDurability(int amount = 1)
    {
        if (!UsesDurability || amount <= 0) return;
        // Clamping first keeps an out-of-range stored value from skewing the subtraction. The use
        // is acknowledged only if the tool still worked before this spend.
        NormalizeDurability();
        if (CanUseDurability) PurchasedCardSheen.AcknowledgeUse(this);
        // Durability floors at 0, e.g. 3 minus 5 gives 0, which also marks the tool broken.
        durability = Mathf.Max(0, durability - amount);
        isBroken = durability == 0;
    }

    // True when a broken copy was retired and copies remain in the stack.
    public bool RetireBrokenCopy()
    {
        // Acts only on a broken durability tool that has at least one copy.
        if (!UsesDurability || CanUseDurability || quantity <= 0) return false;
        if (Application.isPlaying) CecilFirstToolBreak.Record(this);
        // Quantity 3 leaves 2 copies with full durability, not broken, and returns true. Quantity
        // 1 leaves 0 copies with durability 0 and isBroken set, and returns false.
        int remaining = quantity - 1;
        durability = remaining > 0 ? MaximumDurability : 0;
        isBroken = remaining == 0;
        SetQuantity(remaining);
        return remaining > 0;
    }

    /// <summary>
    /// Floors at 1 so a zero or negative asset value still gives a usable ceiling.
    /// </summary>
    public int MaximumDurability => Mathf.Max(1, maximumDurability);

    public void NormalizeDurability() => durability = Mathf.Clamp(durability, 0, MaximumDurability);

    public bool IsCurrency => idNumber == CoinCardId;
    /// <summary>
    /// Coins are unbounded; every other card stacks to 64.
    /// </summary>
    public int MaximumQuantity => IsCurrency ? int.MaxValue : StackLimit;
    // Copies reserved by the home editor don't count as room.
    private int AvailableQuantityLimit =>
        MaximumQuantity - (HomeEditorManager.Instance != null ? HomeEditorManager.Instance.ReservedQuantity(this) : 0);
    /// <summary>
    /// Example: maximum 64, 4 reserved and quantity 50 give 60 − 50 = 10. A negative quantity is
    /// treated as 0.
    /// </summary>
    public int QuantityRoom => Mathf.Max(0, AvailableQuantityLimit - Mathf.Max(0, quantity));
    /// <summary>
    /// The whole amount must fit; partial adds are refused.
    /// </summary>
    public bool CanAcceptQuantity(int amount) => amount > 0 && amount <= QuantityRoom;

    public void RefreshCoinQuantity()
    {
        if (!IsCurrency) return;
        // The coin script's balance is the source of truth. The event fires only when the mirrored
        // value actually changes.
        int balance = coinFXScript.Balance;
        if (quantity == balance) return;
        quantity = balance;
        OnQuantityChanged?.Invoke();
    }

    public bool ConsumeQuantity(int amount = 1)
    {
        // Fails without side effects when the amount is not positive, there are too few copies, or
        // the card is the default hand.
        if (amount <= 0 || quantity < amount || IsDefaultHand) return false;
        PurchasedCardSheen.AcknowledgeUse(this);
        SetQuantity(quantity - amount);
        // Only in play mode, only for non-coin cards, and only once the count reaches zero.
        if (Application.isPlaying && quantity == 0 && !IsCurrency)
            CardManager.Instance?.QueueDepletedCard(this);
        return true;
    }

    public void AddAcquiredQuantity(int amount)
    {
        // Nothing is recorded or changed unless the full amount fits in QuantityRoom.
        if (!CanAcceptQuantity(amount)) return;
        CecilPhaseTwo.RecordAcquired(this);
        // Read before SetQuantity, because ApplyQuantity clears isLocked once the count is
        // positive.
        bool firstCopy = isLocked;
        // A tool restocked from empty starts with full, unbroken durability.
        if (quantity <= 0 && UsesDurability) { durability = MaximumDurability; isBroken = false; }
        hasBeenAcquired = true;
        SetQuantity(quantity + amount);
        CecilGardenQuest.RecordAcquired(this, amount);
        if (Application.isPlaying) RecipeDiscovery.Acquired(this, WorldEditorProgression.IsUnlocked);
        CardenCardDiscoveryRewards.TryAward(this, firstCopy);
    }

    public void SetQuantity(int newQuantity)
    {
        // Only increases past the limit are rejected. Decreases always apply, e.g. with limit 60 a
        // quantity of 62 may be set to 61.
        if (newQuantity > AvailableQuantityLimit && newQuantity > quantity) return;
        ApplyQuantity(newQuantity);
    }

    // Gives back one card reserved by the home editor.
    internal void RefundEditorReservation(int quantityBeforePreview)
    {
        // Using long avoids overflow when a coin quantity is already int.MaxValue. The cap allows
        // a refund back up to the count held before the preview, even above MaximumQuantity.
        long desired = (long)quantity + 1;
        if (desired > Math.Max(MaximumQuantity, quantityBeforePreview)) return;
        ApplyQuantity((int)Math.Min(int.MaxValue, desired));
    }

    private void ApplyQuantity(int newQuantity)
    {
        // Negative values become 0, and any positive count unlocks the card.
        newQuantity = Mathf.Max(0, newQuantity);
        if (newQuantity > 0) isLocked = false;
        // In play mode a coin write goes to the coin balance and is read back, so quantity mirrors
        // the balance. Outside play mode a coin card is set directly like any other card.
        if (IsCurrency && Application.isPlaying) { coinFXScript.SetBalance(newQuantity); RefreshCoinQuantity(); return; }
        quantity = newQuantity;
        Debug.Log($"Quantity updated to: {quantity}");
        OnQuantityChanged?.Invoke();
    }
}
