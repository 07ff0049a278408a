/*
 * Steps a pot through the stages prefabs by replacing itself with the next stage's instance, which
 * carries the chain on. Under a PlotFinalSetupLogic parent, each step waits for its GrowthProgress
 * to reach the next evenly spaced threshold; otherwise it waits 30 seconds.
 */
using UnityEngine;
using System.Collections;

public class FinalPotLogic : MonoBehaviour
{
    public FinalPotScriptable stageData;
    public int currentStage = 0;
    public bool autoStart = true;

    void Start()
    {
        if (autoStart)
            StartCoroutine(SwapStages());
    }

    private IEnumerator SwapStages()
    {
        if (stageData == null || stageData.stages == null)
            yield break;

        // 🛑 BLOCK if object has the PlotFinalSetupLogic script on it
        if (GetComponent<PlotFinalSetupLogic>() != null)
            yield break;

        PlotFinalSetupLogic plot = GetComponentInParent<PlotFinalSetupLogic>();

        while (currentStage < stageData.stages.Length - 1)
        {
            if (plot != null)
            {
                // With 5 stages, for example, the divisor is 4: stage 0 advances at 0.25, stage 1
                // at 0.5, and stage 3 at 1.0.
                float nextThreshold = (float)(currentStage + 1) / (stageData.stages.Length - 1);
                while (plot != null && plot.GrowthProgress < nextThreshold)
                    yield return null;
                // A destroyed parent compares equal to null, which ends this instance's chain.
                if (plot == null) yield break;
            }
            else
            {
                yield return new WaitForSeconds(30f);
            }

            // Stop if next stage is missing
            if (stageData.stages[currentStage + 1] == null)
                yield break;

            // Instantiate next stage
            Vector3 pos = transform.position;
            Quaternion rot = transform.rotation;
            Vector3 scale = transform.localScale;

            int nextStage = currentStage + 1;
            GameObject nextPot = Instantiate(
                stageData.stages[nextStage],
                pos,
                rot,
                transform.parent
            );

            nextPot.transform.localScale = scale;

            // Setup next pot script
            FinalPotLogic nextLogic = nextPot.GetComponent<FinalPotLogic>();
            if (nextLogic != null)
            {
                // Start runs after these assignments, so the new instance continues from
                // nextStage.
                nextLogic.stageData = stageData;
                nextLogic.currentStage = nextStage;
                nextLogic.autoStart = true;
            }

            // Remove ourselves completely so only one exists
            gameObject.SetActive(false);
            Destroy(gameObject);

            yield break;
        }
    }

}
