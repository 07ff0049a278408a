using System;
using System.IO;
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
        Assert.True(Program.Command("wait 3"));
        Assert.Equal(before + 3, Time.frameCount);
        Assert.False(Program.Command("quit"));
    }

    // What the typed lines print, standard output caught.
    static string Typed(params string[] lines)
    {
        var old = Console.Out; var caught = new StringWriter();
        Console.SetOut(caught);
        try { foreach (var line in lines) Program.Command(line); }
        finally { Console.SetOut(old); }
        return caught.ToString();
    }

    [Fact]
    public void ScreenShowsTheNewGamesLetterAndItsButton()
    {
        TestWorld.Boot(Scenes.StartMenu);
        string shown = Typed("click NewGame", "wait 120", "screen");
        Assert.Contains("Screen: Label: Tap to open", shown);
        Assert.Contains("Screen: button LetterButton", shown);
        Assert.DoesNotContain("button NewGame", shown);
    }

    [Fact]
    public void MovingTheMouseTurnsThePlayersAim()
    {
        TestWorld.Boot();
        Program.Command("wait 300");
        Vector3 before = Camera.main.transform.forward;
        Program.Command("move <Mouse>/delta 90 -30");
        Program.Command("wait 60");
        Vector3 after = Camera.main.transform.forward;
        Assert.Equal(90f, Vector3.SignedAngle(new Vector3(before.x, 0, before.z), new Vector3(after.x, 0, after.z), Vector3.up), 1);
        Assert.Equal(-30f, (float)(Math.Asin(after.y) * 180 / Math.PI), 1);
    }

    [Fact]
    public void LooseBodiesComeToRestOnTheGround()
    {
        TestWorld.Boot();
        Program.Command("wait 120");
        foreach (string name in new[] { "Clay Pot", "Litter" })
        {
            var body = GameObject.Find(name).GetComponent<Rigidbody>();
            Assert.Equal(0f, body.GetComponent<Collider>().bounds.min.y, 3);
            Assert.Equal(Vector3.zero, body.linearVelocity);
        }
    }

    [Fact]
    public void SprintingBackwardsStopsAtTheIslandsBorderRocks()
    {
        TestWorld.Boot();
        foreach (string line in new[] { "wait 300", "hold <Keyboard>/leftShift", "hold <Keyboard>/s", "wait 900" }) Program.Command(line);
        Vector3 at = Scenes.Player.transform.position;
        Assert.InRange(at.z, -100f, -95f);
        Assert.InRange(at.y, 0f, 2f);
    }
}
