/*
 * Runs Cecil's automatic lessons during the guided demo, keeping all of its state in CardenSave
 * keys under Prefix so that it persists between sessions. Each Tick counts down a saved wait. The
 * wait goes back to IdleSeconds whenever the progress fingerprint changes, and when it reaches
 * zero in daytime Tick either starts an automatic visit or shows a hint and accepts and pins that
 * activity's quest. Select chooses the activity by a fixed priority, holding back any activity
 * that has been postponed SkipLimit times until its retry day. Postponed, VisitFinished and
 * CallFinished are called when calls and visits end, and MonitorText summarises the current state.
 */
using System.Linq;
using UnityEngine;

public static class CecilDemoGuidance
{
    public const string Prefix = "Cecil.DemoGuidance.v1.";
    public const float ExplorationSeconds = 45f;
    public const float IdleSeconds = 90f;
    public const int SkipLimit = 3;
    public const int RetryDays = 2;
    /// <summary>
    /// Priority order, not numeric order; an id missing from this list is never selected.
    /// </summary>
    static readonly int[] Order = { 1, 2, 4, 3, 12, 6, 5, 13, 14, 7, 9, 15, 16, 17, 18, 19, 20, 21, 22, 23 };
    public static int HintActivity => CardenSave.GetInt(Prefix + "Hint", -1);
    public static string CallId => CardenSave.GetString(Prefix + "Call", "");
    public static bool Active => CecilVisits.ControlsPresence && GuidedIslandProgression.Active && !GuidedIslandProgression.EndingReached && !CardQuestTest.Enabled;
    public static bool OwnsActivity => Active && (HintActivity >= 0 || !string.IsNullOrEmpty(CallId));
    public static bool IsCall(string id) => !string.IsNullOrEmpty(id) && id.StartsWith("Cecil.Visit.Arrival.Auto.");
    /// <summary>
    /// Activities below 15, and 23, go through a visit; 15–22 only get a hint note, e.g. 16 takes
    /// the hint path.
    /// </summary>
    public static bool NeedsVisit(int activity) => activity < 15 || activity == 23;
    /// <summary>
    /// Falls back to IdleSeconds when nothing is saved, and is clamped so it is never negative.
    /// </summary>
    public static float Remaining => Mathf.Max(0f, CardenSave.GetFloat(Prefix + "Wait", IdleSeconds));
    /// <summary>
    /// In the first pass the first listed candidate still under the limit wins; the second pass
    /// takes one sitting exactly at the limit once its retry day has come. Example: candidates
    /// {2,3}, skips[2]=3, retry[2]=5, day 4 gives 3; with only 2 on day 5 it gives 2. A count above
    /// SkipLimit matches neither pass.
    /// </summary>
    public static int Select(int[] candidates, int[] skips, int[] retryDays, int day)
    {
        foreach (int id in Order)
            if (candidates.Contains(id) && skips[id] < SkipLimit) return id;
        foreach (int id in Order)
            if (candidates.Contains(id) && skips[id] == SkipLimit && day >= retryDays[id]) return id;
        return -1;
    }
    public static int NextActivity
    {
        get
        {
            // 24 slots cover ids 0–23, the largest in Order, so Select can index by id.
            int[] skips = new int[24], retryDays = new int[24];
            for (int i = 0; i < skips.Length; i++)
            {
                skips[i] = CardenSave.GetInt(Prefix + "Skips." + i, 0);
                retryDays[i] = CardenSave.GetInt(Prefix + "Retry." + i, 0);
            }
            return Select(CecilVisits.Candidates().ToArray(), skips, retryDays, CardenEarningEvents.Day);
        }
    }
    public static string Advice => HintActivity >= 0 ? CecilVisits.ActivityAdvice(HintActivity) : NextActivity < 0 ? "Keep exploring; I'll call when there is something new to try." : CecilVisits.ActivityAdvice(NextActivity);
    /// <summary>
    /// A fingerprint of quest signature, HQ upgrades, coin balance and the counts of cards 2 and
    /// 12; any change counts as player progress.
    /// </summary>
    static string Progress => DemoRequiredActivities.Signature + ":" + CardenSave.GetInt("Upgrades.HQ.Level", 0) + ":" + CardenSave.GetInt("Upgrades.HQ.Logs", 0) + ":" + CardenSave.GetInt("Upgrades.HQ.Coal", 0) + ":" + CardenSave.GetInt("Upgrades.HQ.Coins", 0) + ":" + coinFXScript.Balance + ":" + (CardManager.Instance?.GetCardById(2)?.quantity ?? 0) + ":" + (CardManager.Instance?.GetCardById(12)?.quantity ?? 0);
    /// <summary>
    /// Saving Progress here stops the next Tick from treating it as changed and replacing this wait
    /// with IdleSeconds.
    /// </summary>
    public static void ResetWait(float seconds = ExplorationSeconds) { CardenSave.SetFloat(Prefix + "Wait", seconds); CardenSave.SetString(Prefix + "Progress", Progress); CardenSave.RequestCheckpoint(); }
    public static void Tick(WalkieTalkieManager radio, float seconds)
    {
        if (!Active || radio == null || CardenSave.WritesSuspended || CardManager.Instance == null) return;
        int activity = HintActivity;
        // A finished hinted activity is reported to quests and cleared, and the shorter
        // exploration wait begins.
        if (activity >= 0 && CecilVisits.Finished(activity)) { QuestManager.Instance?.OnItemCollected("cecil:visit:" + activity, 1); CardenSave.DeleteKey(Prefix + "Hint"); ResetWait(ExplorationSeconds); return; }
        string progress = Progress;
        if (CardenSave.GetString(Prefix + "Progress", "") != progress) { CardenSave.SetString(Prefix + "Progress", progress); CardenSave.SetFloat(Prefix + "Wait", IdleSeconds); }
        // The countdown freezes while anything else involving Cecil or the radio is pending, or
        // while card 89 is not held.
        if (CecilVisits.IsVisiting || CecilVisits.ScheduledDay > 0 || activity >= 0 || CecilHintNote.IsVisible || !string.IsNullOrEmpty(CecilMorningCheckIn.PendingId) || !radio.ReadyForVisit || radio.PendingCallCount > 0 || (CardManager.Instance.GetCardById(89)?.quantity ?? 0) <= 0) return;
        lightingManager light = lightingManager.Instance;
        // A non-positive or non-finite step is ignored so the saved wait cannot turn into NaN.
        if (light == null || !light.isDaytime || seconds <= 0f || float.IsNaN(seconds) || float.IsInfinity(seconds)) return;
        int next = NextActivity; if (next < 0) return;
        // Example: 0.5 s left and a 1 s step clamp to 0, so the lesson fires on this tick.
        float remaining = Mathf.Max(0f, Remaining - seconds); CardenSave.SetFloat(Prefix + "Wait", remaining); if (remaining > 0f) return;
        if (NeedsVisit(next)) { CecilVisits.StartAutomaticVisit(next); return; }
        // The hint is recorded only if the notification was shown; otherwise the wait stays at 0
        // and the next tick tries again.
        if (NotificationManager.Instance != null && NotificationManager.Instance.ShowGuidanceHint(CecilVisits.ActivityHint(next)))
        {
            var quest = CecilVisits.Quest(next);
            QuestManager.AcceptQuest(quest);
            if (QuestPins.CanPin(quest) && !QuestPins.IsPinned(quest)) QuestPins.Toggle(quest);
            // A stored hint makes OwnsActivity true and blocks the countdown until the activity is
            // finished.
            CardenSave.SetInt(Prefix + "Hint", next); CardenSave.RequestCheckpoint();
        }
    }
    public static void VisitFinished() { CardenSave.DeleteKey(Prefix + "Call"); ResetWait(); }
    /// <summary>
    /// Only a completed call matching the stored id sets the invited flag.
    /// </summary>
    public static void CallFinished(string id, bool completed) { if (!completed || id != CallId) return; CardenSave.SetInt(Prefix + "Invited", 1); CecilVisits.ShowLocator(); }
    public static void Postponed(string id)
    {
        // Reaching exactly SkipLimit sets the retry day RetryDays ahead, e.g. day 7 becomes day 9.
        if (!IsCall(id) || id != CallId) return;
        int activity = CecilVisits.Activity, skips = CardenSave.GetInt(Prefix + "Skips." + activity, 0) + 1;
        CardenSave.SetInt(Prefix + "Skips." + activity, skips); if (skips == SkipLimit) CardenSave.SetInt(Prefix + "Retry." + activity, CardenEarningEvents.Day + RetryDays);
        CecilVisits.EndAutomaticVisit(); VisitFinished();
    }
    public static string MonitorText
    {
        get
        {
            // Shows the hinted activity first, then the one being visited, then the next
            // selection.
            int activity = HintActivity >= 0 ? HintActivity : CecilVisits.IsVisiting ? CecilVisits.Activity : NextActivity;
            // The first matching condition decides the label, so inactivity outranks everything
            // else.
            string state = !Active ? "INACTIVE" : OwnsActivity || CecilVisits.IsVisiting ? "LESSON ACTIVE" : CecilHintNote.IsVisible ? "WAITING — close current hint" : WalkieTalkieManager.Instance == null || !WalkieTalkieManager.Instance.ReadyForVisit ? "PAUSED — player busy" : activity < 0 ? "WAITING — no eligible lesson" : "RUNNING";
            return "AUTO: " + state + " · " + CecilCallMonitor.Clock(Remaining) + "\nNext: " + (activity >= 0 ? CecilVisits.Title(activity) : "None");
        }
    }
}
