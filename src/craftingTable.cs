/*
 * Runs a crafting station's card UI as a three-level browser, from five category cards to pages of
 * four recipes to one recipe's ingredient board, with batch quotes, ingredient drill-down and the
 * craft itself. Input entry points check the shared canNavigate and canCraft gates and close one.
 * They then run a coroutine that animates cards off or onto the table, change BrowserLevel,
 * currentIndex or categoryIndex, call RefreshCraftingHUD, and reopen the gate. RefreshCraftingHUD
 * rebuilds availableRecipes, then draws either the browser or the ingredient board. LateUpdate
 * re-lays the cards each frame over the animator, and Update re-checks availability every quarter
 * second.
 */
using System;
using UnityEngine;
using TMPro;
using System.Collections.Generic;
using UnityEngine.UI;
using DG.Tweening;
using Unity.Cinemachine;
using System.Collections;
using UnityEngine.InputSystem;

public class craftingTable : MonoBehaviour
{
    /// <summary>
    /// Five category cards fill the four ingredient slots plus the result slot. The layout's
    /// ingredient-slot count is this value minus one, and category indices wrap modulo this value.
    /// </summary>
    private const int CraftCategoryCount = 5;
    /// <summary>
    /// Filters for the recipe list. Inside the category browser only Craftable and All are toggled;
    /// outside it NextRecipeFilter cycles through all six in declaration order, wrapping from
    /// Editor back to Craftable.
    /// </summary>
    public enum RecipeFilter
    {
        Craftable,
        All,
        Tools,
        Food,
        Materials,
        Editor
    }
    /// <summary>
    /// The numeric value doubles as the category card's slot: Tools through Placeables use the four
    /// ingredient slots, and Editor, value 4, uses the result slot.
    /// </summary>
    public enum CraftCategory
    {
        Tools,
        Food,
        Materials,
        Placeables,
        Editor
    }
    /// <summary>
    /// Only the Editor category is gated; every other category can be entered whatever the flag
    /// says.
    /// </summary>
    public static bool CanEnterCategory(CraftCategory category, bool editorUnlocked)
    {
        return category != CraftCategory.Editor || editorUnlocked;
    }
    /// <summary>
    /// A forward selection moves Categories to Recipes to Ingredients; back moves one level the
    /// other way (see ApplyBrowserLevel).
    /// </summary>
    public enum CraftBrowserLevel
    {
        Categories,
        Recipes,
        Ingredients
    }
    /// <summary>
    /// categoryIndex stays in 0..4: keyboard moves wrap modulo five, and clicks or hovers reject
    /// slots outside that range, so this cast always names a declared category.
    /// </summary>
    public CraftCategory SelectedCategory => (CraftCategory)categoryIndex;
    /// <summary>
    /// True from BeginInteraction until CancelInteraction. While set, recipes are limited to
    /// SelectedCategory, and TryNavigate moves the browser highlight instead of running
    /// DelayedNavigate.
    /// </summary>
    private bool categoryBrowserActive;
    private int categoryIndex;
    /// <summary>
    /// Initial level before the first BeginInteraction, which switches to Categories;
    /// CancelInteraction also leaves it at Categories.
    /// </summary>
    public CraftBrowserLevel BrowserLevel { get; private set; } = CraftBrowserLevel.Ingredients;
    /// <summary>
    /// Frame number of the last accepted select, back or main-menu input; a second such input in
    /// the same frame is ignored or swallowed.
    /// </summary>
    private int browserInputFrame = -1;
    /// <summary>
    /// Inventory signature taken when the browser was last drawn. BrowserAffordabilityChanged
    /// recomputes auto-craft costs only when the current signature differs.
    /// </summary>
    private int browserAutoCostSignature;
    /// <summary>
    /// CanvasGroup used to hide each browser object without deactivating it, created on first use
    /// when the object has none.
    /// </summary>
    private readonly Dictionary<GameObject, CanvasGroup> browserVisibility = new Dictionary<GameObject, CanvasGroup>();
    /// <summary>
    /// Alpha each CanvasGroup had when first seen, so showing an object restores its authored alpha
    /// instead of forcing 1.
    /// </summary>
    private readonly Dictionary<GameObject, float> browserOriginalAlpha = new Dictionary<GameObject, float>();
    /// <summary>
    /// Outline on each card background, looked up once; UpdateBrowserHighlight turns all of them
    /// off.
    /// </summary>
    private readonly Dictionary<Image, Outline> browserHighlights = new Dictionary<Image, Outline>();
    /// <summary>
    /// Upward offset of the selected card in source-slot local units; also the upper bound on the
    /// gap between cards.
    /// </summary>
    private const float BrowserCardLift = 24f;
    /// <summary>
    /// Length in seconds of the damped wobble given to a newly selected card.
    /// </summary>
    private const float SelectionJiggleDuration = 0.32f;
    /// <summary>
    /// Original colors of graphics greyed by TintUnavailableRecipe, written back and cleared by
    /// RestoreBrowserRecipeColors.
    /// </summary>
    private readonly Dictionary<Graphic, Color> browserRecipeColors = new Dictionary<Graphic, Color>();
    /// <summary>
    /// For each page position: whether the shown recipe was craftable and its auto-craft coin cost
    /// (-1 for none) at the last render. BrowserAffordabilityChanged compares against these.
    /// </summary>
    private readonly bool[] browserRecipeCraftable = new bool[4];
    private readonly long[] browserRecipeAutoCosts = new long[] { -1L, -1L, -1L, -1L };
    /// <summary>
    /// Local pose each card box had before the row layout first moved it, restored by
    /// RestoreCategoryCardLayout.
    /// </summary>
    private readonly Dictionary<RectTransform, CategoryCardPose> categoryCardPoses = new Dictionary<RectTransform, CategoryCardPose>();
    /// <summary>
    /// Transform moved to the end of its siblings so the lifted card draws above its neighbours,
    /// with its former sibling index kept for restoring.
    /// </summary>
    private Transform raisedCardLayer;
    private int raisedCardSibling;
    /// <summary>
    /// Negative infinity makes the jiggle progress infinite, which CardSelectionJiggle maps to
    /// zero, so no card wobbles until a lift starts the timer.
    /// </summary>
    private float selectionJiggleStartedAt = float.NegativeInfinity;
    /// <summary>
    /// Page or category position currently lifted (-1 for none) and the level it was lifted at;
    /// ApplyBrowserCardLift skips all work while both still match.
    /// </summary>
    private int liftedIndex = -1;
    private CraftBrowserLevel liftedLevel;
    /// <summary>
    /// Drop shadow added to a lifted card's background, kept per box and reused on later lifts.
    /// </summary>
    private readonly Dictionary<RectTransform, Shadow> liftedCardShadows = new Dictionary<RectTransform, Shadow>();
    /// <summary>
    /// Saved local position, scale and rotation of a card box, used by the row layout and by the
    /// fall and blow-off animations.
    /// </summary>
    private struct CategoryCardPose
    {
        public Vector3 position;
        public Vector3 scale;
        public Quaternion rotation;
    }
    /// <summary>
    /// Full-size local scale of each card taking part in the pop-in; ApplyIncomingCardScale
    /// multiplies it by cardPopProgress.
    /// </summary>
    private readonly Dictionary<RectTransform, UnityEngine.Vector3> incomingCardScales = new Dictionary<RectTransform, Vector3>();
    /// <summary>
    /// Card boxes laid out in the current row, rebuilt on every ApplyCategoryCardLayout call; a
    /// capacity of five covers four slots plus the result.
    /// </summary>
    private readonly List<RectTransform> spacedCards = new List<RectTransform>(CraftCategoryCount);
    /// <summary>
    /// Set while cards pop in; LateUpdate then lays out the row and rescales it even though
    /// navigation is locked.
    /// </summary>
    private bool poppingCards;
    private float cardPopProgress = 1f;
    /// <summary>
    /// Set by updateCraftTableHUDCardSlots: how many ingredient slots hold a real ingredient (0..4)
    /// and whether the result card has artwork. The ingredient layout reads both.
    /// </summary>
    private int displayedIngredientCount;
    private bool displayedCraftResult;
    /// <summary>
    /// Damped wobble in degrees: two full sine cycles over the duration, scaled by 1.8 and by the
    /// square of the remaining progress. At progress 0.125 the sine is 1, giving 1.8 × 0.875² ≈
    /// 1.38; at 0.5 the sine is 0. Outside (0,1) the result is 0, including for infinite progress.
    /// </summary>
    public static float CardSelectionJiggle(float progress)
    {
        if (progress <= 0f || progress >= 1f) return 0f;
        return Mathf.Sin(progress * Mathf.PI * 4f) * 1.8f * (1f - progress) * (1f - progress);
    }
    /// <summary>
    /// Vertical offset for falling cards. Incoming cards start 900 units above and ease down with
    /// (1−p)²; outgoing cards drop below with p². At p = 0.5 the offsets are +225 and −225.
    /// Progress is clamped to 0..1 first.
    /// </summary>
    public static float RecipeCardFallOffset(float progress, bool incoming) => incoming
        ? 900f * (1f - Mathf.Clamp01(progress)) * (1f - Mathf.Clamp01(progress))
        : -900f * Mathf.Clamp01(progress) * Mathf.Clamp01(progress);
    /// <summary>
    /// Horizontal push for blown-off cards, accelerating with t²: at t = 0.5 a card has covered a
    /// quarter of the distance.
    /// </summary>
    public static Vector3 RecipeBlowOffset(float progress, int index, float distance)
    {
        float t = Mathf.Clamp01(progress);
        return new Vector3(distance * t * t, 0f, 0f);
    }
    /// <summary>
    /// Tilt for blown-off cards: a clockwise lean that grows with t² and is 4 degrees steeper per
    /// index, plus a wobble of 6·sin(3πt)·sin(πt) that is zero at both ends. At t = 1, index 0 ends
    /// at −22 degrees and index 2 at −30.
    /// </summary>
    public static float RecipeBlowAngle(float progress, int index)
    {
        float t = Mathf.Clamp01(progress);
        return -(22f + index * 4f) * t * t + 6f * Mathf.Sin(t * Mathf.PI * 3f) * Mathf.Sin(t * Mathf.PI);
    }
    /// <summary>
    /// Animation flags. Falling is set for both the fall and the blow-off, incoming picks the fall
    /// direction, and blowing switches ApplyRecipeCardFall to the sideways branch.
    /// </summary>
    private bool recipeCardsFalling;
    private bool recipeCardsIncoming;
    private bool recipeCardsBlowing;
    /// <summary>
    /// Rect whose width sets the blow-off distance and in whose space the sideways push is
    /// measured.
    /// </summary>
    private RectTransform recipeBlowSpace;
    private float recipeFallProgress;
    /// <summary>
    /// Resting pose of each card moved by the fall or blow-off; StopRecipeCardFall writes them back
    /// and clears the map.
    /// </summary>
    private readonly Dictionary<RectTransform, CategoryCardPose> recipeFallPoses = new Dictionary<RectTransform, CategoryCardPose>();
    /// <summary>
    /// Lazily created ribbon per slot icon: a mask shaped like the card, holding a diagonal band
    /// and a label.
    /// </summary>
    private readonly Dictionary<Image, RectTransform> emptyCraftRibbons = new Dictionary<Image, RectTransform>();
    /// <summary>
    /// Two offset copies of a slot's background and frame, shown behind the card to suggest a
    /// stack.
    /// </summary>
    private readonly Dictionary<Image, RectTransform[]> ingredientStacks = new Dictionary<Image, RectTransform[]>();
    /// <summary>
    /// Sprite, image type and size of a count frame from before ConfigureStackCount turned it into
    /// a circle.
    /// </summary>
    private readonly Dictionary<Image, (Sprite, Image.Type, Vector2)> stackBadgeDefaults = new Dictionary<Image, (Sprite, Image.Type, Vector2)>();
    /// <summary>
    /// Marks each position whose card differs between two card lists. The result has the longer
    /// length, and a missing entry counts as null. For before [A, B, C, null] and after [A, D] it
    /// returns [false, true, true, false].
    /// </summary>
    public static bool[] RecipeCardChanges(CardID[] before, CardID[] after)
    {
        var changed = new bool[Mathf.Max(before.Length, after.Length)];
        for (int i = 0; i < changed.Length; i++) changed[i] = (i < before.Length ? before[i] : null) != (i < after.Length ? after[i] : null);
        return changed;
    }
    /// <summary>
    /// Cubic ease-out used as the pop-in scale: fast growth that settles at 1. Progress 0.5 gives 1
    /// − 0.5³ = 0.875.
    /// </summary>
    public static float CardPopScale(float progress) => 1f - Mathf.Pow(1f - Mathf.Clamp01(progress), 3f);
    private Image[] browserSlots;
    /// <summary>
    /// The four ingredient slot images, built on first use and cached afterwards.
    /// </summary>
    private Image[] BrowserSlots => browserSlots ??= new[] { slot1, slot2, slot3, slot4 };
    /// <summary>
    /// Checks card types in a fixed priority: Editor, then food, then Tool, then Ingredient or
    /// Mineral as Materials, else Placeables. A card typed both Tool and food is therefore Food,
    /// and a null card or type list falls to Placeables.
    /// </summary>
    public static CraftCategory CategoryFor(CardID card)
    {
        var t = card ? card.cardTypes : null;
        if (t == null) return CraftCategory.Placeables;
        if (t.Contains(CardID.CardType.Editor)) return CraftCategory.Editor;
        if (t.Contains(CardID.CardType.food)) return CraftCategory.Food;
        if (t.Contains(CardID.CardType.Tool)) return CraftCategory.Tools;
        if (t.Contains(CardID.CardType.Ingredient) || t.Contains(CardID.CardType.Mineral)) return CraftCategory.Materials;
        return CraftCategory.Placeables;
    }
    /// <summary>
    /// Index 4 addresses the result slot; 0..3 address the ingredient slots.
    /// </summary>
    private Image BrowserSlot(int index) => index == BrowserSlots.Length ? craftResultSlot : BrowserSlots[index];
    /// <summary>
    /// A fresh array on every access, in slot order 1..4.
    /// </summary>
    private TextMeshProUGUI[] BrowserNames => new[] { Slot1Name, Slot2Name, Slot3Name, Slot4Name };
    private TextMeshProUGUI[] BrowserCounts => new[] { Slot1Count, Slot2Count, Slot3Count, Slot4Count };

    /// <summary>
    /// Hides with zero alpha and disabled raycasts rather than SetActive, so hidden cards keep
    /// their place in the hierarchy and the layout. Null objects are ignored.
    /// </summary>
    private void BrowserVisible(GameObject obj, bool visible)
    {
        if (obj == null) return;
        if (!browserVisibility.TryGetValue(obj, out var group) || group == null)
        {
            group = obj.GetComponent<CanvasGroup>();
            if (group == null) group = obj.AddComponent<CanvasGroup>();
            browserVisibility[obj] = group;
            browserOriginalAlpha[obj] = group.alpha;
        }
        group.alpha = visible ? browserOriginalAlpha[obj] : 0f;
        group.interactable = group.blocksRaycasts = visible;
    }

    /// <summary>
    /// Undoes every browser-only change: recipe tints and ribbons, moved and lifted cards, hidden
    /// objects, outlines and quest badges. It also shows the ingredient labels' parent again.
    /// RefreshCraftingHUD calls it before drawing the ingredient board, and CancelInteraction calls
    /// it on exit.
    /// </summary>
    private void RestoreBrowserVisibility()
    {
        RestoreBrowserRecipeColors();
        RestoreCategoryCardLayout();
        foreach (var pair in browserVisibility)
            if (pair.Value != null)
            {
                pair.Value.alpha = browserOriginalAlpha[pair.Key];
                pair.Value.interactable = pair.Value.blocksRaycasts = true;
            }
        foreach (var highlight in browserHighlights)
            if (highlight.Value != null) highlight.Value.enabled = false;
        foreach (var badge in suggestionBadges.Values)
            if (badge != null) badge.gameObject.SetActive(false);
        if (ingredientLabelParent != null) BrowserVisible(ingredientLabelParent.gameObject, true);
    }

    /// <summary>
    /// Draws the Categories or Recipes level. Categories uses five cards, with the result slot
    /// carrying the Editor card. Recipes uses the four slots for the page containing currentIndex:
    /// for currentIndex 6 the page starts at 6 / 4 × 4 = 4, so the slots show recipes 4 to 7, and
    /// slots past the list end are reset.
    /// </summary>
    private void RenderBrowser()
    {
        RestoreBrowserRecipeColors();
        ClearMissingIngredientPulses();
        // No recipe is validated while browsing cards.
        if (validatorScript != null) validatorScript.recipeToCheck = null;
        bool categories = BrowserLevel == CraftBrowserLevel.Categories;
        // The result slot is shown only at the category level.
        if (craftResultSlot != null) BrowserVisible(craftResultSlot.transform.parent.gameObject, categories);
        if (sleeveCard != null) BrowserVisible(sleeveCard.gameObject, false);
        if (ingredientLabelParent != null) BrowserVisible(ingredientLabelParent.gameObject, false);
        var images = categories ? new[] { slot1, slot2, slot3, slot4, craftResultSlot } : BrowserSlots;
        var names = categories ? new[] { Slot1Name, Slot2Name, Slot3Name, Slot4Name, ResultName } : BrowserNames;
        var counts = categories ? new[] { Slot1Count, Slot2Count, Slot3Count, Slot4Count, ResultCount } : BrowserCounts;
        for (int i = 0; i < images.Length; i++)
        {
            if (!images[i]) continue;
            int recipeIndex = currentIndex / 4 * 4 + i;
            var recipe = !categories && recipeIndex < availableRecipes.Count ? availableRecipes[recipeIndex] : null;
            // A category card shows the first matching recipe's result; a recipe card shows its
            // own result.
            var card = categories ? RepresentativeCard((CraftCategory)i) : recipe?.result;
            BrowserVisible(images[i].transform.parent.gameObject, true);
            if (card) ApplyCardLayoutToSlot(images[i], card); else ResetSlot(images[i]);
            // Locked means the Editor category without the unlock at the category level, or a
            // recipe failing IsRecipeUnlocked at the recipe level.
            bool lockedCatalog = categories ? !CanEnterCategory((CraftCategory)i, WorldEditorProgression.IsUnlocked) : recipe != null && !IsRecipeUnlocked(recipe);
            if (names[i] != null) names[i].text = categories ? (i == 4 ? "EDITOR CARDS" : ((CraftCategory)i).ToString().ToUpperInvariant()) : (card != null ? card.cardName : "");
            if (counts[i] != null) counts[i].text = recipe != null ? "x" + recipe.resultQuantity : "";
            SetLockedRecipeCard(images[i], names[i], counts[i], lockedCatalog);
            ShowSuggestionBadge(images[i], !categories && !lockedCatalog && IsSuggested(recipe));
            // SetLockedRecipeCard overwrites a locked card's name, so the Editor title is written
            // again after it.
            if (categories && i == 4 && names[i] != null) names[i].text = "EDITOR CARDS";
            images[i].enabled = !lockedCatalog && (card != null || defaultSprite != null);
            // Only four page positions are cached; the fifth card exists only at the category
            // level.
            if (i < 4)
            {
                bool craftable = recipe != null && CanCraft(recipe);
                browserRecipeCraftable[i] = craftable;
                browserRecipeAutoCosts[i] = recipe != null ? AutoCraftCoinCost(recipe) : -1L;
            }
            // An unlocked recipe that cannot be crafted now is greyed, along with its background,
            // and gets a ribbon reading EMPTY or the auto-craft coin cost.
            if (!categories && recipe && !lockedCatalog && !browserRecipeCraftable[i])
            {
                TintUnavailableRecipe(images[i], new Color(0.55f, 0.55f, 0.55f, images[i].color.a));
                var back = images[i].transform.parent.Find("Back-Color")?.GetComponent<Image>();
                if (back != null) TintUnavailableRecipe(back, new Color(0.55f, 0.55f, 0.55f, back.color.a));
                SetEmptyCraftCard(images[i], true, browserRecipeAutoCosts[i]);
            }
            // Count bubbles show only for real, unlocked recipes.
            if (counts[i] != null)
                BrowserVisible(counts[i].transform.parent.gameObject, !categories && recipe != null && !lockedCatalog);
            // The click handler is added once per card and gets its owner and slot index again on
            // every render.
            var click = images[i].transform.parent.GetComponent<CraftingBrowserCardClick>();
            if (click == null) click = images[i].transform.parent.gameObject.AddComponent<CraftingBrowserCardClick>();
            click.Owner = this;
            click.SlotIndex = i;
        }
        RestoreCraftingBadges(false);
        // Snapshot that later lets BrowserAffordabilityChanged tell whether the inventory moved
        // since this draw.
        browserAutoCostSignature = CraftInventorySignature();
        ApplyCategoryCardLayout();
        UpdateBrowserHighlight();
    }

    /// <summary>
    /// Records the graphic's color before tinting so RestoreBrowserRecipeColors can put it back.
    /// </summary>
    private void TintUnavailableRecipe(Graphic graphic, Color color)
    {
        browserRecipeColors[graphic] = graphic.color;
        graphic.color = color;
    }

    /// <summary>
    /// Also hides every EMPTY/AUTO ribbon; RenderBrowser shows them again for cards that are still
    /// unavailable.
    /// </summary>
    private void RestoreBrowserRecipeColors()
    {
        foreach (var pair in browserRecipeColors)
            if (pair.Key != null) pair.Key.color = pair.Value;
        browserRecipeColors.Clear();
        foreach (var ribbon in emptyCraftRibbons.Values)
            if (ribbon != null) ribbon.gameObject.SetActive(false);
    }

    /// <summary>
    /// Reports whether a redraw is needed at the Recipes level. Returns true as soon as any page
    /// position's craftability differs from the last draw. When the inventory signature has moved,
    /// it also compares each position's auto-craft cost. The stored signature is updated on every
    /// call.
    /// </summary>
    private bool BrowserAffordabilityChanged()
    {
        if (!categoryBrowserActive || BrowserLevel != CraftBrowserLevel.Recipes) return false;
        int signature = CraftInventorySignature();
        bool inventoryChanged = signature != browserAutoCostSignature;
        browserAutoCostSignature = signature;
        for (int i = 0; i < 4; i++)
        {
            int recipeIndex = currentIndex / 4 * 4 + i;
            bool craftable = recipeIndex < availableRecipes.Count && CanCraft(availableRecipes[recipeIndex]);
            if (craftable != browserRecipeCraftable[i]) return true;
            if (inventoryChanged && (recipeIndex < availableRecipes.Count ? AutoCraftCoinCost(availableRecipes[recipeIndex]) : -1L) != browserRecipeAutoCosts[i]) return true;
        }
        return false;
    }

    /// <summary>
    /// Runs after the animators each frame. It re-lays the card row when idle or popping, then
    /// scales popping cards, then offsets falling ones, so the animation values land on top of the
    /// layout. Last, it keeps the crafted card fitted to the sleeve.
    /// </summary>
    private void LateUpdate() { HideLegacyRecipeTab(); if (categoryBrowserActive && (!IsAnimationBusy || poppingCards)) ApplyCategoryCardLayout(); if (poppingCards) ApplyIncomingCardScale(); if (recipeCardsFalling) ApplyRecipeCardFall(); UpdateCraftSleeveLayout(); }

    /// <summary>
    /// Puts every card touched by the row layout back to its saved pose, returns the raised card to
    /// its sibling position and turns off lift shadows. The saved poses stay cached for the next
    /// layout.
    /// </summary>
    private void RestoreCategoryCardLayout()
    {
        if (raisedCardLayer != null) raisedCardLayer.SetSiblingIndex(raisedCardSibling);
        raisedCardLayer = null;
        liftedIndex = -1;
        selectionJiggleStartedAt = float.NegativeInfinity;
        foreach (var shadow in liftedCardShadows.Values)
            if (shadow != null) shadow.enabled = false;
        foreach (var pair in categoryCardPoses)
            if (pair.Key != null)
            {
                pair.Key.localPosition = pair.Value.position;
                pair.Key.localRotation = pair.Value.rotation;
                pair.Key.localScale = pair.Value.scale;
            }
    }

    /// <summary>
    /// Lays the visible cards in one centred row inside the panel that holds the slots, with a
    /// uniform scale, small gaps, a tilt per position and the selected card raised. Example: a
    /// 1000×600 panel and four 200×300 cards give gap = min(24, 20) = 20, total width 800 and
    /// tallest 360. The scale is min((950 − 60) / 800, 468 / 360) = 1.1125, so the row spans 890
    /// units centred on the panel.
    /// </summary>
    private void ApplyCategoryCardLayout()
    {
        // Width in the card's own units, enlarged 12% for the result card on the ingredient board.
        float Width(int index) => spacedCards[index].rect.width * SizeFactor(index);
        float SizeFactor(int index) => BrowserLevel == CraftBrowserLevel.Ingredients &&
            craftResultSlot != null && spacedCards[index] == craftResultSlot.transform.parent
            ? 1.12f
            : 1f;
        var slots = BrowserSlots;
        // The parent of the slots' container is the panel to fill. A wrapper named "Slot-…" is
        // skipped to reach it, and a zero-sized panel aborts the layout.
        if (slots[0] == null) return;
        var container = slots[0].transform.parent as RectTransform;
        if (container == null) return;
        var sourceSlot = container.parent as RectTransform;
        if (sourceSlot != null && sourceSlot.name.StartsWith("Slot-")) sourceSlot = sourceSlot.parent as RectTransform;
        if (sourceSlot == null || sourceSlot.rect.width <= 0 || sourceSlot.rect.height <= 0) return;
        // Four, so every ingredient slot joins the row.
        int visibleSlotCount = CraftCategoryCount - 1;
        spacedCards.Clear();
        for (int i = 0; i < 4; i++)
            if (slots[i] != null && slots[i].transform.parent is RectTransform visibleSlot)
            {
                // On the ingredient board every slot stays visible; slots past the recipe's
                // ingredients keep only the placeholder sprite and hide their count.
                if (BrowserLevel == CraftBrowserLevel.Ingredients)
                {
                    BrowserVisible(visibleSlot.gameObject, true);
                    bool visibleIngredient = i < displayedIngredientCount;
                    if (!visibleIngredient) slots[i].enabled = defaultSprite != null;
                    var visibleCount = i == 0 ? Slot1Count : i == 1 ? Slot2Count : i == 2 ? Slot3Count : Slot4Count;
                    if (visibleCount != null) BrowserVisible(visibleCount.transform.parent.gameObject, visibleIngredient && !displayedRecipeLocked);
                }
                if (i < visibleSlotCount) spacedCards.Add(visibleSlot);
            }
        // The result card always joins the row at the category level, and on the ingredient board
        // only when the recipe has result artwork.
        if (BrowserLevel == CraftBrowserLevel.Ingredients || BrowserLevel == CraftBrowserLevel.Categories)
            if (craftResultSlot != null && craftResultSlot.transform.parent is RectTransform resultSlot)
            {
                bool includeResult = BrowserLevel == CraftBrowserLevel.Categories || displayedCraftResult;
                BrowserVisible(resultSlot.gameObject, includeResult);
                if (includeResult) spacedCards.Add(resultSlot);
            }
        if (spacedCards.Count == 0) return;
        // The gap is 2% of the panel width, capped at the lift height.
        float space = Mathf.Min(BrowserCardLift, sourceSlot.rect.width * 0.02f);
        var cardsCenter = sourceSlot.rect.center;
        // Inside a "Crafting_Card_Set" parent, the row centres on that set rather than on the
        // panel.
        if (sourceSlot.parent is RectTransform cardSet && cardSet.name == "Crafting_Card_Set")
            cardsCenter = sourceSlot.InverseTransformPoint(cardSet.TransformPoint(cardSet.rect.center));
        float totalWidth = 0f, maxHeight = 0f;
        for (int i = 0; i < spacedCards.Count; i++) { totalWidth += Width(i); maxHeight = Mathf.Max(maxHeight, (spacedCards[i].rect.height + 60f) * SizeFactor(i)); }
        // Uniform scale that fits 95% of the panel width minus the gaps, and 78% of its height
        // with 60 units of headroom per card.
        float scale = Mathf.Min((sourceSlot.rect.width * 0.95f - space * (spacedCards.Count - 1)) / totalWidth, sourceSlot.rect.height * 0.78f / maxHeight);
        float left = cardsCenter.x - (totalWidth * scale + space * (spacedCards.Count - 1)) * 0.5f;
        // Lifted position: the category index, the recipe's position on its page, or none on the
        // ingredient board.
        int liftedSlot = BrowserLevel == CraftBrowserLevel.Categories ? categoryIndex : BrowserLevel == CraftBrowserLevel.Recipes ? currentIndex % 4 : -1;
        for (int i = 0; i < spacedCards.Count; i++)
        {
            var box = spacedCards[i];
            // Saves the authored pose the first time a box is laid out, before it is moved.
            if (!categoryCardPoses.ContainsKey(box)) categoryCardPoses[box] = new CategoryCardPose { position = box.localPosition, rotation = box.localRotation, scale = box.localScale };
            float width = Width(i) * scale;
            var localCenter = new Vector2(left + width * 0.5f, cardsCenter.y + (i == liftedSlot ? BrowserCardLift : 0f));
            left += width + space;
            box.position = sourceSlot.TransformPoint(localCenter);
            // Only the lifted card wobbles, timed from the last lift.
            float jiggle = i == liftedSlot ? CardSelectionJiggle((Time.time - selectionJiggleStartedAt) / SelectionJiggleDuration) : 0f;
            box.rotation = sourceSlot.rotation * Quaternion.Euler(0f, 0f, CraftCardRestAngle(i) + jiggle);
            var parentScale = box.parent.lossyScale;
            var targetScale = sourceSlot.lossyScale;
            float factor = scale * SizeFactor(i);
            // Divides by the parent's world scale so the box's world scale equals the layout
            // factor times the panel's world scale. The 0.001 floor avoids dividing by zero.
            box.localScale = new Vector3(factor * targetScale.x / Mathf.Max(0.001f, Mathf.Abs(parentScale.x)), factor * targetScale.y / Mathf.Max(0.001f, Mathf.Abs(parentScale.y)), 1f);
        }
    }

    /// <summary>
    /// Returns the first recipe in allRecipes order that passes the catalog check and falls in the
    /// category, or null. The Editor category always checks with the unlock assumed, so its card
    /// shows even while locked.
    /// </summary>
    private CardID RepresentativeCard(CraftCategory category)
    {
        if (allRecipes == null) return null;

        foreach (var r in allRecipes)
        {
            if (IsCatalogRecipe(r, category == CraftCategory.Editor || WorldEditorProgression.IsUnlocked) && CategoryFor(r.result) == category)
                return r.result;
        }

        return null;
    }

    /// <summary>
    /// Runs every frame from Update: turns off every card outline, then lifts the selected card.
    /// Skipped while cards fall, because ApplyRecipeCardFall owns their poses then.
    /// </summary>
    private void UpdateBrowserHighlight()
    {
        if (!categoryBrowserActive || recipeCardsFalling) return;
        for (int i = 0; i < CraftCategoryCount; i++)
        {
            Image image = BrowserSlot(i);
            if (image == null) continue;
            var background = image.transform.parent.Find("Back-Color")?.GetComponent<Image>();
            if (background == null) continue;
            if (!browserHighlights.TryGetValue(background, out Outline outline)) { outline = background.GetComponent<Outline>(); browserHighlights[background] = outline; }
            if (outline != null) outline.enabled = false;
        }
        ApplyBrowserCardLift();
    }

    /// <summary>
    /// Raises the selected card. It restores the previous lift, starts the jiggle clock and lays
    /// the row out again with the new lift. It then moves the card's layer to the front and enables
    /// a drop shadow. An empty recipe page just drops any lift.
    /// </summary>
    private void ApplyBrowserCardLift()
    {
        if (BrowserLevel == CraftBrowserLevel.Ingredients) return;
        if (BrowserLevel == CraftBrowserLevel.Recipes && availableRecipes.Count == 0) { RestoreCategoryCardLayout(); return; }
        int index = BrowserLevel == CraftBrowserLevel.Categories ? categoryIndex : currentIndex % 4;
        if (liftedIndex == index && liftedLevel == BrowserLevel) return;
        RestoreCategoryCardLayout();
        var image = BrowserSlot(index);
        if (image == null || !(image.transform.parent is RectTransform box)) return;
        if (!categoryCardPoses.ContainsKey(box))
            categoryCardPoses[box] = new CategoryCardPose { position = box.localPosition, rotation = box.localRotation, scale = box.localScale };
        selectionJiggleStartedAt = Time.time;
        ApplyCategoryCardLayout();
        // A card inside a "Slot-" or "Result" wrapper raises the wrapper instead of the card
        // itself.
        raisedCardLayer = box.parent.name.StartsWith("Slot-") || box.parent.name == "Result" ? box.parent : box;
        raisedCardSibling = raisedCardLayer.GetSiblingIndex();
        raisedCardLayer.SetAsLastSibling();
        var background = box.Find("Back-Color")?.GetComponent<Image>();
        if (background != null)
        {
            if (!liftedCardShadows.TryGetValue(box, out Shadow shadow) || shadow == null)
            {
                shadow = background.gameObject.AddComponent<Shadow>();
                shadow.effectColor = new Color(0f, 0f, 0f, 0.6f);
                shadow.effectDistance = new Vector2(12f, -18f);
                shadow.useGraphicAlpha = false;
                liftedCardShadows[box] = shadow;
            }
            shadow.enabled = true;
        }
        liftedIndex = index;
        liftedLevel = BrowserLevel;
    }

    /// <summary>
    /// Pointer selection. The category level accepts slots 0..4; the recipe level accepts 0..3 on
    /// the current page, and only if a recipe is there. Ignored on the ingredient board or while
    /// locked. The selected card is then entered as if confirmed.
    /// </summary>
    public void ClickBrowserCard(int slot)
    {
        if (BrowserLevel == CraftBrowserLevel.Ingredients || slot < 0 || slot >= (BrowserLevel == CraftBrowserLevel.Categories ? CraftCategoryCount : 4) || !HasActiveStation() || !canNavigate || !canCraft) return;
        if (BrowserLevel == CraftBrowserLevel.Categories) categoryIndex = slot;
        else
        {
            int recipeIndex = currentIndex / 4 * 4 + slot;
            if (recipeIndex >= availableRecipes.Count) return;
            currentIndex = recipeIndex;
        }
        TrySelectBrowserCard();
    }

    /// <summary>
    /// Moves the selection to the hovered card without entering it. Also ignored while paused or
    /// while the invoice is open.
    /// </summary>
    public void HoverBrowserCard(int slot)
    {
        if (slot < 0 || slot >= (BrowserLevel == CraftBrowserLevel.Categories ? CraftCategoryCount : 4) ||
            !canNavigate || !canCraft || !HasActiveStation() || CardenPauseMenu.IsPaused || missingPartsUI != null && missingPartsUI.IsOpen) return;
        if (BrowserLevel == CraftBrowserLevel.Categories) categoryIndex = slot;
        else if (BrowserLevel == CraftBrowserLevel.Recipes)
        {
            int recipeIndex = currentIndex / 4 * 4 + slot;
            if (recipeIndex >= availableRecipes.Count) return;
            currentIndex = recipeIndex;
        }
        else return;
        UpdateBrowserHighlight();
    }

    /// <summary>
    /// Moves the focus within the current page, wrapping at its end. With six recipes and
    /// currentIndex 5 the page holds two, so +1 gives (1 + 1 + 2) % 2 = 0 and focus goes to recipe
    /// 4.
    /// </summary>
    public void MoveRecipeFocus(int direction)
    {
        if (BrowserLevel != CraftBrowserLevel.Recipes || direction == 0) return;
        int page = Mathf.Clamp(availableRecipes.Count - currentIndex / 4 * 4, 0, 4);
        if (page > 0) HoverBrowserCard((currentIndex % 4 + (direction > 0 ? 1 : -1) + page) % page);
    }
    /// <summary>
    /// Categories wrap around the five cards. Recipes clamp to the list, and a move that crosses a
    /// page animates a page change: from index 3, +1 gives 4, so page 0 becomes page 1 and the
    /// cards blow off. On the ingredient board the index wraps and the board animates to the next
    /// recipe.
    /// </summary>
    private void MoveBrowserHighlight(int direction)
    {
        if (BrowserLevel == CraftBrowserLevel.Categories)
        {
            categoryIndex = (categoryIndex + direction + CraftCategoryCount) % CraftCategoryCount;
            UpdateBrowserHighlight();
            return;
        }
        // Rebuilds the list first so the index moves within the current recipes.
        RefreshAvailableRecipes();
        if (availableRecipes.Count == 0) return;
        if (BrowserLevel == CraftBrowserLevel.Recipes)
        {
            int oldPage = currentIndex / 4;
            int newIndex = Mathf.Clamp(currentIndex + direction, 0, availableRecipes.Count - 1);
            if (newIndex / 4 != oldPage) StartRecipeCardChange(newIndex, BrowserPageCards(currentIndex), BrowserPageCards(newIndex));
            else { currentIndex = newIndex; UpdateBrowserHighlight(); }
            return;
        }
        int nextIndex = (currentIndex + direction + availableRecipes.Count) % availableRecipes.Count;
        StartRecipeCardChange(nextIndex, IngredientDisplayCards(SelectedRecipe()), IngredientDisplayCards(availableRecipes[nextIndex]));
    }

    /// <summary>
    /// Resets batches and the hint, clears the drill-down stack on the ingredient board, locks
    /// navigation and starts the animated change. Outside play mode the index is applied and the
    /// HUD redrawn at once.
    /// </summary>
    private void StartRecipeCardChange(int nextIndex, CardID[] before, CardID[] after)
    {
        CraftBatches = 1;
        IngredientHint = "";
        if (BrowserLevel == CraftBrowserLevel.Ingredients)
        {
            inspectedIngredientRecipe = null;
            ingredientParents.Clear();
        }
        if (!Application.isPlaying) { currentIndex = nextIndex; RefreshCraftingHUD(); return; }
        canNavigate = false;
        StartCoroutine(ChangeRecipeCards(nextIndex, before, after));
    }

    /// <summary>
    /// Results of the four recipes on the page that holds index, null past the list end.
    /// </summary>
    private CardID[] BrowserPageCards(int index)
    {
        var cards = new CardID[4];
        int firstIndex = index / 4 * 4;
        for (int i = 0; i < 4; i++) if (firstIndex + i < availableRecipes.Count) cards[i] = availableRecipes[firstIndex + i].result;
        return cards;
    }

    /// <summary>
    /// Five entries laid out like the board: the first four display slots, and the result at index
    /// 4, matching FallChangedRecipeCards' slot mapping.
    /// </summary>
    private CardID[] IngredientDisplayCards(RecipeScriptable recipe)
    {
        var cards = new CardID[5];
        var parts = GetNormalizedIngredientList(recipe != null ? recipe.ingredients : null);
        for (int i = 0; i < Mathf.Min(4, parts.Count); i++) cards[i] = parts[i].card;
        cards[4] = recipe != null ? recipe.result : null;
        return cards;
    }

    /// <summary>
    /// Plays the out animation, swaps the index and redraws, then plays the in animation. Page
    /// changes blow cards off and pop new ones in; board changes drop only the cards that differ.
    /// If the station context is lost partway, navigation stays locked until CancelInteraction
    /// resets it.
    /// </summary>
    private IEnumerator ChangeRecipeCards(int nextIndex, CardID[] before, CardID[] after)
    {
        canNavigate = false;
        bool[] changed = RecipeCardChanges(before, after);
        bool pageChange = BrowserLevel == CraftBrowserLevel.Recipes;
        if (pageChange) yield return BlowRecipeCardsOffTable();
        else yield return FallChangedRecipeCards(changed, false);
        // The table may have closed during the out animation; the HUD is not touched in that case.
        if (!HasStationContext()) yield break;
        inspectedIngredientRecipe = null;
        ingredientParents.Clear();
        currentIndex = nextIndex;
        RefreshCraftingHUD();
        if (pageChange) yield return PopIncomingCards();
        else yield return FallChangedRecipeCards(changed, true);
        if (!HasStationContext()) yield break;
        canNavigate = true;
        ApplyCategoryCardLayout(); UpdateBrowserHighlight();
    }

    /// <summary>
    /// Animates only the changed positions (index 4 is the result card), saving their resting poses
    /// first. Outgoing falls take 0.24 s and incoming ones 0.3 s. Time stops while paused, and the
    /// poses are restored at the end.
    /// </summary>
    private IEnumerator FallChangedRecipeCards(bool[] changed, bool incoming)
    {
        StopRecipeCardFall();
        for (int i = 0; i < changed.Length; i++)
        {
            var image = i < 4 ? BrowserSlots[i] : craftResultSlot;
            if (changed[i] && image != null && image.transform.parent is RectTransform box)
                recipeFallPoses[box] = new CategoryCardPose { position = box.localPosition, rotation = box.localRotation, scale = box.localScale };
        }
        // Nothing changed, so nothing animates.
        if (recipeFallPoses.Count == 0) yield break;
        recipeCardsFalling = true; recipeCardsIncoming = incoming; recipeFallProgress = 0f;
        ApplyRecipeCardFall();
        if (Application.isPlaying)
        {
            float elapsed = 0f;
            float duration = incoming ? 0.3f : 0.24f;
            while (elapsed < duration && HasStationContext()) { yield return null; if (!CardenPauseMenu.IsPaused) { elapsed += Time.deltaTime; recipeFallProgress = Mathf.Clamp01(elapsed / duration); ApplyRecipeCardFall(); } }
        }
        StopRecipeCardFall();
    }

    /// <summary>
    /// Writes the current frame of the fall or blow-off onto every saved card, always as its
    /// resting pose plus an offset.
    /// </summary>
    private void ApplyRecipeCardFall()
    {
        if (recipeCardsBlowing)
        {
            int index = 0;
            // Fly far enough outside the canvas.
            float canvasWidth = recipeBlowSpace ? recipeBlowSpace.rect.width : 1920f;
            // For a 1920-wide space the distance is 1920 × 1.6 + 400 = 3472 units.
            float distance = canvasWidth * 1.6f + 400f;
            foreach (var pair in recipeFallPoses)
                if (pair.Key != null)
                {
                    // The push is horizontal in the blow space and is converted into each card's
                    // parent space, so rotated or scaled parents still move sideways. The index
                    // counts only live cards, so each one tilts a little more than the last.
                    var localBlow = (recipeBlowSpace ? recipeBlowSpace : pair.Key.parent).TransformVector(RecipeBlowOffset(recipeFallProgress, index, distance));
                    pair.Key.localPosition = pair.Value.position + pair.Key.parent.InverseTransformVector(localBlow);
                    pair.Key.localRotation = pair.Value.rotation * Quaternion.Euler(0f, 0f, RecipeBlowAngle(recipeFallProgress, index));
                    index++;
                }
            return;
        }
        float eased = RecipeCardFallOffset(recipeFallProgress, recipeCardsIncoming);
        // Incoming cards straighten from −4 to 0 degrees linearly; outgoing ones tip to 12 degrees
        // with p².
        float angle = recipeCardsIncoming ? Mathf.Lerp(-4f, 0f, Mathf.Clamp01(recipeFallProgress)) : Mathf.Lerp(0f, 12f, Mathf.Clamp01(recipeFallProgress) * Mathf.Clamp01(recipeFallProgress));
        foreach (var pair in recipeFallPoses)
            if (pair.Key != null) { pair.Key.localPosition = pair.Value.position + Vector3.up * eased; pair.Key.localRotation = pair.Value.rotation * Quaternion.Euler(0f, 0f, angle); }
    }

    /// <summary>
    /// Restores resting poses and ends every fall and blow-off state. Called before each new
    /// animation so a cut-short one never leaves cards offset.
    /// </summary>
    private void StopRecipeCardFall()
    {
        foreach (var pair in recipeFallPoses)
            if (pair.Key != null) { pair.Key.localPosition = pair.Value.position; pair.Key.localRotation = pair.Value.rotation; pair.Key.localScale = pair.Value.scale; }
        recipeFallPoses.Clear(); recipeCardsFalling = false;
        recipeCardsBlowing = false; recipeBlowSpace = null;
    }

    /// <summary>
    /// Saves poses for all four slots and finds the blow space the same way the row layout finds
    /// its panel, including skipping a "Slot-" wrapper. The flags are set only if some card was
    /// saved.
    /// </summary>
    private void BeginRecipeBlowOff()
    {
        StopRecipeCardFall();
        foreach (var image in BrowserSlots)
            if (image != null && image.transform.parent is RectTransform box)
                recipeFallPoses[box] = new CategoryCardPose { position = box.localPosition, rotation = box.localRotation, scale = box.localScale };
        var slotParent = slot1 != null ? slot1.transform.parent : null;
        recipeBlowSpace = slotParent != null ? slotParent.parent as RectTransform : null;
        if (recipeBlowSpace != null && recipeBlowSpace.name.StartsWith("Slot-")) recipeBlowSpace = recipeBlowSpace.parent as RectTransform;
        recipeCardsFalling = recipeCardsBlowing = recipeFallPoses.Count > 0;
        recipeFallProgress = 0f;
        ApplyRecipeCardFall();
    }

    /// <summary>
    /// Blows the whole page off over 0.42 s, frozen while paused.
    /// </summary>
    private IEnumerator BlowRecipeCardsOffTable()
    {
        BeginRecipeBlowOff();
        if (Application.isPlaying)
        {
            float elapsed = 0f;
            const float duration = 0.42f;
            while (elapsed < duration && HasStationContext())
            {
                yield return null;
                if (!CardenPauseMenu.IsPaused)
                {
                    elapsed += Time.deltaTime;
                    recipeFallProgress = Mathf.Clamp01(elapsed / duration);
                    ApplyRecipeCardFall();
                }
            }
            // Remove the old cards from the layout while the new ones pop in.
            if (HasStationContext()) foreach (var box in recipeFallPoses.Keys) if (box != null) BrowserVisible(box.gameObject, false);
        }
        // The hidden cards return to their resting poses unseen; the next render shows them again.
        StopRecipeCardFall();
    }

    /// <summary>
    /// Enters the selected card. Refuses a repeat in the same frame, a locked Editor category and
    /// an empty recipe page. Navigation stays locked until ChangeBrowserLevel finishes.
    /// </summary>
    private bool TrySelectBrowserCard()
    {
        if (browserInputFrame == Time.frameCount || !HasActiveStation() || !canNavigate || !canCraft) return false;
        if (BrowserLevel == CraftBrowserLevel.Categories && !CanEnterCategory(SelectedCategory, WorldEditorProgression.IsUnlocked)) return false;
        if (BrowserLevel == CraftBrowserLevel.Recipes && SelectedRecipe() == null) return false;
        browserInputFrame = Time.frameCount;
        canNavigate = false;
        StartCoroutine(ChangeBrowserLevel(false));
        return true;
    }

    /// <summary>
    /// Back input. Returns false only when there is nothing to go back to (not browsing, no
    /// station, or already at the categories), letting the caller handle it. Otherwise the input is
    /// consumed, even when busy. An open invoice closes first, then an ingredient drill-down pops
    /// to its parent recipe, then the level steps back.
    /// </summary>
    public bool TryBrowserBack()
    {
        if (!categoryBrowserActive || !HasStationContext()) return false;
        if (missingPartsUI != null && missingPartsUI.IsOpen) { missingPartsUI.CloseQuote(); return true; }
        if (!canNavigate || !canCraft || returningFromPause || browserInputFrame == Time.frameCount) return true;
        if (BrowserLevel == CraftBrowserLevel.Ingredients && ingredientParents.Count > 0)
        {
            SetInspectedRecipe(ingredientParents.Pop());
            return true;
        }
        if (BrowserLevel == CraftBrowserLevel.Categories) return false;
        browserInputFrame = Time.frameCount;
        canNavigate = false;
        if (!Application.isPlaying) { ApplyBrowserLevel(true); RefreshCraftingHUD(); canNavigate = true; }
        else StartCoroutine(ChangeBrowserLevel(true));
        return true;
    }

    /// <summary>
    /// Jumps from any deeper level straight to the category cards. Rejects input while busy, paused
    /// or with the invoice open.
    /// </summary>
    public bool TryCraftingMainMenu()
    {
        if (!categoryBrowserActive || !HasActiveStation() || BrowserLevel == CraftBrowserLevel.Categories ||
            !canNavigate || !canCraft || returningFromPause || CardenPauseMenu.IsPaused ||
            browserInputFrame == Time.frameCount || missingPartsUI != null && missingPartsUI.IsOpen) return false;
        browserInputFrame = Time.frameCount;
        canNavigate = false;
        if (Application.isPlaying) StartCoroutine(ReturnToCraftingMainMenu()); else { ApplyCraftingMainMenu(); canNavigate = true; }
        return true;
    }

    /// <summary>
    /// Resets drill-down, batches and badges, returns to the categories and forces a fresh recipe
    /// list.
    /// </summary>
    private void ApplyCraftingMainMenu()
    {
        ResetMenuFeatures();
        BrowserLevel = CraftBrowserLevel.Categories;
        currentIndex = 0;
        availabilityReady = false;
        RefreshCraftingHUD();
    }

    private IEnumerator ReturnToCraftingMainMenu()
    {
        if (!HasStationContext()) yield break;
        ApplyCraftingMainMenu();
        yield return PopIncomingCards();
        if (HasStationContext()) canNavigate = true;
    }

    /// <summary>
    /// Back from Ingredients goes to Recipes, and from anywhere else to Categories. Forward from
    /// Categories opens the first recipe and marks availability stale, so RefreshAvailableRecipes
    /// does not try to keep the old selection. Forward from Recipes opens the ingredient board.
    /// </summary>
    private void ApplyBrowserLevel(bool back)
    {
        inspectedIngredientRecipe = null;
        ingredientParents.Clear();
        CraftBatches = 1;
        IngredientHint = "";
        if (back) { BrowserLevel = BrowserLevel == CraftBrowserLevel.Ingredients ? CraftBrowserLevel.Recipes : CraftBrowserLevel.Categories; return; }
        if (BrowserLevel == CraftBrowserLevel.Categories)
        {
            BrowserLevel = CraftBrowserLevel.Recipes;
            currentIndex = 0;
            availabilityReady = false;
        }
        else BrowserLevel = CraftBrowserLevel.Ingredients;
    }

    /// <summary>
    /// Level change with animation. Only a forward step from Recipes blows the page off first;
    /// every change ends with the new cards popping in.
    /// </summary>
    private IEnumerator ChangeBrowserLevel(bool back)
    {
        canNavigate = false;
        if (!HasStationContext()) yield break;
        if (!back && BrowserLevel == CraftBrowserLevel.Recipes) yield return BlowRecipeCardsOffTable();
        // BlowRecipeCardsOffTable yields while the old cards fall; the physical craft
        // table object may be destroyed after that animation, so check again before
        // replacing the HUD's fields/material/recipe-dependent state.
        if (!HasStationContext()) yield break;
        ApplyBrowserLevel(back);
        RefreshCraftingHUD();
        yield return PopIncomingCards();
        if (HasStationContext()) canNavigate = true;
    }

    /// <summary>
    /// Jumps the slide animation on layer 0 to its end and resets layer 2 to its empty state when
    /// that layer exists. It then evaluates the animator at once.
    /// </summary>
    private void SetCraftCardsStationary()
    {
        var animator = CraftAnimator;
        HUDLogicScript?.ResetCraftingAnimationParameters();
        if (animator == null || !animator.isActiveAndEnabled) return;
        animator.Play("craftCardSlide", 0, 1f);
        if (animator.layerCount > 2) animator.Play("New State", 2, 0f);
        animator.Update(0f); // Put the paused entry pose visibly on the table before capturing its layout.
    }

    /// <summary>
    /// Lays the row out first so the captured scales are the final layout scales. Then grows each
    /// card from 0 to that scale over 0.28 s with CardPopScale, frozen while paused. The result
    /// card joins at the category and ingredient levels.
    /// </summary>
    private IEnumerator PopIncomingCards()
    {
        StopIncomingCardPop(); SetCraftCardsStationary(); ApplyCategoryCardLayout();
        foreach (var image in BrowserSlots)
            if (image != null && image.transform.parent is RectTransform box)
                incomingCardScales[box] = box.localScale;
        if (BrowserLevel == CraftBrowserLevel.Ingredients || BrowserLevel == CraftBrowserLevel.Categories)
            if (craftResultSlot != null && craftResultSlot.transform.parent is RectTransform result)
                incomingCardScales[result] = result.localScale;
        poppingCards = true;
        cardPopProgress = 0f;
        ApplyIncomingCardScale();
        if (Application.isPlaying)
        {
            float elapsed = 0f;
            while (elapsed < 0.28f && HasStationContext())
            {
                yield return null;
                // Pausing should not consume the short settle animation.
                if (!CardenPauseMenu.IsPaused)
                {
                    elapsed += Time.deltaTime;
                    cardPopProgress = CardPopScale(elapsed / 0.28f);
                    ApplyIncomingCardScale();
                }
            }
        }
        StopIncomingCardPop();
    }

    /// <summary>
    /// Scales each popping card to its stored size times the current progress.
    /// </summary>
    private void ApplyIncomingCardScale()
    {
        foreach (var pair in incomingCardScales)
            if (pair.Key != null) pair.Key.localScale = pair.Value * cardPopProgress;
    }

    /// <summary>
    /// Snaps every popping card to full size and clears the pop state.
    /// </summary>
    private void StopIncomingCardPop()
    {
        foreach (var pair in incomingCardScales)
            if (pair.Key != null) pair.Key.localScale = pair.Value;
        incomingCardScales.Clear();
        poppingCards = false;
        cardPopProgress = 1f;
    }

    /// <summary>
    /// Coins needed to auto-craft a recipe that cannot be crafted now: the plan's invoice fee plus
    /// every currency cost. Returns −1 when the recipe is null, already craftable, has no build
    /// plan, or has no missing parts.
    /// </summary>
    public long AutoCraftCoinCost(RecipeScriptable recipe)
    {
        if (recipe == null || CanCraft(recipe) ||
            !CraftingBuildPlan.TryCreate(recipe, allRecipes, WorldEditorProgression.IsUnlocked, 1, out var plan) ||
            !plan.HasMissingParts) return -1L;
        plan.EnableInvoiceFee();
        long total = plan.InvoiceCoinFee;
        foreach (var item in plan.Costs)
            if (item.Key.IsCurrency) total += item.Value;
        return total;
    }

    /// <summary>
    /// Shows or hides a slot's diagonal ribbon, built only when first needed. A mask copies the
    /// background sprite, and the dashed frame's rect when present, and clips a band turned −25
    /// degrees. For a 300×400 card the band is max(120, 500 × 1.1) = 550 wide and max(30, 56) = 56
    /// tall.
    /// </summary>
    private void SetEmptyCraftCard(Image icon, bool empty, long autoCraftCost = -1L)
    {
        if (icon == null) return;
        if (!emptyCraftRibbons.TryGetValue(icon, out RectTransform ribbon) || ribbon == null)
        {
            if (!empty || icon.transform.parent is not RectTransform parent) return;
            var mask = new GameObject("Empty Craft Ribbon", typeof(RectTransform), typeof(Image), typeof(Mask)).GetComponent<RectTransform>();
            mask.SetParent(parent, false); mask.anchorMin = Vector2.zero; mask.anchorMax = Vector2.one;
            mask.offsetMin = mask.offsetMax = Vector2.zero;
            // Match the card's wrapper instead of overlaying the stack count below it.
            var back = parent.Find("Back-Color")?.GetComponent<Image>();
            if (parent.Find("DashFrame (1)") is RectTransform dash)
            {
                mask.anchorMin = dash.anchorMin; mask.anchorMax = dash.anchorMax; mask.pivot = dash.pivot;
                mask.sizeDelta = dash.sizeDelta; mask.anchoredPosition = dash.anchoredPosition;
                mask.localScale = dash.localScale; mask.localRotation = dash.localRotation;
            }
            var clip = mask.GetComponent<Image>();
            clip.sprite = back != null ? back.sprite : null;
            clip.type = back != null ? back.type : Image.Type.Simple;
            clip.color = Color.white;
            clip.raycastTarget = false;
            mask.GetComponent<Mask>().showMaskGraphic = false;
            var band = new GameObject("Diagonal Band", typeof(RectTransform), typeof(Image)).GetComponent<RectTransform>();
            band.SetParent(mask, false); band.anchorMin = band.anchorMax = band.pivot = new Vector2(0.5f, 0.5f);
            band.anchoredPosition = Vector2.zero;
            band.sizeDelta = new Vector2(Mathf.Max(120f, parent.rect.size.magnitude * 1.1f), Mathf.Max(30f, parent.rect.height * 0.14f));
            band.localRotation = Quaternion.Euler(0f, 0f, -25f);
            var fill = band.GetComponent<Image>(); fill.color = new Color(0.16f, 0.16f, 0.16f, 0.94f); fill.raycastTarget = false;
            var label = new GameObject("EMPTY", typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
            label.transform.SetParent(band, false); label.rectTransform.anchorMin = Vector2.zero; label.rectTransform.anchorMax = Vector2.one;
            label.rectTransform.offsetMin = label.rectTransform.offsetMax = Vector2.zero;
            if (ResultName != null) label.font = ResultName.font;
            label.text = "EMPTY"; label.fontSize = band.sizeDelta.y * 0.65f; label.fontStyle = FontStyles.Bold;
            label.alignment = TextAlignmentOptions.Center; label.color = Color.white; label.raycastTarget = false;
            ribbon = mask; emptyCraftRibbons[icon] = ribbon;
        }
        if (empty)
        {
            // Gold with the coin cost when auto-craft is priced (cost ≥ 0), otherwise dark with
            // EMPTY. The label auto-sizes on one line.
            bool affordable = autoCraftCost >= 0L;
            var band = ribbon.Find("Diagonal Band").GetComponent<Image>();
            band.color = affordable ? new Color(1f, 0.8f, 0.18f, 0.98f) : new Color(0.16f, 0.16f, 0.16f, 0.94f);
            var label = band.GetComponentInChildren<TextMeshProUGUI>(true);
            label.text = affordable ? "AUTO · " + autoCraftCost + " COINS" : "EMPTY";
            label.color = affordable ? new Color(0.16f, 0.12f, 0.04f, 1f) : Color.white;
            label.enableAutoSizing = true;
            label.fontSizeMax = ((RectTransform)band.transform).sizeDelta.y * 0.65f;
            label.fontSizeMin = Mathf.Min(12f, label.fontSizeMax);
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.rectTransform.offsetMin = new Vector2(12f, 0f); label.rectTransform.offsetMax = new Vector2(-12f, 0f);
        }
        if (ribbon.gameObject.activeSelf != empty) ribbon.gameObject.SetActive(empty);
    }

    /// <summary>
    /// At a quantity of 1 or less, the count frame gets its saved sprite and size back. Above that
    /// it becomes a circle 28% of the card width, clamped to 64..104; a 300-wide card gives 84.
    /// </summary>
    private void ConfigureStackCount(Image icon, TextMeshProUGUI count, long quantity)
    {
        if (icon == null || count == null) return;
        var frame = count.transform.parent.GetComponent<Image>(); if (frame == null) return;
        if (!stackBadgeDefaults.ContainsKey(frame)) stackBadgeDefaults[frame] = (frame.sprite, frame.type, frame.rectTransform.sizeDelta);
        if (quantity <= 1L)
        {
            var defaults = stackBadgeDefaults[frame]; frame.sprite = defaults.Item1; frame.type = defaults.Item2; frame.rectTransform.sizeDelta = defaults.Item3; return;
        }
        ConfigureCraftingCountBubble(icon, count); frame.sprite = GroupCardEditUI.CircleSprite; frame.type = Image.Type.Simple;
        float diameter = Mathf.Clamp(((RectTransform)icon.transform.parent).rect.width * 0.28f, 64f, 104f);
        frame.rectTransform.sizeDelta = Vector2.one * diameter;
    }

    private void RestoreIngredientStackBadges()
    {
        foreach (var pair in stackBadgeDefaults)
            if (pair.Key != null) { pair.Key.sprite = pair.Value.Item1; pair.Key.type = pair.Value.Item2; pair.Key.rectTransform.sizeDelta = pair.Value.Item3; }
    }

    /// <summary>
    /// Shows stacked-card layers for a quantity: 2 shows one layer, 3 or more shows both, and 0 or
    /// 1 shows none. The layers copy the background and dashed frame and sit 10 and 20 units
    /// down-right with a ±1 degree tilt. They are created only when a quantity above 1 first
    /// arrives.
    /// </summary>
    private void SetIngredientStack(Image icon, long quantity)
    {
        if (icon == null || icon.transform.parent is not RectTransform parent) return;
        if (!ingredientStacks.TryGetValue(icon, out RectTransform[] layers))
        {
            if (quantity <= 1) return;
            layers = new RectTransform[2];
            for (int i = 0; i < layers.Length; i++)
            {
                var grandParent = new GameObject("Ingredient Stack " + (i + 1), typeof(RectTransform)).GetComponent<RectTransform>();
                grandParent.SetParent(parent, false);
                grandParent.anchorMin = Vector2.zero;
                grandParent.anchorMax = Vector2.one;
                grandParent.offsetMin = grandParent.offsetMax = Vector2.zero;
                grandParent.anchoredPosition = new Vector2(10f * (i + 1), -10f * (i + 1));
                grandParent.localRotation = Quaternion.Euler(0f, 0f, i == 0 ? 1f : -1f);
                grandParent.SetAsFirstSibling(); // Keep the content ahead of both shadows.
                foreach (string sourceName in new[] { "Back-Color", "DashFrame (1)" })
                {
                    var source = parent.Find(sourceName)?.GetComponent<Image>(); if (source == null) continue;
                    var parentCopy = new GameObject(sourceName, typeof(RectTransform), typeof(Image)).GetComponent<Image>();
                    parentCopy.transform.SetParent(grandParent, false);
                    var parentRect = parentCopy.rectTransform; var copyRect = source.rectTransform;
                    parentRect.anchorMin = copyRect.anchorMin; parentRect.anchorMax = copyRect.anchorMax; parentRect.pivot = copyRect.pivot;
                    parentRect.sizeDelta = copyRect.sizeDelta; parentRect.anchoredPosition = copyRect.anchoredPosition;
                    parentRect.localScale = copyRect.localScale; parentRect.localRotation = copyRect.localRotation;
                    parentCopy.sprite = source.sprite; parentCopy.type = source.type; parentCopy.color = source.color;
                    parentCopy.preserveAspect = source.preserveAspect; parentCopy.raycastTarget = false;
                }
                layers[i] = grandParent;
            }
            ingredientStacks[icon] = layers;
        }
        for (int i = 0; i < layers.Length; i++) if (layers[i] != null) layers[i].gameObject.SetActive(quantity > i + 1);
        SyncIngredientStackColor(icon);
    }

    /// <summary>
    /// Copies the live background color and sprite to the stack layers so a greyed card's stack
    /// greys too.
    /// </summary>
    private void SyncIngredientStackColor(Image icon)
    {
        if (icon == null || !ingredientStacks.TryGetValue(icon, out RectTransform[] layers)) return;
        var source = icon.transform.parent.Find("Back-Color")?.GetComponent<Image>();
        if (source == null) return;
        foreach (var layer in layers)
        {
            var copy = layer != null ? layer.Find("Back-Color")?.GetComponent<Image>() : null;
            if (copy != null) { copy.color = source.color; copy.sprite = source.sprite; }
        }
    }

    public bool IsStationOpen => HasActiveStation();
    public bool IsCraftInvoiceOpen => missingPartsUI != null && missingPartsUI.IsOpen;
    public bool HasIngredientParent => ingredientParents.Count > 0;
    /// <summary>
    /// Small fixed tilt per row position; the fifth card (index 4) repeats position 0's −1.5.
    /// </summary>
    public static float CraftCardRestAngle(int index)
    {
        switch (index % 4)
        {
            case 0: return -1.5f;
            case 1: return 1.25f;
            case 2: return -0.75f;
            default: return 1.5f;
        }
    }

    /// <summary>
    /// Fills the count pills. At the recipe level each shows the yield and the owned count, or ?
    /// when locked. On the ingredient board each slot's need is its quantity times the batches:
    /// above 1 the slot shows a stack and "× need", otherwise "own / need". With 3 batches a
    /// 1-count slot needs 3, so it shows two stack layers and "× 3".
    /// </summary>
    private void UpdateCraftCountPills()
    {
        var counts = BrowserCounts;
        if (BrowserLevel == CraftBrowserLevel.Recipes)
        {
            for (int i = 0; i < 4; i++)
            {
                int recipeIndex = currentIndex / 4 * 4 + i;
                if (counts[i] != null && recipeIndex < availableRecipes.Count)
                {
                    var recipe = availableRecipes[recipeIndex];
                    counts[i].text = IsRecipeUnlocked(recipe) ? "× " + recipe.resultQuantity + "\nOwn " + recipe.result.quantity : "?";
                }
            }
            return;
        }
        if (BrowserLevel != CraftBrowserLevel.Ingredients) return;
        var selected = SelectedRecipe();
        var parts = GetNormalizedIngredientList(selected != null ? selected.ingredients : null);
        bool locked = selected != null && !IsRecipeUnlocked(selected);
        for (int i = 0; i < 4; i++)
        {
            long required = i < parts.Count ? (long)parts[i].requiredQuantity * CraftBatches : 0;
            // A locked recipe passes 0, so no stacks or circle badges show.
            SetIngredientStack(BrowserSlot(i), locked ? 0L : required);
            ConfigureStackCount(BrowserSlot(i), counts[i], locked ? 0L : required);
            if (counts[i] != null)
                counts[i].text = i >= parts.Count ? "" : locked ? "? / ?" : required > 1 ? "× " + required : IngredientSlotOwned(parts, i, CraftBatches) + " / " + required + "\nOWN / NEED";
        }
        if (ResultCount != null && selected != null && selected.result != null)
        {
            long resultQty = (long)selected.resultQuantity * CraftBatches;
            ConfigureStackCount(craftResultSlot, ResultCount, locked ? 0L : resultQty);
            ResultCount.text = locked ? "?" : "×" + resultQty;
        }
    }

    /// <summary>
    /// Creates the menu controls and finds the quest checklist once, only in play mode and only
    /// when the result label sits under a canvas.
    /// </summary>
    public void EnsureMenuControls()
    {
        if (!Application.isPlaying || ResultName == null || ResultName.GetComponentInParent<Canvas>() == null) return;
        if (menuControls == null)
        {
            menuControls = TryGetComponent(out CraftingMenuControls controls) ? controls : gameObject.AddComponent<CraftingMenuControls>();
            menuControls.Initialize(this);
            suggestionQuests = FindAnyObjectByType<TutorialCollectionChecklist>();
        }
    }
    public bool CanAutoBuild(RecipeScriptable recipe) { return CanBuildRecipeParts(recipe); }

    /// <summary>
    /// Cheap fingerprint of everything affordability depends on: the editor unlock, the coin
    /// balance, and the quantity and lock state of every recipe's result and ingredients, folded
    /// together with ×31.
    /// </summary>
    public int CraftInventorySignature()
    {
        int hash = WorldEditorProgression.IsUnlocked ? 1 : 0;
        hash = hash * 31 + coinFXScript.Balance;
        if (allRecipes == null) return hash;
        foreach (var recipe in allRecipes)
        {
            if (recipe == null) continue;
            if (recipe.result != null) hash = hash * 31 + recipe.result.quantity + (recipe.result.isLocked ? 1 : 0);
            if (recipe.ingredients != null)
                foreach (var ingredient in recipe.ingredients)
                    if (ingredient?.card != null) hash = hash * 31 + ingredient.card.quantity + (ingredient.card.isLocked ? 1 : 0);
        }
        return hash;
    }
    /// <summary>
    /// Status line, checked in order: no recipe, not in the catalog, invalid, craftable, buildable
    /// through missing parts, else missing ingredients.
    /// </summary>
    public string RecipeAvailability(RecipeScriptable recipe)
    {
        if (recipe == null) return "No recipes in this category.";
        if (!IsCatalogRecipe(recipe, WorldEditorProgression.IsUnlocked)) return "Requires HQ3";
        if (!IsRecipeUnlocked(recipe)) return "Recipe unavailable";
        if (CanCraft(recipe)) return "READY TO CRAFT";
        if (CanAutoBuild(recipe)) return "CAN BUILD MISSING PARTS";
        return "MISSING INGREDIENTS";
    }

    public RecipeScriptable PreviewRecipe => BrowserLevel == CraftBrowserLevel.Categories ? null : SelectedRecipe();

    /// <summary>
    /// True when the card's name appears anywhere in the message, ignoring case. Blank names or
    /// messages never match.
    /// </summary>
    public static bool SuggestedByMessage(CardID card, string message)
    {
        return card != null && !string.IsNullOrWhiteSpace(card.cardName) && !string.IsNullOrWhiteSpace(message) && message.IndexOf(card.cardName, System.StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// A recipe is suggested when the current tutorial message names its result. It is also
    /// suggested when an enabled, unfinished delivery quest asks for its result, or for a card
    /// whose recipe uses it directly as an ingredient (one level deep).
    /// </summary>
    public bool IsSuggested(RecipeScriptable recipe)
    {
        if (recipe == null) return false;
        if (SuggestedByMessage(recipe.result, NotificationManager.Instance?.CurrentTutorialMessage)) return true;
        if (suggestionQuests == null || suggestionQuests.steps == null) return false;
        for (int i = 0; i < suggestionQuests.steps.Length; i++)
        {
            var step = suggestionQuests.steps[i];
            if (step == null) continue;
            var quest = step.quest;
            if (quest == null || !quest.QuestEnabled || quest.IsQuestComplete || !quest.deliveryQuest) continue;
            var requirements = quest.requirements;
            for (int j = 0; j < requirements.Count; j++)
            {
                var card = requirements[j].deliveryCard;
                if (card == recipe.result) return true;
                var ingredients = card != null && card.recipe != null ? card.recipe.ingredients : null;
                if (ingredients == null) continue;
                for (int ingredient = 0; ingredient < ingredients.Length; ingredient++)
                    if (ingredients[ingredient]?.card == recipe.result) return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Creates the quest badge along the card's bottom edge the first time it is needed; does
    /// nothing outside play mode.
    /// </summary>
    private void ShowSuggestionBadge(Image icon, bool visible)
    {
        if (icon == null || !Application.isPlaying) return;
        if (!suggestionBadges.TryGetValue(icon, out TextMeshProUGUI badge))
        {
            if (!visible) return;
            var badgeObject = new GameObject("Quest Recipe Suggestion", typeof(RectTransform), typeof(TextMeshProUGUI));
            badgeObject.transform.SetParent(icon.transform.parent, false);
            badge = badgeObject.GetComponent<TextMeshProUGUI>();
            badge.font = ResultName != null ? ResultName.font : null;
            badge.text = "FOR YOUR QUEST";
            badge.fontSize = badge.fontSizeMax = 20f;
            badge.fontSizeMin = 14f;
            badge.enableAutoSizing = true;
            badge.alignment = TextAlignmentOptions.Center;
            badge.color = new Color(1f, 0.85f, 0.45f, 1f);
            badge.outlineWidth = 0.15f;
            badge.raycastTarget = false;
            badge.rectTransform.anchorMin = new Vector2(0.05f, 0.025f);
            badge.rectTransform.anchorMax = new Vector2(0.95f, 0.11f);
            badge.rectTransform.offsetMin = badge.rectTransform.offsetMax = Vector2.zero;
            suggestionBadges[icon] = badge;
        }
        if (badge != null) badge.gameObject.SetActive(visible);
    }

    /// <summary>
    /// Short prompt for the preview; an ingredient hint set by InspectIngredient takes precedence
    /// over craftability.
    /// </summary>
    public string RecipePreviewText()
    {
        if (BrowserLevel == CraftBrowserLevel.Categories)
            return SelectedCategory == CraftCategory.Editor && !WorldEditorProgression.IsUnlocked ? "Requires HQ3" : "Choose a category";
        var recipe = PreviewRecipe;
        if (recipe == null) return "No recipes yet";
        if (!IsCatalogRecipe(recipe, WorldEditorProgression.IsUnlocked) || !IsRecipeUnlocked(recipe)) return "Locked";
        if (!string.IsNullOrEmpty(IngredientHint)) return "Gather this ingredient";
        if (!CanCraft(recipe)) return CanAutoBuild(recipe) ? "Craft missing parts" : "Missing materials";
        return "Ready to craft";
    }

    /// <summary>
    /// Help line. Durability is tested before food, so a food card that uses durability reads as a
    /// tool.
    /// </summary>
    public static string CardPurpose(CardID card)
    {
        if (card == null) return "";
        if (card.cardTypes?.Contains(CardID.CardType.Editor) ?? false) return "Place this item in an unlocked editing area.";
        if (card.UsesDurability) return "Tool: " + card.toolType + ".";
        if (card.cardTypes?.Contains(CardID.CardType.food) ?? false) return "Food card — select it in your hand to use it.";
        if (CategoryFor(card) == CraftCategory.Materials) return "Crafting material — used in other recipes.";
        return "Placeable item — use its card to place it in the world.";
    }

    /// <summary>
    /// Pages round up: 9 recipes give (9 + 3) / 4 = 3, and currentIndex 4 shows PAGE 2 / 3. The
    /// arrows depend on the selection, not the page: left whenever it is not the first recipe,
    /// right whenever it is not the last.
    /// </summary>
    public string RecipePageText => BrowserLevel == CraftBrowserLevel.Recipes
        ? "PAGE " + (availableRecipes.Count == 0 ? 0 : currentIndex / 4 + 1) + " / " + ((availableRecipes.Count + 3) / 4) + (currentIndex > 0 ? "   ← MORE" : "") + (currentIndex < availableRecipes.Count - 1 ? "   MORE →" : "")
        : "";

    /// <summary>
    /// Largest batch count for which a build plan can be created, found by binary search between 0
    /// and int.MaxValue / resultQuantity so the total yield fits in an int. The midpoint rounds up
    /// and is computed in long, so the loop ends with low equal to high. If 5 batches pass and 6
    /// fail, the search settles on 5; if even 1 fails, the result is 0.
    /// </summary>
    public int MaximumCraftBatches()
    {
        var recipe = CurrentRecipe;
        if (recipe == null || !IsRecipeUnlocked(recipe)) return 0;
        int low = 0, high = int.MaxValue / Math.Max(1, recipe.resultQuantity);
        while (low < high)
        {
            int mid = low + (int)(((long)high - low + 1) / 2);
            if (CraftingBuildPlan.TryCreate(recipe, allRecipes, WorldEditorProgression.IsUnlocked, mid, out _)) low = mid;
            else high = mid - 1;
        }
        return low;
    }

    /// <summary>
    /// Steps the batch count by direction, kept between 1 and the maximum (which is at least 1).
    /// </summary>
    public void ChangeCraftBatches(int direction)
    {
        if (!CanQuoteBuild || missingPartsUI != null && missingPartsUI.IsOpen) return;
        int max = Math.Max(1, MaximumCraftBatches());
        CraftBatches = (int)Math.Max(1L, Math.Min(max, CraftBatches + (long)direction));
        UpdateCraftCountPills();
    }

    /// <summary>
    /// Sets the maximum batch count and opens its confirmation; nothing happens when no batch can
    /// be made.
    /// </summary>
    public void CraftMaximum()
    {
        if (!CanQuoteBuild || missingPartsUI != null && missingPartsUI.IsOpen) return;
        int max = MaximumCraftBatches();
        if (max == 0) return;
        CraftBatches = max;
        UpdateCraftCountPills();
        OpenBatchConfirmation();
    }

    /// <summary>
    /// A failing plan opens the missing-ingredients view for the current batches; otherwise the
    /// batch quote opens.
    /// </summary>
    public void OpenBatchConfirmation()
    {
        if (!CanQuoteBuild || missingPartsUI != null && missingPartsUI.IsOpen) return;
        if (!CraftingBuildPlan.TryCreate(CurrentRecipe, allRecipes, WorldEditorProgression.IsUnlocked, CraftBatches, out var plan))
        {
            missingPartsUI?.OpenMissingIngredients(CurrentRecipe, CraftBatches);
            return;
        }
        missingPartsUI?.OpenBatchQuote(CraftBatches, false);
    }

    /// <summary>
    /// Prefers the card's own recipe when it produces the card, is in the catalog and is
    /// registered. Otherwise returns the first catalog recipe in allRecipes that produces the card.
    /// </summary>
    private RecipeScriptable FindIngredientRecipe(CardID card)
    {
        if (card == null || allRecipes == null) return null;
        if (card.recipe != null && card.recipe.result == card && IsCatalogRecipe(card.recipe, WorldEditorProgression.IsUnlocked) && allRecipes.Contains(card.recipe)) return card.recipe;
        return allRecipes.Find(r => r != null && r.result == card && IsCatalogRecipe(r, WorldEditorProgression.IsUnlocked));
    }

    /// <summary>
    /// Drills into the recipe that makes an ingredient, pushing the current recipe as its parent.
    /// Refuses a gathered ingredient (setting a hint instead), the same recipe, a recipe already on
    /// the stack (which would loop), and a stack deeper than 16.
    /// </summary>
    public bool InspectIngredient(int slot)
    {
        if (!CanQuoteBuild || missingPartsUI != null && missingPartsUI.IsOpen) return false;
        var current = SelectedRecipe();
        var parts = GetNormalizedIngredientList(current != null ? current.ingredients : null);
        if (slot < 0 || slot >= parts.Count) return false;
        var child = FindIngredientRecipe(parts[slot].card);
        if (child == null) { IngredientHint = parts[slot].card.cardName + " is gathered, not crafted."; return false; }
        if (child == current || ingredientParents.Contains(child) || ingredientParents.Count >= 16) return false;
        ingredientParents.Push(current);
        SetInspectedRecipe(child);
        return true;
    }

    /// <summary>
    /// Clears the hint and batches, then swaps the board with the fall animation, or immediately
    /// outside play mode.
    /// </summary>
    private void SetInspectedRecipe(RecipeScriptable recipe)
    {
        IngredientHint = "";
        CraftBatches = 1;
        if (!Application.isPlaying) { inspectedIngredientRecipe = recipe; RefreshCraftingHUD(); }
        else { canNavigate = false; StartCoroutine(ChangeInspectedRecipe(recipe)); }
    }

    /// <summary>
    /// Cards that differ fall out, the recipe is swapped and redrawn, and the new cards fall in.
    /// </summary>
    private IEnumerator ChangeInspectedRecipe(RecipeScriptable recipe)
    {
        bool[] changes = RecipeCardChanges(IngredientDisplayCards(SelectedRecipe()), IngredientDisplayCards(recipe));
        yield return FallChangedRecipeCards(changes, false);
        if (!HasStationContext()) yield break;
        inspectedIngredientRecipe = recipe;
        RefreshCraftingHUD();
        yield return FallChangedRecipeCards(changes, true);
        if (HasStationContext()) canNavigate = true;
    }

    /// <summary>
    /// Drops drill-down, batches, the hint and quest badges.
    /// </summary>
    private void ResetMenuFeatures()
    {
        inspectedIngredientRecipe = null;
        ingredientParents.Clear();
        CraftBatches = 1;
        IngredientHint = "";
        foreach (var badge in suggestionBadges.Values) if (badge != null) badge.gameObject.SetActive(false);
    }

    /// <summary>
    /// True when a left click this frame lands on an ingredient card on the ingredient board, so
    /// that click is not also taken as a craft confirmation. Screen-space-overlay canvases pass no
    /// camera to the hit test.
    /// </summary>
    private bool BlocksIngredientPointerCraft()
    {
        if (BrowserLevel != CraftBrowserLevel.Ingredients || Mouse.current == null || !Mouse.current.leftButton.wasPressedThisFrame) return false;
        foreach (var image in BrowserSlots)
            if (image != null)
            {
                Canvas canvas = image.canvas;
                if (RectTransformUtility.RectangleContainsScreenPoint((RectTransform)image.transform.parent, Mouse.current.position.ReadValue(), canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null))
                    return true;
            }
        return false;
    }

    /// <summary>
    /// Batch and quote actions need the ingredient board and an idle, open station.
    /// </summary>
    public bool CanQuoteBuild => BrowserLevel == CraftBrowserLevel.Ingredients &&
                                 canCraft && canNavigate && HasActiveStation();
    public RecipeFilter CurrentFilter { get; private set; }
    /// <summary>
    /// Any filter other than Craftable counts as showing all.
    /// </summary>
    public bool ShowAllRecipes => CurrentFilter != RecipeFilter.Craftable;

    /// <summary>
    /// Reading this rebuilds the list first.
    /// </summary>
    public IReadOnlyList<RecipeScriptable> AvailableRecipes
    {
        get
        {
            RefreshAvailableRecipes();
            return availableRecipes;
        }
    }

    /// <summary>
    /// Null unless the ingredient board is open.
    /// </summary>
    public RecipeScriptable CurrentRecipe
    {
        get
        {
            RefreshAvailableRecipes();
            return BrowserLevel == CraftBrowserLevel.Ingredients ? SelectedRecipe() : null;
        }
    }
    /// <summary>
    /// Swapped with recipeBuffer on each refresh, so the list is rebuilt without allocating a new
    /// one each time.
    /// </summary>
    [System.NonSerialized] private List<RecipeScriptable> availableRecipes = new List<RecipeScriptable>();
    [System.NonSerialized] private List<RecipeScriptable> recipeBuffer = new List<RecipeScriptable>();
    /// <summary>
    /// Build plan per recipe, reused while IsCurrent holds for the unlock state.
    /// </summary>
    private readonly Dictionary<RecipeScriptable, CraftingBuildPlan> buildableRecipePlans = new Dictionary<RecipeScriptable, CraftingBuildPlan>();
    /// <summary>
    /// Navigation and crafting gates. Animations close one and open it again when done, and inputs
    /// check both.
    /// </summary>
    private bool canNavigate = true;
    private bool canCraft = true;
    private CraftingMenuControls menuControls;
    private RecipeScriptable inspectedIngredientRecipe;
    /// <summary>
    /// Recipes left behind while drilling into ingredients; popping returns to them.
    /// </summary>
    private readonly Stack<RecipeScriptable> ingredientParents = new Stack<RecipeScriptable>();
    private readonly Dictionary<Image, TextMeshProUGUI> suggestionBadges = new Dictionary<Image, TextMeshProUGUI>();
    /// <summary>
    /// "Requires HQ3" overlay per slot image, created the first time that slot is locked.
    /// </summary>
    private readonly Dictionary<Image, TextMeshProUGUI> lockedRecipeQuestions = new Dictionary<Image, TextMeshProUGUI>();
    /// <summary>
    /// Original local scale of each shrink-animated slot, recorded once so repeated crafts don't
    /// compound the shrink.
    /// </summary>
    private readonly Dictionary<RectTransform, Vector3> slotScales = new Dictionary<RectTransform, Vector3>();
    private TutorialCollectionChecklist suggestionQuests;
    public int CraftBatches { get; private set; } = 1;
    public string IngredientHint { get; private set; } = "";
    /// <summary>
    /// Set in Awake, and cleared in OnDestroy when it still points here.
    /// </summary>
    public static craftingTable Instance;
    public float shrinkAmount = 0.2f; // 20% smaller
    /// <summary>
    /// Seconds for each half of a shrink-and-return, and the stagger between slots.
    /// </summary>
    public float duration = 0.3f;
    public float delayBetween = 0.2f;
    private CraftMissingPartsUI missingPartsUI;
    /// <summary>
    /// Per ingredient slot: the colors to restore, the card, its need, and the amount earlier
    /// duplicate slots reserve.
    /// </summary>
    private readonly MissingIngredientPulse[] missingIngredientPulses = new MissingIngredientPulse[4];
    private struct MissingIngredientPulse { public Image background; public Image icon; public CardID card; public int required; public long reserved; public Color normalColor; public Color normalIconColor; }
    /// <summary>
    /// Lock state of the drawn board; Update redraws when the selected recipe's lock state no
    /// longer matches.
    /// </summary>
    private bool displayedRecipeLocked;
    private Transform legacyRecipeTab;
    /// <summary>
    /// Pause-return state: set while the cards wait hidden for the camera. The saved CanvasGroup
    /// values restore them afterwards.
    /// </summary>
    private bool returningFromPause;
    private CanvasGroup pauseReturnCards;
    private float pauseReturnAlpha;
    private bool pauseReturnInteractable, pauseReturnRaycasts;
    private Coroutine pauseReturnRoutine;
    // Managers
    public HUDLogic HUDLogicScript;            // Reference to the HUD logic manager
    public recipeValidator validatorScript;    // Reference to the recipe validator script
    public RecipeScriptable RecipeScriptableScript; // Reference to the RecipeScriptable instance
    public ToolSystem ToolSystemScript;        // Reference to the tool system script
    public ActionMapManager ActionMapManagerScript; // Manages input action maps
    public playerMovement playerMovementScript;     // Reference to the player's movement script
    public HelpOverLayLogic HelpOverLayLogicScript; // Overlay logic to manage pop-up UI/help text
    public NotificationManager NotificationManagerScript; // Handles visual or audio notifications
    public GameObject collidingObj;    // The object that collided with the trigger
    public GameObject outline;   // Outline visual effect when interacting with crafting table

    // Cameras
    public GameObject collidingObjCamera; // Cinemachine camera that activates when interacting

    // Card UI Slots for Ingredients (4 total)
    public Image slot1, slot2, slot3, slot4;
    public TextMeshProUGUI Slot1Count, Slot1Name, Slot2Count, Slot2Name, Slot3Count, Slot3Name, Slot4Count, Slot4Name;

    // Result card display
    public Image craftResultSlot;
    public TextMeshProUGUI ResultCount, ResultName;

    // Fallback sprite for empty or missing cards
    public Sprite defaultSprite;
    public Image sleeveCard;
    public TextMeshProUGUI totalRecipesCountLabel;

    // List of all loaded recipes
    public List<RecipeScriptable> allRecipes = new List<RecipeScriptable>();
    /// <summary>
    /// False forces RefreshAvailableRecipes to report a change and drop the previous selection.
    /// </summary>
    private bool availabilityReady;
    /// <summary>
    /// Unscaled time of the next availability poll.
    /// </summary>
    private float nextAvailabilityCheck;

    // Index tracker for active recipe in the carousel
    public int currentIndex = 0;

    // Used for icon slot animations (e.g., shrinking effect on craft)
    public Image[] craftAnimSlots;

    [SerializeField] private string displayText;

    // Ingredient label layout
    public GameObject ingredientLabelPrefab;
    public GameObject ingredientSpacerPrefab;
    public Transform ingredientLabelParent;

    /// <summary>
    /// Clears the camera, outline and table reference only when the exiting collider is the table
    /// currently stored.
    /// </summary>
    public void OnTriggerExit(Collider other)
    {
        // Ignore null colliders and only respond to objects tagged "CraftTable"
        if (other == null || !other.CompareTag("CraftTable")) return;

        // --- Check if the currently selected tool is the one that interacted with this crafting table ---
        if (ToolSystemScript != null && ToolSystemScript.collidingObj == other.gameObject &&
            ToolSystemScript.currentUseState == ToolSystem.ToolUsageState.CraftTable)
        {
            // If player is no longer in range, exit the interaction state
            ToolSystemScript.ExitCraftTable();
        }

        // --- Cleanup UI and interaction references ---
        if (collidingObj == other.gameObject)
        {
            // Deactivate camera focus
            if (collidingObjCamera != null) collidingObjCamera.SetActive(false);

            // Deactivate outline highlight
            if (outline != null) outline.SetActive(false);

            // Clear stored references
            outline = collidingObj = collidingObjCamera = null;
        }
    }

    /// <summary>
    /// Called when the player confirms interaction with the crafting table.
    /// This shows the crafting UI and focuses the camera on the table.
    /// </summary>
    public void confirmInteractiveCraftingTable()
    {
        // Only confirm interaction if a valid outline (highlight) is active
        if (outline != null && outline.activeSelf)
        {
            // Delegate actual interaction handling to another function
            confirmInteraction();

            // Hide the outline to indicate the interaction has begun
            outline.SetActive(false);
        }
    }

    /// <summary>
    /// Handles the core interaction with the crafting table after confirmation.
    /// </summary>
    public void confirmInteraction()
    {
        // Hide all currently visible HUD elements
        HUDLogicScript.HideAllHUD();

        // Activate the Cinemachine camera assigned to this crafting table
        collidingObjCamera.SetActive(true);
    }

    /// <summary>
    /// Triggered when the player presses Right/D (or equivalent) to move to the next recipe.
    /// </summary>
    public void NavigateForward(InputAction.CallbackContext context)
    {
        // Acts once per press.
        if (!context.started) return;
        TryNavigate(1);
    }

    /// <summary>
    /// Triggered when the player presses Left/A (or equivalent) to move to the previous recipe.
    /// </summary>
    public void NavigateBackward(InputAction.CallbackContext context)
    {
        if (!context.started) return;
        TryNavigate(-1);
    }

    /// <summary>
    /// Shared entry for keyboard and controller navigation. The browser path moves the highlight,
    /// which may animate; the plain path runs DelayedNavigate, which keeps navigation locked until
    /// it finishes.
    /// </summary>
    public bool TryNavigate(int direction)
    {
        if (direction == 0 || !canNavigate || !canCraft || !HasActiveStation() ||
            missingPartsUI != null && missingPartsUI.IsOpen) return false;
        if (categoryBrowserActive)
        {
            soundManager.Instance?.PlaySFX(direction > 0 ? "Forward" : "Backward");
            MoveBrowserHighlight(direction > 0 ? 1 : -1);
            return true;
        }
        canNavigate = false;
        soundManager.Instance?.PlaySFX(direction > 0 ? "Forward" : "Backward");
        StartCoroutine(DelayedNavigate(direction > 0 ? 1 : -1));
        return true;
    }
    /// <summary>
    /// True while returning from pause or while either gate is closed.
    /// </summary>
    public bool IsAnimationBusy => returningFromPause || !canNavigate || !canCraft;

    /// <summary>
    /// Failed inputs use the table's normal open, fail, and close animation.
    /// </summary>
    public void ShowCraftFailure()
    {
        // Plays the fail animation without crafting.
        if (IsAnimationBusy || !HasActiveStation()) return;
        canCraft = false;
        StartCoroutine(FinishCraftAnimation(false));
    }
    public void craftConfirm(InputAction.CallbackContext context)
    {
        if (context.started)
            TryConfirmCraft();
    }

    /// <summary>
    /// Attempts to craft the selected recipe and plays proper sound + animation feedback.
    /// </summary>
    public bool TryConfirmCraft()
    {
        // Confirm input, in order: blockers from the menu controls, an ingredient click or the
        // invoice, then the gates. More than one batch opens the batch confirmation, and browser
        // levels enter the selected card. Otherwise the recipe is re-validated and either crafted
        // or sent to a quote, the missing list or the fail animation.
        if (menuControls != null && menuControls.BlocksCraftInput() || BlocksIngredientPointerCraft()) return false;
        if (missingPartsUI != null && missingPartsUI.BlocksCraftInput()) return false;
        if (!canCraft || !canNavigate || !HasActiveStation()) return false;

        // Multi-batch crafts always go through the confirmation.
        if (BrowserLevel == CraftBrowserLevel.Ingredients && CraftBatches > 1)
        {
            OpenBatchConfirmation();
            return missingPartsUI != null && missingPartsUI.IsOpen;
        }

        if (BrowserLevel != CraftBrowserLevel.Ingredients)
        {
            // Mouse clicks select browser cards through their own click handler.
            if (Mouse.current != null && Mouse.current.leftButton.wasPressedThisFrame) return false;
            return TrySelectBrowserCard();
        }

        RecipeScriptable recipe = SelectedRecipe();
        // If the list changed and the selection moved to another recipe, the confirm is dropped
        // rather than crafting a recipe the player had not seen.
        if (RefreshAvailableRecipes())
        {
            RefreshCraftingHUD();
            if (SelectedRecipe() != recipe) return false;
            recipe = SelectedRecipe();
        }
        if (!CanCraft(recipe))
        {
            // Missing parts that can be built open the quote instead of failing.
            if (CanBuildRecipeParts(recipe) && missingPartsUI != null)
            {
                missingPartsUI.OpenQuote();
                return missingPartsUI.IsOpen;
            }
            if (missingPartsUI != null)
            {
                missingPartsUI.OpenMissingIngredients(recipe, CraftBatches);
                CardenSfx.Play(CardenSfxId.Error);
                return missingPartsUI.IsOpen;
            }
            // A failed craft plays open -> fail -> close, even without an HUD animator.
            canCraft = false;
            StartCoroutine(FinishCraftAnimation(false));
            CardenSfx.Play(CardenSfxId.Error);
            return false;
        }
        // Closing canCraft first makes TryCraftRecipe skip its HUD refresh; FinishCraftAnimation
        // redraws once the animation ends. On failure the gate opens again.
        canCraft = false;
        if (!TryCraftRecipe(recipe)) { canCraft = true; return false; }
        soundManager.Instance?.PlaySFX("SelectSFX");
        StartShrinkSequence();
        StartCoroutine(FinishCraftAnimation(true));
        return true;
    }

    /// <summary>
    /// An open station that is neither paused nor returning from pause.
    /// </summary>
    private bool HasActiveStation()
    {
        return !CardenPauseMenu.IsPaused && !returningFromPause && HasStationContext();
    }

    /// <summary>
    /// Commits a build plan the invoice produced, after checking that it still targets the selected
    /// recipe and is current. A prerequisites-only plan notifies each built part and waits for the
    /// confirm input to be released before redrawing. A full plan plays the craft animation.
    /// </summary>
    public bool TryBuildMissingParts(CraftingBuildPlan plan)
    {
        if (!CanQuoteBuild || plan == null || plan.Target != SelectedRecipe() || !plan.IsCurrent(WorldEditorProgression.IsUnlocked)) return false;
        canCraft = false;
        if (!plan.TryCommit(WorldEditorProgression.IsUnlocked)) { canCraft = true; return false; }
        if (plan.PrerequisitesOnly)
        {
            foreach (var step in plan.Steps) NotificationManagerScript?.NotifyCard(step.Recipe.result);
            if (Application.isPlaying) StartCoroutine(ReturnFromPrerequisites());
            else { canCraft = true; RefreshCraftingHUD(); }
            return true;
        }
        NotificationManagerScript?.NotifyCard(plan.Target.result);
        soundManager.Instance?.PlaySFX("SelectSFX");
        StartShrinkSequence();
        StartCoroutine(FinishCraftAnimation(true));
        return true;
    }

    private IEnumerator ReturnFromPrerequisites()
    {
        // The finished invoice belongs to the table; wait out the Enter callback that closed it.
        yield return null;
        // Keeps crafting closed until the mouse button, gamepad south button and both Enter keys
        // are all released, then redraws.
        while (Mouse.current != null && Mouse.current.leftButton.isPressed ||
               Gamepad.current != null && Gamepad.current.buttonSouth.isPressed ||
               Keyboard.current != null && (Keyboard.current.enterKey.isPressed || Keyboard.current.numpadEnterKey.isPressed))
            yield return null;
        if (!HasStationContext()) yield break;
        canCraft = true;
        RefreshCraftingHUD();
    }

    /// <summary>
    /// Station context: this component is enabled, and the tool system is interacting, in the
    /// craft-table state, with an active object tagged CraftTable.
    /// </summary>
    private bool HasStationContext()
    {
        return isActiveAndEnabled && ToolSystemScript != null && ToolSystemScript.isInteractingWithObject &&
               ToolSystemScript.currentUseState == ToolSystem.ToolUsageState.CraftTable &&
               ToolSystemScript.collidingObj != null && ToolSystemScript.collidingObj.activeInHierarchy &&
               ToolSystemScript.collidingObj.CompareTag("CraftTable");
    }

    /// <summary>
    /// Hides the table cards and fans them back in once the camera has returned.
    /// </summary>
    public void PreparePauseReturn()
    {
        // Hides the cards and starts waiting for the camera; without an animator nothing is
        // hidden. The CanvasGroup's values are saved only on the first call, so a second call
        // before the return completes does not save the hidden values.
        menuControls?.Hide();
        missingPartsUI?.CloseQuote();
        if (!HasStationContext()) return;
        var animator = HUDLogicScript != null ? HUDLogicScript.craftTableHUDAnimator : null;
        if (animator == null) return;
        StopAllCoroutines(); StopRecipeCardFall(); ResetSlotTweens();
        HUDLogicScript?.ResetCraftingAnimationParameters();
        canCraft = canNavigate = false;
        if (!returningFromPause)
        {
            pauseReturnCards = animator.GetComponent<CanvasGroup>();
            if (pauseReturnCards == null) pauseReturnCards = animator.gameObject.AddComponent<CanvasGroup>();
            pauseReturnAlpha = pauseReturnCards.alpha;
            pauseReturnInteractable = pauseReturnCards.interactable;
            pauseReturnRaycasts = pauseReturnCards.blocksRaycasts;
        }
        returningFromPause = true;
        pauseReturnCards.alpha = 0f;
        pauseReturnCards.interactable = pauseReturnCards.blocksRaycasts = false;
        pauseReturnRoutine = StartCoroutine(FanAfterPauseCameraReturn(animator));
    }

    /// <summary>
    /// Once the pause and camera blend are over, resets animator layers above 0, redraws and pops
    /// the cards in. The gates open again even if the station closed meanwhile.
    /// </summary>
    private IEnumerator FanAfterPauseCameraReturn(Animator animator)
    {
        // Wait for menu deactivation and the Cinemachine blend to clear the overview.
        yield return null;
        yield return new WaitForEndOfFrame();
        var brain = Camera.main != null ? Camera.main.GetComponent<CinemachineBrain>() : null;
        while (HasStationContext() && (CardenPauseMenu.IsPaused || brain != null && brain.IsBlending))
            yield return null;
        if (HasStationContext() && animator != null)
        {
            for (int layer = 1; layer < animator.layerCount; layer++) animator.Play("New State", layer, 0f); // Enter entry pose + handcard states
            RefreshCraftingHUD();
            SetCraftCardsStationary();
            if (pauseReturnCards != null) pauseReturnCards.alpha = pauseReturnAlpha;
            yield return PopIncomingCards();
        }
        RestorePauseReturnCards();
        canCraft = canNavigate = true;
    }

    /// <summary>
    /// Puts the saved CanvasGroup values back and ends the pause-return state.
    /// </summary>
    private void RestorePauseReturnCards()
    {
        if (pauseReturnCards != null)
        {
            pauseReturnCards.alpha = pauseReturnAlpha;
            pauseReturnCards.interactable = pauseReturnInteractable;
            pauseReturnCards.blocksRaycasts = pauseReturnRaycasts;
        }
        pauseReturnCards = null;
        pauseReturnRoutine = null;
        returningFromPause = false;
    }

    /// <summary>
    /// Waits for the table animator to respond before closing the UI,
    /// ensuring animation is seen in full.
    /// </summary>
    IEnumerator FinishCraftAnimation(bool success)
    {
        // Success plays "addSleeve" on layer 3, driven by "Sleeve"; failure plays "ResultFailAnim"
        // on layer 1, driven by "resultFail". After the state reaches its end, any shrink tweens
        // finish and the state exits. A successful craft on the ingredient board then returns to
        // the parent recipe or to the recipe page, and crafting opens again.
        Animator animator = CraftAnimator;
        string state = success ? "addSleeve" : "ResultFailAnim";
        int layer = success ? 3 : 1;
        string parameter = success ? "Sleeve" : "resultFail";
        BeginCraftState(animator, layer, state, parameter);
        if (success) FitCraftedCardToSleeve();

        yield return WaitForCraftState(animator, layer, state, 1f);
        while (HasStationContext() && DOTween.IsTweening(this)) yield return null; // Shrink/scale sequences
        yield return FinishCraftState(animator, layer, state, parameter);
        if (!HasStationContext()) yield break;
        if (success && categoryBrowserActive && BrowserLevel == CraftBrowserLevel.Ingredients)
        {
            CraftBatches = 1;
            if (ingredientParents.Count > 0)
                yield return ChangeInspectedRecipe(ingredientParents.Pop());
            else
                yield return ChangeBrowserLevel(true);
        }
        if (!HasStationContext()) yield break;
        canCraft = true;
        RefreshCraftingHUD(); // New used/unused recipe states or inventory quantities
    }

    /// <summary>
    /// The HUD's craft-table animator, or null without HUD logic.
    /// </summary>
    private Animator CraftAnimator => HUDLogicScript != null ? HUDLogicScript.craftTableHUDAnimator : null;

    /// <summary>
    /// While layer 3 plays "addSleeve", refits the crafted card every frame so the animated sleeve
    /// scale doesn't distort it.
    /// </summary>
    private void UpdateCraftSleeveLayout()
    {
        var animator = CraftAnimator;
        if (animator != null && animator.isActiveAndEnabled && animator.layerCount > 3 && animator.GetCurrentAnimatorStateInfo(3).IsName("addSleeve")) FitCraftedCardToSleeve();
    }

    private Animator sleeveLayoutAnimator;
    private RectTransform sleeveResultRoot, sleeveResultCard, sleeveFront;

    /// <summary>
    /// Scales the result card to 94% of the sleeve front's world size, keeping its aspect. For a
    /// 200×300 front in world units and a 400×500 card, the fit is min(0.5, 0.6) × 0.94 = 0.47,
    /// which is then divided by the parent's world scale to give a local scale. Lookups are cached
    /// per animator.
    /// </summary>
    private void FitCraftedCardToSleeve()
    {
        var animator = CraftAnimator;
        if (animator == null) return;
        if (sleeveLayoutAnimator != animator)
        {
            sleeveLayoutAnimator = animator;
            sleeveResultRoot = animator.transform.Find("Result") as RectTransform;
            sleeveResultCard = animator.transform.Find("Result/CardParentResult") as RectTransform;
            sleeveFront = animator.transform.Find("Pack_Front") as RectTransform;
        }
        if (sleeveResultRoot == null || sleeveResultCard == null || sleeveFront == null) return;
        // Sleeve scale must not tilt the result: the front face wins that contest.
        sleeveResultRoot.localRotation = sleeveResultCard.localRotation = sleeveFront.localRotation = Quaternion.identity;
        var parentScale = sleeveResultRoot.lossyScale;
        var targetScale = sleeveFront.lossyScale;
        var cardSize = sleeveResultCard.rect.size;
        if (cardSize.x <= 0 || cardSize.y <= 0 || Mathf.Abs(parentScale.x) < 0.001f || Mathf.Abs(parentScale.y) < 0.001f) return;
        float fitted = Mathf.Min(sleeveFront.rect.width * Mathf.Abs(targetScale.x) / cardSize.x,
            sleeveFront.rect.height * Mathf.Abs(targetScale.y) / cardSize.y) * 0.94f;
        sleeveResultCard.localScale = new Vector3(fitted / Mathf.Abs(parentScale.x), fitted / Mathf.Abs(parentScale.y), 1f);
    }

    /// <summary>
    /// Resets the craft parameters, then starts the state from its beginning and evaluates it
    /// immediately; skipped when the layer doesn't exist.
    /// </summary>
    private void BeginCraftState(Animator animator, int layer, string state, string parameter)
    {
        HUDLogicScript?.ResetCraftingAnimationParameters();
        if (animator == null || !animator.isActiveAndEnabled || layer >= animator.layerCount) return;
        animator.SetBool(parameter, true);
        animator.Play(state, layer, 0f);
        animator.Update(0f);
    }

    /// <summary>
    /// Returns when the layer leaves the state or, outside a transition, reaches the given
    /// normalized time. Paused frames don't count.
    /// </summary>
    private IEnumerator WaitForCraftState(Animator animator, int layer, string state, float progress)
    {
        if (animator == null || !animator.isActiveAndEnabled || layer >= animator.layerCount) yield break;
        while (HasStationContext())
        {
            // Hold the current state while the game is paused.
            if (CardenPauseMenu.IsPaused) { yield return null; continue; }
            var info = animator.GetCurrentAnimatorStateInfo(layer);
            if (!info.IsName(state) || (!animator.IsInTransition(layer) && info.normalizedTime >= progress)) yield break;
            yield return null;
        }
    }

    /// <summary>
    /// Clears the parameter, waits a frame, then waits until the layer has left the state and
    /// finished transitioning.
    /// </summary>
    private IEnumerator FinishCraftState(Animator animator, int layer, string state, string parameter)
    {
        if (animator == null || !animator.isActiveAndEnabled || layer >= animator.layerCount) yield break;
        animator.SetBool(parameter, false);
        yield return null;
        while (HasStationContext() && (CardenPauseMenu.IsPaused || animator.IsInTransition(layer) || animator.GetCurrentAnimatorStateInfo(layer).IsName(state))) yield return null;
    }

    /// <summary>
    /// The table's camera is expected as its fourth child; with three or fewer children the
    /// reference stays null.
    /// </summary>
    public void assignCollisionCam(Collider other)
    {
        collidingObjCamera = null;  // Clear any existing reference

        // Check if the fourth child holds the Cinemachine camera and assign it
        if (other == null || other.transform.childCount <= 3) return;
        Transform cam = other.transform.GetChild(3);  // Get the fourth child object (assumes the camera is a child)
        if (cam != null)
        {
            collidingObjCamera = cam.gameObject;  // Store the camera GameObject
            return;
        }

        Debug.LogWarning("Colliding camera not found!");
    }

    /// <summary>
    /// The outline is taken as the table's first child; a childless collider leaves it null.
    /// </summary>
    public void assignCollisionOutline(Collider other)
    {
        outline = null;  // Clear any existing reference

        // Check if the first child holds the outline and assign it
        if (other == null || other.transform.childCount == 0) return;
        
        Transform outl = other.transform.GetChild(0);  // Get the first child object (assumes the outline is a child)
        if (outl != null)
        {
            outline = outl.gameObject;  // Store the outline GameObject
            return;
        }

        Debug.LogWarning("Colliding camera not found!");
    }

    /// <summary>
    /// Craftable means a catalog recipe with a valid definition that also passes the recipe's own
    /// CanCraft.
    /// </summary>
    public bool CanCraft(RecipeScriptable recipe)
    {
        return IsCatalogRecipe(recipe, WorldEditorProgression.IsUnlocked) &&
               IsRecipeUnlocked(recipe) && recipe.CanCraft();
    }

    public void Craft(RecipeScriptable recipe)
    {
        TryCraftRecipe(recipe);
    }

    /// <summary>
    /// Crafts and notifies; the HUD is redrawn here only while canCraft is open.
    /// </summary>
    private bool TryCraftRecipe(RecipeScriptable recipe)
    {
        if (!CanCraft(recipe) || !recipe.TryCraft()) return false;
        if (NotificationManagerScript != null) NotificationManagerScript.NotifyCard(recipe.result);
        if (canCraft) RefreshCraftingHUD(); // Keep picker navigation atomic through animations.
        return true;
    }
    /// <summary>
    /// Same test as CanCraft, usable without a table instance.
    /// </summary>
    public static bool IsAvailableRecipe(RecipeScriptable recipe, bool editorUnlocked)
    {
        if (!IsCatalogRecipe(recipe, editorUnlocked)) return false;
        if (!IsRecipeUnlocked(recipe)) return false;
        return recipe.CanCraft();
    }
    /// <summary>
    /// Only checks that the definition is valid.
    /// </summary>
    public static bool IsRecipeUnlocked(RecipeScriptable recipe)
    {
        return recipe != null && recipe.HasValidDefinition;
    }
    /// <summary>
    /// Catalog recipes have a valid definition and a Demo-typed result; Editor results also need
    /// the unlock.
    /// </summary>
    public static bool IsCatalogRecipe(RecipeScriptable recipe, bool editorUnlocked)
    {
        if (recipe == null || !recipe.HasValidDefinition || recipe.result.cardTypes == null ||
            !recipe.result.cardTypes.Contains(CardID.CardType.Demo) ||
            recipe.result.cardTypes.Contains(CardID.CardType.Editor) && !editorUnlocked) return false;
        return true;
    }
    /// <summary>
    /// Next filter in declaration order, wrapping after Editor.
    /// </summary>
    public static RecipeFilter NextRecipeFilter(RecipeFilter filter) => (RecipeFilter)(((int)filter + 1) % Enum.GetValues(typeof(RecipeFilter)).Length);
    /// <summary>
    /// Materials are Mineral or Ingredient results that are not food. All, and any unlisted value,
    /// accept every catalog recipe.
    /// </summary>
    public static bool MatchesRecipeFilter(RecipeScriptable recipe, RecipeFilter filter, bool editorUnlocked)
    {
        if (!IsCatalogRecipe(recipe, editorUnlocked)) return false;
        var result = recipe.result;
        switch (filter)
        {
            case RecipeFilter.Craftable: return IsAvailableRecipe(recipe, editorUnlocked);
            case RecipeFilter.Tools: return result.cardTypes.Contains(CardID.CardType.Tool);
            case RecipeFilter.Food: return result.cardTypes.Contains(CardID.CardType.food);
            case RecipeFilter.Materials: return !result.cardTypes.Contains(CardID.CardType.food) && (result.cardTypes.Contains(CardID.CardType.Mineral) || result.cardTypes.Contains(CardID.CardType.Ingredient));
            case RecipeFilter.Editor: return result.cardTypes.Contains(CardID.CardType.Editor);
            default: return true;
        }
    }
    /// <summary>
    /// Rebuilds the list from each recipe that matches the filter, or, under Craftable, whose
    /// missing parts can be built. While browsing, the list is limited to the selected category,
    /// without duplicates. Returns true when the contents or order changed. The selected recipe
    /// keeps focus at its new position; otherwise currentIndex is clamped. If recipe 5 moves to
    /// position 3, currentIndex becomes 3.
    /// </summary>
    public bool RefreshAvailableRecipes()
    {
        // The old selection is trusted only when the previous list was ready.
        var previous = availabilityReady && currentIndex >= 0 && currentIndex < availableRecipes.Count ? availableRecipes[currentIndex] : null;
        recipeBuffer.Clear();
        if (allRecipes != null) foreach (var recipe in allRecipes) if (MatchesRecipeFilter(recipe, CurrentFilter, WorldEditorProgression.IsUnlocked) || CurrentFilter == RecipeFilter.Craftable && CanBuildRecipeParts(recipe)) if (!categoryBrowserActive || CategoryFor(recipe.result) == SelectedCategory) if (!recipeBuffer.Contains(recipe)) recipeBuffer.Add(recipe);
        bool changed = !availabilityReady || recipeBuffer.Count != availableRecipes.Count;
        for (int i = 0; !changed && i < recipeBuffer.Count; i++) changed = recipeBuffer[i] != availableRecipes[i];
        var oldRecipes = availableRecipes;
        availableRecipes = recipeBuffer;
        recipeBuffer = oldRecipes;
        availabilityReady = true;
        var index = previous != null ? availableRecipes.IndexOf(previous) : -1;
        currentIndex = index >= 0 ? index : Mathf.Clamp(currentIndex, 0, Mathf.Max(0, availableRecipes.Count - 1));
        return changed;
    }

    /// <summary>
    /// True when a build plan exists and has missing parts to build. Plans are cached and rebuilt
    /// when stale, and a failed build drops the cache entry.
    /// </summary>
    private bool CanBuildRecipeParts(RecipeScriptable recipe)
    {
        if (recipe == null) return false;
        bool editorUnlocked = WorldEditorProgression.IsUnlocked;
        if (!IsCatalogRecipe(recipe, editorUnlocked) || !IsRecipeUnlocked(recipe)) return false;
        if (!buildableRecipePlans.TryGetValue(recipe, out var plan) || !plan.IsCurrent(editorUnlocked))
        {
            if (!CraftingBuildPlan.TryCreate(recipe, allRecipes, editorUnlocked, out plan)) { buildableRecipePlans.Remove(recipe); return false; }
            buildableRecipePlans[recipe] = plan;
        }
        return plan.HasMissingParts;
    }

    /// <summary>
    /// An inspected ingredient recipe overrides the list on the board. Otherwise clamps
    /// currentIndex into the list and returns that recipe, or null for an empty list.
    /// </summary>
    private RecipeScriptable SelectedRecipe()
    {
        if (BrowserLevel == CraftBrowserLevel.Ingredients && inspectedIngredientRecipe != null) return inspectedIngredientRecipe;
        if (!availabilityReady) RefreshAvailableRecipes();
        if (availableRecipes.Count == 0) return null;
        currentIndex = Mathf.Clamp(currentIndex, 0, availableRecipes.Count - 1);
        return availableRecipes[currentIndex];
    }
    

    /// <summary>
    /// Draws the ingredient board: four display slots, the result and sleeve cards and lock
    /// styling. Then it applies shortage styling for the current batches and the result badge.
    /// </summary>
    public void updateCraftTableHUDCardSlots()
    {
        ClearMissingIngredientPulses();
        var recipe = SelectedRecipe(); // Current recipe being browsed

        if (validatorScript != null)
        {
            validatorScript.recipeToCheck = recipe; // Update validator with current recipe
        }

        var ingredients = GetNormalizedIngredientList(recipe != null ? recipe.ingredients : null);
        // Display slots beyond four are not drawn.
        displayedIngredientCount = Mathf.Min(4, ingredients.Count);

        // Slot 1
        if (ingredients.Count > 0 && ingredients[0].card != null)
        {
            ApplyCardLayoutToSlot(slot1, ingredients[0].card);
            Slot1Count.text = "x" + ingredients[0].requiredQuantity;
            Slot1Name.text = ingredients[0].card.cardName;
        }
        else
        {
            ResetSlot(slot1);
            Slot1Count.text = "";
            Slot1Name.text = "";
        }

        // Slot 2
        if (ingredients.Count > 1 && ingredients[1].card != null)
        {
            ApplyCardLayoutToSlot(slot2, ingredients[1].card);
            Slot2Count.text = "x" + ingredients[1].requiredQuantity;
            Slot2Name.text = ingredients[1].card.cardName;
        }
        else
        {
            ResetSlot(slot2);
            Slot2Count.text = "";
            Slot2Name.text = "";
        }

        // Slot 3
        if (ingredients.Count > 2 && ingredients[2].card != null)
        {
            ApplyCardLayoutToSlot(slot3, ingredients[2].card);
            Slot3Count.text = "x" + ingredients[2].requiredQuantity;
            Slot3Name.text = ingredients[2].card.cardName;
        }
        else
        {
            ResetSlot(slot3);
            Slot3Count.text = "";
            Slot3Name.text = "";
        }

        // Slot 4
        if (ingredients.Count > 3 && ingredients[3].card != null)
        {
            ApplyCardLayoutToSlot(slot4, ingredients[3].card);
            Slot4Count.text = "x" + ingredients[3].requiredQuantity;
            Slot4Name.text = ingredients[3].card.cardName;
        }
        else
        {
            ResetSlot(slot4);
            Slot4Count.text = "";
            Slot4Name.text = "";
        }

        // Result card preview
        CardID result = recipe != null ? recipe.result : null;
        displayedCraftResult = result != null && result.cardNormal != null;
        if (result != null && result.cardNormal != null)
        {
            ApplyCardLayoutToSlot(craftResultSlot, result);
            ApplyCardLayoutToSlot(sleeveCard, result);
            ResultCount.text = "x" + recipe.resultQuantity;
            ResultName.text = result.cardName;
        }
        else
        {
            ResetSlot(craftResultSlot);
            ResetSlot(sleeveCard);
            ResultCount.text = "x0";
            ResultName.text = "Nothing craftable";
        }

        // Locked here means the recipe fails IsRecipeUnlocked; only slots that hold ingredients
        // take the locked look.
        bool lockedRecipe = recipe != null && !IsRecipeUnlocked(recipe);
        displayedRecipeLocked = lockedRecipe;
        SetLockedRecipeCard(slot1, Slot1Name, Slot1Count, lockedRecipe && ingredients.Count > 0);
        SetLockedRecipeCard(slot2, Slot2Name, Slot2Count, lockedRecipe && ingredients.Count > 1);
        SetLockedRecipeCard(slot3, Slot3Name, Slot3Count, lockedRecipe && ingredients.Count > 2);
        SetLockedRecipeCard(slot4, Slot4Name, Slot4Count, lockedRecipe && ingredients.Count > 3);
        SetLockedRecipeCard(craftResultSlot, ResultName, ResultCount, lockedRecipe);
        SetLockedRecipeCard(sleeveCard, null, null, lockedRecipe);
        // Pulses are cached after the lock styling, so their saved colors include it.
        CacheMissingIngredientPulse(0, slot1, ingredients);
        CacheMissingIngredientPulse(1, slot2, ingredients);
        CacheMissingIngredientPulse(2, slot3, ingredients);
        CacheMissingIngredientPulse(3, slot4, ingredients);
        UpdateMissingIngredientPulses(Time.time);
        RestoreCraftingBadges(!lockedRecipe && result != null && result.cardNormal != null);
    }

    /// <summary>
    /// Saves a slot's colors and ingredient, along with how much of the same card earlier slots
    /// reserve.
    /// </summary>
    private void CacheMissingIngredientPulse(int index, Image icon, List<RecipeScriptable.Ingredient> ingredients)
    {
        if (icon == null || index >= ingredients.Count) return;
        var background = icon.transform.parent.Find("Back-Color")?.GetComponent<Image>();
        if (background == null) return;
        missingIngredientPulses[index] = new MissingIngredientPulse { background = background, normalColor = background.color,
            icon = icon, normalIconColor = icon.color, card = ingredients[index].card, required = ingredients[index].requiredQuantity,
            reserved = IngredientSlotReserved(ingredients, index) };
    }

    /// <summary>
    /// Pulse test for a single ingredient: only when showing all, unlocked, with a positive need
    /// above the held quantity.
    /// </summary>
    public static bool ShouldPulseMissingIngredient(bool showAll, bool locked, CardID card, int required)
    {
        return showAll && !locked && card != null && required > 0 && card.quantity < required;
    }

    /// <summary>
    /// Greys a slot and shows its EMPTY ribbon when what is left after earlier duplicate slots
    /// cannot cover this slot for the current batches. For two 1-count slots of a card held once:
    /// slot 0 has 1 ≥ 1, but slot 1 has 1 − 1 = 0 &lt; 1, so only slot 1 greys.
    /// </summary>
    private void UpdateMissingIngredientPulses(float time)
    {
        foreach (var entry in missingIngredientPulses)
        {
            if (entry.background == null) continue;
            bool shortage = !displayedRecipeLocked && entry.card != null && entry.required > 0 && entry.card.quantity - entry.reserved * CraftBatches < (long)entry.required * CraftBatches;
            entry.background.color = shortage ? new Color(0.55f, 0.55f, 0.55f, entry.normalColor.a) : entry.normalColor;
            if (entry.icon != null) entry.icon.color = shortage ? new Color(0.55f, 0.55f, 0.55f, entry.normalIconColor.a) : entry.normalIconColor;
            SetEmptyCraftCard(entry.icon, shortage);
            SyncIngredientStackColor(entry.icon);
        }
    }

    /// <summary>
    /// Restores colors, ribbons, stack layers and count frames for all four slots and empties the
    /// cache.
    /// </summary>
    private void ClearMissingIngredientPulses()
    {
        RestoreIngredientStackBadges();
        for (int i = 0; i < missingIngredientPulses.Length; i++)
        {
            if (missingIngredientPulses[i].background != null)
                missingIngredientPulses[i].background.color = missingIngredientPulses[i].normalColor;
            if (missingIngredientPulses[i].icon != null)
            {
                missingIngredientPulses[i].icon.color = missingIngredientPulses[i].normalIconColor;
                SetEmptyCraftCard(missingIngredientPulses[i].icon, false);
                SetIngredientStack(missingIngredientPulses[i].icon, 0);
            }
            missingIngredientPulses[i] = default;
        }
    }

    /// <summary>
    /// A locked card hides its artwork, reads "Requires HQ3" in its name, clears its count and
    /// greys its background. It also shows a centred overlay created on first use. Unlocking hides
    /// the overlay.
    /// </summary>
    private void SetLockedRecipeCard(Image image, TextMeshProUGUI name, TextMeshProUGUI count, bool locked)
    {
        if (image == null) return;
        image.enabled = !locked;
        if (locked)
        {
            if (name != null) name.text = "Requires HQ3";
            if (count != null) count.text = "";
            var parent = image.transform.parent;
            Image back = parent.Find("Back-Color")?.GetComponent<Image>();
            if (back != null) back.color = new Color(0.42f, 0.42f, 0.42f, 1f);
            if (!lockedRecipeQuestions.TryGetValue(image, out TextMeshProUGUI question) || question == null)
            {
                var questionObject = new GameObject("Locked Recipe Question", typeof(RectTransform), typeof(TextMeshProUGUI));
                questionObject.transform.SetParent(image.transform.parent, false);
                question = questionObject.GetComponent<TextMeshProUGUI>();
                question.rectTransform.anchorMin = Vector2.zero;
                question.rectTransform.anchorMax = Vector2.one;
                question.rectTransform.offsetMin = question.rectTransform.offsetMax = Vector2.zero;
                if (ResultName != null) question.font = ResultName.font;
                question.text = "Requires HQ3";
                question.fontStyle = FontStyles.Bold;
                question.fontSize = question.fontSizeMax = 32f;
                question.fontSizeMin = 14f;
                question.enableAutoSizing = true;
                question.alignment = TextAlignmentOptions.Center;
                question.color = new Color(0.85f, 0.85f, 0.85f, 1f);
                question.raycastTarget = false;
                lockedRecipeQuestions[image] = question;
            }
            question.gameObject.SetActive(true);
        }
        else if (lockedRecipeQuestions.TryGetValue(image, out TextMeshProUGUI existing) && existing != null)
            existing.gameObject.SetActive(false);
    }

    /// <summary>
    /// Hides the legacy recipe counter and its frame, and shows the orange result bubble only when
    /// there is a result.
    /// </summary>
    private void RestoreCraftingBadges(bool hasResult)
    {
        if (totalRecipesCountLabel != null)
        {
            totalRecipesCountLabel.transform.parent.gameObject.SetActive(false);
            var countFrame = totalRecipesCountLabel.transform.parent.parent?.Find("CountBackground")?.GetComponent<Image>();
            if (countFrame != null) countFrame.enabled = false;
        }
        if (ResultCount == null) return;
        var bubble = ResultCount.transform.parent.GetComponent<Image>();
        if (bubble != null) { bubble.color = new Color(1f, 0.496f, 0f, 1f); bubble.gameObject.SetActive(hasResult); }
        ResultCount.color = Color.white;
    }

    /// <summary>
    /// Called from the action map when player confirms destroying the crafting table.
    /// </summary>
    public void destroyCraftingTable()
    {
        // Get the object being destroyed
        GameObject target = ToolSystemScript != null ? ToolSystemScript.collidingObj : null;
        // Does nothing when there is no target or it is not tagged CraftTable.
        if (target == null || !target.CompareTag("CraftTable")) return;

        // Cache position and rotation before the object is destroyed
        Vector3 targetPosition = target.transform.position;
        Quaternion targetRotation = target.transform.rotation;

        // Clear tool UI state before destroying the table
        ToolSystemScript.ExitCraftTable();

        // Destroy the target
        Destroy(target);

        // Play poof effect if available
        if (ToolSystemScript.poof != null)
        {
            Instantiate(ToolSystemScript.poof, targetPosition, targetRotation);
            CardenSfx.PlayPlacementPoof(targetPosition);
        }

        // Re-enable player movement
        if (playerMovementScript != null)
        {
            playerMovementScript.unfreezePositionSwitch();
        }
    }


    

    /// <summary>
    /// Registers recipes, draws the first state and attaches the missing-parts UI, creating it if
    /// absent.
    /// </summary>
    void Start()
    {
        RegisterInventoryRecipes();
        LoadFirstRecipe();
        missingPartsUI = GetComponent<CraftMissingPartsUI>();
        if (missingPartsUI == null) missingPartsUI = gameObject.AddComponent<CraftMissingPartsUI>();
        missingPartsUI.Initialize(this);
    }

    /// <summary>
    /// Adds each card's recipe when the recipe is valid and produces that same card, the card is
    /// Demo-typed, and the recipe is not already listed.
    /// </summary>
    public void RegisterInventoryRecipes()
    {
        var ids = CardManager.Instance != null ? CardManager.Instance.cardIDs : null;
        if (ids == null) return;
        if (allRecipes == null) allRecipes = new List<RecipeScriptable>();
        foreach (var card in ids)
        {
            var recipe = card != null ? card.recipe : null;
            if (recipe == null || !recipe.HasValidDefinition || recipe.result != card || card.cardTypes == null || !card.cardTypes.Contains(CardID.CardType.Demo) || allRecipes.Contains(recipe)) continue;
            allRecipes.Add(recipe);
        }
    }
    /// <summary>
    /// Every frame: highlight and lift, recipe-page focus keys and shortage styling. Then, only
    /// when idle and at most every 0.25 s of unscaled time, a changed list, changed affordability
    /// or changed lock state triggers a full redraw; otherwise only the count pills update.
    /// </summary>
    void Update()
    {
        UpdateBrowserHighlight();
        if (categoryBrowserActive && BrowserLevel == CraftBrowserLevel.Recipes)
        {
            // At the recipe level, the "CraftMap/DecreaseBatch" action moves the focus forward and
            // "CraftMap/IncreaseBatch" moves it back.
            if (DemoKeyboardInput.Pressed("CraftMap/DecreaseBatch")) MoveRecipeFocus(1);
            else if (DemoKeyboardInput.Pressed("CraftMap/IncreaseBatch")) MoveRecipeFocus(-1);
        }
        // Freeze the table feedback while the pause menu owns overlapping controls.
        if (!CardenPauseMenu.IsPaused && HasActiveStation()) UpdateMissingIngredientPulses(Time.time);
        if (!canCraft || !canNavigate || !HasActiveStation() || Time.unscaledTime < nextAvailabilityCheck) return;
        nextAvailabilityCheck = Time.unscaledTime + 0.25f;
        if (RefreshAvailableRecipes() || BrowserAffordabilityChanged() ||
            SelectedRecipe() != null && !IsRecipeUnlocked(SelectedRecipe()) != displayedRecipeLocked)
            RefreshCraftingHUD();
        else UpdateIngredientLabelQuantities();
    }


    /// <summary>
    /// Selects the first recipe and redraws.
    /// </summary>
    public void LoadFirstRecipe()
    {
        currentIndex = 0;
        RefreshCraftingHUD(); // Load first UI state based on preview index (0)
    }

    /// <summary>
    /// Opens the station: resets everything, starts at the category cards with the All filter and
    /// redraws. It then hides the cards until the camera arrives.
    /// </summary>
    public void BeginInteraction()
    {
        CancelInteraction();
        categoryBrowserActive = true;
        BrowserLevel = CraftBrowserLevel.Categories;
        categoryIndex = currentIndex = 0;
        CurrentFilter = RecipeFilter.All; // Enter defaults to a browsable catalog.
        LoadFirstRecipe();
        PreparePauseReturn();
    }

    /// <summary>
    /// Stops all animation, restores every temporary visual change, drops the camera, outline and
    /// table references, opens both gates again and leaves browser mode. Also runs on disable and
    /// destroy.
    /// </summary>
    public void CancelInteraction()
    {
        menuControls?.Hide();
        missingPartsUI?.CloseQuote();
        StopAllCoroutines();
        StopRecipeCardFall(); StopIncomingCardPop();
        ResetMenuFeatures();
        ClearMissingIngredientPulses();
        RestorePauseReturnCards();
        ResetSlotTweens();
        HUDLogicScript?.ResetCraftingAnimationParameters();
        if (collidingObjCamera != null) collidingObjCamera.SetActive(false);
        if (outline != null) outline.SetActive(false);
        outline = collidingObj = collidingObjCamera = null; canNavigate = true; canCraft = true;
        RestoreBrowserVisibility();
        if (categoryBrowserActive) { BrowserLevel = CraftBrowserLevel.Categories; categoryIndex = currentIndex = 0; categoryBrowserActive = false; }
    }

    /// <summary>
    /// Kills tweens targeted at this component, including the shrink sequences, and puts the
    /// recorded slot scales back.
    /// </summary>
    private void ResetSlotTweens()
    {
        DOTween.Kill(this);
        if (craftAnimSlots != null) foreach (var slot in craftAnimSlots) if (slot != null && slotScales.TryGetValue(slot.rectTransform, out Vector3 scale)) slot.rectTransform.localScale = scale;
        slotScales.Clear();
    }

    private void OnDisable() { CancelInteraction(); }

    private void OnDestroy()
    {
        CancelInteraction();
        if (Instance == this) Instance = null;
    }



    /// <summary>
    /// Display slots; see DisplayIngredientSlots.
    /// </summary>
    List<RecipeScriptable.Ingredient> GetNormalizedIngredientList(RecipeScriptable.Ingredient[] rawIngredients)
    {
        return DisplayIngredientSlots(rawIngredients);
    }

    /// <summary>The fixed recipe board: submaterial amounts expand into duplicate slots.</summary>
    public static List<RecipeScriptable.Ingredient> DisplayIngredientSlots(RecipeScriptable.Ingredient[] raw)
    {
        // Spreads quantities across free slots as single cards while fewer than four slots are
        // used. [A×3, B×1] has 2 free, so A becomes A, A, A×1 and B stays, filling four slots.
        // [A×5] has 3 free and becomes A, A, A, A×2. More than four normalized ingredients leave
        // no free slots, and the list stays longer than four.
        var normalized = RecipeScriptable.NormalizeIngredients(raw); var expanded = new List<RecipeScriptable.Ingredient>(); int remaining = Mathf.Max(0, 4 - normalized.Count);
        foreach (var ingredient in normalized)
        {
            int duplicates = Mathf.Min(ingredient.requiredQuantity - 1, remaining);
            for (int j = 0; j < duplicates; j++) expanded.Add(new RecipeScriptable.Ingredient { card = ingredient.card, requiredQuantity = 1 });
            expanded.Add(new RecipeScriptable.Ingredient { card = ingredient.card, requiredQuantity = ingredient.requiredQuantity - duplicates }); remaining -= duplicates;
        }
        return expanded;
    }

    /// <summary>
    /// Sum of the needs in earlier slots that hold the same card.
    /// </summary>
    static long IngredientSlotReserved(List<RecipeScriptable.Ingredient> parts, int slot)
    {
        long reserved = 0; for (int i = 0; i < slot; i++) if (parts[i].card == parts[slot].card) reserved += parts[i].requiredQuantity; return reserved;
    }

    /// <summary>
    /// What a slot can claim: the held quantity minus earlier same-card slots' needs times the
    /// batches, floored at 0. When the card fills several slots, the claim is capped at this slot's
    /// own need. Holding 5 of A with slots [A, A, A, A×2], slot 0 claims min(5, 1) = 1 and slot 3
    /// claims 5 − 3 = 2.
    /// </summary>
    public static long IngredientSlotOwned(List<RecipeScriptable.Ingredient> parts, int slot, int batches = 1) { if (slot < 0 || slot >= parts.Count) return 0; long remaining = Math.Max(0, parts[slot].card.quantity - IngredientSlotReserved(parts, slot) * Math.Max(1, batches)); return parts.FindAll(p => p.card == parts[slot].card).Count > 1 ? Math.Min(remaining, (long)parts[slot].requiredQuantity * Math.Max(1, batches)) : remaining; }


    /// <summary>
    /// Full redraw. Count bubbles and name labels are laid out and the list is rebuilt. Then either
    /// the browser is drawn, or the browser changes are undone and the ingredient board is drawn.
    /// </summary>
    public void RefreshCraftingHUD()
    {
        EnsureMenuControls();
        ConfigureCraftingCountBubble(slot1, Slot1Count);
        ConfigureCraftingCountBubble(slot2, Slot2Count);
        ConfigureCraftingCountBubble(slot3, Slot3Count);
        ConfigureCraftingCountBubble(slot4, Slot4Count);
        ConfigureCraftingCountBubble(craftResultSlot, ResultCount);
        HideLegacyRecipeTab();
        ConfigureCardNameLabel(Slot1Name);
        ConfigureCardNameLabel(Slot2Name);
        ConfigureCardNameLabel(Slot3Name);
        ConfigureCardNameLabel(Slot4Name);
        ConfigureCardNameLabel(ResultName);
        RefreshAvailableRecipes();
        if (BrowserLevel != CraftBrowserLevel.Ingredients)
        {
            RenderBrowser();
            UpdateCraftCountPills();
            return;
        }
        RestoreBrowserVisibility();
        updateCraftTableHUDCardSlots();       // Update preview cards
        InstantiateIngredientLabels();        // Update ingredient quantity labels
        ApplyCategoryCardLayout();
        if (totalRecipesCountLabel != null)   // Update "x/y" carousel counter
            totalRecipesCountLabel.text = SelectedRecipe() == null ? "0/0" : string.Format("{0}/{1}", currentIndex + 1, availableRecipes.Count);
    }

    /// <summary>
    /// Moves the count bubble under the slot box at its top-right corner, orange and drawn last,
    /// with auto-sized centred text. Skipped when the bubble is the slot itself.
    /// </summary>
    private static void ConfigureCraftingCountBubble(Image icon, TextMeshProUGUI count)
    {
        if (icon == null || count == null || !(icon.transform.parent is RectTransform slot) || !(count.transform.parent is RectTransform bubble) || bubble == slot) return;
        if (bubble.parent != slot) bubble.SetParent(slot, false);
        bubble.anchorMin = bubble.anchorMax = Vector2.one; bubble.pivot = new Vector2(0.5f, 0.5f);
        bubble.anchoredPosition = new Vector2(-16f, 0f);
        bubble.localRotation = Quaternion.identity; bubble.localScale = Vector3.one; bubble.SetAsLastSibling();
        var graphic = bubble.GetComponent<Image>(); if (graphic != null) { graphic.color = new Color(1f, 0.496f, 0f, 1f); graphic.raycastTarget = false; }
        count.color = Color.white; count.raycastTarget = false; count.rectTransform.anchorMin = Vector2.zero; count.rectTransform.anchorMax = Vector2.one;
        count.rectTransform.offsetMin = new Vector2(6f, 6f); count.rectTransform.offsetMax = new Vector2(-6f, -6f);
        count.rectTransform.localScale = Vector3.one; count.enableAutoSizing = true; count.fontSizeMax = 34f;
        count.fontSizeMin = 12f; count.alignment = TextAlignmentOptions.Center;
    }

    /// <summary>Switches between craftable and all recipes in the browser, or cycles the filter otherwise.</summary>
    public void ToggleRecipeFilter()
    {
        // Ignored while the invoice is open, while paused, closed or busy, and on the category
        // cards.
        if (missingPartsUI != null && missingPartsUI.IsOpen) return;
        if (CardenPauseMenu.IsPaused || !HasActiveStation() || !canCraft || !canNavigate) return;
        CraftBatches = 1;
        if (categoryBrowserActive)
        {
            if (BrowserLevel == CraftBrowserLevel.Categories) return;
            CurrentFilter = CurrentFilter == RecipeFilter.Craftable ? RecipeFilter.All : RecipeFilter.Craftable;
        }
        else CurrentFilter = NextRecipeFilter(CurrentFilter);
        RefreshCraftingHUD();
        CardenUiSfx.Confirm();
    }

    /// <summary>Hides the legacy crafting-table tab and recipe filter.</summary>
    private void HideLegacyRecipeTab()
    {
        // The legacy objects live next to the recipe counter's parent; the tab is looked up once.
        var root = totalRecipesCountLabel != null ? totalRecipesCountLabel.transform.parent.parent : null;
        if (root == null) return;
        if (legacyRecipeTab == null) legacyRecipeTab = root.Find("GameObject");
        if (legacyRecipeTab != null && legacyRecipeTab.gameObject.activeSelf) legacyRecipeTab.gameObject.SetActive(false);
        var legacyFilter = root.Find("Recipe Filter");
        if (legacyFilter != null && legacyFilter.gameObject.activeSelf) legacyFilter.gameObject.SetActive(false);
    }

    /// <summary>Keeps every card-shaped recipe title at the compact one-line size.</summary>
    public static void ConfigureNameLabelAutoSizing(TextMeshProUGUI label)
    {
        // Uses the current maximum as the base size when already auto-sizing, otherwise the font
        // size. The minimum is 12, or the maximum if that is smaller.
        if (label == null) return;
        float baseSize = label.enableAutoSizing && label.fontSizeMax > 0f ? label.fontSizeMax : label.fontSize;
        label.fontSizeMax = Mathf.Max(1f, baseSize);
        label.fontSizeMin = Mathf.Min(12f, label.fontSizeMax);
        label.enableAutoSizing = true;
        label.textWrappingMode = TextWrappingModes.NoWrap;
        label.margin = new Vector4(4f, 4f, 4f, 4f);
    }

    /// <summary>Keeps each card title on one centered line instead of wrapping over the artwork.</summary>
    private static void ConfigureCardNameLabel(TextMeshProUGUI label)
    {
        // Stretches the label over its parent with 10/4 unit insets, auto-sizing between 12 and 50
        // on one line.
        if (label == null) return;
        var rect = label.rectTransform;
        rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one;
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.offsetMin = new Vector2(10f, 4f); rect.offsetMax = new Vector2(-10f, -4f);
        rect.localScale = Vector3.one; label.margin = new Vector4(4f, 2f, 4f, 2f);
        label.alignment = TextAlignmentOptions.Center;
        label.fontSizeMax = 50f;
        label.fontSizeMin = 12f;
        label.enableAutoSizing = true;
        label.textWrappingMode = TextWrappingModes.NoWrap;
    }

    /// <summary>
    /// Each animated slot shrinks and then returns, starting i × delayBetween later; with the
    /// defaults the third slot starts at 0.4 s and ends at 1.0 s. The sequences are targeted at
    /// this component, so FinishCraftAnimation can wait for them and ResetSlotTweens can kill them.
    /// </summary>
    public void StartShrinkSequence()
    {
        if (craftAnimSlots == null) return;

        for (int i = 0; i < craftAnimSlots.Length; i++)
        {
            var slot = craftAnimSlots[i];
            if (slot == null) continue;

            RectTransform rt = slot.rectTransform;
            if (!slotScales.TryGetValue(rt, out Vector3 originalScale))
                slotScales[rt] = originalScale = rt.localScale;

            Vector3 shrinkScale = originalScale * (1f - shrinkAmount);

            Sequence shrinkSeq = DOTween.Sequence().SetTarget(this);
            shrinkSeq.AppendInterval(i * delayBetween);
            shrinkSeq.Append(rt.DOScale(shrinkScale, duration).SetEase(Ease.InOutQuad));
            shrinkSeq.Append(rt.DOScale(originalScale, duration).SetEase(Ease.InOutQuad));
        }
    }



    /// <summary>
    /// Ingredient labels are hidden; the counts show in the card pills instead.
    /// </summary>
    public void InstantiateIngredientLabels()
    {
        if (ingredientLabelParent != null) BrowserVisible(ingredientLabelParent.gameObject, false);
        UpdateCraftCountPills();
    }

    public void UpdateIngredientLabelQuantities()
    {
        UpdateCraftCountPills();
    }

    // Called when script first wakes up
    void Awake()
    {
        // Link this instance to recipeValidator so validator knows who owns it
        if (validatorScript != null)
        {
            validatorScript.craftingTableScript = this;
        }

        // Singleton setup: Enforce one instance of craftingTable in the scene
        if (Instance != null && Instance != this)
        {
            Debug.LogWarning("Duplicate craftingTable detected. Destroying this instance.");
            Destroy(gameObject);
        }
        else
        {
            Instance = this;
        }
    }

    /// <summary>
    /// Applies a card's artwork, size, flip and rotation to a slot image.
    /// </summary>
    private void ApplyCardLayoutToSlot(Image targetImage, CardID cardID)
    {
        // Stops tweens on the artwork, then sets the sprite and a fitted size and lowers it by
        // 3.5% of the slot height. It mirrors the artwork by the sign of the card's layout scale,
        // applies its rotation and forgets any saved shrink scale. The first other Image in the
        // slot's hierarchy takes the card's tint.
        if (targetImage == null || cardID == null) return;

        RectTransform imageRect = targetImage.rectTransform;
        imageRect.DOKill();
        targetImage.sprite = cardID.cardNormal;
        var slotRect = imageRect.parent as RectTransform;
        var slotSize = slotRect != null ? slotRect.rect.size : new Vector2(304, 439);
        imageRect.anchorMin = imageRect.anchorMax = imageRect.pivot = new Vector2(0.5f, 0.5f);
        imageRect.sizeDelta = CraftingArtworkSize(cardID.cardNormal, slotSize, cardID.childImageLayout.ZRotation);
        imageRect.anchoredPosition = new Vector2(0, -slotSize.y * 0.035f);
        imageRect.localScale = new Vector3(cardID.childImageLayout.Scale.x < 0 ? -1 : 1, cardID.childImageLayout.Scale.y < 0 ? -1 : 1, 1);
        targetImage.preserveAspect = true;
        slotScales.Remove(imageRect);
        imageRect.localEulerAngles = new Vector3(0, 0, cardID.childImageLayout.ZRotation);

        // Keep any adjacent artwork layer visually aligned with the card-specific tint.
        var frame = targetImage.transform.parent;
        if (frame != null)
            foreach (var image in frame.GetComponentsInChildren<Image>(true))
                if (image != targetImage) { image.color = cardID.childImageLayout.imageColor; break; }
    }

    /// <summary>
    /// Fits the native rotated artwork bounds inside the slot's artwork area.
    /// </summary>
    public static Vector2 CraftingArtworkSize(Sprite sprite, Vector2 cardSize, float rotation)
    {
        // Scales the sprite so its rotated bounds fit 68% of the card width and 60% of its height.
        // The unrotated size is returned because the rect itself is rotated. A 100×200 sprite at
        // 90 degrees has 200×100 bounds; on a 300×400 card the scale is min(204/200, 240/100) =
        // 1.02, giving 102×204.
        if (sprite == null) return Vector2.zero;
        Vector2 native = sprite.rect.size;
        float radians = rotation * Mathf.Deg2Rad;
        float cos = Mathf.Abs(Mathf.Cos(radians)), sin = Mathf.Abs(Mathf.Sin(radians));
        // Measure the cropped rotated rectangle; a rotated transparent PNG canvas is not the artwork's footprint.
        Vector2 rotated = new Vector2(native.x * cos + native.y * sin, native.x * sin + native.y * cos);
        float scale = Mathf.Min(Mathf.Abs(cardSize.x) * 0.68f / Mathf.Max(1, rotated.x), Mathf.Abs(cardSize.y) * 0.6f / Mathf.Max(1, rotated.y));
        return native * scale;
    }

    /// <summary>
    /// Shows the placeholder square centred, with no flip or rotation. The image stays disabled
    /// when there is no placeholder, and the slot's Back-Color child goes white.
    /// </summary>
    void ResetSlot(Image targetImage)
    {
        if (targetImage == null) return;

        RectTransform imageRect = targetImage.rectTransform;
        imageRect.DOKill();
        targetImage.sprite = defaultSprite;
        targetImage.enabled = defaultSprite != null;
        targetImage.color = Color.white;
        var slotRect = imageRect.parent as RectTransform;
        imageRect.sizeDelta = PlaceholderLogoSize(slotRect != null ? slotRect.rect.size : new Vector2(304, 439));
        targetImage.preserveAspect = true;
        imageRect.anchoredPosition = Vector2.zero;
        imageRect.localScale = Vector3.one;
        imageRect.localEulerAngles = Vector3.zero;

        // Reset the paired color layer to ordinary white.
        var frame = targetImage.transform.parent;
        if (frame != null)
        {
            foreach (var image in frame.GetComponentsInChildren<Image>(true))
                if (image != targetImage && image.transform.parent == frame && image.name == "Back-Color")
                    image.color = Color.white;
        }
    }

    /// <summary>A square placeholder at 60% of the card's shorter side.</summary>
    public static Vector2 PlaceholderLogoSize(Vector2 cardSize) => Vector2.one * Mathf.Max(1, Mathf.Min(Mathf.Abs(cardSize.x), Mathf.Abs(cardSize.y)) * 0.6f);

    /// <summary>
    /// Navigation outside browser mode. Categories wrap. On the ingredient board the index wraps
    /// and the board animates to the next recipe; otherwise the index wraps and the cards pop in
    /// again.
    /// </summary>
    IEnumerator DelayedNavigate(int direction)
    {
        canNavigate = false;
        if (!HasStationContext()) yield break;
        RefreshAvailableRecipes();

        if (BrowserLevel == CraftBrowserLevel.Categories)
        {
            categoryIndex = (categoryIndex + direction + CraftCategoryCount) % CraftCategoryCount;
            RefreshCraftingHUD();
        }
        else if (availableRecipes.Count > 0)
        {
            if (BrowserLevel == CraftBrowserLevel.Ingredients)
            {
                // A double modulo keeps negative steps in range: with 5 recipes, 0 − 1 gives (−1 %
                // 5 + 5) % 5 = 4.
                int nextIndex = ((currentIndex + direction) % availableRecipes.Count + availableRecipes.Count) % availableRecipes.Count;
                yield return ChangeRecipeCards(nextIndex, IngredientDisplayCards(SelectedRecipe()), IngredientDisplayCards(availableRecipes[nextIndex]));
                yield break;
            }
            currentIndex = (currentIndex + direction) % availableRecipes.Count;
            if (currentIndex < 0) currentIndex = availableRecipes.Count - 1;

            RefreshCraftingHUD();
        }

        yield return PopIncomingCards();
        if (HasStationContext()) canNavigate = true;
    }
}
