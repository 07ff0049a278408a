/*
 * Saves and restores per-object resource state as JSON under a key built from the object's world
 * identity, and handles regrowth by swapping in a new prefab instance. RecordDepleted writes the
 * state and starts a timer. Restore reads the state back once per component, hiding depleted
 * objects or swapping in the saved variant. A static pending set lets CaptureTimers and OnDestroy
 * turn running deadlines into remaining seconds before saving. On scene load, tagged cleanup
 * objects and DeadFoliage objects are given this component and restored.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

public sealed class ResourceWorldProgress : MonoBehaviour
{
    [System.Serializable]
    public sealed class State
    {
        public int version = 1;
        public bool depleted;
        public bool regenerates;
        /// <summary>
        /// Seconds left until regrowth; CaptureTimers and OnDestroy refresh this value from
        /// deadline.
        /// </summary>
        public float remaining;
        public string variant;
    }

    public string SaveKey { get; private set; }
    State state = new State();
    double deadline;
    /// <summary>
    /// Components with a running regrowth timer; membership also stops Schedule from starting a
    /// second coroutine.
    /// </summary>
    static readonly System.Collections.Generic.HashSet<ResourceWorldProgress> pending = new System.Collections.Generic.HashSet<ResourceWorldProgress>();
    BreakableScriptable definition; GameObject brokenVisual, bambooStubble; bool restored;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetSession() { pending.Clear(); }
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void RegisterScenes()
    {
        SceneManager.sceneLoaded -= RestoreLooseCleanup;
        SceneManager.sceneLoaded += RestoreLooseCleanup;
    }

    /// <summary>
    /// Inactive children are searched, but only active ones are restored; objects with
    /// breakableLogic, VineAxeCuttable or DeadTreeBreak are skipped here.
    /// </summary>
    static void RestoreLooseCleanup(Scene scene, LoadSceneMode mode)
    {
        foreach (GameObject root in scene.GetRootGameObjects())
        foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
        {
            if (t.gameObject.activeInHierarchy && (t.CompareTag("DeadFoliage-Interactive") || t.GetComponent<DeadFoliage>() != null
                || t.CompareTag("Nor-Diggable-Hole-Interactive") || t.CompareTag("digPointBasic") || t.CompareTag("GoldDigPoint"))
                && t.GetComponent<breakableLogic>() == null && t.GetComponent<VineAxeCuttable>() == null
                && t.GetComponent<DeadTreeBreak>() == null) { Ensure(t.gameObject).Restore(); }
        }
    }

    public static ResourceWorldProgress Ensure(GameObject target)
    {
        ResourceWorldProgress progress = target.GetComponent<ResourceWorldProgress>();
        if (progress == null) progress = target.AddComponent<ResourceWorldProgress>();
        // The default key is set only when none exists, so an adopted or copied key is kept.
        if (string.IsNullOrEmpty(progress.SaveKey)) progress.SaveKey = "Resource.v1." + CardenEarningEvents.WorldId(target.transform);
        return progress;
    }

    public void AdoptPlantingIdentity(string key)
    {
        // Ignored once Restore has run, since the state was already loaded under the old key.
        if (string.IsNullOrEmpty(key) || restored)
            return;
        SaveKey = key;
    }

    public bool Restore(BreakableScriptable resource = null)
    {
        // Repeat calls just report the current depleted flag and ignore the definition passed in.
        if (restored) return state.depleted;
        restored = true;
        definition = resource;
        string serialized = CardenSave.GetString(SaveKey, "");
        if (string.IsNullOrEmpty(serialized)) return false;
        State loaded;
        try { loaded = JsonUtility.FromJson<State>(serialized); } catch (System.Exception) { return false; }
        // A missing, unreadable or invalid entry leaves the default state in place and reports not
        // depleted.
        if (loaded == null || loaded.version != 1 || float.IsNaN(loaded.remaining) || float.IsInfinity(loaded.remaining) || loaded.remaining < 0f) return false;
        state = loaded;
        if (state.depleted)
        {
            ResourceGroundDirt.SetPresent(gameObject, false);
            gameObject.SetActive(false);
            if (state.regenerates)
                bambooStubble = BambooRegrowthVisual.Create(gameObject);
            // The timer resumes with the saved remaining seconds only if a definition is known to
            // pick a prefab from.
            if (state.regenerates && definition != null) Schedule();
            return true;
        }
        if (!string.IsNullOrEmpty(state.variant) && definition != null)
        {
            // If no prefab has the saved variant name, the object stays as it is.
            GameObject prefab = System.Array.Find(definition.AllRockPrefabs ?? System.Array.Empty<GameObject>(), p => p != null && p.name == state.variant);
            if (prefab != null) { Replace(prefab); return true; }
        }
        return false;
    }

    public void RecordDepleted(BreakableScriptable resource = null, GameObject visual = null)
    {
        definition = resource; brokenVisual = visual; state.depleted = true;
        ResourceGroundDirt.SetPresent(gameObject, false);
        state.regenerates = resource != null && resource.regenerates;
        // Planted objects regrow after a fixed 5 seconds; others use respawnDelay clamped to zero
        // or more, and non-regenerating ones store 0.
        state.remaining = state.regenerates ? (GetComponent<SeedPlantingPresentation>() ? 5f : Mathf.Max(0f, resource.respawnDelay)) : 0f;
        if (state.regenerates && bambooStubble == null) bambooStubble = BambooRegrowthVisual.Create(gameObject);
        deadline = Time.timeAsDouble + state.remaining;
        Write();
        if (state.regenerates) Schedule();
        CardenSave.Save();
    }

    void Schedule()
    {
        if (!pending.Add(this)) return;
        deadline = Time.timeAsDouble + state.remaining;
        // Outside play mode the component is marked pending, but no coroutine runs.
        if (Application.isPlaying) CoroutineManager.Instance.RunCoroutine(WaitForRegrowth());
    }

    System.Collections.IEnumerator WaitForRegrowth()
    {
        // After the delay, regrowth is retried once a second until it succeeds or until the
        // object, its scene or its regrowing state is gone.
        yield return new WaitForSeconds(state.remaining);
        WaitForSeconds retryDelay = new WaitForSeconds(1f);
        while (this != null && gameObject.scene.isLoaded && state.depleted && state.regenerates)
        {
            CompleteRegrowth();
            if (!state.depleted) yield break;
            yield return retryDelay;
        }
    }

    public static bool IsRegrowthAreaClear(Vector3 origin, Vector3 player, float clearance)
    {
        // Zero clearance needs no check. With clearance 2 and the player 1 unit up and 1.5 units
        // across, 2.25 is not above 4, so the area is not clear.
        if (clearance <= 0f) return true;
        Vector3 delta = player - origin;
        // A player far above or below the point counts as clear.
        return Mathf.Abs(delta.y) > clearance || delta.x * delta.x + delta.z * delta.z > clearance * clearance;
    }

    public void CompleteRegrowth()
    {
        if (!state.depleted || !state.regenerates || definition == null) return;
        if (Application.isPlaying && definition.regrowthPlayerClearance > 0f)
        {
            playerMovement player = playerMovement.Instance;
            // A missing player also blocks regrowth; the coroutine tries again a second later.
            if (player == null || !IsRegrowthAreaClear(transform.position, player.transform.position, definition.regrowthPlayerClearance)) return;
        }
        GameObject[] prefabs = System.Array.FindAll(definition.AllRockPrefabs ?? System.Array.Empty<GameObject>(), p => p != null);
        if (prefabs.Length == 0) return;
        GameObject prefab = prefabs[Random.Range(0, prefabs.Length)];
        // The state is written before Replace, and the new instance shares this same state object
        // and key.
        state.depleted = false; state.remaining = 0f; state.variant = prefab.name; pending.Remove(this);
        Write(); Replace(prefab);
        CardenSave.Save();
    }

    void Replace(GameObject prefab)
    {
        SeedPlantingPresentation preservedPlacement = GetComponent<SeedPlantingPresentation>();
        // Planted objects regrow at their ground position with the prefab's scale; others keep
        // this object's position and scale.
        Vector3 restoredPosition = preservedPlacement ? preservedPlacement.GroundPosition : transform.position;
        GameObject regrown = Object.Instantiate(prefab, restoredPosition, transform.rotation, transform.parent);
        // Without a parent, keep the regrown object in this object's scene
        // rather than the active scene.
        if (regrown.transform.parent == null && regrown.scene != gameObject.scene)
            SceneManager.MoveGameObjectToScene(regrown, gameObject.scene);
        regrown.transform.localScale = preservedPlacement ? prefab.transform.localScale : transform.localScale;
        ResourceWorldProgress progress = Ensure(regrown);
        // Marking the copy as restored keeps its own Restore from reloading the save.
        progress.SaveKey = SaveKey; progress.state = state; progress.restored = true;
        regrown.SetActive(true);
        gameObject.SetActive(false);
        if (brokenVisual != null) Object.Destroy(brokenVisual);
        if (bambooStubble != null) Object.Destroy(bambooStubble);
        // The old object is deactivated at once but destroyed only in play mode.
        if (Application.isPlaying) Object.Destroy(gameObject);
    }

    void Write() { CardenSave.SetString(SaveKey, JsonUtility.ToJson(state)); }
    /// <summary>
    /// Turns each pending deadline into remaining seconds and writes it: a deadline of 130 at time
    /// 100 stores 30, and an overdue one stores 0.
    /// </summary>
    public static void CaptureTimers()
    {
        foreach (ResourceWorldProgress progress in pending)
        {
            if (progress == null) continue;
            progress.state.remaining = (float)System.Math.Max(0, progress.deadline - Time.timeAsDouble);
            progress.Write();
        }
    }
    void OnDestroy()
    {
        if (bambooStubble != null) Object.Destroy(bambooStubble);
        // Unless writes are suspended, a pending timer saves its remaining time and requests a
        // checkpoint; it leaves the pending set either way.
        if (pending.Contains(this) && !CardenSave.WritesSuspended)
        {
            state.remaining = (float)System.Math.Max(0, deadline - Time.timeAsDouble);
            Write();
            CardenSave.RequestCheckpoint();
        }
        pending.Remove(this);
    }
}
