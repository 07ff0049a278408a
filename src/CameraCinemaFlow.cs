/*
 * Keeps exactly one Cinemachine camera from the list enabled, starting with the first. Each press
 * of U disables the current camera and enables the next one, wrapping back to the first.
 */
using Unity.Cinemachine;
using UnityEngine;

public class CameraCinemaFlow : MonoBehaviour
{
    [Header("Cinemachine Cameras")]
    public CinemachineCamera[] virtualCameras;

    private int currentIndex = 0;

    void Start()
    {
        InitializeCameras();
    }

    void Update()
    {
        if (Input.GetKeyDown(KeyCode.U))
        {
            SwitchToNextCamera();
        }
    }

    void InitializeCameras()
    {
        // Every camera is disabled first so that only the first one stays active.
        for (int i = 0; i < virtualCameras.Length; i++)
            virtualCameras[i].enabled = false;

        if (virtualCameras.Length > 0)
        {
            virtualCameras[0].enabled = true;
            currentIndex = 0;
        }
    }

    void SwitchToNextCamera()
    {
        if (virtualCameras.Length == 0)
            return;

        virtualCameras[currentIndex].enabled = false;

        currentIndex++;
        // Wraps past the last camera back to index 0.
        if (currentIndex >= virtualCameras.Length)
            currentIndex = 0;

        virtualCameras[currentIndex].enabled = true;
    }
}
