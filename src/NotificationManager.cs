/*
 * Runs the game's on-screen notifications: a quest dropdown panel that slides down from the top of
 * the root canvas, quest started and completed animator states, a tutorial side note that closes
 * after a delay, and item pickup popups that stack, drift upward and expire. The dropdown's
 * position comes from one progress value between 0 and 1, which DOTween animates and
 * RefreshDropdownLayout turns into an anchored position every time canvases render. Popups are
 * tracked in instantiatedObjects, with an expiry time for each in itemExpiry. ShowItem places each
 * new popup in a free horizontal lane or lifts the existing stack, and LateUpdate moves and
 * destroys them. Awake sets the static Instance, and questAnimationProtectedUntil makes dropdown
 * retraction wait for the quest-complete animation.
 */
using System.Collections.Generic;
using UnityEngine.EventSystems;
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using DG.Tweening;
using System;
using System.Linq;
using System.Collections;

public class NotificationManager : MonoBehaviour
{
    /// <summary>
    /// Seconds of counted visibility before the tutorial note closes itself.
    /// ShouldCollapseTutorialNote treats negative values as zero.
    /// </summary>
    [SerializeField, Min(0f)] private float tutorialSideAlertDelay = 4f;
    private bool isPlaying = false;

    private Queue<Action> notificationQueue = new Queue<Action>();
    private Sequence questDropdownSequence;
    private Coroutine questCompleteRoutine;
    private Coroutine questStartedRoutine;
    /// <summary>
    /// Unscaled time at which the quest-complete animation ends. PlayQuestNotificationComplete sets
    /// it to now plus 3 seconds, and the dropdown show and hide methods read it to lengthen or
    /// defer retraction.
    /// </summary>
    private float questAnimationProtectedUntil;
    [SerializeField] private float animationDuration = 0.5f;
    [SerializeField] private float stayTime = 2f;
    /// <summary>
    /// At 0 the panel sits hidden above the canvas top and at 1 it is fully dropped. MoveDropdown
    /// animates it and RefreshDropdownLayout interpolates between the two end positions.
    /// </summary>
    private float dropdownProgress;
    private CanvasGroup dropdownVisibility;
    private RectTransform dropdownCanvas;
    /// <summary>
    /// The panel's authored local scale, captured once. RefreshDropdownLayout resets to it before
    /// measuring, so fit-to-width shrinking never compounds across refreshes.
    /// </summary>
    private Vector3 dropdownScale;
    /// <summary>
    /// The compass bar hidden while the dropdown shows. Keeping the reference makes the restore act
    /// on the same object even if NPCCompassBar.Instance changes in between.
    /// </summary>
    private NPCCompassBar suppressedLocator;

    public Animator tutorialMenuAnim;
    public string CurrentTutorialMessage { get; private set; }
    public bool TutorialNoteCollapsed { get; private set; }
    /// <summary>
    /// Counts only frames in which the note is open and nothing blocks it. SetTutorialText resets
    /// it when the message changes.
    /// </summary>
    private float tutorialNoteVisibleSeconds;

    [SerializeField] private RectTransform notificationPanel;
    [SerializeField] private TextMeshProUGUI questNotificationLabel;
    [SerializeField] private TextMeshProUGUI questNotificationTitleLabel;
    [SerializeField] private TextMeshProUGUI TutorialNotificationLabel;
    [SerializeField] private TextMeshProUGUI TutorialNotificationTitleLabel;
    /// <summary>
    /// Both end positions are recomputed on every refresh, so canvas resizes are picked up
    /// mid-animation.
    /// </summary>
    private Vector2 originalPos;
    private Vector2 movedDownPos;

    public Animator questNotificationAnim;
    public Animator TutorialNotificationAnim;

    public GameObject uiPrefab;
    public RectTransform parentUIObject;
    public Sprite IronBubble, PebbleBubble, RockBubble, CoalBubble, BranchBubble, LogBubble,
                 AppleBubble, NutsBubble, BambooBubble, BerriesBubble, GrassBubble, MushroomBubble, WaterBubble, PaperBubble,
                 DirtBubble, WaterCanBubble, NetBubble, TentBubble, CookedFoodBubble, MeatBubble, PepperBubble, FishBubble,
                 KabobBubble, HammerBubble, RadioBubble, HandBubble, SeedBubble, SeedBubbleBlack, SeedFlagBackground, AxeBubble, PickAxeBubble, ShovelBubble,
                 SlingshotBubble, BasicBubble, BatteryBubble, FishingRodBubble, GlassBubble,
                 HandleBubble, KeyBubble, LadderBubble, TntBubble, TorchBubble, CarrotBubble,
                 defaultSprite, MailBubble, CookedMeat, CookedFish, CookedKabob;
    /// <summary>
    /// Each popup sound uses a random pitch between x and y.
    /// </summary>
    [SerializeField] private Vector2 itemPopupPitchRange = new Vector2(0.94f, 1.12f);
    /// <summary>
    /// One tint material per seed colour, shared by every popup with that colour. OnDisable
    /// destroys them all.
    /// </summary>
    private readonly Dictionary<Color32, Material> seedBubbleMaterials = new Dictionary<Color32, Material>();
    
    public static NotificationManager Instance { get; private set; }

    /// <summary>
    /// Returns false without calling CecilHintNote when the manager is inactive, the message is
    /// blank, or the panel or label is unassigned. Otherwise it returns CecilHintNote's own result.
    /// </summary>
    public bool ShowGuidanceHint(string message)
    {
        if(!isActiveAndEnabled || string.IsNullOrWhiteSpace(message) || notificationPanel == null || questNotificationLabel == null) return false;
        return CecilHintNote.TryShow(message, notificationPanel, questNotificationLabel, questNotificationTitleLabel);
    }

    public void DismissGuidanceHint() => CecilHintNote.Dismiss();

    /// <summary>
    /// Clears Instance only when it refers to this object, so a destroyed duplicate leaves the live
    /// singleton in place.
    /// </summary>
    private void OnDestroy()
    {
        if(Instance == this) Instance = null;
    }

    private void HideLocatorForDropdown()
    {
        if(suppressedLocator == null) suppressedLocator = NPCCompassBar.Instance;
        suppressedLocator?.SetHiddenForAlert(true);
    }

    private void RestoreLocatorAfterDropdown()
    {
        if(suppressedLocator != null) suppressedLocator.SetHiddenForAlert(false);
        suppressedLocator = null;
    }

    /// <summary>
    /// Destroys every owned popup, kills the dropdown tweens and snaps the panel back to hidden.
    /// RefreshDropdownLayout runs while still subscribed, which leaves alpha at 0. Seed materials
    /// are destroyed last, after the popups that used them are gone.
    /// </summary>
    private void OnDisable()
    {
        foreach (RectTransform item in instantiatedObjects)
        {
            if (OwnsPopup(item)) { item.DOKill(); Destroy(item.gameObject); }
        }
        instantiatedObjects.Clear();
        itemExpiry.Clear();
        questDropdownSequence?.Kill();
        if (notificationPanel != null)
        {
            notificationPanel.DOKill();
            dropdownProgress = 0f;
            RefreshDropdownLayout();
        }
        Canvas.willRenderCanvases -= RefreshDropdownLayout;
        RestoreLocatorAfterDropdown();
        foreach (Material material in seedBubbleMaterials.Values) Destroy(material);
        seedBubbleMaterials.Clear();
    }

    /// <summary>
    /// Example: with delay 4, a note visible for 3.9 s stays open and at 4.0 s collapses. With
    /// delay -1 the delay counts as 0, so a note with a message collapses at once.
    /// </summary>
    public static bool ShouldCollapseTutorialNote(float visibleSeconds, float delay, bool hasMessage) => hasMessage && visibleSeconds >= Mathf.Max(0f, delay);

    /// <summary>
    /// Runs every LateUpdate. Once the note has collapsed, it forces Open to false each frame until
    /// SetTutorialText supplies a different message.
    /// </summary>
    private void UpdateTutorialNoteCollapse()
    {
        if(tutorialMenuAnim == null || string.IsNullOrWhiteSpace(CurrentTutorialMessage)) return;
        if(TutorialNoteCollapsed)
        {
            tutorialMenuAnim.SetBool("Open", false);
            return;
        }
        // The timer pauses while the note is closed, the game is paused, or an intro, dialogue,
        // sleep or open menu is active.
        if(!tutorialMenuAnim.GetBool("Open") || CardenPauseMenu.IsPaused || BoatWakeUpIntro.BlocksConversation || (DialogueManager.Instance != null && DialogueManager.Instance.IsDialogueActive) || (SleepManager.Instance != null && SleepManager.Instance.isSleeping) || (systemManager.Instance != null && systemManager.Instance.IsAnyMenuOpen)) return;
        TestingHand hand = TestingHand.Instance;
        if(hand != null && (hand.IsTransitioning || hand.CurrentState == TestingHand.HandState.InventoryOpen)) return;
        tutorialNoteVisibleSeconds += Time.deltaTime;
        if(!ShouldCollapseTutorialNote(tutorialNoteVisibleSeconds, tutorialSideAlertDelay, true)) return;
        TutorialNoteCollapsed = true;
        tutorialMenuAnim.SetBool("Open", false);
    }

    /// <summary>
    /// Pairs with the unsubscribe in OnDisable. Awake has already run InitializeDropdownLayout, so
    /// the refresh has the canvas it needs.
    /// </summary>
    private void OnEnable()
    {
        Canvas.willRenderCanvases += RefreshDropdownLayout;
        RefreshDropdownLayout();
    }

    /// <summary>
    /// Anchors the panel at top-centre, so positions from DropdownTopPosition are measured from the
    /// top edge. It also makes the CanvasGroup non-interactive, so the panel never blocks clicks.
    /// </summary>
    private void InitializeDropdownLayout()
    {
        if (notificationPanel == null) return;
        Canvas canvas = notificationPanel.GetComponentInParent<Canvas>();
        if (canvas == null) return;
        dropdownCanvas = canvas.rootCanvas.transform as RectTransform;
        dropdownScale = notificationPanel.localScale;
        notificationPanel.anchorMin = notificationPanel.anchorMax = new Vector2(.5f, 1);
        dropdownVisibility = notificationPanel.GetComponent<CanvasGroup>();
        if (dropdownVisibility == null) dropdownVisibility = notificationPanel.gameObject.AddComponent<CanvasGroup>();
        dropdownVisibility.interactable = dropdownVisibility.blocksRaycasts = false;
        RefreshDropdownLayout();
    }

    /// <summary>
    /// Converts the panel's width into root-canvas units through the combined matrix, then fits it
    /// within the canvas minus 48 units without ever enlarging it. Example: a 1000-wide canvas
    /// leaves 952. A panel 1200 units wide gets scale 952/1200 ≈ 0.79, while an 800-wide panel
    /// keeps scale 1.
    /// </summary>
    private void RefreshDropdownLayout()
    {
        if (notificationPanel == null || dropdownCanvas == null || dropdownVisibility == null) return;
        CecilHintNote.CenterMessage(notificationPanel, questNotificationLabel, notificationPanel.Find("Icon")?.GetComponent<Image>());
        notificationPanel.localScale = dropdownScale;
        var toDropdownCanvas = dropdownCanvas.worldToLocalMatrix * notificationPanel.localToWorldMatrix;
        float canvasWidth = dropdownCanvas.rect.width - 48f;
        float unscaledWidth = Mathf.Max(1f, notificationPanel.rect.width * toDropdownCanvas.MultiplyVector(Vector3.right).magnitude);
        float scale = Mathf.Min(1f, Mathf.Max(1f, canvasWidth) / unscaledWidth);
        notificationPanel.localScale = dropdownScale * scale;
        Bounds bounds = RectTransformUtility.CalculateRelativeRectTransformBounds(notificationPanel);
        float visualHeight = toDropdownCanvas.MultiplyVector(Vector3.up).magnitude * scale;
        // The hidden position puts the panel's lowest bound 32 units above the canvas top. The
        // shown position puts its top edge 24 units below the canvas top.
        originalPos = DropdownTopPosition(32f - bounds.min.y * visualHeight);
        movedDownPos = DropdownTopPosition(-24f - notificationPanel.rect.yMax * visualHeight);
        notificationPanel.anchoredPosition = Vector2.LerpUnclamped(originalPos, movedDownPos, dropdownProgress);
        // Alpha is 0 only at exactly 0, so the panel stays fully visible throughout its motion.
        dropdownVisibility.alpha = dropdownProgress <= 0f ? 0f : 1f;
    }

    /// <summary>
    /// Takes the point at the root canvas's horizontal centre, offset units above its top edge, and
    /// converts it into the parent's space. It then subtracts the anchor reference point (parent
    /// rect min plus size times anchorMin), which makes the result usable as anchoredPosition.
    /// </summary>
    private Vector2 DropdownTopPosition(float offset)
    {
        var parent = notificationPanel.parent as RectTransform;
        var topCenter = dropdownCanvas.TransformPoint(new Vector3(dropdownCanvas.rect.center.x, dropdownCanvas.rect.yMax + offset));
        var parentLocal = parent.InverseTransformPoint(topCenter);
        var parentAnchorBasis = parent.rect.min + Vector2.Scale(parent.rect.size, notificationPanel.anchorMin);
        return (Vector2)parentLocal - parentAnchorBasis;
    }

    /// <summary>
    /// Tweens the progress value rather than the position, so the layout is recomputed on every
    /// update. SetTarget lets notificationPanel.DOKill stop it, and SetUpdate(true) keeps it moving
    /// while time is paused.
    /// </summary>
    private Tween MoveDropdown(float target) => DOTween.To(() => dropdownProgress, value => dropdownProgress = value, target, animationDuration)
        .SetTarget(notificationPanel).SetUpdate(true).SetEase(Ease.InOutCubic).OnUpdate(RefreshDropdownLayout);

    /// <summary>
    /// Other code can add entries, but an entry only counts as a live popup while it is also a key
    /// in itemExpiry.
    /// </summary>
    [NonSerialized] public readonly List<RectTransform> instantiatedObjects = new List<RectTransform>();
    private readonly Dictionary<RectTransform, float> itemExpiry = new Dictionary<RectTransform, float>();
    public float destroyDelay = 5f;
    public float moveDistance = 100f;
    public float moveDuration = 5f;
    public float spacing = 10f;
    public float horizontalRandomRange = 200f;

    /// <summary>
    /// Rejects destroyed objects, objects outside a valid scene such as prefab assets, and entries
    /// without an expiry. LateUpdate drops such entries from the list but does not destroy them.
    /// </summary>
    private bool OwnsPopup(RectTransform item) => item != null && item.gameObject.scene.IsValid() && itemExpiry.ContainsKey(item);

    public void InstantiatePrefab(string labelText, Sprite iconSprite)
    {
        if(!isActiveAndEnabled || uiPrefab == null || parentUIObject == null) return;
        ShowItem(labelText, iconSprite);
    }

    /// <summary>
    /// Fixed list of five card ids. A null card is not a seed.
    /// </summary>
    public static bool IsSeedCard(CardID card) => card != null && (card.idNumber == 5 || card.idNumber == 134 || card.idNumber == 73 || card.idNumber == 74 || card.idNumber == 75);

    public void NotifyCard(CardID card)
    {
        if(card == null || !isActiveAndEnabled || uiPrefab == null || parentUIObject == null) return;
        Sprite sprite = GetSpriteForCard(card);
        ShowItem(card.cardName, sprite, PickupForeground(card), IsSeedCard(card) ? SeedBubbleMaterial(card) : null);
    }

    /// <summary>
    /// For ids 77, 78 and 79, returns an overlay only when the matching bubble sprite is
    /// unassigned. It prefers the cooked sprite, then the card's own cardNormal. Every card gets
    /// null when CookedFoodBubble is unassigned.
    /// </summary>
    public Sprite PickupForeground(CardID card)
    {
        if(card == null || CookedFoodBubble == null) return null;
        switch(card.idNumber)
        {
            case 77: return FishBubble != null ? null : CookedFish != null ? CookedFish : card.cardNormal;
            case 78: return KabobBubble != null ? null : CookedKabob != null ? CookedKabob : card.cardNormal;
            case 79: return MeatBubble != null ? null : CookedMeat != null ? CookedMeat : card.cardNormal;
            default: return null;
        }
    }

    /// <summary>
    /// The tint is taken from childImageLayout for id 134 and from vaultLayout otherwise, with a
    /// fixed grey for id 73. Alpha is forced to 255, so equal RGB values share a cache key. The
    /// material is named after the first card that created it, and null is returned if the shader
    /// is missing from Resources.
    /// </summary>
    public Material SeedBubbleMaterial(CardID card)
    {
        if(!IsSeedCard(card) || SeedBubbleBlack == null) return null;
        Color32 color = card.idNumber == 134 ? card.childImageLayout.imageColor : card.vaultLayout.imageColor;
        if(card.idNumber == 73) color = new Color32(155, 158, 164, 255);
        color.a = 255;
        if(seedBubbleMaterials.TryGetValue(color, out Material existing)) return existing;
        Shader shader = Resources.Load<Shader>("UI/SeedBubbleTint");
        if(shader == null) return null;
        var material = new Material(shader) {name = "Seed popup " + card.cardName, hideFlags = HideFlags.DontSave};
        material.SetColor("_SeedColor", color);
        seedBubbleMaterials.Add(color, material);
        return material;
    }

    /// <summary>
    /// Builds the popup invisible (alpha 0) until it is positioned. This relies on the prefab's
    /// child order, with the icon at index 2 and the label at index 3.
    /// </summary>
    private void ShowItem(string labelText, Sprite iconSprite, Sprite foreground = null, Material iconMaterial = null)
    {
        RectTransform newItem = Instantiate(uiPrefab, parentUIObject).GetComponent<RectTransform>();
        newItem.localScale = Vector3.one;
        newItem.localRotation = Quaternion.identity;
        CanvasGroup itemCanvas = newItem.GetComponent<CanvasGroup>();
        if (itemCanvas == null) itemCanvas = newItem.gameObject.AddComponent<CanvasGroup>();
        itemCanvas.alpha = 0f;
        itemCanvas.blocksRaycasts = false;
        itemCanvas.interactable = false;

        var label = newItem.GetChild(3).GetComponent<TextMeshProUGUI>();
        if (label != null)
        {
            label.text = labelText;
            // Updates the text mesh now so the layout rebuild below measures the final text size.
            label.ForceMeshUpdate();
        }

        var icon = newItem.GetChild(2).GetComponent<Image>();
        if (icon != null)
        {
            icon.sprite = iconSprite != null ? iconSprite : defaultSprite;
        }

        if (icon != null)
        {
            // A null material makes the Image fall back to the default UI material, so non-seed
            // icons are drawn untinted.
            icon.material = iconMaterial;
            icon.color = Color.white;
        }

        if (icon != null && foreground != null)
        {
            // The overlay fills the icon's inner 56% of width and 64% of height.
            var bubbleArt = new GameObject("Pickup Bubble Art", typeof(RectTransform), typeof(Image));
            var bubbleRect = bubbleArt.GetComponent<RectTransform>();
            bubbleRect.SetParent(icon.transform, false);
            bubbleRect.anchorMin = new Vector2(0.22f, 0.18f);
            bubbleRect.anchorMax = new Vector2(0.78f, 0.82f);
            bubbleRect.offsetMin = bubbleRect.offsetMax = Vector2.zero;
            var image = bubbleArt.GetComponent<Image>();
            image.sprite = foreground;
            image.color = Color.white;
            image.preserveAspect = true;
            image.raycastTarget = false;
        }

        // The layout is rebuilt before the bounds are measured, so the size reflects the new text
        // and icon.
        LayoutRebuilder.ForceRebuildLayoutImmediate(newItem);
        // Spacing below 24 is raised to 24 for placement.
        float referenceSpacing = Mathf.Max(24f, spacing);

        var newBounds = RectTransformUtility.CalculateRelativeRectTransformBounds(parentUIObject, newItem);
        float minimumScale = 1f;
        // Example: a 500-wide parent with spacing 24 leaves 452. A 600-wide popup is scaled by
        // 452/600 ≈ 0.75 and then measured again.
        float contentWidth = Mathf.Max(minimumScale, parentUIObject.rect.width - referenceSpacing * 2f);
        if (newBounds.size.x > contentWidth)
        {
            newItem.localScale *= contentWidth / newBounds.size.x;
            newBounds = RectTransformUtility.CalculateRelativeRectTransformBounds(parentUIObject, newItem);
        }
        float defaultY = parentUIObject.rect.yMin + referenceSpacing;
        float newTop = defaultY + newBounds.size.y;
        var occupied = new List<Vector2>();
        float nearestTop = float.PositiveInfinity;
        // Collects the horizontal spans of popups whose vertical extent, padded by spacing,
        // overlaps the new popup's bottom row. nearestTop ends as the lowest bottom edge among all
        // live popups.
        foreach (RectTransform item in instantiatedObjects)
        {
            if (!OwnsPopup(item)) continue;
            var bounds = RectTransformUtility.CalculateRelativeRectTransformBounds(parentUIObject, item);
            nearestTop = Mathf.Min(nearestTop, bounds.min.y);
            if (bounds.min.y < newTop + referenceSpacing && bounds.max.y + referenceSpacing > defaultY) occupied.Add(new Vector2(bounds.min.x, bounds.max.x));
        }
        float minX = parentUIObject.rect.xMin + referenceSpacing;
        if (!TryFindItemLane(minX, parentUIObject.rect.xMax - referenceSpacing, newBounds.size.x, referenceSpacing, occupied, out float xPosition))
        {
            // No free lane: lift the previous stack and use the left lane.
            float lift = Mathf.Max(0f, newTop + referenceSpacing - nearestTop);
            // Example: newTop 150, spacing 24 and nearestTop 120 give a lift of 54, which leaves
            // the lowest old popup 24 units above the new one.
            foreach (RectTransform item in instantiatedObjects)
                if (OwnsPopup(item)) item.localPosition += Vector3.up * lift;
            xPosition = parentUIObject.rect.xMin + referenceSpacing + newBounds.extents.x;
        }

        var target = newItem;
        var x = xPosition;
        // Moves the bounds centre to x and to the bottom edge plus spacing plus half the height.
        // Shifting by the difference works whatever the prefab's pivot is.
        var positionOffset = new Vector3(x, parentUIObject.rect.yMin + newBounds.extents.y + referenceSpacing, newBounds.center.z);
        target.localPosition += positionOffset - newBounds.center;

        instantiatedObjects.Add(newItem);
        itemCanvas.alpha = 1f;
        // Expiry runs on unscaled time and is at least 0.1 s.
        itemExpiry[newItem] = Time.unscaledTime + Mathf.Max(.1f, destroyDelay);
        string popupPitchGroup = "ItemPopup";
        float popupPitch = UnityEngine.Random.Range(itemPopupPitchRange.x, itemPopupPitchRange.y);
        CardenSfx.PlayGroup(popupPitchGroup, null, 1f, popupPitch);

    }

    /// <summary>
    /// Scans from left to right and jumps past any occupied span that the candidate touches,
    /// counting the gap on both sides. Up to Count+1 passes are made, because a jump can land on a
    /// span listed earlier. Example: left 0, right 400, width 100, gap 10 and occupied (50,150)
    /// give a start of 160, a centre of 210, and true. The result is false for a non-positive width
    /// or an overflow past right, though center is still set.
    /// </summary>
    public static bool TryFindItemLane(float left, float right, float width, float gap, IReadOnlyList<Vector2> occupied, out float center)
    {
        float start = left;
        for (int attempt = 0; attempt <= occupied.Count; attempt++)
        {
            bool overlapped = false;
            foreach (Vector2 range in occupied)
            {
                if (start + width + gap <= range.x || start >= range.y + gap) continue;
                start = range.y + gap;
                overlapped = true;
            }
            if (!overlapped) break;
        }
        center = start + width * .5f;
        return width > 0f && start + width <= right;
    }

    /// <summary>
    /// Rise speed is moveDistance*6/moveDuration. Example: 100 and 5 give 120 units per second of
    /// unscaled time. The loop runs backward so RemoveAt keeps the remaining indices valid.
    /// </summary>
    private void LateUpdate()
    {
        UpdateTutorialNoteCollapse();
        var speed = moveDistance * 6f / Mathf.Max(0.1f, moveDuration);
        var upstreamDistance = speed * Time.unscaledDeltaTime;
        for (int i = instantiatedObjects.Count - 1; i >= 0; i--)
        {
            var obj = instantiatedObjects[i];
            bool ownsPopup = OwnsPopup(obj);
            if (!ownsPopup || !itemExpiry.TryGetValue(obj, out float expiry) || Time.unscaledTime >= expiry)
            {
                instantiatedObjects.RemoveAt(i);
                // Destroyed objects still compare equal to null yet remain usable keys.
                // ReferenceEquals only skips a true null, which Dictionary.Remove would reject.
                if (!ReferenceEquals(obj, null)) itemExpiry.Remove(obj);
                if (ownsPopup) { obj.DOKill(); Destroy(obj.gameObject); }
                continue;
            }
            obj.localPosition += Vector3.up * upstreamDistance;
        }
    }

    /// <summary>
    /// The checks run in order: ids and special cases come before the name switch, so a card
    /// matching both gets the earlier result. Some named cases return the field directly, which may
    /// be null, while others fall back to defaultSprite.
    /// </summary>
    public Sprite GetSpriteForCard(CardID card)
    {
        if (card == null)
            return defaultSprite;

        if (card.idNumber == 90 || card.cardName == "Dirt" || card.cardName == "Ground Rows")
            return DirtBubble != null ? DirtBubble : defaultSprite;

        if (card.idNumber == 77) return FishBubble != null ? FishBubble : CookedFoodBubble != null ? CookedFoodBubble : defaultSprite;
        if (card.idNumber == 78) return KabobBubble != null ? KabobBubble : CookedFoodBubble != null ? CookedFoodBubble : defaultSprite;
        if (card.idNumber == 79) return MeatBubble != null ? MeatBubble : CookedFoodBubble != null ? CookedFoodBubble : defaultSprite;

        // The black seed bubble is preferred because SeedBubbleMaterial tints it per seed.
        if (IsSeedCard(card))
            return SeedBubbleBlack != null ? SeedBubbleBlack : SeedBubble;

        if (card.idNumber == 138)
            return PepperBubble != null ? PepperBubble : defaultSprite;

        if (CardManager.IsEditorCard(card) || card.idNumber == 32 || card.idNumber == 34)
            return HandBubble != null ? HandBubble : defaultSprite;

        switch (card.cardName)
        {
            case "Axe": return AxeBubble;
            case "Battery": return BatteryBubble;
            case "Branch": return BranchBubble;
            case "Slingshot": return SlingshotBubble;
            case "Fishing Rod": return FishingRodBubble;
            case "Glass": return GlassBubble;
            case "Handle": return HandleBubble;
            case "Ladder": return LadderBubble;
            case "Key": return KeyBubble;
            case "Pickaxe": return PickAxeBubble;
            case "Shovel": return ShovelBubble;
            case "Torch": return TorchBubble;
            case "TNT": return TntBubble;
            case "Iron": return IronBubble;
            case "Pebble": return PebbleBubble;
            case "Rock": return RockBubble;
            case "Throwing Rock": return RockBubble;
            case "Coal": return CoalBubble;
            case "Bamboo": return BambooBubble;
            case "Apple": return AppleBubble;
            case "Berry": return BerriesBubble;
            case "Log": return LogBubble;
            case "Paper": return PaperBubble;
            case "Nut": return NutsBubble;
            case "Nuts": return NutsBubble;
            case "Water": return WaterBubble;
            case "Carrot": return CarrotBubble;
            case "Mushroom": return MushroomBubble;
            case "Steak": return MeatBubble != null ? MeatBubble : defaultSprite;
            case "Meat": return MeatBubble != null ? MeatBubble : defaultSprite;
            case "Mushroom Steak": return MeatBubble != null ? MeatBubble : defaultSprite;
            case "Fish": return FishBubble != null ? FishBubble : defaultSprite;
            case "Kabob": return KabobBubble != null ? KabobBubble : defaultSprite;
            case "Seed": return SeedBubble;
            case "Seed Bundle": return SeedBubble;
            case "Grass": return GrassBubble;
            case "MailBubble": return MailBubble;
            case "Letter": return MailBubble;
            case "Water Can": return WaterCanBubble != null ? WaterCanBubble : defaultSprite;
            case "Net": return NetBubble != null ? NetBubble : defaultSprite;
            case "Hammer": return HammerBubble != null ? HammerBubble : defaultSprite;
            case "RADIO": return RadioBubble != null ? RadioBubble : defaultSprite;
            case "PlaceTent": return TentBubble != null ? TentBubble : defaultSprite;
            case "CookedMeatBubble": return CookedMeat;
            case "Cooked Steak": return CookedMeat;
            case "CookedFishBubble": return CookedFish;
            case "CookedKabobBubble": return CookedKabob;

            default: return defaultSprite;
        }
    }

    private void Awake()
    {
        // Prevent multiple managers coexisting
        if (Instance != null && Instance != this)
        {
            // Instance already exists
            Destroy(gameObject);
            return;
        }

        // This is now your one-true singleton
        Instance = this;

        // Removes italics from the labels' authored style, and the setters repeat this before
        // writing text.
        if (questNotificationLabel != null)
            questNotificationLabel.fontStyle &= ~FontStyles.Italic;
        if (TutorialNotificationLabel != null)
            TutorialNotificationLabel.fontStyle &= ~FontStyles.Italic;

        // Runs after Instance is set and before OnEnable's first refresh.
        InitializeDropdownLayout();
    }

    /// <summary>
    /// Shows a hint saved under the pending key, if there is one. A duplicate returns without
    /// showing it.
    /// </summary>
    private void Start()
    {
        if (Instance != this) return;
        string pending = CardenSave.GetString("Cecil.Hint.Pending.v1", "");
        if(!string.IsNullOrEmpty(pending)) ShowGuidanceHint(pending);
    }
    /// <summary>
    /// Kills both the old sequence and any panel tweens, so two tweens never fight over the
    /// progress value. The label keeps its previous text. Example: with stayTime 2 and
    /// animationDuration 0.5, a call right after a quest completes gives hold = max(2, 3 − 0.5) =
    /// 2.5. Retraction then starts at 3 s, as the animation ends.
    /// </summary>
    public void ShowQuestDropDown()
    {
        QuestAlertLogic.Instance?.ApplyNotificationLogo();
        HideLocatorForDropdown();
        questDropdownSequence?.Kill(); notificationPanel.DOKill();
        Sequence s = questDropdownSequence = DOTween.Sequence().SetUpdate(true);
        float hold = Mathf.Max(stayTime, questAnimationProtectedUntil - Time.unscaledTime - animationDuration);
        s.Append(MoveDropdown(1)).AppendInterval(hold).Append(MoveDropdown(0)).OnComplete(RestoreLocatorAfterDropdown);
    }




    /// <summary>
    /// Called from outside to play the notification with a custom message.
    /// </summary>
    public void PlayQuestNotificationComplete(string achievementName)
    {
        PlayQuestNotificationComplete(achievementName, true);
    }

    /// <summary>
    /// Restarting stops the earlier coroutine, so the QuestComplete flag clears 3 s after the most
    /// recent call.
    /// </summary>
    public void PlayQuestNotificationComplete(string achievementName, bool playCompletionSound)
    {
        QuestAlertLogic.Instance?.ApplyNotificationLogo();
        if (questNotificationLabel != null)
        {
            questNotificationLabel.fontStyle &= ~FontStyles.Italic;
            questNotificationLabel.text = achievementName;
        }

        if (questCompleteRoutine != null)
        {
            StopCoroutine(questCompleteRoutine);
        }
        // Force Animator to update with unscaled delta time during game pause
        questNotificationAnim.updateMode = AnimatorUpdateMode.UnscaledTime;

        // This window matches the 3-second wait in QuestNotificationRoutine.
        questAnimationProtectedUntil = Time.unscaledTime + 3f;
        questCompleteRoutine = StartCoroutine(QuestNotificationRoutine(playCompletionSound));
    }

    private IEnumerator QuestNotificationRoutine(bool playCompletionSound)
    {
        if(playCompletionSound)
            CardenCompletionSfx.Play(false);
        questNotificationAnim.SetBool("QuestComplete", true);


        yield return new WaitForSecondsRealtime(3f);

        questNotificationAnim.SetBool("QuestComplete", false);

        questCompleteRoutine = null;
    }

    /// <summary>
    /// Like the completion path, but it neither sets text nor touches the protection window.
    /// </summary>
    public void PlayQuestNotificationStarted()
    {
        QuestAlertLogic.Instance?.ApplyNotificationLogo();
        if (questStartedRoutine != null)
        {
            StopCoroutine(questStartedRoutine);
        }

        // Force Animator to update with unscaled delta time during game pause
        questNotificationAnim.updateMode = AnimatorUpdateMode.UnscaledTime;
        questStartedRoutine = StartCoroutine(QuestNotificationRoutineStarted());
    }

    private IEnumerator QuestNotificationRoutineStarted()
    {
        questNotificationAnim.SetBool("QuestStarted", true);
        soundManager.Instance.PlayRandom("QuestStart");

        yield return new WaitForSecondsRealtime(3f);

        questNotificationAnim.SetBool("QuestStarted", false);

        questStartedRoutine = null;
    }

    /// <summary>
    /// Goes through InstantiatePrefab's guards. The optional dropdown shows whatever text the label
    /// already has.
    /// </summary>
    public void ShowBugCaughtNotification(string bugName, Sprite bugIcon = null, bool playDropDown = false)
    {
        string message = "Caught a " + bugName + "!";
        Sprite iconToUse = bugIcon != null ? bugIcon : defaultSprite;

        InstantiatePrefab(message, iconToUse);

        // Optionally trigger the dropdown
        if(playDropDown)
            ShowQuestDropDown();
    }

    /// <summary>
    /// No retraction is scheduled, so the panel stays down until HideQuestDropDown. The unstored
    /// tween still targets the panel, so DOKill stops it.
    /// </summary>
    public void ShowQuestDropDownPersistent(string text)
    {
        QuestAlertLogic.Instance?.ApplyNotificationLogo();
        HideLocatorForDropdown();
        questDropdownSequence?.Kill();
        if (questNotificationLabel != null)
        {
            questNotificationLabel.fontStyle &= ~FontStyles.Italic;
            questNotificationLabel.text = text;
        }

        notificationPanel.DOKill();
        // Show
        MoveDropdown(1);
    }

    public void HideQuestDropDown()
    {
        // Hide requests during a quest-complete animation are deferred until it ends. A running
        // sequence retracts the panel itself afterwards.
        if(Time.unscaledTime < questAnimationProtectedUntil)
        {
            // Schedules only when no sequence is active, because an active one already retracts
            // the panel. Example: protected until 10.0 at time 8.5 waits 1.5 s, then retracts.
            if(questDropdownSequence == null || !questDropdownSequence.IsActive())
                questDropdownSequence = DOTween.Sequence().SetUpdate(true).AppendInterval(questAnimationProtectedUntil - Time.unscaledTime).Append(MoveDropdown(0)).OnComplete(RestoreLocatorAfterDropdown);
            return;
        }
        questDropdownSequence?.Kill(); notificationPanel.DOKill();
        MoveDropdown(0).OnComplete(RestoreLocatorAfterDropdown);
    }

    /// <summary>
    /// The comparison uses the separated text, so resending the same message keeps the timer and
    /// collapse state.
    /// </summary>
    public void SetTutorialText(string message)
    {
        message = TutorialObjectiveText.Separate(message);
        if(CurrentTutorialMessage != message)
        {
            CurrentTutorialMessage = message;
            tutorialNoteVisibleSeconds = 0f;
            TutorialNoteCollapsed = false;
        }

        if (TutorialNotificationLabel != null)
        {
            TutorialNotificationLabel.fontStyle &= ~FontStyles.Italic;
            TutorialNotificationLabel.text = message;
        }
    }
}
