/*
 * Shows Cecil's hint as a single pinned note that slides in from the top of the screen and slides
 * out when dismissed. TryShow shortens the message with CompactMessage, clones an existing note
 * layout, attaches this component and stores the message under PendingKey in CardenSave. Dismiss
 * deletes that key and starts the slide-out, whose completion destroys the clone. The static owner
 * field tracks the live note, which TryShow reuses rather than adding a second. While the note is
 * shown, LateUpdate keeps the close control matched to keyboard or gamepad, the text fitted and
 * the note positioned.
 */
using System;
using System.Text.RegularExpressions;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

/// <summary>Pinned note showing Cecil's current hint, closed with Backspace or the gamepad's east button.</summary>
public sealed class CecilHintNote : MonoBehaviour
{
    /// <summary>
    /// Limits used by CompactMessage. A message over either limit is cut to its first sentence or
    /// replaced with generic wording.
    /// </summary>
    public const int MaximumCharacters = 110;
    public const int MaximumWords = 20;
    public const string PendingKey = "Cecil.Hint.Pending.v1";
    /// <summary>
    /// The note currently shown, or null. It is released when that note closes or is destroyed.
    /// </summary>
    static CecilHintNote owner;

    [SerializeField] TMP_Text body;
    InputAction clear;
    Image closeIcon;
    TMP_Text closeLabel;
    ControlPromptIcons controlIcons;
    Sprite keycap;
    RectTransform frame;
    Tween motion;
    /// <summary>
    /// 0 places the note fully above the frame and 1 fully in view; the slide tween drives it.
    /// </summary>
    float reveal;
    /// <summary>
    /// Set by Dismiss. It blocks a second dismiss and makes TryShow and IsVisible treat the note as
    /// gone.
    /// </summary>
    bool closing;
    public const float SlideSeconds = 0.4f;

    /// <summary>Stable wording keeps recalled common hints concise every time.</summary>
    public static string CompactMessage(string message)
    {
        if (string.IsNullOrWhiteSpace(message)) return "";
        // Whitespace runs collapse to single spaces first, so the word counts below can split on
        // single spaces.
        message = Regex.Replace(message, "\\s+", " ").Trim();
        // Meeting and quest-choice prompts become fixed wording, whatever their length.
        if (message.Contains("Meet Cecil:"))
            return message.Contains("at HQ")
                ? "Meet Cecil at HQ to start this activity."
                : "Meet Cecil at the marked location.";
        if (message.Contains("Shift+X"))
            return "Finish this activity, then choose the next quest.";
        if (message.Length <= MaximumCharacters &&
            message.Split(' ').Length <= MaximumWords) return message;
        // Otherwise the first sentence is kept if it ends before character 110 and has at most 20
        // words. For example, a 150-character hint starting "Head to the dock. Then…" becomes
        // "Head to the dock.". A terminator at index 0, or none at all, falls through to the
        // generic line.
        int sentence = message.IndexOfAny(new[] { '.', '!', '?' });
        if (sentence > 0 && sentence < MaximumCharacters &&
            message.Substring(0, sentence + 1).Split(' ').Length <= MaximumWords)
            return message.Substring(0, sentence + 1);
        return "Check your pinned quest for the next step.";
    }

    /// <summary>Wraps the text and reduces its size so long hints stay inside the note.</summary>
    public static void FitBody(TMP_Text text)
    {
        if (text == null) return;
        // Auto-sizes between 18 and 26 points with wrapping, and shows an ellipsis once even 18
        // points overflows.
        text.enableAutoSizing = true;
        text.fontSizeMin = 18f;
        text.fontSizeMax = 26f;
        text.textWrappingMode = TextWrappingModes.Normal;
        text.overflowMode = TextOverflowModes.Ellipsis;
    }

    public static bool IsVisible => owner != null && !owner.closing && owner.gameObject.activeInHierarchy;

    /// <summary>The shown note's body text, if any.</summary>
    public static TMP_Text Body => owner != null ? owner.body : null;

    /// <summary>Duplicates the in-game note and moves her story hint onto it.</summary>
    public static bool TryShow(string message, RectTransform template, TMP_Text sourceBody,
                               TMP_Text sourceHeading)
    {
        message = CompactMessage(message);
        if (string.IsNullOrWhiteSpace(message) || template == null || sourceBody == null)
            return false;
        // An existing note is never replaced. The call reports true only when that open note
        // already shows this exact message.
        if (owner == null) owner = FindAnyObjectByType<CecilHintNote>();
        if (owner != null)
            return !owner.closing && owner.body != null && owner.body.text == message;
        var clone = Instantiate(template, template.parent);
        clone.name = "Cecil Hint Note";
        // Animators on the copy are disabled and every graphic stops catching clicks; only the
        // close icon is turned back on below.
        foreach (var animator in clone.GetComponentsInChildren<Animator>(true))
            animator.enabled = false;
        foreach (var graphic in clone.GetComponentsInChildren<Graphic>(true))
            graphic.raycastTarget = false;
        owner = clone.gameObject.AddComponent<CecilHintNote>();
        // The copy mirrors the template hierarchy, so the source text's relative path finds its
        // counterpart.
        owner.body = clone.Find(Path(template, sourceBody.transform)).GetComponent<TMP_Text>();
        owner.body.text = message;
        FitBody(owner.body);
        if (sourceHeading != null)
            clone.Find(Path(template, sourceHeading.transform))
                 .GetComponent<TMP_Text>().text = "CECIL'S HINT";
        var icon = clone.Find("Icon")?.GetComponent<Image>();
        // Without a child named Icon, the note gets no close button and closes only through the
        // input action.
        if (icon != null)
        {
            owner.closeIcon = icon;
            owner.controlIcons = Resources.Load<ControlPromptIcons>("UI/ControlPromptIcons");
            owner.keycap = Resources.Load<Sprite>("UI/HomeEditorControlPill");
            icon.raycastTarget = true;
            var iconRect = icon.rectTransform;
            // Pins the icon to the note's bottom-right corner, 12 units in from the right edge and
            // 10 up.
            iconRect.pivot = new Vector2(1f, 0f);
            iconRect.anchorMin = iconRect.anchorMax = new Vector2(1f, 0f);
            iconRect.anchoredPosition = new Vector2(-12f, 10f);
            var button = icon.gameObject.AddComponent<Button>();
            button.targetGraphic = icon;
            button.navigation = new Navigation { mode = Navigation.Mode.None };
            button.onClick.AddListener(Dismiss);
            var controlLabel = new GameObject("Close hint", typeof(RectTransform), typeof(TextMeshProUGUI))
                .GetComponent<RectTransform>();
            controlLabel.SetParent(icon.transform, false);
            controlLabel.anchorMin = Vector2.zero;
            controlLabel.anchorMax = Vector2.one;
            controlLabel.offsetMin = controlLabel.offsetMax = Vector2.zero;
            var shortcut = controlLabel.GetComponent<TextMeshProUGUI>();
            shortcut.font = sourceBody.font;
            owner.closeLabel = shortcut;
            shortcut.text = "Bksp";
            shortcut.fontSize = 24f;
            shortcut.fontStyle = FontStyles.Bold;
            shortcut.alignment = TextAlignmentOptions.Center;
            shortcut.color = new Color(0.27f, 0.19f, 0.12f);
            shortcut.raycastTarget = false;
            // Chooses the keycap or gamepad glyph right away rather than waiting for the first
            // LateUpdate.
            owner.RefreshCloseControl();
        }
        // The clone gets its own canvas so it draws above the rest of the UI and takes clicks.
        var canvasGroup = clone.GetComponent<CanvasGroup>();
        if (canvasGroup == null) canvasGroup = clone.gameObject.AddComponent<CanvasGroup>();
        canvasGroup.alpha = 1f;
        canvasGroup.interactable = canvasGroup.blocksRaycasts = true;
        var canvas = clone.GetComponent<Canvas>();
        if (canvas == null) canvas = clone.gameObject.AddComponent<Canvas>();
        var root = template.GetComponentInParent<Canvas>().rootCanvas;
        canvas.overrideSorting = true;
        canvas.sortingOrder = root.sortingOrder + 10;
        if (clone.GetComponent<GraphicRaycaster>() == null)
            clone.gameObject.AddComponent<GraphicRaycaster>();
        // The root canvas's rectangle is the frame the note is positioned against.
        owner.frame = root.transform as RectTransform;
        CenterMessage(clone, owner.body, owner.closeIcon);
        owner.RefreshPosition();
        owner.AnimateTo(1f);
        clone.SetAsLastSibling();
        // A checkpoint is requested only when the stored message changes.
        if (CardenSave.GetString(PendingKey, "") != message)
        {
            CardenSave.SetString(PendingKey, message);
            CardenSave.RequestCheckpoint();
        }
        return true;
    }

    /// <summary>Keeps the note's close control, text layout and position current.</summary>
    void LateUpdate()
    {
        // Runs every frame, so a resized canvas or a switched control scheme is picked up.
        RefreshCloseControl();
        CenterMessage(transform as RectTransform, body, closeIcon);
        FitBody(body);
        RefreshPosition();
    }

    /// <summary>Places the note at the top of the frame, sliding it in from above.</summary>
    void RefreshPosition()
    {
        if (frame == null) return;
        var note = transform as RectTransform;
        // Visible spot: horizontally centered on the frame, with the note's top edge 24 frame
        // units below the frame's top.
        Vector3 visible = frame.TransformPoint(new Vector3(frame.rect.center.x,
                                                           frame.rect.yMax - 24f, 0f)) -
            note.TransformVector(Vector3.up * note.rect.yMax);
        // Placing the note there first makes the bottom edge measured below that of the visible
        // position.
        note.position = visible;
        // The bounds include children, so parts hanging below the paper count toward the bottom
        // edge.
        var bounds = RectTransformUtility.CalculateRelativeRectTransformBounds(note);
        float bottom = frame.InverseTransformPoint(
            note.TransformPoint(new Vector3(0, bounds.min.y, 0))).y;
        // Hidden spot: shifted up until that bottom edge sits 32 units above the frame's top.
        // reveal blends between hidden at 0 and visible at 1.
        Vector3 hidden = visible + frame.TransformVector(
            Vector3.up * (frame.rect.yMax + 32f - bottom));
        note.position = Vector3.LerpUnclamped(hidden, visible, reveal);
    }

    void AnimateTo(float target)
    {
        motion?.Kill();
        // Slides in with an ease-out and out with an ease-in over 0.4 seconds, ignoring the time
        // scale, and repositions on every step.
        motion = DOTween.To(() => reveal, value => reveal = value, target, SlideSeconds)
            .SetEase(target > 0f ? Ease.OutCubic : Ease.InCubic)
            .SetUpdate(true).SetTarget(this)
            .OnUpdate(RefreshPosition);
        // Only the closing tween removes the note. It releases owner if that is still this note,
        // then destroys the clone.
        if (target == 0f)
            motion.OnComplete(() =>
            {
                if (owner == this) owner = null;
                gameObject.SetActive(false); Destroy(gameObject);
            });
    }

    void RefreshCloseControl()
    {
        if (closeIcon == null) return;
        // The first PlayerInput's control scheme decides between the gamepad glyph and the
        // keyboard keycap.
        var players = PlayerInput.all;
        var player = players.Count > 0 ? players[0] : null;
        bool controller = player != null && player.currentControlScheme == "Gamepad";
        var icon = controller && controlIcons != null
            ? controlIcons.Find(ControlPromptIcons.IconName(
                "<Gamepad>/buttonEast", ControlBindingSettings.ControllerProfile)) : null;
        // A found glyph is shown plain at 48×48 with no label. Otherwise the sliced keycap, 64×48,
        // carries text: the button's display name on a gamepad, or "Bksp" on the keyboard.
        closeIcon.sprite = icon != null ? icon : keycap;
        closeIcon.type = icon != null ? Image.Type.Simple : Image.Type.Sliced;
        closeIcon.preserveAspect = icon != null;
        closeIcon.color = icon != null ? Color.white
            : new Color(0.96f, 0.91f, 0.8f);
        closeIcon.rectTransform.sizeDelta = new Vector2(icon != null ? 48f : 64f, 48f);
        closeLabel.text = icon != null ? ""
            : controller ? ControlPromptIcons.DisplayName(
                "<Gamepad>/buttonEast", ControlBindingSettings.ControllerProfile) : "Bksp";
    }

    /// <summary>Keeps any length of message onscreen, including a close button on the note.</summary>
    public static void CenterMessage(RectTransform paper, TMP_Text text, Image icon)
    {
        if (paper == null || text == null) return;
        // The text area spans 17% to 94% of the paper's width and 4% to 54% of its height from the
        // bottom. For example, a paper 400 wide with xMin −200 gives left −132 and right 176, a
        // width of 308.
        float left = paper.rect.xMin + paper.rect.width * 0.17f;
        float right = paper.rect.xMin + paper.rect.width * 0.94f;
        float bottom = paper.rect.yMin + paper.rect.height * 0.04f;
        float top = paper.rect.yMin + paper.rect.height * 0.54f;
        // A visible close icon pulls the right edge to 12 units left of the icon.
        if (icon != null && icon.isActiveAndEnabled && icon.color.a > 0f)
        {
            var iconBounds = RectTransformUtility.CalculateRelativeRectTransformBounds(
                paper, icon.rectTransform);
            right = Mathf.Min(right, iconBounds.min.x - 12f);
        }
        var textRect = text.rectTransform;

        // Sizes are computed in paper units and converted to the text's own units through its
        // scale relative to the paper. The width never drops below 80, and the 0.001 floor avoids
        // dividing by zero.
        float xScale = Mathf.Abs(paper.InverseTransformVector(
            textRect.TransformVector(Vector3.right)).x);
        textRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal,
            Mathf.Max(80f, right - left) / Mathf.Max(0.001f, xScale));
        float yScale = Mathf.Abs(paper.InverseTransformVector(
            textRect.TransformVector(Vector3.up)).y);
        textRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical,
            (top - bottom) / Mathf.Max(0.001f, yScale));

        Vector3 paperTarget = paper.TransformPoint(new Vector3(
            (left + right) * 0.5f, (bottom + top) * 0.5f, 0f));
        // Shifts the text so its rect center lands on the area's center.
        textRect.position += paperTarget -
            textRect.TransformPoint(textRect.rect.center);
        text.margin = Vector4.zero;
        text.alignment = TextAlignmentOptions.Center;
    }

    static string Path(Transform root, Transform child)
    {
        // Builds a slash-separated path below root. For example, Body under Content under the
        // template gives "Content/Body".
        string path = child.name;
        for (var parent = child.parent; parent != null && parent != root; parent = parent.parent)
            path = parent.name + "/" + path;
        return path;
    }

    void OnEnable()
    {
        // Text already on the note is compacted and fitted whenever the note is enabled.
        if (body != null)
        {
            body.text = CompactMessage(body.text);
            FitBody(body);
        }
        // Claims ownership only when no note is registered.
        if (owner == null) owner = this;
        // The action is built once and kept across disable and enable; OnDestroy disposes it.
        if (clear == null)
        {
            clear = new InputAction("ClearCecilHint", InputActionType.Button, "<Keyboard>/backspace");
            clear.AddBinding("<Gamepad>/buttonEast");
        }
        clear.performed += ClearPressed;
        clear.Enable();
    }

    void OnDisable()
    {
        motion?.Kill();
        // Killing the tween means a note disabled mid slide-out never gets its completion
        // callback, so the release and destroy happen here instead.
        if (closing) { if (owner == this) owner = null; Destroy(gameObject); }
        if (clear != null) { clear.performed -= ClearPressed; clear.Disable(); }
    }

    void OnDestroy()
    {
        clear?.Dispose();
        if (owner == this) owner = null;
    }

    /// <summary>Leaves the key to a text field that is being edited.</summary>
    void ClearPressed(InputAction.CallbackContext context)
    {
        // A Backspace typed into a focused text field is left to that field.
        var selected = EventSystem.current?.currentSelectedGameObject;
        if (selected != null && selected.GetComponent<TMP_InputField>()?.isFocused == true)
            return;
        Dismiss();
    }

    /// <summary>Clears Cecil's pinned instruction.</summary>
    public static void Dismiss()
    {
        // Repeat calls during the slide-out do nothing.
        if (owner == null || owner.closing) return;
        var note = owner;
        note.closing = true;
        // Removing the pending key and requesting a checkpoint keeps the dismissed hint out of the
        // save.
        CardenSave.DeleteKey(PendingKey);
        CardenSave.RequestCheckpoint();
        // The closing note takes no further clicks.
        var group = note.GetComponent<CanvasGroup>();
        if (group != null) group.interactable = group.blocksRaycasts = false;
        note.AnimateTo(0f);
    }
}
