/*
 * Picks a catch by weighted roulette in two stages. The first pass sums eligible fish and junk
 * weights. A category roll compared with junkChance chooses the pool. The second pass subtracts
 * weights from speciesRoll × pool total until the remainder goes negative.
 */
using System.Collections.Generic;
using UnityEngine;

public static class FishingCatchSelector
{
    public static FishVarietiesManager Select(
        IReadOnlyList<FishVarietiesManager> roster,
        FishVarietiesManager.Habitat habitat,
        bool isDay,
        WeatherLogic.WeatherType weather,
        bool demoOnly,
        float junkChance,
        float categoryRoll,
        float speciesRoll)
    {
        if (roster == null) return null;
        float totalFish = 0f;
        float totalJunk = 0f;
        foreach (var candidate in roster)
        {
            if (candidate == null || !candidate.CanCatch(habitat, isDay, weather, demoOnly)) continue;
            if (candidate.IsJunk) totalJunk += candidate.CatchWeight(weather);
            else totalFish += candidate.CatchWeight(weather);
        }
        // With no eligible fish, nothing is caught, even if junk is available.
        if (totalFish <= 0f) return null;
        // For example, with junkChance 0.2, a categoryRoll of 0.1 picks junk, provided some junk
        // is eligible.
        bool useJunk = totalJunk > 0f && categoryRoll < Mathf.Clamp01(junkChance);
        // With fish weights 60 and 25 and a speciesRoll of 0.8, remaining is 68. Subtracting 60
        // leaves 8, and subtracting 25 goes negative, so the second fish is chosen.
        float remaining = Mathf.Clamp01(speciesRoll) * (useJunk ? totalJunk : totalFish);
        FishVarietiesManager fallback = null;
        foreach (var candidate in roster)
        {
            if (candidate == null || candidate.IsJunk != useJunk || !candidate.CanCatch(habitat, isDay, weather, demoOnly)) continue;
            fallback = candidate;
            remaining -= candidate.CatchWeight(weather);
            if (remaining < 0f) return candidate;
        }
        // This covers a roll of 1, where remaining reaches exactly 0 rather than going below it;
        // the last eligible candidate is returned.
        return fallback;
    }
}
