/*
 * Plays the seed-drop animation, grows the seedling in and controls the spot's watering bubble.
 * Start hides the seedling, waits for the SeedDrop clip length (2 s if the clip is missing) and
 * scales the seedling up over 0.35 s before clearing IsPlanting. The bubble shows only while the
 * spot is aimed at, planting is finished and the component is enabled. PrepareGrowth writes a
 * replant deadline into CardenSave under a key built from position and scene path, and
 * ReplantSecondsRemaining reads it back.
 */
using System;
using System.Collections;
using System.Globalization;
using UnityEngine;

/// <summary>
/// Scene-owned visual finish for an authored seed-spot dig. The gameplay state
/// is already changed by breakableLogic; this component supplies the seedling,
/// then the shared wet-earth cooldown before the pit can be dug again.
/// </summary>
public sealed class SeedPlantingPresentation : MonoBehaviour
{
    public const float FullGrowthSeconds = 5f;
    public const float ReplantCooldownSeconds = 60f;

    public Animator seedDropAnimator;
    public Transform seedling;
    public bool IsPlanting { get; private set; } = true;

    GameObject wateringBubble;
    bool isAimed;

    /// <summary>
    /// Searches children, including inactive ones, for the first sprite named seedPointDirt and
    /// returns a point 0.015 below it; otherwise returns this transform's position.
    /// </summary>
    public Vector3 GroundPosition
    {
        get
        {
            SpriteRenderer[] renderers = GetComponentsInChildren<SpriteRenderer>(true);
            foreach (SpriteRenderer renderer in renderers)
                if (renderer.sprite != null && renderer.sprite.name == "seedPointDirt")
                    return renderer.transform.position - Vector3.up * 0.015f;
            return transform.position;
        }
    }

    /// <summary>
    /// Height is ignored and x and z are rounded to half-unit steps, so for example x 3.3 and x 3.6
    /// both give 7 and share a key.
    /// </summary>
    public static string CooldownKey(Vector3 groundPosition, string scenePath) =>
        "SeedSpot.v1." + scenePath + "." + Mathf.RoundToInt(groundPosition.x * 2f) +
        "." + Mathf.RoundToInt(groundPosition.z * 2f);

    public static float ReplantSecondsRemaining(Vector3 position, string scenePath)
    {
        // A missing or unparsable entry means there is no cooldown. Ticks are 100 ns, so dividing
        // by 10,000,000 gives seconds, clamped to zero once the deadline has passed.
        if (!long.TryParse(CardenSave.GetString(CooldownKey(position, scenePath), ""),
                out long untilTicks)) return 0f;
        return (float)Math.Max(0d, ((double)untilTicks - DateTime.UtcNow.Ticks) / 10000000d);
    }

    void Awake()
    {
        breakableLogic breakable = GetComponent<breakableLogic>();
        // The authored watering bubble belongs to this seed spot, not to every
        // breakable in the scene group.
        if (breakable != null) wateringBubble = breakable.flag;
        RefreshBubble();
    }

    public void SetAimed(bool aimed)
    {
        isAimed = aimed;
        RefreshBubble();
    }

    void RefreshBubble()
    {
        // Hidden while the seed is still planting, even when aimed; Start calls this again once
        // planting ends.
        if (wateringBubble != null) wateringBubble.SetActive(isAimed && !IsPlanting && isActiveAndEnabled);
    }

    void OnDisable()
    {
        // Clearing the aim means that after re-enabling, the bubble stays hidden until SetAimed is
        // called again.
        isAimed = false;
        if (wateringBubble != null) wateringBubble.SetActive(false);
    }

    /// Mark replantable only after the planting visually completes.
    public void PrepareGrowth(GameObject growth)
    {
        if (growth == null) return;
        // The deadline is now plus 65 s: 5 s of growth followed by the 60 s cooldown.
        DateTime replantableAt = DateTime.UtcNow.AddSeconds(FullGrowthSeconds + ReplantCooldownSeconds);
        CardenSave.SetString(CooldownKey(GroundPosition, gameObject.scene.path),
            replantableAt.Ticks.ToString(CultureInfo.InvariantCulture));
        CardenSave.RequestCheckpoint();

        // Give the growth the scale of the breakable's broken object.
        breakableLogic breakable = GetComponent<breakableLogic>();
        // The scale is copied only when the whole chain from the breakable to its broken object
        // exists; otherwise the growth keeps its own scale.
        if (breakable != null && breakable.breakableItem != null && breakable.breakableItem.BrokeObject != null)
            growth.transform.localScale = breakable.breakableItem.BrokeObject.transform.localScale;
        FoliageGroundPlacement.AlignPlantedHole(growth);

        foreach (ParticleSystem system in growth.GetComponentsInChildren<ParticleSystem>(true))
        {
            // Activates every ancestor between the system and the growth root, so systems under
            // inactive children can play.
            for (Transform transform = system.transform; transform != growth.transform && transform != null;
                 transform = transform.parent) transform.gameObject.SetActive(true);
            system.Play(true);
        }
    }

    IEnumerator Start()
    {
        // The seedling's authored scale is saved before it is hidden, so the grow-in ends at that
        // scale.
        Vector3 grownScale = seedling != null ? seedling.localScale : Vector3.one;
        if (seedling != null) seedling.gameObject.SetActive(false);

        float dropLength = 2f;
        if (seedDropAnimator != null && seedDropAnimator.runtimeAnimatorController != null)
        {
            // AlwaysAnimate keeps the drop playing even when the animator is off screen, so the
            // wait below matches what is shown.
            seedDropAnimator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            seedDropAnimator.Play("SeedDrop", 0, 0f);
            foreach (AnimationClip clip in seedDropAnimator.runtimeAnimatorController.animationClips)
                if (clip.name == "SeedDrop") dropLength = clip.length;
        }
        yield return new WaitForSeconds(dropLength);

        if (seedling != null)
        {
            seedling.localScale = Vector3.zero;
            seedling.gameObject.SetActive(true);
            float elapsed = 0f;
            // The grow-in runs on scaled time; the assignment after the loop lands exactly on the
            // authored scale.
            while (elapsed < 0.35f)
            {
                elapsed += Time.deltaTime;
                seedling.localScale = grownScale * Mathf.SmoothStep(0f, 1f, elapsed / 0.35f);
                yield return null;
            }
            seedling.localScale = grownScale;
        }
        // Cleared only after the whole drop and grow-in, which is when the bubble may first
        // appear.
        IsPlanting = false;
        RefreshBubble();
    }
}
