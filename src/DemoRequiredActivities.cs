/*
 * Holds one parallel checklist of required island activities followed by the system-trial entries.
 * Index i means the same activity in Labels, Read, the CecilQuestSkip indices and the quest
 * requirements. Complete, CanFinishDemo, Summary and NextStep are derived from Read, and
 * RefreshQuest mirrors it into the quest asset. Tick runs each frame-driven update: it advances
 * the trials, refreshes the quest, and then queues whichever required invitation is due.
 */
using System.Linq;
using UnityEngine;

/// <summary>
/// The demo-wide caretaker skill checklist.
/// Several existing facts already exist in other systems. This class keeps one
/// read-only labelled view over them so the field guide, dock text, and Cecil's
/// ending gate cannot drift apart.
/// </summary>
public static class DemoRequiredActivities
{
    /// <summary>Resources path of the required-activities quest asset.</summary>
    public const string ResourcePath = "IslandJourney/RequiredActivities";

    /// <summary>
    /// The order must match Read. The twelve island entries take indices 0 to 11, and the trial
    /// labels start at 12.
    /// </summary>
    public static readonly string[] Labels = new[] {
        "Get settled on the island", "Chop wood with the Axe", "Mine a rock with the Pickaxe",
        "Dig with the Shovel", "Craft an item at the crafting table",
        "Grow and harvest six garden crops", "Catch three different bug types",
        "Catch two fish with Cecil", "Cook and share dinner with Cecil",
        "Take three bridge photos and return to Cecil",
        "Build the dock", "Upgrade HQ to stage 3"
    }.Concat(DemoSystemTrials.Labels).ToArray();

    /// <summary>
    /// Each entry is recomputed from the other systems on every call; nothing is stored here.
    /// </summary>
    public static bool[] Read() => new[] {
        TutorialResumeProgress.Phase == 2,
        CardFactsProgress.Count("trees") > 0, CardFactsProgress.Count("rocks") > 0,
        CardFactsProgress.Count("digs") > 0, CardFactsProgress.Count("crafts") > 0,
        CecilGardenQuest.Complete,
        CecilBugLesson.Complete,
        CecilEveningOuting.Catches >= 2,
        CecilEveningOuting.Complete,
        BridgeSurveyQuest.Complete, DockUpgradeTerminal.IsReady,
        WorldEditorProgression.IsUnlocked
    }.Concat(DemoSystemTrials.Read()).ToArray();

    /// <summary>True when every activity is done or skipped.</summary>
    public static bool Complete =>
        Read().Select((done, i) => done || CecilQuestSkip.IsSkipped(i)).All(done => done);

    /// <summary>
    /// Reaching the ending lets the demo finish even when the checklist is incomplete.
    /// </summary>
    public static bool CanFinishDemo => GuidedIslandProgression.EndingReached || Complete;

    /// <summary>Compact state string of the checklist and the quest counters behind it.</summary>
    public static string Signature =>
        string.Join("", Read().Select(done => done ? "1" : "0")) +
        ":" + CecilGardenQuest.Seeds + ":" + CecilGardenQuest.Planted + ":" + CecilGardenQuest.Harvested +
        ":" + CecilBugLesson.Count + ":" + CecilEveningOuting.Stage + ":" + CecilEveningOuting.Catches +
        ":" + CecilEveningOuting.Servings + ":" + CecilEveningOuting.DinnerAvailable +
        ":" + BridgeSurveyQuest.Mask + ":" + DemoSystemTrials.Signature;

    /// <summary>
    /// Counts only finished entries; skipped ones are not added, unlike in Complete.
    /// </summary>
    public static string Summary =>
        Read().Count(done => done) + "/" + Labels.Length + " caretaker activities complete";

    public static string NextStep {
        get {
            // Quests already in progress take priority over the first open checklist entry.
            if (CecilEveningOuting.Active) return CecilEveningOuting.Advice;
            // Indices 5 and 6 are the garden and bug entries; a stage of at least 2 gates their
            // advice.
            if (!CecilQuestSkip.IsSkipped(5) && !CecilGardenQuest.Complete && CecilGardenQuest.Stage >= 2)
                return CecilGardenQuest.Advice;
            if (!CecilQuestSkip.IsSkipped(6) && !CecilBugLesson.Complete && CecilBugLesson.Stage >= 2)
                return CecilBugLesson.Advice;
            if (BridgeSurveyQuest.AwaitingTurnIn) return BridgeSurveyQuest.Advice;
            var done = Read();
            // Returns the label of the first entry that is neither done nor skipped.
            for (int i = 0; i < done.Length; i++) {
                if (done[i] || CecilQuestSkip.IsSkipped(i)) continue;
                // Entries past the island activities belong to the system trials.
                if (i >= 12) return DemoSystemTrials.Advice;
                return Labels[i] + ".";
            }
            // Reached only when every entry is done or skipped.
            return "Come see Cecil at HQ for your Letter Table.";
        }
    }

    /// <summary>
    /// Returns false and shows a hint when the demo cannot finish yet.
    /// </summary>
    public static bool RequireCompletion() {
        if (CanFinishDemo) return true;
        NotificationManager.Instance?.ShowGuidanceHint("Finish the remaining activities in your field guide.");
        return false;
    }

    /// <summary>
    /// Does nothing while saves are suspended, outside guided progression, after the ending, or
    /// without a radio or card manager.
    /// </summary>
    public static void Tick(WalkieTalkieManager radio) {
        if (radio == null || CardenSave.WritesSuspended || !GuidedIslandProgression.Active ||
            GuidedIslandProgression.EndingReached || CardManager.Instance == null) return;
        DemoSystemTrials.ObserveGuide();
        RefreshQuest();
        // When visits control the character's presence, only the trial and quest updates above
        // run.
        if (CecilVisits.ControlsPresence) return;
        if (CardenSave.GetInt("Upgrades.HQ.Level", 0) >= 1 && !CecilGardenQuest.Complete)
            CecilGardenQuest.EnsureRequiredInvitation();
        BridgeSurveyQuest.TryStart(false);
        // A resumed garden meeting takes this tick, so no net invitation is queued on the same
        // tick.
        if (!CecilQuestSkip.IsSkipped(5) && !CecilGardenQuest.Complete && CecilPhaseTwo.ResumeRequiredMeeting(70))
            return;
        // The net invitation is queued only when the evening outing is complete or skipped,
        // nothing is pending or active, and dock guidance can help now.
        if ((!CecilQuestSkip.IsSkipped(7) && !CecilEveningOuting.Complete) ||
            CecilGardenQuest.InvitationPending || CecilPhaseTwo.HasActiveMeetup || !DemoDockGuidance.CanHelpNow())
            return;
        CecilPhaseTwo.QueueRequiredNetInvitation(radio);
    }

    /// <summary>Accepts the received checklist quest and credits requirements already met.</summary>
    public static void RefreshQuest() {
        QuestSO quest = Resources.Load<QuestSO>(ResourcePath);
        // Does nothing until the quest asset has been received and the quest manager exists.
        if (quest == null || QuestManager.Instance == null || !QuestUnlockProgress.Received(quest)) return;
        QuestManager.AcceptQuest(quest);
        var done = Read();
        // Bounded by both lengths, so extra checklist entries or extra requirements are ignored.
        for (int i = 0; i < done.Length && i < quest.requirements.Count; i++) {
            // Credits one unit, and only to requirements still at zero.
            if (done[i] && quest.requirements[i].currentAmount == 0)
                QuestManager.Instance.OnItemCollected(quest.requirements[i].itemId, 1);
        }
    }
}
