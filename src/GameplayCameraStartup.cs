using Unity.Cinemachine;
using UnityEngine;

/// <summary>
/// Deactivates stray player cameras, root-level breakable cameras and the pause
/// overview camera before gameplay starts, so Cinemachine does not blend between
/// several active cameras on the first frames.
/// </summary>
public static class GameplayCameraStartup
{
    public static void Initialize(playerMovement player)
    {
        foreach (CinemachineCamera camera in Object.FindObjectsByType<CinemachineCamera>(FindObjectsInactive.Include))
        {
            // A PlayerCam outside the player's hierarchy is disabled; the player's own camera
            // stays.
            bool cameraMode = camera.name == "PlayerCam" && !camera.transform.IsChildOf(player.transform);
            // Only root-level BreakableCamera objects are disabled; nested ones are left alone.
            bool minigameLens = camera.transform.parent == null && camera.name.StartsWith("BreakableCamera", System.StringComparison.Ordinal);
            // The pause overview camera stays active while the game is paused.
            bool pauseOverview = camera.name == "Pause Overview Camera" && !CardenPauseMenu.IsPaused;
            if (cameraMode || minigameLens || pauseOverview)
                camera.gameObject.SetActive(false);
        }
    }
}
