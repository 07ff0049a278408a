/*
 * Tints a daytime colour toward a blue-grey as NightBlend rises, and leaves it unchanged when
 * there is no lighting manager.
 */
using UnityEngine;

public static class FishNightLighting
{
    public static Color Apply(Color daytimeColor)
    {
        float night = lightingManager.Instance != null ? lightingManager.Instance.NightBlend : 0f;
        Color nightColor = new Color(0.25f, 0.32f, 0.42f, 1f);
        return daytimeColor * Color.Lerp(Color.white, nightColor, night);
    }
}
