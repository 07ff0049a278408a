/*
 * Plays a named sound cue through soundManager. If no entry of that cue's group has a clip, one is
 * first registered from a Resources clip. Nothing plays outside play mode, at time scale zero, or
 * without a sound manager.
 */
using UnityEngine;

public static class CardenQueuedSfx
{
    public static void Play(string cue, Vector3? position = null, float pitch = 1f)
    {
        PlayExisting(cue, "Audio/Queued/" + cue, position, pitch);
    }

    public static void PlayExisting(string cue, string resource, Vector3? position = null, float pitch = 1f)
    {
        var sounds = soundManager.Instance;
        if (!Application.isPlaying || Time.timeScale <= 0f || sounds == null) return;
        sounds.sounds ??= new System.Collections.Generic.List<Sound>();
        if (!sounds.sounds.Exists(s => s != null && s.groupId == cue && s.clip != null))
        {
            var clip = Resources.Load<AudioClip>(resource);
            // A missing clip ends silently. Once registered, later calls find the group and skip
            // loading.
            if (clip == null) return;
            sounds.sounds.Add(new Sound {
                name = cue + " - approved audition", groupId = cue, clip = clip,
                volume = 1f, pitch = 1f
            });
        }
        CardenSfx.PlayGroup(cue, position, 1f, pitch, false);
    }
}
