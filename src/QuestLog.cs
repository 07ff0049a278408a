/*
 * A singleton that holds active and completed quest lists, raising the static onQuestChange with
 * both lists whenever one changes. AddQuest files a quest by its IsQuestComplete flag, pulling it
 * out of the other list. CompleteQuest sets the flag and completion day, then routes through
 * AddQuest. GetQuestAtIndex treats the two lists as one sequence, active first.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class QuestLog : MonoBehaviour
{
    [Header("Quest Data")]
    private List<QuestSO> activeQuests = new List<QuestSO>();
    private List<QuestSO> completedQuests = new List<QuestSO>();

    [Header("UI Prefabs")]
    public GameObject questPrefab;
    public Transform questParent;
public static QuestLog Instance { get; private set; }

/// <summary>
/// Returns the live lists; edits made through them raise no event.
/// </summary>
public List<QuestSO> GetActiveQuests() => activeQuests;
public List<QuestSO> GetCompletedQuests() => completedQuests;
public void RemoveLockedQuests()
{
    int removed = activeQuests.RemoveAll(q => !QuestManager.IsQuestUnlocked(q));
    // Counts are summed so one event covers removals from both lists.
    removed += completedQuests.RemoveAll(q => !QuestManager.IsQuestUnlocked(q));
    if (removed > 0) onQuestChange?.Invoke(activeQuests, completedQuests);
}
public static event Action<List<QuestSO>, List<QuestSO>> onQuestChange;
private void Awake()
{
    // A second instance destroys its whole GameObject, not just this component.
    if (Instance != null && Instance != this) { Destroy(gameObject); return; }
    Instance = this;
}

private void OnDestroy()
{
    if (Instance == this) Instance = null;
}
public void AddQuest(QuestSO quest)
{
    if (quest == null) return;
    var target = quest.IsQuestComplete ? completedQuests : activeQuests;
    var source = quest.IsQuestComplete ? activeQuests : completedQuests;
    // Re-adding a quest already in the right list changes nothing and raises no event.
    bool changed = source.RemoveAll(q => q == quest) > 0;
	if (!target.Contains(quest))
	{
		target.Add(quest);
		changed = true;
	}
	if (changed) onQuestChange?.Invoke(activeQuests, completedQuests);
}

    public void CompleteQuest(QuestSO quest)
    {
        if (quest == null) return;

        quest.IsQuestComplete = true;
        // A negative day means not yet recorded, so the first completion day is kept.
        if (quest.dayCompleted < 0) quest.dayCompleted = CardenEarningEvents.Day;
		AddQuest(quest);
    }

    public QuestSO GetQuestAtIndex(int index)
    {
        if (index < 0) return null;
        if (index < activeQuests.Count) return activeQuests[index];
        // E.g. with 2 active and 3 completed quests, index 3 maps to completed[1] and index 5
        // returns null.
        index -= activeQuests.Count;

        if (index >= completedQuests.Count) return null;
        return completedQuests[index];
    }

    public List<QuestSO> GetTodaysQuests()
    {
		List<QuestSO> output = new List<QuestSO>();
		int today = CardenEarningEvents.Day;
		// Only completed quests finished on the current day are returned.
		foreach (var q in completedQuests)
			if (q != null && q.IsQuestComplete && q.dayCompleted == today)
				output.Add(q);
        return output;
    }
}
