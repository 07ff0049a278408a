/*
 * Leaves a trail of one-shot ripple bursts behind a swimming player. Each LateUpdate measures
 * horizontal movement since the last frame. Whenever the travelled distance passes the spacing, it
 * fires the next of twelve pooled particle systems at the water surface just behind the player.
 * Pool entries are created from the prefab on first use under a shared parent object, then reused
 * in turn, which restarts the oldest ripple.
 */
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(playerMovement))]
public sealed class SwimmingWake : MonoBehaviour
{
    const int PoolSize = 12;
    public GameObject ripplePrefab;
    [Min(0.1f)]
    public float spacing = 0.6f;

    playerMovement player;
    Transform pool;
    Vector3 previous;
    float travelled;
    bool tracking;
    readonly ParticleSystem[] ripples = new ParticleSystem[PoolSize];
    /// <summary>
    /// Next pool slot to use; wraps back to the first slot after the last.
    /// </summary>
    int cursor;

    void Awake()
    {
        player = GetComponent<playerMovement>();
    }

    void LateUpdate()
    {
        UpdateWake(Time.deltaTime);
    }

    void UpdateWake(float deltaTime)
    {
        if (player == null) player = GetComponent<playerMovement>();
        Vector3 current = transform.position;
        // Leaving the water, exiting it, or a paused frame resets tracking, so the next swim
        // starts fresh.
        if (player == null || !player.enabled || !player.isInWater || player.IsExitingWater || deltaTime <= 0f)
        {
            tracking = false;
            travelled = 0f;
            previous = current;
            return;
        }

        // Teleports and water-surface changes must not leave a ghost trail.
        if (!tracking) { tracking = true; previous = current; travelled = 0f; return; }
        Vector3 step = Vector3.ProjectOnPlane(current - previous, Vector3.up);
        previous = current;
        float distance = step.magnitude;
        // A jump of more than 3 units in one frame drops the accumulated distance instead of
        // emitting.
        if (distance > 3f) { travelled = 0f; return; }
        if (distance < 0.001f) return;

        travelled += distance;
        if (travelled < Mathf.Max(0.1f, spacing)) return;
        // Keeps the remainder so spacing stays even; for example, spacing 0.6 with 0.75 travelled
        // leaves 0.15.
        travelled %= Mathf.Max(0.1f, spacing);
        // Keep the mark immediately behind the bow at the flat water level.
        Emit(new Vector3(current.x, player.waterSurfaceY + 0.04f, current.z) - step.normalized * 0.35f);
    }

    void Emit(Vector3 position)
    {
        if (ripplePrefab == null) return;
        if (pool == null) pool = new GameObject("Swimming wake pool").transform;

        var ripple = ripples[cursor];
        if (ripple == null)
        {
            var clone = Instantiate(ripplePrefab, pool);
            clone.name = "Swimming wake ripple";
            clone.transform.localScale = Vector3.one;
            ripple = clone.GetComponentInChildren<ParticleSystem>(true);
            // A prefab without a particle system is discarded, and nothing is emitted.
            if (ripple == null) { Destroy(clone); return; }
            var main = ripple.main;
            main.loop = false;
            main.stopAction = ParticleSystemStopAction.None;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = 1.2f;
            main.startSizeMultiplier *= 1.8f;
            var emission = ripple.emission;
            emission.rateOverTime = 0f;
            emission.rateOverDistance = 0f;
            // Each play emits a single particle at once instead of emitting continuously.
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, 1) });
            ripples[cursor] = ripple;
        }
        cursor = (cursor + 1) % PoolSize;
        // Clearing first lets a reused slot restart immediately at the new position.
        ripple.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        ripple.transform.position = position;
        ripple.Play(true);
    }

    void OnDisable()
    {
        tracking = false;
        travelled = 0f;
        foreach (var ripple in ripples)
            if (ripple != null) ripple.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
    }

    void OnDestroy()
    {
        // The pool is created at the scene root, not under this object, so it has to be destroyed
        // explicitly.
        if (pool != null) Destroy(pool.gameObject);
    }
}
