/*
 * Runs the card hand UI: it lays the inventory cards out on an arc every frame, slides the hand
 * open and closed with DOTween, and moves a separate held-card visual up and down while the hand
 * is closed. Hand state changes go through SetHandState, which sets IsTransitioning, starts an
 * open or close coroutine and keeps one later request that CompleteHandTransition replays.
 * PositionHand reads slot, depth and expanded-group data from CardHandGroups.Shared and writes
 * each card's position, rotation, alpha and labels; suppressLayout and closingHand turn off lifts
 * and labels while the hand slides. The selection methods keep selectedCard (the row
 * RectTransform) and currentSelectedCard (its CardID) in step and use ShowHeldCard and
 * HideHeldCard for scale and held-card motion. The static Instance is claimed in Awake or OnEnable
 * and released in OnDestroy.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using System.Linq;
using DG.Tweening;

/// <summary>
/// One component owns the row of card RectTransforms under handParent, the held-card holder, the
/// group return and rename widgets, and the placeholder card backs shown for an empty hand.
/// </summary>
public class TestingHand : MonoBehaviour
{
    /// <summary>
    /// Set by Awake, or by OnEnable when it is empty, and cleared in OnDestroy only by the object
    /// that holds it; static helpers such as CloseTerminalHandBeforeCinematic reach the hand
    /// through it.
    /// </summary>
    public static TestingHand Instance { get; private set; }

    public float slideInDuration = 0.35f;
    public float slideOutDuration = 0.35f;
    public float slightUpDuration = 0.15f;
    /// <summary>
    /// The curveAngle value that OpenHandRoutine animates to. PositionHand halves it and scales it
    /// down for small hands, so it is not the angle any single card takes.
    /// </summary>
    public float curveOpenAngle = 79.3f;
    public float curveDuration = 0.4f;
    private bool InventoryTagShow = true;
    public Vector2 slightUpOffset = new Vector2(0, 40);
    /// <summary>
    /// The closed hand sits this far below openPosition on y. Awake also uses it to derive
    /// heldClosedPosition when no holder is assigned.
    /// </summary>
    public float slideDownDistance = 600f;

    /// <summary>
    /// While visible the held card rests at heldCardStartPos plus this amount on y; while hidden it
    /// rests at heldCardStartPos itself.
    /// </summary>
    [SerializeField] private float heldCardMoveAmount = 120f;
    [SerializeField] private float heldCardMoveDuration = 0.35f;

    public float showcaseScale = 1.25f;
    public float showcaseDuration = 0.25f;

    [Header("Selection Animation")]
    public float selectedLift = 60f;
    /// <summary>
    /// Target scale for a selected or held card. PlaySelectionPop overshoots to 1.08 times this
    /// before settling.
    /// </summary>
    public float selectedScale = 1.15f;
    public float selectedFrontOffset = -40f;
    public float selectedTweenDuration = 0.2f;

    [Header("Selected Card Breathing")]
    public float breathingScaleAmount = 0.03f;
    public float breathingDuration = 1.2f;

    /// <summary>
    /// Row order gives the indices used by SelectIndex and by the slot and depth arrays that Layout
    /// returns. Entries can be null after a card is destroyed, so every loop here skips null
    /// entries.
    /// </summary>
    public List<RectTransform> cards = new List<RectTransform>();
    /// <summary>
    /// PositionHand uses from 0.6 times to the full radius as the number of positions grows.
    /// liftAmount sets how far the row dips at its centre.
    /// </summary>
    public float radius = 250f;
    public float liftAmount = 40f;
    public float angleMultiplier = 1f;

    [Header("Hand Parent Movement")]
    public RectTransform handParent;
    public RectTransform handParentAnim;

    /// <summary>
    /// Anchored position of handParent when the hand is open. The closed position is always derived
    /// as openPosition minus slideDownDistance on y.
    /// </summary>
    public Vector2 openPosition;
    public Vector2 startClosedPosition;

    [Header("Held Card Movement")]
    [SerializeField] private RectTransform heldCardParent;
    /// <summary>
    /// The holder sits here while the hand is closed and the held card is in view. Opening the hand
    /// moves it to heldClosedPosition, and closing moves it back.
    /// </summary>
    [SerializeField] private Vector2 heldOpenPosition;
    [SerializeField] private Vector2 heldClosedPosition;
    [Header("Held Card Movement")]
    [SerializeField] private RectTransform heldCardRect;
    [SerializeField] private Transform handWorldAnchor;
    /// <summary>
    /// Captured once in Awake from heldCardRect. Every held-card tween targets this point, with or
    /// without the upward offset.
    /// </summary>
    private Vector2 heldCardStartPos;

    [Header("Showcase Display")]
    public Transform showcasePoint;
    public GameObject inventoryLabel;

    public Animator inventoryLabelAnimator;
    public Animator InventoryLabelAnim;
    [SerializeField] public CardID currentSelectedCard;
    public float curveAngle = 0f;
    private int lastIndex = -1;
    private bool movingRight = true;
    public List<GameObject> possiblePrefabs = new List<GameObject>();
    /// <summary>
    /// Holds the placeholder card backs. RefreshEmptyInventoryCards creates it on first need;
    /// AddCardPrefab and OnDisable deactivate it, and OnDestroy destroys it.
    /// </summary>
    private RectTransform emptyInventoryRoot;
    private readonly List<RectTransform> emptyInventoryCards = new List<RectTransform>();
    private TMP_Text inventoryHeading;
    /// <summary>
    /// The heading's original text and sizing, captured the first time the heading is found, so the
    /// heading can switch back after showing a group name.
    /// </summary>
    private string originalInventoryHeading;
    private bool headingAutoSize;
    private float headingFontSize;
    private float headingMinSize;
    private float headingMaxSize;
    /// <summary>
    /// Records which mode the heading sizing was last set for, so UpdateInventoryHeading changes
    /// sizing only when the mode flips.
    /// </summary>
    private bool headingShowsGroup;

    public RectTransform selectedCard;
    private RectTransform previousSelectedCard;
    private RectTransform rejectedFoodCard;
    /// <summary>
    /// Starts at negative infinity, so the first ShakeFullFoodCard call passes its 0.4 second
    /// throttle and PositionHand sees an infinite shake ratio and applies no shake.
    /// </summary>
    private float foodRejectionStarted = float.NegativeInfinity;
    private Canvas handLayoutCanvas;
    /// <summary>
    /// PositionHand resets any visible card whose x scale is approximately this value to scale one.
    /// </summary>
    private const float ReturnStackScale = 0.75f;
    private RectTransform groupReturnView;
    private RectTransform groupRenameView;
    private Outline[] groupExitOutlines;
    private TMP_InputField groupNameInput;
    /// <summary>
    /// Per-card lookup caches keyed by RectTransform. A null result is stored as well and is not
    /// looked up again, except in groupNameLabels, which searches again when its entry is null.
    /// </summary>
    private readonly Dictionary<RectTransform, TMP_Text> groupQuantities = new Dictionary<RectTransform, TMP_Text>();
    private readonly Dictionary<RectTransform, GameObject> groupQuantityBubbles = new Dictionary<RectTransform, GameObject>();
    private readonly Dictionary<RectTransform, TMP_Text> previewQuantities = new Dictionary<RectTransform, TMP_Text>();
    private readonly Dictionary<RectTransform, cardInfo> previewCardInfo = new Dictionary<RectTransform, cardInfo>();
    /// <summary>
    /// First measured size for each card. Later changes to a card's children do not update the
    /// stored size.
    /// </summary>
    private readonly Dictionary<RectTransform, Vector2> cardArtworkSizes = new Dictionary<RectTransform, Vector2>();
    private readonly Dictionary<RectTransform, float> groupHoverAmounts = new Dictionary<RectTransform, float>();
    private readonly Dictionary<RectTransform, TMP_Text> groupNameLabels = new Dictionary<RectTransform, TMP_Text>();
    /// <summary>
    /// Each name tag's text as it was before any group name replaced it. UpdateGroupNameLabel reads
    /// it back for cards that are not the front of a collapsed group.
    /// </summary>
    private readonly Dictionary<TMP_Text, string> originalTapeNames = new Dictionary<TMP_Text, string>();
    private readonly Dictionary<RectTransform, CanvasGroup> groupCardVisibility =
        new Dictionary<RectTransform, CanvasGroup>();
    /// <summary>
    /// The last visibility passed to NotifyHeldCardVisibility. Only a change plays a sound.
    /// </summary>
    private bool heldCardVisible = true;
    /// <summary>
    /// Start sets this after its first ShowHeldCard call, so visibility changes during startup play
    /// no sound.
    /// </summary>
    private bool heldCardFeedbackReady;
    /// <summary>
    /// Whether the last explicit request was to show the held card. RefreshHeldCardVisibility uses
    /// it to decide whether the card may come back after the map or a sign stops hiding it.
    /// </summary>
    private bool heldCardRequestedVisible = true;
    /// <summary>
    /// The held card's "Forward Card" child, looked up once by CoinRewardOrigin.
    /// </summary>
    private RectTransform coinRewardCard;
    /// <summary>
    /// While either flag is set the held card stays down, whatever MoveHeldCardUp is asked to do.
    /// </summary>
    private bool mapHidesHeldCard;
    private bool signHidesHeldCard;
    /// <summary>
    /// Canvas state saved before pause hiding. While the list is not empty LateUpdate returns at
    /// once, so no layout runs.
    /// </summary>
    private readonly List<(CanvasGroup group, float alpha, bool interactable, bool blocksRaycasts)>
        pausePresentation = new List<(CanvasGroup, float, bool, bool)>();

    public enum HandState
    {
        Closed,
        InventoryOpen
    }

    // One state property, one source of truth
    public HandState CurrentState { get; private set; } = HandState.Closed;
    /// <summary>
    /// True from the start of SetHandState until CompleteHandTransition, and for the length of
    /// AnimateReturnToHand. While it is set, new state requests are queued instead of started.
    /// </summary>
    public bool IsTransitioning = false;

    // Queue at most one extra request while busy
    private HandState? pendingHandState = null;
    /// <summary>
    /// Set by OnDisable when the object is disabled mid-transition. OnEnable reads it and rebuilds
    /// a closed, idle hand.
    /// </summary>
    private bool recoverInterruptedHand;
    /// <summary>
    /// True while the hand slides. LateUpdate skips PositionHand and PositionHand skips lifts, but
    /// AnimateCurve still calls PositionHand directly, so the fan animates without any card raised.
    /// </summary>
    private bool suppressLayout;
    /// <summary>
    /// Set when a close begins and cleared only when an open begins or OnEnable recovers, so it
    /// stays true for as long as the hand is closed.
    /// </summary>
    private bool closingHand;

    // Tween ids, unique per hand instance
    private string SlideTweenId => $"hand_slide_{GetEntityId()}";
    private string CurveTweenId => $"hand_curve_{GetEntityId()}";
    private string HeldSlideTweenId => $"held_slide_{GetEntityId()}";
    private string BreathTweenId => $"hand_breath_{GetEntityId()}";

    /// <summary>
    /// Per-card ids let scale and breathing tweens on one card be killed without touching other
    /// cards.
    /// </summary>
    private string ScaleId(RectTransform card) => $"cardScale_{card.GetEntityId()}";
    private string BreathId(RectTransform card) => $"cardBreath_{card.GetEntityId()}";

    public Transform HandWorldAnchor => handWorldAnchor;
    public CardID CurrentSelectedCard => currentSelectedCard;

    /// <summary>
    /// Returns at once while pause hiding is active. Otherwise it refreshes the placeholders, the
    /// heading and the group widgets, then runs PositionHand each frame; the hover easing, the food
    /// shake and the grouping wobbles are all time-based and advance only through these calls.
    /// </summary>
    void LateUpdate()
    {
        if (pausePresentation.Count > 0) return;
        RefreshEmptyInventoryCards();
        UpdateInventoryHeading();

        if (IsTransitioning || suppressLayout)
            HideAllCardLabels();

        // The return card shows only while a group is expanded and the hand is open and idle; the
        // rename editor also needs editing mode and name focus.
        bool groupVisible =
            CardHandGroups.Shared.HasExpandedGroup
            && CurrentState == HandState.InventoryOpen
            && !IsTransitioning;
        if (groupReturnView != null)
            groupReturnView.gameObject.SetActive(groupVisible);
        if (groupRenameView != null)
            groupRenameView.gameObject.SetActive(
                CardHandGroups.Shared.HasExpandedGroup
                && CardHandGroups.Shared.IsEditing
                && CardHandGroups.Shared.NameFocused
                && CurrentState == HandState.InventoryOpen
                && !IsTransitioning);

        if (!suppressLayout)
            PositionHand();
    }

    /// <summary>
    /// Finds the heading text lazily under inventoryLabel, then shows either the expanded group's
    /// name or the original heading. Auto-sizing is forced on for group names, from 0.45 times the
    /// original font size up to that size; with a 40 point heading a group name can shrink to 18
    /// points.
    /// </summary>
    private void UpdateInventoryHeading()
    {
        if (inventoryHeading == null)
        {
            if (inventoryLabel == null) return;
            inventoryHeading = inventoryLabel.GetComponentInChildren<TMP_Text>(true);
            if (inventoryHeading == null) return;
            // Centre the heading vertically on its geometry.
            inventoryHeading.verticalAlignment = VerticalAlignmentOptions.Geometry;
            var headingRect = inventoryHeading.rectTransform;
            headingRect.anchoredPosition = new Vector2(headingRect.anchoredPosition.x, 0f);
            originalInventoryHeading = inventoryHeading.text;
            headingAutoSize = inventoryHeading.enableAutoSizing;
            headingFontSize = inventoryHeading.fontSize;
            headingMinSize = inventoryHeading.fontSizeMin;
            headingMaxSize = inventoryHeading.fontSizeMax;
        }

        bool hasGroup = CardHandGroups.Shared.HasExpandedGroup;
        // Angle brackets are swapped for look-alike characters, so a group name cannot be read as
        // TMP rich-text tags.
        string text = hasGroup
            ? CardHandGroups.Shared.ExpandedName
                .Replace("<", "‹")
                .Replace(">", "›")
            : originalInventoryHeading;
        if (inventoryHeading.text != text)
            inventoryHeading.text = text;

        // From here on the code runs only when the mode flips, so the sizing fields are not
        // rewritten every frame.
        if (hasGroup == headingShowsGroup) return;
        headingShowsGroup = hasGroup;
        inventoryHeading.enableAutoSizing = hasGroup || headingAutoSize;
        inventoryHeading.fontSizeMin = hasGroup ? headingFontSize * 0.45f : headingMinSize;
        inventoryHeading.fontSizeMax = hasGroup ? headingFontSize : headingMaxSize;
        // Auto-sizing can change fontSize while a group name is shown, so the original size is
        // written back on return.
        if (!hasGroup) inventoryHeading.fontSize = headingFontSize;
    }

    /// <summary>
    /// Instantiates a random prefab from possiblePrefabs under handParent, adds it to the row and
    /// lays the hand out. A null prefab or one without a RectTransform is rejected, and the latter
    /// is destroyed.
    /// </summary>
    private void AddCard()
    {
        if (possiblePrefabs == null || possiblePrefabs.Count == 0)
        {
            Debug.LogWarning("TestingHand → No prefabs assigned.");
            return;
        }

        GameObject prefab = possiblePrefabs[Random.Range(0, possiblePrefabs.Count)];

        if (prefab == null)
        {
            Debug.LogWarning("TestingHand → prefab reference is null.");
            return;
        }

        GameObject cardObj = Instantiate(prefab, handParent);
        RectTransform rt = cardObj.GetComponent<RectTransform>();

        if (rt == null)
        {
            Debug.LogError("TestingHand → Instantiated prefab has no RectTransform.");
            Destroy(cardObj);
            return;
        }
        cards.Add(rt);

        PositionHand();
    }

        /// The held card while the hand is closed, otherwise the selected
        /// card. Hidden gameplay interactions still need an accurate
        /// visual origin for their rejection feedback.
        public RectTransform InteractionRejectionView =>
            CurrentState == HandState.Closed && heldCardRect != null
                ? heldCardRect
                : selectedCard;

        /// <summary>
        /// Records the selected card and the time; PositionHand turns that into the shake. A second
        /// call within 0.4 seconds does nothing, and so does any call while the hand is closed or
        /// nothing is selected.
        /// </summary>
        public void ShakeFullFoodCard()
        {
            if (selectedCard == null || CurrentState != HandState.InventoryOpen) return;
            if (Time.unscaledTime - foodRejectionStarted < 0.4f) return;
            rejectedFoodCard = selectedCard;
            foodRejectionStarted = Time.unscaledTime;
        }

        /// <summary>
        /// Lays out every card from the slots Layout returns: slot -1 hides a card, counts give its
        /// depth in a stack, and an expanded group shifts all positions by one to leave the left
        /// end for the return card. With five visible slots, curveAngle 79.3 and radius 250,
        /// normalizedSpan is 4/12, positionCurve comes to about 19.8 degrees and positionRadius to
        /// about 183.
        /// </summary>
        private void PositionHand()
        {
            if (cards == null || cards.Count == 0) return;

            bool grouped = CardHandGroups.Shared.Layout(
                cards, out var slots, out var counts, out var visibleSlots);
            bool expanded = CardHandGroups.Shared.HasExpandedGroup;
            int positionCount = visibleSlots + (expanded ? 1 : 0);
            // Widen the arc and radius gradually up to thirteen positions.
            float normalizedSpan = Mathf.Clamp01((positionCount - 1) / 12f);
            float positionCurve =
                Mathf.Lerp(curveAngle * 0.25f, curveAngle, normalizedSpan) * 0.5f;
            float positionRadius = Mathf.Lerp(radius * 0.6f, radius, normalizedSpan);
            int selectedIndex = cards.IndexOf(selectedCard);
            int selectedSlot = selectedIndex >= 0 ? slots[selectedIndex] : -1;
            // Frame-rate independent easing factor for the hover amounts; at 60 frames per second
            // it is about 0.18 per frame.
            float hoverBlend = 1f - Mathf.Exp(-12f * Time.unscaledDeltaTime);
            // For an expanded group, fit the row inside the usable viewport
            // width. Computed before the per-card loop so the return card can
            // use the same x.
            float groupCenterX = 0f;
            float groupSpacingScale = 1f;
            float returnX = 0f;
            if (CardHandGroups.Shared.HasExpandedGroup)
            {
                // Use the largest active card so edge cards never overflow.
                float maximumCardWidth = 0f;
                float maximumCardHeight = 0f;
                for (int slot = 0; slot < cards.Count; slot++)
                    if (cards[slot] != null && cards[slot].gameObject.activeSelf)
                    {
                        Vector2 artwork = GetCardArtworkSize(cards[slot]);
                        maximumCardWidth = Mathf.Max(maximumCardWidth, artwork.x);
                        maximumCardHeight = Mathf.Max(maximumCardHeight, artwork.y);
                    }
                // Half the horizontal span of the natural arc; in the five-slot example sin(19.8°)
                // × 183 gives about 62.
                float endX = positionCount > 1
                    ? Mathf.Abs(Mathf.Sin(positionCurve * Mathf.Deg2Rad) * positionRadius)
                    : 0f;
                float naturalHalfSpan = endX;
                float left, right;
                // The fallback half width, the natural span plus two card widths, is used only
                // when no canvas is found to measure against.
                GetHandHorizontalBounds(naturalHalfSpan + maximumCardWidth * 2f, out left, out right);
                // The largest tilt an edge card can take, capped at 90 degrees before the extent
                // formula uses it.
                float maximumAngle = Mathf.Min(90f, Mathf.Abs(positionCurve * angleMultiplier)) * Mathf.Deg2Rad;
                // A centred card's highest/outside point is half width one way
                // plus half height the other way (when rotated to that sign).
                float cardExtent = Mathf.Max(
                    maximumCardWidth * .5f,
                    (maximumCardWidth * Mathf.Cos(maximumAngle)
                        + maximumCardHeight * Mathf.Sin(maximumAngle)) * .5f);
                cardExtent *= Mathf.Max(1.05f, selectedScale + breathingScaleAmount);
                CalculateGroupSpacing(
                    left, right, maximumCardWidth, cardExtent, naturalHalfSpan,
                    out groupCenterX, out groupSpacingScale, out returnX);
            }
            // Ends up as the last visible card. It is the reference for the return card's height
            // and for the rename editor's offset.
            RectTransform groupTemplate = null;

            for (int i = 0; i < cards.Count; i++)
            {
                var card = cards[i];
                if (card == null) continue;
                // A CanvasGroup is added when missing, so hidden cards can be made invisible and
                // click-through while their GameObjects stay active.
                if (!groupCardVisibility.TryGetValue(card, out var visibility))
                {
                    visibility = card.GetComponent<CanvasGroup>();
                    if (visibility == null) visibility = card.gameObject.AddComponent<CanvasGroup>();
                    groupCardVisibility[card] = visibility;
                }
                // A count of zero marks the front card of a slot, the one that shows the group
                // name and, for a collapsed group, its quantity bubble.
                UpdateGroupNameLabel(card, counts[i] == 0);
                UpdateGroupQuantityVisibility(
                    card, CardHandGroups.Shared.CollapsedName(card) == null || counts[i] == 0);
                bool visible = slots[i] >= 0;

                // In an expanded group only the selected card shows its label, and only while the
                // hand is open, idle and not closing.
                if (CardHandGroups.Shared.HasExpandedGroup)
                {
                    var label = GetCardLabel(card);
                    bool labelVisible = visible
                        && card == selectedCard
                        && CurrentState == HandState.InventoryOpen
                        && !IsTransitioning
                        && !closingHand;
                    if (label != null && label.activeSelf != labelVisible)
                        label.SetActive(labelVisible);
                }

                visibility.alpha = visible ? 1f : 0f;
                visibility.blocksRaycasts = visible;
                // Hidden cards lose their edit badge and skip the rest of the loop, so their
                // position and rotation keep their last values.
                if (!visible)
                {
                    GroupCardEditUI.ShowBadge(card, false, false, false);
                    continue;
                }
                // A collapsed group's return stack eases out to full size as it
                // rejoins the main hand. Other visible cards must never retain
                // that transient scale.
                if (Mathf.Approximately(card.localScale.x, ReturnStackScale))
                    card.localScale = Vector3.one;
                groupTemplate = card;
                int positionSlot = slots[i] + (expanded ? 1 : 0);
                // A single position sits at z 0.5, which gives a curve of zero and places the card
                // at the centre.
                float z = positionCount == 1
                    ? 0.5f
                    : positionSlot / (float)(positionCount - 1);
                // In the five-slot example slot 0 gets −19.8 degrees, slot 2 zero and slot 4 +19.8
                // degrees.
                float curve = Mathf.Lerp(-positionCurve, positionCurve, z);
                float angle = curve * Mathf.Deg2Rad;
                float x = Mathf.Sin(angle) * positionRadius;
                // In an expanded group x is scaled by the fit factor and moved to the centre of
                // the usable screen width.
                if (CardHandGroups.Shared.HasExpandedGroup) x = groupCenterX + x * groupSpacingScale;
                // Edge cards sit slightly higher than the centre card.
                float baseY = -Mathf.Cos(angle) * liftAmount;
                float targetAngle = curve * angleMultiplier;

                var targetPosition = new Vector2(x, baseY);
                bool collapsedGroup = CardHandGroups.Shared.CollapsedName(card) != null;
                groupHoverAmounts.TryGetValue(card, out float currentHover);
                // Every card in the selected card's collapsed slot aims for a full hover; while
                // grouping, each collapsed group aims for at least 0.45.
                float hoverTarget = collapsedGroup && slots[i] == selectedSlot
                    && CurrentState == HandState.InventoryOpen
                    && !closingHand ? 1f : 0f;
                // While grouping, every collapsed group shows a partial preview.
                if (collapsedGroup && CardHandGroups.Shared.IsGrouping
                    && CurrentState == HandState.InventoryOpen && !closingHand)
                    hoverTarget = Mathf.Max(hoverTarget, 0.45f);
                // A zero target snaps the hover straight to zero unless the hand is closing, in
                // which case it eases down over the frames of the close.
                currentHover = hoverTarget == 0f && !closingHand
                    ? 0f
                    : Mathf.Lerp(currentHover, hoverTarget, hoverBlend);
                if (Mathf.Abs(currentHover - hoverTarget) < .001f) currentHover = hoverTarget;
                groupHoverAmounts[card] = currentHover;
                if (collapsedGroup && CurrentState == HandState.InventoryOpen)
                    UpdateGroupPreviewLabel(card, hoverTarget > 0f && currentHover > .05f);
                // The lifts add up, so a selected card that is also marked rises by twice
                // selectedLift.
                if (!suppressLayout)
                {
                    if (CardHandGroups.Shared.IsMarked(card))
                        targetPosition.y += selectedLift;
                    if (card == selectedCard && !collapsedGroup)
                        targetPosition.y += selectedLift;
                    targetPosition.y += selectedLift * currentHover;
                }
                // Stacked cards within a group fan out slightly, up to three deep.
                int cardIndex = Mathf.Min(counts[i], 3);
                var groupedTargetOffset = new Vector2(cardIndex * 9f, cardIndex * 7f);
                float groupedTargetRotation = cardIndex * 2f;
                // On hover, a collapsed group spreads vertically so each card's top edge shows.
                // The step is the smaller of 0.18 times the card height and 0.9 times the height
                // divided by (size − 1); for a 300 high card a group of 4 steps by 54 and a group
                // of 10 by 30.
                if (collapsedGroup && currentHover > 0f)
                {
                    int groupSize = 0;
                    for (int j = 0; j < slots.Length; j++)
                        if (slots[j] == slots[i]) groupSize++;
                    int layer = counts[i];
                    Vector2 artwork = GetCardArtworkSize(card);
                    float visibleDepth = artwork.y * .9f;
                    float compressedStep = Mathf.Min(
                        artwork.y * .18f,
                        visibleDepth / Mathf.Max(1, groupSize - 1));
                    Vector2 groupedArtworkTilt = new Vector2(0f, layer * compressedStep);
                    groupedTargetOffset = Vector2.Lerp(
                        groupedTargetOffset, groupedArtworkTilt, currentHover);
                    groupedTargetRotation = Mathf.Lerp(
                        groupedTargetRotation, 0f, currentHover);
                }
                targetPosition += groupedTargetOffset;
                // Brief horizontal shake for a rejected food card.
                float shake = (Time.unscaledTime - foodRejectionStarted) / .4f;
                if (card == rejectedFoodCard && card == selectedCard && shake >= 0f && shake < 1f)
                    targetPosition.x += Mathf.Sin(shake * Mathf.PI * 6f) * 18f * (1f - shake);
                card.anchoredPosition = targetPosition;
                // Marked cards wobble while grouping.
                float attentionWobble = CardHandGroups.Shared.IsGrouping
                    && CardHandGroups.Shared.IsMarked(card)
                    ? Mathf.Sin(Time.unscaledTime * 7f + i * .65f) * 1.5f : 0f;
                // While a group is being renamed, every visible card wobbles faster, by up to 1.6
                // degrees.
                bool renameTarget = expanded && CardHandGroups.Shared.IsEditing
                    && CurrentState == HandState.InventoryOpen;
                if (renameTarget)
                    attentionWobble += Mathf.Sin(Time.unscaledTime * 16f + i * .8f) * 1.6f;
                bool idlePileCard = CardHandGroups.Shared.IsGrouping
                    && CurrentState == HandState.InventoryOpen;
                if (idlePileCard)
                    GetCardArtworkSize(card);
                // The existing-group preview count is passed only for uncollapsed cards while
                // grouping in an open hand that is not closing; other cards get zero.
                GroupCardEditUI.ShowExistingGroupStack(
                    card,
                    idlePileCard && !collapsedGroup && !closingHand
                        ? CardHandGroups.Shared.ExistingGroupPreviewCount(card, cards)
                        : 0);
                GroupCardEditUI.ShowBadge(
                    card, renameTarget || (idlePileCard && counts[i] == 0), idlePileCard,
                    idlePileCard && CardHandGroups.Shared.IsMarked(card));
                card.localRotation = Quaternion.Euler(
                    0, 0, targetAngle + groupedTargetRotation + attentionWobble);
            }
            // Sibling order is rebuilt only when Layout reports grouping, and the selected card,
            // with its collapsed group, is then moved on top.
            if (grouped)
            {
                RestoreHandSiblingOrder();
                // The selected card (and its group) sits on top of the stack.
                BringCardToFront(selectedCard);
            }

            // Place the return card at the left end of the expanded row.
            if (CardHandGroups.Shared.HasExpandedGroup && groupTemplate != null)
            {
                // The return card takes the row's left-end height, −cos(positionCurve) ×
                // liftAmount, so it lines up with the first card position.
                ShowGroupReturn(
                    groupTemplate, returnX,
                    -Mathf.Cos(positionCurve * Mathf.Deg2Rad) * liftAmount);
                if (groupReturnView != null)
                {
                    // Tilted to match the leftmost position, overriding the identity rotation that
                    // ShowGroupReturn sets.
                    groupReturnView.localRotation = Quaternion.Euler(0f, 0f, -positionCurve * angleMultiplier);
                    // A focused return card draws above the hand; otherwise behind it.
                    if (CardHandGroups.Shared.ReturnFocused)
                        groupReturnView.SetAsLastSibling();
                    else
                        groupReturnView.SetAsFirstSibling();
                }
                if (groupRenameView != null)
                {
                    // The editor sits at the group's centre, above the row by 0.65 of the card
                    // height plus selectedLift.
                    groupRenameView.anchoredPosition = new Vector2(
                        groupCenterX,
                        -liftAmount + GetCardArtworkSize(groupTemplate).y * .65f + selectedLift);
                }
            }
        }

        /// <summary>
        /// Shows or hides a card's whole quantity bubble. The bubble is the parent of
        /// CardCountDisplay.quantityLabel, or else a "Quantity" child of the card's label. Only
        /// cards whose CardID is a farm plot choice or shows a quantity badge may show it.
        /// </summary>
        private void UpdateGroupQuantityVisibility(RectTransform card, bool show)
        {
            if (!previewCardInfo.TryGetValue(card, out cardInfo cardData))
            {
                cardData = card.GetComponentInChildren<cardInfo>(true);
                previewCardInfo[card] = cardData;
            }
            CardID id = cardData != null ? cardData.cardID : null;
            // Only cards that show a quantity badge keep their bubble.
            show &= id != null && (id.IsFarmPlotChoice || id.ShowsQuantityBadge);
            // Hide the complete bubble (not its child text) so its background
            // disappears with the quantity.
            if (!groupQuantityBubbles.TryGetValue(card, out GameObject bubble))
            {
                var label = GetCardLabel(card);
                var display = card.GetComponent<CardCountDisplay>();
                Transform container = null;
                if (display != null && display.quantityLabel != null)
                    container = display.quantityLabel.transform.parent;
                else if (label != null)
                    container = label.transform.Find("Quantity");
                bubble = container != null ? container.gameObject : null;
                groupQuantityBubbles[card] = bubble;
            }
            if (bubble != null && bubble.activeSelf != show)
                bubble.SetActive(show);
        }

        /// <summary>
        /// Shows the label of a hovered collapsed-group card, or of the selected card, while the
        /// hand is open and idle. While the preview is visible it writes the card's own quantity
        /// into the bubble text.
        /// </summary>
        private void UpdateGroupPreviewLabel(RectTransform card, bool previewVisible)
        {
            GameObject label = GetCardLabel(card);
            if (label == null)
                return;
            bool show = CurrentState == HandState.InventoryOpen
                && !IsTransitioning && !suppressLayout && !closingHand
                && (previewVisible || card == selectedCard);
            if (label.activeSelf != show) label.SetActive(show);
            if (!previewVisible)
                return;
            if (!previewQuantities.TryGetValue(card, out var quantity))
            {
                var display = card.GetComponent<CardCountDisplay>();
                Transform container = display != null && display.quantityLabel != null
                    ? display.quantityLabel.transform.parent
                    : label.transform.Find("Quantity");
                quantity = container != null
                    ? container.GetComponentInChildren<TMP_Text>(true) : null;
                previewQuantities[card] = quantity;
                // The preview shows the card's own quantity.
                previewCardInfo[card] = card.GetComponentInChildren<cardInfo>(true);
            }
            // The text is written only when it differs from what is already shown.
            if (quantity != null && previewCardInfo.TryGetValue(card, out var cardData)
                && cardData != null && cardData.cardID != null)
            {
                string text = cardData.cardID.quantity.ToString();
                if (quantity.text != text)
                    quantity.text = text;
            }
        }

        /// <summary>
        /// Takes the larger of the card's own rect and the bounds of all its children, so artwork
        /// that extends past the rect is counted. The size is measured once and then served from
        /// the cache.
        /// </summary>
        private Vector2 GetCardArtworkSize(RectTransform card)
        {
            if (cardArtworkSizes.TryGetValue(card, out Vector2 cached))
                return cached;
            var bounds = RectTransformUtility.CalculateRelativeRectTransformBounds(card);
            cached = new Vector2(
                Mathf.Max(card.rect.width, bounds.size.x),
                Mathf.Max(card.rect.height, bounds.size.y));
            cardArtworkSizes[card] = cached;
            return cached;
        }

        /// <summary>
        /// Converts the screen's left and right edges, less a small inset, into handParent local x
        /// at the height where the row rests. The inset is the smaller of 32 pixels and 4% of the
        /// width: 32 on a 1920 wide view, 24 on a 600 wide one. If no canvas is found or the
        /// conversion fails, the fallback of ±fallbackHalfWidth stays.
        /// </summary>
        private void GetHandHorizontalBounds(float fallbackHalfWidth, out float left, out float right)
        {
            left = -fallbackHalfWidth;
            right = fallbackHalfWidth;
            if (handLayoutCanvas == null)
                handLayoutCanvas = handParent.GetComponentInParent<Canvas>();
            if (handLayoutCanvas == null)
                return;

            // Screen-space overlay canvases use a null camera for RectTransformUtility
            // conversions; other modes use the canvas world camera.
            Camera eventCamera = handLayoutCanvas.renderMode == RenderMode.ScreenSpaceOverlay
                ? null
                : handLayoutCanvas.worldCamera;
            // Without a camera, use the full screen.
            Rect pixelRect = eventCamera != null
                ? eventCamera.pixelRect
                : new Rect(0, 0, Screen.width, Screen.height);
            // Measure at the hand's actual rest height.
            Vector3 row = handParent.TransformPoint(
                new Vector3(0f, -liftAmount, 0f));
            float screenY = RectTransformUtility.WorldToScreenPoint(eventCamera, row).y;
            float sideInset = Mathf.Min(32f, pixelRect.width * .04f);

            // Both edges must convert, be finite and keep right greater than left, or the fallback
            // bounds stay in place.
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    handParent, new Vector2(pixelRect.xMin + sideInset, screenY),
                    eventCamera, out Vector2 a)
                && RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    handParent, new Vector2(pixelRect.xMax - sideInset, screenY),
                    eventCamera, out Vector2 b)
                && !float.IsNaN(a.x) && !float.IsNaN(b.x)
                && !float.IsInfinity(a.x) && !float.IsInfinity(b.x)
                && b.x > a.x)
            {
                left = a.x;
                right = b.x;
            }
        }

        /// <summary>
        /// Fits the expanded row between left and right. With bounds ±900, a margin of 171 and a
        /// natural half span of 62, there is room, so the scale stays 1 and returnX is −62. With
        /// bounds ±200 only 29 is reachable, so the scale becomes 29/62 ≈ 0.46 and returnX becomes
        /// −29.
        /// </summary>
        private static void CalculateGroupSpacing(
            float left, float right, float cardWidth, float cardExtent,
            float naturalHalfSpan,
            out float center, out float spacingScale, out float returnX)
        {
            center = (left + right) * .5f;
            // Half of the usable width, minus the room a raised card needs.
            float reachableHalfSpan = Mathf.Max(0f, (right - left) * .5f - cardExtent);
            // Never expand beyond the natural span; only compress to fit.
            float usableHalfSpan = Mathf.Min(naturalHalfSpan, reachableHalfSpan);
            returnX = center - usableHalfSpan;
            // When the natural span is near zero, as with a single position, the scale stays 1
            // instead of dividing by zero.
            spacingScale = naturalHalfSpan > .001f ? usableHalfSpan / naturalHalfSpan : 1f;
        }
        /// <summary>
        /// True while the generated rename field is active in the hierarchy and holds keyboard
        /// focus.
        /// </summary>
        public bool IsRenamingGroup =>
            groupNameInput != null && groupNameInput.gameObject.activeInHierarchy
                && groupNameInput.isFocused;

        /// <summary>
        /// On first use it turns off every child named "Group name" and picks the first TMP text
        /// whose parent's name starts with "NameTag" as the card's tape, storing its current text
        /// as the card's own name. Afterwards it shows the collapsed group's name on the front card
        /// and the stored name everywhere else.
        /// </summary>
        private void UpdateGroupNameLabel(RectTransform card, bool front)
        {
            if (!groupNameLabels.TryGetValue(card, out TMP_Text label) || label == null)
            {
                foreach (var old in card.GetComponentsInChildren<Transform>(true))
                    if (old.name == "Group name") old.gameObject.SetActive(false);
                foreach (var text in card.GetComponentsInChildren<TMP_Text>(true))
                {
                    if (text.transform.parent == null
                        || !text.transform.parent.name.StartsWith("NameTag", System.StringComparison.Ordinal))
                        continue;
                    label = text;
                    groupNameLabels[card] = label;
                    // Remember the card's own name so a collapsed face can be
                    // restored later.
                    originalTapeNames[label] = label.text;
                    break;
                }
            }
            if (label == null) return;
            string groupName = front ? CardHandGroups.Shared.CollapsedName(card) : null;
            // Show the group name on the front card, otherwise the card's own name.
            string visibleName = groupName ?? originalTapeNames[label];
            // The card tape is a TMP rich-text label. Player text is
            // display data only and therefore uses non-tag angle brackets.
            if (groupName != null)
                visibleName = visibleName.Replace("<", "‹").Replace(">", "›");
            if (label.text != visibleName) label.text = visibleName;
        }

        /// <summary>
        /// Builds the return card once from the prefab CardManager returns for card id 24: a
        /// transparent full-size button that calls ReturnFromGroup, and a hidden rename editor with
        /// a single-line input field of up to 24 characters. Each later call only updates the
        /// mirrored name, visibility, focus scale, outlines and position.
        /// </summary>
        private void ShowGroupReturn(RectTransform template, float returnX, float rowY)
        {
            if (groupReturnView == null)
            {
                var downBack = CardManager.Instance != null ? CardManager.Instance.GetCardById(24) : null;
                // If the prefab cannot be found nothing is built, and the method tries again on
                // the next frame that shows an expanded group.
                if (downBack == null || downBack.cardPrefab == null) return;
                GameObject clone = Instantiate(downBack.cardPrefab, handParent, false);
                clone.name = "Group Exit - BackCard-24";
                groupReturnView = clone.GetComponent<RectTransform>();
                groupExitOutlines = clone.GetComponentsInChildren<Outline>(true);
                // An invisible overlay gives the whole card face a pointer target.
                var clickTarget = new GameObject(
                    "Return to main hand", typeof(RectTransform), typeof(Image), typeof(Button));
                clickTarget.transform.SetParent(groupReturnView, false);
                clickTarget.GetComponent<RectTransform>().sizeDelta =
                    GetCardArtworkSize(groupReturnView);
                var graphic = clickTarget.GetComponent<Image>();
                // Fully transparent but still a raycast target.
                graphic.color = Color.clear;
                graphic.raycastTarget = true;
                var button = clickTarget.GetComponent<Button>();
                button.targetGraphic = graphic;
                button.transition = Selectable.Transition.None;
                button.onClick.AddListener(() => CardHandsLogic.Instance.ReturnFromGroup());

                // The rename editor sits beside the cards; PositionHand places it.
                var editor = new GameObject("Group name editor", typeof(RectTransform));
                // The editor starts inactive; the visibility checks below and in LateUpdate decide
                // when it shows.
                editor.SetActive(false);
                groupRenameView = editor.GetComponent<RectTransform>();
                groupRenameView.SetParent(handParent, false);
                groupRenameView.sizeDelta = new Vector2(260f, 85f);

                var nameTemplate = template.GetComponentInChildren<TMP_Text>(true);
                TMP_FontAsset font = nameTemplate != null
                    ? nameTemplate.font : TMP_Settings.defaultFontAsset;
                Color writingColor = new Color(0.40f, 0.27f, 0.15f, 1f);

                var field = new GameObject(
                    "Rename group", typeof(RectTransform), typeof(Image), typeof(TMP_InputField));
                field.transform.SetParent(groupRenameView, false);
                var fieldRect = field.GetComponent<RectTransform>();
                fieldRect.anchorMin = Vector2.zero;
                fieldRect.anchorMax = new Vector2(1f, .65f);
                fieldRect.offsetMin = fieldRect.offsetMax = Vector2.zero;
                field.GetComponent<Image>().color = new Color(1f, .97f, .90f, 1f);

                var text = new GameObject("Editable name", typeof(RectTransform), typeof(TextMeshProUGUI));
                text.transform.SetParent(fieldRect, false);
                var textRect = text.GetComponent<RectTransform>();
                textRect.anchorMin = Vector2.zero;
                textRect.anchorMax = Vector2.one;
                textRect.offsetMin = new Vector2(8f, 4f);
                textRect.offsetMax = new Vector2(-8f, -4f);
                var tmp = text.GetComponent<TextMeshProUGUI>();
                tmp.font = font;
                tmp.fontSize = 24f;
                tmp.color = writingColor;
                tmp.alignment = TextAlignmentOptions.Center;
                // Rich text is off in the field itself, so typed angle brackets appear as plain
                // characters.
                tmp.richText = false;
                groupNameInput = field.GetComponent<TMP_InputField>();
                groupNameInput.textViewport = fieldRect;
                groupNameInput.textComponent = tmp;
                groupNameInput.targetGraphic = field.GetComponent<Image>();
                groupNameInput.characterLimit = 24;
                groupNameInput.lineType = TMP_InputField.LineType.SingleLine;
                // The name is committed only when editing ends, not on each keystroke.
                groupNameInput.onEndEdit.AddListener(value =>
                    CardHandGroups.Shared.RenameExpanded(value));

                var hint = new GameObject(
                    "Rename hint", typeof(RectTransform), typeof(TextMeshProUGUI));
                hint.transform.SetParent(groupRenameView, false);
                var hintRect = hint.GetComponent<RectTransform>();
                hintRect.anchorMin = new Vector2(0f, .67f);
                hintRect.anchorMax = Vector2.one;
                hintRect.offsetMin = hintRect.offsetMax = Vector2.zero;
                var label = hint.GetComponent<TextMeshProUGUI>();
                label.font = font;
                label.text = "RENAME GROUP";
                label.fontSize = 16f;
                label.color = writingColor;
                label.alignment = TextAlignmentOptions.Center;
                label.raycastTarget = false;
            }

            // Mirror the group name unless the player is typing.
            if (!groupNameInput.isFocused && groupNameInput.text != CardHandGroups.Shared.ExpandedName)
                groupNameInput.SetTextWithoutNotify(CardHandGroups.Shared.ExpandedName);
            groupReturnView.gameObject.SetActive(
                CurrentState == HandState.InventoryOpen && !IsTransitioning);
            groupRenameView.gameObject.SetActive(
                CardHandGroups.Shared.IsEditing && CardHandGroups.Shared.NameFocused
                && CurrentState == HandState.InventoryOpen && !IsTransitioning);
            groupReturnView.localRotation = Quaternion.identity;
            bool focused = CardHandGroups.Shared.ReturnFocused;
            // Focus scales the return card to 1.05, turns its outlines on and raises it by
            // selectedLift.
            groupReturnView.localScale = Vector3.one * (focused ? 1.05f : 1f);
            foreach (var outline in groupExitOutlines)
                if (outline != null) outline.enabled = focused;
            groupReturnView.anchoredPosition = new Vector2(
                returnX,
                rowY + (focused ? selectedLift : 0f));
        }

        /// <summary>
        /// Adds a card to the end of the row and attaches the purchase sheen. It neither selects
        /// the card nor lays out the hand; the next LateUpdate positions it.
        /// </summary>
        public GameObject AddCardPrefab(GameObject prefab)
        {
            if (emptyInventoryRoot != null)
                emptyInventoryRoot.gameObject.SetActive(false);
            GameObject obj = Instantiate(prefab, handParent, false);
            RectTransform rt = obj.GetComponent<RectTransform>();
            cards.Add(rt); PurchasedCardSheen.Attach(rt);
            return obj;
        }

        private void RefreshEmptyInventoryCards()
        {
            // Display-only card backs for an open hand that holds no cards.
            bool visible = isActiveAndEnabled && handParent != null
                && CurrentState == HandState.InventoryOpen
                && !IsTransitioning && !suppressLayout && !closingHand;
            // Any non-null entry in cards counts as a card and hides the placeholders.
            if (visible && cards != null)
                foreach (var card in cards)
                    if (card != null)
                    {
                        visible = false;
                        break;
                    }

            if (!visible)
            {
                if (emptyInventoryRoot != null)
                    emptyInventoryRoot.gameObject.SetActive(false);
                return;
            }

            if (emptyInventoryRoot == null)
            {
                emptyInventoryRoot = new GameObject(
                    "Empty Inventory Card Backs", typeof(RectTransform),
                    typeof(CanvasGroup)).GetComponent<RectTransform>();
                emptyInventoryRoot.SetParent(handParent, false);
                emptyInventoryRoot.anchorMin = emptyInventoryRoot.anchorMax
                    = emptyInventoryRoot.pivot = new Vector2(0.5f, 0.5f);
                emptyInventoryRoot.sizeDelta = Vector2.zero;
                var group = emptyInventoryRoot.GetComponent<CanvasGroup>();
                group.interactable = false;
                group.blocksRaycasts = false;

                // The size of the shop's card-back template, measured from its "MainColor" child
                // when present, sets the placeholder scale as height / 320; a template 480 high
                // gives a scale of 1.5.
                Transform shopBack = Resources.Load<BoatPurchasePackAssets>(
                    "UI/BoatPurchasePackAssets").cardBackTemplate.cardPrefab.transform;
                Transform shopBackground = shopBack.Find("MainColor");
                Bounds shopBounds = RectTransformUtility.CalculateRelativeRectTransformBounds(
                    shopBack,
                    shopBackground != null ? shopBackground : shopBack);
                float normalCardScale = Mathf.Max(1f, shopBounds.size.y)
                    / 320f;
                // The four backs are created once and reused each time the hand is empty.
                for (int i = 0; i < 4; i++)
                {
                    RectTransform card = PurchasePackVisuals.CardBack(emptyInventoryRoot);
                    card.name = "Empty Card Back " + (i + 1);
                    card.localScale = Vector3.one * normalCardScale;
                    emptyInventoryCards.Add(card);
                }
            }

            emptyInventoryRoot.gameObject.SetActive(true);
            // A fixed span fraction of 0.25 is used here; with curveAngle 79.3 the arc is about
            // 34.7 degrees, so the backs sit at roughly −17.3, −5.8, 5.8 and 17.3 degrees.
            float emptyCurve = Mathf.Lerp(curveAngle * 0.25f, curveAngle, 0.25f);
            float emptyRadius = Mathf.Lerp(radius * 0.6f, radius, 0.25f);
            for (int i = 0; i < emptyInventoryCards.Count; i++)
            {
                // Four card backs spread evenly over the arc.
                float curve = Mathf.Lerp(-emptyCurve * 0.5f, emptyCurve * 0.5f, i / 3f);
                float angle = curve * Mathf.Deg2Rad;
                emptyInventoryCards[i].anchoredPosition = new Vector2(
                    Mathf.Sin(angle) * emptyRadius,
                    -Mathf.Cos(angle) * liftAmount);
                emptyInventoryCards[i].localRotation = Quaternion.Euler(
                    0, 0, curve * angleMultiplier);
            }
        }

        private void OnEnable()
        {
            // Ownership is an invariant: never let a newly enabled duplicate
            // steal the reference held by an already-running hand.
            if (Instance == null) Instance = this;
            // Recovery runs only once, after OnDisable has flagged an interrupted transition, and
            // only for the owning instance.
            if (!recoverInterruptedHand || Instance != this) return;
            recoverInterruptedHand = false;
            suppressLayout = false;
            closingHand = false;
            curveAngle = 0f;
            groupHoverAmounts.Clear();
            if (handParent != null)
                // Snap to the closed position.
                handParent.anchoredPosition = openPosition - Vector2.up * slideDownDistance;
            if (heldCardParent != null) heldCardParent.anchoredPosition = heldOpenPosition;
            HideAllCardLabels();
            PositionHand();
            // Marks the hand closed and idle; OnDisable has already cleared any pending request,
            // so nothing is replayed.
            CompleteHandTransition(HandState.Closed);
            // The held card is raised again only when no pause, menu, dialogue or object
            // interaction is in progress.
            if (CanRestoreHeldCard())
                MoveHeldCardUp();
        }

        private void OnDisable()
        {
            // Hide the empty-inventory placeholders with the hand.
            if (emptyInventoryRoot != null)
                emptyInventoryRoot.gameObject.SetActive(false);
            // Disabling mid-transition stops the routines that own their
            // completion. Restore coherence when re-enabled instead of
            // leaving an animation half finished.
            if (Instance != this || !IsTransitioning) return;
            // The flag makes the next OnEnable rebuild the hand, because the stopped coroutines
            // will not run CompleteHandTransition.
            recoverInterruptedHand = true;
            StopAllCoroutines();
            DOTween.Kill(SlideTweenId);
            DOTween.Kill(BreathTweenId);
            DOTween.Kill(HeldSlideTweenId);
            DOTween.Kill(CurveTweenId);
            if (heldCardRect != null) heldCardRect.DOKill();
            IsReturningToHand = false;
            IsTransitioning = false;
            pendingHandState = null;
        }

        private void OnDestroy()
        {
            if (emptyInventoryRoot != null)
            {
                // In edit mode DestroyImmediate is used, since Destroy is not allowed outside play
                // mode.
                if (Application.isPlaying) Destroy(emptyInventoryRoot.gameObject);
                else DestroyImmediate(emptyInventoryRoot.gameObject);
            }
            if (Instance == this) Instance = null;
        }
        
        /// <summary>
        /// Claims Instance, or disables itself when another hand already holds it. handParent and
        /// heldCardRect are read here, so both must be assigned in the scene.
        /// </summary>
        private void Awake()
        {
            // Only one hand is active; a duplicate disables itself.
            if (Instance != null && Instance != this)
            {
                enabled = false;
                return;
            }
            Instance = this;
            // Set stored positions to the *intended* open/closed positions.
            Vector2 closedStored = new Vector2(openPosition.x, openPosition.y - slideDownDistance);
            // The hand starts at the closed position, matching the initial Closed state.
            handParent.anchoredPosition = closedStored;

            heldCardStartPos = heldCardRect.anchoredPosition;

            // Without an assigned holder, use the held card's parent.
            if (heldCardParent == null && heldCardRect.parent is RectTransform holder)
            {
                heldCardParent = holder;
                heldOpenPosition = holder.anchoredPosition;
                // When the holder is found this way, its current position counts as the
                // closed-hand rest and the open-hand position lies slideDownDistance below it.
                heldClosedPosition = heldOpenPosition + Vector2.down * slideDownDistance;
            }
        }

        private void Start()
        {
            // The state is already Closed, so SetHandState changes nothing here; the call still
            // runs the default-hand check and hides the inventory label.
            Instance.CloseUtilityHandFinal();
            // The flag is set only after the first ShowHeldCard, so the card's initial rise plays
            // no sound.
            Instance.ShowHeldCard(systemManager.Instance.heldCardMenu); heldCardFeedbackReady = true;

        }
        
        /// <summary>
        /// Returns the card to normal scale and lowers the held card; PositionHand places it in the
        /// row again.
        /// </summary>
        private void AnimateCardBackToHand(RectTransform card)
        {
            if (card == null) return;

            // Just let hand layout handle the card again
            HideHeldCard(card);
        }

        /// Plays a sound when the held card's visibility changes while the
        /// hand is closed and idle.
        public void NotifyHeldCardVisibility(bool visible)
        {
            if (heldCardVisible == visible) return;
            heldCardVisible = visible;
            // The state is recorded even when no sound plays, so a later change is still judged
            // against the true visibility.
            if (!heldCardFeedbackReady || IsTransitioning
                || CurrentState != HandState.Closed) return;
            CardenSfx.Play(visible ? 14 : 15);
        }

        public float HeldCardMoveDuration => heldCardMoveDuration;
        public bool IsReturningToHand { get; private set; }

        /// Slides the held card back to its rest position, then invokes
        /// selectHand.
        public void AnimateReturnToHand(System.Action selectHand)
        {
            // A second call while a return is running is ignored. When the held card cannot
            // animate, the callback runs at once. Otherwise the card slides down to its rest
            // point, and the callback and CompleteHandTransition run only if the tween completes;
            // a kill before that releases the flags without calling back.
            if (IsReturningToHand) return;
            if (heldCardRect == null || !isActiveAndEnabled || CurrentState != HandState.Closed)
            {
                selectHand?.Invoke();
                return;
            }
            heldCardRect.DOKill();
            IsReturningToHand = true;
            IsTransitioning = true;
            NotifyHeldCardVisibility(false);
            bool completed = false;
            heldCardRect
                .DOAnchorPos(heldCardStartPos, heldCardMoveDuration)
                .SetEase(Ease.InQuad)
                .SetLink(heldCardRect.gameObject, LinkBehaviour.KillOnDestroy)
                .OnComplete(() =>
                {
                    completed = true;
                    IsReturningToHand = false;
                    IsTransitioning = false;
                    selectHand?.Invoke();
                    // This also replays any state request made during the return.
                    CompleteHandTransition(HandState.Closed);
                })
                .OnKill(() =>
                {
                    if (completed) return;
                    // Killed before completing: release the transition flags.
                    IsReturningToHand = false;
                    IsTransitioning = false;
                });
        }

    // ------------------------------------------------------------------
    // Coin reward source.
    //   Open hand: the selected card.
    //   Closed hand: the held card's "Forward Card" child when present,
    //   otherwise the held card itself; nothing while it is hidden.
    // ------------------------------------------------------------------
        public RectTransform CoinRewardOrigin
        {
            get
            {
                // An open hand with nothing selected returns null.
                if (CurrentState == HandState.InventoryOpen) return selectedCard;
                if (!heldCardVisible || heldCardRect == null) return null;
                // Resolved lazily and cached.
                if (coinRewardCard == null)
                    coinRewardCard = heldCardRect.Find("Forward Card") as RectTransform;
                return coinRewardCard != null ? coinRewardCard : heldCardRect;
            }
        }

        /// Which card visual shows `broken` for a break animation. Open hand:
        /// the matching card in the row. Otherwise the held card.
        public UnityEngine.RectTransform GetToolBreakVisual(CardID broken)
        {
            // Returns the first row card whose CardID matches. When none matches, or the hand is
            // closed, the held card is returned.
            if (CurrentState == HandState.InventoryOpen)
            {
                foreach (var rt in cards)
                {
                    if (rt == null) continue;
                    var info = rt.GetComponentInChildren<cardInfo>(true);
                    if (info != null && info.cardID == broken) return rt;
                }
            }
            return heldCardRect;
        }

        /// <summary>
        /// Goes through the normal up and down paths, so map and sign hiding still apply when
        /// showing.
        /// </summary>
        public void SetHeldCardVisible(bool visible)
        {
            if (heldCardRect == null) return;
            if (visible) MoveHeldCardUp();
            else MoveHeldCardDown();
        }
        
        public void SetMapHeldCardHidden(bool hidden)
        {
            if (heldCardRect == null) return;
            // The map flag is applied on every call; the sign flag only when its value changes.
            mapHidesHeldCard = hidden;
            RefreshHeldCardVisibility();
        }

        public void SetSignHeldCardHidden(bool hidden)
        {
            if (heldCardRect == null || hidden == signHidesHeldCard) return;
            signHidesHeldCard = hidden;
            RefreshHeldCardVisibility();
        }

        /// True only for a closed, idle hand with no pause, menu, dialogue
        /// or object interaction in progress.
        private bool CanRestoreHeldCard()
        {
            return CurrentState == HandState.Closed
                && !IsTransitioning
                && !CardenPauseMenu.IsPaused
                && (systemManager.Instance == null || !systemManager.Instance.IsAnyMenuOpen)
                && (DialogueManager.Instance == null || !DialogueManager.Instance.IsDialogueActive)
                && (ToolSystem.Instance == null || !ToolSystem.Instance.isInteractingWithObject);
        }

        /// <summary>
        /// Any hide reason lowers the card. Otherwise it rises only when the hand is closed and
        /// idle; if not, the card stays where it is.
        /// </summary>
        private void RefreshHeldCardVisibility()
        {
            if (mapHidesHeldCard || signHidesHeldCard || !heldCardRequestedVisible)
                AnimateHeldCardVisibility(false);
            else if (CanRestoreHeldCard())
                MoveHeldCardUp();
        }

        private void MoveHeldCardUp()
        {
            // The request is recorded even when the rise is blocked, so a later
            // RefreshHeldCardVisibility can still bring the card up.
            heldCardRequestedVisible = true;
            if (mapHidesHeldCard || signHidesHeldCard || IsReturningToHand) return;
            // Stay put while the player works at the craft table.
            var tool = ToolSystem.Instance;
            // At the craft table the card does not move, although the request is still recorded as
            // visible.
            if (tool != null && tool.isInteractingWithObject
                && tool.currentUseState == ToolSystem.ToolUsageState.CraftTable)
                return;

            AnimateHeldCardVisibility(true);
        }

        private void MoveHeldCardDown()
        {
            heldCardRequestedVisible = false;
            AnimateHeldCardVisibility(false);
        }

        /// <summary>
        /// DOKill ends any tween on the held card, including one started by AnimateReturnToHand,
        /// whose kill handler then clears the return flags without running its callback. The new
        /// tween has no ease set, so DOTween's default ease applies.
        /// </summary>
        private void AnimateHeldCardVisibility(bool visible)
        {
            NotifyHeldCardVisibility(visible);
            heldCardRect.DOKill();
            heldCardRect.DOAnchorPos(
                    heldCardStartPos + (visible ? (Vector2.up * heldCardMoveAmount) : Vector2.zero),
                    heldCardMoveDuration
                )
                .SetLink(heldCardRect.gameObject, LinkBehaviour.KillOnDestroy);
        }

        
        /// <summary>
        /// A card's last child is taken as its label, so the label search, the quantity bubble
        /// lookup and the preview labels all depend on that child order.
        /// </summary>
        GameObject GetCardLabel(RectTransform card)
        {
            if (card == null) return null;

            int count = card.childCount;
            if (count == 0) return null;

            int indexToCheck = count - 1;
            Transform t = card.GetChild(indexToCheck);

            if (t == null) return null;
            return t.gameObject;
        }
        
        /// <summary>
        /// Only the selected card shows its label, and only while the hand is open, idle and not
        /// closing; every other label is turned off.
        /// </summary>
        void UpdateCardLabels()
        {
            foreach (RectTransform card in cards)
            {
                GameObject label = GetCardLabel(card);
                if (label == null) continue;

                if (card == selectedCard &&
                    CurrentState == HandState.InventoryOpen &&
                    !IsTransitioning &&
                    !suppressLayout &&
                    !closingHand)
                {
                    label.SetActive(true);
                    continue;
                }

                label.SetActive(false);
            }
        }
        
        private IEnumerator DelayShowLabel()
        {
            yield return new WaitForSeconds(0.6f);
            inventoryLabelAnimator.SetBool("Show", false);
        }
        
        /// <summary>
        /// Steps in order: drop the held face of the old selection, clear the selection, hide
        /// labels and hover, then slide the holder down and the hand up together. The coroutine
        /// waits for the hand slide, then fans the cards out, re-enables layout and starts the
        /// hand's breathing motion.
        /// </summary>
        private IEnumerator OpenHandRoutine()
        {
            closingHand = false;
            if (selectedCard != null)
            {
                // Opening the inventory must not leave the held face over
                // its own card.
                HideHeldCard(selectedCard);
            }
            selectedCard = null;
            // Opening does not choose a card. Clear the cached selection so
            // dependent HUD/spawn logic cannot retain the prior hand's card.
            if (CardHandsLogic.Instance != null) CardHandsLogic.Instance.ClearOpeningSelection();
            HideAllCardLabels();
            // A collapsed group rising after it was selected should not
            // keep an inherited hover scale/offset.
            groupHoverAmounts.Clear();

            CardenSfx.Play(14);

            // Set before the slide, so LateUpdate stops its layout pass and no lifts or labels
            // show while the hand moves.
            suppressLayout = true;

            // The breathing tween moves handParent on y and would fight the slide, so it is
            // stopped before the slide begins.
            DOTween.Kill(SlideTweenId);
            DOTween.Kill(BreathTweenId);
            DOTween.Kill(HeldSlideTweenId);

            // Slide the held card holder away while the hand rises.
            heldCardParent
                .DOAnchorPos(heldClosedPosition, slideInDuration)
                .SetEase(Ease.OutCubic)
                .SetLink(heldCardParent.gameObject, LinkBehaviour.KillOnDestroy)
                .SetId(HeldSlideTweenId);
            
            yield return handParent
                .DOAnchorPos(openPosition, slideInDuration)
                .SetEase(Ease.OutCubic)
                .SetLink(handParent.gameObject, LinkBehaviour.KillOnDestroy)
                .SetId(SlideTweenId)
                .WaitForCompletion();

            // Hand fan-out chime
            if (Time.timeScale > 0f && soundManager.Instance != null)
                soundManager.Instance.PlaySFX("CardMenuSpread");

            // curveAngle starts from the closed value of zero, so the cards spread out from a
            // stack at the centre.
            yield return AnimateCurve(curveOpenAngle, curveDuration);

            suppressLayout = false;
            PlayBreathingEffect(handParent);
        }


        /// <summary>
        /// Drops the selected card back to normal scale, lowers the held card and clears both
        /// selection fields before a fresh layout.
        /// </summary>
        public void CloseHeldCard()
        {
            if (selectedCard != null)
            {
                HideHeldCard(selectedCard);
                selectedCard = null;
            }
            
            currentSelectedCard = null;
            
            HideAllCardLabels();
            PositionHand();
        }

        
        
        private IEnumerator CloseHandRoutine()
        {
            closingHand = true;
            // A click/toggle normally collapses while the pointer still hovers
            // the collapsed card, so give that withdrawal a brief sequential
            // beat before the hand's slide. Direct-key close has no hover.
            bool hadOpenGroupPreview = false;
            foreach (float hoverAmount in groupHoverAmounts.Values)
                if (hoverAmount > .01f) { hadOpenGroupPreview = true; break; }
            if (hadOpenGroupPreview)
            {
                float collapseElapsed = 0f;
                // Counted in unscaled time, so the 0.25 second beat also ends while the game is
                // paused.
                while (collapseElapsed < .25f)
                {
                    collapseElapsed += Time.unscaledDeltaTime;
                    yield return null;
                }
                // Clear the transient hover targets before the separate layout
                // targets, so group offsets and labels recover together.
                groupHoverAmounts.Clear();
                PositionHand();
            }
            HideAllCardLabels();

            CardenSfx.Play(15);

            suppressLayout = true;
            
            DOTween.Kill(SlideTweenId);
            DOTween.Kill(BreathTweenId);
            DOTween.Kill(HeldSlideTweenId);

            // Animate back to closed curve
            yield return AnimateCurve(0f, curveDuration);

            // The held card holder and the hand slide back together;
            // wait for the hand.
            Vector2 closedStored = new Vector2(openPosition.x, openPosition.y - slideDownDistance);
            heldCardParent
                .DOAnchorPos(heldOpenPosition, slideOutDuration)
                .SetEase(Ease.InCubic)
                .SetLink(heldCardParent.gameObject, LinkBehaviour.KillOnDestroy)
                .SetId(HeldSlideTweenId);

            yield return handParent
                .DOAnchorPos(closedStored, slideOutDuration)
                .SetEase(Ease.InCubic)
                .SetLink(handParent.gameObject, LinkBehaviour.KillOnDestroy)
                .SetId(SlideTweenId)
                .WaitForCompletion();

            // CloseRoutineSafe then calls CompleteHandTransition, which marks the hand Closed.
            suppressLayout = false;
        }
        
        //---------animation-related tweens------------//
        
        IEnumerator AnimateCurve(float target, float duration)
        {
            // Each tween step writes curveAngle and lays the hand out at once. DOTween's
            // WaitForCompletion also returns if the tween is killed, and the final assignment then
            // snaps curveAngle to the target either way.
            Tween t = DOTween.To(
                    () => curveAngle,
                    x => { curveAngle = x; PositionHand(); },
                    target,
                    duration
                )
                .SetEase(Ease.OutCubic)
                .SetId(CurveTweenId); // Stable ID

            yield return t.WaitForCompletion();

            curveAngle = target;
            PositionHand();
        }

        /// <summary>
        /// Only one breathing tween per hand exists, because of the shared id. The target moves
        /// between its current y and 8 units higher, 2.5 seconds each way, looping until killed.
        /// </summary>
        public void PlayBreathingEffect(RectTransform target)
        {
            DOTween.Kill(BreathTweenId);
            if (target == null)
                return;

            float amplitude = 8f;
            float duration = 2.5f;

            Vector2 currentPos = target.anchoredPosition;

            target.DOAnchorPosY(currentPos.y + amplitude, duration)
                .SetEase(Ease.InOutSine)
                .SetLoops(-1, LoopType.Yoyo)
                .SetLink(target.gameObject, LinkBehaviour.KillOnDestroy)
                .SetId(BreathTweenId);
                
        }

        /// <summary>
        /// Goes through SetHandState, so a request during a transition is queued rather than
        /// started.
        /// </summary>
        public void OpenUtilityHandFinal()
        {
            SetHandState(HandState.InventoryOpen);
        }
        
        /// Slides the hand up into its open pose for a storage box without
        /// changing the hand state.
        public void RevealStorageHand()
        {
            DOTween.Kill(SlideTweenId);
            DOTween.Kill(BreathTweenId);
            // Start from the closed position.
            handParent.anchoredPosition = openPosition - Vector2.up * slideDownDistance;
            handParent
                .DOAnchorPos(openPosition, slideInDuration)
                .SetEase(Ease.OutCubic)
                .SetLink(handParent.gameObject, LinkBehaviour.KillOnDestroy)
                .SetId(SlideTweenId)
                .OnComplete(() =>
                {
                    // Breathe only if the active storage box still shows the hand.
                    if (CardStorageBox.Active != null
                        && !CardStorageBox.Active.IsHandHidden) PlayBreathingEffect(handParent);
                });
        }

        /// <summary>
        /// The default-hand check runs before the close starts, so the selection it makes is in
        /// place when the hand closes.
        /// </summary>
        public void CloseUtilityHandFinal()
        {
            // Make sure a usable card is selected before closing.
            RestoreDefaultHandIfNeeded();
            // If still showing InventoryTags, hide it
            HideInventoryLabel();
            SetHandState(HandState.Closed);
        }

        // Ends any terminal interaction and waits until the hand has fully
        // closed before a cinematic may start.
        public static System.Collections.IEnumerator CloseTerminalHandBeforeCinematic()
        {
            // Ends the terminal interaction first, then waits until the hand reports Closed and
            // idle, or is destroyed or disabled. The spawn counter is reset whether or not a hand
            // exists.
            var tool = ToolSystem.Instance;
            if (tool != null)
            {
                tool.EndTerminalInteraction();
                tool.isInteractingWithObject = false;
                if (tool.SystemManagerScript != null)
                    tool.SystemManagerScript.isUtilityHandOpen = false;
            }
            var hand = Instance;
            if (hand != null)
            {
                hand.CloseUtilityHandFinal();
                while (hand != null && hand.isActiveAndEnabled
                       && (hand.IsTransitioning
                           || hand.CurrentState != HandState.Closed))
                    yield return null;
            }
            // Reset the hand spawn counter for the cinematic.
            if (CardManager.Instance != null)
                CardManager.Instance.spawnHand = 0;
        }
                

        /// <summary>
        /// Ignored while a purchase pack has focus, before the hand is fully open, or for an index
        /// outside the row or a null card. Picking the selected card again only acknowledges its
        /// sheen. Otherwise the old card is lowered, the CardID is synced, and the new card is
        /// brought to the front, popped and labelled.
        /// </summary>
        public void SelectIndex(int index)
        {
            if (BoatPurchasePack.IsFocused) return;
            // A selection only applies when the hand is open and idle,
            // never mid open/close tween.
            if (CurrentState != HandState.InventoryOpen || suppressLayout) return;
            if (index < 0 || index >= cards.Count) return;

            RectTransform card = cards[index];
            if (card == null) return;
            if (card == selectedCard)
            {
                var info = card.GetComponentInChildren<cardInfo>();
                // Reselecting the focused card acknowledges its purchase sheen.
                PurchasedCardSheen.Acknowledge(card, info != null ? info.cardID : null);
                return;
            }

            // Return the previously selected card to normal size
            if (selectedCard != null)
            {
                HideHeldCard(selectedCard);
            }

            selectedCard = card;

            // Keep currentSelectedCard in sync
            var cardInfo = selectedCard.GetComponentInChildren<cardInfo>();
            currentSelectedCard = cardInfo != null ? cardInfo.cardID : null;
            PurchasedCardSheen.Acknowledge(selectedCard, currentSelectedCard);

            BringCardToFront(selectedCard);
            PlaySelectionPop(selectedCard);
            UpdateCardLabels();
        }
                

        /// <summary>
        /// Restarts the card's scale from 0.94 times selectedScale, rises to 1.08 times in 0.08
        /// seconds and settles in 0.14 seconds; with selectedScale 1.15 that runs 1.081, 1.242,
        /// then 1.15. SetUpdate(true) runs it on unscaled time, so it also plays while paused. It
        /// does not start the breathing loop.
        /// </summary>
        private void PlaySelectionPop(RectTransform card)
        {
            DOTween.Kill(ScaleId(card));
            DOTween.Kill(BreathId(card));

            card.localScale = Vector3.one * selectedScale * 0.94f;

            DOTween.Sequence()
                .Append(card.DOScale(selectedScale * 1.08f, 0.08f).SetEase(Ease.OutCubic))
                .Append(card.DOScale(selectedScale, 0.14f).SetEase(Ease.OutQuad))
                .SetTarget(card)
                .SetId(ScaleId(card))
                .SetUpdate(true)
                .SetLink(card.gameObject, LinkBehaviour.KillOnDestroy);
        }
            
        /// Re-shows the currently selected card as the held card.
        public void ShowCurrentHeldCard()
        {
            if (selectedCard == null) return;
            ShowHeldCard(selectedCard);
        }

        /// <summary>
        /// Breathes from the card's current scale: at 1.15 with breathingScaleAmount 0.03 it moves
        /// between 1.15 and 1.18, taking half of breathingDuration each way.
        /// </summary>
        private void StartSelectedBreathing(RectTransform card)
        {
            if (card == null) return;

            DOTween.Kill(BreathId(card));

            float breatheScale = card.localScale.x + breathingScaleAmount;

            card.DOScale(breatheScale, breathingDuration * 0.5f)
                .SetEase(Ease.InOutSine)
                .SetLoops(-1, LoopType.Yoyo)
                .SetLink(card.gameObject, LinkBehaviour.KillOnDestroy)
                .SetId(BreathId(card));
        }
        
        /// <summary>
        /// Sets the "InventoryLabel" animator flag on inventoryLabelAnimator.
        /// </summary>
        public void ShowInventoryLabel()
        {
            InventoryTagShow = true;
            inventoryLabelAnimator.SetBool("InventoryLabel", true);
        }

        /// <summary>
        /// Hiding saves each target's CanvasGroup alpha, interactable and raycast settings, then
        /// makes it invisible and inert. Showing writes the saved values back and clears the list.
        /// </summary>
        public void SetPausePresentationHidden(bool hidden)
        {
            GameObject labelTarget = inventoryLabel;
            // Hides the hand and its label behind a pause presentation and
            // restores their previous canvas state afterwards.
            void Hide(GameObject target)
            {
                if (target == null) return;
                var group = target.GetComponent<CanvasGroup>();
                if (group == null) group = target.AddComponent<CanvasGroup>();
                // A target already in the list is skipped, so its saved state is not overwritten
                // with the hidden values.
                foreach (var state in pausePresentation)
                    if (state.group == group) return;
                pausePresentation.Add((group, group.alpha, group.interactable, group.blocksRaycasts));
                group.alpha = 0f;
                group.interactable = false;
                group.blocksRaycasts = false;
            }

            if (!hidden)
            {
                foreach (var state in pausePresentation)
                    if (state.group != null)
                    {
                        state.group.alpha = state.alpha;
                        state.group.interactable = state.interactable;
                        state.group.blocksRaycasts = state.blocksRaycasts;
                    }
                pausePresentation.Clear();
                return;
            }

            // Only an open (or moving) hand is hidden, and only once.
            if (pausePresentation.Count > 0
                || (CurrentState != HandState.InventoryOpen && !IsTransitioning))
                return;
            Hide(handParent != null ? handParent.gameObject : null);
            Hide(labelTarget);
        }

        public void HideInventoryLabel()
        {
            InventoryTagShow = false;
            if (inventoryLabelAnimator != null)
                inventoryLabelAnimator.SetBool("InventoryLabel", false);
        }

        /// <summary>
        /// Runs after leaving an expanded group: clears hover, hides the return card, stops scale
        /// tweens and resets every card to full size and visibility, then rebuilds layout, sibling
        /// order, labels and heading. Stopping the tweens leaves the selected card at scale one.
        /// </summary>
        public void RestoreMainHandAfterGroup()
        {
            groupHoverAmounts.Clear();
            if (groupReturnView != null) groupReturnView.gameObject.SetActive(false);
            if (groupRenameView != null)
                groupRenameView.gameObject.SetActive(CardHandGroups.Shared.HasExpandedGroup
                    && CardHandGroups.Shared.IsEditing
                    && CardHandGroups.Shared.NameFocused
                    && CurrentState == HandState.InventoryOpen && !IsTransitioning);
            foreach (var card in cards)
            {
                if (card == null) continue;
                DOTween.Kill(ScaleId(card));
                DOTween.Kill(BreathId(card));
                card.localScale = Vector3.one;
                if (groupCardVisibility.TryGetValue(card, out var visibility))
                {
                    visibility.alpha = 1f;
                    visibility.blocksRaycasts = true;
                }
            }
            PositionHand();
            RestoreHandSiblingOrder();
            BringCardToFront(selectedCard);
            UpdateCardLabels();
            UpdateInventoryHeading();
        }

        public void FocusGroupName()
        {
            // Focus moves off the cards and onto the name, so the selection is cleared and the
            // return card loses focus.
            if (!CardHandGroups.Shared.HasExpandedGroup || !CardHandGroups.Shared.IsEditing) return;
            if (selectedCard != null) HideHeldCard(selectedCard);
            selectedCard = null;
            currentSelectedCard = null;
            CardHandGroups.Shared.ReturnFocused = false;
            CardHandGroups.Shared.NameFocused = true;
            HideAllCardLabels();
            PositionHand();
        }

        public void EditFocusedGroupName()
        {
            // Runs only when the name has focus and the editor exists; it loads the current name
            // and gives the field keyboard focus.
            if (!CardHandGroups.Shared.NameFocused || groupNameInput == null) return;
            groupNameInput.SetTextWithoutNotify(CardHandGroups.Shared.ExpandedName);
            groupNameInput.Select();
            groupNameInput.ActivateInputField();
        }

        public void FocusGroupReturn()
        {
            // Focus moves from the cards to the return card, clearing the selection and the name
            // focus.
            if (!CardHandGroups.Shared.HasExpandedGroup) return;
            if (selectedCard != null) HideHeldCard(selectedCard);
            selectedCard = null;
            currentSelectedCard = null;
            CardHandGroups.Shared.ReturnFocused = true;
            CardHandGroups.Shared.NameFocused = false;
            HideAllCardLabels();
            PositionHand();
        }
        
        // -------------------- MAIN HAND SYSTEM METHODS --------------------
        public void ResetSelectionToHand()
        {
            // Hide current selected card
            if (selectedCard != null)
            {
                // The card drops to normal scale and the held card is lowered before the selection
                // is cleared.
                HideHeldCard(selectedCard);
                selectedCard = null;
            }

            // Reset selected index
            currentSelectedCard = null;

            // Recalculate positions so nothing is offset or layered wrong
            PositionHand();
            // This runs with currentSelectedCard already cleared.
            RestoreDefaultHandIfNeeded();
        }
        
        public void RemoveCardByCardID(CardID cardID)
        {
            // Default-hand cards are not removed by this method.
            if (cardID != null && cardID.IsDefaultHand) return;
            if (cardID == null)
                return;

            // The search runs from the end of the row and stops after the first match, so only the
            // last card with this CardID is removed.
            for (int i = cards.Count - 1; i >= 0; i--)
            {
                var rt = cards[i];
                if (rt == null)
                    continue;

                cardInfo ci = rt.GetComponentInChildren<cardInfo>();
                if (ci == null)
                    continue;

                if (ci.cardID == cardID)
                {
                    // Matching by CardID as well counts the removal as a deselection when the
                    // selection fields point at this CardID through another card.
                    bool wasSelected =
                        rt == selectedCard ||
                        currentSelectedCard == cardID;

                    // Remove the card's tweens
                    DOTween.Kill(rt);

                    Destroy(rt.gameObject);
                    cards.RemoveAt(i);

                    if (wasSelected)
                    {
                        selectedCard = null;
                        currentSelectedCard = null;

                        RestoreDefaultHandIfNeeded();
                    }
                    PositionHand();
                    return;
                }
            }
        }

        // -------------------- HELPER METHODS --------------------

        /// Bring a card to the front (last sibling). For a collapsed group,
        /// every member of the group comes forward together, preserving
        /// their relative order, so a lower card's text never draws over
        /// the cards above it.
        private void BringCardToFront(RectTransform card)
        {
            if (card == null) return;

            // Collapsed groups move all their members.
            if (CurrentState == HandState.InventoryOpen
                && CardHandGroups.Shared.CollapsedName(card) != null)
            {
                CardHandGroups.Shared.Layout(
                    cards, out int[] slots, out _, out _);
                int ci = cards.IndexOf(card);
                if (ci >= 0)
                {
                    // Members are moved in descending index order, which leaves lower-index
                    // members above higher-index ones, and the chosen card is moved last so it
                    // ends on top.
                    for (int i = cards.Count - 1; i >= 0; i--)
                    {
                        if (cards[i] == null || slots[i] != slots[ci]
                            || cards[i] == card) continue;
                        cards[i].SetAsLastSibling();
                    }
                }
            }
            card.SetAsLastSibling();
        }

        /// <summary>
        /// Hidden cards have slot −1 and sort first, so they draw behind the rest. With slots [0,
        /// 1, 1] and depths [0, 0, 1] the order is card 0, card 2, card 1, which puts the
        /// depth-zero front card on top of its slot.
        /// </summary>
        private void RestoreHandSiblingOrder()
        {
            CardHandGroups.Shared.Layout(
                cards, out int[] slots, out int[] depths, out _);

            var renderOrder = new List<int>();
            for (int i = 0; i < cards.Count; i++)
                if (cards[i] != null) renderOrder.Add(i);

            // Order by slot, then by depth (deepest first), so a group's
            // rear-to-front order never depends on the previous selection.
            renderOrder.Sort((a, b) =>
            {
                int slot = slots[a].CompareTo(slots[b]);
                return slot != 0 ? slot : depths[b].CompareTo(depths[a]);
            });
            for (int i = 0; i < renderOrder.Count; i++)
                cards[renderOrder[i]].SetAsLastSibling();
        }

        // Hide all card labels
        private void HideAllCardLabels()
        {
            // Turns off the last child of every card in the row.
            foreach (RectTransform card in cards)
            {
                GameObject label = GetCardLabel(card);
                if (label != null)
                    label.SetActive(false);
            }
        }

        /// <summary>
        /// A request made during a transition replaces any earlier queued one. A request for the
        /// state already in progress is queued as well, but CompleteHandTransition drops it because
        /// it equals the state just reached.
        /// </summary>
        public void SetHandState(HandState newState)
        {
            // If we're already busy, store the latest request and exit
            if (IsTransitioning)
            {
                pendingHandState = newState;
                return;
            }

            // Ignore duplicate requests
            if (CurrentState == newState)
                return;

            // Mark transition started
            IsTransitioning = true;

            if (newState == HandState.Closed)
            {
                // The wrappers call CompleteHandTransition only after the routine ends, which is
                // where CurrentState changes and IsTransitioning clears.
                StartCoroutine(CloseRoutineSafe());
            }
            else if (newState == HandState.InventoryOpen)
            {
                StartCoroutine(OpenRoutineSafe());
            }
        }
        private IEnumerator OpenRoutineSafe()
        {
            yield return OpenHandRoutine();
            CompleteHandTransition(HandState.InventoryOpen);
        }

        private IEnumerator CloseRoutineSafe()
        {
            yield return CloseHandRoutine();
            CompleteHandTransition(HandState.Closed);
        }

        /// <summary>
        /// Sets the state and clears the transition flag. It replays a queued request that differs
        /// from the new state; otherwise it shows the selected label on open, and on close it puts
        /// back the default or secondary tool action map when the utility hand map is active.
        /// </summary>
        private void CompleteHandTransition(HandState state)
        {
            CurrentState = state;
            IsTransitioning = false;
            if (HomeEditorManager.Instance != null && HomeEditorManager.Instance.isEditorOpen)
                ActionMapManager.Instance?.ApplyEditorInputOwnership();

            if (pendingHandState.HasValue && pendingHandState.Value != state)
            {
                HandState next = pendingHandState.Value;
                pendingHandState = null;
                SetHandState(next);
            }
            else
            {
                pendingHandState = null;

                if (state == HandState.InventoryOpen)
                    UpdateCardLabels();

                if (state == HandState.Closed &&
                    ActionMapManager.Instance != null &&
                    ActionMapManager.Instance.actionMap1Name == "UtilityHandMap")
                {
                    if (ToolSystem.Instance != null && ToolSystem.Instance.currentTool == ToolSystem.ToolType.FishingRod)
                        ActionMapManager.Instance.EnableSecondaryToolMap();
                    else
                        ActionMapManager.Instance.EnableDefaultMap();
                }
            }
        }

        /// <summary>
        /// Brings the card to the front, scales it to selectedScale and, once the scale tween
        /// completes, starts breathing from that scale. It also asks for the held card to rise.
        /// </summary>
        public void ShowHeldCard(RectTransform card)
        {
            if (card == null) return;

            DOTween.Kill(ScaleId(card));
            DOTween.Kill(BreathId(card));

            BringCardToFront(card);

            card.DOScale(selectedScale, selectedTweenDuration)
                .SetEase(Ease.OutQuad)
                .SetLink(card.gameObject, LinkBehaviour.KillOnDestroy)
                .SetId(ScaleId(card))
                .OnComplete(() => StartSelectedBreathing(card));

            MoveHeldCardUp();
        }

        /// <summary>
        /// Sets the card's scale to one at once and rebuilds sibling order, then asks for the held
        /// card to go down.
        /// </summary>
        public void HideHeldCard(RectTransform card)
        {
            if (card == null) return;

            DOTween.Kill(ScaleId(card));
            DOTween.Kill(BreathId(card));

            card.localScale = Vector3.one;

            card.DOScale(1f, selectedTweenDuration)
                .SetEase(Ease.OutQuad)
                .SetLink(card.gameObject, LinkBehaviour.KillOnDestroy)
                .SetId(ScaleId(card));

            RestoreHandSiblingOrder();
            MoveHeldCardDown();
        }
        /// <summary>
        /// Uses the card with id 31 from CardManager, only in the normal backpack and only when it
        /// is unlocked and has a prefab. The card is found in the row or added, the hand logic's
        /// child list is refreshed and its previous selection set. The held card shows only when
        /// the hand is closed and idle.
        /// </summary>
        public void ForceSelectHandCard()
        {
            CardManager manager = CardManager.Instance;
            if (manager == null || !manager.IsNormalInventory) return;
            CardID defaultHand = manager.GetCardById(31);
            if (!CardManager.IsDefaultHandUnlocked(defaultHand)
                || defaultHand.cardPrefab == null) return;

            RectTransform match = null;

            foreach (var rt in cards)
            {
                if (rt == null) continue;

                cardInfo info = rt.GetComponentInChildren<cardInfo>();
                if (info != null && info.cardID == defaultHand)
                {
                    match = rt;
                    break;
                }
            }

            if (match == null)
            {
                match = AddCardPrefab(defaultHand.cardPrefab).GetComponent<RectTransform>();
                manager.CardHandsLogicScript?.UpdateChildObjectsArray();
            }

            if (selectedCard != null && selectedCard != match)
            {
                HideHeldCard(selectedCard);
            }

            selectedCard = match;
            currentSelectedCard = defaultHand;
            if (manager.CardHandsLogicScript != null)
                manager.CardHandsLogicScript.previouslySelectedObject = match.gameObject;

            UpdateCardLabels();

            if (CurrentState == HandState.Closed
                && !IsTransitioning)
            {
                ShowHeldCard(match);
            }
        }

        /// <summary>
        /// Rejects cards that may not show in the hand, taking the editor state into account, and
        /// cards that are not usable. Otherwise it finds the card, searching inactive children too,
        /// or adds it. The selection and the hand logic's selection are set, and the held card
        /// shows whenever the hand is closed, even mid-transition.
        /// </summary>
        public void SelectInteractionCard(CardID card)
        {
            if (!CardManager.CanShowInHand(card,
                HomeEditorManager.Instance != null
                && HomeEditorManager.Instance.isEditorOpen)) return;
            if (!WrongCardSwitch.IsUsable(card)) return;
            RectTransform match = null;
            foreach (var rt in cards)
                if (rt != null && rt.GetComponentInChildren<cardInfo>(true)?.cardID == card)
                {
                    match = rt; break;
                }
            if (match == null)
                match = AddCardPrefab(card.cardPrefab).GetComponent<RectTransform>();
            if (selectedCard != null && selectedCard != match)
                HideHeldCard(selectedCard);
            selectedCard = match;
            currentSelectedCard = card;
            // Keep the hand logic's selection on the same card.
            CardManager.Instance?.CardHandsLogicScript
                ?.SyncInteractionSelection(match);
            PurchasedCardSheen.Acknowledge(match, card);
            UpdateCardLabels();
            if (CurrentState == HandState.Closed)
                ShowHeldCard(match);
        }

        /// <summary>
        /// In the normal backpack, outside storage boxes, a selection that cannot be shown, is
        /// locked or, for a card other than the default hand, has no quantity or durability left,
        /// is replaced by the default hand. For example, a card with quantity 0 selects the default
        /// hand, then starts the hand card action when that card is unlocked.
        /// </summary>
        void RestoreDefaultHandIfNeeded()
        {
            // A storage restock is a temporary supply. Never promote or spend
            // its selected card into the player's permanent backpack.
            if (CardStorageBox.Active != null) return;
            // Only meaningful for the normal backpack.
            var cm = CardManager.Instance;
            if (cm == null || !cm.IsNormalInventory) return;
            // Keep the current card if it can still be shown and used.
            bool usableSelection = CardManager.CanShowInHand(currentSelectedCard, false)
                && !currentSelectedCard.isLocked
                && (currentSelectedCard.IsDefaultHand
                    || (currentSelectedCard.quantity > 0
                        && currentSelectedCard.CanUseDurability));
            if (!usableSelection)
            {
                ForceSelectHandCard();

                // Start the card action flow for the default hand
                if (currentSelectedCard != null && CardManager.IsDefaultHandUnlocked(currentSelectedCard))
                {
                    cardActionsLogic.Instance?.callHandCard();
                }
            }
        }
        /// <summary>
        /// Lowers the selected card's held visual and resets its scale; the selection itself stays.
        /// </summary>
        public void HideCurrentHeldCard()
        {
            if (selectedCard == null) return;
            HideHeldCard(selectedCard);
        }

        /// <summary>
        /// Warns and returns when either selection field is empty. Otherwise it replays
        /// ShowHeldCard on the selected card and refreshes the labels.
        /// </summary>
        public void ForceRefreshHeldCard()
        {
            if (CurrentSelectedCard == null)
            {
                Debug.LogWarning("ForceRefreshHeldCard called with no CardID selected.");
                return;
            }

            if (selectedCard == null)
            {
                Debug.LogWarning("ForceRefreshHeldCard called with no RectTransform selected.");
                return;
            }

            // Force reapply selection visuals (scale + breathing)
            ShowHeldCard(selectedCard);

            // Optional but helps keep UI in sync
            UpdateCardLabels();
        }
    }
