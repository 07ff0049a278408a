/*
 * Plays a random clip from the sound manager's DialogueVoice group on a child AudioSource named
 * "Dialogue Voice" under the owner. The child is created on first use and found again by name
 * afterwards, so each owner keeps a single voice; Stop looks up the same child.
 */
using UnityEngine;

/// <summary>
/// The voiced babble under typed dialogue: one voice per dialogue owner, started when a line
/// begins typing and stopped when it finishes or is skipped.
/// </summary>
public static class CardenDialogueVoice
{
    const string Group = "DialogueVoice";
    const string SourceName = "Dialogue Voice";

    public static void Play(MonoBehaviour owner, bool loop = false)
    {
        var manager = soundManager.Instance;
        if (owner == null || manager == null || manager.sounds == null) return;
        // Only sounds that have a clip count. If the group is empty, nothing is played and no
        // child is created.
        var voices = manager.sounds.FindAll(s => s != null && s.groupId == Group && s.clip != null);
        if (voices.Count == 0) return;
        Sound sound = voices[Random.Range(0, voices.Count)];
        // Reusing an existing source replaces its clip and restarts it, cutting off any voice that
        // was still playing.
        AudioSource source = Source(owner);
        if (source == null)
        {
            var go = new GameObject(SourceName);
            go.transform.SetParent(owner.transform, false);
            source = go.AddComponent<AudioSource>();
            source.playOnAwake = false;
        }
        source.outputAudioMixerGroup = manager.sfxGroup;
        source.clip = sound.clip; source.volume = sound.volume; source.pitch = sound.pitch; source.loop = loop;
        source.Play();
    }

    public static void Stop(MonoBehaviour owner)
    {
        AudioSource source = Source(owner);
        if (source != null) source.Stop();
    }

    static AudioSource Source(MonoBehaviour owner)
    {
        Transform child = owner != null ? owner.transform.Find(SourceName) : null;
        return child != null ? child.GetComponent<AudioSource>() : null;
    }
}
