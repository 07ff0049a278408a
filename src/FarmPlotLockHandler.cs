using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Drives a plot's growth and water sliders and chooses its status icon.
/// </summary>
public class FarmPlotLockHandler : MonoBehaviour
{
    [Header("Progress Bar")]
    public UnityEngine.GameObject parentSlider;
    public Slider growthSlider;   // This is your actual growth slider object (with the image fill)
    public UnityEngine.UI.Slider waterSlider;
    public PlotSetupFinalScriptable plotData;

    [Header("Water Level Icon")]
    public Image waterStatusIcon;
    // Icon indicator for when the water is low or high

    public Sprite iconSeedNotFull, iconLowWater, iconHighWater, iconDead, iconHarvestDying, iconHarvestReady;

    private float pendingGrowth;
    private float pendingDuration;
    private bool pendingVisible;
    private bool hasGrowthState;

    void Start()
    {
        if (waterSlider != null)
        {
            waterSlider.minValue = 0f;
            waterSlider.maxValue = 100f;
        }
    }

    void Update()
    {
        RefreshGrowthVisual();

        // Update water slider if assigned
        if (plotData != null && waterSlider != null && waterSlider.gameObject.activeInHierarchy)
        {
            // Water is shown on a 0–100 scale; the clamp keeps out-of-range levels off the slider.
            float wateringPercent = Mathf.Clamp(plotData.currentWaterLevel, 0f, 100f);
            waterSlider.value = wateringPercent;

            // 5️⃣ Icon Indicator Stage — Water Level System
            if (waterStatusIcon != null)
            {
                Sprite targetSprite = null;

                // Order sets priority: no water beats harvest state, harvest beats unfilled seeds.
                // At 50 water a harvestable crop shows dying; at 51 it shows ready.
                if (wateringPercent <= 0f)
                    targetSprite = iconDead;                           // Crop has no water
                else if (plotData.canHarvest && wateringPercent <= 50f)
                    targetSprite = iconHarvestDying;                    // Crop is harvestable but not healthy enough
                else if (plotData.canHarvest && wateringPercent > 50f)
                    targetSprite = iconHarvestReady;                    // Harvest available and water is sufficient
                else if (plotData.filledAmount < plotData.maxFill)
                    targetSprite = iconSeedNotFull;                     // Seeds not yet filled
                else
                    targetSprite = (wateringPercent > 50f) ? iconHighWater : iconLowWater;

                // Update the icon only when it actually changes (prevents unnecessary Unity UI refresh)
                if (waterStatusIcon.sprite != targetSprite)
                    waterStatusIcon.sprite = targetSprite;
            }
        }
            
    }

    // Call this after seeding to start countdown
    public void BeginLockCountdown(float duration)
    {
        SetGrowthProgress(0, duration, true);
    }

    /// <summary>
    /// Only stores the values; the slider is written on the next Update while its parent is active,
    /// so calls made while hidden still apply.
    /// </summary>
    public void SetGrowthProgress(float elapsed, float duration, bool visible)
    {
        pendingGrowth = elapsed;
        pendingDuration = duration;
        pendingVisible = visible;
        hasGrowthState = true;
    }

    private void RefreshGrowthVisual()
    {
        if (!hasGrowthState || growthSlider == null || growthSlider.transform.parent != null && !growthSlider.transform.parent.gameObject.activeInHierarchy)
            return;

        growthSlider.minValue = 0f;
        // The floor of 0.001 keeps min and max apart when duration is zero or negative.
        growthSlider.maxValue = Mathf.Max(0.001f, pendingDuration);
        growthSlider.value = Mathf.Clamp(pendingGrowth, 0f, growthSlider.maxValue);
        if (growthSlider.gameObject.activeSelf != pendingVisible)
            growthSlider.gameObject.SetActive(pendingVisible);
        // Clearing the flag applies each stored state once; later changes need another call.
        hasGrowthState = false;
    }
    private void Awake()
    {

    }
}
