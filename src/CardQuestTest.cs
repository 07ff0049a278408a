/*
 * Provides a developer control that steps through a fixed list of activity ids, one quest per X
 * press, and keeps the position in save data under IndexKey. TryNext first clears a finished
 * quest's pending call. It then refuses while the walkie-talkie is not ready, or while the current
 * activity is unfinished unless Shift skips it. Next it finds the next unfinished activity
 * cyclically, starts its visit and records the new index. NextIndex, CanStart and Status all
 * derive from the same saved index. Key handling, booting and TryNext each check Enabled before
 * acting.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.InputSystem;

public sealed class CardQuestTest : MonoBehaviour
{
	public const string EnabledKey = "Developer.CardQuestTest.Enabled";
	public const string IndexKey = "Developer.CardQuestTest.Index";

	/// <summary>
	/// Activity ids in play order. The saved Index points into this array, and -1 means none has
	/// started.
	/// </summary>
	public static readonly int[] Order = { 3, 6, 7, 9, 5, 4, 1, 2, 12, 13, 14,
		15, 16, 17, 18, 19, 20, 21, 22 };

	public static bool Enabled => false;
	public static int Index => CardenSave.GetInt(IndexKey,
		-1);
	public static int CurrentActivity => Index >= 0 && Index < Order.Length ?
		Order[Index] : -1;
	public static bool CanAdvance => Enabled && (CurrentActivity < 0 ||
		CecilVisits.Finished(CurrentActivity));
	public static int NextIndex
	{
		get
		{
			if (!Enabled) return -1;
			for (int step = 1; step <= Order.Length; step++)
			{
				// Scans forward cyclically from the saved index. With Index -1 the first candidate
				// is 0, and with Index 18 it wraps to 0. Returns -1 only when every listed
				// activity is finished.
				int candidate = (Mathf.Max(-1, Index) + step) % Order.Length;
				if (!CecilVisits.Finished(Order[candidate])) return candidate;
			}
			return -1;
		}
	}
	/// <summary>
	/// Accepts only the exact index that NextIndex would pick.
	/// </summary>
	public static bool CanStart(int index) => index >= 0 &&
		index < Order.Length && CanAdvance && index == NextIndex;
	public static bool TryStart(int index) =>
		CanStart(index) && TryNext();
	public static string Status
	{
		get
		{
			// Example: Index 0 yields "1/19 - " followed by the activity title and the hint that
			// matches its state.
			if (CurrentActivity >= 0)
				return (Index + 1) + "/" + Order.Length + " - " +
					CecilVisits.Title(CurrentActivity) + ". " +
					(CecilVisits.Finished(CurrentActivity) ?
						"Complete! Press X for the next quest." :
						CurrentActivity == 7 &&
						CecilEveningOuting.Catches >= 2 &&
						!CecilEveningOuting.DinnerAvailable ?
						"Press X to move to dusk for dinner." :
						"Finish this activity, then press X. Shift+X skips without completing it.");
			return "Press X to start the next card quest. Shift+X skips a blocked quest.";
		}
	}

	[RuntimeInitializeOnLoadMethod(
		RuntimeInitializeLoadType.AfterSceneLoad)]
	static void Boot()
	{
		if (Enabled && FindAnyObjectByType<CardQuestTest>() == null)
			new GameObject("Card quest test controls")
				.AddComponent<CardQuestTest>();
	}

	IEnumerator Start()
	{
		// Polls each frame until every required singleton exists, then waits two more seconds
		// before prompting.
		while (CardManager.Instance == null ||
			WalkieTalkieManager.Instance == null ||
			playerMovement.Instance == null ||
			QuestManager.Instance == null ||
			lightingManager.Instance == null || CecilVisits.Mover == null)
			yield return null;
		yield return new WaitForSeconds(2f);
		Notify("Press X to start the first card quest.");
		Debug.Log("CARD_QUEST_TEST_READY " + Status + " save=" +
			CardenSave.TestRoot);
	}

	void Update()
	{
		if (!Enabled || Keyboard.current == null ||
			!Keyboard.current.xKey.wasPressedThisFrame) return;
		TryNext(Keyboard.current.leftShiftKey.isPressed ||
			Keyboard.current.rightShiftKey.isPressed);
	}

	/// <summary>
	/// Once the current activity is finished, cancels the stored caller's incoming call and deletes
	/// the key so the call is not cancelled again.
	/// </summary>
	public static void ClearCompletedInvitation()
	{
		if (!Enabled || CurrentActivity < 0 ||
			!CecilVisits.Finished(CurrentActivity)) return;
		string caller = CardenSave.GetString(
			"Developer.CardQuestTest.Call", "");
		if (string.IsNullOrEmpty(caller)) return;
		WalkieTalkieManager.Instance?.CancelIncomingCall(caller);
		CardenSave.DeleteKey("Developer.CardQuestTest.Call");
	}
	public static bool TryNext(bool skip = false)
	{
		ClearCompletedInvitation();
		if (!Enabled || WalkieTalkieManager.Instance == null ||
			!WalkieTalkieManager.Instance.ReadyForVisit)
		{
			Notify("Close the open screen, then try Next again.");
			return false;
		}
		if (!skip && CurrentActivity >= 0 &&
			!CecilVisits.Finished(CurrentActivity))
		{
			// Handles activity 7 after two catches with no dinner available. Instead of advancing,
			// it jumps preview time to 98% of the day and ticks the outing, and the index stays
			// unchanged.
			if (CurrentActivity == 7 &&
				CecilEveningOuting.Catches >= 2 &&
				!CecilEveningOuting.DinnerAvailable)
			{
				lightingManager manager = lightingManager.Instance;
				manager.SetDeveloperPreviewTime(true,
					manager.dayDurationInSeconds * .98f, .95f);
				CecilEveningOuting.Tick(WalkieTalkieManager.Instance);
				Notify("Wait for Cecil's dinner call.");
				return true;
			}
			Notify("Finish this activity before starting the next quest.");
			return false;
		}
		int next = -1;
		// Uses the same cyclic search as NextIndex.
		for (int step = 1; step <= Order.Length; step++)
		{
			int candidate = (Mathf.Max(-1, Index) + step) % Order.Length;
			if (!CecilVisits.Finished(Order[candidate]))
			{
				next = candidate;
				break;
			}
		}
		if (next < 0)
		{
			Notify("All card quests are complete!");
			return false;
		}
		// The index is saved only after the visit starts, so a failed start leaves progress where
		// it was.
		if (!CecilVisits.StartCardQuestTestVisit(Order[next]))
		{
			Notify("Move onto open ground, then try Next again.");
			return false;
		}
		CardenSave.SetInt(IndexKey,
			next);
		// Activity 7 keeps its own time of day, while every other activity gets the fixed preview
		// time.
		if (Order[next] != 7)
			lightingManager.Instance.SetDeveloperPreviewTime(true, 150f, 0f);
		CardenSave.RequestCheckpoint();
		Notify(CecilVisits.ArrivalHint);
		Debug.Log("CARD_QUEST_TEST_NEXT " + Status);
		return true;
	}

	static void Notify(string text)
	{
		if (NotificationManager.Instance != null)
			NotificationManager.Instance.ShowGuidanceHint(text);
	}
}
