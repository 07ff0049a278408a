using UnityEngine;
using System.Collections;
using System.Linq;
using DG.Tweening;

public class FarmPlotbreakableLogic : MonoBehaviour
{
    // Reference to the card upgrade script (found in the scene)
    public CardUpgradeLogic CardUpgradeLogicScript;
    public farmPlotBreakableScriptable breakableItem;  // The ScriptableObject for the plot
    public GameObject flag;  // The flag UI element
    public GameObject Outline;  // The outline to disable when broken
    public GameObject particlePrefab;  // The particle effect to play when broken
    public SpriteRenderer flagSpriteRenderer; // The SpriteRenderer for the flag
    public int currentDurability;  // Tracks current durability
    private bool replacementStarted;
    [HideInInspector]
    public string stableSaveId;
    [HideInInspector]
    public string legacySaveKey;

    /// <summary>
    /// A missing asset costs nothing, otherwise the price is at least 1 even if the asset says 0 or
    /// less.
    /// </summary>
    public int PurchasePrice => breakableItem == null ? 0 : Mathf.Max(1, breakableItem.purchasePrice);

    public void ResetDurability()
    {
        // Reset durability to the original value from ScriptableObject
        currentDurability = breakableItem.maxDurability;
    }

    void Start()
    {
        FarmPlotGrassStabilizer.DisableGrassAnimators(gameObject);
        Initialize();
        MoveUpAndDown();
    }

    void Initialize()
    {
        // Set the initial durability based on the ScriptableObject
        currentDurability = breakableItem.Durability;  // Get durability from ScriptableObject

        // Initialize the flag sprite
        flagSpriteRenderer = flag.GetComponent<SpriteRenderer>();
        if (breakableItem.FlagStages.Length > 1)
        {
            flagSpriteRenderer.sprite = breakableItem.FlagStages[0];  // Start with the first flag sprite
        }

        // Find the CardUpgradeLogicScript in the scene
        CardUpgradeLogicScript = FindObjectOfType<CardUpgradeLogic>();
        if (CardUpgradeLogicScript == null)
        {
            Debug.LogError("CardUpgradeLogicScript not found in scene!");
        }
    }

    public void DecreaseDurability(GameObject collidingObject)
    {
        // Decrease durability if greater than zero
        if (currentDurability > 0)
        {
            currentDurability--;

            // Update card data durability
            CardUpgradeLogicScript.currentCardData.durability -= 10;

            HUDLogic.Instance.RefreshToolDurabilityHUD();

            // Update the flag sprite based on durability
            UpdateFlagSprite();

            // Log durability for debugging
            Debug.Log("Current durability: " + currentDurability);
        }

        // Trigger breaking effects if durability is <= 0
        if (currentDurability <= 0)
        {
            // Breaking routes through the purchase path, so a worn plot is replaced only if the
            // player can pay.
            Break(collidingObject, 0); // Trigger break effects if durability is low
        }
    }

    void UpdateFlagSprite()
    {
        // Check if the currentDurability is within the bounds of the FlagStages array
        if (currentDurability >= 0 && currentDurability < breakableItem.FlagStages.Length)
        {
            // Directly assign the sprite from the FlagStages array
            flagSpriteRenderer.sprite = breakableItem.FlagStages[currentDurability];
        }
        else
        {
            Debug.LogError("FlagStages array does not have enough elements for current durability.");
        }
    }

    public void Break(GameObject collidingObject, int breakOption = 0)
    {
        TryPurchase(collidingObject, breakOption);
    }

    public bool TryPurchase(GameObject collidingObject, int breakOption = 0)
    {
        // Only the plot itself may be replaced, and only once; the flag blocks a second purchase
        // while the first is still resolving or the object is being destroyed.
        if (replacementStarted || !gameObject.activeInHierarchy || breakableItem == null || collidingObject != gameObject)
            return false;
        // Option 0, 1 and 2 pick the three replacement prefabs; any other option yields null and
        // the purchase is refused.
        GameObject replacement = breakOption == 0 ? breakableItem.BrokeObject : breakOption == 1 ? breakableItem.BrokeObjectOption1 : breakOption == 2 ? breakableItem.BrokeObjectOption2 : null;
        if (replacement == null)
        {
            Debug.LogWarning(string.Format("Plot '{0}' has no replacement for option {1}.", name, breakOption));
            return false;
        }
        if (coinFXScript.Balance < PurchasePrice)
        {
            NotificationManager.Instance?.InstantiatePrefab("Plot costs " + PurchasePrice + " coins", null);
            return false;
        }

        // Set before spawning so a re-entrant call from the spend callback or a second collision
        // cannot buy twice; it is cleared again only on the failure path.
        replacementStarted = true;
        GameObject next = Instantiate(replacement, transform.position, transform.rotation, transform.parent);
        next.transform.localScale = transform.localScale;
        // The save transfer runs as the spend callback, so the new plot inherits crops and water
        // only when the coins were actually taken. If the spend fails, the spawned replacement is
        // disabled before Destroy so it never runs a frame.
        if (!coinFXScript.TrySpendCoins(PurchasePrice, () => GetComponent<FarmPlotSave>()?.TransferTo(next, breakOption, false).SaveNow()))
        {
            next.SetActive(false);
            Destroy(next);
            replacementStarted = false;
            return false;
        }
        // The reported card number is offset by the option, so option 2 reports 72.
        CardenMilestoneRewards.CardUsed(70 + breakOption);
        if (particlePrefab != null)
        {
            Vector3 particlePos = collidingObject.transform.position + Vector3.up * 0.2f;
            Quaternion particleRotation = particlePrefab.transform.rotation;
            Instantiate(particlePrefab, particlePos, particleRotation);
        }
        else
        {
            Debug.LogWarning("particlePrefab is not assigned in the Inspector!");
        }
        currentDurability = 0;

        if (Outline != null)
        {
            Outline.SetActive(false);
        }
        // The tool system is cleared only when it still points at this plot, so it never holds a
        // destroyed object.
        if (ToolSystem.Instance != null && ToolSystem.Instance.collidingObj == gameObject)
            ToolSystem.Instance.clearCollidingAssignments();
        // Deactivated first so it stops taking interactions in the same frame; Destroy only takes
        // effect at frame end.
        gameObject.SetActive(false);
        Destroy(gameObject);
        return true;
    }

    void OnDisable()
    {
        // Stops the looping flag tween so it does not keep running on an inactive or destroyed
        // object.
        if (flag != null)
            flag.transform.DOKill();
    }

    // simple animation to make the flag icon go up/down (idle animation)
    void MoveUpAndDown()
    {
        // Tween the flag's vertical position up with easing
        flag.transform.DOMoveY(flag.transform.position.y + 0.1f, 2f)
            .SetEase(Ease.InOutSine)
            .OnComplete(() =>
            {
                // Tween the flag's vertical position down with easing, and loop the animation
                flag.transform.DOMoveY(flag.transform.position.y - 0.1f, 2f)
                    .SetEase(Ease.InOutSine)
                    .OnComplete(MoveUpAndDown);  // Recursively call MoveUpAndDown for the loop
            });
    }

    public void FlagPop(GameObject target, float popScale = 1.2f, float shrinkScale = 0.85f, float duration = 0.4f)
    {
        if (target == null) return;

        Vector3 originalScale = target.transform.localScale;

        // Each of the three phases takes a third of the duration, e.g. 0.4 s gives about 0.133 s
        // each, and always ends back at the captured scale.
        target.transform.DOScale(originalScale * popScale, duration / 3)
            .SetEase(Ease.OutQuad) // Expand
            .OnComplete(() =>
            {
                // Contract slightly smaller than original scale
                target.transform.DOScale(originalScale * shrinkScale, duration / 3)
                    .SetEase(Ease.InQuad)
                    .OnComplete(() =>
                    {
                        // Return to normal scale
                        target.transform.DOScale(originalScale, duration / 3)
                            .SetEase(Ease.OutBounce);
                    });
            });
    }

    public void PlayParticleEffect()
    {
        particlePrefab.SetActive(true);       // Activate the particle effect
        StartCoroutine(DelayedParticleEffect());  // Start the coroutine to deactivate the particle effect later
    }

    /// <summary>
    /// Turns the shared particle object off again two seconds after PlayParticleEffect enables it.
    /// </summary>
    IEnumerator DelayedParticleEffect()
    {
        yield return new WaitForSeconds(2f);           // Wait for 2 seconds
        particlePrefab.SetActive(false);               // Deactivate the particle effect
    }
}
