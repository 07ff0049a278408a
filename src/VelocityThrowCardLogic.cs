/*
 * Runs the slingshot's load, charge and release cycle. PrepareRock spawns a frozen rock at the
 * spawn point that scales in, and StartVelocityCharge grows its velocity each frame while the
 * button is held. ReleaseProjectile stops the charge and then keeps, fires or discards the shot by
 * speed. Firing turns the rock's physics on, uses one rock card and one point of durability, then
 * starts a cooldown or hands a broken tool back to ToolSystem. CancelShot, also run on disable,
 * stops all coroutines and destroys any held rock.
 */
using DG.Tweening;
using System.Collections;
using UnityEngine;
using UnityEngine.InputSystem;

public class VelocityThrowCardLogic : MonoBehaviour
{
    [Header("Velocity Settings")]
    public float chargeRate = 60f;
    public float maxVelocity = 100f;
    public float minVelocityToFire = 20f;
    public float resetDelay = 0.25f;
    public float cooldownTime = 0.4f;

    [Header("Visuals")]
    public float targetScale = 0.5f;
    public float scaleDuration = 0.5f;

    [Header("References")]
    public cardActionsLogic cardActionsLogicScript;
    public CardHandsAnimationLogic CardHandsAnimationLogicScript;

    [Header("Spawn")]
    public Transform projectileParent;
    public Transform SpawnPoint;
    public GameObject RockPrefab;

    /// <summary>
    /// Launch speed along SpawnPoint.forward, kept between 0 and maxVelocity while charging.
    /// </summary>
    private float velocity = 0f;

    private bool charging = false;
    private bool slingshotOnCooldown = false;

    private Coroutine velocityCoroutine;
    private GameObject heldProjectile;
    private bool rockLoaded = false;

    /// <summary>
    /// The slingshot can be used only when it is the current tool, its equipped card exists and
    /// still has durability, and the hand is absent or closed and not mid-transition.
    /// </summary>
    private bool CanUseSlingshot =>
        ToolSystem.Instance != null
        && ToolSystem.Instance.currentTool == ToolSystem.ToolType.SlingShot
        && ToolSystem.Instance.EquippedToolCard(ToolSystem.ToolType.SlingShot) is CardID card
        && card.CanUseDurability
        && (TestingHand.Instance == null
            || (!TestingHand.Instance.IsTransitioning
                && TestingHand.Instance.CurrentState == TestingHand.HandState.Closed));

    public void CancelShot()
    {
        // Stopping every coroutine also ends a running cooldown, which is why the cooldown flag is
        // cleared by hand below.
        StopAllCoroutines();
        velocityCoroutine = null;
        if (heldProjectile != null)
        {
            // The scale-in tween is killed first so it does not keep running on a destroyed
            // transform.
            heldProjectile.transform.DOKill();
            Destroy(heldProjectile);
        }
        slingshotOnCooldown = false;
        ClearProjectileState();
    }

    void OnDisable()
    {
        CancelShot();
    }

    void Awake()
    {
        if (SpawnPoint == null)
        {
            var found = transform.Find("RockSpawn");
            if (found != null)
            {
                SpawnPoint = found;
                Debug.Log("SpawnPoint auto-assigned: " + SpawnPoint.name);
            }
        }
    }

    // powering up

    public void PrepareRock()
    {
        if (!CanUseSlingshot
            || cardActionsLogicScript == null
            || cardActionsLogicScript.rockCardID == null
            || RockPrefab == null
            || SpawnPoint == null)
        {
            return;
        }

        if (slingshotOnCooldown) return;

        // Only one rock is held at a time. Having a rock card is required here, but the card is
        // only spent on launch.
        if (!rockLoaded && heldProjectile == null
            && cardActionsLogicScript.rockCardID.quantity > 0)
        {
            heldProjectile = Instantiate(
                RockPrefab,
                SpawnPoint.position,
                SpawnPoint.rotation,
                projectileParent
            );
            LootPickup.SuppressRewards(heldProjectile);

            if (heldProjectile.TryGetComponent(out Rigidbody rb))
            {
                // The held rock does not fall or collide until launch restores its physics.
                rb.useGravity = false;
                rb.isKinematic = true;
                rb.detectCollisions = false;
            }

            // The rock grows from zero to targetScale, overshooting slightly with OutBack.
            heldProjectile.transform.localScale = Vector3.zero;
            heldProjectile.transform.DOScale(targetScale, scaleDuration).SetEase(Ease.OutBack);

            rockLoaded = true;
            Debug.Log("Rock loaded.");
        }
        else
        {
            Debug.Log("No rock available.");
            // Play empty feedback on the slingshot tool's animator
            cardActionsLogicScript.SlingShotAnimator?.SetTrigger("EmptyShake");
        }

    }

    // Chrage Velocity
    public void StartVelocityCharge()
    {
        if (!CanUseSlingshot || !rockLoaded || heldProjectile == null)
        {
            return;
        }

        // Repeated charge requests do not start a second loop.
        if (velocityCoroutine == null)
        {
            velocityCoroutine = StartCoroutine(ChargeLoop());
        }
    }

    // Release & launch
    public void ReleaseProjectile()
    {
        if (!CanUseSlingshot)
        {
            // If the slingshot stopped being usable mid-charge, releasing throws the shot away.
            CancelShot();
            return;
        }

        charging = false;

        if (velocityCoroutine != null)
        {
            // Release nulls the handle itself because a stopped coroutine never reaches its own
            // cleanup line.
            StopCoroutine(velocityCoroutine);
            velocityCoroutine = null;
        }

        if (!rockLoaded || heldProjectile == null)
        {
            Debug.Log("Release called but no rock loaded.");
            return;
        }
        // A release at or below 0.1 counts as no charge, and the rock stays loaded for another
        // try.
        if (velocity <= 0.1f)
        {
            Debug.Log("Released without charging — rock stays loaded.");
            return;
        }
        // Example with the defaults 60 and 20: holding for about 0.34 s gives roughly 20.4 and
        // fires. A shorter hold keeps the rock loaded, and its velocity returns to zero after
        // resetDelay. Reaching 100 takes about 1.67 s.
        if (velocity >= minVelocityToFire)
        {
            LaunchHeldRock();
        }
        StartCoroutine(ResetLaunchVelocityDelayed());
    }

    // Loop
    private IEnumerator ChargeLoop()
    {
        charging = true;
        velocity = 0f;

        // The loop ends when ReleaseProjectile clears charging or stops this coroutine.
        while (charging)
        {
            velocity += chargeRate * Time.deltaTime;
            velocity = Mathf.Clamp(velocity, 0f, maxVelocity);
            yield return null;
        }

        velocityCoroutine = null;
    }

    // The Launch
    private void LaunchHeldRock()
    {
        if (!CanUseSlingshot
            || !rockLoaded
            || heldProjectile == null
            || slingshotOnCooldown)
        {
            return;
        }
        // A missing reference or an empty rock stack at launch time cancels the shot and destroys
        // the rock.
        if (cardActionsLogicScript == null
            || cardActionsLogicScript.rockCardID == null
            || cardActionsLogicScript.rockCardID.quantity <= 0
            || SpawnPoint == null)
        {
            CancelShot();
            return;
        }
        if (!heldProjectile.TryGetComponent(out Rigidbody rb))
        {
            CancelShot();
            return;
        }
        // CanUseSlingshot has just confirmed this card exists.
        var card = ToolSystem.Instance.EquippedToolCard(ToolSystem.ToolType.SlingShot);

        rb.useGravity = true;
        rb.isKinematic = false;
        rb.detectCollisions = true;

        rb.linearVelocity = SpawnPoint.forward * velocity;
        CardenSfx.Play(29);
        CardenMilestoneRewards.ActiveToolUsed();

        cardActionsLogicScript.DecreaseCardQuantity();
        
        if (CardHandsAnimationLogicScript != null)
            CardHandsAnimationLogicScript.HeldCardRefreshAnimation();

        // The rock is detached with its world pose kept, so it flies free of the projectile parent
        // and is destroyed four seconds later.
        heldProjectile.transform.SetParent(null, true);
        Destroy(heldProjectile, 4f);

        ClearProjectileState();
        Debug.Log($"Rock launched at {velocity}.");
        // Tool durability
        card.SpendDurability(1);
        var hud = HUDLogic.Instance;
        if (hud != null) hud.RefreshToolDurabilityHUD();
        // A broken tool is passed to ToolSystem. Otherwise the cooldown blocks PrepareRock for
        // cooldownTime.
        if (card.isBroken)
            ToolSystem.Instance.HandleBrokenToolAndReturnToHand();
        else
            StartCoroutine(SlingshotCooldown());
    }




    // Drop Rock (Holding Logic)
    private void DropRock()
    {
        return;
    }

    // cleaning up local vars after attempting to launch a rock
    private void ClearProjectileState()
    {
        // This only drops references. Callers destroy or launch the rock before calling it.
        heldProjectile = null;
        rockLoaded = false;
        velocity = 0f;
        charging = false;
    }

    // Cooldown coroutine 
    private IEnumerator SlingshotCooldown()
    {
        slingshotOnCooldown = true;
        yield return new WaitForSeconds(cooldownTime);
        slingshotOnCooldown = false;
    }

    // resetting velocity coroutine
    private IEnumerator ResetLaunchVelocityDelayed()
    {
        yield return new WaitForSeconds(resetDelay);
        velocity = 0f;
        Debug.Log("Velocity reset.");
    }
}
