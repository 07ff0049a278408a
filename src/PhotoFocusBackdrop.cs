/*
 * While enabled in play mode, puts this object's Canvas two sorting orders above the root canvas
 * and hides it with a CanvasGroup. After the frame ends, it captures the screen, blurs it at half
 * resolution and shows it darkened on its own overlay canvas one order lower. The finally block
 * puts the viewer's alpha back and frees the temporary objects even when the capture exits early.
 * OnDisable stops a pending capture and undoes the sorting, alpha, backdrop and render texture.
 * SetWallPreviewHidden toggles the backdrop, and a backdrop created later also starts in the
 * remembered state.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>Replaces the card canvas' flat blackout with a rendered, softly blurred copy of the current screen.</summary>
[DisallowMultipleComponent]
public sealed class PhotoFocusBackdrop : MonoBehaviour
{
    Canvas viewerCanvas;
    CanvasGroup viewerGroup;
    GameObject backdrop;
    RenderTexture blurred;
    Coroutine capture;
    /// <summary>
    /// These original values are saved in OnEnable and restored in OnDisable.
    /// </summary>
    bool originalOverride, wallPreviewHidden;
    int originalOrder;
    float originalAlpha;
    public void SetWallPreviewHidden(bool hidden)
    {
        wallPreviewHidden = hidden;
        if (backdrop != null) backdrop.SetActive(!hidden);
    }

    void OnEnable()
    {
        if (!Application.isPlaying) return;
        var pause = GetComponentInParent<Canvas>();
        // Starts from the sorting order of the root canvas found from this object upward, or 1
        // when there is none. With that base, the backdrop gets 2 and the viewer gets 3.
        var beneath = pause != null ? pause.rootCanvas.sortingOrder : 1;
        viewerCanvas = GetComponent<Canvas>();
        if (viewerCanvas == null) viewerCanvas = gameObject.AddComponent<Canvas>();
        if (GetComponent<GraphicRaycaster>() == null) gameObject.AddComponent<GraphicRaycaster>();
        originalOverride = viewerCanvas.overrideSorting;
        originalOrder = viewerCanvas.sortingOrder;
        viewerCanvas.overrideSorting = true;
        // Preserve the pause menu's controls while still covering its global visual blackout.
        viewerCanvas.sortingOrder = beneath + 2;
        viewerGroup = GetComponent<CanvasGroup>();
        if (viewerGroup == null) viewerGroup = gameObject.AddComponent<CanvasGroup>();
        originalAlpha = viewerGroup.alpha;
        // Hide the viewer until the real backdrop is ready.
        viewerGroup.alpha = 0f;
        capture = StartCoroutine(CaptureBackground(beneath + 1));
    }

    IEnumerator CaptureBackground(int order)
    {
        // Waiting for end of frame lets the screenshot contain the finished frame; the viewer is
        // at alpha 0, so it is not in the capture.
        yield return new WaitForEndOfFrame();
        Texture2D source = null;
        Material mat = null;
        RenderTexture halfTemp = null;
        try
        {
            source = ScreenCapture.CaptureScreenshotAsTexture();
            var shader = Resources.Load<Shader>("UI/PhotoBackgroundBlur");
            // yield break inside the try still runs finally, so the viewer becomes visible again
            // with no backdrop.
            if (source == null || shader == null) yield break;
            mat = new Material(shader);
            // A half-width, half-height two-pass (horizontal/vertical) blur is visibly soft but costs far less.
            var w = Mathf.Max(1, source.width / 2);
            var h = Mathf.Max(1, source.height / 2);
            blurred = new RenderTexture(w, h, 0, RenderTextureFormat.ARGB32)
                {name = "Photo out-of-focus background", filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp};
            blurred.Create();
            halfTemp = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32);
            // This first blit only downsamples the capture into blurred.
            Graphics.Blit(source, blurred);
            // Several small-step horizontal/vertical passes approximate a Gaussian without visible banding.
            const int passes = 3;
            // Each pass blurs horizontally into the temporary texture and then vertically back,
            // with steps of 2, 3 and 4 widening the spread.
            for (int i = 0; i < passes; ++i)
            {
                mat.SetVector("_Direction", new Vector4(2f + i, 0f, 0f, 0f));
                Graphics.Blit(blurred, halfTemp, mat);
                mat.SetVector("_Direction", new Vector4(0f, 2f + i, 0f, 0f));
                Graphics.Blit(halfTemp, blurred, mat);
            }
            backdrop = new GameObject("Photo Focus Backdrop", typeof(RectTransform), typeof(Canvas));
            backdrop.SetActive(!wallPreviewHidden);
            // A new GameObject lands in the active scene; moving it keeps the backdrop in the
            // viewer's scene.
            SceneManager.MoveGameObjectToScene(backdrop, gameObject.scene);
            var canvas = backdrop.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Live HUD controls beneath it, the card canvas (overlay) above, and Pause visually beneath.
            canvas.sortingOrder = order;
            var child = new GameObject("Blurred Background", typeof(RectTransform), typeof(RawImage));
            child.transform.SetParent(backdrop.transform, false);
            var imageRect = child.GetComponent<RawImage>();
            // The 0.35 tint darkens the blurred copy so the viewer stands out against it.
            imageRect.texture = blurred; imageRect.color = new Color(.35f, .35f, .35f, 1f); imageRect.raycastTarget = false;
            imageRect.rectTransform.anchorMin = Vector2.zero; imageRect.rectTransform.anchorMax = Vector2.one;
            imageRect.rectTransform.offsetMin = imageRect.rectTransform.offsetMax = Vector2.zero;
        }
        finally
        {
            if (viewerGroup != null) viewerGroup.alpha = originalAlpha;
            if (source != null) Destroy(source);
            if (mat != null) Destroy(mat);
            if (halfTemp != null) RenderTexture.ReleaseTemporary(halfTemp);
            capture = null;
        }
    }

    void OnDisable()
    {
        if (capture != null) { StopCoroutine(capture); capture = null; }
        // Alpha is restored here too, because the capture may never have reached its finally
        // block.
        if (viewerGroup != null) viewerGroup.alpha = originalAlpha;
        if (viewerCanvas != null)
        {
            viewerCanvas.overrideSorting = originalOverride;
            viewerCanvas.sortingOrder = originalOrder;
        }
        // Deactivating first hides the backdrop at once, since Destroy only takes effect at the
        // end of the frame.
        if (backdrop != null) { backdrop.SetActive(false); Destroy(backdrop); backdrop = null; }
        // The render texture is created by this component, so it is released and destroyed here.
        if (blurred != null) { blurred.Release(); Destroy(blurred); blurred = null; }
    }
}
