using System.Linq;
using GameStart;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

// Cecil's activities, once the island is open: before his HQ terminal talk he radios invitations
// (the net lesson's among them); after it his visits bring each lesson in turn, ringing the walkie
// when he has arrived at its meeting point.
public class ActivityTests
{
    static void Type(params string[] lines) { foreach (var line in lines) Program.Command(line); }

    static void Press(string control, int frames = 30) => Type("press " + control, "wait " + frames);

    static DialogueManager Dialogue => DialogueManager.Instance;

    static Transform Cecil => TutorialDialogueManager.Instance.NPCCecil;


    /// Continues, from the start menu, a game that play saved past the tutorial on a clear first day
    /// with the walkie in hand, the given lessons skipped in the field guide, and the player
    /// standing where given.
    static void Continue(Vector3 standing, float heading, System.Action save, params int[] skipped)
    {
        TestWorld.Boot(Scenes.StartMenu);
        CardenSave.SetInt(NewGameLetterCinematic.CompletedKey, 1);
        CardenSave.SetInt(TutorialResumeProgress.PhaseKey, 2);
        CardenSave.SetString(PlayerLocationProgress.SaveKey, JsonUtility.ToJson(new PlayerLocationProgress.State
        {
            scene = "Assets/Scenes/" + Scenes.Main + ".unity", position = standing, rotation = new Vector3(0f, heading, 0f)
        }));
        CardenSave.SetString("WorldCycle.v1", JsonUtility.ToJson(new WorldCycleSave.Snapshot { day = 1, daytime = true, elapsed = 10f, dayDuration = 600f }));
        CardenSave.SetString(InventoryProgress.SaveKey, JsonUtility.ToJson(new InventoryProgress.Snapshot
        {
            cards = { new InventoryProgress.Entry { id = CardDatabase.WalkieTalkieCardID, quantity = 1 } }
        }));
        save();
        foreach (int activity in skipped) CardenSave.SetInt(CecilQuestSkip.Prefix + activity, 1);
        SceneManager.LoadScene(Scenes.StartMenu);
        Type("wait 2", "click Continue", "wait 400");
    }

    /// The same, with the dock built, the first purchase made, HQ at stage 1 and Cecil's HQ
    /// terminal talk done, so that his visits run the lessons.
    static void ContinueAfterHQTalk(Vector3 standing, float heading, params int[] skipped) => Continue(standing, heading, HQTalkDone, skipped);

    static void HQTalkDone()
    {
        CardenSave.SetInt("Upgrades.Dock.Level", 2);
        CardenSave.SetInt("Upgrades.HQ.Level", 1);
        CardenSave.SetInt(GuidedIslandProgression.Prefix + "Purchased", 1);
        CardenSave.SetInt(GuidedIslandProgression.Prefix + "CaptainTransition", 1);
        CardenSave.SetInt("Story.Cecil.HQTerminalUnlocked", 1);
    }

    /// Plays on, closing Cecil's hint notes and answering the walkie, until Cecil makes the call
    /// (by default, that he has arrived for a lesson); returns what he said.
    static string AnswerArrival(string call = "Cecil.Visit.Arrival")
    {
        for (int i = 0; i < 100; i++)
        {
            Type("wait 120");
            if (CecilHintNote.IsVisible) Press("<Keyboard>/backspace", 10);
            if (!Dialogue.IsDialogueActive) continue;
            bool arrival = WalkieTalkieManager.Instance.ActiveCallId?.StartsWith(call) == true;
            string said = "";
            for (int j = 0; j < 10 && Dialogue.IsDialogueActive; j++) { Press("<Keyboard>/enter", 150); said += Dialogue.dialogueText.text; }
            if (arrival) return said;
        }
        return null;
    }

    [Fact]
    public void CecilVisitsTheVinedGateForTheNetLessonWhichABugOfEachKindCompletes()
    {
        // The axe, pickaxe, shovel, crafting and hammer lessons are skipped: the net lesson is next.
        ContinueAfterHQTalk(new Vector3(-8.6f, 1f, -3f), 180f, 1, 2, 3, 4, 12);
        Assert.Contains("by the vined gate", AnswerArrival());
        Assert.True(Vector3.Distance(Cecil.position, Object.FindObjectsByType<GateInteract>(FindObjectsSortMode.None)
            .Single(g => g.GetComponentInChildren<VineAxeCuttable>() != null).transform.position) < 7f);
        MeetCecil();
        Assert.True(CecilBugLesson.LessonActive);
        Assert.Contains(CecilBugLesson.Quest, QuestManager.Instance.activeQuests);
        Assert.True(QuestToolPreparation.Available(CecilBugLesson.QuestId));

        // West into the meadow with the net out: a bug of each of its three kinds completes the lesson,
        // and Cecil's activity with it.
        TestWorld.AimAt(new Vector3(-35f, 1f, -6f));
        Type("hold <Keyboard>/w");
        for (int i = 0; i < 600 && playerMovement.Instance.transform.position.x > -30f; i++) Type("wait 5");
        Type("release <Keyboard>/w", "wait 30");
        // Cecil's net waits in a pack in the hand until it is opened.
        OpenGift();
        // The net's first use is explained.
        Play(88);
        NatureTests.SwingAtBugs(() => CecilBugLesson.Complete, b => FieldGuideProgress.BugCatchCount(b.baseData.bugID) == 0);
        Assert.Contains(CecilBugLesson.Quest, QuestLog.Instance.GetCompletedQuests());
        Assert.Equal(4, CecilBugLesson.Stage);
    }

    [Fact]
    public void CecilVisitsTheGardenForTheGardenLessonWhichSixCropsGrownAndHarvestedComplete()
    {
        // The player has gathered six carrot seeds (from the grass).
        Continue(new Vector3(-8.6f, 1f, 0f), 180f, () =>
        {
            HQTalkDone();
            CardenSave.SetString(InventoryProgress.SaveKey, JsonUtility.ToJson(new InventoryProgress.Snapshot { cards = {
                new InventoryProgress.Entry { id = CardDatabase.WalkieTalkieCardID, quantity = 1 }, new InventoryProgress.Entry { id = 74, quantity = 6, acquired = true } } }));
            // The garden plot bought and built earlier.
            CardenSave.SetString("FarmPlot.v2.Garden", "{\"version\":1,\"choice\":0,\"finished\":true}");
        }, 1, 2, 3, 4, 6, 12);
        Assert.Contains("at the garden", AnswerArrival());
        MeetCecil();
        Assert.True(CecilGardenQuest.LessonActive);
        Assert.Contains(CecilGardenQuest.Quest, QuestManager.Instance.activeQuests);
        Assert.True(QuestToolPreparation.Available(49) && QuestToolPreparation.Available(59));

        // Up to the garden's plot: the six seeds planted in it grow, and their harvest completes the lesson.
        var plot = Object.FindObjectsByType<PlotFinalSetupLogic>(FindObjectsSortMode.None).Single();
        TestWorld.AimAt(plot.transform.position);
        Type("hold <Keyboard>/w");
        for (int i = 0; i < 200 && Vector3.Distance(playerMovement.Instance.transform.position, plot.transform.position) > 2.8f; i++) Type("wait 2");
        Type("release <Keyboard>/w", "wait 30");
        TestWorld.AimAt(plot.transform.position);
        Press("<Mouse>/leftButton", 200);
        for (int i = 0; i < 12 && CardManager.Instance.GetCardById(74).quantity > 0; i++) WorldTests.Pick(74);
        WorldTests.Pick(24);
        // Grown, they are picked by hand (Cecil, come closer meanwhile, may talk first).
        Type("wait 1300");
        for (int i = 0; i < 3 && CardManager.Instance.GetCardById(29).quantity == 0; i++)
        {
            ReadThrough();
            TestWorld.AimAt(plot.transform.position + Vector3.forward * (0.9f - 0.6f * i));
            Press("<Mouse>/leftButton", 200);
        }
        Assert.Equal(6, CardManager.Instance.GetCardById(29).quantity);
        Assert.Contains(CecilGardenQuest.Quest, QuestLog.Instance.GetCompletedQuests());
        Assert.Equal(4, CecilGardenQuest.Stage);
    }

    [Fact]
    public void CecilMeetsThePlayerAtHQToAskForTheBridgeSurvey()
    {
        // Every lesson before the bridge survey is skipped; HQ stands at stage 1, which it needs.
        ContinueAfterHQTalk(new Vector3(-60f, 1f, -58f), 180f, 1, 2, 3, 4, 5, 6, 7, 12, 13, 14);
        Assert.Contains("at HQ", AnswerArrival());
        MeetCecil();
        Assert.Contains(BridgeSurveyQuest.Quest, QuestManager.Instance.activeQuests);
        Assert.True(QuestPins.IsPinned(BridgeSurveyQuest.Quest));
        // A photo of the bridge from inside each marked circle, then the photos shown to Cecil.
        var bridge = Object.FindAnyObjectByType<BridgeSurveySubject>();
        foreach (var point in bridge.photoPoints)
        {
            WalkTo(point.transform.position);
            TestWorld.AimAt(bridge.Center);
            // The camera (key 2) is explained on its first use, then opens.
            Press("<Keyboard>/2", 120);
            ReadThrough();
            Type("press <Mouse>/leftButton");
            for (int i = 0; i < 5000 && (BridgeSurveyQuest.Mask & (int)point.view) == 0; i++) Type("wait 1");
            Type("wait 120", "press <Keyboard>/escape", "wait 60");
        }
        Assert.True(BridgeSurveyQuest.AwaitingTurnIn);
        MeetCecil();
        Assert.True(BridgeSurveyQuest.Complete);
        VisitEndsWith(BridgeSurveyQuest.Quest);
    }

    [Fact]
    public void BeforeTheHQTalkCecilRadiosTheNetInvitationAndMeetsThePlayerAtTheVinedGate()
    {
        // The axe, pickaxe and shovel are skipped: Cecil's next main card is the net.
        Continue(new Vector3(-8.6f, 1f, -3f), 180f, () => { }, 1, 2, 3);
        Assert.Contains("meet me by the vined gate", AnswerArrival("Cecil.MainCards.3."));
        Assert.Contains("Option: Little Island Neighbours (stage 2)", Object.FindAnyObjectByType<CecilPhaseTwo>().CallMonitorText);
        Type("wait 300");
        MeetCecil();
        Assert.True(CecilBugLesson.LessonActive);
        Assert.Contains(CecilBugLesson.Quest, QuestManager.Instance.activeQuests);
    }

    [Fact]
    public void CecilMeetsThePlayerAtTheGrovePondToFishThenWalksUpToTheWaterfallToCookAndShareDinner()
    {
        // The second day's afternoon, shortly before dusk; every lesson before the outing is skipped.
        Vector3 pond = CecilEveningOuting.Pond, waterfall = CecilEveningOuting.Waterfall;
        Continue(pond + new Vector3(0f, 1f, -4f), 270f, () =>
        {
            HQTalkDone();
            CardenSave.SetString("WorldCycle.v1", "{\"version\":1,\"day\":2,\"daytime\":true,\"elapsed\":500,\"dayDuration\":900}");
        }, 1, 2, 3, 4, 5, 6, 12, 13, 14);
        Assert.Contains("on the grove pond dock", AnswerArrival());
        MeetCecil();
        Assert.Equal(2, CecilEveningOuting.Stage);
        // His rod comes in a gift pack; two fish from the pond west of the dock.
        OpenGift();
        TestWorld.AimAt(pond + new Vector3(-25f, 0f, 0f));
        Play(35);
        var fishing = FishingManager.Instance;
        for (int cast = 0; cast < 10 && CecilEveningOuting.Catches < 2; cast++)
        {
            Type("hold <Mouse>/leftButton", "wait 37", "release <Mouse>/leftButton");
            for (int i = 0; i < 1800 && !fishing.canReelFish; i++) Type("wait 1");
            for (int i = 0; i < 40 && fishing.CurrentState is FishingManager.FishingState.Nibbling or FishingManager.FishingState.Reeling; i++)
                Press("<Mouse>/leftButton", 5);
            if (fishing.CurrentState == FishingManager.FishingState.Caught) Press("<Mouse>/leftButton");
            Press("<Mouse>/leftButton", 120);
        }
        Assert.Equal(2, CecilEveningOuting.Catches);
        // At dusk he calls: dinner at the waterfall. He walks up the grove; the player goes ahead.
        AnswerArrival(CecilEveningOuting.DinnerCall);
        WalkTo(Vector3.Lerp(pond, waterfall, .1f) + Vector3.Cross(waterfall - pond, Vector3.up).normalized * 4f);
        WalkTo(waterfall + (pond - waterfall).normalized * 3f);
        for (int i = 0; i < 30 && CecilEveningOuting.Stage < 4; i++) Type("wait 60");
        Assert.Equal(4, CecilEveningOuting.Stage);
        // There he hands over a grill and two raw fish; cooked beside the waterfall, dinner is shared.
        Play(31);
        MeetCecil();
        OpenGift();
        // The grill goes down on clear ground before the player; where Cecil strolls into its
        // spot, the player steps further from him and tries again.
        Play(32);
        for (int i = 0; i < 4 && Object.FindAnyObjectByType<CookingManager>() == null; i++)
        {
            Vector3 away = playerMovement.Instance.transform.position - Cecil.position;
            away.y = 0f;
            if (i > 0) WalkTo(playerMovement.Instance.transform.position + away.normalized * 3f);
            TestWorld.AimAt(playerMovement.Instance.transform.position + away.normalized * 3f + Vector3.down);
            Press("<Mouse>/leftButton", 120);
            ReadThrough();
        }
        var grill = Object.FindAnyObjectByType<CookingManager>();
        // It is opened from beyond it, away from Cecil, who would take the click himself.
        for (int i = 0; i < 4 && !(ToolSystem.Instance.isInteractingWithObject && ToolSystem.Instance.collidingObj == grill.gameObject); i++)
        {
            ReadThrough();
            Vector3 beyond = grill.transform.position - Cecil.position;
            beyond.y = 0f;
            if (i > 0) WalkTo(grill.transform.position + beyond.normalized * 1.8f);
            TestWorld.AimAt(grill.transform.position);
            Press("<Mouse>/leftButton", 120);
        }
        Choose(36);
        Choose(36);
        Choose(24);
        foreach (var fish in grill.GetActiveIngredients())
        {
            for (int i = 0; i < 60 && !fish.flipWindowOpen; i++) Type("wait 10");
            Press("<Mouse>/leftButton", 2);
        }
        Type("wait 1000");
        Assert.Equal(2, CecilEveningOuting.Servings);
        MeetCecil();
        Assert.True(CecilEveningOuting.Complete);
        VisitEndsWith(CecilEveningOuting.Quest);
    }

    [Fact]
    public void CecilVisitsHQForTheAxeLessonAndTheVisitEndsOnceWoodIsChopped()
    {
        ContinueAfterHQTalk(new Vector3(-60f, 1f, -58f), 180f);
        Assert.Contains("at HQ", AnswerArrival());
        MeetCecil();
        var quest = CecilVisits.Quest(1);
        Assert.Contains(quest, QuestManager.Instance.activeQuests);
        // The axe comes in a gift pack; the tree near the start is felled with it.
        OpenGift();
        WalkTo(new Vector3(6f, 1f, 3f));
        TestWorld.AimAt(new Vector3(6f, 1.5f, 6f));
        Play(46);
        for (int i = 0; i < 12; i++) Press("<Mouse>/leftButton", 150);
        VisitEndsWith(quest);
    }

    /// The activity's quest complete, Cecil's visit ends.
    static void VisitEndsWith(QuestSO quest)
    {
        Assert.True(quest.IsQuestComplete);
        Type("wait 300");
        Assert.False(CecilVisits.IsVisiting);
    }

    /// Turns toward a point on the ground and walks until standing on it.
    static void WalkTo(Vector3 point)
    {
        for (int i = 0; i < 200 && Vector3.Distance(playerMovement.Instance.transform.position, point) > 1f; i++)
        {
            point.y = playerMovement.Instance.transform.position.y;
            TestWorld.AimAt(new Vector3(point.x, Camera.main.transform.position.y, point.z));
            Type("hold <Keyboard>/w", "wait " + Mathf.Clamp((int)(Vector3.Distance(playerMovement.Instance.transform.position, point) * 8f), 1, 60), "release <Keyboard>/w");
        }
    }

    /// Walks up beside Cecil, who strolls about where he waits (or greets the player on the way), and talks it through with him.
    static void MeetCecil()
    {
        // From where the player comes, or another side of him where something stands in between.
        Vector3 side = playerMovement.Instance.transform.position - Cecil.position;
        side.y = 0f;
        for (int i = 0; i < 8 && !Dialogue.IsDialogueActive && ToolSystem.Instance.collidingObj != Cecil.gameObject; i++)
        {
            WalkTo(Cecil.position + Quaternion.Euler(0f, 90f * i, 0f) * side.normalized * 1.8f);
            TestWorld.AimAt(Cecil.position + Vector3.up * .8f);
        }
        if (!Dialogue.IsDialogueActive) Press("<Mouse>/leftButton");
        Assert.True(Dialogue.IsDialogueActive);
        ReadThrough();
    }

    /// Reads through what is said: a conversation, or a tool's first-use explanation where Cecil gives one.
    static void ReadThrough()
    {
        for (int j = 0; j < 10 && Dialogue.IsDialogueActive; j++) Press("<Keyboard>/enter", 150);
    }

    /// Opens the hand (tab), steps to a card and plays it.
    static void Play(int card)
    {
        Press("<Keyboard>/tab", 90);
        Choose(card);
        ReadThrough();
    }

    /// Steps through the open hand to a card and chooses it.
    static void Choose(int card)
    {
        for (int i = 0; i < 8 && TestingHand.Instance.CurrentSelectedCard?.idNumber != card; i++) Press("<Gamepad>/rightShoulder", 10);
        Press("<Keyboard>/enter", 60);
    }

    /// Opens the gift packs that Cecil's things come in, waiting in the hand.
    static void OpenGift()
    {
        Type("wait 300");
        for (int pack = 0; pack < 3 && PurchasedCardPacks.Count > 0; pack++)
        {
            Press("<Keyboard>/tab", 90);
            for (int i = 0; i < 8 && TestingHand.Instance.selectedCard?.name != "Purchased Card Pack 1"; i++) Press("<Gamepad>/rightShoulder", 10);
            Press("<Mouse>/leftButton", 60);
            Type("click Focused Pack", "wait 120");
        }
    }
}
