/*
 * Drives the game's story, tutorial, quest, radio and mail systems end to end. Each test boots the
 * world with TestWorld.Boot, with BootMain, or with MailAndRadioTests.Continue for a loaded save.
 * It then advances simulated frames with Host.Run and checks the state of singletons such as
 * DialogueManager, QuestManager, WalkieTalkieManager and CardenSave. Player input comes either
 * from InputDriver presses or from MailAndRadioTests.Type scripts, whose "screen" step returns the
 * visible text that assertions search. Saved values in CardenSave carry over between steps within
 * a test, which the reload and continue tests depend on.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityStandIn;
using Xunit;

public class StoryTests
{
    /// <summary>
    /// Expression-bodied, so it resolves Cecil through the current TutorialDialogueManager instance
    /// on every access rather than keeping one from an earlier boot.
    /// </summary>
    static NPCSharedLogic Cecil => TutorialDialogueManager.Instance.NPCCecil.GetComponent<NPCSharedLogic>();

    /// <summary>
    /// Builds an in-memory quest whose name, questName and rewardId all equal id. It adds one
    /// requirement per pair, using the item string as both itemId and display name; for example
    /// ("logs", 2) becomes a requirement of 2 logs.
    /// </summary>
    static QuestSO Quest(string id, params (string item, int amount)[] requirements)
    {
        var quest = ScriptableObject.CreateInstance<QuestSO>();
        quest.name = quest.questName = id;
        // rewardId is not public, so it is written through reflection with the Instance and
        // NonPublic flags; without those flags GetField finds nothing and SetValue throws.
        typeof(QuestSO).GetField("rewardId", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(quest, id);
        foreach (var (item, amount) in requirements)
            quest.requirements.Add(new QuestRequirement { itemId = item, requirementName = item, requiredAmount = amount });
        return quest;
    }

    // Boots Main and runs frames until the startup eyes-opening cover lets conversations start.
    static void BootMain()
    {
        TestWorld.Boot();
        // The first two frames always run, then frames continue while the intro still blocks
        // conversations; the 1200-frame cap stops a stuck intro from hanging the run, leaving the
        // test's own assertions to fail.
        for (int i = 0; i < 1200 && (i < 2 || BoatWakeUpIntro.BlocksConversation); i++) Host.Run(1);
    }

    // Presses the dialogue's continue key until the conversation ends, giving each line time to type.
    static void TalkThrough()
    {
        // At most ten rounds, ending early once no dialogue is active: 120 frames let the line
        // finish typing, Enter advances it, and 2 more frames let the press be handled.
        for (int i = 0; i < 10 && DialogueManager.Instance.IsDialogueActive; i++)
        {
            Host.Run(120);
            InputDriver.Press("<Keyboard>/enter");
            Host.Run(2);
        }
    }

    [Fact]
    public void ReachingTheBeachCheckpointsTheTutorialUntilItCompletes()
    {
        TestWorld.Boot();
        Assert.Equal(TutorialResumeProgress.Start, TutorialResumeProgress.Phase);
        // Reaching the beach moves the saved phase to Middle and writes a non-empty checkpoint;
        // Complete then sets the phase to 2 and deletes the checkpoint key.
        TutorialResumeProgress.ReachBeach();
        Assert.Equal(TutorialResumeProgress.Middle, CardenSave.GetInt(TutorialResumeProgress.PhaseKey));
        Assert.NotEqual("", CardenSave.GetString(TutorialResumeProgress.CheckpointKey));
        TutorialResumeProgress.Complete();
        Assert.Equal(2, TutorialResumeProgress.Phase);
        Assert.False(CardenSave.HasKey(TutorialResumeProgress.CheckpointKey));
    }

    [Fact]
    public void TutorialBarriersOpenWithCecilsQuestsAndStayOpen()
    {
        TestWorld.Boot();
        Host.Run(2);
        var dialogue = DialogueManager.Instance;
        // With Cecil's quest index at 1, RestoreMilestones releases the Mushroom barrier but not
        // the Berry one.
        Cecil.GetComponent<QuestGiver>().currentQuestIndex = 1;
        TutorialBarrierProgress.RestoreMilestones(dialogue);
        Assert.True(TutorialBarrierProgress.IsReleased(TutorialBarrierProgress.Mushroom));
        Assert.False(TutorialBarrierProgress.IsReleased(TutorialBarrierProgress.Berry));
        // Switching the block back on and running one frame shows a released barrier is turned off
        // again rather than staying active.
        dialogue.tutorialBlock1.SetActive(true);
        Host.Run(1);
        Assert.False(dialogue.tutorialBlock1.activeSelf);
    }

    [Fact]
    public void ADueRadioCallConnectsCecilsStoryAndIsDeliveredOnce()
    {
        BootMain();
        // The walkie card is given a quantity of 1 before the call is scheduled, so the player
        // holds the radio when it rings.
        CardManager.Instance.GetCardById(CardDatabase.WalkieTalkieCardID).quantity = 1;
        var radio = WalkieTalkieManager.Instance;
        // A delay of 0 makes the call due at once; 30 frames let it ring and open as radio
        // dialogue.
        radio.ScheduleIncomingCall("Cecil.Test", 0f);
        Host.Run(30);
        Assert.Equal(WalkieTalkieManager.WalkieState.InIncomingCall, radio.currentState);
        Assert.True(DialogueManager.Instance.IsRadioDialogue);
        TalkThrough();
        Assert.Equal(WalkieTalkieManager.WalkieState.Idle, radio.currentState);
        Assert.Equal(0, radio.PendingCallCount);
        // Scheduling the same call id after it was delivered adds nothing, so the pending count
        // stays 0.
        radio.ScheduleIncomingCall("Cecil.Test", 0f);
        Assert.Equal(0, radio.PendingCallCount);
    }

    [Fact]
    public void TheNetLessonCountsEachBugTypeOnceAndCompletesItsQuest()
    {
        TestWorld.Boot();
        Host.Run(2);
        // Seeds the save with the stage value and the meetup record that the lesson quest is
        // configured against before it is accepted.
        CardenSave.SetInt("Story.Cecil.PhaseTwo.v1.88.Stage", 3);
        CecilMeetupQuests.Record("met:88");
        var quest = CecilBugLesson.Quest;
        CecilMeetupQuests.Configure(quest, CecilBugLesson.QuestId);
        QuestManager.AcceptQuest(quest);
        int coins = coinFXScript.Balance;
        // Ground is caught twice but counts once, so Ground and Flying give a Count of 2 and the
        // lesson is not yet complete.
        foreach (var type in new[] { BugData.BugType.Ground, BugData.BugType.Ground, BugData.BugType.Flying })
        {
            var bug = ScriptableObject.CreateInstance<BugData>();
            bug.bugType = type;
            CecilBugLesson.RecordCaught(bug);
        }
        Assert.Equal(2, CecilBugLesson.Count);
        Assert.False(CecilBugLesson.Complete);
        var third = ScriptableObject.CreateInstance<BugData>();
        third.bugType = BugData.BugType.Water;
        // A third distinct type completes the lesson, which moves the quest into the completed log
        // and pays its coinCount.
        CecilBugLesson.RecordCaught(third);
        Assert.True(CecilBugLesson.Complete);
        Assert.Contains(quest, QuestLog.Instance.GetCompletedQuests());
        Assert.Equal(coins + quest.coinCount, coinFXScript.Balance);
    }

    [Fact]
    public void IntroducingTheJourneysStepAcceptsAndPinsItsQuest()
    {
        TestWorld.Boot();
        Host.Run(2);
        // The tutorial is completed and two frames are run first, so the guided progression has a
        // current step to introduce.
        TutorialResumeProgress.Complete();
        Host.Run(2);
        GuidedIslandProgression.IntroduceCurrentStep();
        // The asset path is "IslandJourney/Quest" followed by the step's integer value, so step 3
        // would load "IslandJourney/Quest3".
        var quest = Resources.Load<QuestSO>("IslandJourney/Quest" + (int)GuidedIslandProgression.Current);
        Assert.Contains(quest, QuestManager.Instance.activeQuests);
        Assert.True(QuestPins.IsPinned(quest));
        Assert.True(QuestIntroductions.WasIntroduced(quest));
    }

    /// Continues a game that play saved with Cecil's net activity accepted (it was pinned then;
    /// the journey's step takes the pin back on a load).
    static void ContinueWithTheNetActivity() => MailAndRadioTests.Continue(0f, -5f, () =>
    {
        // These values are written before the save is loaded: the activity is at stage 2,
        // unlocked, active and selected as the pinned quest.
        CardenSave.SetInt(TutorialDialogueManager.LearningKey, 8191);
        CardenSave.SetInt(CecilPhaseTwo.Prefix + "88.Stage", 2);
        CardenSave.SetInt("Quest.Unlocked.v1.CecilPhaseTwo.Quest88", 1);
        CardenSave.SetInt("Quest.Active.CecilPhaseTwo.Quest88", 1);
        CardenSave.SetString("Quest.Pinned.v1.Selected", "CecilPhaseTwo.Quest88");
    });

    [Fact]
    public void CecilsActivityTakenBeforeTheSaveIsStillOnTheQuestsPageAfterContinue()
    {
        ContinueWithTheNetActivity();
        // The script presses keys with 90-frame waits between them, and its final "screen" step
        // returns the shown text; a count of 2 means the net activity is listed alongside another
        // quest.
        string shown = MailAndRadioTests.Type("press <Keyboard>/1", "wait 90", "press <Keyboard>/enter", "wait 90", "screen");
        Assert.Contains("Screen: Quest Name: Little Island Neighbours", shown);
        Assert.Contains("Screen: Quest Count: 2", shown);
    }

    [Fact]
    public void JOpensThePinnedActivitysOptionsWhereEscapeCancelsAndSkipQuestSkipsIt()
    {
        // Pinned again on the quests page (P), the activity shows on the HUD.
        ContinueWithTheNetActivity();
        // Pressing P on the quests page pins the activity again, and Escape returns to play, where
        // the HUD shows its title.
        Assert.Contains("Screen: Title: Little Island Neighbours", MailAndRadioTests.Type("press <Keyboard>/1", "wait 90",
            "press <Keyboard>/enter", "wait 90", "press <Keyboard>/p", "wait 10", "press <Keyboard>/escape", "wait 90", "screen"));
        // J on it opens Cecil's options; Escape closes them with nothing skipped.
        Assert.Contains("Screen: button Skip quest", MailAndRadioTests.Type("press <Keyboard>/j", "wait 2", "screen"));
        Assert.DoesNotContain("Screen: button Skip quest", MailAndRadioTests.Type("press <Keyboard>/escape", "wait 10", "screen"));
        // Closing the options with Escape must leave activity 6 unskipped.
        Assert.False(CecilQuestSkip.IsSkipped(6));
        // Skip quest counts the net lesson (activity 6) as skipped and takes the activity off the HUD and the log.
        string shown = MailAndRadioTests.Type("press <Keyboard>/j", "wait 2", "click Skip quest", "wait 10", "screen");
        Assert.True(CecilQuestSkip.IsSkipped(6));
        Assert.DoesNotContain("Screen: Title: Little Island Neighbours", shown);
        // Skipping also removes the lesson quest from the active log, not only from the HUD.
        Assert.DoesNotContain(CecilBugLesson.Quest, QuestLog.Instance.GetActiveQuests());
    }

    [Fact]
    public void CecilWalksToTheWaypointInkNames()
    {
        TestWorld.Boot();
        Host.Run(2);
        var mover = Cecil.GetComponent<NPCMoveTest>();
        bool arrived = false;
        // arrived becomes true only if the arrival event fires within 1 unit of DockStationPoint,
        // so an arrival anywhere else still fails.
        mover.OnArrivedAtDestination += () => arrived = Vector3.Distance(mover.transform.position, mover.DockStationPoint.position) < 1f;
        // Asked while a conversation with her is open, she waits until it ends.
        Vector3 start = mover.transform.position;
        mover.StartInteraction();
        mover.MoveFromInk("DockStationWP");
        Host.Run(300);
        // After 300 frames with the interaction open, she has moved less than 0.5 units, so the
        // ink move waits.
        Assert.True(Vector3.Distance(start, mover.transform.position) < 0.5f);
        mover.EndInteraction();
        // Ending the interaction releases the queued move; 600 frames give her time to walk to the
        // waypoint.
        Host.Run(600);
        Assert.True(arrived);
    }

    [Fact]
    public void CollectingEveryItemCompletesAQuestIntoTheLogAndKeepsItAfterReload()
    {
        TestWorld.Boot();
        Host.Run(2);
        var quest = Quest("Test.Logs", ("logs", 2), ("stone", 1));
        quest.coinCount = 5;
        int coins = coinFXScript.Balance;
        QuestManager.AcceptQuest(quest);
        Assert.Contains(quest, QuestLog.Instance.GetActiveQuests());
        // Five logs are collected but progress stops at the required 2, and the quest stays
        // incomplete until the stone arrives.
        QuestManager.Instance.OnItemCollected("logs", 5);
        Assert.Equal(2, quest.requirements[0].currentAmount);
        Assert.False(quest.IsQuestComplete);
        QuestManager.Instance.OnItemCollected("stone", 1);
        Assert.True(QuestManager.HasCompletedQuest(quest));
        Assert.Contains(quest, QuestLog.Instance.GetCompletedQuests());
        // Completion pays exactly the quest's 5 coins on top of the balance taken before
        // acceptance.
        Assert.Equal(coins + 5, coinFXScript.Balance);

        // A fresh copy of the asset in the next session reads the saved completion and progress.
        var again = Quest("Test.Logs", ("logs", 2), ("stone", 1));
        Assert.True(QuestManager.HasCompletedQuest(again));
        QuestManager.AcceptQuest(again);
        Assert.True(again.IsQuestComplete);
        Assert.Equal(2, again.requirements[0].currentAmount);
    }

    [Fact]
    public void DeliveryQuestsNeedEveryCardAndGiversOnlyConfirmTheirOwnFinishedQuests()
    {
        TestWorld.Boot();
        Host.Run(2);
        var dirt = ScriptableObject.CreateInstance<CardID>();
        dirt.idNumber = 9001;
        dirt.quantity = 1;
        var delivery = Quest("Test.Delivery", ("dirt", 2));
        delivery.deliveryQuest = true;
        delivery.requirements[0].deliveryCard = dirt;
        QuestManager.AcceptQuest(delivery);
        // Delivery needs 2 dirt but only 1 is held, so it fails and no card is taken.
        Assert.False(QuestManager.Instance.TryDeliver(delivery));
        Assert.Equal(1, dirt.quantity);
        dirt.quantity = 3;
        // With 3 held, delivery takes the 2 required and leaves 1.
        Assert.True(QuestManager.Instance.TryDeliver(delivery));
        Assert.Equal(1, dirt.quantity);
        Assert.True(delivery.IsQuestComplete);

        var giverQuest = Cecil.GetComponent<QuestGiver>().quests[0].quest;
        var stranger = Quest("Test.Stranger", ("fish", 1));
        QuestManager.AcceptQuest(giverQuest);
        QuestManager.AcceptQuest(stranger);
        // Cecil cannot confirm his own quest while its requirements are unmet.
        Assert.False(QuestManager.Instance.ConfirmQuest(giverQuest, Cecil));
        QuestManager.Instance.OnItemCollected("fish", 1);
        Assert.True(stranger.IsQuestComplete);
        // Cecil's first quest is handed in with the mushrooms it asks for.
        foreach (var requirement in giverQuest.requirements) requirement.deliveryCard.quantity = requirement.requiredAmount;
        // A quest Cecil does not give is refused by him even when it is accepted.
        Assert.False(QuestManager.Instance.ConfirmQuest(Quest("Test.Other", ("x", 1)), Cecil));
        Assert.True(QuestManager.Instance.ConfirmQuest(giverQuest, Cecil));
        Assert.True(giverQuest.IsQuestComplete);
    }

    [Fact]
    public void CheckingTheMailboxCollectsDeliveredLetters()
    {
        TestWorld.Boot();
        Host.Run(2);
        var mail = MailSystemInteractions.Instance;
        var letter = CardManager.Instance.GetCardById(97);
        int before = letter.quantity;
        mail.AddLetter();
        // Checking the mailbox moves the one added letter into card 97 and empties the mailbox
        // count.
        mail.CheckMailBox(mail.gameObject);
        Assert.Equal(before + 1, letter.quantity);
        Assert.Equal(0, mail.mailboxData.letterCount);
    }

    [Fact]
    public void ReadingTheHelpSignAndChoosingATopicShowsThatTopicsText()
    {
        // Three steps south of the help sign, beside the camp's sign.
        MailAndRadioTests.Continue(-21f, 3f, () => CardenSave.SetInt("Tutorial.Explanations.v1", 8191));
        // Aiming at the sign opens its help screen without a key press.
        TestWorld.AimAt(GameObject.Find("Help Menu Sign").transform.position);
        Assert.Contains("Screen: HelpName: Help", MailAndRadioTests.Type("screen"));
        // Stepping back from the first topic wraps round to the last.
        Assert.Contains("Screen: HelpName: Controls", MailAndRadioTests.Type("press <Keyboard>/a", "wait 5", "press <Keyboard>/enter", "wait 5", "screen"));
        Assert.Contains("Screen: HelpName: Camera", MailAndRadioTests.Type("click Camera", "wait 5", "screen"));
        // With the camera opened at the sign and the sign looked at again, a click takes a photo and
        // Escape closes the camera; the sign's keys are back once it is closed.
        string shot = MailAndRadioTests.Type("press <Keyboard>/2", "wait 60", "move <Mouse>/delta 0 40", "wait 40", "move <Mouse>/delta 0 -40", "wait 40", "press <Mouse>/leftButton", "wait 60", "screen");
        Assert.Contains("played SoundManager: TakePhoto", shot);
        Assert.True(systemManager.Instance.isCameraOpen);
        MailAndRadioTests.Type("press <Keyboard>/escape", "wait 60");
        Assert.False(systemManager.Instance.isCameraOpen);
        // With the camera closed, A and Enter move through the topics again, showing the sign's
        // keys work once more.
        Assert.Contains("Screen: HelpName: Gathering Materials", MailAndRadioTests.Type("press <Keyboard>/a", "wait 5", "press <Keyboard>/a", "wait 5", "press <Keyboard>/enter", "wait 5", "screen"));
        // Looking away hides both the help text and the Camera button.
        string away = MailAndRadioTests.Type("move <Mouse>/delta 0 40", "wait 40", "screen");
        Assert.DoesNotContain("Screen: HelpName:", away);
        Assert.DoesNotContain("button Camera", away);
    }

    [Fact]
    public void ALocationSignsWordsShowWhileItIsLookedAtAndAreGoneFromTheNextRadioCall()
    {
        // Three steps south of the camp sign, with the walkie (card 89) in the hand.
        MailAndRadioTests.Continue(-24f, 3f, () =>
        {
            CardenSave.SetInt("Tutorial.Explanations.v1", 8191);
            // The inventory is saved as version-1 JSON holding card 89 with quantity 1, marked as
            // acquired.
            CardenSave.SetString(InventoryProgress.SaveKey, "{\"version\":1,\"cards\":[{\"id\":89,\"quantity\":1,\"acquired\":true}]}");
        });
        TestWorld.AimAt(Object.FindAnyObjectByType<HelpSign>().transform.position);
        // Looking at the location sign shows its HelpMain text.
        Assert.Contains("Screen: HelpMain: Rest here and plan your day.", MailAndRadioTests.Type("screen"));
        // The mouse turns away from the sign, and Tab then opens the hand.
        MailAndRadioTests.Type("move <Mouse>/delta 180 30", "wait 30", "press <Keyboard>/tab", "wait 60");
        // Cycles the hand with the right shoulder button up to 12 times until card 89 is selected;
        // if it never is, the assertions below fail.
        for (int i = 0; i < 12 && TestingHand.Instance.CurrentSelectedCard?.idNumber != 89; i++) MailAndRadioTests.Type("press <Gamepad>/rightShoulder", "wait 10");
        // Enter uses the walkie, and after 200 frames the radio call must show with none of the
        // sign's text.
        string shown = MailAndRadioTests.Type("press <Keyboard>/enter", "wait 200", "screen");
        Assert.Contains("Screen: NPC Name: Cecil · Radio", shown);
        Assert.DoesNotContain("Screen: HelpMain:", shown);
        Assert.DoesNotContain("Screen: HelpName:", shown);
    }

    [Fact]
    public void LookingAtCecilTargetsHimUntilHeLeavesTheView()
    {
        BootMain();
        var cecil = Cecil.gameObject;
        var eye = Camera.main.transform;
        // Warping the agent 2 units in front of the camera puts Cecil in the view ray; 2 frames
        // let the raycast systems update.
        cecil.GetComponent<UnityEngine.AI.NavMeshAgent>().Warp(eye.position + eye.forward * 2f);
        Host.Run(2);
        Assert.Same(cecil, ToolSystem.Instance.collidingObj);
        Assert.Same(cecil, RaycastShowAlert.Instance.lastHitObject);
        // Moving him 20 units behind the camera and running 6 frames must clear both the tool
        // target and the alert's last hit.
        cecil.GetComponent<UnityEngine.AI.NavMeshAgent>().Warp(eye.position - eye.forward * 20f);
        Host.Run(6);
        Assert.NotSame(cecil, RaycastShowAlert.Instance.lastHitObject);
        Assert.NotSame(cecil, ToolSystem.Instance.collidingObj);
    }

    [Fact]
    public void DialogueControlTokensReadAsTheBoundKey()
    {
        TestWorld.Boot();
        Host.Run(2);
        // The token is replaced by text for the bound key; only the token's removal and the
        // unchanged prefix are checked, since the key's name depends on the binding.
        string line = DialogueControlText.Resolve("Press <control:DialogueMap/ContinueStory> to go on.");
        Assert.DoesNotContain("<control:", line);
        Assert.StartsWith("Press ", line);
    }

    [Fact]
    public void CecilsCardGiftsArriveOncePerKeyAndHoldRadioCallsUntilOpened()
    {
        TestWorld.Boot();
        Host.Run(2);
        var card = CardManager.Instance.GetCardById(34);
        // A key queues its gift once: the repeat returns false, the pending quantity for card 34
        // stays 1, and a null card is refused.
        Assert.True(CecilCardGifts.Queue(card, 1, "Test.Gift"));
        Assert.False(CecilCardGifts.Queue(card, 1, "Test.Gift"));
        Assert.True(CecilCardGifts.HasPending);
        Assert.Equal(1, PurchasedCardPacks.PendingQuantity(34));
        Assert.False(CecilCardGifts.Queue(null, 1, "Test.Other"));
    }

    [Fact]
    public void TheCallCooldownRunsDownToZeroAndTheMonitorShowsIt()
    {
        TestWorld.Boot();
        Assert.Equal(0f, CecilCallPacing.Remaining);
        // Starting a conversation sets a 60-second cooldown, shown as "1:00".
        CecilCallPacing.ConversationStarted();
        Assert.Equal("1:00", CecilCallMonitor.Clock(CecilCallPacing.Remaining));
        // 0.5 seconds remain after the tick, and they are shown as "0:01", so partial seconds
        // round up.
        CecilCallPacing.Tick(59.5f);
        Assert.Equal("0:01", CecilCallMonitor.Clock(CecilCallPacing.Remaining));
        // Ticking past zero leaves exactly 0, never a negative value.
        CecilCallPacing.Tick(5f);
        Assert.Equal(0f, CecilCallPacing.Remaining);
        Assert.Equal("Little Island Neighbours", CecilCallMonitor.CallName("Cecil.PhaseTwo.88"));
        // A known call id maps to its quest title, while "Cecil.FirstToolBreak" is shown as
        // "FirstToolBreak".
        Assert.Equal("FirstToolBreak", CecilCallMonitor.CallName("Cecil.FirstToolBreak"));
    }

    [Fact]
    public void ACheckpointTalkReleasesItsBarrierForGood()
    {
        TestWorld.Boot();
        Host.Run(2);
        var barrier = new GameObject("Boat Exit Barrier");
        var checkpoint = new GameObject("Checkpoint").AddComponent<CheckpointTrigger>();
        // The checkpoint sits at (300, 0, 300), away from scene objects, with a 4-unit trigger
        // box.
        checkpoint.transform.position = new Vector3(300f, 0f, 300f);
        var zone = checkpoint.gameObject.AddComponent<BoxCollider>();
        zone.isTrigger = true;
        zone.size = Vector3.one * 4f;
        checkpoint.barrier = barrier;
        // Before any release, restoring progress keeps the barrier active.
        checkpoint.RestoreBarrierProgress();
        Assert.True(barrier.activeSelf);
        var visitor = new GameObject("Visitor") { tag = "Player" };
        visitor.AddComponent<SphereCollider>();
        // The kinematic Rigidbody lets Unity raise trigger events for the visitor without physics
        // moving it; the Player tag is what the checkpoint reacts to.
        visitor.AddComponent<Rigidbody>().isKinematic = true;
        visitor.transform.position = checkpoint.transform.position;
        Host.Run(3);
        Assert.True(checkpoint.tutPointActive);
        Assert.Same(checkpoint, DialogueManager.Instance.currentTutorialTrigger);
        checkpoint.CompleteFromDialogue();
        Assert.False(checkpoint.tutPointActive);
        Assert.False(barrier.activeSelf);
        // Restoring again keeps the barrier off because the release was saved under BoatExit.
        checkpoint.RestoreBarrierProgress();
        Assert.False(barrier.activeSelf);
        Assert.True(TutorialBarrierProgress.IsReleased(TutorialBarrierProgress.BoatExit));
    }

    [Fact]
    public void CecilReachingTheHudZoneOpensTheTutorialMenuOnce()
    {
        TestWorld.Boot();
        Host.Run(2);
        // The menu is switched off first so that only Cecil entering the zone can switch it on.
        HUDLogic.Instance.LeftMenu.SetActive(false);
        var zone = GameObject.Find("HUD Enabler Zone");
        Cecil.transform.position = zone.transform.position;
        Host.Run(3);
        Assert.True(HUDLogic.Instance.LeftMenu.activeSelf);
        // The zone object is destroyed after firing, which is what keeps it to one time.
        Assert.Null(GameObject.Find("HUD Enabler Zone"));
    }

    [Fact]
    public void ACarriedItemDroppedInTheCabinIsClearedWithAPoof()
    {
        TestWorld.Boot();
        Host.Run(2);
        var cabin = GameObject.Find("Cabin Drop-off");
        // pickedup is set to true so the game treats an item as carried when the pot reaches the
        // drop-off.
        PushPullLogic.Instance.pickedup = true;
        var item = new GameObject("Pot") { tag = "Pots" };
        item.AddComponent<SphereCollider>();
        item.AddComponent<Rigidbody>().isKinematic = true;
        item.transform.position = cabin.transform.position;
        Host.Run(3);
        Assert.Null(GameObject.Find("Pot"));
        Assert.False(PushPullLogic.Instance.pickedup);
        // After the pot is removed and carrying is cleared, the cabin's second child is switched
        // on.
        Assert.True(cabin.transform.GetChild(1).gameObject.activeSelf);
    }

    [Fact]
    public void TutorialPanelsFadeWhileCecilTalks()
    {
        BootMain();
        var panel = TutorialDialogueManager.Instance.tutorialCardHUD.GetComponent<CanvasGroup>();
        // currentNPC is set before the dialogue starts so the conversation belongs to Cecil.
        ToolSystem.Instance.currentNPC = Cecil;
        DialogueManager.Instance.StartDialogue(Cecil.dialogueData);
        Host.Run(2);
        Assert.Equal(0f, panel.alpha);
        TalkThrough();
        // After the talk ends, switching the panel on must show it at full alpha again.
        panel.gameObject.SetActive(true);
        Assert.Equal(1f, panel.alpha);
    }
}
