/*
 * Switches a single PlayerInput between game modes by choosing which Input System action maps are
 * enabled, then trims individual actions to fit the current context, and shows on-screen prompts
 * for the primary map. Each mode method first calls disableActionMaps, which restores reserved
 * bindings, turns every map off, clears the HUD and schedules a rebuild for the next frame. It
 * then records actionMap1Name and actionMap2Name, enables its maps and finishes with
 * ConfigureInputOwnership. That step lets dialogue, crafting and the home editor override
 * everything else. Update repeats those locks every frame and decides whether MoveMap/Look is on.
 * actionMapHUDDisplay builds one panel per enabled action of the primary map, padded with fillers
 * to five.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.UI;
using Slider = UnityEngine.UI.Slider;
using Button = UnityEngine.UI.Button;
using TMPro;
using DG.Tweening;

/// <summary>
/// Meant as a single instance: Awake and OnEnable set Instance, and a second copy disables itself.
/// </summary>
public class ActionMapManager : MonoBehaviour
{
    public ControlSchemeManager ControlSchemeManagerScript;

    /// <summary>
    /// Cleared in OnDestroy only when it still points at this component.
    /// </summary>
    public static ActionMapManager Instance { get; private set; }
    /// <summary>
    /// Only checked for null before the HUD is built; the prompts themselves read the PlayerInput's
    /// actions.
    /// </summary>
    public UnityEngine.InputSystem.InputActionAsset actionAsset;
    /// <summary>
    /// Must be assigned before Start, since Start and the mode methods use its actions directly.
    /// </summary>
    [SerializeField] private PlayerInput playerInput;
    public string actionMap;
    /// <summary>
    /// Name of the primary mode map; it drives the branches in ConfigureInputOwnership, the look
    /// rule in Update and which map the HUD lists.
    /// </summary>
    [SerializeField] public string actionMap1Name;
     /// <summary>
     /// Secondary map name; the HUD uses it only as part of its cache key and never lists its
     /// actions.
     /// </summary>
     [SerializeField] public string actionMap2Name;
     /// <summary>
     /// A primary map named here produces no action panels, only filler panels.
     /// </summary>
     [SerializeField] private List<string> excludedMaps = new List<string>();


    /// <summary>
    /// The live action asset the mode methods toggle, or null while no PlayerInput is assigned.
    /// </summary>
    public InputActionAsset RuntimeActions => playerInput != null ? playerInput.actions : null;


    public TextMeshProUGUI NameField;

  

    public InputActionAsset inputActions;
    public string actionMapName;
    public Transform parentContainer;
    /// <summary>
    /// Per-action panel; its first two TextMeshProUGUI children receive the action name and the
    /// binding text.
    /// </summary>
    public GameObject actionPrefab;
    /// <summary>
    /// Padding panel used until the HUD holds five entries; with none assigned, no padding is
    /// added.
    /// </summary>
    public GameObject fillerPrefab;

    /// <summary>
    /// Holds "primary+secondary+scheme" for the last HUD build, so an identical request is skipped.
    /// </summary>
    private string lastActionMapNames = ""; // Track last displayed map name

    /// <summary>
    /// Container whose children are the HUD panels; ResetHUD destroys all of them.
    /// </summary>
    public Transform parentObject;
    public TextMeshProUGUI schemeText;

    /// <summary>
    /// Field guide mode enables FieldGuideMap alone, with no DefaultMap. Each map named in these
    /// mode methods must exist in the asset, because the result of FindActionMap is dereferenced
    /// directly.
    /// </summary>
    public void FieldGuideMapActive()
    {
        disableActionMaps();
        Debug.Log("Map: FieldGuideMap");
        actionMap1Name = "FieldGuideMap";
        actionMap2Name = "";

        // Enable FieldGuideMap
        if (!playerInput.actions.FindActionMap("FieldGuideMap", false).enabled)
        {
            playerInput.actions.FindActionMap("FieldGuideMap", false).Enable();
        }
        ConfigureInputOwnership();
    }
/// <summary>
/// Only CraftMap is enabled as a whole. The crafting lock then turns on DefaultMap/Exit by itself
/// and turns every other action off, and ConfigureInputOwnership applies the same lock again
/// because the primary name is CraftMap.
/// </summary>
public void CraftMapActive()
    {
        disableActionMaps();
        Debug.Log("Map: CraftMap + Exit only");
        actionMap1Name = "CraftMap";
        actionMap2Name = "DefaultMap";

        // Enable CraftMap
        if (!playerInput.actions.FindActionMap("CraftMap", false).enabled)
        {
            playerInput.actions.FindActionMap("CraftMap", false).Enable();
        }

        ApplyCraftingInputLock(playerInput.actions);
        ConfigureInputOwnership();
    }

    /// <summary>
    /// LetterMap plus DefaultMap. ConfigureInputOwnership then turns off DefaultMap/Select, because
    /// the primary map is not DefaultMap.
    /// </summary>
    public void LetterMapActive()
    {
        disableActionMaps();
        Debug.Log("Map: CraftMap + Default Map");
        actionMap1Name = "LetterMap";
        actionMap2Name = "DefaultMap";

        // Enable LetterMap
        if (!playerInput.actions.FindActionMap("LetterMap", false).enabled)
        {
            playerInput.actions.FindActionMap("LetterMap", false).Enable();
        }

        // Enable DefaultMap
        if (!playerInput.actions.FindActionMap("DefaultMap", false).enabled)
        {
            playerInput.actions.FindActionMap("DefaultMap", false).Enable();
        }
        ConfigureInputOwnership();

    }

    /// <summary>
    /// Same pattern as LetterMapActive: SleepMap with DefaultMap, minus DefaultMap/Select.
    /// </summary>
    public void SleepMapActive()
    {
        disableActionMaps();
        Debug.Log("Map: Sleep");
        actionMap1Name = "SleepMap";
        actionMap2Name = "DefaultMap";

        // Enable SleepMap
        if (!playerInput.actions.FindActionMap("SleepMap", false).enabled)
        {
            playerInput.actions.FindActionMap("SleepMap", false).Enable();
        }

        if (!playerInput.actions.FindActionMap("DefaultMap", false).enabled)
        {
            playerInput.actions.FindActionMap("DefaultMap", false).Enable();
        }
        ConfigureInputOwnership();
    }

    /// <summary>
    /// Alias for field guide mode, as are bookQuestControlsActive and questFieldNavMapActive.
    /// </summary>
    public void noteBookMapActive()
    {
        FieldGuideMapActive();
    }

    /// <summary>
    /// If the editor guard in ApplyEditorInputOwnership fails, every map stays disabled and the map
    /// names keep their previous values.
    /// </summary>
    public void HomeEditorMapActive()
    {
        disableActionMaps();
        ApplyEditorInputOwnership();
    }

    /// <summary>
    /// Also called every frame from Update while the editor is open. It enables HomeEditorMap,
    /// enables UtilityHandMap only while the catalog is visible without option focus, and disables
    /// every other map. Each map is toggled only when its state differs. For example,
    /// CatalogVisible true and OptionsFocused false sets actionMap2Name to "UtilityHandMap" and
    /// turns PlaceObject off.
    /// </summary>
    public void ApplyEditorInputOwnership()
    {
        HomeEditorManager editor = HomeEditorManager.Instance;
        // The && binds tighter than ||, so the last test reads (systemManager.Instance exists and
        // the field guide is visible). While paused, rebinding or showing the field guide, nothing
        // is changed.
        if (editor == null || !editor.isEditorOpen || playerInput == null
            || CardenPauseMenu.IsPaused || ControlBindingSettings.IsListening
            || systemManager.Instance != null && systemManager.Instance.IsFieldGuideVisible)
            return;

        bool useGeneralHand = editor.CatalogVisible && editor.OptionsFocused == false;
        actionMap1Name = "HomeEditorMap";
        actionMap2Name = useGeneralHand ? "UtilityHandMap" : "";
        foreach (InputActionMap map in playerInput.actions.actionMaps)
        {
            bool shouldBeEnabled = map.name == "HomeEditorMap"
                || map.name == "UtilityHandMap" && useGeneralHand;
            if (shouldBeEnabled && !map.enabled)
                map.Enable();
            else if (!shouldBeEnabled && map.enabled)
                map.Disable();
        }

        // PlaceObject is switched independently of its map: off while UtilityHandMap is active, on
        // otherwise.
        InputAction placeAction = playerInput.actions.FindAction("HomeEditorMap/PlaceObject", false);
        if (placeAction != null)
        {
            if (useGeneralHand)
                placeAction.Disable();
            else
                placeAction.Enable();
        }
    }

    public void bookQuestControlsActive()
    {
        FieldGuideMapActive();
    }

    public void SignMapActive()
    {
        disableActionMaps();
        Debug.Log("Map: Sign + Default");
        actionMap1Name = "SignMap";
        actionMap2Name = "DefaultMap";

        // Enable SignMap
        if (!playerInput.actions.FindActionMap("SignMap", false).enabled)
        {
            playerInput.actions.FindActionMap("SignMap", false).Enable();
        }

        // Enable DefaultMap
        if (!playerInput.actions.FindActionMap("DefaultMap", false).enabled)
        {
            playerInput.actions.FindActionMap("DefaultMap", false).Enable();
        }
        ConfigureInputOwnership();
    }

    /// <summary>
    /// ConfigureInputOwnership sees DialogueMap as primary and applies the conversation lock. That
    /// leaves only ContinueStory, Forward and Backward when choices exist, and MoveMap/Look when
    /// looking is allowed.
    /// </summary>
    public void DialogueMapActive()
    {
        disableActionMaps();
        Debug.Log("Map: DialogueMap only");
        actionMap1Name = "DialogueMap";
        actionMap2Name = "";

        if (!playerInput.actions.FindActionMap("DialogueMap", false).enabled)
        {
            playerInput.actions.FindActionMap("DialogueMap", false).Enable();
        }
        ConfigureInputOwnership();
    }

public void questFieldNavMapActive()
{
    FieldGuideMapActive();
}

/// <summary>
/// MoveMap is not enabled as a map here. ConfigureInputOwnership enables MoveMap/Look and
/// MoveMap/Move individually and then reserves the movement keys away from Forward and Back.
/// </summary>
public void UtilityHandMapActive()
    {
        disableActionMaps();
        Debug.Log("Map: Utility Hand Map + Default");
        actionMap1Name = "UtilityHandMap";
        actionMap2Name = "DefaultMap";

        // Enable UtilityHandMap
        if (!playerInput.actions.FindActionMap("UtilityHandMap", false).enabled)
        {
            playerInput.actions.FindActionMap("UtilityHandMap", false).Enable();
        }

        // Enable DefaultMap
        if (!playerInput.actions.FindActionMap("DefaultMap", false).enabled)
        {
            playerInput.actions.FindActionMap("DefaultMap", false).Enable();
        }
        ConfigureInputOwnership();
    }
    public void StartMenuMapActive()
    {
        disableActionMaps();
        Debug.Log("Map: Start Hand Map + Default");
        actionMap1Name = "StartMap";
        actionMap2Name = "DefaultMap";

        // Enable StartMap
        if (!playerInput.actions.FindActionMap("StartMap", false).enabled)
        {
            playerInput.actions.FindActionMap("StartMap", false).Enable();
        }

        // Enable DefaultMap
        if (!playerInput.actions.FindActionMap("DefaultMap", false).enabled)
        {
            playerInput.actions.FindActionMap("DefaultMap", false).Enable();
        }
        ConfigureInputOwnership();
    }

    /// <summary>
    /// The starting mode used by Start. ConfigureInputOwnership then turns off DefaultMap Select,
    /// Interact, ToggleUtilityHandBtn and Info, plus UseToolMap/Close.
    /// </summary>
    public void UseToolMapActive()
    {
        disableActionMaps();
        Debug.Log("Map: Use Tool Map + MoveMap");
        actionMap1Name = "UseToolMap";
        actionMap2Name = "MoveMap";

        // Enable UseToolMap
        if (!playerInput.actions.FindActionMap("UseToolMap", false).enabled)
        {
            playerInput.actions.FindActionMap("UseToolMap", false).Enable();
        }

        // Enable MoveMap
        if (!playerInput.actions.FindActionMap("MoveMap", false).enabled)
        {
            playerInput.actions.FindActionMap("MoveMap", false).Enable();
        }
        
        
        // Enable DefaultMap
        if (!playerInput.actions.FindActionMap("DefaultMap", false).enabled)
        {
            playerInput.actions.FindActionMap("DefaultMap", false).Enable();
        }
        ConfigureInputOwnership();
    }

    /// <summary>
    /// CameraMap alone. Look and Move are added afterwards as single actions by
    /// ConfigureInputOwnership.
    /// </summary>
    public void UseCameraMapActive()
    {
        disableActionMaps();
        Debug.Log("Map: Use Camera + Default");
        actionMap1Name = "CameraMap";
        actionMap2Name = "";

        // Enable CameraMap
        if (!playerInput.actions.FindActionMap("CameraMap", false).enabled)
        {
            playerInput.actions.FindActionMap("CameraMap", false).Enable();
        }

        // Disable DefaultMap
        playerInput.actions.FindActionMap("DefaultMap", false)?.Disable();
        ConfigureInputOwnership();
    }

    /// <summary>
    /// When the release policy disables the developer menu, this returns before touching any map,
    /// so the current mode stays as it is.
    /// </summary>
    public void UseDeveloperMapActive()
    {
        if (!CardenReleasePolicy.DeveloperMenuEnabled)
            return;

        disableActionMaps();
        Debug.Log("Map: Use Map Map + Default");
        actionMap1Name = "DeveloperMap";
        actionMap2Name = "DefaultMap";

        // Enable DeveloperMap
        if (!playerInput.actions.FindActionMap("DeveloperMap", false).enabled)
        {
            playerInput.actions.FindActionMap("DeveloperMap", false).Enable();
        }

        // Enable DefaultMap
        if (!playerInput.actions.FindActionMap("DefaultMap", false).enabled)
        {
            playerInput.actions.FindActionMap("DefaultMap", false).Enable();
        }
        ConfigureInputOwnership();
    }

    /// <summary>
    /// DefaultMap is recorded as the secondary name but not enabled here; Look and Move come from
    /// ConfigureInputOwnership.
    /// </summary>
    public void UseMapMapActive()
    {
        disableActionMaps();
        Debug.Log("Map: Use Map Map + Default");
        actionMap1Name = "MapMap";
        actionMap2Name = "DefaultMap";

        // Enable MapMap
        if (!playerInput.actions.FindActionMap("MapMap", false).enabled)
        {
            playerInput.actions.FindActionMap("MapMap", false).Enable();
        }
        ConfigureInputOwnership();
    }

    /// <summary>
    /// Unlike LetterMapActive, this enables LetterMap without DefaultMap and records no secondary
    /// name.
    /// </summary>
    public void UseLetterTableMapActive()
    {
        disableActionMaps();
        Debug.Log("Map: Use LetterTable + Default");
        actionMap1Name = "LetterMap";
        actionMap2Name = "";

        // Enable LetterMap
        if (!playerInput.actions.FindActionMap("LetterMap", false).enabled)
        {
            playerInput.actions.FindActionMap("LetterMap", false).Enable();
        }

        // Disable DefaultMap
        playerInput.actions.FindActionMap("DefaultMap", false)?.Disable();
        ConfigureInputOwnership();
    }

    /// <summary>
    /// Order matters. The conversation lock wins over crafting, crafting wins over the open editor,
    /// and each returns early. Only then are developer actions stripped, DefaultMap trimmed, and
    /// movement actions added. The final editor block can run only while the editor is open during
    /// a pause, because the earlier editor branch returns whenever it is open and not paused.
    /// </summary>
    private void ConfigureInputOwnership()
    {
        DisableHelpControl(playerInput.actions);

        if (actionMap1Name == "DialogueMap" || CardenPauseMenu.IsConversationBlockingMenu)
        {
            // Look stays allowed when there is no playerMovement instance or it reports CanLook.
            ApplyConversationInputLock(playerInput.actions, HasConversationChoices(), playerMovement.Instance == null || playerMovement.Instance.CanLook);
            return;
        }
        if (ToolSystem.IsCraftingInteraction || actionMap1Name == "CraftMap")
        {
            ApplyCraftingInputLock(playerInput.actions);
            return;
        }
        if (HomeEditorManager.Instance != null && HomeEditorManager.Instance.isEditorOpen && !CardenPauseMenu.IsPaused)
        {
            ApplyEditorInputOwnership();
            return;
        }
        if (!CardenReleasePolicy.DeveloperMenuEnabled)
        {
            foreach (InputAction action in playerInput.actions)
            {
                if (action.name == "FullHand" || action.name == "Developer" || action.name == "Test" || action.actionMap.name == "DeveloperMap")
                    action.Disable();
            }
        }
        var defaultMap = playerInput.actions.FindActionMap("DefaultMap", false);
        // UseToolMap must exist in the asset, since .enabled is read without a null check.
        bool usingToolMap = playerInput.actions.FindActionMap("UseToolMap", false).enabled;
        bool usingDefaultTool = actionMap1Name == "DefaultMap";
        // For example, after UseToolMapActive: usingToolMap is true and usingDefaultTool is false,
        // so Select, Interact, ToggleUtilityHandBtn and Info go off. After EnableSecondaryToolMap,
        // DefaultMap is primary and Select stays on.
        if (defaultMap != null && defaultMap.enabled)
        {
            if (!usingDefaultTool)
                defaultMap.FindAction("Select", false)?.Disable();
            if (usingToolMap)
            {
                defaultMap.FindAction("Interact", false)?.Disable();
                defaultMap.FindAction("ToggleUtilityHandBtn", false)?.Disable();
                defaultMap.FindAction("Info", false)?.Disable();
            }
        }
        if (usingToolMap)
            playerInput.actions.FindAction("UseToolMap/Close", false)?.Disable();
        // These enable single MoveMap actions while the MoveMap map itself may remain disabled.
        if (actionMap1Name == "CameraMap" || actionMap1Name == "UtilityHandMap" || actionMap1Name == "MapMap")
        {
            playerInput.actions.FindAction("MoveMap/Look", false)?.Enable();
            playerInput.actions.FindAction("MoveMap/Move", false)?.Enable();
            if (actionMap1Name == "UtilityHandMap")
                ReserveMovementBindings();
        }
        // House building is a table-view mode: keep WASD/mouse out of the hand-navigation path.
        if (HomeEditorManager.Instance != null && HomeEditorManager.Instance.isEditorOpen)
        {
            playerInput.actions.FindActionMap("UseToolMap", false)?.Disable();
            playerInput.actions.FindActionMap("MoveMap", false)?.Disable();
            playerInput.actions.FindAction("DefaultMap/ToggleUtilityHandBtn", false)?.Disable();
            string[] nonBuildingDefaultActions = { "Widget1", "Widget2", "Widget3", "Interact", "Developer" };
            foreach (string actionName in nonBuildingDefaultActions)
                playerInput.actions.FindAction($"DefaultMap/{actionName}", false)?.Disable();
        }
    }
    /// <summary>
    /// One binding blanked by ReserveMovementBindings, together with the binding as it was
    /// beforehand, so its override can be put back.
    /// </summary>
    struct HandNavigationOverride
    {
        public InputAction action;
        public int bindingIndex;
        public UnityEngine.InputSystem.InputBinding previous;
        public HandNavigationOverride(InputAction action, int bindingIndex, UnityEngine.InputSystem.InputBinding original)
        {
            this.action = action;
            this.bindingIndex = bindingIndex;
            previous = original;
        }
    }
    /// <summary>
    /// A non-empty list means overrides are in force; only RestoreHandNavigationBindings empties
    /// it.
    /// </summary>
    readonly List<HandNavigationOverride> handNavigationOverrides = new List<HandNavigationOverride>();

    /// <summary>
    /// Collects the non-composite effective paths of MoveMap/Move, compared case-insensitively. Any
    /// binding of UtilityHandMap Forward or Back with a matching path is then blanked, so a key
    /// that moves the player no longer steps the hand. For example, a Move part on
    /// "&lt;Keyboard&gt;/w" blanks a Forward binding on "&lt;Keyboard&gt;/w".
    /// </summary>
    private void ReserveMovementBindings()
    {
        if (HomeEditorManager.Instance != null && HomeEditorManager.Instance.isEditorOpen)
            return;
        // Reservation runs once until the next restore, so the recorded originals are never
        // replaced by the already-blanked bindings.
        if (handNavigationOverrides.Count > 0)
            return;

        InputAction movement = playerInput.actions.FindAction("MoveMap/Move", false);
        HashSet<string> paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (movement != null)
        {
            foreach (UnityEngine.InputSystem.InputBinding binding in movement.bindings)
                if (!binding.isComposite && !string.IsNullOrEmpty(binding.effectivePath)) paths.Add(binding.effectivePath);
        }
        foreach (string actionName in new[] { "Forward", "Back" })
        {
            InputAction action = playerInput.actions.FindAction("UtilityHandMap/" + actionName, false);
            if (action == null) continue;
            for (int i = 0; i < action.bindings.Count; i++)
            {
                UnityEngine.InputSystem.InputBinding original = action.bindings[i];
                if (paths.Contains(original.effectivePath))
                {
                    handNavigationOverrides.Add(new HandNavigationOverride(action, i, original));
                    // An empty-string overridePath disables that binding in the Input System,
                    // whereas a null overridePath means no override.
                    action.ApplyBindingOverride(i, new UnityEngine.InputSystem.InputBinding { overridePath = "" });
                }
            }
        }
    }

    /// <summary>
    /// Removes the blank and then reapplies whatever override path, processors and interactions the
    /// binding carried before reservation. Rebinds already in place at that time therefore survive.
    /// </summary>
    private void RestoreHandNavigationBindings()
    {
        foreach (HandNavigationOverride item in handNavigationOverrides)
        {
            item.action.RemoveBindingOverride(item.bindingIndex);
            item.action.ApplyBindingOverride(item.bindingIndex, new UnityEngine.InputSystem.InputBinding
            {
                overridePath = item.previous.overridePath,
                overrideProcessors = item.previous.overrideProcessors,
                overrideInteractions = item.previous.overrideInteractions
            });
        }
        handNavigationOverrides.Clear();
    }

    /// <summary>
    /// Restoring the reserved bindings comes first, so no mode inherits blanked keys. The HUD
    /// rebuild is deferred a frame so that it sees the names and maps the calling mode method sets
    /// after this returns. It is skipped when the object is inactive, because coroutines cannot
    /// start there.
    /// </summary>
    public void disableActionMaps()
    {
        RestoreHandNavigationBindings();
        foreach (var map in playerInput.actions.actionMaps)
        {
            if (map.enabled) map.Disable();
        }
        ResetHUD();
        if (gameObject.activeInHierarchy) StartCoroutine(DelayedActionMapHUDDisplay());
    }
    
    private IEnumerator DelayedActionMapHUDDisplay()
    {
        // By the next frame the caller has also finished enabling maps and trimming actions, which
        // the HUD filters on.
        yield return null; // Wait one frame to ensure hierarchy activation completes
        actionMapHUDDisplay();
    }

    /// <summary>
    /// Disables MoveMap, DefaultMap and Gameplay where they exist. disableFocus enables the same
    /// three whole maps without running ConfigureInputOwnership, so the per-action trimming returns
    /// only with the next mode change or per-frame lock.
    /// </summary>
    public void enableFocus()
    {
        playerInput.actions.FindActionMap("MoveMap", false)?.Disable();
        playerInput.actions.FindActionMap("DefaultMap", false)?.Disable();
        playerInput.actions.FindActionMap("Gameplay", false)?.Disable(); 
    }

    public void disableFocus()
    {
        playerInput.actions.FindActionMap("MoveMap", false)?.Enable();
        playerInput.actions.FindActionMap("DefaultMap", false)?.Enable();
        playerInput.actions.FindActionMap("Gameplay", false)?.Enable();
    }

    /// <summary>
    /// Enables the same maps and sets the same names as UseToolMapActive; only the log text
    /// differs.
    /// </summary>
    public void EnableDefaultMap()
    {
        disableActionMaps();
        Debug.Log("Map: ToolMap + Default");
        actionMap1Name = "UseToolMap";
        actionMap2Name = "MoveMap";

        // Enable UseToolMap
        if (!playerInput.actions.FindActionMap("UseToolMap", false).enabled)
        {
            playerInput.actions.FindActionMap("UseToolMap", false).Enable();
        }

        // Enable MoveMap
        if (!playerInput.actions.FindActionMap("MoveMap", false).enabled)
        {
            playerInput.actions.FindActionMap("MoveMap", false).Enable();
        }
        
        // Enable DefaultMap
        if (!playerInput.actions.FindActionMap("DefaultMap", false).enabled)
        {
            playerInput.actions.FindActionMap("DefaultMap", false).Enable();
        }
        ConfigureInputOwnership();

    }

    /// <summary>
    /// With DefaultMap as primary, ConfigureInputOwnership keeps DefaultMap/Select enabled and the
    /// tool-map trimming does not apply.
    /// </summary>
    public void EnableSecondaryToolMap()
    {
        disableActionMaps();
        Debug.Log("Map: Move + Default");
        actionMap1Name = "DefaultMap";
        actionMap2Name = "MoveMap";

        // Enable DefaultMap
        if (!playerInput.actions.FindActionMap("DefaultMap", false).enabled)
        {
            playerInput.actions.FindActionMap("DefaultMap", false).Enable();
        }

        // Enable MoveMap
        if (!playerInput.actions.FindActionMap("MoveMap", false).enabled)
        {
            playerInput.actions.FindActionMap("MoveMap", false).Enable();
        }
        ConfigureInputOwnership();

    }

    /// <summary>
    /// Binding setup and saved rebinds are applied before every map is disabled and the first mode
    /// is entered. The controls-changed listener is added last and removed in OnDestroy.
    /// </summary>
    void Start()
    {
        DemoKeyboardInput.ConfigureHandShortcut(playerInput.actions);
        HomeEditorManager.ConfigureEditorBindings(playerInput.actions);
        ControllerInputPriority.Apply(playerInput);
        ControlBindingSettings.SyncController(playerInput);
        ControlBindingSettings.Load(playerInput.actions);
        gameObject.AddComponent<DemoKeyboardInput>().Initialize(playerInput.actions);
        foreach (var map in playerInput.actions.actionMaps)
        {
            map.Disable();
        }

        UseToolMapActive();

        UpdateControlScheme(playerInput.currentControlScheme);

        playerInput.controlsChangedEvent.AddListener(OnControlsChanged);
    }

    /// <summary>
    /// Leaves only MoveMap enabled and clears the HUD without scheduling a rebuild or running
    /// ConfigureInputOwnership.
    /// </summary>
    public void BootSafeState()
    {
        foreach (var map in playerInput.actions.actionMaps) map.Disable();
        playerInput.actions.FindActionMap("MoveMap", false)?.Enable();
        actionMap1Name = "MoveMap";
        actionMap2Name = "";
        ResetHUD();
    }

    /// <summary>
    /// The control scheme is part of the HUD cache key, so a device switch rebuilds the prompts
    /// with that scheme's binding strings.
    /// </summary>
    void OnControlsChanged(PlayerInput input)
    {
        ControlBindingSettings.SyncController(input);
        UpdateControlScheme(input.currentControlScheme);
        actionMapHUDDisplay();
    }

    void UpdateControlScheme(string scheme)
    {
        if (schemeText != null)
        {
            schemeText.text = "Current Control Scheme: " + scheme;
        }
    }

    void OnDestroy()
    {
        if (playerInput != null)
        {
            playerInput.controlsChangedEvent.RemoveListener(OnControlsChanged);
        }

        if (Instance == this)
        {
            Instance = null;
        }
    }

    /// <summary>
    /// Reapplies the context locks every frame, so a lock survives maps enabled elsewhere. While
    /// rebinding is listening, actions are left untouched after the help and lock checks. In
    /// free-roam modes only MoveMap/Look is adjusted. That action must exist, since it is
    /// dereferenced without a check.
    /// </summary>
    private void Update()
    {
        ControllerInputPriority.Apply(playerInput);
        ControlBindingSettings.SyncController(playerInput);
        if (playerInput == null || playerInput.actions == null)
            return;

        DisableHelpControl(playerInput.actions);
        if (CardenPauseMenu.IsConversationBlockingMenu)
        {
            ApplyConversationInputLock(playerInput.actions, HasConversationChoices(), playerMovement.Instance == null || playerMovement.Instance.CanLook);
            return;
        }
        if (ToolSystem.IsCraftingInteraction) { ApplyCraftingInputLock(playerInput.actions); return; }
        if (ControlBindingSettings.IsListening) return;
        if (HomeEditorManager.Instance != null && HomeEditorManager.Instance.isEditorOpen)
        {
            ApplyEditorInputOwnership();
            return;
        }
        var lookAction = playerInput.actions.FindAction("MoveMap/Look", false);
        // Look is enabled only in modes built around free movement and at a sign, which is left by
        // looking away, and only when the player controller allows looking.
        bool lookMapActive = (actionMap1Name == "UseToolMap" || actionMap1Name == "DefaultMap" || actionMap1Name == "MoveMap" || actionMap1Name == "CameraMap" || actionMap1Name == "UtilityHandMap" || actionMap1Name == "MapMap" || actionMap1Name == "SignMap")
            && (playerMovement.Instance == null || playerMovement.Instance.CanLook);
        if (lookMapActive && !lookAction.enabled) lookAction.Enable();
        else if (!lookMapActive && lookAction.enabled) lookAction.Disable();
    }

    /// <summary>
    /// Info and OnHoldTutorial in any map, plus developer actions when the policy disables them,
    /// are turned off. Because this also runs every Update, enabling them elsewhere lasts at most
    /// until the next frame.
    /// </summary>
    public static void DisableHelpControl(InputActionAsset actions)
    {
        if (actions == null)
            return;

        // Last-resort guard for stale/custom bindings: these controls are intentionally not game input.
        foreach (InputAction action in actions)
        {
            if (action.name == "Info" || action.name == "OnHoldTutorial"
                || (!CardenReleasePolicy.DeveloperMenuEnabled && (action.name == "FullHand" || action.name == "Developer" || action.name == "Test" || action.actionMap.name == "DeveloperMap")))
                action.Disable();
        }
    }

    /// <summary>
    /// True when either dialogue system reports response choices; each side checks its own instance
    /// for null first.
    /// </summary>
    static bool HasConversationChoices() => DialogueManager.Instance != null && DialogueManager.Instance.HasResponseChoices || DialogManager.Instance != null && DialogManager.Instance.HasResponseChoices;

    /// <summary>
    /// Works as a whitelist over every action: all of CraftMap plus DefaultMap/Exit stay on, and
    /// everything else, MoveMap/Look included, is turned off.
    /// </summary>
    public static void ApplyCraftingInputLock(InputActionAsset actions)
    {
        if (actions == null) return;
        foreach (InputAction action in actions)
        {
            bool allowed = action.actionMap.name == "CraftMap" || (action.actionMap.name == "DefaultMap" && action.name == "Exit");
            if (allowed && !action.enabled) action.Enable();
            else if (!allowed && action.enabled) action.Disable();
        }
    }

    /// <summary>
    /// For example, with hasChoices false and allowLook true, only DialogueMap/ContinueStory and
    /// MoveMap/Look remain enabled. Forward and Backward count only inside DialogueMap.
    /// </summary>
    public static void ApplyConversationInputLock(InputActionAsset actions, bool hasChoices, bool allowLook = false)
    {
        if (actions == null) return;
        foreach (InputAction action in actions)
        {
            bool allowed = (allowLook && action.actionMap.name == "MoveMap" && action.name == "Look")
                || (action.actionMap.name == "DialogueMap" && (action.name == "ContinueStory" || (hasChoices && (action.name == "Forward" || action.name == "Backward"))));
            if (allowed && !action.enabled) action.Enable();
            else if (!allowed && action.enabled) action.Disable();
        }
    }

    /// <summary>
    /// Tweens are killed on every descendant transform, inactive ones included, before the panel is
    /// destroyed, so no tween keeps animating a destroyed object. Clearing the cache key forces the
    /// next display call to rebuild.
    /// </summary>
    public void ResetHUD()
    {
        if (parentObject != null)
        {
            foreach (Transform child in parentObject)
            {
                // Kill DOTween sequence if it's attached to this specific child
                foreach (Transform innerChild in child.GetComponentsInChildren<Transform>(true))
                {
                    DOTween.Kill(innerChild);
                }
                Destroy(child.gameObject);
            }
        }
        lastActionMapNames = ""; // Reset to allow re-instantiation next time
    }
    
    /// <summary>
    /// If a LiveControlPromptRow exists anywhere, inactive included, this HUD builds nothing and
    /// hides parentObject unless the row sits inside it. An empty primary name just clears the
    /// panels. For example, a primary map with three enabled actions gives three panels and two
    /// fillers. With seven actions you get seven panels and no fillers, and an excluded map gives
    /// five fillers.
    /// </summary>
    public void actionMapHUDDisplay()
    {
        var liveRow = FindAnyObjectByType<LiveControlPromptRow>(FindObjectsInactive.Include);
        if (liveRow != null)
        {
            if (parentObject != null && !liveRow.transform.IsChildOf(parentObject))
                parentObject.gameObject.SetActive(false);
            return;
        }

        if (actionAsset == null || actionPrefab == null || parentObject == null)
        {
            Debug.LogError("Missing assignments.");
            return;
        }

        if (string.IsNullOrEmpty(actionMap1Name))
        {
            ResetHUD();
            return;
        }

        // For example "UseToolMap+MoveMap+" followed by the current scheme name.
        string currentActionMapNames = $"{actionMap1Name}+{actionMap2Name}+{playerInput.currentControlScheme}";
        if (lastActionMapNames == currentActionMapNames) return;

        // Clean up old HUD elements
        ResetHUD();
        lastActionMapNames = currentActionMapNames;

        int instantiatedCount = 0;

        void InstantiateActions(string mapName)
        {
            var map = playerInput.actions.FindActionMap(mapName, false);
            if (map == null)
            {
                Debug.LogWarning($"Action map '{mapName}' not found.");
                return;
            }

            foreach (var action in map.actions)
            {
                // Disabled actions are skipped, so trimming by ConfigureInputOwnership is
                // reflected in the prompts; Info never appears.
                if (!action.enabled || action.name == "Info")
                {
                    continue;
                }

                GameObject actionPanel = Instantiate(actionPrefab, parentObject);
                actionPanel.name = action.name;
                TextMeshProUGUI[] texts = actionPanel.GetComponentsInChildren<TextMeshProUGUI>();

                // A prefab with fewer than two texts still counts toward the five but keeps its
                // default text.
                if (texts.Length >= 2)
                {
                    texts[0].text = action.name;
                    string bindingDisplayString = "No Binding";
                    if (action.bindings.Count > 0)
                    {
                        // Shows binding 0 only, formatted for the current control scheme.
                        bindingDisplayString = action.GetBindingDisplayString(0, playerInput.currentControlScheme);
                    }
                    texts[1].text = bindingDisplayString;
                }
                instantiatedCount++;
            }
        }

        // Instantiate actions from the primary map
        if (!excludedMaps.Contains(actionMap1Name))
        {
            InstantiateActions(actionMap1Name);
        }

        // If not already 5 prefabs, instantiate filler prefabs until there are 5
        while (instantiatedCount < 5 && fillerPrefab != null)
        {
            GameObject filler = Instantiate(fillerPrefab, parentObject);
            filler.name = "Filler";
            instantiatedCount++;
        }
    }


    void OnEnable()
    {
        if (Instance == null) Instance = this;
    }

    private void Awake()
    {
        // A duplicate disables itself, so its Start and Update never run and it leaves the maps
        // alone.
        if (Instance != null && Instance != this)
        {
            enabled = false;
            return;
        }

        Instance = this;
    }

    
    /// <summary>
    /// Disables only MoveMap and clears any map name equal to "MoveMap". If that empties the
    /// primary name, the HUD rebuilt next frame is simply cleared.
    /// </summary>
    public void DisableMoveMap()
    {
        var moveMapAction = playerInput.actions.FindActionMap("MoveMap", false);
        if (moveMapAction != null && moveMapAction.enabled)
        {
            moveMapAction.Disable();
            Debug.Log("MoveMap disabled manually.");
        }
        else
        {
            Debug.LogWarning("MoveMap not found or already disabled.");
        }

        // Clear the currently active map names
        if (actionMap1Name == "MoveMap") actionMap1Name = "";
        if (actionMap2Name == "MoveMap") actionMap2Name = "";

        // Update HUD
        ResetHUD();
        StartCoroutine(DelayedActionMapHUDDisplay());
    }



}
