/*
 * Drives dock-upgrade guidance. Every quarter second of unscaled time, Update checks the dock
 * terminal, a saved story flag and the player's situation to set Visible, then compares required,
 * deposited and carried materials through Evaluate. A progress string resets an idle timer
 * whenever it changes; after 90 quiet seconds a one-time radio reminder appears and clears after
 * 12 seconds. Saved keys make the per-stage ready notification and the idle hint each fire once.
 */
using UnityEngine;

public sealed class DemoDockGuidance : MonoBehaviour
{
    public static DemoDockGuidance Instance { get; private set; }

    const string Prefix = "Demo.DockGuidance.";
    /// <summary>
    /// Idle seconds before the radio hint, counted only across refreshes that run while guidance is
    /// visible.
    /// </summary>
    const float HintDelay = 90f;

    DockUpgradeTerminal terminal;
    float refreshAt;
    float quietSeconds;
    float reminderSeconds;
    string lastProgress;

    public string RadioReminder { get; private set; }
    public bool Visible { get; private set; }
    public State Current { get; private set; }

    /// <summary>
    /// Remaining amounts are clamped at zero, so over-depositing never goes negative. For example,
    /// logs 10 required, 12 deposited, 3 held gives logs 0; coal 5 required, 2 deposited, 0 held
    /// gives coal 3. canContribute is then false, and the instruction becomes "GATHER COAL". The
    /// instruction is chosen in a fixed order: contributing first, then logs, coal, coins.
    /// </summary>
    public static State Evaluate(int logsRequired, int coalRequired, int coinsRequired,
        int logsDeposited, int coalDeposited, int coinsDeposited,
        int logsHeld, int coalHeld, int coinsHeld)
    {
        State state = new State
        {
            logs = Mathf.Max(0, logsRequired - logsDeposited),
            coal = Mathf.Max(0, coalRequired - coalDeposited),
            coins = Mathf.Max(0, coinsRequired - coinsDeposited)
        };
        state.canContribute = state.logs > 0 && logsHeld > 0
            || state.coal > 0 && coalHeld > 0
            || state.coins > 0 && coinsHeld > 0;
        state.instruction = state.canContribute ? "BRING MATERIALS TO THE DOCK TERMINAL"
            : state.logs > 0 ? "GATHER LOGS FOR THE DOCK"
            : state.coal > 0 ? "GATHER COAL FOR THE DOCK"
            : state.coins > 0 ? "EARN COINS FOR THE DOCK" : "DOCK MATERIALS COMPLETE";
        return state;
    }

    void Awake() { Instance = this; }
    void OnDestroy() { if (Instance == this) Instance = null; }
    void OnDisable() { Visible = false; }

    /// <summary>
    /// Requires the dock to have been explained and the upgrade level to be below the given
    /// completed level; suppressed comes from CanHelpNow failing.
    /// </summary>
    public static bool CanShow(bool explained, int level, int completedLevel, bool suppressed)
    {
        return explained && level < completedLevel && !suppressed;
    }

    /// <summary>
    /// A missing player blocks help, but each optional manager that is absent counts as not
    /// blocking. The action map must be one of the three listed names.
    /// </summary>
    public static bool CanHelpNow()
    {
        playerMovement player = playerMovement.Instance;
        TestingHand hand = TestingHand.Instance;
        ToolSystem toolSystem = ToolSystem.Instance;
        FishingManager fishing = FishingManager.Instance;
        string actionMap = ActionMapManager.Instance != null ? ActionMapManager.Instance.actionMap1Name : "";
        return !CardenPauseMenu.IsPaused
            && !CardenPauseMenu.IsConversationBlockingMenu
            && !BoatWakeUpIntro.BlocksConversation
            && player != null && player.CanMoveNow && player.CanLook
            && !player.isInWater && !player.isApproachingNPC
            && (actionMap == "DefaultMap"
                || actionMap == "MoveMap"
                || actionMap == "UseToolMap")
            && (toolSystem == null || !toolSystem.IsPerformingAction)
            && (hand == null || (!hand.IsTransitioning && hand.CurrentState == TestingHand.HandState.Closed))
            && (systemManager.Instance == null || !systemManager.Instance.IsAnyMenuOpen)
            && (HomeEditorManager.Instance == null || !HomeEditorManager.Instance.isEditorOpen)
            && (SleepManager.Instance == null || !SleepManager.Instance.isSleeping)
            && (defaultMapNav.Instance == null || !defaultMapNav.Instance.isDeveloperOpen)
            && (fishing == null || (!fishing.bobberActive && !fishing.isHoldingCast))
            && (WalkieTalkieManager.Instance == null || WalkieTalkieManager.Instance.currentState == WalkieTalkieManager.WalkieState.Idle);
    }

    void Update()
    {
        if (GuidedIslandProgression.Active) { Visible = false; return; }
        if (Time.unscaledTime < refreshAt) return;
        // refreshAt still holds the previous refresh time plus 0.25, so this gives the time since
        // the last refresh. For example, a refresh at 10.0 followed by one at 10.27 gives 0.27.
        // The value is capped at 0.3 so a long hitch barely advances the timers, and it is zero
        // while deltaTime is zero.
        float elapsed = Mathf.Min(0.3f, Time.deltaTime > 0
            ? Time.unscaledTime - refreshAt + 0.25f : 0f);
        refreshAt = Time.unscaledTime + 0.25f;
        if (terminal == null) terminal = DockUpgradeTerminal.Instance;
        DockUpgradeData data = terminal != null ? terminal.upgradeData : null;
        Visible = data != null && terminal.gameObject.activeInHierarchy && !terminal.IsBuilding
            && CanShow(CardenSave.GetInt("Story.Cecil.FirstSleepHomeCall.DockExplained", 0) != 0, data.upgradeLevel,
                terminal.level3Requirement, !CanHelpNow());
        if (!Visible) return;

        // The reminder countdown only runs on visible refreshes, so hidden guidance keeps the
        // reminder alive.
        if (reminderSeconds > 0f) { reminderSeconds -= elapsed; if (reminderSeconds <= 0f) RadioReminder = null; }
        // Held logs and coal come from card quantities looked up by id, and coins from the coin
        // balance.
        int logs = Quantity(2), coal = Quantity(12), coins = coinFXScript.Balance;
        Current = Evaluate(terminal.logsRequired, terminal.coalRequired, terminal.coinsRequired,
            data.logs, data.coal, data.coins, logs, coal, coins);
        // Any change to the level, the deposits or the carried amounts alters this string and
        // restarts the quiet timer.
        string progress = data.upgradeLevel + ":" + data.logs + ":" + data.coal + ":" + data.coins + ":" + logs + ":" + coal + ":" + coins;
        if (progress != lastProgress) { quietSeconds = 0f; lastProgress = progress; }
        else quietSeconds += elapsed;
        string readyKey = Prefix + "Ready.Stage" + data.upgradeLevel;
        // The flag is keyed per upgrade level and is saved only when the notification call reports
        // success, so a refused hint retries on the next refresh.
        if (Current.canContribute && CardenSave.GetInt(readyKey, 0) == 0
            && NotificationManager.Instance != null
            && NotificationManager.Instance.ShowGuidanceHint("Take your materials to the dock chest."))
        {
            CardenSave.SetInt(readyKey, 1); CardenSave.Save();
        }
        // The HintShown key has no stage suffix, so the radio hint fires at most once across all
        // stages.
        if (quietSeconds >= HintDelay && CardenSave.GetInt(Prefix + "HintShown", 0) == 0 && NotificationManager.Instance != null)
        {
            string advice = Current.canContribute ? "Bring what you have to the dock chest whenever you're ready!" : Current.logs > 0 ? "Chop trees for dock logs. Explore at your own pace!" : Current.coal > 0 ? "Use your pickaxe for coal. The dock project will wait!" : "Island jobs earn coins. Explore at your own pace!";
            RadioReminder = "CECIL (RADIO): " + advice; reminderSeconds = 12f;
            CardenSfx.PlayRadioIncoming(); CardenSave.SetInt(Prefix + "HintShown", 1); CardenSave.Save();
        }
    }

    /// <summary>
    /// Returns the first matching card's quantity, clamped at zero. It returns 0 when the manager,
    /// the list or the id is missing.
    /// </summary>
    static int Quantity(int id)
    {
        var ids = CardManager.Instance != null ? CardManager.Instance.cardIDs : null;
        if (ids == null) return 0;
        foreach (CardID card in ids)
            if (card != null && card.idNumber == id) return Mathf.Max(0, card.quantity);
        return 0;
    }

    public struct State { public int logs, coal, coins; public bool canContribute; public string instruction; }
}
