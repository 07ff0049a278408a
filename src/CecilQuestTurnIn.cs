using UnityEngine;

// Cecil's three personal quests already point here, but their ordinary giver
// prompt waits for a player E press. Observe the persisted story beat, wait
// until Cecil is already present and the player is within the exchange radius,
// then reuse the normal greeting/key transaction for that single stage.
public sealed class CecilQuestTurnIn
{
	private readonly NPCMoveTest mover;
	private readonly NPCSharedLogic npc;
	private readonly QuestGiver giver;
	private float nextCheck;
	/// <summary>
	/// Records stages already handed in this session so each stage triggers the turn-in at most
	/// once.
	/// </summary>
	private readonly System.Collections.Generic.HashSet<int> greetedStages = new System.Collections.Generic.HashSet<int>();

	public CecilQuestTurnIn(NPCMoveTest mover)
	{
		this.mover = mover;
		npc = mover.GetComponent<NPCSharedLogic>();
		giver = mover.GetComponent<QuestGiver>();
	}

	// The tutorial advances stage 9 -> 3 -> 1 while the three meeting quests
	// appear in inventory order 2 -> 1 -> 0. Only the stage's current card is
	// eligible; completed cards remain harmless save data rather than triggers.
	public static int ExpectedQuestIndex(int stage)
	{
		switch (stage)
		{
			case 9: return 2;
			case 3: return 1;
			case 1: return 0;
			default: return -1;
		}
	}

	public static string Knot(int stage)
	{
		switch (stage)
		{
			case 9: return "quest_5_check";
			case 3: return "quest_2_check";
			case 1: return "quest_1_check";
			default: return null;
		}
	}

	public static bool IsComplete(int stage, int questIndex, bool complete)
	{
		// An unmapped stage gives -1 and is rejected before the index comparison, so a -1 quest
		// index can never match.
		return ExpectedQuestIndex(stage) >= 0 && ExpectedQuestIndex(stage) == questIndex && complete;
	}

	public static bool CanTurnIn(bool complete, bool arrived, bool busy, bool greeted, float distance)
	{
		// Turn-in requires the player within 10.5 units, which is wider than the 8-unit arrival
		// checks used for Cecil himself.
		return complete && arrived && !busy && !greeted && distance <= 10.5f;
	}

	// Save queries must not create a reward-authority object or depend on one
	// being loaded. This is the read-only form of the giver's complete check.
	public static bool HasCompletedQuest(NPCSharedLogic npc, int stage)
	{
		if (npc == null || ExpectedQuestIndex(stage) < 0)
		{
			return false;
		}
		QuestGiver giver = npc.GetComponent<QuestGiver>();
		// Reads the giver already on the NPC and never creates one; a missing giver or quest means
		// not complete.
		QuestSO quest = giver != null ? giver.GetCurrentQuest() : null;
		return quest != null && IsComplete(stage, giver.currentQuestIndex, quest.IsQuestComplete);
	}

	private int GetStage()
	{
		DialogueManager dialogue = DialogueManager.Instance;
		return npc != null && npc.dialogueData != null && dialogue != null
			&& TutorialDialogueManager.Instance != null && TutorialDialogueManager.Instance.NPCCecil == mover.transform
			&& dialogue.npcStoryProgress.TryGetValue(npc.dialogueData, out int stage) ? stage : -1;
	}

	private Transform Destination(int stage)
	{
		switch (stage)
		{
			case 9: return mover.CampBasePoint;
			case 3: return mover.BaseStairsPoint;
			case 1: return mover.DockStationPoint;
			default: return null;
		}
	}

	public bool ShouldWaitAt(Transform waypoint)
	{
		return waypoint != null && waypoint == Destination(GetStage());
	}

	public bool ShouldWaitHere()
	{
		int stage = GetStage();
		if (stage == 1 && CecilMushroomGreeting.WasDelivered)
		{
			// After a successful delivery, do not leave the completed dock card
			// in the way of the mandatory Mayor-key detour. If that detour is
			// interrupted, normal route logic may carry Cecil back as a fallback.
			return true;
		}
		Transform destination = Destination(stage);
		// Being within 8 units of the stage's destination counts as arrived, not only reaching the
		// exact point.
		if (destination != null && Vector3.Distance(mover.transform.position, destination.position) <= 8f)
		{
			// A radio/patience frontier can leave Cecil short of, or past, the
			// exact authored point while Priority Remote is still active. Keep
			// that fallback arrival eligible by stage identity plus nearby proof.
			return true;
		}
		return stage == 9 && DialogueManager.TryGetHQMeetingPosition(out Vector3 meeting)
			&& Vector3.Distance(mover.transform.position, meeting) <= 8f;
	}

	public void Tick()
	{
		if (Time.time < nextCheck)
		{
			return;
		}
		// Checks are throttled to about every 0.15 s of scaled time, so they pause while timeScale
		// is 0.
		nextCheck = Time.time + 0.15f;
		int stage = GetStage();
		playerMovement player = playerMovement.Instance;
		ToolSystem tools = ToolSystem.Instance;
		if (ExpectedQuestIndex(stage) < 0 || giver == null || player == null || tools == null || greetedStages.Contains(stage))
		{
			return;
		}
		QuestSO quest = giver.GetCurrentQuest();
		bool ready = CanTurnIn(
			quest != null && IsComplete(stage, giver.currentQuestIndex, quest.IsQuestComplete),
			ShouldWaitHere(),
			!tools.CanStartTutorialGreeting(npc),
			false,
			Vector3.Distance(player.transform.position, mover.transform.position));
		if (ready && DialogueManager.Instance.TryStartTutorialTurnIn(npc, stage))
		{
			greetedStages.Add(stage);
		}
	}
}
