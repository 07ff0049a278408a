/*
 * Runs a day/night lighting cycle and keeps it across sessions. During the day, Update advances
 * the elapsed time. From 75% of the day, a coroutine fades lights, ambience, skybox tint,
 * exposure, fog and material tints by nightBlend, where 0 is full day and 1 is full night. At the
 * full duration the cycle switches to night and the clock stops until WakeUpNextDay, a manual
 * toggle or a developer call brings back day. Each LateUpdate then layers a golden-hour tint, an
 * eased water palette and per-pond property blocks on top of nightBlend. The state is written
 * through WorldCycleSave on a 30-second timer and at each switch, pause, disable and quit, and
 * Awake and Start read it back.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;    // ✅ Needed for URP ColorAdjustments

public class lightingManager : MonoBehaviour
{
    [Header("NameTag Darkening")]
    public Material[] nameTagMaterials;
    public GameObject unPackSuitCase;
    [Header("Water Color")]
    public Material[] waterMaterials;
    [Header("Fence Darkening")]
    public Material[] fenceMaterials;
    [Header("World UI Darkening")]
    public Material[] worldUIMaterials;
    [Header("Fog Settings")]
    public bool useFog = true;
    public float dayFogDensity = 0.002f;
    public float nightFogDensity = 0.01f;
    public Color dayFogColor = new Color(0.85f, 0.9f, 1f);
    public Color nightFogColor = new Color(0.05f, 0.07f, 0.12f);
    public Color nameTagDayColor = Color.white;
    public Color nameTagNightColor = new Color(0.5f, 0.5f, 0.5f);
    public Color BaseWaterDayColor = new Color(0.2f, 0.55f, 0.65f);
    public Color BaseWaterNightColor = new Color(0.05f, 0.15f, 0.25f);

    [Header("Water Foam Color")]
    public Color foamDayColor = Color.white;
    public Color foamNightColor = new Color(0.65f, 0.7f, 0.8f);
    [Header("Water Foam Color")]
    public Color rippleDayColor = Color.white;
    public Color rippleNightColor = new Color(0.65f, 0.7f, 0.8f);
    public Color fenceDayColor = Color.white;
    public Color fenceNightColor = new Color(0.5f, 0.5f, 0.5f);

    public Color worldUIDayColor = Color.white;
    public Color worldUINightColor = new Color(0.6f, 0.6f, 0.6f);

    /// <summary>
    /// Cached global shader property IDs: the cloud blend gets nightBlend every LateUpdate, while
    /// the golden-hour amount and color come from RefreshGoldenHourLighting.
    /// </summary>
    private static readonly int CloudNightBlendId = Shader.PropertyToID("_RenlaniaCloudNightBlend");
    private static readonly int GoldenHourAmountId = Shader.PropertyToID("_RenlaniaGoldenHourAmount");
    private static readonly int GoldenHourColorId = Shader.PropertyToID("_RenlaniaGoldenHourColor");

    [Header("Skybox")]
    public Material skyboxMat;
    public Color skyboxDayColor = Color.white;
    public Color skyboxNightColor = new Color(0.02f, 0.03f, 0.08f);
    [Header("Camera Exposure")]
    public Volume globalVolume;
    /// <summary>
    /// Fetched from the global volume's profile in Start; it stays null if the volume, the profile
    /// or the override is missing, and every exposure write checks it first.
    /// </summary>
    ColorAdjustments colorAdjust;
    /// <summary>
    /// Left at its default of 0 unless set in the Inspector; postExposure is lerped between this
    /// and exposureNight by nightBlend or by fade progress.
    /// </summary>
    public float exposureDay;
    public float exposureNight = -1f;
    /// <summary>
    /// Day 1 uses the Inspector duration, and ApplyDayDuration switches to RegularDayDuration once
    /// this reaches 2.
    /// </summary>
    public int currentDay = 1;
    [Header("External References")]
    public WeatherLogic WeatherLogicScript;
    public soundManager soundManagerScript;

    [Header("Day Lights (Directional Lights or similar)")]
    // These will be set manually in the Inspector
    public Light dayLight1; // e.g., sun
    public Light dayLight2; // e.g., moon (or a second directional light set to day)

    [Header("Night Lights")]
    public Light nightLight1; // e.g., warm lamp
    public Light nightLight2;

    [Header("Cycle Settings")]
    [Tooltip("First-day daytime length. From the first wake-up onward, daytime lasts 15 minutes.")]
    public float dayDurationInSeconds = 30f * 40f; // first in-game day
    public const float RegularDayDuration = 15f * 60f;
    [Tooltip("Seconds to fade between day and night lighting.")]
    public float fadeDuration = 5f;
    [Tooltip("Real gameplay seconds for the gradual dusk transition, including accelerated tutorial days.")]
    [Min(0)] public float duskFadeDuration = 30f;
    private float firstDayDuration;
    /// <summary>
    /// The captured references let golden-hour lerps start from each light's own color and rotation
    /// every frame instead of compounding on the last tinted value.
    /// </summary>
    private Light capturedDayLight1, capturedDayLight2;
    private Color originalDayLight1Color, originalDayLight2Color;
    private Quaternion originalDayLight1Rotation;

    [Header("Golden Hours")]
    [Min(0)] public float morningGoldenHourSeconds = 120f;
    [Min(0)] public float eveningGoldenHourSeconds = 180f;
    [Range(0, 1)] public float goldenHourStrength = 1f;
    public Color morningSunColor = new Color(1f, 0.79f, 0.46f);
    public Color eveningSunColor = new Color(1f, 0.64f, 0.32f);

    public static lightingManager Instance { get; private set; }
    public float GoldenHourAmount { get; private set; }
    /// <summary>
    /// Raised with false by SwitchToNight and with true by SwitchToDay and WakeUpNextDay; restores
    /// and developer previews do not raise it.
    /// </summary>
    public static event System.Action<bool> OnDayNightChanged;
    public float ElapsedDaySeconds { get { return currentTimeOfDay; } }
    public float NightBlend { get { return nightBlend; } }
    /// <summary>
    /// Night always allows sleep; during the day it also needs dusk started and darkness of at
    /// least 0.45. Example: daytime, dusk started, darkness 0.5 gives true; darkness 0.3 gives
    /// false.
    /// </summary>
    public static bool IsSleepWindow(bool daytime, float darkness, bool duskStarted) {
        return !daytime || (duskStarted && darkness >= 0.45f);
    }
    public bool CanSleepNow {
        get {
            // Dusk counts as started either once the tutorial sunset has begun or once elapsed
            // time passes 75% of the day.
            return IsSleepWindow(isDaytime, nightBlend, tutorialSunsetStarted || HasDuskStarted(currentTimeOfDay, dayDurationInSeconds));
        }
    }

    [Header("State")]
    public bool isDaytime = true; // Starts as day
    [Header("Ambient Colors - Day")]
    public Color daySkyColor = new Color(1f, 0.953f, 0.878f); // top ambience
    public Color dayEquatorColor = new Color(0.949f, 0.902f, 0.824f); // mid ambience
    public Color dayGroundColor = new Color(0.91f, 0.855f, 0.769f); // bottom ambience
    public float dayAmbientIntensity = 0.95f;

    [Header("Ambient Colors - Night")]
    public Color nightSkyColor = new Color(0.11f, 0.14f, 0.2f);
    public Color nightEquatorColor = new Color(0.17f, 0.2f, 0.26f);
    public Color nightGroundColor = new Color(0.23f, 0.25f, 0.31f);
    public float nightAmbientIntensity = 0.35f;

    [Header("Clock UI Rotation")]
    public Transform skyRotationImage;   // Clock Pointer reference
    /// <summary>
    /// Measured in game-clock seconds, scaled by tutorial speed, and clamped to
    /// 0..dayDurationInSeconds; it is held at the full duration during night.
    /// </summary>
    private float currentTimeOfDay = 0f; // Tracks where we are in the cycle

    /// <summary>
    /// Counted in unscaled time, so the 30-second autosave keeps running while the time scale is 0
    /// or the player is sleeping.
    /// </summary>
    private float saveElapsed;
    [Tooltip("Manually trigger morning after night (set TRUE to go back to day).")]
    public bool goToDay = false;

    private Coroutine fadeRoutine;
    private bool tutorialSunsetStarted;
    /// <summary>
    /// Written by FadeLighting, ApplyLightingState and ApplySavedBlend; read each frame by
    /// golden-hour, cloud and water updates.
    /// </summary>
    private float nightBlend;
    /// <summary>
    /// Set at the end of Start's setup; before that, OnEnable does not apply lighting.
    /// </summary>
    private bool lightingInitialized;
    private bool applicationQuitting;
    public GameObject stars;
    /// <summary>
    /// Eases toward nightBlend at 0.25 per second, so a full day-to-night swing of the water
    /// palette takes 4 seconds regardless of the fade length.
    /// </summary>
    private float waterNightTransition;
    /// <summary>
    /// Starts at -1, which a real blend never equals, so the first pond update always applies.
    /// </summary>
    private float appliedPondNightBlend = -1f;
    public bool allowManualDayReset;

    /// <summary>
    /// Awake has already restored the save once, but colorAdjust was still null then; restoring
    /// again after fetching it lets the saved exposure reach the volume.
    /// </summary>
    void Start() {
        RestoreDaytimeWaterPalette();
        ConfigureStarColors();
        if (globalVolume != null && globalVolume.profile != null)
            globalVolume.profile.TryGet(out colorAdjust);
        lightingInitialized = true;
        RestoreSavedCycle();
        // The water snaps to the restored blend instead of easing up from 0 over the first
        // seconds.
        waterNightTransition = nightBlend;
        // The tutorial sunset takes precedence. Otherwise a partial blend means a fade was saved
        // mid-way, and it is resumed toward day only when it is daytime before dusk; every other
        // case fades toward night.
        if (TutorialNightPacing.IsActive(isDaytime)) BeginTutorialSunset();
        else if (nightBlend > 0 && nightBlend < 1)
            fadeRoutine = StartCoroutine(FadeLighting(isDaytime && !HasDuskStarted(currentTimeOfDay, dayDurationInSeconds)));
    }

    /// <summary>
    /// If the Inspector water day color matches a fixed color within 0.001 (Vector4 distance over
    /// RGBA), it is replaced with the field's default palette.
    /// </summary>
    void RestoreDaytimeWaterPalette() {
        Color legacyDay = new Color(0.40784314f, 0.4392157f, 0.47058824f, 1f);
        if (Vector4.Distance(BaseWaterDayColor, legacyDay) < .001f)
            BaseWaterDayColor = new Color(0.2f, 0.55f, 0.65f, 1f);
    }

    /// <summary>
    /// Each star system gets a random start color between two warm tints, an alpha pulse of 0.65 to
    /// 1 to 0.65 over lifetime, and no color-by-speed.
    /// </summary>
    void ConfigureStarColors() {
        if (stars == null) return;
        Color shimmerA = new Color(1f, .94f, .55f, 1f), shimmerB = new Color(1f, .72f, .15f, 1f);
        foreach (ParticleSystem system in stars.GetComponentsInChildren<ParticleSystem>(true)) {
            var main = system.main;
            main.startColor = new ParticleSystem.MinMaxGradient(shimmerA, shimmerB);
            var color = system.colorOverLifetime;
            Gradient shimmer = new Gradient();
            shimmer.SetKeys(new[] {
                new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f)
            }, new[] { new GradientAlphaKey(0.65f, 0f), new GradientAlphaKey(1f, .5f), new GradientAlphaKey(0.65f, 1f) });
            color.enabled = true;
            color.color = new ParticleSystem.MinMaxGradient(shimmer);
            var speed = system.colorBySpeed;
            speed.enabled = false;
            // startColor only affects new particles, so live ones are recolored too. The seed
            // modulo 1000 places each particle at a stable spot between the tints; seed 1499 gives
            // 499/999, about halfway.
            var particles = new ParticleSystem.Particle[system.particleCount];
            int count = system.GetParticles(particles);
            for (int i = 0; i < count; i++)
                particles[i].startColor = Color.Lerp(shimmerA, shimmerB, (particles[i].randomSeed % 1000) / 999f);
            system.SetParticles(particles, count);
        }
    }

    /// <summary>
    /// Blends three weights and keeps the largest: the morning window eases out from elapsed 0, the
    /// evening window eases in over the last seconds, and a dusk term peaks between darkness 0.2
    /// and 0.45. Each window is capped at a quarter of the day. Example: duration 900, morning 120,
    /// darkness 0, elapsed 60 gives 1 minus SmoothStep(0.5), which is 0.5.
    /// </summary>
    public static float GoldenHourWeight(bool daytime, float elapsed, float duration,
            float darkness, float morningSeconds, float eveningSeconds) {
        float daylight = 1f - Mathf.Clamp01(darkness);
        // Full darkness or a non-positive duration yields 0, which also protects the divisions
        // below.
        if (daylight <= 0f || duration <= 0f) return 0f;
        float morning = Mathf.Min(Mathf.Max(0f, morningSeconds), duration * .25f);
        float evening = Mathf.Min(Mathf.Max(0f, eveningSeconds), duration * .25f);
        float morningWeight = daytime && morning > 0f
            ? 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(elapsed / morning)) : 0f;
        // Example: duration 900 and evening 180 put dusk at 720, so elapsed 810 maps to 0.5 and,
        // after SmoothStep, a weight of 0.5.
        float duskStart = duration - evening;
        float eveningWeight = daytime && evening > 0f
            ? Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(duskStart, duration, elapsed)) : 0f;
        // Long tutorial sunsets cover dusk; keep a faint readable blend overlap.
        float transition = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(darkness / .2f))
            * (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.45f, 1f, darkness)));
        // Taking the maximum keeps overlapping windows at 1 or less, and the daylight factor
        // drives the weight to 0 at full night.
        return Mathf.Max(Mathf.Max(morningWeight, eveningWeight), transition) * daylight;
    }

    /// <summary>
    /// Captures only when a light reference changes, so an Inspector swap takes new originals;
    /// dayLight2's rotation is never captured or changed.
    /// </summary>
    void CaptureDayLightColors() {
        if (dayLight1 != null && capturedDayLight1 != dayLight1) {
            capturedDayLight1 = dayLight1; originalDayLight1Color = dayLight1.color;
            originalDayLight1Rotation = dayLight1.transform.rotation;
        }
        if (dayLight2 != null && capturedDayLight2 != dayLight2) {
            capturedDayLight2 = dayLight2; originalDayLight2Color = dayLight2.color;
        }
    }

    /// <summary>
    /// Runs every LateUpdate and after each full state application, so its writes are what renders
    /// and they override values the fade wrote earlier that frame.
    /// </summary>
    void RefreshGoldenHourLighting() {
        if (applicationQuitting) return;
        CaptureDayLightColors();
        float amount = GoldenHourWeight(isDaytime, currentTimeOfDay, dayDurationInSeconds,
            nightBlend, morningGoldenHourSeconds, eveningGoldenHourSeconds)
            * Mathf.Clamp01(goldenHourStrength);
        var weather = WeatherLogic.Instance;
        // Any non-clear weather damps the glow: fog keeps 20% and other types keep 35%.
        if (weather != null && weather.HasInitialized && weather.CurrentWeather != WeatherLogic.WeatherType.Clear)
            amount *= weather.CurrentWeather == WeatherLogic.WeatherType.Fog ? .2f : .35f;
        GoldenHourAmount = amount;
        // Night or the second half of the day counts as evening, which selects the tint and which
        // way the sun swings.
        bool evening = !isDaytime || currentTimeOfDay >= dayDurationInSeconds * .5f;
        Color rayTint = evening ? eveningSunColor : morningSunColor;
        if (dayLight1 != null) {
            dayLight1.color = Color.Lerp(originalDayLight1Color, rayTint, amount);
            Vector3 e = originalDayLight1Rotation.eulerAngles;
            // The late pose uses a pitch of 13 or 16 degrees and a yaw 42 degrees off the
            // original; amount 0 keeps the original rotation.
            var lateRotation = Quaternion.Euler(evening ? 13f : 16f,
                e.y + (evening ? 42f : -42f), e.z);
            dayLight1.transform.rotation = Quaternion.Slerp(originalDayLight1Rotation,
                lateRotation, amount);
            // This overrides the fade's intensity every frame. Example: nightBlend 0.5 and amount
            // 1 give 0.5 × 0.86 = 0.43.
            dayLight1.intensity = (1f - nightBlend) * Mathf.Lerp(1f, .86f, amount);
        }
        if (dayLight2 != null) dayLight2.color = Color.Lerp(originalDayLight2Color, rayTint, amount * .45f);
        Color reflectionTint = Color.Lerp(Color.white, rayTint, .65f);
        Color toneTint = Color.Lerp(rayTint, new Color(1f, 0.64f, 0.32f), .3f);
        // Ambient colors are rebuilt from the day/night presets by nightBlend and then tinted, so
        // they depend on nightBlend rather than on the fade's captured start colors.
        RenderSettings.ambientSkyColor = Color.Lerp(Color.Lerp(daySkyColor, nightSkyColor,
            nightBlend), reflectionTint, amount * .55f);
        RenderSettings.ambientEquatorColor = Color.Lerp(Color.Lerp(dayEquatorColor,
            nightEquatorColor, nightBlend), toneTint, amount * .6f);
        RenderSettings.ambientGroundColor = Color.Lerp(Color.Lerp(dayGroundColor,
            nightGroundColor, nightBlend), toneTint, amount * .35f);
        RenderSettings.ambientIntensity = Mathf.Lerp(dayAmbientIntensity,
            nightAmbientIntensity, nightBlend) * Mathf.Lerp(1f, .9f, amount);
        if (useFog) RenderSettings.fogColor = Color.Lerp(Color.Lerp(dayFogColor,
            nightFogColor, nightBlend), toneTint, amount * .65f);
        Shader.SetGlobalFloat(GoldenHourAmountId, amount);
        Shader.SetGlobalColor(GoldenHourColorId, toneTint);
    }

    /// <summary>
    /// Clears the global amount and puts the captured lights back to their original color and
    /// rotation.
    /// </summary>
    void ResetGoldenHourLighting() {
        GoldenHourAmount = 0f;
        Shader.SetGlobalFloat(GoldenHourAmountId, 0f);
        // Restore captured day-light colors so no warm tint lingers after OnDisable().
        if (capturedDayLight1 != null) {
            capturedDayLight1.color = originalDayLight1Color;
            capturedDayLight1.transform.rotation = originalDayLight1Rotation;
        }
        if (capturedDayLight2 != null) capturedDayLight2.color = originalDayLight2Color;
    }

    /// <summary>
    /// Coroutines resume before LateUpdate, so this reads the nightBlend the fade wrote in the same
    /// frame.
    /// </summary>
    void LateUpdate() {
        RefreshFogVisibility();
        Shader.SetGlobalFloat(CloudNightBlendId, nightBlend);
        RefreshGoldenHourLighting();
        waterNightTransition = Mathf.MoveTowards(waterNightTransition, nightBlend,
            Time.deltaTime / 4f);
        // The colors passed here are ignored; SetWaterColor recomputes them from
        // waterNightTransition.
        SetWaterColor(BaseWaterDayColor, foamDayColor, rippleDayColor);
        UpdatePondNightColors();
    }

    public void RefreshFogVisibility()
    {
        RenderSettings.fog = useFog;
    }

    void Update()
    {
        // Both early returns stop the autosave timer as well as the clock.
        if (BoatDeparturePreview.IsActive) return;
        if (WeatherLogic.Instance != null && WeatherLogic.Instance.DeveloperCycleActive)
            return; // Bounded weather-QA hours owned by WeatherLogic.Update.
        saveElapsed += Time.unscaledDeltaTime;
        if (saveElapsed >= 30f) { saveElapsed = 0f; SaveCycle(); }
        // Sleeping pauses the clock, but autosave still runs because it comes first.
        if (SleepManager.Instance != null && SleepManager.Instance.isSleeping) return;
        if (isDaytime) RunDayCycle();
        else CheckManualDayToggle();
    }

    void RunDayCycle()
    {
        // Called every frame; it returns at once unless the tutorial is active, dusk has started
        // and the sunset has not begun.
        BeginTutorialSunset();
        float duration = Mathf.Max(0.01f, dayDurationInSeconds), speed = TutorialNightPacing.CurrentSpeed(isDaytime);
        // Example: duration 900 and speed 2 advance 2 clock seconds per real second; dusk starts
        // at 675 and night at 900.
        currentTimeOfDay = Mathf.Min(duration, currentTimeOfDay + Time.deltaTime * speed);
        float normalizedTime = currentTimeOfDay / duration;
        RotateClock(normalizedTime);
        // The null handle keeps the dusk fade from restarting each frame, and the nightBlend check
        // skips a fade that is already complete.
        if (HasDuskStarted(currentTimeOfDay, duration) && fadeRoutine == null && nightBlend < 1f)
            fadeRoutine = StartCoroutine(FadeLighting(false));
        if (currentTimeOfDay >= duration) SwitchToNight();
    }

    public void BeginTutorialSunset() {
        if (tutorialSunsetStarted || !TutorialNightPacing.IsActive(isDaytime)
                || !HasDuskStarted(currentTimeOfDay, dayDurationInSeconds)) return;
        // Resume that still has daylight left uses its remaining window; continuous
        // tutorial day still uses the readable 5-minute window.
        tutorialSunsetStarted = true;
        // Remaining clock seconds divided by tutorial speed gives real seconds, capped at 300.
        // Example: duration 900, elapsed 700, speed 2 gives 100 seconds.
        float window = Mathf.Max(0, dayDurationInSeconds - currentTimeOfDay)
            / TutorialNightPacing.CurrentSpeed(true);
        // Replaces any running fade so that only one coroutine writes the lighting.
        if (fadeRoutine != null) StopCoroutine(fadeRoutine);
        fadeRoutine = StartCoroutine(FadeLighting(false, Mathf.Min(300f, window)));
        SaveCycle();
    }

    public static float DuskClockWindow(float seconds, float clockSpeed) {
        // Converts real seconds into clock seconds; speeds below 1 count as 1. Example: 30 seconds
        // at speed 4 gives 120.
        return Mathf.Max(0f, seconds) * Mathf.Max(1f, clockSpeed);
    }

    // The light, sky, and exposure cycle remains a channel of the shared
    // 15-minute phase. Begin a slow dusk in the final quarter so regular days
    // with ordinary activity normally reach full night before phase rollover.
    public static float DuskStartTime(float dayDuration) {
        // Example: a 900-second day starts dusk at 675 seconds, and a 1200-second day at 900.
        return Mathf.Max(.01f, dayDuration) * .75f;
    }

    public static bool HasDuskStarted(float elapsed, float dayDuration) {
        return elapsed >= DuskStartTime(dayDuration);
    }

    public static float LightingFadeProgress(float elapsed, float seconds) {
        // A zero or negative length returns 1, so the fade completes at once; otherwise progress
        // is eased with SmoothStep.
        return seconds <= 0f ? 1f : Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(elapsed / seconds));
    }

    void CheckManualDayToggle()
    {
        // Only honored when allowManualDayReset is on, and goToDay is cleared before switching so
        // it fires once.
        if (!allowManualDayReset) return;
        if (goToDay)
        {
            goToDay = false;
            SwitchToDay();
        }
    }

    void RotateClock(float normalizedTime)
    {
        if (skyRotationImage != null)
        {
            // Linear 0→180° so the pointer passes through 90° as a true mid-day marker
            // (wall clock). A t/2 mapping also reaches 90° but reads like a flared half-clock.
            float angle = Mathf.Lerp(0f, 180f, normalizedTime);
            // Example: normalized time 0.5 gives -90 degrees, and 1 gives -180.
            skyRotationImage.localRotation = Quaternion.Euler(0f, 0f, -angle); // negative for clockwise
        }
    }

    public void SetDeveloperDaytime(bool day) {
        // These go through the normal switches, so unlike SetDeveloperPreviewTime they fade, raise
        // the event and save.
        WeatherLogic.Instance?.SetDeveloperWeatherCycle(false);
        if (day) SwitchToDay();
        else SwitchToNight();
    }

    // Non-saving QA preview: holds an exact in-cycle elapsed time without saving,
    // sleeping or broadcasting. A blend in 0..1 overrides nightBlend and derives
    // the light/sky/fog/tint lerps from it instead of the day/night extremes.
    public void SetDeveloperPreviewTime(bool day, float elapsed = 0f, float blend = -1f) {
        // The fade is stopped first so it cannot overwrite the preview on its next frame.
        if (fadeRoutine != null) { StopCoroutine(fadeRoutine); fadeRoutine = null; }
        isDaytime = day;
        currentTimeOfDay = Mathf.Clamp(elapsed, 0f, Mathf.Max(.01f, dayDurationInSeconds));
        ApplyLightingState(day, true);
        if (blend >= 0f && blend <= 1f) ApplySavedBlend(blend);
        // The water snaps to the preview blend instead of easing.
        waterNightTransition = nightBlend;
        if (stars != null) stars.SetActive(!day);
        RotateClock(day ? currentTimeOfDay / Mathf.Max(.01f, dayDurationInSeconds) : 1f);
    }

    void SwitchToNight()
    {
        // Repeated calls do nothing, so the event and the save fire once per night.
        if (!isDaytime) return;
        isDaytime = false;
        // This runs before the stars and fade so that the tutorial pacing state is updated as soon
        // as night begins.
        TutorialNightPacing.Update(false, false);

        if (stars != null)
        {
            stars.SetActive(true);
        }

        // Snap clock to end of cycle
        currentTimeOfDay = Mathf.Max(.01f, dayDurationInSeconds);
        // A dusk fade already running keeps its own timing; one is started only if none exists and
        // the blend is not yet full.
        if (fadeRoutine == null && nightBlend < 1f)
            fadeRoutine = StartCoroutine(FadeLighting(false));

        if (skyRotationImage != null) // Snap clock to end of cycle
        skyRotationImage.localRotation = Quaternion.Euler(0f, 0f, -180f); // pointer points straight down
        OnDayNightChanged?.Invoke(isDaytime);

        SaveCycle();
        Debug.Log("Switched to Night");
    }

    /// <summary>
    /// Unlike WakeUpNextDay, this neither advances the day nor changes the duration, and it fades
    /// over fadeDuration instead of snapping.
    /// </summary>
    public void SwitchToDay()
    {
        if (isDaytime) return;
        isDaytime = true;

        currentTimeOfDay = 0f;

        // Turn off stars and moon immediately
        if (stars != null)
        {
            stars.SetActive(false);
        }

        // Reset clock rotation
        RotateClock(0f);

        // Stops any dusk fade so that two coroutines do not write the same lighting values.
        if (fadeRoutine != null) { StopCoroutine(fadeRoutine); fadeRoutine = null; }
        fadeRoutine = StartCoroutine(FadeLighting(true));
        OnDayNightChanged?.Invoke(isDaytime);

        SaveCycle();
        Debug.Log("Switched to Day");
    }

    /// <summary>
    /// Captures the current values first, so a fade can start from any partial state, such as a
    /// resumed save or an interrupted dusk.
    /// </summary>
    IEnumerator FadeLighting(bool day, float durationOverride = -1f)
    {
        float elapsed = 0f;
        // A non-negative override wins; otherwise day uses fadeDuration (5 seconds by default) and
        // night uses duskFadeDuration (30 seconds by default).
        float transitionDuration = Mathf.Max(0f, durationOverride >= 0f
            ? durationOverride : (day ? fadeDuration : duskFadeDuration));

        float startBlend = nightBlend;

        // Capture start values
        float startExposure = colorAdjust ? colorAdjust.postExposure.value : 0f;
        float startDay1 = dayLight1 != null ? dayLight1.intensity : 0f;
        float startDay2 = dayLight2 != null ? dayLight2.intensity : 0f;
        float startNight1 = nightLight1 != null ? nightLight1.intensity : 0f;
        float startNight2 = nightLight2 != null ? nightLight2.intensity : 0f;

        float targetDayIntensity = day ? 1f : 0f;
        float targetNightIntensity = day ? 0f : 1f;

        // Capture start ambient colors
        Color startSky = RenderSettings.ambientSkyColor;
        Color startEquator = RenderSettings.ambientEquatorColor;
        Color startGround = RenderSettings.ambientGroundColor;
        float startAmbient = RenderSettings.ambientIntensity;

        // Target ambient colors
        Color targetSky = day ? daySkyColor : nightSkyColor;
        Color targetEquator = day ? dayEquatorColor : nightEquatorColor;
        Color targetGround = day ? dayGroundColor : nightGroundColor;
        float targetAmbient = day ? dayAmbientIntensity : nightAmbientIntensity;

        // --- capture skybox start values ---
        Color startTint = skyboxMat != null && skyboxMat.HasProperty("_Tint")
                      ? skyboxMat.GetColor("_Tint") : Color.white;
        // --- targets ---
        Color targetTint = day ? skyboxDayColor : skyboxNightColor;

        float startFogDensity = RenderSettings.fogDensity;
        Color startFogColor = RenderSettings.fogColor;
        float targetFogDensity = day ? dayFogDensity : nightFogDensity;
        Color targetFogColor = day ? dayFogColor : nightFogColor;

        // Lerp over time
        while (elapsed < transitionDuration)
        {
            // Scaled delta time freezes the fade while the time scale is 0.
            elapsed += Time.deltaTime;
            float t = LightingFadeProgress(elapsed, transitionDuration);

            // Example: from a start blend of 0.4 toward night at t = 0.5, nightBlend becomes 0.7.
            nightBlend = Mathf.Lerp(startBlend, day ? 0f : 1f, t);

            if (colorAdjust)
                colorAdjust.postExposure.value = Mathf.Lerp(startExposure, day ? exposureDay : exposureNight, t);
            if (dayLight1)
                dayLight1.intensity = Mathf.Lerp(startDay1, targetDayIntensity, t);
            if (dayLight2)
                dayLight2.intensity = Mathf.Lerp(startDay2, targetDayIntensity, t);
            if (nightLight1)
                nightLight1.intensity = Mathf.Lerp(startNight1, targetNightIntensity, t);
            if (nightLight2)
                nightLight2.intensity = Mathf.Lerp(startNight2, targetNightIntensity, t);

            // --- Ambience Lerps ---
            RenderSettings.ambientSkyColor = Color.Lerp(startSky, targetSky, t);
            RenderSettings.ambientEquatorColor = Color.Lerp(startEquator, targetEquator, t);
            RenderSettings.ambientGroundColor = Color.Lerp(startGround, targetGround, t);
            RenderSettings.ambientIntensity = Mathf.Lerp(startAmbient, targetAmbient, t);

            // --- Skybox Lerps ---
            if (skyboxMat != null && skyboxMat.HasProperty("_Tint"))
            {
                Color newTint = Color.Lerp(startTint, targetTint, t);
                skyboxMat.SetColor("_Tint", newTint);
            }
            
            if (useFog)
            {
                RenderSettings.fogDensity = Mathf.Lerp(startFogDensity, targetFogDensity, t);
                RenderSettings.fogColor = Color.Lerp(startFogColor, targetFogColor, t);
            }

            // Material tints follow nightBlend itself rather than captured start colors, so they
            // match ApplySavedBlend for the same blend.
            Color currentFenceColor = Color.Lerp(fenceDayColor, fenceNightColor, nightBlend);
            SetFenceColor(currentFenceColor);

            Color currentNameTagColor = Color.Lerp(nameTagDayColor, nameTagNightColor, nightBlend);
            SetNameTagColor(currentNameTagColor);

            // Set colors on FoamWater shader graph material instead of HDRP water
            Color baseWaterColor = Color.Lerp(BaseWaterDayColor, BaseWaterNightColor, nightBlend);
            Color foamColor = Color.Lerp(foamDayColor, foamNightColor, nightBlend);
            Color rippleColor = Color.Lerp(rippleDayColor, rippleNightColor, nightBlend);
            Color worldUICol = Color.Lerp(worldUIDayColor, worldUINightColor, nightBlend);
            SetWorldUIColor(worldUICol);
            SetWaterColor(baseWaterColor, foamColor, rippleColor);
            

            yield return null;
        }

        // Snaps to the exact end state so that any rounding in the last step does not linger.
        ApplyLightingState(day, true);
        fadeRoutine = null;
    }


    /// <summary>
    /// A non-instant call returns without any change; every call in this class passes true.
    /// </summary>
    void ApplyLightingState(bool day, bool instant = false)
    {
        if (!instant) return;

        nightBlend = day ? 0f : 1f;

        // World/map UI is a normal camera-space overlay; force its shading to
        // the time-of-day color after any inspector or prototype color change
        // instead of relying on constructor/inspector values alone.
        SetWorldUIColor(day ? worldUIDayColor : worldUINightColor);

        if (day)                                  // full‑day presets
        {
            if (dayLight1) dayLight1.intensity = 1f;
            if (dayLight2) dayLight2.intensity = 1f;
            if (nightLight1) nightLight1.intensity = 0f;
            if (nightLight2) nightLight2.intensity = 0f;

            RenderSettings.ambientSkyColor = daySkyColor;
            RenderSettings.ambientEquatorColor = dayEquatorColor;
            RenderSettings.ambientGroundColor = dayGroundColor;
            RenderSettings.ambientIntensity = dayAmbientIntensity;

            if (skyboxMat && skyboxMat.HasProperty("_Tint"))
                skyboxMat.SetColor("_Tint", skyboxDayColor);

            if (colorAdjust)
                colorAdjust.postExposure.value = exposureDay;
            if (useFog)
            {
                RenderSettings.fogDensity = dayFogDensity;
                RenderSettings.fogColor = dayFogColor;
            }

            SetFenceColor(fenceDayColor);
            SetNameTagColor(nameTagDayColor);
            SetWorldUIColor(worldUIDayColor);
            SetWaterColor(BaseWaterDayColor, foamDayColor, rippleDayColor);
        }
        else                                    // full‑night presets (mirror above)
        {
            if (dayLight1) dayLight1.intensity = 0f;
            if (dayLight2) dayLight2.intensity = 0f;
            if (nightLight1) nightLight1.intensity = 1f;
            if (nightLight2) nightLight2.intensity = 1f;

            RenderSettings.ambientSkyColor = nightSkyColor;
            RenderSettings.ambientEquatorColor = nightEquatorColor;
            RenderSettings.ambientGroundColor = nightGroundColor;
            RenderSettings.ambientIntensity = nightAmbientIntensity;

            if (skyboxMat && skyboxMat.HasProperty("_Tint"))
                skyboxMat.SetColor("_Tint", skyboxNightColor);

            if (colorAdjust)
                colorAdjust.postExposure.value = exposureNight;
            if (useFog)
            {
                RenderSettings.fogDensity = nightFogDensity;
                RenderSettings.fogColor = nightFogColor;
            }

            SetFenceColor(fenceNightColor);
            SetNameTagColor(nameTagNightColor);
            SetWaterColor(BaseWaterNightColor, foamNightColor, rippleNightColor);
        }
        // Re-layers the golden-hour tint over the presets just written.
        RefreshGoldenHourLighting();
        // Clears the handle without stopping a coroutine; callers that need the fade stopped do
        // that before calling.
        fadeRoutine = null;
    }

    // -------------------------------------------------
    // 🌞 One-Time Initialization
    // -------------------------------------------------
    void Awake()
    {
        // A second instance destroys its whole GameObject, and the first keeps the static
        // Instance.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        RefreshFogVisibility();
        if (useFog)
        {
            RenderSettings.fogDensity = dayFogDensity;
            RenderSettings.fogColor = dayFogColor;
        }

        Instance = this;
        // Captures the Inspector length before ApplyDayDuration can overwrite the field.
        firstDayDuration = Mathf.Max(0.01f, dayDurationInSeconds);
        // Sets a full-day baseline first, so a missing save still starts in a defined state.
        ForceDayState();
        RestoreSavedCycle();
    }

    public void RestoreSavedCycle() {
        var save = WorldCycleSave.Read();
        if (save != null) {
            currentDay = save.day;
            isDaytime = save.daytime;
            // A stored duration of 0 or less is treated as the first-day length.
            float saved = save.dayDuration > 0f ? save.dayDuration : firstDayDuration;
            ApplyDayDuration();
            // If the duration has changed, elapsed time keeps its fraction. Example: 600 of a
            // saved 1200 becomes 450 of 900.
            currentTimeOfDay = Mathf.Approximately(saved, dayDurationInSeconds)
                ? Mathf.Clamp(save.elapsed, 0f, dayDurationInSeconds)
                : Mathf.Clamp(save.elapsed / Mathf.Max(.01f, saved), 0f, 1f) * dayDurationInSeconds;
            ApplyLightingState(isDaytime, true);
            // A saved blend in 0..1 then replaces the full-day or full-night values written just
            // above.
            if (save.nightBlend >= 0f && save.nightBlend <= 1f) ApplySavedBlend(save.nightBlend);
            RotateClock(isDaytime ? currentTimeOfDay / Mathf.Max(.01f, dayDurationInSeconds) : 1f);
            if (stars != null) stars.SetActive(!isDaytime);
        } else ApplyDayDuration();   // genuine first boot only
    }

    void ApplyDayDuration() {
        // Day 2 and later use 900 seconds; day 1 uses the captured first-day length, at least
        // 0.01.
        dayDurationInSeconds = currentDay >= 2 ? RegularDayDuration : Mathf.Max(.01f, firstDayDuration);
    }

    /// <summary>
    /// Sets every lighting channel to a point partway between day and night, matching what
    /// FadeLighting writes at the same blend.
    /// </summary>
    void ApplySavedBlend(float blend) {
        nightBlend = Mathf.Clamp01(blend);
        if (dayLight1) dayLight1.intensity = 1f - nightBlend;
        if (dayLight2) dayLight2.intensity = 1f - nightBlend;
        if (nightLight1) nightLight1.intensity = nightBlend;
        if (nightLight2) nightLight2.intensity = nightBlend;
        RenderSettings.ambientSkyColor = Color.Lerp(daySkyColor, nightSkyColor, nightBlend);
        RenderSettings.ambientEquatorColor = Color.Lerp(dayEquatorColor, nightEquatorColor, nightBlend);
        RenderSettings.ambientGroundColor = Color.Lerp(dayGroundColor, nightGroundColor, nightBlend);
        RenderSettings.ambientIntensity = Mathf.Lerp(dayAmbientIntensity, nightAmbientIntensity, nightBlend);
        if (skyboxMat && skyboxMat.HasProperty("_Tint")) skyboxMat.SetColor("_Tint",
            Color.Lerp(skyboxDayColor, skyboxNightColor, nightBlend));
        if (colorAdjust) colorAdjust.postExposure.value = Mathf.Lerp(exposureDay, exposureNight, nightBlend);
        if (useFog) {
            RenderSettings.fogDensity = Mathf.Lerp(dayFogDensity, nightFogDensity, nightBlend);
            RenderSettings.fogColor = Color.Lerp(dayFogColor, nightFogColor, nightBlend);
        }
        Color fenceColor = Color.Lerp(fenceDayColor, fenceNightColor, nightBlend), nameColor =
            Color.Lerp(nameTagDayColor, nameTagNightColor, nightBlend);
        SetFenceColor(fenceColor); SetNameTagColor(nameColor);
        SetWorldUIColor(Color.Lerp(worldUIDayColor, worldUINightColor, nightBlend));
        SetWaterColor(Color.Lerp(BaseWaterDayColor, BaseWaterNightColor, nightBlend),
            Color.Lerp(foamDayColor, foamNightColor, nightBlend),
            Color.Lerp(rippleDayColor, rippleNightColor, nightBlend));
        RefreshGoldenHourLighting();
    }

    // Tints the world/map-screen UI materials for the current lighting state, using
    // the same _BaseColor-then-_Color fallback as SetFenceColor/SetNameTagColor.
    // Empty inspector slots are skipped.
    void SetWorldUIColor(Color c)
    {
        if (worldUIMaterials == null) return;
        for (int i = 0; i < worldUIMaterials.Length; i++)
        {
            Material m = worldUIMaterials[i];
            if (m == null) continue;
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
            else if (m.HasProperty("_Color")) m.SetColor("_Color", c);
        }
    }

    // -------------------------------------------------
    // 🧹 Enable / Disable Fade Fix
    // -------------------------------------------------
    void OnEnable()
    {
        // Also stops Awake-time enables from applying lighting before Start has run.
        if (!lightingInitialized) return;    // Skip very first pool Awake
        ApplyLightingState(isDaytime, true); // full restore: visibility + fog + ambience
        if (stars != null) stars.SetActive(!isDaytime);
    }
    /// <summary>
    /// Skips saving while quitting because OnApplicationQuit has already saved; it then stops the
    /// fade and restores the lights' original colors.
    /// </summary>
    void OnDisable() { if (!applicationQuitting) SaveCycle(); if (fadeRoutine != null) StopCoroutine(fadeRoutine); fadeRoutine = null; ResetGoldenHourLighting(); }
    void OnDestroy() { if (Instance == this) Instance = null; }
    public void SaveCycle() {
        WorldCycleSave.Write(this, WeatherLogic.Instance);
    }
    /// <summary>
    /// Saving on pause keeps progress if the app is closed while in the background.
    /// </summary>
    void OnApplicationPause(bool paused) { if (paused) SaveCycle(); }
    void OnApplicationQuit() {
        // Saves the real state first, then writes the day presets into the shared materials and
        // render settings.
        applicationQuitting = true; SaveCycle(); ApplyLightingState(true, true);
        ResetGoldenHourLighting();
    }

    // -------------------------------------------------
    // 🎨 Lighting Helpers
    // -------------------------------------------------
    void ResetLightingToDay()
    {
        // Reset skybox tint
        if (skyboxMat != null && skyboxMat.HasProperty("_Tint"))
            skyboxMat.SetColor("_Tint", skyboxDayColor);

        // Reset ambience
        RenderSettings.ambientSkyColor = daySkyColor;
        RenderSettings.ambientEquatorColor = dayEquatorColor;
        RenderSettings.ambientGroundColor = dayGroundColor;
        RenderSettings.ambientIntensity = dayAmbientIntensity;

        // Reset light intensities
        if (dayLight1 != null) dayLight1.intensity = 1f;
        if (dayLight2 != null) dayLight2.intensity = 1f;
        if (nightLight1 != null) nightLight1.intensity = 0f;
        if (nightLight2 != null) nightLight2.intensity = 0f;

        // Reset exposure
        if (colorAdjust != null)
            colorAdjust.postExposure.value = exposureDay;
        if (useFog)
        {
            RenderSettings.fogDensity = dayFogDensity;
            RenderSettings.fogColor = dayFogColor;
        }
    }

    /// <summary>
    /// Returns the stored day number, which WakeUpNextDay increases.
    /// </summary>
    public int GetCurrentDay() 
    {
        return currentDay;
    }

    /// <summary>
    /// _BaseColor takes priority over _Color; a material with neither is left unchanged.
    /// </summary>
    void SetFenceColor(Color c)
    {
        if (fenceMaterials == null) return;
        for (int i = 0; i < fenceMaterials.Length; i++)
        {
            var m = fenceMaterials[i];
            if (!m) continue;

            // Works with URP Lit
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
            else if (m.HasProperty("_Color")) m.SetColor("_Color", c);
        }
    }

    /// <summary>
    /// Holds one entry per renderer material slot, together with the color properties found on that
    /// material and their colors at scan time.
    /// </summary>
    private sealed class PondNightTint {
        public Renderer renderer; public int slot; public bool shoreBreaker;
        public readonly List<int> properties = new(); public readonly List<Color> dayColors = new();
        // Retained per-pond blocks: the working block is mutated in place each frame,
        // and the original block is restored (or cleared when empty) at full day.
        public readonly MaterialPropertyBlock block = new(), originalBlock = new();
    }
    /// <summary>
    /// Built on the first LateUpdate and never rebuilt, so renderers created later are not tinted.
    /// </summary>
    List<PondNightTint> pondNightTints;
    void UpdatePondNightColors() {
        if (pondNightTints == null) {
            pondNightTints = new List<PondNightTint>();
            string[] names = { "_BaseColor","_RippleColor","_FoamColor","_Color_Shallow",
                "_Color_Deep","_SurfFoam_Color","_InterSec_Color","_SL_Color","_Specular_Color",
                "_Wave_Top_Color","_WaterColor" };
            // Includes inactive objects, so ponds that are disabled at scan time are still
            // tracked.
            foreach (Renderer renderer in FindObjectsByType<Renderer>(FindObjectsInactive.Include,
                    FindObjectsSortMode.None)) {
                var materials = renderer.sharedMaterials;
                for (int i = 0; i < materials.Length; i++) {
                    Material material = materials[i]; if (material == null || material.shader == null) continue;
                    string shader = material.shader.name; bool shore = renderer.GetComponent<ShoreBreakingWave>() != null;
                    // A slot qualifies if its shader is one of the two named water graphs, or if
                    // its renderer has a ShoreBreakingWave component.
                    if (shader != "Shader Graphs/FoamWater"
                        && shader != "UberStylizedWaterGraph/UberStylizedWaterGraph" && !shore) continue;
                    if (waterMaterials != null && System.Array.IndexOf(waterMaterials, material) >= 0) continue;
                    var tint = new PondNightTint { renderer = renderer, slot = i, shoreBreaker = shore };
                    // The slot's existing block is saved so full day can return it exactly.
                    renderer.GetPropertyBlock(tint.originalBlock, i);
                    foreach (string name in names) {
                        if (!material.HasProperty(name)) continue;
                        tint.properties.Add(Shader.PropertyToID(name));
                        // Day colors come from the shared material at scan time and serve as the
                        // lerp's day end.
                        tint.dayColors.Add(material.GetColor(name));
                    }
                    pondNightTints.Add(tint);
                }
            }
        }
        float blend = waterNightTransition;
        // Skips work while the eased blend holds still, such as during most of the day or night.
        if (Mathf.Approximately(appliedPondNightBlend, blend)) return;
        appliedPondNightBlend = blend;
        foreach (PondNightTint tint in pondNightTints) {
            if (tint.renderer == null) continue;
            // At full day the slot gets back its saved block, or none if that block was empty.
            if (blend <= 0f) tint.renderer.SetPropertyBlock(tint.originalBlock.isEmpty ? null
                : tint.originalBlock, tint.slot); else {
                // Reading the current block first keeps any other values already set on it.
                tint.renderer.GetPropertyBlock(tint.block, tint.slot);
                for (int i = 0; i < tint.properties.Count; i++) {
                    Color dayTint = tint.dayColors[i];
                    // Darkens red, green and blue unevenly. Example: (0.4, 0.8, 1.0) becomes (0.1,
                    // 0.28, 0.5), and alpha is unchanged.
                    Color nightTint = new Color(dayTint.r * .25f, dayTint.g * .35f, dayTint.b * .5f, dayTint.a);
                    if (tint.shoreBreaker) {
                        // Shore breakers use the Inspector night colors: foam gets foamNightColor
                        // and every other property gets BaseWaterNightColor, keeping the day
                        // alpha.
                        nightTint = tint.properties[i] == Shader.PropertyToID("_FoamColor")
                            ? foamNightColor : BaseWaterNightColor;
                        nightTint.a = dayTint.a;
                    }
                    tint.block.SetColor(tint.properties[i], Color.Lerp(dayTint, nightTint, blend));
                }
                tint.renderer.SetPropertyBlock(tint.block, tint.slot);
            }
        }
    }

    // The water palette follows waterNightTransition, which eases toward nightBlend
    // in LateUpdate, so the passed colors are replaced by the eased day/night lerp.
    void SetWaterColor(Color waterColor, Color foamColor, Color rippleColor) {
        float blend = waterNightTransition;
        waterColor = Color.Lerp(BaseWaterDayColor, BaseWaterNightColor, blend);
        foamColor = Color.Lerp(foamDayColor, foamNightColor, blend);
        rippleColor = Color.Lerp(rippleDayColor, rippleNightColor, blend);
        if (waterMaterials == null) return;
        for (int i = 0; i < waterMaterials.Length; i++)
        {
            var mat = waterMaterials[i];
            if (!mat) continue;
            // Each property is set independently, not as a fallback chain, so a material can
            // receive all three.
            if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", waterColor);
            if (mat.HasProperty("_RippleColor")) mat.SetColor("_RippleColor", rippleColor);
            if (mat.HasProperty("_FoamColor")) mat.SetColor("_FoamColor", foamColor);
        }
    }

    void SetNameTagColor(Color c)
    {
        if (nameTagMaterials == null) return;
        for (int i = 0; i < nameTagMaterials.Length; i++)
        {
            var m = nameTagMaterials[i];
            if (!m) continue;
            // Uses the same _BaseColor-then-_Color fallback as SetFenceColor.
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
            else if (m.HasProperty("_Color")) m.SetColor("_Color", c);
        }
    }
    void ForceDayState()
    {
        // In Awake colorAdjust is still null, so the exposure step below is skipped here.
        isDaytime = true;
        currentTimeOfDay = 0f;
        if (stars != null && stars != null) stars.SetActive(false);

        if (dayLight1) dayLight1.intensity = 1f;
        if (dayLight2) dayLight2.intensity = 1f;
        if (nightLight1) nightLight1.intensity = 0f;
        if (nightLight2) nightLight2.intensity = 0f;

        RenderSettings.ambientSkyColor = daySkyColor;
        RenderSettings.ambientEquatorColor = dayEquatorColor;
        RenderSettings.ambientGroundColor = dayGroundColor;
        RenderSettings.ambientIntensity = dayAmbientIntensity;

        if (skyboxMat && skyboxMat.HasProperty("_Tint"))
            skyboxMat.SetColor("_Tint", skyboxDayColor);

        if (colorAdjust)
            colorAdjust.postExposure.value = exposureDay;
        if (useFog)
        {
            RenderSettings.fogDensity = dayFogDensity;
            RenderSettings.fogColor = dayFogColor;
        }

        SetFenceColor(fenceDayColor);
        SetNameTagColor(nameTagDayColor);
        SetWaterColor(BaseWaterDayColor, foamDayColor, rippleDayColor);
        // At elapsed 0 the morning weight is 1, so the golden-hour amount starts at
        // goldenHourStrength when the weather is clear.
        RefreshGoldenHourLighting();
    }
    public void WakeUpNextDay()
    {
        // Ignored outside the sleep window that CanSleepNow defines.
        if (!CanSleepNow) return;
        TutorialNightPacing.Update(false, false);
        // Stops at int.MaxValue and treats day 0 or lower as day 1. Example: 0 and 1 both become
        // 2.
        currentDay = currentDay < int.MaxValue ? Mathf.Max(1, currentDay) + 1 : int.MaxValue;
        // Moving to day 2 or later sets the duration to 900 seconds.
        ApplyDayDuration();
        if (fadeRoutine != null) { StopCoroutine(fadeRoutine); fadeRoutine = null; }
        isDaytime = true;
        currentTimeOfDay = 0f;
        if (stars != null && stars != null) stars.SetActive(false);
        RotateClock(0f);
        // Unlike SwitchToDay, morning is applied instantly with no fade.
        ApplyLightingState(true, true);   // instant reset every time

        OnDayNightChanged?.Invoke(true);
        // Called before saving, so the save is written after the mailbox call.
        MailSystemInteractions.Instance?.PrimeMailbox();
        SaveCycle();

        Debug.Log($"Woke up — Day {currentDay}");
    }
}
