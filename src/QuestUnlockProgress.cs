/*
 * Checks whether a quest's reward unlock is recorded in the save, keyed by reward id, and whether
 * every requirement of a quest is backed by an unlocked game feature.
 */
using UnityEngine;
using static QuestIntroductions;

public static class QuestUnlockProgress
{
    public static string Key(QuestSO quest) => "Quest.Unlocked.v1." + quest.RewardId;
    /// <summary>
    /// Needs both the saved flag at exactly 1 and the quest having been introduced.
    /// </summary>
    public static bool Received(QuestSO quest) =>
        quest != null && CardenSave.GetInt(Key(quest), 0) == 1 && WasIntroduced(quest);

    public static bool FeatureAvailable(QuestSO quest, bool tutorialComplete, int learned, int widgets)
    {
        // Delivery quests and quests with no requirements are never available.
        if (quest == null || quest.deliveryQuest || quest.requirements.Count == 0) return false;
        foreach (var r in quest.requirements)
        {
            // Each event id tests its own bits in the learned and widgets masks, and some also
            // need the tutorial finished. Any other item id makes the whole quest unavailable.
            bool ok = r.itemId switch
            {
                "event:location" => tutorialComplete && (widgets & 4) != 0,
                "event:cleanup" => tutorialComplete && (learned & 1) != 0,
                "event:repair" => tutorialComplete && (learned & 64) != 0,
                "event:photo" => (widgets & 2) != 0 && (learned & 512) != 0,
                "event:fish-species" => (learned & 16) != 0,
                "event:bug-species" => (learned & 256) != 0,
                "event:crop-species" => (learned & 32) != 0,
                _ => false,
            };
            if (!ok) return false;
        }
        return true;
    }
}
