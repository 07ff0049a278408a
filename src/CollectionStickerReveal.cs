using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Full-page card that presents a revealed collection sticker (the catch reveal's card frame and
/// sun rays, the specimen's art and its name) over the field guide until it is dismissed.
/// </summary>
public sealed class CollectionStickerReveal : MonoBehaviour
{
    static CollectionStickerReveal current;
    GameObject overlay;
    RectTransform rays;

    public static bool IsShowing => current != null && current.overlay != null && current.overlay.activeSelf;

    public static void DismissCurrent()
    {
        if (!IsShowing) return;
        current.overlay.SetActive(false);
        current = null;
    }

    public void Show(Sprite frame, Sprite sunRays, Action<Transform> drawArt, string title, TMP_FontAsset font)
    {
        DismissCurrent();
        if (overlay != null) Destroy(overlay);
        var canvas = GetComponentInParent<Canvas>();
        overlay = Rect("Sticker reveal", canvas != null ? canvas.transform : transform, new Vector2(1920f, 1080f)).gameObject;
        // The dimmed backdrop is one button, so a click anywhere puts the card away.
        var backdrop = overlay.AddComponent<Image>();
        backdrop.color = new Color(0f, 0f, 0f, 0.6f);
        overlay.AddComponent<Button>().onClick.AddListener(DismissCurrent);
        rays = Rect("Sun rays", overlay.transform, new Vector2(760f, 760f));
        Picture(rays, sunRays);
        Picture(Rect("Card", overlay.transform, new Vector2(420f, 580f)), frame);
        var art = Rect("Specimen", overlay.transform, new Vector2(300f, 300f));
        art.anchoredPosition = new Vector2(0f, 40f);
        drawArt?.Invoke(art);
        var label = Rect("Name", overlay.transform, new Vector2(380f, 60f)).gameObject.AddComponent<TextMeshProUGUI>();
        label.rectTransform.anchoredPosition = new Vector2(0f, -200f);
        if (font != null) label.font = font;
        label.text = title;
        label.fontSize = 36f;
        label.alignment = TextAlignmentOptions.Center;
        label.color = new Color(0.24f, 0.21f, 0.18f);
        label.raycastTarget = false;
        overlay.transform.SetAsLastSibling();
        current = this;
    }

    void Update()
    {
        // The rays turn slowly while the card is up; unscaled, as the guide runs while paused.
        if (IsShowing && current == this) rays.Rotate(0f, 0f, -12f * Time.unscaledDeltaTime);
    }

    void OnDisable()
    {
        if (current == this) DismissCurrent();
    }

    static RectTransform Rect(string name, Transform parent, Vector2 size)
    {
        var rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
        rect.SetParent(parent, false);
        rect.sizeDelta = size;
        return rect;
    }

    static void Picture(RectTransform rect, Sprite sprite)
    {
        var image = rect.gameObject.AddComponent<Image>();
        image.sprite = sprite;
        image.preserveAspect = true;
        image.raycastTarget = false;
    }
}
