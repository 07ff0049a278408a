/*
 * Picks and applies a weather state for each day or night half, turning the rain, fog and wind
 * objects on or off, telling plots about rain, switching music and showing forecast icons. Start
 * reads the saved cycle (or rolls fresh forecasts) and applies it; afterwards each lightingManager
 * day/night event makes the new half's forecast current and re-rolls the opposite half. Rain is
 * suppressed until the tutorial is complete unless a developer override is set, and Update watches
 * that permission to clear rain or re-roll forecasts when it changes. A developer override pins
 * the weather, while the developer cycle steps through PreviewWeathers every unscaled second under
 * preview lighting and restores a snapshot when stopped.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.UI;

public class WeatherLogic : MonoBehaviour
{
    /// <summary>
    /// Fog is turned into Clear by ApplyWeather during the day, and the day icon shows the clear
    /// sprite for everything except Rain.
    /// </summary>
    public enum WeatherType { Clear, Rain, Fog, RainLightning }

    [Header("References")]
    public lightingManager LightingManagerScript;
    public soundManager soundManagerScript;

    [Header("Weather Objects")]
    public GameObject fogWeather;
    public GameObject rainWeather;
    public GameObject windWeather;

    [Header("Icons")]
    public Image dayTimeWeatherIcon;
    public Image nightTimeWeatherIcon;

    [Header("Day Icons")]
    public Sprite weatherDayClearIcon;
    public Sprite weatherDayRainIcon;

    [Header("Night Icons")]
    public Sprite weatherNightClearIcon;
    public Sprite weatherNightRainIcon;
    public Sprite weatherNightFogIcon;
    public Sprite weatherNightRainLightningIcon;

    [Header("State")]
    public bool windActive;
    public bool lightningActive;
    public bool isCurrentlyRaining;
    public bool IsDaytime;
    public WeatherType CurrentWeather;
    public WeatherType ForecastDay;
    public WeatherType ForecastNight;
    /// <summary>
    /// RainAllowed as seen on the previous Update, so the change from blocked to allowed is
    /// detected once and forecasts re-rolled only then.
    /// </summary>
    private bool rainWasAllowed;
    /// <summary>
    /// The rain object whose particle systems were last configured; ConfigureRainEffects skips work
    /// while it still matches rainWeather.
    /// </summary>
    private GameObject configuredRain;
    /// <summary>
    /// World units above the followed camera or player at which the rain emitter is placed.
    /// </summary>
    private const float RainHeightAboveCamera = 12f;
    /// <summary>
    /// When set, Update stops filtering and re-rolling, day/night changes reapply this value
    /// instead of forecasts, and RainAllowed becomes true.
    /// </summary>
    private WeatherType? developerWeatherOverride;
    /// <summary>
    /// Index into PreviewWeathers; the accumulated seconds below count toward the next step.
    /// </summary>
    private int developerCycleStep;
    private float developerCycleElapsed;
    /// <summary>
    /// Snapshot taken when the developer cycle starts and restored when it stops.
    /// </summary>
    private bool previewOriginalDay;
    private float previewOriginalElapsed;
    private float previewOriginalBlend;
    private WeatherType previewOriginalWeather;
    private WeatherType? previewOriginalOverride;
    private bool previewOriginalWind;

    public static WeatherLogic Instance { get; private set; }
    public bool HasInitialized { get; private set; }
    public bool HasDeveloperOverride => developerWeatherOverride != null;
    public bool DeveloperCycleActive { get; private set; }

    public void SetDeveloperWeatherCycle(bool enabled)
    {
        // Repeated calls with the same state do nothing, so the snapshot is never overwritten
        // mid-cycle.
        if (enabled == DeveloperCycleActive) return;
        if (enabled)
        {
            if (LightingManagerScript == null) LightingManagerScript = lightingManager.Instance;
            // Enabling needs a lighting manager because each step sets preview time on it.
            if (LightingManagerScript == null) return;
            previewOriginalDay = LightingManagerScript.isDaytime;
            previewOriginalElapsed = LightingManagerScript.ElapsedDaySeconds;
            previewOriginalBlend = LightingManagerScript.NightBlend;
            previewOriginalWeather = CurrentWeather;
            previewOriginalOverride = developerWeatherOverride;
            previewOriginalWind = windActive;
            DeveloperCycleActive = true;
            developerCycleStep = 0;
            developerCycleElapsed = 0f;
            ApplyDeveloperCycleStep();
            return;
        }
        LightingManagerScript?.SetDeveloperPreviewTime(previewOriginalDay, previewOriginalElapsed, previewOriginalBlend);
        // Temporarily setting an override makes HasDeveloperOverride, and so RainAllowed, true, so
        // an original rainy weather is reapplied instead of being filtered to Clear.
        developerWeatherOverride = previewOriginalOverride ?? previewOriginalWeather;
        ApplyWeather(previewOriginalWeather);
        developerWeatherOverride = previewOriginalOverride;
        // ApplyWeather re-rolls wind through enableWind, so the snapshot wind state is put back
        // afterwards.
        windActive = previewOriginalWind;
        if (windWeather != null) windWeather.SetActive(windActive);
        // Restores each emitter's useUnscaledTime as recorded on first touch; destroyed emitters
        // compare equal to null and are skipped.
        foreach (var clock in previewParticleClocks)
            if (clock.Key != null) { var main = clock.Key.main; main.useUnscaledTime = clock.Value; }
        previewParticleClocks.Clear();
        DeveloperCycleActive = false;
        UpdateWeatherIcons();
    }

    public void AdvanceDeveloperWeatherCycle(float seconds)
    {
        // Zero, negative, NaN or infinite deltas are ignored so the accumulator cannot be
        // corrupted.
        if (!DeveloperCycleActive || seconds <= 0f || float.IsNaN(seconds) || float.IsInfinity(seconds)) return;
        developerCycleElapsed += seconds;
        if (developerCycleElapsed < 1f) return;
        // The remainder is discarded: 0.6 + 0.6 = 1.2 advances one step and restarts at 0, not
        // 0.2.
        developerCycleElapsed = 0f;
        developerCycleStep = (developerCycleStep + 1) % PreviewWeathers.Length;
        ApplyDeveloperCycleStep();
    }

    private void ApplyDeveloperCycleStep()
    {
        // Steps 0 to 2 preview daytime and 3 to 6 night, so the Fog entry at index 5 falls at
        // night where ApplyWeather does not turn it into Clear.
        LightingManagerScript.SetDeveloperPreviewTime(developerCycleStep < 3, 0f, -1f);
        developerWeatherOverride = PreviewWeathers[developerCycleStep];
        ApplyWeather(developerWeatherOverride.Value);
        // Wind is forced on for the preview, replacing the random roll made inside ApplyWeather.
        windActive = true;
        if (windWeather != null) windWeather.SetActive(true);
        foreach (var source in new[] { rainWeather, fogWeather, windWeather })
        {
            if (source == null || !source.activeInHierarchy) continue;
            foreach (var emitter in source.GetComponentsInChildren<ParticleSystem>(true))
            {
                // Only the first sighting of an emitter records its clock flag, so later steps do
                // not overwrite the original with the preview value.
                if (!previewParticleClocks.ContainsKey(emitter)) previewParticleClocks.Add(emitter, emitter.main.useUnscaledTime);
                var main = emitter.main;
                main.useUnscaledTime = true;
                // Prewarms with restart so the effect appears already full: a delay of 0 and
                // lifetime of 1.5 give 2 seconds, a lifetime of 4 gives 4 seconds.
                emitter.Simulate(Mathf.Max(2f, main.startDelay.constantMax + main.startLifetime.constantMax), false, true, true);
                emitter.Play(false);
            }
        }
        UpdateWeatherIcons();
    }

    /// <summary>
    /// Without an override, a missing TutorialDialogueManager counts as rain not allowed.
    /// </summary>
    private bool RainAllowed => HasDeveloperOverride || (TutorialDialogueManager.Instance != null && TutorialDialogueManager.Instance.isTutorialComplete);

    public void SetDeveloperWeather(WeatherType? weather)
    {
        // Stopping any running cycle first lets its restore run before the new override replaces
        // it.
        SetDeveloperWeatherCycle(false);
        developerWeatherOverride = weather;
        IsDaytime = LightingManagerScript == null || LightingManagerScript.isDaytime;
        rainWasAllowed = RainAllowed;
        // A null override falls back to the forecast of the current half.
        ApplyWeather(weather ?? (IsDaytime ? ForecastDay : ForecastNight));
        UpdateWeatherIcons();
        LightingManagerScript?.SaveCycle();
    }

    /// <summary>
    /// Rain and RainLightning become Clear when the flag is false; callers pass RainAllowed or
    /// false, and Clear and Fog pass through unchanged.
    /// </summary>
    private static WeatherType FilterTutorialRain(WeatherType weather, bool tutorialComplete) =>
        !tutorialComplete && (weather == WeatherType.Rain || weather == WeatherType.RainLightning) ? WeatherType.Clear : weather;

    public static event Action OnWeatherChanged;

    private void Awake()
    {
        // A second instance destroys its whole GameObject, leaving the first as Instance.
        if (Instance != null && Instance != this) { Destroy(gameObject); return; }
        Instance = this;
    }

    void Start()
    {
        ConfigureRainEffects();
        if (rainWeather != null && rainWeather.GetComponent<RainRoofOcclusion>() == null)
            rainWeather.AddComponent<RainRoofOcclusion>();
        if (LightingManagerScript == null) LightingManagerScript = lightingManager.Instance;
        IsDaytime = LightingManagerScript == null || LightingManagerScript.isDaytime;

        var saved = WorldCycleSave.Read();
        // Saved values are stored as integers and cast back; without a save both halves are
        // rolled.
        ForecastDay = saved != null ? (WeatherType)saved.forecastDay : RollWeather(true);
        ForecastNight = saved != null ? (WeatherType)saved.forecastNight : RollWeather(false);
        CurrentWeather = saved != null ? (WeatherType)saved.weather : (IsDaytime ? ForecastDay : ForecastNight);
        // CurrentWeather is not filtered here because ApplyWeather filters it itself.
        ForecastDay = FilterTutorialRain(ForecastDay, RainAllowed);
        ForecastNight = FilterTutorialRain(ForecastNight, RainAllowed);
        rainWasAllowed = RainAllowed;
        ApplyWeather(CurrentWeather);
        // Saved wind is applied after ApplyWeather, which would otherwise leave a random wind roll
        // in place.
        if (saved != null) { windActive = saved.wind; if (windWeather != null) windWeather.SetActive(windActive); }
        HasInitialized = true;

        if (GetComponent<GroundRainPuddles>() == null)
            gameObject.AddComponent<GroundRainPuddles>();
        UpdateWeatherIcons();
        LightingManagerScript?.SaveCycle();
    }

    void Update()
    {
        // During the boat departure preview all weather logic, including the developer cycle, is
        // frozen.
        if (BoatDeparturePreview.IsActive) return;
        // Unscaled delta keeps the cycle advancing while Time.timeScale is zero.
        if (DeveloperCycleActive) { AdvanceDeveloperWeatherCycle(Time.unscaledDeltaTime); return; }
        if (!HasInitialized || HasDeveloperOverride) return;
        bool allowed = RainAllowed;
        if (!allowed)
        {
            // Measured before the forecasts are rewritten so the icons update and save only happen
            // on a frame where something actually changed, not every frame.
            bool forcedClear = IsRaining() || isCurrentlyRaining || (rainWeather != null && rainWeather.activeSelf) || ForecastDay != FilterTutorialRain(ForecastDay, false) || ForecastNight != FilterTutorialRain(ForecastNight, false);
            ForecastDay = FilterTutorialRain(ForecastDay, false);
            ForecastNight = FilterTutorialRain(ForecastNight, false);
            if (IsRaining() || isCurrentlyRaining || (rainWeather != null && rainWeather.activeSelf)) ApplyWeather(WeatherType.Clear);
            if (forcedClear) { UpdateWeatherIcons(); LightingManagerScript?.SaveCycle(); }
        }
        else if (!rainWasAllowed)
        {
            // Once rain becomes allowed both forecasts are re-rolled so rain can appear; the
            // current weather changes only at the next day/night switch.
            ForecastDay = RollWeather(true); ForecastNight = RollWeather(false);
            UpdateWeatherIcons();
            LightingManagerScript?.SaveCycle();
        }
        rainWasAllowed = allowed;
    }

    private void ConfigureRainEffects()
    {
        // Reassigning rainWeather to another object makes the next call configure the new one.
        if (rainWeather == null || configuredRain == rainWeather) return;
        configuredRain = rainWeather;
        rainSystems = rainWeather.GetComponentsInChildren<ParticleSystem>(true);
        foreach (ParticleSystem rain in rainSystems)
        {
            var main = rain.main;
            // World simulation keeps falling drops in place while the emitter follows the camera.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            var velocity = rain.velocityOverLifetime;
            velocity.space = ParticleSystemSimulationSpace.World;
            // Child systems only get simulation space; area, rate and particle cap are changed on
            // the root system alone.
            if (rain.transform != rainWeather.transform) continue;
            var shape = rain.shape;
            shape.position = Vector3.zero;
            Vector3 scale = rain.transform.lossyScale;
            // Dividing by lossy scale keeps a 24-unit world footprint under Hierarchy scaling: a
            // parent scale of 2 gives a shape width of 12; the 0.01 floor prevents division by
            // zero.
            shape.scale = new Vector3(24f / Mathf.Max(0.01f, Mathf.Abs(scale.x)), 0f, 24f / Mathf.Max(0.01f, Mathf.Abs(scale.z)));
            var emission = rain.emission;
            // Rate becomes at least 300 per second and the cap at least 600, keeping larger
            // authored values.
            emission.rateOverTime = Mathf.Max(300f, emission.rateOverTime.constantMax);
            main.maxParticles = Mathf.Max(600, main.maxParticles);
        }
        PositionRainAboveView();
    }

    private void PositionRainAboveView()
    {
        if (rainWeather == null) return;
        Camera viewCamera = Camera.main;
        // Follows the main camera, else the player; with neither the emitter stays where it is.
        Transform follow = viewCamera != null ? viewCamera.transform : playerMovement.Instance != null ? playerMovement.Instance.transform : null;
        if (follow == null) return;
        // Identity rotation keeps the flat emitter shape horizontal.
        rainWeather.transform.SetPositionAndRotation(follow.position + Vector3.up * RainHeightAboveCamera, Quaternion.identity);
    }

    private void LateUpdate()
    {
        if (rainWeather != null && rainWeather.activeInHierarchy) PositionRainAboveView();
    }

    void OnEnable() => lightingManager.OnDayNightChanged += HandleDayNightChanged;
    /// <summary>
    /// Ending the developer cycle first restores lighting, weather and particle clocks before the
    /// component goes inactive.
    /// </summary>
    void OnDisable() { SetDeveloperWeatherCycle(false); lightingManager.OnDayNightChanged -= HandleDayNightChanged; }

    void HandleDayNightChanged(bool isDay)
    {
        // Repeated events for the same half are ignored, so forecasts are not re-rolled twice.
        if (IsDaytime == isDay) return;
        IsDaytime = isDay;
        if (developerWeatherOverride != null) { ApplyWeather(developerWeatherOverride.Value); UpdateWeatherIcons(); return; }
        // At dawn ForecastDay becomes current and ForecastNight is re-rolled; at dusk the reverse.
        if (isDay) { CurrentWeather = ForecastDay; ApplyWeather(CurrentWeather); ForecastNight = RollWeather(false); }
        else { CurrentWeather = ForecastNight; ApplyWeather(CurrentWeather); ForecastDay = RollWeather(true); }
        UpdateWeatherIcons();
    }

    WeatherType RollWeather(bool isDay)
    {
        // The integer maximum is exclusive: day rolls 1 to 5 give Clear on 1 to 3 and Rain on 4 to
        // 5; night rolls 1 to 6 give Clear on 1 to 3, Rain on 4 to 5 and Fog on 6. RainLightning
        // is never rolled.
        int roll = UnityEngine.Random.Range(1, isDay ? 6 : 7);
        if (isDay) return roll <= 3 ? WeatherType.Clear : FilterTutorialRain(WeatherType.Rain, RainAllowed);
        if (roll <= 3) return WeatherType.Clear;
        return roll <= 5 ? FilterTutorialRain(WeatherType.Rain, RainAllowed) : WeatherType.Fog;
    }

    void ApplyWeather(WeatherType weather)
    {
        // Day or night is re-read from the lighting manager so the fog rule uses the current half.
        IsDaytime = LightingManagerScript == null || LightingManagerScript.isDaytime;
        if (IsDaytime && weather == WeatherType.Fog) weather = WeatherType.Clear;
        weather = FilterTutorialRain(weather, RainAllowed);
        CurrentWeather = weather;
        // Every effect is switched off first so the chosen case starts from nothing left over from
        // the previous weather.
        if (rainWeather != null) rainWeather.SetActive(false);
        if (fogWeather != null) fogWeather.SetActive(false);
        if (windWeather != null) windWeather.SetActive(false);
        lightningActive = false;
        isCurrentlyRaining = false;
        switch (weather)
        {
            case WeatherType.Clear:
                NotifyRainStopped();
                break;
            case WeatherType.Rain:
                if (rainWeather != null) rainWeather.SetActive(true);
                NotifyRainStarted();
                break;
            case WeatherType.Fog:
                if (fogWeather != null) fogWeather.SetActive(!IsDaytime);
                NotifyRainStopped();
                break;
            case WeatherType.RainLightning:
                if (rainWeather != null) rainWeather.SetActive(true);
                lightningActive = true;
                NotifyRainStarted();
                // StartCoroutine needs an active component, and the developer cycle skips the
                // lightning routine.
                if (isActiveAndEnabled && !DeveloperCycleActive) StartCoroutine(RandomizeLightning());
                break;
        }
        // Restarts any active rain system that is not playing after it was reactivated or
        // reconfigured.
        if (IsRaining() && rainWeather != null)
        {
            ConfigureRainEffects();
            PositionRainAboveView();
            foreach (ParticleSystem rain in rainSystems) if (rain != null && rain.gameObject.activeInHierarchy && !rain.isPlaying) rain.Play(false);
        }
        enableWind();
        UpdateBackgroundMusic(IsDaytime, IsRaining());
        LightingManagerScript?.RefreshFogVisibility();
        OnWeatherChanged?.Invoke();
    }

    private void UpdateWeatherIcons()
    {
        // The day icon always shows ForecastDay and the night icon ForecastNight, whichever half
        // is current.
        if (dayTimeWeatherIcon != null) dayTimeWeatherIcon.sprite = GetDayIcon(ForecastDay);
        if (nightTimeWeatherIcon != null) nightTimeWeatherIcon.sprite = GetNightIcon(ForecastNight);
    }

    private Sprite GetDayIcon(WeatherType weather)
    {
        switch (weather)
        {
            case WeatherType.Rain:
                return weatherDayRainIcon;
            default:
                return weatherDayClearIcon;
        }
    }

    private Sprite GetNightIcon(WeatherType weather)
    {
        switch (weather)
        {
            case WeatherType.Rain:
                return weatherNightRainIcon;
            case WeatherType.Fog:
                return weatherNightFogIcon;
            case WeatherType.RainLightning:
                return weatherNightRainLightningIcon;
            default:
                return weatherNightClearIcon;
        }
    }

    private bool IsRaining()
    {
        // Based on CurrentWeather, not on whether the rain object is active.
        return CurrentWeather == WeatherType.Rain || CurrentWeather == WeatherType.RainLightning;
    }

    public void NotifyRainStarted()
    {
        // Called while rain is blocked, it reverts the weather to Clear instead.
        if (!RainAllowed) { ApplyWeather(WeatherType.Clear); return; }
        isCurrentlyRaining = true;
        // During the developer cycle plots are not told about rain, so the preview leaves them
        // untouched.
        if (DeveloperCycleActive) return;

        // FindObjectsByType without an inactive flag returns only active plots.
        PlotFinalSetupLogic[] plots = FindObjectsByType<PlotFinalSetupLogic>(FindObjectsSortMode.None);
        for (int i = 0; i < plots.Length; i++)
        {
            plots[i].BeginRain();
        }
    }

    public void NotifyRainStopped()
    {
        isCurrentlyRaining = false;
        if (DeveloperCycleActive) return;

        PlotFinalSetupLogic[] plots = FindObjectsByType<PlotFinalSetupLogic>(FindObjectsSortMode.None);
        for (int i = 0; i < plots.Length; i++)
        {
            plots[i].EndRain();
        }
    }

    /// <summary>
    /// Lets a plot created after the last weather change match the current rain state.
    /// </summary>
    public void SyncRainStateForNewPlot(PlotFinalSetupLogic plot)
    {
        if (IsRaining())
        {
            plot.BeginRain();
        }
        else
        {
            plot.EndRain();
        }
    }

    public void enableWind()
    {
        // Range(1, 4) yields 1 to 3, so wind is off with a one-in-three chance and on otherwise.
        if (UnityEngine.Random.Range(1, 4) == 1) { windActive = false; if (windWeather != null) windWeather.SetActive(false); }
        else { windActive = true; if (windWeather != null) windWeather.SetActive(true); }
    }

    private IEnumerator RandomizeLightning()
    {
        // Waits through one to three intervals of 3 to 10 seconds each.
        int strikes = UnityEngine.Random.Range(1, 4);
        for (int i = 0; i < strikes; i++) yield return new WaitForSeconds(UnityEngine.Random.Range(3f, 10f));
    }

    private void UpdateBackgroundMusic(bool isDayTime, bool isRaining)
    {
        if (soundManager.Instance == null)
            return;

        // Ignore invalid/disabled Raining sounds so the day music still plays.
        isRaining = isRaining
            && soundManager.Instance.sounds != null
            && soundManager.Instance.sounds.Exists(s =>
                s != null && s.groupId == "Raining" && s.clip != null && s.volume > 0f);

        // Raining is chosen for both halves when a valid rain sound exists, passing true as the
        // second argument at night and false by day.
        if (isDayTime)
        {
            if (isRaining)
            {
                soundManager.Instance.PlayMusicGroup("Raining", !isDayTime);
            }
            else
            {
                soundManager.Instance.PlayMusicGroup("MusicDay", false);
            }
        }
        else
        {
            if (isRaining)
            {
                soundManager.Instance.PlayMusicGroup("Raining", !isDayTime);
            }
            else
            {
                soundManager.Instance.PlayMusicGroup("ClearNight", true);
            }
        }
    }
    public WeatherType GetUpcomingForecast()
    {
        // Always the day forecast, whichever half is current.
        return ForecastDay;
    }

    public bool IsRainForecast(WeatherType weather) =>
        weather == WeatherType.Rain || weather == WeatherType.RainLightning;

    /// <summary>
    /// Starts empty so ApplyWeather's rain loop does nothing before configuration.
    /// </summary>
    private ParticleSystem[] rainSystems = Array.Empty<ParticleSystem>();
    private readonly Dictionary<ParticleSystem, bool> previewParticleClocks = new();
    /// <summary>
    /// Seven entries; the first three are previewed as daytime by ApplyDeveloperCycleStep.
    /// </summary>
    private static readonly WeatherType[] PreviewWeathers = { WeatherType.Clear, WeatherType.Rain, WeatherType.RainLightning, WeatherType.Clear, WeatherType.Rain, WeatherType.Fog, WeatherType.RainLightning };
}
