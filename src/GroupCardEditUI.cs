using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Group editing in the card hand: the note that asks whether to take a card out of the open
/// group, the round badges that mark cards while grouping or editing, and the small pile behind a
/// card whose group already holds other cards. Added lazily by CardHandsLogic.
/// </summary>
public class GroupCardEditUI : MonoBehaviour
{
    const string BadgeName = "Group badge", StackName = "Group stack ";
    static Sprite circle;

    /// <summary>A soft-edged white disc, built once, tinted by each badge that uses it.</summary>
    public static Sprite CircleSprite
    {
        get
        {
            if (circle != null) return circle;
            const int size = 64;
            var texture = new Texture2D(size, size) { name = "Group badge circle" };
            var pixels = new Color[size * size];
            float radius = size * .5f;
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float distance = Vector2.Distance(new Vector2(x + .5f, y + .5f), Vector2.one * radius);
                    // One pixel of fade at the rim keeps the edge smooth when scaled.
                    pixels[y * size + x] = new Color(1f, 1f, 1f, Mathf.Clamp01(radius - distance));
                }
            texture.SetPixels(pixels);
            texture.Apply();
            return circle = Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(.5f, .5f), 100f);
        }
    }

    GameObject note;
    TMP_Text question, removeChoice, keepChoice;
    CardID pendingCard;
    Action onRemoved;
    bool removeChosen;

    /// <summary>While the note is up, hand navigation and select go to it.</summary>
    public bool BlocksInput => note != null && note.activeSelf;

    /// <summary>Asks whether to remove the card from the open group. Keep is chosen first.</summary>
    public void Ask(CardID card, Action removed)
    {
        if (card == null || !CardHandGroups.Shared.HasExpandedGroup) return;
        if (note == null) Build();
        pendingCard = card;
        onRemoved = removed;
        removeChosen = false;
        question.text = "Take " + card.cardName + " out of " + CardHandGroups.Shared.ExpandedName + "?";
        note.SetActive(true);
        RefreshChoices();
    }

    public void MoveChoice()
    {
        if (!BlocksInput) return;
        removeChosen = !removeChosen;
        CardenUiSfx.Navigate(removeChosen);
        RefreshChoices();
    }

    /// <summary>Applies the highlighted choice and closes the note.</summary>
    public void ConfirmSelection()
    {
        if (!BlocksInput) return;
        note.SetActive(false);
        CardID card = pendingCard;
        Action removed = onRemoved;
        pendingCard = null;
        onRemoved = null;
        if (removeChosen && CardHandGroups.Shared.RemoveFromExpanded(card)) removed?.Invoke();
        else CardenUiSfx.Cancel();
    }

    void RefreshChoices()
    {
        removeChoice.color = removeChosen ? new Color(.75f, .2f, .15f) : new Color(.24f, .18f, .12f, .45f);
        keepChoice.color = removeChosen ? new Color(.24f, .18f, .12f, .45f) : new Color(.24f, .18f, .12f);
        removeChoice.fontStyle = removeChosen ? FontStyles.Underline : FontStyles.Normal;
        keepChoice.fontStyle = removeChosen ? FontStyles.Normal : FontStyles.Underline;
    }

    void Build()
    {
        note = new GameObject("Group card edit", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler));
        note.transform.SetParent(transform, false);
        var canvas = note.GetComponent<Canvas>(); canvas.renderMode = RenderMode.ScreenSpaceOverlay; canvas.sortingOrder = 30001;
        var scaler = note.GetComponent<CanvasScaler>(); scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920, 1080); scaler.matchWidthOrHeight = .5f;
        var paper = new GameObject("Note", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
        paper.transform.SetParent(note.transform, false);
        paper.rectTransform.sizeDelta = new Vector2(620, 300);
        paper.color = new Color(.98f, .96f, .92f, 1f);
        question = Label(paper.transform, "Question", new Vector2(0, 55), new Vector2(560, 130), 38);
        removeChoice = Label(paper.transform, "Remove", new Vector2(-130, -90), new Vector2(240, 70), 36);
        removeChoice.text = "REMOVE";
        keepChoice = Label(paper.transform, "Keep", new Vector2(130, -90), new Vector2(240, 70), 36);
        keepChoice.text = "KEEP";
        note.SetActive(false);
    }

    static TMP_Text Label(Transform parent, string name, Vector2 position, Vector2 size, float fontSize)
    {
        var label = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
        label.transform.SetParent(parent, false);
        label.rectTransform.anchoredPosition = position; label.rectTransform.sizeDelta = size;
        label.fontSize = fontSize; label.alignment = TextAlignmentOptions.Center;
        label.color = new Color(.24f, .18f, .12f); label.raycastTarget = false;
        var existing = FindAnyObjectByType<TMP_Text>(); if (existing != null && existing != label) label.font = existing.font;
        return label;
    }

    /// <summary>
    /// The badge on a hand card's top corner: empty ring while grouping, a tick once marked, and a
    /// minus on members of a group being edited. A hidden badge is never created.
    /// </summary>
    public static void ShowBadge(RectTransform card, bool visible, bool grouping, bool marked)
    {
        if (card == null) return;
        Transform found = card.Find(BadgeName);
        if (found == null && !visible) return;
        Image badge = found != null ? found.GetComponent<Image>() : CreateBadge(card);
        if (badge.gameObject.activeSelf != visible) badge.gameObject.SetActive(visible);
        if (!visible) return;
        badge.transform.SetAsLastSibling();
        badge.color = grouping ? marked ? new Color(.3f, .62f, .28f) : new Color(1f, 1f, 1f, .75f) : new Color(.8f, .22f, .16f);
        TMP_Text mark = badge.GetComponentInChildren<TMP_Text>(true);
        mark.text = grouping ? marked ? "\u2713" : "" : "\u2212";
    }

    static Image CreateBadge(RectTransform card)
    {
        var badge = new GameObject(BadgeName, typeof(RectTransform), typeof(Image)).GetComponent<Image>();
        badge.transform.SetParent(card, false);
        RectTransform rect = badge.rectTransform;
        rect.anchorMin = rect.anchorMax = Vector2.one;
        rect.pivot = new Vector2(.7f, .7f);
        rect.sizeDelta = Vector2.one * 64f;
        badge.sprite = CircleSprite; badge.raycastTarget = false;
        TMP_Text mark = Label(badge.transform, "Mark", Vector2.zero, Vector2.one * 64f, 44);
        mark.color = Color.white;
        return badge;
    }

    /// <summary>
    /// Shows count (at most 3) card backs fanned behind the card, one per further member of its
    /// saved group; 0 hides them.
    /// </summary>
    public static void ShowExistingGroupStack(RectTransform card, int count)
    {
        if (card == null) return;
        count = Mathf.Clamp(count, 0, 3);
        for (int i = 0; i < 3; i++)
        {
            Transform found = card.Find(StackName + i);
            if (found == null && i >= count) continue;
            RectTransform back = found != null ? (RectTransform)found : CreateStackCard(card, i);
            if (back.gameObject.activeSelf != i < count) back.gameObject.SetActive(i < count);
        }
    }

    static RectTransform CreateStackCard(RectTransform card, int depth)
    {
        var back = new GameObject(StackName + depth, typeof(RectTransform), typeof(Image)).GetComponent<Image>();
        RectTransform rect = back.rectTransform;
        rect.SetParent(card, false);
        rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one;
        rect.offsetMin = rect.offsetMax = Vector2.zero;
        // Each deeper card sits a little further right and up, turned a little more.
        rect.anchoredPosition = new Vector2(10f, 8f) * (depth + 1);
        rect.localRotation = Quaternion.Euler(0f, 0f, -3f * (depth + 1));
        rect.SetAsFirstSibling();
        back.color = new Color(.93f, .89f, .8f, 1f - .2f * depth);
        back.raycastTarget = false;
        return rect;
    }
}
