/*
 * Tracks hits on one breakable resource or broken fence and performs the break when durability
 * runs out. Start restores saved state: an already repaired fence is destroyed, and a depleted
 * resource skips setup. Otherwise Initialize sets durability, from the asset or a random 3 to 5
 * tree hit count, and finds the tool, card and HUD instances. Each hit arrives through
 * DecreaseDurability, which lowers durability, spends one point of the current tool card, updates
 * the flag sprite, breaks at zero and disconnects a tool that has just broken. Hammer hits on
 * fences go to DecreaseDurabilityFence, which swaps in a random replacement and records it.
 * hasTriggeredBreak keeps the whole sequence to one break.
 */
using DG.Tweening;
using UnityEngine;

[DisallowMultipleComponent]
public class breakableLogic : MonoBehaviour
{
    public ToolSystem ToolSystemScript;
    public CardUpgradeLogic CardUpgradeLogicScript;
    public HUDLogic HUDLogicScript;
    public BreakableScriptable breakableItem;

    public GameObject flag;
    public GameObject Outline;
    public GameObject particlePrefab;

    /// <summary>
    /// Set by Break and BreakFence; blocks further hits, repairs and second breaks. ResetDurability
    /// does not clear it.
    /// </summary>
    public bool hasTriggeredBreak = false;
    public SpriteRenderer flagSpriteRenderer;
    public int currentDurability;
    /// <summary>
    /// Serialized so the roll persists. Any value outside 3 to 5, including the default 0, is
    /// re-rolled on first read.
    /// </summary>
    [SerializeField, HideInInspector] private int treeHitsRequired;
    public GameObject breakFXPrefab;
    /// <summary>
    /// Paused in OnDisable, resumed in OnEnable and killed in OnDestroy, so the endless loop does
    /// not outlive this component.
    /// </summary>
    private Tween flagBobTween;
    /// <summary>
    /// Set in Start for fences only; BreakFence computes the key itself if this is still null.
    /// </summary>
    private string fenceSaveKey;

    /// <summary>
    /// Looked up with GetComponent on every access; many members branch on it to choose tree hit
    /// counts over asset durability.
    /// </summary>
    public bool UsesTreeHitCount => GetComponent<TreeChopPresentation>() != null;
    public bool HidesTreeInteractionUI => UsesTreeHitCount || CompareTag("Tree-Interactive") || CompareTag("DeadTree-Interactive");

    public void HideTreeInteractionUI()
    {
        if (!HidesTreeInteractionUI) return;

        if (flag != null)
        {
            foreach (SpriteRenderer marker in flag.GetComponentsInChildren<SpriteRenderer>(true))
                if (marker.name != "Alert") marker.enabled = false;
            if (flag.name != "Alert") flag.SetActive(false);
        }
        foreach (TreeChopProgress progress in GetComponentsInChildren<TreeChopProgress>(true))
            progress.HidePresentation();
        foreach (UnityEngine.UI.Slider slider in GetComponentsInChildren<UnityEngine.UI.Slider>(true))
        {
            slider.enabled = false;
            slider.gameObject.SetActive(false);
        }
    }

    public int TreeHitsRequired
    {
        get
        {
            // Random.Range with ints excludes the maximum, so the roll is 3, 4 or 5. For example,
            // a stored 0 becomes, say, 4 and stays 4 for later reads.
            if (treeHitsRequired < 3 || treeHitsRequired > 5)
                treeHitsRequired = Random.Range(3, 6);
            return treeHitsRequired;
        }
    }

    [SerializeField, HideInInspector] private bool fenceProgressEnlarged;

    public void ConfigureFenceProgressSize()
    {
        // Doubles the fence progress bar's x and y only once; the serialized flag stops repeat
        // enables from doubling it again, e.g. 1,1,1 becomes 2,2,1 and stays there.
        if (fenceProgressEnlarged || !CompareTag("BrokenFence"))
            return;

        Transform progress = transform.Find("Outline/Canvas/MainGrowSlider");
        if (progress == null)
            return;

        Vector3 scale = progress.localScale;
        progress.localScale = new Vector3(scale.x * 2f, scale.y * 2f, scale.z);
        fenceProgressEnlarged = true;
    }

    private void OnEnable()
    {
        // Runs on every activation; the UI is hidden after placement and setup. A surviving bob
        // tween resumes rather than a new one being created.
        ConfigureFoliagePickupPhysics();
        HideFoliageBubbles();
        ConfigureFenceProgressSize();
        FoliageGroundPlacement.Align(gameObject);
        ResourceGroundDirt.Ensure(gameObject);
        AnchoredTreeWind.EnsureBamboo(gameObject);
        HideTreeInteractionUI();
        if (flagBobTween != null && flagBobTween.IsActive())
            flagBobTween.Play();
    }

    public void ConfigureFoliagePickupPhysics()
    {
        if (!CompareTag("Grass-Interactive") && !CompareTag("Mushroom-Interactive"))
            return;

        // Grass and mushroom colliders become triggers and their bodies kinematic without gravity,
        // so the pickups neither fall nor push the player.
        foreach (Collider collider in GetComponentsInChildren<Collider>(true))
            collider.isTrigger = true;
        foreach (Rigidbody body in GetComponentsInChildren<Rigidbody>(true))
        {
            body.useGravity = false;
            body.isKinematic = true;
        }
    }

    public void HideFoliageBubbles()
    {
        FoliageBubbleVisibility.Hide(gameObject);
    }

    private void OnDisable()
    {
        if (flagBobTween != null && flagBobTween.IsActive())
            flagBobTween.Pause();
    }

    private void OnDestroy()
    {
        if (flagBobTween != null)
            flagBobTween.Kill(false);
        flagBobTween = null;
    }

    void Start()
    {
        FoliageGroundPlacement.Align(gameObject);
        AnchoredTreeWind.EnsureBamboo(gameObject);
        if (CompareTag("BrokenFence"))
        {
            fenceSaveKey = FenceWorldProgress.Key(transform);
            // A non-null result means a repair was already recorded under this position key, so
            // this broken fence is removed instead of reappearing.
            if (FenceWorldProgress.Restore(this, fenceSaveKey) != null)
            {
                Destroy(gameObject);
                return;
            }
        }
        // Ordinary resources restore their depleted state first and skip Initialize when Restore
        // returns true. Trees, dead trees, vines, fences and dug holes (which share the dug object's
        // position, so its key) are excluded from this check.
        if (!CompareTag("BrokenFence") && !CompareTag("Tree-Interactive") && !CompareTag("EmptyHole-Interactive") &&
            GetComponent<TreeChopPresentation>() == null && GetComponent<DeadTreeBreak>() == null &&
            GetComponent<VineAxeCuttable>() == null &&
            ResourceWorldProgress.Ensure(gameObject).Restore(breakableItem))
            return;
        Initialize();
        // The flag bobs only if it exists and tree interaction UI is not being hidden.
        if (flag != null && !HidesTreeInteractionUI)
            MoveUpAndDown();
    }

    private void Initialize()
    {
        // Non-trees start from Durability, while ResetDurability uses maxDurability.
        currentDurability = UsesTreeHitCount ? TreeHitsRequired : breakableItem.Durability;
        if (flag != null)
        {
            flagSpriteRenderer = flag.GetComponent<SpriteRenderer>();
            if (flagSpriteRenderer != null && breakableItem.FlagStages.Length > 0)
                flagSpriteRenderer.sprite = breakableItem.FlagStages[0];
        }
        if (ToolSystemScript == null)
            ToolSystemScript = ToolSystem.Instance;
        if (CardUpgradeLogicScript == null && CardManager.Instance != null)
            CardUpgradeLogicScript = CardManager.Instance.CardUpgradeLogicScript;
        if (HUDLogicScript == null)
            HUDLogicScript = HUDLogic.Instance;
    }

    private void OnTriggerEnter(Collider other)
    {
        // Fences never show the proximity outline.
        if (!CompareTag("BrokenFence") && Outline != null && other.CompareTag("Player"))
            Outline.SetActive(true);
    }

    private void OnTriggerExit(Collider other)
    {
        if (!CompareTag("BrokenFence") && Outline != null && other.CompareTag("Player"))
            Outline.SetActive(false);
    }

    public void ResetDurability()
    {
        // Also clears any chop notch; the break guard is left as it is.
        currentDurability = UsesTreeHitCount ? TreeHitsRequired : breakableItem.maxDurability;
        GetComponent<TreeChopNotch>()?.ResetCut();
    }

    public void DecreaseDurability(GameObject collidingObject)
    {
        if (collidingObject == null || !gameObject.activeInHierarchy || hasTriggeredBreak)
            return;

        // This branch tests the colliding object's tag. DecreaseDurabilityFence then also requires
        // that object to be this one.
        if (collidingObject.CompareTag("BrokenFence") && ToolSystemScript != null && ToolSystemScript.currentTool == ToolSystem.ToolType.Hammer)
        {
            DecreaseDurabilityFence(collidingObject);
            return;
        }

        if (breakableItem == null)
            return;

        bool usesLogAxeBreak = GetComponent<DeadTreeBreak>() != null;
        // DeadTreeBreak objects may lack a BrokeObject because Break handles them with
        // BreakPermanently.
        if (breakableItem.BrokeObject == null && !usesLogAxeBreak)
            return;

        bool toolBreakThisHit = false;
        if (currentDurability > 0)
        {
            // The bush reaction plays on every hit but the last. With durability 3, the hits at 3
            // and 2 play it; the hit that reaches 0 gets it from HandleBreak instead.
            if (CompareTag("Bush-Interactive") && currentDurability > 1)
                BushPickReaction.Play(gameObject);
            currentDurability--;
            CardenMilestoneRewards.ActiveToolUsed();

            var currentCard = CardUpgradeLogicScript != null ? CardUpgradeLogicScript.currentCardData : null;
            if (currentCard != null)
            {
                currentCard.NormalizeDurability();
                int before = currentCard.durability;
                currentCard.SpendDurability(1);
                currentCard.isBroken = currentCard.UsesDurability && currentCard.durability <= 0;
                // True only if this hit actually lowered card durability and left the card broken.
                // For example, 1 going to 0 on a durability-using card gives true; a card already
                // at 0 gives false.
                toolBreakThisHit = before > currentCard.durability && currentCard.isBroken;
                HUDLogicScript?.RefreshToolDurabilityHUD();
            }

            UpdateFlagSprite();
            Debug.Log("Object durability: " + currentDurability);
        }

        // An object already at 0 breaks on the next hit without spending card durability.
        if (currentDurability <= 0)
            Break(collidingObject);

        // The object breaks before the tool is disconnected, so the final hit still counts.
        if (toolBreakThisHit)
            ForceToolDisconnect();
    }

    private void ForceToolDisconnect()
    {
        if (ToolSystemScript == null)
            return;

        Debug.Log(" Tool broke — disabling break visuals and disconnecting.");
        // Order: visuals off, the interaction flag cleared, colliding assignments cleared, then
        // the broken tool is returned to the hand.
        ToolSystemScript.DisableBreakableInteractionVisuals();
        ToolSystemScript.isInteractingWithObject = false;
        ToolSystemScript.clearCollidingAssignments();
        ToolSystemScript.HandleBrokenToolAndReturnToHand();
    }

    public bool CanRepairFence
    {
        get
        {
            if (!gameObject.activeInHierarchy || hasTriggeredBreak || currentDurability <= 0 || breakableItem == null || breakableItem.AllRockPrefabs == null)
                return false;
            // Needs at least one non-null replacement, the same filter BreakFence applies.
            foreach (GameObject prefab in breakableItem.AllRockPrefabs)
                if (prefab != null)
                    return true;
            return false;
        }
    }

    public void DecreaseDurabilityFence(GameObject collidingObject)
    {
        if (collidingObject != gameObject || !CanRepairFence ||
            ToolSystemScript == null || ToolSystemScript.currentTool != ToolSystem.ToolType.Hammer)
            return;

        var currentCard = CardUpgradeLogicScript != null ? CardUpgradeLogicScript.currentCardData : null;
        if (currentCard == null || currentCard.toolType != ToolSystem.ToolType.Hammer)
            return;

        currentCard.NormalizeDurability();
        // A hammer card at zero or already broken cannot repair.
        if (currentCard.durability <= 0 || currentCard.isBroken)
            return;

        currentDurability--;
        CardenMilestoneRewards.CardUsed(currentCard);
        currentCard.SpendDurability(1);
        // Here broken means durability exactly 0, unlike the UsesDurability check in
        // DecreaseDurability.
        currentCard.isBroken = currentCard.durability == 0;
        HUDLogicScript?.RefreshToolDurabilityHUD();
        soundManager.Instance?.PlayRandom("HammerHitGroup");

        if (currentDurability <= 0)
            BreakFence(collidingObject);

        if (currentCard.isBroken)
            ForceToolDisconnect();
    }

    private void UpdateFlagSprite()
    {
        if (flagSpriteRenderer == null || breakableItem == null ||
            breakableItem.FlagStages == null || breakableItem.FlagStages.Length == 0)
            return;

        int maximum = UsesTreeHitCount ? TreeHitsRequired : Mathf.Max(1, breakableItem.maxDurability);
        // Maps damage to a stage and rounds up. With maxDurability 5 and 5 stages, durability 3
        // gives (1 - 0.6) * 4 = 1.6, which becomes stage 2; 5 gives stage 0 and 0 gives stage 4.
        int stage = Mathf.Clamp(Mathf.CeilToInt((1f - Mathf.Clamp01((float)currentDurability / maximum)) * (breakableItem.FlagStages.Length - 1)),
            0, breakableItem.FlagStages.Length - 1);
        flagSpriteRenderer.sprite = breakableItem.FlagStages[stage];
    }

    private void Break(GameObject collidingObject)
    {
        if (hasTriggeredBreak)
            return;

        if (breakableItem == null)
        {
            Debug.LogWarning($"{name} has no BreakableScriptable assigned!");
            return;
        }

        // Set before HandleBreak so any re-entry during the break returns early.
        hasTriggeredBreak = true;
        bool isLootyFoliage = CompareTag("Grass-Interactive") ||
            CompareTag("Mushroom-Interactive") || CompareTag("Bush-Interactive");

        // Matches any tag containing "rock" in any case, such as "Rock-Interactive".
        if (gameObject.tag.ToLowerInvariant().Contains("rock"))
        {
            CardenSfx.Play(CardenSfxId.RockBreak, transform.position);
        }

        if (CompareTag("Grass-Interactive") && ToolSystem.Instance != null &&
            ToolSystem.Instance.currentTool == ToolSystem.ToolType.Hand)
        {
            CardenSfx.Play(CardenSfxId.HandGrabGrass);
        }

        if (isLootyFoliage)
        {
            CardenSfx.PlayGroup("UISinglePop", transform.position, 0.4f, 1.06f);
        }

        if (CompareTag("Grass-Interactive"))
            DailyActivityRecap.Record("grass", "Grass gathered", 1);
        if (CompareTag("Tree-Interactive") || CompareTag("DeadTree-Interactive") || GetComponent<DeadTreeBreak>() != null)
            DailyActivityRecap.Record("trees", "Trees chopped", 1);
        if (gameObject.tag.ToLowerInvariant().Contains("rock"))
            DailyActivityRecap.Record("rocks", "Rocks mined", 1);

        DeadTreeBreak deadTree = GetComponent<DeadTreeBreak>();
        // A permanent dead-tree break needs no regeneration, no BrokeObject and a DeadTreeBreak
        // component. A non-regenerating HandleBreak also releases the tool's interaction.
        if (!breakableItem.regenerates && breakableItem.BrokeObject == null && deadTree != null)
        {
            deadTree.BreakPermanently();
        }
        else if (breakableItem.regenerates)
        {
            breakableItem.HandleBreak(gameObject);
        }
        else
        {
            breakableItem.HandleBreak(gameObject);
            if (ToolSystem.Instance != null)
            {
                ToolSystem.Instance.isInteractingWithObject = false;
                ToolSystem.Instance.clearCollidingAssignments();
            }
        }

        if (particlePrefab != null)
        {
            // Spawned 0.2 units above the colliding object rather than this object, and passed to
            // SuppressLoot.
            Vector3 particlePosition = collidingObject.transform.position + Vector3.up * 0.2f;
            particleLogic.SuppressLoot(Instantiate(particlePrefab, particlePosition, particlePrefab.transform.rotation));
        }

        currentDurability = 0;

        if (Outline != null)
            Outline.SetActive(false);
        if (ToolSystemScript != null)
            ToolSystemScript.EndInteraction();
    }

    private void BreakFence(GameObject collidingObject)
    {
        if (hasTriggeredBreak || breakableItem == null)
            return;

        // Null prefabs are dropped; with none left, the method returns before setting
        // hasTriggeredBreak, so the fence can still be hit.
        GameObject[] replacements = System.Array.FindAll(
            breakableItem.AllRockPrefabs ?? System.Array.Empty<GameObject>(),
            prefab => prefab != null);
        if (replacements.Length == 0)
            return;

        hasTriggeredBreak = true;
        Vector3 pos = transform.position;
        Quaternion rot = transform.rotation;

        GameObject picked = replacements[Random.Range(0, replacements.Length)];

        // The replacement shares this fence's parent, pose and local scale before Fit adjusts it.
        GameObject repaired = Instantiate(picked, pos, rot, transform.parent);
        repaired.transform.localScale = transform.localScale;
        FenceRepairReplacement.Fit(gameObject, repaired);
        // Stored under the position key, so Start on a later load destroys this broken fence.
        FenceWorldProgress.Record(fenceSaveKey ?? FenceWorldProgress.Key(transform), picked);
        DailyActivityRecap.Record("fences", "Fences repaired", 1);
        CardenEarningEvents.WorldCompleted("repair", transform);

        if (particlePrefab != null)
            Instantiate(particlePrefab, pos + Vector3.up * 0.2f, rot);

        if (breakFXPrefab != null)
            Destroy(Instantiate(breakFXPrefab, pos, rot), 1f);

        currentDurability = 0;
        if (Outline != null)
            Outline.SetActive(false);
        // The repair flow completes only when the tool is targeting this fence.
        if (ToolSystemScript != null && ToolSystemScript.collidingObj == gameObject)
        {
            ToolSystemScript.CompleteFenceRepair(gameObject);
            HUDLogic.Instance?.ShowAllHUD();
        }

        gameObject.SetActive(false);
        // Hidden at once, then destroyed 0.3 seconds later.
        Destroy(gameObject, 0.3f);
    }



    [SerializeField] private AchievementData firstBreakRock;
    [SerializeField] private AchievementData firstBreakTree;

    private void MoveUpAndDown()
    {
        // Returns if a live tween exists, so repeated calls do not stack bobbing.
        if (flag == null || (flagBobTween != null && flagBobTween.IsActive()))
            return;

        // Rises 0.1 units from the current world Y over 2 seconds, then yoyos forever (-1 loops).
        flagBobTween = flag.transform.DOMoveY(flag.transform.position.y + 0.1f, 2f)
            .SetEase(Ease.InOutSine)
            .SetLoops(-1, LoopType.Yoyo);
        // Starts paused when disabled; OnEnable resumes it.
        if (!isActiveAndEnabled)
            flagBobTween.Pause();
    }


    public void FlagPop(GameObject target, float popScale = 1.2f, float shrinkScale = 0.85f, float duration = 0.4f)
    {
        if (target == null) return;

        Vector3 originalScale = target.transform.localScale;

        // Three chained phases of duration/3 each. With 0.4, each phase is about 0.133 s: grow to
        // 1.2x, shrink to 0.85x, then bounce back to the scale captured at the call.
        target.transform.DOScale(originalScale * popScale, duration / 3)
            .SetEase(Ease.OutQuad)
            .OnComplete(() =>
            {
                target.transform.DOScale(originalScale * shrinkScale, duration / 3)
                    .SetEase(Ease.InQuad)
                    .OnComplete(() =>
                    {
                        target.transform.DOScale(originalScale, duration / 3)
                            .SetEase(Ease.OutBounce);
                    });
            });
    }


    public void PlayParticleEffect()
    {
        if (particlePrefab == null) return;
        // Toggles the referenced object itself, not an instance; it is turned off again after 2
        // seconds.
        particlePrefab.SetActive(true);
        StartCoroutine(DelayedParticleEffect());
    }


    private System.Collections.IEnumerator DelayedParticleEffect()
    {
        yield return new WaitForSeconds(2f);
        if (particlePrefab != null)
            particlePrefab.SetActive(false);
    }
    private System.Collections.IEnumerator DestroyAfterDelay(float delay)
    {
        // Waits the given delay, then destroys this object; Destroy takes effect at frame end, so
        // the log line can still read the name.
        yield return new WaitForSeconds(delay);

        if (this.gameObject != null)
        {
            Destroy(this.gameObject);
            Debug.Log($"Destroyed {this.gameObject.name} after {delay} second delay.");
        }
    }

    /// <summary>
    /// False when no asset is assigned.
    /// </summary>
    public bool IsRegenerating => breakableItem != null && breakableItem.regenerates;
}
