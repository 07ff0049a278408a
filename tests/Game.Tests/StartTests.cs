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
}
