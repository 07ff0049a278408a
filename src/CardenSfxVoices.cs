using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

/// <summary>
/// The pool of one-shot voices that CardenSfx plays through, kept on the soundManager's object:
/// each cue picks one entry of its group at random and sounds on a free voice.
/// </summary>
public sealed class CardenSfxVoices : MonoBehaviour
{
    // A debounced cue is skipped when its group already started within this window.
    const float DebounceSeconds = 0.08f;
    readonly List<AudioSource> voices = new List<AudioSource>();
    readonly Dictionary<string, float> lastStarted = new Dictionary<string, float>();
    AudioSource navigationVoice;

    public void Play(int id, Vector3? position, float gain, float pitchMultiplier, float minDistance, float maxDistance, bool debounce)
    {
        Play("SFX" + id.ToString("000", CultureInfo.InvariantCulture), position, gain, pitchMultiplier, minDistance, maxDistance, debounce);
    }

    public void PlayGroup(string groupId, Vector3? position, float gain, float pitchMultiplier, bool debounce)
    {
        Play(groupId, position, gain, pitchMultiplier, 3f, 22f, debounce);
    }

    /// <summary>
    /// Card navigation tones share one voice, so a quick run of steps cuts the previous tone
    /// instead of piling up.
    /// </summary>
    public void PlayNavigation(string groupId)
    {
        Sound sound = Pick(groupId);
        if (sound == null) return;
        if (navigationVoice == null) navigationVoice = NewVoice();
        navigationVoice.Stop();
        PlayOn(navigationVoice, sound, null, 1f, 1f, 3f, 22f);
    }

    void Play(string groupId, Vector3? position, float gain, float pitchMultiplier, float minDistance, float maxDistance, bool debounce)
    {
        if (debounce && lastStarted.TryGetValue(groupId, out float started) && Time.unscaledTime - started < DebounceSeconds) return;
        Sound sound = Pick(groupId);
        if (sound == null) return;
        lastStarted[groupId] = Time.unscaledTime;
        AudioSource voice = voices.Find(v => v != null && !v.isPlaying) ?? NewVoice();
        PlayOn(voice, sound, position, gain, pitchMultiplier, minDistance, maxDistance);
    }

    Sound Pick(string groupId)
    {
        var sounds = soundManager.Instance != null ? soundManager.Instance.sounds : null;
        var options = sounds != null ? sounds.FindAll(s => s != null && s.groupId == groupId && s.clip != null) : null;
        return options != null && options.Count > 0 ? options[Random.Range(0, options.Count)] : null;
    }

    AudioSource NewVoice()
    {
        var go = new GameObject("SFX Voice " + voices.Count);
        go.transform.SetParent(transform, false);
        var voice = go.AddComponent<AudioSource>();
        voice.playOnAwake = false;
        voices.Add(voice);
        return voice;
    }

    void PlayOn(AudioSource voice, Sound sound, Vector3? position, float gain, float pitchMultiplier, float minDistance, float maxDistance)
    {
        // A positional cue sounds in 3D at its point; otherwise the voice is 2D at the manager.
        voice.transform.position = position ?? transform.position;
        voice.spatialBlend = position.HasValue ? 1f : 0f;
        voice.minDistance = minDistance; voice.maxDistance = maxDistance;
        voice.outputAudioMixerGroup = soundManager.Instance.sfxGroup;
        voice.clip = sound.clip;
        voice.volume = Mathf.Clamp01(sound.volume * gain);
        voice.pitch = sound.pitch * pitchMultiplier;
        voice.loop = false;
        voice.Play();
    }
}
