// Simple state machine for:
// Idle → Casting → Waiting → Nibbling → Reeling → Caught / Lost
// Easy to read, modify, and extend in Unity 6

using System;
using TMPro;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using System.Collections;

/// <summary>
/// Drives one fishing attempt through CurrentState using trigger contacts and two chained
/// coroutines. Every scene reference below that is left empty in the Inspector is filled by
/// assignScript at Start.
/// </summary>
public class FishingLogic : MonoBehaviour
{
    public cardActionsLogic cardActionsLogicScript;
    public VelocityThrowCardLogic VelocityThrowCardLogicScript;
    public defaultMapNav defaultMapNavScript;
    public FishVarietiesManager FishVarietiesManagerScript;
    public ToolSystem ToolSystemScript;
    public HUDLogic HUDLogicScript;
    public CardHandsAnimationLogic CardHandsAnimationLogicScript;
    [SerializeField]
    private float bobberSitTime;
    [SerializeField]
    private float FishNibbleTime;
    public GameObject SplashFX;
    public GameObject fishOnLineFX;
    public Sprite ReelprogressCard;
    private Collider waterPointCollider;
    public GameObject fish1;
    public GameObject fishNibbleFX;
    public GameObject alert;
    private Rigidbody rb;
    public TextMeshProUGUI fishNameLabel;
    public TextMeshProUGUI fishDescriptionLabel;
    public TextMeshProUGUI timesCaughtLabel;
    public Image MainImage;
    /// <summary>
    /// This is the pool randomFishCatch draws from. loadCaughtFish changes the hasBeenCaught and
    /// timesCaught of its entries in place.
    /// </summary>
    public List<FishVarietiesManager> fishIDList;

 #region STATES

    public enum FishingState
    {
        Idle,        // Player is not fishing
        Casting,     // Throwing the fishing hook into the water
        Waiting,     // Waiting for a fish to bite
        Nibbling,    // A fish is nibbling on the bait
        Reeling,     // Player is reeling the fish in
        Caught,      // Fish successfully caught
        Lost         // Fish escaped
    }

    public FishingState CurrentState { get; private set; }

#endregion

#region STATE MACHINE
    /// <summary>
    /// Changes the fishing state safely and logs it.
    /// </summary>
    public void SetState(FishingState newState)
    {
        // The new state is assigned with no transition check, so any state may follow any other.
        CurrentState = newState;
        Debug.Log("State changed to: " + newState);
    }

#endregion

    /// <summary>
    /// A WaterPoint contact moves the rod straight from Idle to Waiting. Contact with any other
    /// collider only matters while Casting, where it cancels the cast back to Idle. A WaterPoint
    /// contact in any state other than Idle does nothing.
    /// </summary>
    void OnTriggerEnter(Collider other)
    {
        if (other.CompareTag("WaterPoint"))
        {
            // Only allow casting from the idle state.
            if (CurrentState == FishingState.Idle)
            {
                waterPointCollider = other;
                // The nearest point on the water collider to this object places the splash at the
                // water's edge rather than at the object's centre.
                Vector3 spawnPos = other.ClosestPoint(transform.position);
                GameObject splashFX = Instantiate(SplashFX, spawnPos, Quaternion.identity);
                Destroy(splashFX, 1f);

                SetState(FishingState.Waiting);
                StartRandomBobberSitTiming();
                HUDLogicScript.MoveBottomSideHUD(true);
                Debug.Log("Fishing started!");
            }
        }
        else
        {
            if(CurrentState == FishingState.Casting)
            {
                defaultMapNavScript.hasCast = false;
                SetState(FishingState.Idle);
            }
            
        }
    }
    void StartRandomBobberSitTiming()
    {
        // The float overload of Random.Range can return any value from 5 to 15, both included.
        bobberSitTime = UnityEngine.Random.Range(5f, 15f);
        StartCoroutine(FishBobberCoroutine(bobberSitTime));
        Debug.Log(bobberSitTime);
    }

    IEnumerator FishBobberCoroutine(float bobberSitTime)
    {
        yield return new WaitForSeconds(bobberSitTime);
        // The state is checked again after the wait, because a reset while waiting must keep the
        // wait from moving on to Nibbling.
        if (CurrentState == FishingState.Waiting)
        {
            Debug.Log($"Bobber finished sitting for {bobberSitTime} seconds");
            SetState(FishingState.Nibbling);
            StartCoroutine(FishNibbleCoroutine(fishNibbleFX));
        }
    }
    
    IEnumerator FishNibbleCoroutine(GameObject fx)
    {
        // Random number of nibbles
        int repetitions = Mathf.RoundToInt(UnityEngine.Random.Range(3f, 6f));

        // 3 comes only from draws in [3, 3.5) and 6 only from [5.5, 6], so those counts are half
        // as likely as 4 or 5. Each nibble takes 1.5 s, for 4.5 to 9 s in total.
        for (int i = 0; i < repetitions; i++)
        {

            // If canceled mid-nibble STOP
            if (CurrentState != FishingState.Nibbling)
                yield break;

            fx.SetActive(true);   // Turn on visual effect
            yield return new WaitForSeconds(1.0f);

            fx.SetActive(false);  // Turn off effect
            yield return new WaitForSeconds(0.5f);
        }

        //When nibble finishes → Start reeling
        if (CurrentState == FishingState.Nibbling)
        {
            Debug.Log("Nibble finished → start reeling");

            SetState(FishingState.Reeling);

            // disableFishingRodAnimations clears these two flags again.
            cardActionsLogicScript.FishingRodAnimator.SetBool("FishPull", true);
            cardActionsLogicScript.FishingRodAnimator.SetBool("Reel", true);
            alert.SetActive(true);
            HUDLogicScript.MoveBottomSideHUD(false);
            cardActionsLogicScript.fishingRodReelCard();
            // The fish is picked, and the result UI filled, as soon as reeling starts, not when it
            // ends.
            randomFishCatch();
        }
    }
    

    public void randomFishCatch()
    {
        if (fishIDList.Count == 0)
        {
            Debug.LogWarning("Fish list is empty!");
            return;
        }

        // The int overload excludes its upper bound, so the index is always within the list.
        int randomIndex = UnityEngine.Random.Range(0, fishIDList.Count);
        int targetID = fishIDList[randomIndex].ID;

        Debug.Log($"Randomly selected fish: {fishIDList[randomIndex].collectibleName} (ID: {targetID})");

        // The fish is looked up again by ID. If two entries share an ID, the first of them is
        // loaded, which may not be the entry that was drawn.
        loadCaughtFish(targetID);
    }
    

        public void loadCaughtFish(int targetID)
        {
            FishVarietiesManager fish = fishIDList.Find(fish => fish.ID == targetID);

            if (fish == null)
            {
                Debug.LogWarning($"No fish found with ID {targetID}");
                return;
            }

            // The new-catch alert fires only on the first catch of each fish.
            if (!fish.hasBeenCaught)
            {
                CardHandsAnimationLogicScript.newCatchAlert();
                fish.hasBeenCaught = true;
            }
            
             

            // Update UI
            fishNameLabel.text = fish.collectibleName;
            fishDescriptionLabel.text = fish.shortInfo;
            // The count is raised before Record and before the label update, so both see the new
            // total.
            fish.timesCaught += 1;
            FieldGuideProgress.Record(fish);
            timesCaughtLabel.text = fish.timesCaught.ToString();
            MainImage.sprite = fish.mainImage;
    }

    /// <summary>
    /// Only null fields are filled, so Inspector assignments win. The order matters: the throw
    /// logic needs cardActionsLogicScript, the hands logic prefers ToolSystem's copy, and the UI
    /// lookups need the hands logic.
    /// </summary>
    private void assignScript()
    {

        if (cardActionsLogicScript == null)

        {
            cardActionsLogicScript = cardActionsLogic.Instance;
        }

        if (VelocityThrowCardLogicScript == null && cardActionsLogicScript != null)
        {
            VelocityThrowCardLogicScript = cardActionsLogicScript.GetComponent<VelocityThrowCardLogic>();
        }

        if (ToolSystemScript == null)
        {
            ToolSystemScript = ToolSystem.Instance;
        }

        if (HUDLogicScript == null)
        {
            HUDLogicScript = HUDLogic.Instance;
        }

        if (defaultMapNavScript == null && systemManager.Instance != null)
        {
            defaultMapNavScript = systemManager.Instance.GetComponent<defaultMapNav>();
        }

        if (CardHandsAnimationLogicScript == null)
        {
            CardHandsAnimationLogicScript = ToolSystemScript != null && ToolSystemScript.CardHandsAnimationLogicScript != null
                ? ToolSystemScript.CardHandsAnimationLogicScript
                : CardHandsAnimationLogic.Instance;
        }

        if (fishNameLabel == null)
        {
            fishNameLabel = FindResultUI<TextMeshProUGUI>("FishName-Title");
        }

        if (fishDescriptionLabel == null)
        {
            fishDescriptionLabel = FindResultUI<TextMeshProUGUI>("Description-Paragraph");
        }

        if (MainImage == null)
        {
            MainImage = FindResultUI<Image>("catchIconMaster");
        }

        if (timesCaughtLabel == null)
        {
            timesCaughtLabel = FindResultUI<TextMeshProUGUI>("timesCaughtLabel");
        }
    }

    /// <summary>
    /// The search runs under the Cinemachine camera above the hands object and includes inactive
    /// children. It returns the first component with a matching name, or null if there is no camera
    /// or no match.
    /// </summary>
    private T FindResultUI<T>(string targetName) where T : Component
    {
        CinemachineVirtualCameraBase playerCamera = CardHandsAnimationLogicScript != null
                ? CardHandsAnimationLogicScript.GetComponentInParent<CinemachineVirtualCameraBase>()
                : null;
        if (playerCamera == null) return null;

        foreach (T component in playerCamera.GetComponentsInChildren<T>(true))
        {
            if (component.name == targetName)
            {
                return component;
            }
        }

        return null;
    }

    public void disableFishingRodAnimations()
    {
        cardActionsLogicScript.FishingRodAnimator.SetBool("FishPull", false);
        cardActionsLogicScript.FishingRodAnimator.SetBool("Reel", false);

    }

    /// <summary>
    /// References are resolved here, so the singletons they come from must exist by Start.
    /// </summary>
    void Start()
    {
        assignScript();

    }
}
