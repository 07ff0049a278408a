/*
 * Runs Cecil's visits, keeping every piece of visit state in CardenSave keys under Prefix:
 * Started, Day, Activity, Arrived and Briefed. RequestReturn books a visit for the next day. Tick
 * is called repeatedly: once that day's daytime arrives it picks an unfinished activity from
 * Candidates, places Cecil with PositionVisitor and schedules a radio call, and it clears the
 * state once the activity is Finished. BeginActivity runs during a conversation with Cecil; it
 * sets Briefed and starts the matching quest. StartAutomaticVisit and StartCardQuestTestVisit
 * start a visit at once instead of waiting for the booked day, and Hide removes Cecil from the
 * world, the map and the compass.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class CecilVisits
{
    /// <summary>
    /// Every visit key is built from this prefix, so changing it would leave values stored under
    /// the old keys unread.
    /// </summary>
    public const string Prefix = "Cecil.Visits.v1.";
    /// <summary>
    /// Extra activity id that Title, Finished and Candidates each check before any other case;
    /// Candidates offers it only after every other activity is gone.
    /// </summary>
    public const int LetterGift = 23;
    /// <summary>
    /// Mover most recently placed by PositionVisitor. Tick places Cecil again when Mover differs
    /// from it or is inactive, and Hide and StartCardQuestTestVisit set it back to null.
    /// </summary>
    private static NPCMoveTest positionedMover;
    /// <summary>
    /// Visit logic drives Cecil once Started is set, except while DeveloperQuestSequence is active,
    /// which suspends all of it.
    /// </summary>
    public static bool ControlsPresence => CardenSave.GetInt(Prefix + "Started", 0) != 0 && !DeveloperQuestSequence.Active;
    public static int ScheduledDay => CardenSave.GetInt(Prefix + "Day", 0);
    /// <summary>
    /// A value of -1 means no activity is chosen yet; Tick then picks one from Candidates.
    /// </summary>
    public static int Activity => CardenSave.GetInt(Prefix + "Activity", -1);
    /// <summary>
    /// Also requires ControlsPresence, so a stored Arrived flag is ignored while the developer
    /// sequence runs.
    /// </summary>
    public static bool IsVisiting => ControlsPresence && CardenSave.GetInt(Prefix + "Arrived", 0) != 0;
    public static bool Briefed => CardenSave.GetInt(Prefix + "Briefed", 0) != 0;
    public static bool FishingVisit => IsVisiting && Activity == 7;
    /// <summary>
    /// Looked up on every access and null whenever the dialogue manager or its Cecil reference is
    /// missing.
    /// </summary>
    public static NPCMoveTest Mover => TutorialDialogueManager.Instance?.NPCCecil?.GetComponent<NPCMoveTest>();
    /// <summary>
    /// For example, Title(-1) or any id at or past Labels.Length falls through to "Island
    /// activities".
    /// </summary>
    public static string Title(int activity)
    {
        if (activity == LetterGift) return "A letter for you";
        if (activity == 7) return "Fishing and dinner with Cecil";
        return activity >= 0 && activity < DemoRequiredActivities.Labels.Length
            ? DemoRequiredActivities.Labels[activity] : "Island activities";
    }

    /// <summary>
    /// Skipped activities count as done. The letter uses an island-journey key, activity 7 uses the
    /// evening outing, and the rest use the required-activity flags, where an id outside that array
    /// reads as unfinished.
    /// </summary>
    public static bool Finished(int activity)
    {
        if (CecilQuestSkip.IsSkipped(activity)) return true;
        if (activity == LetterGift)
            return CardenSave.GetInt("IslandJourney.v1.TableGift", 0) != 0;
        if (activity == 7)
            return CecilEveningOuting.Complete;
        var done = DemoRequiredActivities.Read();
        return activity >= 0 && activity < done.Length && done[activity];
    }

    public static List<int> Candidates()
    {
        var result = new List<int>();
        var done = DemoRequiredActivities.Read();
        // Starts at 1 and excludes 8, so neither id is ever offered. Activity 9 needs HQ level 1
        // or higher, 19, 20 and 22 need the world editor unlocked, and 7 is judged by the outing's
        // completion. done is indexed by Labels positions, so Read must return at least
        // Labels.Length entries.
        for (int i = 1; i < DemoRequiredActivities.Labels.Length; i++)
            if (!CecilQuestSkip.IsSkipped(i) && i != 8 &&
                (i == 7 ? !CecilEveningOuting.Complete : !done[i]) &&
                (i != 9 || CardenSave.GetInt("Upgrades.HQ.Level", 0) >= 1) &&
                ((i != 19 && i != 20 && i != 22) || WorldEditorProgression.IsUnlocked))
                result.Add(i);
        // The letter is added only when nothing else qualifies, which makes it the last visit of
        // all.
        if (result.Count == 0 && DemoRequiredActivities.Complete && !Finished(LetterGift))
            result.Add(LetterGift);
        return result;
    }

    /// <summary>
    /// Starts visits for saves that already unlocked the HQ terminal, unless the developer sequence
    /// is active or visits have already started.
    /// </summary>
    public static void Initialize()
    {
        if (DeveloperQuestSequence.Active || CardenSave.GetInt("Story.Cecil.HQTerminalUnlocked", 0) == 0 ||
            ControlsPresence) return;
        FinishHQConversation();
    }

    public static void FinishHQConversation()
    {
        // Does nothing once Started is set or while save writes are suspended. Otherwise it marks
        // visits started, drops the radio-meeting record and hides Cecil.
        if (ControlsPresence || CardenSave.WritesSuspended) return;
        CardenSave.SetInt(Prefix + "Started", 1);
        CardenSave.DeleteKey("Cecil.RadioMeeting.v1");
        CardenSave.RequestCheckpoint();
        Hide();
    }

    /// <summary>
    /// Returns Cecil's spoken reply; only the final branch changes any saved state.
    /// </summary>
    public static string RequestReturn()
    {
        if (!ControlsPresence) return "Let's finish getting you settled first. I'll meet you at HQ when it's time to look at the terminal.";
        if (IsVisiting) return "I'm still here. Let's finish what we started before we plan another visit.";
        if (ScheduledDay > 0) return "I'll be back in the morning. I'll radio you when I've arrived.";
        if (DemoRequiredActivities.Complete && Finished(LetterGift))
            return "You've tried everything I had in mind. Enjoy exploring the island!";
        // Books the visit for the following day. A current day of 4 stores 5, and a day of 0 is
        // raised to 1 and stores 2. Tick waits until the lighting day reaches this value.
        CardenSave.SetInt(Prefix + "Day", Mathf.Max(1, CardenEarningEvents.Day) + 1);
        // Activity and Briefed are reset so the coming visit picks a fresh activity and starts
        // with its briefing.
        CardenSave.SetInt(Prefix + "Activity", -1);
        CardenSave.SetInt(Prefix + "Briefed", 0);
        CardenSave.RequestCheckpoint();
        return "I'll finish up here and come over in the morning. We'll find something new to try together.";
    }

    public static string Advice
    {
        get
        {
            // Until visits have started, advice comes from the guided progression instead.
            if (!ControlsPresence) return GuidedIslandProgression.NextUnfinishedStep;
            return IsVisiting ? "Let's finish what we started. " + ActivityAdvice(Activity)
                : ScheduledDay > 0 ? "I'll be back in the morning. You can keep exploring until then."
                : CecilDemoGuidance.Advice;
        }
    }

    /// <summary>
    /// The activity-7 wording switches at outing stage 4, matching the point chosen by PondPoint.
    /// </summary>
    public static string ArrivalHint => Activity == 5 ? "Meet Cecil at the garden." :
        Activity == 6 ? "Meet Cecil by the vined gate behind the farm." :
        Activity == 7 ? (CecilEveningOuting.Stage >= 4 ? "Meet Cecil by the waterfall." : "Meet Cecil on the grove pond dock.")
        : "Meet Cecil at HQ to start this activity.";

    public static string ShortAdvice
    {
        get
        {
            if (!IsVisiting)
                return ScheduledDay > 0 ? "Cecil will call in the morning. Keep exploring."
                    : CecilDemoGuidance.HintActivity >= 0 ? ActivityHint(CecilDemoGuidance.HintActivity)
                    : "Check the remaining activities in your field guide.";
            // Before briefing it says where to meet Cecil; after briefing it says what to do.
            return Briefed ? ActivityHint(Activity) : ArrivalHint;
        }
    }

    /// <summary>
    /// Any id not listed, such as -1, 8 or the letter gift, gets the HQ meeting line.
    /// </summary>
    public static string ActivityHint(int activity)
    {
        switch (activity)
        {
            case 1: return "Chop a tree or bamboo with your Axe.";
            case 2: return "Mine a rock with your Pickaxe.";
            case 3: return "Dig up a grass patch with your Shovel.";
            case 4: return "Place your crafting table and craft an item.";
            case 5: return "Grow and harvest six crops in your garden.";
            case 6: return "Catch three different bug types with your Net.";
            case 15: return "Choose a food card and eat it.";
            case 7: return "Meet Cecil to go fishing and cook dinner.";
            case 9: return "Take three bridge photos, then return to Cecil.";
            case 10: return "Take the required materials to the dock chest.";
            case 11: return "Take the required materials to the HQ terminal.";
            case 12: return "Repair a broken fence with your Hammer.";
            case 13: return "Dig a hole, then plant a tree Seed in it.";
            case 14: return "Water a plant, then refill your Water Can.";
            case 16: return "Select a map pin to start a walking route.";
            case 17: return "Check Quests, Recipes and Collections in your field guide.";
            case 18: return "Review a saved photo in your gallery.";
            case 19: return "Store a card in a box, then take it back.";
            case 20: return "Pin a saved gallery photo to an HQ wall.";
            case 21: return "Collect a letter from a mailbox.";
            case 22: return "Place a decoration with the editor.";
            default: return "Meet Cecil at HQ.";
        }
    }

    public static string ActivityAdvice(int activity)
    {
        switch (activity)
        {
            // For activities 1, 2, 3, 12, 13 and 14, the number passed to WithTools matches the
            // recipe id that BeginActivity hands out for that activity.
            case 1: return QuestToolPreparation.WithTools("Use your Axe on a tree or bamboo to gather wood.", 46);
            case 2: return QuestToolPreparation.WithTools("Use your Pickaxe on a mineable rock to gather stone and coal.", 45);
            case 3: return QuestToolPreparation.WithTools("Use your Shovel to dig up a patch of grass and look for seeds.", 49);
            case 4: return QuestToolPreparation.WithTools("Place your crafting table on clear ground. Open it, choose a recipe and craft an item.", 34);
            // Activities 5, 6 and 9 give their introductory lesson until Briefed is set and
            // progress advice after it.
            case 5: return Briefed ? CecilGardenQuest.Advice : CecilGardenQuest.Lesson;
            case 6: return Briefed ? CecilBugLesson.Advice : CecilMeetupQuests.Lesson(88);
            case 15:
                return "Choose a food card and eat it. A berry, harvested crop or cooked meal will do.";
            case 7: return CecilEveningOuting.Advice;
            case 9: return Briefed ? BridgeSurveyQuest.Advice : "I'd like your help surveying the broken bridge west of HQ. Find the three hand markers with dashed circles: one in front of the bridge, one on the beach below it, and one on the left by the bamboo area. Stand inside each circle and take a photo with the bridge clearly in view. Each marked point counts once. When all three are saved, bring the photos back to me so we can plan how to reconnect the island.";
            case 10: return GuidedIslandProgression.Hint;
            case 11: return "Bring the materials shown on the HQ terminal and finish upgrading HQ to stage 3.";
            case 12: return QuestToolPreparation.WithTools("Use your Hammer to repair one broken fence along an island path.", 76);
            case 13: return QuestToolPreparation.WithTools("Dig an empty hole with your Shovel, then plant a plain Seed card in it to grow a tree.", 49);
            case 14: return QuestToolPreparation.WithTools("Use your Water Can on a plant, then refill it by aiming at water.", 59);
            case 16: return "Open your map, select a location pin and start a walking route.";
            case 17: return "Open your field guide and look through Quests, Recipes and Collections.";
            case 18: return "Open the gallery and review a saved photo. Take a photo first if the gallery is empty.";
            case 19: return "Place a storage box, put a spare card into it, then take that card back. The captain sells storage boxes.";
            case 20: return "Open a saved gallery photo and pin it to a clear wall inside HQ.";
            case 21: return "Collect a letter from a mailbox. Mail arrives after you sleep.";
            case 22: return "Use the editor to place one decorative item. Your suitcase Book or Glasses will do.";
            default: return "Come and see me at HQ. I've brought something for you.";
        }
    }

    /// <summary>
    /// Returns the shared visit dialogue only for Cecil himself during a visit. It returns null for
    /// the letter, for fishing once briefed and while a bridge turn-in is pending.
    /// </summary>
    public static TextAsset MeetingStory(NPCSharedLogic npc)
    {
        if (!IsVisiting || Activity == LetterGift || npc == null || TutorialDialogueManager.Instance?.NPCCecil != npc.transform)
            return null;
        if ((Activity == 7 && Briefed) || (Activity == 9 && BridgeSurveyQuest.AwaitingTurnIn))
            return null;
        return Resources.Load<TextAsset>("CecilVisits/Visit");
    }

    public static string MeetingText
    {
        get
        {
            return (Briefed ? "How are you getting on? " : "Good to see you! I thought we could try something together. ") + ActivityAdvice(Activity);
        }
    }

    /// <summary>
    /// Activity 5 maps to Quest70 and 6 to Quest88, 7 and 9 come from their own classes, and the
    /// rest load by id, so activity 12 loads "CecilVisits/Quest12". Resources.Load gives null when
    /// no such asset exists.
    /// </summary>
    public static QuestSO Quest(int activity)
    {
        if (activity == 5) return Resources.Load<QuestSO>("CecilPhaseTwo/Quest70");
        if (activity == 6) return Resources.Load<QuestSO>("CecilPhaseTwo/Quest88");
        if (activity == 7) return CecilEveningOuting.Quest;
        if (activity == 9) return BridgeSurveyQuest.Quest;
        return Resources.Load<QuestSO>("CecilVisits/Quest" + activity);
    }

    public static void BeginActivity()
    {
        var npc = DialogueManager.Instance?.ActiveConversationNPC;
        // Acts only during a visit and while Cecil is the NPC in the active conversation.
        if (!IsVisiting || npc == null || npc.transform != TutorialDialogueManager.Instance?.NPCCecil) return;
        // Tools are handed out on every conversation, but Briefed is set before the one-time
        // steps, so those steps run once per visit.
        QuestToolPreparation.GiveForActivity(Activity);
        if (Briefed) return;
        CardenSave.SetInt(Prefix + "Briefed", 1);
        if (Activity == 5 || Activity == 6)
            CecilPhaseTwo.BeginVisitActivity(Activity == 5 ? 70 : 88);
        else if (Activity == 7)
            CecilEveningOuting.BeginVisit(npc);
        else if (Activity == 9)
            BridgeSurveyQuest.AcceptAndPin();
        else
        {
            // Activity 3 or 13 gives recipe 49; activities with no listed recipe get -1 and
            // receive nothing.
            int recipe = Activity == 1 ? 46 : Activity == 2 ? 45 : Activity == 3 || Activity == 13 ? 49 : Activity == 12 ? 76 : Activity == 14 ? 59 : -1;
            if (recipe >= 0) CecilPhaseTwo.ReceiveRecipe(CardManager.Instance?.GetCardById(recipe));
            // Activities 19, 20 and 22 are offered only with the world editor unlocked, and here
            // they also unlock the home plot.
            if (Activity == 19 || Activity == 20 || Activity == 22) WorldEditorProgression.UnlockHomePlot();
            QuestManager.AcceptQuest(Quest(Activity));
        }
        // In card-quest test mode the quest is accepted here for every branch, including 5, 6, 7
        // and 9. The pin check stops Toggle from unpinning a quest that is already pinned.
        var quest = Quest(Activity);
        if (CardQuestTest.Enabled && quest != null)
            QuestManager.AcceptQuest(quest);
        if (QuestPins.CanPin(quest) && !QuestPins.IsPinned(quest)) QuestPins.Toggle(quest);
        CardenSave.RequestCheckpoint();
    }

    public static void Tick()
    {
        // Tick has two phases: it runs a visit in progress, or else it may start the booked one.
        if (!ControlsPresence || CardenSave.WritesSuspended || CardManager.Instance == null) return;
        if (IsVisiting)
        {
            // If Cecil's mover changed or went inactive, he is placed again, but only once the
            // walkie-talkie is ready; the tick stops if that cannot happen.
            if (Mover != null && (positionedMover != Mover || !Mover.gameObject.activeInHierarchy))
                if (WalkieTalkieManager.Instance == null || !WalkieTalkieManager.Instance.ReadyForVisit || !PositionVisitor()) return;
            if (Activity == 6) CecilBugLesson.Tick();
            // Nothing more happens until the activity is done.
            if (!Finished(Activity)) return;
            if (!string.IsNullOrEmpty(CecilDemoGuidance.CallId))
                WalkieTalkieManager.Instance?.CancelIncomingCall(CecilDemoGuidance.CallId);
            // Closing waits until no dialogue is showing and the walkie-talkie is ready, so the
            // visit never ends in the middle of a conversation.
            if ((DialogueManager.Instance != null && DialogueManager.Instance.IsDialogueActive) ||
                WalkieTalkieManager.Instance == null || !WalkieTalkieManager.Instance.ReadyForVisit) return;
            var completedQuest = Quest(Activity);
            // Activities handled only by this class report a collected item such as
            // "cecil:visit:12" to their quest. Activities 5, 6, 7 and 9 are left out, and so is a
            // visit that was never briefed.
            if (Briefed && completedQuest != null && Activity != 5 && Activity != 6 && Activity != 7 && Activity != 9)
                QuestManager.Instance?.OnItemCollected("cecil:visit:" + Activity, 1);
            // Cancels the demo-guidance call if one is set, or otherwise the day-keyed arrival
            // call scheduled further below.
            WalkieTalkieManager.Instance?.CancelIncomingCall(string.IsNullOrEmpty(CecilDemoGuidance.CallId)
                ? "Cecil.Visit.Arrival." + ScheduledDay : CecilDemoGuidance.CallId);
            // Resets to the no-visit state, so the next visit needs another RequestReturn or an
            // automatic start.
            CardenSave.SetInt(Prefix + "Arrived", 0);
            CardenSave.SetInt(Prefix + "Day", 0);
            CardenSave.SetInt(Prefix + "Activity", -1);
            CardenSave.SetInt(Prefix + "Briefed", 0);
            CardenSave.RequestCheckpoint();
            Hide();
            CecilDemoGuidance.VisitFinished();
            return;
        }

        // With no visit running, Cecil stays hidden.
        Hide();
        // In card-quest test mode, visits start only through StartCardQuestTestVisit.
        if (CardQuestTest.Enabled)
            return;
        var lighting = lightingManager.Instance;
        // Waits for daytime on or after the booked day. With ScheduledDay 5, day 4 waits and day 5
        // in daytime goes ahead.
        if (ScheduledDay <= 0 || lighting == null || !lighting.isDaytime || lighting.currentDay < ScheduledDay ||
            WalkieTalkieManager.Instance == null || !WalkieTalkieManager.Instance.ReadyForVisit) return;
        var candidates = Candidates();
        if (candidates.Count == 0) return;
        int activity = Activity;
        // An activity chosen earlier is kept while it is still a candidate; otherwise one is drawn
        // at random.
        if (!candidates.Contains(activity))
        {
            activity = candidates[Random.Range(0, candidates.Count)];
            CardenSave.SetInt(Prefix + "Activity", activity);
        }
        // Arrived is set before placing because ShowLocator, reached from PositionVisitor,
        // requires IsVisiting. It is rolled back if placement fails.
        CardenSave.SetInt(Prefix + "Arrived", 1);
        if (!PositionVisitor())
        {
            CardenSave.SetInt(Prefix + "Arrived", 0);
            Hide();
            return;
        }
        CardenSave.RequestCheckpoint();
        // The call id includes the day so the completion branch above can cancel the same call.
        WalkieTalkieManager.Instance?.ScheduleIncomingCall("Cecil.Visit.Arrival." + ScheduledDay, 10f);
    }

    public static bool StartAutomaticVisit(int activity)
    {
        // Starts a visit for today without any booking, but only under demo guidance and for a
        // current candidate.
        if (!CecilDemoGuidance.Active || IsVisiting || !Candidates().Contains(activity)) return false;
        CardenSave.SetInt(Prefix + "Day", Mathf.Max(1, CardenEarningEvents.Day));
        CardenSave.SetInt(Prefix + "Activity", activity);
        CardenSave.SetInt(Prefix + "Arrived", 1);
        CardenSave.SetInt(Prefix + "Briefed", 0);
        int call = CardenSave.GetInt("Cecil.DemoGuidance.v1.Serial", 0) + 1;
        string callId = "Cecil.Visit.Arrival.Auto." + call;
        CardenSave.SetString("Cecil.DemoGuidance.v1.Call", callId);
        CardenSave.SetInt("Cecil.DemoGuidance.v1.Invited", 0);
        if (!PositionVisitor()) { EndAutomaticVisit(); return false; }
        // The serial is saved only after placement succeeds, so a failed start uses the same
        // number next time.
        CardenSave.SetInt("Cecil.DemoGuidance.v1.Serial", call);
        WalkieTalkieManager.Instance?.ScheduleIncomingCall(callId, 0f);
        CardenSave.RequestCheckpoint();
        return true;
    }

    /// <summary>
    /// Clears the same visit keys as the completion branch of Tick, but does not cancel calls or
    /// request a checkpoint.
    /// </summary>
    public static void EndAutomaticVisit()
    {
        CardenSave.SetInt(Prefix + "Arrived", 0);
        CardenSave.SetInt(Prefix + "Day", 0);
        CardenSave.SetInt(Prefix + "Activity", -1);
        CardenSave.SetInt(Prefix + "Briefed", 0);
        CardenSave.DeleteKey("Cecil.DemoGuidance.v1.Call");
        Hide();
    }

    public static bool StartCardQuestTestVisit(int activity)
    {
        // The previous test call is cancelled, and an unfinished quest from the previous activity
        // is unpinned, disabled and removed from both active lists.
        if (!CardQuestTest.Enabled || !CardQuestTest.Order.Contains(activity) || Mover == null)
            return false;
        string oldCall = CardenSave.GetString("Developer.CardQuestTest.Call", "");
        if (!string.IsNullOrEmpty(oldCall))
            WalkieTalkieManager.Instance?.CancelIncomingCall(oldCall);
        // Previous tutorial directions must not linger behind panels or be
        // mistaken for the active test request.
        QuestSO oldQuest = Quest(Activity);
        if (oldQuest != null && !oldQuest.IsQuestComplete)
        {
            if (QuestPins.IsPinned(oldQuest)) QuestPins.Toggle(oldQuest);
            oldQuest.QuestEnabled = false;
            QuestManager.Instance?.activeQuests.Remove(oldQuest);
            QuestLog.Instance?.GetActiveQuests().Remove(oldQuest);
        }
        // Sets Started so ControlsPresence holds even if visits had not begun.
        CardenSave.SetInt(Prefix + "Started", 1);
        CardenSave.SetInt(Prefix + "Day", Mathf.Max(1, CardenEarningEvents.Day));
        CardenSave.SetInt(Prefix + "Activity", activity);
        CardenSave.SetInt(Prefix + "Arrived", 1);
        CardenSave.SetInt(Prefix + "Briefed", 0);
        positionedMover = null;
        // On failure only Arrived is reverted; Day, Activity and Started keep the new values.
        if (!PositionVisitor()) { CardenSave.SetInt(Prefix + "Arrived", 0); return false; }
        int call = CardenSave.GetInt("Developer.CardQuestTest.CallNumber", 0) + 1;
        CardenSave.SetInt("Developer.CardQuestTest.CallNumber", call);
        string callId = "Cecil.Visit.Arrival.Test." + call;
        CardenSave.SetString("Developer.CardQuestTest.Call", callId);
        WalkieTalkieManager.Instance?.ScheduleIncomingCall(callId, 0f);
        return true;
    }

    /// <summary>
    /// Returns false when there is no mover, no meeting point or placement fails;
    /// ReturnForHQMeeting has already been called by then. The meeting point is chosen by activity:
    /// garden for 5, bug gate for 6, pond or waterfall for 7, and HQ for everything else.
    /// </summary>
    private static bool PositionVisitor()
    {
        var mover = Mover;
        if (mover == null) return false;
        mover.ReturnForHQMeeting();
        if (!(Activity == 5 ? CecilGardenQuest.TryMeetingPoint(mover, out var gardenPoint) :
            Activity == 6 ? CecilBugLesson.TryMeetingPoint(out gardenPoint) :
            Activity == 7 ? PondPoint(out gardenPoint) :
            DialogueManager.TryGetHQMeetingPosition(out gardenPoint)) || !mover.PlaceAtMeetingPoint(gardenPoint)) return false;
        positionedMover = mover;
        CecilRadioMeetings.Request(mover, gardenPoint, "Cecil.Visit");
        // Before briefing, garden and bug visits set up their activity at the meeting point; once
        // fishing is briefed, the escort is restored.
        if (!Briefed && (Activity == 5 || Activity == 6))
            CecilPhaseTwo.PrepareVisitActivity(Activity == 5 ? 70 : 88, gardenPoint);
        if (Activity == 7 && Briefed)
            CecilEveningOuting.RestoreEscort(mover);
        // The locator is held back only while a demo-guidance call is pending, the visit is
        // unbriefed and no invitation has been recorded.
        if (string.IsNullOrEmpty(CecilDemoGuidance.CallId) || Briefed || CardenSave.GetInt("Cecil.DemoGuidance.v1.Invited", 0) != 0)
            ShowLocator();
        return true;
    }

    /// <summary>
    /// Precedence matters in the activity-7 test: "&amp;&amp;" binds tighter than "||". It is true
    /// when stage 2 (or stage 3 before departure) has dinner available, or when stage 4 or later
    /// has at least two servings.
    /// </summary>
    public static bool NeedsMeeting => IsVisiting && (!Briefed ||
        (Activity == 9 && BridgeSurveyQuest.AwaitingTurnIn) ||
        (Activity == 7 && ((CecilEveningOuting.Stage == 2 ||
        (CecilEveningOuting.Stage == 3 && CardenSave.GetInt("Cecil.EveningOuting.v1.Departed", 0) == 0))
        && CecilEveningOuting.DinnerAvailable || CecilEveningOuting.Stage >= 4 && CecilEveningOuting.Servings >= 2)));
    /// <summary>
    /// Uses the same meeting-point choice as PositionVisitor but does not place Cecil, and returns
    /// the result of the radio meeting request.
    /// </summary>
    public static bool PrepareReminderMeeting(string call)
    {
        var mover = Mover;
        if (!NeedsMeeting || mover == null) return false;
        Vector3 point;
        return (Activity == 5 ? CecilGardenQuest.TryMeetingPoint(mover, out point) :
            Activity == 6 ? CecilBugLesson.TryMeetingPoint(out point) :
            Activity == 7 ? PondPoint(out point) :
            DialogueManager.TryGetHQMeetingPosition(out point))
            && CecilRadioMeetings.Request(mover, point, call);
    }

    public static void ShowLocator()
    {
        var mover = Mover;
        if (mover == null || !IsVisiting) return;
        // Pins Cecil on the map and points the compass at him; it does nothing when no visit is
        // running.
        MapManager.Instance?.TryPinCecil(mover.GetComponent<NPCSharedLogic>(), true, -1);
        if (NPCCompassBar.Instance != null)
        {
            NPCCompassBar.Instance.npcTarget = mover.transform;
            NPCCompassBar.Instance.NPCLocatorShow();
        }
    }

    private static bool PondPoint(out Vector3 point)
    {
        // Always succeeds: the waterfall from outing stage 4 onward, the pond before that.
        point = CecilEveningOuting.Stage >= 4 ? CecilEveningOuting.Waterfall : CecilEveningOuting.Pond;
        return true;
    }

    public static string ArrivalText
    {
        get
        {
            // The places named match those in ArrivalHint.
            return "I've arrived! Come and meet me " + (Activity == 5 ? "at the garden" : Activity == 6 ? "by the vined gate behind the farm" : Activity == 7 ? (CecilEveningOuting.Stage >= 4 ? "by the waterfall" : "on the grove pond dock") : "at HQ") + ". I've got something for us to try.";
        }
    }

    public static void Hide()
    {
        var mover = Mover;
        // Does nothing when Cecil is already inactive or is in the active conversation, so hiding
        // never cuts a conversation short.
        if (mover == null || !mover.gameObject.activeSelf) return;
        if (DialogueManager.Instance != null && DialogueManager.Instance.ActiveConversationNPC?.transform == mover.transform) return;
        CecilRadioMeetings.Clear(mover);
        mover.ResumeCloseRoam();
        mover.gameObject.SetActive(false);
        positionedMover = null;
        MapManager map = MapManager.Instance;
        if (map != null)
        {
            // Removes whichever of the four map pin slots refers to Cecil's object.
            var pins = new[] { map.pinPos1, map.pinPos2, map.pinPos3, map.pinPos4 };
            for (int i = 0; i < pins.Length; i++)
                if (pins[i] == mover.gameObject) map.RemovePin(i, true);
        }
        if (NPCCompassBar.Instance != null && NPCCompassBar.Instance.npcTarget == mover.transform)
            NPCCompassBar.Instance.NPCLocatorHide();
        NPCBreadCrumb.Instance?.ClearAllBreadcrumbs();
    }
}
