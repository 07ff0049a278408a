/*
 * Plays a removal effect for a gallery photo by copying its visible images and caption onto a
 * top-most screen-space overlay canvas, hiding the originals, and animating the copies. The
 * constructor rebuilds each copy's on-screen rectangle, and it builds a peeling tape mesh when a
 * usable sibling "Tape" image exists. Play runs a short hold, the tape peel and then the fall,
 * each through Animate, which uses unscaled time and stops advancing while the pause menu is open.
 * Dispose is what re-enables every hidden original and destroys the overlay.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed class GalleryPhotoRemovalAnimation : IDisposable
{
    readonly GameObject overlay;
    readonly RectTransform fallingPhoto;
    /// <summary>
    /// Entries are added only for images that were enabled, so each recorded flag is true.
    /// </summary>
    readonly List<(Image image, bool enabled)> originals = new List<(Image, bool)>();
    readonly List<(TMP_Text text, bool enabled)> originalTexts = new List<(TMP_Text, bool)>();
    readonly GalleryTapePeelGraphic tape;
    readonly Vector2 tapeStart;
    /// <summary>
    /// Screen-pixel height of the photo, used to make the fall clear the bottom of the screen.
    /// </summary>
    readonly float photoHeight;
    readonly float tapeAlpha;

    public GalleryPhotoRemovalAnimation(Image photo)
    {
        overlay = new GameObject("Gallery Photo Removal", typeof(RectTransform), typeof(Canvas));
        var canvas = overlay.GetComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 31000;
        fallingPhoto = new GameObject("Falling Polaroid", typeof(RectTransform)).GetComponent<RectTransform>();
        fallingPhoto.SetParent(overlay.transform, false);
        // With zero-size anchors at the bottom-left, the children's anchoredPosition values are
        // screen pixel coordinates.
        fallingPhoto.anchorMin = fallingPhoto.anchorMax = Vector2.zero;
        fallingPhoto.sizeDelta = Vector2.zero;
        var parent = photo.transform.parent;
        // The search includes the parent itself, and disabled images are skipped, so they are
        // neither copied nor hidden.
        foreach (var image in parent.GetComponentsInChildren<Image>())
        {
            if (!image.enabled) continue;
            var copy = new GameObject(image.name, typeof(RectTransform), typeof(Image)).GetComponent<Image>();
            copy.transform.SetParent(fallingPhoto, false);
            CopyScreenRect(image.rectTransform, copy.rectTransform);
            copy.sprite = image.sprite;
            copy.color = image.color;
            copy.preserveAspect = image.preserveAspect;
            copy.type = image.type;
            copy.raycastTarget = false;
            originals.Add((image, image.enabled));
            image.enabled = false;
        }
        foreach (var text in parent.GetComponentsInChildren<TMP_Text>())
        {
            // Only the caption is copied and hidden; any other enabled text stays in place.
            if (!text.enabled || text.name != "Photo Caption") continue;
            var copy = new GameObject(text.name, typeof(RectTransform), typeof(TextMeshProUGUI))
                .GetComponent<TextMeshProUGUI>();
            copy.transform.SetParent(fallingPhoto, false);
            CopyScreenRect(text.rectTransform, copy.rectTransform);
            copy.font = text.font;
            copy.text = text.text;
            copy.color = text.color;
            copy.richText = false;
            copy.alignment = text.alignment;
            copy.raycastTarget = false;
            // Auto sizing between 8 and 28 lets the caption fit the copied rectangle, whose pixel
            // size can differ from the source's layout size.
            copy.enableAutoSizing = true;
            copy.fontSizeMin = 8f;
            copy.fontSizeMax = 28f;
            copy.textWrappingMode = TextWrappingModes.NoWrap;
            originalTexts.Add((text, text.enabled));
            text.enabled = false;
        }
        var corners = new Vector3[4];
        photo.rectTransform.GetWorldCorners(corners);
        var camera = RenderCamera(photo.rectTransform);
        photoHeight = Vector2.Distance(
            RectTransformUtility.WorldToScreenPoint(camera, corners[0]),
            RectTransformUtility.WorldToScreenPoint(camera, corners[1]));
        // The tape is looked up on the photo's grandparent, so the photo needs two ancestors;
        // without a usable tape, tape stays null and the peel step does nothing.
        var tapeSource = photo.transform.parent.parent.Find("Tape");
        var tapeImage = tapeSource != null ? tapeSource.GetComponent<Image>() : null;
        if (tapeImage != null && tapeImage.enabled && tapeImage.sprite != null)
        {
            tape = new GameObject("Peeling Tape", typeof(RectTransform), typeof(CanvasRenderer),
                    typeof(GalleryTapePeelGraphic))
                .GetComponent<GalleryTapePeelGraphic>();
            tape.transform.SetParent(overlay.transform, false);
            CopyScreenRect(tapeImage.rectTransform, tape.rectTransform);
            tape.SetSprite(tapeImage.sprite);
            tape.color = tapeImage.color;
            // The original alpha is kept so the fade scales it rather than replacing it.
            tapeAlpha = tapeImage.color.a;
            tape.raycastTarget = false;
            tapeStart = tape.rectTransform.anchoredPosition;
            originals.Add((tapeImage, tapeImage.enabled));
            tapeImage.enabled = false;
        }
    }

    public IEnumerator Play()
    {
        yield return Animate(0.18f, _ => { });
        CardenSfx.PlayPhotoDelete();
        yield return Animate(0.62f, t =>
        {
            if (tape == null) return;
            tape.Peel = Mathf.SmoothStep(0f, 1f, t);
            // The tape rises quadratically, for example 10 px at t = 0.5 and 40 px at t = 1.
            tape.rectTransform.anchoredPosition = tapeStart + Vector2.up * (40f * t * t);
            var color = tape.color;
            // Alpha holds until t = 0.75 and then fades linearly; at t = 0.875 it is half of
            // tapeAlpha.
            color.a = tapeAlpha * (t < 0.75f ? 1f : 1f - Mathf.InverseLerp(0.75f, 1f, t));
            tape.color = color;
        });
        if (tape != null) tape.gameObject.SetActive(false);
        // Moving the container to the first copied image's center and shifting the children back
        // by the same amount leaves the picture in place while making the rotation below turn
        // around that center.
        var page = fallingPhoto.GetComponentInChildren<Image>();
        var center = page != null ? page.rectTransform.anchoredPosition : Vector2.zero;
        fallingPhoto.anchoredPosition = center;
        foreach (RectTransform child in fallingPhoto)
            child.anchoredPosition -= center;
        // For example, a 1080 px screen and a 300 px photo give a 1500 px drop.
        float distance = Screen.height + photoHeight + 120f;
        yield return Animate(0.85f, t =>
        {
            // The photo drifts 50 px right, rises by up to 12 px early on and falls quadratically,
            // ending at center + (50, -distance).
            fallingPhoto.anchoredPosition = center + new Vector2(50f * t, 12f * Mathf.Sin(t * Mathf.PI) - distance * t * t);
            fallingPhoto.localRotation = Quaternion.Euler(0f, 0f, -24f * t * t);
        });
    }

    /// <summary>
    /// Frame is called with 0 at once, then once per unpaused frame; once elapsed reaches duration,
    /// Clamp01 makes the last call exactly 1.
    /// </summary>
    static IEnumerator Animate(float duration, Action<float> frame)
    {
        float elapsed = 0f;
        frame(0f);
        while (elapsed < duration)
        {
            yield return null;
            if (CardenPauseMenu.IsPaused) continue;
            elapsed += Time.unscaledDeltaTime;
            frame(Mathf.Clamp01(elapsed / duration));
        }
    }

    /// <summary>
    /// Overlay canvases need a null camera for WorldToScreenPoint; otherwise the canvas camera is
    /// used, or the main camera when there is no canvas or camera.
    /// </summary>
    static Camera RenderCamera(RectTransform source)
    {
        var canvas = source.GetComponentInParent<Canvas>();
        if (canvas != null && canvas.renderMode == RenderMode.ScreenSpaceOverlay) return null;
        return canvas != null && canvas.worldCamera != null ? canvas.worldCamera : Camera.main;
    }

    /// <summary>
    /// Rebuilds the source's screen rectangle, allowing rotation: a bottom-left of (100,200),
    /// bottom-right of (300,200) and top-left of (100,350) give center (200,275), size 200×150,
    /// rotation 0 and y scale 1. A negative cross product of the axes sets the y scale to -1.
    /// </summary>
    static void CopyScreenRect(RectTransform source, RectTransform target)
    {
        var corners = new Vector3[4];
        source.GetWorldCorners(corners);
        var camera = RenderCamera(source);
        var bottomLeft = RectTransformUtility.WorldToScreenPoint(camera, corners[0]);
        var topLeft = RectTransformUtility.WorldToScreenPoint(camera, corners[1]);
        var bottomRight = RectTransformUtility.WorldToScreenPoint(camera, corners[3]);
        var xAxis = bottomRight - bottomLeft;
        var yAxis = topLeft - bottomLeft;
        target.anchorMin = target.anchorMax = Vector2.zero;
        target.pivot = new Vector2(0.5f, 0.5f);
        target.anchoredPosition = bottomLeft + (xAxis + yAxis) * 0.5f;
        target.sizeDelta = new Vector2(xAxis.magnitude, yAxis.magnitude);
        target.localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(xAxis.y, xAxis.x) * Mathf.Rad2Deg);
        target.localScale = new Vector3(1f, Mathf.Sign(xAxis.x * yAxis.y - xAxis.y * yAxis.x), 1f);
    }

    /// <summary>
    /// Null checks skip originals that were destroyed while the animation ran.
    /// </summary>
    public void Dispose()
    {
        foreach (var entry in originalTexts)
            if (entry.text != null) entry.text.enabled = entry.enabled;
        originalTexts.Clear();
        foreach (var entry in originals)
            if (entry.image != null) entry.image.enabled = entry.enabled;
        originals.Clear();
        if (overlay != null) UnityEngine.Object.Destroy(overlay);
    }
}

[RequireComponent(typeof(CanvasRenderer))]
public sealed class GalleryTapePeelGraphic : MaskableGraphic
{
    Sprite sprite;
    float peel;

    /// <summary>
    /// Without a sprite, the white texture is used, so the color alone is drawn.
    /// </summary>
    public override Texture mainTexture =>
        sprite != null ? sprite.texture : Texture2D.whiteTexture;

    public float Peel
    {
        get => peel;
        set { peel = value; SetVerticesDirty(); }
    }

    public void SetSprite(Sprite value)
    {
        sprite = value;
        SetAllDirty();
    }

    /// <summary>
    /// Builds a strip of 25 column pairs across the width. Columns with t below peel fold back from
    /// the peel line, and the rest stay flat at x = t. With peel 0.5, t = 0 lifts by 0.5 at about
    /// 102.5°, giving x ≈ 0.608 and y ≈ 0.49 × width.
    /// </summary>
    protected override void OnPopulateMesh(VertexHelper vertices)
    {
        vertices.Clear();
        if (sprite == null) return;
        const int segments = 24;
        var uv = UnityEngine.Sprites.DataUtility.GetOuterUV(sprite);
        var rect = rectTransform.rect;
        for (int i = 0; i <= segments; i++)
        {
            float t = i / (float)segments;
            float lifted = Mathf.Max(0f, peel - t);
            // Converts degrees to radians, with the fold angle going from 75° to 130° as peel goes
            // from 0 to 1.
            float curve = 0.01745329252f * (75f + 55f * peel);
            float x = lifted > 0f ? peel - lifted * Mathf.Cos(curve) : t;
            float y = lifted * rect.width * Mathf.Sin(curve);
            for (int edge = 0; edge < 2; edge++)
                vertices.AddVert(
                    new Vector3(rect.xMin + x * rect.width, rect.yMin + edge * rect.height + y, 0f),
                    color,
                    new Vector2(Mathf.Lerp(uv.x, uv.z, t), edge == 0 ? uv.y : uv.w));
            if (i == 0) continue;
            // Column i-1 holds vertices prior (bottom) and prior + 1 (top), and the two triangles
            // join it to column i as one quad.
            int prior = (i - 1) * 2;
            vertices.AddTriangle(prior, prior + 1, prior + 2);
            vertices.AddTriangle(prior + 2, prior + 1, prior + 3);
        }
    }
}
