// Stand-in for UnityEngine (audio module): plain replacement so the game's scripts run without Unity.
// Nothing is heard: an AudioSource keeps its settings and whether and where it is playing; its time
// advances each frame (real time, times pitch) until a non-looping clip's length has passed. The sounds
// started that don't loop (one-shots, and Play of a clip that doesn't loop) are kept until read.
using System;
using System.Collections.Generic;
using UnityEngine.Audio;
using UnityStandIn;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }

    public class AudioClip : Object
    {
        public float length { get; set; } = 1f; // a setting: the clip's length in seconds
        public int frequency { get; set; } = 44100;
        public int channels { get; set; } = 1;
        public int samples => (int)(length * frequency);
    }

    public class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
        public static bool pause { get; set; }
    }

    public class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;
    }

    public class AudioSource : Behaviour
    {
        static readonly List<AudioSource> playing = new List<AudioSource>();
        static readonly List<(string source, string clip)> played = new List<(string, string)>();
        static AudioSource()
        {
            Host.AfterUpdate += () =>
            {
                if (AudioListener.pause) return;
                float dt = Time.unscaledDeltaTime;
                foreach (var s in playing.ToArray()) if (s != null) s.Advance(dt); else playing.Remove(s);
            };
            Host.Resetting += () => { playing.Clear(); played.Clear(); };
        }

        // Stand-in record: the source and clip names of the sounds started that don't loop since the last call (the last 100).
        public static (string source, string clip)[] TakePlayed() { var list = played.ToArray(); played.Clear(); return list; }
        static void Played(AudioSource source, AudioClip clip) { if (played.Count == 100) played.RemoveAt(0); played.Add((source.name, clip.name)); }

        bool isPlayingNow, paused; float t, oneShotLeft;
        public AudioClip clip { get; set; }
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool mute { get; set; }
        public bool bypassEffects { get; set; }
        public bool bypassListenerEffects { get; set; }
        public bool bypassReverbZones { get; set; }
        public int priority { get; set; } = 128;
        public float panStereo { get; set; }
        public float spatialBlend { get; set; }
        public float reverbZoneMix { get; set; } = 1f;
        public float dopplerLevel { get; set; } = 1f;
        public float spread { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public bool isPlaying => (isPlayingNow || oneShotLeft > 0) && !paused;
        public float time { get => t; set => t = Math.Max(0, value); }
        public bool isPlayingClip => isPlayingNow && !paused; // stand-in: its clip plays (not only one-shots)
        // Stand-in record of one-shots: the last clip and how many were started.
        public AudioClip lastOneShotClip { get; private set; }
        public int oneShotCount { get; private set; }

        void OnEnable() { if (playOnAwake && clip != null) Play(); }
        void OnDisable() => Stop();
        internal override void OnStandInAdded() { base.OnStandInAdded(); isPlayingNow = paused = false; t = oneShotLeft = 0; lastOneShotClip = null; oneShotCount = 0; }
        internal override void OnStandInDestroyed() { base.OnStandInDestroyed(); playing.Remove(this); }

        public void Play()
        {
            if (clip == null) return;
            isPlayingNow = true; paused = false; t = 0;
            if (!loop) Played(this, clip);
            if (!playing.Contains(this)) playing.Add(this);
        }
        public void Stop() { isPlayingNow = false; paused = false; t = 0; oneShotLeft = 0; playing.Remove(this); }
        public void Pause() { if (isPlayingNow || oneShotLeft > 0) paused = true; }
        public void UnPause() => paused = false;
        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null) return;
            lastOneShotClip = clip; oneShotCount++; paused = false; Played(this, clip);
            if (pitch != 0) oneShotLeft = Math.Max(oneShotLeft, clip.length / Math.Abs(pitch));
            if (!playing.Contains(this)) playing.Add(this);
        }

        void Advance(float dt)
        {
            if (paused || !isActiveAndEnabled) return;
            if (oneShotLeft > 0) oneShotLeft = Math.Max(0, oneShotLeft - dt);
            if (!isPlayingNow) { if (oneShotLeft <= 0) playing.Remove(this); return; }
            float len = clip != null ? clip.length : 0;
            t += dt * Math.Abs(pitch);
            if (t < len) return;
            if (loop && len > 0) t %= len; else { isPlayingNow = false; t = 0; }
        }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
        readonly Dictionary<string, float> values = new Dictionary<string, float>();
        public bool SetFloat(string name, float value) { values[name] = value; return true; }
        public bool GetFloat(string name, out float value) => values.TryGetValue(name, out value);
    }

    public class AudioMixerGroup : Object
    {
        public AudioMixer audioMixer { get; set; }
    }
}
