/*
 * Debug keys: O sets exclusive fullscreen 1920 by 1080 at 144 frames per second, U sets 3840 by
 * 2160 at 60.
 */
using UnityEngine;

public class Testing : MonoBehaviour
{
    void Update()
    {
        if (Input.GetKeyDown(KeyCode.O))
        {
            Screen.SetResolution(1920, 1080, FullScreenMode.ExclusiveFullScreen);
            Application.targetFrameRate = 144;
        }
        if (Input.GetKeyDown(KeyCode.U))
        {
            Screen.SetResolution(3840, 2160, FullScreenMode.ExclusiveFullScreen);
            Application.targetFrameRate = 60;
        }
    }
}
