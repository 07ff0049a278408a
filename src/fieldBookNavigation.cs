/*
 * Drives a five-slot field book menu from Input System callbacks. Forward and backward presses
 * step currentSlot, let selectedList wrap it, highlight the matching button outline, swap the logo
 * card sprite and play a short card flip. A select press acts on currentSlot to show or hide
 * panels, with the map and quests panels appearing after a one-second delay. Home returns to the
 * index and main panels.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using System.Collections;
using UnityEngine.UI;

public class fieldBookNavigation: MonoBehaviour
{
    public ActionMapManager ActionMapScript;

    /// <summary>
    /// currentSlot is the cursor moved by input; selectedSlot is the last slot selectedList
    /// resolved.
    /// </summary>
    public int currentSlot;
    public int selectedSlot;
    public Animator animator;

    public GameObject button1, button2, button3, button4, button5;
    public Outline outline1, outline2, outline3, outline4, outline5;
    public Image FBLogoCard;
    public Sprite sleepCard, questsCard, collectionsCard, MapCard, closeCard;

    public GameObject bookIndexPanel, mapPanel, QuestsPanel, MainPanel, CollectionPanel;

    //----------------------------------------------------------- This next block is the input system -----------
    public void OnIndexSelect(InputAction.CallbackContext context)
    {
        Debug.Log ("Using: Book Index Panel");
        // Acts only in the started phase, so one press triggers once.
        if (context.started && !context.performed)
        {
            print("Selected: " + selectedSlot + "Current: " + currentSlot);

            switch (currentSlot)
            {
                // Slot 0 is only reached after a forward wrap from 5.
                case 0:
                    mapPanel.SetActive(false);
                    bookIndexPanel.SetActive(true);
                    QuestsPanel.SetActive(true);
                    break;
                case 1:
                    print ("Sleep Selected");
                    defaultPanel();
                    break;
                case 2:
                    print("Map Selected");
                    hideAllPanels();
                    StartCoroutine(delayPanelShow());           
                    break;
                case 3:
                    print ("Quests Selected");
                    hideAllPanels();
                    StartCoroutine(delayPanelShow());
                    ActionMapScript.bookQuestControlsActive();
                    break;
                case 4:
                    print ("Collections Selected");
                    hideAllPanels();
                    CollectionPanel.SetActive(true);
                    break;
                // currentSlot becomes 4 before the default panels show, although the highlighted
                // button is not changed here.
                case 5:
                    currentSlot = 4;
                    print ("Close Selected");
                    defaultPanel();
                    break;
            }
        }

    }

    /// <summary>
    /// Waits one second of scaled time, so the panel does not appear while timeScale is zero. It
    /// acts on currentSlot as it was at the press, not after the wait.
    /// </summary>
    IEnumerator delayPanelShow()
    {
        // Copying the slot makes later cursor moves during the wait irrelevant.
        int slot = currentSlot;
        yield return new WaitForSeconds(1f);
        switch (slot)
        {
                case 1:
                    QuestsPanel.SetActive(true);
                    break;
               case 2:
                    //Current Slot 2 is MAP so we enable the MAP Panel
                    mapPanel.SetActive(true);
                    break;
                case 3:
                    //Current Slot 3 is QUESTS so we enable the Quests Panel
                    QuestsPanel.SetActive(true);
                    break;
        }
    }
    /// <summary>
    /// Clears the flip flag 0.3 scaled seconds later so the next press can set it again.
    /// </summary>
    IEnumerator flipCard()
    {
        yield return new WaitForSeconds(0.3f);
        animator.SetBool("flipDisplayCard", false);
    }

    /// <summary>
    /// CollectionPanel is left as it was.
    /// </summary>
    void defaultPanel()
    {
        bookIndexPanel.SetActive(true);
        MainPanel.SetActive(true);

        mapPanel.SetActive(false);
        QuestsPanel.SetActive(false);
    }

    void hideAllPanels()
    {
        bookIndexPanel.SetActive(false);
        mapPanel.SetActive(false);
        QuestsPanel.SetActive(false);
        MainPanel.SetActive(false);
        CollectionPanel.SetActive(false);
    }
    public void OnIndexBackward(InputAction.CallbackContext context)
    {
        if (context.started && !context.performed)
        {
            print("FieldBook Backward: " + currentSlot);
            // The decrement may reach 0 or -1; selectedList wraps it.
            currentSlot--;
            selectedList();
            animator.SetBool("flipDisplayCard", true);
            StartCoroutine(flipCard());
        }

    }
    public void OnIndexForward(InputAction.CallbackContext context)
    {
        if (context.started && !context.performed)
        {
            print("FieldBook Forward: " + currentSlot);
            currentSlot++;
            selectedList();
            animator.SetBool("flipDisplayCard",true);
            StartCoroutine(flipCard());
        }
    }

    public void OnHome(InputAction.CallbackContext context)
    {
        if (context.started && !context.performed)
        {
            // Hiding everything first also turns off CollectionPanel, which defaultPanel leaves
            // untouched.
            hideAllPanels();
            defaultPanel();
            Debug.Log("Hello!!!");
        }
    }

    /// <summary>
    /// Clears all outlines, then either highlights the slot's button and card or wraps the cursor.
    /// </summary>
    public void selectedList()
    {

        unSelect();
        switch (currentSlot)
        {
            // Reached by going backward from 0; it jumps to 5 without highlighting anything on
            // this press.
            case -1:
                selectedSlot = 0;
                currentSlot = 5;
                break;
            // Going backward from 1 lands here and jumps to 5, but outline5 and closeCard are not
            // set until the next selectedList call.
            case 0:
                currentSlot = 5;
                break;
            case 1:
                 outline1.enabled = true;
                  FBLogoCard.sprite = sleepCard;
                  selectedSlot = 1;
                 break;
            case 2:
                  outline2.enabled = true;
                  FBLogoCard.sprite = MapCard;
                  selectedSlot = 2;
                 break;
            case 3:
                 outline3.enabled = true;
                 FBLogoCard.sprite = questsCard;
                 selectedSlot = 3;
                break;
            case 4:
                 outline4.enabled = true;
                 FBLogoCard.sprite = collectionsCard;
                 selectedSlot = 4;
                break;
            case 5:
                 outline5.enabled = true;
                 FBLogoCard.sprite = closeCard;
                 selectedSlot = 5;
                break;
            // Going forward from 5 lands here: the cursor resets to 0 and the next forward press
            // reaches slot 1.
            case 6:
                selectedSlot = 6;
                currentSlot = 0;
                break;
        }

    }
    /// <summary>
    /// Uses the Outline on each button object, not the outline fields.
    /// </summary>
    void unSelect()
    {
        button1.GetComponent<Outline>().enabled = false;
        button2.GetComponent<Outline>().enabled = false;
        button3.GetComponent<Outline>().enabled = false;
        button4.GetComponent<Outline>().enabled = false;
        button5.GetComponent<Outline>().enabled = false;
    }
}
