/*
 * Drives the game the way a player would, through typed lines given to Program.Command, and checks
 * what the world does in response: scene loading and frame stepping, mouse look, the hand's
 * keyboard selection, resting physics bodies, the island border, beach sound and axe timing. Each
 * test starts from TestWorld.Boot or from Continue, which writes a save and boots again so the
 * game reads it the way a player's Continue does. Typed collects standard output so the text
 * printed by "screen" lines can be matched. Program.Command returns true while the game keeps
 * running and false once it quits.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using GameStart;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityStandIn;
using Xunit;

public class StartTests
{
    [Fact]
    public void StartLoadsTheStartMenuAndRunsFramesUntilQuit()
    {
        TestWorld.Boot(Scenes.StartMenu);
        Assert.Equal("StartMenu", SceneManager.GetActiveScene().name);
        int before = Time.frameCount;
        // "wait 3" must advance exactly three frames, no more and no fewer.
        Assert.True(Program.Command("wait 3"));
        Assert.Equal(before + 3, Time.frameCount);
        Assert.False(Program.Command("quit"));
    }

    // What the typed lines print, standard output caught.
    static string Typed(params string[] lines)
    {
        // Console.Out is put back in the finally block, so a command that throws cannot leave
        // later output caught.
        var old = Console.Out; var caught = new StringWriter();
        Console.SetOut(caught);
        try { foreach (var line in lines) Program.Command(line); }
        finally { Console.SetOut(old); }
        return caught.ToString();
    }

    // Continues a game past the tutorial (every lesson learned) whose save holds the given keys (as play wrote them).
    static void Continue(params (string key, string value)[] saved)
    {
        // Boot returns the fresh save folder. The keys written into it are then read back by the
        // second boot below.
        string data = TestWorld.Boot(Scenes.StartMenu);
        CardenSave.SetInt(NewGameLetterCinematic.CompletedKey, 1);
        // Phase 2 is the value the opening tests reach when Cecil's last talk ends the tutorial.
        CardenSave.SetInt(TutorialResumeProgress.PhaseKey, 2);
        CardenSave.SetInt(TutorialDialogueManager.LearningKey, -1);
        foreach (var (key, value) in saved) CardenSave.SetString(key, value);
        // The save must reach disk before the reset, or the next boot would find the folder empty.
        Assert.True(CardenSave.SaveNow());
        Host.Reset();
        // These lines repeat Boot's steps after its reset, but point at the folder just filled, so
        // the new boot starts from this save.
        Environment.SetEnvironmentVariable("UNITY_STANDIN_DATA", data);
        Scenes.RegisterAll();
        Host.Boot(Scenes.StartMenu);
        Typed("wait 5", "click Continue", "wait 300");
    }

    [Fact]
    public void ScreenShowsCecilsFirstLinesInANewGameUntilHisTalkEnds()
    {
        TestWorld.Boot(Scenes.StartMenu);
        Assert.Contains("Screen: button NewGame", Typed("screen"));
        // The opening's lines, the screen looked at after each.
        string shown = Typed(OpeningTests.NewGameToCecil.SelectMany(line => new[] { line, "screen" }).ToArray());
        Assert.Contains("Screen: NPC Name: Cecil", shown);
        Assert.Contains("Screen: Dialogue Text: Welcome ashore! I'm Cecil.", shown);
        // His talk over, the dialogue HUD's animator has hidden his name and line.
        Assert.False(DialogueManager.Instance.IsDialogueActive);
        string after = Typed("screen");
        Assert.DoesNotContain("Screen: NPC Name:", after);
        Assert.DoesNotContain("Screen: Dialogue Text:", after);
    }

    [Fact]
    public void MovingTheMouseTurnsThePlayersAim()
    {
        TestWorld.Boot();
        Program.Command("wait 300");
        Vector3 before = Camera.main.transform.forward;
        int heading = Heading(Typed("screen"));
        Program.Command("move <Mouse>/delta 90 -30");
        Program.Command("wait 60");
        Vector3 after = Camera.main.transform.forward;
        // Projecting both vectors onto the ground leaves only the turn about the up axis, which a
        // delta of 90 must make close to 90 degrees. The forward vector has unit length, so the
        // arcsine of its y gives the pitch, about -30 degrees for a delta y of -30.
        Assert.InRange(Vector3.SignedAngle(new Vector3(before.x, 0, before.z), new Vector3(after.x, 0, after.z), Vector3.up), 88f, 92f);
        Assert.InRange((float)(Math.Asin(after.y) * 180 / Math.PI), -32f, -28f);
        // The screen's view line follows the turn.
        string view = Typed("screen");
        // Adding 360 before the modulo handles wrapping past north: a heading going from 300 to 30
        // gives (30 - 300 + 360) % 360 = 90.
        Assert.InRange((Heading(view) - heading + 360) % 360, 88, 92);
        Assert.Contains(", pitch -30,", view);
    }

    /// <summary>
    /// Captures the whole-number heading from the view line that "screen" prints.
    /// </summary>
    static int Heading(string screen) => int.Parse(Regex.Match(screen, @"Screen: view at .*, heading (\d+),").Groups[1].Value);

    [Fact]
    public void TheKeyboardStepsThroughTheOpenHandWhileTheMoveKeysWalk()
    {
        // Two different cards are loaded, so a second step has somewhere else to move.
        Continue((InventoryProgress.SaveKey, "{\"version\":1,\"cards\":[{\"id\":2,\"quantity\":3,\"acquired\":true},{\"id\":11,\"quantity\":2,\"acquired\":true}]}"));
        Typed("press <Keyboard>/tab", "wait 60");
        var hand = TestingHand.Instance;
        Assert.Equal(TestingHand.HandState.InventoryOpen, hand.CurrentState);
        // The first step lights the first card; each further one moves along the hand and back.
        Typed("press <Keyboard>/period", "wait 30");
        var first = hand.selectedCard;
        Assert.NotNull(first);
        Typed("press <Keyboard>/period", "wait 30");
        Assert.NotSame(first, hand.selectedCard);
        Typed("press <Keyboard>/comma", "wait 30");
        Assert.Same(first, hand.selectedCard);
        // The move keys walk the player and leave the selection alone.
        var at = Scenes.Player.transform.position;
        Typed("press <Keyboard>/d", "wait 30");
        Assert.Same(first, hand.selectedCard);
        Assert.NotEqual(at, Scenes.Player.transform.position);
    }

    [Fact]
    public void LooseBodiesComeToRestOnTheGround()
    {
        TestWorld.Boot();
        Program.Command("wait 120");
        foreach (string name in new[] { "Clay Pot", "Litter" })
        {
            var body = GameObject.Find(name).GetComponent<Rigidbody>();
            // The collider's lowest point must sit at y 0, checked to three decimals, and the body
            // must have stopped moving.
            Assert.Equal(0f, body.GetComponent<Collider>().bounds.min.y, 3);
            Assert.Equal(Vector3.zero, body.linearVelocity);
        }
    }

    [Fact]
    public void SprintingBackwardsStopsAtTheIslandsBorderRocks()
    {
        // Standing near the south edge, facing north.
        Continue((PlayerLocationProgress.SaveKey, "{\"version\":1,\"scene\":\"Assets/Scenes/Main.unity\",\"position\":{\"x\":-30,\"y\":1,\"z\":-85},\"rotation\":{\"x\":0,\"y\":0,\"z\":0}}"));
        // Neither key is released. From z -85 facing north, the player runs south and must stop
        // between z -100 and -97 while still standing between y 0 and 2.
        Typed("hold <Keyboard>/leftShift", "hold <Keyboard>/s", "wait 300");
        Vector3 at = Scenes.Player.transform.position;
        Assert.InRange(at.z, -100f, -97f);
        Assert.InRange(at.y, 0f, 2f);
    }

    /// <summary>
    /// A yaw of 0 faces north, and 270 faces west.
    /// </summary>
    static string StandingAt(float x, float z, float yaw = 0f) =>
        "{\"version\":1,\"scene\":\"Assets/Scenes/Main.unity\",\"position\":{\"x\":" + x + ",\"y\":1,\"z\":" + z + "},\"rotation\":{\"x\":0,\"y\":" + yaw + ",\"z\":0}}";

    [Fact]
    public void ScreenHearsTheSeaFromTheBeachAndNotInland()
    {
        // On the beach, facing west, inland; then a walk inland.
        Continue((PlayerLocationProgress.SaveKey, StandingAt(58f, 12f, 270f)));
        Assert.Contains("Screen: sound Sea Ambience: Sea Ambience (loop)", Typed("wait 10", "screen"));
        string inland = Typed("hold <Keyboard>/w", "wait 200", "release <Keyboard>/w", "wait 5", "screen");
        // Walking west from x 58, the view line's first coordinate must now read between 20.0 and
        // 39.9.
        Assert.Matches(@"Screen: view at [23]\d\.\d ", inland);
        Assert.DoesNotContain("Sea Ambience", inland);
    }

    [Fact]
    public void AxeSwingsLandOnTheTreeAtTheirClipsImpactEvent()
    {
        // Before the tree with an axe: choose it from the hand, then swing until the tree falls.
        Continue((InventoryProgress.SaveKey, "{\"version\":1,\"cards\":[{\"id\":46,\"quantity\":1,\"durability\":20,\"acquired\":true}]}"),
            (PlayerLocationProgress.SaveKey, StandingAt(6f, 3f)));
        var tree = GameObject.Find("Tree").GetComponent<breakableLogic>();
        int before = tree.currentDurability;
        // Opens the hand, steps the selection onto the only card and clicks it, which makes the
        // axe the current tool.
        Typed("press <Keyboard>/tab", "wait 60", "press <Keyboard>/period", "wait 10", "press <Keyboard>/period", "wait 10", "press <Mouse>/leftButton", "wait 60");
        Assert.Equal(ToolSystem.ToolType.Axe, ToolSystem.Instance.currentTool);
        // Ten frames after the second click, the tree is still untouched. Fifty frames later,
        // exactly one hit has landed.
        Typed("press <Mouse>/leftButton", "wait 60", "press <Mouse>/leftButton", "wait 10");
        // The swing is under way but its impact (a third of the clip) has not come yet.
        Assert.Equal(before, tree.currentDurability);
        Typed("wait 50");
        Assert.Equal(before - 1, tree.currentDurability);
    }
}
