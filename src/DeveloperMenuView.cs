/*
 * Builds and runs a screen-space overlay developer console in place of an existing developer menu
 * object. It has a tools page and a one-at-a-time card-quest test page. Build hides that object's
 * own children and graphics and creates this view. From then on, the object's active state decides
 * each LateUpdate whether the canvas shows. While the console is visible, LateUpdate unlocks the
 * cursor, freezes player movement and swaps the EventSystem's input modules for a pointer-only
 * module. Keys and gamepad go through HandleDeveloperInput, which offers each move or confirm
 * first to the card-quest list, then to the save-point dropdown, and otherwise to the owner menu's
 * currentIndex. Tool buttons call owner.Activate with their creation index, and card-quest state
 * is polled from CardQuestTest at most every 0.2 s.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

// Replaces the legacy developer menu's UI with a generated Canvas.
public sealed class DeveloperMenuView : MonoBehaviour
{
    /// <summary>
    /// The array index is the value handed to SavePointLoadRequested. LoadOrResumeCardQuests asks
    /// for 3 (the card-quest entry), and CreateSavePointControls preselects 2 or 3 for a running
    /// test. The dropdown's height is derived from Length.
    /// </summary>
    static readonly string[] SavePointNames = {
        "HQ3 — 1 coin away (clean editor)",
        "HQ3 — retained editor preview",
        "Quest sequence — outside HQ + crafting table",
        "Card quests — one at a time",
    };

    /// <summary>
    /// Read at index i for every i below CardQuestTest.Order.Length when rows are built, and at
    /// CardQuestTest.Index in status text, so its order matches CardQuestTest.Order.
    /// </summary>
    static readonly string[] QuestCardNames = {
        "Shovel", "Net", "Fishing rod + BBQ", "Camera", "Garden plot", "Crafting table",
        "Axe", "Pickaxe", "Hammer", "Tree seed", "Water can", "Food", "Map",
        "Field guide", "Photo album", "Card box", "Photo frame", "Mailbox", "Editor cards"
    };

    /// <summary>
    /// Static hook taking a save-point index. When no handler is attached, both load paths fall
    /// back to a message that loading is Editor-only.
    /// </summary>
    public static Action<int> SavePointLoadRequested;

    /// <summary>
    /// Idle background for every button, tab and dropdown option. The focused or selected one is
    /// drawn in the darker teal (.12, .28, .35) instead.
    /// </summary>
    static readonly Color Surface = new Color(.095f, .12f, .16f);
    static readonly Color Accent = new Color(.35f, .88f, 1f);
    /// <summary>
    /// Focusable card-quest buttons in creation order: load, next, every row, dusk, return.
    /// cardQuestFocus indexes this list, and the tab buttons are deliberately left out.
    /// </summary>
    readonly List<Button> cardQuestButtons = new List<Button>();
    /// <summary>
    /// Row buttons only, parallel to cardQuestStates and CardQuestTest.Order. NavigateCardQuests
    /// uses IndexOf on this list to tell whether the focused button is a scrollable row.
    /// </summary>
    readonly List<Button> cardQuestRows = new List<Button>();
    readonly List<TextMeshProUGUI> cardQuestStates = new List<TextMeshProUGUI>();
    /// <summary>
    /// Index into SavePointNames; RefreshSavePointLabel clamps it back into 0..Length-1.
    /// </summary>
    [SerializeField] private int selectedSavePoint;
    [SerializeField] private GameObject savePointDropdown;
    [SerializeField] private List<Image> savePointOptions = new List<Image>();
    [SerializeField] private TextMeshProUGUI savePointLabel;
    /// <summary>
    /// Menu whose Activate, currentIndex, menuTexts, maxIndex and CancelResetConfirmation this view
    /// drives.
    /// </summary>
    [SerializeField] private developerMenu owner;
    /// <summary>
    /// The existing menu object; its activeInHierarchy is the single switch for showing this
    /// canvas.
    /// </summary>
    [SerializeField] private GameObject visibilitySource;
    [SerializeField] private Canvas canvas;
    /// <summary>
    /// Visibility on the previous LateUpdate, used to detect the frames where the console opens and
    /// closes.
    /// </summary>
    [SerializeField] private bool wasOpen;
    [SerializeField] private List<Image> buttonImages = new List<Image>();
    /// <summary>
    /// previousMove, previousLook, previousCursor and previousLock are captured when the console
    /// opens and written back by RestoreControls.
    /// </summary>
    [SerializeField] private bool previousMove;
    [SerializeField] private bool previousLook;
    [SerializeField] private bool previousCursor;
    [SerializeField] private CursorLockMode previousLock;
    TextMeshProUGUI environmentStatus, questTestStatus, questTestNext;
    GameObject toolsPage, cardQuestsPage;
    Button toolsTab, questsTab, questLoad, questNext, questDusk;
    TextMeshProUGUI cardQuestStatus;
    ScrollRect cardQuestScroll;
    /// <summary>
    /// Index into cardQuestButtons, wrapped by NavigateCardQuests and set directly when a focusable
    /// button is clicked.
    /// </summary>
    int cardQuestFocus;
    /// <summary>
    /// Unscaled time before which RefreshCardQuestPage skips work; writing 0 forces the next call
    /// to run.
    /// </summary>
    float nextCardQuestRefresh;
    /// <summary>
    /// True while RunCardQuest is between its start and its TryStart/TryNext call; blocks re-entry
    /// and disables Next and the rows.
    /// </summary>
    bool startingCardQuest;
    string cardQuestFeedback;
    /// <summary>
    /// Until this unscaled time, cardQuestFeedback replaces the computed status line.
    /// </summary>
    float cardQuestFeedbackUntil;
    /// <summary>
    /// Pointer-only UI module created once on the EventSystem object and kept disabled while the
    /// console is closed.
    /// </summary>
    InputSystemUIInputModule developerPointer;
    /// <summary>
    /// Modules this view disabled when opening, so releasing re-enables only those and not ones
    /// that were already off.
    /// </summary>
    readonly List<BaseInputModule> suspendedDeveloperInputs = new List<BaseInputModule>();
    /// <summary>
    /// Last frame's held direction (0 when none) and when a held direction may step again.
    /// </summary>
    int menuRepeatDirection;
    float menuRepeatAt;

    /// <summary>
    /// Makes a 48 px button with a left-aligned label, placed from the parent's top-left corner.
    /// With focus true, it joins keyboard navigation, and a click also moves the highlight onto it.
    /// </summary>
    Button QuestButton(Transform parent, string title, float x, float y, float width,
                       UnityEngine.Events.UnityAction action, bool focus = true)
    {
        RectTransform container = Rect(title, parent, x, y, width, 48);
        Image background = container.gameObject.AddComponent<Image>();
        background.color = Surface;
        Button button = container.gameObject.AddComponent<Button>();
        button.targetGraphic = background;
        button.navigation = new Navigation { mode = Navigation.Mode.None };
        button.onClick.AddListener(action);
        Text(container, title, 12, 0, width - 24, 48, 19, Color.white).alignment =
            TextAlignmentOptions.Left;
        if (focus)
        {
            // Taken before the Add, so it equals the button's position in cardQuestButtons.
            int focusIndex = cardQuestButtons.Count;
            button.onClick.AddListener(() => { cardQuestFocus = focusIndex; HighlightCardQuestFocus(); });
            cardQuestButtons.Add(button);
        }
        return button;
    }

    void CreateQuestPageTabs(Transform panel)
    {
        // Tabs pass focus false, so arrow keys never land on them; Tab and shoulder buttons switch
        // pages instead.
        toolsTab = QuestButton(panel, "Tools", 32, 110, 180,
            () => ShowCardQuestsPage(false), false);
        questsTab = QuestButton(panel, "Card quests", 220, 110, 220,
            () => ShowCardQuestsPage(true), false);
        Text(panel, "Tab / shoulders: switch", 660, 119, 248, 28, 17, Color.gray);
    }

    void CreateCardQuestPage(Transform panel)
    {
        // Spans the whole 940×1000 panel, so children use the same coordinates as the tools page.
        RectTransform page = Rect("Card quests page", panel, 0, 0, 940, 1000);
        cardQuestsPage = page.gameObject;
        Text(page, "CARD QUESTS / ONE AT A TIME", 32, 174, 876, 28, 19, Accent);
        questLoad = QuestButton(page, "Load card quest test", 32, 216, 416,
            LoadOrResumeCardQuests);
        questNext = QuestButton(page, "Next quest", 492, 216, 416, StartNextCardQuest);
        cardQuestStatus = Text(page, "", 32, 276, 876, 64, 19, Color.white);

        // 514 px visible area that scrolls vertically only, clamped at both ends.
        RectTransform listArea = Rect("Card quest list", page, 32, 350, 876, 514);
        listArea.gameObject.AddComponent<Image>().color = new Color(.03f, .045f, .065f);
        cardQuestScroll = listArea.gameObject.AddComponent<ScrollRect>();
        cardQuestScroll.horizontal = false;
        cardQuestScroll.vertical = true;
        cardQuestScroll.movementType = ScrollRect.MovementType.Clamped;
        cardQuestScroll.scrollSensitivity = 40f;
        RectTransform viewport = Rect("Viewport", listArea, 0, 0, 876, 514);
        viewport.gameObject.AddComponent<Image>();
        viewport.gameObject.AddComponent<Mask>().showMaskGraphic = false;
        // Anchored to the viewport's top edge and stretched across its width. The
        // ContentSizeFitter sets its height to the rows' preferred total, which sets the scroll
        // range.
        RectTransform content = Rect("Content", viewport, 0, 0, 876, 0);
        content.anchorMax = Vector2.one;
        content.anchorMin = new Vector2(0, 1);
        content.sizeDelta = Vector2.zero;
        VerticalLayoutGroup layout = content.gameObject.AddComponent<VerticalLayoutGroup>();
        layout.spacing = 8;
        layout.padding = new RectOffset(4, 4, 4, 4);
        layout.childControlWidth = layout.childControlHeight = true;
        layout.childForceExpandWidth = true;
        layout.childForceExpandHeight = false;
        ContentSizeFitter fitter = content.gameObject.AddComponent<ContentSizeFitter>();
        fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        cardQuestScroll.viewport = viewport;
        cardQuestScroll.content = content;

        // One row per entry of CardQuestTest.Order. index is copied so each click lambda captures
        // its own value rather than the loop variable.
        for (int i = 0; i < CardQuestTest.Order.Length; i++)
        {
            int index = i;
            Button row = QuestButton(content, "", 0, 0, 868,
                () => SelectCardQuest(index), true);
            row.name = "Card quest " + (i + 1);
            // A 64 px row plus the layout's 8 px spacing gives the 72 px pitch that
            // NavigateCardQuests assumes.
            row.gameObject.AddComponent<LayoutElement>().preferredHeight = 64f;
            // Reuses the label QuestButton created, the only TMP child at this point, as the top
            // line of the row.
            TextMeshProUGUI name = row.GetComponentInChildren<TextMeshProUGUI>();
            name.rectTransform.anchoredPosition = new Vector2(12, -3);
            name.rectTransform.sizeDelta = new Vector2(690, 28);
            name.fontSize = 20f;
            name.text = (i + 1).ToString("00") + "  " + QuestCardNames[i];
            TextMeshProUGUI title = Text(row.transform, CecilVisits.Title(CardQuestTest.Order[i]),
                                         12, 31, 690, 27, 16, new Color(.68f, .76f, .82f));
            title.textWrappingMode = TextWrappingModes.NoWrap;
            title.overflowMode = TextOverflowModes.Ellipsis;
            cardQuestRows.Add(row);
            // Right-hand state label; RefreshCardQuestPage rewrites its text and colour.
            TextMeshProUGUI state = Text(row.transform, "Locked", 708, 0, 140, 64,
                                         18, Color.gray);
            state.alignment = TextAlignmentOptions.Right;
            cardQuestStates.Add(state);
        }

        // Index −1 makes RunCardQuest call TryNext(false) instead of TryStart.
        // RefreshCardQuestPage shows this button only in one narrow state.
        questDusk = QuestButton(page, "Move to dusk for dinner", 32, 880, 416,
            () => StartCoroutine(RunCardQuest(-1)), true);
        QuestButton(page, "Return to game", 492, 880, 416, CloseCardQuestMenu);
        Text(page, "Up/Down or D-pad: browse   Enter / A: select   Tab / shoulders: switch   Esc / B: back",
             32, 944, 876, 40, 16, new Color(.6f, .68f, .76f));
        // The console always starts on the tools page.
        ShowCardQuestsPage(false);
    }

    /// <summary>
    /// Closes any open dropdown, swaps the two pages and colours the active tab. It clears the
    /// throttle so the card page shows fresh state at once.
    /// </summary>
    void ShowCardQuestsPage(bool show)
    {
        CloseSavePointDropdown();
        toolsPage?.SetActive(!show);
        cardQuestsPage?.SetActive(show);
        toolsTab.image.color = show ? Surface : new Color(.12f, .28f, .35f);
        questsTab.image.color = show ? new Color(.12f, .28f, .35f) : Surface;
        nextCardQuestRefresh = 0f;
        if (show) RefreshCardQuestPage();
    }

    void RefreshCardQuestPage()
    {
        // Skipped while the page is hidden, and at most once per 0.2 s of unscaled time, so it
        // keeps working while the game is paused.
        if (cardQuestsPage == null || !cardQuestsPage.activeSelf ||
            Time.unscaledTime < nextCardQuestRefresh)
            return;
        nextCardQuestRefresh = Time.unscaledTime + .2f;
        bool enabled = CardQuestTest.Enabled;
        // Both indices are −1 when the test isn't loaded, so CanStart and the status text see a
        // "nothing yet" state.
        int index = enabled ? CardQuestTest.Index : -1;
        int nextIndex = enabled ? CardQuestTest.NextIndex : -1;

        questLoad.GetComponentInChildren<TextMeshProUGUI>().text =
            enabled ? "Resume quest" : "Load card quest test";
        // Next stays disabled while a start is already in flight, even if CanStart would allow it.
        questNext.interactable = !startingCardQuest && CardQuestTest.CanStart(nextIndex);
        questNext.GetComponentInChildren<TextMeshProUGUI>().text =
            enabled && nextIndex < 0 ? "All quests complete" : "Next quest";
        // Status is chosen in order: test not loaded, loaded but no quest started (index < 0),
        // current activity finished, or still active.
        cardQuestStatus.text = !enabled
            ? "Load a separate test save outside HQ. Your normal save stays intact."
            : index < 0
            ? "Ready. Tap Next to start the first quest."
            : CecilVisits.Finished(CardQuestTest.CurrentActivity)
            ? "Complete: " + QuestCardNames[index] + ". Tap Next when ready."
            : "Active: " + QuestCardNames[index] + ". Finish this activity to unlock Next.";

        // Each row is Done if its activity is finished, Active if it is the current unfinished
        // one, Next if CanStart allows it, and otherwise Locked.
        for (int i = 0; i < cardQuestRows.Count; i++)
        {
            bool done = enabled && CecilVisits.Finished(CardQuestTest.Order[i]);
            bool current = enabled && index == i && !done;
            bool startable = CardQuestTest.CanStart(i);
            cardQuestRows[i].interactable = !startingCardQuest;
            cardQuestStates[i].text = done ? "Done" : current ? "Active" : startable ? "Next" : "Locked";
            cardQuestStates[i].color = done ? new Color(.5f, .9f, .6f)
                                      : current || startable ? Accent : Color.gray;
        }

        // Visible only while the test is loaded, the current activity equals 7, at least two
        // catches are recorded and dinner isn't available yet.
        questDusk.gameObject.SetActive(enabled && CardQuestTest.CurrentActivity == 7 &&
                                       CecilEveningOuting.Catches >= 2 && !CecilEveningOuting.DinnerAvailable);
        // Applied after the computed text, so a recent feedback message wins for its 6 seconds.
        if (Time.unscaledTime < cardQuestFeedbackUntil)
            cardQuestStatus.text = cardQuestFeedback;
        HighlightCardQuestFocus();
    }

    void LoadOrResumeCardQuests()
    {
        // When the test is already loaded, this just returns to the game instead of reloading the
        // save.
        if (CardQuestTest.Enabled) { CloseCardQuestMenu(); return; }
        if (SavePointLoadRequested != null) SavePointLoadRequested(3);
        else SetCardQuestFeedback("Card quest tests are available in the Unity Editor.");
    }

    /// <summary>
    /// True while any confirm key is held down. The close paths wait on it so the menu closes only
    /// after the confirm press is released.
    /// </summary>
    static bool ConfirmHeld =>
        Keyboard.current?.enterKey.isPressed == true ||
        Keyboard.current?.numpadEnterKey.isPressed == true ||
        Gamepad.current?.buttonSouth.isPressed == true;

    void CloseCardQuestMenu()
    {
        // If confirm is still down, closing is deferred to a coroutine that waits for release.
        if (ConfirmHeld) StartCoroutine(CloseAfterConfirmRelease());
        else owner.Activate(owner.maxIndex);
    }

    IEnumerator CloseAfterConfirmRelease()
    {
        while (ConfirmHeld) yield return null;
        owner.Activate(owner.maxIndex);
    }

    void StartNextCardQuest()
    {
        if (CardQuestTest.CanStart(CardQuestTest.NextIndex))
            StartCoroutine(RunCardQuest(CardQuestTest.NextIndex));
    }

    void SelectCardQuest(int index)
    {
        // A startable quest runs. Choosing the quest that is already current just returns to the
        // game, and anything else gets an explanation of why it can't start.
        if (CardQuestTest.CanStart(index))
            StartCoroutine(RunCardQuest(index));
        else if (CardQuestTest.Enabled && index == CardQuestTest.Index)
            CloseCardQuestMenu();
        else
            SetCardQuestFeedback(
                !CardQuestTest.Enabled ? "Load the card quest test save first."
                : CecilVisits.Finished(CardQuestTest.Order[index])
                ? "Already complete. Choose Next for the next unfinished quest."
                : "Finish the active quest before starting this one.");
    }

    /// <summary>
    /// Shows a message for 6 seconds and forces an immediate refresh so it appears at once.
    /// </summary>
    void SetCardQuestFeedback(string message)
    {
        cardQuestFeedback = message;
        cardQuestFeedbackUntil = Time.unscaledTime + 6f;
        nextCardQuestRefresh = 0f;
        RefreshCardQuestPage();
    }

    /// <summary>
    /// Closes the menu before starting a quest, then reports back if the start failed.
    /// </summary>
    IEnumerator RunCardQuest(int index)
    {
        // A second request while one is pending is dropped.
        if (startingCardQuest) yield break;
        startingCardQuest = true;
        while (ConfirmHeld) yield return null;
        CardQuestTest.ClearCompletedInvitation();
        if (TestingHand.Instance != null && TestingHand.Instance.CurrentState != TestingHand.HandState.Closed)
            TestingHand.Instance.CloseUtilityHandFinal();
        CloseCardQuestMenu();
        // One frame lets the menu close take effect before the quest is started.
        yield return null;
        // Waits up to 3 s for the walkie-talkie to report ready. With no WalkieTalkieManager it
        // continues immediately.
        float until = Time.unscaledTime + 3f;
        while (Time.unscaledTime < until && WalkieTalkieManager.Instance != null &&
               !WalkieTalkieManager.Instance.ReadyForVisit) yield return null;
        bool started = index >= 0 ? CardQuestTest.TryStart(index) : CardQuestTest.TryNext(false);
        startingCardQuest = false;
        nextCardQuestRefresh = 0f;
        // On failure the card page is reopened rather than leaving the player in the game with no
        // message.
        if (!started)
        {
            OpenCardQuests();
            SetCardQuestFeedback("Couldn't start yet. Close other screens, then try Next again.");
        }
    }

    /// <summary>
    /// Static entry that opens the console directly on the card-quest page. It does nothing when
    /// the developer menu is disabled, a conversation blocks menus, or the view or nav is missing.
    /// </summary>
    public static void OpenCardQuests()
    {
        if (!CardenReleasePolicy.DeveloperMenuEnabled || CardenPauseMenu.IsConversationBlockingMenu) return;
        var view = FindFirstObjectByType<DeveloperMenuView>();
        var nav = defaultMapNav.Instance;
        if (view == null || nav == null) return;
        view.ShowCardQuestsPage(true);
        nav.isDeveloperOpen = true;
        // Activating the existing object is what makes the next LateUpdate show the canvas and
        // take the cursor.
        view.visibilitySource.SetActive(true);
        ActionMapManager.Instance.UseDeveloperMapActive();
    }

    /// <summary>
    /// Returns false when the card page isn't the visible page, letting the caller fall back to
    /// other navigation. It steps focus with wrap-around, skipping inactive or non-interactable
    /// buttons for at most one full lap.
    /// </summary>
    public static bool NavigateCardQuests(int direction)
    {
        var view = FindFirstObjectByType<DeveloperMenuView>();
        if (view == null || view.cardQuestsPage == null || !view.cardQuestsPage.activeSelf ||
            view.visibilitySource == null || !view.visibilitySource.activeInHierarchy)
            return false;
        for (int attempt = 0; attempt < view.cardQuestButtons.Count; attempt++)
        {
            // Adding Count keeps the operand positive. With 5 buttons, +1 from focus 4 gives
            // (4+1+5)%5 = 0, and −1 from 0 gives (0−1+5)%5 = 4.
            view.cardQuestFocus = (view.cardQuestFocus + (direction < 0 ? -1 : 1) +
                                   view.cardQuestButtons.Count) % view.cardQuestButtons.Count;
            Button button = view.cardQuestButtons[view.cardQuestFocus];
            if (!button.gameObject.activeInHierarchy || !button.interactable) continue;
            int row = view.cardQuestRows.IndexOf(button);
            // Focus landed on a non-row button, so it stops there without scrolling.
            if (row < 0) break;
            // Forces the layout to rebuild so the content height and viewport rect are current
            // before scrolling.
            Canvas.ForceUpdateCanvases();
            RectTransform content = view.cardQuestScroll.content;
            // Row top is row × 72, with the 4 px padding ignored. The scroll changes only as much
            // as needed to show the whole row. With a 514 px viewport at scroll 0, row 8 has its
            // top at 576, so 648 > 514 and the scroll becomes 134.
            float rowTop = row * 72f, scroll = content.anchoredPosition.y;
            float viewport = view.cardQuestScroll.viewport.rect.height;
            if (rowTop < scroll) scroll = rowTop;
            else if (rowTop + 72f > scroll + viewport) scroll = rowTop + 72f - viewport;
            // Clamped between 0 and the content height minus the viewport, so short lists never
            // scroll.
            content.anchoredPosition = new Vector2(0, Mathf.Clamp(scroll, 0, Mathf.Max(0f, content.rect.height - viewport)));
            break;
        }
        view.HighlightCardQuestFocus();
        // Returns true whenever the page is visible, even if no button could take focus, so the
        // key isn't passed on.
        return true;
    }

    void HighlightCardQuestFocus()
    {
        // A focused button that isn't interactable shows no highlight.
        for (int i = 0; i < cardQuestButtons.Count; i++)
            cardQuestButtons[i].image.color = i == cardQuestFocus && cardQuestButtons[i].interactable
                ? new Color(.12f, .28f, .35f) : Surface;
    }

    public static bool AcceptCardQuestChoice()
    {
        var view = FindFirstObjectByType<DeveloperMenuView>();
        if (view == null || view.cardQuestsPage == null || !view.cardQuestsPage.activeSelf ||
            view.visibilitySource == null || !view.visibilitySource.activeInHierarchy)
            return false;
        // Consumes confirm whenever the card page is visible, even if the focused button can't be
        // pressed.
        Button button = view.cardQuestButtons[view.cardQuestFocus];
        if (button.gameObject.activeInHierarchy && button.interactable)
            button.onClick.Invoke();
        return true;
    }

    /// <summary>
    /// True only while the developer menu is enabled and the nav reports the console open.
    /// </summary>
    public static bool OwnsNavigation => CardenReleasePolicy.DeveloperMenuEnabled &&
        defaultMapNav.Instance != null && defaultMapNav.Instance.isDeveloperOpen;

    /// <summary>
    /// Builds the pointer module once, disabled during setup, with move, submit and cancel cleared.
    /// Each time it disables every other enabled module on the EventSystem and remembers it. It
    /// does nothing without a current EventSystem.
    /// </summary>
    void AcquireDeveloperPointer()
    {
        EventSystem system = EventSystem.current;
        if (system == null) return;
        if (developerPointer == null)
        {
            developerPointer = system.gameObject.AddComponent<InputSystemUIInputModule>();
            developerPointer.enabled = false;
            developerPointer.AssignDefaultActions();
            // Navigation, submit and cancel are handled by HandleDeveloperInput;
            // this module only drives the pointer.
            developerPointer.move = developerPointer.submit = developerPointer.cancel = null;
            developerPointer.deselectOnBackgroundClick = false;
        }
        foreach (BaseInputModule input in system.GetComponents<BaseInputModule>())
        {
            if (input == developerPointer || !input.enabled) continue;
            suspendedDeveloperInputs.Add(input);
            input.enabled = false;
        }
        // Clears any selection left by the game's UI before the console's pointer module takes
        // over.
        system.SetSelectedGameObject(null);
        developerPointer.enabled = true;
    }

    /// <summary>
    /// Re-enables only the modules that AcquireDeveloperPointer turned off, skipping destroyed
    /// ones. It also clears the held-direction state so reopening starts fresh.
    /// </summary>
    void ReleaseDeveloperPointer()
    {
        if (developerPointer != null) developerPointer.enabled = false;
        foreach (BaseInputModule input in suspendedDeveloperInputs)
            if (input != null) input.enabled = true;
        suspendedDeveloperInputs.Clear();
        menuRepeatDirection = 0;
    }

    void HandleDeveloperInput()
    {
        Keyboard keyboard = Keyboard.current;
        Gamepad gamepad = Gamepad.current;
        // Esc or B first closes an open save-point dropdown, and only if none was open does it
        // leave the menu.
        if (keyboard?.escapeKey.wasPressedThisFrame == true ||
            gamepad?.buttonEast.wasPressedThisFrame == true)
        {
            if (!CloseSavePointDropdown()) CloseCardQuestMenu();
            return;
        }
        if (keyboard?.tabKey.wasPressedThisFrame == true ||
            gamepad?.leftShoulder.wasPressedThisFrame == true ||
            gamepad?.rightShoulder.wasPressedThisFrame == true)
        {
            // Relies on cardQuestsPage having been built by Create.
            ShowCardQuestsPage(!cardQuestsPage.activeSelf);
            menuRepeatDirection = 0;
            return;
        }
        int direction = 0;
        // Keyboard input wins over the gamepad. Down, right or S means +1, and up, left or W means
        // −1.
        if (keyboard != null)
        {
            if (keyboard.downArrowKey.isPressed || keyboard.rightArrowKey.isPressed ||
                keyboard.sKey.isPressed) direction = 1;
            else if (keyboard.upArrowKey.isPressed || keyboard.leftArrowKey.isPressed ||
                     keyboard.wKey.isPressed) direction = -1;
        }
        if (direction == 0 && gamepad != null)
        {
            // Fall back to the left stick when the d-pad is at rest.
            Vector2 dpad = gamepad.dpad.ReadValue();
            // A d-pad reading under 0.5 in length (squared under 0.25) counts as at rest. The
            // vertical axis is checked first, and stick up maps to −1 like the up arrow.
            if (dpad.sqrMagnitude < 0.25f) dpad = gamepad.leftStick.ReadValue();
            if (dpad.y > .5f) direction = -1;
            else if (dpad.y < -.5f) direction = 1;
            else if (dpad.x > .5f) direction = 1;
            else if (dpad.x < -.5f) direction = -1;
        }
        // A new direction acts at once and then waits 0.35 s, while holding it repeats every 0.12
        // s. Holding down from t = 0 steps at 0, 0.35, 0.47, 0.59 and so on.
        if (direction != 0 &&
            (direction != menuRepeatDirection || Time.unscaledTime >= menuRepeatAt))
        {
            menuRepeatAt = Time.unscaledTime + (direction != menuRepeatDirection ? .35f : .12f);
            if (!NavigateCardQuests(direction) && !NavigateSavePoints(direction))
                owner.currentIndex = (owner.currentIndex + direction + owner.menuTexts.Length) % owner.menuTexts.Length;
        }
        // Stored every frame, including 0 on release, so pressing the same direction again counts
        // as a new press.
        menuRepeatDirection = direction;
        if (keyboard?.enterKey.wasPressedThisFrame == true ||
            keyboard?.numpadEnterKey.wasPressedThisFrame == true ||
            gamepad?.buttonSouth.wasPressedThisFrame == true)
        {
            // Confirm goes to the card-quest focus, then closes an open dropdown, and otherwise
            // activates the owner's highlighted entry.
            if (!AcceptCardQuestChoice() && !AcceptSavePointChoice()) owner.Activate(owner.currentIndex);
        }
    }

    /// <summary>
    /// The label and Load buttons are ordinary owner entries at the next two indices, so the
    /// owner's Activate handles them. The option list is handled locally.
    /// </summary>
    void CreateSavePointControls(Transform panel, List<TextMeshProUGUI> labels)
    {
        // Preselect the save point of a running test.
        if (DeveloperQuestSequence.Active) selectedSavePoint = 2;
        else if (CardQuestTest.Enabled) selectedSavePoint = 3;
        // The Button helper returns the label, so its parent is the button object that gets
        // renamed.
        savePointLabel = Button(panel, "", labels.Count, 32, 812, 640);
        savePointLabel.transform.parent.name = "Save point dropdown";
        labels.Add(savePointLabel);
        labels.Add(Button(panel, "Load save point", labels.Count, 692, 812, 216));

        // Height fits every option at 50 px plus 8 px padding, which is 208 px for four names,
        // placed just below the label row.
        RectTransform list = Rect("Save point options", panel, 32, 650, 640, SavePointNames.Length * 50 + 8);
        savePointDropdown = list.gameObject;
        list.gameObject.AddComponent<Image>().color = new Color(.03f, .05f, .07f);
        for (int i = 0; i < SavePointNames.Length; i++)
        {
            int choice = i;
            RectTransform optionRect = Rect(SavePointNames[i], list, 4, 4 + i * 50, 632, 48);
            Image optionImage = optionRect.gameObject.AddComponent<Image>();
            optionImage.color = Surface;
            savePointOptions.Add(optionImage);
            Button option = optionRect.gameObject.AddComponent<Button>();
            option.targetGraphic = optionImage;
            option.navigation = new Navigation { mode = Navigation.Mode.None };
            // Picking an option stores it, closes the list and rewrites the label and highlight.
            option.onClick.AddListener(() =>
            {
                selectedSavePoint = choice;
                CloseSavePointDropdown();
                RefreshSavePointLabel();
            });
            Text(optionRect, SavePointNames[i], 16, 0, 600, 48, 19, Color.white).alignment =
                TextAlignmentOptions.Left;
        }
        RefreshSavePointLabel();
        // Created hidden; ToggleSavePointDropdown opens it.
        savePointDropdown.SetActive(false);
    }

    void RefreshSavePointLabel()
    {
        selectedSavePoint = Mathf.Clamp(selectedSavePoint, 0, SavePointNames.Length - 1);
        if (savePointLabel != null)
            savePointLabel.text = "Save point: " + SavePointNames[selectedSavePoint] + "  ▾";
        for (int i = 0; i < savePointOptions.Count; i++)
            if (savePointOptions[i] != null)
                savePointOptions[i].color = i == selectedSavePoint ? new Color(.12f, .28f, .35f) : Surface;
    }

    public void ToggleSavePointDropdown()
    {
        if (savePointDropdown == null) return;
        savePointDropdown.SetActive(!savePointDropdown.activeSelf);
        // Moves the list to the end of its siblings so it draws over the controls beneath it.
        savePointDropdown.transform.SetAsLastSibling();
        RefreshSavePointLabel();
    }

    /// <summary>
    /// Returns whether the list was open, which lets Esc and Enter close the list before acting on
    /// the menu.
    /// </summary>
    bool CloseSavePointDropdown()
    {
        if (savePointDropdown == null || !savePointDropdown.activeSelf) return false;
        savePointDropdown.SetActive(false);
        return true;
    }

    public static bool NavigateSavePoints(int direction)
    {
        var view = FindFirstObjectByType<DeveloperMenuView>();
        if (view == null || view.savePointDropdown == null || !view.savePointDropdown.activeSelf) return false;
        // Wraps through the options; the choice changes immediately rather than on confirm.
        view.selectedSavePoint = (view.selectedSavePoint + (direction < 0 ? -1 : 1) + SavePointNames.Length) % SavePointNames.Length;
        view.RefreshSavePointLabel();
        return true;
    }

    public static bool AcceptSavePointChoice()
    {
        var view = FindFirstObjectByType<DeveloperMenuView>();
        // Confirm only closes the list, because navigation has already stored the choice.
        return view != null && view.CloseSavePointDropdown();
    }

    public void LoadSelectedSavePoint()
    {
        CloseSavePointDropdown();
        if (SavePointLoadRequested == null)
        {
            Debug.LogWarning("Local save-point loading is available in the Unity Editor.");
            return;
        }
        SavePointLoadRequested(selectedSavePoint);
    }

    public static void Build(developerMenu menu)
    {
        // Only one view is ever built, and nothing happens if the existing menu object can't be
        // found, even among inactive objects.
        if (FindFirstObjectByType<DeveloperMenuView>() != null) return;
        defaultMapNav nav = defaultMapNav.Instance != null
            ? defaultMapNav.Instance : FindFirstObjectByType<defaultMapNav>(FindObjectsInactive.Include);
        GameObject legacy = nav != null ? nav.developerMenu : null;
        if (legacy == null) return;
        // Hide the legacy visuals; the legacy object's active state still drives visibility.
        foreach (Transform child in legacy.transform) child.gameObject.SetActive(false);
        // The object stays in place with its graphics off and its children inactive, because its
        // active state still controls visibility.
        foreach (Graphic graphic in legacy.GetComponents<Graphic>()) graphic.enabled = false;
        // Created at the scene root, so it doesn't inherit the hidden object's state.
        GameObject viewObject = new GameObject("Developer Console",
                                               typeof(RectTransform));
        DeveloperMenuView view = viewObject.AddComponent<DeveloperMenuView>();
        view.owner = menu;
        view.visibilitySource = legacy;
        view.Create();
    }

    /// <summary>
    /// Top-left anchor and pivot, with y measured downward, so Rect(…, 32, 216, …) puts the element
    /// at anchoredPosition (32, −216).
    /// </summary>
    RectTransform Rect(string name, Transform parent, float x, float y, float width,
                       float height)
    {
        RectTransform rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
        rect.SetParent(parent, false);
        rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0, 1);
        rect.anchoredPosition = new Vector2(x, -y);
        rect.sizeDelta = new Vector2(width, height);
        return rect;
    }

    TextMeshProUGUI Text(Transform parent, string value, float x, float y, float width,
                         float height, float size, Color color)
    {
        TextMeshProUGUI text = Rect(value, parent, x, y, width, height)
            .gameObject.AddComponent<TextMeshProUGUI>();
        text.font = TMP_Settings.defaultFontAsset;
        text.text = value;
        text.fontSize = size;
        text.color = color;
        // Labels don't take raycasts, so clicks reach the button underneath.
        text.raycastTarget = false;
        return text;
    }

    /// <summary>
    /// Builds the whole UI in order. Owner entries are numbered by creation: cards 0–6, weather
    /// 7–13, 1s cycle 14, boat preview 15, reset 16, control hints 17, save-point label 18, load
    /// 19, quest sequence 20, complete and next 21, call monitor 22, and return 23.
    /// </summary>
    void Create()
    {
        canvas = gameObject.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // Sorting order 31000 draws this overlay above canvases with a lower order.
        canvas.sortingOrder = 31000;
        gameObject.AddComponent<GraphicRaycaster>();
        CanvasScaler scaler = gameObject.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        // The 940×1000 panel is laid out against a 1200×1000 reference, scaled to the screen.
        scaler.referenceResolution = new Vector2(1200, 1000);
        scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;

        // Full-screen dim layer behind the panel.
        RectTransform dim = Rect("Backdrop", transform, 0, 0, 0, 0);
        dim.anchorMin = Vector2.zero;
        dim.anchorMax = Vector2.one;
        dim.offsetMin = dim.offsetMax = Vector2.zero;
        dim.gameObject.AddComponent<Image>().color = new Color(0, 0, 0, .7f);
        RectTransform panel = Rect("Developer Panel", transform, 0, 0, 940, 1000);
        panel.anchorMin = panel.anchorMax = panel.pivot = new Vector2(.5f, .5f);
        panel.gameObject.AddComponent<Image>().color = new Color(.045f, .06f, .085f);

        Text(panel, "DEVELOPMENT / LIVE SESSION", 32, 26, 850, 24, 15, Accent);
        Text(panel, "Developer tools", 32, 58, 850, 48, 34, Color.white);
        CreateQuestPageTabs(panel);

        RectTransform toolsRoot = Rect("Tools page", panel, 0, 0, 940, 1000);
        toolsPage = toolsRoot.gameObject;
        // Group options by purpose rather than presenting a flat list.
        Text(toolsRoot, "GAMEPLAY TOOLS", 32, 167, 416, 28, 17, Accent);
        Text(toolsRoot, "LIVE OVERLAYS", 492, 167, 416, 28, 17, Accent);
        List<TextMeshProUGUI> texts = new List<TextMeshProUGUI>();
        string[] rows = { "Show demo cards", "Show tool cards", "Show ingredient cards", "Skip full tutorial", "Show food cards", "Show editor cards", "Add 5 of every card" };
        for (int i = 0; i < rows.Length; i++)
            texts.Add(Button(toolsRoot, rows[i], i, 32, 208 + i * 56, 416));

        Text(toolsRoot, "TIME & WEATHER", 32, 608, 416, 28, 17, Accent);
        string[] weatherRow = { "Day", "Night", "Clear", "Rain", "Fog", "Storm", "Auto" };
        for (int i = 0; i < weatherRow.Length; i++)
            texts.Add(Button(toolsRoot, weatherRow[i], texts.Count, 32 + i * 100, 644, 92));
        environmentStatus = Text(toolsRoot, "", 32, 704, 876, 28, 17,
                                 new Color(.6f, .68f, .76f));
        texts.Add(Button(toolsRoot, "1s cycle   OFF", texts.Count, 732, 644, 176));
        texts.Add(Button(toolsRoot, "Day beach boat preview", texts.Count, 32, 744, 300));

        texts.Add(Button(toolsRoot, "Reset ALL data + restart", texts.Count, 492, 584, 416));
        texts.Add(Button(toolsRoot, "Control hints   ON", texts.Count, 492, 526, 416));

        CreateSavePointControls(toolsRoot, texts);
        questTestStatus = Text(toolsRoot, "", 32, 868, 876, 30, 17, Accent);
        texts.Add(Button(toolsRoot, DeveloperQuestSequence.Active ? "Restart quest sequence" : "Start quest sequence",
                         texts.Count, 32, 906, 416));
        questTestNext = Button(toolsRoot, "Complete & next quest", texts.Count, 492, 906, 416);
        texts.Add(questTestNext);
        texts.Add(Button(toolsRoot, "Cecil call monitor   OFF", texts.Count, 348, 744, 316));
        texts.Add(Button(toolsRoot, "Return to game", texts.Count, 676, 744, 232));
        Text(toolsRoot, "Left–Right / Enter / 5 or Esc to close. Save points use isolated test saves.",
             32, 958, 876, 30, 15, new Color(.6f, .68f, .76f));
        // Set only after every Button call, so menuTexts[i] is the label of owner entry i.
        owner.menuTexts = texts.ToArray();
        // Built after menuTexts, and its QuestButtons add nothing to buttonImages, so owner
        // indices are unaffected.
        CreateCardQuestPage(panel);
        // Hidden until the legacy menu object becomes active.
        canvas.enabled = false;
    }

    // Creates a menu entry that activates the owner's option with the given index.
    TextMeshProUGUI Button(Transform parent, string title, int index, float x, float y,
                           float width)
    {
        RectTransform buttonRect = Rect(title, parent, x, y, width, 48);
        Image image = buttonRect.gameObject.AddComponent<Image>();
        // Each image is added in the same order as its owner index, which lets LateUpdate
        // highlight buttonImages[currentIndex].
        image.color = Surface; buttonImages.Add(image);
        Button button = buttonRect.gameObject.AddComponent<Button>();
        button.targetGraphic = image;
        button.navigation = new Navigation { mode = Navigation.Mode.None };
        button.onClick.AddListener(() => owner.Activate(index));
        TextMeshProUGUI text = Text(buttonRect, title, 16, 0, width - 32, 48, 19, Color.white);
        text.alignment = TextAlignmentOptions.Left;
        return text;
    }

    /// <summary>
    /// Follows the existing object's visibility every frame. On the frame it opens, it saves cursor
    /// and player state and takes the pointer. While open, it refreshes status text and reasserts
    /// the cursor and player freeze. On the frame it closes, it gives everything back.
    /// </summary>
    void LateUpdate()
    {
        bool visible = visibilitySource != null && visibilitySource.activeInHierarchy;
        canvas.enabled = visible;
        playerMovement player = playerMovement.Instance != null ? playerMovement.Instance
                              : FindFirstObjectByType<playerMovement>();
        if (visible && !wasOpen)
        {
            previousLock = Cursor.lockState;
            previousCursor = Cursor.visible;
            AcquireDeveloperPointer();
            if (player != null) { previousMove = player.CanMove; previousLook = player.CanLook; }
        }
        if (visible)
        {
            // Input is read only from the second visible frame on, so the press that opened the
            // console isn't handled as a menu action.
            if (wasOpen) HandleDeveloperInput();
            RefreshCardQuestPage();
            if (questTestStatus != null)
                questTestStatus.text = DeveloperQuestSequence.Status;
            if (questTestNext != null)
                questTestNext.text = DeveloperQuestSequence.Current?.IsQuestComplete == true
                                     ? "Next quest" : "Complete & next quest";
            lightingManager lighting = lightingManager.Instance;
            WeatherLogic weather = WeatherLogic.Instance;
            if (environmentStatus != null)
                environmentStatus.text = "Current: " +
                    (lighting == null ? "time unavailable" : lighting.isDaytime ? "Day" : "Night") +
                    " / " + (weather == null ? "weather unavailable" : weather.CurrentWeather.ToString()) +
                    (weather != null && weather.DeveloperCycleActive ? "  —  1s full-weather cycle ON"
                     : weather != null && weather.HasDeveloperOverride ? "  —  Weather override ON (Auto to resume)"
                     : "  —  Automatic weather");
            // Forced every frame while open, in case other code changes the cursor or player flags
            // meanwhile.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            if (player != null) { player.CanMove = false; player.CanLook = false; }
            for (int i = 0; i < buttonImages.Count; i++)
                buttonImages[i].color = i == owner.currentIndex ? new Color(.12f, .28f, .35f) : Surface;
        }
        // Closing also drops any open dropdown and any pending reset confirmation before restoring
        // controls.
        if (!visible && wasOpen)
        {
            CloseSavePointDropdown();
            owner.CancelResetConfirmation();
            ReleaseDeveloperPointer();
            RestoreControls();
        }
        wasOpen = visible;
    }

    void RestoreControls()
    {
        // Puts back exactly what was captured when the console last opened.
        Cursor.lockState = previousLock; Cursor.visible = previousCursor;
        playerMovement player = playerMovement.Instance != null ? playerMovement.Instance
                              : FindFirstObjectByType<playerMovement>();
        if (player != null) { player.CanMove = previousMove; player.CanLook = previousLook; }
    }

    /// <summary>
    /// Removes the pointer module from the EventSystem and, if the console was open, restores
    /// cursor and movement so the player isn't left frozen.
    /// </summary>
    void OnDestroy()
    {
        ReleaseDeveloperPointer();
        if (developerPointer != null) Destroy(developerPointer);
        if (wasOpen) RestoreControls();
    }
}
