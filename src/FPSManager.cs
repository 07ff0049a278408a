/*
 * Chooses how frames are paced and applies it on Awake and whenever a setter changes the mode.
 * Each mode sets vSyncCount and targetFrameRate, except DisplayPreference, which hands off to
 * CardenDisplaySettings.Apply.
 */
using UnityEngine;

public class FPSManager : MonoBehaviour
{
    public enum FramePacingMode
    {
        VSync,
        ManualCap,
        Unlimited,
        DisplayPreference
    }

    [Header("Defaults")]
    public FramePacingMode mode = FramePacingMode.DisplayPreference;
    [Tooltip("Used only in ManualCap mode")]
    public int manualFpsCap = 60;

    void Awake()
    {
        Apply();
    }

    public void SetModeVSync()
    {
        mode = FramePacingMode.VSync;
        Apply();
    }

    public void SetModeManual(int cap)
    {
        manualFpsCap = cap;
        mode = FramePacingMode.ManualCap;
        Apply();
    }

    public void SetModeUnlimited()
    {
        mode = FramePacingMode.Unlimited;
        Apply();
    }

    void Apply()
    {
        switch (mode)
        {
            case FramePacingMode.DisplayPreference:
                CardenDisplaySettings.Apply();
                break;
            case FramePacingMode.VSync:
                QualitySettings.vSyncCount = 1;
                // A value of -1 leaves the frame rate to the platform default, so VSync alone
                // paces frames.
                Application.targetFrameRate = -1;
                break;

            case FramePacingMode.ManualCap:
                QualitySettings.vSyncCount = 0;
                // VSync is off so the cap takes effect, and requests are clamped: 5 becomes 15 and
                // 2000 becomes 1000.
                Application.targetFrameRate = Mathf.Clamp(manualFpsCap, 15, 1000);
                break;

            case FramePacingMode.Unlimited:
                QualitySettings.vSyncCount = 0;
                Application.targetFrameRate = -1;
                break;
        }
    }
}
