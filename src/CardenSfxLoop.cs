using System.Globalization;
using UnityEngine;

/// <summary>
/// Looping cue by numbered id on an object (a bug's buzz, the grill's sizzle): one looping voice
/// per object and id, started and stopped by Set.
/// </summary>
public static class CardenSfxLoop
{
    public static void Set(GameObject owner, int id, bool on)
    {
        if (owner == null) return;
        string loopName = "SFX" + id.ToString("000", CultureInfo.InvariantCulture) + " Loop";
        Transform existing = owner.transform.Find(loopName);
        AudioSource source = existing != null ? existing.GetComponent<AudioSource>() : null;
        if (!on) { if (source != null) source.Stop(); return; }
        Sound sound = CardenSfx.Find(id);
        if (sound == null || sound.clip == null) return;
        if (source == null)
        {
            var go = new GameObject(loopName);
            go.transform.SetParent(owner.transform, false);
            source = go.AddComponent<AudioSource>();
            source.playOnAwake = false; source.loop = true; source.spatialBlend = 1f;
            source.minDistance = 3f; source.maxDistance = 22f;
        }
        source.outputAudioMixerGroup = soundManager.Instance.sfxGroup;
        source.clip = sound.clip; source.volume = sound.volume; source.pitch = sound.pitch;
        if (!source.isPlaying) source.Play();
    }
}
