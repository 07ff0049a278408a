/*
 * Drives the guided island journey after the tutorial: it works out the current phase from saved
 * flags and other systems, turns that phase into objective, hint and help-call text, and escalates
 * from an on-screen hint to a walkie-talkie call when the player makes no progress. One component
 * instance, created in the Main scene, registers itself as the static owner and ticks about once a
 * second. Each tick it syncs quests and compares a progress signature string. Any change resets
 * the idle counter that times the hint and the call. Help offers are saved as an id plus the
 * signature they were made for, so HelpFinished, DeclineHelp and MorningHelpDelivered can close
 * them. State is shared through CardenSave keys under Prefix and the owner's idle, backoff, nudged
 * and offered fields.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;
public sealed class GuidedIslandProgression:MonoBehaviour
{
    /// <summary>
    /// Every key this class writes starts with Prefix, so changing it leaves keys already saved
    /// under the old prefix unread.
    /// </summary>
    public const string Prefix="IslandJourney.v1.";
    /// <summary>
    /// idle grows by one per tick of roughly one unscaled second, so HintSeconds and HelpSeconds
    /// are about one and two minutes without progress.
    /// </summary>
    public const int LetterTableId=158; public const float HintSeconds=60f, HelpSeconds=120f;
    /// <summary>The help walkie call is due (never while a morning check-in is pending) and hasn't exhausted its three attempts.</summary>
    public static bool HelpDue=>owner!=null&&Active&&Current!=Phase.Complete&&!owner.offered&&owner.idle>=HelpSeconds&&owner.backoff<=0f&&HelpCount<3&&string.IsNullOrEmpty(CecilMorningCheckIn.PendingId);
    /// <summary>
    /// The count is stored per phase under its enum number, so UpgradeHQ reads "HelpCount.3", and
    /// each phase gets its own three calls.
    /// </summary>
    static int HelpCount=>CardenSave.GetInt(Prefix+"HelpCount."+((int)Current));
    public static bool Active=>TutorialResumeProgress.Phase==2&&!DeveloperQuestSequence.Active;
    /// <summary>
    /// Either this class's own flag or the merchant's first-purchase discount flag counts as a
    /// purchase.
    /// </summary>
    public static bool Purchased=>CardenSave.GetInt(Prefix+"Purchased")!=0||CardenSave.GetInt("Boat.Merchant.FirstPurchaseDiscountUsed.v1")!=0;
    public static bool CaptainTransitionSeen=>CardenSave.GetInt(Prefix+"CaptainTransition")!=0;
    public enum Phase{Dock,Purchase,TalkToCecil,UpgradeHQ,PlaceLetterTable,SendLetter,Complete,Activities}
    /// <summary>
    /// owner lets the static methods reset the live instance's timers. idle and backoff count
    /// ticks. progress holds the last signature. nudged and offered mark the hint and the call for
    /// the current idle period. meetingRequested is the phase the HQ meeting was last prepared for.
    /// </summary>
    static GuidedIslandProgression owner; float nextTick,idle,backoff; string progress;bool nudged,offered;QuestSO tracked;bool questsInitialized;Phase?meetingRequested;
    /// <summary>
    /// Returns the first unmet step in a fixed order. For example, dock=true, bought=true and
    /// captain=false gives Purchase, because that phase needs both the purchase and the captain
    /// talk.
    /// </summary>
    public static Phase Evaluate(bool dock,bool bought,bool captain,bool hqTalk,bool hq3,bool placed,bool sent){
        if(!dock)return Phase.Dock;if(!bought||!captain)return Phase.Purchase;if(!hqTalk)return Phase.TalkToCecil;
        if(!hq3)return Phase.UpgradeHQ;if(!placed)return Phase.PlaceLetterTable;return sent?Phase.Complete:Phase.SendLetter;
    }
    public static Phase EvaluateRequired(bool dock,bool bought,bool captain,bool hqTalk,bool hq3,bool activities,bool placed,bool sent)
    {
        Phase basic=Evaluate(dock,bought,captain,hqTalk,hq3,placed,sent);
        // Activities overrides the basic result once dock, purchase, captain talk, Cecil talk and
        // HQ stage 3 are all done but activities are not, even if the table is placed or the
        // letter sent. With only activities false, the result is Activities rather than Complete.
        return hq3&&hqTalk&&dock&&bought&&captain&&!activities?Phase.Activities:basic;
    }
    public static bool TablePlaced=>CardenSave.GetInt(Prefix+"TablePlaced")!=0||CardenSave.GetInt("Milestones.v1.Card."+LetterTableId)!=0;
    public static bool EndingReached=>CardenSave.GetInt(Prefix+"LetterSent")!=0||CardenSave.GetInt("Demo.EndingLetterAccepted.v1")!=0;
    /// <summary>
    /// Recomputed on every read with no caching. EndingReached wins over everything, so Activities
    /// never shows after the ending.
    /// </summary>
    public static Phase Current=>EndingReached?Phase.Complete:EvaluateRequired(DockUpgradeTerminal.IsReady,Purchased,CaptainTransitionSeen,CardenSave.GetInt("Story.Cecil.HQTerminalUnlocked")!=0,WorldEditorProgression.IsUnlocked,DemoRequiredActivities.Complete,TablePlaced,CardenSave.GetInt(Prefix+"LetterSent")!=0);
    public static bool EditorIntroduction=>Active&&Current==Phase.PlaceLetterTable;
    /// <summary>
    /// The letter table always needs CanFinishDemo. During the editor introduction only the letter
    /// table is allowed, and only after the gift flag is set, so with gift 0 every card, the table
    /// included, is refused.
    /// </summary>
    public static bool CanPlace(CardID card)=>(card==null||card.idNumber!=LetterTableId||DemoRequiredActivities.CanFinishDemo)&&(!EditorIntroduction||CardenSave.GetInt(Prefix+"TableGift")!=0&&card!=null&&card.idNumber==LetterTableId);
    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, the introduction allows any card in Home and
    /// defers to CanPlace only for HQInterior. Every other area is refused during it.
    /// </summary>
    public static bool CanPlaceInArea(CardID card,WorldEditorArea area)=>(card==null||card.idNumber!=LetterTableId||DemoRequiredActivities.CanFinishDemo)&&(!EditorIntroduction||area==WorldEditorArea.Home||area==WorldEditorArea.HQInterior&&CanPlace(card));
    public static bool CanOfferActivity=>!Active||Current!=Phase.PlaceLetterTable;
    public static string Instruction=>Current switch{Phase.Dock=>"Build the dock",Phase.Purchase=>Purchased?"Talk to the captain about your purchase":"Buy something from the captain",Phase.TalkToCecil=>"Talk to Cecil at HQ",Phase.UpgradeHQ=>"Upgrade HQ to stage 3",Phase.Activities=>"Finish your caretaker activities",Phase.PlaceLetterTable=>CardenSave.GetInt(Prefix+"TableGift")==0?"Collect Cecil's Letter Table gift at HQ":"Place Cecil's Letter Table in HQ",Phase.SendLetter=>"Accept the letter at your Letter Table",_=>"Your island adventure continues"};
    public static string Hint=>Current switch{
        Phase.Dock=>"Check the dock chest for the next missing materials. Bring matching cards to contribute.",
        Phase.Purchase=>"Pick an affordable item aboard the boat, then speak to the captain to pay. Your first purchase has a discount.",
        Phase.TalkToCecil=>"Cecil is waiting at HQ. Speak with him about improving the building.",
        Phase.UpgradeHQ=>"Check the HQ terminal for the next missing materials. Each completed contribution stage upgrades HQ.",
        Phase.Activities=>CecilVisits.ControlsPresence?CecilVisits.Advice:DemoRequiredActivities.Summary+". "+DemoRequiredActivities.NextStep,
        Phase.PlaceLetterTable=>"Open the HQ editor, choose Interior Top Down, and select the Letter Table card. Move it to clear floor and confirm placement.",
        Phase.SendLetter=>"Read the letter at your Letter Table and choose Accept.",_=>"Try an unfamiliar card, explore, or make the island your own."};
    public static void RecordPurchase(){CardenSave.SetInt(Prefix+"Purchased",1);CardenSave.RequestCheckpoint();}
    /// <summary>Records that the boat-captain talk is resolved and prepares Cecil's HQ follow-up.</summary>
    public static void FinishCaptainTransition()
    {
        // Without a recorded purchase the transition is not stored and nothing else runs.
        if(!Purchased)return;
        CardenSave.SetInt(Prefix+"CaptainTransition",1);
        // Runs after the flag is set, so Current has already moved past Purchase when the quest
        // asset is chosen.
        IntroduceCurrentStep();
        CardenSave.SetInt("Story.Cecil.FirstSleepHomeCall.Delivered",1);
        CardenSave.RequestCheckpoint();
        if(DialogueManager.Instance!=null)DialogueManager.Instance.PrepareHQMeeting();
    }
    /// <summary>
    /// Counts only during the editor introduction and only for the letter table. At other times
    /// TablePlaced can still become true through the card milestone.
    /// </summary>
    public static void RecordPlacement(CardID card){if(EditorIntroduction&&card!=null&&card.idNumber==LetterTableId){CardenSave.SetInt(Prefix+"TablePlaced",1);CardenSave.RequestCheckpoint();}}
    /// <summary>
    /// Ignored unless the journey is on SendLetter.
    /// </summary>
    public static void RecordLetterSent(){if(Active&&Current==Phase.SendLetter){CardenSave.SetInt(Prefix+"LetterSent",1);CardenSave.RequestCheckpoint();}}
    /// <summary>
    /// Cecil's guidance takes the status line when he owns the activity. Otherwise the first
    /// matching state wins, in the order inactive, complete, paused, busy, cooldown, limit reached,
    /// offered, running. The timer line shows the backoff countdown or the remaining hint and call
    /// time from idle.
    /// </summary>
    public string CallMonitorText => CecilDemoGuidance.Active&&(Current==Phase.Activities||CecilDemoGuidance.OwnsActivity||CecilVisits.IsVisiting)
        ? "HELP: following current activity\nObjective: "+Instruction
        : $"HELP: {(!Active?"INACTIVE — finish tutorial":Current==Phase.Complete?"INACTIVE — journey complete":CardenSave.WritesSuspended||CardManager.Instance==null?"PAUSED — loading/reset":!DemoDockGuidance.CanHelpNow()?"PAUSED — player busy":backoff>0||CecilCallPacing.Remaining>0?"COOLDOWN":HelpCount>=3?"WAITING — help limit reached":offered?"OFFERED":"RUNNING")}\n"+(backoff>0?"Retry in "+CecilCallMonitor.Clock(backoff):"Hint in "+CecilCallMonitor.Clock(HintSeconds-idle)+" · Call in "+CecilCallMonitor.Clock(HelpSeconds-idle))+"\nOption: "+(Active&&Current!=Phase.Complete?Instruction:"None");
    /// <summary>
    /// Restores a saved cooldown, clamped at zero, so a decline survives a reload.
    /// </summary>
    void OnEnable(){owner=this;backoff=Mathf.Max(0f,CardenSave.GetFloat(Prefix+"HelpBackoff"));}
    /// <summary>
    /// Clears owner only when it still points here, so destroying a second instance keeps the live
    /// one registered.
    /// </summary>
    void OnDestroy(){if(owner==this)owner=null;}
    /// <summary>
    /// Only the scene named Main gets an instance, and only when none exists yet.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]static void Boot(){if(SceneManager.GetActiveScene().name=="Main"&&FindAnyObjectByType<GuidedIslandProgression>()==null)new GameObject("Guided island progression").AddComponent<GuidedIslandProgression>();}
    void Update()
    {
        // nextTick uses unscaled time, so the body runs at most once per real second even while
        // timeScale is zero.
        if(!Active||CardManager.Instance==null||CardenSave.WritesSuspended||Time.unscaledTime<nextTick)return;nextTick=Time.unscaledTime+1f;
        RefreshQuest();
        var signature=ProgressSignature();
        // The first tick after enabling always lands here because progress starts null. A change
        // cancels a pending call whose saved signature no longer matches, resets the hint and
        // offer flags, and returns so no hint or call fires on the same tick.
        if(signature!=progress){var activeId=CardenSave.GetString(Prefix+"HelpOfferId","");if(!string.IsNullOrEmpty(activeId)&&!HelpCallCurrent(activeId))WalkieTalkieManager.Instance?.CancelIncomingCall(activeId);progress=signature;idle=0f;nudged=offered=false;return;}
        // meetingRequested stops a repeat preparation within the same phase. If a meetup or
        // conversation blocks it, the check runs again on the next tick.
        if((Current==Phase.TalkToCecil||Current==Phase.PlaceLetterTable)&&meetingRequested!=Current&&!CecilPhaseTwo.HasActiveMeetup&&!CardenPauseMenu.IsConversationBlockingMenu&&DialogueManager.Instance!=null){DialogueManager.Instance.PrepareHQMeeting();meetingRequested=Current;}
        // While Cecil's visit system guides the player, idle and backoff stay frozen.
        if(CecilVisits.ControlsPresence&&(Current==Phase.Activities||CecilDemoGuidance.OwnsActivity||CecilVisits.IsVisiting))return;
        if(!DemoDockGuidance.CanHelpNow()||Current==Phase.Complete)return;
        // The cooldown counts down only on ticks where help could run, and it is saved every tick.
        // A 600 value from DeclineHelp means 600 such ticks.
        if(backoff>0){backoff--;CardenSave.SetFloat(Prefix+"HelpBackoff",backoff);return;}
        idle++;
        // nudged takes the return value, so a hint that fails to show is retried on the next tick.
        if(!nudged&&idle>=HintSeconds&&NotificationManager.Instance!=null)nudged=NotificationManager.Instance.ShowGuidanceHint(ShortHint);
        // HelpDue checks !offered, so there is at most one call per idle period. With phase 3 and
        // a saved serial of 4, the id is "Island.Help.3.5". The id and signature are saved so
        // HelpCallCurrent can check the call later.
        if(HelpDue&&WalkieTalkieManager.Instance!=null){offered=true;var sequence=CardenSave.GetInt(Prefix+"HelpSerial")+1;var id="Island.Help."+(int)Current+"."+sequence;CardenSave.SetInt(Prefix+"HelpSerial",sequence);CardenSave.SetString(Prefix+"HelpOfferId",id);CardenSave.SetString(Prefix+"HelpOfferProgress",signature);WalkieTalkieManager.Instance.ScheduleIncomingCall(id,0f);}
    }
    static string ProgressSignature()
    {
        // Any change in phase, gift flag, activity signature or terminal contributions counts as
        // progress.
        string signature=Current+":"+CardenSave.GetInt(Prefix+"TableGift")+":"+DemoRequiredActivities.Signature;
        // Every phase except Dock reads the HQ terminal keys.
        string terminal=Current==Phase.Dock?"Upgrades.Dock.":"Upgrades.HQ.";
        foreach(var key in new[]{"Level","Logs","Coal","Coins"})signature+=":"+CardenSave.GetInt(terminal+key);
        // During construction phases, changes in coin balance and in held quantities of cards 2
        // and 12 also reset idle.
        if(Current==Phase.Dock||Current==Phase.UpgradeHQ)signature+=":"+coinFXScript.Balance+":"+(CardManager.Instance.GetCardById(2)?.quantity??0)+":"+(CardManager.Instance.GetCardById(12)?.quantity??0);
        if(Current==Phase.SendLetter)signature+=":"+(CardManager.Instance.GetCardById(97)?.quantity??0);
        return signature;
    }
    /// <summary>One-line hint for the current step.</summary>
    public static string ShortHint {get {
        // Before the gift, when visits control presence but Cecil is not visiting, his short
        // advice replaces the letter-table line.
        if(CecilVisits.ControlsPresence&&!CecilVisits.IsVisiting&&Current==Phase.PlaceLetterTable&&CardenSave.GetInt(Prefix+"TableGift")==0)return CecilVisits.ShortAdvice;
        return Current switch{
        Phase.Dock or Phase.UpgradeHQ=>ShortConstructionHint(),
        Phase.Purchase=>Purchased?"Talk to the captain about your purchase.":"Buy an item from the boat captain.",
        Phase.TalkToCecil=>"Talk to Cecil outside HQ.",
        Phase.Activities=>CecilVisits.ControlsPresence?CecilVisits.ShortAdvice:DemoRequiredActivities.NextStep,
        Phase.PlaceLetterTable=>CardenSave.GetInt(Prefix+"TableGift")==0?"Collect your Letter Table from Cecil at HQ.":"Place your Letter Table inside HQ.",
        Phase.SendLetter=>"Accept the letter at your Letter Table.",_=>"Explore the island at your own pace."};}}
    /// <summary>Reads the terminal numbers so the hint names the next missing trip instead of printing all recipes.</summary>
    static string ShortConstructionHint()
    {
        // A missing terminal gives zero requirements, which makes the method fall through to the
        // coin line.
        var onDock=Current==Phase.Dock;var dock=onDock?DockUpgradeTerminal.Instance:null;var hq=onDock?null:FindAnyObjectByType<HQUpgradeTerminal>();var prefix=onDock?"Upgrades.Dock.":"Upgrades.HQ.";var place=onDock?"dock chest":"HQ terminal";
        int logsNeeded=onDock?(dock!=null?dock.logsRequired:0):(hq!=null?hq.logsRequired:0),coalNeeded=onDock?(dock!=null?dock.coalRequired:0):(hq!=null?hq.coalRequired:0);
        // Logs are checked before coal. For example, 10 required with 10 contributed moves on to
        // coal. The text changes with whether card 2 or 12 is held, and the coin line is returned
        // without checking the coin requirement.
        if(logsNeeded>CardenSave.GetInt(prefix+"Logs"))return (CardManager.Instance?.GetCardById(2)?.quantity??0)>0?"Take your logs to the "+place+".":(onDock?"Chop fallen wood. Take logs to the dock.":"Chop fallen wood. Take logs to HQ.");
        if(coalNeeded>CardenSave.GetInt(prefix+"Coal"))return (CardManager.Instance?.GetCardById(12)?.quantity??0)>0?"Take your coal to the "+place+".":(onDock?"Mine coal. Take it to the dock chest.":"Mine coal. Take it to HQ.");
        return "Contribute coins at the "+place+".";
    }
    /// <summary>
    /// Closes the offer without counting a call or starting a cooldown, and restarts the idle
    /// countdown.
    /// </summary>
    public static void MorningHelpDelivered()
    {
        var activeId=CardenSave.GetString(Prefix+"HelpOfferId","");
        if(!string.IsNullOrEmpty(activeId))WalkieTalkieManager.Instance?.CancelIncomingCall(activeId);
        CardenSave.DeleteKey(Prefix+"HelpOfferId");
        if(owner!=null){owner.idle=0f;owner.nudged=owner.offered=false;}
    }
    static string ConstructionHelp(bool specific=false)
    {
        var onDock=Current==Phase.Dock;
        // The second call in a phase (HelpCount 1) gets the generic hint plus contribution steps.
        // Later calls, and specific requests, name the missing amount.
        if(!specific&&HelpCount==1)return Hint+" Select the required card in your hand, then interact with the terminal to contribute it.";
        var hq=onDock?null:FindAnyObjectByType<HQUpgradeTerminal>();var dock=onDock?DockUpgradeTerminal.Instance:null;var prefix=onDock?"Upgrades.Dock.":"Upgrades.HQ.";
        // Remaining amount is required minus contributed, clamped at zero, so 20 required with 25
        // given yields 0.
        int logs=Mathf.Max(0,(onDock?(dock!=null?dock.logsRequired:0):(hq!=null?hq.logsRequired:0))-CardenSave.GetInt(prefix+"Logs"));
        int coal=Mathf.Max(0,(onDock?(dock!=null?dock.coalRequired:0):(hq!=null?hq.coalRequired:0))-CardenSave.GetInt(prefix+"Coal"));
        int coins=Mathf.Max(0,(onDock?(dock!=null?dock.coinsRequired:0):(hq!=null?hq.coinsRequired:0))-CardenSave.GetInt(prefix+"Coins"));
        string terminal=onDock?"dock chest":"HQ terminal";
        if(logs>0)return "The "+terminal+" still needs "+logs+" logs. "+((CardManager.Instance?.GetCardById(2)?.quantity??0)>0?"You have logs already; select them and contribute at the terminal.":"Try chopping fallen wood, then bring the logs back.");
        if(coal>0)return "The "+terminal+" still needs "+coal+" coal. "+((CardManager.Instance?.GetCardById(12)?.quantity??0)>0?"You have coal already; select it and contribute at the terminal.":"Use a pickaxe on mineable rocks, then bring the coal back.");
        if(coins>0)return "The "+terminal+" still needs "+coins+" coins. "+(coinFXScript.Balance>0?"You have coins available to contribute.":"Try earning coins through activities, then return to contribute them.");
        return "Check which material the "+(onDock?"dock chest":"HQ terminal")+" needs next. Chop fallen wood for logs, mine rocks for coal, or earn coins through activities.";
    }
    public static bool IsHelpCall(string id)=>id!=null&&id.StartsWith("Island.Help.",StringComparison.Ordinal);
    /// <summary>Prepared-call text for the current stage.</summary>
    public static TextAsset HelpStory(string id)=>IsHelpCall(id)?Resources.Load<TextAsset>("IslandJourney/Hint"+((int)(Current==Phase.Activities?Phase.Activities:Current))):null;
    /// <summary>True only while this exact prepared call still matches the active stage.</summary>
    public static bool HelpCallCurrent(string id)=>Active&&Current!=Phase.Complete&&id==CardenSave.GetString(Prefix+"HelpOfferId","")&&CardenSave.GetString(Prefix+"HelpOfferProgress","")==ProgressSignature();
    /// <summary>
    /// Escalates by HelpCount. The first call gives the objective and hint, and later calls get
    /// phase-specific text. Purchase and PlaceLetterTable have separate second and third-call
    /// wording, and Cecil's advice overrides everything.
    /// </summary>
    public static string HelpText
        => CecilVisits.ControlsPresence?CecilVisits.Advice:
        Current==Phase.TalkToCecil?"I'm by the terminal at HQ. Come over and I'll show you how the upgrades work."
        :HelpCount==0?"Why not try this next: "+Instruction+". "+Hint
        :Current is Phase.Dock or Phase.UpgradeHQ?ConstructionHelp()
        :Current==Phase.Purchase?(Purchased?"You've bought something already. Speak with the boat captain again so he can point you towards HQ.":HelpCount==1?"Choose an item aboard the boat to add it to your shopping basket. Speak to the captain to pay; your first purchase has a discount.":"Adding an item to your basket isn't payment yet. Check your coin balance and basket, then finish checkout with the captain.")
        :Current==Phase.PlaceLetterTable?(CardenSave.GetInt(Prefix+"TableGift")==0?"Come speak to me at HQ first. I'll give you the Letter Table card; you don't need to craft it.":HelpCount==1?"Open the editor at HQ, choose Interior Top Down, then choose your Letter Table card.":"Move the Letter Table onto clear floor until its outline is green, then confirm placement. Then use your Letter Table to read your letter.")
        :Current==Phase.SendLetter?"Read the letter at your Letter Table. Choose Accept, then confirm.":Hint;
    /// <summary>
    /// Does not depend on HelpCount, and always asks construction help for exact missing amounts.
    /// </summary>
    public static string NextUnfinishedStep
        => Current==Phase.TalkToCecil?"I'm by the terminal at HQ. Come over and I'll show you how the upgrades work."
        : Current is Phase.Dock or Phase.UpgradeHQ?ConstructionHelp(true)
        : Current==Phase.Activities?"I've put our remaining island jobs in your field guide. "+DemoRequiredActivities.NextStep
        : Current==Phase.Purchase?(Purchased?"You've already bought something. Speak with the captain again to hear about HQ.":Hint)
        : Current==Phase.PlaceLetterTable?(CardenSave.GetInt(Prefix+"TableGift")==0?"Come see me at HQ to collect your Letter Table gift.":"Place your Letter Table on clear floor inside HQ using Interior Top Down in the editor.")
        : Hint;
    public static void HelpFinished(string id, bool completed)
    {
        // Cancelled calls and ids that are not the saved offer change nothing.
        if(!completed||!IsHelpCall(id)||id!=CardenSave.GetString(Prefix+"HelpOfferId",""))return;
        // The count goes to whatever phase is current when the call ends. At 3, HelpDue stops
        // offering in that phase.
        CardenSave.SetInt(Prefix+"HelpCount."+((int)Current),HelpCount+1);CardenSave.DeleteKey(Prefix+"HelpOfferId");
        if(owner!=null){owner.idle=0f;owner.offered=false;}
        CardenSave.RequestCheckpoint();
    }
    /// <summary>
    /// Sets 600 backoff ticks in the save and on the live instance and clears its hint and offer
    /// flags, but leaves the saved offer id in place.
    /// </summary>
    public static void DeclineHelp(){var tracker=FindAnyObjectByType<GuidedIslandProgression>();CardenSave.SetFloat(Prefix+"HelpBackoff",600f);CardenSave.RequestCheckpoint();if(tracker!=null){tracker.backoff=600f;tracker.idle=0f;tracker.nudged=tracker.offered=false;}}
    public static void GiftLetterTable()
    {
        // Gifting requires the demo to be finishable, the letter-table step, no earlier gift, a
        // card entry, and either copies already held or room for one.
        if(!DemoRequiredActivities.CanFinishDemo||Current!=Phase.PlaceLetterTable||CardenSave.GetInt(Prefix+"TableGift")!=0)return;var table=CardManager.Instance.GetCardById(LetterTableId);if(table==null||(table.quantity==0&&!table.CanAcceptQuantity(1)))return;
        // A card already held sets the flag without queuing. A failed queue leaves the flag unset
        // so the gift can be tried again.
        if(table.quantity==0&&!CecilCardGifts.Queue(table,1,Prefix+"TableGift"))return;CardenSave.SetInt(Prefix+"TableGift",1);IntroduceCurrentStep();CardenSave.RequestCheckpoint();
    }
    /// <summary>Adds the current compact objective to the same quest log as optional activities.</summary>
    public static void IntroduceCurrentStep()
    {
        if(!Active||Current==Phase.Complete)return;
        // Activities uses the RequiredActivities asset, and the other phases load "Quest" plus
        // their number.
        var quest=Current==Phase.Activities?Resources.Load<QuestSO>("IslandJourney/RequiredActivities"):Resources.Load<QuestSO>("IslandJourney/Quest"+((int)Current));
        QuestManager.AcceptQuest(quest);
        // The IsPinned check matters because Toggle would unpin an already pinned quest.
        if(QuestPins.CanPin(quest)&&!QuestPins.IsPinned(quest))QuestPins.Toggle(quest);
        if(Current==Phase.Activities)DemoRequiredActivities.RefreshQuest();
    }
    void RefreshQuest()
    {
        if(QuestManager.Instance==null)return;
        QuestManager.Instance.RefreshDockQuest(Resources.Load<QuestSO>("IslandJourney/Quest0"));
        var expected=Current==Phase.Complete?null:Current==Phase.Activities?Resources.Load<QuestSO>("IslandJourney/RequiredActivities"):Resources.Load<QuestSO>("IslandJourney/Quest"+((int)Current));
        // After the first run the method exits while the expected quest is unchanged and still
        // enabled, so the catch-up below runs only on a stage change or a disabled quest.
        if(questsInitialized&&expected==tracked&&(expected==null||expected.QuestEnabled))return;
        questsInitialized=true;
        // Earlier stages that were unlocked but not completed are accepted again
        // and their requirement counts are re-applied.
        int requiredStage=Current==Phase.Activities?(int)Phase.PlaceLetterTable:(int)Current;
        for(int earlier=0;earlier<requiredStage;earlier++)
        {
            var previous=Resources.Load<QuestSO>("IslandJourney/Quest"+earlier);
            // Skips assets that are missing, already complete or never unlocked.
            if(previous==null||previous.IsQuestComplete||!QuestUnlockProgress.Received(previous))continue;
            QuestManager.AcceptQuest(previous);
            foreach(var requirement in previous.requirements)QuestManager.Instance.OnItemCollected(requirement.itemId,requirement.requiredAmount);
        }
        // On a stage change, the quest being left is credited with its full requirement amounts
        // unless it is complete or is the activities quest.
        if(tracked!=null&&tracked!=Resources.Load<QuestSO>("IslandJourney/RequiredActivities")&&!tracked.IsQuestComplete)
        foreach(var requirement in tracked.requirements)QuestManager.Instance.OnItemCollected(requirement.itemId,requirement.requiredAmount);
        tracked=expected;
        // A quest not yet introduced is only tracked here. IntroduceCurrentStep accepts and pins
        // it directly.
        if(expected==null||!QuestIntroductions.WasIntroduced(expected))return;
        QuestManager.AcceptQuest(expected);if(!QuestPins.IsPinned(expected))QuestPins.Toggle(expected);
    }
}
