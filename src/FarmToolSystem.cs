/*
 * Tracks which farm plot the player's hand-tool ray is pointing at and lets seed cards plant crops
 * on that plot. FarmRayEnter records the plot, switches on its highlight (the plot's first child),
 * finds its interaction camera and fills in missing spawn points. FarmRayExit undoes all of that.
 * CallSeedCard and its crop-specific wrappers use the recorded plot, so a card does nothing until
 * FarmRayEnter has accepted a plot. The selected card loses one unit only when the plot reports a
 * successful placement.
 */
using System.Collections.Generic;
using UnityEngine;

public class FarmToolSystem : MonoBehaviour
{
    public static FarmToolSystem Instance { get; private set; }

    [Header("Raycast / Plot")]
    public List<string> interactiveFarmPlotTags = new List<string> { "FarmFinalRow" };
    public GameObject collidingObj;
    public GameObject collidingObjCamera;
    private bool hasEnteredPlot;

    private void Awake()
    {
        // A second copy destroys its own GameObject, so Instance stays on the first one and that
        // first copy is the one that tracks the plot.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
    }

    public void FarmRayEnter(GameObject hitObject, Collider hitCollider)
    {
        if (hitObject == null)
            return;

        // A hit counts as a plot if its tag is in the list or if it carries a PlotFinalSetupLogic;
        // either one is enough.
        if (!interactiveFarmPlotTags.Contains(hitObject.tag) && hitObject.GetComponent<PlotFinalSetupLogic>() == null)
            return;

        if (ToolSystem.Instance.currentTool != ToolSystem.ToolType.Hand)
            return;

        // Hitting the same plot again returns here, so its highlight and camera are not switched
        // off and on with every ray hit.
        if (collidingObj == hitObject)
        {
            return;
        }

        // The old plot is cleared first so its highlight child and camera are switched off before
        // the new plot replaces it in collidingObj.
        ClearCollidingPlot();
        collidingObj = hitObject;
        hasEnteredPlot = true;
        AssignSpawnPoints(hitCollider);
        AssignCollisionCam(hitCollider);
        EnablePlotHighlight(true);
    }

    public void FarmRayExit()
    {
        ClearCollidingPlot();
    }

    private void ClearCollidingPlot()
    {
        // The highlight must be turned off before collidingObj is set to null, because
        // EnablePlotHighlight returns early on null.
        EnablePlotHighlight(false);

        if (collidingObjCamera != null)
            collidingObjCamera.SetActive(false);

        collidingObj = null;
        collidingObjCamera = null;
        hasEnteredPlot = false;
    }

    private void EnablePlotHighlight(bool enable)
    {
        if (collidingObj == null)
            return;

        if (collidingObj.transform.childCount > 0)
            collidingObj.transform.GetChild(0).gameObject.SetActive(enable);
    }

    public void CallSeedCard(CropType cropType, GameObject prefab)
    {
        if (prefab == null)
        {
            Debug.LogWarning("Seed card missing prefab.");
            return;
        }

        CardID card = TestingHand.Instance != null ? TestingHand.Instance.CurrentSelectedCard : null;
        // The selected card must be unlocked, have stock, and match both the crop type and the
        // exact prefab passed in. A carrot call with a mushroom card selected does nothing.
        if (card == null || card.isLocked || card.quantity <= 0 || card.cropType != cropType || card.cropPrefab != prefab)
            return;
        // Quantity and the milestone use are recorded only after TryPlaceCrop returns true, so a
        // failed placement costs nothing.
        if (TryPlaceCrop(cropType, prefab)) { card.ConsumeQuantity(1); CardenMilestoneRewards.CardUsed(card); }
    }

    private void AssignSpawnPoints(Collider other)
    {
        if (other == null)
            return;

        PlotFinalSetupLogic logic = other.GetComponent<PlotFinalSetupLogic>();
        if (logic == null)
            return;

        // The spawn points are left as they are when there are already at least maxFill of them
        // and none is null.
        if (logic.basePlotData != null && logic.spawnPoints != null && logic.spawnPoints.Length >= logic.basePlotData.maxFill
            && System.Array.TrueForAll(logic.spawnPoints, point => point != null))
        {
            return;
        }

        // The second child (index 1) of the collider's object is taken as the row that holds the
        // points, and only its first six children are used.
        if (other.transform.childCount <= 1)
            return;

        Transform finalRow = other.transform.GetChild(1);

        if (finalRow == null || finalRow.childCount < 6)
        {
            Debug.LogWarning("FinalRow missing spawn points");
            return;
        }

        Transform[] points = new Transform[6];
        for (int i = 0; i < 6; i++)
            points[i] = finalRow.GetChild(i);

        logic.spawnPoints = points;
    }

    private void AssignCollisionCam(Collider other)
    {
        var camera = other == null ? null : FarmPlotInteractionReferences.CameraFor(other.transform);
        // collidingObjCamera becomes null when no camera is found, which ClearCollidingPlot
        // tolerates.
        collidingObjCamera = camera != null ? camera.gameObject : null;
    }

    public void CallCarrotSeedCard(GameObject carrotPrefab)
    {
        CallSeedCard(CropType.Carrot, carrotPrefab);
    }

    public void CallMushroomSeedCard(GameObject mushroomPrefab)
    {
        CallSeedCard(CropType.Mushroom, mushroomPrefab);
    }

    public void CallPepperSeedCard(GameObject pepperPrefab)
    {
        CallSeedCard(CropType.Pepper, pepperPrefab);
    }

    private bool TryPlaceCrop(CropType cropType, GameObject prefab)
    {
        // The tool is checked again when placing, so switching away from Hand after entering a
        // plot blocks planting.
        if (ToolSystem.Instance == null || ToolSystem.Instance.currentTool != ToolSystem.ToolType.Hand)
            return false;

        if (!hasEnteredPlot)
            return false;

        // A plot that has gone inactive since it was entered rejects the crop.
        if (collidingObj == null || !collidingObj.activeInHierarchy)
            return false;

        PlotFinalSetupLogic plotLogic = collidingObj.GetComponent<PlotFinalSetupLogic>();
        if (plotLogic == null)
            return false;

        return plotLogic.TryPlaceCrop(cropType, prefab);
    }
}
