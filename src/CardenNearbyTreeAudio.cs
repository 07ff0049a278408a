/*
 * Awake creates a child 3D audio source. When nothing is playing, Update checks about once a
 * second for an active listener, looks up the named clip in soundManager, and plays it from the
 * nearest active tree strictly within audibleRadius. While the clip plays, the voice follows that
 * tree and stops if the tree is destroyed or deactivated. A zero time scale pauses the voice until
 * time resumes. After each play, the next check waits for the clip length plus a random delay.
 */
using UnityEngine;

/// <summary>
/// Briefly voices the nearest tree whenever the listener comes within range.
/// </summary>
public sealed class CardenNearbyTreeAudio : MonoBehaviour
{
    public AnchoredTreeWind[] trees;
    public string soundName = "NearbyTreeWind";
    [Min(1f)] public float audibleRadius = 10f;
    public Vector2 repeatDelay = new Vector2(8f, 14f);

    AudioSource voice;
    AudioListener listener;
    AnchoredTreeWind soundingTree;
    float nextCheck;
    bool paused;

    void Awake()
    {
        var child = new GameObject("Nearby tree wind voice");
        child.transform.SetParent(transform, false);
        voice = child.AddComponent<AudioSource>();
        voice.playOnAwake = false;
        voice.loop = false;
        voice.spatialBlend = 1f;
        voice.rolloffMode = AudioRolloffMode.Linear;
        voice.minDistance = 2f;
        // maxDistance is copied once here, so later changes to audibleRadius do not update it.
        voice.maxDistance = audibleRadius;
        voice.dopplerLevel = 0f;
        // The first search is delayed by 2 seconds.
        nextCheck = Time.time + 2f;
    }

    void Update()
    {
        if (Time.timeScale <= 0f)
        {
            if (!paused) { voice.Pause(); paused = true; }
            return;
        }
        if (paused) { voice.UnPause(); paused = false; }
        if (soundingTree && !soundingTree.gameObject.activeInHierarchy) voice.Stop();
        if (voice.isPlaying)
        {
            if (!soundingTree) voice.Stop();
            else voice.transform.position = Position(soundingTree);
            return;
        }
        if (Time.time < nextCheck) return;
        nextCheck = Time.time + 1f;

        // The listener is cached and searched for again only when it is missing or inactive.
        if (!listener || !listener.isActiveAndEnabled)
        {
            listener = null;
            foreach (var candidate in FindObjectsByType<AudioListener>(FindObjectsInactive.Exclude))
                if (candidate.isActiveAndEnabled) { listener = candidate; break; }
        }
        var sounds = soundManager.Instance;
        if (!listener || !sounds || trees == null) return;
        var sound = sounds.sounds.Find(s => s.name == soundName);
        if (sound == null || !sound.clip) return;

        AnchoredTreeWind nearest = null;
        // Squared distances avoid roots: a radius of 10 gives 100, so a tree 8 away (64) qualifies
        // and one exactly 10 away does not.
        float best = audibleRadius * audibleRadius;
        foreach (var tree in trees)
        {
            if (!tree || !tree.gameObject.activeInHierarchy) continue;
            float distance = (Position(tree) - listener.transform.position).sqrMagnitude;
            if (distance < best) { nearest = tree; best = distance; }
        }
        if (!nearest) return;
        soundingTree = nearest;
        voice.transform.position = Position(nearest);
        voice.outputAudioMixerGroup = sounds.sfxGroup;
        voice.clip = sound.clip;
        voice.volume = Mathf.Clamp01(sound.volume);
        voice.pitch = 1f;
        voice.Play();
        // With a 3 s clip and a delay range of 8 to 14, the next check falls 11 to 17 seconds
        // later.
        nextCheck = Time.time + sound.clip.length + Random.Range(repeatDelay.x, repeatDelay.y);
    }

    /// <summary>
    /// Converts the tree's localBase to world space and raises it by 1.5.
    /// </summary>
    static Vector3 Position(AnchoredTreeWind tree) =>
        tree.transform.TransformPoint(tree.localBase) + Vector3.up * 1.5f;

    void OnDisable()
    {
        if (voice) voice.Stop();
        soundingTree = null;
        paused = false;
    }
}
