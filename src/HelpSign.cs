/*
 * Shows a help or location sign's text in the shared dialog UI. ShowMessage looks up the entry by
 * signId, writes its name and message into MapManager's texts, and starts the panel's horizontal
 * fit. Both public entry points stop while a conversation blocks the menu. They then differ in
 * which button container they show and, for help signs, in setting the help flag and opening the
 * dialog HUD.
 */
using UnityEngine;
using UnityEngine.UI;

public class HelpSign : MonoBehaviour
{
    public int signId = 0;
    public HelpSignsSO helpSignsData;
    public Animator HUDMEnu;
    public GameObject signPanel; //the panel that holds the help menu UI content 
    public GameObject DialogCharacterImage;
    public GameObject DialogSignImage;
    public GameObject BackgroundBubble;
    public GameObject DialogButtonContainer;
    public GameObject helpDialogButtonContainer;

    public void UpdateSignUI()
    {
        var entry = helpSignsData.GetEntryById(signId);

    }


    public void ShowMessage()
    {
        if (CardenPauseMenu.IsConversationBlockingMenu)
        {
            return;
        }

        var entry = helpSignsData.GetEntryById(signId);
        // GetEntryById has already logged the missing ID, so the texts stay as they were.
        if (entry == null)
        {
            return;
        }
        MapManager.Instance.mainText.text = entry.message;
        MapManager.Instance.NameText.text = entry.SignName;

        ResponsivePanelFit panelFit = signPanel != null ? signPanel.GetComponent<ResponsivePanelFit>() : null;
        if (panelFit != null)
        {
            // The centre target is found by child path. The as-cast gives null if that child is
            // not a RectTransform.
            panelFit.horizontalCenterTarget = signPanel.transform.Find("DialogBG/Background") as RectTransform;
            panelFit.horizontalAdditionalTargets = null;
            panelFit.BeginHorizontalPresentation();
        }
    }

    public void ShowFullLocationSign()
    {
        if (CardenPauseMenu.IsConversationBlockingMenu)
        {
            return;
        }
        // The location event is reported with signId before any UI changes.
        CardenEarningEvents.Location(signId);
        UpdateSignUI();
        ShowMessage();
            // The panel is activated even when ShowMessage returned without an entry, showing
            // whatever text it last held.
            signPanel.SetActive(true);
            DialogButtonContainer.SetActive(false);
            helpDialogButtonContainer.SetActive(false);
    }

    public void ShowHelpSign()
    {
        if (CardenPauseMenu.IsConversationBlockingMenu)
        {
            return;
        }
        UpdateSignUI();
        ShowMessage();

        signPanel.SetActive(true);
        DialogButtonContainer.SetActive(false);
        helpDialogButtonContainer.SetActive(true);
        // Marks the help menu as open for MapManager and opens the dialog HUD through its "show"
        // animator bool.
        MapManager.Instance.isHelpMenuActive = true;
        DialogueManager.Instance.DialogHUDAnimator.SetBool("show", true);
    }

}
