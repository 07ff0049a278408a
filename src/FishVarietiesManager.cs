/*
 * Describes one catchable species or junk item as an asset: display info, field-guide progress,
 * and the flags and weights that decide where and when it can be caught. While playing, each
 * enabled asset passes itself to FieldGuideProgress.Ensure. CanCatch applies the demo, habitat,
 * time, type and weather filters, then needs a positive CatchWeight, which the catch selector also
 * sums when it picks a candidate.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "CollectibleFish", menuName = "Collectibles/Fish")]
public class FishVarietiesManager : ScriptableObject
{
    
    [Header("Basic Info")]
    public string collectibleName;
    public int ID;
    public string shortInfo;
    public Sprite mainImage;
    
    [Header("Progress Data")]
    [Range(1, 5)]
    public int starRating;
    public bool hasBeenCaught;
    public int timesCaught;
    public string FishType;

    [Header("Catch Eligibility")]
    public bool availableInDemo;
    public bool pond;
    public bool coastalOcean;
    public Rarity rarity;
    public bool activeDay = true;
    public bool activeNight = true;
    public bool clearWeather = true;
    public bool rainWeather = true;
    public bool fogWeather = true;
    [Min(0)] public float selectionWeight = 1f;
    [Min(0)] public float rainWeightMultiplier = 1f;

    public enum Habitat
    {
        Pond,
        CoastalOcean
    }

    public enum Rarity
    {
        Common,
        Uncommon,
        Rare,
        UltraRare
    }

    private void OnEnable()
    {
        if (Application.isPlaying) FieldGuideProgress.Ensure(this);
    }

    /// <summary>
    /// Junk is recognised only by an exact, case-sensitive match of FishType against these two
    /// strings.
    /// </summary>
    public bool IsJunk => FishType == "Trash" || FishType == "Tire";

    public float CatchWeight(WeatherLogic.WeatherType weather)
    {
        // Junk ignores rarity and uses a base of 1. For example, an Uncommon fish with
        // selectionWeight 2 gets 2 × 25 = 50.
        float rarityValue = IsJunk ? 1f : rarity == Rarity.Common ? 60f : rarity == Rarity.Uncommon ? 25f : rarity == Rarity.Rare ? 10f : 5f;
        float value = selectionWeight * rarityValue;
        // Only Rain and RainLightning apply the multiplier, so the 50 above with a multiplier of
        // 0.5 becomes 25.
        if ((weather == WeatherLogic.WeatherType.Rain || weather == WeatherLogic.WeatherType.RainLightning)) value *= rainWeightMultiplier;
        // NaN, infinite and non-positive results all collapse to 0, so callers can add weights
        // together without checks.
        return float.IsFinite(value) && value > 0f ? value : 0f;
    }

    public bool CanCatch(Habitat habitat, bool isDay, WeatherLogic.WeatherType weather, bool demoOnly)
    {
        if (demoOnly && !availableInDemo) return false;
        if (habitat == Habitat.Pond ? !pond : !coastalOcean) return false;
        if (isDay ? !activeDay : !activeNight) return false;
        // Any FishType other than "Fish" or one of the junk strings is never catchable.
        if (FishType != "Fish" && !IsJunk) return false;
        // Fog reads fogWeather and Clear reads clearWeather. Every other weather type falls
        // through to rainWeather.
        if (weather == WeatherLogic.WeatherType.Fog ? !fogWeather : weather == WeatherLogic.WeatherType.Clear ? !clearWeather : !rainWeather) return false;
        // Even when every flag passes, a zero weight (for example, selectionWeight 0) makes the
        // entry uncatchable.
        return CatchWeight(weather) > 0f;
    }
}
