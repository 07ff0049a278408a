using System.Collections.Generic;
using UnityEngine;

// A generic, reversible record for Cecil's actionable personal prompts. The
// guide asks before removing the card; opening the options panel writes
// nothing. The normal game command also retires any possible radio trigger and
// hands the side mission back to Cecil's ordinary schedule. Simulation never
// awards its reward, so this deliberately reuses that event-free skip path.
public static class CecilQuestSkip
{
	/// <summary>
	/// Skip flags are stored under this prefix plus the activity number, e.g. activity 7 becomes
	/// "Demo.CecilQuestSkip.v1.7".
	/// </summary>
	public const string Prefix = "Demo.CecilQuestSkip.v1.";
	private static readonly Dictionary<QuestSO, int> activities = new Dictionary<QuestSO, int>();

	public static bool IsOptional(int activity)
	{
		// Priority work, Mae, Gale, and the launch-complaint assignment remain
		// deliberately non-skippable. Every other named Cecil personal prompt may
		// be hidden; the normal quest command owns retirement and rescheduling.
		return activity > 0 && activity < DemoRequiredActivities.Labels.Length
			&& activity != 10 && activity != 11;
	}

	public static bool IsSkipped(int activity)
	{
		// Any nonzero stored value counts as skipped; a missing key defaults to 0, which means not
		// skipped.
		return IsOptional(activity) && CardenSave.GetInt(Prefix + activity, 0) != 0;
	}

	// Stable story card ids for the optional branches. Treasure/mayor cards are
	// gameplay branches rather than named personal markers, so they stay separate.
	public static int CardActivity(int card)
	{
		switch (card)
		{
			case 76: return 12; // Big dipper's drained moving shadows
			case 32:
			case 35: return 7;  // Promise / patient evening together
			case 88: return 6;  // lost afternoon in the meadow
			case 45: return 2;  // farm tool troubles
			case 49: return 3;  // doubled market greetings
			case 70: return 5;  // sister making countless bouquets
			case 59: return 14; // Cecil's tower wants a quiet conversation
			default: return -1;
		}
	}

	public static int Activity(QuestSO quest)
	{
		if (quest == null)
		{
			return -1;
		}
		// Lookups are cached per quest for the session, including a -1 result for quests with no
		// activity.
		if (activities.TryGetValue(quest, out int cached))
		{
			return cached;
		}
		// A retired curated prompt is off Cecil's normal schedule forever, so
		// its unique reward identifies the row for the session without changing
		// authored story data or checking NPCs every frame.
		for (int a = 1; a < DemoRequiredActivities.Labels.Length; a++)
		{
			if (IsOptional(a) && CecilVisits.Quest(a) == quest)
			{
				// Scheduled visit quests take precedence over phase-two invitations when both
				// match.
				return activities[quest] = a;
			}
		}
		// Post-drift radio branches are not part of the fixed ten-row launch
		// surface, but they are still player-refusable and their story cards
		// are the unique identity used by PhaseTwo.Retired.
		CecilPhaseTwo.Invitation invitation = CecilPhaseTwo.QuestInvitation(quest);
		return activities[quest] = invitation == null ? -1 : CardActivity(invitation.cardId);
	}

	public static bool IsSkipped(QuestSO quest)
	{
		return IsSkipped(Activity(quest));
	}

	public static bool CanSkip(QuestSO quest)
	{
		return quest != null && quest.QuestEnabled && IsOptional(Activity(quest))
			&& !IsSkipped(quest) && !QuestManager.HasCompletedQuest(quest);
	}

	// Natural refusal: equivalent to the NPC prompt being declined. Cancel any
	// pending Cecil call for the same card, return the morning's ordinary
	// schedule, clear the guide beat, and end that card's ephemeral wait.
	public static bool Skip(QuestSO quest)
	{
		// Returns false without writing anything while saves are suspended, so a skip cannot be
		// half-applied.
		if (CardenSave.WritesSuspended || !CanSkip(quest))
		{
			return false;
		}
		int a = Activity(quest);
		CardenSave.SetInt(Prefix + a, 1);
		// Refusing either half of the evening outing must remove both. Their
		// shared time slot and location cannot be reassigned independently.
		if (a == 7 || a == 8)
		{
			CardenSave.SetInt(Prefix + 7, 1);
			CardenSave.SetInt(Prefix + 8, 1);
		}
		foreach (CecilPhaseTwo.Invitation invitation in CecilPhaseTwo.Invitations)
		{
			if (CardActivity(invitation.cardId) == a)
			{
				// Mirror ignoring a radio branch: retire it durably and drain
				// any already-live prompt without subtracting the player's bond.
				CardenSave.SetInt("Story.Cecil.PhaseTwo.v1." + invitation.cardId + ".Retired", 1);
				WalkieTalkieManager.Instance?.CancelIncomingCall(invitation.key);
			}
		}
		if (a == 7 || a == 8)
		{
			WalkieTalkieManager.Instance?.CancelIncomingCall("Cecil.EveningOuting.Fishing");
			WalkieTalkieManager.Instance?.CancelIncomingCall("Cecil.EveningOuting.Dinner");
		}
		// Captured before EndAutomaticVisit, because that call may change CecilVisits.Activity.
		bool visiting = CecilVisits.IsVisiting && CecilVisits.Activity == a;
		if (visiting)
		{
			string[] cancel =
			{
				CecilDemoGuidance.CallId,
				CardenSave.GetString("Developer.CardQuestTest.Call", ""),
				"Cecil.Visit.Arrival." + CecilVisits.ScheduledDay
			};
			foreach (string id in cancel)
			{
				// Empty ids are skipped, which covers an unset developer call key read with "" as
				// its default.
				if (!string.IsNullOrEmpty(id))
				{
					WalkieTalkieManager.Instance?.CancelIncomingCall(id);
				}
			}
			CecilVisits.EndAutomaticVisit();
			// Clears the ordinary caller fact without rolling back the cooldown
			// already recorded when Cecil intentionally left the plaza.
			CardenSave.DeleteKey("Developer.CardQuestTest.Call");
		}
		if (CecilDemoGuidance.HintActivity == a)
		{
			CardenSave.DeleteKey("Cecil.DemoGuidance.v1.Hint");
		}
		if (QuestPins.IsPinned(quest))
		{
			QuestPins.Toggle(quest);
		}
		// The quest is removed from the enabled flag, the persisted active key and both in-memory
		// lists so no view keeps showing it.
		quest.QuestEnabled = false;
		CardenSave.SetInt("Quest.Active." + quest.RewardId, 0);
		QuestManager.Instance?.activeQuests.Remove(quest);
		QuestLog.Instance?.GetActiveQuests().Remove(quest);
		NPCMoveTest cecil = CecilVisits.Mover;
		// These paths call StopOnCurrentSpot(). Resume wandering and clear the
		// idle compass point so refusing a task releases Cecil like an ended
		// conversation instead of leaving him hovering at the refused stop.
		if (visiting || CecilPhaseTwo.QuestInvitation(quest) != null || a == 7 || a == 9)
		{
			if (cecil != null)
			{
				// Refusing any live/pending meeting releases Cecil from his old
				// route. Its general close wander already resumed above.
				CecilRadioMeetings.Clear(cecil, null);
				cecil.ResumeCloseRoam();
			}
			// The locator is hidden only when it points at Cecil, leaving other targets alone.
			if (NPCCompassBar.Instance?.npcTarget == cecil?.transform)
			{
				NPCCompassBar.Instance?.NPCLocatorHide();
			}
		}
		CecilHintNote.Dismiss();
		CecilDemoGuidance.ResetWait(45f);
		// A checkpoint is requested only after every flag and removal above is applied.
		CardenSave.RequestCheckpoint();
		return true;
	}
}
