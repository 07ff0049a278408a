/*
 * Keeps a TextMeshPro caption and a child icon image in step with the device the first PlayerInput
 * is using, refreshing every 0.15 s of unscaled time. Initialize must run first: it stores the
 * label and its margin, loads the icon set and creates or reuses the icon child. Bind and BindHint
 * pin the prompt to a given action or a fixed text; otherwise CurrentAction resolves an action
 * from the caption. Refresh then picks a binding through FindBinding and shows a keycap, a gamepad
 * glyph or plain text, rebuilding the label margins to make room.
 */
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

/// One caption + artwork, always reflecting the currently used device.
public sealed class LiveControlPrompt : MonoBehaviour {
    TMP_Text label;
    Image icon;
    ControlPromptIcons icons;
    string caption;
    /// <summary>
    /// Unscaled time at which Update next refreshes; OnEnable zeroes it so a re-enabled prompt
    /// refreshes on its first frame.
    /// </summary>
    float nextRefresh;
    /// <summary>
    /// Label margin captured in Initialize; each Refresh path rebuilds margins from it, so offsets
    /// never accumulate.
    /// </summary>
    Vector4 originalMargin;
    InputAction boundAction;
    /// <summary>
    /// Set by Bind or BindHint and never cleared here; once true, CurrentAction stops resolving
    /// actions from the caption.
    /// </summary>
    bool explicitAction;
    /// <summary>
    /// When non-null, Refresh shows this text as is and skips binding lookup entirely.
    /// </summary>
    string manualHint;
    Image selectedItemIcon;
    Sprite selectedItemSprite;
    bool keyboardKeycap;
    TMP_Text keycapLabel;
    Sprite keycapSprite;

    public Vector4 BaseMargin => originalMargin;

    /// <summary>
    /// Keycap mode draws keyboard bindings as a sliced key sprite with the key name on it, and lets
    /// Refresh proceed without ActionMapManager or any PlayerInput.
    /// </summary>
    public void UseKeyboardKeycap() {
        keyboardKeycap = true;
        keycapSprite = Resources.Load<Sprite>("UI/HomeEditorControlPill");
        Refresh();
    }

    public void SetSelectedItemIcon(Sprite sprite) {
        // Skips work when the sprite is unchanged and is either being cleared or already shown.
        if (selectedItemSprite == sprite && (sprite == null
            || (selectedItemIcon != null && selectedItemIcon.gameObject.activeSelf))) return;
        selectedItemSprite = sprite;
        // Reuses an existing child of this name before creating one, so repeated calls never stack
        // thumbnails.
        if (selectedItemIcon == null && label != null)
            selectedItemIcon = label.transform.Find("Selected editor item thumbnail")
                ?.GetComponent<Image>();
        if (sprite != null && selectedItemIcon == null) {
            var go = new GameObject("Selected editor item thumbnail", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(label.transform, false);
            selectedItemIcon = go.GetComponent<Image>();
            selectedItemIcon.preserveAspect = true;
            selectedItemIcon.raycastTarget = false;
            selectedItemIcon.rectTransform.anchorMin
                = selectedItemIcon.rectTransform.anchorMax = new Vector2(0f, .5f);
            selectedItemIcon.rectTransform.anchoredPosition = new Vector2(18f, 0f);
        }
        if (selectedItemIcon != null) {
            selectedItemIcon.sprite = sprite;
            // Square thumbnail sized to the label height capped at 36: a 50-high label gives
            // 36x36, a 24-high one gives 24x24.
            float size = label.rectTransform.rect.height;
            selectedItemIcon.rectTransform.sizeDelta = Vector2.one * Mathf.Min(36f, size);
            selectedItemIcon.gameObject.SetActive(sprite != null);
        }
        Refresh();
    }

    public void BindHint(string hint) {
        if (explicitAction && manualHint == hint && boundAction == null) return;
        manualHint = hint;
        boundAction = null;
        explicitAction = true;
        Refresh();
    }

    public void Bind(InputAction action, string title) {
        // Text is set here as well as in Refresh, so the new title shows even when Refresh returns
        // early.
        if (explicitAction && manualHint == null && boundAction == action && caption == title) return;
        manualHint = null;
        explicitAction = true;
        boundAction = action;
        caption = title;
        if (label != null) label.text = title;
        Refresh();
    }

    public InputAction CurrentAction() {
        if (explicitAction) return boundAction;
        var manager = ActionMapManager.Instance;
        var actions = manager != null ? manager.RuntimeActions : null;
        if (actions == null) return null;
        // Tries these names in order within the map named by actionMap1Name and returns the first
        // enabled one, or null if none is enabled.
        if (caption == "SELECT") {
            foreach (string name in new[] { "Select", "ContinueStory", "UseAnyTool", "TakePhoto" }) {
                var action = actions.FindAction($"{manager.actionMap1Name}/{name}");
                if (action != null && action.enabled) return action;
            }
            return null;
        }
        if (caption == "INVENTORY") {
            // While the inventory is locked no action is returned, so Refresh leaves the label as
            // it was.
            if (!systemManager.IsInventoryUnlocked) return null;
            foreach (string map in new[] { "UseToolMap", "DefaultMap", "UtilityHandMap" }) {
                var action = actions.FindAction($"{map}/ToggleUtilityHandBtn");
                if (action != null && action.enabled) return action;
            }
            return null;
        }
        // The remaining captions map to fixed actions in MoveMap.
        return actions.FindAction(caption switch {
            "MOVE" => "MoveMap/Move",
            "LOOK" => "MoveMap/Look",
            "JUMP" => "MoveMap/Jump",
            _ => ""
        });
    }

    public void Initialize(TMP_Text text, string actionCaption) {
        label = text;
        caption = actionCaption;
        originalMargin = label.margin;
        icons = Resources.Load<ControlPromptIcons>("UI/ControlPromptIcons");
        var iconParent = label.transform.Find("Active Controller Icon");
        var iconGo = iconParent != null ? iconParent.gameObject
            : new GameObject("Active Controller Icon", typeof(RectTransform), typeof(Image));
        iconGo.transform.SetParent(label.transform, false);
        icon = iconGo.GetComponent<Image>();
        icon.preserveAspect = true;
        icon.raycastTarget = false;
        // Anchored at 83% of the label width, vertically centred, 1.3 times the label's largest
        // font size; hidden until Refresh finds a sprite.
        icon.rectTransform.anchorMin = icon.rectTransform.anchorMax = new Vector2(0.83f, 0.5f);
        icon.rectTransform.sizeDelta = Vector2.one * label.fontSizeMax * 1.3f;
        icon.gameObject.SetActive(false);
        Refresh();
    }

    void OnEnable() => nextRefresh = 0f;
    void Update() {
        if (Time.unscaledTime < nextRefresh) return;
        nextRefresh = Time.unscaledTime + 0.15f;
        Refresh();
    }

    public void Refresh() {
        // The manual hint wins over everything; a shown thumbnail pushes the left margin 40 units
        // to clear it.
        if (manualHint != null && label != null) {
            if (icon != null) icon.gameObject.SetActive(false);
            label.margin = selectedItemSprite != null
                ? originalMargin + new Vector4(40f, 0f, 0f, 0f) : originalMargin;
            label.text = manualHint;
            return;
        }
        // Outside keycap mode an ActionMapManager and at least one PlayerInput are required;
        // keycap mode goes on and treats a missing PlayerInput as keyboard.
        if (label == null || (!keyboardKeycap && (!ActionMapManager.Instance
            || PlayerInput.all.Count == 0))) return;
        var input = PlayerInput.all.Count > 0 ? PlayerInput.all[0] : null;
        // Only the "Gamepad" control scheme of the first player counts as a controller.
        bool controller = input != null && input.currentControlScheme == "Gamepad";
        var action = CurrentAction();
        // With no action the label keeps whatever it last showed.
        if (action == null) return;
        int bindingIndex = FindBinding(action, controller);
        if (bindingIndex < 0) {
            icon.gameObject.SetActive(false);
            label.margin = originalMargin;
            label.text = $"{caption} — Unbound";
            return;
        }
        string path = action.bindings[bindingIndex].effectivePath;
        // Hidden on each pass and shown again only by the keycap branch below.
        if (keycapLabel != null) keycapLabel.gameObject.SetActive(false);
        if (keyboardKeycap && !controller && path.StartsWith("<Keyboard>/") && keycapSprite != null) {
            if (keycapLabel == null) {
                var go = new GameObject("Keyboard Key Label", typeof(RectTransform), typeof(TextMeshProUGUI));
                go.transform.SetParent(icon.transform, false);
                keycapLabel = go.GetComponent<TextMeshProUGUI>();
                keycapLabel.font = label.font;
                keycapLabel.alignment = TextAlignmentOptions.Center;
                keycapLabel.color = new Color(.26f, .2f, .14f);
                keycapLabel.fontStyle = FontStyles.Bold;
                keycapLabel.raycastTarget = false;
                keycapLabel.enableAutoSizing = true;
                keycapLabel.fontSizeMin = 10f;
                keycapLabel.fontSizeMax = label.fontSizeMax;
                keycapLabel.rectTransform.anchorMin = Vector2.zero;
                keycapLabel.rectTransform.anchorMax = Vector2.one;
                keycapLabel.rectTransform.offsetMin = new Vector2(3f, 1f);
                keycapLabel.rectTransform.offsetMax = new Vector2(-3f, -1f);
            }
            // Key side is the label height minus 4, capped at 1.2 times the largest font size,
            // never below 20: height 40 with font 30 gives 36; height 20 gives 16, raised to 20.
            float hKeySide = Mathf.Max(20f, Mathf.Min(label.rectTransform.rect.height - 4f,
                label.fontSizeMax * 1.2f));
            // Pinned 2 units in from the right edge; the right margin grows by the side plus 10 so
            // the caption stops short of the key.
            icon.rectTransform.anchorMin
                = icon.rectTransform.anchorMax = icon.rectTransform.pivot = new Vector2(1f, .5f);
            icon.rectTransform.anchoredPosition = new Vector2(-2f, 0f);
            icon.rectTransform.sizeDelta = Vector2.one * hKeySide;
            icon.sprite = keycapSprite;
            icon.type = Image.Type.Sliced;
            icon.preserveAspect = false;
            icon.color = new Color(.96f, .91f, .8f);
            icon.gameObject.SetActive(true);
            keycapLabel.text = action.GetBindingDisplayString(bindingIndex).ToUpperInvariant();
            keycapLabel.gameObject.SetActive(true);
            label.margin = originalMargin + new Vector4(0f, 0f, hKeySide + 10f, 0f);
            label.text = caption;
            return;
        }
        // Undoes the keycap settings on the shared Image before it shows a glyph.
        if (keyboardKeycap) {
            icon.type = Image.Type.Simple;
            icon.preserveAspect = true;
            icon.color = Color.white;
        }
        // Only controllers get a glyph; with one shown, the right margin becomes 30% of the label
        // width to clear the icon at the 83% anchor.
        var sprite = controller && icons != null
            ? icons.Find(ControlPromptIcons.IconName(path, ControlBindingSettings.ControllerProfile)) : null;
        icon.sprite = sprite;
        icon.gameObject.SetActive(sprite != null);
        label.margin = sprite != null
            ? new Vector4(originalMargin.x, originalMargin.y,
                label.rectTransform.rect.width * .3f, originalMargin.w) : originalMargin;
        string text = controller
            ? ControlPromptIcons.DisplayName(path, ControlBindingSettings.ControllerProfile)
            : path == "<Mouse>/delta" ? "Mouse" : action.GetBindingDisplayString(bindingIndex);
        // Stick presses always append the name in brackets even with a glyph, since that glyph
        // alone is not shown as enough.
        bool stickPress = path.Contains("StickPress") || path.Contains("StickButton");
        label.text = sprite != null && !stickPress ? caption : $"{caption} - ({text})";
    }

    /// <summary>
    /// Skips composite parts and empty paths. For a controller it returns the first &lt;Gamepad&gt;
    /// binding; otherwise it takes the first composite, keyboard or mouse binding but prefers the
    /// first mouse one. With a WASD composite at 0, its parts at 1 to 4 and &lt;Mouse&gt;/delta at
    /// 5, the result is 5. Returns -1 when nothing qualifies.
    /// </summary>
    public static int FindBinding(InputAction action, bool controller) {
        int fallback = -1;
        for (int i = 0; i < action.bindings.Count; i++) {
            var binding = action.bindings[i];
            if (binding.isPartOfComposite || string.IsNullOrEmpty(binding.effectivePath)
                || (controller
                    ? !binding.effectivePath.StartsWith("<Gamepad>")
                    : !(binding.isComposite || binding.effectivePath.StartsWith("<Keyboard>")
                        || binding.effectivePath.StartsWith("<Mouse>")))) continue;
            if (fallback < 0) fallback = i;
            if (!controller && binding.effectivePath.StartsWith("<Mouse>")) {
                fallback = i;
                break;
            }
        }
        return fallback;
    }
}
