/*
 * Runs Cecil's morning walkie-talkie check-ins, at most one per new day and three in total.
 * RecordWake stores the last day, a count and a pending call id. QueuePending later schedules that
 * call on the radio while it is still today's and Cecil has something to say. Finish clears the
 * pending id once the call is handled. NextStep picks the message from visit, guided-progression
 * or tutorial state, and null means there is nothing to say.
 */
using UnityEngine;

/// <summary>
/// A restart-safe, once-per-island-day queue of Cecil's slow walkie-talkie
/// check-ins. The text asset is a display mirror; this owner decides policy,
/// survivability and completion, then cancels the exact call it queued.
/// </summary>
public static class CecilMorningCheckIn
{
    /// <summary>
    /// Save-key prefix. Call ids use the shorter CallPrefix, which IsCall matches.
    /// </summary>
    public const string Prefix = "Cecil.Morning.v1.";
    public const int MaximumMornings = 3;
    public const float WakeDelaySeconds = 10f;
    private const string CallPrefix = "Cecil.Morning.";

    public static string PendingId => CardenSave.GetString(Prefix + "Pending");
    public static bool IsCall(string id) => id != null && id.StartsWith(CallPrefix, System.StringComparison.Ordinal);

    /// <summary>Record a completed sleep exactly once. Tutorial ownership wins over history.</summary>
    public static void RecordWake(int day)
    {
        // Ignored while writes are suspended, during the early tutorial or a developer sequence,
        // or when the day is not later than the last one saved. The default of -1 lets day 0
        // count.
        if (CardenSave.WritesSuspended || TutorialResumeProgress.Phase == TutorialResumeProgress.Early || DeveloperQuestSequence.Active || day <= CardenSave.GetInt(Prefix + "LastDay", -1)) return;
        string oldPending = PendingId;
        // A call still pending from an earlier day is cancelled before it is replaced.
        if (!string.IsNullOrEmpty(oldPending)) WalkieTalkieManager.Instance?.CancelIncomingCall(oldPending);
        int nextCount = CardenSave.GetInt(Prefix + "Count") + 1;
        CardenSave.SetInt(Prefix + "LastDay", day);
        // The count stops at 4, one past the maximum. A fourth wake therefore leaves no pending
        // call, and later wakes cannot overflow the count.
        CardenSave.SetInt(Prefix + "Count", Mathf.Min(nextCount, MaximumMornings + 1));
        // Example: the second wake, on day 5, queues "Cecil.Morning.2.5".
        CardenSave.SetString(Prefix + "Pending", nextCount <= MaximumMornings ? CallPrefix + nextCount + "." + day : "");
        CardenSave.RequestCheckpoint();
    }
    /// <summary>Whether the current field call is this morning's unanswered invitation.</summary>
    public static bool IsCurrent(string id) => IsCall(id) && id == PendingId &&
        !DeveloperQuestSequence.Active && TutorialResumeProgress.Phase > TutorialResumeProgress.Early &&
        (lightingManager.Instance == null || lightingManager.Instance.currentDay == CardenSave.GetInt(Prefix + "LastDay"));
    /// <summary>
    /// Queues only a current, unanswered call, and only when a walkie-talkie card is owned. A call
    /// that is already ringing is not scheduled again.
    /// </summary>
    public static void QueuePending(WalkieTalkieManager radio)
    {
        string id = PendingId;
        if (radio == null || !IsCurrent(id) || CardManager.Instance == null || CardenSave.WritesSuspended) return;
        if (radio.ActiveCallId == id && radio.currentState == WalkieTalkieManager.WalkieState.InIncomingCall) return;
        if ((CardManager.Instance.GetCardById(CardDatabase.WalkieTalkieCardID)?.quantity ?? 0) <= 0) return;
        // With nothing to say, the morning is marked finished and any queued call is dropped
        // instead of ringing.
        if (string.IsNullOrEmpty(NextStep)) { Finish(id); radio.CancelIncomingCall(id); return; }
        radio.ScheduleIncomingCall(id, WakeDelaySeconds);
    }
    public static void Finish(string id)
    {
        // A stale or unrelated id cannot clear today's pending call.
        if (!IsCall(id) || id != PendingId) return;
        CardenSave.DeleteKey(Prefix + "Pending");
        CardenSave.RequestCheckpoint();
    }

    public static TextAsset Story => Resources.Load<TextAsset>("IslandJourney/CecilMorning");
    public static string Text => "Morning! " + NextStep;

    public static string NextStep
    {
        get
        {
            // Cecil's visit state takes priority, then guided progression, then the middle
            // tutorial phase. Anything else yields no message.
            if (CecilVisits.ControlsPresence) return GuidedIslandProgression.EndingReached ? null : CecilVisits.Advice;
            if (GuidedIslandProgression.Active)
                return GuidedIslandProgression.Current == GuidedIslandProgression.Phase.Complete ? null : GuidedIslandProgression.NextUnfinishedStep;
            if (TutorialResumeProgress.Phase != TutorialResumeProgress.Middle) return null;
            if (TutorialDialogueManager.Instance == null || DialogueManager.Instance == null || TutorialDialogueManager.Instance.CecilDialogueData == null ||
                !DialogueManager.Instance.npcStoryProgress.TryGetValue(TutorialDialogueManager.Instance.CecilDialogueData, out int progress)) return null;
            int unpack = ToolSystem.Instance != null ? ToolSystem.Instance.suitcaseStep
                : WidgetUnlockProgress.SuitcaseStep(TutorialDialogueManager.Instance.CecilDialogueData);
            // The table counts as placed when its milestone flag is set.
            bool tablePlaced = CardenSave.GetInt("Milestones.v1.Card.34") != 0;
            // Unpacking is done but no crafting table exists yet, so there is nothing to say.
            if (progress >= 8 && !CecilFirstToolBreak.HasCraftingTable && unpack >= 8) return null;
            return TutorialStep(progress, unpack, tablePlaced, CardFactsProgress.Count("crafts"));
        }
    }

    /// <summary>
    /// Example: at progress 10 with the table placed and 0 crafts, the player gets the "craft an
    /// item" prompt. Progress 9 and unlisted values give null.
    /// </summary>
    public static string TutorialStep(int progress, int unpackStep, bool tablePlaced, int crafts) => progress switch
    {
        6 or 7 => "Come see me at your camp when you're ready. I've brought your suitcase up from the beach.",
        8 => unpackStep < 8 ? "There are still things in your suitcase. Keep unpacking it to collect the rest of your gear." : null,
        9 => null,
        10 => !tablePlaced ? "Place your crafting table on clear ground, then open it and try crafting an item."
            : crafts <= 0 ? "Your table is placed. Open it and craft an item; your field guide can help you find materials."
            : "You've got the hang of crafting. Come see me at HQ; there's something I'd like to show you.",
        _ => null
    };
}
