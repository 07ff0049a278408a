/*
 * Tracks how much dirt, clay, branch and log a pre-final farm plot has received and swaps it for
 * its finished prefab once the requirements are met. Awake builds a per-instance copy of the base
 * data so that deposits never alter the shared asset, then binds the stat labels and slider and
 * refreshes them. Each AddX call goes through AddMaterial, which caps the stored count, plays a
 * sound, refreshes the UI, checks for completion and saves. On completion ReplaceWithFinalPlot
 * spawns the prefab in place, hands the save to it and destroys this object.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class farmPlotBuildStats : MonoBehaviour
{
    public FarmPlotConstructionScriptable baseData;
    public FarmPlotConstructionScriptable containerData;

    public TextMeshProUGUI stat1;
    public TextMeshProUGUI stat2;
    public TextMeshProUGUI stat3;

    [SerializeField] private Slider dirtSlider;

    public bool hasSpawnedPostBuildObj = false;
    /// <summary>
    /// True only when Awake created containerData, so OnDestroy frees that runtime instance and
    /// never an assigned asset.
    /// </summary>
    private bool ownsContainerData;

    void Awake()
    {
        // With both missing there is nothing to copy from; containerData stays null and every
        // later method returns early on that check.
        if (containerData == null && baseData == null)
        {
            Debug.LogError("baseData is missing on: " + gameObject.name);
            return;
        }

        if (containerData == null)
        {
            // A fresh instance is filled from baseData field by field, so later counts change only
            // this copy.
            containerData = ScriptableObject.CreateInstance<FarmPlotConstructionScriptable>();
            ownsContainerData = true;

            // Copy everything from base once
            containerData.buildPackRow = baseData.buildPackRow;
            containerData.buildPackPot = baseData.buildPackPot;
            containerData.buildPackBed = baseData.buildPackBed;

            containerData.Dirt = baseData.Dirt;
            containerData.Clay = baseData.Clay;
            containerData.Log = baseData.Log;
            containerData.Branch = baseData.Branch;
            containerData.RequiredDirt = baseData.RequiredDirt;
            containerData.RequiredClay = baseData.RequiredClay;
            containerData.RequiredLog = baseData.RequiredLog;
            containerData.RequiredBranch = baseData.RequiredBranch;

            containerData.NeedsDirt = baseData.NeedsDirt;
            containerData.NeedsClay = baseData.NeedsClay;
            containerData.NeedsLog = baseData.NeedsLog;
            containerData.NeedsBranch = baseData.NeedsBranch;

            containerData.isPreFinalRowPlot = baseData.isPreFinalRowPlot;
            containerData.isPreFinalPotPlot = baseData.isPreFinalPotPlot;
            containerData.isPreFinalBedPlot = baseData.isPreFinalBedPlot;
        }
        
        // Recorded once; a containerData that already carries a rotation keeps it.
        if (!containerData.hasInitialRotation)
        {
            containerData.initialWorldRotation = transform.rotation;
            containerData.hasInitialRotation = true;
        }

        AssignTMPLabelsFrom(transform);
        // Runs after label binding, so its total-based slider range replaces the dirt-only range
        // set there.
        UpdateDirtUI();
    }

    // Call this on every incoming container push/pull
    // Returns false if nothing was taken
    public bool AddDirt(int amount = 1)
    {
        return AddMaterial("Dirt", amount);
    }

    public bool AddClay(int amount = 1)
    {
        return AddMaterial("Clay", amount);
    }

    public bool AddBranch(int amount = 1)
    {
        return AddMaterial("Branch", amount);
    }

    public bool AddLog(int amount = 1)
    {
        return AddMaterial("Log", amount);
    }

    /// <summary>
    /// Row takes precedence over pot, and pot over bed, when more than one flag is set. A null
    /// result means there is no finished plot to build toward, and AddMaterial then refuses
    /// deposits.
    /// </summary>
    public GameObject FinalPrefab
    {
        get
        {
            if (containerData == null) return null;

            if (containerData.isPreFinalRowPlot) return containerData.buildPackRow;
            if (containerData.isPreFinalPotPlot) return containerData.buildPackPot;
            if (containerData.isPreFinalBedPlot) return containerData.buildPackBed;

            return null;
        }
    }

    public bool AddMaterial(string material, int amount = 1)
    {
        if (containerData == null || amount <= 0) return false;
        // Deposits are refused after completion, while disabled, or when no final prefab is
        // resolved.
        if (hasSpawnedPostBuildObj || !isActiveAndEnabled || FinalPrefab == null) return false;

        switch (material)
        {
            case "Dirt":
                // Returns false without any change when the material is not needed or is already
                // full.
                if (!containerData.NeedsDirt || containerData.Dirt >= containerData.RequiredDirt) return false;
                // The sum is done in long and capped at the requirement, so a huge amount cannot
                // overflow int. With Dirt 3, RequiredDirt 5 and amount 4, Dirt becomes 5 and
                // NeedsDirt turns false.
                containerData.Dirt = (int)System.Math.Min(containerData.RequiredDirt, (long)containerData.Dirt + amount);
                containerData.NeedsDirt = containerData.Dirt < containerData.RequiredDirt;
                break;

            case "Clay":
                if (!containerData.NeedsClay || containerData.Clay >= containerData.RequiredClay) return false;
                containerData.Clay = (int)System.Math.Min(containerData.RequiredClay, (long)containerData.Clay + amount);
                containerData.NeedsClay = containerData.Clay < containerData.RequiredClay;
                break;

            case "Branch":
                if (!containerData.NeedsBranch || containerData.Branch >= containerData.RequiredBranch) return false;
                containerData.Branch = (int)System.Math.Min(containerData.RequiredBranch, (long)containerData.Branch + amount);
                containerData.NeedsBranch = containerData.Branch < containerData.RequiredBranch;
                break;

            case "Log":
                if (!containerData.NeedsLog || containerData.Log >= containerData.RequiredLog) return false;
                containerData.Log = (int)System.Math.Min(containerData.RequiredLog, (long)containerData.Log + amount);
                containerData.NeedsLog = containerData.Log < containerData.RequiredLog;
                break;

            default:
                return false;
        }

        if (material == "Dirt")
        {
            CardenSfx.PlayDirtDeposit(transform.position);
        }
        else
        {
            CardenSfx.Play(CardenSfxId.CardCollected, transform.position);
        }

        UpdateDirtUI();
        CheckForCompletion();
        // Completion sets the flag and passes saving to CompleteInto, so the regular save runs
        // only while the plot is still unfinished.
        if (!hasSpawnedPostBuildObj)
        {
            GetComponentInParent<FarmPlotSave>()?.SaveNow();
        }
        return true;
    }

    private void CheckForCompletion()
    {
        if (hasSpawnedPostBuildObj) return;
        
        if (containerData == null)
        {
            return;
        }

        if (!containerData.IsComplete())
        {
            return;
        }

        ReplaceWithFinalPlot();
    }

    void OnDestroy()
    {
        // Frees only the runtime copy made in Awake; an assigned containerData is left alone.
        if (ownsContainerData && containerData != null)
        {
            Destroy(containerData);
        }
    }

    private void ReplaceWithFinalPlot()
    {
        GameObject prefabToSpawn = null;

        if (containerData.isPreFinalRowPlot)
            prefabToSpawn = containerData.buildPackRow;
        else if (containerData.isPreFinalPotPlot)
            prefabToSpawn = containerData.buildPackPot;
        else if (containerData.isPreFinalBedPlot)
            prefabToSpawn = containerData.buildPackBed;

        if (prefabToSpawn == null)
        {
            Debug.LogError("No final prefab assigned for plot: " + gameObject.name);
            return;
        }

        // The flag is set before spawning, so any deposit that arrives during the swap is
        // rejected.
        hasSpawnedPostBuildObj = true;
        GetComponent<FarmChestPresentation>()?.PlayCompletion();

        Vector3 spawnPos = transform.position;
        Quaternion spawnRot = transform.rotation;
        Transform spawnParent = transform.parent;

        GameObject newPlot = Instantiate(prefabToSpawn, spawnPos, spawnRot, spawnParent);
        // Copies the local scale as well, since Instantiate sets only position, rotation and
        // parent.
        newPlot.transform.localScale = transform.localScale;
        GetComponentInParent<FarmPlotSave>()?.CompleteInto(newPlot);

        // Clears the tool's target when it points at this plot, so the tool does not keep the
        // object being destroyed.
        if (ToolSystem.Instance != null && ToolSystem.Instance.collidingObj == gameObject)
        {
            ToolSystem.Instance.clearCollidingAssignments();
        }

        // Deactivation hides the plot at once, because Destroy takes effect only at the end of the
        // frame.
        gameObject.SetActive(false);
        Destroy(gameObject);
    }

    public void UpdateDirtUI()
    {
        if (containerData == null) return;

        if (stat1 != null)
            stat1.text = $"{containerData.Dirt} / {containerData.RequiredDirt}";

        // The second label shows clay when clay is required, and branches otherwise.
        if (stat2 != null)
            stat2.text = containerData.RequiredClay > 0
                ? $"{containerData.Clay} / {containerData.RequiredClay}"
                : $"{containerData.Branch} / {containerData.RequiredBranch}";

        if (stat3 != null)
            stat3.text = $"{containerData.Log} / {containerData.RequiredLog}";

        if (dirtSlider != null)
        {
            // The slider spans the summed requirement, with a floor of 1 so an all-zero
            // requirement still gives a valid range. With 5 dirt and 3 logs required and 2 dirt
            // and 1 log added, it reads 3 of 8.
            dirtSlider.maxValue = Mathf.Max(
                1,
                containerData.RequiredDirt + containerData.RequiredClay + containerData.RequiredBranch + containerData.RequiredLog);
            dirtSlider.value = containerData.Dirt + containerData.Clay + containerData.Branch + containerData.Log;
        }
    }

    public void AssignTMPLabelsFrom(Transform root)
    {
        var allTMPs = root.GetComponentsInChildren<TextMeshProUGUI>(true);

        foreach (var tmp in allTMPs)
        {
            // Matches by exact object name, inactive children included; with duplicate names the
            // last one found wins.
            switch (tmp.name)
            {
                case "Stat1":
                    stat1 = tmp;
                    break;

                case "Stat2":
                    stat2 = tmp;
                    break;

                case "Stat3":
                    stat3 = tmp;
                    break;
            }
        }

        var sliders = root.GetComponentsInChildren<Slider>(true);
        dirtSlider = null;

        // A slider named MainGrowSlider wins even if it is found later; otherwise the first slider
        // found is used.
        foreach (var slider in sliders)
        {
            if (slider.name == "MainGrowSlider")
            {
                dirtSlider = slider;
                break;
            }

            if (dirtSlider == null)
            {
                dirtSlider = slider;
            }
        }

        if (dirtSlider != null && containerData != null)
        {
            dirtSlider.wholeNumbers = true;
            dirtSlider.minValue = 0;
            // Sets a dirt-only range; UpdateDirtUI later replaces it with the total of all
            // requirements.
            dirtSlider.maxValue = Mathf.Max(1, containerData.RequiredDirt);
            dirtSlider.value = Mathf.Clamp(containerData.Dirt, 0, containerData.RequiredDirt);
        }
    }
}
