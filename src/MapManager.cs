/*
 * Keeps four map-pin slots that point at world locations (help signs, an NPC whose dialogue name
 * is "Cecil", and the dock and HQ upgrade terminals), and also drives a small help-card button
 * menu. Each frame Update calls UpdatePinPrompt. That method loads saved pins once, re-syncs the
 * terminal pins every half second, and shows a "Pin to Map" tape on the dialogue HUD. Pin presses
 * then run through PinVisibleTarget and TryPinLocation or TryPinCecil to reach AssignPin. The
 * pinPos fields are the slots, and projectPinIds, the MapPoint renderers and the MP labels mirror
 * them by index. Pins persist through CardenSave as an id list, and routing to a pin is handed to
 * a MapGroundRoute component.
 */
using TMPro;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using DG.Tweening;
using System.Linq;
using UnityEngine.UI;
using UnityEngine.EventSystems;

/// <summary>
/// Awake destroys any duplicate GameObject, and OnEnable claims Instance if no other instance has
/// already set it.
/// </summary>
public class MapManager : MonoBehaviour
{
    public HelpSignsSO helpSignsData;

    /// <summary>
    /// Gates navForward, navBackward and OnSelect. ShowHelpSignCardById sets it and
    /// DismissHelpForConversation clears it.
    /// </summary>
    public bool isHelpMenuActive = false;
    public TextMeshProUGUI mainText;
    public TextMeshProUGUI NameText;
    public List<Button> helpSignMenuButtons;
    /// <summary>
    /// Index into helpSignMenuButtons. It starts at 0, so Start selects the first button, and the
    /// nav methods wrap it at both ends.
    /// </summary>
    private int currentIndex;
    /// <summary>
    /// Only the Started phase acts, so one press moves one step instead of also reacting to the
    /// performed and canceled callbacks.
    /// </summary>
    public void OnForward(InputAction.CallbackContext context)
    {
        if (context.phase == InputActionPhase.Started) navForward();
    }
    public void OnBackward(InputAction.CallbackContext context)
    {
        if (context.phase == InputActionPhase.Started) navBackward();
    }

    public void OnSelect(InputAction.CallbackContext context)
    {
        // Clicks whichever button the nav methods last highlighted. This needs currentIndex to be
        // inside the button list.
        if (isHelpMenuActive && !CardenPauseMenu.IsConversationBlockingMenu && context.phase == InputActionPhase.Started)
            helpSignMenuButtons[currentIndex].onClick.Invoke();
    }
    public void DismissHelpForConversation()
    {
        // The flag is cleared before the null checks, so the menu counts as inactive even when no
        // buttons are assigned.
        isHelpMenuActive = false;
        if (helpSignMenuButtons == null || helpSignMenuButtons.Count == 0 || helpSignMenuButtons[0] == null) return;
        // The first button's parent is taken as the whole help page.
        Transform page = helpSignMenuButtons[0].transform.parent;
        EventSystem eventSystem = EventSystem.current;
        // Selection is only cleared when it sits inside the page, so the event system is not left
        // focused on a button that is about to be hidden, and selections elsewhere are kept.
        if (eventSystem != null && eventSystem.currentSelectedGameObject != null && eventSystem.currentSelectedGameObject.transform.IsChildOf(page))
            eventSystem.SetSelectedGameObject(null);
        page.gameObject.SetActive(false);
    }

    public SpriteRenderer MapPoint1, MapPoint2, MapPoint3, MapPoint4;
    public TextMeshProUGUI MP1Label, MP2Label, MP3Label, MP4Label;

    /// <summary>
    /// A null slot is open. A non-null slot that fails HasLocation is treated as invalid and nulled
    /// by ClearInvalidPinReferences.
    /// </summary>
    public GameObject pinPos1;
    public GameObject pinPos2;
    public GameObject pinPos3;
    public GameObject pinPos4;

    /// <summary>
    /// The active route target. Update shows the player's distance to it, and ClearPin and
    /// UpdateDockPinGuide test it.
    /// </summary>
    public GameObject currentNavPoint;

    public Transform player;

    public GameObject pinIcon;

    // PIN SPRITES
    [SerializeField] private Sprite emptyPinSprite;
    [SerializeField] private Sprite pinTapeSprite;

    /// <summary>
    /// Per slot, this holds DockPinId or HQPinId when the slot holds that terminal, otherwise 0.
    /// SyncProject checks here first to find a terminal's slot.
    /// </summary>
    private readonly int[] projectPinIds = new int[4];
    /// <summary>
    /// Holds location ids pushed out when a terminal needed a slot and all four were full, plus
    /// saved ids past the fourth. They are saved after the four slot ids and put back into free
    /// slots by RestoreDeferredPins.
    /// </summary>
    private readonly List<int> deferredPins = new List<int>();
    /// <summary>
    /// A wrapper object, because JsonUtility serializes objects rather than bare lists. The layout
    /// is the four slot ids in slot order, then the deferred ids.
    /// </summary>
    [System.Serializable]
    private class SavedPins
    {
        public List<int> ids = new List<int>();
    }
    /// <summary>
    /// Written for an empty or unrecognised slot. LoadSavedPins skips it and RestoreDeferredPins
    /// discards it.
    /// </summary>
    private const int EmptyPinId = int.MinValue;
    private const string PinSaveKey = "Map.LocationPins.v1";
    private RectTransform pinTape;
    private TextMeshProUGUI pinTapeLabel;
    /// <summary>
    /// Makes LoadSavedPins run once. Its only caller runs after the tutorial gate, so replayed pins
    /// are not refused by IsPinningUnlocked.
    /// </summary>
    private bool pinsLoaded;
    private RaycastShowAlert signRaycast;
    /// <summary>
    /// Ids for targets that are not signs, returned by LocationId. Dock and HQ ids are never
    /// replayed from saves, because SyncProject re-pins terminals itself.
    /// </summary>
    private const int CecilPinId = -1001;
    private const int DockPinId = -1002;
    private const int HQPinId = -1003;
    private HQUpgradeTerminal hqTerminal;
    private DockUpgradeTerminal dockTerminal;
    /// <summary>
    /// Unscaled-time deadline that throttles RefreshProjectPins to twice a second.
    /// </summary>
    private float nextProjectRefresh;

    /// <summary>
    /// When no empty sprite is set in the inspector, this borrows the sprite of the first renderer
    /// whose slot holds no location, so ClearPin has a sprite to restore. If every slot is occupied
    /// at that moment, the field stays unset.
    /// </summary>
    private void CacheEmptyPinSprite()
    {
        if (emptyPinSprite != null)
            return;

        SpriteRenderer[] renderers = { MapPoint1, MapPoint2, MapPoint3, MapPoint4 };
        for (int index = 0; index < renderers.Length; index++)
        {
            if (!HasSavedLocation(index) && renderers[index] != null && renderers[index].sprite != null)
            {
                emptyPinSprite = renderers[index].sprite;
                return;
            }
        }
    }

    private void OnEnable()
    {
        if (Instance == null)
            Instance = this;

        // Run here, before any pin is assigned, so that the renderers still show their initial
        // sprites.
        CacheEmptyPinSprite();
    }

    /// <summary>
    /// Returns the help sign the player's raycast last hit. It returns null while dialogue runs,
    /// while paused, when the sign's panel is not active in the hierarchy, or when the sign id is
    /// 13. RaycastShowAlert is found once and cached.
    /// </summary>
    public HelpSign VisibleLocationSign
    {
        get
        {
            if (DialogueManager.Instance != null && DialogueManager.Instance.IsDialogueRunning())
                return null;

            if (signRaycast == null)
                signRaycast = FindAnyObjectByType<RaycastShowAlert>();

            GameObject hit = signRaycast != null ? signRaycast.lastHitObject : null;
            HelpSign sign = hit != null ? hit.GetComponent<HelpSign>() : null;
            return sign != null && sign.signId != 13 && sign.signPanel != null &&
                sign.signPanel.activeInHierarchy && !CardenPauseMenu.IsPaused ? sign : null;
        }
    }

    /// <summary>
    /// Maps a slot target to the id stored in saves. Components are checked in the order dock, HQ,
    /// HelpSign, Cecil, so an object carrying both a terminal and a sign reports the terminal id.
    /// Null or an unmatched object gives EmptyPinId.
    /// </summary>
    private static int LocationId(GameObject obj)
    {
        if (obj == null)
            return EmptyPinId;
        if (obj.GetComponent<DockUpgradeTerminal>() != null) return DockPinId;
        if (obj.GetComponent<HQUpgradeTerminal>() != null) return HQPinId;
        HelpSign sign;
        if (obj.TryGetComponent(out sign)) return sign.signId;
        return IsCecil(obj.GetComponent<NPCSharedLogic>()) ? CecilPinId : EmptyPinId;
    }

    /// <summary>
    /// Builds a fresh array on every access, so writing into it does not change the fields. Slot
    /// writes go through the switch statements instead.
    /// </summary>
    private GameObject[] Pins => new[] { pinPos1, pinPos2, pinPos3, pinPos4 };

    /// <summary>
    /// Terminal slots. RemovePin refuses these, leaving only SyncProject and ClearPin to empty
    /// them.
    /// </summary>
    public bool IsProtectedProjectPin(int index) =>
        index >= 0 && index < Pins.Length &&
        (LocationId(Pins[index]) == DockPinId || LocationId(Pins[index]) == HQPinId);

    private static bool IsCecil(NPCSharedLogic npc)
    {
        return npc != null && npc.dialogueData != null &&
            string.Equals(npc.dialogueData.npcName, "Cecil", System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the NPC in the running conversation, but only if it is Cecil and the dialogue
    /// manager's active data is that NPC's own data. Paused or idle dialogue returns null.
    /// </summary>
    public NPCSharedLogic VisibleCecil
    {
        get
        {
            DialogueManager dialogue = DialogueManager.Instance;
            if (CardenPauseMenu.IsPaused || dialogue == null || !dialogue.IsDialogueRunning())
                return null;
            NPCSharedLogic npc = dialogue.ActiveConversationNPC;
            return IsCecil(npc) && dialogue.activeNPCData == npc.dialogueData ? npc : null;
        }
    }

    /// <summary>
    /// With no TutorialDialogueManager in the scene this is false, so every pin entry point
    /// refuses.
    /// </summary>
    public static bool IsPinningUnlocked =>
        TutorialDialogueManager.Instance != null && TutorialDialogueManager.Instance.isTutorialComplete;

    public bool HasVisiblePinTarget => IsPinningUnlocked && (VisibleLocationSign != null || VisibleCecil != null);

    /// <summary>
    /// The same target kinds as LocationId, with sign 13 rejected just as VisibleLocationSign does.
    /// Because &amp;&amp; binds tighter than ||, each component test is paired with its own
    /// condition.
    /// </summary>
    private static bool HasLocation(GameObject obj)
    {
        return obj != null && (obj.TryGetComponent<HelpSign>(out HelpSign sign) && sign.signId != 13 ||
            obj.TryGetComponent(out NPCSharedLogic npc) && IsCecil(npc) ||
            obj.TryGetComponent<DockUpgradeTerminal>(out _) ||
            obj.TryGetComponent<HQUpgradeTerminal>(out _));
    }

    public bool HasSavedLocation(int index)
    {
        switch (index)
        {
            case 0: return HasLocation(pinPos1);
            case 1: return HasLocation(pinPos2);
            case 2: return HasLocation(pinPos3);
            case 3: return HasLocation(pinPos4);
            default: return false;
        }
    }

    /// <summary>
    /// Objects that Unity has destroyed compare equal to null and fail HasLocation. Nulling them
    /// here lets the p == null open-slot searches see those slots as free.
    /// </summary>
    private void ClearInvalidPinReferences()
    {
        if (!HasLocation(pinPos1)) pinPos1 = null;
        if (!HasLocation(pinPos2)) pinPos2 = null;
        if (!HasLocation(pinPos3)) pinPos3 = null;
        if (!HasLocation(pinPos4)) pinPos4 = null;
    }

    /// <summary>
    /// Matches by signId rather than by object, so two signs sharing an id count as one pin.
    /// </summary>
    public bool IsPinned(HelpSign sign) =>
        sign != null && new[] { pinPos1, pinPos2, pinPos3, pinPos4 }.Any(p =>
            p != null && p.GetComponent<HelpSign>() != null && p.GetComponent<HelpSign>().signId == sign.signId);

    public void PinToMap(InputAction.CallbackContext context)
    {
        if (context.phase == InputActionPhase.Started)
            PinVisibleTarget();
    }

    // slot is used when reloading a save and preserves each location's pin order.
    public bool TryPinLocation(HelpSign sign, bool save = true, int slot = -1)
    {
        // Flow: the gates run, stale slots are cleared, and an already-pinned sign returns true
        // without using a slot. The entry then supplies the sprite and name for AssignPin. The
        // method returns false when the entry is missing or no slot fits.
        if (!IsPinningUnlocked)
            return false;
        if (sign == null || sign.signId == 13 || sign.helpSignsData == null)
            return false;
        ClearInvalidPinReferences();
        if (IsPinned(sign))
            return true;
        HelpSignsSO.HelpSignEntry entry = sign.helpSignsData.GetEntryById(sign.signId);
        return entry != null && AssignPin(sign.gameObject, entry.DialogSignCard, entry.SignName, save, slot);
    }

    public bool TryPinCecil(NPCSharedLogic npc, bool save = true, int slot = -1)
    {
        if (!IsPinningUnlocked)
            return false;
        if (!IsCecil(npc))
            return false;
        ClearInvalidPinReferences();
        // Only one Cecil pin is allowed. A second request reports success without taking a slot.
        if (new[] { pinPos1, pinPos2, pinPos3, pinPos4 }.Any(p => p != null && IsCecil(p.GetComponent<NPCSharedLogic>())))
            return true;

        return AssignPin(npc.gameObject, npc.dialogueData.NPCDialogHead, npc.dialogueData.npcName, save, slot);
    }

    private void PinVisibleTarget()
    {
        if (!IsPinningUnlocked)
            return;

        // A visible sign wins over Cecil. When neither is visible, TryPinCecil gets null and
        // IsCecil rejects it.
        HelpSign sign = VisibleLocationSign;
        if (sign != null)
            TryPinLocation(sign);
        else
            TryPinCecil(VisibleCecil);
    }

    /// <summary>
    /// With slot -1 the first null field is used. For example, with slots [A, null, B, null], free
    /// is 1. An explicit slot must lie in 0..3 and be empty, so slot 2 in that example returns
    /// false. save is false for loads and SyncProject, which keeps those assignments silent and
    /// unsaved.
    /// </summary>
    private bool AssignPin(GameObject target, Sprite sprite, string label, bool save, int slot = -1)
    {
        CacheEmptyPinSprite();

        var pins = new[] { pinPos1, pinPos2, pinPos3, pinPos4 };
        int free = slot >= 0 ? slot : System.Array.FindIndex(pins, p => p == null);
        if (free < 0 || free >= pins.Length || pins[free] != null)
            return false;

        switch (free)
        {
            case 0: pinPos1 = target; break;
            case 1: pinPos2 = target; break;
            case 2: pinPos3 = target; break;
            case 3: pinPos4 = target; break;
        }

        int id = LocationId(target);
        // Recorded so SyncProject can find terminal slots without re-reading components. Every
        // other kind of target resets the entry to 0.
        projectPinIds[free] = id == DockPinId || id == HQPinId ? id : 0;
        // Only an explicit, saved pin of the dock queues the automatic guide. SyncProject passes
        // save false, so terminals it adds never start one. Resetting the attempt time lets the
        // next eligible Update try at once.
        if (ShouldStartDockPinGuide(id == DockPinId, save))
        {
            pendingDockGuide = target;
            nextDockGuideAttempt = 0f;
        }
        var renderers = new[] { MapPoint1, MapPoint2, MapPoint3, MapPoint4 };
        if (renderers[free] != null)
            renderers[free].sprite = sprite;
        var labels = new[] { MP1Label, MP2Label, MP3Label, MP4Label };
        if (labels[free] != null) labels[free].text = label;

        if (save)
        {
            SavePins();
            PlayPop(pinIcon);
            CardenQueuedSfx.Play("MapPinAdd");
        }
        return true;
    }

    /// <summary>
    /// The four slot ids always come first and in slot order, because LoadSavedPins uses each id's
    /// position as its slot.
    /// </summary>
    private SavedPins CapturePins()
    {
        var saved = new SavedPins();
        foreach (GameObject pin in new[] { pinPos1, pinPos2, pinPos3, pinPos4 })
            saved.ids.Add(LocationId(pin));
        saved.ids.AddRange(deferredPins);
        return saved;
    }

    private void SavePins()
    {
        CardenSave.SetString(PinSaveKey, JsonUtility.ToJson(CapturePins()));
        CardenSave.RequestCheckpoint();
    }

    /// <summary>
    /// Empty and terminal slots are refused. After clearing, RestoreDeferredPins may refill the
    /// freed slot with a deferred location before the save.
    /// </summary>
    public bool RemovePin(int index, bool save = true)
    {
        if (!HasSavedLocation(index) || IsProtectedProjectPin(index))
            return false;
        ClearPin(index);
        RestoreDeferredPins();

        if (save)
        {
            SavePins();
            CardenQueuedSfx.Play("BBQFull");
        }
        return true;
    }

    /// <summary>
    /// Drops everything aimed at the slot's target first: the pending dock guide, a ground route
    /// following it, and the nav point. Only then does it empty the slot and reset the visuals to
    /// the empty sprite and "OPEN". index must be 0..3 or Pins[index] throws.
    /// </summary>
    private void ClearPin(int index)
    {
        GameObject[] pins = Pins;
        if (pendingDockGuide == pins[index])
            pendingDockGuide = null;
        MapGroundRoute ground = GetComponent<MapGroundRoute>();
        if (ground != null && pins[index] != null && ground.IsFollowing(pins[index].transform))
            ground.Clear();
        if (currentNavPoint == pins[index])
            currentNavPoint = null;
        switch (index)
        {
            case 0: pinPos1 = null; break;
            case 1: pinPos2 = null; break;
            case 2: pinPos3 = null; break;
            case 3: pinPos4 = null; break;
        }
        projectPinIds[index] = 0;

        var renderers = new[] { MapPoint1, MapPoint2, MapPoint3, MapPoint4 };
        var labels = new[] { MP1Label, MP2Label, MP3Label, MP4Label };
        if (renderers[index] != null)
            renderers[index].sprite = emptyPinSprite;
        if (labels[index] != null) labels[index].text = "OPEN";
    }

    public void RefreshProjectPins()
    {
        // Inactive terminals are searched too, so a terminal hidden in the scene can still be
        // found and its level read.
        if (hqTerminal == null) hqTerminal = FindAnyObjectByType<HQUpgradeTerminal>(FindObjectsInactive.Include);
        if (dockTerminal == null) dockTerminal = FindAnyObjectByType<DockUpgradeTerminal>(FindObjectsInactive.Include);
        // The non-short-circuit | runs all three calls even when an earlier one reports a change,
        // so RestoreDeferredPins always gets its pass. If a terminal is missing, the finished
        // level falls back to 2 with current level 0.
        bool changed =
            SyncProject(hqTerminal != null ? hqTerminal.gameObject : null, HQPinId, "HQ TERMINAL",
                "Story.Cecil.HQTerminalUnlocked", "Upgrades.HQ.Level",
                hqTerminal != null && hqTerminal.upgradeData != null ? hqTerminal.upgradeData.upgradeLevel : 0,
                hqTerminal != null ? hqTerminal.level3Requirement : 2) |
            SyncProject(dockTerminal != null ? dockTerminal.gameObject : null, DockPinId, "DOCK TERMINAL",
                "Story.Cecil.FirstSleepHomeCall.DockExplained", "Upgrades.Dock.Level",
                dockTerminal != null && dockTerminal.upgradeData != null ? dockTerminal.upgradeData.upgradeLevel : 0,
                dockTerminal != null ? dockTerminal.level3Requirement : 2) |
            RestoreDeferredPins();
        if (changed)
            SavePins();
    }

    /// <summary>
    /// A terminal counts as discovered if a previous discovery was saved, its story unlock key is
    /// set, or pinning is unlocked and the terminal is active. The level comes from the live
    /// terminal when it is active and from levelKey otherwise. Example: inactive dock, saved level
    /// 2, finishedLevel 2, so any dock pin is cleared.
    /// </summary>
    private bool SyncProject(GameObject target, int id, string label, string unlockKey,
        string levelKey, int currentLevel, int finishedLevel)
    {
        string discoveryKey = "Map.ProjectKnown." + id;
        bool discovered = CardenSave.GetInt(discoveryKey, 0) != 0 ||
            CardenSave.GetInt(unlockKey, 0) != 0 ||
            IsPinningUnlocked && target != null && target.activeInHierarchy;
        int trackedLevel = target != null && target.activeInHierarchy
            ? currentLevel
            : CardenSave.GetInt(levelKey, currentLevel);
        bool changed = false;
        // Discovery is persisted once, so later frames stay discovered even after the terminal
        // goes inactive.
        if (discovered && CardenSave.GetInt(discoveryKey, 0) == 0)
        {
            CardenSave.SetInt(discoveryKey, 1);
            changed = true;
        }

        int index = System.Array.FindIndex(projectPinIds, pinId => pinId == id);
        // The fallback finds a terminal already sitting in a slot whose projectPinIds entry was
        // not set, for example after a slot was written elsewhere.
        if (index < 0) index = System.Array.FindIndex(Pins, p => LocationId(p) == id);

        // An undiscovered or finished project loses its pin, and nothing more is done.
        if (!discovered || trackedLevel >= finishedLevel)
        {
            if (index >= 0) { ClearPin(index); changed = true; }
            return changed;
        }
        // Discovered but not found in the scene: the saved discovery is kept and no pin is placed.
        if (target == null) return changed;
        if (index >= 0) return changed;

        // Takes the first open or invalid slot. If all four hold locations, the first non-terminal
        // slot is displaced and its id deferred. Example: [sign 3, Cecil, sign 7, sign 9] with HQ
        // discovered clears slot 0, defers 3, and HQ takes slot 0.
        index = System.Array.FindIndex(Pins, p => !HasLocation(p));
        if (index < 0)
        {
            index = System.Array.FindIndex(Pins, p => LocationId(p) != DockPinId && LocationId(p) != HQPinId);
            if (index < 0) return changed;
            int displacedId = LocationId(Pins[index]);
            if (!deferredPins.Contains(displacedId))
                deferredPins.Add(displacedId);
            ClearPin(index);
        }
        // Terminal pins use the empty sprite with a text label. The caller saves when anything
        // changed.
        return AssignPin(target, emptyPinSprite, label, false, index) || changed;
    }

    /// <summary>
    /// Walks backwards so RemoveAt does not skip entries. Terminal and empty ids are discarded.
    /// Other ids are looked up in the scene, including inactive objects, and pinned into the first
    /// free slot. Ids whose object is absent stay deferred. A TryPin call returning true for an
    /// already-pinned target also removes the duplicate.
    /// </summary>
    private bool RestoreDeferredPins()
    {
        bool changed = false;
        for (int index = deferredPins.Count - 1; index >= 0; index--)
        {
            int id = deferredPins[index];
            if (id == DockPinId || id == HQPinId || id == EmptyPinId)
            {
                deferredPins.RemoveAt(index);
                changed = true;
            }
            else
            {
                // With no null slot nothing more can be placed, so every remaining earlier entry
                // is kept for a later pass.
                if (!Pins.Any(p => p == null))
                    break;
                bool assigned = id == CecilPinId ?
                    TryPinCecil(System.Array.Find(FindObjectsByType<NPCSharedLogic>(FindObjectsInactive.Include), IsCecil), false) :
                    TryPinLocation(System.Array.Find(FindObjectsByType<HelpSign>(FindObjectsInactive.Include), s => s.signId == id), false);
                if (assigned)
                {
                    deferredPins.RemoveAt(index);
                    changed = true;
                }
            }
        }
        return changed;
    }

    public void HidePinPrompt()
    {
        // Passing false only adopts a tape that already exists in the HUD and never builds one.
        if (pinTape == null)
            CreatePinPrompt(false);
        if (pinTape != null)
            pinTape.gameObject.SetActive(false);
    }

    /// <summary>
    /// Order matters. First adopt a tape, then gate on the tutorial, drop stale slots, load saved
    /// pins once, and re-sync terminals on the throttle. After that it decides visibility, builds
    /// the tape only when a target is actually showing, updates the label, and polls for pin
    /// presses.
    /// </summary>
    private void UpdatePinPrompt()
    {
        if (pinTape == null)
            CreatePinPrompt(false);

        if (!IsPinningUnlocked)
        {
            HidePinPrompt();
            return;
        }

        ClearInvalidPinReferences();
        LoadSavedPins();
        if (Time.unscaledTime >= nextProjectRefresh)
        {
            // Unscaled time keeps the refresh running while timeScale is zero.
            nextProjectRefresh = Time.unscaledTime + 0.5f;
            RefreshProjectPins();
        }

        HelpSign sign = VisibleLocationSign;
        NPCSharedLogic cecil = VisibleCecil;
        bool visible = sign != null || cecil != null;
        if (visible && pinTape == null)
            CreatePinPrompt();
        if (pinTape == null)
            return;

        pinTape.gameObject.SetActive(visible);
        if (!visible)
            return;

        bool pinned = sign != null ? IsPinned(sign) : new[] { pinPos1, pinPos2, pinPos3, pinPos4 }
            .Any(p => p != null && IsCecil(p.GetComponent<NPCSharedLogic>()));
        bool full = pinPos1 != null && pinPos2 != null && pinPos3 != null && pinPos4 != null;
        bool usingGamepad = PlayerInput.all.Count > 0 && PlayerInput.all[0].currentControlScheme == "Gamepad";
        InputAction pinAction = ActionMapManager.Instance?.RuntimeActions?.FindAction("SignMap/PinToMap");
        string pinBinding = DemoKeyboardInput.Hint("SignMap/PinToMap", "", usingGamepad).Trim();
        // Priority is "Pinned", then "Map Full", then the prompt with the current binding hint.
        pinTapeLabel.text = pinned ? "Pinned" : full ? "Map Full" : "Pin to Map  [" + pinBinding + "]";
        // Presses are polled here in addition to the PinToMap callback. Gamepad buttons count only
        // while Cecil is the target, while buttons on any other device count for either target.
        bool pressedByGamepad = cecil != null && pinAction != null && pinAction.controls.Any(control =>
            control.device is Gamepad && control is ButtonControl button && button.wasPressedThisFrame);

        bool pressedByKeyboard = pinAction != null && pinAction.controls.Any(control =>
            !(control.device is Gamepad) && control is ButtonControl button && button.wasPressedThisFrame);

        // Ignored while paused or while a control rebind is listening for input.
        if (!CardenPauseMenu.IsPaused && !ControlBindingSettings.IsListening && (pressedByKeyboard || pressedByGamepad))
            PinVisibleTarget();
    }

    /// <summary>
    /// Replays the first four saved ids into their original slots without saving. Terminal ids are
    /// skipped, and ids past the fourth are appended to deferredPins. Malformed JSON raises
    /// ArgumentException, which is logged, and pinsLoaded is already true, so there is no retry.
    /// </summary>
    private void LoadSavedPins()
    {
        if (pinsLoaded) return;
        pinsLoaded = true;
        if (!CardenSave.HasKey(PinSaveKey)) return;
        try
        {
            var saved = JsonUtility.FromJson<SavedPins>(CardenSave.GetString(PinSaveKey));
            // Fetched once and reused for each sign id in the loop.
            var signs = FindObjectsByType<HelpSign>(FindObjectsInactive.Include);
            if (saved?.ids != null)
                for (int i = 0; i < Mathf.Min(4, saved.ids.Count); i++)
                {
                    int id = saved.ids[i];
                    if (id == EmptyPinId || id == DockPinId || id == HQPinId) continue;
                    if (id == CecilPinId)
                        TryPinCecil(System.Array.Find(FindObjectsByType<NPCSharedLogic>(FindObjectsInactive.Include), IsCecil), false, i);
                    else
                        TryPinLocation(System.Array.Find(signs, s => s.signId == id), false, i);
                }

            if (saved?.ids != null && saved.ids.Count > 4)
                deferredPins.AddRange(saved.ids.Skip(4));
        }
        catch (System.ArgumentException)
        {
            Debug.LogWarning("Could not read saved map pins.");
        }
    }

    /// <summary>
    /// Looks for a "Background" child under the dialogue HUD animator and reuses a "Location Pin
    /// Tape" found there. Otherwise, and only when allowed, it builds one styled from the Image
    /// above NameText. ConfigurePinPrompt then restyles it whenever pinTapeSprite is set.
    /// </summary>
    private void CreatePinPrompt(bool allowCreation = true)
    {
        DialogueManager dialogue = DialogueManager.Instance != null ?
            DialogueManager.Instance : FindAnyObjectByType<DialogueManager>();
        if (dialogue == null || dialogue.DialogHUDAnimator == null)
            return;
        Transform parent = dialogue.DialogHUDAnimator.transform.Find("Background");
        if (parent == null) return;
        Transform existing = parent.Find("Location Pin Tape");
        if (existing != null)
        {
            pinTape = existing as RectTransform;
            pinTapeLabel = existing.GetComponentInChildren<TextMeshProUGUI>(true);
            ConfigurePinPrompt(parent);
            return;
        }
        if (!allowCreation || NameText == null)
            return;
        Image backgroundFrame = NameText.GetComponentInParent<Image>();
        if (backgroundFrame == null) return;

        var tape = new GameObject("Location Pin Tape", typeof(RectTransform), typeof(Image));
        tape.layer = parent.gameObject.layer;
        pinTape = (RectTransform)tape.transform;
        pinTape.SetParent(parent, false);
        // The DialogHUD background mirrors itself when overhead labels change
        // sides. Counter that transform so this wordless pin prompt stays legible.
        bool left = parent.localScale.x < 0f;
        // Anchors to whichever top corner is on the unmirrored side, with a 12-unit inset.
        pinTape.anchorMin = pinTape.anchorMax = new Vector2(left ? 0f : 1f, 1f);
        pinTape.pivot = Vector2.one;
        pinTape.anchoredPosition = new Vector2(left ? 12f : -12f, -12f);
        pinTape.sizeDelta = new Vector2(175f, 42f);
        // The inverse of the parent's scale cancels the mirror. For example, a parent at (-1, 1)
        // gives the tape (-1, 1), for a net scale of 1. The parent's scale must be nonzero.
        pinTape.localScale = new Vector3(1f / parent.localScale.x, 1f / parent.localScale.y, 1f);
        var image = tape.GetComponent<Image>();
        image.sprite = backgroundFrame.sprite;
        image.color = backgroundFrame.color;
        image.raycastTarget = false;

        var labelObject = new GameObject("Label", typeof(RectTransform), typeof(TextMeshProUGUI));
        labelObject.layer = tape.layer;
        labelObject.transform.SetParent(pinTape, false);
        pinTapeLabel = labelObject.GetComponent<TextMeshProUGUI>();
        pinTapeLabel.font = NameText.font;
        pinTapeLabel.color = NameText.color;
        pinTapeLabel.fontSize = 20f;
        pinTapeLabel.alignment = TextAlignmentOptions.Midline;
        pinTapeLabel.raycastTarget = false;
        RectTransform labelRect = pinTapeLabel.rectTransform;
        labelRect.anchorMin = Vector2.zero;
        labelRect.anchorMax = Vector2.one;
        labelRect.offsetMin = new Vector2(12f, 3f);
        labelRect.offsetMax = new Vector2(-12f, -3f);
        ConfigurePinPrompt(parent);
    }

    private void ConfigurePinPrompt(Transform parent)
    {
        // Without a tape sprite this does nothing, and a freshly built tape keeps the frame-based
        // look set in CreatePinPrompt.
        if (pinTapeSprite == null || pinTape == null || pinTapeLabel == null)
            return;

        bool left = parent.localScale.x < 0f;
        pinTape.anchorMin = pinTape.anchorMax = new Vector2(left ? 0f : 1f, 1f);
        pinTape.pivot = Vector2.one;
        // Overrides CreatePinPrompt's placement. The tape is now 280 square, sits 105 units up
        // from the top edge, and repeats the same mirror compensation.
        pinTape.anchoredPosition = new Vector2(left ? 12f : -12f, 105f);
        pinTape.sizeDelta = Vector2.one * 280f;
        pinTape.localScale = new Vector3(1f / parent.localScale.x, 1f / parent.localScale.y, 1f);

        Image tape = pinTape.GetComponent<Image>();
        tape.sprite = pinTapeSprite;
        tape.type = Image.Type.Simple;
        tape.preserveAspect = true;
        tape.color = Color.white;
        tape.raycastTarget = false;

        RectTransform labelRect = pinTapeLabel.rectTransform;
        // Confines the text to a band of the sprite, 9–64% across and 41.5–56.5% up, with
        // auto-sizing between 12.25 and 17.5 and no wrapping, so "Pin to Map [..]" fits on one
        // line.
        labelRect.anchorMin = new Vector2(0.09f, 0.415f);
        labelRect.anchorMax = new Vector2(0.64f, 0.565f);
        labelRect.offsetMax = labelRect.offsetMin = Vector2.zero;
        pinTapeLabel.alignment = TextAlignmentOptions.Midline;
        pinTapeLabel.enableAutoSizing = true;
        pinTapeLabel.fontSizeMin = 12.25f;
        pinTapeLabel.fontSizeMax = 17.5f;
        pinTapeLabel.textWrappingMode = TextWrappingModes.NoWrap;
        pinTapeLabel.raycastTarget = false;
    }

    /// <summary>
    /// Acts as a toggle. If the route already follows this slot, it is cleared. Otherwise a route
    /// needs the breadcrumb prefab and the player mover. The predicate passed to Begin keeps the
    /// route valid only while the target still occupies a slot, so removing the pin ends the route.
    /// </summary>
    public bool NavigateToSlot(int index)
    {
        GameObject[] pins = Pins;
        if (index < 0 || index >= pins.Length || !HasLocation(pins[index]))
            return false;

        MapGroundRoute route = GetComponent<MapGroundRoute>();
        if (route != null && route.IsFollowing(pins[index].transform))
        {
            route.Clear();
            CardenQueuedSfx.Play("GroupCollapse");
            return true;
        }

        NPCBreadCrumb source = NPCBreadCrumb.Instance != null ? NPCBreadCrumb.Instance
            : FindAnyObjectByType<NPCBreadCrumb>();
        playerMovement mover = FindAnyObjectByType<playerMovement>();
        if (source == null || source.BreadcrumbPrefab == null || mover == null)
            return false;

        // The route component is created on first use and reused afterwards.
        if (route == null) route = gameObject.AddComponent<MapGroundRoute>();
        GameObject target = pins[index];
        if (!route.Begin(this, mover.transform, target.transform, source.BreadcrumbPrefab,
                true, RouteStopDistance(target), MapGroundRoute.TrailReason.MapSelection,
                () => target != null && Pins.Contains(target)))
        {
            CardenQueuedSfx.Play("MapRouteUnavailable");
            return false;
        }

        DemoSystemTrials.Record("map");
        currentNavPoint = pins[index];
        // An explicit navigation takes over from any queued dock guide.
        pendingDockGuide = null;
        CardenSfx.PlayLocatorActivated();
        return true;
    }

    /// <summary>
    /// The dock gets a 5 m stop distance and everything else 30 m. UpdateDockPinGuide uses the same
    /// value as its arrival radius.
    /// </summary>
    public static float RouteStopDistance(GameObject target) =>
        target != null && target.GetComponent<DockUpgradeTerminal>() != null ? 5f : 30f;

    public static bool ShouldStartDockPinGuide(bool dock, bool explicitPin) =>
        dock && explicitPin;

    private GameObject pendingDockGuide;
    private float nextDockGuideAttempt;

    /// <summary>
    /// A pending guide is dropped if its pin was removed or another nav target is active. It waits
    /// until the player can move and no menu, sleep or crafting blocks it. Attempts are at most one
    /// every 10 unscaled seconds, and a failed Begin leaves the guide pending for the next attempt.
    /// </summary>
    private void UpdateDockPinGuide()
    {
        if (pendingDockGuide == null || !Application.isPlaying) return;
        if (!Pins.Contains(pendingDockGuide)) { pendingDockGuide = null; return; }
        if (currentNavPoint != null) { pendingDockGuide = null; return; }

        playerMovement mover = playerMovement.Instance;
        if (mover == null || !mover.CanMoveNow || CardenPauseMenu.IsPaused ||
            CardenPauseMenu.IsConversationBlockingMenu || ToolSystem.IsCraftingInteraction ||
            SleepManager.Instance != null && SleepManager.Instance.isSleeping ||
            systemManager.Instance != null && systemManager.Instance.IsAnyMenuOpen ||
            defaultMapNav.Instance != null && defaultMapNav.Instance.isDeveloperOpen) return;

        if (Time.unscaledTime < nextDockGuideAttempt) return;
        // The deadline is set before trying, so both failure returns below also wait 10 seconds.
        nextDockGuideAttempt = Time.unscaledTime + 10f;
        float reach = RouteStopDistance(pendingDockGuide);
        // Only horizontal distance counts. Example: reach 5 gives 25, and a player 3 m east and 10
        // m above the dock projects to 9, which is at most 25, so the guide is dropped as already
        // arrived.
        if (Vector3.ProjectOnPlane(mover.transform.position - pendingDockGuide.transform.position, Vector3.up).sqrMagnitude <= reach * reach)
        {
            pendingDockGuide = null;
            return;
        }

        NPCBreadCrumb source = NPCBreadCrumb.Instance;
        if (source == null || source.BreadcrumbPrefab == null) return; // retry later

        MapGroundRoute route = GetComponent<MapGroundRoute>();
        if (route == null) route = gameObject.AddComponent<MapGroundRoute>();
        if (!BeginDockPinRoute(route, mover, source, reach)) return;
        currentNavPoint = pendingDockGuide; // make the ordinary map trail its visible focus
        pendingDockGuide = null;
    }

    /// <summary>
    /// The same route setup as NavigateToSlot, but it passes false for the fifth argument and the
    /// NewDockPin reason. The predicate again ends the route once the dock pin leaves the slots.
    /// </summary>
    private bool BeginDockPinRoute(MapGroundRoute route, playerMovement mover,
        NPCBreadCrumb source, float reach)
    {
        GameObject target = pendingDockGuide;
        return route.Begin(
            this,
            mover.transform,
            target.transform,
            source.BreadcrumbPrefab,
            false,
            reach,
            MapGroundRoute.TrailReason.NewDockPin,
            () => target != null && Pins.Contains(target));
    }

    public static MapManager Instance { get; private set; }
    /// <summary>
    /// A duplicate destroys its whole GameObject, not just this component.
    /// </summary>
    void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
    }

    public void PlayPop(GameObject target)
    {
        if (target == null)
            return;

        Transform t = target.transform;

        // This is essential: cancels any in-progress scale tween on this object
        t.DOComplete();

        Vector3 origScale = t.localScale;

        // Sequence is cleaner and easier to target than chained tweens
        Sequence pop = DOTween.Sequence();
        // Squash to 0.85, overshoot to 1.15, then settle at the original scale, 0.22 s in total.
        pop.Append(t.DOScale(origScale * 0.85f, 0.07f));
        pop.Append(t.DOScale(origScale * 1.15f, 0.07f));
        pop.Append(t.DOScale(origScale, 0.08f));
        pop.SetTarget(t); // ties tween to this object - auto-kills on destroy
        pop.SetEase(Ease.OutBack);
    }
    /// <summary>
    /// Caches the last measured distance and its text so the string is rebuilt only when the
    /// distance changes.
    /// </summary>
    private float lastDistance = float.NaN;
    private string distanceText = "";

    /// <summary>
    /// Pin prompt and dock guide run first. The distance label update then needs the compass
    /// singleton and its label.
    /// </summary>
    void Update()
    {
        UpdatePinPrompt();
        UpdateDockPinGuide();
        MapCompassLogic compass = MapCompassLogic.Instance;
        if (compass == null || compass.distanceLabel == null)
            return;

        if (currentNavPoint != null)
        {
            float dist = Vector3.Distance(player.position, currentNavPoint.transform.position);
            
            // Exact float comparison, so a stationary player and target skip the reformat. "F1"
            // turns 12.34 into "12.3m".
            if (dist != lastDistance)
            {
                lastDistance = dist;
                distanceText = dist.ToString("F1") + "m";
            }
        }
        else
        {
            lastDistance = float.NaN;
            distanceText = "";
        }

        // Assigning only on change avoids making TextMeshPro regenerate the same text every frame.
        if (compass.distanceLabel.text != distanceText)
            compass.distanceLabel.text = distanceText;
    }
    void Start()
    {
        HighlightCurrent();
    }
    /// <summary>
    /// Wraps to the start. With 5 buttons, index 4 moves to 0.
    /// </summary>
    public void navForward()
    {
        if (!isHelpMenuActive || CardenPauseMenu.IsConversationBlockingMenu) return;
        currentIndex++;
        if (currentIndex >= helpSignMenuButtons.Count)
            currentIndex = 0;
        HighlightCurrent();
    }

    public void navBackward()
    {
        if (!isHelpMenuActive || CardenPauseMenu.IsConversationBlockingMenu) return;
        currentIndex--;
        if (currentIndex < 0)
            currentIndex = helpSignMenuButtons.Count - 1;
        HighlightCurrent();
    }

    /// <summary>
    /// Selecting through the button puts it in the event system's current selection, which OnSelect
    /// then clicks by index.
    /// </summary>
    void HighlightCurrent()
    {
        for (int i = 0; i < helpSignMenuButtons.Count; i++)
            if (i == currentIndex) helpSignMenuButtons[i].Select();
    }
    /// <summary>
    /// Lookup is by name. Unlike ShowHelpSignCardById, this leaves isHelpMenuActive unchanged and
    /// returns silently on a missing entry.
    /// </summary>
    public void ShowHelpSignCard(string signName)
    {
        if (CardenPauseMenu.IsConversationBlockingMenu) return;
        HelpSignsSO.HelpSignEntry entry = helpSignsData.GetEntryByName(signName);
        if (entry == null)
        {
            return;
        }

        mainText.text = entry.message;
        NameText.text = entry.SignName;
    }

    public void helpSignCards() { ShowHelpSignCardById(14); } //Getting Cards
    public void helpSignMovement() { ShowHelpSignCardById(15); }  // Movement
    public void helpSignFieldGuide() { ShowHelpSignCardById(16); } //Gathering Materials
    public void helpSignCamera() { ShowHelpSignCardById(17); } // Camera
    public void helpSignControls() { ShowHelpSignCardById(18); }

    /// <summary>
    /// Showing any card by id activates the menu, which enables navigation and select.
    /// </summary>
    public void ShowHelpSignCardById(int id)
    {
        if (CardenPauseMenu.IsConversationBlockingMenu) return;
        var entry = helpSignsData.GetEntryById(id);
        if (entry == null)
        {
            Debug.LogError("HelpSign ID not found: " + id);
            return;
        }
        isHelpMenuActive = true;
        mainText.text = entry.message;
        NameText.text = entry.SignName;
    }

}
