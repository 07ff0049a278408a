/*
 * Builds a strip of crafting controls and a recipe information pill at runtime, under the canvas
 * that holds the table's result name, and keeps them in step with a craftingTable. Initialize must
 * run first: it makes the labels and buttons, wraps the labels in pill backgrounds, and hands
 * every pill to a LiveControlPromptRow when one exists or lays it out in a fallback grid. Update
 * then shows or hides the strip from the table's state each frame. It refreshes texts at most
 * every 0.15 s and forwards key presses to the table. CraftingPillStyle gives every pill the same
 * sprite and color.
 */
using System.Collections.Generic;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// Mirrors the crafting-only controls that the live inspector/action strip already showed.
/// </summary>
public sealed class CraftingMenuControls : MonoBehaviour
{
    craftingTable table;
    GameObject root;
    GameObject informationPill;
    TextMeshProUGUI status, page, amount;
    Button back, mainMenu, minus, plus, quantity, max;
    /// <summary>
    /// Every button made by Button goes here, so Update can toggle interactable on all of them and
    /// BlocksCraftInput can hit-test them.
    /// </summary>
    readonly List<Button> buttons = new();
    /// <summary>
    /// Pills handed to the control row are kept so OnDestroy can unregister each one.
    /// </summary>
    readonly List<RectTransform> registeredPills = new();
    Button[] ingredientButtons;
    float nextRefresh;
    /// <summary>
    /// batchLimit is cached together with the recipe and inventory signature it was computed from,
    /// so MaximumCraftBatches only reruns when either one changes.
    /// </summary>
    int batchLimit;
    RecipeScriptable batchRecipe;
    int batchSignature;
    LiveControlPromptRow controlRow;

    /// <summary>
    /// Update and Hide do nothing until this has run. owner.ResultName must sit under a Canvas,
    /// because both created roots are parented to it.
    /// </summary>
    public void Initialize(craftingTable owner)
    {
        table = owner;
        controlRow = FindAnyObjectByType<LiveControlPromptRow>(FindObjectsInactive.Include);
        Canvas canvas = owner.ResultName.GetComponentInParent<Canvas>();
        root = new GameObject("Crafting Menu Controls", typeof(RectTransform));
        root.transform.SetParent(canvas.transform, false);
        var rootRect = (RectTransform)root.transform;
        rootRect.anchorMin = new Vector2(.18f, .035f);
        rootRect.anchorMax = new Vector2(.82f, .115f);
        rootRect.offsetMin = rootRect.offsetMax = Vector2.zero;

        informationPill = new GameObject("Crafting Recipe Information", typeof(RectTransform), typeof(Image));
        informationPill.transform.SetParent(canvas.transform, false);
        var infoRect = (RectTransform)informationPill.transform;
        infoRect.anchorMin = new Vector2(.23f, .805f);
        infoRect.anchorMax = new Vector2(.77f, .9f);
        infoRect.offsetMin = infoRect.offsetMax = Vector2.zero;
        var infoImage = informationPill.GetComponent<Image>();
        // The sprite is taken from the parent of ResultCount when that exists. Update reapplies
        // the shared pill style on every open frame, so this sprite only holds until then.
        var reference = table.ResultCount != null ? table.ResultCount.transform.parent.GetComponent<Image>() : null;
        infoImage.sprite = reference != null ? reference.sprite : null;
        infoImage.type = Image.Type.Sliced;
        infoImage.color = new(.98f, .94f, .82f, .97f);
        infoImage.raycastTarget = false;
        // status is created under root by Text and then moved into the information pill, where it
        // fills the pill with padding.
        status = Text("Recipe information", 0, 1, 0, 1);
        status.transform.SetParent(informationPill.transform, false);
        status.rectTransform.offsetMin = new Vector2(36, 10);
        status.rectTransform.offsetMax = new Vector2(-36, -10);
        status.color = new(.2f, .17f, .12f, 1);
        status.outlineWidth = 0;
        page = Text("Recipe page", .28f, .7f, .02f, .98f);

        // back and mainMenu share the 0–0.17 anchor range. When a control row exists, RegisterPill
        // gives them their final positions through separate slots.
        back = Button("BACK", 0, .17f, () => table.TryBrowserBack());
        mainMenu = Button("MAIN MENU - (H)", 0, .17f, () => table.TryCraftingMainMenu());
        minus = Button("−", .48f, .54f, () => table.ChangeCraftBatches(-1));
        amount = Text("Quantity", .54f, .64f, .02f, .98f);
        plus = Button("+", .64f, .7f, () => table.ChangeCraftBatches(1));
        quantity = Button("BUILD", .71f, .85f, table.OpenBatchConfirmation);
        max = Button("CRAFT MAX", .86f, 1, table.CraftMaximum);
        // These four buttons are grouped so Update can show or hide them together on the
        // ingredient level.
        ingredientButtons = new[] { minus, plus, quantity, max };

        // In the fallback grid a slot maps to column slot % 5 and row slot / 5. For example, slot
        // 13 lands at (3 × 234, 2 × 52) = (702, 104), and slot 8 lands at (702, 52).
        RegisterPill(back.transform as RectTransform, 0);
        RegisterPill(mainMenu.transform as RectTransform, 13);
        RegisterPill(minus.transform as RectTransform, 1);
        RegisterPill(amount.rectTransform, 2);
        RegisterPill(plus.transform as RectTransform, 3);
        RegisterPill(quantity.transform as RectTransform, 4);
        RegisterPill(max.transform as RectTransform, 8);
        RegisterPill(page.rectTransform, 12);

        // Both stay hidden until Update sees the station open.
        root.SetActive(false);
        informationPill.SetActive(false);
    }

    /// <summary>
    /// Labels (amount, page) are moved into a new pill object and stretched inside it with a 10×4
    /// padding. Update therefore toggles those labels through transform.parent.
    /// </summary>
    void RegisterPill(RectTransform rect, int slot)
    {
        var label = rect.GetComponent<TextMeshProUGUI>();
        if (label != null)
        {
            var pill = new GameObject(rect.name + " Pill", typeof(RectTransform), typeof(Image));
            pill.transform.SetParent(root.transform, false);
            label.transform.SetParent(pill.transform, false);
            label.rectTransform.anchorMin = Vector2.zero;
            label.rectTransform.anchorMax = Vector2.one;
            label.rectTransform.offsetMin = new Vector2(10, 4);
            label.rectTransform.offsetMax = new Vector2(-10, -4);
            rect = (RectTransform)pill.transform;
        }

        // With a row present, the row decides placement. Without one, pills sit in 226×44 cells on
        // a 234×52 grid anchored bottom-left.
        if (controlRow != null)
        {
            controlRow.RegisterPill(rect, slot);
            registeredPills.Add(rect);
        }
        else
        {
            rect.anchorMin = rect.anchorMax = Vector2.zero;
            rect.pivot = Vector2.zero;
            rect.sizeDelta = new Vector2(226, 44);
            rect.anchoredPosition = new Vector2((slot % 5) * 234, (slot / 5) * 52);
        }

        var image = rect.TryGetComponent(out Image existing) ? existing : rect.gameObject.AddComponent<Image>();
        CraftingPillStyle.Apply(image, controlRow);
        // Only pills that carry a Button take raycasts, so the label pills let clicks pass
        // through.
        image.raycastTarget = rect.GetComponent<Button>() != null;
    }

    /// <summary>
    /// left/right/bottom/top are normalized anchors within root. Text auto-sizes between 14 and 24.
    /// </summary>
    TextMeshProUGUI Text(string name, float left, float right, float bottom, float top)
    {
        var text = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
        text.transform.SetParent(root.transform, false);
        var label = text.GetComponent<TextMeshProUGUI>();
        label.font = table.ResultName.font;
        label.fontSize = label.fontSizeMax = 24;
        label.fontSizeMin = 14;
        label.enableAutoSizing = true;
        label.alignment = TextAlignmentOptions.Center;
        label.raycastTarget = false;
        label.color = Color.white;
        label.outlineWidth = .15f;
        label.rectTransform.anchorMin = new Vector2(left, bottom);
        label.rectTransform.anchorMax = new Vector2(right, top);
        label.rectTransform.offsetMin = label.rectTransform.offsetMax = Vector2.zero;
        return label;
    }

    /// <summary>
    /// Navigation is turned off, so the buttons never take selection. Keyboard and gamepad input
    /// instead goes through DemoKeyboardInput in Update.
    /// </summary>
    Button Button(string caption, float left, float right, UnityAction action)
    {
        var go = new GameObject(caption, typeof(RectTransform), typeof(Image), typeof(Button));
        go.transform.SetParent(root.transform, false);
        var rect = (RectTransform)go.transform;
        rect.anchorMin = new Vector2(left, .02f);
        rect.anchorMax = new Vector2(right, .98f);
        rect.offsetMin = new Vector2(3, 0);
        rect.offsetMax = new Vector2(-3, 0);
        var image = go.GetComponent<Image>();
        CraftingPillStyle.Apply(image, controlRow);
        var button = go.GetComponent<Button>();
        button.targetGraphic = image;
        button.navigation = new Navigation { mode = Navigation.Mode.None };
        button.onClick.AddListener(action);
        buttons.Add(button);
        var label = Text(caption + " label", 0, 1, 0, 1);
        label.transform.SetParent(go.transform, false);
        label.text = caption;
        label.color = Color.white;
        label.outlineWidth = 0;
        return button;
    }

    void Update()
    {
        if (table == null || root == null) return;
        // The whole strip, pill included, is hidden while the station is closed or the craft
        // invoice is open.
        bool open = table.IsStationOpen && !table.IsCraftInvoiceOpen;
        root.SetActive(open);
        if (informationPill != null) informationPill.SetActive(open);
        if (!open) return;

        bool idle = !table.IsAnimationBusy;
        foreach (var button in buttons) button.interactable = idle;
        bool ingredient = table.BrowserLevel == craftingTable.CraftBrowserLevel.Ingredients;
        var infoRect = (RectTransform)informationPill.transform;
        var infoImage = informationPill.GetComponent<Image>();
        // The information pill is re-laid out every frame, overriding Initialize's anchors. It
        // becomes a fixed 253.12×49.28 box (226×44 scaled by 1.12) centered at 82.5% of the canvas
        // height.
        infoRect.anchorMin = infoRect.anchorMax = new Vector2(.5f, .825f);
        infoRect.pivot = new Vector2(.5f, .5f);
        infoRect.sizeDelta = new Vector2(226, 44) * 1.12f;
        infoRect.anchoredPosition = Vector2.zero;
        CraftingPillStyle.Apply(infoImage, controlRow);
        status.color = Color.white;
        status.fontSize = status.fontSizeMax = 24 * 1.12f;
        status.fontSizeMin = 14 * 1.12f;
        status.rectTransform.offsetMin = new Vector2(10, 4);
        status.rectTransform.offsetMax = new Vector2(-10, -4);
        back.gameObject.SetActive(table.BrowserLevel != craftingTable.CraftBrowserLevel.Recipes);
        mainMenu.gameObject.SetActive(table.BrowserLevel != craftingTable.CraftBrowserLevel.Recipes);
        // Ingredient buttons show only on the ingredient level and only when more than one batch
        // can be made. The next line then hides the BUILD button regardless.
        foreach (var button in ingredientButtons) button.gameObject.SetActive(ingredient && batchLimit > 1);
        // Quantity and Build stay hidden.
        quantity.gameObject.SetActive(false);
        // amount and page live inside pills made by RegisterPill, so toggling the parent shows or
        // hides the whole pill. Quantity is always hidden.
        amount.transform.parent.gameObject.SetActive(false);
        page.transform.parent.gameObject.SetActive(table.BrowserLevel == craftingTable.CraftBrowserLevel.Recipes);
        // Unscaled time keeps the refresh running when timeScale is zero.
        if (Time.unscaledTime >= nextRefresh)
        {
            nextRefresh = Time.unscaledTime + .15f;
            var currentRecipe = ingredient ? table.CurrentRecipe : null;
            int currentSignature = ingredient ? table.CraftInventorySignature() : 0;
            // Outside the ingredient level, both keys become null and 0, so batchLimit ends up 0
            // and the ingredient buttons stay hidden.
            if (currentRecipe != batchRecipe || currentSignature != batchSignature)
            {
                batchRecipe = currentRecipe;
                batchSignature = currentSignature;
                batchLimit = ingredient ? table.MaximumCraftBatches() : 0;
            }
            status.text = table.RecipePreviewText(); page.text = table.RecipePageText;
            amount.text = "× " + table.CraftBatches;
        }
        // The control scheme is read only from the first PlayerInput. With no PlayerInput,
        // keyboard hints are used.
        bool gamepad = PlayerInput.all.Count > 0 && PlayerInput.all[0].currentControlScheme == "Gamepad";
        mainMenu.GetComponentInChildren<TMP_Text>(true).text = DemoKeyboardInput.Hint("CraftMap/MainMenu", "MAIN MENU", gamepad);
        max.GetComponentInChildren<TMP_Text>(true).text = DemoKeyboardInput.Hint("CraftMap/CraftMaximum", "CRAFT MAX", gamepad);
        // On gamepad, the back hint names a different action than the one polled below.
        back.GetComponentInChildren<TMP_Text>(true).text = DemoKeyboardInput.Hint(gamepad ? "DefaultMap/Exit" : "CraftMap/BrowserBack", "BACK", gamepad);

        // Keys are ignored while the table's animation runs, matching the non-interactable
        // buttons.
        if (!idle) return;
        // A handled main-menu press ends the frame, so back is not processed on the same press.
        if (DemoKeyboardInput.Pressed("CraftMap/MainMenu") && table.TryCraftingMainMenu()) return;
        if (DemoKeyboardInput.Pressed("CraftMap/BrowserBack")) table.TryBrowserBack();
        if (ingredient)
        {
            if (DemoKeyboardInput.Pressed("CraftMap/IncreaseBatch")) table.ChangeCraftBatches(1);
            if (DemoKeyboardInput.Pressed("CraftMap/DecreaseBatch")) table.ChangeCraftBatches(-1);
            if (DemoKeyboardInput.Pressed("CraftMap/CraftMaximum")) table.CraftMaximum();
        }
    }

    /// <summary>
    /// Returns true only on the frame the left mouse button goes down over a visible button. The
    /// caller can then skip its own craft click. A null camera is passed for overlay canvases, as
    /// RectTransformUtility expects.
    /// </summary>
    public bool BlocksCraftInput()
    {
        if (root == null || !root.activeInHierarchy || Mouse.current == null ||
            !Mouse.current.leftButton.wasPressedThisFrame) return false;
        Canvas canvas = root.GetComponentInParent<Canvas>();
        foreach (var button in buttons)
            if (button.gameObject.activeInHierarchy && RectTransformUtility.RectangleContainsScreenPoint((RectTransform)button.transform,
                Mouse.current.position.ReadValue(),
                canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera))
                return true;
        return false;
    }

    public void Hide()
    {
        if (root != null) root.SetActive(false);
        if (informationPill != null) informationPill.SetActive(false);
    }

    /// <summary>
    /// root and informationPill sit under the canvas, not under this object, so disabling this
    /// component would not hide them without this call.
    /// </summary>
    void OnDisable() { Hide(); }

    /// <summary>
    /// The created objects are not children of this object and must be destroyed explicitly.
    /// DestroyImmediate is used outside play mode.
    /// </summary>
    void OnDestroy()
    {
        if (controlRow != null)
            foreach (var rect in registeredPills) controlRow.UnregisterPill(rect);
        if (root != null)
        {
            if (Application.isPlaying) Destroy(root);
            else DestroyImmediate(root);
        }
        if (informationPill != null)
        {
            if (Application.isPlaying) Destroy(informationPill);
            else DestroyImmediate(informationPill);
        }
    }
}

/// <summary>
/// The crafting controls share one pill surface, taken from the live control row when one
/// exists and from a fallback sprite otherwise.
/// </summary>
public static class CraftingPillStyle
{
    /// <summary>
    /// When no row or row background is found, Apply loads a sprite from Resources and uses a dark,
    /// slightly transparent tint.
    /// </summary>
    public static void Apply(Image image, LiveControlPromptRow row = null)
    {
        // Include disabled the same way the row does, so a pill resolving its surface on its
        // first ever Apply gets the same reference the row uses.
        if (row == null) row = Object.FindAnyObjectByType<LiveControlPromptRow>(FindObjectsInactive.Include);
        Image surface = row != null ? row.PillBackground : null;
        image.sprite = surface != null
            ? surface.sprite
            : Resources.Load<Sprite>("UI/HomeEditorControlPill");
        image.type = Image.Type.Sliced;
        image.color = surface != null
            ? surface.color
            : new Color(.08f, .10f, .09f, .93f);
    }
}
