/*
 * Routes three navigation inputs and runs the anvil tool-repair interactions on a singleton
 * component. The field guide and camera input go through systemManager, and the map input goes
 * through OpenMapWidget. Each view opens only while systemManager reports CanOpenNavigationView.
 * The first camera or map press plays a tutorial dialogue and hands the real open call to
 * DialogueManager as its pending action, persisting the seen flag first. The anvil part spawns
 * tool prefabs after a delay, and mallet swings spend one stage-matched material to restore the
 * selected tool's durability. Each swing then redraws the held card and the HUD durability label.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;


public class WidgetLogic : MonoBehaviour
{
    public HUDLogic HUDLogicScript;
    public PlotFinalSetupLogic PlotFinalSetupLogicScript;

    /// <summary>
    /// Set in Awake, reclaimed in OnEnable when empty, and cleared in OnDestroy only by the object
    /// that holds it, so a destroyed duplicate cannot clear the live instance.
    /// </summary>
    public static WidgetLogic Instance { get; private set; }


    // Define the state constants
    public enum activeWidgetState
    {
        None,
        mainPage,
        Axe,
        PickAxe,
        Shovel,
        SlingShot,
        CraftTable,
        WaterCan,
        FishingRod,
        GardeningPlot,
        HomeEditor,
        Net,
        Hammer
    }

    /// <summary>
    /// OnEnable overwrites this with the HUD's state whenever HUDLogicScript is assigned, so the
    /// mainPage default matters only without a HUD.
    /// </summary>
    public activeWidgetState currentWidgetState = activeWidgetState.mainPage;
    public void OnWidget1(InputAction.CallbackContext context)
    {
        // Reacting only to the started phase makes one press toggle the field guide once instead
        // of again on performed or canceled.
        if (context.started && systemManager.Instance != null && systemManager.Instance.CanOpenNavigationView)
            systemManager.Instance.ToggleFieldGuide();
    }


    public void OnWidget2(InputAction.CallbackContext context)
    {
        systemManager systems = systemManager.Instance;
        if (!context.started || systems == null || !systems.CanOpenNavigationView)
            return;

        // The tutorial singleton is dereferenced without a null check here, unlike in
        // OpenMapWidget.
        TutorialDialogueManager tutorial = TutorialDialogueManager.Instance;
        cardActionsLogic cards = cardActionsLogic.Instance;
        // If cards, the camera ink or DialogueManager is missing, the lesson is skipped and the
        // camera opens directly, with isCameraExplained left false so the lesson can still play
        // later.
        if (!tutorial.isCameraExplained && cards != null &&
            cards.tutorialCameraInk != null && DialogueManager.Instance != null)
        {
            // Reserve now so repeated presses cannot queue the lesson again before this starts.
            tutorial.isCameraExplained = true;
            // The flag is persisted before the dialogue starts, so a reload from this point does
            // not replay the lesson.
            tutorial.SaveLearningProgress();
            // The camera open is deferred to DialogueManager instead of happening now, so the
            // camera does not appear on top of the lesson.
            DialogueManager.Instance.pendingAction = new System.Action(systems.OnCameraOpen);
            cards.StartFirstUseTutorial(cards.tutorialCameraInk);
            return;
        }

        systems.OnCameraOpen();
    }


    public void OnWidget3(InputAction.CallbackContext context)
    {
        if (context.started && systemManager.Instance != null && systemManager.Instance.CanOpenNavigationView)
            OpenMapWidget();
    }

    private void OpenMapWidget()
    {
        // The map never opens while the home editor is open, even after the tutorial check.
        if (HomeEditorManager.Instance != null && HomeEditorManager.Instance.isEditorOpen) return;

        // Falls back to a scene search when the singleton is not yet set.
        systemManager systems = systemManager.Instance != null ? systemManager.Instance : FindAnyObjectByType<systemManager>();
        TutorialDialogueManager tutorial = TutorialDialogueManager.Instance;
        if (systems == null || tutorial == null) return;

        cardActionsLogic cards = cardActionsLogic.Instance;
        DialogueManager dialogue = DialogueManager.Instance;
        if (!tutorial.isMapExplained && cards != null && cards.tutorialMapInk != null && dialogue != null)
        {
            tutorial.isMapExplained = true;
            tutorial.SaveLearningProgress();
            // OpenMapAfterTutorial is used instead of OnMapOpen directly so the deferred call
            // resolves systemManager again and checks mapOpen at the moment it runs.
            dialogue.pendingAction = new System.Action(OpenMapAfterTutorial);
            cards.StartFirstUseTutorial(cards.tutorialMapInk);
            return;
        }

        // Skipping an already open map keeps a repeated press from calling OnMapOpen twice.
        if (!systems.mapOpen)
            systems.OnMapOpen();
    }

    private void OpenMapAfterTutorial()
    {
        systemManager systems = systemManager.Instance != null ? systemManager.Instance : FindAnyObjectByType<systemManager>();
        if (systems != null && !systems.mapOpen)
            systems.OnMapOpen();
    }

    /// <summary>
    /// Reports true while a dialogue is running or the suitcase has not been fully unpacked.
    /// </summary>
    bool BlockInput()
    {
        if (DialogueManager.Instance != null && DialogueManager.Instance.IsDialogueRunning()) return true;
        if (!TutorialDialogueManager.Instance.hasFullyUnpacked) return true;

        return false;
    }

    void OnDestroy()
    {
        if (Instance == this)
            Instance = null;
    }

    void Awake()
    {
        // The first instance wins, and later copies destroy their whole GameObject, not just this
        // component.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
    }

    void OnEnable()
    {
        if (Instance == null)
            Instance = this;

        // Pulling the HUD state on every enable keeps a re-enabled object in step with what the
        // HUD shows.
        SyncWidgetStateFromHUD();
    }

    public void SyncWidgetStateFromHUD()
    {
        if (HUDLogicScript != null)
        {
            currentWidgetState = HUDLogicScript.GetCurrentWidgetState();
        }
    }

    #region AnvilAltars

    [Header("PrefabToolSpawning")]
    public GameObject toolRepairAnvil;
    public Transform spawnPoint; // empty spot in the scene

    public Animator anvilToolAnimator;
    public Transform anvilToolSpawnPoint;
    public Transform anvilHealthSpawnPoint;

    public void SpawnToolRepairAnvil()
    {
        // Spawned in world space at spawnPoint with no parent.
        Instantiate(toolRepairAnvil, spawnPoint.position, spawnPoint.rotation);
    }

    public bool firstAxeAnvilUse = true;
    public bool firstPickAxeAnvilUse = true;
    public bool firstShovelAnvilUse = true;
    public CardID rockID, logID, ironIngetID, diamondID;
    public CardID axeID, pickaxeID, shovelID;
    public GameObject axeAnvil, pickAxeAnvil, ShovelAnvil;
    /// <summary>
    /// After a one-second delay, spawns the axe model parented to anvilToolSpawnPoint so it follows
    /// that transform; the pickaxe and shovel methods below differ only in the prefab.
    /// </summary>
    public void SpawnAxeOnAnvil()
    {
        StartCoroutine(SpawnAxeDelayed());
    }
    IEnumerator SpawnAxeDelayed()
    {
        yield return new WaitForSeconds(1.0f);

        Instantiate(axeAnvil, anvilToolSpawnPoint.position, anvilToolSpawnPoint.rotation, anvilToolSpawnPoint);
    }

    public void SpawnPickAxeOnAnvil()
    {
        StartCoroutine(SpawnPickAxeDelayed());
    }
    IEnumerator SpawnPickAxeDelayed()
    {
        yield return new WaitForSeconds(1.0f);

        Instantiate(pickAxeAnvil, anvilToolSpawnPoint.position, anvilToolSpawnPoint.rotation, anvilToolSpawnPoint);
    }
    public void SpawnShovelOnAnvil()
    {
        StartCoroutine(SpawnShovelDelayed());
    }
    IEnumerator SpawnShovelDelayed()
    {
        yield return new WaitForSeconds(1.0f);

        Instantiate(ShovelAnvil, anvilToolSpawnPoint.position, anvilToolSpawnPoint.rotation, anvilToolSpawnPoint);
    }
    public Sprite woodCard, rockCard, ironCard, diamondCard;
    public GameObject healthParticle;
    /// <summary>
    /// True for one second after each accepted swing; callMalletAnim ignores presses during that
    /// time.
    /// </summary>
    private bool isMalletInCooldown = false;

    public void callMalletAnim()
    {
        if (isMalletInCooldown) return;

        CardID tool = cardActionsLogic.Instance.currentSelectedCard;
        // Null tools, tools without durability and fully repaired tools start no swing, so no
        // material is spent on them.
        if (tool == null || !tool.UsesDurability || tool.durability >= tool.MaximumDurability)
        {
            Debug.Log("Skipping mallet animation. Tool is already fully repaired.");
            return;
        }

        StartCoroutine(MalletRoutine());
    }

    /// <summary>
    /// The repair and particles happen at the start of the swing, while the cooldown covers the
    /// following second.
    /// </summary>
    IEnumerator MalletRoutine()
    {
        isMalletInCooldown = true;

        StartCoroutine(ToggleBoolAnimation("Mallet"));

        verifyHealthRestoreAmount();
        SpawnHealthParticlesAtCenter();

        yield return new WaitForSeconds(1f);  // cooldown duration

        isMalletInCooldown = false;
    }


    /// <summary>
    /// Stage picks the material and amount: stage 1 log +25, 2 rock +30, 3 iron ingot +40, 4
    /// diamond +50. Only one unit is spent per call. For example, a stage 2 tool at 70 of 80 with 3
    /// rocks spends one rock and rises to 100, which is clamped to 80.
    /// </summary>
    public void verifyHealthRestoreAmount()
    {
        CardID tool = cardActionsLogic.Instance.currentSelectedCard;
        if (tool == null || !tool.UsesDurability || tool.durability >= tool.MaximumDurability)
        {
            Debug.Log("Card is already at max durability. Repair not allowed.");
            return;
        }

        bool repairDone = false;

        if (tool.currentStage == 1 && logID.quantity > 0)
        {
            logID.ConsumeQuantity(1);
            RestoreDurability(tool, 25);
            repairDone = true;
        }
        else if (tool.currentStage == 2 && rockID.quantity > 0)
        {
            rockID.ConsumeQuantity(1);
            RestoreDurability(tool, 30);
            repairDone = true;
        }
        else if (tool.currentStage == 3 && ironIngetID.quantity > 0)
        {
            ironIngetID.ConsumeQuantity(1);
            RestoreDurability(tool, 40);
            repairDone = true;
        }
        else if (tool.currentStage == 4 && diamondID.quantity > 0)
        {
            diamondID.ConsumeQuantity(1);
            RestoreDurability(tool, 50);
            repairDone = true;
        }

        // A stage outside 1 to 4 or an empty material stack leaves durability unchanged and only
        // warns.
        if (!repairDone)
        {
            Debug.LogWarning("Not enough materials to repair or invalid stage!");
        }

        // The card is redrawn even when nothing was repaired, so the shown quantity matches the
        // inventory.
        displayMaterialCard();
    }

    void RestoreDurability(CardID card, int amount)
    {
        // Clamping keeps durability between 0 and the maximum, and isBroken is recomputed from the
        // clamped value, so any repair above zero clears the broken flag.
        card.durability = Mathf.Clamp(card.durability + amount, 0, card.MaximumDurability);
        card.isBroken = (card.durability == 0);
        HUDLogic.Instance?.RefreshToolDurabilityHUD();
        Debug.Log($"Durability restored. New durability: {card.durability}");
    }

    /// <summary>
    /// Holds the animator bool for 0.8 seconds, which is less than the one-second mallet cooldown,
    /// so it is false again before the next swing can start.
    /// </summary>
    IEnumerator ToggleBoolAnimation(string paramName)
    {
        anvilToolAnimator.SetBool(paramName, true);
        yield return new WaitForSeconds(0.8f);
        anvilToolAnimator.SetBool(paramName, false);
    }

    /// <summary>
    /// Shows the material that repairs the selected tool's stage on the held card, with its name
    /// and remaining quantity; for other stages the card is left as it was.
    /// </summary>
    public void displayMaterialCard()
    {
        if (cardActionsLogic.Instance.currentSelectedCard.currentStage == 1)
        {
            ToolSystem.Instance.heldCard.GetComponent<Image>().sprite = woodCard;
            cardActionsLogic.Instance.heldCardNameLabel.text = logID.name;
            cardActionsLogic.Instance.heldCardQuantityLabel.text = logID.quantity.ToString();
            loadHeldCardValues();
        }
        else if (cardActionsLogic.Instance.currentSelectedCard.currentStage == 2)
        {
            ToolSystem.Instance.heldCard.GetComponent<Image>().sprite = rockCard;
            cardActionsLogic.Instance.heldCardNameLabel.text = rockID.name;
            cardActionsLogic.Instance.heldCardQuantityLabel.text = rockID.quantity.ToString();
            loadHeldCardValues();
        }
        else if (cardActionsLogic.Instance.currentSelectedCard.currentStage == 3)
        {
            ToolSystem.Instance.heldCard.GetComponent<Image>().sprite = ironCard;
            cardActionsLogic.Instance.heldCardNameLabel.text = ironIngetID.name;
            cardActionsLogic.Instance.heldCardQuantityLabel.text = ironIngetID.quantity.ToString();
            loadHeldCardValues();
        }
        else if (cardActionsLogic.Instance.currentSelectedCard.currentStage == 4)
        {
            ToolSystem.Instance.heldCard.GetComponent<Image>().sprite = diamondCard;
            cardActionsLogic.Instance.heldCardNameLabel.text = diamondID.name;
            cardActionsLogic.Instance.heldCardQuantityLabel.text = diamondID.quantity.ToString();
            loadHeldCardValues();
        }
    }

    void loadHeldCardValues()
    {
        cardActionsLogic.Instance.quantityHeldCardBubble.SetActive(true);
        // Shows the selected tool's durability, not the material's quantity.
        HUDLogic.Instance.toolDurabilityLabel.text = cardActionsLogic.Instance.currentSelectedCard.durability.ToString();
    }

    public void SpawnHealthParticlesAtCenter()
    {
        GameObject healthParticle1 = GameObject.Instantiate(healthParticle, anvilHealthSpawnPoint.transform.position, anvilHealthSpawnPoint.transform.rotation);
        // The particle instance removes itself after 1.5 seconds.
        Destroy(healthParticle1, 1.5f);
    }

    public void DestroyAnvilWithEffect(GameObject toolObj)
    {
        // The effect needs a Collider to find the object's center; without one, the object stays
        // in place and only a warning is logged.
        if (toolObj.TryGetComponent<Collider>(out var col))
        {
            Vector3 center = col.bounds.center;

            // spawn effect at the center
            Instantiate(healthParticle, center, Quaternion.identity);

            Destroy(toolObj);
        }
        else
        {
            Debug.LogWarning("No collider found on object to get center from.");
        }
    }
    #endregion


    #region FishingRod
    public GameObject wateringCanPrefab;
    private GameObject spawnedWaterCanInstance;
    #endregion

}
