/*
 * Runs Cecil's optional post-tutorial activity offers: he radios the player about a tool card,
 * then either meets them at a chosen spot or hands out a recipe and quest. Each card's progress is
 * saved in CardenSave under Prefix+cardId+suffix keys. Stage goes 0 (idle), 1 (call queued), 2
 * (accepted meetup awaiting the meeting), 3 (activity running) and 4 (retired), with flags such as
 * Skips, RetryAt, Parked and Meeting beside it. Update runs once per unscaled second. It advances
 * a quiet timer while the player isn't busy, counts milestones, completes or retires active
 * invitations, and, when every gate passes, picks one eligible invitation, sets stage 1 and
 * schedules its radio call. The ink callbacks registered in Bind then accept, postpone or begin
 * the activity. One enabled instance holds the quiet timer and the story cache, and static members
 * reach it through instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;
using Ink.Runtime;

public sealed class CecilPhaseTwo : MonoBehaviour
{
    /// <summary>
    /// One offer, fixed at construction. key is "Cecil.PhaseTwo."+cardId, and it doubles as the
    /// radio call id that Find matches. meetup decides whether acceptance moves to stage 2 and
    /// sends Cecil to a meeting point, or goes straight to stage 3.
    /// </summary>
    public sealed class Invitation {
        public readonly int cardId;
        public readonly string title;
        public readonly string key;
        public readonly string opening;
        public readonly string lesson;
        public readonly bool meetup;
        public Invitation(int id,string name,bool meet,string call,string help){
            cardId=id;title=name;meetup=meet;key="Cecil.PhaseTwo."+id;opening=call;lesson=help;
        }
    }
    /// <summary>
    /// Array order matters: Find, HasActiveMeetup, MeetingStory and QuestInvitation take the first
    /// match, and CallMonitorText lists eligible titles in this order. Card 88's opening text is
    /// read from CecilMeetupQuests.Opening when this static array is built.
    /// </summary>
    public static readonly Invitation[] Invitations={
        new Invitation(76,"Loose Boards",true,
            "I've found some damaged fencing. Fancy lending a hand? Meet me by the repair spot when you're ready.",
            "I'll send over a Hammer recipe. Craft one and try repairing some damaged fencing. Come and show me how you get on."),
        new Invitation(32,"Something for the Cookout",true,
            "Fancy a cookout? Meet me by the camp fire when you're ready. We could put together a BBQ Pit.",
            "Your BBQ Pit recipe is ready. Craft and place it on clear ground, add a cookable ingredient, then cook a meal."),
        new Invitation(35,"A Quiet Spot",true,
            "Found a quiet spot by the pond. Come meet me there if you fancy trying some fishing.",
            "Your Fishing Rod recipe is ready. Craft a rod, take it to the water, cast, and try catching a fish. Take your time."),
        new Invitation(88,"Little Island Neighbours",true,
            CecilMeetupQuests.Opening(88),
            "Use a Net to catch three different bug types around the island."),
        new Invitation(45,"Crack It Open",true,
            "I've found a rock worth investigating. Come meet me beside it if you fancy trying a Pickaxe.",
            "Your Pickaxe recipe is ready. Craft one and use it on a mineable rock. Let's see what you uncover."),
        new Invitation(49,"Good Soil",false,
            "Found any seeds? A Shovel could help you find somewhere for them to grow.",
            "Your Shovel recipe is ready. Craft it and try digging a suitable patch. Leave the hole open if you want to plant a tree there."),
        new Invitation(70,"Grow Your Own Dinner",true,
            "Hey, looks like you're hungry! Berries can do a lot, but meet me over at the garden and we can get some real food growing!",
            "Let's grow some real food! Gather Dirt with your Shovel and build a garden plot, or use one you've already built. A row or bed has room for several plants; smaller plots work too. Collect at least six seeds in any mix of pepper, mushroom and carrot. Plant all six, keep them watered, and let them grow. Harvest all six mature plants to finish. If a crop dries out, replant it and try again. I've sent the Shovel and Water Can recipes to your field guide if you need them."),
        new Invitation(59,"A Little Thirsty",true,
            "Those crops could use a drink. Meet me by the planting area if you'd like a hand getting started.",
            "Your Water Can recipe is ready. Craft it, fill it at water, and water your planted crops.")
    };
    /// <summary>
    /// Namespaces every saved key; for example Key(76,"Stage") yields
    /// "Story.Cecil.PhaseTwo.v1.76.Stage".
    /// </summary>
    public const string Prefix="Story.Cecil.PhaseTwo.v1.";
    static CecilPhaseTwo instance;
    /// <summary>
    /// Call stories keyed by card id, filled lazily by CallStory and emptied in OnDestroy.
    /// </summary>
    readonly Dictionary<int, TextAsset> calls=new Dictionary<int, TextAsset>();
    /// <summary>
    /// Non-busy seconds that must pass after the last pacing reset before an offer or a regular
    /// call can ring.
    /// </summary>
    public const float QuietSeconds=180f;
    /// <summary>
    /// Cap on elapsed. Reaching it lets offers through without milestone spacing or RetryAt.
    /// </summary>
    public const float StalledFallbackSeconds=300f;
    /// <summary>
    /// New milestones needed since the last ResetPacing for normal spacing to hold.
    /// </summary>
    public const int MilestonesRequired=3;
    /// <summary>
    /// tick gathers unscaled time so Update's main work runs about once a second. elapsed is the
    /// quiet timer, saved under Prefix+"Elapsed".
    /// </summary>
    float tick,elapsed;
    /// <summary>
    /// meetingRestored stops RestoreMeeting from repeating every tick. sampledHQ and wasAtHQ detect
    /// the moment the player arrives at Cecil's camp base.
    /// </summary>
    bool meetingRestored,sampledHQ,wasAtHQ;
    /// <summary>
    /// Set by MeetingStory and consumed once by BeginActivity, so the ink Begin callback acts on
    /// the invitation whose meeting story was handed out.
    /// </summary>
    Invitation meetingConversation;
    public static bool TutorialFinished=>TutorialResumeProgress.Phase==2;
    /// <summary>
    /// Matches the full key, so a null or unknown id returns null.
    /// </summary>
    public static Invitation Find(string id)=>Array.Find(Invitations,e=>e.key==id);
    /// <summary>
    /// Only checks the prefix; the id need not belong to a listed invitation.
    /// </summary>
    public static bool IsPhaseTwoCall(string id)=>id!=null && id.StartsWith("Cecil.PhaseTwo.",StringComparison.Ordinal);
    static string Key(int id,string suffix)=>Prefix+id+"."+suffix;
    /// <summary>
    /// A card with no saved stage reads as stage 0.
    /// </summary>
    static int Stage(Invitation e)=>CardenSave.GetInt(Key(e.cardId,"Stage"),0);
    /// <summary>
    /// True while some meetup invitation is accepted and waiting for its meeting (stage 2),
    /// unparked and not obsolete. Card 70 and card 88 use this to avoid stacking meetings.
    /// </summary>
    public static bool HasActiveMeetup=>Invitations.Any(e=>e.meetup&&Stage(e)==2&&!IsParked(e)&&!IsObsolete(e));
    /// <summary>
    /// A null card, cards 46, 47, 34 and 89, cards that start discovered, and cards flagged
    /// Tutorial are never treated as new to the player. The Tutorial flag is set by RecordAcquired
    /// before the tutorial ends and by Update's one-time initialization.
    /// </summary>
    public static bool TutorialExcluded(CardID card)=>card==null||card.idNumber==46||card.idNumber==47||card.idNumber==34
        ||card.idNumber==89||CardManager.StartsDiscovered(card)||CardenSave.GetInt(Key(card.idNumber,"Tutorial"))>0;
    /// <summary>
    /// Either this system's own Used flag or the shared per-card milestone counts as use.
    /// </summary>
    public static bool HasBeenUsed(int id)=>CardenSave.GetInt(Key(id,"Used"))>0
        ||CardenSave.GetInt("Milestones.v1.Card."+id)>0;
    /// <summary>
    /// Counts a craft recorded here or a recipe milestone recorded elsewhere; false for a null
    /// card.
    /// </summary>
    public static bool HasBeenCrafted(CardID card)=>card!=null&&(
        CardenSave.GetInt(Key(card.idNumber,"Crafted"))>0
        ||(card.recipe!=null&&CardenSave.GetInt("Milestones.v1.Recipe."+card.recipe.MilestoneId)>0));
    public static bool CraftedAndUsed(CardID card)=>HasBeenCrafted(card)&&HasBeenUsed(card.idNumber);
    /// <summary>
    /// Pure check on values the caller supplies. It requires a finished tutorial, stage below 2,
    /// and a card that is still locked, unacquired and at zero quantity.
    /// </summary>
    public static bool CanIntroduce(CardID card,bool finished,bool tutorialExcluded,bool used,int stage)
        =>finished&&card!=null&&!tutorialExcluded&&!used&&stage<2
          &&card.isLocked&&!card.hasBeenAcquired&&card.quantity<=0;
    /// <summary>
    /// Checks run in order: a skipped quest activity, then the quest-only cards, then the garden
    /// (70), the bug lesson (88), other meetups, and finally regular tool cards. The first branch
    /// that applies decides the result.
    /// </summary>
    public static bool IsObsolete(Invitation e){
        if(CecilQuestSkip.IsSkipped(CecilQuestSkip.CardActivity(e.cardId))){return true;}
        // Quest-only cards are not valid optional radio activities.
        if(e.cardId==35||e.cardId==32){return true;}
        CardID card=CardManager.Instance?.GetCardById(e.cardId);
        // The garden is not subject to TutorialExcluded; it ends only when its own quest
        // completes, it reaches stage 4, or it is retired.
        if(e.cardId==70){
            return card==null||CecilGardenQuest.Complete||Stage(e)>=4
                ||CardenSave.GetInt(Key(70,"Retired"))>0;
        }
        // Card 88 likewise ignores tutorial ownership; completing the bug lesson, being retired or
        // dismissed, or stage 4 ends it.
        if(e.cardId==88){
            return card==null||CecilBugLesson.Complete||CardenSave.GetInt(Key(88,"Retired"))>0
                ||Stage(e)>=4||CardenSave.GetInt(Key(88,"Dismissed"))>0;
        }
        // Other meetups before acceptance become obsolete once CecilMeetupQuests reports the
        // activity as already done.
        if(CecilMeetupQuests.IsMeetup(e.cardId)){
            return card==null||(e.cardId!=70&&TutorialExcluded(card))||CardenSave.GetInt(Key(e.cardId,"Retired"))>0
                ||Stage(e)>=4||CardenSave.GetInt(Key(e.cardId,"Dismissed"))>0
                ||(Stage(e)<2&&CecilMeetupQuests.AlreadyDone(e.cardId));
        }
        // A regular card before acceptance is obsolete if it was used, crafted and used, or its
        // recipe was already received. Until stage 3 it is also obsolete if owned or unlocked. For
        // example, unlocking the card while its call is queued at stage 1 makes Update retire it
        // and cancel the call.
        return card==null||TutorialExcluded(card)||CardenSave.GetInt(Key(e.cardId,"Retired"))>0
            ||Stage(e)>=4||CardenSave.GetInt(Key(e.cardId,"Dismissed"))>0
            ||(Stage(e)<2&&(HasBeenUsed(e.cardId)||CraftedAndUsed(card)||RecipeReceived(e.cardId)))
            ||(Stage(e)<3&&(!card.isLocked||card.hasBeenAcquired||card.quantity>0));
    }
    /// <summary>
    /// Final gate for a queued call. Card 70 also needs the garden introduction ready and the
    /// player hungry. Cards 70 and 88 ignore delivery quests and skip limits, but wait while
    /// another meetup is active. Other cards skipped three times ring only once FinalFollowUpReady
    /// holds.
    /// </summary>
    public static bool CanDeliver(string callId){
        Invitation e=Find(callId);
        return e!=null&&(e.cardId!=70||(CecilGardenQuest.IntroductionReady&&CecilGardenQuest.HungryNow))
            &&!CecilEveningOuting.Active
            &&TutorialFinished&&GuidedIslandProgression.CanOfferActivity&&Stage(e)==1&&!IsObsolete(e)
            &&(e.cardId==70||e.cardId==88||!ImportantQuestActive())
            &&(!(e.cardId==70||e.cardId==88)||!HasActiveMeetup)
            &&(e.cardId==70||e.cardId==88||SkipCount(e.cardId)<MaxSuggestionSkips||FinalFollowUpReady(e,CardenEarningEvents.Day));
    }
    /// <summary>
    /// A queued call should be dropped when its id is unknown, it has left stage 1, or it became
    /// obsolete.
    /// </summary>
    public static bool QueuedCallObsolete(string id){
        Invitation e=Find(id);
        return e==null||Stage(e)!=1||IsObsolete(e);
    }
    public static int SkipCount(int id)=>CardenSave.GetInt(Key(id,"Skips"));
    /// <summary>
    /// Card 70 always passes. Other cards need a valid recipe whose result is that same card.
    /// </summary>
    static bool HasRecipe(Invitation e){
        CardID card=CardManager.Instance?.GetCardById(e.cardId);
        return e.cardId==70||(card!=null&&card.recipe!=null&&card.recipe.HasValidDefinition&&card.recipe.result.idNumber==e.cardId);
    }
    /// <summary>
    /// True while some invitation could still be offered normally: not obsolete, backed by a recipe
    /// and skipped fewer than three times.
    /// </summary>
    public static bool RegularSuggestionsRemain()=>Invitations.Any(e=>!IsObsolete(e)&&HasRecipe(e)&&SkipCount(e.cardId)<MaxSuggestionSkips);
    /// <summary>
    /// Sets the final follow-up day once, two days after the last regular suggestion runs out, and
    /// clears it when any suggestion becomes possible again. For example, running out on day 10
    /// saves 12, and later calls keep 12 because the key already exists.
    /// </summary>
    public static void RefreshFollowUpDay(int day){
        string key=Prefix+"FinalFollowUpDay";
        if(RegularSuggestionsRemain())CardenSave.DeleteKey(key);
        else if(!CardenSave.HasKey(key))CardenSave.SetInt(key,day+2);
    }
    /// <summary>
    /// Only invitations that have used up their skips qualify. They also need nothing regular
    /// remaining and the saved follow-up day to be reached.
    /// </summary>
    public static bool FinalFollowUpReady(Invitation e,int day){
        string key=Prefix+"FinalFollowUpDay";
        return !IsObsolete(e)&&SkipCount(e.cardId)>=MaxSuggestionSkips&&!RegularSuggestionsRemain()
            &&CardenSave.HasKey(key)&&day>=CardenSave.GetInt(key,0);
    }
    /// <summary>
    /// Acts only on a call still at stage 1 and while saves are writable. A skip of a final offer
    /// dismisses the invitation for good; otherwise Skips rises, capped at three.
    /// </summary>
    public static void RecordSkip(string callId){
        Invitation e=Find(callId);if(e==null||Stage(e)!=1||CardenSave.WritesSuspended){return;}
        if(CardenSave.GetInt(Key(e.cardId,"FinalOffer"))>0)
            CardenSave.SetInt(Key(e.cardId,"Dismissed"),1);
        else CardenSave.SetInt(Key(e.cardId,"Skips"),
            Mathf.Min(MaxSuggestionSkips,SkipCount(e.cardId)+1));
        // Must run before the stage is reset to 0 below, because Postponed only acts at stage 1.
        Postponed(callId);
        // Releases Cecil from the radio meeting and forgets the meeting point, so a later offer
        // picks a fresh spot.
        if(e.meetup){
            NPCMoveTest npc=TutorialDialogueManager.Instance?.NPCCecil?.GetComponent<NPCMoveTest>();
            if(npc!=null&&npc.HasRadioMeeting)npc.ResumeCloseRoam();
            CardenSave.DeleteKey(Key(e.cardId,"Meeting"));
        }
        CardenSave.SetInt(Key(e.cardId,"Stage"),0);
        // A skip that uses up the last regular suggestion starts the final follow-up countdown
        // right away.
        RefreshFollowUpDay(CardenEarningEvents.Day);
        CardenSave.RequestCheckpoint();
    }
    /// <summary>
    /// Ignored outside play mode unless CardenSave is in test mode.
    /// </summary>
    public static void RecordAcquired(CardID card){
        if(card==null||CardenSave.WritesSuspended||(!Application.isPlaying&&!CardenSave.IsTest))return;
        // Existing islands already possess tutorial-obtained cards on startup.
        if(!TutorialFinished)CardenSave.SetInt(Key(card.idNumber,"Tutorial"),1);
        // The Acquired flag makes the acquisition milestone count only once per card.
        if(CardenSave.GetInt(Key(card.idNumber,"Acquired"))==0){
            CardenSave.SetInt(Key(card.idNumber,"Acquired"),1);
            Milestone("card:"+card.idNumber);
        }
    }
    /// <summary>
    /// Every craft updates the quest item and may complete an active activity. The milestone still
    /// counts once, because Milestone keeps its own flag.
    /// </summary>
    public static void RecordCrafted(CardID card){
        if(card==null||CardenSave.WritesSuspended)return;
        CardenSave.SetInt(Key(card.idNumber,"Crafted"),1);
        QuestManager.Instance?.OnItemCollected("cecil:craft:"+card.idNumber,1);
        TryCompleteActivity(card.idNumber);
        Milestone("card:"+card.idNumber);
        CardenSave.RequestCheckpoint();
    }
    /// <summary>
    /// Only the first use of a card does anything.
    /// </summary>
    public static void RecordUsed(CardID card){
        if(card==null||CardenSave.WritesSuspended||CardenSave.GetInt(Key(card.idNumber,"Used"))!=0)return;
        CardenSave.SetInt(Key(card.idNumber,"Used"),1);
        if(card.idNumber==32)CecilMeetupQuests.Record("bbq");
        Milestone("use:"+card.idNumber);
        // For cards 49 and 59, the first use itself completes the activity.
        if(card.idNumber==49||card.idNumber==59)ActivityCompleted(card.idNumber);
        CardenSave.RequestCheckpoint();
    }
    /// <summary>
    /// Cards 88 and 70 skip the counter and go straight to the completion check. Fishing and
    /// cooking are recorded for meetup quests even when no invitation is running.
    /// </summary>
    public static void ActivityCompleted(int id){
        if(CardenSave.WritesSuspended)return;
        if(id==88||id==70){TryCompleteActivity(id);return;}
        if(id==35)CecilMeetupQuests.Record("fish");
        if(id==32)CecilMeetupQuests.Record("cook");
        Invitation e=Array.Find(Invitations,entry=>entry.cardId==id);
        // Activity counts only while the invitation is accepted or running (stages 2–3).
        if(e==null||Stage(e)<2||Stage(e)>=4)return;
        QuestManager.Instance?.OnItemCollected("cecil:phase2:"+id,1);
        CardenSave.SetInt(Key(id,"ActivityCount"),CardenSave.GetInt(Key(id,"ActivityCount"))+1);
        TryCompleteActivity(id);
        CardenSave.RequestCheckpoint();
    }
    /// <summary>
    /// Meetups finish when their quest asset reports completion after a refresh. Other cards need
    /// ActivityCount to reach one (three for card 88 on this path) and, except card 70, a recorded
    /// craft.
    /// </summary>
    static void TryCompleteActivity(int id){
        Invitation e=Array.Find(Invitations,entry=>entry.cardId==id);
        if(e==null||Stage(e)<2||Stage(e)>=4)return;
        CardID card=CardManager.Instance?.GetCardById(id);
        if(CecilMeetupQuests.IsMeetup(id)){
            QuestSO quest=Resources.Load<QuestSO>("CecilPhaseTwo/Quest"+id);
            QuestManager.Instance?.RefreshMeetupQuest(quest);
            if(quest!=null&&quest.IsQuestComplete)Retire(e);
            return;
        }
        int needed=id==88?3:1;
        if(CardenSave.GetInt(Key(id,"ActivityCount"))>=needed
            &&(id==70||HasBeenCrafted(card))
        )Retire(e);
    }
    /// <summary>
    /// Each milestone id counts once and only after the tutorial. Day-stamped ids such as "day:12"
    /// or "hq-return:12" therefore count at most once per day. The running total drives offer
    /// spacing and RetryAt.
    /// </summary>
    public static void Milestone(string id){
        if(!TutorialFinished||CardenSave.WritesSuspended||string.IsNullOrEmpty(id)
            ||CardenSave.GetInt(Prefix+"Milestone."+id)!=0)return;
        CardenSave.SetInt(Prefix+"Milestone."+id,1);
        CardenSave.SetInt(Prefix+"Milestones",CardenSave.GetInt(Prefix+"Milestones")+1);
        CardenSave.RequestCheckpoint();
    }
    /// <summary>
    /// Restores the saved quiet timer and clears the one-shot flags, so meeting restoration and
    /// camp sampling start fresh.
    /// </summary>
    void OnEnable(){instance=this;elapsed=CardenSave.GetFloat(Prefix+"Elapsed");
        meetingRestored=sampledHQ=false;}
    public static bool RecipeReceived(int id)=>CardenSave.GetInt(Key(id,"RecipeReceived"))!=0;
    /// <summary>
    /// Marks the recipe as received only if the card's recipe is valid and produces that card.
    /// RevealAndTrack uses the false result to skip its quest.
    /// </summary>
    public static bool ReceiveRecipe(CardID card){
        if(card==null||card.recipe==null||!card.recipe.HasValidDefinition
            ||card.recipe.result.idNumber!=card.idNumber)return false;
        CardenSave.SetInt(Key(card.idNumber,"RecipeReceived"),1);
        CardenSave.RequestCheckpoint();
        return true;
    }
    void OnDestroy(){calls.Clear();if(instance==this)instance=null;}
    /// <summary>
    /// Counts only enabled, unfinished delivery quests.
    /// </summary>
    static bool ImportantQuestActive()=>QuestManager.Instance!=null&&
        QuestManager.Instance.activeQuests.Exists(q=>q!=null&&q.QuestEnabled&&q.deliveryQuest&&!q.IsQuestComplete);
    const int MaxSuggestionSkips=3;
    /// <summary>
    /// Two clauses must both hold. Example: count 7, retryAt 0, no normal spacing, quiet 200 fails
    /// the first clause; at quiet 300 both pass. With retryAt 9, count 8 waits for the ninth
    /// milestone unless quiet reaches 300. An unset retryAt of 0 always satisfies
    /// count&gt;=retryAt.
    /// </summary>
    public static bool OfferSpacingReady(int count,int retryAt,bool normalSpacing,float quiet)
        => (normalSpacing||retryAt>0||quiet>=StalledFallbackSeconds)
        &&(count>=retryAt||quiet>=StalledFallbackSeconds);
    /// <summary>
    /// Cards skipped three times follow the final follow-up day instead of spacing. Every card must
    /// also be idle at stage 0, not obsolete, and have a usable meeting context right now.
    /// </summary>
    static bool EligibleForOffer(Invitation e,int count,bool normalSpacing)=>
        (SkipCount(e.cardId)>=MaxSuggestionSkips
            ? FinalFollowUpReady(e,CardenEarningEvents.Day)
            :OfferSpacingReady(count,CardenSave.GetInt(Key(e.cardId,"RetryAt")),normalSpacing,instance!=null?instance.elapsed:0f))
        &&Stage(e)==0&&!IsObsolete(e)&&TryContext(e,out _);
    public static bool IsParked(Invitation e)=>CardenSave.GetInt(Key(e.cardId,"Parked"))!=0;
    /// <summary>
    /// Loads each invitation's quest asset and compares it to the given quest by reference.
    /// </summary>
    public static Invitation QuestInvitation(QuestSO quest)=>quest==null?null
        :Invitations.FirstOrDefault(e=>Resources.Load<QuestSO>("CecilPhaseTwo/Quest"+e.cardId)==quest);
    /// <summary>
    /// Only accepted or running (stage 2–3), non-obsolete invitations can be parked.
    /// </summary>
    public static bool CanParkQuest(QuestSO quest){
        Invitation e=QuestInvitation(quest);
        return e!=null&&Stage(e)>=2&&Stage(e)<4&&!IsObsolete(e);
    }
    /// Until an explicitly involved delivery or the first meeting step ends,
    /// a Cecil call/visit is the current activity.
    public static bool BlocksSuggestions(Invitation e)=>!IsObsolete(e)
        &&(Stage(e)==1||(Stage(e)==2&&!IsParked(e)));
    /// <summary>
    /// Unparking a stage-2 invitation first parks every other unparked stage-2 invitation, so at
    /// most one meeting stays live. The inner calls pass parked=true, so they never recurse
    /// further. Parking at stage 2 releases Cecil and hides the compass locator if it points at
    /// him.
    /// </summary>
    public static void ParkQuest(QuestSO quest,bool parked){
        if(quest==null||CardenSave.WritesSuspended)return;
        Invitation e=QuestInvitation(quest);
        if(e==null||Stage(e)<2||Stage(e)>=4)return;
        if(!parked&&Stage(e)==2)foreach(Invitation other in Invitations)
            if(other!=e&&Stage(other)==2&&!IsParked(other)
                &&Resources.Load<QuestSO>("CecilPhaseTwo/Quest"+other.cardId) is QuestSO otherQuest)
                ParkQuest(otherQuest,true);
        CardenSave.SetInt(Key(e.cardId,"Parked"),parked?1:0);
        if(Stage(e)==2 &&parked){
            Transform cecil=TutorialDialogueManager.Instance!=null?TutorialDialogueManager.Instance.NPCCecil:null;
            NPCMoveTest npc=cecil!=null?cecil.GetComponent<NPCMoveTest>():null;
            if(npc!=null)npc.ResumeCloseRoam();
            if(NPCCompassBar.Instance!=null&&NPCCompassBar.Instance.npcTarget==cecil)
                NPCCompassBar.Instance.NPCLocatorHide();
            if(instance!=null)instance.meetingRestored=false; // allow an explicit later resume
        }
        CardenSave.RequestCheckpoint();
    }
    /// <summary>
    /// Diagnostic text. Its status checks follow roughly the order of Update's gates, and the first
    /// that applies is shown.
    /// </summary>
    public string CallMonitorText {
        get {
            if (!TutorialFinished)
                return "ACTIVITY: INACTIVE — finish tutorial\nQuiet timer: "+CecilCallMonitor.Clock(QuietSeconds)+"\nOption: None";
            if (DeveloperQuestSequence.Active)
                return "ACTIVITY: INACTIVE — quest test mode\nOption: None";
            // earned counts milestones since the last pacing reset; the display clamps it to 0..3.
            int count=CardenSave.GetInt(Prefix+"Milestones"),
                earned=count-CardenSave.GetInt(Prefix+"LastMilestones");
            Invitation existing=Invitations.FirstOrDefault(BlocksSuggestions);
            var compass=CardManager.Instance!=null?CardManager.Instance.GetCardById(89):null;
            string state=CardManager.Instance==null||CardenSave.WritesSuspended?"PAUSED — loading/reset"
                :Busy()?"PAUSED — player busy"
                :existing!=null?"WAITING — existing invitation"
                :!GuidedIslandProgression.CanOfferActivity?"BLOCKED — place Letter Table first"
                :ImportantQuestActive()?"BLOCKED — delivery quest"
                :compass==null||compass.isLocked||compass.quantity<=0?"BLOCKED — no radio"
                :WalkieTalkieManager.Instance==null?"BLOCKED — radio unavailable"
                :WalkieTalkieManager.Instance.currentState!=WalkieTalkieManager.WalkieState.Idle
                    ||WalkieTalkieManager.Instance.PendingCallCount>0?"WAITING — radio queue"
                :CecilCallPacing.Remaining>0f?"COOLDOWN"
                :GuidedIslandProgression.HelpDue?"WAITING — main help first"
                :elapsed<QuietSeconds?"RUNNING"
                :"READY — checking eligibility";
            // Eligibility is listed even when the state isn't READY, so the monitor shows what
            // would be offered next.
            var eligible=CardManager.Instance==null?Array.Empty<Invitation>()
                :Invitations.Where(e=>EligibleForOffer(e,count,earned>=MilestonesRequired)).ToArray();
            string next=existing!=null?existing.title+" (stage "+Stage(existing)+")"
                :eligible.Length==0?"None eligible"
                :string.Join(", ",eligible.Select(e=>e.title));
            return "ACTIVITY: "+state+"\nQuiet timer: "+CecilCallMonitor.Clock(QuietSeconds-elapsed)
                +" · Fallback "+CecilCallMonitor.Clock(StalledFallbackSeconds-elapsed)
                +" · Milestones "+Mathf.Clamp(earned,0,MilestonesRequired)+"/"+MilestonesRequired
                +"\nOption: "+next;
        }
    }
    /// <summary>
    /// Any of these stops the quiet timer and blocks new offers.
    /// </summary>
    static bool Busy(){
        return CardenPauseMenu.IsPaused || Time.timeScale <= 0f
            || (HomeEditorManager.Instance!=null&&HomeEditorManager.Instance.isEditorOpen)
            || (systemManager.Instance!=null&&systemManager.Instance.IsAnyMenuOpen) || (SleepManager.Instance!=null&&SleepManager.Instance.isSleeping)
            || (ToolSystem.Instance != null && (ToolSystem.Instance.IsPerformingAction || ToolSystem.Instance.isInteractingWithObject))
            || (DialogueManager.Instance!=null&&DialogueManager.Instance.IsDialogueActive) || BoatPurchasePack.IsFocused
            || ActivityBusy;
    }
    /// <summary>
    /// Cooking, the home editor, or fishing beyond idle or equipped. ReadyToRing holds calls while
    /// this is true.
    /// </summary>
    public static bool ActivityBusy=>(HomeEditorManager.Instance!=null&&HomeEditorManager.Instance.isEditorOpen)
        || (CookingManager.Instance!=null&&CookingManager.Instance.IsCooking)
        || (FishingManager.Instance!=null&&FishingManager.Instance.CurrentState!=FishingManager.FishingState.Idle
            && FishingManager.Instance.CurrentState!=FishingManager.FishingState.Equipped);
    void Update(){
        // While another system controls Cecil's presence, the whole loop stops, including the
        // quiet timer.
        if(DeveloperQuestSequence.Active||CecilVisits.ControlsPresence)return;
        if(!TutorialFinished||CardManager.Instance==null||CardenSave.WritesSuspended)return;
        // elapsed is capped at the fallback, so the stalled checks can be reached without the
        // value growing further.
        if(!Busy())elapsed=Mathf.Min(StalledFallbackSeconds,elapsed+Time.deltaTime);
        tick+=Time.unscaledDeltaTime; if(tick<1f)return; tick=0;
        CardenSave.SetFloat(Prefix+"Elapsed",elapsed);
        CecilBugLesson.RestoreOlderInvitation();
        // Initialize before any new acquisition can be mistaken for pre-tutorial state.
        if(CardenSave.GetInt(Prefix+"Initialized")==0){
            // Meetup cards are left unflagged, so a later offer for them stays possible.
            foreach(CardID card in CardManager.Instance.cardIDs)
                if(card!=null&&!CecilMeetupQuests.IsMeetup(card.idNumber)
                    &&(!card.isLocked||card.hasBeenAcquired||card.quantity>0))
                    CardenSave.SetInt(Key(card.idNumber,"Tutorial"),1);
            CardenSave.SetInt(Prefix+"Initialized",1);
            // Starting the timer at zero keeps an offer from firing on the first tick after
            // initialization.
            elapsed=0;CardenSave.SetFloat(Prefix+"Elapsed",0);
            CardenSave.SetInt(Prefix+"LastDay",CardenEarningEvents.Day);
            CardenSave.RequestCheckpoint();
        }
        // The first tick of each new day adds a day milestone.
        if(CardenSave.GetInt(Prefix+"LastDay")!=CardenEarningEvents.Day){
            CardenSave.SetInt(Prefix+"LastDay",CardenEarningEvents.Day);
            Milestone("day:"+CardenEarningEvents.Day);
        }
        // Counts a return to camp only on the transition from outside to within 12 units. The
        // first sample after enable just records the state, and the day-stamped id limits it to
        // once per day.
        Transform hq=TutorialDialogueManager.Instance?.NPCCecil?.GetComponent<NPCMoveTest>()?.CampBasePoint;
        playerMovement player=playerMovement.Instance;
        if(hq!=null&&player!=null){
            bool atHQ=Vector3.Distance(hq.position,player.transform.position)<12f;
            if(sampledHQ&&!wasAtHQ&&atHQ)Milestone("hq-return:"+CardenEarningEvents.Day);
            wasAtHQ=atHQ;sampledHQ=true;
        }
        bool blockingInvitation=false;
        RefreshFollowUpDay(CardenEarningEvents.Day);
        // Each active invitation is checked for meetup completion first, then obsolete ones are
        // retired. Survivors may block new offers, and an unparked meetup gets its meeting
        // restored and the compass aimed at Cecil.
        foreach(Invitation e in Invitations){
            int stage=Stage(e);
            if(stage==0||stage>=4)continue;
            if(stage>=2&&CecilMeetupQuests.IsMeetup(e.cardId)) {
                TryCompleteActivity(e.cardId);
                if(Stage(e)>=4)continue;
            }
            if(IsObsolete(e)){
                // Accepted invitations report their quest item before retiring, so the quest sees
                // the activity as fulfilled.
                if(stage>=2)QuestManager.Instance?.OnItemCollected("cecil:phase2:"+e.cardId,1);
                Retire(e); continue;
            }
            blockingInvitation|=BlocksSuggestions(e);
            if(stage==2&&!IsParked(e)&&e.meetup&&!meetingRestored&&!Busy())RestoreMeeting(e);
            if(stage==2&&!IsParked(e)&&e.meetup&&!Busy()&&NPCCompassBar.Instance!=null){
                NPCCompassBar.Instance.npcTarget=TutorialDialogueManager.Instance?.NPCCecil;
                NPCCompassBar.Instance.NPCLocatorShow();
            }
        }
        CecilBugLesson.Tick(); // after fulfilment/retirement, regardless of later eligibility
        // Any active gate stops new offers: an evening outing, a blocking invitation, no letter
        // table, busy, a delivery quest, the quiet timer, cooldown, pending main help, or a radio
        // not idle or with calls queued.
        if(CecilEveningOuting.Active||blockingInvitation||!GuidedIslandProgression.CanOfferActivity||Busy()||ImportantQuestActive()
            ||elapsed<QuietSeconds||CecilCallPacing.Remaining>0f||GuidedIslandProgression.HelpDue
            ||WalkieTalkieManager.Instance==null||WalkieTalkieManager.Instance.currentState!=WalkieTalkieManager.WalkieState.Idle
            ||WalkieTalkieManager.Instance.PendingCallCount>0)return;
        // Card 89 must be unlocked and held for Cecil to call at all.
        var compass=CardManager.Instance.GetCardById(89);
        if(compass==null||compass.isLocked||compass.quantity<=0)return;
        int count=CardenSave.GetInt(Prefix+"Milestones");
        // Normal spacing needs three milestones since the last ResetPacing. For example, 10 now
        // and 7 at the reset gives exactly three.
        bool normalSpacing=count-CardenSave.GetInt(Prefix+"LastMilestones")>=MilestonesRequired;
        var eligible=new List<Invitation>();
        foreach(Invitation e in Invitations)if(EligibleForOffer(e,count,normalSpacing)) {
                // EligibleAt records the milestone count when an invitation first became eligible,
                // and stays set afterwards.
                if(!CardenSave.HasKey(Key(e.cardId,"EligibleAt")))
                    CardenSave.SetInt(Key(e.cardId,"EligibleAt"),count);
                eligible.Add(e);
            }
        if(eligible.Count==0)return;
        // An invitation eligible for five or more milestones wins, oldest first; otherwise the
        // pick is random. Example: count 12 with EligibleAt 6 and 9 picks the first (6 ≥ 5), while
        // the second (3) waits.
        Invitation pick=eligible.Where(e=>count-CardenSave.GetInt(Key(e.cardId,"EligibleAt"))>=5)
            .OrderBy(e=>CardenSave.GetInt(Key(e.cardId,"EligibleAt")))
            .FirstOrDefault()??eligible[UnityEngine.Random.Range(0,eligible.Count)];
        CardenSave.SetInt(Key(pick.cardId,"Stage"),1);
        // FinalOffer decides whether skipping this call dismisses it instead of counting another
        // skip.
        CardenSave.SetInt(Key(pick.cardId,"FinalOffer"),SkipCount(pick.cardId)>=MaxSuggestionSkips?1:0);
        WalkieTalkieManager.Instance.ScheduleIncomingCall(pick.key,0f);
    }
    /// <summary>
    /// Marks the invitation retired at stage 4 and cancels any pending call. Cecil returns to
    /// roaming only if a meetup past acceptance ends and no other live meeting remains.
    /// </summary>
    static void Retire(Invitation e){
        int wasStage=Stage(e);
        CardenSave.SetInt(Key(e.cardId,"Retired"),1);CardenSave.SetInt(Key(e.cardId,"Stage"),4);
        WalkieTalkieManager.Instance?.CancelIncomingCall(e.key);
        bool another=Invitations.Any(other=>other!=e&&Stage(other)==2&&!IsParked(other)&&!IsObsolete(other));
        if(wasStage>=2 &&e.meetup&&!another)TutorialDialogueManager.Instance?.NPCCecil?.GetComponent<NPCMoveTest>()?.ResumeCloseRoam();
        // Clearing the flag lets another live meeting be restored on the next tick.
        if(instance!=null&&!another)instance.meetingRestored=false;
        CardenSave.RequestCheckpoint();
    }
    /// <summary>
    /// Only a stage-1 call is postponed. RetryAt becomes the milestone total plus two (7 gives 9),
    /// and the quiet timer restarts.
    /// </summary>
    public static void Postponed(string callId){
        Invitation e=Find(callId);if(e==null||Stage(e)!=1)return;
        CardenSave.SetInt(Key(e.cardId,"RetryAt"),
            CardenSave.GetInt(Prefix+"Milestones")+2);
        instance?.ResetPacing();CardenSave.RequestCheckpoint();
    }
    /// <summary>
    /// The garden call needs the garden request and no cooldown. Card 88, after the evening outing
    /// is complete, skips the quiet-timer and main-help checks. Other calls need 180 quiet seconds,
    /// plus one of: being past the skip limit, the 300-second fallback, or RetryAt reached.
    /// </summary>
    public static bool ReadyToRing(string callId){
        Invitation e=Find(callId);
        if(e!=null&&e.cardId==70)
            return CecilGardenQuest.Requested&&CecilCallPacing.Remaining<=0f&&!ActivityBusy&&CanDeliver(callId);
        if(e!=null&&e.cardId==88&&CecilEveningOuting.Complete)
            return !ActivityBusy&&CecilCallPacing.Remaining<=0&&CanDeliver(callId);
        return !ActivityBusy&&!GuidedIslandProgression.HelpDue
            &&CecilCallPacing.Remaining<=0
            &&CanDeliver(callId)&&instance!=null&&instance.elapsed>=QuietSeconds
            &&(SkipCount(e.cardId)>=MaxSuggestionSkips||instance.elapsed>=StalledFallbackSeconds
                ||CardenSave.GetInt(Prefix+"Milestones")>=CardenSave.GetInt(Key(e.cardId,"RetryAt")));
    }
    /// <summary>
    /// Loads "CecilPhaseTwo/Call"+cardId once per instance; a failed load is cached as null too.
    /// Returns null when there is no instance.
    /// </summary>
    public static TextAsset CallStory(string callId){
        Invitation e=Find(callId);if(instance==null||e==null)return null;
        if(!instance.calls.TryGetValue(e.cardId,out TextAsset a))
            instance.calls[e.cardId]=a=Resources.Load<TextAsset>("CecilPhaseTwo/Call"+e.cardId);
        return a;
    }
    /// <summary>
    /// Registers the functions the ink call and meeting stories invoke. Later always applies to the
    /// radio's currently active call.
    /// </summary>
    public static void Bind(Story story){
        story.BindExternalFunction("CecilMeetupOpening",(int id)=>(object)CecilMeetupQuests.Opening(id),false);
        story.BindExternalFunction("CecilMeetupLesson",(int id)=>(object)CecilMeetupQuests.Lesson(id),false);
        story.BindExternalFunction("CecilPhaseTwoAccept",()=>instance?.AcceptCurrent(),false);
        story.BindExternalFunction("CecilPhaseTwoLater",()=>RecordSkip(WalkieTalkieManager.Instance?.ActiveCallId),false);
        story.BindExternalFunction("CecilPhaseTwoBegin",()=>instance?.BeginActivity(),false);
    }
    /// <summary>
    /// Works only for non-obsolete meetups at stage 1 or 2. A saved point is reused; otherwise a
    /// new one is computed and saved, so later steps send Cecil to the same spot.
    /// </summary>
    public static bool PrepareRadioMeeting(string id){
        Invitation e=Find(id);if(e==null||!e.meetup||IsObsolete(e)||Stage(e)<1||Stage(e)>2)return false;
        Vector3 position;
        string saved=CardenSave.GetString(Key(e.cardId,"Meeting"));
        if(!string.IsNullOrEmpty(saved))position=JsonUtility.FromJson<MeetingPosition>(saved).position;
        else if(TryContext(e,out position))CardenSave.SetString(
            Key(e.cardId,"Meeting"),JsonUtility.ToJson(new MeetingPosition{position=position}));
        else return false;
        Transform cecil=TutorialDialogueManager.Instance?.NPCCecil;
        return cecil!=null&&CecilRadioMeetings.Request(cecil.GetComponent<NPCMoveTest>(),position,e.key);
    }
    /// <summary>
    /// Resumes a parked stage-2 meeting only when no other meetup is live, no outing or cooldown is
    /// running, and DemoDockGuidance allows help. It unparks the quest, then restores the meeting.
    /// </summary>
    public static bool ResumeRequiredMeeting(int id){
        if (CecilVisits.ControlsPresence) return false;
        Invitation e=Find("Cecil.PhaseTwo."+id);
        if(instance==null||e==null||(id==70&&!CecilGardenQuest.IntroductionReady)
            ||Stage(e)!=2||!IsParked(e)||HasActiveMeetup||CecilEveningOuting.Active||CecilCallPacing.Remaining>0f
            ||!DemoDockGuidance.CanHelpNow())return false;
        ParkQuest(Resources.Load<QuestSO>("CecilPhaseTwo/Quest"+id),false);
        instance.RestoreMeeting(e);return true;
    }
    /// <summary>
    /// Forces the Net lesson back into play. It clears retirement, dismissal, skips and the
    /// final-offer flag, and resets a retired stage to 0. An accepted lesson is resumed; otherwise
    /// stage 1 is set and the call scheduled.
    /// </summary>
    public static void QueueRequiredNetInvitation(WalkieTalkieManager radio){
        if (CecilVisits.ControlsPresence) return;
        if(radio==null||CecilBugLesson.Complete||!TutorialFinished
            ||CecilEveningOuting.Active||HasActiveMeetup)return;
        Invitation e=Find("Cecil.PhaseTwo.88");
        foreach(string suffix in new[]{"Retired","Dismissed","Skips","FinalOffer"})
            CardenSave.DeleteKey(Key(88,suffix));
        if(Stage(e)>=4)CardenSave.SetInt(Key(88,"Stage"),0);
        if(Stage(e)>=2){ResumeRequiredMeeting(88);return;}
        CardenSave.SetInt(Key(88,"Stage"),1);
        radio.ScheduleIncomingCall(e.key,0f);
    }
    /// <summary>
    /// Queues the garden call only after its introduction is ready and requested, while it is not
    /// yet accepted.
    /// </summary>
    public static void QueueGardenInvitation(WalkieTalkieManager radio){
        if (CecilVisits.ControlsPresence) return;
        Invitation e=Find("Cecil.PhaseTwo.70");
        if(radio==null||!CecilGardenQuest.IntroductionReady||!CecilGardenQuest.Requested||IsObsolete(e)||Stage(e)>=2)return;
        CardenSave.SetInt(Key(70,"Stage"),1);
        radio.ScheduleIncomingCall(e.key,0f);
    }
    /// <summary>
    /// Used for cards 70 and 88 only. It clears blocking flags and sets stage 2 with the given
    /// point directly, bypassing the radio and TryContext.
    /// </summary>
    public static void PrepareVisitActivity(int id,Vector3 position){
        if(Find("Cecil.PhaseTwo."+id)==null||(id!=70&&id!=88))return;
        foreach(string suffix in new[]{"Retired","Dismissed","Parked"})CardenSave.DeleteKey(Key(id,suffix));
        CardenSave.SetInt(Key(id,"Stage"),2);
        CardenSave.SetString(Key(id,"Meeting"),
            JsonUtility.ToJson(new MeetingPosition{position=position}));
    }
    /// <summary>
    /// During a visit, this jumps straight to stage 3. It configures and accepts the quest, grants
    /// the recipe and, for the garden, starts its lesson.
    /// </summary>
    public static void BeginVisitActivity(int id){
        if(!CecilVisits.IsVisiting||(id!=70&&id!=88)) return;
        var quest=Resources.Load<QuestSO>("CecilPhaseTwo/Quest"+id);
        CecilMeetupQuests.Configure(quest,id);QuestManager.AcceptQuest(quest);
        QuestToolPreparation.GiveForActivity(id==70?5:6);
        CecilMeetupQuests.Record("met:"+id);CardenSave.SetInt(Key(id,"Stage"),3);
        ReceiveRecipe(CardManager.Instance?.GetCardById(id));
        if(id==70)CecilGardenQuest.BeginLesson();
        QuestManager.Instance?.RefreshMeetupQuest(quest);
    }
    /// <summary>
    /// Rechecks CanDeliver, because state may change while the call plays.
    /// </summary>
    void AcceptCurrent(){
        Invitation e=Find(WalkieTalkieManager.Instance?.ActiveCallId);
        if(e==null||!CanDeliver(e.key))return;
        AcceptInvitation(e);
    }
    /// <summary>
    /// Prepares the Net lesson for a visit. If it is not yet accepted, stage 1 is set temporarily
    /// so AcceptInvitation can move it to 2, and the queued call is cancelled. If acceptance
    /// bailed, stage 1 remains and is reset to 0.
    /// </summary>
    public static void PrepareNetReminder(){
        Invitation e=Find("Cecil.PhaseTwo.88");
        if(instance==null||!TutorialFinished||!GuidedIslandProgression.CanOfferActivity
            ||CecilEveningOuting.Active
            ||(HasActiveMeetup&&(Stage(e)!=2||IsParked(e)))||IsObsolete(e))return;
        if(Stage(e)<2){
            // First Cecil-to-Player visit: prepare the Net Lesson now and let
            // the following greeting become its meeting immediately.
            CardenSave.SetInt(Key(88,"Stage"),1);
            instance.AcceptInvitation(e);
            WalkieTalkieManager.Instance?.CancelIncomingCall(e.key);
            if(Stage(e)==1)CardenSave.SetInt(Key(88,"Stage"),0);
            return;
        }
        // An already-accepted lesson just gets its meeting restored.
        if(Stage(e)==2)instance.RestoreMeeting(e);
    }
    /// <summary>
    /// The saved point is used if present, else TryContext; without either, nothing changes.
    /// Meetups go to stage 2 and others to stage 3. Pacing resets, and meetups other than the
    /// garden receive their recipe now. The quest is configured, accepted and pinned.
    /// </summary>
    void AcceptInvitation(Invitation e){ if (CecilVisits.ControlsPresence) return;
        Vector3 meeting;
        string saved=CardenSave.GetString(Key(e.cardId,"Meeting"));
        if(!string.IsNullOrEmpty(saved))meeting=JsonUtility.FromJson<MeetingPosition>(saved).position;
        else if(!TryContext(e,out meeting))return;
        CardenSave.SetInt(Key(e.cardId,"Stage"),e.meetup?2:3);
        CardenSave.SetString(Key(e.cardId,"Meeting"),JsonUtility.ToJson(new MeetingPosition{position=meeting}));
        ResetPacing();
        if(CecilMeetupQuests.IsMeetup(e.cardId)&&e.cardId!=70)ReceiveRecipe(CardManager.Instance?.GetCardById(e.cardId));
        var quest=Resources.Load<QuestSO>("CecilPhaseTwo/Quest"+e.cardId);
        CecilMeetupQuests.Configure(quest,e.cardId);QuestManager.AcceptQuest(quest);
        if(!QuestPins.IsPinned(quest))QuestPins.Toggle(quest);
        if(e.meetup)RestoreMeeting(e); else RevealAndTrack(e);
        CardenSave.RequestCheckpoint();
    }
    /// <summary>
    /// Needs Cecil with NPCMoveTest and a saved point; otherwise it returns without marking
    /// restored. It requests the meeting, pins Cecil on the map and aims the compass at him.
    /// </summary>
    void RestoreMeeting(Invitation e){
        Transform cecil=TutorialDialogueManager.Instance?.NPCCecil;
        NPCMoveTest npc=cecil!=null?cecil.GetComponent<NPCMoveTest>():null;if(npc==null)return;
        string saved=CardenSave.GetString(Key(e.cardId,"Meeting"));
        if(string.IsNullOrEmpty(saved))return;
        Vector3 position=JsonUtility.FromJson<MeetingPosition>(saved).position;
        CecilRadioMeetings.Request(npc,position,e.key);
        MapManager.Instance?.TryPinCecil(cecil.GetComponent<NPCSharedLogic>(),true);
        if(NPCCompassBar.Instance!=null){NPCCompassBar.Instance.npcTarget=cecil;NPCCompassBar.Instance.NPCLocatorShow();}
        meetingRestored=true;
    }
    /// <summary>
    /// Returns a story only when Cecil is within 5 units of the first live meetup's saved point. It
    /// picks the Meet story when ready, else the Bring story, and remembers the invitation for
    /// BeginActivity.
    /// </summary>
    public static TextAsset MeetingStory(NPCSharedLogic npc){
        if(instance==null || !TutorialFinished || npc==null
            || TutorialDialogueManager.Instance?.NPCCecil!=npc.transform)return null;
        Invitation e=Array.Find(Invitations,entry=>entry.meetup&&Stage(entry)==2
            &&!IsParked(entry)&&!IsObsolete(entry));if(e==null)return null;
        string saved=CardenSave.GetString(Key(e.cardId,"Meeting"));
        if(string.IsNullOrEmpty(saved)||Vector3.Distance(npc.transform.position,
            JsonUtility.FromJson<MeetingPosition>(saved).position)>5f)return null;
        instance.meetingConversation=e;
        return CecilMeetupQuests.Ready(e.cardId)
            ?Resources.Load<TextAsset>("CecilPhaseTwo/Meet"+e.cardId)
            :Resources.Load<TextAsset>("CecilPhaseTwo/Bring"+e.cardId);
    }
    /// <summary>
    /// Clears meetingConversation before checking, so a stale conversation is never reused. Tools
    /// are granted only if missing: cards 49 and 59 for the garden, else the invitation's own card.
    /// </summary>
    void BeginActivity(){
        Invitation e=meetingConversation;meetingConversation=null;
        if(e==null||Stage(e)!=2||IsObsolete(e)||!CecilMeetupQuests.Ready(e.cardId))return;
        QuestToolPreparation.GiveMissing(e.cardId==70?new[]{49,59}:new[]{e.cardId});
        if(CecilMeetupQuests.IsMeetup(e.cardId))CecilMeetupQuests.Record("met:"+e.cardId);
        CardenSave.SetInt(Key(e.cardId,"Stage"),3);
        if(e.cardId==70)CecilGardenQuest.BeginLesson();
        if(NPCCompassBar.Instance!=null&&NPCCompassBar.Instance.npcTarget==TutorialDialogueManager.Instance?.NPCCecil)
            NPCCompassBar.Instance.NPCLocatorHide();
        // Moves to stage 3 and hides the compass if it pointed at Cecil, so it no longer leads to
        // the finished meeting.
        RevealAndTrack(e);CardenSave.RequestCheckpoint();
    }
    /// <summary>
    /// Non-garden cards need the recipe granted first; if that fails, no quest is accepted.
    /// </summary>
    static void RevealAndTrack(Invitation e){
        var card=CardManager.Instance?.GetCardById(e.cardId);if(card==null)return;
        if(e.cardId!=70&&!ReceiveRecipe(card))return;
        QuestManager.AcceptQuest(Resources.Load<QuestSO>("CecilPhaseTwo/Quest"+e.cardId));
    }
    /// <summary>
    /// Incomplete calls are ignored. A completed unknown call still resets pacing. A call that ends
    /// still at stage 1 was not accepted, so it releases Cecil, forgets the meeting point and is
    /// postponed as a refusal.
    /// </summary>
    public static void CallFinished(string id,bool completed){
        Invitation e=Find(id);
        if(!completed)return;
        if(e==null){instance?.ResetPacing();return;}
        if(Stage(e)==1){
            NPCMoveTest npc=TutorialDialogueManager.Instance?.NPCCecil?.GetComponent<NPCMoveTest>();
            if(npc!=null)npc.ResumeCloseRoam();
            CardenSave.DeleteKey(Key(e.cardId,"Meeting"));
            CardenSave.SetInt(Key(e.cardId,"Stage"),0);
            PostponedAfterDialogue(e);
        }
        instance?.ResetPacing();CardenSave.RequestCheckpoint();
    }
    static void PostponedAfterDialogue(Invitation e){
        // Any story return counts as refusal and postpones the offer by two milestones.
        CardenSave.SetInt(Key(e.cardId,"RetryAt"),
            CardenSave.GetInt(Prefix+"Milestones")+2);
    }
    /// <summary>
    /// Zeroes the quiet timer and takes the current milestone total as the baseline, so the next
    /// offer needs three new milestones or the fallback.
    /// </summary>
    void ResetPacing()
    {
        elapsed=0;CardenSave.SetFloat(Prefix+"Elapsed",0);
        CardenSave.SetInt(Prefix+"LastMilestones",CardenSave.GetInt(Prefix+"Milestones"));
    }
    public static void CecilConversationStarted(NPCSharedLogic npc)
    {   // Any Cecil conversation counts as enough visible presence, including
        // already-controlled camp/follow/radio dialogue.
        if(TutorialFinished&&npc!=null&&npc.transform==TutorialDialogueManager.Instance?.NPCCecil)
        {instance?.ResetPacing();CecilCallPacing.ConversationStarted();}
    }
    /// <summary>
    /// A null card gives a null quantity, and the comparison is then false.
    /// </summary>
    static bool Owns(int id)=>CardManager.Instance?.GetCardById(id)?.quantity>0;
    /// <summary>
    /// Checks each card's preconditions and picks a target. It then tries eight points 2 units from
    /// the target at 45° steps, each snapped to the navmesh within 2 units, clear of colliders and
    /// reachable by a complete path from Cecil's agent. For example, i=2 turns forward by 90°,
    /// giving target+(2,0,0).
    /// </summary>
    static bool TryContext(Invitation e,out Vector3 position){
        position=default;
        CardID card=CardManager.Instance?.GetCardById(e.cardId);
        if(e.cardId!=70&&(card==null||card.recipe==null||!card.recipe.HasValidDefinition))return false;
        Transform cecil=TutorialDialogueManager.Instance?.NPCCecil;
        NPCMoveTest npc=cecil!=null?cecil.GetComponent<NPCMoveTest>():null;
        var player=playerMovement.Instance;
        if(npc==null||player==null)return false;
        Transform target=null;
        switch(e.cardId){
            case 76: // Hammer: an actually repairable fence, not any ordinary fence.
                // Requires owning card 2 before a fence target is sought.
                if(!Owns(2))return false;
                target=UnityEngine.Object.FindObjectsByType<breakableLogic>(FindObjectsSortMode.None)
                    .Where(x=>x.tag.Contains("Fence")&&x.CanRepairFence)
                    .OrderBy(x=>(x.transform.position-player.transform.position).sqrMagnitude)
                    .FirstOrDefault()?.transform;break;
            // Requires card 47 used and any of cards 36, 43, 18 or 53 owned.
            case 32:if(!HasBeenUsed(47)||!new[]{36,43,18,53}.Any(Owns))return false;target=npc.FirePitBasePoint;break;
            // Requires card 47 or card 32 used.
            case 35:if(!HasBeenUsed(47)&&!HasBeenUsed(32))return false;target=npc.CampPondPoint;break;
            // The bug lesson supplies its own point and skips the navmesh probe.
            case 88:return CecilBugLesson.TryMeetingPoint(out position);
            case 45:
                target=UnityEngine.Object.FindObjectsByType<breakableLogic>(FindObjectsSortMode.None)
                    .Where(x=>x.CompareTag("Rock-Interactive")&&!x.hasTriggeredBreak)
                    .OrderBy(x=>(x.transform.position-player.transform.position).sqrMagnitude)
                    .FirstOrDefault()?.transform;
                // The nearest unbroken rock must be within 30 units. If there is none, target
                // stays null and the check below fails.
                if(target!=null&&Vector3.Distance(target.position,player.transform.position)>30f)return false;break;
            // Returns without choosing a point, so position keeps its default.
            case 49:return npc.GardenPoint!=null&&new[]{5,73,74,75}.Any(Owns);
            case 70:
                // Needs the garden request, unless the invitation is already staged.
                if(!CecilGardenQuest.Requested&&CardenSave.GetInt(Key(70,"Stage"))==0)return false;
                return CecilGardenQuest.TryMeetingPoint(npc,out position);
            case 59:
                // Picks the first plot that holds something and has water below 95.
                target=UnityEngine.Object.FindObjectsByType<PlotFinalSetupLogic>(FindObjectsSortMode.None)
                    .FirstOrDefault(x=>x.instancePlotData!=null&&x.instancePlotData.filledAmount>0&&x.instancePlotData.currentWaterLevel<95f)?.transform;break;
        }
        // Inactive targets are rejected, as is a missing one.
        if(target==null||!target.gameObject.activeInHierarchy)return false;
        var agent=cecil.GetComponent<NavMeshAgent>();
        // Path queries below need an enabled agent on the navmesh.
        if(agent==null||!agent.enabled||!agent.isOnNavMesh)return false;
        // Exact meeting point, selected before any voiced line or reward changes.
        var filter=new NavMeshQueryFilter{agentTypeID=agent.agentTypeID,areaMask=agent.areaMask};
        for(int i=0;i<8;i++){
            if(NavMesh.SamplePosition(target.position+Quaternion.Euler(0,i*45f,0)*Vector3.forward*2f,
                out NavMeshHit hit,2f,filter)&&
                MapRoutePath.HasColliderClearance(hit.position,hit.position,null)){
                var path=new NavMeshPath();
                if(agent.CalculatePath(hit.position,path)&&path.status==NavMeshPathStatus.PathComplete){
                    position=hit.position;return true;
                }
            }
        }
        return false;
    }
    [Serializable] sealed class MeetingPosition{
        public Vector3 position;
    }
}
