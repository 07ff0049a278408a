/*
 * Builds, at runtime, a corner button that offers to craft a recipe's missing parts, and a dimmed
 * full-screen overlay showing a paper receipt with BACK and CONFIRM buttons. Update polls once a
 * second for a build plan for the table's current recipe, trying a normal plan first and then an
 * emergency one, and shows the button only when that plan has missing parts or is an emergency.
 * Opening the receipt builds a fresh quote, slides the paper up, and runs its own keyboard and
 * gamepad navigation whenever the EventSystem's UI actions are not doing so. Confirming checks the
 * quote against the current recipe and unlock state, replanning if needed, before it passes the
 * plan to the table. Initialize must run first; until it has built the button, Update does
 * nothing.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

/// <summary>
/// Owns the button and overlay it creates under the table's canvas. They are not children of this
/// component, so OnDestroy removes them explicitly.
/// </summary>
public sealed class CraftMissingPartsUI : MonoBehaviour
{
    craftingTable table;
    Button offer, confirm, cancel;
    GameObject panel;
    TextMeshProUGUI details;
    /// <summary>
    /// quote is the plan shown in the open receipt and is null in missing-ingredients report mode.
    /// available is the plan cached by the periodic poll and decides whether the offer button
    /// shows.
    /// </summary>
    CraftingBuildPlan quote, available;
    RecipeScriptable cachedRecipe;
    /// <summary>
    /// nextCheck is the unscaled time of the next availability poll. nextMove is when a held
    /// navigation direction repeats.
    /// </summary>
    float nextCheck, nextMove;
    GameObject previousSelection;
    /// <summary>
    /// openedFrame lets input on the frame the receipt opened be ignored, so the key that opened it
    /// cannot also submit. displayedWallet is the coin balance used for the last Describe.
    /// </summary>
    int openedFrame, heldDirection, displayedWallet;
    LiveControlPromptRow controlRow;
    RectTransform paperRect;
    Coroutine paperEntrance;
    /// <summary>
    /// True while the entrance animation runs. Navigation, submit and ConfirmQuote are blocked
    /// while it is set.
    /// </summary>
    bool entering;

    /// <summary>
    /// Stays false until Initialize has built the panel.
    /// </summary>
    public bool IsOpen => panel != null && panel.activeSelf;

    public void Initialize(craftingTable owner)
    {
        table = owner;
        Canvas canvas = table.ResultName != null ? table.ResultName.GetComponentInParent<Canvas>() : null;
        // Without a canvas above the result label nothing is built, offer stays null, and Update
        // returns at once every frame.
        if (canvas == null) return;

        TMP_FontAsset font = table.ResultName.font;
        offer = Button(canvas.transform, "Craft Missing Parts",
            "AUTO CRAFT (B)", font, OpenQuote);
        RectTransform rt = offer.GetComponent<RectTransform>();
        // Anchors and pivot at the bottom-right corner put the button 32 units in from the right
        // edge and 90 up from the bottom.
        rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(1, 0);
        rt.anchoredPosition = new Vector2(-32, 90);
        rt.sizeDelta = new Vector2(226, 44);
        controlRow = Object.FindAnyObjectByType<LiveControlPromptRow>(FindObjectsInactive.Include);
        if (controlRow != null) controlRow.RegisterPill(rt, 9);
        offer.gameObject.SetActive(false);

        // The overlay stretches over the whole canvas. Its Image is a raycast target by default,
        // so clicks behind the receipt are caught while it is open.
        panel = new GameObject("Build Cost Confirmation",
            typeof(RectTransform), typeof(Image));
        panel.transform.SetParent(canvas.transform, false);
        RectTransform root = panel.GetComponent<RectTransform>();
        root.anchorMin = Vector2.zero; root.anchorMax = Vector2.one;
        root.offsetMin = root.offsetMax = Vector2.zero;
        panel.GetComponent<Image>().color = new Color(0, 0, 0, 0.78f);

        GameObject paper = new GameObject("Cost Paper", typeof(RectTransform), typeof(Image));
        paper.transform.SetParent(panel.transform, false);
        paperRect = paper.GetComponent<RectTransform>();
        paperRect.anchorMin = paperRect.anchorMax = new Vector2(.5f, 0);
        paperRect.pivot = new Vector2(.5f, 0);
        RectTransform parentRect = (RectTransform)canvas.transform;
        // Paper height is the smaller of 900 and 84% of the canvas height, and width is 70% of
        // that height, capped at 84% of the canvas width. On a 1920x1080 canvas: min(900, 907.2) =
        // 900 high, min(630, 1612.8) = 630 wide.
        float paperHeight = Mathf.Min(900, parentRect.rect.height * .84f);
        paperRect.sizeDelta = new Vector2(Mathf.Min(paperHeight * .7f, parentRect.rect.width * .84f), paperHeight);
        // Bottom-centre anchoring with a 48-unit lift is the rest position RaiseInvoice animates
        // toward.
        paperRect.anchoredPosition = new Vector2(0, 48);
        CardenPauseMenu pause = Object.FindAnyObjectByType<CardenPauseMenu>(FindObjectsInactive.Include);
        // Borrows the pause menu's note art when the pause menu and its content are found.
        // Otherwise the paper falls back to a plain off-white colour.
        Image pauseNote = pause != null && pause.presentation != null && pause.presentation.menuContent != null ? pause.presentation.menuContent.parent.GetComponent<Image>() : null;
        Image noteArt = paper.GetComponent<Image>();
        noteArt.sprite = pauseNote != null ? pauseNote.sprite : null;
        noteArt.type = pauseNote != null ? pauseNote.type : Image.Type.Simple;
        noteArt.color = pauseNote != null ? pauseNote.color : new Color(.98f, .96f, .92f, 1);
        PauseNoteStyle.ApplyPaper(noteArt, paperHeight * .88f);

        TextMeshProUGUI heading = Label(paper.transform, "Invoice heading", font);
        heading.text = "CRAFT RECEIPT";
        heading.fontStyle = FontStyles.Bold;
        heading.fontSizeMax = 48;
        heading.fontSizeMin = 26;
        heading.color = Color.black;
        heading.rectTransform.anchorMin = new Vector2(.1f, .90f);
        heading.rectTransform.anchorMax = new Vector2(.9f, 1.04f);
        // Finds the pause menu's "PAUSED" label and copies its parent panel's art as a tape strip
        // behind the heading, and its font onto the heading. The loop stops at the first match,
        // even if that label has no parent image.
        if (pauseNote != null)
            foreach (var pauseLabel in pauseNote.GetComponentsInChildren<TMP_Text>(true))
                if (pauseLabel.text == "PAUSED")
                {
                    var panelArt = pauseLabel.transform.parent.GetComponent<Image>();
                    if (panelArt == null) break;
                    var tape = new GameObject("Invoice tape", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
                    tape.transform.SetParent(paper.transform, false);
                    // Taking the heading's sibling index puts the tape just before the heading
                    // text, so it renders behind it (and above any paper ruling added first).
                    tape.transform.SetSiblingIndex(heading.transform.GetSiblingIndex());
                    var tapeRect = (RectTransform)tape.transform;
                    tapeRect.anchorMin = heading.rectTransform.anchorMin;
                    tapeRect.anchorMax = heading.rectTransform.anchorMax;
                    tapeRect.offsetMin = tapeRect.offsetMax = Vector2.zero;
                    tape.sprite = panelArt.sprite; tape.type = panelArt.type; tape.color = panelArt.color;
                    tape.raycastTarget = false;
                    heading.font = pauseLabel.font;
                    break;
                }

        // Body text fills 12–92% of the paper's width and 22–86% of its height, above the footer
        // buttons.
        details = Label(paper.transform, "Total Cost", font);
        details.rectTransform.anchorMin = new Vector2(.12f, .22f);
        details.rectTransform.anchorMax = new Vector2(.92f, .86f);
        details.rectTransform.offsetMin = details.rectTransform.offsetMax = Vector2.zero;
        details.alignment = TextAlignmentOptions.TopLeft;
        details.color = Color.black;
        details.outlineWidth = 0;
        details.fontSize = details.fontSizeMax = 40;
        details.fontSizeMin = 28;
        details.lineSpacing = 4;

        // Large caption; auto-sizing prevents widened wording from clipping.
        cancel = Button(paper.transform, "Cancel", "BACK", font, CloseQuote);
        PlaceFooter(cancel, .07f, .47f);

        confirm = Button(paper.transform, "Confirm Build",
            "CONFIRM & BUILD", font, ConfirmQuote);
        PlaceFooter(confirm, .53f, .93f);
        // Both footer captions are set to no-wrap with auto-sizing between 18 and 36, so a long
        // caption shrinks instead of breaking onto two lines.
        PauseNoteStyle.StyleNoteButton(cancel); PauseNoteStyle.StyleNoteButton(confirm);
        foreach (var art in new[] { cancel, confirm })
        {
            var label = art.GetComponentInChildren<TMP_Text>();
            label.textWrappingMode = TextWrappingModes.NoWrap; label.fontSizeMax = 36; label.fontSizeMin = 18;
        }
        // Every direction from either button leads to the other, so any arrow press just toggles
        // between them.
        cancel.navigation = InvoiceNavigation(confirm);
        confirm.navigation = InvoiceNavigation(cancel);
        panel.SetActive(false);
    }

    /// <summary>
    /// Stretches the button between the given horizontal fractions of the paper, in a band from
    /// 5.5% to 18% of its height, with no pixel offsets.
    /// </summary>
    static void PlaceFooter(Button button, float left, float right)
    {
        RectTransform rt = button.GetComponent<RectTransform>();
        rt.anchorMin = new Vector2(left, .055f); rt.anchorMax = new Vector2(right, .18f);
        rt.offsetMin = rt.offsetMax = Vector2.zero;
    }

    static Navigation InvoiceNavigation(Button other) => new Navigation { mode = Navigation.Mode.Explicit, selectOnLeft = other, selectOnRight = other, selectOnUp = other, selectOnDown = other };

    /// <summary>
    /// Fills its parent with a 16×8 inset and auto-sizes between 15 and 28. It is not a raycast
    /// target, so clicks reach the button underneath.
    /// </summary>
    static TextMeshProUGUI Label(Transform parent, string name, TMP_FontAsset font)
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
        go.transform.SetParent(parent, false);
        var text = go.GetComponent<TextMeshProUGUI>();
        text.font = font;
        text.fontSize = text.fontSizeMax = 28;
        text.fontSizeMin = 15;
        text.enableAutoSizing = true;
        text.alignment = TextAlignmentOptions.Center;
        text.color = new Color(.2f, .17f, .12f);
        text.raycastTarget = false;
        text.rectTransform.anchorMin = Vector2.zero;
        text.rectTransform.anchorMax = Vector2.one;
        text.rectTransform.offsetMin = new Vector2(16, 8);
        text.rectTransform.offsetMax = new Vector2(-16, -8);
        return text;
    }

    /// <summary>
    /// Navigation starts as None, so Unity's automatic navigation does not reach these buttons.
    /// Initialize sets explicit links for the footer pair only.
    /// </summary>
    static Button Button(Transform parent, string name, string caption,
        TMP_FontAsset font, UnityAction action)
    {
        var go = new GameObject(name,
            typeof(RectTransform), typeof(Image), typeof(Button));
        go.transform.SetParent(parent, false);
        var image = go.GetComponent<Image>();
        CraftingPillStyle.Apply(image);
        var b = go.GetComponent<Button>();
        b.targetGraphic = image;
        b.onClick.AddListener(action);
        b.navigation = new Navigation { mode = Navigation.Mode.None };

        var text = Label(go.transform, "Label", font);
        text.text = caption;
        text.color = Color.white;
        return b;
    }

    void Update()
    {
        if (table == null || offer == null) return;
        // The device used for the hint is decided by the first PlayerInput's control scheme.
        bool gamepad = PlayerInput.all.Count > 0 &&
            PlayerInput.all[0].currentControlScheme == "Gamepad";
        // The caption is refreshed every frame, so the hint follows device changes and shows
        // EMERGENCY while the cached plan is an emergency one.
        offer.GetComponentInChildren<TMP_Text>(true).text =
            DemoKeyboardInput.Hint("CraftMap/AutoCraft",
            available != null && available.IsEmergency
                ? "EMERGENCY CRAFT" : "AUTO CRAFT", gamepad);
        // When the table can no longer quote, both the button and any open receipt are closed.
        if (!table.CanQuoteBuild)
        {
            offer.gameObject.SetActive(false);
            CloseQuote();
            return;
        }

        if (IsOpen)
        {
            // Skips navigation on the opening frame and during the slide-in.
            if (!entering && Time.frameCount != openedFrame)
            {
                Keyboard keys = Keyboard.current;
                // Tab moves the selection directly. MoveInvoiceSelection only checks the direction
                // for zero, so Shift+Tab also toggles.
                if (keys != null && keys.tabKey.wasPressedThisFrame)
                    MoveInvoiceSelection(keys.shiftKey.isPressed ? -1 : 1);
                else if (!UiActionEnabled(true))
                {
                    Vector2 v = Gamepad.current != null ? Gamepad.current.dpad.ReadValue() : Vector2.zero;
                    // Falls back to the left stick when the d-pad's magnitude is under 0.5
                    // (squared magnitude 0.25). Pressed keys then override both.
                    if (v.sqrMagnitude < .25f && Gamepad.current != null)
                        v = Gamepad.current.leftStick.ReadValue();
                    if (keys != null)
                    {
                        if (keys.leftArrowKey.isPressed || keys.aKey.isPressed || keys.upArrowKey.isPressed || keys.wKey.isPressed) v = Vector2.left;
                        if (keys.rightArrowKey.isPressed || keys.dKey.isPressed || keys.downArrowKey.isPressed || keys.sKey.isPressed) v = Vector2.right;
                    }
                    // The dominant axis is used, with a 0.55 deadzone, and down counts as +1 like
                    // right. A stick at (0.3, −0.8): |y| is larger, 0.8 > 0.55 and y < 0, giving
                    // 1.
                    int direction = Mathf.Abs(v.x) >= Mathf.Abs(v.y)
                        ? (Mathf.Abs(v.x) > .55f ? (v.x > 0 ? 1 : -1) : 0)
                        : (Mathf.Abs(v.y) > .55f ? (v.y < 0 ? 1 : -1) : 0);
                    HandleInvoiceMove(direction, Time.unscaledTime);
                }
            }
            // The description is rebuilt only when the coin balance changes, not every frame.
            if (quote != null && !entering)
            {
                confirm.interactable = quote.CanAffordInvoice;
                if (displayedWallet != coinFXScript.Balance)
                {
                    displayedWallet = coinFXScript.Balance;
                    details.text = quote.Describe();
                }
            }
            // A submit press is handled here only when the UI module's submit action is not. It
            // activates the selected receipt button; with no selection inside the panel it uses
            // confirm if a quote exists, or cancel in report mode.
            if (((Gamepad.current != null && Gamepad.current.buttonSouth.wasPressedThisFrame) ||
                (Keyboard.current != null && (Keyboard.current.enterKey.wasPressedThisFrame ||
                    Keyboard.current.numpadEnterKey.wasPressedThisFrame))) &&
                !UiActionEnabled(false) && Time.frameCount != openedFrame)
            {
                GameObject selected = EventSystem.current != null
                    ? EventSystem.current.currentSelectedGameObject : null;
                Button invoice = selected != null && selected.transform.IsChildOf(panel.transform)
                    ? selected.GetComponent<Button>()
                    : (quote != null ? confirm : cancel);
                if (invoice != null && invoice.interactable) invoice.onClick.Invoke();
            }
            // Returning here keeps the availability poll and the hotkey from running while the
            // receipt is open.
            return;
        }

        // Polls once per second of unscaled time. The plan is rebuilt only when the recipe
        // changed, there is no cached plan, or the cached plan is no longer current.
        if (Time.unscaledTime >= nextCheck)
        {
            nextCheck = Time.unscaledTime + 1;
            RecipeScriptable recipe = table.CurrentRecipe;
            if (cachedRecipe != recipe || available == null || !available.IsCurrent(WorldEditorProgression.IsUnlocked))
            {
                cachedRecipe = recipe;
                CraftingBuildPlan.TryCreate(recipe,
                    table.allRecipes, WorldEditorProgression.IsUnlocked,
                    out available);
                if (available == null)
                    CraftingBuildPlan.TryCreateEmergency(recipe,
                        table.allRecipes, WorldEditorProgression.IsUnlocked,
                        out available);
            }
            // A recipe whose plan has nothing missing and is not an emergency gets no offer
            // button.
            offer.gameObject.SetActive(available != null &&
                (available.HasMissingParts || available.IsEmergency));
        }
        if (offer.gameObject.activeSelf && DemoKeyboardInput.Pressed("CraftMap/AutoCraft"))
            OpenQuote();
    }

    /// <summary>
    /// Reports whether the EventSystem will process move (true) or submit (false) itself. For an
    /// InputSystemUIInputModule this depends on that specific action being enabled; any other
    /// active module is assumed to handle both.
    /// </summary>
    static bool UiActionEnabled(bool move)
    {
        EventSystem es = EventSystem.current;
        if (es == null || !es.sendNavigationEvents || es.currentInputModule == null || !es.currentInputModule.isActiveAndEnabled) return false;
        if (es.currentInputModule is InputSystemUIInputModule module)
        {
            var reference = move ? module.move : module.submit;
            return reference != null && reference.action != null && reference.action.enabled;
        }
        return true;
    }

    /// <summary>
    /// The first press moves at once, a held direction repeats after 0.35 s and then every 0.16 s,
    /// and releasing resets. Holding right from t = 0 moves at 0, 0.35, 0.51 and so on.
    /// </summary>
    void HandleInvoiceMove(int direction, float now)
    {
        if (direction == 0) { heldDirection = 0; return; }
        if (direction != heldDirection || now >= nextMove)
        {
            MoveInvoiceSelection(direction);
            nextMove = now + (direction != heldDirection ? .35f : .16f);
        }
        heldDirection = direction;
    }

    /// <summary>
    /// Toggles between the two buttons: confirm is picked only when it is visible, interactable and
    /// cancel is currently selected, otherwise cancel. The sound plays only when the selection
    /// actually changes.
    /// </summary>
    void MoveInvoiceSelection(int direction)
    {
        EventSystem system = EventSystem.current;
        if (!IsOpen || direction == 0 || system == null) return;
        GameObject selected = system.currentSelectedGameObject;
        Button next = confirm.gameObject.activeInHierarchy && confirm.interactable && selected == cancel.gameObject
            ? confirm : cancel;
        if (selected != next.gameObject)
        {
            system.SetSelectedGameObject(next.gameObject);
            CardenUiSfx.Navigate(true);
        }
    }

    /// <summary>
    /// Returns true while the receipt is open, or on the frame a left click lands on the offer
    /// button. Overlay canvases pass a null camera, as RectTransformUtility expects for screen
    /// space.
    /// </summary>
    public bool BlocksCraftInput()
    {
        if (IsOpen) return true;
        if (offer == null || !offer.gameObject.activeInHierarchy ||
            Mouse.current == null || !Mouse.current.leftButton.wasPressedThisFrame) return false;
        Canvas canvas = offer.GetComponentInParent<Canvas>();
        return RectTransformUtility.RectangleContainsScreenPoint(
            offer.GetComponent<RectTransform>(), Mouse.current.position.ReadValue(),
            canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera);
    }

    /// <summary>
    /// Single batch, and the receipt opens only when the plan involves missing parts or is an
    /// emergency.
    /// </summary>
    public void OpenQuote() => OpenBatchQuote(1, true);

    public void OpenBatchQuote(int batches, bool requireMissingParts = false)
    {
        if (!table.CanQuoteBuild || IsOpen) return;
        bool created = CraftingBuildPlan.TryCreate(table.CurrentRecipe, table.allRecipes, WorldEditorProgression.IsUnlocked, batches, out quote);
        // The emergency fallback is tried only for a single batch. If no plan can be made, the
        // missing-ingredients report opens instead.
        if (!created && batches == 1)
            created = CraftingBuildPlan.TryCreateEmergency(table.CurrentRecipe, table.allRecipes, WorldEditorProgression.IsUnlocked, out quote);
        if (!created) { OpenMissingIngredients(table.CurrentRecipe, batches); return; }
        if (requireMissingParts && !quote.HasMissingParts && !quote.IsEmergency) return;
        ConfigureReportButtons(false);
        quote.EnableInvoiceFee();
        // Emergency quotes allow a smaller minimum font size, so their longer text can fit.
        details.fontSizeMin = quote.IsEmergency ? 18 : 28;
        confirm.GetComponentInChildren<TMP_Text>(true).text =
            quote.IsEmergency ? "PAY & CRAFT" : "CRAFT ITEM";
        details.text = quote.Describe();
        confirm.interactable = quote.CanAffordInvoice;
        displayedWallet = coinFXScript.Balance;
        heldDirection = 0;
        openedFrame = Time.frameCount;
        previousSelection = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
        panel.SetActive(true);
        // Drawn after every other canvas child, so the overlay covers them.
        panel.transform.SetAsLastSibling();
        offer.gameObject.SetActive(false);
        if (Application.isPlaying) paperEntrance = StartCoroutine(RaiseInvoice());
        if (EventSystem.current != null)
            EventSystem.current.SetSelectedGameObject(quote.CanAffordInvoice ? confirm.gameObject : cancel.gameObject);
    }

    /// <summary>
    /// Builds the report text. Each ingredient's requirement is multiplied by the batch count (at
    /// least 1) in long arithmetic, and stored amounts below zero count as zero. With 3 needed per
    /// batch, 2 batches and 4 stored, the line reads "Need 2 more (have 4 / 6)" and 2 is added to
    /// the total.
    /// </summary>
    public static string DescribeMissingIngredients(RecipeScriptable recipe, int batches = 1)
    {
        var sb = new System.Text.StringBuilder("FOR: ");
        sb.Append(recipe != null && recipe.result != null ? recipe.result.cardName : "Recipe").Append("\n\n<b>MISSING ITEMS</b>\n");
        int count = 0; long total = 0;
        foreach (var ingredient in RecipeScriptable.NormalizeIngredients(recipe != null ? recipe.ingredients : null))
        {
            long required = (long)ingredient.requiredQuantity * Mathf.Max(1, batches);
            long stored = Mathf.Max(0, ingredient.card.quantity);
            if (stored < required)
            {
                count++; total += required - stored;
                sb.Append("<mark=#FFBAA880>").Append(count.ToString("00"))
                    .Append("  ").Append(ingredient.card.cardName)
                    .Append("\n    Need ").Append(required - stored)
                    .Append(" more (have ").Append(stored)
                    .Append(" / ").Append(required).Append(")</mark>\n");
            }
        }
        // When nothing is short, the failure is put down to the recipe itself not being available.
        if (count == 0) sb.Append("This recipe is not available to craft yet.\n");
        sb.Append("--------------------\n<b>TOTAL MISSING: ").Append(total)
            .Append("</b>\nNothing was spent.");
        return sb.ToString();
    }

    /// <summary>
    /// Report mode: a null quote makes submit fall back to cancel and makes ConfirmQuote do
    /// nothing.
    /// </summary>
    public void OpenMissingIngredients(RecipeScriptable recipe, int batches = 1)
    {
        if (table == null || !table.CanQuoteBuild || IsOpen || panel == null) return;
        quote = null;
        details.fontSizeMin = 28;
        details.text = DescribeMissingIngredients(recipe, batches);
        ConfigureReportButtons(true);
        openedFrame = Time.frameCount;
        heldDirection = 0;
        previousSelection = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
        panel.SetActive(true);
        panel.transform.SetAsLastSibling();
        offer.gameObject.SetActive(false);
        if (Application.isPlaying) paperEntrance = StartCoroutine(RaiseInvoice());
        if (EventSystem.current != null)
            EventSystem.current.SetSelectedGameObject(cancel.gameObject);
    }

    /// <summary>
    /// In report mode confirm is hidden, cancel is centred at 27–73%, and cancel's navigation is
    /// removed because it has no partner.
    /// </summary>
    void ConfigureReportButtons(bool report)
    {
        confirm.gameObject.SetActive(!report); confirm.interactable = !report;
        PlaceFooter(cancel, report ? .27f : .07f, report ? .73f : .47f);
        cancel.navigation = report ? new Navigation { mode = Navigation.Mode.None } : InvoiceNavigation(confirm);
    }

    /// <summary>
    /// Eases the paper with a cubic ease-out over 0.32 s of unscaled time, from just below the
    /// screen (−height − 40) up to 48. Halfway, at 0.16 s, p = 1 − 0.5³ = 0.875. Confirm stays
    /// disabled until the animation ends.
    /// </summary>
    IEnumerator RaiseInvoice()
    {
        entering = true;
        confirm.interactable = false;
        const float duration = .32f;
        float elapsed = 0;
        while (elapsed < duration)
        {
            elapsed += Time.unscaledDeltaTime;
            float p = 1 - Mathf.Pow(1 - Mathf.Clamp01(elapsed / duration), 3);
            paperRect.anchoredPosition = new Vector2(0,
                Mathf.Lerp(-paperRect.rect.height - 40, 48, p));
            yield return null;
        }
        entering = false;
        paperEntrance = null;
        confirm.interactable = quote != null && quote.CanAffordInvoice;
    }

    public void ConfirmQuote()
    {
        if (!IsOpen || entering || !table.CanQuoteBuild || quote == null) return;
        // The quote is rechecked at confirm time, because the recipe, inventory or unlocks may
        // have changed since it was shown. Emergency replanning is tried only when the old quote
        // was an emergency one.
        if (table.CurrentRecipe != quote.Target || !quote.IsCurrent(WorldEditorProgression.IsUnlocked))
        {
            bool replanned = CraftingBuildPlan.TryCreate(quote.Target,
                table.allRecipes, WorldEditorProgression.IsUnlocked,
                quote.TargetBatches, out CraftingBuildPlan newPlan);
            if (!replanned && quote.IsEmergency)
                replanned = CraftingBuildPlan.TryCreateEmergency(quote.Target,
                    table.allRecipes, WorldEditorProgression.IsUnlocked, out newPlan);
            // A successful replan for the recipe still shown replaces the quote but does not
            // build. The player must confirm the new total.
            if (table.CurrentRecipe == quote.Target && replanned)
            {
                quote = newPlan;
                quote.EnableInvoiceFee();
                details.fontSizeMin = quote.IsEmergency ? 18 : 28;
                details.text = "INVENTORY CHANGED — REVIEW THIS NEW TOTAL\n\n" + quote.Describe();
                confirm.interactable = quote.CanAffordInvoice;
                return;
            }
            details.text = quote.IsEmergency
                ? "A recovery route is available. Collect supplies or retrieve your stored items. Nothing was spent."
                : "The required resources or recipes are no longer available. Nothing was spent.";
            confirm.interactable = false;
            return;
        }
        // When the quote cannot be paid, the text is refreshed and focus moves to cancel.
        if (!quote.CanAffordInvoice)
        {
            details.text = quote.Describe();
            confirm.interactable = false;
            EventSystem.current?.SetSelectedGameObject(cancel.gameObject);
            return;
        }
        // Kept in a local because CloseQuote sets quote to null.
        var execute = quote;
        CloseQuote();
        table.TryBuildMissingParts(execute);
        // Clears the cached plan again after building, so the next poll reflects the result of the
        // build.
        available = null;
    }

    /// <summary>
    /// Stops any slide-in and snaps the paper to its rest position. Focus goes back to the earlier
    /// selection only if it was inside the receipt, and is cleared if the table can no longer
    /// quote. Resetting available and nextCheck makes the next Update poll again at once.
    /// </summary>
    public void CloseQuote()
    {
        if (!IsOpen) return;
        if (paperEntrance != null) StopCoroutine(paperEntrance);
        paperEntrance = null; entering = false;
        paperRect.anchoredPosition = new Vector2(0, 48);
        EventSystem es = EventSystem.current;
        bool invoiceWasSelected = es != null && es.currentSelectedGameObject != null &&
            es.currentSelectedGameObject.transform.IsChildOf(panel.transform);
        panel.SetActive(false);
        quote = null;
        if (invoiceWasSelected)
            es.SetSelectedGameObject(table != null && table.CanQuoteBuild ? previousSelection : null);
        previousSelection = null;
        available = null;
        nextCheck = 0;
    }

    void OnDisable()
    {
        CloseQuote();
        if (offer != null) offer.gameObject.SetActive(false);
    }

    /// <summary>
    /// Destroy is used only in play mode; outside it, Unity requires DestroyImmediate.
    /// </summary>
    void OnDestroy()
    {
        if (controlRow != null && offer != null)
            controlRow.UnregisterPill(offer.GetComponent<RectTransform>());
        if (offer != null)
        {
            if (Application.isPlaying) Destroy(offer.gameObject);
            else DestroyImmediate(offer.gameObject);
        }
        if (panel != null)
        {
            if (Application.isPlaying) Destroy(panel);
            else DestroyImmediate(panel);
        }
    }
}
