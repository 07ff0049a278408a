/*
 * Runs a "develop the photo" chore on a UI Image by swapping in a shader material whose _Reveal
 * value climbs from 0 to 1. SetPhoto attaches or reuses the component and configures it.
 * BeginViewing starts the chore on an expanded viewer: it hides that viewer's close, trash and
 * title siblings and shows a prompt. Taps add thirds to the target, and holding Select for 1.2 s
 * jumps the target to 1. Update eases reveal toward the target, and LateUpdate wobbles the viewer
 * by the decaying shake value. At full reveal the manager is asked to persist the photo; on
 * success a half-second shrink-and-spin flourish plays, then StopViewing restores everything and
 * the gallery slot is reloaded.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

/// <summary>Owns the temporary Photo Memory shader/prompt for a focused polaroid.</summary>
public sealed class PhotoDevelopmentView : MonoBehaviour
{
    Image image;
    /// <summary>
    /// originalMaterial is the image's material captured when the shader material is first built;
    /// it is shown for an empty path and put back in OnDestroy.
    /// </summary>
    Material material, originalMaterial;
    PolaroidPhotoManager manager;
    string path;
    FieldGuideNav guide;
    RectTransform viewer;
    /// <summary>
    /// Pose of the viewer captured in BeginViewing; the shake wobble is applied relative to it each
    /// frame and it is restored on stop, so the viewer cannot drift.
    /// </summary>
    Quaternion rotation;
    Vector3 position;
    TMP_Text prompt;
    PhotoShakeSparklesGraphic sparkles;
    PhotoShakeSparklesGraphic revealSparkles;
    RectTransform revealPaper;
    Vector3 revealScale;
    Quaternion revealRotation;
    float flourishElapsed;
    bool flourishing, revealBurstPlayed;
    /// <summary>
    /// Each hidden sibling paired with its previous activeSelf, so StopViewing restores the earlier
    /// state instead of switching every button on.
    /// </summary>
    readonly List<(GameObject sibling, bool active)> buttons = new();
    /// <summary>
    /// reveal is the displayed progress from 0 to 1 and eases toward target. shimmer and shake are
    /// pulses set to 1 by a tap and decayed in Update. hold is the number of seconds Select has
    /// been held. Times use unscaled time so the chore runs regardless of timeScale.
    /// </summary>
    float reveal, target, shimmer, shake, hold, openedAt, nextPrompt, sheenPhase;
    /// <summary>
    /// playing spans BeginViewing to StopViewing; armed becomes true only after the button has been
    /// released once after opening.
    /// </summary>
    bool armed, playing;
    public bool IsRevealing => flourishing;
    public bool IsDeveloping => playing;
    public bool IsDeveloped => manager != null && !string.IsNullOrEmpty(path) && manager.IsPhotoDeveloped(path);
    public float Reveal => reveal;

    /// <summary>Applies the greyscale "unreleased photograph" treatment to an exhibit polaroid.</summary>
    public static PhotoDevelopmentView SetPhoto(Image photo, PolaroidPhotoManager owner, string photoPath)
    {
        // Reusing an existing component stops repeated calls on the same image from stacking views
        // and materials.
        var view = photo.GetComponent<PhotoDevelopmentView>();
        if (view == null) view = photo.gameObject.AddComponent<PhotoDevelopmentView>();
        view.Configure(owner, photoPath);
        return view;
    }

    /// <summary>
    /// StopViewing runs first so reconfiguring during a chore restores the viewer and buttons. The
    /// shader material is built once per component. If the shader resource is missing, this returns
    /// with material still null, so the image is left unchanged, UpdateMaterial does nothing, and
    /// the next Configure call tries again.
    /// </summary>
    void Configure(PolaroidPhotoManager owner, string photoPath)
    {
        StopViewing();
        image = GetComponent<Image>();
        manager = owner;
        path = photoPath;
        if (material == null)
        {
            originalMaterial = image.material;
            var shader = Resources.Load<Shader>("UI/PhotoDevelopment");
            if (shader == null) return;
            material = new Material(shader);
        }
        image.material = string.IsNullOrEmpty(path) ? originalMaterial : material;
        material.SetFloat("_GreyCoverage", 0.85f);
        material.SetFloat("_SheenStrength", 0.055f);
        material.SetFloat("_CornerRadius", 0.055f);
        // The slide crop becomes the shader's full surface, so a cropped sourceRect photo keeps the
        // greyscale card exactly filled instead of squeezing the uncropped image into that frame.
        material.SetVector("_PhotoUVRect", image.sprite != null
            ? UnityEngine.Sprites.DataUtility.GetOuterUV(image.sprite)
            : new Vector4(0f, 0f, 1f, 1f));
        // An empty path or an already developed photo starts fully revealed at 1; otherwise it
        // starts fully grey at 0.
        reveal = target = string.IsNullOrEmpty(path) || manager.IsPhotoDeveloped(path) ? 1f : 0f;
        shimmer = 0f;
        UpdateMaterial();
    }

    public void BeginViewing(FieldGuideNav owner, RectTransform hud)
    {
        // Does nothing without a manager, with an empty path, or for a photo that is already
        // developed, so the chore never starts on a finished photo.
        if (manager == null || string.IsNullOrEmpty(path) || manager.IsPhotoDeveloped(path)) return;
        guide = owner;
        viewer = hud;
        rotation = viewer.localRotation;
        position = viewer.localPosition;
        playing = true;
        armed = false;
        hold = shake = 0;
        openedAt = Time.unscaledTime;
        // Shaking/holding the expanded frame must not delete its photo or replace it with the title card.
        foreach (var name in new[] { "Close Button", "Trash Button", "Title Button" })
        {
            var sibling = viewer.Find(name);
            if (sibling == null) continue;
            buttons.Add((sibling.gameObject, sibling.gameObject.activeSelf));
            sibling.gameObject.SetActive(false);
        }
        // The prompt is built once and reused; only its container is switched on and off.
        if (prompt == null) CreatePrompt();
        prompt.transform.parent.gameObject.SetActive(true);
        RefreshPrompt();
    }

    public void Tap()
    {
        // Taps are ignored until AdvanceInput has armed the chore, and also during the flourish or
        // while paused.
        if (!playing || !armed || flourishing || CardenPauseMenu.IsPaused) return;
        CardenUiSfx.PhotoShake();
        // Three taps complete the chore: the target goes 0, then 1/3, then 2/3, then 1, and Min
        // caps it at 1.
        target = Mathf.Min(1f, target + 1f / 3f);
        // Floating-point thirds can leave the sequence one ulp short of completion.
        if (target >= 0.999f) target = 1f;
        shake = 1f;
        shimmer = 1f;
        // Built on the first tap, stretched over the whole image, and excluded from raycasts so it
        // does not swallow later taps.
        if (sparkles == null)
        {
            var child = new GameObject("Photo Shake Sparkles",
                typeof(RectTransform), typeof(CanvasRenderer), typeof(PhotoShakeSparklesGraphic));
            child.transform.SetParent(image.rectTransform, false);
            sparkles = child.GetComponent<PhotoShakeSparklesGraphic>();
            sparkles.raycastTarget = sparkles.maskable = false;
            sparkles.rectTransform.anchorMin = Vector2.zero;
            sparkles.rectTransform.anchorMax = Vector2.one;
            sparkles.rectTransform.offsetMin = sparkles.rectTransform.offsetMax = Vector2.zero;
        }
        // Moved to the end of the children so the burst draws above the image's other children.
        sparkles.transform.SetAsLastSibling();
        sparkles.Burst();
    }

    /// <summary>Advances the chore.</summary>
    public void AdvanceInput(float elapsed, bool pressed)
    {
        // Update calls this with Select's pressed state. Because it is public, another caller can
        // feed it input directly.
        if (!playing || flourishing || CardenPauseMenu.IsPaused) return;
        if (!armed)
        {
            // Require a fresh released press before arming the photo chore,
            // so that one continuous gesture cannot both open and shake the frame.
            if (!pressed && Time.unscaledTime - openedAt >= 0.55f) armed = true;
            return;
        }
        // Hold time only builds up while the button is pressed and resets to zero on release.
        // Holding for 1.2 s, or about 72 frames at 60 fps, sets the target to 1, and reveal then
        // still eases there at its normal rate.
        hold = pressed ? hold + elapsed : 0f;
        if (hold >= 1.2f)
        {
            target = 1f;
            shimmer = 1f;
        }
    }

    /// <summary>
    /// Null when there is no ActionMapManager instance or the action is not found; FindAction with
    /// false returns null instead of throwing.
    /// </summary>
    InputAction SelectAction => ActionMapManager.Instance?.RuntimeActions?.FindAction("FieldGuideMap/Select", false);

    void Update()
    {
        if (material != null && reveal < 0.999f && !CardenPauseMenu.IsPaused)
        {
            // The sheen loops every 7 s whenever the photo is not fully revealed, even when the
            // chore is not playing.
            sheenPhase = Mathf.Repeat(Time.unscaledTime / 7f, 1f);
            material.SetFloat("_SheenPhase", sheenPhase);
        }
        if (!playing) return;
        // The chore ends when the guide stops viewing a photo or the viewer is deactivated
        // elsewhere.
        if (guide == null || !guide.isViewingPhoto || viewer == null || !viewer.gameObject.activeInHierarchy)
        {
            StopViewing();
            return;
        }
        if (CardenPauseMenu.IsPaused) return; // chore progress, hold and the timed reveal all pause together
        var dt = Time.unscaledDeltaTime;
        if (flourishing)
        {
            AdvanceRevealFlourish(dt);
            return;
        }
        AdvanceInput(dt, SelectAction != null && SelectAction.enabled && SelectAction.IsPressed());
        // At 1.8 per second, one third of progress takes about 0.19 s. shimmer dies out in about
        // 0.42 s and shake in about 0.33 s.
        reveal = Mathf.MoveTowards(reveal, target, dt * 1.8f);
        shimmer = Mathf.MoveTowards(shimmer, 0f, dt * 2.4f);
        shake = Mathf.MoveTowards(shake, 0f, dt * 3f);
        if (Time.unscaledTime >= nextPrompt)
        {
            // Limits prompt refreshes to one every 0.15 s.
            nextPrompt = Time.unscaledTime + .15f;
            RefreshPrompt();
        }
        UpdateMaterial();
        if (reveal >= 0.999f && target >= 1f)
        {
            // If the photo cannot actually be persisted, the sequence must not be left
            // completed with an unchanged photo.
            if (manager.TryDevelopPhoto(path)) BeginRevealFlourish();
            else
            {
                // Dropping back to 0.9 stops the completion check from firing every frame. The
                // next tap raises the target to 1 again and retries, and a hold has to rebuild its
                // full 1.2 s.
                target = reveal = 0.9f;
                hold = 0;
                prompt.text = "Could not save — tap to retry";
            }
        }
    }

    void LateUpdate()
    {
        if (!playing || flourishing || viewer == null || CardenPauseMenu.IsPaused) return;
        // A sine at 36 rad/s scaled by shake gives up to ±4° of roll and ±2 units of sideways
        // shift. This stops during the flourish, which sets its own pose.
        var shakeOffset = Mathf.Sin(Time.unscaledTime * 36f) * shake;
        viewer.localRotation = rotation * Quaternion.Euler(0f, 0f, shakeOffset * 4f);
        viewer.localPosition = position + Vector3.right * (shakeOffset * 2f);
    }

    void BeginRevealFlourish()
    {
        // The flourish animates the image's parent. If the parent is not a RectTransform, it skips
        // straight to finishing.
        revealPaper = image.transform.parent as RectTransform;
        if (revealPaper == null) { FinishRevealFlourish(); return; }
        revealScale = revealPaper.localScale;
        revealRotation = revealPaper.localRotation;
        // Resets the viewer pose because LateUpdate no longer corrects it while flourishing.
        viewer.localRotation = rotation;
        viewer.localPosition = position;
        flourishElapsed = 0f;
        revealBurstPlayed = false;
        flourishing = true;
        if (prompt != null) prompt.transform.parent.gameObject.SetActive(false);
        sparkles?.Clear();
        if (revealSparkles == null)
        {
            var child = new GameObject("Photo Reveal Star Poof",
                typeof(RectTransform), typeof(CanvasRenderer), typeof(PhotoShakeSparklesGraphic));
            child.transform.SetParent(viewer, false);
            revealSparkles = child.GetComponent<PhotoShakeSparklesGraphic>();
            revealSparkles.raycastTarget = false;
            revealSparkles.maskable = false;
        }
        var rt = revealSparkles.rectTransform;
        rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
        // The paper scales/rotates while this generously sized child plays, so it sits on the viewer
        // at the paper's centre rather than scaling and spinning with the paper.
        rt.sizeDelta = new Vector2(640f, 640f);
        // Converts the paper's rect centre into viewer-local space so the burst is centred on the
        // photo.
        rt.localPosition = viewer.InverseTransformPoint(revealPaper.TransformPoint(revealPaper.rect.center));
        rt.SetAsLastSibling();
        revealSparkles.Clear();
    }

    public void AdvanceRevealFlourish(float seconds)
    {
        if (!flourishing || CardenPauseMenu.IsPaused) return;
        // Negative steps are ignored and elapsed time is capped at 0.5 s.
        flourishElapsed = Mathf.Min(0.5f, flourishElapsed + Mathf.Max(0f, seconds));
        // A short anticipatory shrink, then an eased swell and spin as the photograph opens.
        const float anticipationSeconds = 0.09f;
        const float swellSeconds = 0.41f;
        // For the first 0.09 s, scale smoothsteps from 1 down to 0. After that, swell = (t − 0.09)
        // / 0.41 and scale = 1 − (1 − swell)³. For example, at t = 0.295 swell is 0.5 and scale is
        // 0.875. The Y spin reaches a full 360° at 0.5 s, so the paper ends in its starting
        // orientation.
        var swell = Mathf.Clamp01((flourishElapsed - anticipationSeconds) / swellSeconds);
        float scale = flourishElapsed <= anticipationSeconds
            ? 1f - Mathf.SmoothStep(0f, 1f, flourishElapsed / anticipationSeconds)
            : 1f - Mathf.Pow(1f - swell, 3f);
        revealPaper.localScale = revealScale * scale;
        revealPaper.localRotation = revealRotation * Quaternion.Euler(0f, 360f * Mathf.SmoothStep(0f, 1f, swell), 0f);
        // The sound and burst play once, at the moment the swell begins.
        if (!revealBurstPlayed && flourishElapsed >= anticipationSeconds)
        {
            revealBurstPlayed = true;
            CardenUiSfx.PhotoReveal();
            revealSparkles.BurstReveal();
        }
        if (flourishElapsed >= 0.5f) FinishRevealFlourish();
    }

    void FinishRevealFlourish()
    {
        // StopViewing puts the paper's scale and rotation back, because flourishing is still set
        // when it runs. The gallery then reloads so the developed image replaces this one.
        StopViewing();
        if (guide == null || guide.PhotographyLogicScript == null) return;
        var logic = guide.PhotographyLogicScript;
        logic.LoadPhotosForCurrentPage();
        logic.TryShowPhotoSlot(logic.MasterGalleryIndex);
    }

    void UpdateMaterial()
    {
        if (material == null) return;
        material.SetFloat("_Reveal", reveal);
        material.SetFloat("_Shimmer", shimmer);
    }

    public void StopViewing()
    {
        // Every restore here depends on state flags, and the button list is cleared afterwards, so
        // calling this again changes nothing further.
        if (flourishing && revealPaper != null)
        {
            revealPaper.localScale = revealScale;
            revealPaper.localRotation = revealRotation;
        }
        flourishing = false;
        if (playing && viewer != null)
        {
            viewer.localRotation = rotation;
            viewer.localPosition = position;
        }
        playing = false;
        foreach (var sibling in buttons)
            if (sibling.sibling != null) sibling.sibling.SetActive(sibling.active);
        buttons.Clear();
        if (prompt != null) prompt.transform.parent.gameObject.SetActive(false);
        if (sparkles != null) sparkles.Clear();
        if (revealSparkles != null) revealSparkles.Clear();
    }

    /// <summary>
    /// Builds a 500×32 strip anchored at bottom centre, 16 units up. The text sits inside it with a
    /// 6×3 inset, on one line, auto-sized between 16 and 22 pt.
    /// </summary>
    void CreatePrompt()
    {
        // Attach the prompt to the frame's border when present, otherwise to the photo itself.
        var border = image.transform.parent.Find("Border") as RectTransform;
        var parent = border != null ? border : image.rectTransform;
        var child = new GameObject("Develop Photo Prompt", typeof(RectTransform));
        child.transform.SetParent(parent, false);
        var rect = child.GetComponent<RectTransform>();
        rect.anchorMin = rect.anchorMax = new Vector2(.5f, 0f);
        rect.pivot = new Vector2(.5f, 0f);
        rect.sizeDelta = new Vector2(500f, 32f);
        rect.anchoredPosition = new Vector2(0f, 16f);
        var textChild = new GameObject("Shake To Reveal", typeof(RectTransform), typeof(TextMeshProUGUI));
        textChild.transform.SetParent(rect, false);
        prompt = textChild.GetComponent<TextMeshProUGUI>();
        prompt.font = Resources.Load<TMP_FontAsset>("Fonts/PatrickHand SDF");
        prompt.fontSize = 22f;
        prompt.enableAutoSizing = true;
        prompt.fontSizeMin = 16f;
        prompt.fontSizeMax = 22f;
        prompt.color = new Color(.7f, .7f, .7f);
        prompt.alignment = TextAlignmentOptions.Center;
        prompt.raycastTarget = false;
        prompt.textWrappingMode = TextWrappingModes.NoWrap;
        prompt.rectTransform.anchorMin = Vector2.zero;
        prompt.rectTransform.anchorMax = Vector2.one;
        prompt.rectTransform.offsetMin = new Vector2(6f, 3f);
        prompt.rectTransform.offsetMax = new Vector2(-6f, -3f);
    }

    void RefreshPrompt()
    {
        if (prompt == null) return;
        prompt.text = "Tap to reveal, Hold to skip";
    }

    /// <summary>
    /// Disabling the component mid-chore still restores the viewer pose and the hidden buttons.
    /// </summary>
    void OnDisable() => StopViewing();

    void OnDestroy()
    {
        StopViewing();
        // The original material goes back only if this component's material is still applied, so a
        // material set by other code is left alone.
        if (image != null && image.material == material) image.material = originalMaterial;
        if (material != null) Destroy(material);
        if (prompt != null) Destroy(prompt.transform.parent.gameObject);
        if (sparkles != null) Destroy(sparkles.gameObject);
        if (revealSparkles != null) Destroy(revealSparkles.gameObject);
    }
}
