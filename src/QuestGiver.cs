/*
 * Keeps an NPC's ordered quests and a cursor into them, saved as JSON through CardenSave under a
 * per-NPC key. Progress loads once: Awake triggers it, and each accessor repeats the call, which
 * the flag makes free. StartCurrentQuest accepts the quest at the cursor and saves.
 * AdvanceToNextQuest confirms that quest, steps the cursor and saves. ResetProgress zeroes the
 * cursor and clears the flag, so the next access reloads from the save.
 */
using System.Collections.Generic;
using UnityEngine;

public class QuestGiver : MonoBehaviour
{
    [Header("Quests for this NPC")]
    public List<QuestEntry> quests = new List<QuestEntry>();

    public int currentQuestIndex = 0;
	/// <summary>
	/// The quest id is saved alongside the index so a reordered list still resumes at the same
	/// quest, and version rejects other formats.
	/// </summary>
	[System.Serializable] private sealed class Progress
	{
		public int version = 1;
		public int index;
		public string questId;
	}

	private bool progressLoaded;
	private string progressKey;

	private void Awake() => RestoreProgress();

	public void ResetProgress()
	{
		currentQuestIndex = 0;
		progressLoaded = false;
		progressKey = null;
	}

	public void RestoreProgress()
	{
		if (progressLoaded)return;
		progressLoaded = true;
		NPCDialogueData dialogue = GetComponent<NPCSharedLogic>()?.dialogueData;
		// Uses the dialogue-data key when the NPC has one; otherwise it uses scene path plus
		// object name, which changes if either is renamed.
		string identity = dialogue != null ? NPCDialogueProgress.Key(dialogue) : gameObject.scene.path + ":" + name;
		progressKey = "QuestGiver.v1." + identity;
		string json = CardenSave.GetString(progressKey, "");
		// With no save, the cursor keeps its current value.
		if (string.IsNullOrEmpty(json))return;
		try
		{
			Progress saved = JsonUtility.FromJson<Progress>(json);
			if (saved == null || saved.version != 1 || saved.index < 0)return;
			int id = quests.FindIndex(entry => entry != null && entry.quest != null && entry.quest.RewardId == saved.questId);
			// An id match wins, e.g. saved index 3 whose quest now sits at 1 resumes at 1.
			// Otherwise the index is clamped, and an empty list gives 0.
			currentQuestIndex = Mathf.Clamp(id >= 0 ? id : saved.index, 0, Mathf.Max(0, quests.Count - 1));
		}
		catch (System.Exception e){ Debug.LogWarning("Could not restore NPC quest position: " + e.Message, this); }
	}

	private void SaveProgress()
	{
		QuestSO current = GetCurrentQuest();
		CardenSave.SetString(progressKey, JsonUtility.ToJson(new Progress{ index = currentQuestIndex, questId = current != null ? current.RewardId : null }));
		CardenSave.RequestCheckpoint();
	}

    public QuestSO GetCurrentQuest()
    {
		RestoreProgress();
		if (currentQuestIndex >= 0 && currentQuestIndex < quests.Count)
            return quests[currentQuestIndex].quest;
        return null;
    }

    public TextAsset GetCurrentQuestInk()
    {
		RestoreProgress();
		if (currentQuestIndex >= 0 && currentQuestIndex < quests.Count)
            return quests[currentQuestIndex].inkFile;
        return null;
    }

	public void StartCurrentQuest()
	{
		QuestSO q = GetCurrentQuest();
		if (q == null)return;
		QuestManager.AcceptQuest(q);
		SaveProgress();
	}

	public bool ConfirmCurrentQuest() =>
		QuestManager.Instance != null && QuestManager.Instance.ConfirmQuest(GetCurrentQuest(), GetComponent<NPCSharedLogic>());

	public void AdvanceToNextQuest()
	{
		RestoreProgress();
		ConfirmCurrentQuest();
		// The cursor stops at the last entry, e.g. with 3 quests index 2 stays 2. It moves whether
		// or not confirmation succeeded.
		currentQuestIndex = Mathf.Clamp(currentQuestIndex + 1, 0, Mathf.Max(0, quests.Count - 1));
		SaveProgress();
	}
}
