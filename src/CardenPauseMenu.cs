/*
 * Pauses gameplay on Escape, F10 or gamepad Start and shows a home page (resume, settings, save,
 * quit) and a volume settings page. Pause records the time scale, the audio pause flag, the cursor
 * state, the current UI selection and every enabled input action. It then disables gameplay
 * components and the other input modules, and turns on a UI input module of its own. Resume puts
 * that record back. Update routes each frame's keys to crafting, rebinding, a back handler or the
 * menu. The volume sliders store whole steps from 0 to 10 and copy them into a field guide's
 * sliders.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.UI;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public sealed class CardenPauseMenu : MonoBehaviour
{
    public GameObject menu;
    public PauseSleepPresentation presentation;
    public GameObject homePage, settingsPage;
    public Button resumeButton, settingsButton, saveButton, quitButton, backButton;
    public Slider masterSlider, musicSlider, sfxSlider;
    /// <summary>
    /// pauseInput is the UI module this class adds to the EventSystem object. events is the
    /// EventSystem captured by Pause. lastAudioSelection lets the navigate sound play only when the
    /// selection changes. pausedHand is the hand hidden for the length of one pause.
    /// </summary>
    InputSystemUIInputModule pauseInput; EventSystem events; GameObject lastAudioSelection; TestingHand pausedHand; bool storageClosedWhilePaused;
    public static bool IsPaused { get; private set; }
    /// <summary>
    /// Update, Pause and TrySaveAndReturnToMenu all refuse to act while this is true: credits
    /// showing, a letter table finishing, or either dialogue system playing.
    /// </summary>
    public static bool IsConversationBlockingMenu => DemoCredits.IsActive || (LetterTableManager.Instance != null && LetterTableManager.Instance.IsFinishing) || (DialogueManager.Instance != null && DialogueManager.Instance.IsDialogueActive) || (DialogManager.Instance != null && DialogManager.Instance.dialogueIsPlaying);
    /// <summary>
    /// Replaces the cursor state that Resume will restore and disables the runtime actions now. The
    /// flag makes Resume re-enable an action map afterwards. It does nothing when the game is not
    /// paused.
    /// </summary>
    public void RestoreAfterStorageClose(CursorLockMode cursorLock, bool cursorVisible)
    {
        if (!IsPaused) return;
        previousCursorLock = cursorLock;
        previousCursorVisible = cursorVisible;
        storageClosedWhilePaused = true;
        ActionMapManager.Instance?.RuntimeActions?.Disable();
    }
    void Start() => PreparePauseInput(EventSystem.current);
    void PreparePauseInput(EventSystem owner)
    {
        // A second call with the same EventSystem adds no duplicate module. A different
        // EventSystem gets a new one.
        if (owner == null || (pauseInput != null && pauseInput.gameObject == owner.gameObject)) return;
        pauseInput = owner.gameObject.AddComponent<InputSystemUIInputModule>();
        // The module stays off until Pause enables it, so it only drives UI while the menu is
        // open.
        pauseInput.enabled = false;
        pauseInput.AssignDefaultActions();
        pauseInput.deselectOnBackgroundClick = false;
    }
    void Awake()
    {
        menu.SetActive(false);
        if (presentation != null && presentation.menuContent != null)
        {
            // Passing false keeps the pages' local layout when they move under the presentation's
            // content.
            homePage.transform.SetParent(presentation.menuContent, false);
            settingsPage.transform.SetParent(presentation.menuContent, false);
        }
        PauseNoteStyle.Apply(this);
        ConfigureNavigation();
        resumeButton.onClick.AddListener(Resume);
        settingsButton.onClick.AddListener(OpenSettings);
        // The save button is optional. Its sound depends on whether SaveProgress reports success.
        saveButton?.onClick.AddListener(() => { if (SaveProgress()) CardenUiSfx.Success(); else CardenUiSfx.Denied(); });
        quitButton?.onClick.AddListener(QuitGame);
        backButton.onClick.AddListener(() => { CardenUiSfx.Cancel(); ShowHome(); });
        // Each slider passes a mixer parameter name and a save key to SetVolume.
        masterSlider.onValueChanged.AddListener(v => SetVolume("Master", "MasterVolume", v));
        musicSlider.onValueChanged.AddListener(v => SetVolume("Background", "BackgroundVolume", v));
        sfxSlider.onValueChanged.AddListener(v => SetVolume("SFX", "SFXVolume", v));
    }
    void Update()
    {
        // Nothing is handled while quest options or a conversation are open, or on the frame a
        // crafting exit consumed input. This stops one Escape press from both closing crafting and
        // opening the menu.
        if (CecilQuestOptions.IsOpen || IsConversationBlockingMenu || ToolSystem.CraftingExitConsumedThisFrame) return;
        var keyboard = Keyboard.current;
        if (ToolSystem.IsCraftingInteraction)
        {
            // During crafting, Escape leaves the craft table instead of pausing.
            if (keyboard != null && keyboard.escapeKey.wasPressedThisFrame) ToolSystem.Instance.ExitCraftTable();
            return;
        }
        // Skipping the frame a key binding was captured stops the captured key from also toggling
        // the menu.
        if (ControlBindingSettings.LastCaptureFrame == Time.frameCount) return;
        if (ControlBindingSettings.IsListening)
        {
            // While a rebinding listens, Escape or Start cancels it rather than toggling the menu.
            if ((keyboard != null && keyboard.escapeKey.wasPressedThisFrame) || (Gamepad.current != null && Gamepad.current.startButton.wasPressedThisFrame)) ControlBindingSettings.Cancel();
            return;
        }
        // When not paused, Escape goes to the demo back handler first. If that handler takes it,
        // no pause opens.
        if (!IsPaused && keyboard != null && keyboard.escapeKey.wasPressedThisFrame && DemoKeyboardInput.TryBack()) return;
        bool open = keyboard != null && (keyboard.f10Key.wasPressedThisFrame || keyboard.escapeKey.wasPressedThisFrame) ||
            (Gamepad.current != null && Gamepad.current.startButton.wasPressedThisFrame);
        if (IsPaused)
        {
            // Escape or the gamepad East button on the settings page returns to the home page.
            // F10, Start, Escape or East anywhere else resumes.
            bool closing = (keyboard != null && keyboard.escapeKey.wasPressedThisFrame) || (Gamepad.current != null && Gamepad.current.buttonEast.wasPressedThisFrame);
            if (closing && settingsPage.activeInHierarchy) { CardenUiSfx.Cancel(); ShowHome(); return; }
            if (open || closing) Resume();
        }
        else if (open) Pause();
    }
    /// <summary>
    /// Returns false when the map shows a pin target, when a text field is selected, or when any
    /// enabled action has the P key among its controls.
    /// </summary>
    static bool CanUseP()
    {
        if (MapManager.Instance != null && MapManager.Instance.HasVisiblePinTarget)
        {
            return false;
        }
        var selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
        if (selected != null && (selected.GetComponent<TMP_InputField>() != null || selected.GetComponent<InputField>() != null)) return false;
        foreach (var action in InputSystem.ListEnabledActions())
            foreach (var control in action.controls) if (control == Keyboard.current.pKey) return false;
        return true;
    }
    /// <summary>
    /// previousActions holds only the actions that were enabled at pause, so Resume re-enables
    /// exactly those. suspended holds the components this class switched off.
    /// </summary>
    readonly List<InputAction> previousActions = new List<InputAction>();
    readonly List<Behaviour> suspended = new List<Behaviour>();
    GameObject previousSelection; float previousTimeScale; bool previousAudioPause; CursorLockMode previousCursorLock; bool previousCursorVisible;
    public void Pause()
    {
        if (IsConversationBlockingMenu || ToolSystem.IsCraftingInteraction || ToolSystem.CraftingExitConsumedThisFrame) return;
        // A second Pause while already paused returns here, so the saved state is never
        // overwritten by paused values.
        if (IsPaused || !Application.isPlaying || playerMovement.Instance == null) return;
        storageClosedWhilePaused = false;
        events = EventSystem.current;
        if (events == null) return;
        HomeEditorManager.Instance?.CancelDeleteConfirmation();
        // The state is captured before anything changes, so Resume restores what the game had
        // before the menu opened.
        previousTimeScale = Time.timeScale; previousAudioPause = AudioListener.pause; previousCursorLock = Cursor.lockState; previousCursorVisible = Cursor.visible;
        previousSelection = events.currentSelectedGameObject;
        // The list is built before the loop below disables these actions, otherwise it would come
        // back empty.
        previousActions.Clear(); previousActions.AddRange(InputSystem.ListEnabledActions());
        IsPaused = true;
        pausedHand = TestingHand.Instance;
        pausedHand?.SetPausePresentationHidden(true);
        PreparePauseInput(events);
        Suspend(ActionMapManager.Instance); Suspend(playerMovement.Instance); Suspend(RaycastShowAlert.Instance);
        // Every other input module on the EventSystem object is switched off, leaving pauseInput
        // as the only one driving the menu.
        foreach (var module in events.GetComponents<BaseInputModule>()) if (module != pauseInput) Suspend(module);
        foreach (var action in previousActions) action.Disable();
        // A time scale of 0 freezes frame-scaled gameplay. The guide music refresh runs here and
        // again at the end of Resume.
        Time.timeScale = 0; soundManager.Instance?.RefreshGuideMusicPause(); AudioListener.pause = true; menu.SetActive(true);
        presentation?.Show();
        pauseInput.enabled = true; ShowHome(); Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
        // ShowHome has just selected Resume, so recording it here keeps LateUpdate from playing a
        // navigate sound on open.
        lastAudioSelection = events.currentSelectedGameObject;
        CardenUiSfx.OpenDialog();
    }
    /// <summary>
    /// Only components that were enabled are recorded. Resume therefore never turns on something
    /// that was already off, and null is ignored.
    /// </summary>
    void Suspend(Behaviour component) { if (component == null || !component.enabled) return; suspended.Add(component); component.enabled = false; }
    void LateUpdate()
    {
        if (!IsPaused) return;
        Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
        // If the selection is lost, the first control of the visible page is selected again,
        // keeping keyboard and gamepad navigation working.
        if (events != null && events.currentSelectedGameObject == null)
            events.SetSelectedGameObject(settingsPage.activeInHierarchy
                ? PauseMusicSettingsPresentation.Navigation(this)[0].gameObject
                : resumeButton.gameObject);
        if (events != null && events.currentSelectedGameObject != lastAudioSelection)
        {
            lastAudioSelection = events.currentSelectedGameObject;
            if (lastAudioSelection != null) CardenUiSfx.Navigate(true);
        }
    }
    public void Resume()
    {
        // This is a no-op when the game is not paused, so OnDisable and TrySaveAndReturnToMenu can
        // call it freely.
        if (!IsPaused) return;
        CardenUiSfx.Cancel();
        if (pauseInput != null) pauseInput.enabled = false;
        craftingTable.Instance?.PreparePauseReturn();
        presentation?.Hide();
        menu.SetActive(false); Time.timeScale = previousTimeScale; AudioListener.pause = previousAudioPause;
        // Destroyed components are skipped. The list is cleared so the next pause starts empty.
        foreach (var component in suspended) if (component != null) component.enabled = true;
        suspended.Clear();
        foreach (var action in previousActions) action.Enable();
        previousActions.Clear();
        Cursor.lockState = previousCursorLock; Cursor.visible = previousCursorVisible;
        // Restores the selection from before the pause, which may be null.
        if (events != null) events.SetSelectedGameObject(previousSelection);
        IsPaused = false;
        if (storageClosedWhilePaused)
        {
            storageClosedWhilePaused = false;
            // With the fishing rod equipped the secondary tool map comes back; otherwise the
            // default map does.
            if (ToolSystem.Instance != null && ToolSystem.Instance.currentTool == ToolSystem.ToolType.FishingRod)
                ActionMapManager.Instance?.EnableSecondaryToolMap();
            else
                ActionMapManager.Instance?.EnableDefaultMap();
        }
        pausedHand?.SetPausePresentationHidden(false);
        pausedHand = null;
        soundManager.Instance?.RefreshGuideMusicPause();
    }
    /// <summary>
    /// Saves the inventory, the lighting cycle, each farm plot and finally CardenSave. The button
    /// label shows the outcome, and ShowHome resets it to "Save". Any exception is logged and
    /// reported as a failure.
    /// </summary>
    public bool SaveProgress()
    {
        try
        {
            if (CardManager.Instance != null) CardManager.Instance.GetComponent<InventoryProgress>()?.SaveNow();
            FindAnyObjectByType<lightingManager>()?.SaveCycle();
            foreach (var plot in FindObjectsByType<FarmPlotSave>(FindObjectsSortMode.None)) plot.SaveNow();
            if (!CardenSave.SaveNow())
            { if (saveButton != null) saveButton.GetComponentInChildren<TMP_Text>().text = "Save failed — retry"; return false; }
            if (saveButton != null) saveButton.GetComponentInChildren<TMP_Text>().text = "Saved!";
            return true;
        }            catch (System.Exception exception) { Debug.LogException(exception); if (saveButton != null) saveButton.GetComponentInChildren<TMP_Text>().text = "Save failed — retry"; return false; }
    }
    public void QuitGame() => TrySaveAndReturnToMenu();
    public bool TrySaveAndReturnToMenu()
    {
        if (IsConversationBlockingMenu) return false;
        // The scene is checked before saving, so a missing StartMenu aborts without writing a
        // save.
        if (!Application.CanStreamedLevelBeLoaded("StartMenu"))
        {
            Debug.LogError("StartMenu must be enabled in the build scene list.");
            return false;
        }
        // A failed save cancels the quit and leaves the menu paused.
        if (!SaveProgress()) return false;
        Resume();
        // Resume restored the pre-pause values. These lines force normal time, unpaused audio and
        // a free cursor for the menu scene.
        Time.timeScale = 1f; AudioListener.pause = false;
        Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
        SceneManager.LoadScene("StartMenu");
        return true;
    }
    void ShowHome()
    {
        ConfigureNavigation();
        // Clears any "Saved!" or failure text from an earlier save.
        if (saveButton != null) saveButton.GetComponentInChildren<TMP_Text>(true).text = "Save";
        PauseMusicSettingsPresentation.SetVisible(this, false);
        homePage.SetActive(true);
        events?.SetSelectedGameObject(resumeButton.gameObject);
    }
    void OpenSettings()
    {
        CardenUiSfx.Confirm();
        ConfigureNavigation();
        // SetValueWithoutNotify stops opening the page from saving volumes or playing the volume
        // sound. A missing key reads as 10, and values are clamped to 0–10.
        masterSlider.SetValueWithoutNotify(Mathf.Clamp(CardenSave.GetInt("MasterVolume", 10), 0, 10));
        musicSlider.SetValueWithoutNotify(Mathf.Clamp(CardenSave.GetInt("BackgroundVolume", 10), 0, 10));
        sfxSlider.SetValueWithoutNotify(Mathf.Clamp(CardenSave.GetInt("SFXVolume", 10), 0, 10));
        PauseMusicSettingsPresentation.Refresh(this);
        homePage.SetActive(false);
        PauseMusicSettingsPresentation.SetVisible(this, true);
        events?.SetSelectedGameObject(PauseMusicSettingsPresentation.Navigation(this)[0].gameObject);
    }
    void ConfigureNavigation()
    {
        // The home buttons are reactivated before linking. A null entry is skipped.
        var homeOptions = new Selectable[] { resumeButton, settingsButton, saveButton, quitButton };
        foreach (var option in homeOptions)
            if (option != null) option.gameObject.SetActive(true);
        SetNavigationLoop(homeOptions);
        SetNavigationLoop(new Selectable[] { masterSlider, musicSlider, sfxSlider, backButton });
        SetNavigationLoop(PauseMusicSettingsPresentation.Navigation(this));
    }
    /// <summary>
    /// Links the non-null, interactable options into a loop that wraps around; an empty list
    /// changes nothing. With four options, index 0 goes up to (0+4−1)%4 = 3 and down to 1. Sliders
    /// keep left and right for changing their value; other controls map left and right to up and
    /// down.
    /// </summary>
    static void SetNavigationLoop(Selectable[] options)
    {
        var active = options.Where(option => option != null && option.IsInteractable()).ToArray();
        for (int i = 0; i < active.Length; i++)
        {
            var navigation = active[i].navigation;
            navigation.mode = Navigation.Mode.Explicit;
            navigation.selectOnUp = active[(i + active.Length - 1) % active.Length];
            navigation.selectOnDown = active[(i + 1) % active.Length];
            if (!(active[i] is Slider)) { navigation.selectOnLeft = navigation.selectOnUp; navigation.selectOnRight = navigation.selectOnDown; }
            active[i].navigation = navigation;
        }
    }
    static void SetVolume(string parameter, string key, float value)
    {
        // For example, a value of 7.6 rounds to 8, the step is stored as 8 and the mixer receives
        // 0.8.
        int steps = Mathf.Clamp(Mathf.RoundToInt(value), 0, 10);
        // An unchanged step returns early, skipping the save, the checkpoint and the sound.
        if (CardenSave.GetInt(key, 10) == steps) return;
        CardenSave.SetInt(key, steps); CardenSave.RequestCheckpoint(); soundManager.Instance?.SetVolume(parameter, steps / 10f);
        CardenUiSfx.Volume();
        // Inactive objects are included so a hidden field guide still gets updated.
        var nav = Object.FindAnyObjectByType<FieldGuideNav>(FindObjectsInactive.Include);
        if (nav == null) return;
        if (key == "MasterVolume") { nav.MasterVolumeValue = steps; nav.MasterMusicSlider?.SetValueWithoutNotify(steps); }
        if (key == "BackgroundVolume") { nav.BackgroundVolumeValue = steps; nav.BackgroundMusicSlider?.SetValueWithoutNotify(steps); }
        if (key == "SFXVolume") { nav.SFXVolumeValue = steps; nav.SFXMusicSlider?.SetValueWithoutNotify(steps); }
    }
    /// <summary>
    /// Disabling the component while paused resumes first, so time, audio, input and the cursor are
    /// not left in their paused state.
    /// </summary>
    void OnDisable() { if (IsPaused) Resume(); }
    void OnDestroy()
    {
        // Destroys only the module this class added.
        if (pauseInput != null) Object.Destroy(pauseInput);
    }
}
