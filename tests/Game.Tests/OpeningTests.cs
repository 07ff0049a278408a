using System;
using System.IO;
using System.Runtime.CompilerServices;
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
    public void FromCecilsMorningTalkTheSuitcaseCraftingAndHisLastTalkEndTheTutorial()
    {
        // Saved on the first morning as play leaves it: the player by the tent, Cecil's story at his
        // morning talk with his crafting quest next. Then the rest of start/opening.txt, the typed
        // new game of the README: the morning talk, the suitcase, a log shaken from a tree, Cecil's
        // call, his camp by the HQ where he gives the table, two branches, the hammer crafted at the
        // table, and his last talk.
        ContinueTutorial(("NPC.Dialogue.v1.Cecil", "{\"version\":1,\"progress\":7,\"knot\":\"start\",\"met\":true}"),
            ("QuestGiver.v1.NPC.Dialogue.v1.Cecil", "{\"version\":1,\"index\":2,\"questId\":\"Tutorial.cecil:craft:76\"}"),
            (SleepManager.CompletedSleepKey, 1), ("WorldCycle.v1", "{\"version\":1,\"day\":2,\"daytime\":true,\"elapsed\":8,\"dayDuration\":900}"),
            ("Cecil.Morning.v1.LastDay", 2), ("Cecil.Morning.v1.Count", 1), ("Cecil.Morning.v1.Pending", "Cecil.Morning.1.2"),
            (PlayerLocationProgress.SaveKey, "{\"version\":1,\"scene\":\"Assets/Scenes/Main.unity\",\"position\":{\"x\":-32.2,\"y\":1,\"z\":-12.56},\"rotation\":{\"x\":0,\"y\":247.11,\"z\":0}}"));
        var lines = File.ReadAllLines(Path.Combine(Path.GetDirectoryName(Here()), "../../start/opening.txt"));
        int morning = Array.IndexOf(lines, "press <Keyboard>/space") + 2, craft = Array.IndexOf(lines, "press <Keyboard>/escape");
        var cecil = TutorialDialogueManager.Instance.NPCCecil.GetComponent<QuestGiver>();
        Play("move <Mouse>/delta 112.9 0");
        Play(lines[morning..craft]);
        Assert.Equal(8, ToolSystem.Instance.suitcaseStep);
        Assert.True(cecil.quests[2].quest.IsQuestComplete);
        Play(lines[craft..]);
        Assert.False(DialogueManager.Instance.IsDialogueActive);
        Assert.Equal(2, TutorialResumeProgress.Phase);
        Assert.Equal(1, CardManager.Instance.GetCardById(46).quantity);
        Assert.Contains(QuestManager.Instance.activeQuests, q => q.questName == "Build the dock");
    }

    [Fact]
    public void CecilWaitingAtTheCampWalksOverToGreetAPlayerWhoStopsShortOfIt()
    {
        // Saved while Cecil leads the player to their camp; he waits there, and the player stopped
        // on the path 17.5 m east of it, so he must walk out of the camp to greet them.
        ContinueTutorial(("NPC.Dialogue.v1.Cecil", "{\"version\":1,\"progress\":5,\"knot\":\"start\",\"met\":true}"),
            (PlayerLocationProgress.SaveKey, "{\"version\":1,\"scene\":\"Assets/Scenes/Main.unity\",\"position\":{\"x\":-12.5,\"y\":1,\"z\":0},\"rotation\":{\"x\":0,\"y\":270,\"z\":0}}"));
        var cecil = TutorialDialogueManager.Instance.NPCCecil.GetComponent<NPCMoveTest>();
        cecil.GetComponent<UnityEngine.AI.NavMeshAgent>().Warp(cecil.PlayerCampPoint.position);
        Play("wait 300");
        Assert.Contains("This is your camp", DialogueManager.Instance.dialogueText.text);
    }

    static string Here([CallerFilePath] string path = "") => path;
}
