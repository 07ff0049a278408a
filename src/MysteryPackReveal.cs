/*
 * Shows a purchased mystery pack as four card backs that fan out and are flipped face up one click
 * at a time. Initialize builds the cards from the saved pack, scales the panel to fit its parent
 * and starts the fan tween. next counts revealed cards and starts from the saved count, so a
 * resumed pack shows earlier cards already face up. Each click goes through RevealNext, which asks
 * PurchasedCardPacks to grant the next card, then plays a scale flip whose completion advances
 * next. Refresh rebuilds each card's visible side, badge and button state from next and
 * IsAnimating and reports next to the progress callback; finished fires once all four are shown.
 */
using System.Collections.Generic;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed class MysteryPackReveal : MonoBehaviour
{
    /// <summary>
    /// These parallel lists, together with newBadges, are indexed 0 to 3 by card; Refresh and
    /// RevealNext rely on Initialize having filled all of them.
    /// </summary>
    private readonly List<RectTransform> cards = new();
    private readonly List<GameObject> backs = new(), fronts = new();
    private readonly List<Button> buttons = new();
    private PurchasedCardPacks.Pack pack;
    private System.Action finished;
    private System.Action<int> progress;
    private Sequence flip, fan;
    /// <summary>
    /// This is the number of cards already revealed, from 0 to 4; card i shows its face when i &lt;
    /// next.
    /// </summary>
    private int next;

    public bool IsAnimating { get; private set; }
    public float DisplayScale { get; private set; } = 1f;
    /// <summary>
    /// Gives the card's position in the local space of another canvas. The card's own canvas camera
    /// is used unless that canvas renders as an overlay, and the target conversion passes a null
    /// camera, so the result fits an overlay target canvas.
    /// </summary>
    public Vector2 FlightOrigin(RectTransform canvas, int index)
    {
        var card = cards[index];
        var root = card.GetComponentInParent<Canvas>();
        var screen = RectTransformUtility.WorldToScreenPoint(
            root != null && root.renderMode != RenderMode.ScreenSpaceOverlay ? root.worldCamera : null,
            card.position);
        RectTransformUtility.ScreenPointToLocalPointInRectangle(
            canvas, screen, null, out var local);
        return local;
    }

    public void Initialize(RectTransform parent, PurchasedCardPacks.Pack saved, System.Action done, System.Action<int> changed)
    {
        transform.SetParent(parent, false);
        pack = saved; next = saved.revealedCount; finished = done; progress = changed;
        var rect = GetComponent<RectTransform>();
        rect.anchorMin = rect.anchorMax = rect.pivot = Vector2.one * 0.5f;
        rect.sizeDelta = new Vector2(1180, 580);
        // Forces a layout pass so parent.rect reports its current size before it is used for
        // scaling.
        Canvas.ForceUpdateCanvases();
        var area = parent.rect.size;
        // Fits the 1180 by 580 panel into 90% of the parent width and 85% of its height, capped at
        // 1.5. For a 1920 by 1080 parent that is min(1.5, 1.464, 1.583) = 1.464. A zero dimension
        // falls back to the cap.
        DisplayScale = Mathf.Min(
            1.5f,
            area.x > 0 ? area.x * .90f / rect.sizeDelta.x : 1.5f,
            area.y > 0 ? area.y * .85f / rect.sizeDelta.y : 1.5f);
        rect.localScale = Vector3.one * DisplayScale;

        // Exactly four cards are built, so saved.contents needs at least four entries.
        for (var i = 0; i < 4; ++i)
        {
            var cardObject = new GameObject("Mystery Card " + (i + 1), typeof(RectTransform), typeof(Image), typeof(Button));
            var card = cardObject.GetComponent<RectTransform>();
            card.SetParent(rect, false);
            card.sizeDelta = new Vector2(220, 320);
            card.anchoredPosition = new Vector2(0, -30);
            cardObject.GetComponent<Image>().color = Color.clear;
            var back = PurchasePackVisuals.CardBack(card);
            var presented = PurchasedCardPacks.Resolve(saved.contents[i].cardId);
            var face = PurchasePackVisuals.CardFace(card, presented);
            face.name = "Revealed Card";
            newBadges.Add(CreateNewBadge(face));
            var nameLabel = new GameObject("Card Name", typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
            nameLabel.transform.SetParent(face, false);
            nameLabel.rectTransform.sizeDelta = new Vector2(250, 50);
            nameLabel.rectTransform.anchoredPosition = new Vector2(0, -195);
            nameLabel.font = Resources.Load<TMP_FontAsset>("Fonts/PatrickHand SDF");
            nameLabel.text = presented.cardName;
            nameLabel.fontSize = 28;
            nameLabel.enableAutoSizing = true;
            nameLabel.fontSizeMin = 16;
            nameLabel.fontSizeMax = 28;
            nameLabel.fontStyle = FontStyles.Bold;
            nameLabel.color = Color.white;
            nameLabel.alignment = TextAlignmentOptions.Center;
            nameLabel.raycastTarget = false;
            var button = cardObject.GetComponent<Button>();
            button.transition = Selectable.Transition.None;
            // Pointer clicks are ignored while BoatPurchasePack.SuppressPointerActivation is set;
            // RevealNext can still be called directly.
            button.onClick.AddListener(() =>
            {
                if (!BoatPurchasePack.SuppressPointerActivation) RevealNext();
            });
            cards.Add(card); backs.Add(back.gameObject); fronts.Add(face.gameObject); buttons.Add(button);
        }
        // Cards stay non-interactive until the fan finishes, because Refresh disables buttons
        // while IsAnimating is true.
        IsAnimating = true;
        Refresh();
        // SetUpdate(true) runs the tween on unscaled time.
        fan = DOTween.Sequence().SetUpdate(true);
        for (var i = 0; i < cards.Count; ++i)
        {
            // t runs -1.5, -0.5, 0.5, 1.5, giving x positions -390, -130, 130, 390, heights 13,
            // 41, 41, 13 and tilts of 13.5, 4.5, -4.5 and -13.5 degrees; each card starts .07
            // seconds after the previous one.
            var t = i - 1.5f;
            fan.Insert(i * .07f, cards[i].DOAnchorPos(new Vector2(t * 260, 55 - Mathf.Abs(t) * 28), .4f).SetEase(Ease.OutCubic));
            fan.Insert(i * .07f, cards[i].DOLocalRotate(new Vector3(0, 0, -t * 9), .4f).SetEase(Ease.OutCubic));
        }
        fan.OnComplete(() => { IsAnimating = false; Refresh(); });
    }

    private void Refresh()
    {
        for (var i = 0; i < 4; ++i)
        {
            cards[i].gameObject.SetActive(true);
            backs[i].SetActive(i >= next); fronts[i].SetActive(i < next);
            newBadges[i].SetActive(pack.contents[i].newlyUnlocked);
            // Buttons unlock only while cards remain and no tween is running.
            buttons[i].interactable = next < 4 && !IsAnimating;
        }
        progress?.Invoke(next);
    }

    public void RevealNext()
    {
        // Nothing happens while a tween runs, after the fourth card, or when PurchasedCardPacks
        // declines to grant a card.
        if (IsAnimating || next >= 4 || !PurchasedCardPacks.RevealNextMystery(out var granted)) return;
        // The index is copied so the callbacks below keep pointing at this card; next itself only
        // advances in CompleteCard.
        var index = next;
        pack.contents[index].newlyUnlocked = granted.newlyUnlocked;
        IsAnimating = true;
        foreach (var button in buttons) button.interactable = false;
        CardenQueuedSfx.Play("CardRipPop", null, 1f);
        flip = DOTween.Sequence().SetUpdate(true);
        // The flip shrinks the card to zero width in .16 seconds, swaps the back for the face at
        // the midpoint, grows it back in .16 seconds and pauses .25 seconds, about .57 seconds in
        // all before CompleteCard runs.
        flip.Append(cards[index].DOScaleX(0, .16f).SetEase(Ease.InQuad));
        flip.AppendCallback(() =>
        {
            backs[index].SetActive(false); fronts[index].SetActive(true);
            newBadges[index].SetActive(pack.contents[index].newlyUnlocked);
            PlayRevealStars(index);
            // Coin feedback plays only for a newly unlocked card whose discovery reward is above
            // zero.
            if (pack.contents[index].newlyUnlocked && CardenCardDiscoveryRewards.Value(PurchasedCardPacks.Resolve(granted.cardId)) > 0)
                coinFXScript.PlayCollectionFeedback(false);
        });
        flip.Append(cards[index].DOScaleX(1, .16f).SetEase(Ease.OutQuad));
        flip.AppendInterval(.25f);
        flip.OnComplete(CompleteCard);
    }

    /// <summary>
    /// After the last card IsAnimating stays true, so the buttons stay off, and finished is raised
    /// once when next reaches 4.
    /// </summary>
    private void CompleteCard() { next++; IsAnimating = next == 4; Refresh(); if (next == 4) finished?.Invoke(); }
    private readonly List<GameObject> newBadges = new();

    private static GameObject CreateNewBadge(RectTransform front)
    {
        var badge = new GameObject("New Card Pill", typeof(RectTransform), typeof(Image));
        var rect = (RectTransform)badge.transform;
        rect.SetParent(front, false);
        rect.sizeDelta = new Vector2(170f, 48f);
        rect.anchoredPosition = new Vector2(0f, 208f);
        var image = badge.GetComponent<Image>();
        image.sprite = Resources.Load<Sprite>("UI/HomeEditorControlPill");
        image.type = Image.Type.Sliced;
        image.color = new Color(.06f, .06f, .07f, .85f);
        image.raycastTarget = false;

        // ★ icon on the left half
        var star = new GameObject("Star Icon", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
        star.transform.SetParent(rect, false);
        star.rectTransform.sizeDelta = new Vector2(32f, 32f);
        star.rectTransform.anchoredPosition = new Vector2(-53f, 0f);
        star.sprite = Resources.Load<BoatPurchasePackAssets>("UI/BoatPurchasePackAssets")?.newCardStar;
        star.preserveAspect = true;
        star.raycastTarget = false;

        // NEW! on the right half
        var label = new GameObject("New Label", typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
        label.transform.SetParent(rect, false);
        label.rectTransform.sizeDelta = new Vector2(102f, 42f);
        label.rectTransform.anchoredPosition = new Vector2(20f, 0f);
        label.font = Resources.Load<TMP_FontAsset>("Fonts/PatrickHand SDF");
        label.text = "NEW!"; label.fontSize = 30; label.fontStyle = FontStyles.Bold;
        label.color = Color.white;
        label.alignment = TextAlignmentOptions.Center; label.raycastTarget = false;
        // Badges start hidden; Refresh and the flip callback switch them on from each card's
        // newlyUnlocked flag.
        badge.SetActive(false);
        return badge;
    }

    private PhotoShakeSparklesGraphic revealStars;

    private void PlayRevealStars(int index)
    {
        // One sparkle graphic is created on first use and reused for every reveal.
        if (revealStars == null)
        {
            var star = new GameObject(
                "Card Reveal Star Poof",
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(PhotoShakeSparklesGraphic));
            star.transform.SetParent(transform, false);
            revealStars = star.GetComponent<PhotoShakeSparklesGraphic>();
            revealStars.raycastTarget = false;
            revealStars.maskable = false;
        }

        var rect = revealStars.rectTransform;
        rect.anchorMin = rect.anchorMax = rect.pivot = Vector2.one * .5f;
        rect.sizeDelta = Vector2.one * 400f;
        // The card's world position is converted into this panel's local space so the burst
        // centres on the flipped card; SetAsLastSibling then draws it above all the cards.
        rect.localPosition = transform.InverseTransformPoint(cards[index].position);
        rect.SetAsLastSibling();
        revealStars.BurstReveal();
    }

    /// <summary>
    /// Killing both sequences keeps their callbacks from running after the panel and its cards are
    /// destroyed.
    /// </summary>
    private void OnDestroy() { flip?.Kill(); fan?.Kill(); }
}
