/*
 * Shows a paged vault of cards in a fixed set of UI slots, moves a selection through them, and
 * fills a side panel with the selected card's name, fact and recipe or cooking ingredients. The
 * selection is held as a page plus a slot, and navigation and Start each go through RefreshPage.
 * RefreshPage prunes and clamps the list, redraws the slots, lifts the selected card's sleeve with
 * a DOTween tween and rebuilds the detail panel. Recipe lookups use a crafting table found in the
 * scene and a table of cookable ingredients, and four preview holders are laid out in a band below
 * the recipe heading.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System;
using DG.Tweening;
using UnityEngine;
using TMPro;
using UnityEngine.InputSystem;
using UnityEngine.U2D;
using UnityEngine.UI;

public class FieldGuideCardVaultLogic : MonoBehaviour
{
    /// <summary>
    /// The list the vault pages through; RefreshPage removes entries from this serialized list
    /// itself rather than from a copy.
    /// </summary>
    [Header("Card Database")]
    public List<CardID> allCards = new List<CardID>();

    public TextMeshProUGUI selectedCardNameLabel;
    public TextMeshProUGUI selectedCardIDLabel;
    public TextMeshProUGUI selectedCardFactHeading;

    /// <summary>
    /// Slot i shows allCards[currentPage * cardsPerPage + i], so the array order decides which card
    /// lands in which slot.
    /// </summary>
    [Header("Display Slots")]
    public VaultSlot[] slots;

    /// <summary>
    /// Forced to at least 1 before any division in MoveSelection and RefreshPage.
    /// </summary>
    public int cardsPerPage = 4;

    /// <summary>
    /// With currentSelectedSlot this gives the absolute index currentPage * cardsPerPage +
    /// currentSelectedSlot; at 4 per page, page 2 slot 1 is card 9.
    /// </summary>
    [Header("Navigation")]
    public int currentPage = 0;

    [Header("Selection")]
    public int currentSelectedSlot;

    /// <summary>
    /// Set to false for navigationDelay seconds after each successful move; while it is false,
    /// MoveSelection, NextPage and PreviousPage return at once.
    /// </summary>
    [Header("Animation")]
    public bool canNavigate = true;

    public float navigationDelay = 0.2f;

    public Color selectedColor = Color.yellow;

    public Color normalColor = Color.white;

    [Header("References")]
    public HUDLogic HUDLogicScript;
        /// <summary>
        /// Shown on slots for undiscovered cards and on slots that have been reset.
        /// </summary>
        [Header("Default")]
        public Sprite defaultSprite;

        /// <summary>
        /// Filled in order from the recipe's ingredients; each preview's parent is the holder that
        /// gets moved and scaled, and its grandparent is the backing whose local space the layout
        /// uses.
        /// </summary>
        [Header("Craft Slot Preview")]
        public Image craftSlot1Preview;
        public Image craftSlot2Preview;
        public Image craftSlot3Preview;
        public Image craftSlot4Preview;
        /// <summary>
        /// Looked up lazily by RecipeFor when it is not assigned.
        /// </summary>
        public craftingTable craftingTableScript;
        public TextMeshProUGUI recipeSummaryLabel;
        public TextMeshProUGUI recipeHeadingLabel;
        /// <summary>
        /// Optional; when present, RefreshPage also restyles and repositions its parent on every
        /// refresh.
        /// </summary>
        public TextMeshProUGUI pageCountLabel;
        /// <summary>
        /// Pairs searched by CookingIngredientFor to show a raw card for cards that have no recipe.
        /// </summary>
        public CookableIngredient[] cookingIngredients;
        /// <summary>
        /// Taken once from the card with idNumber 133 and kept after that card leaves allCards;
        /// null until such a card with a sprite is seen.
        /// </summary>
        Sprite emptyIngredientLogo;
        /// <summary>
        /// One entry per slot, null where a slot lacks an icon parent or a name parent.
        /// </summary>
        SleevePose[] sleevePoses;

        void EnsureSleevePoses()
        {
            // The cache is reused only while its length matches slots, so adding or removing slots
            // rebuilds every pose.
            if (sleevePoses != null && sleevePoses.Length == slots.Length) return;
            sleevePoses = new SleevePose[slots.Length];
            for (int i = 0; i < slots.Length; i++)
            {
                // A slot missing either parent keeps a null pose, and every caller skips null
                // poses.
                RectTransform card = slots[i].iconImage != null ? slots[i].iconImage.transform.parent as RectTransform : null;
                RectTransform tape = slots[i].cardName != null ? slots[i].cardName.transform.parent as RectTransform : null;
                if (card == null || tape == null) continue;
                // cardLift divides 12 by the y scale of the card's parent, so the lift shows as 12
                // units once that scale applies: at scale 0.5 the card moves 24 local units. The
                // 0.001 floor avoids a division by zero. tapeRest is read from the tape's current
                // position.
                sleevePoses[i] = new SleevePose
                {
                    card = card,
                    tape = tape,
                    cardRest = new Vector2(0f, -0.1f),
                    tapeRest = tape.anchoredPosition,
                    cardLift = 12f / Mathf.Max(0.001f, Mathf.Abs(card.parent.localScale.y))
                };
                // Snaps the new pose to rest, so the first tween starts from 0.
                SetSleeveLift(sleevePoses[i], 0f);
            }
        }

        /// <summary>
        /// amount runs from 0 (rest) to 1 (lifted). At 1 the card sits cardLift above cardRest and
        /// the tape sits 12 units above tapeRest, and values in between move both linearly. Storing
        /// amount lets a new tween start from wherever the last one stopped.
        /// </summary>
        static void SetSleeveLift(SleevePose pose, float amount)
        {
            pose.amount = amount;
            if (pose.card != null) pose.card.anchoredPosition = pose.cardRest + Vector2.up * (pose.cardLift * amount);
            if (pose.tape != null) pose.tape.anchoredPosition = pose.tapeRest + Vector2.up * (12f * amount);
        }

        /// <summary>
        /// Returns the raw card of the first pair whose cooked card is the given card, skipping
        /// null pairs and pairs with no raw card; returns null for a null card, a missing table or
        /// no match.
        /// </summary>
        public CardID CookingIngredientFor(CardID card)
        {
            if (card == null || cookingIngredients == null) return null;
            foreach (CookableIngredient pair in cookingIngredients)
                if (pair != null && pair.CookedCard == card && pair.RawCard != null) return pair.RawCard;
            return null;
        }

        /// <summary>
        /// Prefers a valid recipe from the crafting table whose result is this card, then falls
        /// back to the card's own recipe if it is valid and produces the card; otherwise returns
        /// null.
        /// </summary>
        public RecipeScriptable RecipeFor(CardID card)
        {
            if (card == null) return null;
            // Searches inactive objects too; while no table exists, the search runs again on each
            // call.
            if (craftingTableScript == null) craftingTableScript = FindAnyObjectByType<craftingTable>(FindObjectsInactive.Include);
            // Null-conditional access covers a missing table or recipe list, and Find returns the
            // first match in list order.
            RecipeScriptable recipe = craftingTableScript?.allRecipes?.Find(r => r != null && r.HasValidDefinition && r.result == card);
            if (recipe != null) return recipe;
            return card.recipe != null && card.recipe.HasValidDefinition && card.recipe.result == card ? card.recipe : null;
        }

        /// <summary>
        /// Draws the first page and the detail panel as soon as the component starts.
        /// </summary>
        void Start()
        {
            RefreshPage();
            RefreshCraftSlotPreviews();
            RefreshSelectedCardInfo();
            FieldGuideNav.Instance?.DebugSelectedCardData();
        }

        void OnDisable()
        {
            // Stopping coroutines can end EnableNavigationAfterDelay before it turns navigation
            // back on, so canNavigate is restored here; otherwise the vault would stay locked when
            // it is shown again.
            StopAllCoroutines();
            canNavigate = true;
            if (sleevePoses == null) return;
            // Kill(false) stops each tween without jumping to its end, and the sleeve is then
            // snapped to rest, so the next showing starts flat.
            foreach (SleevePose pose in sleevePoses)
                if (pose != null) { pose.tween?.Kill(false); SetSleeveLift(pose, 0f); }
        }

        public void NavigateForward(InputAction.CallbackContext context = default)
        {
            MoveSelection(1);
        }

        public void NavigateBackward(InputAction.CallbackContext context = default)
        {
            MoveSelection(-1);
        }

        /// <summary>
        /// Steps one card through the whole list, crossing page boundaries and wrapping at both
        /// ends. With 10 cards and 4 per page, moving forward from page 2 slot 1 (index 9) gives (9
        /// + 1 + 10) % 10 = 0, which is page 0 slot 0. Moving backward from index 0 gives 9, which
        /// is page 2 slot 1.
        /// </summary>
        void MoveSelection(int direction)
        {
            if (!canNavigate) return;
            // An empty list has nothing to select, but RefreshPage still clears the slots and the
            // panel.
            if (allCards.Count == 0)
            {
                RefreshPage();
                return;
            }
            cardsPerPage = Mathf.Max(1, cardsPerPage);
            // Clamping first keeps a stale page or slot from pointing past the list before the
            // step is applied.
            int absoluteIndex = Mathf.Clamp(currentPage * cardsPerPage + currentSelectedSlot, 0, allCards.Count - 1);
            // Adding Count keeps the sum non-negative for direction -1, because C# % keeps the
            // sign of the left operand.
            absoluteIndex = (absoluteIndex + direction + allCards.Count) % allCards.Count;
            currentPage = absoluteIndex / cardsPerPage;
            currentSelectedSlot = absoluteIndex % cardsPerPage;
            RefreshPage();
            if (FieldGuideNav.Instance != null)
                FieldGuideNav.Instance.DebugSelectedCardData();
            // canNavigate turns false immediately, because a coroutine runs up to its first yield
            // inside StartCoroutine.
            StartCoroutine(EnableNavigationAfterDelay());
        }

        /// <summary>
        /// Moves one page forward without wrapping. The slot number is kept and RefreshPage clamps
        /// it, so slot 3 becomes slot 1 on a last page that holds two cards.
        /// </summary>
        public void NextPage()
        {
            if (!canNavigate) return;

            // With 10 cards and 4 per page, ceil(2.5) - 1 = 2 is the last page index; an empty
            // list gives -1, so the page does not move.
            int maxPage = Mathf.CeilToInt((float)allCards.Count / cardsPerPage) - 1;

            if (currentPage < maxPage)
            {
                currentPage++;
                RefreshPage();
                RefreshCraftSlotPreviews();
                StartCoroutine(EnableNavigationAfterDelay());
            }
        }

        /// <summary>
        /// Moves one page back and stops at page 0 rather than wrapping.
        /// </summary>
        public void PreviousPage()
        {
            if (!canNavigate) return;

            if (currentPage > 0)
            {
                currentPage--;
                RefreshPage();
                RefreshCraftSlotPreviews();
                StartCoroutine(EnableNavigationAfterDelay());
            }
        }

        /// <summary>
        /// Locks navigation for navigationDelay seconds. WaitForSeconds counts scaled time, so the
        /// lock lasts longer under a slowed Time.timeScale and does not end while the time scale is
        /// 0.
        /// </summary>
        IEnumerator EnableNavigationAfterDelay()
        {
            canNavigate = false;

            yield return new
                WaitForSeconds(navigationDelay);

            canNavigate = true;
        }

        /// <summary>
        /// Callers may leave currentPage and currentSelectedSlot out of range, because both are
        /// clamped here before any slot is drawn.
        /// </summary>
        public void RefreshPage()
        {
            CacheEmptyIngredientLogo();
            // Filters the list in place, removing every card that BoatShopCatalog.IsDemoCard
            // rejects and the card with idNumber 133; page counts and indices below refer to the
            // filtered list.
            allCards.RemoveAll(card => !BoatShopCatalog.IsDemoCard(card) || card.idNumber == 133);
            cardsPerPage = Mathf.Max(1, cardsPerPage);
            // The last page index is (Count - 1) / cardsPerPage: 10 cards at 4 per page give 2,
            // and an empty list gives 0 because integer division of -1 by 4 truncates to 0.
            currentPage = Mathf.Clamp(currentPage, 0, Mathf.Max(0, (allCards.Count - 1) / cardsPerPage));
            if (pageCountLabel != null)
            {
                // Shows the one-based page over the page total, such as "3 / 3" for page index 2
                // of 10 cards; an empty list reads "0 / 0".
                pageCountLabel.text = allCards.Count == 0 ? "0 / 0" :
                    (currentPage + 1) + " / " + Mathf.CeilToInt((float)allCards.Count / cardsPerPage);
                LayoutPageCounter();
            }
            // On the last page of 10 cards this is min(4, 10 - 8) = 2, so the slot is clamped to
            // 0..1; an empty list clamps it to 0.
            int cardsOnCurrentPage = Mathf.Min(cardsPerPage, allCards.Count - currentPage * cardsPerPage);
            currentSelectedSlot = Mathf.Clamp(currentSelectedSlot, 0, Mathf.Max(0, cardsOnCurrentPage - 1));
            int startIndex = currentPage * cardsPerPage;

            // Every slot is visited, not only cardsPerPage of them, and a slot with no card or
            // with a null entry is reset and its name cleared.
            for (int i = 0; i < slots.Length; i++)
            {
                int cardIndex = startIndex + i;

                if (cardIndex < allCards.Count && allCards[cardIndex] != null)
                {
                    CardID card = allCards[cardIndex];

                    slots[i].iconImage.gameObject.SetActive(true);
                    // The sprite and layout come from the card, and the name then goes through
                    // VaultCardName, which hides the names of undiscovered cards.
                    ApplyCardLayoutToSlot(slots[i].iconImage, card);

                    SetCardTitle(
                        slots[i].cardName,
                        VaultCardName(card, cardIndex)
                    );
                }
                else
                {
                    ResetSlot(slots[i]);
                    slots[i].cardName.text = "";
                }
            }

            // Highlights and the detail panel run after the slots because they read the page and
            // slot clamped above.
            UpdateHighlights();
            RefreshSelectedCardInfo();
            RefreshCraftSlotPreviews();
            FieldGuideNav.Instance?.DebugSelectedCardData();
        }

        /// <summary>
        /// Places the page counter halfway between the lowest card and the top of the "Paper" mesh,
        /// both measured in the page's local space; if no such gap exists, the set position stays.
        /// </summary>
        // The empty-slot logo is cached from card 133's sprite while allCards still holds it.
        void CacheEmptyIngredientLogo()
        {
            // Searches only while nothing is cached, so a logo once found is kept even after its
            // card is removed; the card also needs a cardNormal sprite.
            if (emptyIngredientLogo == null)
            {
                CardID healthCard = allCards.Find(card =>
                    card != null && card.idNumber == 133 &&
                    card.cardNormal != null);
                if (healthCard != null)
                    emptyIngredientLogo = healthCard.cardNormal;
            }
        }

        /// <summary>
        /// Resets the counter holder to a fixed size, half scale and anchored position on every
        /// call, so the placement computed below always starts from the same default.
        /// </summary>
        void LayoutPageCounter()
        {
            RectTransform counterHolder = pageCountLabel.transform.parent as RectTransform;
            if (counterHolder == null) return;
            counterHolder.sizeDelta = new Vector2(64f, 28f);
            counterHolder.localScale = new Vector3(0.5f, 0.5f, 1f);
            counterHolder.anchoredPosition = new Vector2(-15.5f, -147f);
            Transform page = counterHolder.parent;
            // The Paper mesh is searched for under the counter holder's great-grandparent,
            // inactive children included, and the first match by name that has a mesh is used.
            MeshFilter paper = page.parent.parent.GetComponentsInChildren<MeshFilter>(true)
                .FirstOrDefault(mesh => mesh.name == "Paper" && mesh.sharedMesh != null);
            if (paper != null)
            {
                float pageTop = float.PositiveInfinity;
                Bounds bounds = paper.sharedMesh.bounds;
                // The three low bits of point choose min or max on x, y and z, so 0 through 7
                // cover all eight corners of the bounds; for example, 5 (binary 101) is max x, min
                // y, max z. pageTop keeps the lowest y of those corners in the page's local space.
                for (int point = 0; point < 8; point++)
                {
                    Vector3 local = new Vector3((point & 1) == 0 ? bounds.min.x : bounds.max.x,
                        (point & 2) == 0 ? bounds.min.y : bounds.max.y, (point & 4) == 0 ? bounds.min.z : bounds.max.z);
                    pageTop = Mathf.Min(pageTop, page.InverseTransformPoint(paper.transform.TransformPoint(local)).y);
                }
                float cardBottom = float.PositiveInfinity;
                Vector3[] corners = new Vector3[4];
                foreach (VaultSlot slot in slots)
                {
                    // Each card holder is the icon's grandparent, and the lowest of its world
                    // corners in page space feeds cardBottom; slots without an icon or a
                    // RectTransform holder are skipped.
                    if (slot.iconImage == null || !(slot.iconImage.transform.parent.parent is RectTransform cardHolder)) continue;
                    cardHolder.GetWorldCorners(corners);
                    foreach (Vector3 corner in corners) cardBottom = Mathf.Min(cardBottom, page.InverseTransformPoint(corner).y);
                }
                // Infinity means no holder was measured. With pageTop -120 and cardBottom -100,
                // the counter's y becomes -110.
                if (!float.IsInfinity(cardBottom) && cardBottom > pageTop)
                {
                    Vector3 position = counterHolder.localPosition;
                    position.y = (cardBottom + pageTop) * 0.5f;
                    counterHolder.localPosition = position;
                }
            }
            // The sprite is loaded from Resources on every call, and Load returns null if that
            // path holds no sprite. Turning off raycastTarget keeps the pill from catching pointer
            // input.
            Image backing = counterHolder.GetComponent<Image>();
            if (backing != null)
            {
                backing.sprite = Resources.Load<Sprite>("UI/HomeEditorControlPill");
                backing.type = Image.Type.Sliced;
                backing.color = new Color(0.76f, 0.71f, 0.62f, 0.75f);
                backing.raycastTarget = false;
            }
            // The label fills the centre of the holder and auto-sizes between 12 and 15 points on
            // a single unwrapped line.
            pageCountLabel.rectTransform.sizeDelta = new Vector2(56f, 24f);
            pageCountLabel.rectTransform.anchoredPosition = Vector2.zero;
            pageCountLabel.alignment = TextAlignmentOptions.Center;
            pageCountLabel.enableAutoSizing = true;
            pageCountLabel.fontSizeMin = 12f;
            pageCountLabel.fontSizeMax = 15f;
            pageCountLabel.textWrappingMode = TextWrappingModes.NoWrap;
            pageCountLabel.overflowMode = TextOverflowModes.Overflow;
        }

        /// <summary>
        /// Only the slot at currentSelectedSlot that holds a real card counts as selected, so on an
        /// empty page no slot lifts.
        /// </summary>
        void UpdateHighlights()
        {
            EnsureSleevePoses();
            for (int i = 0; i < slots.Length; i++)
            {
                bool selected = i == currentSelectedSlot
                    && currentPage * cardsPerPage + i < allCards.Count
                    && allCards[currentPage * cardsPerPage + i] != null;
                Image cardHolder = slots[i].iconImage != null
                    ? slots[i].iconImage.transform.parent.parent.GetComponent<Image>()
                    : null;
                // The card holder's Image is always kept on, and the highlight is toggled only
                // when it is a different Image, so a highlight that points at the holder never
                // hides the card.
                if (cardHolder != null) cardHolder.enabled = true;
                if (slots[i].highlight != null && slots[i].highlight != cardHolder)
                    slots[i].highlight.enabled = selected;

                SleevePose pose = sleevePoses[i];
                if (pose == null) continue;
                // Killing without completing lets the new tween start from the sleeve's current
                // amount, so rapid moves reverse smoothly instead of snapping.
                pose.tween?.Kill(false);
                float target = selected ? 1f : 0f;
                // Outside play mode, or while the component is inactive, no tween is made and the
                // sleeve stays at rest.
                if (!Application.isPlaying || !isActiveAndEnabled) { SetSleeveLift(pose, 0f); continue; }
                // Tweens amount to 1 or 0 over 0.2 seconds. SetUpdate(true) runs the tween on
                // unscaled time, and SetTarget(this) ties it to this component for DOTween's
                // target-based calls.
                pose.tween = DOTween.To(() => pose.amount, value => SetSleeveLift(pose, value), target, 0.2f)
                    .SetEase(Ease.OutSine)
                    .SetUpdate(true)
                    .SetTarget(this);
            }
        }

        /// <summary>
        /// Sets the icon's layout from the card, then FitArtworkInsideCard replaces the size, scale
        /// and position whenever it finds the card area; the rotation stays and is used in that
        /// fit.
        /// </summary>
        void ApplyCardLayoutToSlot(Image targetImage, CardID cardID)
        {
            if (targetImage == null || cardID == null)
                return;

            RectTransform rt = targetImage.rectTransform;
            // Centre anchors and pivot make vaultLayout.anchoredPos an offset from the centre of
            // the card.
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);

            // Undiscovered cards show defaultSprite but still use this card's layout values.
            if (!cardID.IsDiscovered)
            {
                targetImage.sprite = defaultSprite;
            }
            else
            {
                targetImage.sprite = cardID.cardNormal;
            }
            Vector2 originalSize = cardID.vaultLayout.WidthHeight;
            rt.sizeDelta = originalSize;
            rt.anchoredPosition = cardID.vaultLayout.anchoredPos;

            rt.localScale = new Vector3(cardID.vaultLayout.Scale.x, cardID.vaultLayout.Scale.y, 1f);
            // DOKill(true) finishes any running tweens on the icon at their end values before the
            // rotation below is written over them.
            rt.DOKill(true);
            rt.localEulerAngles = new Vector3(0, 0, cardID.vaultLayout.ZRotation);

            FitArtworkInsideCard(targetImage, cardID);
            Transform cardHolder = targetImage.transform.parent;
            if (cardHolder != null)
            {
                // GetComponentsInChildren lists the holder's own Image first, so the first Image
                // other than the icon gets the tint: the layout colour for a discovered card,
                // light grey (210, 210, 212) otherwise.
                Image[] holderImages = cardHolder.GetComponentsInChildren<Image>(true);
                for (int i = 0; i < holderImages.Length; i++)
                {
                    if (holderImages[i] != targetImage)
                    {
                        holderImages[i].color = cardID.IsDiscovered
                            ? cardID.vaultLayout.imageColor
                            : new Color32(210, 210, 212, 255);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Scales an icon to fill 61.5% of its sibling card area, CardColor or else BackColorCard,
        /// keeping any mirroring and allowing for rotation. It returns unchanged if the icon, its
        /// sprite or parent, the card area or a positive sprite size is missing.
        /// </summary>
        public static void FitArtworkInsideCard(Image icon, CardID card = null)
        {
            if (icon == null || icon.sprite == null || icon.transform.parent == null) return;
            RectTransform cardArea = (icon.transform.parent.Find("CardColor") ?? icon.transform.parent.Find("BackColorCard"))
                as RectTransform;
            if (cardArea == null) return;
            Vector2 cardSize = cardArea.rect.size;
            Image cardImage = cardArea.GetComponent<Image>();
            // A preserve-aspect card image draws smaller than its rect, so the size becomes the
            // drawn sprite area: a 100 x 200 rect with a 50 x 50 sprite gives 50 x 50 times min(2,
            // 4), which is 100 x 100.
            if (cardImage != null && cardImage.preserveAspect && cardImage.sprite != null)
            {
                Vector2 art = cardImage.sprite.rect.size;
                cardSize = art * Mathf.Min(cardSize.x / art.x, cardSize.y / art.y);
            }
            Vector2 holder = new Vector2(Mathf.Abs(cardSize.x * cardArea.localScale.x), Mathf.Abs(cardSize.y * cardArea.localScale.y)) * 0.615f;
            RectTransform iconRT = icon.rectTransform;
            Vector2 glyph = icon.sprite.bounds.size;
            if (glyph.x <= 0f || glyph.y <= 0f) return;
            // Normalises the icon rect so its longer side is 100; sprite bounds of 2 x 1 give 100
            // x 50.
            iconRT.sizeDelta = glyph * (100f / Mathf.Max(glyph.x, glyph.y));
            float mirrorX = iconRT.localScale.x < 0f ? -1f : 1f;
            float mirrorY = iconRT.localScale.y < 0f ? -1f : 1f;
            float angle = iconRT.localEulerAngles.z * Mathf.Deg2Rad;
            float width = iconRT.sizeDelta.x, height = iconRT.sizeDelta.y;
            // This is the axis-aligned size of the rotated rect: 100 x 50 rotated 90 degrees gives
            // 50 x 100.
            Vector2 sprite = new Vector2(Mathf.Abs(Mathf.Cos(angle)) * width + Mathf.Abs(Mathf.Sin(angle)) * height,
                Mathf.Abs(Mathf.Sin(angle)) * width + Mathf.Abs(Mathf.Cos(angle)) * height);
            // The smaller ratio keeps both sides inside the box: a 123 x 123 box and a 100 x 50
            // icon give min(1.23, 2.46) = 1.23.
            float fit = Mathf.Min(holder.x / Mathf.Max(0.001f, sprite.x), holder.y / Mathf.Max(0.001f, sprite.y));
            iconRT.localScale = new Vector3(mirrorX * fit, mirrorY * fit, 1f);
            if (card != null && card.idNumber == 4)
                iconRT.localScale = new Vector3(iconRT.localScale.x * 0.75f, iconRT.localScale.y * 0.66f, 1f);
            iconRT.anchoredPosition = cardArea.anchoredPosition;
            icon.type = Image.Type.Simple;
            icon.useSpriteMesh = true;
            icon.preserveAspect = true;
        }

        /// <summary>
        /// Gives the icon defaultSprite and a white tint, whitens the first other Image in the
        /// holder, then hides the icon; a slot without an icon is left alone.
        /// </summary>
        void ResetSlot(VaultSlot slot)
        {
            if (slot.iconImage == null)
                return;

            RectTransform rt = slot.iconImage.rectTransform;
            slot.iconImage.sprite = defaultSprite;
            slot.iconImage.color = Color.white;
            Transform cardHolder = slot.iconImage.transform.parent;
            if (cardHolder != null)
            {
                Image[] images = cardHolder.GetComponentsInChildren<Image>(true);
                for (int i = 0; i < images.Length; i++)
                {
                    if (images[i] != slot.iconImage)
                    {
                        images[i].color = Color.white;
                        break;
                    }
                }
            }
            slot.iconImage.gameObject.SetActive(false);
        }

            void RefreshCraftSlotPreviews()
            {
                int absoluteIndex = currentPage * cardsPerPage + currentSelectedSlot;
                CardID selectedCard = absoluteIndex >= 0 && absoluteIndex < allCards.Count ? allCards[absoluteIndex] : null;
                // Undiscovered cards skip both lookups, so their recipe stays hidden, and the
                // cooking table is searched only when no recipe exists.
                bool unknownCard = selectedCard != null && !selectedCard.IsDiscovered;
                RecipeScriptable recipe = unknownCard ? null : RecipeFor(selectedCard);
                CardID cookingRaw = !unknownCard && recipe == null ? CookingIngredientFor(selectedCard) : null;
                bool hasRecipeOrCook = recipe != null || cookingRaw != null;
                // A card counts as cooking when it comes from a raw ingredient, or when it has a
                // recipe and carries the food type; any other recipe is crafting.
                bool cookingOnly = cookingRaw != null || (recipe != null && selectedCard.cardTypes != null && selectedCard.cardTypes.Contains(CardID.CardType.food));
                if (recipeHeadingLabel != null)
                {
                    // No card gives an empty heading and an undiscovered card gives "????"; a card
                    // with neither a recipe nor a raw ingredient is labelled a collectible.
                    recipeHeadingLabel.text = selectedCard == null ? ""
                        : unknownCard ? "????"
                        : hasRecipeOrCook ? (cookingOnly ? "COOKING RECIPE" : "CRAFTING RECIPE")
                        : "COLLECTIBLE CARD";
                    // Autosizing with a 28.5 ceiling and no wrapping keeps long headings on one
                    // line, shrinking them down to 14 points if needed.
                    recipeHeadingLabel.fontSize = 28.5f;
                    recipeHeadingLabel.enableAutoSizing = true;
                    recipeHeadingLabel.fontSizeMin = 14f;
                    recipeHeadingLabel.fontSizeMax = 28.5f;
                    recipeHeadingLabel.textWrappingMode = TextWrappingModes.NoWrap;
                    recipeHeadingLabel.overflowMode = TextOverflowModes.Overflow;
                    recipeHeadingLabel.fontStyle &= ~FontStyles.Bold;
                }
                if (recipeSummaryLabel != null)
                {
                    recipeSummaryLabel.text = unknownCard ? "????" :
                        selectedCard != null && !hasRecipeOrCook ? "NO RECIPE — COLLECT THIS CARD"
                        : "";
                    // The summary is visible exactly when a card is selected without recipe or
                    // cooking data, which includes the undiscovered "????" case; with no card it
                    // is hidden.
                    recipeSummaryLabel.gameObject.SetActive(selectedCard != null && !hasRecipeOrCook);
                }
                // Without ingredients, the four previews show the empty logo while a card is
                // selected and are hidden when there is no card.
                if (!hasRecipeOrCook)
                {
                    SetupCraftPreview(craftSlot1Preview, null, 0, selectedCard != null);
                    SetupCraftPreview(craftSlot2Preview, null, 0, selectedCard != null);
                    SetupCraftPreview(craftSlot3Preview, null, 0, selectedCard != null);
                    SetupCraftPreview(craftSlot4Preview, null, 0, selectedCard != null);
                    LayoutCraftPreviews();
                    return;
                }
                // A cooking card becomes a single ingredient with quantity 1. Only the first four
                // entries are shown, and any missing ones fall back to empty slots.
                RecipeScriptable.Ingredient[] ingredients = recipe != null ? RecipeScriptable.NormalizeIngredients(recipe.ingredients).ToArray()
                    : new[] { new RecipeScriptable.Ingredient { card = cookingRaw, requiredQuantity = 1 } };
                SetupCraftPreview(craftSlot1Preview, ingredients.Length > 0 ? ingredients[0]?.card : null,
                    ingredients.Length > 0 && ingredients[0] != null ? ingredients[0].requiredQuantity : 0, true);
                SetupCraftPreview(craftSlot2Preview, ingredients.Length > 1 ? ingredients[1]?.card : null,
                    ingredients.Length > 1 && ingredients[1] != null ? ingredients[1].requiredQuantity : 0, true);
                SetupCraftPreview(craftSlot3Preview, ingredients.Length > 2 ? ingredients[2]?.card : null,
                    ingredients.Length > 2 && ingredients[2] != null ? ingredients[2].requiredQuantity : 0, true);
                SetupCraftPreview(craftSlot4Preview, ingredients.Length > 3 ? ingredients[3]?.card : null,
                    ingredients.Length > 3 && ingredients[3] != null ? ingredients[3].requiredQuantity : 0, true);
                LayoutCraftPreviews();
            }

            /// <summary>
            /// Works in the backing's local space, the parent of every preview holder.
            /// </summary>
            void LayoutCraftPreviews()
            {
                Image[] previews = { craftSlot1Preview, craftSlot2Preview, craftSlot3Preview, craftSlot4Preview };
                // These defaults are used when the heading is not placed where the transform chain
                // below expects it.
                float centerX = 337.5f;
                float top = -38f;
                Transform originalBacking = craftSlot1Preview != null ? craftSlot1Preview.transform.parent.parent : null;
                // Only when the heading's container sits beside the backing can the matrices below
                // carry the heading rect into backing space.
                if (originalBacking != null && recipeHeadingLabel != null && recipeHeadingLabel.transform.parent.parent == originalBacking.parent)
                {
                    RectTransform heading = recipeHeadingLabel.rectTransform;
                    Transform container = heading.parent;
                    // Read from right to left: heading space into its container, the container
                    // into the shared parent, then the inverse of the backing's transform into
                    // backing space.
                    Matrix4x4 toPage = Matrix4x4.TRS(originalBacking.localPosition, originalBacking.localRotation, originalBacking.localScale).inverse
                        * Matrix4x4.TRS(container.localPosition, container.localRotation, container.localScale)
                        * Matrix4x4.TRS(heading.localPosition, heading.localRotation, heading.localScale);
                    centerX = toPage.MultiplyPoint3x4(heading.rect.center).x;
                    // top is the lower of the heading's two bottom corners, so a tilted heading
                    // still stays above the band.
                    top = Mathf.Min(toPage.MultiplyPoint3x4(new Vector3(heading.rect.xMin, heading.rect.yMin)).y,
                        toPage.MultiplyPoint3x4(new Vector3(heading.rect.xMax, heading.rect.yMin)).y);
                }
                // With the summary shown, bottom is half its scaled height above y -184, the
                // height it is placed at below; without the summary, the band reaches -198.
                float bottom = recipeSummaryLabel != null && recipeSummaryLabel.gameObject.activeSelf
                    ? -184f + recipeSummaryLabel.rectTransform.rect.height * Mathf.Abs(recipeSummaryLabel.transform.localScale.y) * 0.5f : -198f;
                bool hasQuantity = System.Array.Exists(previews, p => p != null
                    && p.transform.parent.Find("Ingredient Quantity") != null
                    && p.transform.parent.Find("Ingredient Quantity").gameObject.activeSelf);
                // The band centre moves up 14 units when quantity labels are visible, leaving room
                // beneath the cards: top -38 and bottom -198 give -118, or -104 with labels.
                float bandCenterY = (top + bottom) * 0.5f + (hasQuantity ? 14f : 0f);
                for (int i = 0; i < 4; i++)
                {
                    if (previews[i] == null || previews[i].transform.parent == null) continue;
                    Transform t = previews[i].transform.parent;
                    t.localScale = Vector3.one * 0.84f;
                    // Holders are spaced 70 units apart and mirrored around centerX, with offsets
                    // of +105, +35, -35 and -105 for slots 1 to 4.
                    t.localPosition = new Vector3(centerX + (1.5f - i) * 70f, bandCenterY, t.localPosition.z);
                }
                if (hasQuantity) StaggerIngredientLabels(previews, top, bottom);
                // The summary is pinned at centerX and y -184, the position the bottom calculation
                // above relies on, and it auto-sizes between 12 and 20 points on one line.
                if (recipeSummaryLabel != null) { Vector3 p = recipeSummaryLabel.transform.localPosition; p.x = centerX; p.y = -184f; recipeSummaryLabel.transform.localPosition = p; recipeSummaryLabel.rectTransform.sizeDelta = new Vector2(300f, 32f); recipeSummaryLabel.alignment = TextAlignmentOptions.Center; recipeSummaryLabel.textWrappingMode = TextWrappingModes.NoWrap; recipeSummaryLabel.overflowMode = TextOverflowModes.Overflow; recipeSummaryLabel.enableAutoSizing = true; recipeSummaryLabel.fontSizeMin = 12f; recipeSummaryLabel.fontSizeMax = 20f; }
            }

            /// <summary>
            /// Carries a local rect through the element's transform and its slot's transform into
            /// the slot's parent space and returns the axis-aligned box around it. corner % 2 picks
            /// the x side and corner &lt; 2 picks the y side, so corners 0 to 3 are bottom-left,
            /// bottom-right, top-left and top-right.
            /// </summary>
            static Rect RecipeElementBounds(Transform slot, RectTransform element, Rect localRect)
            {
                Matrix4x4 toBoard = Matrix4x4.TRS(slot.localPosition, slot.localRotation, slot.localScale)
                    * Matrix4x4.TRS(element.localPosition, element.localRotation, element.localScale);
                Vector2 min = new Vector2(float.PositiveInfinity, float.PositiveInfinity);
                Vector2 max = new Vector2(float.NegativeInfinity, float.NegativeInfinity);
                for (int corner = 0; corner < 4; corner++)
                {
                    Vector2 point = toBoard.MultiplyPoint3x4(new Vector3(corner % 2 == 0 ? localRect.xMin : localRect.xMax,
                        corner < 2 ? localRect.yMin : localRect.yMax));
                    min = Vector2.Min(min, point);
                    max = Vector2.Max(max, point);
                }
                return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
            }

            /// <summary>
            /// Moves quantity labels down in steps until they stop overlapping, then shifts all
            /// holders so the labels and frames sit centred between top and bottom.
            /// </summary>
            static void StaggerIngredientLabels(Image[] previews, float top, float bottom)
            {
                List<TextMeshProUGUI> labels = new List<TextMeshProUGUI>();
                float maxHeight = 0f, maxCenterY = float.NegativeInfinity, minCenterY = float.PositiveInfinity;
                foreach (Image preview in previews)
                {
                    TextMeshProUGUI label = preview != null
                        ? preview.transform.parent.Find("Ingredient Quantity")?.GetComponent<TextMeshProUGUI>()
                        : null;
                    if (label == null || !label.gameObject.activeSelf) continue;
                    // Forcing a mesh update makes textBounds match the text set earlier in this
                    // refresh.
                    label.ForceMeshUpdate(true);
                    labels.Add(label);
                    Bounds b = label.textBounds;
                    Rect rect = RecipeElementBounds(label.transform.parent, label.rectTransform,
                        Rect.MinMaxRect(b.min.x, b.min.y, b.max.x, b.max.y));
                    maxHeight = Mathf.Max(maxHeight, rect.height);
                    maxCenterY = Mathf.Max(maxCenterY, rect.center.y);
                    minCenterY = Mathf.Min(minCenterY, rect.center.y);
                }
                List<Rect> placed = new List<Rect>();
                // One step is larger than the tallest label plus the spread of label centres, with
                // 6 units to spare, so a dropped label clears the row above; a height of 20 with
                // equal centres gives 26.
                float drop = maxHeight + maxCenterY - minCenterY + 6f;
                float trayNaturalMin = float.PositiveInfinity, trayNaturalMax = float.NegativeInfinity;
                foreach (TextMeshProUGUI label in labels)
                {
                    Transform slot = label.transform.parent;
                    Vector3 original = label.rectTransform.localPosition;
                    Bounds b = label.textBounds;
                    Rect rect = default;
                    // Tries offsets of 0 to 3 steps and keeps the first one whose rect, padded by
                    // 3 units, touches no label already placed; if all four collide, the label
                    // stays at step 3.
                    for (int step = 0; step < 4; step++)
                    {
                        // The drop is divided by the slot's y scale times the cosine of its
                        // rotation to turn it into a local offset; 26 at scale 0.84 with no
                        // rotation moves the label about 30.95 local units.
                        label.rectTransform.localPosition = original + Vector3.down * (step * drop
                            / Mathf.Max(0.001f, Mathf.Abs(slot.localScale.y * Mathf.Cos(slot.localEulerAngles.z * Mathf.Deg2Rad))));
                        rect = RecipeElementBounds(slot, label.rectTransform, Rect.MinMaxRect(b.min.x, b.min.y, b.max.x, b.max.y));
                        Rect padded = Rect.MinMaxRect(rect.xMin - 3f, rect.yMin - 3f, rect.xMax + 3f, rect.yMax + 3f);
                        if (!placed.Exists(other => other.Overlaps(padded))) break;
                    }
                    placed.Add(rect);
                    trayNaturalMin = Mathf.Min(trayNaturalMin, rect.yMin);
                    trayNaturalMax = Mathf.Max(trayNaturalMax, rect.yMax);
                }
                // Frames count toward the tray height too, so the centring covers the card art and
                // not just the labels.
                foreach (Image preview in previews)
                {
                    if (preview == null) continue;
                    Transform slot = preview.transform.parent;
                    RectTransform frame = slot.Find("Frame") as RectTransform;
                    if (frame == null) continue;
                    Rect artwork = RecipeElementBounds(slot, frame, frame.rect);
                    trayNaturalMin = Mathf.Min(trayNaturalMin, artwork.yMin);
                    trayNaturalMax = Mathf.Max(trayNaturalMax, artwork.yMax);
                }
                if (labels.Count == 0) return;
                // Moves the tray midpoint onto the band midpoint. With a span of -150 to -50, top
                // -38 and bottom -198, the shift is (-236 + 200) * 0.5 = -18, which moves the
                // midpoint from -100 to -118.
                float shift = (top + bottom - trayNaturalMin - trayNaturalMax) * 0.5f;
                foreach (Image preview in previews)
                    if (preview != null) preview.transform.parent.localPosition += Vector3.up * shift;
            }

            /// <summary>
            /// The holder stays active when there is a card or when showEmpty is true.
            /// </summary>
            void SetupCraftPreview(Image targetImage,
                CardID ingredientCard, int quantity = 0, bool showEmpty = true)
            {
                if (targetImage == null)
                    return;
                // The quantity label is updated before the early return, so an empty slot also
                // hides its label.
                UpdateIngredientQuantity(
                    targetImage,
                    ingredientCard,
                    quantity
                );
                if (targetImage.transform.parent != null)
                    targetImage.transform.parent.gameObject.SetActive(
                        ingredientCard != null || showEmpty);

                if (ingredientCard == null)
                {
                    // RefreshPage caches the logo before stripping id 133 from allCards; this
                    // covers a list that still holds the card.
                    CacheEmptyIngredientLogo();
                    targetImage.sprite = emptyIngredientLogo;
                    // The empty icon is drawn only when showEmpty is set and a logo has been
                    // cached.
                    targetImage.enabled = showEmpty && emptyIngredientLogo != null;
                    targetImage.color = Color.white;
                    targetImage.preserveAspect = true;
                    // The empty logo is a fixed 21 x 21 at the holder's centre, with no scale or
                    // rotation left over from an earlier card.
                    targetImage.rectTransform.sizeDelta = new Vector2(21f, 21f);
                    targetImage.rectTransform.anchoredPosition = Vector2.zero;
                    targetImage.rectTransform.localScale = Vector3.one;
                    targetImage.rectTransform.localRotation = Quaternion.identity;
                    if (targetImage.transform.parent != null)
                        foreach (Image holderImage in targetImage.transform.parent.GetComponentsInChildren<Image>(true))
                        {
                            if (holderImage.name == "BackColorCard")
                                holderImage.color = new Color32(210, 210, 212, 255);
                            if (holderImage.name == "Frame")
                                holderImage.color = Color.white;
                            if (holderImage.name == "BackColorCard" || holderImage.name == "Frame")
                                holderImage.preserveAspect = true;
                        }
                    return;
                }

                targetImage.enabled = true;
                targetImage.sprite = ingredientCard.cardNormal;
                RectTransform rt = targetImage.rectTransform;
                Vector2 original = ingredientCard.childImageLayout.WidthHeight;
                // Falls back to the sprite's pixel size, and then to 50 x 50, when the layout size
                // lacks a positive width and height.
                if (original.x <= 0f || original.y <= 0f)
                    original = targetImage.sprite != null ? targetImage.sprite.rect.size : new Vector2(50f, 50f);
                float scale = Mathf.Max(original.x, original.y);
                // Scales the longer side to 60, so 120 x 80 becomes 60 x 40; the floor of 1 avoids
                // a division by zero.
                rt.sizeDelta = original * (60f / Mathf.Max(1f, scale));
                targetImage.preserveAspect = true;
                targetImage.color = Color.white;
                rt.anchoredPosition = Vector2.zero;
                rt.localScale = Vector3.one;
                rt.localEulerAngles = new Vector3(0, 0, ingredientCard.childImageLayout.ZRotation);
                // Replaces the size and scale above when the holder has a CardColor or
                // BackColorCard child; otherwise the 60-unit size and unit scale stay.
                FitArtworkInsideCard(targetImage, ingredientCard);
                Transform cardHolder = targetImage.transform.parent;
                if (cardHolder != null)
                {
                    Image[] holderImages = cardHolder.GetComponentsInChildren<Image>(true);
                    foreach (Image holderImage in holderImages)
                        if (holderImage.name == "BackColorCard" || holderImage.name == "Frame")
                            holderImage.preserveAspect = true;
                    // As with vault slots, the first Image other than the icon, which is the
                    // holder's own Image if it has one, takes the ingredient's layout colour.
                    for (int i = 0; i < holderImages.Length; i++)
                    {
                        if (holderImages[i] != targetImage)
                        {
                            holderImages[i].color = ingredientCard.childImageLayout.imageColor;
                            break;
                        }
                    }
                }
            }

            /// <summary>
            /// Creates the label named Ingredient Quantity on first need so that later Find calls
            /// reuse it; no label is created when the quantity is zero or the card is null.
            /// </summary>
            void UpdateIngredientQuantity(
                Image icon, CardID ingredientCard, int quantity)
            {
                if (ingredientCard == null) quantity = 0;
                Transform slot = icon.transform.parent;
                if (slot == null) return;
                Transform quantityObject = slot.Find("Ingredient Quantity");
                TextMeshProUGUI label = quantityObject != null
                    ? quantityObject.GetComponent<TextMeshProUGUI>()
                    : null;
                if (label == null && quantity > 0)
                {
                    label = new GameObject(
                        "Ingredient Quantity",
                        typeof(RectTransform),
                        typeof(TextMeshProUGUI)
                    ).GetComponent<TextMeshProUGUI>();

                    label.transform.SetParent(slot, false);
                    label.rectTransform.pivot = new Vector2(1f, 0f);
                    label.rectTransform.sizeDelta = new Vector2(90f, 44f);
                    // The new label uses the font of the selected card name, or the TextMesh Pro
                    // default font.
                    label.font = selectedCardNameLabel != null
                        ? selectedCardNameLabel.font
                        : TMP_Settings.defaultFontAsset;
                    label.fontSize = 16f;
                    label.alignment = TextAlignmentOptions.Center;
                    label.color = new Color32(76, 47, 29, 255);
                    label.raycastTarget = false;
                }
                if (label != null)
                {
                    RectTransform rt = label.rectTransform;
                    rt.pivot = new Vector2(0.5f, 0.5f);
                    rt.sizeDelta = new Vector2(100f, 38f);
                    // Restyled on every call, so a label placed in the scene gets the same
                    // settings; an x scale of -1 flips the text horizontally.
                    rt.localScale = new Vector3(-1f, 1f, 1f);
                    label.fontSize = 16f;
                    label.alignment = TextAlignmentOptions.Center;
                    label.enableAutoSizing = true;
                    label.fontSizeMin = 10f;
                    label.fontSizeMax = 16f;
                    label.textWrappingMode = TextWrappingModes.NoWrap;
                    label.overflowMode = TextOverflowModes.Overflow;
                    // A RectTransform slot anchors the label to its bottom-right corner, inset 4
                    // units; any other slot places it 74 units below its centre.
                    if (slot is RectTransform)
                    {
                        rt.anchorMin = rt.anchorMax = new Vector2(1f, 0f);
                        rt.anchoredPosition = new Vector2(-4f, 4f);
                    }
                    else
                    {
                        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
                        rt.localPosition = new Vector3(0, -74f, 0);
                    }
                    label.text = quantity > 0 ? ingredientCard.cardName + " ×" + quantity : "";
                    // The label is hidden at zero quantity, and LayoutCraftPreviews and
                    // StaggerIngredientLabels read that through activeSelf.
                    label.gameObject.SetActive(quantity > 0);
                }
            }

            /// <summary>
            /// An index that falls off the list counts as no card.
            /// </summary>
            void RefreshSelectedCardInfo()
        {
            int absoluteIndex = currentPage * cardsPerPage + currentSelectedSlot;
            CardID selectedCard = absoluteIndex >= 0 && absoluteIndex < allCards.Count ? allCards[absoluteIndex] : null;
            SetCardTitle(selectedCardNameLabel, VaultCardName(selectedCard, absoluteIndex));
            if (selectedCardFactHeading != null)
                selectedCardFactHeading.text = selectedCard != null ? "CARD FACT" : "";
            // Undiscovered cards show "????"; otherwise the text comes from
            // CardFactsProgress.Fact, which is also called with null when nothing is selected.
            if (selectedCardIDLabel != null)
                selectedCardIDLabel.text = selectedCard != null && !selectedCard.IsDiscovered
                    ? "????" : CardFactsProgress.Fact(selectedCard);
        }

        /// <summary>
        /// Raises the autosizing ceiling to at least the label's current size and sets the floor to
        /// 8, or to the ceiling if that is lower; size 36 with a max of 24 becomes max 36, min 8.
        /// </summary>
        static void SetCardTitle(TextMeshProUGUI label, string title)
        {
            if (label == null) return;
            label.fontSizeMax = Mathf.Max(label.fontSizeMax, label.fontSize);
            label.fontSizeMin = Mathf.Min(8f, label.fontSizeMax);
            label.enableAutoSizing = true;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.overflowMode = TextOverflowModes.Overflow;
            label.text = title;
        }

        /// <summary>
        /// Returns an empty string for no card and "????" for an undiscovered card; idNumber 133
        /// gets a one-based position, so index 9 gives "Card #10".
        /// </summary>
        static string VaultCardName(CardID card, int index)
        {
            if (card == null) return "";
            if (!card.IsDiscovered) return "????";
            return card.idNumber != 133
                ? card.cardName : "Card #" + (index + 1);
        }

        /// <summary>
        /// Serializable so each slot's references show in the inspector; highlight may be left
        /// empty.
        /// </summary>
        [Serializable]
        public class VaultSlot
        {
            public Image iconImage;
            public TextMeshProUGUI cardName;

            public Image highlight;
        }

        /// <summary>
        /// Holds each slot's lift state, which UpdateHighlights, OnDisable and SetSleeveLift share:
        /// rest positions, the card's lift distance, the current amount and the running tween.
        /// </summary>
        private sealed class SleevePose
        {
            public RectTransform card;
            public RectTransform tape;
            public Vector2 cardRest;
            public Vector2 tapeRest;
            public float cardLift;
            public float amount;
            public Tween tween;
        }
    }
