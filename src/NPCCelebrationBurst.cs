/*
 * Builds a short-lived effect object at a given point: a world-space canvas that shows a star
 * sparkle graphic, plus an optional confetti prefab loaded from Resources and turned into one-shot
 * bursts. The static Play method creates the object, then sets up the stars and the confetti.
 * Setting up the confetti can lengthen the object's lifetime so that the slowest particle system
 * can finish. Each frame, LateUpdate turns the stars to face the main camera, pauses or resumes
 * the particles when the pause state changes, and destroys the object once its unpaused time
 * reaches the lifetime.
 */
using UnityEngine;
using UnityEngine.UI;

public sealed class NPCCelebrationBurst : MonoBehaviour
{
    private const string SortingLayer = "Behind Layer";
    private const float EffectScale = 2f;

    /// <summary>
    /// This is the floor for the lifetime: CreateConfetti only ever raises it. For example, a
    /// system with start delay 0, duration 1 and start lifetime 2 gives 0 + 1 + 2 + 0.25 = 3.25
    /// seconds.
    /// </summary>
    private float lifetime = 1.0f;
    private Transform starCanvas;
    private ParticleSystem[] particles;
    private float elapsed;
    /// <summary>
    /// This is the pause state seen on the last frame, so particles are paused or resumed only when
    /// that state flips, not on every frame.
    /// </summary>
    private bool paused;

    public static NPCCelebrationBurst Play(Vector3 position)
    {
        // The burst is nudged slightly towards the camera's view direction.
        var burstPosition = position;
        var mainCamera = Camera.main;
        var gameObject = new GameObject("NPC Celebration Burst");
        gameObject.transform.position = burstPosition + (mainCamera != null
            ? mainCamera.transform.forward * 0.25f
            : Vector3.zero);
        var burst = gameObject.AddComponent<NPCCelebrationBurst>();
        burst.CreateStars();
        burst.CreateConfetti();
        return burst;
    }

    private void CreateStars()
    {
        var canvasObject = new GameObject("NPC Reveal Stars", typeof(RectTransform), typeof(Canvas));
        starCanvas = canvasObject.transform;
        starCanvas.SetParent(transform, false);
        // At 0.02 scale, the 220-unit canvas spans 4.4 world units.
        starCanvas.localScale = Vector3.one * 0.02f;
        var canvas = canvasObject.GetComponent<Canvas>();
        canvas.renderMode = RenderMode.WorldSpace;
        canvas.worldCamera = Camera.main;
        // The canvas sorts on its own layer within the world.
        canvas.overrideSorting = true;
        canvas.sortingLayerName = SortingLayer;
        canvas.sortingOrder = 0;
        ((RectTransform)starCanvas).sizeDelta = Vector2.one * 220f;

        var starObject = new GameObject("Star Poof", typeof(RectTransform), typeof(CanvasRenderer), typeof(PhotoShakeSparklesGraphic));
        starObject.transform.SetParent(starCanvas, false);
        var stars = starObject.GetComponent<PhotoShakeSparklesGraphic>();
        stars.rectTransform.sizeDelta = Vector2.one * 220f;
        stars.raycastTarget = false; stars.maskable = false; stars.useScaledTime = true;
        FaceCamera();
        stars.BurstReveal();
    }

    private void CreateConfetti()
    {
        var prefab = Resources.Load<GameObject>("Story/DockArrivalConfetti");
        if (prefab == null) { Debug.LogWarning("NPC celebration confetti prefab is missing.", this); return; }
        var instance = Instantiate(prefab, transform.position, Quaternion.identity, transform);
        instance.name = "NPC Confetti";
        instance.transform.localScale = Vector3.one * (0.16f * EffectScale);
        particles = instance.GetComponentsInChildren<ParticleSystem>(true);
        // Stopping with clear first throws away anything that play-on-awake emitted before the
        // settings below are changed.
        foreach (var particle in particles) particle.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
        foreach (var particle in particles)
        {
            var renderer = particle.GetComponent<ParticleSystemRenderer>();
            // Systems that are hidden or inactive are skipped, so they stay stopped and have no
            // effect on the lifetime.
            if (renderer == null || !renderer.enabled || !particle.gameObject.activeInHierarchy) continue;
            renderer.sortingLayerName = SortingLayer;
            renderer.sortingOrder = 0;
            var main = particle.main;
            main.loop = false;
            main.playOnAwake = false;
            // Hierarchy scaling lets the instance's 0.32 scale shrink the particles. World
            // simulation leaves confetti that has already been emitted in place if the parent
            // moves.
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startSizeMultiplier *= 0.4f;
            main.maxParticles = Mathf.Min(main.maxParticles, 64);
            var emission = particle.emission;
            emission.rateOverTime = new ParticleSystem.MinMaxCurve(0f);
            emission.rateOverDistance = new ParticleSystem.MinMaxCurve(0f);
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, 32) });
            // The constantMax property gives the upper bound when the setting is a range or a
            // curve.
            lifetime = Mathf.Max(lifetime, main.startDelay.constantMax + main.duration + main.startLifetime.constantMax + 0.25f);
            // Restart the reconfigured system as a single burst.
            particle.Play(withChildren: false);
        }
    }

    private void LateUpdate()
    {
        FaceCamera();
        var pausedNow = CardenPauseMenu.IsPaused || Time.timeScale <= 0f;
        if (paused != pausedNow)
        {
            paused = pausedNow;
            if (particles != null) foreach (var particle in particles)
            {
                if (particle == null) continue;
                // Only a system that is still playing gets paused, and only a paused one gets
                // resumed, so a burst that has finished is never replayed.
                if (paused && particle.isPlaying) particle.Pause(withChildren: false);
                else if (!paused && particle.isPaused) particle.Play(withChildren: false);
            }
        }
        // Returning before adding the frame time means time spent paused does not count toward the
        // lifetime.
        if (pausedNow) return;
        elapsed += Time.deltaTime;
        if (elapsed >= lifetime) Destroy(gameObject);
    }

    private void FaceCamera()
    {
        var mainCamera = Camera.main;
        if (mainCamera != null && starCanvas != null) starCanvas.rotation = mainCamera.transform.rotation;
    }
}
