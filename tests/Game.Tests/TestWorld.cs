using System;
using System.IO;
using GameStart;
using UnityStandIn;

// Each test starts a fresh world: an empty save folder, the start's scenes, and the given scene loaded.
public static class TestWorld
{
    public static string Boot(string scene = Scenes.Main)
    {
        Host.Reset();
        string data = Path.Combine(Path.GetTempPath(), "game-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(data);
        Environment.SetEnvironmentVariable("UNITY_STANDIN_DATA", data);
        Scenes.RegisterAll();
        Host.Boot(scene);
        return data;
    }
}
