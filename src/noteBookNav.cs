/*
 * Drives a notebook menu from Input System callbacks, using two integers: currentPage picks the
 * screen and currentSelection the highlighted entry. OnForward and OnBackward step the selection,
 * clear every highlight, then call the current page's nav method, which turns on one selection bar
 * and wraps the index at either end. OnSelect reads the same pair to push a page number into the
 * animator, switch pages, and show panel pairs through pagePanelLogic. Some choices also toggle
 * the controls HUD through mainHUDAnimationLogic, whose in/out flag flips on each call.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using UnityEngine.Events;

public class noteBookNav : MonoBehaviour
{
    [SerializeField] public ActionMapManager ActionMapScript;
    [SerializeField] public mainHUDAnimationLogic mainHUDAnimationLogicScript;
    public Animator animator;
    /// <summary>
    /// Values used: 0 and 1 for the title page, 2 for the settings list, 3 for the
    /// music/FX/quit/back page, and 55 for the task, collection and quest panels.
    /// </summary>
    public int currentPage = 0;
    /// <summary>
    /// Entries are numbered from 1; 0 and one past the last entry act as wrap markers that the nav
    /// methods replace.
    /// </summary>
    public int currentSelection = 0;

    [Header("Selection Bars")]
    [SerializeField] public GameObject selectCamp;
    [SerializeField] public GameObject selectIdentify;
    [SerializeField] public GameObject selectCollection;
    [SerializeField] public GameObject selectQuests;
    [SerializeField] public GameObject selectSettings;
    [SerializeField] public GameObject selectSettingsBtn;
    [SerializeField] public GameObject selectControls;
    [SerializeField] public GameObject selectAbout;
    [SerializeField] public GameObject selectBack;
    [SerializeField] public Transform ControlsHUD;

    [Header("Settings Page")]
    
    [SerializeField] public GameObject SelectSettingsMusic;
    [SerializeField] public GameObject SelectSettingsFXMusic;
    [SerializeField] public GameObject SelectSettingsQuit;
    [SerializeField] public GameObject SelectSettingsBack;

    [Header("Page 2 and 3 Panels")]
    public int currentLefRightPanel = 0;
    [SerializeField] public GameObject leftSideTasks;
    [SerializeField] public GameObject rightSideTasks;
    [SerializeField] public GameObject leftCollection;
    [SerializeField] public GameObject rightCollection;
    [SerializeField] public GameObject leftQuests;
    [SerializeField] public GameObject rightQuests;

    public void OnSelect(InputAction.CallbackContext context)
    {

        // The callback fires for several input phases, and checking started makes each press act
        // only once.
        if (context.started)
        {

            // Camp
            if (currentPage == 1 || currentPage == 0)
            {

                if (currentSelection == 1)
                {
                    // Selection 1 only clears the animator's Open flag and toggles the controls
                    // HUD; page and selection stay the same.
                    animator.SetBool("Open", false);

                    //HUD animation logic
                    mainHUDAnimationLogicScript.AnimateControls(ControlsHUD);
                }
                
                if (currentSelection == 2)
                {
                    // All three panel choices share animator page 55; which content shows depends
                    // on currentLefRightPanel.
                    animator.SetInteger("CurrentPage", 55);

                    mainHUDAnimationLogicScript.AnimateControls(ControlsHUD);

                    // Must be set before pagePanelLogic runs, because that method reads it to
                    // choose the pair.
                    currentLefRightPanel = 1;
                    pagePanelLogic();
                    currentPage = 55;
                    currentSelection = 0;
                }

                if (currentSelection == 3)
                {
                    animator.SetInteger("CurrentPage", 55);

                    mainHUDAnimationLogicScript.AnimateControls(ControlsHUD);

                    currentLefRightPanel = 2;
                    pagePanelLogic();
                    currentPage = 55;
                    currentSelection = 0;
                }

                //Quests
                if (currentSelection == 4)
                {
                    animator.SetInteger("CurrentPage", 55);

                    mainHUDAnimationLogicScript.AnimateControls(ControlsHUD);

                    // Only the quest branch also switches the input action map.
                    ActionMapScript.questFieldNavMapActive();

                    currentLefRightPanel = 3;
                    pagePanelLogic();
                    currentPage = 55;
                    currentSelection = 0;
                }

                //  set settings page
                if (currentSelection == 5)
                {
                    
                    selectSettings.SetActive(true);

                    currentPage = 2;

                    animator.SetInteger("CurrentPage", 2);

                    // Resetting to 1 before navSettingsPage makes the first settings entry the
                    // highlighted one.
                    currentSelection = 1;

                    navSettingsPage();
                }
            }
            // Settings Page
            else if ((currentPage == 2) && currentSelection != 1)
            {

                // quit
                if (currentSelection == 2)
                {
                    
                    // Selections 2 and 3 both open page 3 with its first entry selected.
                    animator.SetInteger("CurrentPage", 3);
                    currentPage = 3;
                    currentSelection = 1;
                }

                // controls
                if (currentSelection == 3)
                {
                    
                    animator.SetInteger("CurrentPage", 3);
                    currentPage = 3;
                    currentSelection = 1;
                }

                // back
                if (currentSelection == 4)
                {

                    // Page 1 is handled the same as page 0 by the title-page navigation.
                    animator.SetInteger("CurrentPage", 1);
                    currentPage = 1;
                    currentSelection = 1;

                    navTitlePage();
                }

            }
        }
        // last page 
        else if (currentPage == 3)
        {

            if (currentSelection != 1 && currentSelection != 2 && currentSelection != 3)
            {
                
                if (currentSelection == 4)
                {
                    

                    animator.SetInteger("CurrentPage", 2);
                    currentPage = 2;
                    currentSelection = 1;
                    // Re-highlights entry 1 on the settings list after returning from page 3.
                    navSettingsPage();
                }
            }
        }
        // last page 
        else if(currentPage == 55)
        {

            if (currentSelection == 1)
            {

                // Returns from the panel pages to the title page with its first entry highlighted.
                animator.SetInteger("CurrentPage", 0);
                currentPage = 0;
                currentSelection = 1;
                navTitlePage();
                
            }
        }
        
    
    }

    /// <summary>
    /// Moves the highlight up one entry; a step below the first entry wraps to the last. For
    /// example, on the title page 1 becomes 0, and navTitlePage turns that into 5.
    /// </summary>
    public void OnBackward(InputAction.CallbackContext context)
    {
        // move up the page

        if (context.started)
        {
            currentSelection -= 1;
            
            // Clears every bar first, so only the one the nav method turns on stays visible.
            deselectAll();
            
            //do page 1
            if (currentPage == 1 || currentPage == 0)
            {

                navTitlePage();

            }
            //do page 2
            else if (currentPage == 2)
            {
                navSettingsPage();
            }
            //do page 3
            else if (currentPage == 3)
            {
                navFinalPage();
            }
        }
    }
    /// <summary>
    /// Moves the highlight down one entry; for example, on the title page 5 becomes 6, which
    /// navTitlePage wraps to 1.
    /// </summary>
    public void OnForward(InputAction.CallbackContext context)
    {
        // move down the page
        if (context.started)
        {
            currentSelection += 1;
            
            deselectAll();

            //do page 1
            if (currentPage == 1 || currentPage == 0)
            {
                
                navTitlePage();

            }
            //do page 2
            else if (currentPage == 2)
            {
                navSettingsPage();
            }
            //do page 3
            else if (currentPage == 3)
            {
                navFinalPage();
            }
        }
    }

    /// <summary>
    /// Highlights entries 1 to 5; 0 wraps to 5 and 6 wraps to 1, and any other value highlights
    /// nothing.
    /// </summary>
    void navTitlePage()
    {
        // process the current page and selecion
        
        Debug.Log("Using: NoteBook Title Page");
        switch (currentSelection)
        {
            
            default:
                break;

            case 0:
                // last selection of current page
                selectSettings.SetActive(true);
                currentSelection = 5;
                break;

            case 1:
                // start of selection
                
                selectCamp.SetActive(true);
                
                break;
            case 2:
                
                selectIdentify.SetActive(true);
                break;
            case 3:
                
                selectCollection.SetActive(true);
                break;
            case 4:
                
                selectQuests.SetActive(true);
                break;
            case 5:
                
                selectSettings.SetActive(true);
                break;
            case 6:
                // goes beyond last selection of current page
                selectCamp.SetActive(true);
                currentSelection = 1;
                break;
        }

    }

    /// <summary>
    /// Turns off all thirteen selection bars across the title, settings and final pages; the panel
    /// GameObjects are left alone.
    /// </summary>
    void deselectAll()
    {
        selectCamp.SetActive(false);
        selectIdentify.SetActive(false);
        selectQuests.SetActive(false);
        selectSettings.SetActive(false);
        selectCollection.SetActive(false);
        selectSettingsBtn.SetActive(false);
        selectControls.SetActive(false);
        selectAbout.SetActive(false);
        selectBack.SetActive(false);

        SelectSettingsMusic.SetActive(false);
        SelectSettingsFXMusic.SetActive(false);
        SelectSettingsBack.SetActive(false);
        SelectSettingsQuit.SetActive(false);
    }

    /// <summary>
    /// Resets the animator and state to the title page with entry 1 highlighted.
    /// </summary>
    void navPageOne()
    {
        animator.SetInteger("CurrentPage", 0);

        currentPage = 0;
        currentSelection = 1;
        navTitlePage();
    }

    /// <summary>
    /// Highlights settings entries 1 to 4; 0 wraps to 4 and 5 wraps to 1.
    /// </summary>
    void navSettingsPage()
    {
        // process the current page and selecion

        Debug.Log("Using: Settings Page");
        switch (currentSelection)
        {

            default:
                break;

            case 0:
                // last selection of current page
                selectBack.SetActive(true);
                currentSelection = 4;
                break;

            case 1:

                selectSettingsBtn.SetActive(true);
                break;
            case 2:

                selectAbout.SetActive(true);
                break;
            case 3:

                selectControls.SetActive(true);
                break;
            case 4:

                selectBack.SetActive(true);
                break;

            case 5:
                // goes beyond last selection of current page
                selectSettingsBtn.SetActive(true);
                currentSelection = 1;
                break;
        }
    }

    /// <summary>
    /// Same four-entry range and wrapping as navSettingsPage, applied to the final page's bars.
    /// </summary>
    void navFinalPage()
    {
        // process the current page and selecion

        Debug.Log("Using: Final Page");
        switch (currentSelection)
        {

            default:
                break;

            case 0:

                // last selection of current page
                SelectSettingsBack.SetActive(true);
                currentSelection = 4;
                break;

            case 1:

                SelectSettingsMusic.SetActive(true);
                break;
            case 2:

                SelectSettingsFXMusic.SetActive(true);
                break;
            case 3:

                SelectSettingsQuit.SetActive(true);
                break;
            case 4:

                SelectSettingsBack.SetActive(true);
                break;

            case 5:
                // goes beyond last selection
                SelectSettingsMusic.SetActive(true);
                currentSelection = 1;
                break;
        }
    }

    /// <summary>
    /// Hides every panel first, so at most one left/right pair is visible after the call.
    /// </summary>
    void pagePanelLogic()
    {
        
        disablePanels();

        switch (currentLefRightPanel)
        {

            default:
                
                break;

            case 1:

                // Task Page
                leftSideTasks.SetActive(true);
                rightSideTasks.SetActive(true);
                break;

            case 2:

                // Collection Page
                leftCollection.SetActive(true);
                rightCollection.SetActive(true);
                break;

            case 3:

                // Quest Page
                
                leftQuests.SetActive(true);
                rightQuests.SetActive(true);
                break;

        }
    }

    /// <summary>
    /// Hides all six left and right panels of the three panel pages.
    /// </summary>
    void disablePanels()
    {
        // Task Page
        leftSideTasks.SetActive(false);
        rightSideTasks.SetActive(false);

        // Collection Page
        leftCollection.SetActive(false);
        rightCollection.SetActive(false);

        // Quest Page
        leftQuests.SetActive(false);
        rightQuests.SetActive(false);
    }
}
