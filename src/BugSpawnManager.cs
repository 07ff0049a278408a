/*
 * Keeps one live field of bugs for the current zone and parks other zones' bugs inactive in
 * per-zone sleeping records. Zone entry and exit pick the current zone, which is the most recently
 * entered zone still occupied. A switch puts the old zone's bugs to sleep before the new zone's
 * sleeping bugs are revalidated and woken, and the zone is refilled when its environment changed.
 * Day/night and weather events remove bugs that are no longer eligible, both live and sleeping,
 * then top the live field back up to the population target. Catches draw on a per-zone budget that
 * allows two replacement spawns per day/night period; later catches lower the target. spawnedBugs
 * and spawnData are kept in step, and a bug counts as live only while it is active in the
 * hierarchy.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

public class BugSpawnManager : MonoBehaviour
{
    /// <summary>
    /// Set in Awake, or claimed in OnEnable when it is still null; cleared in OnDestroy only by the
    /// owner.
    /// </summary>
    public static BugSpawnManager Instance { get; private set; }

    /// <summary>
    /// Passed to BugData.CanSpawn as its third argument on every eligibility check.
    /// </summary>
    public bool demoOnly = true;

    private readonly List<GameObject> spawnedBugs = new();
    /// <summary>
    /// Live bugs that lack an entry here are destroyed by the day/night handler and are not put to
    /// sleep by SuspendCurrentArea.
    /// </summary>
    private readonly Dictionary<GameObject, BugData> spawnData = new();
    /// <summary>
    /// Kept in entry order; the last entry becomes the current zone when the current one is exited.
    /// </summary>
    private readonly List<ZoneTrigger> occupiedZones = new();
    /// <summary>
    /// Emptied whenever the period flips between day and night, so every zone starts a fresh
    /// budget.
    /// </summary>
    private readonly Dictionary<ZoneTrigger, CatchBudget> catchBudgets = new();
    private readonly Dictionary<ZoneTrigger, AreaPopulation> areaPopulations = new();

    /// <summary>A successful catch may be compensated at most twice for the current day/night period.</summary>
    private sealed class CatchBudget
    {
        /// <summary>
        /// Counts replacement attempts; NotifyBugCaught stops at 2, and CatchRerollsRemaining
        /// reports 2 minus this value.
        /// </summary>
        public int rollsUsed;
        /// <summary>
        /// Subtracted from bugCap. With bugCap 5 and three catches in one period, the first two are
        /// rolled, leaving the count at 0, while the third leaves it at 1 and the target at 4. A
        /// failed roll keeps its slot empty as well.
        /// </summary>
        public int emptyCatchSlots;
    }

    /// <summary>Bugs parked inactive while their area is not the current one.</summary>
    private sealed class AreaPopulation
    {
        public readonly Dictionary<GameObject, BugData> sleeping = new();
        /// <summary>
        /// Starts true so that the first wake of an area fills it.
        /// </summary>
        public bool needsEnvironmentRefresh = true;
    }
    private Coroutine weatherRefresh;
    /// <summary>
    /// An inactive parent used only during instantiation, created lazily under this manager.
    /// </summary>
    private Transform spawnStagingRoot;
    /// <summary>
    /// Null until the first period is recorded; that first recording never clears budgets.
    /// </summary>
    private bool? budgetIsDay;
    public ZoneTrigger currentZone;
    public lightingManager lightingManagerScript;

    void Awake()
    {
        // Only one spawn owner may exist.
        if (Instance != null && Instance != this)
        {
            // A duplicate manager removes its whole GameObject, not just this component.
            Destroy(gameObject);
            return;
        }
        Instance = this;
    }

    void OnEnable()
    {
        if (Instance == null) Instance = this;
        // A non-owner subscribes to nothing and spawns nothing.
        if (Instance != this) return;
        WeatherLogic.OnWeatherChanged += HandleWeatherChanged;
        lightingManager.OnDayNightChanged += HandleDayNightChanged;

        if (currentZone != null)
        {
            // SuspendCurrentArea keeps currentZone, so re-enabling wakes the bugs that OnDisable
            // put to sleep.
            SpawnBugs(currentZone);
        }
    }

    void OnDisable()
    {
        WeatherLogic.OnWeatherChanged -= HandleWeatherChanged;
        lightingManager.OnDayNightChanged -= HandleDayNightChanged;
        CancelWeatherRefresh();
        // Bugs sleep rather than being destroyed, so a later OnEnable can restore the same field.
        SuspendCurrentArea();
    }

    void OnDestroy()
    {
        // Sleeping bugs are unparented scene objects, so they are destroyed explicitly alongside
        // the live ones.
        DespawnBugs();
        foreach (AreaPopulation area in areaPopulations.Values)
        {
            foreach (GameObject sleeping in area.sleeping.Keys)
            {
                if (sleeping != null) Destroy(sleeping);
            }
        }
        areaPopulations.Clear();
        if (Instance == this) Instance = null;
    }

    public void ZoneEntered(ZoneTrigger zone)
    {
        // Entries are ignored while the manager is disabled, so occupiedZones only tracks zones
        // entered while it runs.
        if (zone == null || !isActiveAndEnabled) return;
        // Re-entering a zone that is already listed keeps its original place in the order.
        if (!occupiedZones.Contains(zone)) occupiedZones.Add(zone);

        // The newest entered zone owns the field, while older areas keep their bugs asleep.
        if (currentZone != zone)
        {
            CancelWeatherRefresh();
            // Must run before currentZone is reassigned, because SuspendCurrentArea reads
            // currentZone to find the area to fill.
            SuspendCurrentArea();
            currentZone = zone;
        }
        // Runs even when the zone is already current; it then wakes nothing and only refills if
        // the area is flagged.
        SpawnBugs(zone);
    }

    public void ZoneExited(ZoneTrigger zone)
    {
        occupiedZones.Remove(zone);
        // Also drops zones that were destroyed or disabled without reporting an exit.
        occupiedZones.RemoveAll(z => z == null || !z.isActiveAndEnabled);
        if (currentZone != zone) return;

        CancelWeatherRefresh();
        SuspendCurrentArea();
        // For example, after entering A and then B, exiting B makes A current and wakes A's
        // sleeping bugs.
        currentZone = occupiedZones.Count > 0 ? occupiedZones[occupiedZones.Count - 1] : null;
        if (currentZone != null && isActiveAndEnabled) SpawnBugs(currentZone);
    }

    private void CancelWeatherRefresh()
    {
        if (weatherRefresh != null) StopCoroutine(weatherRefresh);
        weatherRefresh = null;
    }

    private void HandleWeatherChanged()
    {
        CancelWeatherRefresh();
        // Sleeping areas are revalidated at once; the live field waits for the delayed refresh.
        RefreshSleepingAreas(lightingManagerScript == null || lightingManagerScript.isDaytime);
        if (currentZone != null && isActiveAndEnabled) weatherRefresh = StartCoroutine(RefreshBugsAfterWeather());
    }

    /// <summary>Waits briefly after a weather change before refreshing the current area.</summary>
    private IEnumerator RefreshBugsAfterWeather()
    {
        // Captured so that a zone switch during the wait drops this refresh.
        ZoneTrigger zone = currentZone;
        yield return new WaitForSeconds(0.25f);
        weatherRefresh = null;
        if (zone == null || currentZone != zone) yield break;
        // Reuses the day/night handler to prune and refill; with an unchanged isDay,
        // UpdateCatchPeriod keeps the budgets.
        HandleDayNightChanged(lightingManagerScript == null || lightingManagerScript.isDaytime);
    }

    private bool IsEligible(BugData data, bool isDay)
    {
        WeatherLogic.WeatherType weather = WeatherLogic.Instance != null
            ? WeatherLogic.Instance.CurrentWeather
            : WeatherLogic.WeatherType.Clear;
        // Null data is never eligible; with no weather instance, Clear is assumed.
        return data != null && data.CanSpawn(isDay, weather, demoOnly);
    }

    /// <summary>A change between day and night starts a fresh catch budget for every zone.</summary>
    private void UpdateCatchPeriod(bool isDay)
    {
        if (budgetIsDay.HasValue && budgetIsDay.Value != isDay) catchBudgets.Clear();
        budgetIsDay = isDay;
    }

    private CatchBudget GetCatchBudget(ZoneTrigger zone)
    {
        if (!catchBudgets.TryGetValue(zone, out CatchBudget budget))
        {
            catchBudgets[zone] = budget = new CatchBudget();
        }
        return budget;
    }

    /// <summary>Slots emptied by catches lower the population target instead of being refilled automatically.</summary>
    private int PopulationTarget(ZoneTrigger zone)
    {
        // For example, a cap of 3 with 5 empty slots gives 0 rather than a negative target.
        return Mathf.Max(0, zone.bugCap - GetCatchBudget(zone).emptyCatchSlots);
    }

    public int CatchRerollsRemaining(ZoneTrigger zone)
    {
        // A null zone reports 0. Otherwise a budget record is created for the zone if it has none.
        return zone == null ? 0 : Mathf.Max(0, 2 - GetCatchBudget(zone).rollsUsed);
    }

    /// <summary>Removes a caught bug from the field and, while rerolls remain, spawns a replacement.</summary>
    public void NotifyBugCaught(GameObject caughtOwner)
    {
        if (caughtOwner == null || currentZone == null || !isActiveAndEnabled) return;

        GameObject source = null;
        foreach (GameObject bug in spawnedBugs)
        {
            if (bug == null) continue;
            // The reported object may be the bug's root or any of its descendants.
            if (bug == caughtOwner || caughtOwner.transform.IsChildOf(bug.transform))
            {
                source = bug;
                break;
            }
        }
        // Objects that are not registered field bugs are ignored, and the budget is left
        // untouched.
        if (source == null || !spawnData.ContainsKey(source)) return;

        spawnedBugs.Remove(source);
        spawnData.Remove(source);
        source.SetActive(false);
        // A reported root is only deactivated; the bug is destroyed here only when a child was
        // reported.
        if (source != caughtOwner) Destroy(source);

        bool isDay = lightingManagerScript == null || lightingManagerScript.isDaytime;
        // If the period flipped since the last recording, budgets reset before this catch is
        // charged.
        UpdateCatchPeriod(isDay);
        CatchBudget budget = GetCatchBudget(currentZone);
        budget.emptyCatchSlots++;
        // Once both rolls are used, the slot stays empty and the target drops by one.
        if (budget.rollsUsed >= 2) return;

        budget.rollsUsed++;
        budget.emptyCatchSlots--;
        // A failed replacement gives the slot back as empty, so the target still falls.
        if (!SpawnSingleBug(currentZone, isDay)) budget.emptyCatchSlots++;
    }

    /// <summary>Decides whether a bug of this kind may join the current zone's field.</summary>
    public bool CanSpawnInZone(BugData data, ZoneTrigger zone)
    {
        // Pruning first keeps dead or inactive entries from filling the count.
        PruneBugs();
        // Also gates RegisterZoneBug, so a new bug is counted against the target before it is
        // added to the list.
        return isActiveAndEnabled && zone != null && currentZone == zone
            && spawnedBugs.Count < PopulationTarget(zone)
            && zone.BugCategory != null
            && zone.BugCategory.possibleBugs != null
            && zone.BugCategory.possibleBugs.Contains(data)
            && IsEligible(data, lightingManagerScript == null || lightingManagerScript.isDaytime);
    }

    private void PruneBugs()
    {
        for (int i = spawnedBugs.Count - 1; i >= 0; i--)
        {
            GameObject bug = spawnedBugs[i];

            // Destroyed or inactive bugs do not count as live field population.
            if (bug == null || !bug.activeInHierarchy)
            {
                if (bug != null) spawnData.Remove(bug);
                spawnedBugs.RemoveAt(i);
            }
        }
    }

    private void HandleDayNightChanged(bool isDay)
    {
        UpdateCatchPeriod(isDay);
        RefreshSleepingAreas(isDay);
        if (currentZone == null) return;
        PruneBugs();

        // Remove bugs that are no longer eligible for the current time and weather.
        for (int i = spawnedBugs.Count - 1; i >= 0; i--)
        {
            GameObject bug = spawnedBugs[i];
            // After PruneBugs every entry is non-null and active; entries lacking data are removed
            // along with ineligible ones.
            if (!spawnData.TryGetValue(bug, out BugData data) || !IsEligible(data, isDay))
            {
                bug.SetActive(false);
                Destroy(bug);
                spawnData.Remove(bug);
                spawnedBugs.RemoveAt(i);
            }
        }

        FillZone(currentZone, isDay);
        // The flag is cleared because the field now reflects the current time and weather.
        GetAreaPopulation(currentZone).needsEnvironmentRefresh = false;
    }

    /// <summary>Creates the area's population record on first use.</summary>
    private AreaPopulation GetAreaPopulation(ZoneTrigger zone)
    {
        if (!areaPopulations.TryGetValue(zone, out AreaPopulation area))
        {
            areaPopulations[zone] = area = new AreaPopulation();
        }
        return area;
    }

    private void SuspendCurrentArea()
    {
        if (currentZone == null) return;
        AreaPopulation area = GetAreaPopulation(currentZone);
        PruneBugs();

        // Bugs marked for destruction are removed; only recognized field entries sleep with the area.
        for (int i = 0; i < spawnedBugs.Count; i++)
        {
            GameObject bug = spawnedBugs[i];
            // Bugs flagged for destruction in their runtime data are destroyed instead of being
            // kept.
            BugReactionLogic logic = bug.GetComponentInChildren<BugReactionLogic>(true);
            if (logic != null && logic.runtimeData != null && logic.runtimeData.shouldDestroy)
            {
                bug.SetActive(false);
                Destroy(bug);
                continue;
            }
            if (spawnData.TryGetValue(bug, out BugData data))
            {
                // The BugData travels with the bug, so it can be revalidated and re-registered on
                // waking.
                area.sleeping[bug] = data;
                if (logic != null) logic.SetAreaSuspended(true);
                bug.SetActive(false);
            }
        }
        // Both collections are emptied, including bugs that were neither kept nor destroyed, so
        // the field stays empty until the next SpawnBugs.
        spawnedBugs.Clear();
        spawnData.Clear();
    }

    private void RefreshSleepingAreas(bool isDay)
    {
        foreach (AreaPopulation area in areaPopulations.Values)
        {
            // Every area is flagged, even when nothing was removed, so it refills against the new
            // conditions when it wakes.
            area.needsEnvironmentRefresh = true;
            // Removals are collected first because the dictionary cannot change while it is
            // enumerated.
            List<GameObject> staleBugs = new();
            foreach (KeyValuePair<GameObject, BugData> pair in area.sleeping)
            {
                if (pair.Key == null || !IsEligible(pair.Value, isDay))
                {
                    if (pair.Key != null) Destroy(pair.Key);
                    staleBugs.Add(pair.Key);
                }
            }
            foreach (GameObject stale in staleBugs) area.sleeping.Remove(stale);
        }
    }

    private void SpawnBugs(ZoneTrigger zone)
    {
        bool isDay = lightingManagerScript == null || lightingManagerScript.isDaytime;
        // A period flip since the last recording revalidates every sleeping area before the
        // budgets reset.
        if (budgetIsDay.HasValue && budgetIsDay.Value != isDay) RefreshSleepingAreas(isDay);
        UpdateCatchPeriod(isDay);
        AreaPopulation area = GetAreaPopulation(zone);

        // Revalidate every sleeping bug against the present lighting and weather before waking it.
        foreach (KeyValuePair<GameObject, BugData> pair in area.sleeping)
        {
            GameObject bug = pair.Key;
            if (bug == null) continue;
            if (!IsEligible(pair.Value, isDay))
            {
                // Ineligible sleepers are destroyed rather than woken; the clear below drops their
                // entries.
                Destroy(bug);
                continue;
            }
            spawnedBugs.Add(bug);
            spawnData[bug] = pair.Value;
            BugReactionLogic logic = bug.GetComponentInChildren<BugReactionLogic>(true);
            // Suspension is lifted before activation, so the bug wakes unsuspended.
            if (logic != null) logic.SetAreaSuspended(false);
            bug.SetActive(true);
        }
        area.sleeping.Clear();

        // Refill the area when the environment changed while it slept.
        if (area.needsEnvironmentRefresh)
        {
            // Without the flag, the area keeps only what it had, and slots emptied by catches stay
            // empty.
            FillZone(zone, isDay);
            area.needsEnvironmentRefresh = false;
        }
    }

    private void FillZone(ZoneTrigger zone, bool isDay)
    {
        if (zone == null || zone.BugCategory == null || zone.BugCategory.possibleBugs == null) return;

        PruneBugs();
        int target = PopulationTarget(zone);
        int missing = Mathf.Max(0, target - spawnedBugs.Count);
        // For example, a target of 4 with 2 live bugs makes two attempts; failed attempts are not
        // retried.
        for (int i = 0; i < missing; i++) SpawnSingleBug(zone, isDay);
    }

    private bool SpawnSingleBug(ZoneTrigger zone, bool isDay)
    {
        if (zone == null || zone.BugCategory == null || zone.BugCategory.possibleBugs == null
            || zone.groundSpawnPoints == null || zone.groundSpawnPoints.Length == 0)
        {
            return false;
        }

        zone.PrepareSpawnPoints();
        List<BugData> candidates = new();
        List<List<Vector3>> candidatePositions = new();
        double totalWeight = 0d;
        foreach (BugData data in zone.BugCategory.possibleBugs)
        {
            if (!IsEligible(data, isDay)) continue;

            FlyingBugWander flyingWander = data.bugPrefab.GetComponentInChildren<FlyingBugWander>(true);
            // A prefab with an enabled FlyingBugWander gets no NavMesh check, even if it also
            // carries an agent.
            NavMeshAgent groundAgent = flyingWander != null && flyingWander.enabled
                ? null : data.bugPrefab.GetComponentInChildren<NavMeshAgent>(true);
            List<Vector3> positions = new();
            float queryRadius = BugSpacing.MeasureRadius(data.bugPrefab);
            foreach (Transform point in zone.groundSpawnPoints)
            {
                if (point == null || !zone.ContainsPosition(point.position)) continue;
                Vector3 candidate = point.position;
                if (!BugSpacing.IsClear(candidate, queryRadius, null, 1.5f)) continue;
                // Non-flying species need a grounded position; flying species keep the raw spawn
                // point.
                if (!data.isFlying && !GroundBugGrounding.TrySpawnPosition(candidate, out candidate)) continue;
                if (groundAgent == null)
                {
                    positions.Add(candidate);
                    continue;
                }

                NavMeshQueryFilter filter = new()
                {
                    agentTypeID = groundAgent.agentTypeID,
                    areaMask = groundAgent.areaMask
                };
                // The search radius is at least 0.5: an agent height of 0.4 gives 0.8, and a
                // height of 0.2 gives 0.5.
                if (!NavMesh.SamplePosition(candidate, out NavMeshHit hit,
                    Mathf.Max(0.5f, groundAgent.height * 2f), filter)) continue;
                Vector3 offset = groundAgent.transform.position - data.bugPrefab.transform.position;
                // Subtracting the agent's offset from the prefab root places the agent itself, not
                // the root, on the sampled point.
                Vector3 spawnPosition = hit.position - offset;
                // Zone and spacing are checked again because the NavMesh snap can move the point.
                if (zone.ContainsPosition(spawnPosition) && BugSpacing.IsClear(spawnPosition, queryRadius, null, 1.5f))
                {
                    positions.Add(spawnPosition);
                }
            }
            // A species with no legal position is skipped, and its weight is not added to the
            // total.
            if (positions.Count == 0) continue;

            candidates.Add(data);
            candidatePositions.Add(positions);
            totalWeight += data.SpawnWeight;
        }
        if (candidates.Count == 0) return false;

        // With weights 1 and 3 and pick 2.5, the first step leaves 1.5 and continues, while the
        // second leaves -1.5, so index 1 is chosen.
        double pick = Random.value * totalWeight;
        // The fallback covers a pick that never drops below zero, such as Random.value returning
        // 1, which leaves exactly 0 after every weight.
        int chosen = candidates.Count - 1;
        for (int i = 0; i < candidates.Count; i++)
        {
            pick -= candidates[i].SpawnWeight;
            if (pick >= 0d) continue;
            chosen = i;
            break;
        }
        BugData selected = candidates[chosen];
        List<Vector3> legalPositions = candidatePositions[chosen];

        GameObject bug = CreateZoneBug(selected.bugPrefab, legalPositions[Random.Range(0, legalPositions.Count)]);
        BugRuntimeSetup.Configure(bug, selected);
        // Registration can still reject and destroy the bug; its result is what this method
        // returns.
        return RegisterZoneBug(bug, selected, zone);
    }

    private GameObject CreateZoneBug(GameObject prefab, Vector3 position)
    {
        if (spawnStagingRoot == null)
        {
            GameObject staging = new GameObject("Bug Spawn Staging");
            staging.SetActive(false);
            staging.transform.SetParent(transform, false);
            spawnStagingRoot = staging.transform;
        }

        // An inactive parent keeps the clone inactive in the hierarchy, so agents can be disabled
        // before any of them becomes active.
        GameObject bug = Instantiate(prefab, position, prefab.transform.rotation, spawnStagingRoot);
        FlyingBugWander flyingWander = bug.GetComponentInChildren<FlyingBugWander>(true);
        if (flyingWander != null && flyingWander.enabled)
        {
            NavMeshAgent[] inactiveAgents = bug.GetComponentsInChildren<NavMeshAgent>(true);
            for (int i = 0; i < inactiveAgents.Length; i++) inactiveAgents[i].enabled = false;
        }
        // Unparenting while keeping the world position activates the bug where it was placed.
        bug.transform.SetParent(null, true);
        return bug;
    }

    public bool RegisterZoneBug(GameObject bug, BugData data, ZoneTrigger zone)
    {
        if (bug == null) return false;
        // Rejects a zone that is not current or is full, a species outside the zone's category, an
        // ineligible species and a position outside the zone.
        if (!CanSpawnInZone(data, zone) || !zone.ContainsPosition(bug.transform.position))
        {
            bug.SetActive(false);
            Destroy(bug);
            return false;
        }
        if (!spawnedBugs.Contains(bug)) spawnedBugs.Add(bug);
        spawnData[bug] = data;

        // Keep the bug inside its zone.
        BugZoneBoundary boundary = bug.GetComponent<BugZoneBoundary>();
        if (boundary == null) boundary = bug.AddComponent<BugZoneBoundary>();
        // Initialize runs on every registration, so a reused boundary is pointed at this zone.
        boundary.Initialize(zone);
        return true;
    }

    private void DespawnBugs()
    {
        foreach (GameObject bug in spawnedBugs)
        {
            if (bug == null) continue;
            // Object.Destroy is deferred; deactivate immediately so an re-entry's activeInHierarchy pruning does
            // not still see a dying field instance as live population.
            bug.SetActive(false);
            Destroy(bug);
        }
        spawnedBugs.Clear();
        spawnData.Clear();
    }

    /// <summary>
    /// Counts the active field population per species name. The dictionary is caller-owned so it can be reused
    /// between calls.
    /// </summary>
    public int ReadActiveBugCounts(Dictionary<string, int> counts)
    {
        // The caller's previous counts are discarded before counting.
        counts.Clear();
        int total = 0;
        foreach (GameObject bug in spawnedBugs)
        {
            if (bug == null || !bug.activeInHierarchy) continue;

            string name = spawnData.TryGetValue(bug, out BugData data) && data != null
                ? (string.IsNullOrWhiteSpace(data.bugName) ? data.name : data.bugName)
                : "Unknown insect";
            // A name seen for the first time starts at 0, because TryGetValue leaves the default.
            counts.TryGetValue(name, out int count);
            counts[name] = count + 1;
            total++;
        }
        return total;
    }
}
