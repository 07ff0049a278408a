using UnityEngine;

/// <summary>
/// Construction progress and build-pack prefabs for one plot, kept on the asset and shared by every
/// user of it.
/// </summary>
[CreateAssetMenu(fileName = "FarmPlotConstructionScriptable", menuName = "Scriptable Objects/FarmPlotConstructionScriptable")]
public class FarmPlotConstructionScriptable : ScriptableObject
{
    public GameObject buildPackRow;
    public GameObject buildPackPot;
    public GameObject buildPackBed;

    public int Dirt;
    public int Branch;
    public int Clay;
    public int Log;

    public int RequiredDirt;
    public int RequiredBranch;
    public int RequiredClay;
    public int RequiredLog;

    public bool NeedsDirt;
    public bool NeedsBranch;
    public bool NeedsClay;
    public bool NeedsLog;

    /// <summary>
    /// Flag used if this is a stage with row, important for replacement.
    /// </summary>
    public bool isPreFinalRowPlot;
    /// Flag used if this is a stage with pot, important for replacement.
    public bool isPreFinalPotPlot;
    /// Flag used if this is a stage with bed, important for replacement.
    public bool isPreFinalBedPlot;

    public Quaternion initialWorldRotation;
    public bool hasInitialRotation;

    /// <summary>
    /// Called to check if it is fully built for replacement logic
    /// </summary>
    /// <returns></returns>
    public bool IsFullyBuilt()
    {
        // Only the Needs flags count here; collected amounts are ignored, unlike IsComplete.
        return !NeedsDirt && !NeedsClay && !NeedsLog && !NeedsBranch;
    }

    // <summary>
    /// When called will add every material wanted by the object.
    /// </summary>
    public void AddAll()
    {
        if (IsComplete())
        {
            Debug.Log("Construction already complete.");
            return;
        }

        if (NeedsDirt && Dirt < RequiredDirt)
            Dirt++;

        if (NeedsBranch && Branch < RequiredBranch)
            Branch++;

        if (NeedsClay && Clay < RequiredClay)
            Clay++;

        if (NeedsLog && Log < RequiredLog)
            Log++;

        if (IsComplete())
        {
            Debug.Log("Construction now complete.");
        }
    }

    /// <summary>
    /// An unneeded material is skipped; with no needs at all this returns true.
    /// </summary>
    public bool IsComplete()
    {
        if (NeedsDirt && Dirt < RequiredDirt)
            return false;

        if (NeedsBranch && Branch < RequiredBranch)
            return false;

        if (NeedsClay && Clay < RequiredClay)
            return false;

        if (NeedsLog && Log < RequiredLog)
            return false;

        return true;
    }

    // Reset for re-building
    public void ResetProgress()
    {
        Dirt = 0;
        Branch = 0;
        Clay = 0;
        Log = 0;
    }

    /// <summary>
    /// When called will replace the current prefab object with the build packs.
    /// </summary>
    // Complete and replace object.
    public void CompleteAndReplace()
    {
        GameObject replacementPrefab = null;


        // The if statements check the flags, and the spawn a set prefab based on the currently active flag.
        if (isPreFinalRowPlot)
        {
            replacementPrefab = buildPackRow;
        }
        else if (isPreFinalPotPlot)
        {
            replacementPrefab = buildPackPot;
        }
        else if (isPreFinalBedPlot)
        {
            replacementPrefab = buildPackBed;
        }

        //If there's no prefab for the if statement, then an ERROR logs.
        if (replacementPrefab == null)
        {
            Debug.LogError("No build pack prefab assigned for this type!");
            return;
        }

        // ---- 1. Store the transform data from collidingObj ----
        GameObject oldObj = FarmToolSystem.Instance.collidingObj;
        Vector3 pos = oldObj.transform.position;
        Quaternion rot = oldObj.transform.rotation;
        Transform parent = oldObj.transform.parent;

        // ---- 2. Retrieve the container reference BEFORE destroying ----
        farmPlotBuildStats oldStats = oldObj.GetComponent<farmPlotBuildStats>();
        // The container is read before Destroy so the new object can keep the same progress data.
        FarmPlotConstructionScriptable preservedContainer = oldStats?.containerData;

        // Destroy the original object
        Destroy(oldObj);

        // ---- 3. Instantiate the new prefab ----
        GameObject newObj = Instantiate(replacementPrefab, pos, rot, parent);

        // ---- 4. Assign the preserved container to the new prefab ----
        farmPlotBuildStats newStats = newObj.GetComponent<farmPlotBuildStats>();
        // Labels are rebound only when both the new stats component and a preserved container
        // exist.
        if (newStats != null && preservedContainer != null)
        {
            newStats.containerData = preservedContainer;
            newStats.AssignTMPLabelsFrom(newObj.transform);
        }

        Debug.Log("Construction complete and replaced with prefab: " + replacementPrefab.name);
    }
}
