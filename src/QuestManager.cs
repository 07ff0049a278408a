using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Scene-wide quest authority: accepts quests into the log, credits collected items against their
/// requirements, completes and rewards them, and keeps each quest's progress in the save.
/// </summary>
public class QuestManager : MonoBehaviour
{
    public static QuestManager Instance { get; private set; }

    public List<QuestSO> activeQuests = new List<QuestSO>();

    // "Quest.Active." is also cleared by the systems that withdraw a quest.
    static string ActiveKey(QuestSO quest) => "Quest.Active." + quest.RewardId;
    static string CompletedKey(QuestSO quest) => "Quest.Completed.v1." + quest.RewardId;
    static string ProgressKey(QuestSO quest) => "Quest.Progress.v1." + quest.RewardId;

    private void Awake()
    {
        if (Instance != null && Instance != this) { Destroy(gameObject); return; }
        Instance = this;
    }

    // The quests the story hands out from Resources: Cecil's activities and the island journey's steps.
    static readonly string[] ResourceQuests = {
        "CecilPhaseTwo/Quest32", "CecilPhaseTwo/Quest35", "CecilPhaseTwo/Quest45", "CecilPhaseTwo/Quest49",
        "CecilPhaseTwo/Quest59", "CecilPhaseTwo/Quest70", "CecilPhaseTwo/Quest76", "CecilPhaseTwo/Quest88",
        "CecilVisits/Quest1", "CecilVisits/Quest2", "CecilVisits/Quest3", "CecilVisits/Quest4",
        "IslandJourney/Quest0", "IslandJourney/Quest1", "IslandJourney/Quest2", "IslandJourney/Quest3",
        "IslandJourney/Quest4", "IslandJourney/Quest5", "IslandJourney/EveningOuting", "IslandJourney/BridgeSurvey",
        "IslandJourney/RequiredActivities"
    };

    // Quests that the scene's givers or the story handed out come back active on a load, with their saved progress.
    private void Start()
    {
        var quests = new List<QuestSO>();
        foreach (QuestGiver giver in FindObjectsByType<QuestGiver>(FindObjectsSortMode.None))
            foreach (QuestEntry entry in giver.quests)
                if (entry != null) quests.Add(entry.quest);
        foreach (string path in ResourceQuests) quests.Add(Resources.Load<QuestSO>(path));
        foreach (QuestSO quest in quests)
            if (quest != null && CardenSave.GetInt(ActiveKey(quest), 0) == 1)
                AcceptQuest(quest);
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    public static bool HasCompletedQuest(QuestSO quest) =>
        quest != null && (quest.IsQuestComplete || CardenSave.GetInt(CompletedKey(quest), 0) != 0);

    /// <summary>A quest shows in the log once it was handed out (and not withdrawn) or completed.</summary>
    public static bool IsQuestUnlocked(QuestSO quest) =>
        quest != null && (HasCompletedQuest(quest) || CardenSave.GetInt(QuestUnlockProgress.Key(quest), 0) == 1);

    /// <summary>
    /// Safe to call every tick: the first call of a session restores the saved progress, later
    /// calls only re-enable the quest.
    /// </summary>
    public static void AcceptQuest(QuestSO quest)
    {
        if (quest == null || Instance == null) return;
        bool fresh = !Instance.activeQuests.Contains(quest) && !quest.IsQuestComplete;
        if (fresh) Restore(quest);
        quest.QuestEnabled = true;
        bool announced = CardenSave.GetInt(QuestUnlockProgress.Key(quest), 0) == 1;
        if (!CardenSave.WritesSuspended)
        {
            CardenSave.SetInt(QuestUnlockProgress.Key(quest), 1);
            CardenSave.SetInt(ActiveKey(quest), 1);
            QuestIntroductions.Record(quest);
        }
        if (!quest.IsQuestComplete && !Instance.activeQuests.Contains(quest)) Instance.activeQuests.Add(quest);
        QuestLog.Instance?.AddQuest(quest);
        if (!announced && !quest.IsQuestComplete) NotificationManager.Instance?.PlayQuestNotificationStarted();
        if (fresh) Instance.CheckCompletion(quest);
    }

    static void Restore(QuestSO quest)
    {
        if (CardenSave.GetInt(CompletedKey(quest), 0) != 0)
        {
            quest.IsQuestComplete = true;
            quest.dayCompleted = CardenSave.GetInt(CompletedKey(quest) + ".Day", -1);
        }
        string[] amounts = CardenSave.GetString(ProgressKey(quest), "").Split(',');
        for (int i = 0; i < quest.requirements.Count && i < amounts.Length; i++)
            if (int.TryParse(amounts[i], out int amount))
                quest.requirements[i].currentAmount = Mathf.Max(quest.requirements[i].currentAmount, amount);
    }

    static void SaveProgress(QuestSO quest)
    {
        if (CardenSave.WritesSuspended) return;
        CardenSave.SetString(ProgressKey(quest), string.Join(",", quest.requirements.ConvertAll(r => r.currentAmount.ToString())));
        CardenSave.RequestCheckpoint();
    }

    /// <summary>Credits every open quest requirement with this item id, capped at its required amount.</summary>
    public void OnItemCollected(string itemId, int amount)
    {
        if (string.IsNullOrEmpty(itemId) || amount <= 0) return;
        foreach (QuestSO quest in activeQuests.ToArray())
        {
            if (quest == null || !quest.QuestEnabled || quest.IsQuestComplete) continue;
            bool changed = false;
            foreach (QuestRequirement requirement in quest.requirements)
            {
                if (requirement.itemId != itemId || requirement.currentAmount >= requirement.requiredAmount) continue;
                requirement.currentAmount = Mathf.Min(requirement.requiredAmount, requirement.currentAmount + amount);
                changed = true;
            }
            if (!changed) continue;
            SaveProgress(quest);
            QuestLog.Instance?.AddQuest(quest);
            CheckCompletion(quest);
        }
    }

    public void RefreshMeetupQuest(QuestSO quest)
    {
        if (quest == null || !CecilMeetupQuests.Sync(quest)) return;
        SaveProgress(quest);
        if (CecilMeetupQuests.Complete(quest)) Complete(quest);
    }

    public void RefreshDockQuest(QuestSO quest)
    {
        if (quest == null || !DockQuestObjectives.Sync(quest)) return;
        SaveProgress(quest);
        CheckCompletion(quest);
    }

    /// <summary>Hands in the delivery cards the quest asks for, once the player holds all of them.</summary>
    public bool TryDeliver(QuestSO quest)
    {
        if (quest == null || !quest.deliveryQuest || quest.IsQuestComplete || !activeQuests.Contains(quest)) return false;
        foreach (QuestRequirement requirement in quest.requirements)
            if (requirement.deliveryCard == null || requirement.deliveryCard.quantity < requirement.requiredAmount) return false;
        foreach (QuestRequirement requirement in quest.requirements)
        {
            requirement.deliveryCard.ConsumeQuantity(requirement.requiredAmount);
            requirement.currentAmount = requirement.requiredAmount;
        }
        Complete(quest);
        return true;
    }

    /// <summary>The quest's giver signs it off: a delivery is handed in, other quests need every requirement met.</summary>
    public bool ConfirmQuest(QuestSO quest, NPCSharedLogic npc)
    {
        if (quest == null || quest.IsQuestComplete || !activeQuests.Contains(quest) || (npc != null && !npc.OwnsQuest(quest))) return false;
        bool done = quest.deliveryQuest ? TryDeliver(quest) : Met(quest) && Complete(quest);
        if (done && npc != null) npc.Celebrate();
        return done;
    }

    static bool Met(QuestSO quest) => quest.requirements.Count > 0 && quest.requirements.TrueForAll(r => r.currentAmount >= r.requiredAmount);

    // Delivery quests finish only when handed in.
    void CheckCompletion(QuestSO quest)
    {
        if (!quest.deliveryQuest && !HasCompletedQuest(quest) && Met(quest)) Complete(quest);
    }

    bool Complete(QuestSO quest)
    {
        if (quest.IsQuestComplete) return false;
        activeQuests.Remove(quest);
        if (QuestLog.Instance != null) QuestLog.Instance.CompleteQuest(quest);
        else { quest.IsQuestComplete = true; if (quest.dayCompleted < 0) quest.dayCompleted = CardenEarningEvents.Day; }
        if (!CardenSave.WritesSuspended)
        {
            CardenSave.SetInt(CompletedKey(quest), 1);
            CardenSave.SetInt(CompletedKey(quest) + ".Day", quest.dayCompleted);
            CardenSave.SetInt(ActiveKey(quest), 0);
        }
        SaveProgress(quest);
        coinFXScript.AwardCoins(quest.coinCount);
        NotificationManager.Instance?.PlayQuestNotificationComplete(quest.questName);
        return true;
    }
}
