/*
 * Shows a full-screen credits roll that pauses play and then either hands control back or loads
 * the start menu. Show creates the single instance. Begin records the time scale, the cursor state
 * and the enabled gameplay actions, disables those actions, builds the overlay UI and swaps the
 * EventSystem's input modules for a fresh UI module. The Roll coroutine scrolls the text,
 * optionally timed by a boat departure preview, then sets Finished and reveals two buttons. Both
 * choices require Finished, and RestoreState puts the recorded state back once, guarded by the
 * static instance, whether it is reached through ContinuePlaying or through destruction.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// The demo's final display: scrolling credits. Continue Playing restores the
/// input, time scale, cursor and HUD exactly as they were. Return to Main Menu
/// saves once and loads a fresh StartMenu session only after the roll has
/// finished.
/// </summary>
public sealed class DemoCredits : MonoBehaviour
{
    /// <summary>
    /// Set only when Roll completes; both ending choices ignore clicks until then.
    /// </summary>
    public bool Finished { get; private set; }
    /// <summary>
    /// True from Show until RestoreState clears the static reference, so a second Show during the
    /// roll does nothing.
    /// </summary>
    public static bool IsActive => instance != null;

    private static DemoCredits instance;
    /// <summary>
    /// Holds only the actions that were enabled before the credits, so restoring them does not
    /// switch on actions that were off.
    /// </summary>
    private readonly List<InputAction> previousActions = new List<InputAction>();
    /// <summary>
    /// Modules this class turned off; only these are re-enabled later.
    /// </summary>
    private readonly List<BaseInputModule> previousModules = new List<BaseInputModule>();
    /// <summary>
    /// Module added to the EventSystem for the credits buttons and destroyed again in RestoreState.
    /// </summary>
    private InputSystemUIInputModule inputModule;
    private float previousTimeScale;
    private CursorLockMode previousCursorLock;
    private bool previousCursorVisible;
    /// <summary>
    /// Returning and continuing are latches; once either is set, both buttons do nothing.
    /// </summary>
    private bool returning;
    private bool continuing;
    /// <summary>
    /// Preview that drives the cinematic timing; null when none was provided or after it has been
    /// finished.
    /// </summary>
    private BoatDeparturePreview departure;

    /// <summary>
    /// Does nothing when credits are already up, outside play mode, or when the required activities
    /// check fails; a null font falls back to the TextMesh Pro default font asset.
    /// </summary>
    public static void Show(TMP_FontAsset font = null)
    {
        if (IsActive || !Application.isPlaying) return;
        if (!DemoRequiredActivities.RequireCompletion()) return;

        instance = new GameObject("Demo Credits", typeof(RectTransform))
            .AddComponent<DemoCredits>();
        instance.Begin(font != null ? font : TMP_Settings.defaultFontAsset);
    }

    /// <summary>
    /// The state is recorded before anything is changed, so RestoreState can put back the exact
    /// prior time scale and cursor.
    /// </summary>
    private void Begin(TMP_FontAsset font)
    {
        previousTimeScale = Time.timeScale;
        previousCursorLock = Cursor.lockState;
        previousCursorVisible = Cursor.visible;

        InputActionAsset actions = ActionMapManager.Instance?.RuntimeActions;
        if (actions != null)
        {
            foreach (InputAction action in actions)
            {
                if (action.enabled) previousActions.Add(action);
            }
            // Enabled actions are recorded one by one, then the whole asset is disabled at once.
            actions.Disable();
        }

        // A time scale of zero pauses scaled time, so Roll advances with unscaled delta time.
        Time.timeScale = 0f;
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
        HUDLogic.Instance?.HideAllHUD();

        Canvas canvas = gameObject.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // A very high sorting order keeps the credits above other screen-space overlay canvases.
        canvas.sortingOrder = 32000;

        CanvasScaler scaler = gameObject.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920, 1080);
        // A match of 0.5 blends width and height scaling against the 1920 by 1080 reference.
        scaler.matchWidthOrHeight = 0.5f;
        gameObject.AddComponent<GraphicRaycaster>();

        CanvasGroup fade = gameObject.AddComponent<CanvasGroup>();
        fade.alpha = 1f;

        GameObject backgroundObject = new GameObject("Background", typeof(RectTransform), typeof(Image));
        backgroundObject.transform.SetParent(transform, false);
        Stretch(backgroundObject.GetComponent<RectTransform>(), Vector2.zero, Vector2.one);
        backgroundObject.GetComponent<Image>().color = new Color(0.035f, 0.045f, 0.035f, 1f);

        GameObject viewport = new GameObject("Credits View", typeof(RectTransform), typeof(RectMask2D));
        viewport.transform.SetParent(transform, false);
        // The viewport masks the scrolling text to a band from 10 to 90 percent across and 17 to
        // 94 percent up, leaving the bottom strip free for the buttons.
        Stretch(viewport.GetComponent<RectTransform>(), new Vector2(0.1f, 0.17f), new Vector2(0.9f, 0.94f));

        TextMeshProUGUI label = new GameObject("Credits Text",
            typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
        label.transform.SetParent(viewport.transform, false);
        label.font = font;
        label.fontSize = 42f;
        label.color = new Color(1f, 0.96f, 0.84f);
        label.alignment = TextAlignmentOptions.Center;
        label.raycastTarget = false;

        // A text asset named DemoCredits in Resources replaces the built-in short message.
        TextAsset creditText = Resources.Load<TextAsset>("DemoCredits");
        label.text = creditText != null
            ? creditText.text
            : "<size=170%>RENLANIA</size>\n\nDEMO CREDITS\n\nThank you for playing.\n\nMore adventures await.";
        label.rectTransform.anchorMin = new Vector2(0f, 0.5f);
        label.rectTransform.anchorMax = new Vector2(1f, 0.5f);
        // Anchored to the viewport's vertical centre and stretched horizontally; the height is the
        // measured text plus 80 units, never below 640.
        label.rectTransform.sizeDelta = new Vector2(0f, Mathf.Max(640f, label.preferredHeight + 80f));

        GameObject choices = new GameObject("Ending Choices",
            typeof(RectTransform), typeof(HorizontalLayoutGroup));
        choices.transform.SetParent(transform, false);
        RectTransform choicesRect = choices.GetComponent<RectTransform>();
        choicesRect.anchorMin = new Vector2(0.12f, 0.08f);
        choicesRect.anchorMax = new Vector2(0.88f, 0.08f);
        choicesRect.sizeDelta = new Vector2(0f, 72f);
        HorizontalLayoutGroup layout = choices.GetComponent<HorizontalLayoutGroup>();
        layout.spacing = 24f;
        layout.childControlWidth = layout.childControlHeight = true;
        layout.childForceExpandWidth = layout.childForceExpandHeight = true;

        Button continueButton = CreateChoice(choices.transform, "Continue Playing", font, ContinuePlaying);
        Button menuButton = CreateChoice(choices.transform, "Return to Main Menu", font, ReturnToMenu);
        // Navigation is a struct, so continueButton keeps its copy and the fields changed below
        // only affect the copy given to menuButton; left and right on each button lead to the
        // other.
        Navigation navigation = new Navigation { mode = Navigation.Mode.Explicit, selectOnLeft = menuButton, selectOnRight = menuButton };
        continueButton.navigation = navigation;
        navigation.selectOnRight = continueButton; navigation.selectOnLeft = continueButton;
        // The buttons stay hidden until Roll finishes.
        menuButton.navigation = navigation; choices.SetActive(false);

        if (EventSystem.current != null)
        {
            // Every enabled input module on the EventSystem is turned off and remembered, so only
            // the added module drives the buttons while the credits show.
            foreach (BaseInputModule module in EventSystem.current.GetComponents<BaseInputModule>())
            {
                if (!module.enabled) continue;
                previousModules.Add(module); module.enabled = false;
            }
            inputModule = EventSystem.current.gameObject.AddComponent<InputSystemUIInputModule>();
            // The default UI actions let the new module work while the gameplay action asset stays
            // disabled.
            inputModule.AssignDefaultActions();
        }

        // The text starts invisible; Roll sets its alpha on its first frame.
        label.alpha = 0f;
        departure = BoatDeparturePreview.RequestForCredits();
        StartCoroutine(Roll(fade, label.rectTransform, viewport.GetComponent<RectTransform>(), choices));
    }

    /// <summary>
    /// Builds one button with an inset label auto-sized between 18 and 30 points; the label ignores
    /// raycasts so clicks reach the button image.
    /// </summary>
    private Button CreateChoice(Transform parent, string caption, TMP_FontAsset font, UnityEngine.Events.UnityAction action)
    {
        GameObject buttonObject = new GameObject(caption, typeof(RectTransform), typeof(Image), typeof(Button));
        buttonObject.transform.SetParent(parent, false);
        buttonObject.GetComponent<Image>().color = new Color(0.22f, 0.29f, 0.17f);

        TextMeshProUGUI label = new GameObject("Label", typeof(RectTransform), typeof(TextMeshProUGUI))
            .GetComponent<TextMeshProUGUI>();
        label.transform.SetParent(buttonObject.transform, false);
        Stretch(label.rectTransform, Vector2.zero, Vector2.one);
        label.rectTransform.offsetMin = new Vector2(16f, 8f); label.rectTransform.offsetMax = new Vector2(-16f, -8f);
        label.font = font; label.fontSize = 30f; label.alignment = TextAlignmentOptions.Center;
        label.enableAutoSizing = true; label.fontSizeMin = 18f; label.fontSizeMax = 30f;
        label.text = caption;
        label.raycastTarget = false;

        Button button = buttonObject.GetComponent<Button>();
        button.onClick.AddListener(action);
        return button;
    }

    /// <summary>
    /// The button parameter is the container holding both choices, which is activated at the end.
    /// </summary>
    private IEnumerator Roll(CanvasGroup fade, RectTransform text, RectTransform viewport, GameObject button)
    {
        Image background = transform.Find("Background").GetComponent<Image>();
        TextMeshProUGUI label = text.GetComponent<TextMeshProUGUI>();
        float waiting = 0f;
        // Waits at most 10 unscaled seconds for the preview camera; if it is still not ready, the
        // preview is finished and the plain roll is used.
        while (departure != null && !departure.CameraReady && waiting < 10f)
        {
            waiting += Time.unscaledDeltaTime;
            yield return null;
        }
        bool cinematic = departure != null && departure.CameraReady;
        if (!cinematic && departure != null) { departure.Finish(); departure = null; }
        // Forcing a canvas update gives the rects their laid-out sizes before the start position
        // is computed.
        fade.alpha = 1f; Canvas.ForceUpdateCanvases();
        // Places the text's centre half of both heights below the viewport centre, so its top edge
        // starts at the viewport's bottom edge; for an 830-unit viewport and 640-unit text, start
        // is -735 and the text rises to 0, centred.
        float start = -(viewport.rect.height + text.rect.height) * 0.5f;
        // Cinematic mode runs 45 seconds in all, the last 17 after the text has faded; the plain
        // roll lasts 12.
        float duration = cinematic ? 45f : 12f, fallbackTime = 0f;
        while (true)
        {
            // In cinematic mode time comes from the preview; otherwise it comes from unscaled time
            // summed here, since scaled time is paused.
            float elapsed = cinematic && departure != null ? departure.Elapsed : fallbackTime;
            float rollDuration = cinematic ? 25f : 12f;
            // SmoothStep eases the scroll in and out and clamps ratios past 1, so after the roll
            // the text stays centred.
            text.anchoredPosition = new Vector2(0f, Mathf.Lerp(start, 0f, Mathf.SmoothStep(0f, 1f, elapsed / rollDuration)));
            // Cinematic text fades in over the first 1.5 seconds and out between 25 and 28
            // seconds; at 26.5 seconds, for example, the fade-out factor is 0.5.
            label.alpha = cinematic ? Mathf.Clamp01(elapsed / 1.5f) * (1f - Mathf.SmoothStep(0f, 1f, (elapsed - 25f) / 3f)) : 1f;
            Color backgroundColor = background.color;
            // The background fades from opaque to 0.12 alpha over the first 2 seconds, letting the
            // preview show through, then fades to zero with the text; plain mode keeps it opaque.
            backgroundColor.a = cinematic ? Mathf.Lerp(1f, 0.12f, Mathf.SmoothStep(0f, 1f, elapsed / 2f)) * (1f - Mathf.SmoothStep(0f, 1f, (elapsed - 25f) / 3f)) : 1f;
            background.color = backgroundColor;
            if (elapsed >= duration) break;
            yield return null;
            // Time is added after the yield, so the first frame is drawn at zero.
            fallbackTime += Time.unscaledDeltaTime;
        }
        text.anchoredPosition = Vector2.zero;
        Finished = true;
        button.SetActive(true);
        // Child 0 of the container is Continue Playing, so it gets the initial focus for keyboard
        // and gamepad.
        EventSystem.current?.SetSelectedGameObject(button.transform.GetChild(0).gameObject);
    }

    /// <summary>
    /// Disabling the actions again every frame undoes any other script enabling them during the
    /// roll; ContinuePlaying sets enabled to false so this stops first.
    /// </summary>
    private void LateUpdate()
    {
        // Keep gameplay input disabled while the credits are shown.
        ActionMapManager.Instance?.RuntimeActions?.Disable();
    }

    /// <summary>
    /// Saves through SaveNow and CompletePendingWrites and sets the time scale to 1 before the
    /// async load; if the StartMenu scene cannot be loaded, the credits stay up.
    /// </summary>
    public void ReturnToMenu()
    {
        if (!Finished || returning || continuing) return;
        if (!Application.CanStreamedLevelBeLoaded("StartMenu")) return;
        returning = true;
        departure?.Finish();
        departure = null;
        CardenSave.SaveNow();
        CardenSave.CompletePendingWrites();
        Time.timeScale = 1f;
        SceneManager.LoadSceneAsync("StartMenu");
    }

    public void ContinuePlaying()
    {
        if (!Finished || returning || continuing) return;
        continuing = true;
        // Disabling stops LateUpdate from turning the actions off again before the deferred
        // Destroy takes effect at the end of the frame.
        enabled = false;
        // RestoreState clears the instance here, so the later call from OnDestroy returns early
        // and the state is restored once.
        RestoreState();
        LetterTableManager.Instance?.CloseLetterTable();
        ToolSystem.Instance?.OnClose();
        HUDLogic.Instance?.ShowAllHUD();
        if (playerMovement.Instance != null)
        {
            playerMovement.Instance.CanMove = true;
            playerMovement.Instance.CanLook = true;
        }
        Destroy(gameObject);
    }

    /// <summary>
    /// Also covers destruction after ReturnToMenu, where returning is set.
    /// </summary>
    private void OnDestroy()
    {
        RestoreState();
    }

    private void RestoreState()
    {
        // Makes the restore run only for the live instance, and only once.
        if (instance != this) return;
        departure?.Finish();
        departure = null;
        instance = null;
        if (inputModule != null)
        {
            inputModule.enabled = false;
            Destroy(inputModule);
        }
        foreach (BaseInputModule module in previousModules)
        {
            if (module != null) module.enabled = true;
        }
        // After Return to Main Menu the gameplay actions stay off, and the time scale, cursor lock
        // and visibility are forced to 1, unlocked and shown for the menu.
        if (!returning)
        {
            foreach (InputAction action in previousActions) action.Enable();
        }
        Time.timeScale = returning ? 1f : previousTimeScale;
        Cursor.lockState = returning ? CursorLockMode.None : previousCursorLock;
        Cursor.visible = returning || previousCursorVisible;
    }

    /// <summary>
    /// Anchors the rect to the given fraction box with zero offsets, so it fills that box exactly.
    /// </summary>
    private static void Stretch(RectTransform rect, Vector2 min, Vector2 max)
    {
        rect.anchorMin = min; rect.anchorMax = max;
        rect.offsetMin = rect.offsetMax = Vector2.zero;
    }
}
