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

    /// Walks up to Cecil, who greets the player with the lesson, and talks it through.
    static void TalkToCecil()
    {
        TestWorld.AimAt(Cecil.position + Vector3.up * .8f);
        Type("hold <Keyboard>/w");
        for (int i = 0; i < 80 && !Dialogue.IsDialogueActive && Vector3.Distance(playerMovement.Instance.transform.position, Cecil.position) > 2.5f; i++)
            Type("wait 5");
        Type("release <Keyboard>/w", "wait 30");
        if (!Dialogue.IsDialogueActive) { TestWorld.AimAt(Cecil.position + Vector3.up * .8f); Press("<Mouse>/leftButton"); }
        Assert.True(Dialogue.IsDialogueActive);
        for (int j = 0; j < 10 && Dialogue.IsDialogueActive; j++) Press("<Keyboard>/enter", 150);
    }

    [Fact]
    public void CecilVisitsTheVinedGateForTheNetLessonWhichABugOfEachKindCompletes()
    {
        // The axe, pickaxe, shovel, crafting and hammer lessons are skipped: the net lesson is next.
        ContinueAfterHQTalk(new Vector3(-8.6f, 1f, -3f), 180f, 1, 2, 3, 4, 12);
        Assert.Contains("by the vined gate", AnswerArrival());
        Assert.True(Vector3.Distance(Cecil.position, Object.FindObjectsByType<GateInteract>(FindObjectsSortMode.None)
            .Single(g => g.GetComponentInChildren<VineAxeCuttable>() != null).transform.position) < 7f);
        TalkToCecil();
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
        Press("<Keyboard>/tab", 60);
        for (int i = 0; i < 6 && TestingHand.Instance.selectedCard?.name != "Purchased Card Pack 1"; i++) Press("<Gamepad>/rightShoulder", 10);
        Press("<Mouse>/leftButton", 60);
        Type("click Focused Pack", "wait 120");
        // The net's first use is explained.
        NatureTests.PlayCard(88);
        for (int j = 0; j < 10 && Dialogue.IsDialogueActive; j++) Press("<Keyboard>/enter", 150);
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
        }, 1, 2, 3, 4, 6, 12);
        Assert.Contains("at the garden", AnswerArrival());
        TalkToCecil();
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
            for (int j = 0; j < 10 && Dialogue.IsDialogueActive; j++) Press("<Keyboard>/enter", 150);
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
        TalkToCecil();
        Assert.Contains(BridgeSurveyQuest.Quest, QuestManager.Instance.activeQuests);
        Assert.True(QuestPins.IsPinned(BridgeSurveyQuest.Quest));
    }

    [Fact]
    public void BeforeTheHQTalkCecilRadiosTheNetInvitationAndMeetsThePlayerAtTheVinedGate()
    {
        // The axe, pickaxe and shovel are skipped: Cecil's next main card is the net.
        Continue(new Vector3(-8.6f, 1f, -3f), 180f, () => { }, 1, 2, 3);
        Assert.Contains("meet me by the vined gate", AnswerArrival("Cecil.MainCards.3."));
        Assert.Contains("Option: Little Island Neighbours (stage 2)", Object.FindAnyObjectByType<CecilPhaseTwo>().CallMonitorText);
        Type("wait 300");
        TalkToCecil();
        Assert.True(CecilBugLesson.LessonActive);
        Assert.Contains(CecilBugLesson.Quest, QuestManager.Instance.activeQuests);
    }
}
