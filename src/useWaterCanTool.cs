/*
 * Drives a watering can that stays visible only while it pours. PlayPour plays the can's animation
 * or particles in place and hides the can after the longest clip. PlayPlotPour and PlayStumpPour
 * instead circle the can around the target's area for three seconds, setting the animation time by
 * hand and switching the particles on and off. Only one pour runs at a time, tracked by the pour
 * coroutine handle. Stump watering starts with TryBeginWatering and ends with CompleteWatering or,
 * if interrupted, CancelWatering.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System;
using UnityEngine;
public class useWaterCanTool : MonoBehaviour
{
    /// <summary>
    /// True while a pour coroutine runs; the plot and stump pours refuse to start during that time.
    /// </summary>
    public bool IsPouring => pour != null;
    public Animator animator;
    private Coroutine pour;
    /// <summary>
    /// The stump currently being watered, kept so that an interrupted pour can cancel its watering.
    /// </summary>
    private TreeStumpRegrowth wateredStump;

    void Awake()
    {
        animator = GetComponentInChildren<Animator>(true);
    }

    public void PlayPour()
    {
        gameObject.SetActive(true);
        // PlayPour restarts rather than refusing: it stops the earlier pour, restores the animator
        // speed that CircleTarget sets to 0, and cancels any stump watering.
        if (pour != null)
        {
            StopCoroutine(pour);
            if (animator != null) animator.speed = 1f;
            if (wateredStump != null) wateredStump.CancelWatering();
            wateredStump = null;
        }
        bool animated = animator != null && animator.runtimeAnimatorController != null;
        // Rebind followed by Update(0) resets the animation to its first frame.
        if (animated) { animator.Rebind(); animator.Update(0f); }
        foreach (var particle in GetComponentsInChildren<ParticleSystem>(true))
        {
            ParticleSystem.MainModule main = particle.main;
            main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
            // Without an animator controller the particles are started directly here; with one,
            // they are not started here.
            if (!animated)
            {
                particle.gameObject.SetActive(true);
                particle.Play(true);
            }
        }
        pour = StartCoroutine(FinishPour());
    }

    public void PlayPlotPour(PlotFinalSetupLogic plot)
    {
        if (plot == null || IsPouring) return;
        // Bounds are built in the plot's local space from its spawn points, and the first valid
        // point seeds them so the origin isn't included; with no points the bounds stay empty and
        // both orbit radii fall to the 0.3 minimum.
        Bounds bounds = new Bounds(Vector3.zero, Vector3.zero);
        bool found = false;
        if (plot.spawnPoints != null)
            foreach (Transform point in plot.spawnPoints)
            {
                if (point == null) continue;
                Vector3 local = plot.transform.InverseTransformPoint(point.position);
                if (!found) { bounds = new Bounds(local, Vector3.zero); found = true; }
                else bounds.Encapsulate(local);
            }
        gameObject.SetActive(true);
        // A plot pour has no completion callback and simply stops early if the plot is destroyed
        // or disabled.
        pour = StartCoroutine(CircleTarget(plot.transform, bounds, () => plot != null && plot.isActiveAndEnabled, null));
    }

    public bool PlayStumpPour(TreeStumpRegrowth stump)
    {
        if (stump == null || IsPouring || !stump.TryBeginWatering()) return false;
        gameObject.SetActive(true);
        wateredStump = stump;
        pour = StartCoroutine(CircleTarget(stump.transform, stump.WateringBounds,
            () => stump != null && stump.isActiveAndEnabled && stump.IsWatering,
            () => { wateredStump = null; stump.CompleteWatering(); }));
        soundManager.Instance?.PlaySFX("WateringPour");
        return true;
    }

    IEnumerator CircleTarget(Transform anchor, Bounds bounds, Func<bool> valid, Action completed)
    {
        ParticleSystem[] particles = GetComponentsInChildren<ParticleSystem>(true);
        bool animated = animator != null && animator.runtimeAnimatorController != null;
        int stateHash = 0;
        if (animated)
        {
            animator.speed = 1f; animator.Rebind(); animator.Update(0f);
            stateHash = animator.GetCurrentAnimatorStateInfo(0).fullPathHash;
            // Speed 0 freezes the animator, so the loop can set the normalized time itself each
            // frame.
            animator.speed = 0f;
        }
        foreach (var particle in particles)
        {
            ParticleSystem.MainModule main = particle.main;
            main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
        }
        // Each radius is 80% of the half-extent, with a floor of 0.3; for example, an x extent of
        // 2 gives 1.6.
        float radiusX = Mathf.Max(0.3f, bounds.extents.x * 0.8f), radiusZ = Mathf.Max(0.3f, bounds.extents.z * 0.8f);
        // elapsed grows by frame time, so the orbit lasts about three seconds at any frame rate.
        for (float elapsed = 0f; elapsed < 3f; elapsed += Time.deltaTime)
        {
            if (anchor == null || !valid()) break;
            // The animation ramps to 0.44 in the first 0.3 s, holds there, then runs to 0.99 in
            // the last 0.3 s; for example, elapsed 0.15 gives 0.22.
            float animationTime = elapsed < .3f ? Mathf.Lerp(0f, .44f, elapsed / .3f) :
                elapsed > 2.7f ? Mathf.Lerp(.44f, .99f, (elapsed - 2.7f) / .3f) : .44f;
            if (animated) { animator.Play(stateHash, 0, animationTime); animator.Update(0f); }
            // One full circle over three seconds; for example, 1.5 s gives angle π, the opposite
            // side.
            float angle = (elapsed / 3f) * Mathf.PI * 2f;
            Vector3 target = anchor.TransformPoint(bounds.center + new Vector3(Mathf.Cos(angle) * radiusX, 0f, Mathf.Sin(angle) * radiusZ)) + Vector3.up * .8f;
            // Subtracting the first particle's offset puts the nozzle, not the can's pivot, at the
            // orbit point 0.8 above the target.
            Vector3 nozzleOffset = particles.Length > 0 ? particles[0].transform.position - transform.position : Vector3.zero;
            transform.position = target - nozzleOffset;
            bool showPour = elapsed >= .3f && elapsed < 2.7f;
            foreach (var particle in particles)
            {
                particle.gameObject.SetActive(showPour);
                if (showPour && !particle.isPlaying) particle.Play(true);
            }
            yield return null;
        }
        // The callback runs only if the target is still present and valid after the loop, so
        // leaving the loop early because the target became invalid skips it.
        if (anchor != null && valid()) completed?.Invoke();
        if (animator != null) animator.speed = 1f;
        pour = null;
        // Hiding the object triggers OnDisable, which also stops and clears the particles.
        gameObject.SetActive(false);
    }

    IEnumerator FinishPour()
    {
        // Waits at least one second, or the longest clip length divided by the playback speed; for
        // example, a 2-second clip at speed 0.5 waits 4 seconds.
        float wait = 1f;
        if (animator != null && animator.runtimeAnimatorController != null)
        {
            var state = animator.GetCurrentAnimatorStateInfo(0);
            float speed = Mathf.Max(.01f, Mathf.Abs(animator.speed * state.speed * state.speedMultiplier));
            foreach (var clip in animator.runtimeAnimatorController.animationClips)
                wait = Mathf.Max(wait, clip.length / speed);
        }
        yield return new WaitForSeconds(wait);
        pour = null;
        gameObject.SetActive(false);
    }

    private void OnDisable()
    {
        // Disabling during a pour cancels any stump watering and restores the animator speed that
        // CircleTarget set to 0.
        if (wateredStump != null) wateredStump.CancelWatering();
        wateredStump = null;
        if (animator != null) animator.speed = 1f;
        StopAllCoroutines();
        pour = null;
        foreach (var particle in GetComponentsInChildren<ParticleSystem>(true))
            particle.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
    }
}
