/*
 * Places a binding prompt to the right of a photo row's caption while the photo is unrevealed. The
 * prompt is a controller glyph, a pill with the binding text, or a pill with a darker square
 * marking the pressed mouse button. Configure stores the caption and the hidden flag, builds the
 * child objects once and draws the prompt. Update redraws it every 0.15 s, so control-scheme,
 * binding and hint-setting changes appear without another Configure call. When no prompt is shown,
 * the caption's margin goes back to zero so the text gets its full width again.
 */
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

/// <summary>Shows a monochrome Select control beside hidden photo text.</summary>
public sealed class PhotoRevealControl : MonoBehaviour
{
    private TMP_Text caption;
    private TMP_Text key;
    private Image icon;
    private Image mouseButton;
    private bool unrevealed;
    private float nextRefresh;

    /// <summary>Links the prompt with a photo row's caption.</summary>
    public void Configure(TMP_Text text, bool hiddenPhoto)
    {
        caption = text;
        unrevealed = hiddenPhoto;
        // Children are built only on the first call, and later calls reuse them; the caption must
        // be non-null here because its font is copied onto the label.
        if (icon == null)
        {
            icon = new GameObject("Reveal Select Control", typeof(RectTransform), typeof(Image))
                .GetComponent<Image>();
            icon.transform.SetParent(transform, false);
            icon.raycastTarget = false;
            mouseButton = new GameObject("Pressed Mouse Button", typeof(RectTransform), typeof(Image))
                .GetComponent<Image>();
            mouseButton.transform.SetParent(icon.transform, false);
            mouseButton.raycastTarget = false;
            key = new GameObject("Binding Label", typeof(RectTransform), typeof(TextMeshProUGUI))
                .GetComponent<TMP_Text>();
            key.transform.SetParent(icon.transform, false);
            // Inherit the live guidebook font asset every enabled page uses.
            key.font = caption.font;
            key.color = Color.white;
            key.alignment = TextAlignmentOptions.Center;
            key.raycastTarget = false;
            key.rectTransform.anchorMin = Vector2.zero;
            key.rectTransform.anchorMax = Vector2.one;
            key.rectTransform.offsetMin = key.rectTransform.offsetMax = Vector2.zero;
        }
        Refresh();
    }

    private void Update()
    {
        // The throttle uses unscaled time, so prompts keep updating while timeScale is zero;
        // nextRefresh starts at 0, so the first Update refreshes at once.
        if (Time.unscaledTime < nextRefresh)
        {
            return;
        }
        nextRefresh = Time.unscaledTime + 0.15f;
        Refresh();
    }

    /// <summary>Uses the active PlayerInput family: pad/keyboard, or Reset's standard mouse glyphs.</summary>
    public void Refresh()
    {
        if (icon == null || caption == null)
        {
            return;
        }
        InputAction select = ActionMapManager.Instance?.RuntimeActions?.FindAction(
            "FieldGuideMap/Select", false);
        // Controller mode depends only on the first PlayerInput and needs its scheme to be named
        // exactly "Gamepad".
        bool controller = PlayerInput.all.Count > 0
            && PlayerInput.all[0].currentControlScheme == "Gamepad";
        // -1 means no usable binding, and the check below then hides the prompt.
        int binding = select != null ? LiveControlPrompt.FindBinding(select, controller) : -1;
        // Only an unrevealed photo is clickable/revealable. Respect Accessibility's hint setting and never invent missing input.
        bool show = unrevealed && LiveControlPromptRow.ShowControlHints && binding >= 0;
        icon.gameObject.SetActive(show);
        if (!show)
        {
            // Clearing the margin gives back the space that the shown prompt reserves at the
            // caption's right edge.
            caption.margin = Vector4.zero;
            return;
        }

        string path = select.bindings[binding].effectivePath;
        ControlPromptIcons artwork = Resources.Load<ControlPromptIcons>("UI/ControlPromptIcons");
        // Glyph art is looked up only in controller mode, so keyboard and mouse bindings always
        // fall back to the pill sprite.
        Sprite prompt = controller && artwork != null
            ? artwork.Find(ControlPromptIcons.IconName(path, ControlBindingSettings.ControllerProfile))
            : null;
        bool mouse = path == "<Mouse>/leftButton" || path == "<Mouse>/rightButton";
        // Example: a 50-unit caption gives height 40, so the icon is centred 24 left of the right
        // edge, spans 4 to 44 from that edge (26 wide for mouse), and the 54 margin leaves a
        // 10-unit gap.
        float height = caption.rectTransform.rect.height * 0.8f;
        icon.rectTransform.anchorMin = icon.rectTransform.anchorMax = new Vector2(1f, 0.5f);
        icon.rectTransform.anchoredPosition = new Vector2(-height * 0.6f, 0f);
        icon.rectTransform.sizeDelta = new Vector2(mouse ? height * 0.65f : height, height);
        icon.sprite = prompt != null
            ? prompt
            : Resources.Load<Sprite>("UI/HomeEditorControlPill");
        // The pill is sliced so it stretches to the icon rect; a glyph is simple and keeps its
        // aspect ratio.
        icon.type = prompt != null ? Image.Type.Simple : Image.Type.Sliced;
        icon.preserveAspect = prompt != null;
        icon.color = Color.white;
        caption.margin = new Vector4(0f, 0f, height * 1.35f, 0f);

        // The grey square sits 0.14·height left or right of centre in the upper half to mark which
        // mouse button is bound.
        mouseButton.gameObject.SetActive(mouse);
        mouseButton.color = new Color(0.35f, 0.35f, 0.35f, 1f);
        mouseButton.rectTransform.sizeDelta = new Vector2(height * 0.2f, height * 0.3f);
        mouseButton.rectTransform.anchoredPosition =
            new Vector2(height * (path == "<Mouse>/rightButton" ? 0.14f : -0.14f), height * 0.2f);
        // The text label appears only on the plain pill, because glyphs and mouse shapes carry no
        // text.
        key.gameObject.SetActive(!mouse && prompt == null);
        key.fontSize = height * 0.42f;
        key.text = select.GetBindingDisplayString(binding);
    }
}
