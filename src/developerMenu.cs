/*
 * Drives a debug menu of text rows navigated by input-action callbacks; it is usable only when
 * CardenReleasePolicy.DeveloperMenuEnabled is set. Each callback first defers to
 * DeveloperMenuView, whose card-quest and save-point pickers can consume a step or a submit;
 * otherwise it moves currentIndex with wraparound or calls Activate. Activate maps row indices to
 * actions. Rows 0 to 6 reveal card sets or skip the tutorial, rows from EnvironmentStartIndex set
 * lighting and weather, and the later rows are toggles and tools whose indices chain off one
 * another. UpdateVisual relabels the toggle rows and colours the selected row, while Update times
 * out the two-press reset confirmation.
 */
using DG.Tweening.Core.Easing;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;

public class developerMenu : MonoBehaviour
{
    public static developerMenu Instance;

    [Header("Selection")]
    public int currentIndex = 0;
    /// <summary>
    /// Replaced in ConfigureMenu by the index of the last row.
    /// </summary>
    public int maxIndex = 9;

    public GameObject TutorialNotificationHUD;

    [Header("UI")]
    public TextMeshProUGUI[] menuTexts;

    public Color normalColor = Color.red;
    public Color selectedColor = Color.blue;
    /// <summary>
    /// Set once DeveloperMenuView.Build has run; UpdateVisual rewrites row labels only after this.
    /// </summary>
    private bool configured;
    /// <summary>
    /// Unscaled time until which a second reset press confirms; 0 means no confirmation is pending.
    /// </summary>
    private float resetConfirmUntil;
    private int lastActivationFrame = -1;

    /// <summary>
    /// When the menu is disabled, this component turns itself off and hides defaultMapNav's menu
    /// object before registering, so Instance stays unset.
    /// </summary>
    void Awake()
    {
        if (!CardenReleasePolicy.DeveloperMenuEnabled)
        {
            enabled = false;
            defaultMapNav navigation = GetComponent<defaultMapNav>();
            if (navigation != null && navigation.developerMenu != null)
                navigation.developerMenu.SetActive(false);
            return;
        }
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
    }

    void Start()
    {
        ConfigureMenu();
        UpdateVisual();
    }

    /// <summary>
    /// Needs at least seven rows with a non-null first row; otherwise the menu stays unconfigured.
    /// It also replaces the inspector colours.
    /// </summary>
    public void ConfigureMenu()
    {
        if (!CardenReleasePolicy.DeveloperMenuEnabled) return;
        if (menuTexts == null || menuTexts.Length < 7 || menuTexts[0] == null) return;
        DeveloperMenuView.Build(this);
        configured = true;
        normalColor = new Color(0.9f, 0.94f, 0.96f);
        selectedColor = new Color(0.35f, 0.88f, 1f);
        maxIndex = menuTexts.Length - 1;
        UpdateVisual();
    }

    /// <summary>
    /// Acts on the performed phase. When a picker reports that it took the step, the index stays
    /// put; past maxIndex it wraps to 0.
    /// </summary>
    public void OnForward(InputAction.CallbackContext context)
    {
        // Trigger a response when the gamepad is pressed.
        if (DeveloperMenuView.OwnsNavigation) return;
        if (!context.performed) return;
        if (DeveloperMenuView.NavigateCardQuests(1)) return;
        if (DeveloperMenuView.NavigateSavePoints(1)) return;
        currentIndex++;
        if (currentIndex > maxIndex)
        {
            currentIndex = 0;
        }

        UpdateVisual();
    }

    /// <summary>
    /// Acts on the started phase and wraps below 0 to maxIndex.
    /// </summary>
    public void OnBackward(InputAction.CallbackContext context)
    {
        // Trigger a response when the gamepad is pressed.
        if (DeveloperMenuView.OwnsNavigation) return;
        if (!context.started) return;
        if (DeveloperMenuView.NavigateCardQuests(-1)) return;
        if (DeveloperMenuView.NavigateSavePoints(-1)) return;
        currentIndex--;
        if (currentIndex < 0)
        {
            currentIndex = maxIndex;
        }
        UpdateVisual();
    }

    /// <summary>
    /// Mouse-driven submits are ignored, and an open picker accepts its choice before any row
    /// activates.
    /// </summary>
    public void OnSubmit(InputAction.CallbackContext context)
    {
        // Trigger a response when the gamepad is pressed.
        if (DeveloperMenuView.OwnsNavigation) return;
        if (context.control?.device is Mouse) return;
        if (!context.started) return;
        if (DeveloperMenuView.AcceptCardQuestChoice()) return;
        if (DeveloperMenuView.AcceptSavePointChoice()) return;

        Activate(currentIndex);
    }

    /// <summary>
    /// With EnvironmentStartIndex at 7, these resolve to weather cycle 14, boat departure 15, reset
    /// 16, control hints 17, save point 18, load 19, quest start 20, quest next 21 and monitor 22.
    /// Inserting a row shifts every later index, and menuTexts must follow the same order.
    /// </summary>
    public static int WeatherCycleActionIndex => EnvironmentStartIndex + 7;
    public static int BoatDepartureActionIndex => WeatherCycleActionIndex + 1;
    public static int ResetActionIndex => BoatDepartureActionIndex + 1;
    public static int ControlHintsActionIndex => ResetActionIndex + 1;
    public static int SavePointActionIndex => ControlHintsActionIndex + 1;
    public static int LoadSavePointActionIndex => SavePointActionIndex + 1;
    public static int QuestTestStartActionIndex => LoadSavePointActionIndex + 1;
    public static int QuestTestNextActionIndex => QuestTestStartActionIndex + 1;
    public static int CecilMonitorActionIndex => QuestTestNextActionIndex + 1;

    private void OnDisable()
    {
        // A reset needs two fresh presses after the menu is reopened.
        resetConfirmUntil = 0f;
    }

    public void CancelResetConfirmation()
    {
        resetConfirmUntil = 0f;
        if (configured) UpdateVisual();
    }

    public static int EnvironmentStartIndex => 7;

    /// <summary>
    /// Toggle, tool and environment rows return early and leave the menu open. Only rows 0 to 6 and
    /// the boat-departure row reach the end, which closes the menu.
    /// </summary>
    public void Activate(int index)
    {
        if (!CardenReleasePolicy.DeveloperMenuEnabled) return;
        if (CardenPauseMenu.IsConversationBlockingMenu) return;
        if (index < 0 || index > maxIndex) return;
        // Legacy input callbacks can run more than once in one frame. Consume
        // the first action, but keep the status row responsive afterward.
        if (lastActivationFrame == Time.frameCount) return;
        lastActivationFrame = Time.frameCount;
        currentIndex = index;
        if (index == CecilMonitorActionIndex)
        {
            resetConfirmUntil = 0f;
            CecilCallMonitor.SetVisible(!CecilCallMonitor.Visible);
            UpdateVisual();
            return;
        }
        // Both save-point rows search the scene for the view and do nothing if none exists.
        if (index == SavePointActionIndex)
        {
            DeveloperMenuView view = FindFirstObjectByType<DeveloperMenuView>();
            view?.ToggleSavePointDropdown();
            return;
        }
        if (index == LoadSavePointActionIndex)
        {
            DeveloperMenuView view = FindFirstObjectByType<DeveloperMenuView>();
            view?.LoadSelectedSavePoint();
            return;
        }
        if (index == QuestTestStartActionIndex)
        {
            // Passes 2 to the event; with no subscriber, nothing happens.
            DeveloperMenuView.SavePointLoadRequested?.Invoke(2);
            return;
        }
        if (index == QuestTestNextActionIndex)
        {
            // Logs a warning and does nothing until the quest sequence is active.
            if (!DeveloperQuestSequence.Active)
            {
                Debug.LogWarning("Load the Quest sequence save point first.");
                return;
            }
            DeveloperQuestSequence.CompleteAndNext();
            return;
        }
        if (index == WeatherCycleActionIndex)
        {
            WeatherLogic weather = WeatherLogic.Instance;
            if (weather != null) weather.SetDeveloperWeatherCycle(!weather.DeveloperCycleActive);
            UpdateVisual();
            return;
        }
        if (index == ControlHintsActionIndex)
        {
            resetConfirmUntil = 0f;
            LiveControlPromptRow.ShowControlHints = !LiveControlPromptRow.ShowControlHints;
            UpdateVisual();
            return;
        }
        // At t = 100 the first press arms the reset until t = 108. A press at 105 restarts with
        // saves erased, while a press at 109 only re-arms it.
        if (index == ResetActionIndex)
        {
            if (resetConfirmUntil > Time.unscaledTime)
            {
                resetConfirmUntil = 0f;
                DeveloperSaveReset.RestartFromBeginning(false);
            }
            else
            {
                resetConfirmUntil = Time.unscaledTime + 8f;
            }
            UpdateVisual();
            return;
        }
        // Any other row cancels a pending reset.
        resetConfirmUntil = 0f;
        if (index == BoatDepartureActionIndex) BoatDeparturePreview.Request();
        // Row 7 gives envIndex 0, calling SetDeveloperDaytime(true), and row 8 calls it with
        // false. Rows 9 to 12 cast envIndex minus 2 (0 to 3) to WeatherType by enum order, and row
        // 13 passes null.
        int envIndex = index - EnvironmentStartIndex;
        if (envIndex >= 0 && envIndex < 7)
        {
            lightingManager lighting = lightingManager.Instance != null
                ? lightingManager.Instance : FindFirstObjectByType<lightingManager>();
            WeatherLogic weather = WeatherLogic.Instance != null
                ? WeatherLogic.Instance : FindFirstObjectByType<WeatherLogic>();
            if (envIndex < 2) lighting?.SetDeveloperDaytime(envIndex == 0);
            else if (envIndex == 6) weather?.SetDeveloperWeather(null);
            else weather?.SetDeveloperWeather((WeatherLogic.WeatherType)(envIndex - 2));
            UpdateVisual();
            return;
        }

        switch (index)
        {
            case 0:
                Dev_Give_AllCards();
                break;

            case 1:
                Dev_Give_ToolCardsOnly();
                break;

            case 2:
                Dev_Give_IngredientCardsOnly();
                break;

            case 3:
                Dev_Skip_TutorialStep2();
                break;

            case 4:
                Dev_Give_FoodCardsOnly();
                break;

            case 5:
                Dev_Give_EditorCardsOnly();
                break;

            case 6:
                Dev_Give_AllCardsPlus5();
                break;
        }

        // May find an inactive navigator; it closes the menu and returns input to the default
        // action map.
        defaultMapNav nav = defaultMapNav.Instance != null
            ? defaultMapNav.Instance
            : FindFirstObjectByType<defaultMapNav>(FindObjectsInactive.Include);
        if (nav != null)
        {
            nav.isDeveloperOpen = false;
            nav.developerMenu.SetActive(false);
        }

        ActionMapManager actionMaps = ActionMapManager.Instance != null
            ? ActionMapManager.Instance : FindFirstObjectByType<ActionMapManager>();
        if (actionMaps != null)
            actionMaps.EnableDefaultMap();
    }

    private void UpdateVisual()
    {
        // Labels change only once the menu is configured and has enough rows; colouring covers
        // every non-null row.
        if (configured && menuTexts.Length > CecilMonitorActionIndex)
            menuTexts[CecilMonitorActionIndex].text =
                "Cecil call monitor   " + (CecilCallMonitor.Visible ? "ON" : "OFF");
        if (configured && menuTexts.Length > WeatherCycleActionIndex)
            menuTexts[WeatherCycleActionIndex].text = "1s cycle   " +
                (WeatherLogic.Instance != null && WeatherLogic.Instance.DeveloperCycleActive
                    ? "ON" : "OFF");
        if (configured && menuTexts.Length > ControlHintsActionIndex)
            menuTexts[ControlHintsActionIndex].text =
                "Control hints   " + (LiveControlPromptRow.ShowControlHints ? "ON" : "OFF");
        if (configured && menuTexts.Length > ResetActionIndex)
            menuTexts[ResetActionIndex].text = resetConfirmUntil > Time.unscaledTime
                ? "CONFIRM: erase saves + photos" : "Reset ALL data + restart";
        for (int i = 0; i < menuTexts.Length; i++)
        {
            if (menuTexts[i] == null) continue;

            if (i == currentIndex)
            {
                menuTexts[i].color = selectedColor;
            }
            else
            {
                menuTexts[i].color = normalColor;
            }
        }
    }

    private void Update()
    {
        // Moving the selection off the reset row, or letting the 8 seconds lapse, clears the
        // confirmation and restores the row's label.
        if (resetConfirmUntil > 0f &&
            (currentIndex != ResetActionIndex || Time.unscaledTime >= resetConfirmUntil))
        {
            resetConfirmUntil = 0f;
            UpdateVisual();
        }
    }

    System.Collections.Generic.List<CardID> GetCardsByType(CardID.CardType type)
    {
        System.Collections.Generic.List<CardID> matched = new System.Collections.Generic.List<CardID>();

        foreach (var card in CardManager.Instance.cardIDs)
        {
            if (card == null) continue;

            if (card.cardTypes != null && card.cardTypes.Contains(type))
            {
                matched.Add(card);
            }
        }

        return matched;
    }
    void PrepareCards(System.Collections.Generic.List<CardID> cards, int quantity = 5)
    {
        foreach (var card in cards)
        {
            if (card == null) continue;
            card.isLocked = false;
            if (!card.IsCurrency) card.quantity = Mathf.Clamp(quantity, 0, 64);
            card.durability = card.MaximumDurability;
        }
    }

    /// <summary>
    /// Reveals cards of the Demo type through CardManager, with 5 as the quantity argument.
    /// </summary>
    public void Dev_Give_AllCards()
    {
        CardManager.Instance.ShowCardsByType(CardID.CardType.Demo, 5);
    }

    public void Dev_Give_ToolCardsOnly()
    {        
        CardManager.Instance.ShowCardsByType(CardID.CardType.Tool, 5);
        // The tutorial notification is hidden only when one is assigned.
        if (TutorialNotificationHUD != null)
        {
            TutorialNotificationHUD.SetActive(false);
        }
    }

    public void Dev_Give_IngredientCardsOnly()
    {   
        CardManager.Instance.ShowCardsByType(CardID.CardType.Ingredient, 5);
    }

    

    public void Dev_Give_EditorCardsOnly()
    {
        CardManager.Instance.ShowCardsByType(CardID.CardType.Editor, 5);
    }



    public void Dev_Give_FoodCardsOnly()
    {        
        CardManager.Instance.ShowCardsByType(CardID.CardType.food, 5);
    }

    public void Dev_Give_AllCardsPlus5()
    {
        // Passes 5 to CardManager's all-cards method.
        CardManager.Instance.AddAllCardsPlus(5);
    }


    public void Dev_Skip_TutorialStep2()
    {
        // Skips the whole tutorial; TutorialDialogueManager.Instance must exist here.
        TutorialDialogueManager.Instance.SkipFullTutorial();

        if (TutorialNotificationHUD != null)
        {
            TutorialNotificationHUD.SetActive(false);
        }
    }
}
