/*
 * Runs one farm plot: crops are planted into spawn-point slots, a growth timer runs once the plot
 * is locked, a water level changes every frame, and a ripe plot is harvested into the player's
 * card inventory. Awake clones basePlotData into instancePlotData, and every method reads and
 * writes that runtime copy, most of them returning early when it is null. Planting until maxFill,
 * or closing the plot UI, calls BeginFullPlotLock, which starts GrowCrops; when growthElapsed
 * reaches lockDuration the plot unlocks and canHarvest is set. UpdateWater runs while the
 * component is enabled, and wherever the water is found at zero with crops planted, KillDryCrops
 * wipes the crops and the growth. Changes are persisted through SaveFarm, and CaptureFarmState and
 * RestoreFarmState move the plot's state to and from a FarmPlotSave.State.
 */
using System.Collections;
using System.Linq;
using UnityEngine;

public class PlotFinalSetupLogic : MonoBehaviour
{
    [Header("Plot Data")]
    public PlotSetupFinalScriptable basePlotData;      // Original scriptable
    /// <summary>
    /// Created in Awake with Instantiate and destroyed in OnDestroy, so shared asset values are
    /// never changed at runtime.
    /// </summary>
    public PlotSetupFinalScriptable instancePlotData;  // Runtime copy only

    [Header("Spawn Points")]
    public Transform[] spawnPoints;

    [Header("Water")]
    public ParticleSystem wateringCan;

    private Coroutine waterDrainCoroutine;
    private Coroutine waterStopCoroutine;
    /// <summary>
    /// With maxWaterLevel 100 the base rate is 100 / 600 ≈ 0.167 per second, so a full plot dries
    /// out in 600 seconds with no rain or watering.
    /// </summary>
    private const float fullDrainTime = 600f;
    private const float maxWaterLevel = 100f;
    private bool isRaining, isBeingWatered;
    private bool hasStartedFullTimer;
    private Coroutine growthCoroutine;
    private float growthElapsed;
    /// <summary>
    /// Per-slot flags returned by CecilGardenQuest.RecordPlanted. RestoreFarmState resizes the
    /// array to the plantedCrops length, and TryPlaceCrop grows it when a slot index is past its
    /// end.
    /// </summary>
    private bool[] gardenQuestCrops = new bool[6];

    /// <summary>
    /// Is 1 once the plot is harvestable. While the timer runs it is elapsed over lockDuration,
    /// clamped, so 150 of 600 seconds gives 0.25, and a zero or negative lockDuration counts as
    /// complete. Otherwise it is 0.
    /// </summary>
    public float GrowthProgress => instancePlotData == null ? 0f : instancePlotData.canHarvest
        ? 1f
        : hasStartedFullTimer
            ? (instancePlotData.lockDuration <= 0f ? 1f : Mathf.Clamp01(growthElapsed / instancePlotData.lockDuration))
            : 0f;
    public GameObject HarvestPoofPrefab;

    public void CaptureFarmState(FarmPlotSave.State state)
    {
        if (instancePlotData == null) return;
        state.water = instancePlotData.currentWaterLevel;
        state.growth = growthElapsed;
        state.growing = hasStartedFullTimer;
        state.harvest = instancePlotData.canHarvest;
        // Both arrays are cloned, so later planting or clearing does not alter the saved state.
        state.crops = (CropType[])instancePlotData.plantedCrops.Clone();
        state.gardenQuestCrops = (bool[])gardenQuestCrops.Clone();
    }

    /// <summary>
    /// Growth is stopped and all crops are cleared before the plot is rebuilt, so a restore never
    /// mixes with earlier state.
    /// </summary>
    public void RestoreFarmState(FarmPlotSave.State state)
    {
        if (instancePlotData == null || state == null) return;
        if (growthCoroutine != null) StopCoroutine(growthCoroutine);
        growthCoroutine = null;
        ClearCropVisuals();
        instancePlotData.ClearAllCrops();
        // NaN or infinite saved water restores as a full plot. Other values are clamped to 0 to
        // 100.
        instancePlotData.currentWaterLevel = float.IsNaN(state.water) || float.IsInfinity(state.water)
            ? maxWaterLevel
            : Mathf.Clamp(state.water, 0f, maxWaterLevel);
        gardenQuestCrops = new bool[instancePlotData.plantedCrops.Length];
        // Gets every loaded CardID, including inactive ones. Each saved crop type then maps to the
        // first card with that type and a crop prefab.
        CardID[] cards = Resources.FindObjectsOfTypeAll<CardID>();
        if (state.crops != null && spawnPoints != null)
        {
            // Only slots present in all three arrays are restored. For example, 6 saved crops, 4
            // spawn points and 6 slots restore 4 slots.
            int max = Mathf.Min(state.crops.Length,
                Mathf.Min(spawnPoints.Length, instancePlotData.plantedCrops.Length));
            for (int i = 0; i < max; i++)
            {
                CropType type = state.crops[i];
                CardID card = cards.FirstOrDefault(c => c.cropType == type && c.cropPrefab != null);
                // A slot with no crop, no matching card or no spawn point stays empty and does not
                // count toward filledAmount.
                if (type == CropType.None || card == null || spawnPoints[i] == null)
                    continue;
                instancePlotData.plantedCrops[i] = type;
                instancePlotData.filledAmount++;
                gardenQuestCrops[i] = state.gardenQuestCrops != null
                    && i < state.gardenQuestCrops.Length && state.gardenQuestCrops[i];
                Instantiate(card.cropPrefab, spawnPoints[i], false);
            }
        }
        // NaN or infinite growth restarts at 0. Other values are clamped to 0 through
        // lockDuration.
        growthElapsed = float.IsNaN(state.growth) || float.IsInfinity(state.growth)
            ? 0f : Mathf.Clamp(state.growth, 0f, Mathf.Max(0f, instancePlotData.lockDuration));
        // Harvest and growing flags are only kept if at least one crop was actually restored, and
        // a harvestable plot never resumes growing.
        instancePlotData.canHarvest = state.harvest && instancePlotData.filledAmount > 0;
        hasStartedFullTimer = state.growing && instancePlotData.filledAmount > 0 && !instancePlotData.canHarvest;
        instancePlotData.isLocked = hasStartedFullTimer;
        instancePlotData.isDry = instancePlotData.currentWaterLevel <= 0f;
        // A dry plot loses its crops instead of resuming. An inactive plot resumes its timer in
        // OnEnable, because isLocked was set above.
        if (instancePlotData.isDry) KillDryCrops();
        else if (hasStartedFullTimer && isActiveAndEnabled) BeginFullPlotLock();
    }

    /// <summary>
    /// Does nothing when no FarmPlotSave is found on this object or its parents.
    /// </summary>
    void SaveFarm() => GetComponentInParent<FarmPlotSave>()?.SaveNow();

    private void Awake()
    {
        if (basePlotData == null)
        {
            Debug.LogError(name + " missing basePlotData");
            return;
        }

        // When spawn points are not assigned, the first maxFill children of the second child are
        // used. If that child has fewer than maxFill children, spawnPoints stays empty and
        // planting will warn.
        if ((spawnPoints == null || spawnPoints.Length == 0) && transform.childCount > 1)
        {
            Transform parent = transform.GetChild(1);
            if (parent.childCount >= basePlotData.maxFill)
                spawnPoints = Enumerable.Range(0, basePlotData.maxFill).Select(i => parent.GetChild(i)).ToArray();
        }

        // Create runtime asset
        instancePlotData = Instantiate(basePlotData);

        // Clear runtime-only values
        instancePlotData.ClearAllCrops();

        // The lock handler gets the same runtime copy, so it sees this plot's changes.
        FarmPlotLockHandler handler = GetComponent<FarmPlotLockHandler>();
        if (handler != null) handler.plotData = instancePlotData;
    }

    void OnDestroy()
    {
        if (instancePlotData != null)
            Destroy(instancePlotData);
    }

    private void OnEnable()
    {
        if (instancePlotData == null) return;

        // Rain is sampled when the plot is enabled. Later changes arrive through BeginRain and
        // EndRain.
        isRaining = WeatherLogic.Instance != null && WeatherLogic.Instance.isCurrentlyRaining;
        StartWaterDrainage();
        // Resumes a timer halted by OnDisable. growthElapsed is kept because hasStartedFullTimer
        // is still true.
        if (hasStartedFullTimer && instancePlotData.isLocked) BeginFullPlotLock();
    }

    private void OnDisable()
    {
        // Stops the drain, growth, water-stop and notification coroutines. The handles are nulled
        // so StartWaterDrainage and BeginFullPlotLock can start new ones on the next enable.
        StopAllCoroutines();
        waterDrainCoroutine = null;
        waterStopCoroutine = null;
        growthCoroutine = null;
        isBeingWatered = false;
        if (wateringCan != null)
            wateringCan.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
    }

    // ============================================================
    // PLANTING
    // ============================================================

    public bool TryPlaceCrop(CropType cropType, GameObject prefab)
    {
        if (!isActiveAndEnabled || instancePlotData == null || cropType == CropType.None || prefab == null)
            return false;
        // Planting is refused while the plot is growing, ripe or dry.
        if (instancePlotData.isLocked || instancePlotData.canHarvest || instancePlotData.currentWaterLevel <= 0f)
        {
            CardenSfx.PlayPlantingDenied();
            return false;
        }

        int slot = instancePlotData.GetNextFreeSlot();
        // -1 from GetNextFreeSlot means every slot is filled.
        if (slot == -1)
        {
            CardenSfx.PlayPlantingDenied();
            return false;
        }

        if (spawnPoints == null || spawnPoints.Length <= slot || spawnPoints[slot] == null)
        {
            Debug.LogWarning(name + " has invalid spawn points.");
            return false;
        }

        Transform spawn = spawnPoints[slot];

        GameObject cropObj = Instantiate(prefab);
        // Parents without keeping the world position, then zeroes the local offsets so the crop
        // sits exactly on its spawn point.
        cropObj.transform.SetParent(spawn, false);
        cropObj.transform.localPosition = Vector3.zero;
        cropObj.transform.localRotation = Quaternion.identity;

        instancePlotData.RegisterCrop(slot, cropType);
        if (slot >= gardenQuestCrops.Length)
            System.Array.Resize(ref gardenQuestCrops, slot + 1);
        gardenQuestCrops[slot] = CecilGardenQuest.RecordPlanted(cropType);
        CecilMeetupQuests.Record("plant");
        soundManager.Instance?.PlaySFX("SeedPlant");
        Debug.Log("Filled: " + instancePlotData.filledAmount + " / " + instancePlotData.maxFill);

        // A full plot starts growing at once. A partly filled plot waits for OnClosePlotUI.
        if (instancePlotData.filledAmount >= instancePlotData.maxFill)
            BeginFullPlotLock();
        SaveFarm();
        return true;
    }

    // ============================================================
    // GROWTH
    // ============================================================

    void BeginFullPlotLock()
    {
        // The guards keep a second growth coroutine from starting, and keep an empty or already
        // ripe plot from locking.
        if (growthCoroutine != null || instancePlotData == null
            || instancePlotData.filledAmount == 0
            || instancePlotData.canHarvest) return;
        // Only a fresh start resets progress. A restored or re-enabled timer keeps its elapsed
        // time.
        if (!hasStartedFullTimer) growthElapsed = 0f;
        hasStartedFullTimer = true;
        instancePlotData.isLocked = true;
        growthCoroutine = StartCoroutine(GrowCrops());
    }

    IEnumerator GrowCrops()
    {
        float duration = Mathf.Max(0f, instancePlotData.lockDuration);
        FarmPlotLockHandler handler = GetComponent<FarmPlotLockHandler>();
        // The first tick happens on the next frame.
        yield return null;
        while (growthElapsed < duration)
        {
            // Checked every frame, so drying at any point during growth ends it and clears the
            // plot.
            if (instancePlotData.currentWaterLevel <= 0f)
            {
                KillDryCrops();
                yield break;
            }

            float before = growthElapsed;
            growthElapsed += Time.deltaTime;
            // Fires once, on the frame that crosses the midpoint. For example, with a 600-second
            // duration this is the frame where elapsed passes 300.
            if (before < duration * 0.5f && growthElapsed >= duration * 0.5f)
                CardenSfx.Play(CardenSfxId.PlantCropHalfway, transform.position);
            if (handler != null) handler.SetGrowthProgress(growthElapsed, duration, true);
            yield return null;
        }

        if (instancePlotData.currentWaterLevel <= 0f)
        {
            KillDryCrops();
            yield break;
        }

        instancePlotData.isLocked = false;
        // The plot is only marked ripe if crops are still planted when the timer ends.
        instancePlotData.canHarvest = instancePlotData.filledAmount > 0;
        if (instancePlotData.canHarvest)
            CardenSfx.Play(CardenSfxId.PlantCropFinished, transform.position);
        hasStartedFullTimer = false;
        growthCoroutine = null;
        if (handler != null) handler.SetGrowthProgress(duration, duration, false);
    }

    void ClearCropVisuals()
    {
        // Destroy spawned crops
        if (spawnPoints == null) return;

        foreach (Transform slot in spawnPoints)
        {
            if (slot != null)
            {
                // Iterates backward because children are removed. Each child is deactivated first
                // so it disappears this frame, before Destroy takes effect.
                for (int j = slot.childCount - 1; j >= 0; j--)
                {
                    GameObject child = slot.GetChild(j).gameObject;
                    child.SetActive(false);
                    Destroy(child);
                }
            }
        }
    }

    /// <summary>
    /// Acts only at zero water. The death sounds play only when crops are lost, but growth, quest
    /// flags, crops, visuals and the progress display are reset in every case.
    /// </summary>
    void KillDryCrops()
    {
        if (instancePlotData == null || instancePlotData.currentWaterLevel > 0f)
            return;
        if (instancePlotData.filledAmount > 0)
        {
            CardenSfx.Play(CardenSfxId.CropDryDeath, transform.position);
            CardenSfx.Play(CardenSfxId.CropDryWindGust, transform.position, 0.5f);
        }
        if (growthCoroutine != null) StopCoroutine(growthCoroutine);
        growthCoroutine = null;
        growthElapsed = 0f;
        hasStartedFullTimer = false;
        instancePlotData.isDry = true;
        System.Array.Clear(gardenQuestCrops, 0, gardenQuestCrops.Length);
        instancePlotData.ClearAllCrops();
        ClearCropVisuals();
        FarmPlotLockHandler handler = GetComponent<FarmPlotLockHandler>();
        if (handler != null)
            handler.SetGrowthProgress(0f, instancePlotData.lockDuration, false);
    }

    // HARVESTING
    public void TryHarvest()
    {
        TryCollectHarvest();
    }

    public bool TryCollectHarvest()
    {
        if (!isActiveAndEnabled) return false;

        // A dry plot loses its crops here instead of being harvested.
        if (instancePlotData != null && instancePlotData.currentWaterLevel <= 0f)
        {
            KillDryCrops();
            return false;
        }

        if (instancePlotData == null || instancePlotData.isLocked
            || !instancePlotData.canHarvest || instancePlotData.plantedCrops == null)
            return false;

        // quantities holds the totals to add per card. orderedCards keeps one entry per yielded
        // card, in slot order, for the notifications.
        var quantities = new System.Collections.Generic.Dictionary<CardID, int>();
        var orderedCards = new System.Collections.Generic.List<CardID>();
        foreach (CropType crop in instancePlotData.plantedCrops)
        {
            if (crop == CropType.None) continue;

            CardID card = instancePlotData.GetHarvestCard(crop);
            // A missing card aborts the whole harvest before anything is changed.
            if (card == null) return false;

            quantities.TryGetValue(card, out int quantity);
            quantities[card] = quantity + 1;
            orderedCards.Add(card);

            // A Mushroom also yields a bonus card.
            if (crop == CropType.Mushroom)
            {
                CardID bonus = CardManager.Instance != null
                    ? CardManager.Instance.GetCardById(73) : null;
                if (bonus == null) return false;
                quantities.TryGetValue(bonus, out int bonusQuantity);
                quantities[bonus] = bonusQuantity + 1;
                orderedCards.Add(bonus);
            }
        }

        // Every slot was empty, so there is nothing to harvest.
        if (quantities.Count == 0) return false;

        // All-or-nothing: do not mutate the plot if the player's permanent
        // inventory cannot accept every harvested card.
        foreach (var item in quantities)
        {
            if (!item.Key.CanAcceptQuantity(item.Value)) return false;
        }

        // Counts eligible quest-flagged crops before the flags are cleared below.
        int naturalMushroomHarvests = 0;
        for (int i = 0; i < instancePlotData.plantedCrops.Length
            && i < gardenQuestCrops.Length; i++)
        {
            if (gardenQuestCrops[i] && CecilGardenQuest.EligibleCrop(
                instancePlotData.plantedCrops[i]))
                naturalMushroomHarvests++;
        }
        // The plot is cleared before rewards are granted. Any check that could fail has already
        // passed.
        System.Array.Clear(gardenQuestCrops, 0, gardenQuestCrops.Length);
        instancePlotData.ClearAllCrops();
        hasStartedFullTimer = false;
        ClearCropVisuals();

        foreach (var item in quantities)
        {
            item.Key.AddAcquiredQuantity(item.Value);
            CardenLootRewards.AwardCard(item.Key, item.Value);
            if (item.Key.idNumber != 73)
                AchievementManager.Instance?.IncrementByType(
                    AchievementData.AchievementType.Gardening, item.Value);
            // The bonus card must not count as an independently harvested crop.
            if (item.Key.idNumber != 73)
                CardenEarningEvents.CropHarvested(item.Key);
        }

        CecilGardenQuest.RecordHarvest(naturalMushroomHarvests);
        if (HarvestPoofPrefab != null)
            Instantiate(HarvestPoofPrefab,
                transform.position + Vector3.up * 0.25f, Quaternion.identity);
        // Notifications are shown one at a time, half a second apart.
        StartCoroutine(DisplayHarvestNotifications(orderedCards));
        soundManager.Instance?.PlaySFX("Harvest");
        SaveFarm();
        return true;
    }

    IEnumerator DisplayHarvestNotifications(System.Collections.Generic.List<CardID> cards)
    {
        // Display a notification for every harvested card.
        foreach (CardID card in cards)
        {
            if (NotificationManager.Instance != null)
                NotificationManager.Instance.NotifyCard(card);

            yield return new WaitForSeconds(0.5f);
        }
    }

    // ============================================================
    // WATER
    // ============================================================

    void StartWaterDrainage()
    {
        // Only one drain loop runs. While it runs, BeginRain and the watering calls only change
        // the flags it reads.
        if (waterDrainCoroutine == null && instancePlotData != null && isActiveAndEnabled)
            waterDrainCoroutine = StartCoroutine(UpdateWater());
    }

    IEnumerator UpdateWater()
    {
        while (true)
        {
            // The dry check runs both before and after the level is updated. A plot left at zero
            // still loses newly present crops.
            if (instancePlotData.currentWaterLevel <= 0f && instancePlotData.filledAmount > 0)
                KillDryCrops();

            // With rate ≈ 0.167: rain alone gives +0.167, watering alone gives 0 + 0.5 = +0.5,
            // rain plus watering gives +0.667, and neither gives −0.167 per second.
            float rate = maxWaterLevel / fullDrainTime;
            float delta = isRaining ? rate : (isBeingWatered ? 0f : -rate);
            if (isBeingWatered) delta += rate * 3f;
            instancePlotData.currentWaterLevel = Mathf.Clamp(instancePlotData.currentWaterLevel + delta * Time.deltaTime, 0f, maxWaterLevel);
            instancePlotData.isDry = instancePlotData.currentWaterLevel <= 0f;
            if (instancePlotData.isDry && instancePlotData.filledAmount > 0)
                KillDryCrops();

            yield return null;
        }
    }

    public void BeginRain() { isRaining = true; StartWaterDrainage(); }
    public void EndRain() { isRaining = false; StartWaterDrainage(); }

    public void StartWaterCan() { isBeingWatered = true; StartWaterDrainage(); }
    public void StopWaterCan() { isBeingWatered = false; StartWaterDrainage(); }

    public bool TryAddWater(float amount)
    {
        // Rejects zero, negative, NaN or infinite amounts, and refuses when the plot is already
        // full.
        if (instancePlotData == null || !isActiveAndEnabled || float.IsNaN(amount)
            || float.IsInfinity(amount) || amount <= 0f
            || instancePlotData.currentWaterLevel >= maxWaterLevel) return false;

        // Crops on a dried-out plot are killed before water is added, so watering cannot revive
        // them.
        if (instancePlotData.currentWaterLevel <= 0f && instancePlotData.filledAmount > 0)
            KillDryCrops();
        instancePlotData.currentWaterLevel = Mathf.Clamp(
            instancePlotData.currentWaterLevel + amount, 0f, maxWaterLevel);
        instancePlotData.isDry = instancePlotData.currentWaterLevel <= 0f;

        soundManager.Instance?.PlaySFX("WateringPour");
        if (instancePlotData.filledAmount > 0) CecilMeetupQuests.Record("water");
        if (wateringCan != null) wateringCan.Play(true);
        // Restarting the stop timer keeps the particles running for the length of the latest pour.
        if (waterStopCoroutine != null) StopCoroutine(waterStopCoroutine);
        waterStopCoroutine = StartCoroutine(PlayWaterStop());
        SaveFarm();
        return true;
    }

    public void OnClosePlotUI()
    {
        // Start the growth cycle once at least one crop is planted.
        if (instancePlotData == null || instancePlotData.filledAmount <= 0
            || instancePlotData.isLocked || instancePlotData.canHarvest)
            return;

        BeginFullPlotLock();
        SaveFarm();
    }

    public bool CanOpenPlot()
    {
        if (instancePlotData == null) return false;

        // A growing plot cannot be opened. Opening a plot also saves it.
        if (instancePlotData.isLocked)
            return false;

        SaveFarm();
        return true;
    }

    // Interaction
    /// <summary>
    /// Harvests a ready plot and otherwise opens the normal planting/watering hand.
    /// </summary>
    public void Interact()
    {
        if (instancePlotData == null) return;
        // A ripe plot is harvested. Otherwise the planting hand opens only when CanOpenPlot allows
        // it.
        if (instancePlotData.canHarvest && !instancePlotData.isLocked)
            TryHarvest();
        else if (CanOpenPlot())
            CardManager.Instance.openFinalRowPlotHand();
    }

    IEnumerator PlayWaterStop()
    {
        // If the pour sound or its clip cannot be found, the particles stop at once instead of
        // after a wait.
        var sound = soundManager.Instance?.sounds?.Find(s => s.groupId == "WateringPour");
        if (sound == null || sound.clip == null)
        {
            waterStopCoroutine = null;
            if (wateringCan != null) wateringCan.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            yield break;
        }
        // Waits the clip length divided by its pitch, with pitch floored at 0.1. A 2-second clip
        // at pitch 2 waits 1 second.
        yield return new WaitForSeconds(sound.clip.length / Mathf.Max(0.1f, sound.pitch));
        waterStopCoroutine = null;
        if (wateringCan != null) wateringCan.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        // The WateringCanStart cue is only played if the plot is still active after the wait.
        if (isActiveAndEnabled)
            CardenSfx.Play(CardenSfxId.WateringCanStart, transform.position, 0.5f);
    }
}
