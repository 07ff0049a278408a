/*
 * Plays a looping motor sound on its own AudioSource. It fades in while the boat moves
 * horizontally faster than minimumSpeed, then fades out and stops once it stalls. Each frame the
 * clip, pitch, volume and mixer group are read from the soundManager entry whose groupId matches
 * soundGroup.
 */
using UnityEngine;

/// <summary>Own, soft, looping propulsion sound.</summary>
[RequireComponent(typeof(AudioSource))]
public sealed class CardenBoatMotorAudio : MonoBehaviour {
    public Transform boat;
    public string soundGroup = "BoatMotorHum";
    [Min(0f)] public float minimumSpeed = 0.02f;
    [Min(0.01f)] public float fadeSeconds = 1.5f;
    private AudioSource source;
    private Vector3 lastPosition;
    private bool paused;

    private void Awake() {
        source = GetComponent<AudioSource>();
        source.playOnAwake = false;
        source.Stop();
    }
    private void OnEnable() { if (boat) lastPosition = boat.position; }

    private void LateUpdate() {
        if (!boat || source == null) return;
        Vector3 delta = boat.position - lastPosition; lastPosition = boat.position;
        // lastPosition is updated before pausing, so the first frame after resuming measures only
        // one frame of motion.
        if (Time.timeScale <= 0f) { source.Pause(); paused = true; return; }
        if (paused) { source.UnPause(); paused = false; }

        soundManager manager = soundManager.Instance;
        Sound sound = manager?.sounds?.Find(s => s.groupId == soundGroup);
        if (sound == null || !sound.clip) { source.Stop(); return; }
        source.outputAudioMixerGroup = manager.sfxGroup;
        if (source.clip != sound.clip) { source.Stop(); source.clip = sound.clip; }
        source.loop = true; source.pitch = sound.pitch;

        delta.y = 0f;
        // minimumSpeed is in units per second, scaled to this frame: 0.02 at 60 fps needs more
        // than about 0.00033 of movement.
        bool moving = delta.magnitude > minimumSpeed * Time.deltaTime;
        // A restart begins from silence, so it fades in.
        if (moving && !source.isPlaying) { source.volume = 0f; source.Play(); }
        // Fades in or out at full volume per fadeSeconds, so volume 0.5 with 1.5 seconds moves
        // about 0.33 per second.
        source.volume = Mathf.MoveTowards(source.volume, moving ? sound.volume : 0f,
            Mathf.Max(0.001f, sound.volume) * Time.deltaTime / fadeSeconds);
        if (!moving && source.volume <= 0f) source.Stop();
    }

    private void OnDisable() { if (source) source.Stop(); paused = false; }
}
