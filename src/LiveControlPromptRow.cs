/*
 * Decides each frame which input actions or editor hints to show as prompt pills, and places them
 * in a grid at the bottom-left of the screen safe area. LateUpdate polls dialogue, dock build,
 * editor, hand, control-scheme and movement state. It rebuilds the prompt list when any of these
 * change, or every 0.15 s of unscaled time, and runs layout and the overlap check every frame.
 * RefreshPrompts keys each entry so a pooled prompt stays bound to the same entry across
 * refreshes. LayoutPrompts gives every visible pill, including pills registered by other
 * components, a lasting grid slot through RetainSlot. UpdateIndicatorOverlap then tells
 * systemManager whether any prompt comes near the hand HUD's bottom image.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

public sealed class LiveControlPromptRow : MonoBehaviour
{
    /// <summary>
    /// Runs at subsystem registration so the static switch starts each play session shown, even
    /// when static values survive between sessions in the editor.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetHintVisibility()
    {
        ShowControlHints = true;
    }

    /// <summary>
    /// A change to this switch forces an immediate refresh, and while it is false the row is hidden
    /// and the prompt list stays empty.
    /// </summary>
    public static bool ShowControlHints { get; set; } = true;

    /// <summary>
    /// Every prompt the row owns: the original children plus clones. The pool never shrinks, and
    /// unused entries are only deactivated.
    /// </summary>
    readonly List<LiveControlPrompt> pool = new List<LiveControlPrompt>();
    /// <summary>
    /// Maps a prompt key ("editor:..." or "action:...") to the prompt bound to it, so an entry that
    /// persists across refreshes keeps the same pill and therefore the same grid slot.
    /// </summary>
    readonly Dictionary<string, LiveControlPrompt> retainedPrompts = new Dictionary<string, LiveControlPrompt>();
    /// <summary>
    /// Prompts in display order: index i pairs with promptKeys[i], and with editorHints[i] when i
    /// &lt; editorHints.Count, otherwise with available[i - editorHints.Count].
    /// </summary>
    readonly List<LiveControlPrompt> activePrompts = new List<LiveControlPrompt>();
    readonly List<string> promptKeys = new List<string>();
    /// <summary>
    /// Grid slot per pill rect. An entry lives while its rect stays visible and is dropped when a
    /// prompt is rebound to a new key.
    /// </summary>
    readonly Dictionary<RectTransform, int> retainedSlots = new Dictionary<RectTransform, int>();
    readonly HashSet<RectTransform> visibleRects = new HashSet<RectTransform>();
    readonly List<InputAction> available = new List<InputAction>();
    readonly List<string> editorHints = new List<string>();
    readonly HashSet<string> editorActions = new HashSet<string>();
    readonly HashSet<string> craftingActions = new HashSet<string>();
    /// <summary>
    /// Scratch set rebuilt every layout so RetainSlot can hand out the lowest free cell.
    /// </summary>
    readonly HashSet<int> occupiedSlots = new HashSet<int>();
    readonly Dictionary<RectTransform, int> supplementalPills = new Dictionary<RectTransform, int>();
    readonly Dictionary<RectTransform, TMP_Text> supplementalLabels = new Dictionary<RectTransform, TMP_Text>();
    LiveControlPrompt[] prompts;
    /// <summary>
    /// Previous-frame values. LateUpdate compares against them to refresh on the frame something
    /// changes instead of waiting for the timer.
    /// </summary>
    bool lastEditing, lastEditorCamera, lastHandTransition, lastController;
    bool lastShowControlHints = true;
    HomeEditorManager.EditorFocus lastEditorFocus;
    GameObject lastEditorSelection;
    string lastControllerProfile;
    bool lastCanMove, lastCanLook;
    float nextRefresh;
    bool initialized;
    bool hiddenForConversation;
    bool hiddenForDockCinematic;
    RectTransform indicator;
    Transform canvasRoot;
    CanvasVisibilityGate rowVisibility;

    /// <summary>
    /// Image on the parent of the first LiveControlPrompt found, inactive ones included, which is
    /// the pill its text sits in; null when no child has a LiveControlPrompt.
    /// </summary>
    public Image PillBackground => GetComponentInChildren<LiveControlPrompt>(true)?.transform.parent.GetComponent<Image>();

    /// <summary>
    /// Gives the pill the same bottom-left anchor, pivot and default size as prompt pills before
    /// layout overwrites size and position. The first TMP_Text found becomes its label, and that
    /// label's text decides whether the pill is shown. Registering a rect again replaces both
    /// entries.
    /// </summary>
    public void RegisterPill(RectTransform pill, int slot)
    {
        pill.anchorMin = pill.anchorMax = Vector2.zero;
        pill.pivot = Vector2.zero;
        pill.sizeDelta = new Vector2(226f, 44f);
        supplementalPills[pill] = slot;
        supplementalLabels[pill] = pill.GetComponentInChildren<TMP_Text>(true);
    }

    /// <summary>
    /// Any slot the pill held is released on the next LayoutPrompts, because the pill is no longer
    /// counted as visible.
    /// </summary>
    public void UnregisterPill(RectTransform pill)
    {
        supplementalPills.Remove(pill);
        supplementalLabels.Remove(pill);
    }

    /// <summary>
    /// Keeps the cached array current so UpdateIndicatorOverlap has prompts to test before the
    /// first refresh.
    /// </summary>
    void OnEnable() { prompts = GetComponentsInChildren<LiveControlPrompt>(true); }

    void LateUpdate()
    {
        // RefreshPrompts reads the manager's runtime actions, so nothing runs until it exists.
        if (ActionMapManager.Instance == null) return;
        // The original child prompts seed the pool. Setup waits for at least one, since new pills
        // are cloned from pool[0]. The layout group is turned off because LayoutPrompts places
        // each pill itself.
        if (!initialized)
        {
            prompts = GetComponentsInChildren<LiveControlPrompt>(true);
            if (prompts.Length == 0) return;
            pool.AddRange(prompts);
            var tablet = GetComponent<HorizontalLayoutGroup>();
            if (tablet != null) tablet.enabled = false;
            initialized = true;
        }
        bool content = (DialogueManager.Instance != null && DialogueManager.Instance.IsDialogueActive) || (DialogManager.Instance != null && DialogManager.Instance.dialogueIsPlaying);
        bool visibilityChanged = content != hiddenForConversation;
        hiddenForConversation = content;
        bool dockCinematicActive = DockUpgradeTerminal.Instance != null && DockUpgradeTerminal.Instance.IsBuilding;
        bool dockCinematicChanged = dockCinematicActive != hiddenForDockCinematic;
        hiddenForDockCinematic = dockCinematicActive;
        bool switchChanged = lastShowControlHints != ShowControlHints;
        lastShowControlHints = ShowControlHints;
        var editor = HomeEditorManager.Instance;
        bool editing = editor != null && editor.isEditorOpen; bool editingChanged = editing != lastEditing || HomeEditorControlsHUD.CameraMode != lastEditorCamera;
        // The item being edited, else the wall selection's selected item; null outside the editor.
        // A change in it or in editor focus forces a refresh.
        var selectedTool = editing ? editor.EditingObject != null ? editor.EditingObject : editor.GetComponent<HQWallItemSelection>()?.SelectedItem : null; var editorFocus = editing ? editor.Focus : default(HomeEditorManager.EditorFocus);
        bool handTransition = TestingHand.Instance != null && TestingHand.Instance.IsTransitioning;
        // Only the first PlayerInput's scheme name is checked; with no PlayerInput the row shows
        // keyboard prompts.
        bool controller = PlayerInput.all.Count > 0 && PlayerInput.all[0].currentControlScheme == "Gamepad";
        editingChanged |= editorFocus != lastEditorFocus || selectedTool != lastEditorSelection || handTransition != lastHandTransition || controller != lastController || ControlBindingSettings.ControllerProfile != lastControllerProfile;
        lastEditorFocus = editorFocus;
        lastEditorSelection = selectedTool; lastHandTransition = handTransition; lastController = controller; lastControllerProfile = ControlBindingSettings.ControllerProfile; lastEditing = editing; lastEditorCamera = HomeEditorControlsHUD.CameraMode;
        var move = playerMovement.Instance;
        bool canMove = move != null && move.CanMoveNow, canLook = move != null && move.CanLook;
        bool unlockChanged = canMove != lastCanMove || canLook != lastCanLook;
        lastCanMove = canMove; lastCanLook = canLook;
        // Refresh on any change, otherwise on unscaled time so updates continue while paused. For
        // example, a refresh at 2.00 schedules the next timed one for 2.15. Layout and the overlap
        // check run every frame either way.
        if (dockCinematicChanged || visibilityChanged || switchChanged || editingChanged || unlockChanged || Time.unscaledTime >= nextRefresh)
        {
            nextRefresh = Time.unscaledTime + .15f;
            RefreshPrompts();
        }
        LayoutPrompts();
        UpdateIndicatorOverlap();
    }

    void RefreshPrompts()
    {
        // Recomputed here because this method also runs from the timer, not only on a detected
        // change.
        hiddenForDockCinematic = DockUpgradeTerminal.Instance != null && DockUpgradeTerminal.Instance.IsBuilding;
        hiddenForConversation = (DialogueManager.Instance != null && DialogueManager.Instance.IsDialogueActive) || (DialogManager.Instance != null && DialogManager.Instance.dialogueIsPlaying);
        // The gate is created lazily on this object's CanvasGroup, adding one if it is missing.
        if (rowVisibility == null)
        {
            var group = GetComponent<CanvasGroup>();
            if (group == null) group = gameObject.AddComponent<CanvasGroup>();
            rowVisibility = CanvasVisibilityGate.For(group);
        }
        rowVisibility.SetHidden(this, hiddenForDockCinematic || hiddenForConversation || !ShowControlHints || CardenPauseMenu.IsPaused || ControlBindingSettings.IsListening);
        available.Clear(); editorHints.Clear(); editorActions.Clear(); craftingActions.Clear(); var c = ActionMapManager.Instance; var actions = c.RuntimeActions;
        bool controller = PlayerInput.all.Count > 0 && PlayerInput.all[0].currentControlScheme == "Gamepad";
        // If any of these conditions holds, both lists stay empty and every pooled prompt is
        // deactivated below. A dock build hides the row but does not stop the lists from being
        // filled. A pending delete confirmation or an open craft invoice empties the lists without
        // hiding the row.
        if (actions != null && ShowControlHints && !hiddenForConversation && !CardenPauseMenu.IsPaused && !ControlBindingSettings.IsListening && !(HomeEditorManager.Instance != null && HomeEditorManager.Instance.DeleteConfirmationPending) && !(craftingTable.Instance != null && craftingTable.Instance.IsCraftInvoiceOpen))
        {
            bool editing = HomeEditorManager.Instance != null && HomeEditorManager.Instance.isEditorOpen;
            bool crafting = c.actionMap1Name == "CraftMap";
            bool guide = c.actionMap1Name == "FieldGuideMap";
            if (editing)
            {
                // In the editor these hints replace actions entirely: each loop below skips every
                // action while editing.
                editorHints.AddRange(HomeEditorControlsHUD.HintsFor(HomeEditorControlsHUD.CameraMode, controller));
            }
            // The active map is scanned first, so when a guide or craft action name appears in
            // several maps, the active map's copy is the one kept. Close and Exit are treated as
            // one name, as are Back and Backward.
            var activeMap = actions.FindActionMap(c.actionMap1Name, false);
            if (activeMap != null) foreach (var a in activeMap.actions)
                {
                    if (ControlPromptCatalog.IsWidgetShortcut(a) || !ControlPromptCatalog.IsAvailable(a, controller)) continue;
                    if (guide && (!IncludeGuideAction(a.name) || !editorActions.Add(EditorActionKey(a.name)))) continue;
                    if (editing) continue;
                    if (crafting && (!IncludeCraftAction(a.name) || !craftingActions.Add(EditorActionKey(a.name)))) continue;
                    available.Add(a);
                }
            foreach (var map in actions.actionMaps)
            {
                if (map == activeMap) continue;
                foreach (var a in map.actions)
                {
                    if (ControlPromptCatalog.IsWidgetShortcut(a) || !ControlPromptCatalog.IsAvailable(a, controller)) continue;
                    if (guide && (!IncludeGuideAction(a.name) || !editorActions.Add(EditorActionKey(a.name)))) continue;
                    if (editing) continue;
                    if (crafting && (!IncludeCraftAction(a.name) || !craftingActions.Add(EditorActionKey(a.name)))) continue;
                    available.Add(a);
                }
            }
            ControlPromptCatalog.Deduplicate(available);
            // Fixed order for crafting: Back/Backward 0, Forward 1, Select 2, Exit/Close 3,
            // anything else 4.
            if (crafting) available.Sort((a, b) => CraftOrder(a.name).CompareTo(CraftOrder(b.name)));
            if (guide) available.Sort((a, b) => GuideOrder(a.name).CompareTo(GuideOrder(b.name)));
            // Names StableSlot does not list all rank 14, so the ordinal name comparison breaks
            // ties and keeps the order the same across refreshes despite List.Sort not being
            // stable.
            if (!crafting && !guide) available.Sort((a, b) => { int order = StableSlot(a.name).CompareTo(StableSlot(b.name)); return order == 0 ? string.CompareOrdinal(a.name, b.name) : order; });
        }
        int activeCount = editorHints.Count + available.Count;
        // Only in Browse focus, with the selected item's outline obscured, does the "Select item"
        // hint get the item's icon and name.
        var selected = HomeEditorManager.Instance; var photos = selected != null && selected.isEditorOpen && selected.Focus == HomeEditorManager.EditorFocus.Browse ? selected.GetComponent<HQWallItemSelection>() : null;
        var photoTool = photos != null && photos.SelectedOutlineObscured(Camera.main) ? photos.SelectedItem : null;
        var tool = photoTool != null ? photoTool.GetComponent<PlacedObject>()?.cardID : null;
        var icon = tool != null ? tool.cardNormal : null;
        // For a selected photo, the icon becomes the sprite of the wall renderer at its loose
        // photo slot if that index is in range; otherwise the card's sprite is kept.
        if (photoTool != null && photos.HasSelectedPhoto && HQWallPhotoDisplay.Instance != null)
        {
            int selectedPhotoSlot = photos.LoosePhotoSlot(photoTool); var renderers = HQWallPhotoDisplay.Instance.photographs; if (renderers != null && selectedPhotoSlot >= 0 && selectedPhotoSlot < renderers.Length && renderers[selectedPhotoSlot] != null) icon = renderers[selectedPhotoSlot].sprite;
        }

        // Clones pool[0]'s parent pill under this row until there are enough. For example, with 3
        // pooled and 5 needed, clones "Active Map Control 3" and "Active Map Control 4" are added.
        while (pool.Count < activeCount)
        {
            var instance = Instantiate(pool[0].transform.parent.gameObject, transform);
            instance.name = "Active Map Control " + pool.Count;
            var control = instance.GetComponentInChildren<LiveControlPrompt>(true);
            control.GetComponent<TMP_Text>().margin = pool[0].BaseMargin;
            control.Initialize(control.GetComponent<TMP_Text>(), "");
            pool.Add(control);
        }
        promptKeys.Clear();
        foreach (string hint in editorHints)
        {
            // The key uses the text after the first triple-space, or the whole hint if there is
            // none. Repeats get ":duplicate" appended until unique, so two hints keyed "editor:X"
            // become "editor:X" and "editor:X:duplicate".
            int separator = hint.IndexOf("   ", System.StringComparison.Ordinal);
            string key = "editor:" + (separator >= 0 ? hint.Substring(separator + 3) : hint);
            while (promptKeys.Contains(key)) key += ":duplicate";
            promptKeys.Add(key);
        }
        foreach (var a in available) promptKeys.Add("action:" + ControlPromptCatalog.PromptKey(a));
        // Bindings whose key has gone are released so their prompts can be reused. A copy of the
        // keys is iterated because removing from the dictionary while enumerating it throws.
        foreach (string key in new List<string>(retainedPrompts.Keys)) if (!promptKeys.Contains(key)) retainedPrompts.Remove(key);
        activePrompts.Clear();
        for (int i = 0; i < activeCount; i++)
        {
            // A retained key keeps its prompt. Otherwise the first pooled prompt not bound to any
            // key is taken, and its old slot is cleared so it gets a fresh cell instead of the one
            // from its previous entry.
            if (!retainedPrompts.TryGetValue(promptKeys[i], out var control))
            {
                control = pool.Find(candidate => !retainedPrompts.ContainsValue(candidate));
                retainedPrompts.Add(promptKeys[i], control); retainedSlots.Remove((RectTransform)control.transform.parent);
            }
            activePrompts.Add(control);
            // The suffix is the card name, "Photo", or the object's name without "(Clone)".
            bool toolHint = photoTool != null && i < editorHints.Count && editorHints[i].EndsWith("Select item", System.StringComparison.Ordinal);
            control.SetSelectedItemIcon(toolHint ? icon : null);
            if (i < editorHints.Count) control.BindHint(editorHints[i] + (toolHint ? " · " + (tool != null ? tool.cardName : photos.HasSelectedPhoto ? "Photo" : photoTool.name.Replace("(Clone)", "").Trim()) : ""));
            else { var action = available[i - editorHints.Count]; control.Bind(action, ControlPromptCatalog.Caption(action)); }
        }
        // Only prompts bound this refresh stay active, and SetActive is called only when the state
        // actually differs.
        foreach (var control in pool)
        {
            bool active = activePrompts.Contains(control);
            if (control.transform.parent.gameObject.activeSelf != active) control.transform.parent.gameObject.SetActive(active);
        }
        // The whole pool, inactive prompts included, goes to the overlap check, which skips
        // inactive ones.
        prompts = pool.ToArray();
    }
    static bool IncludeEditorAction(string name) { return name == "Exit" || name == "Close" || (TestingHand.Instance != null && TestingHand.Instance.CurrentState == TestingHand.HandState.InventoryOpen && (name == "Select" || name == "Forward" || name == "Backward" || name == "Back")); }
    /// <summary>
    /// Field-guide whitelist: actions not listed are left out of the guide's prompts.
    /// </summary>
    static bool IncludeGuideAction(string name) { return name == "Forward" || name == "Backward" || name == "Back" || name == "Select" || name == "HomePage" || name == "Exit" || name == "Close" || name == "PinToMap" || name == "NextSpread" || name == "PreviousSpread" || name == "NextCategory" || name == "PreviousCategory"; }
    /// <summary>
    /// Guide order, for example Back 0, Forward 1, Select 2, HomePage 8, and 9 for anything
    /// unlisted.
    /// </summary>
    static int GuideOrder(string name) { return name == "Backward" || name == "Back" ? 0 : name == "Forward" ? 1 : name == "Select" ? 2 : name == "PinToMap" ? 3 : name == "PreviousCategory" ? 4 : name == "NextCategory" ? 5 : name == "PreviousSpread" ? 6 : name == "NextSpread" ? 7 : name == "HomePage" ? 8 : 9; }
    /// <summary>
    /// Folds Close into Exit and Back into Backward, so when both members of a pair are present
    /// only the first one met is kept.
    /// </summary>
    static string EditorActionKey(string name) { return name == "Close" ? "Exit" : name == "Back" ? "Backward" : name; }
    static bool IncludeCraftAction(string name) { return name == "Select" || name == "Forward" || name == "Backward" || name == "Back" || name == "Exit" || name == "Close"; }
    static int CraftOrder(string name) { return name == "Backward" || name == "Back" ? 0 : name == "Forward" ? 1 : name == "Select" ? 2 : name == "Exit" || name == "Close" ? 3 : 4; }

    void LayoutPrompts()
    {
        var rect = (RectTransform)transform;
        var root = GetComponentInParent<Canvas>(true);
        if (root == null) return;
        var canvas = root.rootCanvas;
        // Overlay canvases convert screen points with a null camera; other modes use the canvas
        // world camera.
        var camera = canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
        RectTransformUtility.ScreenPointToLocalPointInRectangle(rect, Screen.safeArea.min + new Vector2(20f, 20f), camera, out var bottomLeft);
        // This point is the safe area's bottom-right corner inset by 20; only its x is used,
        // giving the usable width.
        RectTransformUtility.ScreenPointToLocalPointInRectangle(rect, new Vector2(Screen.safeArea.xMax - 20f, Screen.safeArea.yMin + 20f), camera, out var topRight);
        // Sizes are divided by the row's scale relative to the root canvas so pills keep a
        // constant canvas size. The 0.01 floor avoids dividing by zero.
        float scale = Mathf.Max(0.01f, Mathf.Abs(transform.lossyScale.x / canvas.transform.lossyScale.x));
        bool compact = ActionMapManager.Instance != null && ActionMapManager.Instance.actionMap1Name == "FieldGuideMap";
        bool utilityHand = ActionMapManager.Instance != null && ActionMapManager.Instance.actionMap1Name == "UtilityHandMap";
        float width = (compact ? 156f : 226f) / scale, height = (compact ? 34f : 44f) / scale, spacing = 8f / scale;
        // For example, with 1000 units of width, 226-unit pills and 8 spacing: floor(1008 / 234)
        // gives 4 columns. The count is capped at 5, or 6 in the field guide, but not in the
        // utility hand map, and is never below 1.
        int perRow = Mathf.FloorToInt((topRight.x - bottomLeft.x + spacing) / (width + spacing));
        int columns = Mathf.Max(1, utilityHand ? perRow : Mathf.Min(compact ? 6 : 5, perRow));
        // When even one pill cannot fit, it shrinks to the available width.
        width = Mathf.Min(width, topRight.x - bottomLeft.x);
        occupiedSlots.Clear();
        visibleRects.Clear();
        // Before the first refresh activePrompts is empty, but the count is also zero then, so the
        // pool is not indexed.
        var visiblePrompts = activePrompts.Count > 0 ? activePrompts : pool;
        for (int i = 0, activeCount = available.Count + editorHints.Count; i < activeCount; i++) visibleRects.Add((RectTransform)visiblePrompts[i].transform.parent);
        foreach (var pill in supplementalPills)
        {
            supplementalLabels.TryGetValue(pill.Key, out var widgetGear);
            if (pill.Key == null || !pill.Key.gameObject.activeInHierarchy ||
                widgetGear == null || !widgetGear.isActiveAndEnabled || string.IsNullOrWhiteSpace(widgetGear.text)) continue;
            visibleRects.Add(pill.Key);
        }
        // Rects not visible this frame give up their slot. Visible ones keep theirs, so pills
        // don't jump when others appear or disappear.
        foreach (var stalePill in new List<RectTransform>(retainedSlots.Keys)) if (!visibleRects.Contains(stalePill)) retainedSlots.Remove(stalePill);
        foreach (int retainedSlot in retainedSlots.Values) occupiedSlots.Add(retainedSlot);
        for (int i = 0, activeCount = available.Count + editorHints.Count; i < activeCount; i++)
        {
            var prompt = (RectTransform)visiblePrompts[i].transform.parent;
            int slot = RetainSlot(prompt);
            prompt.anchorMin = prompt.anchorMax = Vector2.zero;
            prompt.pivot = Vector2.zero;
            prompt.sizeDelta = new Vector2(width, height);
            // The slot maps to column slot % columns and row slot / columns, with rows stacking
            // upward. With 5 columns, slot 7 lands in column 2, row 1.
            prompt.localPosition = new Vector3(bottomLeft.x + slot % columns * (width + spacing), bottomLeft.y + slot / columns * (height + spacing), 0f);
        }
        // Supplemental pills may sit under other transforms, so they are placed in world space
        // through the row's TransformPoint. Their size is scaled by the lossy-scale ratio so they
        // match prompt pills on screen.
        foreach (var pill in supplementalPills)
        {
            var r = pill.Key;
            if (r == null || !r.gameObject.activeInHierarchy) continue;
            supplementalLabels.TryGetValue(r, out var widgetGear);
            bool labeled = widgetGear != null && widgetGear.isActiveAndEnabled && !string.IsNullOrWhiteSpace(widgetGear.text);
            var background = r.GetComponent<Image>();
            // An unlabeled pill has its background turned off and takes no slot.
            if (background != null) background.enabled = labeled;
            if (!labeled) continue;
            int slot = RetainSlot(r);
            r.pivot = Vector2.zero;
            r.sizeDelta = new Vector2(width * Mathf.Abs(rect.lossyScale.x / Mathf.Max(0.001f, Mathf.Abs(r.lossyScale.x))), height * Mathf.Abs(rect.lossyScale.y / Mathf.Max(0.001f, Mathf.Abs(r.lossyScale.y))));
            r.position = rect.TransformPoint(new Vector3(bottomLeft.x + slot % columns * (width + spacing), bottomLeft.y + slot / columns * (height + spacing), 0f));
        }
    }

    /// <summary>
    /// Returns the rect's existing slot, or claims the lowest slot not in occupiedSlots; with {0,
    /// 1, 3} occupied it returns 2. LayoutPrompts must seed occupiedSlots first.
    /// </summary>
    int RetainSlot(RectTransform rect)
    {
        if (retainedSlots.TryGetValue(rect, out int slot)) return slot;
        slot = 0;
        while (occupiedSlots.Contains(slot)) slot++;
        occupiedSlots.Add(slot);
        retainedSlots.Add(rect, slot);
        return slot;
    }

    // Canonical action slots for the fixed controller/keyboard prompt grid.
    static int StableSlot(string actionName)
    {
        // These values only rank `available` for display order; grid cells come from RetainSlot.
        // Several names share a rank, and any name not listed ranks 14.
        return actionName == "Move" ? 0 : actionName == "Look" ? 1 : actionName == "Jump" ? 2 : actionName == "Sprint" ? 3 : actionName == "Crouch" ? 4 : actionName == "Select" || actionName == "UseAnyTool" || actionName == "TakePhoto" || actionName == "ContinueStory" ? 5 : actionName == "ToggleUtilityHandBtn" ? 6 : actionName == "Exit" || actionName == "Close" || actionName == "ReturnToHand" || actionName == "Widget3" ? 7 : actionName == "Info" || actionName == "Interact" ? 8 : actionName == "OnHoldTutorial" ? 9 : actionName == "Forward" ? 10 : actionName == "Back" || actionName == "Backward" ? 11 : actionName == "PinToMap" ? 12 : actionName == "HomePage" ? 13 : 14;
    }

    /// <summary>
    /// Looks up the image at "UtilityHandHUD/Bottom/Image" under the root canvas once and caches
    /// it; if the image is inactive, no overlap is reported.
    /// </summary>
    void UpdateIndicatorOverlap()
    {
        if (indicator == null)
        {
            var canvas = GetComponentInParent<Canvas>();
            if (canvas == null) return;
            canvasRoot = canvas.rootCanvas.transform;
            indicator = canvasRoot.Find("UtilityHandHUD/Bottom/Image") as RectTransform;
            if (indicator == null) return;
        }
        if (!indicator.gameObject.activeInHierarchy) { systemManager.Instance?.SetControlsOverlapBottomIndicator(false); return; }
        // Bounds are compared in root-canvas space with a 10-unit margin on each axis, so pills
        // merely close to the image also count. The first hit stops the search.
        var target = RectTransformUtility.CalculateRelativeRectTransformBounds(canvasRoot, indicator);
        bool overlap = false;
        foreach (var prompt in prompts)
        {
            // Activity is checked on the prompt's text object, but the parent pill's rect is what
            // gets measured.
            if (prompt == null || !prompt.gameObject.activeInHierarchy) continue;
            var promptRect = prompt.transform.parent as RectTransform;
            var controls = RectTransformUtility.CalculateRelativeRectTransformBounds(canvasRoot, promptRect);
            if (controls.max.x < target.min.x - 10f || controls.min.x > target.max.x + 10f ||
                controls.min.y > target.max.y + 10f || controls.max.y < target.min.y - 10f) continue;
            overlap = true;
            break;
        }
        systemManager.Instance?.SetControlsOverlapBottomIndicator(overlap);
    }

    /// <summary>
    /// LateUpdate stops while disabled, so no overlap is reported here in its place.
    /// </summary>
    void OnDisable() { systemManager.Instance?.SetControlsOverlapBottomIndicator(false); }
}
