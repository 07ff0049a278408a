/*
 * Keeps the help overlay in a fixed state. At start it hides and disables any legacy "Default
 * Controls" HUD found under every canvas, then resets the HUD widget bar to the Axe state. Each
 * frame it first works out whether a real crafting-table interaction is under way, closing the
 * tool's crafting HUD when it is not. It then hides all callout groups and shows or hides the
 * controls display to match isShowingControls. OnInfo has an empty body, and ShowWidgetActions
 * only hides the three widget actions.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
public class HelpOverLayLogic : MonoBehaviour
{
    public HUDLogic HUDLogicScript;

    public bool isShowingHelpHUD = false;
    public bool isShowingCamera = false;
    public bool isShowingCardHand = false;
    public bool isShowingCraftingTable = false; // the Crafting Table helpbar is shown
    public bool isShowingUtilityHand = false;
    public bool isShowingControls = false;
    public TextMeshProUGUI widgetHelpLabel1;
    public TextMeshProUGUI widgetHelpLabel2;
    public TextMeshProUGUI widgetHelpLabel3;
    public GameObject widgetAction1;
    public GameObject widgetAction2;
    public GameObject widgetAction3;
    public bool isShowingFieldGuide = false;
    public bool isShowingFieldGuidePhotoDisplay = false;
    public bool isShowingFieldGuideCardDisplay = false;

    public List<GameObject> defaultHelpLeftHUD = new List<GameObject>();
    public List<GameObject> defaultHelpRightHUD = new List<GameObject>();
    public List<GameObject> defaultHelpBottomHUD = new List<GameObject>();
    public List<GameObject> cameraHelpHUD = new List<GameObject>();
    public List<GameObject> craftTableHelpHUD = new List<GameObject>();
    public List<GameObject> UtilityHandHelpHUD = new List<GameObject>();
    public List<GameObject> fieldGuideMainHUD = new List<GameObject>();
    public List<GameObject> fieldGuidePhotoDisplayHUD = new List<GameObject>();
    public List<GameObject> fieldGuideCardDisplayHUD = new List<GameObject>();

    public List<GameObject> ControlsDisplayHUD = new List<GameObject>();

    public int infoClickCount = 3; // how many presses to disable.

    public void OnInfo(InputAction.CallbackContext context)
    {
    }

    void Start()
    {
        // Inactive canvases are searched too, so a legacy HUD under a disabled canvas is also
        // found.
        Canvas[] canvases = FindObjectsByType<Canvas>(FindObjectsInactive.Include);
        foreach (Canvas c in canvases)
        {
            Transform legacy = c.transform.Find("Default Control HUDS/Default Controls");
            if (legacy == null) continue;

            // The legacy object and its descendants are dropped from ControlsDisplayHUD first,
            // because otherwise Update would switch them back on whenever isShowingControls is
            // true.
            ControlsDisplayHUD.RemoveAll(obj => obj != null && (obj.transform == legacy || obj.transform.IsChildOf(legacy)));
            CanvasGroup group = legacy.GetComponent<CanvasGroup>();
            // A CanvasGroup is added if the legacy object lacks one, so the visibility gate always
            // has a group to mark hidden with this component passed as the owner.
            if (group == null) group = legacy.gameObject.AddComponent<CanvasGroup>();
            CanvasVisibilityGate.For(group).SetHidden(this, true);
            // Every Graphic, including those on inactive children, is disabled, so nothing draws
            // even if the object is reactivated later.
            foreach (Graphic graphic in legacy.GetComponentsInChildren<Graphic>(true))
                graphic.enabled = false;
            legacy.gameObject.SetActive(false);
        }

        isShowingControls = true;
        isShowingHelpHUD = false;
        // HUDLogicScript must be assigned in the Inspector, or Start throws here before the widget
        // bar is reset.
        HUDLogicScript.DisableWidgets();
        HUDLogicScript.currentWidgetHUD = HUDLogic.WidgetHUDState.Axe;        //this resets the value
        HUDLogicScript.widgetBarUpdate();                               //this refreshes the value
        HUDLogicScript.refreshHUD();
    }
	
	void Update () 
	{
        // This runs before the callouts are hidden, so a crafting HUD left open without an
        // interaction is closed in the same frame.
        SyncCraftingContext();
        // Forced false every frame, so a value set from elsewhere does not persist past the next
        // Update.
        isShowingHelpHUD = false;
        HideCalloutGroups();

        foreach (GameObject go in ControlsDisplayHUD)
        {
            // Null entries are skipped, and SetActive is called only when the state differs, so
            // objects already in the right state are not toggled again.
            if (go != null && go.activeSelf != isShowingControls) go.SetActive(isShowingControls);
        }
    }

    // The crafting helpbar should only follow an actual crafting interaction.
    void SyncCraftingContext()
    {
        ToolSystem tool = ToolSystem.Instance;
        // Every condition must hold; for example, a CraftTable use state while the colliding
        // object is inactive or has another tag still gives false.
        isShowingCraftingTable = tool != null
                              && tool.isInteractingWithObject
                              && tool.currentUseState == ToolSystem.ToolUsageState.CraftTable
                              && tool.collidingObj != null
                              && tool.collidingObj.activeInHierarchy
                              && tool.collidingObj.CompareTag("CraftTable");

        // The shared crafting HUD is closed whenever no crafting interaction is active.
        if (!isShowingCraftingTable && tool != null && tool.craftingTableHUD != null && tool.craftingTableHUD.activeSelf)
            tool.craftingTableHUD.SetActive(false);
    }

    /// <summary>
    /// Activates each non-null object in the list; entries that are already active stay active.
    /// </summary>
    void ShowGroup(List<GameObject> group)
    {
        foreach (GameObject go in group)
        {
            if(go != null) go.SetActive(true);
        }
    }

    /// <summary>
    /// Also hides the controls display, but the next Update reactivates it whenever
    /// isShowingControls is true.
    /// </summary>
    public void HideAllGroups()
    {
        HideCalloutGroups();
        foreach (GameObject go in ControlsDisplayHUD)
        {
            if (go != null && go.activeSelf) go.SetActive(false);
        }
    }

    void HideCalloutGroups()
    {
        HideGroup(defaultHelpBottomHUD);
        HideGroup(defaultHelpLeftHUD);
        HideGroup(defaultHelpRightHUD);
        HideGroup(cameraHelpHUD);
        HideGroup(craftTableHelpHUD);
        HideGroup(fieldGuideMainHUD);
        HideGroup(fieldGuideCardDisplayHUD);
        HideGroup(fieldGuidePhotoDisplayHUD);
        HideGroup(UtilityHandHelpHUD);
    }

    /// <summary>
    /// Static because it reads only the list it is given; null entries are skipped and only active
    /// objects are deactivated.
    /// </summary>
    static void HideGroup(List<GameObject> group)
    {
        foreach (GameObject go in group)
        {
            if (go != null && go.activeSelf) go.SetActive(false);
        }
    }

    /// <summary>
    /// All three widget action fields must be assigned, or the call throws partway through.
    /// </summary>
    public void hideWidgetActions()
    {
        widgetAction1.SetActive(false); 
        widgetAction2.SetActive(false);
        widgetAction3.SetActive(false);
    }

    public void ShowWidgetActions()
    {
        hideWidgetActions();
    }

    /// <summary>
    /// Clears the per-mode flags; isShowingControls and isShowingHelpHUD are left unchanged.
    /// </summary>
    void ResetAllHelpFlags()
    {
        isShowingCamera = false;
        isShowingCardHand = false;
        isShowingCraftingTable = false;
        isShowingUtilityHand = false;
        // The main Field Guide flag follows whether the guide is open; its
        // card and photo help states are always cleared.
        isShowingFieldGuide = systemManager.Instance != null && systemManager.Instance.IsFieldGuideOpen;
        isShowingFieldGuidePhotoDisplay = false;
        isShowingFieldGuideCardDisplay = false;
    }
}
