/*
 * Rings the player from Cecil about one unfinished task at a time, and keeps all of its state in
 * the save. Tick adds idle time up to Interval. It then needs card 89 to be held and no other
 * call, pacing or help to be due. Once clear, it picks a topic through NextTopic, builds an id
 * "Cecil.MainCards.<topic>.<serial>", stores that id as pending and schedules it. While a call is
 * pending, each Tick reschedules it unless it is already ringing, or drops it once IsCurrent
 * fails. Prepare, Introduce and Text act on the topic parsed from the id. Finished advances the
 * rotation.
 */
using UnityEngine;

// After a quiet while, Cecil rings the player about one task that still
// needs doing, rotating through the topics below. The pending call is kept
// in the save so it survives restarts.
public static class CecilMainCardGuidance
{
    public enum Topic
    {
        Axe, Pickaxe, Shovel, Net, FishingRod, BBQ, CraftingTable, Journey,
        Tutorial, Camera, Garden, Hammer, TreeSeed, WaterCan, Systems
    }

    /// <summary>
    /// Save keys use Prefix, while call ids use CallPrefix plus topic number and serial, such as
    /// "Cecil.MainCards.3.12". Because Prefix starts with CallPrefix, IsCall also matches save
    /// keys. TryTopic then rejects them: "Cecil.MainCards.v1.Pending" splits into "v1" and
    /// "Pending", and "v1" does not parse.
    /// </summary>
    public const string Prefix = "Cecil.MainCards.v1.";
    const string CallPrefix = "Cecil.MainCards.";
    public const float Interval = 180f;
    /// <summary>
    /// Must equal the enum's 15 members. Both the rotation modulo and TryTopic's range check rely
    /// on it.
    /// </summary>
    const int TopicCount = 15;

    /// <summary>
    /// Indexed by topic value for the first seven topics, Axe through CraftingTable. Prepare falls
    /// back to it.
    /// </summary>
    static readonly int[] CardIds = { 46, 45, 49, 88, 35, 32, 34 };

    public static string PendingId => CardenSave.GetString(Prefix + "Pending", "");

    public static bool IsCall(string id)
        => id != null && id.StartsWith(CallPrefix, System.StringComparison.Ordinal);

    // Whether a topic's task is still worth a call. Skipped quests are never
    // asked about.
    public static bool Needs(Topic topic)
    {
        // Each topic maps to a quest number for the skip check. Tutorial, Journey and Systems fall
        // to -1, and FishingRod and BBQ share 7.
        if (CecilQuestSkip.IsSkipped(topic switch
        {
            Topic.Axe => 1,
            Topic.Pickaxe => 2,
            Topic.Shovel => 3,
            Topic.CraftingTable => 4,
            Topic.Garden => 5,
            Topic.Net => 6,
            Topic.FishingRod or Topic.BBQ => 7,
            Topic.Camera => 9,
            Topic.Hammer => 12,
            Topic.TreeSeed => 13,
            Topic.WaterCan => 14,
            _ => -1
        })) return false;
        // Tutorial and Journey are decided before the phase check below, so they are not tied to
        // phase 2.
        if (topic == Topic.Tutorial)
            return TutorialResumeProgress.Phase == 1;
        if (topic == Topic.Journey)
            return GuidedIslandProgression.Active
                && GuidedIslandProgression.Current != GuidedIslandProgression.Phase.Complete;
        // Every remaining topic can be needed only while the tutorial resume phase is 2.
        if (TutorialResumeProgress.Phase != 2) return false;
        return topic switch
        {
            Topic.Hammer => CardFactsProgress.Count("fences") == 0,
            Topic.TreeSeed => CardenSave.GetInt("Milestones.v1.Card.5", 0) == 0,
            Topic.WaterCan => !DemoSystemTrials.Read()[2],
            Topic.Systems => !DemoSystemTrials.Complete
                || QuestIntroductions.NextOptionalJob() != null,
            Topic.Axe => CardFactsProgress.Count("trees") == 0,
            Topic.Pickaxe => CardFactsProgress.Count("rocks") == 0,
            Topic.Shovel => CardFactsProgress.Count("digs") == 0,
            Topic.Net => !CecilBugLesson.Complete,
            Topic.FishingRod => CecilEveningOuting.Catches < 2,
            Topic.BBQ => !CecilEveningOuting.Complete,
            Topic.CraftingTable => CardFactsProgress.Count("crafts") == 0,
            Topic.Garden => CecilGardenQuest.Requested && !CecilGardenQuest.Complete,
            Topic.Camera => BridgeSurveyQuest.Available && !BridgeSurveyQuest.Complete,
            _ => false
        };
    }

    // The bridge survey goes first until it has been received; otherwise the
    // topics rotate on from the last one finished.
    public static Topic? NextTopic()
    {
        if (Needs(Topic.Camera) && !QuestUnlockProgress.Received(BridgeSurveyQuest.Quest))
            return Topic.Camera;
        // The saved value is clamped so an out-of-range entry still rotates correctly. Starting
        // from -1 gives Axe first. With last = 14 (Systems), i = 1 gives (14+1)%15 = 0, which is
        // Axe. The loop checks every topic once and ends on the last one itself when i = 15.
        int last = CardenSave.GetInt(Prefix + "LastTopic", -1);
        int after = Mathf.Clamp(last, -1, TopicCount - 1);
        for (int i = 1; i <= TopicCount; i++)
        {
            var candidate = (Topic)((after + i) % TopicCount);
            if (!Needs(candidate))
                continue;
            // Journey is passed over while a phase-two meetup is active, and the rotation moves on
            // to the next topic.
            if (candidate == Topic.Journey && CecilPhaseTwo.HasActiveMeetup)
                continue;
            return candidate;
        }
        return null;
    }

    static bool TryTopic(string id, out Topic topic)
    {
        topic = default;
        if (!IsCall(id)) return false;
        var parts = id.Substring(CallPrefix.Length).Split('.');
        // The id must have exactly two parts after the prefix, a topic number in range and a
        // serial. The serial is not parsed.
        if (parts.Length != 2 || !int.TryParse(parts[0], out int value)
            || value < 0 || value >= TopicCount) return false;
        topic = (Topic)value;
        return true;
    }

    public static string MeetingAlias(string id)
    {
        if (!TryTopic(id, out var topic)) return null;
        // Only Tutorial, Net, Garden, FishingRod and BBQ have aliases. The fishing topics switch
        // to the dinner alias once the outing stage reaches 4.
        return topic switch
        {
            Topic.Tutorial => "Cecil.Morning.Practice",
            Topic.Net => "Cecil.PhaseTwo.88",
            Topic.Garden => "Cecil.PhaseTwo.70",
            Topic.FishingRod or Topic.BBQ => CecilEveningOuting.Stage >= 4
                ? "Cecil.EveningOuting.Dinner"
                : "Cecil.EveningOuting.Fishing",
            _ => null
        };
    }

    public static bool IsCurrent(string id)
    {
        // A call stays current only while it is the pending id and its task is still needed.
        // Journey also needs the phase saved at scheduling time, so moving to another phase
        // retires the call.
        if (id != PendingId || !TryTopic(id, out var topic) || !Needs(topic))
            return false;
        return topic != Topic.Journey
            || CardenSave.GetInt(Prefix + "Phase", -1) == (int)GuidedIslandProgression.Current;
    }

    public static void Tick(WalkieTalkieManager radio)
    {
        if (CecilVisits.ControlsPresence || radio == null || CardManager.Instance == null
            || CardenSave.WritesSuspended || DeveloperQuestSequence.Active
            || CecilEveningOuting.Active) return;
        string pending = PendingId;
        if (!string.IsNullOrEmpty(pending))
        {
            // An incoming call that is already ringing with this id is left alone.
            if (radio.ActiveCallId == pending
                && radio.currentState == WalkieTalkieManager.WalkieState.InIncomingCall) return;
            if (!IsCurrent(pending))
            {
                CardenSave.DeleteKey(Prefix + "Pending");
                radio.CancelIncomingCall(pending);
                return;
            }
            // Otherwise the call is re-queued with no delay, for example after a restart restores
            // the pending id from the save.
            radio.ScheduleIncomingCall(pending, 0f);
            return;
        }
        // The idle timer only advances while Cecil can help and no activity or tool replacement is
        // under way.
        if (!DemoDockGuidance.CanHelpNow() || CecilPhaseTwo.ActivityBusy
            || (cardActionsLogic.Instance != null && cardActionsLogic.Instance.IsReplacingBrokenTool)) return;

        // Clamped to Interval and saved on each tick, so 179.99 + 0.02 becomes 180. The call then
        // fires as soon as the blockers below clear.
        float elapsed = Mathf.Min(Interval,
            CardenSave.GetFloat(Prefix + "Elapsed", 0f) + Time.deltaTime);
        CardenSave.SetFloat(Prefix + "Elapsed", elapsed);
        if (elapsed < Interval || CecilCallPacing.Remaining > 0f
            || GuidedIslandProgression.HelpDue
            || radio.PendingCallCount > 0
            || (CardManager.Instance.GetCardById(89)?.quantity ?? 0) <= 0)
            return;

        var topicValue = NextTopic();
        if (topicValue == null) return;
        // The serial rises with each scheduled call, so repeat calls on the same topic get
        // distinct ids.
        int serial = CardenSave.GetInt(Prefix + "Serial", 0) + 1;
        string id = CallPrefix + ((int)topicValue.Value).ToString() + "." + serial;
        CardenSave.SetInt(Prefix + "Serial", serial);
        // Records the phase that IsCurrent compares for Journey calls.
        CardenSave.SetInt(Prefix + "Phase", (int)GuidedIslandProgression.Current);
        CardenSave.SetString(Prefix + "Pending", id);
        radio.ScheduleIncomingCall(id, 0f);
        // Persist the pending call so it survives a quit.
        CardenSave.RequestCheckpoint();
    }

    // Gives the topic's recipe card before the call opens and, where the task
    // takes place somewhere, sets up the meeting with Cecil.
    public static void Prepare(string id)
    {
        if (!TryTopic(id, out var topic)) return;
        // WaterCan, TreeSeed and Hammer name their cards directly. Other topics use CardIds when
        // their value is below 7. For example, Net (3) gives 88 and Journey (7) gives -1, which
        // means no card.
        int cardId = topic switch
        {
            Topic.WaterCan => 59,
            Topic.TreeSeed => 5,
            Topic.Hammer => 76,
            _ => (int)topic < CardIds.Length ? CardIds[(int)topic] : -1
        };
        if (cardId >= 0)
            CecilPhaseTwo.ReceiveRecipe(CardManager.Instance?.GetCardById(cardId));
        // When CecilVisits needs a meeting for this topic's activity and sets one up, the
        // topic-specific setup below is skipped.
        if (CecilVisits.NeedsMeeting
            && (topic == Topic.Journey
                || topic == Topic.Camera && CecilVisits.Activity == 9
                || topic == Topic.Net && CecilVisits.Activity == 6
                || topic == Topic.Garden && CecilVisits.Activity == 5
                || (topic == Topic.FishingRod || topic == Topic.BBQ)
                    && CecilVisits.Activity == 7)
            && CecilVisits.PrepareReminderMeeting(id))
            return;
        if (topic == Topic.Tutorial)
            CecilRadioMeetings.PrepareIncoming("Cecil.Morning.Practice", false);
        else if (topic == Topic.Net || topic == Topic.Garden)
            CecilPhaseTwo.PrepareRadioMeeting(MeetingAlias(id));
        else if (topic == Topic.FishingRod || topic == Topic.BBQ)
            CecilEveningOuting.Prepare(MeetingAlias(id));
        // A Journey call also requests an HQ meeting during TalkToCecil, or during
        // PlaceLetterTable while no table gift is saved.
        if (topic == Topic.Journey && !CecilPhaseTwo.HasActiveMeetup
            && (GuidedIslandProgression.Current == GuidedIslandProgression.Phase.TalkToCecil
                || (GuidedIslandProgression.Current == GuidedIslandProgression.Phase.PlaceLetterTable
                    && CardenSave.GetInt("IslandJourney.v1.TableGift", 0) == 0)))
        {
            // cecil can be null here and is passed on as it is.
            var cecil = TutorialDialogueManager.Instance?.NPCCecil?.GetComponent<NPCMoveTest>();
            if (DialogueManager.TryGetHQMeetingPosition(out var hq))
                CecilRadioMeetings.Request(cecil, hq, id);
        }
    }

    public static void Introduce(string id)
    {
        if (!TryTopic(id, out var topic)) return;
        // The tool that the call's text offers ("I've got a Pickaxe for you") is handed over.
        QuestToolPreparation.GiveMissing(Tools(topic));
        // Net, Camera, Journey and Systems each take one follow-up step. Other topics stop after
        // the tool hand-over.
        if (topic == Topic.Net)
        {
            CecilPhaseTwo.PrepareNetReminder();
            return;
        }
        if (topic == Topic.Camera)
        {
            BridgeSurveyQuest.AcceptAndPin();
            return;
        }
        if (topic == Topic.Journey)
        {
            GuidedIslandProgression.IntroduceCurrentStep();
            return;
        }
        if (topic == Topic.Systems)
        {
            // Until the system trials are complete, the required-activities quest is accepted.
            // After that, the next optional job is accepted if one exists.
            if (!DemoSystemTrials.Complete)
            {
                QuestManager.AcceptQuest(Resources.Load<QuestSO>("IslandJourney/RequiredActivities"));
                DemoRequiredActivities.RefreshQuest();
                return;
            }
            var job = QuestIntroductions.NextOptionalJob();
            if (job != null)
                QuestManager.AcceptQuest(job);
        }
    }

    public static void Finished(string id, bool completed)
    {
        // A call that is not completed, or that is not the pending one, changes nothing. The
        // pending call stays saved and Tick schedules it again.
        if (!completed || id != PendingId || !TryTopic(id, out var topic)) return;
        // Saving the topic makes NextTopic start after it. Resetting Elapsed restarts the full
        // wait before the next call.
        CardenSave.SetInt(Prefix + "LastTopic", (int)topic);
        CardenSave.DeleteKey(Prefix + "Pending");
        CardenSave.SetFloat(Prefix + "Elapsed", 0f);
        CardenSave.RequestCheckpoint();
    }

    public static TextAsset Story => Resources.Load<TextAsset>("IslandJourney/CecilMainCards");
    public static string Text
    {
        get
        {
            // Reads the active radio call first and falls back to the pending id. An unparsable id
            // gives the generic line.
            if (!TryTopic(WalkieTalkieManager.Instance?.ActiveCallId ?? PendingId,
                out var topic))
                return "Take your time exploring. I'm here if you need a hand.";
            string text = topic switch
            {
                Topic.Camera => QuestUnlockProgress.Received(BridgeSurveyQuest.Quest)
                    ? BridgeSurveyQuest.Advice
                    : "I'd like your help surveying the broken bridge west of " +
                        "HQ. Find the three hand markers with dashed circles: " +
                        "one in front of the bridge, one on the beach below it, " +
                        "and one on the left by the bamboo area. Stand inside " +
                        "each circle and take a photo with the bridge clearly " +
                        "in view. Each marked point counts once. When all three " +
                        "are saved, bring the photos back to me so we can plan " +
                        "how to reconnect the island.",
                Topic.Garden => CecilGardenQuest.Advice,
                Topic.Hammer => "Use your Hammer to repair one broken fence along the island paths.",
                Topic.TreeSeed => "Plant a plain tree Seed card in an empty hole left by your Shovel. Crop seeds are for garden plots.",
                Topic.WaterCan => "Water a plant with your Water Can, then refill it by aiming at water. Check your field guide for the recipe.",
                Topic.Systems => DemoSystemTrials.Complete
                        && QuestIntroductions.NextOptionalJob() is QuestSO job
                    ? "Could you help me with another job? " + QuestDescriptionPresentation.Format(job)
                    : "I've put a list of jobs in your field guide. " + DemoSystemTrials.Advice,
                Topic.Axe => "Try your Axe on a tree or bamboo to gather some materials.",
                Topic.Pickaxe => "Try your Pickaxe on a mineable rock. It can help you find stone and coal.",
                Topic.Shovel => "Try digging a suitable patch with your Shovel.",
                Topic.Net => CecilBugLesson.Advice,
                Topic.FishingRod => CecilEveningOuting.Advice,
                Topic.BBQ => CecilEveningOuting.Advice,
                Topic.CraftingTable => CecilFirstToolBreak.HasCraftingTable
                    ? "Try making something at your crafting table. Place it on " +
                        "clear ground if you haven't already, then choose a " +
                        "recipe and bring its materials."
                    : "Finish unpacking your suitcase to get your crafting " +
                        "table card. Place the table on clear ground, then use " +
                        "a recipe to make something.",
                Topic.Journey => GuidedIslandProgression.NextUnfinishedStep,
                Topic.Tutorial => CecilMorningCheckIn.NextStep
                    ?? "Let's finish getting you settled. Follow the current " +
                        "tutorial task on your checklist, then we'll explore " +
                        "some more.",
                _ => "Try something new around the island."
            };
            // Appends the topic's tool cards through WithTools, matching the tools that Introduce
            // hands over.
            return QuestToolPreparation.WithTools(text, Tools(topic));
        }
    }

    // Tool cards that go with each task.
    static int[] Tools(Topic topic) => topic switch
    {
        Topic.Axe => new[] { 46 },
        Topic.Pickaxe => new[] { 45 },
        Topic.Shovel or Topic.TreeSeed => new[] { 49 },
        Topic.WaterCan => new[] { 59 },
        Topic.Hammer => new[] { 76 },
        _ => System.Array.Empty<int>()
    };
}
