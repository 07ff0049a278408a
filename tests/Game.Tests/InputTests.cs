using System;
using GameStart;
using UnityStandIn;
using Xunit;

public class InputTests
{
    // A save past the tutorial that owns two kinds of cards, continued from the start menu.
    static void ContinueWithCards()
    {
        string data = TestWorld.Boot(Scenes.StartMenu);
        CardenSave.SetInt(NewGameLetterCinematic.CompletedKey, 1);
        CardenSave.SetInt(TutorialResumeProgress.PhaseKey, 2);
        CardenSave.SetString(InventoryProgress.SaveKey, "{\"version\":1,\"cards\":[{\"id\":2,\"quantity\":3,\"acquired\":true},{\"id\":11,\"quantity\":2,\"acquired\":true}]}");
        Assert.True(CardenSave.SaveNow());
        Host.Reset();
        Environment.SetEnvironmentVariable("UNITY_STANDIN_DATA", data);
        Scenes.RegisterAll();
        Host.Boot(Scenes.StartMenu);
        Program.Command("wait 5");
        Program.Command("click Continue");
        Program.Command("wait 300");
    }

    [Fact]
    public void TheKeyboardStepsThroughTheOpenHandWhileTheMoveKeysWalk()
    {
        ContinueWithCards();
        Program.Command("press <Keyboard>/tab");
        Program.Command("wait 60");
        var hand = TestingHand.Instance;
        Assert.Equal(TestingHand.HandState.InventoryOpen, hand.CurrentState);
        // The first step lights the first card; each further one moves along the hand and back.
        Program.Command("press <Keyboard>/period");
        Program.Command("wait 30");
        var first = hand.selectedCard;
        Assert.NotNull(first);
        Program.Command("press <Keyboard>/period");
        Program.Command("wait 30");
        Assert.NotSame(first, hand.selectedCard);
        Program.Command("press <Keyboard>/comma");
        Program.Command("wait 30");
        Assert.Same(first, hand.selectedCard);
        // The move keys walk the player and leave the selection alone.
        var at = Scenes.Player.transform.position;
        Program.Command("press <Keyboard>/d");
        Program.Command("wait 30");
        Assert.Same(first, hand.selectedCard);
        Assert.NotEqual(at, Scenes.Player.transform.position);
    }
}
