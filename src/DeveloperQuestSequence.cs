/// <summary>
/// Developer run through the quest line, on while the save flag is set: the current quest is the
/// first one still open, or the one just completed until the next is handed out.
/// </summary>
public static class DeveloperQuestSequence
{
    const string ActiveKey = "Developer.QuestSequence.Active";
    static QuestSO lastCompleted;

    public static bool Active => CardenSave.GetInt(ActiveKey, 0) != 0;

    public static QuestSO Current => Open() ?? lastCompleted;

    public static string Status
    {
        get
        {
            if (!Active) return "Quest sequence off. Load the Quest sequence save point.";
            QuestSO quest = Current;
            if (quest == null) return "No quest open.";
            return quest.questName + (quest.IsQuestComplete ? " - complete." : " - in progress.");
        }
    }

    /// <summary>
    /// Fills every requirement of the open quest (delivery cards included) and has it signed off,
    /// paying its reward as in play.
    /// </summary>
    public static void CompleteAndNext()
    {
        QuestSO quest = Open();
        if (quest == null) return;
        foreach (var requirement in quest.requirements)
        {
            if (quest.deliveryQuest && requirement.deliveryCard != null && requirement.deliveryCard.quantity < requirement.requiredAmount)
                requirement.deliveryCard.AddAcquiredQuantity(requirement.requiredAmount - requirement.deliveryCard.quantity);
            requirement.currentAmount = requirement.requiredAmount;
        }
        if (QuestManager.Instance.ConfirmQuest(quest, null)) lastCompleted = quest;
    }

    static QuestSO Open() =>
        QuestManager.Instance != null ? QuestManager.Instance.activeQuests.Find(q => q != null && !q.IsQuestComplete) : null;
}
