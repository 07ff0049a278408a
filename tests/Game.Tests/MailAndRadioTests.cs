using Action = System.Action;
using FormattableString = System.FormattableString;
using GameStart;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityStandIn;
using Xunit;

public class MailAndRadioTests
{
    // What the typed lines print, standard output caught.
    internal static string Type(params string[] lines)
    {
        var old = System.Console.Out; var caught = new System.IO.StringWriter();
        System.Console.SetOut(caught);
        try { foreach (var line in lines) Program.Command(line); }
        finally { System.Console.SetOut(old); }
        return caught.ToString();
    }


    /// Continues, from the start menu, a game that play saved past the tutorial with the player
    /// standing at the given spot, facing north, after writing the save keys the game writes.
    internal static void Continue(float x, float z, Action save)
    {
        TestWorld.Boot(Scenes.StartMenu);
        CardenSave.SetInt(NewGameLetterCinematic.CompletedKey, 1);
        CardenSave.SetInt(TutorialResumeProgress.PhaseKey, 2);
        CardenSave.SetString(PlayerLocationProgress.SaveKey, JsonUtility.ToJson(new PlayerLocationProgress.State
        {
            scene = "Assets/Scenes/" + Scenes.Main + ".unity", position = new Vector3(x, 1f, z), rotation = Vector3.zero
        }));
        save();
        SceneManager.LoadScene(Scenes.StartMenu);
        Type("wait 2", "click Continue", "wait 400");
    }

    [Fact]
    public void TheMailboxHandsOverItsLettersThenSaysItIsEmpty()
    {
        // Two letters came while the player was away; the mailbox stands two steps north.
        Continue(-24f, -8f, () => CardenSave.SetString("Mail.v1", "{\"version\":1,\"pending\":2,\"owned\":0,\"lastDay\":1,\"acquired\":false}"));
        TestWorld.AimAt(GameObject.Find("Mailbox").transform.position);
        Assert.Contains("Screen: Label: Mail x2", Type("press <Mouse>/leftButton", "wait 10", "screen"));
        Assert.Contains("\"owned\":2", CardenSave.GetString("Mail.v1"));
        // The checklist's trial of collecting a letter is met.
        Assert.True(DemoSystemTrials.Read()[9]);
        Assert.Contains("Screen: Label: No mail yet. Check again tomorrow.", Type("wait 400", "press <Mouse>/leftButton", "wait 10", "screen"));
    }

    [Fact]
    public void AMapPinStartsAWalkingRouteWhichTheChecklistCounts()
    {
        // Cecil has shown the HQ terminal, so its project pin is on the map; the map was explained.
        Continue(0f, -5f, () =>
        {
            CardenSave.SetInt("Tutorial.Explanations.v1", 8191);
            CardenSave.SetInt("Story.Cecil.HQTerminalUnlocked", 1);
        });
        Type("press <Keyboard>/3", "wait 90", "press <Keyboard>/enter", "wait 60");
        var hq = Object.FindAnyObjectByType<HQUpgradeTerminal>(FindObjectsInactive.Include).transform;
        Assert.True(MapManager.Instance.GetComponent<MapGroundRoute>().IsFollowing(hq));
        Assert.True(DemoSystemTrials.Read()[4]);
        // Turned to face south, the compass needle still turns toward the pin as the player sees it.
        for (int i = 0; i < 400 && Camera.main.transform.forward.z > -0.95f; i++) Type("move <Mouse>/delta 10 0", "wait 1");
        Type("wait 2");
        Vector3 view = Vector3.ProjectOnPlane(Camera.main.transform.forward, Vector3.up);
        Vector3 toPin = Vector3.ProjectOnPlane(MapManager.Instance.currentNavPoint.transform.position - Scenes.Player.transform.position, Vector3.up);
        Assert.InRange(Mathf.DeltaAngle(-Vector3.SignedAngle(view, toPin, Vector3.up), MapCompassLogic.Instance.transform.localEulerAngles.z), -5f, 5f);
    }

    /// Every activity of the checklist done or skipped, as play saves them: the skippable ones
    /// skipped, the dock built and HQ upgraded.
    static void EveryActivityDone()
    {
        for (int activity = 1; activity < DemoRequiredActivities.Labels.Length; activity++)
            CardenSave.SetInt(CecilQuestSkip.Prefix + activity, 1);
        CardenSave.SetInt("Upgrades.Dock.Level", 2);
        CardenSave.SetInt("Upgrades.HQ.Level", 3);
    }

    [Fact]
    public void TheLetterTableGivesTheHintUntilEveryActivityIsDone()
    {
        Continue(-28f, -6f, () => { });
        TestWorld.AimAt(GameObject.Find("Letter Table").transform.position);
        string shown = Type("press <Mouse>/leftButton", "wait 10", "screen");
        Assert.Contains("Screen: QuestLabel: Finish the remaining activities in your field guide.", shown);
        Assert.DoesNotContain("Screen: MiddleText:", shown);
    }

    [Fact]
    public void TheLetterTableOpensTheEndingLetterAndAcceptingItRollsTheCredits()
    {
        Continue(-28f, -6f, EveryActivityDone);
        TestWorld.AimAt(GameObject.Find("Letter Table").transform.position);
        Assert.Contains("Screen: MiddleText: Thank you for everything you did on the island.", Type("press <Mouse>/leftButton", "wait 60", "screen"));
        // The ending letter can only be accepted: D leaves the accept stamp chosen.
        string shown = Type("press <Keyboard>/d", "wait 5", "press <Keyboard>/enter", "wait 300", "screen");
        Assert.Contains("Screen: Reply Decision: ACCEPTED", shown);
        Assert.Contains("Screen: Credits Text:", shown);
        Assert.True(GuidedIslandProgression.EndingReached);
        // The roll ends on its two choices; Continue Playing closes the credits and the table.
        Assert.Contains("Screen: button Continue Playing", Type("wait 3600", "screen"));
        shown = Type("click Continue Playing", "wait 10", "screen");
        Assert.DoesNotContain("Screen: Credits Text:", shown);
        Assert.DoesNotContain("Screen: MiddleText:", shown);
    }

    [Fact]
    public void TheWalkieCallsCecilWhoAnswersFromTheRadioStory()
    {
        // The walkie (card 89) is in the hand; every first-use lesson is learned.
        Continue(0f, -5f, () =>
        {
            CardenSave.SetInt("Tutorial.Explanations.v1", 8191);
            CardenSave.SetString(InventoryProgress.SaveKey, "{\"version\":1,\"cards\":[{\"id\":89,\"quantity\":1,\"acquired\":true}]}");
        });
        Type("press <Keyboard>/tab", "wait 60");
        for (int i = 0; i < 12 && TestingHand.Instance.CurrentSelectedCard?.idNumber != 89; i++) Type("press <Gamepad>/rightShoulder", "wait 10");
        // Cecil answers the call; his visits haven't begun, so he asks to get the player settled first.
        string shown = Type("press <Keyboard>/enter", "wait 200", "screen");
        Assert.Contains("Screen: NPC Name: Cecil · Radio", shown);
        Assert.Contains("Screen: Dialogue Text: Let's finish getting you settled first.", shown);
    }
}
