/*
 * Turns a spawned shop card into a merchant offer that can be aimed at, reserved into a cart,
 * returned or sold. When a storage box is bound through InitializeBoxStock, reservations and
 * outcomes are reported to that box with the section and day, and a returned card is destroyed.
 * Otherwise they are reported to any enclosing BoatTableStockSlot, and a returned card goes back
 * to a remembered home parent and position. Each frame, LateUpdate eases the card up or back
 * toward home and shows a lazily built world-space price pill above the artwork, sorted against
 * the boat captain. ReturnToShelf and CompletePurchase do nothing unless Reserve succeeded first.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;
using TMPro;

/// <summary>
/// Adapts a shop card into an interactive boat-merchant offer.
/// A pending selection stays reserved until the purchase completes
/// or the item is returned to the shelf.
/// </summary>
[DisallowMultipleComponent]
public sealed class BoatShopStockItem : MonoBehaviour
{
    public BoatShopCatalog.Item Offer { get; private set; }
    /// <summary>
    /// Set by either initializer. It is cleared only when a box-stocked card is returned or any
    /// card is sold; while false, Reserve, TrySelect and aiming all refuse the card.
    /// </summary>
    public bool IsUnpaid { get; private set; }
    public bool IsReserved { get; private set; }
    private bool aimed;
    /// <summary>
    /// Upward world offset in units for a hovered card; mystery packs use 0.06 instead.
    /// </summary>
    public const float HoverLift = 0.18f;
    /// <summary>
    /// Set on the first SetAimed(true); after that homeParent and homePosition are never
    /// overwritten, so return, disable and hover all use the pose from that first aim.
    /// </summary>
    private bool homeCaptured;
    private Transform homeParent;
    private Vector3 homePosition;
    private GameObject prompt;
    private TMP_Text price;
    private TMP_Text selectLabel;
    private Camera view;
    /// <summary>
    /// The "Parent/Text Bubble" child found by Initialize; it is hidden and its renderers are left
    /// out of the artwork bounds.
    /// </summary>
    private Transform inheritedNutLabel;
    private SortingGroup captainSorting;
    /// <summary>
    /// Both arrays are filled on first use; Initialize clears them, and EnsureAimCollider refreshes
    /// the collider list.
    /// </summary>
    private Collider[] aimColliders;
    private Renderer[] artworkRenderers;
    private BoatDailyMerchantRoutine owner;
    private CardStorageBox stockBox;
    /// <summary>
    /// Sent back with the card id in every box call; the day is read from the box at
    /// initialization, not at reserve or finish time.
    /// </summary>
    private int stockSection;
    private int stockDay;

    /// <summary>
    /// The box must not be null, since its DailyStockDay is read here. Unlike Initialize, this
    /// leaves cached renderers and child components untouched.
    /// </summary>
    public void InitializeBoxStock(CardStorageBox box, int section, BoatShopCatalog.Item offer)
    {
        stockBox = box;
        stockSection = section;
        stockDay = box.DailyStockDay;
        Offer = offer;
        IsUnpaid = true;
        owner = box.GetComponentInParent<BoatDailyMerchantRoutine>(true);
    }

    /// <summary>
    /// Returns the cached owner, or searches parents (inactive ones included) when the cache is
    /// null or destroyed; the result can still be null.
    /// </summary>
    public BoatDailyMerchantRoutine ShopOwner => owner != null ? owner : owner = GetComponentInParent<BoatDailyMerchantRoutine>(true);

    /// <summary>Take an offer out of the selectable state while retaining possession.</summary>
    public bool Reserve()
    {
        // A second Reserve before a return or sale fails here, as do calls on inactive or
        // disallowed offers.
        if (!IsUnpaid || IsReserved || !gameObject.activeInHierarchy ||
            !BoatShopCatalog.IsAllowedOffer(Offer))
            return false;
        if (stockBox != null)
        {
            // If the box rejects this id for this section and day, nothing changes and the card
            // stays visible.
            if (!stockBox.ReserveShopCard(Offer.card.idNumber, stockSection, stockDay))
                return false;
            IsReserved = true;
            gameObject.SetActive(false);
            return true;
        }

        // Aiming and then un-aiming records the home parent and local position on first use and
        // hides the pill, so ReturnToShelf can restore that pose.
        SetAimed(true);
        SetAimed(false);
        IsReserved = true;
        gameObject.SetActive(false);
        // Without a slot parent the card is simply reserved; inactive parents are included in the
        // search because the card was just deactivated.
        GetComponentInParent<BoatTableStockSlot>(true)?.RecordReserved(this);
        return true;
    }

    /// <summary>Return a pending selection to the shelf without turning it into a sale.</summary>
    public void ReturnToShelf()
    {
        // Only a reserved, unpaid card is returned; other calls are ignored.
        if (!IsUnpaid || !IsReserved) return;
        if (stockBox != null)
        {
            // The box is told the sale did not happen (false). The flags are cleared before
            // Destroy, so calls made before the deferred play-mode destroy are ignored.
            stockBox.FinishShopCard(Offer.card.idNumber, stockSection, stockDay, false);
            IsReserved = IsUnpaid = false;
            if (Application.isPlaying) Destroy(gameObject);
            else DestroyImmediate(gameObject);
            return;
        }
        IsReserved = false;
        BoatTableStockSlot slot = GetComponentInParent<BoatTableStockSlot>(true);
        // A slot that returns false keeps the card hidden; IsReserved is already cleared at that
        // point.
        if (slot != null && !slot.RecordReturned(this)) return;
        // The parent is restored with worldPositionStays false, because homePosition is a local
        // position in that parent's space. If no pose was ever captured, the card reappears
        // wherever it is.
        if (homeParent != null && transform.parent != homeParent) transform.SetParent(homeParent, false);
        if (homeCaptured) transform.localPosition = homePosition;
        gameObject.SetActive(true);
    }

    public void CompletePurchase()
    {
        if (!IsUnpaid || !IsReserved) return;
        // Box stock reports a completed sale (true), the slot records the sale, and then the card
        // is destroyed.
        if (stockBox != null)
            stockBox.FinishShopCard(Offer.card.idNumber, stockSection, stockDay, true);
        SetAimed(false);
        gameObject.SetActive(false);
        GetComponentInParent<BoatTableStockSlot>(true)?.RecordSold(this);
        IsUnpaid = IsReserved = false;
        if (Application.isPlaying) Destroy(gameObject);
        else DestroyImmediate(gameObject);
    }

    public void SetAimed(bool value)
    {
        // The first aim captures the pose; later calls only update the aim flag.
        if (value && !homeCaptured)
        {
            homeParent = transform.parent;
            homePosition = transform.localPosition;
            homeCaptured = true;
        }
        // Aiming sticks only when the card is unpaid, allowed and the cart reports the shop ready;
        // if any check fails, the card stays un-aimed and the pill is hidden.
        aimed = value && IsUnpaid && BoatShopCatalog.IsAllowedOffer(Offer) &&
                BoatShoppingCart.IsShopReady(this);
        if (!aimed && prompt != null) prompt.SetActive(false);
    }

    public bool TrySelect()
    {
        // Returns the result of the current hand's cart TryAdd; with no PushPullLogic instance or
        // offer, the call fails.
        if (!IsUnpaid || Offer == null || PushPullLogic.Instance == null) return false;
        return BoatShoppingCart.ForHand(PushPullLogic.Instance).TryAdd(this);
    }

    private void LateUpdate()
    {
        // A card held by the player neither lifts nor shows a prompt, and pause, open menus or
        // dialogue block it too.
        bool held = PushPullLogic.Instance != null && PushPullLogic.Instance.IsHolding(gameObject);
        bool blocked = CardenPauseMenu.IsPaused ||
                       (systemManager.Instance != null && systemManager.Instance.IsAnyMenuOpen) ||
                       (DialogueManager.Instance != null && DialogueManager.Instance.IsDialogueActive);
        // Unscaled delta keeps the easing rate independent of Time.timeScale.
        UpdateHover(Time.unscaledDeltaTime, held, blocked);
    }

    private void UpdateHover(float deltaTime, bool held, bool blocked)
    {
        bool active = aimed && !held && !blocked && gameObject.activeInHierarchy && BoatShoppingCart.IsShopReady(this);

        bool collidersEnabled = false;
        // Colliders are gathered once. At least one enabled collider on an active object is
        // required, so a card without a live aim collider never shows the prompt.
        if (aimColliders == null)
            aimColliders = GetComponentsInChildren<Collider>(true);
        foreach (Collider collider in aimColliders)
        {
            if (collider != null && collider.enabled && collider.gameObject.activeInHierarchy)
            {
                collidersEnabled = true;
                break;
            }
        }
        active &= collidersEnabled;

        // Hover movement applies only while the card sits under its home parent and is not held; a
        // card moved elsewhere keeps its position.
        if (homeCaptured && transform.parent == homeParent && !held)
        {
            float targetLift = Offer != null && Offer.mysteryPack ? 0.06f : HoverLift;

            Vector3 worldLift = Vector3.up * targetLift;
            // The lift is vertical in world space and converted into the parent's local space, so
            // a rotated or scaled parent still raises the card straight up.
            Vector3 localLift = homeParent != null ? homeParent.InverseTransformVector(worldLift) : worldLift;
            Vector3 target = homePosition + (active ? localLift : Vector3.zero);
            // Frame-rate-independent smoothing: at 1/60 s the blend is 1 - e^(-14/60), about 0.21,
            // so roughly 21% of the remaining gap closes each frame.
            transform.localPosition = Vector3.Lerp(
                transform.localPosition,
                target,
                1f - Mathf.Exp(-14f * deltaTime));
            // Snaps once within about 0.0003 units (the square root of 1e-7), so the easing
            // settles exactly on the target.
            if ((transform.localPosition - target).sqrMagnitude < 0.0000001f)
                transform.localPosition = target;
        }

        if (!active)
        {
            if (prompt != null) prompt.SetActive(false);
            return;
        }
        // The main camera is cached; without a camera no pill is placed or shown.
        if (view == null) view = Camera.main;
        if (view == null) return;

        if (prompt == null) CreatePrompt();
        Bounds bounds = ArtworkBounds();
        // The pill is centred horizontally over the visible artwork, sits 0.30 world units above
        // its top, and turns to match the camera's rotation.
        prompt.transform.position = new Vector3(
            bounds.center.x,
            bounds.max.y + 0.30f,
            bounds.center.z);
        prompt.transform.rotation = view.transform.rotation;

        // The captain search repeats each frame until a SortingGroup is found on a captain under
        // the parent boat.
        if (captainSorting == null)
        {
            NPCBoatTest boat = GetComponentInParent<NPCBoatTest>();
            BoatCaptainMovement captain = boat != null
                ? boat.GetComponentInChildren<BoatCaptainMovement>(true) : null;
            if (captain != null) captainSorting = captain.GetComponent<SortingGroup>();
        }
        ApplyCaptainSorting(prompt.GetComponent<Canvas>(), view, captainSorting);
        BoatShoppingCart cart = PushPullLogic.Instance != null
            ? PushPullLogic.Instance.GetComponent<BoatShoppingCart>() : null;
        // Without a cart on the player, the price (discounted when BoatMerchantSales reports a
        // discount) is compared directly with the coin balance.
        bool affordable = cart != null ? cart.CanAfford(Offer.coins)
            : BoatMerchantSales.Price(Offer.coins, BoatMerchantSales.DiscountAvailable) <=
              coinFXScript.Balance;
        price.color = affordable ? Color.white : new Color(1f, 0.45f, 0.4f);

        // While unaffordable, the live prompt is disabled, the label reads OVER BUDGET and the
        // controller icon child is hidden. Once affordable again, the text goes back to SELECT
        // before the prompt refreshes.
        LiveControlPrompt promptController = selectLabel.GetComponent<LiveControlPrompt>();
        promptController.enabled = affordable;
        if (affordable)
        {
            if (selectLabel.text == "OVER BUDGET") selectLabel.text = "SELECT";
            promptController.Refresh();
        }
        else
        {
            selectLabel.text = "OVER BUDGET";
            Transform icon = selectLabel.transform.Find("Active Controller Icon");
            if (icon != null) icon.gameObject.SetActive(false);
        }
        prompt.SetActive(true);
    }

    /// <summary>
    /// Merges the world bounds of each renderer that passes IsDisplayArtworkRenderer; if none pass,
    /// the result is a zero-size box at the card's position.
    /// </summary>
    public Bounds ArtworkBounds()
    {
        Bounds bounds = new Bounds(transform.position, Vector3.zero);
        bool initialized = false;
        if (artworkRenderers == null)
            artworkRenderers = GetComponentsInChildren<Renderer>(true);
        foreach (Renderer renderer in artworkRenderers)
        {
            if (!IsDisplayArtworkRenderer(renderer))
                continue;
            if (!initialized)
            {
                bounds = renderer.bounds;
                initialized = true;
            }
            else bounds.Encapsulate(renderer.bounds);
        }
        return bounds;
    }

    /// <summary>
    /// Disables every existing collider, then fits one enabled BoxCollider (reusing any on this
    /// object) to the visible artwork in this object's local space.
    /// </summary>
    public void EnsureAimCollider()
    {
        foreach (Collider existing in GetComponentsInChildren<Collider>(true))
            existing.enabled = false;

        Bounds localBounds = new Bounds(Vector3.zero, Vector3.zero);
        bool initialized = false;
        foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
        {
            if (!IsDisplayArtworkRenderer(renderer)) continue;
            Bounds source = renderer.localBounds;
            // The three low bits of corner pick the sign on x, y and z, covering all 8 box
            // corners; for example, corner 5 (binary 101) gives (+x, -y, +z).
            for (int corner = 0; corner < 8; corner++)
            {
                Vector3 sourcePoint = source.center + Vector3.Scale(
                    source.extents,
                    new Vector3((corner & 1) == 0 ? -1f : 1f,
                                (corner & 2) == 0 ? -1f : 1f,
                                (corner & 4) == 0 ? -1f : 1f));
                // Corners go from renderer-local to world to this object's local space, so child
                // rotation and scale still yield an enclosing box.
                Vector3 point = transform.InverseTransformPoint(
                    renderer.transform.TransformPoint(sourcePoint));
                if (!initialized)
                {
                    localBounds = new Bounds(point, Vector3.zero);
                    initialized = true;
                }
                else localBounds.Encapsulate(point);
            }
        }

        BoxCollider collider = GetComponent<BoxCollider>();
        if (collider == null) collider = gameObject.AddComponent<BoxCollider>();
        collider.enabled = true;
        collider.isTrigger = false;
        collider.center = localBounds.center;
        Vector3 scale = transform.lossyScale;
        // Each axis is at least 0.08 world units. Dividing by the absolute lossy scale turns that
        // into local size, so a scale of 0.5 gives 0.16; the 0.001 floor prevents division by
        // zero.
        collider.size = new Vector3(
            Mathf.Max(localBounds.size.x, 0.08f / Mathf.Max(Mathf.Abs(scale.x), 0.001f)),
            Mathf.Max(localBounds.size.y, 0.08f / Mathf.Max(Mathf.Abs(scale.y), 0.001f)),
            Mathf.Max(localBounds.size.z, 0.08f / Mathf.Max(Mathf.Abs(scale.z), 0.001f)));
        // The layer changes only if a "PickUp" layer exists.
        int pickLayer = LayerMask.NameToLayer("PickUp");
        if (pickLayer >= 0) gameObject.layer = pickLayer;
        // The collider cache is refreshed so UpdateHover sees the new box.
        aimColliders = GetComponentsInChildren<Collider>(true);
    }

    private void CreatePrompt()
    {
        prompt = new GameObject("Boat Item Price Pill",
            typeof(RectTransform), typeof(Canvas));
        // DontSave keeps this runtime-built object out of saved scenes.
        prompt.hideFlags = HideFlags.DontSave;
        Canvas canvas = prompt.GetComponent<Canvas>();
        canvas.renderMode = RenderMode.WorldSpace;
        canvas.worldCamera = view;
        canvas.sortingOrder = 1001;
        prompt.AddComponent<BoatShopLabelRendering>();
        RectTransform rect = prompt.GetComponent<RectTransform>();
        rect.sizeDelta = new Vector2(280f, 60f);
        bool wideShopCard = Offer != null && (Offer.mysteryPack ||
            (Offer.card != null && Offer.card.idNumber == 17));
        rect.localScale = Vector3.one * (wideShopCard ? 0.0081f : 0.006f);

        GameObject pill = new GameObject("Price Pill",
            typeof(RectTransform), typeof(UnityEngine.UI.Image));
        pill.transform.SetParent(prompt.transform, false);
        UnityEngine.UI.Image background = pill.GetComponent<UnityEngine.UI.Image>();
        background.sprite = Resources.Load<Sprite>("UI/HomeEditorControlPill");
        background.type = UnityEngine.UI.Image.Type.Sliced;
        background.color = new Color(0f, 0f, 0f, 0.5f);
        background.raycastTarget = false;
        Stretch(background.rectTransform, Vector2.zero, Vector2.one);

        BoatShoppingCart.AddCoinIcon(background.rectTransform, 32f, 16f);
        price = MakeLabel("Coin Price", pill.transform,
            new Vector2(0f, 0.5f), new Vector2(0f, 0.5f));
        price.text = Offer.coins.ToString();
        // Price width is the preferred text width at 44 height, at least 40; the pill widens to
        // fit, so a 60-wide price gives max(280, 290) = 290.
        float priceWidth = Mathf.Max(40f,
            price.GetPreferredValues(price.text, float.PositiveInfinity, 44f).x);
        rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal,
            Mathf.Max(280f, priceWidth + 230f));
        price.rectTransform.sizeDelta = new Vector2(priceWidth, 44f);
        // Left-anchored, so the price's left edge sits 58 units in from the pill's left edge.
        price.rectTransform.anchoredPosition = new Vector2(58f + priceWidth * 0.5f, 0f);
        price.alignment = TextAlignmentOptions.MidlineLeft;

        selectLabel = MakeLabel("Select Prompt", pill.transform,
            new Vector2(1f, 0.5f), new Vector2(1f, 0.5f));
        selectLabel.rectTransform.sizeDelta = new Vector2(132f, 44f);
        selectLabel.rectTransform.anchoredPosition = new Vector2(-82f, 0f);
        selectLabel.text = "SELECT";
        selectLabel.gameObject.AddComponent<LiveControlPrompt>().Initialize(selectLabel, "SELECT");
        // The name label is placed at the left, and the coin icon and price shift right by the
        // name width plus 10. The name width is clamped to 90–320, so a 150-wide name gives a pill
        // of max(390, 60 + 150 + 250) = 460.
        if (Offer != null)
        {
            TMP_Text name = MakeLabel("Item Name", pill.transform,
                new Vector2(0f, 0.5f), new Vector2(0f, 0.5f));
            name.text = Offer.mysteryPack ? "MYSTERY PACK"
                : (!string.IsNullOrWhiteSpace(Offer.card?.cardName) ? Offer.card.cardName.ToUpperInvariant() : "ITEM");
            float nameWidth = Mathf.Clamp(
                name.GetPreferredValues(name.text, float.PositiveInfinity, 44f).x + 8f,
                90f, 320f);
            name.alignment = TextAlignmentOptions.MidlineLeft;
            name.rectTransform.sizeDelta = new Vector2(nameWidth, 44f);
            name.rectTransform.anchoredPosition = new Vector2(16f + nameWidth * 0.5f, 0f);
            rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal,
                Mathf.Max(390f, priceWidth + nameWidth + 250f));
            Transform coin = pill.transform.Find("Coin Icon");
            if (coin != null) coin.GetComponent<RectTransform>().anchoredPosition += new Vector2(nameWidth + 10f, 0f);
            price.rectTransform.anchoredPosition += new Vector2(nameWidth + 10f, 0f);
        }
        prompt.GetComponent<BoatShopLabelRendering>().Apply();
    }

    /// <summary>
    /// Auto-sizing between 15 and 25 with no wrapping makes long text shrink rather than break onto
    /// a second line.
    /// </summary>
    private static TMP_Text MakeLabel(string name, Transform parent,
        Vector2 min, Vector2 max)
    {
        GameObject go = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
        go.transform.SetParent(parent, false);
        TextMeshProUGUI text = go.GetComponent<TextMeshProUGUI>();
        text.font = Resources.Load<TMP_FontAsset>("Fonts/PatrickHand SDF");
        text.fontSize = text.fontSizeMax = 25f; text.enableAutoSizing = true; text.fontSizeMin = 15f; text.color = Color.white;
        text.alignment = TextAlignmentOptions.Center;
        text.textWrappingMode = TextWrappingModes.NoWrap; text.raycastTarget = false;
        Stretch(text.rectTransform, min, max);
        return text;
    }

    /// <summary>
    /// Zero offsets make the rect match its anchors exactly. With point anchors, the later
    /// sizeDelta alone sets the size.
    /// </summary>
    private static void Stretch(RectTransform rect, Vector2 min, Vector2 max)
    {
        rect.anchorMin = min; rect.anchorMax = max; rect.offsetMin = rect.offsetMax = Vector2.zero;
    }

    /// <summary>
    /// Drops aim and snaps back to home, so a card re-enabled after Reserve does not start lifted.
    /// </summary>
    private void OnDisable()
    {
        aimed = false;
        if (homeCaptured && transform.parent == homeParent)
            transform.localPosition = homePosition;
        if (prompt != null) prompt.SetActive(false);
    }

    /// <summary>
    /// The pill is created as a separate root object rather than a child, so it is destroyed here
    /// explicitly.
    /// </summary>
    private void OnDestroy()
    {
        if (prompt != null)
        {
            if (Application.isPlaying) Destroy(prompt);
            else DestroyImmediate(prompt);
        }
    }

    /// <summary>
    /// Resets the caches so the renderers and colliders of newly spawned artwork are gathered
    /// fresh.
    /// </summary>
    public void Initialize(BoatShopCatalog.Item offer)
    {
        Offer = offer;
        owner = GetComponentInParent<BoatDailyMerchantRoutine>(true);
        artworkRenderers = null;
        aimColliders = null;
        IsUnpaid = true;
        LootPickup.SuppressRewards(gameObject);
        // Editor-only offers become inert display art: behaviours other than this one and
        // LootPickup, canvases and particles are switched off, and every child moves to layer 0.
        if (BoatShopCatalog.RequiresEditor(offer.card))
        {
            foreach (MonoBehaviour behaviour in GetComponentsInChildren<MonoBehaviour>(true))
                if (behaviour != this && !(behaviour is LootPickup))
                    behaviour.enabled = false;
            foreach (Canvas canvas in GetComponentsInChildren<Canvas>(true))
                canvas.enabled = false;
            foreach (ParticleSystem effect in GetComponentsInChildren<ParticleSystem>(true))
                effect.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            foreach (ParticleSystemRenderer effect in GetComponentsInChildren<ParticleSystemRenderer>(true))
                effect.enabled = false;
            foreach (Transform item in GetComponentsInChildren<Transform>(true))
                item.gameObject.layer = 0;
            HidePlantGroundArtwork();
            Transform artwork = transform.Find("grass Image");
            // EditorMushroom art re-enables its FaceCamera after the blanket disable above.
            if (offer.card != null && offer.card.name.StartsWith("EditorMushroom") && artwork != null)
            {
                FaceCamera face = artwork.GetComponent<FaceCamera>();
                if (face != null) face.enabled = true;
            }
        }
        inheritedNutLabel = transform.Find("Parent/Text Bubble");
        if (inheritedNutLabel != null) inheritedNutLabel.gameObject.SetActive(false);
    }

    public bool IsStockLabelRenderer(Renderer renderer)
    {
        // Returns false whenever Initialize found no text bubble.
        return inheritedNutLabel != null && renderer.transform.IsChildOf(inheritedNutLabel);
    }

    /// <summary>
    /// Every object from the renderer up to, but not including, this card must be activeSelf; a
    /// renderer outside this hierarchy is checked all the way to the root.
    /// </summary>
    public bool IsDisplayArtworkRenderer(Renderer renderer)
    {
        if (renderer == null || !renderer.enabled || renderer is ParticleSystemRenderer ||
            IsStockLabelRenderer(renderer))
            return false;
        for (Transform current = renderer.transform;
             current != null && current != transform;
             current = current.parent)
            if (!current.gameObject.activeSelf)
                return false;
        return true;
    }

    private void HidePlantGroundArtwork()
    {
        // The "seedPointDirt" sprites and everything under "Outline" are hidden.
        foreach (SpriteRenderer renderer in GetComponentsInChildren<SpriteRenderer>(true))
            if (renderer.sprite != null && renderer.sprite.name == "seedPointDirt")
                renderer.enabled = false;
        Transform outline = transform.Find("Outline");
        if (outline != null)
            foreach (Renderer renderer in outline.GetComponentsInChildren<Renderer>(true))
                renderer.enabled = false;
    }

    /// <summary>
    /// Compares depths along the camera's forward axis: a prompt closer than the captain gets the
    /// captain's order + 1, otherwise - 1. Without an active captain, the prompt falls back to
    /// layer 0 and order 1001.
    /// </summary>
    public static void ApplyCaptainSorting(Canvas canvas, Camera camera,
        SortingGroup captain)
    {
        if (canvas == null || camera == null) return;
        if (captain == null || !captain.isActiveAndEnabled)
        {
            canvas.sortingLayerID = 0;
            canvas.sortingOrder = 1001;
            return;
        }
        float promptDepth = Vector3.Dot(canvas.transform.position - camera.transform.position,
            camera.transform.forward);
        float captainDepth = Vector3.Dot(captain.transform.position - camera.transform.position,
            camera.transform.forward);
        // The captain's order is raised to at least 1000, so a captain at order 5 becomes 1000 and
        // the prompt gets 1001 or 999.
        captain.sortingOrder = Mathf.Max(captain.sortingOrder, 1000);
        canvas.sortingLayerID = captain.sortingLayerID;
        canvas.sortingOrder = captain.sortingOrder + (promptDepth < captainDepth ? 1 : -1);
    }
}
