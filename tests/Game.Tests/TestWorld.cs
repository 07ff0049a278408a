using System;
using System.IO;
using GameStart;
using UnityEngine;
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
        // The same draws in every run, whichever tests ran before.
        UnityEngine.Random.InitState(1);
        Host.Boot(scene);
        return data;
    }

    /// Turns the view onto a point, as a player moves the mouse until it is under the crosshair.
    public static void AimAt(Vector3 point)
    {
        Vector3 now = Camera.main.transform.forward, want = (point - Camera.main.transform.position).normalized;
        float Yaw(Vector3 v) => Mathf.Atan2(v.x, v.z) * Mathf.Rad2Deg;
        float Pitch(Vector3 v) => (float)Math.Asin(v.y) * Mathf.Rad2Deg;
        Program.Command(FormattableString.Invariant($"move <Mouse>/delta {Mathf.DeltaAngle(Yaw(now), Yaw(want)):0.0} {Pitch(want) - Pitch(now):0.0}"));
        Program.Command("wait 30");
    }
}
