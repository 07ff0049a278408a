/*
 * Runs one cooking station. Ingredient prefabs are placed one per spawn point, in order, and each
 * placement costs one of that ingredient's raw card. The whole batch is then cooked together.
 * TryStartCooking hands the filled slots to the attached BBQSlider, which runs the cook timer and
 * the flip sequence. CollectCookedFood succeeds only once that timer reports complete, and it
 * finalizes each ingredient that reached the Cooked state. The batchRunning flag blocks adding
 * while cooking. ResetState, which also runs on disable, stops all work, destroys the spawned
 * objects and rewinds the slot cursor.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class CookingManager : MonoBehaviour
{
    public BBQSlider BBQSliderScript;


    [Header("Cooking Settings")]
    public string stationTag; // Set in the Inspector

    /// <summary>
    /// Handle of the cook sequence. TryStartCooking refuses to start while it is non-null, and only
    /// StopCooking sets it back to null.
    /// </summary>
    private Coroutine cookingRoutine;
    /// <summary>
    /// True from a successful TryStartCooking until CollectCookedFood or ResetState; while it is
    /// set, AddIngredient does nothing.
    /// </summary>
    private bool batchRunning = false;

    public Transform[] spawnPoints;
    /// <summary>
    /// Parallel to spawnPoints and activeIngredients: index i holds the object spawned at
    /// spawnPoints[i], and a null entry marks an empty slot.
    /// </summary>
    private GameObject[] currentIngredients;
    public CookableIngredient[] activeIngredients;


    [System.Serializable]
    public class IngredientCardLink
    {
        public GameObject prefab;   // Raw ingredient prefab
        public CardID card;         // Card representing it
    }

    [Header("Ingredient → Card Mapping")]
    public IngredientCardLink[] ingredientLinks;

    public static CookingManager Instance { get; private set; }

    public bool IsCooking => batchRunning;

    public GameObject poof;

    /// <summary>
    /// Next slot to fill. Slots fill strictly in order from 0, so this also counts the placed
    /// ingredients; only ResetState moves it back to 0.
    /// </summary>
    private int nextSlotIndex = 0;

    private void Awake()
    {
        // Both arrays take their size from spawnPoints, so spawnPoints must be assigned before
        // Awake runs.
        currentIngredients = new GameObject[spawnPoints.Length];
        activeIngredients = new CookableIngredient[spawnPoints.Length];
        BBQSliderScript = GetComponent<BBQSlider>();

        // A second manager only gives way when the existing Instance is active in the hierarchy;
        // otherwise it takes over the static reference.
        if (Instance != null && Instance != this)
        {
            if (Instance.gameObject.activeInHierarchy)
            {
                Destroy(gameObject);
                return;
            }
        }
        Instance = this;
    }


    /* ----------  Add an ingredient to the next empty slot  ---------- */
    public void AddIngredient(GameObject ingredientPrefab)
    {
        if (ingredientPrefab == null || batchRunning || BBQSliderScript == null) return;

        if (nextSlotIndex >= spawnPoints.Length)
        {
            CardenQueuedSfx.Play("BBQFull", null, 1f);
            Debug.Log(stationTag + ": All slots full!");
            return;
        }

        CookableIngredient cookable = ingredientPrefab.GetComponent<CookableIngredient>();
        // The raw card quantity is deducted as the last check, so an ingredient rejected by any
        // earlier check costs nothing.
        if (cookable == null || cookable.RawCard == null || cookable.CookedCard == null || cookable.RawCard.isLocked ||
            spawnPoints[nextSlotIndex] == null || CardManager.Instance == null ||
            !CardManager.Instance.TryDeductQuantityFromCard(cookable.RawCard, 1))
            return;

        GameObject spawned = Instantiate(ingredientPrefab,
            spawnPoints[nextSlotIndex].position,
            spawnPoints[nextSlotIndex].rotation,
            spawnPoints[nextSlotIndex]);

        currentIngredients[nextSlotIndex] = spawned;
        CardenMilestoneRewards.CardUsed(cookable.RawCard);
        CookableIngredient spawnedCookable = spawned.GetComponent<CookableIngredient>();
        activeIngredients[nextSlotIndex] = spawnedCookable;
        // slotIndex is one-based: the first slot, index 0, is stored as 1.
        if (spawnedCookable != null)
            spawnedCookable.slotIndex = nextSlotIndex + 1;

        if (poof != null)
            Instantiate(poof, spawnPoints[nextSlotIndex].position, Quaternion.identity, transform);

        Debug.Log($"[{stationTag}] Ingredient added → slot={nextSlotIndex}, prefab={ingredientPrefab.name}");

        // The cursor advances only after a successful spawn, which keeps slots contiguous: slot 1
        // is never filled while slot 0 is empty.
        nextSlotIndex++;
        CardenSfx.Play(73, transform.position, 0.45f);

        if (NotificationManager.Instance != null)
            NotificationManager.Instance.InstantiatePrefab(
                "-1 " + spawnedCookable.activeRawName + "!",
                NotificationManager.Instance.defaultSprite);
    }


    /* ----------  External entrypoints  ---------- */
    public void TryStartCooking()
    {
        if (batchRunning || BBQSliderScript == null) return;

        var ingredients = GetActiveIngredients();
        if (ingredients.Count == 0)
        {
            Debug.Log($"{stationTag}: No ingredients, cancelling cook.");
            BBQSliderScript.CloseBBQ();
            return;
        }

        if (cookingRoutine != null) return;

        batchRunning = true;
        CardenSfx.Play(71, transform.position, 1f);
        CardenSfx.Play(73, transform.position, 0.7f);
        CardenSfxLoop.Set(gameObject, 74, true);
        // RunCookingSequence starts the flip coroutine through this component, so
        // StopAllCoroutines in ResetState also halts it.
        cookingRoutine = StartCoroutine(RunCookingSequence(ingredients));
        ActionMapManager.Instance.UseToolMapActive();
    }

    private void StopCooking()
    {
        if (cookingRoutine != null)
        {
            StopCoroutine(cookingRoutine);
            cookingRoutine = null;
        }
    }


    /* ----------  Sequence: start the cook timer and the flip sequence  ---------- */
    IEnumerator RunCookingSequence(List<CookableIngredient> ingredients)
    {
        Debug.Log($"{stationTag}: Cooking sequence started with {ingredients.Count} ingredients.");

        // The timer starts first, then the flip sequence over an array snapshot of the batch. The
        // routine itself ends after one frame, leaving both of them running.
        BBQSliderScript.StartBBQCookTimer();

        // start flip coroutine
        StartCoroutine(BBQSliderScript.RunFlipSequence(ingredients.ToArray(), 5f));
        yield return null;
    }

    public void CollectCookedFood()
    {
        // Collecting requires an active batch and a finished timer; earlier calls are ignored and
        // leave the batch running.
        if (!batchRunning || BBQSliderScript == null || !BBQSliderScript.TimerComplete) return;

        batchRunning = false;
        CardenSfxLoop.Set(gameObject, 74, false);
        CardenSfx.Play(76, null, 1f);

        foreach (CookableIngredient ingredient in activeIngredients)
        {
            // Ingredients not in the Cooked state are skipped here and stay in their slots until
            // ResetState clears them.
            if (ingredient != null && ingredient.state == CookableIngredient.IngredientState.Cooked)
            {
                ingredient.MarkCompleted();
                CecilEveningOuting.RecordCooked(ingredient.RawCard, ingredient.CookedCard, ingredient.transform.position);
                CecilPhaseTwo.ActivityCompleted(32);
            }
        }

        BBQSliderScript.CloseBBQ();
    }

    /// <summary>
    /// Reports full only when every slot holds an object; because slots fill in order, this matches
    /// nextSlotIndex reaching spawnPoints.Length.
    /// </summary>
    public bool IsFull()
    {
        foreach (GameObject slot in currentIngredients)
            if (slot == null) return false;

        return true;
    }


    public void ResetState()
    {
        CardenSfxLoop.Set(gameObject, 74, false);
        batchRunning = false;
        StopCooking();
        StopAllCoroutines();

        if (BBQSliderScript != null)
            BBQSliderScript.CancelTimers();


        if (currentIngredients == null) return;

        for (int i = 0; i < currentIngredients.Length; i++)
        {
            if (currentIngredients[i] != null)
            {
                if (activeIngredients[i] != null)
                    activeIngredients[i].CancelCooking();

                // Destroy takes effect at the end of the frame, so deactivating first hides the
                // object immediately.
                currentIngredients[i].SetActive(false);
                Destroy(currentIngredients[i]);
            }

            currentIngredients[i] = null;
            activeIngredients[i] = null;
        }

        nextSlotIndex = 0;
    }

    public List<CookableIngredient> GetActiveIngredients()
    {
        List<CookableIngredient> list = new List<CookableIngredient>();
        // Null slots are skipped, so the list holds only placed ingredients, in slot order.
        foreach (CookableIngredient ing in activeIngredients)
            if (ing != null) list.Add(ing);
        return list;
    }




    /// <summary>
    /// Disabling the station discards the current batch, including ingredients whose raw cards were
    /// already deducted.
    /// </summary>
    void OnDisable()
    {
        ResetState();
    }
    void OnDestroy()
    {
        if (Instance == this)
            Instance = null;
    }
}
