/*
 * Keeps a cart of reserved shop stock items and shows them as a fanned pile of copied card art,
 * with a running coin total, above the held-card menu. TryAdd checks the item, builds the view
 * once, reserves the item and lays the pile out again. LateUpdate cancels the cart when the player
 * leaves the boat or the shop closes, drops destroyed items, and hides or re-parents the pile
 * depending on which menus are open. TryCheckout checks the whole purchase first, then does the
 * coin debit, card enqueueing and stock completion inside one spend callback. The items and cards
 * lists are parallel and must stay index-aligned.
 */
using System.Collections.Generic;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>Accumulates unpaid stock selected from the boat wax display. The hand pile is presentation; no currency moves until checkout.</summary>
[DisallowMultipleComponent]
public sealed class BoatShoppingCart : MonoBehaviour
{
    /// <summary>
    /// Each entry pairs with the card view at the same index in cards, so every add and removal
    /// must touch both lists together.
    /// </summary>
    readonly List<BoatShopStockItem> items = new List<BoatShopStockItem>();
    readonly List<RectTransform> cards = new List<RectTransform>();

    RectTransform stack, totalPill;
    TMP_Text totalLabel;
    BoatDailyMerchantRoutine shop;
    bool wasAboard;
    /// <summary>
    /// A value of -1 never equals a real total, so the first RefreshTotal always writes the label.
    /// </summary>
    long displayedTotal = -1;
    CanvasGroup heldArtwork;
    float heldArtworkAlpha;
    bool heldArtworkInteractable, heldArtworkBlocksRaycasts;
    bool displayedDiscount, displayedAffordable;
    public int Count => items.Count;
    /// <summary>
    /// Null entries (destroyed stock) are skipped, and the sum is a long so many int prices cannot
    /// overflow before the discount is applied.
    /// </summary>
    public long Subtotal { get { long sum = 0; foreach (var item in items) if (item != null) sum += item.Offer.coins; return sum; } }
    public long Total => BoatMerchantSales.Price(Subtotal, BoatMerchantSales.DiscountAvailable);
    /// <summary>Whether the selected total would remain payable after adding one listed price.</summary>
    public bool CanAfford(int price) => price > 0 && Subtotal <= long.MaxValue - price && !(BoatMerchantSales.Price(Subtotal + price, BoatMerchantSales.DiscountAvailable) > coinFXScript.Balance);
    /// <summary>Numerically compares the already-clamped total with an account balance. Public so the regression does not need to instantiate hand/UI components.</summary>
    public static bool FitsBudget(long total, int price, int balance) => total >= 0 && price > 0 && total <= balance && price <= balance - total;
    /// <summary>
    /// An item qualifies only if its shop is open, it is active and unpaid, it is not already in
    /// the cart, the catalog allows its offer, and the new discounted total would still be within
    /// the balance.
    /// </summary>
    public bool CanAdd(BoatShopStockItem item) => item != null && IsShopReady(item) && item.gameObject.activeInHierarchy && item.IsUnpaid &&
        !items.Contains(item) && BoatShopCatalog.IsAllowedOffer(item.Offer) && CanAfford(item.Offer.coins);
    /// <summary>
    /// Stock with no owning shop counts as ready.
    /// </summary>
    public static bool IsShopReady(BoatShopStockItem item) {
        var owner = item != null ? item.ShopOwner : null;
        return owner == null || owner.IsOpen;
    }
    /// <summary>
    /// Returns the cart already on the hand object, or adds one on first use, so each hand has a
    /// single cart.
    /// </summary>
    public static BoatShoppingCart ForHand(PushPullLogic hand) => hand == null ? null :
        hand.TryGetComponent(out BoatShoppingCart cart) ? cart : hand.gameObject.AddComponent<BoatShoppingCart>();

    /// <summary>Reserves and visibly picks up one stock item. No coins change here.</summary>
    public bool TryAdd(BoatShopStockItem item) {
        // Do not try to merge a purchase into a pile that is already physically in the hand.
        if (!CanAdd(item) || (PushPullLogic.Instance != null && PushPullLogic.Instance.IsCurrentlyHolding())) return false;
        // The cart is bound to one shop: the first accepted item sets shop, and later items from
        // any other owner, including none, are rejected.
        var owner = item.GetComponentInParent<BoatDailyMerchantRoutine>();
        if (shop != null && owner != shop) return false;
        var anchor = systemManager.Instance != null ? systemManager.Instance.heldCardMenu : null;
        // An ordinary card needs a prefab whose root is a RectTransform, because the cast below
        // would otherwise fail.
        if (anchor == null || (!item.Offer.mysteryPack &&
            (item.Offer.card.cardPrefab == null || !(item.Offer.card.cardPrefab.transform is RectTransform)))) return false;
        EnsureView(anchor);
        var card = item.Offer.mysteryPack
            ? BoatPurchasePack.MakePack(stack, "Reserved Mystery Pack", new Vector2(260, 402))
            : CopyArtwork((RectTransform)item.Offer.card.cardPrefab.transform, stack);
        // Mystery art is cardback presentation; its child plan button must not run an ordinary pack.
        if (item.Offer.mysteryPack) card.GetComponent<Button>().enabled = false;
        card.name = "Reserved " + (item.Offer.mysteryPack ? "Mystery Pack" : item.Offer.card.cardName);
        card.gameObject.SetActive(true);
        // Reserve runs after the view is built, so a failed reservation must destroy the new card
        // to avoid leaving stray art in the pile.
        if (!item.Reserve()) { DestroyView(card.gameObject); return false; }
        items.Add(item); cards.Add(card);
        HideHeldArtwork(anchor);
        if (shop == null) shop = owner;
        // Remembering that the player was aboard lets LateUpdate treat a later step ashore as
        // leaving and cancel the cart.
        if (shop != null && BoatDailyMerchantRoutine.IsPlayerAboard(shop.transform, playerMovement.Instance)) wasAboard = true;
        Layout();
        // Piles are animated into place.
        var offset = card.anchoredPosition; card.anchoredPosition = offset - Vector2.up * 70;
        card.DOAnchorPos(offset, 0.2f).SetEase(Ease.OutBack).SetUpdate(true);
        return true;
    }

    /// <summary>Builds the cloned pile and its running total above HeldCardMenu.</summary>
    void EnsureView(RectTransform anchor) {
        // Only one stack exists per cart; ClearView destroys it and nulls the reference so the
        // next add rebuilds it.
        if (stack != null) return;
        stack = new GameObject("Boat Shopping Stack", typeof(RectTransform)).GetComponent<RectTransform>();
        stack.SetParent(anchor, false); stack.anchorMin = stack.anchorMax = new Vector2(.5f, .5f); stack.sizeDelta = anchor.rect.size;
        // As the first child, the pile draws behind the held-card menu's own contents.
        stack.SetAsFirstSibling();
        totalPill = new GameObject("Shopping Total", typeof(RectTransform), typeof(Image)).GetComponent<RectTransform>();
        // The pill is anchored to the stack's top centre; its height is set later by Layout.
        totalPill.SetParent(stack, false); totalPill.anchorMin = totalPill.anchorMax = new Vector2(.5f, 1); totalPill.sizeDelta = new Vector2(280, 55);
        var bg = totalPill.GetComponent<Image>(); bg.sprite = Resources.Load<Sprite>("UI/HomeEditorControlPill"); bg.type = Image.Type.Sliced;
        bg.color = new Color(0,0,0,.5f); bg.raycastTarget = false;
        // With padding 16 and size 35, the icon spans x 16 to 51, which is why the label's left
        // offset below starts at 61.
        AddCoinIcon(totalPill, 35f, 16f);
        totalLabel = new GameObject("Running Coin Price", typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
        totalLabel.transform.SetParent(totalPill, false); totalLabel.rectTransform.anchorMin = Vector2.zero; totalLabel.rectTransform.anchorMax = Vector2.one;
        totalLabel.rectTransform.offsetMin = new Vector2(61, 8); totalLabel.rectTransform.offsetMax = new Vector2(-16, -8);
        totalLabel.font = Resources.Load<TMP_FontAsset>("Fonts/PatrickHand SDF");
        totalLabel.fontSize = totalLabel.fontSizeMax = 28; totalLabel.fontSizeMin = 16; totalLabel.enableAutoSizing = true;
        totalLabel.textWrappingMode = TextWrappingModes.NoWrap;
        totalLabel.alignment = TextAlignmentOptions.MidlineLeft; totalLabel.raycastTarget = false;
    }
    /// <summary>Hides only the selected stock's live artwork while preserving its reward animation layer.</summary>
    void HideHeldArtwork(RectTransform anchor) {
        // The original CanvasGroup values are captured only on the first hide, so later adds in
        // the same cart do not record the zeroed alpha as the original.
        if (heldArtwork == null) {
            // If the anchor has no AnimationLayer child, nothing is hidden and RestoreHeldArtwork
            // does nothing.
            var layer = anchor.Find("AnimationLayer"); if (layer == null) return;
            heldArtwork = layer.GetComponent<CanvasGroup>();
            if (heldArtwork == null) heldArtwork = layer.gameObject.AddComponent<CanvasGroup>();
            heldArtworkAlpha = heldArtwork.alpha; heldArtworkInteractable = heldArtwork.interactable; heldArtworkBlocksRaycasts = heldArtwork.blocksRaycasts;
        }
        heldArtwork.alpha = 0; heldArtwork.interactable = false; heldArtwork.blocksRaycasts = false;
    }
    void RestoreHeldArtwork() {
        if (heldArtwork == null) return;
        heldArtwork.alpha = heldArtworkAlpha; heldArtwork.interactable = heldArtworkInteractable; heldArtwork.blocksRaycasts = heldArtworkBlocksRaycasts;
        // Clearing the reference makes the next HideHeldArtwork record fresh values.
        heldArtwork = null;
    }
    /// <summary>Adds the existing circular coin used by the boat wax display to its exclusive left slot.</summary>
    public static Image AddCoinIcon(RectTransform pill, float size, float padding) {
        var icon = new GameObject("Coin Icon", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
        icon.transform.SetParent(pill, false); icon.sprite = Resources.Load<Sprite>("UI/BoatCoinIcon"); icon.preserveAspect = true; icon.raycastTarget = false;
        icon.rectTransform.anchorMin = icon.rectTransform.anchorMax = new Vector2(0,.5f); icon.rectTransform.sizeDelta = Vector2.one * size;
        // The icon is anchored at the pill's left middle, so its centre sits padding plus half its
        // size in from the left edge.
        icon.rectTransform.anchoredPosition = new Vector2(padding + size * .5f, 0); return icon;
    }

    void Layout() {
        var heldMenu = systemManager.Instance != null ? systemManager.Instance.heldCardMenu : null;
        // Under the held menu the pile goes behind the menu's other children. When moved to the
        // root canvas it goes last so it draws above the rest.
        if (heldMenu == null || stack.parent == heldMenu) stack.SetAsFirstSibling(); else stack.SetAsLastSibling();
        float top = 0;
        for (int i = 0; i < cards.Count; i++) {
            // Stops any entrance tween still running so that the positions set below take effect.
            cards[i].DOKill();
            cards[i].anchorMin = cards[i].anchorMax = new Vector2(.5f,.5f); cards[i].pivot = new Vector2(.5f,.5f);
            // Fit the maximum stack offset on both axes; a card's rotated bounds may exceed its unrotated rect.
            var bounds = GraphicBounds(cards[i]);
            // Scales each card to 94% of the stack along its tighter axis. For example, a 400x600
            // stack with 260x402 bounds gives min(1.538, 1.493) × 0.94 ≈ 1.40. The Max(1, …)
            // guards against empty bounds.
            float visualFit = .94f * Mathf.Min(stack.rect.width / Mathf.Max(1f, bounds.size.x), stack.rect.height / Mathf.Max(1f, bounds.size.y));
            cards[i].localScale = Vector3.one * visualFit;
            var pose = StackCardPose(i, stack.rect.size);
            cards[i].localRotation = Quaternion.Euler(0,0,pose.z);
            var pos = new Vector2(pose.x, pose.y);
            // The visible bounds may not be centred on the pivot, so their rotated, scaled centre
            // is subtracted to put the visible middle at the pose position.
            Vector3 offset = cards[i].localRotation * (bounds.center * visualFit);
            cards[i].anchoredPosition = pos - new Vector2(offset.x, offset.y);
            float angle = pose.z * Mathf.Deg2Rad;
            // This is the height of the rotated bounding box: a 3.3° tilt adds about 5.8% of the
            // width to the scaled height.
            float visualHeight = (Mathf.Abs(Mathf.Sin(angle)) * bounds.size.x + Mathf.Abs(Mathf.Cos(angle)) * bounds.size.y) * visualFit;
            // Tracks the highest visible card edge so the pill sits above the tallest card, and
            // puts each later card above the earlier ones.
            top = Mathf.Max(top, pos.y + visualHeight * .5f); cards[i].SetAsLastSibling();
        }
        // top is measured from the stack centre, while the pill is anchored at the stack top.
        // Subtracting half the stack height converts between the two, and half the pill height
        // plus 18 leaves an 18-unit gap below the pill.
        totalPill.anchoredPosition = new Vector2(0, top - stack.rect.height * .5f + totalPill.rect.height * .5f + 18); totalPill.SetAsLastSibling(); RefreshTotal();
    }

    /// <summary>Finite visual pose generator used by both full-size hands and the fixed readable shopping hand.</summary>
    public static Vector3 StackCardPose(int index, Vector2 handSize) {
        // The pose repeats every six cards and alternates sides, with even n to the left. Index 4
        // gives n=4, side -1, angle -3.3°, x -0.026w and y 0.053h. Index 7 repeats index 1 on the
        // right at +3.3°. Negative indices use pose 0.
        int n = Mathf.Max(0,index) % 6; float side = n % 2 == 0 ? -1f : 1f, angle = side * (2.5f + (n % 3) * .8f);
        float x = side * handSize.x * (.02f + (n % 3) * .006f), y = handSize.y * (.025f + n * .007f);
        return new Vector3(x,y,angle);
    }

    void RefreshTotal() {
        if (totalLabel == null) return;
        long total = Total; bool discount = BoatMerchantSales.DiscountAvailable; bool affordable = total <= coinFXScript.Balance;
        // The text and width are rebuilt only when the total, the discount state or affordability
        // changes.
        if (displayedTotal == total && displayedDiscount == discount && displayedAffordable == affordable) return;
        displayedTotal = total; displayedDiscount = discount; displayedAffordable = affordable;
        totalLabel.text = total + (discount ? " · 50% OFF" : "");
        totalLabel.color = affordable ? Color.white : new Color(1f, 0.45f, 0.4f);
        // The pill is 55 tall and the label inset is 8 top and bottom, giving a 39-unit text
        // height. Adding the 61 left and 16 right insets (77) to the text width and clamping to
        // 110–420 sets the pill width.
        totalPill.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, Mathf.Clamp(totalLabel.GetPreferredValues(totalLabel.text, Mathf.Infinity, 39).x + 77, 110, 420));
    }

    void LateUpdate() {
        if (stack == null) return;
        var avatar = playerMovement.Instance;
        // Leaving or a closed shop is only checked while the avatar can move.
        if (shop != null && avatar != null && avatar.CanMoveNow) {
            bool aboard = shop.PlayerIsAboard();
            if (aboard) wasAboard = true;
            // The cart is cancelled once the player has been aboard and is now off the boat, or
            // when the shop is no longer open.
            if ((wasAboard && !aboard) || !shop.IsOpen) { CancelAll(); return; }
        }
        // Walking backwards lets entries be removed without skipping any, and the card view at the
        // same index is destroyed with its destroyed item.
        for (int i = items.Count - 1; i >= 0; i--) if (items[i] == null) { items.RemoveAt(i); cards[i].DOKill(); DestroyView(cards[i].gameObject); cards.RemoveAt(i); Layout(); }
        if (items.Count == 0) { ClearView(); return; }
        bool browsingStock = CardStorageBox.Active != null && CardStorageBox.Active.IsDailySupply;
        UpdateStackParent(browsingStock);
        // Pause and active dialogue always hide the pile. Other open menus and a non-closed
        // testing hand hide it only when the daily supply box is not being browsed.
        bool gameplayClosed = CardenPauseMenu.IsPaused || (!browsingStock && systemManager.Instance != null && systemManager.Instance.IsAnyMenuOpen) || (DialogueManager.Instance != null && DialogueManager.Instance.IsDialogueActive) ||
            (!browsingStock && TestingHand.Instance != null && TestingHand.Instance.CurrentState != TestingHand.HandState.Closed);
        // Hiding the pile keeps the reservations; only the view is switched off.
        stack.gameObject.SetActive(items.Count > 0 && !gameplayClosed);
        RefreshTotal();
    }
    /// <summary>Wax-display inventory is smaller and lower; it belongs to the full-screen menu camera above ordinary prompts.</summary>
    void UpdateStackParent(bool browsingStock) {
        var fixedAnchor = systemManager.Instance != null ? systemManager.Instance.heldCardMenu : null;
        if (stack == null || fixedAnchor == null) return;
        var styleSource = fixedAnchor.GetComponentInParent<Canvas>();
        // While browsing daily supply, the pile moves to the root canvas so it shows over the
        // full-screen menu. Otherwise it returns under the held-card menu.
        Transform desired = browsingStock && styleSource != null ? styleSource.rootCanvas.transform : fixedAnchor;
        // Returning early when the parent is already right avoids re-parenting and relayout on
        // every frame.
        if (stack.parent == desired) return;
        stack.SetParent(desired, false); stack.localScale = Vector3.one; stack.localRotation = Quaternion.identity;
        stack.anchorMin = stack.anchorMax = browsingStock ? new Vector2(1, 0) : new Vector2(.5f, .5f);
        stack.pivot = browsingStock ? new Vector2(1, 0) : new Vector2(.5f, .5f);
        // While browsing, the pile is pinned 40 in and 75 up from the bottom-right corner at three
        // quarters of the menu's size.
        stack.sizeDelta = fixedAnchor.rect.size * (browsingStock ? .75f : 1); stack.anchoredPosition = browsingStock ? new Vector2(-40, 75) : Vector2.zero;
        // The stack size changed, so the cards are fitted again.
        Layout();
    }

    /// <summary>Returns queued stock to the display with fixed/randomized prices intact.</summary>
    public void CancelAll() {
        // Items are returned to the shelf before ClearView empties the list; ClearView alone would
        // drop the reservations without releasing them.
        foreach (var item in items) if (item != null) item.ReturnToShelf();
        ClearView();
    }
    /// <summary>Used by the owner when the avatar leaves or physical stock moves shops.</summary>
    public void CancelForShop(BoatDailyMerchantRoutine owner) { if (shop == owner) CancelAll(); }

    /// <summary>Debits once, duplicates each selected card once, clears the stock, and removes the queued displays only after success.</summary>
    public bool TryCheckout() {
        // The int.MaxValue check guards the (int) cast passed to TrySpendCoins below.
        if ((shop != null && !shop.IsOpen) || items.Count == 0 || Total <= 0 || Total > coinFXScript.Balance || Total > int.MaxValue) return false;
        var quantities = new Dictionary<CardID, long>(); // whole purchase must fit limits before anything moves
        var wholeQuantities = new Dictionary<CardID, long>(); // every enqueue is preflighted by its whole total
        var mysteries = new List<List<PurchasedCardPacks.Entry>>();
        foreach (var item in items) {
            // Any stale, unreserved, already-paid or disallowed entry rejects the whole checkout
            // before any coins or cards change.
            if (item == null || !item.IsReserved || !item.IsUnpaid || !BoatShopCatalog.IsAllowedOffer(item.Offer)) return false;
            if (item.Offer.mysteryPack) {
                var shopCatalog = Resources.Load<BoatShopCatalog>("Story/BoatShopCatalog");
                // Each mystery pack is rolled here with a new GUID-derived seed. A failed roll or
                // an unresolved card aborts the checkout before spending.
                var contents = shopCatalog != null ? shopCatalog.RollMysteryPack(new System.Random(System.BitConverter.ToInt32(System.Guid.NewGuid().ToByteArray(), 0))) : null;
                if (contents == null) return false;
                mysteries.Add(contents);
                foreach (var entry in contents) {
                    var card = PurchasedCardPacks.Resolve(entry.cardId); if (card == null) return false;
                    wholeQuantities.TryGetValue(card, out long current); wholeQuantities[card] = current + entry.quantity;
                }
                continue;
            }
            // Mirror StoreManager's exclusions: virtual balances and the starter hand never become physical cards.
            if (item.Offer.card.IsCurrency || item.Offer.card.IsDefaultHand || item.Offer.quantity <= 0) return false;
            var card2 = item.Offer.card; quantities.TryGetValue(card2, out long cardQuantity);
            quantities[card2] = cardQuantity + item.Offer.quantity;
            wholeQuantities.TryGetValue(card2, out long wholeQuantity); wholeQuantities[card2] = wholeQuantity + item.Offer.quantity;
            // Rejects the checkout if this card's summed quantity plus the card's own quantity
            // field would exceed int.MaxValue.
            if (quantities[card2] > int.MaxValue - card2.quantity) return false;
        }
        if (!PurchasedCardPacks.CanEnqueue(wholeQuantities)) return false;
        // The discount flag is read before spending so the callback consumes exactly the discount
        // that priced this sale.
        bool discounted = BoatMerchantSales.DiscountAvailable;
        // Debit before cards move.
        bool spent = coinFXScript.TrySpendCoins((int)Total, () => {
            if (quantities.Count > 0) PurchasedCardPacks.Enqueue(quantities, false, null);
            foreach (var contents in mysteries) PurchasedCardPacks.EnqueueMystery(contents);
            foreach (var item in items) item.CompletePurchase();
            if (discounted) BoatMerchantSales.ConsumeDiscount();
            GuidedIslandProgression.RecordPurchase(); ClearView();
            BoatPurchasePack.ForHand(gameObject);
        });
        // The celebration is skipped in edit mode and when the spend fails.
        if (spent && Application.isPlaying) BoatCaptainMovement.Instance?.CelebrateSuccessfulPurchase();
        return spent;
    }

    void ClearView() {
        // The stack destroyed below also destroys its card children, so the cards list only needs
        // its tweens killed and then clearing.
        RestoreHeldArtwork(); items.Clear(); foreach (var card in cards) if (card != null) card.DOKill(); cards.Clear();
        // Resetting shop and wasAboard lets the next add bind the cart to any shop.
        if (stack != null) DestroyView(stack.gameObject); stack = totalPill = null; totalLabel = null; displayedTotal = -1; shop = null; wasAboard = false;
    }
    /// <summary>
    /// Disabling or destroying the cart returns all reserved stock to the shelf.
    /// </summary>
    void OnDisable() { CancelAll(); }
    void OnDestroy() { CancelAll(); }
    /// <summary>
    /// Destroy is used in play mode and DestroyImmediate in edit mode, because Destroy cannot be
    /// used outside play mode.
    /// </summary>
    static void DestroyView(GameObject obj) { if (Application.isPlaying) Destroy(obj); else DestroyImmediate(obj); }
    /// <summary>
    /// Builds the union of the corners of every enabled, non-transparent graphic, in the card's
    /// local space. If none is visible, it falls back to the card's own rect.
    /// </summary>
    static Bounds GraphicBounds(RectTransform card) {
        var bounds = new Bounds(Vector3.zero, Vector3.zero); bool found = false; var corners = new Vector3[4];
        foreach (var graphic in card.GetComponentsInChildren<Graphic>()) {
            if (!graphic.enabled || graphic.color.a <= 0f) continue;
            graphic.rectTransform.GetWorldCorners(corners);
            foreach (var corner in corners) {
                var local = card.InverseTransformPoint(corner);
                if (!found) { bounds = new Bounds(local, Vector3.zero); found = true; } else bounds.Encapsulate(local);
            }
        }
        return found ? bounds : new Bounds(card.rect.center, card.rect.size);
    }
    /// <summary>
    /// Recursively copies only the layout, Image and TMP text of the prefab, so the copy carries
    /// none of the prefab's other components. raycastTarget is switched off so the pile ignores
    /// clicks.
    /// </summary>
    static RectTransform CopyArtwork(RectTransform source, Transform parent) {
        var copy = new GameObject(source.name, typeof(RectTransform)).GetComponent<RectTransform>();
        copy.SetParent(parent, false); copy.anchorMin = source.anchorMin; copy.anchorMax = source.anchorMax; copy.pivot = source.pivot; copy.sizeDelta = source.sizeDelta; copy.anchoredPosition3D = source.anchoredPosition3D; copy.localScale = source.localScale; copy.localRotation = source.localRotation;
        if (source.TryGetComponent(out Image image)) {
            var clone = copy.gameObject.AddComponent<Image>(); clone.sprite = image.sprite; clone.color = image.color; clone.material = image.material; clone.type = image.type; clone.preserveAspect = image.preserveAspect; clone.raycastTarget = false; clone.enabled = image.enabled;
        }
        if (source.TryGetComponent(out TMP_Text text)) {
            var clone = copy.gameObject.AddComponent<TextMeshProUGUI>(); clone.font = text.font; clone.text = text.text; clone.fontSize = text.fontSize; clone.color = text.color; clone.fontStyle = text.fontStyle; clone.alignment = text.alignment; clone.raycastTarget = false; clone.enabled = text.enabled;
        }
        foreach (Transform child in source) if (child is RectTransform childRect) CopyArtwork(childRect, copy);
        // Each copy keeps its source's own active flag, so children that are hidden in the prefab
        // stay hidden.
        copy.gameObject.SetActive(source.gameObject.activeSelf); return copy;
    }
}
