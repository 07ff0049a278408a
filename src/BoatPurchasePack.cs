using System.Collections.Generic;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

/// <summary>
/// The focused pack screen. A purchased pack chosen from the hand, or a required reward, is shown
/// sealed in the middle of the screen; Select tears it open and grants its cards (a mystery pack
/// fans its four cards out to be revealed one per Select), and a last Select flies the cards into
/// the hand and closes the screen. While it is focused, other input is held back by its callers.
/// </summary>
[DisallowMultipleComponent]
public sealed class BoatPurchasePack : MonoBehaviour
{
    enum Stage { Sealed, Revealing, Opened }

    static BoatPurchasePack focused;

    RectTransform screen, pack;
    TMP_Text prompt;
    MysteryPackReveal reveal;
    PurchasedCardPacks.Pack revealed;
    readonly List<(RectTransform view, int cardId)> shown = new List<(RectTransform, int)>();
    InputAction openingAction;
    Stage stage;
    bool required, closing;
    int handledFrame = -10;

    public static bool IsFocused => focused != null;
    public static bool IsRequiredRewardFocused => focused != null && focused.required;
    /// <summary>
    /// True just after the screen handled a Select, so the pointer click that came with it does not
    /// act a second time on a button underneath.
    /// </summary>
    public static bool SuppressPointerActivation => focused != null && Time.frameCount - focused.handledFrame <= 1;

    public static BoatPurchasePack ForHand(GameObject owner) =>
        owner.TryGetComponent(out BoatPurchasePack pack) ? pack : owner.AddComponent<BoatPurchasePack>();

    /// <summary>Sealed pack artwork: the white wrapper (tinted by callers) with its printed details; clickable.</summary>
    public static RectTransform MakePack(RectTransform parent, string name, Vector2 size)
    {
        var assets = Resources.Load<BoatPurchasePackAssets>("UI/BoatPurchasePackAssets");
        var rect = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button)).GetComponent<RectTransform>();
        rect.SetParent(parent, false);
        rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(.5f, .5f);
        rect.sizeDelta = size;
        var wrapper = rect.GetComponent<Image>();
        wrapper.sprite = assets?.whitePack; wrapper.material = assets?.holographicWrapper; wrapper.preserveAspect = true;
        PurchasePackVisuals.Layer(rect, "Pack Details", assets?.packDetails, Vector2.one * size.x * .94f);
        PurchasePackVisuals.Layer(rect, "Pack Logo", assets?.packLogo, Vector2.one * size.x * .5f);
        return rect;
    }

    /// <summary>Focuses the pack at this hand index. The Select that chose it must be released before it opens.</summary>
    public void SelectFromHand(InputAction action, int packIndex)
    {
        if (IsFocused || !PurchasedCardPacks.SelectForOpening(packIndex)) return;
        Focus(action, false);
    }

    /// <summary>Focuses a reward pack the player has to open; it cannot be dismissed unopened.</summary>
    public void PresentRequiredReward(int packIndex)
    {
        if (IsFocused || !PurchasedCardPacks.SelectForOpening(packIndex)) return;
        Focus(null, true);
    }

    /// <summary>Routes Select to the focused screen. False when no pack is focused.</summary>
    public static bool HandleSelect(InputAction.CallbackContext context)
    {
        if (!IsFocused) return false;
        // Several handlers receive the same press; only its start acts, and once per frame.
        if (context.phase == InputActionPhase.Started && focused.openingAction == null) focused.Press();
        return true;
    }

    /// <summary>Closes the screen, leaving an unopened pack waiting in the hand. A required reward stays until opened.</summary>
    public static void DismissUnopened()
    {
        if (focused != null && !(focused.required && focused.stage == Stage.Sealed)) focused.Close();
    }

    void Focus(InputAction action, bool requiredReward)
    {
        focused = this; required = requiredReward; stage = Stage.Sealed; closing = false;
        openingAction = action != null && action.IsPressed() ? action : null;
        var root = new GameObject("Purchased Pack Screen", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster), typeof(Image));
        var canvas = root.GetComponent<Canvas>(); canvas.renderMode = RenderMode.ScreenSpaceOverlay; canvas.sortingOrder = 30500;
        var scaler = root.GetComponent<CanvasScaler>(); scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920, 1080); scaler.matchWidthOrHeight = .5f;
        root.GetComponent<Image>().color = new Color(0f, 0f, 0f, .6f);
        screen = (RectTransform)root.transform;
        pack = MakePack(screen, "Focused Pack", new Vector2(420f, 640f));
        pack.GetComponent<Image>().color = PurchasedCardPacks.WrapperColor(0);
        pack.GetComponent<Button>().onClick.AddListener(Press);
        pack.localScale = Vector3.one * .6f;
        pack.DOScale(1f, .3f).SetEase(Ease.OutBack).SetUpdate(true);
        prompt = new GameObject("Pack Prompt", typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
        prompt.transform.SetParent(screen, false);
        prompt.rectTransform.anchorMin = prompt.rectTransform.anchorMax = new Vector2(.5f, 0f);
        prompt.rectTransform.sizeDelta = new Vector2(900f, 60f); prompt.rectTransform.anchoredPosition = new Vector2(0f, 80f);
        prompt.font = Resources.Load<TMP_FontAsset>("Fonts/PatrickHand SDF");
        prompt.fontSize = 36f; prompt.color = Color.white; prompt.alignment = TextAlignmentOptions.Center; prompt.raycastTarget = false;
        Refresh();
    }

    void Update()
    {
        // The press that chose the pack is ignored until it is released.
        if (focused == this && openingAction != null && !openingAction.IsPressed()) openingAction = null;
    }

    void Press()
    {
        if (focused != this || closing || handledFrame == Time.frameCount) return;
        handledFrame = Time.frameCount;
        if (stage == Stage.Opened) { Close(); return; }
        if (stage == Stage.Revealing) { reveal.RevealNext(); return; }
        var next = PurchasedCardPacks.NextPack;
        if (next == null) { Close(); return; }
        if (next.mystery)
        {
            if (!PurchasedCardPacks.BeginMysteryReveal(out var saved)) { prompt.text = "This pack can't be opened right now."; return; }
            Tear();
            stage = Stage.Revealing; revealed = saved;
            reveal = new GameObject("Mystery Pack Reveal", typeof(RectTransform), typeof(MysteryPackReveal)).GetComponent<MysteryPackReveal>();
            reveal.Initialize(screen, saved, () => { stage = Stage.Opened; Refresh(); }, _ => Refresh());
        }
        else
        {
            if (!PurchasedCardPacks.TryOpen(PurchasedCardPacks.Resolve, out var contents))
            { prompt.text = "Make room in your hand to open this pack."; return; }
            Tear();
            stage = Stage.Opened;
            for (int i = 0; i < contents.Count; i++)
            {
                var card = PurchasedCardPacks.Resolve(contents[i].cardId);
                var view = PurchasePackVisuals.Card(screen, card, contents[i].quantity, card.cardPrefab != null ? card.cardPrefab.transform as RectTransform : null);
                // Cards spread in a row 260 apart around the centre, rising out of the torn pack.
                var target = new Vector2((i - (contents.Count - 1) * .5f) * 260f, 40f);
                view.anchoredPosition = new Vector2(0f, -60f); view.localScale = Vector3.one * .4f;
                view.DOAnchorPos(target, .4f).SetDelay(i * .08f).SetEase(Ease.OutCubic).SetUpdate(true);
                view.DOScale(1f, .4f).SetDelay(i * .08f).SetEase(Ease.OutBack).SetUpdate(true);
                if (contents[i].quantity > 1) PackLabel(view, "x" + contents[i].quantity);
                shown.Add((view, card.idNumber));
            }
        }
        CardenQueuedSfx.Play("CardRipPop");
        Refresh();
    }

    /// <summary>Rips the wrapper's top off and fades the rest away.</summary>
    void Tear()
    {
        pack.GetComponent<Button>().enabled = false;
        var (upper, body) = PurchasePackVisuals.SplitTop(pack);
        upper.DOAnchorPos(upper.anchoredPosition + new Vector2(180f, 260f), .4f).SetEase(Ease.OutQuad).SetUpdate(true);
        upper.DOLocalRotate(new Vector3(0f, 0f, -25f), .4f).SetUpdate(true);
        body.GetComponent<CanvasGroup>().DOFade(0f, .5f).SetUpdate(true);
        pack.gameObject.AddComponent<CanvasGroup>().DOFade(0f, .6f).SetUpdate(true);
    }

    void Refresh()
    {
        if (prompt == null) return;
        prompt.text = stage == Stage.Sealed ? "Select to open the pack"
            : stage == Stage.Revealing ? "Select to reveal the next card"
            : "Select to put the cards in your hand";
    }

    /// <summary>Flies the shown cards to their places in the hand, then closes the screen and rebuilds the hand.</summary>
    void Close()
    {
        if (closing) return;
        closing = true;
        var hand = TestingHand.Instance;
        // Fully revealed mystery cards leave the fan from where they lie.
        if (stage == Stage.Opened && reveal != null)
        {
            for (int i = 0; i < revealed.contents.Count; i++)
            {
                var view = PurchasePackVisuals.CardFace(screen, PurchasedCardPacks.Resolve(revealed.contents[i].cardId));
                view.anchoredPosition = reveal.FlightOrigin(screen, i); view.localScale = Vector3.one * reveal.DisplayScale;
                shown.Add((view, revealed.contents[i].cardId));
            }
            reveal.gameObject.SetActive(false);
        }
        float duration = shown.Count > 0 ? .5f : 0f;
        foreach (var (view, cardId) in shown)
        {
            RectTransform handCard = null;
            if (hand != null) foreach (var c in hand.cards) if (c != null && c.name == "Card_" + cardId) { handCard = c; break; }
            Vector2 from = view.anchoredPosition, to = PurchasePackVisuals.HandPoint(screen, handCard, hand != null ? hand.handParent : null);
            float scale = PurchasePackVisuals.HandScale(screen, handCard);
            view.DOKill();
            DOVirtual.Float(0f, 1f, duration, t => { if (view != null) view.anchoredPosition = PurchasePackVisuals.FlightPoint(from, to, t); }).SetUpdate(true);
            view.DOScale(scale, duration).SetUpdate(true);
        }
        if (duration > 0f) DOVirtual.Float(0f, 1f, duration, _ => { }).SetUpdate(true).OnComplete(Finish);
        else Finish();
    }

    void Finish()
    {
        shown.Clear();
        if (screen != null) Destroy(screen.gameObject);
        screen = null; reveal = null; revealed = null; prompt = null;
        if (focused == this) focused = null;
        closing = false;
        // An open hand is rebuilt so it shows the new cards and one pack card fewer.
        if (TestingHand.Instance != null && TestingHand.Instance.CurrentState == TestingHand.HandState.InventoryOpen && CardManager.Instance != null)
            CardManager.Instance.LoadNewCardGroup();
    }

    static void PackLabel(RectTransform parent, string text)
    {
        var label = new GameObject("Card Quantity", typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
        label.transform.SetParent(parent, false);
        label.rectTransform.sizeDelta = new Vector2(120f, 50f); label.rectTransform.anchoredPosition = new Vector2(0f, -190f);
        label.font = Resources.Load<TMP_FontAsset>("Fonts/PatrickHand SDF");
        label.text = text; label.fontSize = 34f; label.fontStyle = FontStyles.Bold; label.color = Color.white;
        label.alignment = TextAlignmentOptions.Center; label.raycastTarget = false;
    }

    void OnDestroy() { if (focused == this) focused = null; }
}
