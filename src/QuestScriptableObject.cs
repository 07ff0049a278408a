/*
 * Quest asset data: a list of requirements, each with a target and a current count, plus display
 * text, a coin reward and completion state stored on the asset itself. ResetProgress clears the
 * completion flag, the completion day and every requirement's count.
 */
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class QuestRequirement
{
    public CardID deliveryCard;

    public string requirementName;
    public string itemId;
    public int requiredAmount;
    public int currentAmount;
    public Sprite requireentBubble;
}

[CreateAssetMenu(menuName = "Quest/New Quest")]
public class QuestSO : ScriptableObject
{
    [SerializeField, HideInInspector] string rewardId;
    public bool deliveryQuest, repeatDaily;
    [Header("Quest Info")]
    public string questName;
    public string QuestGiverName;

    [Header("Quest Visuals")]
    public Sprite questPhoto;
    [Header("Quest Visuals")]
    public Sprite questCatIcon;

    [TextArea(2, 4)] public string shortDescription;
    [TextArea(5, 12)] public string longDescription;
    [Header("Quest State")]
    public bool QuestEnabled;
    public bool IsQuestComplete;
    public int coinCount;
    /// <summary>
    /// With no serialized id, the reward id falls back to a "runtime:" prefix followed by the
    /// asset's entity id.
    /// </summary>
    public string RewardId => string.IsNullOrEmpty(rewardId)
        ? $"runtime:{GetEntityId()}"
        : rewardId;
    public void ResetProgress()
    {
        IsQuestComplete = false;
        // -1 is the same value the field starts with.
        dayCompleted = -1;
        foreach (var requirement in requirements)
            requirement.currentAmount = 0;
    }
    [Range(1, 5)] public int difficulty = 1;
    public int dayCompleted = -1;

    [Header("Requirements")]
    public List<QuestRequirement> requirements = new();
}
