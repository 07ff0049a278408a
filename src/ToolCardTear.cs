/*
 * Plays a two-piece paper tear for a card at the moment it is used. PlayCard first checks whether
 * the given card rect can be seen. It must be active, no ancestor CanvasGroup may be faded to 0.01
 * alpha or less, and its screen rectangle must overlap the screen. If the card can't be seen,
 * PlayCard builds a temporary overlay canvas holding a fresh card face and tears that instead.
 * Play copies each drawn graphic into two TornCardGraphic halves, hides the real card, animates
 * the halves apart for 0.95 unscaled seconds, then restores the card's graphics and alpha and
 * destroys the halves.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

/// <summary>Moment-of-consumption card paper rip, intentionally separate from long-term display destruction.</summary>
public static class ToolCardTear {
    /// <summary>
    /// Rips it where it is, or displays it on a temporary overlay canvas if the
    /// in-scene art cannot be seen.
    /// </summary>
    public static IEnumerator PlayCard(CardID card, RectTransform source) {
        GameObject preview = null;
        // A missing or inactive source counts as unseen and falls through to the overlay preview.
        bool visible = source != null && source.gameObject.activeInHierarchy;
        if (visible) {
            foreach (CanvasGroup group in source.GetComponentsInParent<CanvasGroup>()) {
                // Any near-transparent ancestor group makes the card unseen even though it is
                // active.
                if (group.alpha <= 0.01f) visible = false;
            }
        }
        if (visible) {
            Canvas sourceCanvas = source.GetComponentInParent<Canvas>();
            // Screen Space Overlay canvases map world points to pixels with a null camera; other
            // render modes use the canvas camera.
            Camera cam = sourceCanvas != null && sourceCanvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? sourceCanvas.worldCamera : null;
            Vector3[] corners = new Vector3[4];
            source.GetWorldCorners(corners);
            // Track the screen-space box around all four corners, so a rotated card is still fully
            // covered.
            Vector2 min = Vector2.positiveInfinity, max = Vector2.negativeInfinity;
            foreach (Vector3 corner in corners) {
                Vector2 point = RectTransformUtility.WorldToScreenPoint(cam, corner);
                min = Vector2.Min(min, point);
                max = Vector2.Max(max, point);
            }
            // The card is seen only if that box overlaps the screen on both axes; a card scrolled
            // fully past any edge is torn on the overlay instead.
            visible = max.x > 0f && max.y > 0f && min.x < Screen.width && min.y < Screen.height;
        }
        if (!visible) {
            preview = new GameObject("Depleted Card Preview", typeof(RectTransform),
                typeof(Canvas), typeof(CanvasScaler));
            Canvas canvas = preview.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // The high sorting order draws the preview above ordinary scene canvases.
            canvas.sortingOrder = 1500;
            CanvasScaler scaler = preview.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            source = PurchasePackVisuals.CardFace((RectTransform)preview.transform, card);
            source.name = "Consumed Card";
            // Anchor the face at 82% of the screen width, vertically centred.
            source.anchorMin = source.anchorMax = new Vector2(0.82f, 0.5f);
            source.anchoredPosition = Vector2.zero;
        }
        try {
            if (preview != null) yield return null;  // Let the fresh layout exist before capture.
            yield return Play(source);
        } finally {
            if (preview != null) Object.Destroy(preview);
        }
    }

    public static IEnumerator Play(RectTransform source) {
        // Nothing is torn for a missing or inactive card; PlayCard is the entry that substitutes a
        // visible preview.
        if (source == null || !source.gameObject.activeInHierarchy) yield break;
        // Flush pending layout so canvas meshes and bounds match the current frame before they are
        // copied.
        Canvas.ForceUpdateCanvases();
        Graphic[] graphics = source.GetComponentsInChildren<Graphic>();
        if (graphics.Length == 0) yield break;
        // Bounds are in the card's local space; the cut line and notch span are taken from them.
        Bounds bounds = RectTransformUtility.CalculateRelativeRectTransformBounds(source);
        if (bounds.size.x <= 0f || bounds.size.y <= 0f) yield break;

        RectTransform[] halves = new RectTransform[2];
        CanvasGroup visibility = source.GetComponent<CanvasGroup>();
        // Remember whether the group was added here, so the finally block removes only what this
        // method created.
        bool addedVisibility = visibility == null;
        if (addedVisibility) visibility = source.gameObject.AddComponent<CanvasGroup>();
        float originalAlpha = visibility.alpha;
        // Saved per graphic, so graphics that were already disabled stay disabled after the
        // restore.
        bool[] originalEnabled = new bool[graphics.Length];
        for (int i = 0; i < graphics.Length; i++) originalEnabled[i] = graphics[i].enabled;
        try {
            for (int half = 0; half < 2; half++) {
                var identity = new GameObject(half == 0 ? "Torn card upper" : "Torn card lower",
                    typeof(RectTransform), typeof(CanvasGroup));
                RectTransform part = identity.GetComponent<RectTransform>();
                halves[half] = part;
                // Each half is a sibling copying the card's anchors, size and transform, so
                // fragments captured relative to the card line up with it.
                part.SetParent(source.parent, false);
                part.anchorMin = source.anchorMin;
                part.anchorMax = source.anchorMax;
                part.pivot = source.pivot;
                part.sizeDelta = source.sizeDelta;
                part.localPosition = source.localPosition;
                part.localRotation = source.localRotation;
                part.localScale = source.localScale;
                part.SetAsLastSibling();
                CanvasGroup ghostVisibility = identity.GetComponent<CanvasGroup>();
                ghostVisibility.blocksRaycasts = false;
                ghostVisibility.interactable = false;
                foreach (Graphic graphic in graphics) {
                    // Hidden or culled graphics produce no fragments.
                    if (!graphic.isActiveAndEnabled || graphic.canvasRenderer.cull) continue;
                    var node = new GameObject(graphic.name, typeof(RectTransform),
                        typeof(CanvasRenderer), typeof(TornCardGraphic));
                    // Text keeps its own canvas and material bound while employing a torn paper fragment's mesh.
                    RectTransform rect = node.GetComponent<RectTransform>();
                    rect.SetParent(part, false);
                    // Snapshot the complete painted face, including cloned text materials and live TMP vertices.
                    rect.localPosition = Vector3.zero;
                    // Half 0 keeps the geometry above the vertical centre of the bounds, half 1
                    // the geometry below.
                    node.GetComponent<TornCardGraphic>().Capture(graphic, source, bounds.center.y,
                        bounds.min.x, bounds.size.x, half == 0);
                }
            }
            // Fading the card's own group hides it, while the halves, being siblings, stay
            // visible.
            visibility.alpha = 0f;
            CardenQueuedSfx.Play("CardRipPop");
            foreach (Graphic graphic in graphics) if (graphic != null) graphic.enabled = false;
            Vector3 homePosition = halves[0].localPosition;
            Quaternion homeRotation = halves[0].localRotation;
            // Offsets below are in the card's local units, so they are multiplied by the magnitude
            // of its Y scale.
            float scale = Mathf.Abs(source.localScale.y);
            for (float elapsed = 0f; elapsed < 0.95f; elapsed += Time.unscaledDeltaTime) {
                // Disabled again each frame, so a graphic switched back on during the tear stays
                // hidden.
                foreach (Graphic graphic in graphics) if (graphic != null) graphic.enabled = false;
                // Burst eases from 0 to 1 over the first 0.20 s, while fall runs from 0.16 s to
                // 0.95 s; at 0.555 s fall is 0.5, so the fall term has dropped each half 2.3 ×
                // 0.25 = 0.575 card heights.
                float burst = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(elapsed / 0.20f));
                float fall = Mathf.Clamp01((elapsed - 0.16f) / 0.79f);
                for (int half = 0; half < 2; half++) {
                    // A half destroyed elsewhere during the tear is skipped.
                    if (halves[half] == null) continue;
                    float side = half == 0 ? -1f : 1f;
                    // The opposed halves tear out and fall, so the card is removed
                    // without ever mirroring a surviving text edge into the gap.
                    halves[half].localPosition = homePosition + new Vector3(
                        side * bounds.size.x * (0.09f * burst + 0.18f * fall),
                        (half == 0 ? 0.05f : -0.05f) * bounds.size.y * burst
                            - bounds.size.y * 2.3f * fall * fall, 0f) * scale;
                    // At the end each half has turned 8 + 38 = 46 degrees, the two in opposite
                    // directions.
                    halves[half].localRotation = homeRotation * Quaternion.Euler(0f, 0f,
                        side * (8f * burst + 38f * fall));
                    // Alpha holds at the card's original value until fall reaches 0.65 (about 0.67
                    // s), then fades linearly to zero.
                    halves[half].GetComponent<CanvasGroup>().alpha = originalAlpha *
                        (1f - Mathf.InverseLerp(0.65f, 1f, fall));
                }
                // Time advances by unscaled delta, so the tear still plays while Time.timeScale is
                // zero.
                yield return null;
            }
        } finally {
            // This runs however the loop ends, restoring each surviving graphic's saved enabled
            // state and the group alpha.
            for (int i = 0; i < graphics.Length; i++) if (graphics[i] != null) graphics[i].enabled = originalEnabled[i];
            if (visibility != null) {
                visibility.alpha = originalAlpha;
                if (addedVisibility) Object.Destroy(visibility);
            }
            foreach (RectTransform part in halves) if (part != null) Object.Destroy(part.gameObject);
        }
    }
}
