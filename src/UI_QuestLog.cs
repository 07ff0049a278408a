/*
 * A quest log page that lists unlocked active and completed quests as buttons and shows the
 * details of the selected quest. While enabled it listens to QuestLog.onQuestChange. Both that
 * event and PreparePage rebuild the rows through SynchronizeRows and redraw the current quest.
 * Rows are kept per quest, destroyed when their quest leaves the list, created from the prefab
 * when missing, and reordered to match. Clicking a row first tries delivery for delivery quests
 * and shows details only when delivery does not happen.
 */
using System.Collections.Generic;

using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UI_QuestLog : MonoBehaviour
{
    [Header("References")]
    public GameObject questInListPrefab;
    public RectTransform listTransform;

    [Header("Quest Detail UI")]
    public RectTransform questDescription;

    public TMP_Text questNameText;
    public TMP_Text questDescriptionText;
    public TMP_Text coinReward;
    public TMP_Text NPCInt;
    public TMP_Text NPCName;
    public Image NPCMainCard;

    public TMP_Text shortDescriptionText;
    public TMP_Text longDescriptionText;

    [Header("NPC Sprites")]
    public Sprite NPC1;

    [Header("NPC Sprites")]
    public Sprite NPC2;

    [Header("NPC Sprites")]
    public Sprite NPC3;

    private List<Button> questButtons = new();

    public QuestSO currentQuest;

    private void OnEnable()
    {
        // Subscribing before PreparePage means changes after the first sync also reach the page,
        // and OnDisable removes the handler.
        QuestLog.onQuestChange += UpdateQuests;
        PreparePage();
    }

    private void OnDisable()
    {
        QuestLog.onQuestChange -= UpdateQuests;
    }

    private void UpdateQuests(List<QuestSO> active, List<QuestSO> completed)
    {
        SynchronizeRows(active, completed);
        if (currentQuest != null) ShowQuestDetails(currentQuest);

        // Refresh the field guide quest list when quest state changes.
        if (FieldGuideNav.Instance != null && FieldGuideNav.Instance.currentPage == 2)
            FieldGuideNav.Instance.RefreshQuestList();
    }

    public void PreparePage()
    {
        if (QuestLog.Instance == null) return;
        SynchronizeRows(QuestLog.Instance.GetActiveQuests(),
            QuestLog.Instance.GetCompletedQuests());
        if (currentQuest != null) ShowQuestDetails(currentQuest);
    }

    private void SynchronizeRows(List<QuestSO> active, List<QuestSO> completed)
    {
        if (listTransform == null || questInListPrefab == null) return;

        // Active quests come first, then completed ones. Duplicates are skipped, so a quest in
        // both lists gets one row.
        var visibleQuests = new List<QuestSO>();
        foreach (var quest in active)
            if (QuestManager.IsQuestUnlocked(quest) && !visibleQuests.Contains(quest))
                visibleQuests.Add(quest);
        foreach (var quest in completed)
            if (QuestManager.IsQuestUnlocked(quest) && !visibleQuests.Contains(quest))
                visibleQuests.Add(quest);

        // Iterating backwards keeps RemoveAt from shifting entries not yet visited.
        for (int i = questButtons.Count - 1; i >= 0; i--)
        {
            var button = questButtons[i];
            var entry = button != null ? button.GetComponent<QuestLogEntry>() : null;
            if (entry != null && visibleQuests.Contains(entry.questData)) continue;

            questButtons.RemoveAt(i);
            if (button == null) continue;
            button.gameObject.SetActive(false);
            // Destroy takes effect at the end of the frame, so the row is hidden and detached at
            // once to drop it from the list layout.
            button.transform.SetParent(null, false);
            Destroy(button.gameObject);
        }

        for (int i = 0; i < visibleQuests.Count; i++)
        {
            var quest = visibleQuests[i];
            var button = questButtons.Find(candidate => candidate != null
                && candidate.GetComponent<QuestLogEntry>()?.questData == quest);
            // A newly created button is already added to questButtons by CreateQuestButton.
            if (button == null) button = CreateQuestButton(quest);
            if (button == null) continue;
            button.GetComponent<QuestLogEntry>()?.SetQuest(quest);
            // The sibling order follows visibleQuests, so active quests appear above completed
            // ones.
            button.transform.SetSiblingIndex(i);
        }
    }

    private Button CreateQuestButton(QuestSO quest)
    {
        GameObject newButton = Instantiate(questInListPrefab, listTransform);
        QuestLogEntry entry = newButton.GetComponent<QuestLogEntry>();
        if (entry != null) entry.SetQuest(quest);
        Button button = newButton.GetComponent<Button>();
        // Only rows with a Button get the click handler and are tracked in questButtons.
        if (button != null)
        {
            button.onClick.AddListener(() =>
            {
                // A successful delivery consumes the click, and the details are not shown.
                if (quest.deliveryQuest && QuestManager.Instance != null
                    && QuestManager.Instance.TryDeliver(quest))
                    return;
                ShowQuestDetails(quest);
            });
            questButtons.Add(button);
        }
        return button;
    }

    private void ShowQuestDetails(QuestSO quest)
    {
        currentQuest = quest;

        questNameText.text = QuestStagePresentation.Title(quest);
        QuestCompletionStyle.Apply(questNameText, quest.IsQuestComplete);
        // When there is no stage summary, the asset's short description is shown.
        shortDescriptionText.text = QuestStagePresentation.Summary(quest) ?? quest.shortDescription;
        longDescriptionText.text = QuestDescriptionPresentation.Format(quest);

        // The coin and NPC name fields are optional. The name, description texts and their titles
        // must be assigned.
        if (coinReward != null) coinReward.text = "+" + quest.coinCount;
        if (NPCName != null) NPCName.text = quest.QuestGiverName;
    }
}
