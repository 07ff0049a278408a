/*
 * Runs Ink conversations for a quest giver as a singleton that persists across scene loads.
 * EnterDialogueMode builds a Story from the current quest's Ink asset and switches input to the
 * dialogue action map. Each advance input then steps ContinueStory one line at a time. When the
 * text runs out, up to two choices appear on the yes/no buttons, moved between by forward and
 * backward and picked by confirm. When the story ends with no pending choices, the last picked
 * index decides the outcome: index 0 starts the current quest. ExitDialogueMode then restores the
 * default action map.
 */
using Ink.Runtime;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using System.Linq;

public class DialogManager : MonoBehaviour
{
    public QuestGiver QuestGiverScript;
    /// <summary>
    /// False from entry until the coroutine sets it a frame later, so an advance input in the entry
    /// frame is ignored.
    /// </summary>
    bool dialogueInputReady = false;




    [Header("UI References")]
    [SerializeField] private GameObject dialoguePanel;
    [SerializeField] private GameObject ChoicePanel;
    [SerializeField] private TextMeshProUGUI dialogueText;


    [Header("Choice Buttons")]
    [SerializeField] private GameObject yesButton;
    [SerializeField] private GameObject noButton;

    private TextMeshProUGUI yesText;
    private TextMeshProUGUI noText;
    /// <summary>
    /// Raw text from the last Story.Continue, kept so Update can resolve it again through
    /// DialogueControlText.
    /// </summary>
    private string authoredControlLine;
    /// <summary>
    /// Unscaled time after which Update may refresh again, which throttles refreshes to once every
    /// 0.15 seconds.
    /// </summary>
    private float nextControlRefresh;

    private Story currentStory;//Ink js
    public bool dialogueIsPlaying;

    /// <summary>
    /// Highlighted choice; it is only ever 0 or 1, because forward and backward wrap between those
    /// two values.
    /// </summary>
    private int currentChoiceIndex = 0;

    public static DialogManager Instance { get; private set; }

    private void Update()
    {
        // Unscaled time keeps the refresh running even when Time.timeScale is 0.
        if (!dialogueIsPlaying || Time.unscaledTime < nextControlRefresh)
            return;

        nextControlRefresh = Time.unscaledTime + 0.15f;

        if (authoredControlLine != null)
        {
            string resolved = DialogueControlText.Resolve(authoredControlLine);
            // Comparing first avoids reassigning the TextMeshPro text when nothing changed.
            if (dialogueText.text != resolved)
                dialogueText.text = resolved;
        }

        if (currentStory == null)
            return;

        // Only the first two choices have buttons; any further Ink choices are never shown.
        var choices = currentStory.currentChoices;
        if (yesText != null && choices.Count > 0)
            yesText.text = DialogueControlText.Resolve(choices[0].text);
        if (noText != null && choices.Count > 1)
            noText.text = DialogueControlText.Resolve(choices[1].text);
    }



    public bool HasResponseChoices => dialogueIsPlaying &&
        ((yesButton != null && yesButton.activeInHierarchy) || (noButton != null && noButton.activeInHierarchy));

    /// <summary>
    /// The first instance is kept; any later one destroys its whole GameObject, including other
    /// components on it.
    /// </summary>
    private void Awake()
    {
        // Destroy duplicates
        if (Instance != null && Instance != this)
        {
            Destroy(this.gameObject);
            return;
        }

        Instance = this;
        DontDestroyOnLoad(this.gameObject);
    }
    /// <summary>
    /// Calls ContinueStory even while choices are shown; with no text left, that path only
    /// redisplays the choices and resets the highlight to 0.
    /// </summary>
    public void OnAdvanceDialogue(InputAction.CallbackContext context)
    {
        if (!dialogueIsPlaying)
            return;
        if (!dialogueInputReady)
            return;

        if (context.performed)
        {
            ContinueStory();
        }
    }

    /// <summary>
    /// Wraps 0→1→0 however many choices exist; with a single choice, index 1 can be highlighted,
    /// and confirm then does nothing in MakeChoice.
    /// </summary>
    public void OnForward(InputAction.CallbackContext context)
    {
        if (!dialogueIsPlaying)
            return;

        currentChoiceIndex++;
        if (currentChoiceIndex > 1)
            currentChoiceIndex = 0;
        UpdateChoiceHighlight();
    }

    public void OnBackward(InputAction.CallbackContext context)
    {
        if (!dialogueIsPlaying)
            return;

        currentChoiceIndex--;
        if (currentChoiceIndex < 0)
            currentChoiceIndex = 1;
        UpdateChoiceHighlight();
    }

    private void Start()
    {
        dialogueIsPlaying = false;
        //Ensure yes/no choices are hidden

        if (yesButton != null)
            yesText = yesButton.GetComponentInChildren<TextMeshProUGUI>();
        if (noButton != null)
            noText = noButton.GetComponentInChildren<TextMeshProUGUI>();

        DialogueFontStyle.Apply(dialogueText);
        DialogueFontStyle.ApplyToChildren(dialoguePanel);
        DialogueFontStyle.ApplyToChildren(ChoicePanel);
        DialogueFontStyle.Apply(yesText);
        DialogueFontStyle.Apply(noText);

        if (yesButton != null)
            yesButton.SetActive(false);
        if (noButton != null)
            noButton.SetActive(false);


    }

    /// <summary>
    /// If no QuestGiverScript or Ink asset is set, it logs a warning and returns with dialogue
    /// still off.
    /// </summary>
    public void EnterDialogueMode()
    {
        if (QuestGiverScript == null)
        {
            Debug.LogWarning("No QuestGiverScript assigned!");
            return;
        }

        if (QuestGiverScript.GetCurrentQuestInk() == null)
        {
            Debug.LogWarning("No Ink file found for this quest!");
            return;
        }



        // A fresh Story restarts the Ink from its beginning. Resetting lastChoiceIndex stops a
        // choice from an earlier conversation from starting a quest.
        currentStory = new Story(QuestGiverScript.GetCurrentQuestInk().text);
        lastChoiceIndex = -1;
        dialogueIsPlaying = true;
        dialogueInputReady = false;
        ActionMapManager.Instance?.DialogueMapActive();

        dialoguePanel.SetActive(true);
        // The coroutine flips dialogueInputReady on the next frame, after ContinueStory has shown
        // the first line.
        StartCoroutine(EnableDialogueInputNextFrame());
        ContinueStory();
    }

    private IEnumerator EnableDialogueInputNextFrame()
    {
        yield return null;
        dialogueInputReady = true;
    }






    /// <summary>
    /// Stops the voice, hides the panel and buttons, clears the text, and hands input back to the
    /// default map.
    /// </summary>
    private void ExitDialogueMode()
    {
        CardenDialogueVoice.Stop(this);
        dialogueIsPlaying = false;
        dialoguePanel.SetActive(false);
        dialogueText.text = "";
        if (yesButton != null) yesButton.SetActive(false);
        if (noButton != null) noButton.SetActive(false);
        ActionMapManager.Instance?.EnableDefaultMap();
    }

    /// <summary>
    /// Only buttons with a matching choice are shown; ContinueStory already hid both while the text
    /// was flowing.
    /// </summary>
    private void DisplayYesNoChoices()
    {
        var choices = currentStory.currentChoices;

        // Handle choice 0
        if (choices.Count >= 1 && yesButton != null)
        {
            yesButton.SetActive(true);
            yesText.text = DialogueControlText.Resolve(choices[0].text);
        }

        // Handle choice 1
        if (choices.Count >= 2 && noButton != null)
        {
            noButton.SetActive(true);
            noText.text = DialogueControlText.Resolve(choices[1].text);
        }

        // Start highlight always on first option
        currentChoiceIndex = 0;
        UpdateChoiceHighlight();
    }


    /// <summary>
    /// -1 means no choice was made; at the end of the story, 0 starts the quest and 1 is only
    /// logged.
    /// </summary>
    private int lastChoiceIndex = -1;

    public void OnConfirm(InputAction.CallbackContext context)
    {
        if (context.performed)
        {
            if (!dialogueIsPlaying)
                return;

            MakeChoice(currentChoiceIndex);
        }
    }

    private void UpdateChoiceHighlight()
    {
        if (yesText != null)
            yesText.color = (currentChoiceIndex == 0) ? Color.yellow : Color.white;

        if (noText != null)
            noText.color = (currentChoiceIndex == 1) ? Color.yellow : Color.white;
    }

    /// <summary>
    /// Indices at or beyond the choice count are ignored; for example, with no pending choices, any
    /// confirm is dropped.
    /// </summary>
    private void MakeChoice(int index)
    {
        if (index < currentStory.currentChoices.Count)
        {
            lastChoiceIndex = index;
            currentStory.ChooseChoiceIndex(index);
            // After the choice is applied, ContinueStory shows the text that follows it in the
            // Ink.
            ContinueStory();
        }
    }


    //Advance the Ink Story
    private void ContinueStory()
    {
        // Stopped before every step so the previous line's voice does not overlap the next one.
        CardenDialogueVoice.Stop(this);
        if (currentStory.canContinue)
        {
            authoredControlLine = currentStory.Continue();
            dialogueText.text = DialogueControlText.Resolve(authoredControlLine);
            // Voice plays only for lines that are not blank after resolving.
            if (!string.IsNullOrWhiteSpace(dialogueText.text))
                CardenDialogueVoice.Play(this);
            if (yesButton != null)
            {
                yesButton.SetActive(false);
            }

            if (noButton != null)
            {
                noButton.SetActive(false);
            }
        }
        else
        {
            // No more text. Maybe there are choices!
            if (currentStory.currentChoices.Count > 0)
            {
                ChoicePanel.SetActive(true);
                DisplayYesNoChoices();
                // Leaves dialogue open; only OnConfirm, through MakeChoice, moves the story on
                // from here.
                return; // WAIT for player to pick a choice
            }
            //Branching

            else
            {
                // End of story. Choice 0 shows the notifications, starts and advances the quest,
                // closes the tool, then exits.
                if (lastChoiceIndex == 0)
                {
                    //enter the logic for the first option. In this case the Yes, I'm Sure option.
                    QuestSO currentQuest = QuestGiverScript.GetCurrentQuest();
                    
                    if (currentQuest != null)
                    {   
                        NotificationManager.Instance.ShowQuestDropDown();
                        
                        NotificationManager.Instance.PlayQuestNotificationStarted();

                        QuestGiverScript.StartCurrentQuest();

                        // currentQuest was captured before StartCurrentQuest and
                        // AdvanceToNextQuest, so this log names the quest that was started.
                        Debug.Log("Quest added: " + currentQuest.name);
                        QuestGiverScript.AdvanceToNextQuest();
                    }
                    else
                    {
                        Debug.LogWarning("No QuestSO found for this NPC!");
                    }
                    // Runs even when no quest was found.
                    ToolSystem.Instance.OnClose();

                }
                else if (lastChoiceIndex == 1)
                {
                    //enter the logic for the second option. In this case the No, Let me check... option.
                    Debug.Log("End of NO branch reached!");
                }
                // Reached for any lastChoiceIndex, including -1 when the story ends without
                // offering choices.
                ExitDialogueMode();
            }
        }
    }
}
