/*
 * Builds a wake-up button at runtime inside this UI object and keeps it in step with a
 * SleepManager. Initialize creates a pill with a label and three control hints (a controller icon,
 * a keycap and a mouse picture), then hides it. LateUpdate shows the pill only while the owner
 * sleeps and the pause menu is closed, and rechecks the SleepMap/Select binding every 0.15
 * seconds. Clicking the pill calls owner.TryWakeUp.
 */
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

public sealed class SleepWakePrompt : MonoBehaviour
{
    public const float ReceiptBottom = 0.14f;
    SleepManager owner;
    RectTransform pill; Button button; Image icon, mouseLeft, mouseRight;
    GameObject mouse; TMP_Text key; ControlPromptIcons icons;
    float nextRefresh;

    public void Initialize(SleepManager manager)
    {
        owner = manager;
        // A second call only changes the owner and reuses the pill already built.
        if (pill != null) return;
        Sprite pillSprite = Resources.Load<Sprite>("UI/HomeEditorControlPill");
        Image pillImage = MakeImage("Wake Up Pill", transform, pillSprite);
        pillImage.color = new Color(0.69f, 0.62f, 0.48f, 0.95f);
        pillImage.raycastTarget = true; pill = pillImage.rectTransform;
        // With zero offsets, the pill spans 26–80% of the parent's width and 5.5–12.5% of its
        // height, so it scales with the parent.
        pill.anchorMin = new Vector2(.26f, .055f); pill.anchorMax = new Vector2(.80f, .125f);
        pill.offsetMin = pill.offsetMax = Vector2.zero;
        button = pillImage.gameObject.AddComponent<Button>(); button.targetGraphic = pillImage;
        // With navigation off, the pill is reached only by pointer clicks, not by directional
        // navigation.
        button.navigation = new Navigation { mode = Navigation.Mode.None };
        button.onClick.AddListener(Wake);
        TMP_Text label = MakeLabel("TAP TO WAKE UP", pill);
        Stretch(label.rectTransform, new Vector2(.04f, .08f), new Vector2(.79f, .92f));
        // The font size follows the parent's height when Initialize runs; for example, a parent
        // 1000 units tall gives 33.
        label.fontSize = ((RectTransform)transform).rect.height * .033f; label.fontStyle = FontStyles.Bold;
        icon = MakeImage("Wake Control Icon", pill, null); icon.type = Image.Type.Simple; icon.preserveAspect = true;
        // All three hints share one slot at the right end of the pill, and ApplyBinding decides
        // which of them are shown.
        PositionControl(icon.rectTransform);
        Image light = MakeImage("Wake Keycap", pill, pillSprite); light.color = new Color(.94f, .89f, .78f);
        PositionControl(light.rectTransform);
        key = MakeLabel("", light.transform); Stretch(key.rectTransform, Vector2.zero, Vector2.one);
        key.fontSize = label.fontSize * .62f;
        Image mouseImage = MakeImage("Wake Mouse", pill, pillSprite); mouseImage.color = new Color(.94f, .89f, .78f);
        PositionControl(mouseImage.rectTransform); mouse = mouseImage.gameObject;
        mouseLeft = MakeImage("Left Button", mouseImage.transform, pillSprite); Stretch(mouseLeft.rectTransform, new Vector2(.08f, .57f), new Vector2(.46f, .92f));
        mouseRight = MakeImage("Right Button", mouseImage.transform, pillSprite); Stretch(mouseRight.rectTransform, new Vector2(.54f, .57f), new Vector2(.92f, .92f));
        icons = Resources.Load<ControlPromptIcons>("UI/ControlPromptIcons"); RefreshControl();
        // The pill stays hidden until LateUpdate finds the owner sleeping.
        pill.gameObject.SetActive(false);
    }
    void Wake() { if (owner != null) owner.TryWakeUp(); }
    void LateUpdate()
    {
        if (pill == null || owner == null) return;
        bool visible = owner.isSleeping && !CardenPauseMenu.IsPaused;
        // The pill can be visible but not clickable while CanWakeUp is false.
        pill.gameObject.SetActive(visible); button.interactable = owner.CanWakeUp;
        // Unscaled time keeps the refresh running even when the time scale is zero.
        if (!visible || Time.unscaledTime < nextRefresh) return;
        nextRefresh = Time.unscaledTime + .15f; RefreshControl();
    }
    public void RefreshControl()
    {
        if (pill == null) return;
        // The first PlayerInput is used. Without one, the runtime actions of ActionMapManager are
        // used instead, and the prompt counts as non-controller.
        PlayerInput input = PlayerInput.all.Count > 0 ? PlayerInput.all[0] : null;
        InputActionAsset asset = input != null ? input.actions : ActionMapManager.Instance?.RuntimeActions;
        InputAction action = asset?.FindAction("SleepMap/Select");
        bool controller = input != null && input.currentControlScheme == "Gamepad";
        ApplyBinding(action, controller);
    }
    void ApplyBinding(InputAction action, bool controller)
    {
        // A missing action or binding gives index -1 and an empty path, which leaves no icon and
        // no mouse, and shows a dash on the keycap.
        int index = action != null ? LiveControlPrompt.FindBinding(action, controller) : -1;
        string path = index >= 0 ? action.bindings[index].effectivePath : "";
        // Icons are looked up only for controllers; keyboard and mouse paths are drawn with the
        // keycap or the mouse picture.
        Sprite prompt = controller && icons != null ? icons.Find(ControlPromptIcons.IconName(path, ControlBindingSettings.ControllerProfile)) : null;
        icon.sprite = prompt; icon.gameObject.SetActive(prompt != null);
        bool isMouse = path == "<Mouse>/leftButton" || path == "<Mouse>/rightButton";
        mouse.SetActive(isMouse);
        // The bound mouse button is shown in orange and the other button is dimmed.
        mouseLeft.color = path == "<Mouse>/leftButton" ? new Color(.76f, .43f, .14f) : new Color(.40f, .35f, .29f);
        mouseRight.color = path == "<Mouse>/rightButton" ? new Color(.76f, .43f, .14f) : new Color(.40f, .35f, .29f);
        // The keycap is the key label's parent, and it appears only when neither the icon nor the
        // mouse picture applies.
        key.transform.parent.gameObject.SetActive(prompt == null && !isMouse);
        key.text = index >= 0 ? action.GetBindingDisplayString(index) : "—";
    }
    static void PositionControl(RectTransform rect)
    {
        rect.anchorMin = rect.anchorMax = new Vector2(.88f, .5f); rect.sizeDelta = new Vector2(42f, 50f);
    }
    static void Stretch(RectTransform rect, Vector2 min, Vector2 max)
    {
        rect.anchorMin = min; rect.anchorMax = max; rect.offsetMin = rect.offsetMax = Vector2.zero;
    }
    static Image MakeImage(string name, Transform parent, Sprite sprite)
    {
        GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image)); go.transform.SetParent(parent, false);
        // Raycasts are off by default, so these children never take clicks away from the pill,
        // which Initialize re-enables on its own.
        Image image = go.GetComponent<Image>(); image.sprite = sprite; image.type = Image.Type.Sliced; image.raycastTarget = false;
        return image;
    }
    static TMP_Text MakeLabel(string value, Transform parent)
    {
        GameObject go = new GameObject(value + " Label", typeof(RectTransform), typeof(TextMeshProUGUI)); go.transform.SetParent(parent, false);
        TextMeshProUGUI text = go.GetComponent<TextMeshProUGUI>(); text.font = Resources.Load<TMP_FontAsset>("Fonts/PatrickHand SDF");
        text.text = value; text.color = new Color(.23f, .20f, .16f); text.alignment = TextAlignmentOptions.Center;
        text.raycastTarget = false; text.textWrappingMode = TextWrappingModes.NoWrap; return text;
    }
    /// <summary>
    /// Hides the pill when this component is disabled; LateUpdate shows it again once the component
    /// is re-enabled.
    /// </summary>
    void OnDisable() { if (pill != null) pill.gameObject.SetActive(false); }
}
