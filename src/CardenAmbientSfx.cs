/*
 * Each frame this looks up a sound cue and drives one AudioSource with it. The source plays either
 * a looping bed that fades at 0.4 volume per second or single plays spaced by random intervals,
 * can be gated by rain or wind, and can follow the shore point nearest the player.
 */
using UnityEngine;

[RequireComponent(typeof(AudioSource))]
public sealed class CardenAmbientSfx : MonoBehaviour
{
    public int cueId = 91;
    public bool weatherControlled;
    public ShoreBreakingWave shoreline;
    public bool intermittent;
    [Min(1f)] public float intervalMin = 8f, intervalMax = 17f;
    AudioSource source;
    float nextTime, nextPositionUpdate;

    /// <summary>
    /// The first intermittent play waits one random interval after wake.
    /// </summary>
    void Awake() { source = GetComponent<AudioSource>(); source.playOnAwake = false; source.Stop(); nextTime = Time.time + Random.Range(intervalMin, intervalMax); }

    void Update()
    {
        Sound sound = CardenSfx.Find(cueId);
        if (sound == null || sound.clip == null) return;
        if (shoreline != null && playerMovement.Instance != null && Time.time >= nextPositionUpdate)
        {
            // Moves the source to the nearest shore point at most every 0.25 s.
            nextPositionUpdate = Time.time + 0.25f;
            transform.position = shoreline.ClosestShorePoint(playerMovement.Instance.transform.position);
        }
        // Without weather control the source is always active. Cue 95 follows rain and other cues
        // follow wind, and a missing WeatherLogic instance counts as inactive.
        bool active = !weatherControlled || WeatherLogic.Instance != null &&
            (cueId == 95 ? WeatherLogic.Instance.isCurrentlyRaining : WeatherLogic.Instance.windActive);
        // Paused rather than stopped while time is frozen, so playback resumes where it left off.
        if (Time.timeScale <= 0f) { source.Pause(); return; }
        if (!active)
        {
            // At 0.4 per second a source at volume 1 is silent and stopped after 2.5 s.
            source.volume = Mathf.MoveTowards(source.volume, 0f, Time.deltaTime * .4f);
            if (source.volume <= 0f) source.Stop();
            return;
        }
        source.outputAudioMixerGroup = soundManager.Instance.sfxGroup;
        if (source.clip != sound.clip) { source.Stop(); source.clip = sound.clip; }
        source.pitch = sound.pitch;
        if (intermittent)
        {
            source.loop = false; source.volume = sound.volume;
            if (Time.time >= nextTime && !source.isPlaying) { source.Play(); nextTime = Time.time + Random.Range(intervalMin, intervalMax); }
        }
        else
        {
            source.loop = true;
            // A loop that has to restart begins at volume 0 and fades up to the cue's volume.
            if (!source.isPlaying) { source.volume = 0f; source.Play(); }
            source.volume = Mathf.MoveTowards(source.volume, sound.volume, Time.deltaTime * .4f);
        }
    }

    void OnDisable() { if (source != null) source.Stop(); }
}
