/*
 * Drives the game's on-screen HUD. It slides the left, right and bottom panels between captured
 * resting positions and hidden offsets with DOTween, and fills the three-slot widget bar with
 * sprites, labels and a durability readout for the current WidgetHUDState. Other scripts set
 * currentWidgetHUD and then call widgetBarUpdate, which also rewrites the help overlay labels and
 * asks WidgetLogic to resync. Every frame, LateUpdate swaps in navigation faces, hides the widget
 * bar while the home editor is open, rebuilds the control glyphs from live input bindings, and
 * hides the held card and control displays during a dialogue. Update tints the frosted widget
 * background toward night, pulses the health slot at low tool durability and refreshes the
 * gardening percentages. Resting positions must be recorded before any panel move, so every move
 * method captures them first.
 */
using DG.Tweening;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using Ink.Runtime;
#region HUDLogic
public class HUDLogic : MonoBehaviour
{
    #region state
    /// <summary>
    /// Chooses which sprites, labels and durability readout the widget bar shows. None turns all
    /// three slots off. WidgetStateForTool maps tools into these values, and GetCurrentWidgetState
    /// maps them out to WidgetLogic's own enum.
    /// </summary>
    public enum WidgetHUDState
    {
        None,
        Default,
        Fishing,
        Axe,
        PickAxe,
        Shovel,
        SlingShot,
        CraftingTable,
        Gardening,
        WateringCan,
        HomeEditor,
        Net,
        Hammer
    }

    /// <summary>
    /// Last requested bottom-panel offset, so RequestBottomHUDMove can ignore a repeat. Half drops
    /// the panel 100 units and Full drops it by transitionOffset.
    /// </summary>
    private enum BottomHUDState { None, Half, Full }

    /// <summary>
    /// Seconds per panel slide. The refresh coroutines wait exactly this long before redrawing, so
    /// the redraw happens while the panel is out of view.
    /// </summary>
    public float animationDuration = 0.25f;
    /// <summary>
    /// Anchored-unit distance a panel travels when hidden: the left panel moves left, the right
    /// panel moves right, and the bottom panel moves down.
    /// </summary>
    public float transitionOffset = 250f;
    #endregion

    [Header("Widget HUD State")]
    public WidgetHUDState currentWidgetHUD = WidgetHUDState.Default;
    /// <summary>
    /// Per-slot control hint images and key labels, found or created lazily by
    /// RefreshWidgetControlGlyphs. Indices 0 to 2 match widgetSlot1 to widgetSlot3.
    /// </summary>
    private readonly Image[] widgetControlGlyphs = new Image[3];
    private readonly TextMeshProUGUI[] widgetKeyLabels = new TextMeshProUGUI[3];

    #region add gameobject reference here
    public GameObject currentPlotObject;
    /// <summary>
    /// Set in Awake and cleared in OnDestroy. A second HUDLogic destroys its own GameObject instead
    /// of replacing this one.
    /// </summary>
    public static HUDLogic Instance { get; private set; }
    public ActionMapManager ActionMapManagerScript;
    public HelpOverLayLogic HelpOverLayLogicScript;
    public FarmPlotLockHandler FarmPlotLockHandlerScript;

    /// <summary>
    /// The tool card whose durability the bar shows. Every widgetBarUpdate resets it to null, and
    /// only the tool states set it again, so ChangeDurability does nothing in Default, Gardening
    /// and the other non-tool states.
    /// </summary>
    private CardID currentToolSO;

    public CardID axeCard;
    public CardID pickaxeCard;
    public CardID shovelCard;
    public CardID fishingRodCard;

    /// <summary>
    /// Reads 0 when no tool card is active.
    /// </summary>
    public int CurrentDurability => currentToolSO != null ? currentToolSO.durability : 0;

    public GameObject RightHUD;
    public GameObject LeftHUD;
    public GameObject BottomHUD;
    /// <summary>
    /// Resting anchored positions, each recorded once by CaptureHUDRestingPositions. The matching
    /// flags stop a later call from recording a hidden or mid-slide coordinate over the real one.
    /// </summary>
    private Vector3 origPosLeft;
    private Vector3 origPosRight;
    private Vector3 origPosBottom;
    private bool leftPositionCaptured;
    private bool rightPositionCaptured;
    private bool bottomPositionCaptured;
    /// <summary>
    /// The running slide tween for each panel, kept so the next move can kill it before starting
    /// its own.
    /// </summary>
    private Tween leftPanelMotion;
    private Tween rightPanelMotion;
    private Tween bottomPanelMotion;

    public GameObject HeldCard;
    public GameObject LeftMenu;
    public bool confirmInteract;

    [Header("Water Can")]
    public WaterCanStorage waterCanData;
    public GameObject craftingHUD;
    public Animator craftTableHUDAnimator;
    public Image widgetSlot1;
    public Image widgetSlot2;
    public Image widgetSlot3;
    private ControlPromptIcons widgetControlIcons;
    private Sprite widgetKeycapSprite;
    public Sprite widgetFishing1;
    public Sprite widgetFishing2;
    public Sprite widgetFishing3;
    public Sprite widgetDefault1;
    public Sprite widgetDefault2;
    public Sprite widgetDefault3;
    public Sprite widgetPlaceHolder;
    public Sprite widgetCamera1;
    public Sprite widgetCamera2;
    public Sprite widgetCamera3;
    public Sprite widgetAxe1;
    public Sprite widgetAxe2;
    public Sprite widgetAxe3;
    public Sprite widgetPickAxe1;
    public Sprite widgetPickAxe2;
    public Sprite widgetHealth;
    public Sprite widgetShovel1;
    public Sprite widgetShovel2;
    public Sprite widgetShovel3;
    public Sprite widgetSlingShot1;
    public Sprite widgetSlingShot2;
    public Sprite widgetSlingShot3;
    public Sprite widgetGardening1;
    public Sprite widgetGardening2;
    public Sprite widgetGardening3;
    public Sprite widgetEditor1;
    public Sprite widgetEditor2;
    public Sprite widgetEditor3;
    public GameObject widget1TextObj;
    public TextMeshProUGUI widget1Text;
    public GameObject widget2TextObj;
    public TextMeshProUGUI widget2Text;
    public GameObject widget3TextObj;
    public TextMeshProUGUI widget3Text;
    public Sprite widgetWaterCanFull;
    public Sprite widgetWaterCanEmpty;
    public Image revealCardMainImageIcon;
    public Sprite fishReveal1;
    public Sprite fishReveal2;
    public Sprite fishReveal3;
    public Sprite fishReveal4;
    public Sprite fishReveal5;
    public Sprite WidgetCrafting;
    public Sprite WidgetCraftCooking;
    public GameObject toolDurabilityLabelGO;
    public TextMeshProUGUI toolDurabilityLabel;
    public int health = 100;

    /// <summary>
    /// Starts at None, so the bottom panel is assumed to be at rest until a request says otherwise.
    /// </summary>
    private BottomHUDState currentBottomState;
    /// <summary>
    /// Cached rounded percentage and formatted text for the two gardening readouts. The text starts
    /// null, so the first UpdatePercentText call always formats.
    /// </summary>
    private int displayedWaterPercent = int.MinValue;
    private int displayedGrowthPercent = int.MinValue;
    private string waterPercentText;
    private string growthPercentText;
    /// <summary>
    /// Low-durability heart pulse, with the heart transform and its pre-pulse scale so
    /// StopRodHealthPulse can put the scale back.
    /// </summary>
    private Tween lowRodHealthPulse;
    private RectTransform pulsingHeart;
    private Vector3 restingHeartScale;
    /// <summary>
    /// One refill pulse per watering-can slot, with the slot transform and its scale from before
    /// the pulse for restoring.
    /// </summary>
    private readonly Tween[] waterRefillPulses = new Tween[3];
    private readonly RectTransform[] waterPulseIcons = new RectTransform[3];
    private readonly Vector3[] waterPulseScales = new Vector3[3];
    private Image frostedWidgetBackground;
    /// <summary>
    /// Gates for the right HUD and the held-card menu, created on the first hide request. Both are
    /// hidden and shown under the editorWidgetOwner key.
    /// </summary>
    private CanvasVisibilityGate editorWidgetVisibility;
    private CanvasVisibilityGate editorHeldCardVisibility;
    /// <summary>
    /// Gates hidden for a dialogue under this component's key. A HashSet ignores a gate that has
    /// already been added, so RestoreConversationHUD unhides each gate once.
    /// </summary>
    private readonly HashSet<CanvasVisibilityGate> conversationHiddenHUD = new HashSet<CanvasVisibilityGate>();
    private readonly object editorWidgetOwner = new object();
    /// <summary>
    /// Last navigation-face decision. LateUpdate redraws the bar only when this value flips.
    /// </summary>
    private bool showingNavigationWidgets;

    // function to move a panel with duration. Be sure to KILL the previous tween so we don't constrain live HUD setup.

    private void MovePanel(GameObject panel, Vector3 destination, Ease ease, ref Tween motion)
    {
        // Killing the previous tween first stops two tweens from fighting over one anchored
        // position. The handle is cleared even when the panel is null.
        motion?.Kill();
        motion = null;
        if (panel == null) return;
        RectTransform rect = (RectTransform)panel.transform;
        // While this component is disabled or inactive, the panel jumps straight to the
        // destination instead of tweening.
        if (!isActiveAndEnabled) { rect.anchoredPosition3D = destination; return; }
        // Marked non-recyclable so the stored handle never points at a reused tween. Linked to the
        // panel so that destroying the panel kills the tween.
        motion = rect.DOAnchorPos3D(destination, animationDuration)
            .SetEase(ease)
            .SetRecyclable(false)
            .SetLink(panel, LinkBehaviour.KillOnDestroy);
    }

    /// <summary>
    /// Kills all three slides without snapping them, so each panel stays wherever it was
    /// mid-motion. OnDisable and OnDestroy call this.
    /// </summary>
    private void StopPanelMotion()
    {
        leftPanelMotion?.Kill();
        rightPanelMotion?.Kill();
        bottomPanelMotion?.Kill();
        leftPanelMotion = rightPanelMotion = bottomPanelMotion = null;
    }

    private void CaptureHUDRestingPositions()
    {
        // Capture each panel's current resting position on first use instead of
        // depending on Start, which only runs after this HUD is enabled.
        if (!leftPositionCaptured && LeftHUD != null)
        {
            origPosLeft = ((RectTransform)LeftHUD.transform).anchoredPosition3D;
            leftPositionCaptured = true;
        }
        if (!rightPositionCaptured && RightHUD != null)
        {
            origPosRight = ((RectTransform)RightHUD.transform).anchoredPosition3D;
            rightPositionCaptured = true;
        }
        if (!bottomPositionCaptured && BottomHUD != null)
        {
            origPosBottom = ((RectTransform)BottomHUD.transform).anchoredPosition3D;
            bottomPositionCaptured = true;
        }
    }

    /// <summary>
    /// Runs every LateUpdate. For each slot it makes sure a glyph image and a key label exist, then
    /// shows either a controller icon or a keycap sprite carrying the binding's display text for
    /// the matching Widget1 to Widget3 action. Both assets are loaded from Resources once and then
    /// cached.
    /// </summary>
    private void RefreshWidgetControlGlyphs()
    {
        if (widgetControlIcons == null) widgetControlIcons = Resources.Load<ControlPromptIcons>("UI/ControlPromptIcons");
        if (widgetKeycapSprite == null) widgetKeycapSprite = Resources.Load<Sprite>("UI/HomeEditorControlPill");

        ActionMapManager manager = ActionMapManager.Instance;
        UnityEngine.InputSystem.PlayerInput input = manager != null ? manager.GetComponent<UnityEngine.InputSystem.PlayerInput>() : null;
        // Falls back to the first PlayerInput in the scene when the manager has none attached.
        if (input == null && UnityEngine.InputSystem.PlayerInput.all.Count > 0) input = UnityEngine.InputSystem.PlayerInput.all[0];
        // Only a scheme named exactly "Gamepad" counts as a controller; any other scheme is
        // treated as keyboard.
        bool gamepad = input != null && input.currentControlScheme == "Gamepad";
        // The HUD persists beside modal menus. Only its base state owns
        // keyboard labels; it must not follow menus or change with the tool inventory.
        bool visible = LiveControlPromptRow.ShowControlHints &&
                       manager != null && input != null && !CardenPauseMenu.IsPaused && !ControlBindingSettings.IsListening &&
                       (DialogueManager.Instance == null || !DialogueManager.Instance.IsDialogueActive) &&
                       (DialogManager.Instance == null || !DialogManager.Instance.dialogueIsPlaying) &&
                       currentWidgetHUD == WidgetHUDState.Default;

        Image[] slots = { widgetSlot1, widgetSlot2, widgetSlot3 };
        for (int index = 0; index < slots.Length; ++index)
        {
            Image slot = slots[index];
            if (slot == null) continue;
            Image glyph = widgetControlGlyphs[index];
            // Glyph setup runs once per slot. It reuses a child named "Widget Action Glyph" if the
            // slot already has one and creates it otherwise. The slot itself is resized to 218
            // square at the same time.
            if (glyph == null)
            {
                // Keep the base telegraph without depending on one fragile
                // authored prefab child.
                slot.rectTransform.sizeDelta = Vector2.one * 218f;
                Transform existingGlyph = slot.transform.Find("Widget Action Glyph");
                glyph = existingGlyph != null ? existingGlyph.GetComponent<Image>() : null;
                if (glyph == null)
                {
                    GameObject glyphObject = new GameObject("Widget Action Glyph", typeof(RectTransform), typeof(Image));
                    glyphObject.transform.SetParent(slot.transform, false);
                    glyph = glyphObject.GetComponent<Image>();
                }
                widgetControlGlyphs[index] = glyph;
                glyph.preserveAspect = true;
                glyph.raycastTarget = false;
                RectTransform rect = glyph.rectTransform;
                // Anchors and pivots the glyph at the slot's top-right corner, 80 units square and
                // inset 4 units.
                rect.anchorMin = rect.anchorMax = rect.pivot = Vector2.one;
                rect.sizeDelta = Vector2.one * 80f;
                rect.anchoredPosition = new Vector2(-4f, -4f);
            }

            // The slot's own telegraph encloses the whole Widget-N keycap. One
            // glyph is shown: a keyboard keycap or a real controller strip.
            TextMeshProUGUI label = widgetKeyLabels[index];
            // The label is created once as a child of the glyph and stretched inside it with a
            // 6-unit margin. Its font comes from the first TMP text under the same canvas,
            // inactive ones included, and otherwise from the TMP default font asset.
            if (label == null)
            {
                GameObject labelObject = new GameObject("Widget Key Label", typeof(RectTransform), typeof(TextMeshProUGUI));
                labelObject.transform.SetParent(glyph.transform, false);
                label = widgetKeyLabels[index] = labelObject.GetComponent<TextMeshProUGUI>();
                Canvas canvas = slot.GetComponentInParent<Canvas>();
                TMP_Text sibling = canvas != null ? canvas.GetComponentInChildren<TMP_Text>(true) : null;
                label.font = sibling != null ? sibling.font : TMP_Settings.defaultFontAsset;
                label.rectTransform.anchorMin = Vector2.zero;
                label.rectTransform.anchorMax = Vector2.one;
                label.rectTransform.offsetMin = Vector2.one * 6f;
                label.rectTransform.offsetMax = Vector2.one * -6f;
                label.alignment = TextAlignmentOptions.Center;
                label.fontSize = label.fontSizeMax = 56f;
                label.fontSizeMin = 22f;
                // Autosizing between 22 and 56 lets longer binding names shrink to fit the keycap.
                label.enableAutoSizing = true;
                label.fontStyle = FontStyles.Bold;
                label.color = new Color(0.26f, 0.20f, 0.14f);
                label.raycastTarget = false;
            }

            Sprite icon = null;
            string keyText = null;
            // When hints are hidden, icon and keyText stay null, so both the glyph and the label
            // are switched off below.
            if (visible && manager.RuntimeActions != null)
            {
                // Widget 1–3 are same-named tool shortcuts. Each action carries
                // an effective binding in every action map, so this reads the
                // shared live binding rather than maintaining a second
                // widget-state-specific key table.
                foreach (UnityEngine.InputSystem.InputActionMap map in manager.RuntimeActions.actionMaps)
                {
                    string actionName = "Widget" + (index + 1);
                    // Passing false makes a missing action come back as null instead of throwing.
                    UnityEngine.InputSystem.InputAction action = map.FindAction(actionName, false);
                    // Skips any map whose action is not a widget shortcut, is not available on the
                    // current device, or has no binding for it. The first map that passes decides
                    // the glyph.
                    if (!ControlPromptCatalog.IsWidgetShortcut(action) || !ControlPromptCatalog.IsAvailable(action, gamepad)) continue;
                    int bindingIndex = LiveControlPrompt.FindBinding(action, gamepad);
                    if (bindingIndex < 0) continue;
                    // On gamepad, the icon name is built from the binding's effective path and the
                    // selected controller profile.
                    if (gamepad)
                    {
                        // Without a controller icon, fall back to a keycap
                        // carrying the binding's display name.
                        icon = widgetControlIcons != null ? widgetControlIcons.Find(ControlPromptIcons.IconName(action.bindings[bindingIndex].effectivePath, ControlBindingSettings.ControllerProfile)) : null;
                        if (icon == null)
                        {
                            icon = widgetKeycapSprite;
                            keyText = ControlPromptIcons.DisplayName(action.bindings[bindingIndex].effectivePath, ControlBindingSettings.ControllerProfile);
                        }
                        break;
                    }
                    // Keyboard always uses the keycap with the upper-cased display string, so a
                    // binding shown as "e" reads "E".
                    icon = widgetKeycapSprite;
                    keyText = action.GetBindingDisplayString(bindingIndex).ToUpperInvariant();
                    break;
                }
            }
            // Having a label means a keycap: a sliced sprite, a cream tint and no aspect lock. On
            // gamepad the keycap widens to 120 so a longer controller name fits. Without a label,
            // the icon keeps its aspect at 80 square.
            bool hasLabel = keyText != null;
            glyph.sprite = icon;
            glyph.type = hasLabel ? Image.Type.Sliced : Image.Type.Simple;
            glyph.preserveAspect = !hasLabel;
            glyph.color = hasLabel ? new Color(0.96f, 0.91f, 0.80f) : Color.white;
            glyph.rectTransform.sizeDelta = new Vector2(gamepad && hasLabel ? 120f : 80f, 80f);
            label.text = keyText ?? "";
            label.gameObject.SetActive(keyText != null);
            // The glyph hides whenever no sprite was found, including when the keycap sprite
            // failed to load.
            glyph.gameObject.SetActive(icon != null);
        }
    }
    #endregion

    #region  ----------------CRAFTING TABLE HUD INTERACTION----------------
    /// <summary>
    /// Clears both the Next and Back animator bools.
    /// </summary>
    public void CraftTableNextAnim()
    {
        craftTableHUDAnimator.SetBool("Back", false);
        craftTableHUDAnimator.SetBool("Next", false);
    }

    /// <summary>
    /// Does nothing when no crafting table instance exists.
    /// </summary>
    public void CraftTableFailedAnim()
    {
        craftingTable.Instance?.ShowCraftFailure();
    }

    public void CraftTableBackAnim()
    {
        craftTableHUDAnimator.SetBool("Next", false);
        craftTableHUDAnimator.SetBool("Back", false);
    }

    public void CraftTableCloseAnim()
    {
        craftTableHUDAnimator.SetBool("Close", false);
    }

    public void CraftTableCraftCardAnim()
    {
        craftTableHUDAnimator.SetBool("Sleeve", false);
    }

    /// <summary>
    /// Clears the navigation, result and Sleeve bools in one call. Returns at once when no animator
    /// is assigned.
    /// </summary>
    public void ResetCraftingAnimationParameters()
    {
        if (craftTableHUDAnimator == null) return;

        craftTableHUDAnimator.SetBool("Next", false);
        craftTableHUDAnimator.SetBool("Back", false);
        craftTableHUDAnimator.SetBool("resultFail", false);
        craftTableHUDAnimator.SetBool("resultSuccess", false);
        craftTableHUDAnimator.SetBool("Sleeve", false);
    }
    #endregion

    /// <summary>
    /// Runs after Awake has already captured resting positions. It sets up canvas and background
    /// presentation, then forces the Default widget state and draws the bar.
    /// </summary>
    void Start()
    {
        // These graphical assets are authored at 1080p. The production HUD owns
        // this exact frozen-glass presentation policy; duplicating it in every
        // transient late-stage object would be brittle and expose no added feature.
        Canvas hudCanvas = widgetSlot1 != null && widgetSlot1.canvas != null ? widgetSlot1.canvas.rootCanvas : null;
        // Pixel-perfect is turned on only for a root canvas in screen-space overlay mode.
        if (hudCanvas != null && hudCanvas.renderMode == RenderMode.ScreenSpaceOverlay)
            hudCanvas.pixelPerfect = true;

        // The frosted material goes onto an Image named "Background" beside widgetSlot1. The
        // material's colour is reset to white so UpdateWidgetGlassTint can start from a neutral
        // base.
        Transform widgetBackgroundTransform = widgetSlot1 != null ? widgetSlot1.transform.parent.Find("Background") : null;
        Material frostedWidgetMaterial = Resources.Load<Material>("UI/FrostedWidget");
        if (widgetBackgroundTransform != null && frostedWidgetMaterial != null &&
            widgetBackgroundTransform.TryGetComponent<Image>(out Image widgetBackground))
        {
            widgetBackground.material = frostedWidgetMaterial;
            widgetBackground.color = Color.white;
        }

        // Panels captured in Awake are skipped here. Only a panel that was unassigned then gets
        // recorded now.
        CaptureHUDRestingPositions();
        currentWidgetHUD = WidgetHUDState.Default;
        widgetBarUpdate();
    }

    #region ----------------HUD INTERACTION----------------
    // Left - Right - Bottom HUD movements
    public void MoveLeftSideHUD(bool toHidden)
    {
        CaptureHUDRestingPositions();
        // For example, with transitionOffset 250 and a resting x of 40, the hidden target is x
        // -210; showing always returns to the exact captured position.
        Vector3 destination = toHidden ? origPosLeft + new Vector3(-transitionOffset, 0, 0) : origPosLeft;
        MovePanel(LeftHUD, destination, Ease.OutCubic, ref leftPanelMotion);
    }

    public void MoveRightSideHUD(bool toHidden)
    {
        CaptureHUDRestingPositions();
        Vector3 destination = toHidden ? origPosRight + new Vector3(transitionOffset, 0, 0) : origPosRight;
        MovePanel(RightHUD, destination, Ease.OutCubic, ref rightPanelMotion);
    }

    public void MoveBottomSideHUD(bool toHidden)
    {
        CaptureHUDRestingPositions();
        Vector3 destination = toHidden ? origPosBottom + new Vector3(0, -transitionOffset, 0) : origPosBottom;
        MovePanel(BottomHUD, destination, Ease.OutCubic, ref bottomPanelMotion);
    }

    /// <summary>
    /// Uses a fixed 100-unit drop and, unlike RequestBottomHUDMove, leaves currentBottomState
    /// unchanged.
    /// </summary>
    public void MoveBottomSideHalfHUD(bool toHidden)
    {
        CaptureHUDRestingPositions();
        float verticalOffset = 100;
        Vector3 destination = toHidden ? origPosBottom + new Vector3(0, -verticalOffset, 0) : origPosBottom;
        MovePanel(BottomHUD, destination, Ease.InOutQuad, ref bottomPanelMotion);
    }

    /// <summary>
    /// Passes false, so all three panels slide back to their resting positions.
    /// </summary>
    public void HideMainHUD()
    {
        MoveLeftSideHUD(false);
        MoveRightSideHUD(false);
        MoveBottomSideHUD(false);
    }

    /// <summary>
    /// Passes true, so all three panels slide out by transitionOffset.
    /// </summary>
    public void ShowMainHUD()
    {
        MoveLeftSideHUD(true);
        MoveRightSideHUD(true);
        MoveBottomSideHUD(true);
    }

    public void refreshBottomHUD()
    {
        StartCoroutine(BottomHUDRefresh());
    }

    /// <summary>
    /// Slides the bottom panel out and waits one animationDuration so the slide can finish. It then
    /// redraws the widget bar while the panel is off screen and slides the panel back.
    /// </summary>
    IEnumerator BottomHUDRefresh()
    {
        MoveBottomSideHUD(true);
        yield return new WaitForSeconds(animationDuration);
        widgetBarUpdate();
        MoveBottomSideHUD(false);
    }

    public void refreshHUD()
    {
        StartCoroutine(RightHUDRefresh());
    }
    /// <summary>
    /// Same sequence as BottomHUDRefresh, using the right panel.
    /// </summary>
    IEnumerator RightHUDRefresh()
    {
        MoveRightSideHUD(true);
        yield return new WaitForSeconds(animationDuration);
        widgetBarUpdate();
        MoveRightSideHUD(false);
    }
    #endregion

    #region ----------------DEFINING THE STATUS OF WIDGET-----------------

    public void widgetReset()
    {
        StartCoroutine(widgetResetLogic());
    }

    /// <summary>
    /// After 0.3 s, clears the bar only if the state is still None. Any state set during the wait
    /// is left alone.
    /// </summary>
    IEnumerator widgetResetLogic()
    {
        yield return new WaitForSeconds(0.3f);
        if (currentWidgetHUD == WidgetHUDState.None)
        {
            DisableWidgets();
            toolDurabilityLabelGO.SetActive(false);

            widgetBarUpdate();
        }
    }

    /// <summary>
    /// Redraws the three slots from currentWidgetHUD, so callers must set the state first. Every
    /// call hides the durability label and clears currentToolSO, and only the tool cases turn them
    /// back on.
    /// </summary>
    public void widgetBarUpdate()
    {
        // Keeps a refill pulse only on filled slots while in watering-can state. With water level
        // 2, slots 0 and 1 keep pulsing and slot 2 is stopped and restored.
        for (int index = 0; index < 3; ++index)
            if (currentWidgetHUD != WidgetHUDState.WateringCan || waterCanData == null || waterCanData.currentWaterLevel <= index)
                StopWaterRefillPulse(index);

        toolDurabilityLabelGO.SetActive(false);
        currentToolSO = null;
        // In None the slot Images are disabled entirely; every other state shows all three.
        widgetSlot1.enabled = widgetSlot2.enabled = widgetSlot3.enabled = currentWidgetHUD != WidgetHUDState.None;

        switch (currentWidgetHUD)
        {
            case WidgetHUDState.None:
                widgetSlot1.sprite = widgetSlot2.sprite = widgetSlot3.sprite = null;
                widget1TextObj.SetActive(false);
                widget2TextObj.SetActive(false);
                widget3TextObj.SetActive(false);
                if (toolDurabilityLabel != null) toolDurabilityLabel.text = string.Empty;
                foreach (Image glyph in widgetControlGlyphs) if (glyph != null) glyph.gameObject.SetActive(false);
                StopRodHealthPulse();
                break;
            case WidgetHUDState.Default:
                widgetSlot1.sprite = widgetDefault1;
                widgetSlot2.sprite = widgetDefault2;
                widgetSlot3.sprite = widgetDefault3;
                widget1TextObj.SetActive(false);
                widget2TextObj.SetActive(false);
                widget3TextObj.SetActive(false);
                break;
            // The fishing sprites set here are replaced by the placeholder at the end of the case.
            // The final bar is placeholder, placeholder, then health with the durability text.
            case WidgetHUDState.Fishing:
                currentToolSO = fishingRodCard;
                currentToolSO?.NormalizeDurability();
                widgetSlot1.sprite = widgetFishing1;
                widgetSlot2.sprite = widgetFishing2;
                widgetSlot3.sprite = widgetHealth;
                RefreshToolDurabilityHUD();
                toolDurabilityLabelGO.SetActive(true);
                widget1TextObj.SetActive(false);
                widget2TextObj.SetActive(false);
                widget3TextObj.SetActive(true);
                widgetSlot1.sprite = widgetPlaceHolder;
                widgetSlot2.sprite = widgetPlaceHolder;
                break;
            case WidgetHUDState.Axe:
                currentToolSO = axeCard;
                widgetSlot3.sprite = widgetHealth;
                RefreshToolDurabilityHUD();
                toolDurabilityLabelGO.SetActive(true);
                widget1TextObj.SetActive(false);
                widget2TextObj.SetActive(false);
                widget3TextObj.SetActive(true);
                widgetSlot1.sprite = widgetPlaceHolder;
                widgetSlot2.sprite = widgetPlaceHolder;
                break;
            case WidgetHUDState.PickAxe:
                currentToolSO = pickaxeCard;
                widgetSlot1.sprite = null;
                widgetSlot2.sprite = null;
                widgetSlot3.sprite = widgetHealth;
                RefreshToolDurabilityHUD();
                toolDurabilityLabelGO.SetActive(true);
                widget1TextObj.SetActive(false);
                widget2TextObj.SetActive(false);
                widget3TextObj.SetActive(true);
                widgetSlot1.sprite = widgetPlaceHolder;
                widgetSlot2.sprite = widgetPlaceHolder;
                break;
            case WidgetHUDState.Shovel:
                currentToolSO = shovelCard;
                widgetSlot3.sprite = widgetHealth;
                RefreshToolDurabilityHUD();
                toolDurabilityLabelGO.SetActive(true);
                widget1TextObj.SetActive(false);
                widget2TextObj.SetActive(false);
                widget3TextObj.SetActive(true);
                widgetSlot1.sprite = widgetPlaceHolder;
                widgetSlot2.sprite = widgetPlaceHolder;
                break;
            case WidgetHUDState.SlingShot:
            case WidgetHUDState.Net:
            case WidgetHUDState.Hammer:
                // Use the same instance used by drag-and-drop. FindObjectOfType
                // can combine this active equipment HUD with the separate held
                // CardActions prefab and mirror the later card's durability.
                cardActionsLogic cardEquipment = cardActionsLogic.Instance != null
                    ? cardActionsLogic.Instance
                    : FindAnyObjectByType<cardActionsLogic>();
                // Stays null when no card-actions component exists, which leaves the durability
                // label blank.
                currentToolSO = cardEquipment != null ? cardEquipment.ActiveCard : null;
                currentToolSO?.NormalizeDurability();
                RefreshToolDurabilityHUD();
                toolDurabilityLabelGO.SetActive(true);
                widgetSlot3.sprite = widgetHealth;
                widget1TextObj.SetActive(false);
                widget2TextObj.SetActive(false);
                widget3TextObj.SetActive(true);
                widgetSlot1.sprite = widgetPlaceHolder;
                widgetSlot2.sprite = widgetPlaceHolder;
                break;
            case WidgetHUDState.CraftingTable:
                widgetSlot1.sprite = WidgetCrafting;
                widgetSlot2.sprite = WidgetCraftCooking;
                widgetSlot3.sprite = widgetDefault1;
                widget1TextObj.SetActive(false);
                widget2TextObj.SetActive(false);
                widget3TextObj.SetActive(false);
                break;
            case WidgetHUDState.Gardening:
                widgetSlot1.sprite = widgetGardening1;
                widgetSlot2.sprite = widgetGardening2;
                widgetSlot3.sprite = widgetGardening3;
                widget1TextObj.SetActive(true);
                widget2TextObj.SetActive(true);
                widget3TextObj.SetActive(false);
                break;
            case WidgetHUDState.WateringCan:
                // Clamped to 0 to 3, and each slot shows full once the level reaches that slot's
                // number. Level 2 gives full, full, empty; level 5 gives three full slots.
                int waterLevel = Mathf.Clamp(waterCanData.currentWaterLevel, 0, 3);
                widgetSlot1.sprite = waterLevel >= 1 ? widgetWaterCanFull : widgetWaterCanEmpty;
                widgetSlot2.sprite = waterLevel >= 2 ? widgetWaterCanFull : widgetWaterCanEmpty;
                widgetSlot3.sprite = waterLevel >= 3 ? widgetWaterCanFull : widgetWaterCanEmpty;
                widget1TextObj.SetActive(false);
                widget2TextObj.SetActive(false);
                widget3TextObj.SetActive(false);
                break;
            case WidgetHUDState.HomeEditor:
                widgetSlot1.sprite = widgetEditor1;
                widgetSlot2.sprite = widgetEditor2;
                widgetSlot3.sprite = widgetEditor3;
                widget1TextObj.SetActive(false);
                widget2TextObj.SetActive(false);
                widget3TextObj.SetActive(false);
                break;
        }

        // Can only be true in Default, since the property returns false for every other state.
        if (ShouldShowNavigationWidgets)
        {
            widgetSlot1.sprite = widgetDefault1;
            widgetSlot2.sprite = widgetDefault2;
            widgetSlot3.sprite = widgetDefault3;
            widget1TextObj.SetActive(false);
            widget2TextObj.SetActive(false);
            widget3TextObj.SetActive(false);
        }

        // The help labels and the WidgetLogic sync run after the sprites, so both see the final
        // state.
        widgetHelpHUDUpdate();
        WidgetLogic.Instance?.SyncWidgetStateFromHUD();
    }

    public void DisableWidgets()
    {
        currentWidgetHUD = WidgetHUDState.None;
        widgetBarUpdate();
    }

    /// <summary>
    /// Rewrites the three help overlay labels and switches the action rows to match
    /// currentWidgetHUD. None falls to the default case, which hides the actions and blanks every
    /// label.
    /// </summary>
    public void widgetHelpHUDUpdate()
    {
        switch (currentWidgetHUD)
        {
            case WidgetHUDState.Default:
                HelpOverLayLogicScript.ShowWidgetActions();
                HelpOverLayLogicScript.widgetHelpLabel1.text = "Field Guide";
                HelpOverLayLogicScript.widgetHelpLabel2.text = "Camera";
                HelpOverLayLogicScript.widgetHelpLabel3.text = "Map";
                break;
            case WidgetHUDState.Fishing:
                // The action rows are shown and then rows 1 and 2 are switched off, leaving only
                // the tool health entry.
                HelpOverLayLogicScript.ShowWidgetActions();
                HelpOverLayLogicScript.widgetHelpLabel1.text = "";
                HelpOverLayLogicScript.widgetHelpLabel2.text = "";
                HelpOverLayLogicScript.widgetAction1.SetActive(false);
                HelpOverLayLogicScript.widgetAction2.SetActive(false);
                HelpOverLayLogicScript.widgetHelpLabel3.text = "Tool Health";
                break;
            case WidgetHUDState.Axe:
            case WidgetHUDState.PickAxe:
            case WidgetHUDState.Shovel:
            case WidgetHUDState.SlingShot:
            case WidgetHUDState.Net:
            case WidgetHUDState.Hammer:
                HelpOverLayLogicScript.ShowWidgetActions();
                HelpOverLayLogicScript.widgetHelpLabel1.text = "Tool Repair";
                HelpOverLayLogicScript.widgetHelpLabel2.text = "Tool Upgrade";
                HelpOverLayLogicScript.widgetHelpLabel3.text = "Tool Health";
                break;
            case WidgetHUDState.CraftingTable:
                HelpOverLayLogicScript.ShowWidgetActions();
                HelpOverLayLogicScript.widgetHelpLabel1.text = "Crafting Option 1";
                HelpOverLayLogicScript.widgetHelpLabel2.text = "Crafting Option 2";
                HelpOverLayLogicScript.widgetHelpLabel3.text = "Crafting Option 3";
                break;
            case WidgetHUDState.WateringCan:
                HelpOverLayLogicScript.hideWidgetActions();
                HelpOverLayLogicScript.widgetHelpLabel1.text = "Stored Water 1";
                HelpOverLayLogicScript.widgetHelpLabel2.text = "Stored Water 2";
                HelpOverLayLogicScript.widgetHelpLabel3.text = "Stored Water 3";
                break;
            case WidgetHUDState.Gardening:
                HelpOverLayLogicScript.hideWidgetActions();
                HelpOverLayLogicScript.widgetHelpLabel1.text = "Water Level";
                HelpOverLayLogicScript.widgetHelpLabel2.text = "Growth Level";
                HelpOverLayLogicScript.widgetHelpLabel3.text = "Seed Swap";
                break;
            case WidgetHUDState.HomeEditor:
                HelpOverLayLogicScript.hideWidgetActions();
                HelpOverLayLogicScript.widgetHelpLabel1.text = "Camera Move";
                HelpOverLayLogicScript.widgetHelpLabel2.text = "Placed Hand";
                HelpOverLayLogicScript.widgetHelpLabel3.text = "Available Hand";
                break;
            default:
                HelpOverLayLogicScript.hideWidgetActions();
                HelpOverLayLogicScript.widgetHelpLabel1.text = "";
                HelpOverLayLogicScript.widgetHelpLabel2.text = "";
                HelpOverLayLogicScript.widgetHelpLabel3.text = "";
                break;
        }
    }

    /// <summary>
    /// Sets the crafting animator's isRunning bool, then slides all three panels out of view.
    /// </summary>
    public void HideAllHUD()
    {
        craftTableHUDAnimator.SetBool("isRunning", true);
        MoveLeftSideHUD(true);
        MoveRightSideHUD(true);
        MoveBottomSideHUD(true);
    }

    public void ShowAllHUD()
    {
        MoveLeftSideHUD(false);
        MoveRightSideHUD(false);
        MoveBottomSideHUD(false);
    }

    /// <summary>
    /// Blanks the label when no tool card is active. Otherwise it calls the card's
    /// NormalizeDurability before reading and printing its durability.
    /// </summary>
    public void RefreshToolDurabilityHUD()
    {
        if (currentToolSO == null)
        {
            if (toolDurabilityLabel != null) toolDurabilityLabel.text = string.Empty;
            return;
        }

        currentToolSO.NormalizeDurability();
        if (toolDurabilityLabel != null) toolDurabilityLabel.text = currentToolSO.durability.ToString();
    }

    public void ChangeDurability(int delta)
    {
        if (currentToolSO == null) return;

        // Clamps to 0 through MaximumDurability. With a maximum of 30, durability 5 with delta -8
        // becomes 0, and 28 with delta +5 becomes 30.
        currentToolSO.durability = Mathf.Clamp(currentToolSO.durability + delta, 0, currentToolSO.MaximumDurability);
        RefreshToolDurabilityHUD();
    }

    /// <summary>
    /// Maps the request to None, Half or Full and moves only on a change. For example, a Full
    /// request drops the panel by transitionOffset, and a following Half request lifts it back to
    /// -100.
    /// </summary>
    public void RequestBottomHUDMove(bool toHidden, bool halfMove = false)
    {
        CaptureHUDRestingPositions();
        BottomHUDState requestedState = toHidden
            ? (halfMove ? BottomHUDState.Half : BottomHUDState.Full)
            : BottomHUDState.None;
        if (requestedState == currentBottomState) return;

        currentBottomState = requestedState;
        float verticalOffset = currentBottomState == BottomHUDState.Full
            ? -transitionOffset
            : (currentBottomState == BottomHUDState.Half ? -100f : 0f);
        Vector3 destination = origPosBottom + new Vector3(0, verticalOffset, 0);
        MovePanel(BottomHUD, destination, Ease.InOutQuad, ref bottomPanelMotion);
    }

    // Local widgets must not own a scene-wide widget's HUD state. Restore the
    // suspended equipment HUD's resting position without emitting a duplicate
    // bottom-HUD request against the Carden dictionary page.
    public void ResetBottomHUDPosition()
    {
        // Forces the state to None so a later hide request is not treated as a repeat.
        CaptureHUDRestingPositions();
        currentBottomState = BottomHUDState.None;
        MovePanel(BottomHUD, origPosBottom, Ease.InOutQuad, ref bottomPanelMotion);
    }

    /// <summary>
    /// Any tool not listed falls back to the Default state.
    /// </summary>
    public static WidgetHUDState WidgetStateForTool(ToolSystem.ToolType tool)
    {
        switch (tool)
        {
            case ToolSystem.ToolType.Axe: return WidgetHUDState.Axe;
            case ToolSystem.ToolType.PickAxe: return WidgetHUDState.PickAxe;
            case ToolSystem.ToolType.Shovel: return WidgetHUDState.Shovel;
            case ToolSystem.ToolType.FishingRod: return WidgetHUDState.Fishing;
            case ToolSystem.ToolType.SlingShot: return WidgetHUDState.SlingShot;
            case ToolSystem.ToolType.Net: return WidgetHUDState.Net;
            case ToolSystem.ToolType.Hammer: return WidgetHUDState.Hammer;
            case ToolSystem.ToolType.WaterCan: return WidgetHUDState.WateringCan;
            default: return WidgetHUDState.Default;
        }
    }

    /// <summary>
    /// None and any unlisted state map to WidgetLogic's None.
    /// </summary>
    public WidgetLogic.activeWidgetState GetCurrentWidgetState()
    {
        switch (currentWidgetHUD)
        {
            case WidgetHUDState.Default: return WidgetLogic.activeWidgetState.mainPage;
            case WidgetHUDState.Fishing: return WidgetLogic.activeWidgetState.FishingRod;
            case WidgetHUDState.Net: return WidgetLogic.activeWidgetState.Net;
            case WidgetHUDState.Hammer: return WidgetLogic.activeWidgetState.Hammer;
            case WidgetHUDState.Axe: return WidgetLogic.activeWidgetState.Axe;
            case WidgetHUDState.PickAxe: return WidgetLogic.activeWidgetState.PickAxe;
            case WidgetHUDState.Shovel: return WidgetLogic.activeWidgetState.Shovel;
            case WidgetHUDState.SlingShot: return WidgetLogic.activeWidgetState.SlingShot;
            case WidgetHUDState.WateringCan: return WidgetLogic.activeWidgetState.WaterCan;
            case WidgetHUDState.CraftingTable: return WidgetLogic.activeWidgetState.CraftTable;
            case WidgetHUDState.Gardening: return WidgetLogic.activeWidgetState.GardeningPlot;
            case WidgetHUDState.HomeEditor: return WidgetLogic.activeWidgetState.HomeEditor;
            default: return WidgetLogic.activeWidgetState.None;
        }
    }
    #endregion
    #region ----------------Animation-----------------

    void Awake()
    {
        // A duplicate destroys itself and returns before touching Instance or any shared data.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        // The HUD panels begin transiently hidden in the authored scenes.
        // Initialize their stable resting positions here so the first widget,
        // crafting-table, or tool-switch panel move cannot capture a hidden
        // coordinate (which also made backward widget moves point the wrong way).
        CaptureHUDRestingPositions();
        Instance = this;
        // Watering-can contents are restored here, before Start's first widget draw reads the
        // water level.
        if (waterCanData != null) waterCanData.RestoreContents();
        if (toolDurabilityLabel != null) toolDurabilityLabel.text = string.Empty;
        // Only a durability-class tool HUD state may activate the label.
        if (toolDurabilityLabelGO != null) toolDurabilityLabelGO.SetActive(false);
    }

    // Float values repeat often even when their rounded HUD percentage is unchanged.
    // Reformatting would otherwise allocate two strings on every visible frame.
    private static void UpdatePercentText(TextMeshProUGUI label, float value, ref int displayedValue, ref string displayedText)
    {
        // Both 49.6 and 50.4 round to 50, so the cached "50%" string is reused. The label is
        // assigned only when its text differs.
        int rounded = Mathf.RoundToInt(value);
        if (displayedText == null || rounded != displayedValue)
        {
            displayedValue = rounded;
            displayedText = rounded + "%";
        }
        if (label.text != displayedText) label.text = displayedText;
    }

    /// <summary>
    /// The water level is 1-based: level 1 pulses slot 1 and level 3 pulses slot 3. Out-of-range
    /// levels, other states and hidden slots are ignored.
    /// </summary>
    public void PulseFilledWaterSlot(int waterLevel)
    {
        int index = waterLevel - 1;
        if (index < 0 || index >= 3 || currentWidgetHUD != WidgetHUDState.WateringCan) return;
        Image slot = index == 0 ? widgetSlot1 : (index == 1 ? widgetSlot2 : widgetSlot3);
        if (slot == null || !slot.isActiveAndEnabled) return;
        StopWaterRefillPulse(index);
        RectTransform rect = slot.rectTransform;
        // Read after StopWaterRefillPulse has restored any earlier pulse, so this is the resting
        // scale, not an enlarged one.
        Vector3 restingScale = rect.localScale;
        waterPulseIcons[index] = rect;
        waterPulseScales[index] = restingScale;
        // Grows 15% over 0.55 s and shrinks back over two yoyo loops, then restores the recorded
        // scale through StopWaterRefillPulse.
        waterRefillPulses[index] = rect.DOScale(restingScale * 1.15f, 0.55f)
            .SetEase(Ease.InOutSine).SetLoops(2, LoopType.Yoyo).OnComplete(() => StopWaterRefillPulse(index));
    }

    /// <summary>
    /// Kills the tween before restoring the scale. The scale is only written when a transform was
    /// recorded for that slot.
    /// </summary>
    private void StopWaterRefillPulse(int index)
    {
        waterRefillPulses[index]?.Kill();
        waterRefillPulses[index] = null;
        if (waterPulseIcons[index] != null) waterPulseIcons[index].localScale = waterPulseScales[index];
        waterPulseIcons[index] = null;
    }

    private void StopWaterRefillPulses()
    {
        for (int index = 0; index < 3; ++index) StopWaterRefillPulse(index);
    }

    // Pulse the health slot while a durability tool is at 1–10 durability
    // and not broken.
    private void UpdateRodHealthPulse()
    {
        // Requires a durability tool that is not broken, with durability between 1 and 10, and the
        // health sprite on an active slot 3. Durability 10 pulses; 11 or 0 does not.
        bool lowDurabilityHeart = currentToolSO != null && currentToolSO.UsesDurability &&
                                  !currentToolSO.isBroken && currentToolSO.durability > 0 &&
                                  currentToolSO.durability <= 10 && widgetSlot3 != null &&
                                  widgetSlot3.isActiveAndEnabled && widgetSlot3.sprite == widgetHealth;
        if (!lowDurabilityHeart)
        {
            StopRodHealthPulse();
            return;
        }
        // Returns while a pulse is already running, so the resting scale is not recaptured from an
        // enlarged heart.
        if (lowRodHealthPulse != null && lowRodHealthPulse.IsActive()) return;

        pulsingHeart = widgetSlot3.rectTransform;
        restingHeartScale = pulsingHeart.localScale;
        // Loops -1 repeats forever, growing 6% over 1.1 s and shrinking back each cycle.
        lowRodHealthPulse = pulsingHeart.DOScale(restingHeartScale * 1.06f, 1.1f)
            .SetEase(Ease.InOutSine).SetLoops(-1, LoopType.Yoyo);
    }

    private void StopRodHealthPulse()
    {
        if (lowRodHealthPulse == null) return;
        lowRodHealthPulse.Kill();
        lowRodHealthPulse = null;
        if (pulsingHeart != null) pulsingHeart.localScale = restingHeartScale;
        pulsingHeart = null;
    }
    #endregion

    #region ----------------GLOBAL SHADERS-----------------

    /// <summary>
    /// Releases the editor hide under its owner key and unhides the conversation gates. It then
    /// stops both pulses and all panel slides, so nothing stays hidden or half-scaled while this
    /// component is off.
    /// </summary>
    void OnDisable()
    {
        editorWidgetVisibility?.SetHidden(editorWidgetOwner, false, 0f);
        RestoreConversationHUD();
        StopRodHealthPulse();
        StopWaterRefillPulses();
        StopPanelMotion();
    }

    /// <summary>
    /// Clears Instance only when it still points here, so a destroyed duplicate does not clear the
    /// live HUD.
    /// </summary>
    void OnDestroy()
    {
        StopRodHealthPulse();
        StopWaterRefillPulses();
        StopPanelMotion();
        if (Instance == this) Instance = null;
    }

    /// <summary>
    /// Finds the Background image lazily and does nothing until the weather system has initialized.
    /// </summary>
    private void UpdateWidgetGlassTint()
    {
        if (frostedWidgetBackground == null)
        {
            Transform backgroundTransform = widgetSlot1 != null ? widgetSlot1.transform.parent.Find("Background") : null;
            if (backgroundTransform == null || !backgroundTransform.TryGetComponent(out frostedWidgetBackground)) return;
        }

        WeatherLogic weather = WeatherLogic.Instance;
        if (weather == null || !weather.HasInitialized) return;
        // Prefers the weather system's lighting manager and falls back to
        // lightingManager.Instance. With neither, tinting switches fully between day and night.
        var lighting = weather.LightingManagerScript != null ? weather.LightingManagerScript : lightingManager.Instance;
        float night = lighting != null ? Mathf.Clamp01(lighting.NightBlend) : (weather.IsDaytime ? 0f : 1f);
        // NightBlend 0 leaves white, and 1 gives near-black; 0.5 gives a mid grey of about 0.51.
        frostedWidgetBackground.color = Color.Lerp(Color.white, new Color(0.02f, 0.025f, 0.03f, 1f), night);
    }
    #endregion

    #region ---------------SHADER AND SOFT BLOCK-----------------

    // Buy Layout Editing owns these two presentation surfaces in addition to
    // HomeEditorManager's permanent top-right controls. Their visibility gates
    // are created lazily the first time they are hidden.
    public void SetEditorWidgetBarHidden(bool hidden)
    {
        // Gates are created only on a hide request, so unhide calls made before any hide do
        // nothing.
        if (hidden && RightHUD != null && editorWidgetVisibility == null)
        {
            CanvasGroup group = RightHUD.GetComponent<CanvasGroup>();
            if (group == null) group = RightHUD.AddComponent<CanvasGroup>();
            editorWidgetVisibility = CanvasVisibilityGate.For(group);
        }
        // Both gates use the same owner key, so showing the bar releases exactly the hides this
        // method placed.
        editorWidgetVisibility?.SetHidden(editorWidgetOwner, hidden, 0f);

        systemManager system = systemManager.Instance;
        if (hidden && editorHeldCardVisibility == null && system != null && system.heldCardMenu != null)
        {
            var group = system.heldCardMenu.GetComponent<CanvasGroup>();
            if (group == null) group = system.heldCardMenu.gameObject.AddComponent<CanvasGroup>();
            editorHeldCardVisibility = CanvasVisibilityGate.For(group);
        }
        if (editorHeldCardVisibility != null) editorHeldCardVisibility.SetHidden(editorWidgetOwner, hidden, 0f);
    }

    // Whenever the Card Wheel reports open, the Widget Bar simply displays
    // its navigation faces. The wheel did not supply live rotation here, so do
    // not add a global eight-way trigonometric scan to every visible frame.
    private bool ShouldShowNavigationWidgets
    {
        get
        {
            // Holds the previous decision while the hand is mid-transition or the inventory is
            // open, so the faces do not change during those states.
            if (currentWidgetHUD != WidgetHUDState.Default) return false;
            TestingHand hand = TestingHand.Instance;
            if (hand != null && (hand.IsTransitioning || hand.CurrentState == TestingHand.HandState.InventoryOpen))
                return showingNavigationWidgets;
            return systemManager.Instance != null && systemManager.Instance.CanOpenNavigationView;
        }
    }

    /// <summary>
    /// Called every frame. It redraws the bar only when the navigation decision flips, and applies
    /// the editor hide with a new glyph refresh on every frame.
    /// </summary>
    void LateUpdate()
    {
        bool navigationWidgets = ShouldShowNavigationWidgets;
        if (navigationWidgets != showingNavigationWidgets)
        {
            showingNavigationWidgets = navigationWidgets;
            widgetBarUpdate();
        }
        SetEditorWidgetBarHidden(HomeEditorManager.Instance != null && HomeEditorManager.Instance.isEditorOpen);
        RefreshWidgetControlGlyphs();

        // With no active dialogue, any gates hidden for the last dialogue are restored and nothing
        // else is hidden.
        if (DialogueManager.Instance == null || !DialogueManager.Instance.IsDialogueActive)
        {
            RestoreConversationHUD();
            return;
        }

        // While a dialogue is active, the held card and the control displays
        // are hidden until the dialogue closes.
        HideForConversation(HeldCard);
        if (HelpOverLayLogicScript != null)
        {
            foreach (GameObject element in HelpOverLayLogicScript.ControlsDisplayHUD)
                HideForConversation(element);
        }
    }

    /// <summary>
    /// Adds a CanvasGroup when the target has none and hides it under this component's key. Running
    /// every dialogue frame is harmless, since the set ignores a gate it already holds.
    /// </summary>
    private void HideForConversation(GameObject target)
    {
        if (target == null) return;
        CanvasGroup group = target.GetComponent<CanvasGroup>();
        if (group == null) group = target.AddComponent<CanvasGroup>();
        CanvasVisibilityGate gate = CanvasVisibilityGate.For(group);
        conversationHiddenHUD.Add(gate);
        gate.SetHidden(this, true, 0f);
    }

    private void RestoreConversationHUD()
    {
        foreach (CanvasVisibilityGate gate in conversationHiddenHUD)
            if (gate != null) gate.SetHidden(this, false, 0f);
        conversationHiddenHUD.Clear();
    }
    /// <summary>
    ///  Frame update function, called once per frame for checking certain global events
    /// </summary>
    void Update()
    {
        // Each of these runs every frame; the gardening readouts read the farm plot's two sliders
        // only while in the Gardening state.
        UpdateWidgetGlassTint();
        UpdateRodHealthPulse();
        if (currentWidgetHUD == WidgetHUDState.Gardening)
        {
            UpdatePercentText(widget1Text, FarmPlotLockHandlerScript.waterSlider.value, ref displayedWaterPercent, ref waterPercentText);
            UpdatePercentText(widget2Text, FarmPlotLockHandlerScript.growthSlider.value, ref displayedGrowthPercent, ref growthPercentText);
        }
    }

    public void hideShowBottom(GameObject target)
    {
        StartCoroutine(FlashRoutine(target));
    }

    /// <summary>
    /// Slides the bottom panel out, keeps it hidden for 0.5 s, then slides it back.
    /// </summary>
    private IEnumerator FlashRoutine(GameObject target)
    {
        MoveBottomSideHUD(true);
        yield return new WaitForSeconds(0.5f);
        MoveBottomSideHUD(false);
    }

    public void PlayVibeShake(GameObject target)
    {
        StartCoroutine(FlashRoutine2(target));
    }

    /// <summary>
    /// After 0.7 s, plays the incoming-call shake three times, 2 s apart, followed by a final 2 s
    /// wait.
    /// </summary>
    private IEnumerator FlashRoutine2(GameObject target)
    {
        yield return new WaitForSeconds(0.7f);
        WalkieTalkieManager.Instance.PlayIncomingCallShake();
        yield return new WaitForSeconds(2f);
        WalkieTalkieManager.Instance.PlayIncomingCallShake();
        yield return new WaitForSeconds(2f);
        WalkieTalkieManager.Instance.PlayIncomingCallShake();
        yield return new WaitForSeconds(2f);
    }

    // To reset main object HUD to home location
    public void ResetAllHUDAnimations()
    {
        // Kills every tween on the three panel transforms and jumps them to their resting
        // positions with no animation. The bottom state is marked None so the next hide request is
        // not skipped.
        CaptureHUDRestingPositions();
        currentBottomState = BottomHUDState.None;
        LeftHUD.transform.DOKill();
        RightHUD.transform.DOKill();
        BottomHUD.transform.DOKill();
        ((RectTransform)LeftHUD.transform).anchoredPosition3D = origPosLeft;
        ((RectTransform)RightHUD.transform).anchoredPosition3D = origPosRight;
        ((RectTransform)BottomHUD.transform).anchoredPosition3D = origPosBottom;
    }

    #endregion
}
#endregion
