/*
 * Drives keyboard, gamepad and mouse navigation for an in-game field guide book, with the integer
 * currentPage routing every input: 1 contents, 2 quests, 3 settings, 5 gallery, 6 card
 * collections, 7 recipes, 8 language and 9 editor places. Input callbacks such as OnSelect,
 * OnForward, OnBack and OnExit first check CanUseGuide, then branch on overlays (wall-pin slot
 * choice, controls page, enlarged photo) and on the page, and call highlight helpers that toggle
 * highlight GameObjects or ShowSection, which asks the spread book or the animator for a spread.
 * While the guide is visible, LateUpdate hands the EventSystem to a pointer-only input module and
 * restores the earlier modules and cursor on release, and it also keeps paper and text tinted to
 * the current night blend. The class also persists three volume levels, runs a two-press gallery
 * photo deletion with a removal animation, and animates the card vault preview.
 * ResetFieldGuideState puts these selections and flags back on the contents page.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.UI;
using TMPro;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.Rendering.Universal;
using DG.Tweening;

/// <summary>
/// Exposes a static Instance; Awake destroys any second copy so only the first stays registered.
/// </summary>
public class FieldGuideNav : MonoBehaviour
{
    /// <summary>
    /// Input modules that AcquireGuidePointer switched off. Only modules that were enabled at that
    /// moment are added, and ReleaseGuidePointer re-enables each one and clears the list.
    /// </summary>
    private readonly List<BaseInputModule> suspendedPointerModules = new();
    /// <summary>
    /// Images named "UtilityHandHUD" whose raycastTarget was turned off on acquire so they no
    /// longer catch clicks meant for the guide. Release turns raycasting back on for each and
    /// clears the list.
    /// </summary>
    private readonly List<Graphic> suspendedGuideBackdropTargets = new();
    public Button myButton;
    public QuestDetails questDetailsScript;

    public float animationDuration = 0.5f;
    public float transitionOffset = 250f;
    public float transitionOffset2 = 250f;

    public QuestProgressBar questProgressBar;

    [Header("Page 2 - Quest Footer Buttons")]
    public List<GameObject> questFooterButtons;
    /// <summary>
    /// Index into questFooterButtons. SelectQuestFooter reads 0 as return home, 1 as Active, 2 as
    /// All and 3 as Completed.
    /// </summary>
    private int questFooterSelected = 0;
    /// <summary>
    /// While true, forward and back move across the footer buttons instead of the quest rows, and
    /// Select triggers the footer button. RefreshQuestList sets it whenever the filtered list is
    /// empty.
    /// </summary>
    private bool isNavigatingFooter = false;

    [Header("Page 2 - Quests")]
    public ScrollRect questScrollRect;
    public RectTransform questContent;
    /// <summary>
    /// Quest rows under questParent that pass the current filter, in child order. RefreshQuestList
    /// rebuilds it, and questSelected indexes into it.
    /// </summary>
    private List<GameObject> questList = new List<GameObject>();

    [Header("Quest UI")]
    public TextMeshProUGUI questGiverLabel;

    [Header("Quest Rewards")]
    public TextMeshProUGUI coinRewardLabel1;
    public TextMeshProUGUI coinRewardLabel2;

    /// <summary>
    /// One yes/no row in the card detail panel. ApplyBoolDisplay finds the row whose label equals a
    /// name such as "isUnlocked" or "isCraftable" and colours its image.
    /// </summary>
    [Serializable]
    public class BoolDisplayUI
    {
        public string label;

        [Header("Bool UI")]
        public Image targetImage;

        [Header("Sprites")]
        public Sprite trueSprite;
        public Sprite falseSprite;
    }

    [Header("Card Bool Debug UI")]
    public List<BoolDisplayUI> boolDisplays = new List<BoolDisplayUI>();

    /// <summary>
    /// Filter read by ShouldShowQuest. The footer maps index 1 to Active, 2 to All and 3 to
    /// Completed.
    /// </summary>
    public enum QuestFilter { Active, Completed, All }
    [SerializeField] private QuestFilter currentQuestFilter = QuestFilter.Active;

    [SerializeField] private Color footerNormalColor = Color.white;
    [SerializeField] private Color footerSelectedColor = Color.yellow;

    [Header("Script References")]
    public ActionMapManager ActionMapManagerScript;
    public systemManager systemManagerScript;
    public cardCollectionLogic cardCollectionLogicScript;
    public Animator fieldGuideAnimator;
    public PhotographyLogic PhotographyLogicScript;
    public CardHandsAnimationLogic CardHandsAnimationLogicScript;
    public PolaroidPhotoManager PolaroidPhotoManagerScript;
    public HUDLogic HUDLogicScript;
    public HelpOverLayLogic HelpOverLayLogicScript;

    [Header("Card Vault")]
    public FieldGuideCardVaultLogic cardVaultScript;

    /// <summary>
    /// Pointer-only UI input module that AcquireGuidePointer adds to the EventSystem's object the
    /// first time. Later acquires re-enable the same instance, and OnDestroy destroys it.
    /// </summary>
    private InputSystemUIInputModule guidePointerInput;
    /// <summary>
    /// True between AcquireGuidePointer and ReleaseGuidePointer. Both methods check it first, so
    /// the per-frame calls from LateUpdate cost nothing after the first one.
    /// </summary>
    private bool ownsGuidePointer;
    /// <summary>
    /// Cursor visibility and lock mode captured on acquire, so release can put back whatever was in
    /// force before the guide took the pointer.
    /// </summary>
    private bool previousGuideCursorVisible;
    private CursorLockMode previousGuideCursorLock;

    [Header("Variables References")]
    [SerializeField] public int currentPage = 1;

    [Header("Main Page")]
    public List<GameObject> MainMenu;
    /// <summary>
    /// Highlighted contents entry. OnSelect opens quests for 0, recipes for 1, collections for 2,
    /// gallery for 3, the HQ editor for 4 and settings for 5.
    /// </summary>
    [SerializeField] public int page1Selected = 0;

    [Header("Page 2")]
    public GameObject CardCollectionPanel01;

    [Header("Page 2 - Quests")]
    public Transform questParent;
    [SerializeField] private int questSelected = 0;

    [Header("Page 3 Settings")]
    public GameObject CardCollectionPanel02;
    public GameObject CardCollectionPanelDetails01;
    public GameObject CardCollectionPanelDetails02;
    public GameObject cardControllerControllerConfigPanel;
    public GameObject languagePreferencePanel;

    [Header("Back Cover")]
    public List<GameObject> SettingsMenu;
    /// <summary>
    /// Highlighted settings entry. OnSelect opens music for 0, controls for 1 and language for 2,
    /// asks to save and quit for 3, and returns home for 4.
    /// </summary>
    [SerializeField] private int settingsSelected = 0;
    public List<GameObject> fieldGuidePages;

    [SerializeField] public bool isNavigatingControllerScheme = false;
    [SerializeField] private int controllerSchemeSelected = 0;
    public List<GameObject> controllerSchemeOptions;
    public GameObject SettingsMainSelectPanel;
    public GameObject SettingsMusicPanel;
    public GameObject SettingsControllerConfigPanel;
    /// <summary>
    /// Created lazily by GuidebookControlsPage.Create the first time the controls spread is opened
    /// or prepared. Several handlers check it for null because of this.
    /// </summary>
    GuidebookControlsPage controlsPage;

    [Header("Dedicated section spreads")]
    public GuidebookSpreadBook spreadBook;
    bool isNavigatingMusicSettings = false;

    public List<GameObject> MusicSubMenuOptions;
    /// <summary>
    /// Highlighted music sub-option. In OnSelect the even indices 0, 2 and 4 lower and the odd
    /// indices 1, 3 and 5 raise the master, background and SFX volume in that order, and 6 returns
    /// to settings.
    /// </summary>
    [SerializeField] private int musicSubSelected = 0;

    [Header("Quest Display")]
    public Image questPhoto;
    public Sprite defaultQuestPhoto;

    public Slider MasterMusicSlider;
    public Slider BackgroundMusicSlider;
    public Slider SFXMusicSlider;

    /// <summary>
    /// Volume levels stored as whole steps between minVolume and maxVolume. They are saved under
    /// the MasterVolume, BackgroundVolume and SFXVolume keys.
    /// </summary>
    public int MasterVolumeValue;
    public int BackgroundVolumeValue;
    public int SFXVolumeValue;
    public int minVolume = 0;
    /// <summary>
    /// LoadVolumeSettings lowers this to the smallest slider maxValue. With the default 20 and
    /// sliders that top out at 10, it becomes 10.
    /// </summary>
    public int maxVolume = 20;

    public GameObject[] outlineObjects;
    public List<GameObject> galleryMenu;
    /// <summary>
    /// Slot in the visible gallery grid. Each gallery step sets it to MasterGalleryIndex modulo
    /// galleryMenu.Count, so it points at the cell that holds the current photo.
    /// </summary>
    [SerializeField] public int gallerySelected;
    bool isGalleryOpen = false;

    /// <summary>
    /// Action highlighted in the enlarged photo view. It is reset to 1 each time the view opens,
    /// and the forward and back handlers wrap it over enlargedPhotoMenu.
    /// </summary>
    [SerializeField] private int enlargedPhotoSelected = 1;

    public bool isViewingPhoto = false;

    public List<GameObject> enlargedPhotoMenu;

    public GameObject campingObj;
    public Transform poofObj;

    [Header("MISC")]
    public GameObject HomePageReturnBtn;

    /// <summary>
    /// Set by the first delete press in the enlarged view; a second press removes the photo.
    /// CancelPhotoDelete clears it, and that runs on any navigation inside the view.
    /// </summary>
    private bool isAwaitingDeleteConfirmation = false;
    /// <summary>
    /// Direction of the last OnForward or OnBack. HighlightCurrentGalleryPhoto uses it to decide
    /// whether reaching a grid edge loads the next page or refreshes backward.
    /// </summary>
    private bool isNavigatingForward = false;
    public GameObject trashConfirmHUD;

    public TextMeshProUGUI pageCount1;
    public TextMeshProUGUI pageCount2;

    public TextMeshProUGUI totalPhotoCount;

    private bool justOpenedGallery = false;

    public TextMeshProUGUI questTotalCount;

    public List<TextMeshProUGUI> galleryPhotoLabels;
    public int MasterPageNumber = 1;
    /// <summary>
    /// Running number used while labels are filled in UpdateGalleryPhotoLabels. It is left one past
    /// the last label written.
    /// </summary>
    int lastUpdatedNumber = 1;

    [Header("Selected Card Preview")]
    public Image previewCardImage;
    public RectTransform previewCardTransform;
    public Image previewBackgroundImage;
    RectTransform previewRoot;
    CanvasGroup previewGroup;
    Vector2 previewRest;
    /// <summary>
    /// Active drop-and-rise sequence for the card preview. ResetCardPreviewTransition kills it, and
    /// its own OnComplete clears it.
    /// </summary>
    Sequence previewTransition;
    CardID requestedPreviewCard;
    /// <summary>
    /// Card and vault index last asked for by ChangeCardPreview. A null card and -1 mean nothing
    /// has been requested since the last reset, which makes the next preview appear without
    /// animation.
    /// </summary>
    int requestedPreviewIndex = -1;
    public static FieldGuideNav Instance { get; private set; }
    /// <summary>
    /// First Quit press sets this and shows an alert. The second press saves and leaves. Navigating
    /// or disabling the guide clears it, which cancels the request.
    /// </summary>
    bool quitConfirmationPending;
    /// <summary>
    /// Built once from child MeshRenderers whose material is named "Page Color". LateUpdate
    /// re-tints them when the night blend changes, and OnDestroy disposes them.
    /// </summary>
    List<GuidebookPaperLighting> guidePaperLighting;
    /// <summary>
    /// Night blend last applied to paper and text. It is reset to -1 in ApplyNightArtwork so the
    /// next LateUpdate reapplies, unless the blend itself equals -1.
    /// </summary>
    float lastArtworkNightBlend = -1f;
    /// <summary>
    /// Frame in which catalogue navigation last ran. It stops two input callbacks in the same frame
    /// from moving the selection twice.
    /// </summary>
    int lastCatalogueNavigationFrame = -1;

    /// <summary>
    /// Running removal coroutine, or null. It is kept so FinishGalleryPhotoRemoval can stop it
    /// early.
    /// </summary>
    Coroutine galleryPhotoRemovalRoutine;
    GalleryPhotoRemovalAnimation galleryPhotoRemovalVisual;
    /// <summary>
    /// Result of CommitCurrentlyViewedPhotoDeletion. CompleteGalleryPhotoRemoval reads and clears
    /// it, so the gallery is refreshed after a deletion only once.
    /// </summary>
    bool galleryPhotoRemovalCommitted;

    /// <summary>
    /// updateCollectedCards drops null entries and sorts this by idNumber.
    /// </summary>
    public List<CardID> loadedObjects;

    /// <summary>
    /// Keeps the first instance and destroys any later GameObject that carries this component. It
    /// also gives PhotographyLogicScript a reference back to this component.
    /// </summary>
    void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;

        if (PhotographyLogicScript != null)
        {
            PhotographyLogicScript.FieldGuideNavScript = this;
        }
    }

    /// <summary>
    /// The text event is static, so it is removed first. Otherwise TMP would keep invoking the
    /// handler on a destroyed component. Releasing the pointer before destroying the added module
    /// re-enables the suspended modules and restores the cursor.
    /// </summary>
    private void OnDestroy()
    {
        TMPro_EventManager.TEXT_CHANGED_EVENT.Remove(OnGuideTextChanged);
        ReleaseGuidePointer();
        if(guidePointerInput != null) Destroy(guidePointerInput);
        ResetCardPreviewTransition();
        if(guidePaperLighting != null)
        {
            foreach(var lighting in guidePaperLighting)
            {
                lighting.Dispose();
            }
        }

        // The static reference is cleared only when it points here, so a duplicate destroyed in
        // Awake does not erase the surviving instance.
        if (Instance == this)
            Instance = null;
    }

    /// <summary>
    /// When a spread book exists, it shows the section itself and the animator is held at page 1.
    /// Without one, the FieldGuidePage integer picks the spread: Contents 1, Quests 2, CardVault 3,
    /// Gallery 5, and 4 for every other section.
    /// </summary>
    public void ShowSection(GuidebookSection section)
    {
        if(spreadBook != null)
        {
            spreadBook.Show(section);
            fieldGuideAnimator.SetInteger("FieldGuidePage", 1);
            return;
        }

        int animatorPage = section switch
        {
            GuidebookSection.Contents => 1,
            GuidebookSection.Quests => 2,
            GuidebookSection.CardVault => 3,
            GuidebookSection.Gallery => 5,
            _ => 4
        };

        fieldGuideAnimator.SetInteger("FieldGuidePage", animatorPage);
    }

    /// <summary>
    /// Closes the controls, music and controller panels and clears both settings sub-mode flags.
    /// This sends Select and navigation back to the main settings list, and it turns off every
    /// music highlight.
    /// </summary>
    void HideSettingsSubPages()
    {
        if(controlsPage != null) controlsPage.Hide();
        if(SettingsMusicPanel != null) SettingsMusicPanel.SetActive(false);
        if(SettingsControllerConfigPanel != null) SettingsControllerConfigPanel.SetActive(false);
        isNavigatingMusicSettings = false;
        isNavigatingControllerScheme = false;
        foreach(var option in MusicSubMenuOptions)
        {
            if(option != null) option.SetActive(false);
        }
    }

    /// <summary>
    /// Hides the main settings highlights so that only the music sub-highlight shows. Selection
    /// starts on 0, which lowers master volume when Select is pressed.
    /// </summary>
    public void OpenMusicPage()
    {
        if(!CanUseGuide) return;
        HideSettingsSubPages();
        SettingsMainSelectPanel.SetActive(true);
        SettingsMusicPanel.SetActive(true);
        isNavigatingMusicSettings = true;
        musicSubSelected = 0;
        foreach(var item in SettingsMenu) item.SetActive(false);
        HighlightCurrentMusicSubItem();
        ShowSection(GuidebookSection.Music);
    }

    /// <summary>
    /// Creates the controls page on first use, then shows it. From here on OnSelect, OnExit and
    /// navigation forward to it while its IsOpen is true.
    /// </summary>
    public void OpenControlsPage()
    {
        if(!CanUseGuide) return;
        HideSettingsSubPages();
        if(controlsPage == null) controlsPage = GuidebookControlsPage.Create(this);
        controlsPage.Show();
        ShowSection(GuidebookSection.Controls);
    }

    /// <summary>
    /// Shared way back out of the music, controls and language pages to settings page 3. It keeps
    /// settingsSelected, so the highlight returns to the entry that was opened.
    /// </summary>
    public void CloseControlsPage()
    {
        HideSettingsSubPages();
        currentPage = 3;
        SettingsMainSelectPanel.SetActive(true);
        HighlightCurrentSettingsItem();
        ShowSection(GuidebookSection.Settings);
    }

    /// <summary>
    /// True only while the enlarged photo is shown and its PhotoDevelopmentView reports
    /// IsDeveloping. While it holds, navigation is blocked and Select taps the photo.
    /// </summary>
    bool IsDevelopingPhoto =>
        isViewingPhoto &&
        PhotographyLogicScript != null &&
        PhotographyLogicScript.EnlargedPhoto != null &&
        PhotographyLogicScript.EnlargedPhoto.GetComponent<PhotoDevelopmentView>() is
        { IsDeveloping: true };

    /// <summary>
    /// Lets other components read which enlarged-view action is highlighted.
    /// </summary>
    public int SelectedPhotoActionIndex => enlargedPhotoSelected;

    /// <summary>
    /// Rounds the master index down to the first photo of its grid page and numbers the labels from
    /// there. With 6 slots, index 8 and 10 photos, the labels read 7, 8, 9 and 10, then blank. Once
    /// the number passes the photo count it stops increasing, so every later label is blank too.
    /// </summary>
    public void UpdateGalleryPhotoLabels()
    {
        int groupSize = Mathf.Max(1, galleryMenu.Count);
        lastUpdatedNumber = PhotographyLogicScript.MasterGalleryIndex / groupSize * groupSize + 1;
        foreach(TextMeshProUGUI label in galleryPhotoLabels)
        {
            if(label != null)
            {
                label.text = lastUpdatedNumber > PolaroidPhotoManagerScript.GalleryPhotoPaths.Count ? "" : lastUpdatedNumber++.ToString();
            }
        }
    }

    /// <summary>
    /// Renames the contents entries, relabels the settings entry "Controller" as "CONTROLS"
    /// (trimmed, case-insensitive), tints the artwork and hides every contents highlight before
    /// highlighting page 1. Volumes load last; that step reads each slider's maxValue, so all three
    /// sliders must be assigned.
    /// </summary>
    private void Start()
    {
        GuidebookCollectionsPage.RenameContents(this);

        if(SettingsMainSelectPanel != null)
        {
            foreach(var label in SettingsMainSelectPanel.GetComponentsInChildren<TMP_Text>(true))
            {
                if(label.text.Trim().Equals("Controller", StringComparison.OrdinalIgnoreCase))
                {
                    label.text = "CONTROLS";
                }
            }
        }

        ApplyNightArtwork();
        myButton = GetComponent<Button>();

        if (MainMenu != null && MainMenu.Count > 0)
        {
            foreach (GameObject item in MainMenu)
            {
                item.SetActive(false);
            }

            if (currentPage == 1)
            {
                HighlightCurrentItem();
            }
        }
        else
        {
            Debug.LogWarning("MainMenu is null or empty!");
        }

        LoadVolumeSettings();
    }

    /// <summary>
    /// Shared gate for guide input. It is false while a sticker reveal shows, a photo title is
    /// being edited, a photo is being removed, a control binding is listening, or the spread book
    /// is turning or opening. The system manager must also report the guide open.
    /// </summary>
    bool CanUseGuide =>
        !CollectionStickerReveal.IsShowing &&
        !(PhotographyLogicScript != null &&
          PhotographyLogicScript.galleryPhotoHUD != null &&
          PhotographyLogicScript.galleryPhotoHUD
              .GetComponent<PhotoTitleEditor>()?.IsEditing == true) &&
        !IsRemovingGalleryPhoto &&
        !ControlBindingSettings.IsListening &&
        (spreadBook == null || (!spreadBook.IsTurning && !spreadBook.IsOpening)) &&
        systemManagerScript != null && systemManagerScript.IsFieldGuideOpen;

    /// <summary>
    /// Collections page 6 only, with the guide usable, no photo developing, and no book closing.
    /// </summary>
    public bool CanInteractWithCollections =>
        currentPage == 6 && CanUseGuide &&
        !IsDevelopingPhoto &&
        (spreadBook == null || !spreadBook.IsClosing);

    /// <summary>
    /// Quests page 2 only, with the list (not the footer) focused and no book closing.
    /// </summary>
    public bool CanPinSelectedQuest =>
        currentPage == 2 && CanUseGuide &&
        !isNavigatingFooter &&
        (spreadBook == null || !spreadBook.IsClosing);

    /// <summary>
    /// Handles direction input on the recipes (7) and collections (6) pages; direction -1 or 1
    /// moves the focus, and buttons picks the NavigateButtons variant. It returns false when
    /// neither browser component exists, so callers fall through to their own handling.
    /// </summary>
    bool NavigateCatalogueInput(int direction, bool buttons)
    {
        if((currentPage != 6 && currentPage != 7) || !CanUseGuide || IsDevelopingPhoto) return false;
        var recipes = currentPage == 7 ? GetComponent<GuidebookRecipeBrowser>() : null;
        var collections = currentPage == 6 ? GetComponent<GuidebookCollectionsPage>() : null;
        if(recipes == null && collections == null) return false;
        // A second call in the same frame returns true without moving. This consumes the duplicate
        // input that arrives when one press reaches several callbacks.
        if(lastCatalogueNavigationFrame == Time.frameCount) return true;
        lastCatalogueNavigationFrame = Time.frameCount;
        if(collections != null)
        {
            if(buttons) collections.NavigateButtons(direction); else collections.Navigate(direction);
        }
        else if(buttons) recipes.NavigateButtons(direction); else recipes.Navigate(direction);
        CardenUiSfx.Navigate(direction > 0);
        return true;
    }

    /// <summary>
    /// While the wall-pin menu is choosing a slot, category input cycles existing photos instead of
    /// catalogue buttons.
    /// </summary>
    public void NavigateCategory(int direction)
    {
        if(WallPinMenu != null && WallPinMenu.IsChoosingSlot)
        {
            WallPinMenu.CycleExistingPhoto(direction);
            return;
        }
        NavigateCatalogueInput(direction, true);
    }

    /// <summary>
    /// Steps one spread left or right through a fixed order without wrapping. Each destination is
    /// reached through the same method that menu selection uses, so its page state is set up the
    /// same way.
    /// </summary>
    public void NavigatePhysicalSpread(int direction)
    {
        if(!CanUseGuide || IsDevelopingPhoto || isViewingPhoto) return;
        var sections = new[]
        {
            GuidebookSection.Contents,
            GuidebookSection.Quests,
            GuidebookSection.Recipes,
            GuidebookSection.CardVault,
            GuidebookSection.Gallery,
            GuidebookSection.Settings,
            GuidebookSection.Editor
        };
        int currentIndex = Array.IndexOf(sections, spreadBook.Current);
        // A section missing from the list counts as the last one, Editor. From Quests (index 1),
        // direction 1 gives Recipes (index 2). From Contents, direction -1 clamps to 0 and equals
        // the current index, so nothing happens.
        int nextIndex = Mathf.Clamp((currentIndex < 0 ? sections.Length - 1 : currentIndex) + direction, 0, sections.Length - 1);
        if(currentIndex == nextIndex) return;
        // Resetting first sets currentPage to 1 and clears overlays, then the branches below set
        // the page for the destination.
        ResetFieldGuideState();
        var destination = sections[nextIndex];
        if(destination == GuidebookSection.Editor)
        {
            OpenEditorPlaces();
            return;
        }
        if(destination == GuidebookSection.Contents)
        {
            ReturnHomeFieldguide();
            return;
        }
        if(destination == GuidebookSection.Gallery)
        {
            currentPage = 5;
            galleryOpenLogic();
            return;
        }
        if(destination == GuidebookSection.Settings)
        {
            SwitchToSettingsPage();
            SettingsMainSelectPanel.SetActive(true);
            ShowSection(destination);
            return;
        }
        // Recipes is page 7 and Quests page 2. Any other remaining section, which is CardVault
        // here, is page 6.
        currentPage = destination == GuidebookSection.Recipes ? 7 :
            destination == GuidebookSection.Quests ? 2 : 6;
        ShowSection(destination);
    }

    /// <summary>
    /// Only D-pad children and keyboard keys are handled. Left and right map to Navigate, and up
    /// and down to NavigateButtons. Any other control returns false, so OnForward and OnBack
    /// continue with their normal page navigation.
    /// </summary>
    bool HandleCatalogueDirection(InputControl control)
    {
        if(control == null || (control.parent is not DpadControl && control.device is not Keyboard)) return false;
        if(control.name == "left" || control.name == "leftArrow") return NavigateCatalogueInput(-1, false);
        if(control.name == "right" || control.name == "rightArrow") return NavigateCatalogueInput(1, false);
        if(control.name == "up" || control.name == "upArrow") return NavigateCatalogueInput(-1, true);
        return (control.name == "down" || control.name == "downArrow") && NavigateCatalogueInput(1, true);
    }

    /// <summary>
    /// Also claims Instance when it is empty. Slider listeners are added here and removed in
    /// OnDisable, so they run only while the guide is enabled.
    /// </summary>
    void OnEnable()
    {
        if(Instance == null) Instance = this;
        StyleMusicSlider(MasterMusicSlider);
        StyleMusicSlider(BackgroundMusicSlider);
        StyleMusicSlider(SFXMusicSlider);
        TMPro_EventManager.TEXT_CHANGED_EVENT.Add(OnGuideTextChanged);
        // The change event only fires for later edits, so every existing label is inked once here.
        foreach(var text in GetComponentsInChildren<TMP_Text>(true)) OnGuideTextChanged(text);
        ApplyNightArtwork();
        if(MasterMusicSlider != null)
            MasterMusicSlider.onValueChanged.AddListener(OnMasterVolumeChanged);

        if(BackgroundMusicSlider != null)
            BackgroundMusicSlider.onValueChanged.AddListener(OnBackgroundVolumeChanged);

        if(SFXMusicSlider != null)
            SFXMusicSlider.onValueChanged.AddListener(OnSFXVolumeChanged);
    }

    /// <summary>
    /// Ends a running photo removal so its flags do not remain set while disabled, and hides the
    /// controls page before releasing the pointer.
    /// </summary>
    void OnDisable()
    {
        TMPro_EventManager.TEXT_CHANGED_EVENT.Remove(OnGuideTextChanged);
        ResetCardPreviewTransition();
        FinishGalleryPhotoRemoval();
        if(controlsPage != null)
            controlsPage.Hide();
        ReleaseGuidePointer();

            if(MasterMusicSlider != null)
                MasterMusicSlider.onValueChanged.RemoveListener(OnMasterVolumeChanged);

            if(BackgroundMusicSlider != null)
                BackgroundMusicSlider.onValueChanged.RemoveListener(OnBackgroundVolumeChanged);

            if(SFXMusicSlider != null)
                SFXMusicSlider.onValueChanged.RemoveListener(OnSFXVolumeChanged);
            quitConfirmationPending = false;
        }

    /// <summary>
    /// Recolours any TMP text under this object to the paper ink colour for the current night
    /// blend, with a blend of 0 when no lighting manager exists. The text keeps its own alpha, so
    /// faded labels stay faded.
    /// </summary>
    void OnGuideTextChanged(UnityEngine.Object changed)
    {
        // Unity's overloaded null check catches a destroyed component that the static event still
        // calls.
        if(this == null) return;
        var text = changed as TMP_Text;
        if(text == null || !text.transform.IsChildOf(transform)) return;
        var lighting = lightingManager.Instance;
        Color color = GuidebookPaperLighting.InkColor(lighting != null ? lighting.NightBlend : 0f);
        color.a = text.color.a;
        if(text.color != color) text.color = color;
        // A vertex gradient or rich-text colour tags would override the ink colour, so both are
        // turned off or overridden.
        if(text.enableVertexGradient) text.enableVertexGradient = false;
        if(!text.overrideColorTags) text.overrideColorTags = true;
    }

    /// <summary>
    /// Removes the slider's state transition and paints the handle a lighter brown and every other
    /// image a darker brown, both at half alpha. The canvas renderer colour is reset to white so no
    /// leftover transition tint is multiplied in.
    /// </summary>
    static void StyleMusicSlider(Slider slider)
    {
        if(slider == null) return;
        slider.transition = Selectable.Transition.None;
        foreach(var image in slider.GetComponentsInChildren<Image>(true))
        {
            bool isHandle = slider.handleRect != null && image.transform == slider.handleRect;
            Color color = isHandle
                ? new Color(166f / 255f, 119f / 255f, 76f / 255f, 0.5f)
                : new Color(76f / 255f, 47f / 255f, 29f / 255f, 0.5f);
            image.color = color;
            image.canvasRenderer.SetColor(Color.white);
            if(isHandle)
            {
                image.type = Image.Type.Simple;
                image.preserveAspect = true;
                var rect = image.rectTransform;
                // Anchors the handle at the vertical centre and sets it to 20 by 20 units with
                // zero y offset, so it sits on the track whatever its sprite size.
                rect.anchorMin = new Vector2(rect.anchorMin.x, 0.5f);
                rect.anchorMax = new Vector2(rect.anchorMax.x, 0.5f);
                rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 20f);
                rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, 20f);
                rect.anchoredPosition = new Vector2(rect.anchoredPosition.x, 0f);
            }
        }
    }

    /// <summary>
    /// Tints the guide artwork for night. Dashed-line sprites get a fixed brown at alpha 153 of
    /// 255. UI images using the default UI shader get a night tint component, except the enlarged
    /// photo and the gallery display points. Sprite renderers are switched to the lighting
    /// manager's sprite material.
    /// </summary>
    void ApplyNightArtwork()
    {
        if(guidePaperLighting == null)
        {
            guidePaperLighting = new List<GuidebookPaperLighting>();
            foreach(var renderer in GetComponentsInChildren<MeshRenderer>(true))
                if(renderer.sharedMaterial != null && renderer.sharedMaterial.name == "Page Color")
                    guidePaperLighting.Add(new GuidebookPaperLighting(renderer));
        }
        // Forces LateUpdate to reapply paper and text colours on its next run.
        lastArtworkNightBlend = -1f;
        foreach(var image in GetComponentsInChildren<Image>(true))
        {
            if(image.sprite != null && image.sprite.name == "dashLine")
            {
                image.color = new Color32(76, 47, 29, 153);
                image.material = null;
            }
            // Photos are skipped so their colours are not changed by the night tint.
            if (PhotographyLogicScript != null && (image == PhotographyLogicScript.EnlargedPhoto ||
                (PhotographyLogicScript.galleryDisplayPoints != null && PhotographyLogicScript.galleryDisplayPoints.Contains(image))))
                continue;
            if (image.material.shader.name != "UI/Default") continue;
            var grading = image.GetComponent<DialogueArtworkNightTint>();
            if(grading == null) grading = image.gameObject.AddComponent<DialogueArtworkNightTint>();
            grading.additionalNightBrightness = 1f;
            grading.nightTintStrength = 0.25f;
        }
        var lighting = lightingManager.Instance;
        if(lighting == null || lighting.worldUIMaterials == null) return;
        // The first world UI material with the sprite shader is used. Without one, the sprite
        // renderers keep their materials.
        var dashMaterial = System.Array.Find(lighting.worldUIMaterials,
            material => material != null && material.shader.name == "Sprites/Default");
        if(dashMaterial == null) return;
        foreach(var renderer in GetComponentsInChildren<SpriteRenderer>(true))
        {
            if(renderer.sprite != null && renderer.sprite.name == "dashLine")
            {
                renderer.color = new Color32(76, 47, 29, 153);
                renderer.sharedMaterial = dashMaterial;
            }
            else if(renderer.sharedMaterial != null && renderer.sharedMaterial.name == "Sprites-Default")
            {
                renderer.sharedMaterial = dashMaterial;
            }
        }
    }

    /// <summary>
    /// Every frame, the pointer is acquired while the guide is visible, unless the guide is closed
    /// while the home editor is open; otherwise it is released. Afterwards paper and text are
    /// re-tinted, but only when the night blend has changed.
    /// </summary>
    void LateUpdate()
    {
        if(systemManagerScript != null && systemManagerScript.IsFieldGuideVisible &&
            (systemManagerScript.IsFieldGuideOpen ||
                HomeEditorManager.Instance == null ||
                !HomeEditorManager.Instance.isEditorOpen))
        {
            AcquireGuidePointer();
            // The cursor is forced unlocked and visible each frame, because other code may lock it
            // while the guide is up.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }
        else ReleaseGuidePointer();
        var lighting = lightingManager.Instance;
        if(lighting == null || guidePaperLighting == null) return;
        if(Mathf.Approximately(lighting.NightBlend, lastArtworkNightBlend)) return;
        lastArtworkNightBlend = lighting.NightBlend;
        foreach(var paper in guidePaperLighting) paper.Apply(lighting.NightBlend);
        // Text colour depends on the blend, so every label is re-inked along with the paper.
        foreach(var text in GetComponentsInChildren<TMP_Text>(true)) OnGuideTextChanged(text);
    }

    /// <summary>
    /// Takes over UI input for the guide. It records the cursor, stops the hand HUD backdrop from
    /// catching rays, makes sure world-space canvases can be raycast, and disables the other
    /// enabled input modules. It then enables its own module, so only one module drives the
    /// EventSystem.
    /// </summary>
    void AcquireGuidePointer()
    {
        if(ownsGuidePointer) return;
        var eventSystem = EventSystem.current;
        // Without an EventSystem nothing is recorded and the ownership flag stays false, so the
        // next frame tries again.
        if(eventSystem == null) return;
        previousGuideCursorLock = Cursor.lockState;
        previousGuideCursorVisible = Cursor.visible;

        foreach(var backdrop in FindObjectsByType<Image>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            if(backdrop.name == "UtilityHandHUD" && backdrop.raycastTarget)
            {
                suspendedGuideBackdropTargets.Add(backdrop);
                backdrop.raycastTarget = false;
            }

        EnsureGuideRaycasters(gameObject);
        if(guidePointerInput == null)
        {
            guidePointerInput = eventSystem.gameObject.AddComponent<InputSystemUIInputModule>();
            guidePointerInput.enabled = false;
            guidePointerInput.AssignDefaultActions();
            // Move, submit and cancel are cleared after the default actions are assigned. The
            // module then handles only pointer input, and keyboard or gamepad confirm and back
            // stay with the guide's own input callbacks.
            guidePointerInput.move = default;
            guidePointerInput.submit = default;
            guidePointerInput.cancel = default;
            // Clicking empty space does not clear the current selection.
            guidePointerInput.deselectOnBackgroundClick = false;
        }

        var modules = eventSystem.GetComponents<BaseInputModule>();
        foreach(var module in modules)
        {
            // The guide's own module and modules that are already off are skipped, so release
            // re-enables only modules that were on before.
            if(module == guidePointerInput || !module.enabled) continue;
            suspendedPointerModules.Add(module);
            module.enabled = false;
        }
        ownsGuidePointer = true;
        guidePointerInput.enabled = true;
    }

    /// <summary>
    /// Used by the editor. The pointer is released only when the guide is not open.
    /// </summary>
    public void ReleasePointerForEditor()
    {
        if(systemManagerScript == null || !systemManagerScript.IsFieldGuideOpen) ReleaseGuidePointer();
    }

    /// <summary>
    /// Undoes AcquireGuidePointer in reverse order. Before giving input back, it closes the
    /// controls page and cancels any photo title edit, since those need the guide pointer.
    /// </summary>
    void ReleaseGuidePointer()
    {
        if(!ownsGuidePointer) return;
        if(controlsPage != null) controlsPage.Hide();
        if(PhotographyLogicScript != null && PhotographyLogicScript.galleryPhotoHUD != null)
        {
            var photoTitle = PhotographyLogicScript.galleryPhotoHUD.GetComponent<PhotoTitleEditor>();
            if(photoTitle != null) photoTitle.Cancel();
        }
        if(guidePointerInput != null) guidePointerInput.enabled = false;
        foreach(var module in suspendedPointerModules)
            if(module != null) module.enabled = true;
        suspendedPointerModules.Clear();
        foreach(var backdrop in suspendedGuideBackdropTargets)
            if(backdrop != null) backdrop.raycastTarget = true;
        suspendedGuideBackdropTargets.Clear();
        Cursor.lockState = previousGuideCursorLock;
        Cursor.visible = previousGuideCursorVisible;
        ownsGuidePointer = false;
    }

    /// <summary>
    /// Gives every world-space canvas under root an event camera (the main camera when none is set)
    /// and a GraphicRaycaster. Without them, pointer clicks would not hit the guide's UI.
    /// </summary>
    static void EnsureGuideRaycasters(GameObject root)
    {
        foreach(var canvas in root.GetComponentsInChildren<Canvas>(true))
        {
            if(canvas.renderMode != RenderMode.WorldSpace) continue;
            if(canvas.worldCamera == null) canvas.worldCamera = Camera.main;
            if(canvas.GetComponent<GraphicRaycaster>() == null)
                canvas.gameObject.AddComponent<GraphicRaycaster>();
        }
    }

    /// <summary>
    /// The three slider listeners differ only in the channel name, slider and stored field they
    /// pass along.
    /// </summary>
    private void OnMasterVolumeChanged(float value)
    {
        SetSliderVolume("Master", value, MasterMusicSlider, ref MasterVolumeValue);
    }

    private void OnBackgroundVolumeChanged(float value)
    {
        SetSliderVolume("Background", value, BackgroundMusicSlider, ref BackgroundVolumeValue);
    }

    private void OnSFXVolumeChanged(float value)
    {
        SetSliderVolume("SFX", value, SFXMusicSlider, ref SFXVolumeValue);
    }

    /// <summary>
    /// Rounds and clamps a slider value, for example 7.4 to 7, and writes it back without
    /// notifying, so this listener is not re-entered. The presentation is refreshed on every call.
    /// Only a real change updates the mixer, saves and plays the volume sound.
    /// </summary>
    void SetSliderVolume(string channel, float value, Slider slider, ref int stored)
    {
        int updated = Mathf.Clamp(Mathf.RoundToInt(value), minVolume, maxVolume);
        slider.SetValueWithoutNotify(updated);
        GuidebookSettingsPresentation.RefreshVolumes(this);
        if(stored == updated) return;
        stored = updated;
        UpdateVolumeInMixer(channel, stored);
        SaveVolumeSettings();
        CardenUiSfx.Volume();
    }


    //MISC Input Topics
    public void OnExit(InputAction.CallbackContext context)
    {
        // Back presses resolve in priority order. A wall-pin slot choice is cancelled first, then
        // a sticker reveal is dismissed. With the guide usable, the controls page steps back, and
        // the music and language pages return to settings. Anything else toggles the guide closed.
        if (context.started && WallPinMenu != null && WallPinMenu.IsChoosingSlot)
        {
            WallPinMenu.Cancel();
        }
        else if(context.started && CollectionStickerReveal.IsShowing)
        {
            CollectionStickerReveal.DismissCurrent();
        }
        else if(context.started && CanUseGuide)
        {
            if(controlsPage != null && controlsPage.IsOpen)
            {
                controlsPage.Back();
            }
            else if(isNavigatingMusicSettings)
            {
                CloseControlsPage();
            }
            else if (currentPage == 8)
            {
                CloseControlsPage();
            }
            else
            {
                systemManager.Instance.ToggleFieldGuide();
                Debug.Log("WIWIWIWI");
                return;
            }
        }
    }

    /// <summary>
    /// Confirm input, resolved in priority order: editor page, sticker reveal, controls page, then
    /// the page-specific actions. Only the performed phase acts, so one press acts once.
    /// </summary>
    public void OnSelect(InputAction.CallbackContext context)
    {
        // The editor page gets the Select call directly and tells it whether a mouse produced it.
        if(currentPage == 9 && CanUseGuide)
        {
            if(context.performed)
            {
                var editor = GetComponent<GuidebookEditorPage>();
                if(editor == null) return;
                editor.Select(context.control.device is Mouse);
            }
            return;
        }
        if(CollectionStickerReveal.IsShowing)
        {
            // Pointer devices cannot dismiss the reveal.
            if(context.performed && context.control.device is not Pointer) CollectionStickerReveal.DismissCurrent();
            return;
        }
        if (controlsPage != null && controlsPage.IsOpen)
        {
            if(context.performed && CanUseGuide)
            {
                // A mouse click selects what lies under the pointer, while other devices select
                // the focused entry.
                if(context.control.device is Mouse)
                {
                    controlsPage.SelectPointer();
                    return;
                }
                controlsPage.Select();
            }
            return;
        }
        if(!context.performed) return;
        if(!CanUseGuide) return;
        if(currentPage == 1)
        {
            // On the contents page a mouse click counts only when it lands on a choice.
            // TryFocusHomePointer also moves page1Selected there, so the switch below opens the
            // clicked entry.
            if(context.control.device is Mouse mousePosition &&
                !TryFocusHomePointer(mousePosition.position.ReadValue()))
                return;
        }
        if(WallPinMenu != null && WallPinMenu.IsChoosingSlot)
        {
            if(context.control.device is Mouse pointerPosition)
                WallPinMenu.SelectPointer(pointerPosition.position.ReadValue());
            else if(context.control.device is not Pointer)
                WallPinMenu.SelectFocused();
            return;
        }
        // Mouse clicks over wall-pin actions, quest footer buttons or quest pin controls are
        // ignored here.
        if(context.control.device is Mouse directPosition && WallPinMenu != null &&
            WallPinMenu.IsPointerOverAction(directPosition.position.ReadValue()))
            return;
        if(currentPage == 2 && context.control.device is Mouse && QuestFooterPointer.IsOverFooter(this))
            return;
        if(currentPage == 2 && context.control.device is Mouse && QuestPinControl.IsPointerOver(this))
            return;
        if(currentPage == 7)
        {
            var recipes = GetComponent<GuidebookRecipeBrowser>();
            if(recipes != null)
            {
                // On recipes and collections only non-pointer devices confirm the focused entry.
                // Mouse clicks are not handled by this branch.
                if(context.control.device is not Pointer) recipes.SelectFocused();
                return;
            }
        }
        if(currentPage == 6)
        {
            var collections = GetComponent<GuidebookCollectionsPage>();
            if(collections != null)
            {
                if(context.control.device is not Pointer) collections.SelectFocused();
                return;
            }
        }
        // While the photo is developing, confirm taps the photo and takes no other action.
        if(IsDevelopingPhoto)
        {
            PhotographyLogicScript.EnlargedPhoto
                .GetComponent<PhotoDevelopmentView>().Tap();
            return;
        }
        // Any exception from a page action is logged against this object instead of escaping the
        // input callback.
        try
        {
            switch (currentPage)
            {
                case 1:
                    if (page1Selected == 0)
                    {
                        Debug.Log("Selected Quests");
                        currentPage = 2;
                        ShowSection(GuidebookSection.Quests);
                    }
                    else if (page1Selected == 1)
                    {
                        currentPage = 7; ShowSection(GuidebookSection.Recipes);
                    }
                    else if (page1Selected == 2)
                    {
                        Debug.Log("Collections");
                        currentPage = 6;
                        ShowSection(GuidebookSection.CardVault);
                    }
                    else if (page1Selected == 3)
                    {
                        Debug.Log("Selected Gallery");
                        currentPage = 5;
                        // Before the gallery opens, the help overlays and any enlarged photo HUD
                        // are hidden.
                        HelpOverLayLogicScript.HideAllGroups();
                        PhotographyLogicScript.galleryPhotoHUD.SetActive(false);
                        HelpOverLayLogicScript.isShowingFieldGuidePhotoDisplay = false;
                        galleryOpenLogic();
                    } else if (page1Selected == 4) {
                        OpenHQEditorFromBook();
                    }
                    else if (page1Selected == 5)
                    {
                        Debug.Log("Selected Settings");
                        SwitchToSettingsPage();
                        SettingsMainSelectPanel.SetActive(true);
                        ShowSection(GuidebookSection.Settings);
                    }
                    break;

                case 2:
                    if (isNavigatingFooter)
                    {
                        SelectQuestFooter(questFooterSelected);
                        return;
                    }

                    // questSelected indexes questList directly here. The navigation code keeps it
                    // in range while the list has focus.
                    if (questList.Count > 0)
                    {
                        GameObject selectedQuest = questList[questSelected];
                        QuestLogEntry logEntry = selectedQuest.GetComponent<QuestLogEntry>();

                        if (logEntry != null)
                        {
                            // Debug to ensure questData is set
                            if (logEntry.questData == null)
                            {
                                Debug.LogWarning($"{selectedQuest.name} has no questData, attempting recovery...");

                                // Attempt fallback directly from the QuestLog
                                QuestSO fallback = QuestLog.Instance.GetQuestAtIndex(questSelected);
                                if (fallback != null)
                                {
                                    logEntry.SetQuest(fallback);
                                    Debug.Log($"Recovered quest assignment: {fallback.questName}");
                                }
                                else
                                {
                                    Debug.LogError("Could not recover questData. QuestLog returned null.");
                                }
                            }

                            if (logEntry.questData != null)
                            {
                                var selectedQuestData = logEntry.questData;
                                // An incomplete delivery quest is handed to TryDeliver first. When
                                // that succeeds, details are not shown and no confirm sound plays.
                                if(selectedQuestData.deliveryQuest &&
                                    !selectedQuestData.IsQuestComplete &&
                                    QuestManager.Instance != null &&
                                    QuestManager.Instance.TryDeliver(selectedQuestData))
                                {
                                    return;
                                }

                                // Update main quest details panel
                                questDetailsScript.ShowDetails(selectedQuestData);
                                Debug.Log($"Showing details for quest: {selectedQuestData.questName}");
                                if (questProgressBar != null)
                                {
                                    questProgressBar.SetQuest(selectedQuestData);
                                    Debug.Log($"Updated progress bar + stars for: {selectedQuestData.questName}");
                                }
                            }
                        }
                        else
                        {
                            Debug.LogWarning($"{selectedQuest.name} is missing QuestLogEntry component.");
                        }
                    }
                    break;

                case 3:
                        // The pairs of sub-options call the same two methods, which choose the
                        // channel from musicSubSelected themselves.
                        if (isNavigatingMusicSettings)
                        {
                            Debug.Log($"Selected music sub-option: {musicSubSelected}");
                            switch (musicSubSelected)
                            {
                                case 0: volumeDown(); break;  // MasterVolume
                                case 1: volumePlus(); break;
                                case 2: volumeDown(); break;  // BackgroundVolume
                                case 3: volumePlus(); break;
                                case 4: volumeDown(); break;  // SFX
                                case 5: volumePlus(); break;
                                case 6: CloseControlsPage(); break;
                                default: Debug.LogError("NO option check issue here"); break;
                            }
                            return;
                        }

                    if (!isNavigatingControllerScheme) // Skip if we're navigating controller scheme options
                    {
                        switch (settingsSelected)
                        {
                            case 0:
                                OpenMusicPage();
                                break;
                            case 1:
                                OpenControlsPage();
                                break;
                            case 2:
                                HideSettingsSubPages();
                                currentPage = 8;
                                ShowSection(GuidebookSection.Language);
                                break;
                            case 3:
                                Debug.Log("Save and return to main menu");
                                // Quitting takes two Select presses. The first sets the pending
                                // flag and shows an alert, and any navigation clears the flag.
                                if (!quitConfirmationPending)
                                {
                                    quitConfirmationPending = true;
                                    PhotographyLogicScript.showMainAlert();
                                    PhotographyLogicScript.emptyPhotoAlertLabel.text =
                                        "Save and return to the main menu? Select Quit again to confirm. " +
                                        "Navigate away to cancel.";
                                    return;
                                }
                                else
                                {
                                    quitConfirmationPending = false;
                                    // A missing pause menu or a failed save keeps the player in
                                    // the guide and shows a retry message.
                                    var pauseMenu = FindAnyObjectByType<CardenPauseMenu>(FindObjectsInactive.Include);
                                    if(pauseMenu == null || !pauseMenu.TrySaveAndReturnToMenu())
                                    {
                                        PhotographyLogicScript.emptyPhotoAlertLabel.text =
                                            "Could not save and return to the main menu. Please retry.";
                                        PhotographyLogicScript.showMainAlert();
                                    }
                                }
                                break;
                            case 4:
                                Debug.Log("Home");
                                ReturnHomeFieldguide();
                                break;
                        }
                    }
                    break;

                case 8:
                    CloseControlsPage();
                    break;

                case 5: // Gallery
                    // With no saved photos, Select opens the wall-pin menu on existing photos
                    // instead of the grid.
                    if (!isViewingPhoto && PolaroidPhotoManagerScript.GalleryPhotoPaths.Count == 0)
                    {
                        WallPinMenu?.OpenExisting();
                        return;
                    }
                    if (isViewingPhoto)
                    {
                        // A mouse click on the title area starts title editing, whatever action is
                        // highlighted.
                        if(context.control.device is Mouse mouse &&
                            PhotoTitleEditor.IsTitlePointer(this, mouse.position.ReadValue()))
                        {
                            BeginPhotoTitleEditing();
                            return;
                        }
                        // Enlarged-view actions by index: 0 deletes, 2 renames, 3 pins to the
                        // wall or a waiting frame, and any other index closes the view. The view
                        // opens with 1 selected.
                        if(enlargedPhotoSelected == 3)
                        {
                            CancelPhotoDelete();
                            // If a frame is waiting for a photo, the current gallery path is
                            // offered to that picker. Otherwise the wall-pin menu opens.
                            if (HQFramePhotoPicker.IsChoosing)
                                HQFramePhotoPicker.Current.TryChoose(PolaroidPhotoManagerScript.GalleryPhotoPaths[PhotographyLogicScript.MasterGalleryIndex]);
                            else
                                WallPinMenu?.Open();
                        }
                        else if (enlargedPhotoSelected == 2)
                        {
                            BeginPhotoTitleEditing();
                        }
                        else if (enlargedPhotoSelected == 0) // Delete Photo
                        {
                            if (!isAwaitingDeleteConfirmation)
                            {
                                Debug.Log("Trash Confirm Needed - Press again to delete");
                                PhotoTitleEditor.StyleDeleteConfirmation(this);
                                trashConfirmHUD.SetActive(true);
                                // The confirmation HUD pops from zero scale to full size over 0.18
                                // seconds.
                                trashConfirmHUD.transform.localScale = Vector3.zero;
                                trashConfirmHUD.transform.DOScale(Vector3.one, 0.18f).SetEase(Ease.OutCubic);
                                isAwaitingDeleteConfirmation = true;
                            }
                            else
                            {
                                BeginGalleryPhotoRemoval();
                            }
                        }
                        else // Close
                        {
                            Debug.Log("Closed Enlarged Photo View");
                            isViewingPhoto = false;
                            CancelPhotoDelete();
                            PhotographyLogicScript.galleryPhotoHUD.SetActive(false);
                        }
                    }
                    else // In Main Gallery Grid
                    {
                        if (gallerySelected >= 0)
                        {
                            int currentGalleryCount = PolaroidPhotoManagerScript.GalleryPhotoPaths.Count;
                            int visibleSlotCount = galleryMenu.Count;
                            if(currentGalleryCount == 0 || visibleSlotCount == 0) return;
                            // Maps the grid slot to a photo index on the current grid page. With 6
                            // slots, master index 8 and slot 4, the result is 6 + 4 = 10; with 10
                            // photos that is out of range, and nothing opens.
                            int requestedPhotoIndex = PhotographyLogicScript.MasterGalleryIndex / visibleSlotCount * visibleSlotCount + gallerySelected;
                            if(requestedPhotoIndex < 0 || requestedPhotoIndex >= currentGalleryCount) return;
                            CancelPhotoDelete();
                            // The enlarged view opens with action 1 highlighted, which closes the
                            // view when selected.
                            enlargedPhotoSelected = 1;
                            PhotoTitleEditor.Ensure(this);
                            PhotographyLogicScript.MasterGalleryIndex = requestedPhotoIndex;

                            Debug.Log($"Selected Slot: {gallerySelected}, Actual Photo Index: {PhotographyLogicScript.MasterGalleryIndex}");

                            // The HUD is shown and animated only when the photo slot loads. A
                            // failed load leaves the grid as it was.
                            if (PhotographyLogicScript.MasterGalleryIndex < currentGalleryCount &&
                                PhotographyLogicScript.TryShowPhotoSlot(PhotographyLogicScript.MasterGalleryIndex))
                            {
                                PhotographyLogicScript.galleryPhotoHUD.SetActive(true);
                                CardenQueuedSfx.Play("GroupExpand");
                                PhotographyLogicScript.galleryPhotoHUD.transform.localScale = Vector3.zero;
                                PhotographyLogicScript.galleryPhotoHUD.transform.DOScale(Vector3.one, 0.5f).SetEase(Ease.OutBack);
                                isViewingPhoto = true;
                                // The development view, when present, is given the HUD rect so it
                                // can start viewing the photo.
                                PhotographyLogicScript.EnlargedPhoto
                                    .GetComponent<PhotoDevelopmentView>()
                                    ?.BeginViewing(this, PhotographyLogicScript.galleryPhotoHUD.transform as RectTransform);
                                HighlightCurrentGalleryViewPhotoBtn();
                            }
                            else
                            {
                                Debug.LogWarning($"Invalid photo index {PhotographyLogicScript.MasterGalleryIndex}. Total photos: {currentGalleryCount}");
                            }
                        }
                        else
                        {
                            Debug.LogWarning($"Invalid gallery selection: {gallerySelected}");
                        }
                    }
                    break;
            }
            // The confirm sound plays only when the switch finishes without an early return.
            CardenUiSfx.Confirm();
        }
        catch(Exception error)
        {
            Debug.LogException(error, this);
        }
    }
    /// <summary>
    /// Each pair of sub indices maps to one channel, so the channel rises whichever entry of the
    /// pair is focused. The stored value is raised before the slider is assigned, so
    /// SetSliderVolume sees no change and skips its own save and sound.
    /// </summary>
    private void volumePlus()
    {
        switch (musicSubSelected)
        {
            case 0:
            case 1: // Master Volume
                if (MasterVolumeValue < maxVolume)
                {
                    MasterVolumeValue++;
                    MasterMusicSlider.value = MasterVolumeValue;
                    UpdateVolumeInMixer("Master", MasterVolumeValue);
                }
                break;
            case 2:
            case 3: // Background Volume
                if (BackgroundVolumeValue < maxVolume)
                {
                    BackgroundVolumeValue++;
                    BackgroundMusicSlider.value = BackgroundVolumeValue;
                    UpdateVolumeInMixer("Background", BackgroundVolumeValue);
                }
                break;
            case 4:
            case 5: // SFX Volume
                if (SFXVolumeValue < maxVolume)
                {
                    SFXVolumeValue++;
                    SFXMusicSlider.value = SFXVolumeValue;
                    UpdateVolumeInMixer("SFX", SFXVolumeValue);
                }
                break;
        }
        // Saving happens even when the level was already at the limit and nothing changed.
        SaveVolumeSettings();
    }

    private void volumeDown()
    {
        switch (musicSubSelected)
        {
            case 0:
            case 1: // Master Volume
                if (MasterVolumeValue > minVolume)
                {
                    MasterVolumeValue--;
                    MasterMusicSlider.value = MasterVolumeValue;
                    UpdateVolumeInMixer("Master", MasterVolumeValue);
                }
                break;
            case 2:
            case 3: // Background Volume
                if (BackgroundVolumeValue > minVolume)
                {
                    BackgroundVolumeValue--;
                    BackgroundMusicSlider.value = BackgroundVolumeValue;
                    UpdateVolumeInMixer("Background", BackgroundVolumeValue);
                }
                break;
            case 4:
            case 5: // SFX Volume
                if (SFXVolumeValue > minVolume)
                {
                    SFXVolumeValue--;
                    SFXMusicSlider.value = SFXVolumeValue;
                    UpdateVolumeInMixer("SFX", SFXVolumeValue);
                }
                break;
        }
        SaveVolumeSettings();
    }

    /// <summary>
    /// Converts steps to a 0..1 level by dividing by 10. 5 gives 0.5, and 10 or more gives 1.
    /// </summary>
    private void UpdateVolumeInMixer(string parameterName, int intVolume)
    {
        float v = Mathf.Clamp01(intVolume / 10f);
        soundManager.Instance?.SetVolume(parameterName, v);
    }

    /// <summary>
    /// Returns to the contents page one second after it starts, hiding the settings highlights.
    /// </summary>
    private IEnumerator TransitionToMainMenu()
    {
        yield return new WaitForSeconds(1f);
        currentPage = 1;
        page1Selected = 0;

        foreach (GameObject item in SettingsMenu)
        {
            item.SetActive(false);
        }

        HighlightCurrentItem();
    }
    /// <summary>
    /// A started press dismisses a sticker reveal if one is showing; otherwise it returns to
    /// contents.
    /// </summary>
    public void OnReturnHome(InputAction.CallbackContext context){
        if (context.started && CollectionStickerReveal.IsShowing)
        {
            CollectionStickerReveal.DismissCurrent();
        }
        else if (context.started)
        {
            ReturnHomeFieldguide();
        }
    }
    /// <summary>
    /// Reloads the saved photo paths and opens the gallery on the first photo with no enlarged view
    /// or pending delete. It switches to the field guide action map and then updates the grid
    /// highlight, labels, page numbers and spread.
    /// </summary>
    public void galleryOpenLogic()
    {
        PhotoTitleEditor.Ensure(this);

        // Load photos from json, displays, initialize
        PhotographyLogicScript.LoadSavedPhotoPathsFromJson();
        gallerySelected = 0;
        enlargedPhotoSelected = 1;
        isViewingPhoto = false;
        isAwaitingDeleteConfirmation = false;
        PhotographyLogicScript.MasterGalleryIndex = 0;
        PhotographyLogicScript.LoadPhotosForCurrentPage();
        UpdateGalleryPhotoLabels();

        // Update total photo label
        totalPhotoCount.text = PolaroidPhotoManagerScript.GalleryPhotoPaths.Count.ToString();

        ActionMapManagerScript.FieldGuideMapActive();

        currentPage = 5;

        HighlightCurrentGalleryPhoto();
        UpdateGalleryPageNumbers();
        ShowSection(GuidebookSection.Gallery);

        justOpenedGallery = true;

        Debug.Log("Gallery Opened | Saved Photos: " + PolaroidPhotoManagerScript.GalleryPhotoPaths.Count);
    }

    //Input Events
    public void OnForward(InputAction.CallbackContext context){
        // Direction input is ignored while the wall-pin menu chooses a slot, because that menu
        // takes navigation through OnNavigateButtonPressed and its reverse instead. Catalogue
        // directions are handled first.
        if(WallPinMenu != null && WallPinMenu.IsChoosingSlot) return;
        if(context.started && CanUseGuide)
        {
            if(HandleCatalogueDirection(context.control)) return;
            Debug.Log("Can Move Forward");
            // Records the direction so a gallery page edge loads forward.
            isNavigatingForward = true;
            OnNavigateButtonPressed();
            CardenUiSfx.Navigate(true);
        }
    }


    public void OnBack(InputAction.CallbackContext context){
        if(WallPinMenu != null && WallPinMenu.IsChoosingSlot) return;
        if(context.started && CanUseGuide)
        {
            if(HandleCatalogueDirection(context.control)) return;
            Debug.Log("Can Move backward");
            isNavigatingForward = false;
            if(isNavigatingMusicSettings)
            {
                // With no music sub-options, back leaves music mode and returns to the settings
                // list.
                if(MusicSubMenuOptions.Count == 0)
                {
                    isNavigatingMusicSettings = false;
                    SettingsMusicPanel.SetActive(false);
                    HighlightCurrentSettingsItem();
                    return;
                }
                else
                    OnNavigateButtonReverse();
            }
            else
            {
                OnNavigateButtonReverse();
            }
            CardenUiSfx.Navigate(false);
        }
    }

    /// <summary>
    /// A wall-pin slot choice is cancelled instead of going home. Otherwise the guide resets to
    /// contents and the help overlay switches to its field guide group.
    /// </summary>
    public void ReturnHomeFieldguide(){
        if(WallPinMenu != null && WallPinMenu.IsChoosingSlot)
        {
            WallPinMenu.Cancel();
            return;
        }
        if(!CanUseGuide) return;
        ResetFieldGuideState();
        ShowSection(GuidebookSection.Contents);
        HelpOverLayLogicScript.HideAllGroups();
        HelpOverLayLogicScript.isShowingFieldGuidePhotoDisplay = false;
        HelpOverLayLogicScript.isShowingFieldGuideCardDisplay = false;
        HelpOverLayLogicScript.isShowingFieldGuide = true;
    }

    /// <summary>
    /// Forward step, checked in this order: editor page, wall-pin menu, catalogue pages, controls
    /// page, then the page's own list.
    /// </summary>
    public void OnNavigateButtonPressed()
    {
        if(!CanUseGuide || IsDevelopingPhoto) return;
        if(currentPage == 9)
        {
            GetComponent<GuidebookEditorPage>()?.Navigate(1);
            return;
        }
        if(WallPinMenu != null && WallPinMenu.IsChoosingSlot)
        {
            WallPinMenu.Navigate(1);
            return;
        }
        if(currentPage == 6 || currentPage == 7)
        {
            NavigateCatalogueInput(1, false);
            return;
        }
        if(controlsPage != null && controlsPage.IsOpen)
        {
            controlsPage.Navigate(1);
            return;
        }
        // Any step away clears a pending quit confirmation.
        quitConfirmationPending = false;
        if (isNavigatingControllerScheme)
        {
            // Navigate controller scheme options
            controllerSchemeSelected = (controllerSchemeSelected + 1) % controllerSchemeOptions.Count;
            HighlightControllerSchemeItem();
        }
        else if(isViewingPhoto){
            CancelPhotoDelete();
            if (enlargedPhotoMenu.Count > 0)
            {
                enlargedPhotoSelected = (enlargedPhotoSelected + 1) % enlargedPhotoMenu.Count;
                HighlightCurrentGalleryViewPhotoBtn();
            }
            return;
        }
        else if (currentPage == 1) // Main Menu Navigation
        {
            page1Selected = (page1Selected + 1) % MainMenu.Count;
            HighlightCurrentItem();
        }
        else if (currentPage == 2) // Quest Page
        {
            // An empty quest list sends navigation to the footer, which wraps. With 4 buttons and
            // button 3 selected, (3 + 1 + 4) % 4 gives 0.
            if (questList.Count == 0 && questFooterButtons.Count > 0)
            {
                isNavigatingFooter = true;
                questFooterSelected = (questFooterSelected + 1 + questFooterButtons.Count) % questFooterButtons.Count;
                HighlightCurrentFooterButton();
            }
            else if (questList.Count > 0)
            {
                if (!isNavigatingFooter)
                {
                    // Move selection DOWN through quest list
                    questSelected++;

                    // If we reach the bottom, switch into footer nav
                    if (questSelected >= questList.Count)
                    {
                        isNavigatingFooter = true;
                        questFooterSelected = 0;

                        HighlightCurrentQuest();                // ← make sure the last quest is reset (highlight off)
                        HighlightCurrentFooterButton();          // ← show the footer button highlight
                    }
                    else
                    {
                        HighlightCurrentQuest();
                    }
                }
                else
                {
                    // Footer navigation
                    questFooterSelected++;

                    // If we reach past the last footer button, jump back to quest list
                    if (questFooterSelected >= questFooterButtons.Count)
                    {
                        isNavigatingFooter = false;
                        questSelected = 0;

                        HighlightCurrentFooterButton();  // ← force normal (deselect)
                        HighlightCurrentQuest();         // ← activate quest highlight again
                    }
                    else
                    {
                        HighlightCurrentFooterButton();
                    }
                }
            }
        }

        else if (currentPage == 3 && isNavigatingMusicSettings)
        {
            // Music sub-options wrap, so after option 6 the highlight returns to 0.
            if (MusicSubMenuOptions != null && MusicSubMenuOptions.Count > 0)
            {
                musicSubSelected = (musicSubSelected + 1) % MusicSubMenuOptions.Count;
                HighlightCurrentMusicSubItem();
            }
        }
        else if (currentPage == 3) // Settings Page
        {
            settingsSelected = (settingsSelected + 1) % SettingsMenu.Count;
            HighlightCurrentSettingsItem();
        }
        else if (currentPage == 6)
        {
            GetComponent<GuidebookCollectionsPage>()?.Navigate(1);
        }
        else if (currentPage == 5) // Gallery Page
        {
            int currentGalleryCount = PolaroidPhotoManagerScript.GalleryPhotoPaths.Count;
            int visibleSlotCount = galleryMenu.Count;

            // With no photos, forward opens the wall-pin menu on existing photos.
            if(currentGalleryCount == 0)
            {
                WallPinMenu?.OpenExisting();
                return;
            }

            if(visibleSlotCount == 0) return;

            // Move to next photo first
            PhotographyLogicScript.MasterGalleryIndex++;
            // With 10 photos and 6 slots, index 9 steps to 10, wraps to 0, and slot 0 is
            // highlighted. Forward plus slot 0 makes HighlightCurrentGalleryPhoto load the first
            // page again.
            if (PhotographyLogicScript.MasterGalleryIndex >= currentGalleryCount)
            {
                PhotographyLogicScript.MasterGalleryIndex = 0;
            }
            
            // Update gallerySelected based on newMasterIndex, not currentMasterIndex
            gallerySelected = PhotographyLogicScript.MasterGalleryIndex % visibleSlotCount;

            // Now highlight with correct selection
            HighlightCurrentGalleryPhoto();
        }
    }

    // Does reverse relative to the forward button OnNavigateButtonPressed
    public void OnNavigateButtonReverse(InputAction.CallbackContext context = default)
    {
        // Backward step in the same order as the forward one. On the editor page it checks only
        // CanUseGuide and skips the developing-photo check. The default context lets other code
        // call it with no input event.
        if(currentPage == 9 && CanUseGuide)
        {
            GetComponent<GuidebookEditorPage>()?.Navigate(-1);
            return;
        }
        if(!CanUseGuide || IsDevelopingPhoto) return;
        if(WallPinMenu != null && WallPinMenu.IsChoosingSlot)
        {
            WallPinMenu.Navigate(-1);
            return;
        }
        if(currentPage == 6 || currentPage == 7)
        {
            NavigateCatalogueInput(-1, false);
            return;
        }
        if(controlsPage != null && controlsPage.IsOpen)
        {
            controlsPage.Navigate(-1);
            return;
        }
        quitConfirmationPending = false;
        if (isNavigatingControllerScheme)
        {
            // Navigate controller scheme options
            controllerSchemeSelected = (controllerSchemeSelected - 1 + controllerSchemeOptions.Count) % controllerSchemeOptions.Count;
            HighlightControllerSchemeItem();
        }
        else if(isViewingPhoto){
            CancelPhotoDelete();
            if (enlargedPhotoMenu.Count > 0)
            {
                enlargedPhotoSelected = (enlargedPhotoSelected - 1 + enlargedPhotoMenu.Count) % enlargedPhotoMenu.Count;
                HighlightCurrentGalleryViewPhotoBtn();
            }
            return;
        }
        else if (currentPage == 1) // Main Menu Navigation
        {
            page1Selected = (page1Selected - 1 + MainMenu.Count) % MainMenu.Count;
            HighlightCurrentItem();
        }
        else if (currentPage == 2) // Quest Page
        {
            if (questList.Count == 0 && questFooterButtons.Count > 0)
            {
                isNavigatingFooter = true;
                questFooterSelected = (questFooterSelected + -1 + questFooterButtons.Count) % questFooterButtons.Count;
                HighlightCurrentFooterButton();
            }
            else if (questList.Count > 0)
            {
                if (!isNavigatingFooter)
                {
                    // Move selection UP through quest list
                    questSelected--;

                    // Stepping above the first row moves focus to the last footer button and
                    // resets the row index to 0.
                    if (questSelected < 0)
                    {
                        // If moving above first quest, switch to footer navigation
                        isNavigatingFooter = true;
                        questSelected = 0;

                        questFooterSelected = questFooterButtons.Count - 1; // Select last footer button
                        HighlightCurrentQuest();          // ← remove quest highlight
                        HighlightCurrentFooterButton(); // ← show footer highlight
                    }
                    else
                    {
                        HighlightCurrentQuest();
                    }
                }
                else
                {
                    // Move footer navigation leftward
                    questFooterSelected--;

                    // Stepping left past the first footer button moves focus to the last quest
                    // row.
                    if (questFooterSelected < 0)
                    {
                        // If moving past first footer button, move back to last quest
                        isNavigatingFooter = false;
                        questSelected = questList.Count - 1;

                        HighlightCurrentFooterButton();  // ← remove footer highlight
                        HighlightCurrentQuest();         // ← re-highlight last quest
                    }
                    else
                    {
                        HighlightCurrentFooterButton();
                    }
                }
            }
        }
        else if (currentPage == 3 && isNavigatingMusicSettings)
        {
            if (MusicSubMenuOptions != null && MusicSubMenuOptions.Count > 0)
            {
                musicSubSelected = (musicSubSelected - 1 + MusicSubMenuOptions.Count) % MusicSubMenuOptions.Count;
                HighlightCurrentMusicSubItem();
            }
        }
        else if (currentPage == 3) // Settings Page
        {
            settingsSelected = (settingsSelected - 1 + SettingsMenu.Count) % SettingsMenu.Count;
            HighlightCurrentSettingsItem();
        }
        else if (currentPage == 6)
        {
            GetComponent<GuidebookCollectionsPage>()?.Navigate(-1);
        }
        else if (currentPage == 5) // Gallery Page
        {
            int currentGalleryCount = PolaroidPhotoManagerScript.GalleryPhotoPaths.Count; //Total number of Gallery photos
            int visibleSlotCount = galleryMenu.Count; //Number of 'slots' with out of bounds checking
            if(currentGalleryCount == 0 || visibleSlotCount == 0) return;

            // Going back from the first photo wraps to the last one and refreshes the grid
            // backward.
            PhotographyLogicScript.MasterGalleryIndex--;
            if (PhotographyLogicScript.MasterGalleryIndex < 0)
            {
                PhotographyLogicScript.MasterGalleryIndex = currentGalleryCount - 1;
                PhotographyLogicScript.RefreshGalleryBackward();
            }
            
            gallerySelected = PhotographyLogicScript.MasterGalleryIndex % visibleSlotCount;
            HighlightCurrentGalleryPhoto();
        }
    }

    /// <summary>
    /// When a QuestFooterPresentation exists, it draws the footer from the filter, the focus flag
    /// and the index. Otherwise each button image is coloured, with the selected colour only while
    /// the footer has focus.
    /// </summary>
    private void HighlightCurrentFooterButton()
    {
        var footer = GetComponent<QuestFooterPresentation>();
        if(footer != null)
        {
            footer.Apply(currentQuestFilter, isNavigatingFooter, questFooterSelected);
            return;
        }

        for (int i = 0; i < questFooterButtons.Count; i++)
        {
            var image = questFooterButtons[i].GetComponent<Image>();
            if (image != null)
            {
                image.color = (isNavigatingFooter && i == questFooterSelected)
                    ? footerSelectedColor
                    : footerNormalColor;
            }
        }
    }
    /// <summary>
    /// Acts only on the quests page. Index 0 goes home, and 1 to 3 choose a filter and rebuild the
    /// list. Any other index does nothing.
    /// </summary>
    public void SelectQuestFooter(int index)
    {
        if(!CanUseGuide || currentPage != 2) return;
        if(index == 0)
        {
            ReturnHomeFieldguide();
            return;
        }
        if(index < 1 || index > 3) return;
        // Index 1 gives Active, 2 gives All and 3 gives Completed.
        currentQuestFilter = index == 2 ? QuestFilter.All : index == 1 ? QuestFilter.Active : QuestFilter.Completed;
        RefreshQuestList();
    }


    /// <summary>
    /// Opens title editing for the enlarged photo and cancels any pending delete first.
    /// </summary>
    public void BeginPhotoTitleEditing()
    {
        if(!CanUseGuide || !isViewingPhoto || IsDevelopingPhoto) return;
        CancelPhotoDelete();
        PhotoTitleEditor.Ensure(this).BeginEditing();
    }

    /// <summary>
    /// Looked up from the gallery photo HUD on each access. It is null when the HUD or photography
    /// script is missing, which is why callers check it.
    /// </summary>
    GalleryWallPinMenu WallPinMenu => PhotographyLogicScript != null &&
        PhotographyLogicScript.galleryPhotoHUD != null
            ? PhotographyLogicScript.galleryPhotoHUD.GetComponent<GalleryWallPinMenu>()
            : null;

    /// <summary>
    /// Same checks as title editing, but it opens the wall-pin menu.
    /// </summary>
    public void BeginPhotoWallPinning()
    {
        if(!CanUseGuide || !isViewingPhoto || IsDevelopingPhoto) return;
        CancelPhotoDelete();
        WallPinMenu?.Open();
    }

    /// <summary>
    /// Clears the delete confirmation. Killing the tween without completing it stops the pop-in
    /// where it is before the HUD is hidden.
    /// </summary>
    void CancelPhotoDelete()
    {
        isAwaitingDeleteConfirmation = false;
        if(trashConfirmHUD != null)
        {
            trashConfirmHUD.transform.DOKill(false);
            trashConfirmHUD.SetActive(false);
        }
    }

    /// <summary>
    /// True from BeginGalleryPhotoRemoval until the removal completes. CanUseGuide is false during
    /// that time, so input is blocked.
    /// </summary>
    public bool IsRemovingGalleryPhoto { get; private set; }

    /// <summary>
    /// A second request during a removal is ignored. The selection presentation is restored before
    /// the coroutine hides the HUD.
    /// </summary>
    void BeginGalleryPhotoRemoval()
    {
        if(IsRemovingGalleryPhoto) return;
        var presentation = PhotographyLogicScript.GetComponent<GalleryPhotoPresentation>();
        presentation?.RestoreSelection();
        IsRemovingGalleryPhoto = true;
        galleryPhotoRemovalRoutine = StartCoroutine(RemoveGalleryPhoto());
        // The coroutine runs up to its first yield inside StartCoroutine. If the commit fails, it
        // already finishes and clears the flag there, so the handle it returns is dropped.
        if(!IsRemovingGalleryPhoto) galleryPhotoRemovalRoutine = null;
    }

    /// <summary>
    /// Closes the enlarged view, returns the gallery spread to the removed photo's slot and commits
    /// the deletion. It then waits for any page turn, plays the removal animation on that slot, and
    /// in the finally block completes the removal.
    /// </summary>
    System.Collections.IEnumerator RemoveGalleryPhoto()
    {
        isViewingPhoto = false;
        CancelPhotoDelete();
        PhotographyLogicScript.galleryPhotoHUD.transform.DOKill(false);
        PhotographyLogicScript.galleryPhotoHUD.SetActive(false);

        // Slot of the photo being removed. With 6 display points and index 8, it is slot 2.
        int selectedSlot = PhotographyLogicScript.MasterGalleryIndex % Mathf.Max(1, PhotographyLogicScript.galleryDisplayPoints.Count);
        currentPage = 5;
        gallerySelected = selectedSlot;
        PrepareSection(GuidebookSection.Gallery);
        ShowSection(GuidebookSection.Gallery);

        // If the deletion is not committed, the removal ends at once with no animation or refresh.
        galleryPhotoRemovalCommitted = PhotographyLogicScript.CommitCurrentlyViewedPhotoDeletion();
        if(!galleryPhotoRemovalCommitted)
        {
            FinishGalleryPhotoRemoval();
            yield break;
        }

        try
        {
            while(spreadBook != null && (spreadBook.IsTurning || spreadBook.IsOpening)) yield return null;
            var displayPoints = PhotographyLogicScript.galleryDisplayPoints;
            // The animation is skipped when the slot has no display point, but completion still
            // runs.
            if(selectedSlot < displayPoints.Count && displayPoints[selectedSlot] != null)
            {
                galleryPhotoRemovalVisual = new GalleryPhotoRemovalAnimation(displayPoints[selectedSlot]);
                yield return galleryPhotoRemovalVisual.Play();
            }
        }
        finally
        {
            CompleteGalleryPhotoRemoval();
        }
    }

    /// <summary>
    /// Stops a running removal coroutine and completes it at once. OnDisable and
    /// ResetFieldGuideState use this.
    /// </summary>
    void FinishGalleryPhotoRemoval()
    {
        if(galleryPhotoRemovalRoutine != null) StopCoroutine(galleryPhotoRemovalRoutine);
        galleryPhotoRemovalRoutine = null;
        CompleteGalleryPhotoRemoval();
    }

    /// <summary>
    /// Disposes the animation and clears every removal flag. The gallery grid, labels, page numbers
    /// and count are refreshed only after a committed deletion.
    /// </summary>
    void CompleteGalleryPhotoRemoval()
    {
        galleryPhotoRemovalVisual?.Dispose();
        galleryPhotoRemovalVisual = null;
        // The flag is read and cleared before use, so a second call refreshes nothing.
        bool committed = galleryPhotoRemovalCommitted;
        galleryPhotoRemovalCommitted = false;
        IsRemovingGalleryPhoto = false;
        galleryPhotoRemovalRoutine = null;
        if(!committed || PhotographyLogicScript == null) return;

        PhotographyLogicScript.RefreshAfterPhotoDeletion();
        // Keeps the grid highlight on the slot that matches the index after the refresh, or on 0
        // when there are no slots.
        gallerySelected = galleryMenu.Count > 0 ? PhotographyLogicScript.MasterGalleryIndex % galleryMenu.Count : 0;
        UpdateGalleryPhotoLabels();
        UpdateGalleryPageNumbers();
        if(totalPhotoCount != null)
            totalPhotoCount.text = PolaroidPhotoManagerScript.GalleryPhotoPaths.Count.ToString();
        HighlightCurrentGalleryPhoto();
    }

	/// <summary>
	/// Shows the outline for the selected enlarged-view action. It requires exactly one outline
	/// object per action entry, and clamps the index before use.
	/// </summary>
	public void HighlightCurrentGalleryViewPhotoBtn()
    {
        if (enlargedPhotoMenu != null && enlargedPhotoMenu.Count > 0 && outlineObjects.Length == enlargedPhotoMenu.Count)
        {
            // Deactivate all outline objects
            foreach (GameObject outline in outlineObjects)
            {
                outline?.SetActive(false);
            }

            // Clamp index to valid bounds
            enlargedPhotoSelected = Mathf.Clamp(enlargedPhotoSelected, 0, enlargedPhotoMenu.Count - 1);

            // Activate outline for current selection
            outlineObjects[enlargedPhotoSelected]?.SetActive(true);
        }
        else
        {
            Debug.LogWarning("MainMenu is null, or the number of outline objects doesn't match the number of items in the menu.");
        }
    }
    /// <summary>
    /// Selects the contents entry under a screen point. Each entry's parent rect is the hit area,
    /// and the camera is null for overlay canvases. It returns false when the point misses every
    /// entry, so OnSelect ignores the click.
    /// </summary>
    public bool TryFocusHomePointer(Vector2 screenPoint)
    {
        if(currentPage != 1 || MainMenu == null) return false;
        for(int i = 0; i < MainMenu.Count; i++)
        {
            if(MainMenu[i] == null) continue;
            var choice = MainMenu[i].transform.parent as RectTransform;
            if(choice == null || !choice.gameObject.activeInHierarchy) continue;
            var canvas = choice.GetComponentInParent<Canvas>();
            Camera camera = canvas != null && canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null
                : canvas != null && canvas.worldCamera != null ? canvas.worldCamera : Camera.main;
            if(!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                choice, screenPoint, camera, out var localPoint)) continue;
            var bounds = RectTransformUtility.CalculateRelativeRectTransformBounds(choice, choice);
            // Pads the entry bounds by 8 units on every side. A 100 by 40 entry becomes a 116 by
            // 56 hit rect.
            var hit = new Rect((Vector2)bounds.min - Vector2.one * 8f, (Vector2)bounds.size + Vector2.one * 16f);
            if(!hit.Contains(localPoint)) continue;
            page1Selected = i;
            HighlightCurrentItem();
            return true;
        }
        return false;
    }

    /// <summary>
    /// MainMenu holds highlight objects, one per entry. All are hidden and the selected one is
    /// shown, and an out-of-range index only logs.
    /// </summary>
    public void HighlightCurrentItem()
    {
        if (MainMenu != null && MainMenu.Count > 0 && page1Selected >= 0 && page1Selected < MainMenu.Count)
        {
            foreach (GameObject item in MainMenu)
            {
                item.SetActive(false);
            }

            MainMenu[page1Selected].SetActive(true);
        }
        else
        {
            Debug.LogWarning("MainMenu is null, or current item is out of bounds!");
        }
    }


    /// <summary>
    /// Reloads the photos for the current grid page, then the labels and page numbers.
    /// </summary>
    public void changeGalleryPhotoPage()
    {
        PhotographyLogicScript.LoadPhotosForCurrentPage();
        UpdateGalleryPageNumbers();
    }


    public void HighlightCurrentGalleryPhoto()
    {
        if (galleryMenu != null && galleryMenu.Count > 0 && gallerySelected >= 0 && gallerySelected < galleryMenu.Count)
        {
            // Turns the grid page when a move lands on a page edge. Going forward onto slot 0
            // loads the new page. Going back onto the last slot, for example slot 5 of 6,
            // refreshes backward. The highlight is moved in either case.
            int GalleryMenuCount = galleryMenu.Count;
            
            // Calculate what the photo index would be after this change
            int photoIndex = PhotographyLogicScript.MasterGalleryIndex % GalleryMenuCount;
            
            // Update pages instead of grid when gallery page changes due to user input
            if (isNavigatingForward && photoIndex == 0)
            {
                changeGalleryPhotoPage();
            }
            else if (!isNavigatingForward && photoIndex == GalleryMenuCount - 1)
            {
                PhotographyLogicScript.RefreshGalleryBackward();
                UpdateGalleryPageNumbers();
            }

            // Regardless of whether we updated the gallery or not, we need to highlight the current selection
            foreach (GameObject item in galleryMenu)
            {
                item.SetActive(false);
            }

            galleryMenu[gallerySelected].SetActive(true);
        }
        else
        {
            Debug.LogWarning("GalleryMenu is null, or current item is out of bounds!");
        }
    }

    /// <summary>
    /// Shows only the selected music sub-option's highlight.
    /// </summary>
    private void HighlightCurrentMusicSubItem()
    {
        if (MusicSubMenuOptions != null && MusicSubMenuOptions.Count > 0)
        {
            for (int i = 0; i < MusicSubMenuOptions.Count; i++)
            {
                MusicSubMenuOptions[i].SetActive(i == musicSubSelected);
            }
        }
        else
        {
            Debug.LogWarning("MusicSubMenuOptions is null or empty!");
        }
    }

    /// <summary>
    /// Shows only the highlight of the selected settings entry, and logs when the index is out of
    /// range.
    /// </summary>
    private void HighlightCurrentSettingsItem()
    {
        if (SettingsMenu != null && SettingsMenu.Count > 0 && settingsSelected >= 0 && settingsSelected < SettingsMenu.Count)
        {

            foreach (GameObject item in SettingsMenu)
            {
                item.SetActive(false);
            }

            SettingsMenu[settingsSelected].SetActive(true);
        }
        else
        {
            Debug.LogWarning("SettingsMenu is null or empty!");
        }
    }

    /// <summary>
    /// Enters settings page 3 with the first entry highlighted, after closing the sub-pages and
    /// hiding the contents highlights.
    /// </summary>
    private void SwitchToSettingsPage()
    {
        HideSettingsSubPages();
        foreach (GameObject item in MainMenu)
        {
            item.SetActive(false);
        }

        currentPage = 3;
        settingsSelected = 0;
        HighlightCurrentSettingsItem();

        if (SettingsMenu != null && SettingsMenu.Count > 0)
        {
            foreach (GameObject item in SettingsMenu)
            {
                item.SetActive(false);
            }

            SettingsMenu[settingsSelected].SetActive(true);
        }
        else
        {
            Debug.LogWarning("SettingsMenu is null or empty!");
        }
    }
    /// <summary>
    /// Asks the system manager to reset the book after half a second.
    /// </summary>
    private IEnumerator ResetFieldGuideBook()
    {
        yield return new WaitForSeconds(0.5f);
        systemManagerScript.ResetFieldGuideBook();
    }

    /// <summary>
    /// Shows only the highlight of the selected controller scheme.
    /// </summary>
    private void HighlightControllerSchemeItem()
    {
        if (controllerSchemeOptions != null && controllerSchemeOptions.Count > 0)
        {
            for (int i = 0; i < controllerSchemeOptions.Count; i++)
            {
                controllerSchemeOptions[i].SetActive(i == controllerSchemeSelected);
            }
        }
        else
        {
            Debug.LogWarning("ControllerScheme options are null or out of bounds!");
        }
    }

    /// <summary>
    /// Replaces a null list with an empty one. Otherwise it drops null cards and sorts the rest by
    /// idNumber.
    /// </summary>
    private void updateCollectedCards()
    {
        if (loadedObjects == null)
        {
            loadedObjects = new List<CardID>();
            return;
        }

        loadedObjects = loadedObjects
            .Where(card => card != null)
            .OrderBy(card => card.idNumber)
            .ToList();
    }

    /// <summary>
    /// Maps master steps onto decibels. 5 steps gives 0.5, which is -40 dB, and 10 or more gives 0
    /// dB.
    /// </summary>
    private void UpdateMasterVolumeMixer()
    {
        float normalized = Mathf.Clamp01(MasterVolumeValue / 10f);

        // Map normalized value to dB range (-80 dB to 0 dB)
        float dB = Mathf.Lerp(-80f, 0f, normalized);
        soundManager.Instance.audioMixer.SetFloat("MusicVolume", dB);
    }

    /// <summary>
    /// Writes all three levels and then requests one checkpoint.
    /// </summary>
    void SaveVolumeSettings() {
        CardenSave.SetInt("MasterVolume", MasterVolumeValue);
        CardenSave.SetInt("BackgroundVolume", BackgroundVolumeValue);
        CardenSave.SetInt("SFXVolume", SFXVolumeValue);
        CardenSave.RequestCheckpoint();
    }

    /// <summary>
    /// Narrows maxVolume to what the sliders can show, then reads each stored level, clamps it,
    /// sets the sliders without notifying, and pushes the levels to the mixer.
    /// </summary>
    void LoadVolumeSettings()
    {
        // With maxVolume 20 and slider maxima of 10, 10 and 15, this gives 10. It never drops
        // below minVolume.
        maxVolume = Mathf.Max(minVolume, Mathf.Min(maxVolume, Mathf.RoundToInt(MasterMusicSlider.maxValue),
            Mathf.RoundToInt(BackgroundMusicSlider.maxValue), Mathf.RoundToInt(SFXMusicSlider.maxValue)));
        MasterVolumeValue = Mathf.Clamp(CardenSave.GetInt("MasterVolume", 10), minVolume, maxVolume);
        BackgroundVolumeValue = Mathf.Clamp(CardenSave.GetInt("BackgroundVolume", 10), minVolume, maxVolume);
        SFXVolumeValue = Mathf.Clamp(CardenSave.GetInt("SFXVolume", 10), minVolume, maxVolume);

        MasterMusicSlider.SetValueWithoutNotify(MasterVolumeValue);
        BackgroundMusicSlider.SetValueWithoutNotify(BackgroundVolumeValue);
        SFXMusicSlider.SetValueWithoutNotify(SFXVolumeValue);

        UpdateVolumeInMixer("Master", MasterVolumeValue);
        UpdateVolumeInMixer("Background", BackgroundVolumeValue);
        UpdateVolumeInMixer("SFX", SFXVolumeValue);
    }

	/// <summary>
	/// Opens the home editor straight into the HQ interior zone. When no editor or no such zone is
	/// available, it opens the editor places page instead.
	/// </summary>
	public void OpenHQEditorFromBook()
    {
        var editor = HomeEditorManager.Instance;
        var zone = editor != null
            ? editor.AvailableFieldGuideZones().FirstOrDefault(z => z.zoneID == "HQInterior")
            : null;
        if(zone == null)
        {
            OpenEditorPlaces();
            return;
        }

        editor.SetInventoryCategory(HomeEditorManager.FurnitureCategory.All);
        // The interior shows walls and roof and faces the back wall before entry is tried.
        zone.interiorView?.ConfigureGuideVisibility(showWalls: true,
            showRoof: true);
        editor.SetWallView(HomeEditorManager.WallView.Back);
        // A failed entry shows its message on the contents entry and keeps the guide open.
        if(!editor.TryEnterAreaFromFieldGuide(zone, out var failure))
        {
            ShowEditorEntryFailure(failure);
            return;
        }
        editor.CloseCatalog();

        // The guide is closed only after a successful entry.
        if(systemManager.Instance != null && systemManager.Instance.IsFieldGuideOpen)
            systemManager.Instance.ToggleFieldGuide();
    }

    /// <summary>
    /// Resets the guide, then prepares and shows the editor places spread as page 9.
    /// </summary>
    public void OpenEditorPlaces()
    {
        ResetFieldGuideState();
        currentPage = 9;
        PrepareSection(GuidebookSection.Editor);
        ShowSection(GuidebookSection.Editor);
    }

    /// <summary>
    /// Builds a spread's contents before it is shown. The spread root is activated for the work and
    /// then restored to its previous active state, even if preparation throws. Quests have their
    /// own preparation path.
    /// </summary>
    public void PrepareSection(GuidebookSection section)
    {
        if(section == GuidebookSection.Quests)
        {
            PrepareQuestPage();
            return;
        }

        var root = spreadBook?.Find(section)?.root;
        if(root == null) return;
        bool wasActive = root.activeSelf;
        try
        {
            root.SetActive(true);
            // Sections ordered at or after Music in the enum also get the shared settings
            // preparation.
            if(section >= GuidebookSection.Music)
                GuidebookSettingsPresentation.Prepare(this, section);
            switch(section)
            {
                case GuidebookSection.Editor:
                    var editor = GetComponent<GuidebookEditorPage>();
                    if(editor == null) editor = gameObject.AddComponent<GuidebookEditorPage>();
                    editor.Prepare(this);
                    break;
                case GuidebookSection.Contents:
                    GuidebookCollectionsPage.RenameContents(this);
                    HighlightCurrentItem();
                    break;
                case GuidebookSection.CardVault:
                    var collections = GetComponent<GuidebookCollectionsPage>();
                    if(collections == null)
                        collections = gameObject.AddComponent<GuidebookCollectionsPage>();
                    collections.Prepare(this);
                    break;
                case GuidebookSection.Recipes:
                    var recipes = GetComponent<GuidebookRecipeBrowser>();
                    if(recipes == null) recipes = gameObject.AddComponent<GuidebookRecipeBrowser>();
                    recipes.Prepare(this);
                    break;
                case GuidebookSection.Gallery:
                    PhotographyLogicScript?.LoadPhotosForCurrentPage();
                    UpdateGalleryPhotoLabels();
                    UpdateGalleryPageNumbers();
                    if(totalPhotoCount != null)
                        totalPhotoCount.text = PolaroidPhotoManagerScript.GalleryPhotoPaths.Count.ToString();
                    for(int i = 0; i < galleryMenu.Count; i++)
                        if(galleryMenu[i] != null) galleryMenu[i].SetActive(i == gallerySelected);
                    break;
                case GuidebookSection.Settings:
                    HighlightCurrentSettingsItem();
                    break;
                case GuidebookSection.Music:
                    if(SettingsMusicPanel != null) SettingsMusicPanel.SetActive(true);
                    StyleMusicSlider(MasterMusicSlider);
                    StyleMusicSlider(BackgroundMusicSlider);
                    StyleMusicSlider(SFXMusicSlider);
                    HighlightCurrentMusicSubItem();
                    break;
                case GuidebookSection.Controls:
                    if(controlsPage == null) controlsPage = GuidebookControlsPage.Create(this);
                    controlsPage.PreparePage();
                    break;
            }
            // The canvas update, layout rebuilds and text mesh updates happen while the root is
            // active, so the spread appears fully built when it is shown.
            EnsureGuideRaycasters(root);
            Canvas.ForceUpdateCanvases();
            foreach(var rect in root.GetComponentsInChildren<RectTransform>(true))
                if(rect.GetComponent<LayoutGroup>() != null) LayoutRebuilder.ForceRebuildLayoutImmediate(rect);
            foreach(TMP_Text text in root.GetComponentsInChildren<TMP_Text>(true))
                text.ForceMeshUpdate(true);
        }
        finally
        {
            root.SetActive(wasActive);
        }
    }
    /// <summary>
    /// Rebuilds the quest list and sets its scroll position while the quests root is temporarily
    /// active, then restores the root's active state.
    /// </summary>
    public void PrepareQuestPage()
    {
        var questsRoot = spreadBook != null ? spreadBook.Find(GuidebookSection.Quests)?.root : null;
        bool wasActive = questsRoot != null && questsRoot.activeSelf;
        // While this is set, HighlightCurrentQuest starts no focus coroutine, because the root may
        // be switched off again straight away. The scroll position is set directly below instead.
        preparingQuestPage = true;
        try
        {
            if(questsRoot != null)
                questsRoot.SetActive(true);
            // The quest log UI is the one whose listTransform is questContent. It is found once
            // and cached.
            if(questLogUI == null)
            {
                questLogUI = FindObjectsByType<UI_QuestLog>(FindObjectsInactive.Include,
                        FindObjectsSortMode.None)
                    .FirstOrDefault(log => log.listTransform == questContent);
            }
            questLogUI?.PreparePage();
            RefreshQuestList();
            Canvas.ForceUpdateCanvases();
            if(questContent != null) LayoutRebuilder.ForceRebuildLayoutImmediate(questContent);
            if(questScrollRect != null)
            {
                questScrollRect.StopMovement();
                questScrollRect.verticalNormalizedPosition = QuestScrollPosition();
            }
            if(questsRoot != null)
                foreach(TMP_Text text in questsRoot.GetComponentsInChildren<TMP_Text>(true))
                    text.ForceMeshUpdate(true);
        }
        finally
        {
            preparingQuestPage = false;
            if(questsRoot != null)
                questsRoot.SetActive(wasActive);
        }
    }

    /// <summary>
    /// Maps the selected row to a vertical scroll position where 1 is the top. With 5 quests and
    /// row 2 selected, the result is 1 - 2/4 = 0.5. A list of one row or none gives 1.
    /// </summary>
    float QuestScrollPosition()
    {
        return questList.Count > 1
            ? 1f - Mathf.Clamp01(questSelected / (float)(questList.Count - 1))
            : 1f;
    }

    /// <summary>
    /// Rebuilds questList from questParent's children with the current filter. Rows that pass are
    /// refreshed and shown, and rows that fail are hidden. Children with no entry or quest data are
    /// left untouched.
    /// </summary>
    public void RefreshQuestList()
    {
        QuestPagePolish.ApplyCount(this);
        // Remembers the selected quest's data so the selection follows that quest after the filter
        // changes.
        QuestSO previous = questSelected >= 0 && questSelected < questList.Count &&
                           questList[questSelected] != null
            ? questList[questSelected].GetComponent<QuestLogEntry>()?.questData
            : null;
        questList.Clear();
        foreach (Transform child in questParent)
        {
            QuestLogEntry entry = child.GetComponent<QuestLogEntry>();
            if(entry == null || entry.questData == null) continue;
            bool visible = ShouldShowQuest(entry.questData, currentQuestFilter);
            if(visible) entry.SetQuest(entry.questData);
            child.gameObject.SetActive(visible);
            if(visible) questList.Add(child.gameObject);
        }
        // If the remembered quest is no longer visible, selection returns to the first row.
        int restored = previous != null
            ? questList.FindIndex(x => x.GetComponent<QuestLogEntry>().questData == previous)
            : -1;
        questSelected = restored >= 0 ? restored : 0;

        // An empty list puts focus on the footer, and the details below are cleared.
        isNavigatingFooter = questList.Count == 0;
        questFooterSelected = 0;
        HighlightCurrentFooterButton();

        if (questList.Count > 0)
        {
            HighlightCurrentQuest();
        }
        else
        {
            // Reset display to blank/default state
            questPhoto.sprite = defaultQuestPhoto;
            questDetailsScript.ClearDetails();
            if (questGiverLabel != null) questGiverLabel.text = "";
            if (coinRewardLabel1 != null) coinRewardLabel1.text = "";
            if (coinRewardLabel2 != null) coinRewardLabel2.text = "";
        }
        //Page number for quests
        questTotalCount.text = questList.Count.ToString();
    }

    /// <summary>
    /// A quest is shown only when it is unlocked. Active needs enabled and not complete, Completed
    /// needs complete, and All needs enabled or complete.
    /// </summary>
    public static bool ShouldShowQuest(QuestSO quest, QuestFilter filter)
    {
        bool unlocked = QuestManager.IsQuestUnlocked(quest);
        bool visible = unlocked && (filter == QuestFilter.Active ? quest.QuestEnabled && !quest.IsQuestComplete :
            filter == QuestFilter.Completed ? quest.IsQuestComplete :
            filter == QuestFilter.All && (quest.QuestEnabled || quest.IsQuestComplete));
        return visible;
    }

    /// <summary>
    /// Highlights the selected row, or no row while the footer has focus. For the selected quest it
    /// fills in details, giver, coin rewards, portrait and progress bar, then scrolls to the row on
    /// the next frame.
    /// </summary>
    private void HighlightCurrentQuest()
    {
        if(questList.Count == 0) return;

        for (int i = 0; i < questList.Count; i++)
        {
            // Highlight only when not currently navigating the footer
            bool selected = !isNavigatingFooter && (i == questSelected);
            var entry = questList[i].GetComponent<QuestLogEntry>();
            entry?.SetHighlighted(selected);
        }

        // Only update details/photo if we’re navigating in the list (not the footer)
        if (isNavigatingFooter)
            return;

        // Clamp the selectedIndex to avoid NullReference
        questSelected = Mathf.Clamp(questSelected, 0, questList.Count - 1);
        // questSelected has just been clamped, so this index is within the list.
        var selectedEntry = questList[questSelected].GetComponent<QuestLogEntry>();
        if (selectedEntry != null && selectedEntry.questData != null)
        {
            questDetailsScript.ShowDetails(selectedEntry.questData);
            // The same coin amount goes to both labels.
            questGiverLabel.text = selectedEntry.questData.QuestGiverName;
            // Set coin amount on left and right
            int coinAmount = selectedEntry.questData.coinCount;

            // Left coin label
            if (coinRewardLabel1 != null)
                coinRewardLabel1.text = "+" + coinAmount;

            // Right coin label
            if (coinRewardLabel2 != null)
                coinRewardLabel2.text = "+" + coinAmount;


            // Set the quest portrait
            if (questPhoto != questDetailsScript.NPCCardImage && questPhoto != questDetailsScript.giverSticker)
            {
                // The portrait is set only when questPhoto is not one of the images QuestDetails
                // already manages.
                questPhoto.sprite = questDetailsScript.GiverIcon(selectedEntry.questData);
            }
            // Update the bottomright quest progress bar
            if (questProgressBar != null)
            {
                questProgressBar.SetQuest(selectedEntry.questData);
            }
        }
        // Any earlier focus coroutine and scroll tween are stopped, so quick moves do not fight
        // over the scroll position.
        if(questFocus != null) StopCoroutine(questFocus);
        questFocus = null;
        DOTween.Kill(this, false);
        if(!preparingQuestPage && isActiveAndEnabled)
            questFocus = StartCoroutine(FocusQuestNextFrame(questList[questSelected].GetComponent<RectTransform>()));
    }

    Coroutine questFocus;
    UI_QuestLog questLogUI;

    /// <summary>
    /// Waits one frame so layout can settle. Then, if the guide is still on the quests page and the
    /// row is still listed, the scroll tweens to the selected row over 0.2 seconds.
    /// </summary>
    IEnumerator FocusQuestNextFrame(RectTransform target)
    {
        yield return null;
        if(!CanUseGuide || currentPage != 2 || target == null || questScrollRect == null) yield break;
        Canvas.ForceUpdateCanvases();
        if(questList.IndexOf(target.gameObject) < 0) yield break;
        float normalized = QuestScrollPosition();
        DOTween.Kill(this, false);
        // The tween's target is this component, so DOTween.Kill(this) elsewhere cancels it.
        DOTween.To(() => questScrollRect.verticalNormalizedPosition,
                x => questScrollRect.verticalNormalizedPosition = x, normalized, 0.2f)
            .SetEase(Ease.OutCubic).SetTarget(this);
    }


    /// <summary>
    /// Shows the open grid page as a two-page spread number. With 6 slots and index 8, the left
    /// page is 8 / 6 * 2 + 1 = 3 and the right page is 4.
    /// </summary>
    private void UpdateGalleryPageNumbers()
    {
        // Calls to update the labels
        UpdateGalleryPhotoLabels();
        // Calculate which page (1-based) we're currently viewing
        int currentGalleryPage = PhotographyLogicScript.MasterGalleryIndex / Mathf.Max(1, galleryMenu.Count) * 2 + 1;
        int nextGalleryPage = currentGalleryPage + 1;

        // Update labels to show proper page numbers
        pageCount1.text = currentGalleryPage.ToString();
        pageCount2.text = nextGalleryPage.ToString();
    }

    /// <summary>
    /// Finds the card under the vault's selected slot and shows its preview and yes/no flags. An
    /// out-of-range index or a null card clears the preview instead.
    /// </summary>
    public void DebugSelectedCardData()
    {
        // With 12 cards per page, page 2 and slot 3, this gives 27.
        int globalIndex = cardVaultScript.currentPage * cardVaultScript.cardsPerPage + cardVaultScript.currentSelectedSlot;

        if (globalIndex < 0 || globalIndex >= cardVaultScript.allCards.Count)
        {
            ClearCardPreview();
            return;
        }
        CardID selectedCard = cardVaultScript.allCards[globalIndex];

        if (selectedCard == null)
        {
            ClearCardPreview();
            return;
        }
        ChangeCardPreview(selectedCard, globalIndex);
        ApplyBoolDisplay("isUnlocked", !selectedCard.isLocked);
        ApplyBoolDisplay("isBreakable", selectedCard.isBreakable);
        ApplyBoolDisplay("isStackable", selectedCard.isStackable);
        ApplyBoolDisplay("isCraftable", cardVaultScript.RecipeFor(selectedCard) != null);
        ApplyBoolDisplay("isUpgradable", selectedCard.isUpgradable);
    }

    /// <summary>
    /// Swaps the card preview with a short drop, fade and rise. The preview root is resolved once,
    /// with its rest position recorded and a CanvasGroup added if needed.
    /// </summary>
    void ChangeCardPreview(CardID card, int index)
    {
        if(previewCardImage == null) return;
        if(previewRoot == null)
        {
            previewRoot = previewCardTransform != null ?
            previewCardTransform.parent as RectTransform :
            previewCardImage.transform.parent as RectTransform;
            if(previewRoot == null)
            {
                ApplyCardPreviewArtwork(card);
                return;
            }
            previewRest = previewRoot.anchoredPosition;
            previewGroup = previewRoot.GetComponent<CanvasGroup>();
            if(previewGroup == null) previewGroup = previewRoot.gameObject.AddComponent<CanvasGroup>();
        }
        // When the game is not playing, the component or root is inactive, or nothing was
        // requested yet, the artwork is applied at once and no animation plays.
        if(!Application.isPlaying || !isActiveAndEnabled || !previewRoot.gameObject.activeInHierarchy || requestedPreviewCard == null)
        {
            ResetCardPreviewTransition();
            requestedPreviewCard = card;
            requestedPreviewIndex = index;
            ApplyCardPreviewArtwork(card);
            return;
        }
        // Asking again for the same card and index only reapplies the artwork when no transition
        // is running, since a running transition applies it from its callback.
        if(requestedPreviewIndex == index && requestedPreviewCard == card)
        {
            if(previewTransition == null || !previewTransition.IsActive()) ApplyCardPreviewArtwork(card);
            return;
        }
        // When both the old and the new card have idNumber 133, only the request is recorded and
        // no artwork changes.
        if(requestedPreviewCard.idNumber == 133 && card.idNumber == 133)
        {
            requestedPreviewIndex = index;
            requestedPreviewCard = card;
            return;
        }
        previewTransition?.Kill();
        requestedPreviewCard = card;
        requestedPreviewIndex = index;
        // Dividing by the parent's scale keeps the visible drop near 18 units. At a parent scale
        // of 0.5, the root moves 36 local units. The minimum of 0.001 prevents division by zero.
        float animationScale = Mathf.Max(0.001f, Mathf.Abs(previewRoot.parent.localScale.y));
        Vector2 lowered = previewRest + Vector2.down * (18f / animationScale);
        // The sequence runs on unscaled time, so it still plays when the game is paused.
        previewTransition = DOTween.Sequence().SetUpdate(true);
        // Over 0.16 seconds the root lowers and fades out. The new artwork is swapped in, and over
        // 0.22 seconds the root rises back to rest and fades in. Disabling the root completes and
        // kills the sequence.
        previewTransition.Append(previewRoot.DOAnchorPos(lowered, 0.16f).SetEase(Ease.InSine))
            .Join(previewGroup.DOFade(0f, 0.16f).SetEase(Ease.InSine))
            .AppendCallback(() => ApplyCardPreviewArtwork(card))
            .Append(previewRoot.DOAnchorPos(previewRest, 0.22f).SetEase(Ease.OutCubic))
            .Join(previewGroup.DOFade(1f, 0.22f).SetEase(Ease.OutSine))
            .SetLink(previewRoot.gameObject, LinkBehaviour.CompleteAndKillOnDisable)
            .OnComplete(() =>
            {
                previewRoot.anchoredPosition = previewRest;
                previewGroup.alpha = 1f;
                previewTransition = null;
            });
    }

    /// <summary>
    /// Positions, sizes, scales and rotates the preview image from the card's vault layout, then
    /// fits the artwork inside the card and colours the background.
    /// </summary>
    void ApplyCardPreviewArtwork(CardID card)
    {
        if(card == null || previewCardImage == null) return;
        previewCardImage.enabled = true;
        previewCardImage.sprite = card.cardNormal;
        var rect = previewCardImage.rectTransform;
        rect.sizeDelta = card.vaultLayout.WidthHeight;
        rect.anchoredPosition = card.vaultLayout.anchoredPos;
        rect.localScale = new Vector3(card.vaultLayout.Scale.x, card.vaultLayout.Scale.y, 1f);
        rect.localEulerAngles = new Vector3(0f, 0f, card.vaultLayout.ZRotation);
        FieldGuideCardVaultLogic.FitArtworkInsideCard(previewCardImage, card);
        if(previewBackgroundImage != null)
        {
            previewBackgroundImage.enabled = true;
            previewBackgroundImage.color = card.vaultLayout.imageColor;
        }
    }

    /// <summary>
    /// Stops any transition, puts the root back at rest at full opacity, and forgets the last
    /// request, so the next preview appears without animation.
    /// </summary>
    void ResetCardPreviewTransition()
    {
        previewTransition?.Kill();
        previewTransition = null;
        if(previewRoot != null) previewRoot.anchoredPosition = previewRest;
        if(previewGroup != null) previewGroup.alpha = 1f;
        requestedPreviewCard = null;
        requestedPreviewIndex = -1;
    }

    /// <summary>
    /// Hides the preview card, its background and every yes/no image.
    /// </summary>
    void ClearCardPreview()
    {
        ResetCardPreviewTransition();
        if(previewCardImage != null)
        {
            previewCardImage.sprite = null;
            previewCardImage.enabled = false;
        }
        if(previewBackgroundImage != null)
            previewBackgroundImage.enabled = false;
        foreach (var display in boolDisplays)
        {
            if (display != null && display.targetImage != null)
                display.targetImage.enabled = false;
        }
    }

    // ==================== Helper for bool & Image ====================

    private void ApplyBoolDisplay(string boolName, bool value)
    {
        // A missing row or image only logs. The rest of the card's flags are still applied by the
        // caller.
        BoolDisplayUI display = boolDisplays.Find(x => x.label == boolName);
        if (display == null)
        {
            Debug.LogWarning("No BoolDisplayUI setup for: " + boolName);
            return;
        }
        if (display.targetImage == null)
        {
        	Debug.LogWarning(boolName + " image reference is NULL.");
            return;
        }
        // When the pill sprite loads, both sprites are replaced by it, so the state shows only
        // through colour: green for true and red for false.
        var pill = Resources.Load<Sprite>("UI/HomeEditorControlPill");
        if(pill != null)
        {
            display.trueSprite = pill;
            display.falseSprite = pill;
        }
        display.targetImage.sprite = value ? display.trueSprite : display.falseSprite;
        display.targetImage.type = Image.Type.Simple;
        display.targetImage.preserveAspect = true;
        display.targetImage.color = value
            ? new Color(0.22f, 0.65f, 0.36f, 1f)
            : new Color(0.87f, 0.2f, 0.19f, 1f);
        // The night tint is switched off so it does not change the green and red state colours.
        var tint = display.targetImage.GetComponent<DialogueArtworkNightTint>();
        if(tint != null) tint.enabled = false;
        Transform row = display.targetImage.transform.parent;
        // In the image's parent row, the Circle sprite is hidden and the BackGround Square is
        // lightened.
        var circle = row.Find("Circle")?.GetComponent<SpriteRenderer>();
        if(circle != null) circle.enabled = false;
        var square = row.Find("BackGround Square")?.GetComponent<SpriteRenderer>();
        if(square != null) square.color = new Color(0.88f, 0.88f, 0.88f, 0.85f);
        display.targetImage.enabled = true;
    }

    /// <summary>
    /// True only inside PrepareQuestPage.
    /// </summary>
    bool preparingQuestPage;

    Coroutine editorEntryNotice;
    TMP_Text editorEntryLabel;
    /// <summary>
    /// Label state saved by ShowEditorEntryFailure so ClearEditorEntryFailure can restore it
    /// exactly.
    /// </summary>
    string editorEntryOriginalText;
    bool editorEntryOriginalAutoSize;
    float editorEntryOriginalMinSize;
    float editorEntryOriginalFontSize;

    /// <summary>
    /// Shows an editor entry failure on the label of the fifth contents entry, the one that opens
    /// the HQ editor. Auto-sizing lets long messages fit, and the original text and sizes come back
    /// after five seconds.
    /// </summary>
    void ShowEditorEntryFailure(string message)
    {
        ClearEditorEntryFailure();
        if(MainMenu == null || MainMenu.Count <= 4 || MainMenu[4] == null) return;
        editorEntryLabel = MainMenu[4].transform.parent.GetComponentInChildren<TMP_Text>(true);
        if(editorEntryLabel == null) return;
        editorEntryOriginalText = editorEntryLabel.text;
        editorEntryOriginalAutoSize = editorEntryLabel.enableAutoSizing;
        editorEntryOriginalMinSize = editorEntryLabel.fontSizeMin;
        editorEntryOriginalFontSize = editorEntryLabel.fontSize;
        editorEntryLabel.enableAutoSizing = true;
        editorEntryLabel.fontSizeMin = Mathf.Min(18f, editorEntryLabel.fontSizeMin);
        editorEntryLabel.text = message;
        editorEntryNotice = StartCoroutine(RestoreEditorEntryFailure());
    }

    IEnumerator RestoreEditorEntryFailure()
    {
        // Realtime wait, so the message still clears when time is scaled or paused.
        yield return new WaitForSecondsRealtime(5f);
        ClearEditorEntryFailure();
    }

    /// <summary>
    /// Stops the timer and restores the label's text and sizing. Calling it when nothing is shown
    /// does nothing.
    /// </summary>
    void ClearEditorEntryFailure()
    {
        if(editorEntryNotice != null) StopCoroutine(editorEntryNotice);
        editorEntryNotice = null;
        if(editorEntryLabel != null)
        {
            editorEntryLabel.text = editorEntryOriginalText;
            editorEntryLabel.enableAutoSizing = editorEntryOriginalAutoSize;
            editorEntryLabel.fontSizeMin = editorEntryOriginalMinSize;
            editorEntryLabel.fontSize = editorEntryOriginalFontSize;
        }
        editorEntryLabel = null;
    }

    /// <summary>
    /// Returns the guide to the contents page and clears every selection, sub-mode, pending
    /// confirmation and enlarged photo.
    /// </summary>
    public void ResetFieldGuideState()
    {
        // The editor notice and photo removal are finished before StopAllCoroutines. Stopping
        // their coroutines first would leave the label text replaced and the removal flags set.
        ClearEditorEntryFailure();
        FinishGalleryPhotoRemoval();
        // The spread book resets to contents only when the guide is not open and the book is not
        // already closing.
        if(spreadBook != null && !spreadBook.IsClosing)
        {
            if(systemManagerScript == null || !systemManagerScript.IsFieldGuideOpen)
                spreadBook.ResetToContents();
        }
        if(controlsPage != null) controlsPage.Hide();
        quitConfirmationPending = false;
        // Also ends the quest focus coroutine and scroll tween, so no stale scroll runs after the
        // reset.
        StopAllCoroutines();
        DOTween.Kill(this, false);
        isNavigatingFooter = false;
        questFooterSelected = 0;
        HighlightCurrentFooterButton();

        if(SettingsMusicPanel != null)
            SettingsMusicPanel.SetActive(false);

        if(SettingsControllerConfigPanel != null)
            SettingsControllerConfigPanel.SetActive(false);

        foreach(GameObject option in MusicSubMenuOptions)
        {
            if(option != null)
                option.SetActive(false);
        }

        currentPage = 1;
        page1Selected = 0;
        questSelected = 0;
        settingsSelected = 0;
        musicSubSelected = 0;
        CancelPhotoDelete();
        if(PhotographyLogicScript.galleryPhotoHUD != null)
            PhotographyLogicScript.galleryPhotoHUD.transform.DOKill(false);
        gallerySelected = 0;
        enlargedPhotoSelected = 1;
        isViewingPhoto = false;
        isAwaitingDeleteConfirmation = false;
        isNavigatingControllerScheme = false;
        isNavigatingMusicSettings = false;
        trashConfirmHUD.SetActive(false);
        if(PhotographyLogicScript.galleryPhotoHUD != null)
            PhotographyLogicScript.galleryPhotoHUD.SetActive(false);

        # region FieldGuide Quest Page & Details Reset
        // The quest list is rebuilt only when the spread book's contents cover, quest parent and
        // details script are all present.
        if(spreadBook != null && spreadBook.contentsCover != null && questParent != null && questDetailsScript != null)
        {
            RefreshQuestList();
            // Overrides the footer focus that RefreshQuestList sets when the list is empty, so the
            // quests page opens with the list focused.
            isNavigatingFooter = false;
        }
        #endregion

        HighlightCurrentItem();

        Debug.Log("Field Guide Fully Reset");
    }

    /// <summary>
    /// Only writes a log line.
    /// </summary>
    void OnButtonPressed(InputAction.CallbackContext context)
    {
        Debug.Log("Button Pressed");
    }
}
