using GameStart;
using UnityStandIn;
using Xunit;

public class OpeningTests
{
    // The typed lines of a new game up to the end of Cecil's first talk on the beach: the letter, the
    // talk with the captain's mate aboard, the voyage, the walk ashore where Cecil greets the player,
    // his lines and the choice that takes his quest.
    public static readonly string[] NewGameToCecil =
    {
        "click NewGame", "wait 120", "click LetterButton", "wait 200", "click LetterButton", "wait 300",
        "press <Mouse>/leftButton", "wait 100", "press <Keyboard>/enter", "wait 100", "press <Keyboard>/enter", "wait 1100",
        "move <Mouse>/delta 26.2 0", "wait 5", "hold <Keyboard>/w", "wait 40", "release <Keyboard>/w", "wait 130",
        "press <Keyboard>/enter", "wait 130", "press <Keyboard>/enter", "wait 130", "press <Keyboard>/enter", "wait 130",
        "press <Keyboard>/enter", "wait 130",
    };

    static void Play(params string[] lines)
    {
        foreach (string line in lines) Program.Command(line);
    }

    // Continues a game saved during Cecil's tutorial, with these keys as the game writes them.
    static void ContinueTutorial(params (string key, object value)[] saved)
    {
        TestWorld.Boot(Scenes.StartMenu);
        CardenSave.SetInt(NewGameLetterCinematic.CompletedKey, 1);
        CardenSave.SetInt(TutorialResumeProgress.PhaseKey, TutorialResumeProgress.Middle);
        foreach (var (key, value) in saved)
            if (value is int number) CardenSave.SetInt(key, number); else CardenSave.SetString(key, (string)value);
        UnityEngine.SceneManagement.SceneManager.LoadScene(Scenes.StartMenu);
        Play("wait 2", "click Continue", "wait 300");
    }

    [Fact]
    public void ANewGameSailsToTheIslandCecilsFirstTalkUnlocksTheHandAndContinueKeepsHisQuest()
    {
        TestWorld.Boot(Scenes.StartMenu);
        Play(NewGameToCecil);
        Assert.Equal(MainStoryManager.StoryPhase.ArriveIsland, MainStoryManager.Instance.CurrentPhase);
        Assert.Equal(TutorialResumeProgress.Middle, TutorialResumeProgress.Phase);
        Assert.False(DialogueManager.Instance.IsDialogueActive);
        Assert.True(systemManager.IsInventoryUnlocked);
        var cecil = TutorialDialogueManager.Instance.NPCCecil.GetComponent<QuestGiver>();
        Assert.Contains(cecil.quests[0].quest, QuestManager.Instance.activeQuests);
        Assert.Equal(1, DialogueManager.Instance.npcStoryProgress[TutorialDialogueManager.Instance.CecilDialogueData]);

        Play("press <Keyboard>/escape", "wait 5", "click Quit", "wait 10", "click Continue", "wait 300");
        Assert.Equal("Main", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
        Assert.True(systemManager.IsInventoryUnlocked);
        Assert.Contains(TutorialDialogueManager.Instance.NPCCecil.GetComponent<QuestGiver>().quests[0].quest, QuestManager.Instance.activeQuests);
    }

    [Fact]
    public void AContinuePastCecilsFirstQuestKeepsCarryingOpen()
    {
        ContinueTutorial(("QuestGiver.v1.NPC.Dialogue.v1.Cecil", "{\"version\":1,\"index\":1,\"questId\":\"Tutorial.Berry\"}"));
        Assert.Equal("Main", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
        Assert.False(RaycastShowAlert.Instance.blockCabinPackItems);
    }

    [Fact]
    public void CecilsMorningTalkBringsTheSuitcaseWhoseFirstThingIsTheWalkie()
    {
        // Saved on the morning after the first night: Cecil's story at his morning talk, the player by him.
        ContinueTutorial(("NPC.Dialogue.v1.Cecil", "{\"version\":1,\"progress\":7,\"knot\":\"start\",\"met\":true}"),
            (PlayerLocationProgress.SaveKey, "{\"version\":1,\"scene\":\"Assets/Scenes/Main.unity\",\"position\":{\"x\":47,\"y\":1,\"z\":16},\"rotation\":{\"x\":0,\"y\":90,\"z\":0}}"));
        Play("press <Keyboard>/enter", "wait 130", "press <Keyboard>/enter", "wait 130");
        Assert.Equal(8, DialogueManager.Instance.npcStoryProgress[TutorialDialogueManager.Instance.CecilDialogueData]);
        // Off to the camp, where the suitcase stands, and one press of the hand on it.
        Play("move <Mouse>/delta 180 0", "wait 5", "hold <Keyboard>/w", "wait 461", "release <Keyboard>/w",
            "move <Mouse>/delta -90 0", "wait 5", "hold <Keyboard>/w", "wait 78", "release <Keyboard>/w",
            "move <Mouse>/delta 0 -30", "wait 5", "press <Mouse>/leftButton", "wait 60");
        Assert.Equal(1, ToolSystem.Instance.suitcaseStep);
        Assert.Equal(1, CardManager.Instance.GetCardById(CardDatabase.WalkieTalkieCardID).quantity);
    }

    [Fact]
    public void AnAxeCraftedAtTheTableCompletesCecilsCraftingQuest()
    {
        // Saved with his crafting quest taken, the table, two logs and a branch in the inventory, every
        // first use explained.
        ContinueTutorial(("NPC.Dialogue.v1.Cecil", "{\"version\":1,\"progress\":9,\"knot\":\"start\",\"met\":true}"),
            ("QuestGiver.v1.NPC.Dialogue.v1.Cecil", "{\"version\":1,\"index\":2,\"questId\":\"Tutorial.cecil:craft:46\"}"),
            ("Quest.Active.Tutorial.cecil:craft:46", 1), (TutorialDialogueManager.LearningKey, 8191),
            (PlayerLocationProgress.SaveKey, "{\"version\":1,\"scene\":\"Assets/Scenes/Main.unity\",\"position\":{\"x\":0,\"y\":1,\"z\":-5}}"),
            (InventoryProgress.SaveKey, "{\"version\":1,\"cards\":[{\"id\":34,\"quantity\":1,\"acquired\":true},{\"id\":2,\"quantity\":2,\"acquired\":true},{\"id\":1,\"quantity\":1,\"acquired\":true}]}"));
        var quest = TutorialDialogueManager.Instance.NPCCecil.GetComponent<QuestGiver>().quests[2].quest;
        Assert.False(quest.IsQuestComplete);
        // The table from the hand, placed ahead, looked at and used; then Tools, the axe's recipe, craft.
        Play("press <Keyboard>/tab", "wait 60");
        for (int i = 0; i < 12 && TestingHand.Instance.CurrentSelectedCard?.idNumber != 34; i++) Play("press <Gamepad>/rightShoulder", "wait 10");
        Play("press <Keyboard>/enter", "wait 60", "press <Mouse>/leftButton", "wait 120", "move <Mouse>/delta 0 -30", "wait 10", "press <Mouse>/leftButton", "wait 120");
        for (int i = 0; i < 6 && craftingTable.Instance.BrowserLevel != craftingTable.CraftBrowserLevel.Ingredients; i++) Play("press <Keyboard>/enter", "wait 60");
        Play("press <Keyboard>/enter", "wait 60");
        Assert.True(quest.IsQuestComplete);
    }

    [Fact]
    public void CecilsLastTalkGivesTheStarterPackStartsTheDockProjectAndEndsTheTutorial()
    {
        // Saved with the table placed and his crafting quest done, the player a step from Cecil.
        ContinueTutorial(("NPC.Dialogue.v1.Cecil", "{\"version\":1,\"progress\":10,\"knot\":\"start\",\"met\":true}"),
            ("QuestGiver.v1.NPC.Dialogue.v1.Cecil", "{\"version\":1,\"index\":2,\"questId\":\"Tutorial.cecil:craft:46\"}"),
            ("Quest.Active.Tutorial.cecil:craft:46", 1), ("Quest.Completed.v1.Tutorial.cecil:craft:46", 1), ("Milestones.v1.Card.34", 1),
            (PlayerLocationProgress.SaveKey, "{\"version\":1,\"scene\":\"Assets/Scenes/Main.unity\",\"position\":{\"x\":49.5,\"y\":1,\"z\":20},\"rotation\":{\"x\":0,\"y\":90,\"z\":0}}"));
        Play("press <Mouse>/leftButton", "wait 130", "press <Keyboard>/enter", "wait 130");
        Assert.True(BoatPurchasePack.IsFocused);
        Play("press <Keyboard>/enter", "wait 130", "press <Keyboard>/enter", "wait 130", "press <Keyboard>/enter", "wait 130",
            "press <Keyboard>/enter", "wait 130");
        Assert.False(DialogueManager.Instance.IsDialogueActive);
        Assert.Equal(2, TutorialResumeProgress.Phase);
        Assert.Equal(1, CardenSave.GetInt(TutorialDialogueManager.HQStarterPackKey));
        Assert.Contains(QuestManager.Instance.activeQuests, q => q.questName == "Build the dock");
    }
}
