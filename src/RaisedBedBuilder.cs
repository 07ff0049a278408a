/*
 * Plays the raised-bed building animation one step per call. BedConstructionSelect advances a
 * counter and maps each step to a saw cut, a board animation or a hammer strike at a numbered
 * position. Most trigger flags are set on the shared Animator and cleared one second later by a
 * coroutine, so the animator sees each trigger as a short pulse. Awake keeps a single instance,
 * reachable through Instance.
 */
using System.Collections;
using UnityEngine;

public class RaisedBedBuilder : MonoBehaviour
{
    public static RaisedBedBuilder Instance { get; private set; }
    /// <summary>
    /// The step counter starts at 0, so the first call makes it 1.
    /// </summary>
    public int bedBuildingPosition = 0;

    public Animator buildingAnimator;

    private void Start()
    {

    }

    private void Update()
    {

    }

    public void BedConstructionSelect()
    {
        // The counter is incremented before the switch, so steps start at 1. Step 9 and steps
        // above 20 match no case and only move the counter.
        bedBuildingPosition += 1;

        switch (bedBuildingPosition)
        {
            // Cut the Boards - Saw
            case 1:
            case 2:
            case 3:
            case 5:
            case 6:
            case 7:
                {
                    TriggerSaw();
                    break;
                }
            // Cut the Boards - Bed Board
            case 4:
                {
                    // CutBoard is set with no timed reset, so it stays true.
                    buildingAnimator.SetBool("CutBoard", true);
                    break;
                }
            //Cut the Boards - Biggest Board
            case 8:
                {
                    // Hides the shown board and pulses CutBoard2; BoardShow is cleared only here.
                    buildingAnimator.SetBool("BoardShow", false);
                    buildingAnimator.SetBool("CutBoard2", true);
                    StartCoroutine(ResetBool("CutBoard2", 1));
                    break;
                }
            // Main Structure
            case 10:
            case 11:
            case 12: 
                {
                    // Steps 10-12 hammer at position 1, steps 13-16 at position 2, step 17 at
                    // position 3, and steps 18-20 at position 4.
                    TriggerHammer(1);
                    break;
                }
            case 13:
                {
                    TriggerHammer(2);
                    break;
                }
            case 14:
            case 15:
            case 16:
                {
                    TriggerHammer(2);
                    break;
                }
            case 17: 
                {
                    TriggerHammer(3);
                    break;
                }
            case 18:
            case 19:
            case 20:
                {
                    TriggerHammer(4);
                    break;
                }
        }
    }


    private void TriggerSaw()
    {
        Debug.Log("Cut Wood Complete! Called Here");
        buildingAnimator.SetBool("Saw", true);
        StartCoroutine(ResetBool("Saw", 1));
    }

    private void TriggerHammer(int pos)
    {
        // Pos is set before the Hammer flag, so the position is in place when the trigger is read.
        buildingAnimator.SetInteger("Pos", pos);
        buildingAnimator.SetBool("Hammer", true);
        StartCoroutine(ResetBool("Hammer", 1));
    }

    private void ReplaceStage(GameObject newStagePrefab)
    {
        // Swaps the object FarmToolSystem is colliding with for a new prefab at the same position
        // and rotation.
        Transform parentTransform = FarmToolSystem.Instance.collidingObj.transform;

        // Instantiate new model in place of old one
        GameObject newStage = Instantiate(newStagePrefab, parentTransform.position, parentTransform.rotation);

        // Destroy old model
        Destroy(FarmToolSystem.Instance.collidingObj);

        // Set New Stage to Old Model
        FarmToolSystem.Instance.collidingObj = newStage;

    }

    private IEnumerator ResetBool(string parameter, float delay)
    {
        // The coroutine runs on this component, so destroying it or deactivating its GameObject
        // stops pending resets.
        yield return new WaitForSeconds(delay);
        buildingAnimator.SetBool(parameter, false);
    }

    void Awake()
    {
        // Singleton pattern
        if (Instance != null && Instance != this)
        {
            // A later duplicate destroys its whole GameObject and leaves Instance unchanged.
            Destroy(gameObject);
            return;
        }

        Instance = this;
    }
}
