using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

/// <summary>
/// One entry of the sound list: entries sharing a groupId are variants of one cue.
/// </summary>
[System.Serializable]
public class Sound
{
    public string name;
    public string groupId;
    public AudioClip clip;
    [Range(0f, 1f)] public float volume = 1f;
    public float pitch = 1f;
}

/// <summary>
/// Holds the game's sound list and mixer, plays one-shot cues by group, and owns the music source:
/// world music by weather group, the record player's song, and pauses for the guide, menu and sleep.
/// </summary>
public class soundManager : MonoBehaviour
{
    public static soundManager Instance { get; private set; }
    public List<Sound> sounds = new List<Sound>();
    public AudioMixer audioMixer;
    public AudioMixerGroup sfxGroup;
    public AudioSource musicSource, footstepsSource, sfxSource;
    [Min(0f)] public float coinsFollowUpDelay = 0.35f;

    public MonoBehaviour RecordOwner { get; private set; }
    public AudioClip RecordClip { get; private set; }
    string musicGroup; bool musicNight, sleeping;

    void Awake()
    {
        if (Instance != null && Instance != this) { Destroy(gameObject); return; }
        Instance = this;
    }

    void OnDestroy() { if (Instance == this) Instance = null; }

    /// <summary>Plays the first entry of the group that has a clip.</summary>
    public void PlaySFX(string groupId) => PlayOneShot(sounds.Find(s => s != null && s.groupId == groupId && s.clip != null));

    /// <summary>Plays one entry of the group, picked at random among those with a clip.</summary>
    public void PlayRandom(string groupId)
    {
        var options = sounds.FindAll(s => s != null && s.groupId == groupId && s.clip != null);
        if (options.Count > 0) PlayOneShot(options[Random.Range(0, options.Count)]);
    }

    void PlayOneShot(Sound sound)
    {
        if (sound == null || sfxSource == null) return;
        sfxSource.outputAudioMixerGroup = sfxGroup;
        sfxSource.pitch = sound.pitch;
        sfxSource.PlayOneShot(sound.clip, sound.volume);
    }

    /// <summary>The jingle that follows the short coin cue, after a short delay.</summary>
    public void PlayCoinsFollowUp() => StartCoroutine(CoinsFollowUp());

    IEnumerator CoinsFollowUp()
    {
        yield return new WaitForSeconds(coinsFollowUpDelay);
        PlayRandom("CoinsFollowUp");
    }

    /// <summary>Entering water splashes; leaving it plays the queued "WaterExit" cue.</summary>
    public void NotifyPlayerTouchedWater() => CardenQueuedSfx.Play("WaterEnter");

    /// <summary>
    /// Sets a mixer channel ("Master", "Background", "SFX") from a 0..1 level: the exposed
    /// parameter "&lt;channel&gt;Volume" gets -80 dB at 0 and 0 dB at 1.
    /// </summary>
    public void SetVolume(string channel, float level)
    {
        if (audioMixer == null) return;
        level = Mathf.Clamp01(level);
        audioMixer.SetFloat(channel + "Volume", level > 0.0001f ? Mathf.Log10(level) * 20f : -80f);
    }

    /// <summary>
    /// Switches the world music to a group; at night an entry whose name mentions night is
    /// preferred. The same group and time of day keeps the current song going. While a record
    /// plays, the group is only remembered for when the record is released.
    /// </summary>
    public void PlayMusicGroup(string groupId, bool night)
    {
        if (musicGroup == groupId && musicNight == night) return;
        musicGroup = groupId; musicNight = night;
        if (RecordOwner == null) StartMusic();
    }

    void StartMusic()
    {
        if (musicSource == null) return;
        var options = sounds.FindAll(s => s != null && s.groupId == musicGroup && s.clip != null);
        if (options.Count == 0) return;
        Sound song = options.Find(s => (s.name ?? "").ToLowerInvariant().Contains("night") == musicNight) ?? options[0];
        musicSource.clip = song.clip; musicSource.volume = song.volume; musicSource.pitch = song.pitch; musicSource.loop = true;
        musicSource.Play();
        RefreshGuideMusicPause();
    }

    /// <summary>
    /// Music holds while the field guide is open, the game is paused (time scale 0) or the player
    /// sleeps, and carries on from where it stopped otherwise.
    /// </summary>
    public void RefreshGuideMusicPause()
    {
        if (musicSource == null) return;
        bool hold = sleeping || Time.timeScale <= 0f || (systemManager.Instance != null && systemManager.Instance.IsFieldGuideOpen);
        if (hold) musicSource.Pause(); else musicSource.UnPause();
    }

    public void SuspendMusicForSleep() { sleeping = true; RefreshGuideMusicPause(); }
    public void ResumeMusicAfterSleep() { sleeping = false; RefreshGuideMusicPause(); }

    /// <summary>Claims the music source for a record player; the world music stops until released.</summary>
    public void ReserveRecord(MonoBehaviour owner)
    {
        RecordOwner = owner; RecordClip = null;
        if (musicSource != null) musicSource.Stop();
    }

    public void PlayRecord(MonoBehaviour owner, AudioClip clip)
    {
        if (RecordOwner != null && RecordOwner != owner) return;
        RecordOwner = owner; RecordClip = clip;
        if (musicSource == null || clip == null) return;
        musicSource.clip = clip; musicSource.volume = 1f; musicSource.pitch = 1f; musicSource.loop = true;
        musicSource.Play();
        RefreshGuideMusicPause();
    }

    /// <summary>Only the owner releases the record slot; the remembered world music comes back.</summary>
    public void ReleaseRecord(MonoBehaviour owner)
    {
        if (RecordOwner != owner) return;
        RecordOwner = null; RecordClip = null;
        if (musicSource != null) musicSource.Stop();
        if (musicGroup != null) StartMusic();
    }
}
