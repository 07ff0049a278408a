/*
 * Saves and restores the player's position and facing for the current scene, and marks when the
 * player first reaches the beach. Initialize attaches one component to the player, records it as
 * the active instance and calls Restore, which reads the tutorial's resume handoff first and then
 * this scene's saved entry. Only after that does ready become true. Capture, the per-frame checks
 * and the save hooks all wait for ready, so a fresh spawn position is never written over the saved
 * one. Capture runs on disable. CardenSave.Save is called on application pause and quit.
 */
using System;
using UnityEngine;

// Resumes the player's exact position and heading within a scene.
public sealed class PlayerLocationProgress : MonoBehaviour
{
    public const string SaveKey = "PlayerLocation.v1";
    /// <summary>
    /// The single instance that Capture and the lifecycle hooks act on. Initialize sets it, and
    /// OnDestroy clears it only if it still points at that component.
    /// </summary>
    private static PlayerLocationProgress active;
    private bool ready;
    private float nextBeachCheck;

    /// <summary>
    /// Clears the static reference at startup so that a component from an earlier play session is
    /// not reused when the domain is not reloaded.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetSession() => active = null;

    public static void Initialize(playerMovement player)
    {
        // Calling Initialize again reuses the existing component instead of adding a second one,
        // and then restores again.
        var progress = player.TryGetComponent(out PlayerLocationProgress existing) ? existing :
                       player.gameObject.AddComponent<PlayerLocationProgress>();
        active = progress;
        progress.Restore(player);
        progress.ready = true;
    }

    [Serializable]
    public sealed class State
    {
        public int version = 1;
        public string scene;
        public Vector3 position;
        public Vector3 rotation;
        public string parentName;
        public Vector3 localPosition;
    }

    /// <summary>
    /// Rejects empty text, JSON that cannot be parsed, any version other than 1, a different scene
    /// path, and non-finite position or rotation. On any of these the caller receives false and
    /// falls back or skips the restore.
    /// </summary>
    public static bool TryRead(string json, string scene, out State state)
    {
        state = null;
        if (string.IsNullOrEmpty(json)) return false;
        try { state = JsonUtility.FromJson<State>(json); }
        catch (Exception) { return false; }
        return state != null && state.version == 1 && state.scene == scene &&
               Finite(state.position) && Finite(state.rotation);
    }

    private static bool Finite(Vector3 value) =>
        float.IsFinite(value.x) && float.IsFinite(value.y) && float.IsFinite(value.z);

    // Active terrain height beats marker height within its footprint.
    public static Vector3 AboveTerrain(Vector3 position, float feetOffset)
    {
        foreach (var terrain in Terrain.activeTerrains)
        {
            if (terrain.terrainData == null) continue;
            Vector3 local = position - terrain.transform.position, size = terrain.terrainData.size;
            // The bounds check uses the terrain's own XZ footprint. Terrains that do not cover the
            // point are ignored, and where terrains overlap, the highest surface wins.
            if (local.x < 0f || local.z < 0f || local.x > size.x || local.z > size.z) continue;
            float surface = terrain.SampleHeight(position) + terrain.transform.position.y;
            // Only raises the position. For example, with the surface at 3, a feetOffset of -1 and
            // y at 2, y becomes 3 + 1 + 0.05 = 4.05, so the capsule bottom sits 0.05 above the
            // ground.
            position.y = Mathf.Max(position.y, surface - feetOffset + 0.05f);
        }
        return position;
    }

    private void Restore(playerMovement player)
    {
        // Phase 0 means the beach has not been reached yet, so the spawn point is kept.
        if (TutorialResumeProgress.Phase == 0) return;
        // The resume handoff wins over this scene's latest save.
        if (!TryRead(TutorialResumeProgress.ResumeLocation, gameObject.scene.path, out var state) &&
            !TryRead(CardenSave.GetString(SaveKey, ""), gameObject.scene.path, out state))
            return;
        var controller = GetComponent<CharacterController>();
        Vector3 position = state.position;
        // The player may be reparented. Restore the matching parent-relative value
        // and do not trust a world position alone.
        if (!string.IsNullOrEmpty(state.parentName) && transform.parent != null &&
            transform.parent.name == state.parentName && Finite(state.localPosition))
            position = transform.parent.TransformPoint(state.localPosition);
        else if (transform.parent != null) transform.SetParent(null, true);
        // The world-space height of the capsule bottom relative to the pivot. For example, a
        // center y of 1 and a height of 2 at scale 1 give 1 - 1 = 0, so the pivot is at the feet.
        float feetOffset = controller != null ?
            transform.TransformVector(controller.center).y - controller.height * Mathf.Abs(transform.lossyScale.y) * .5f : 0f;
        bool controllerWasEnabled = controller != null && controller.enabled;
        // The controller is turned off during the teleport so it cannot undo the move. It is
        // turned back on only if it was enabled before.
        if (controllerWasEnabled) controller.enabled = false;
        transform.SetPositionAndRotation(AboveTerrain(position, feetOffset), Quaternion.Euler(state.rotation));
        player.verticalVelocity = 0f;
        // Pushes the new transform to the physics scene before the controller is re-enabled.
        Physics.SyncTransforms();
        if (controllerWasEnabled) controller.enabled = true;
    }

    public static void Capture()
    {
        // Skips saving before a restore has finished, and skips invalid scenes and non-finite
        // positions, so the previous save is kept.
        if (active == null || !active.ready || !active.gameObject.scene.IsValid() || !Finite(active.transform.position)) return;
        var state = new State
        {
            scene = active.gameObject.scene.path,
            position = active.transform.position,
            rotation = active.transform.eulerAngles,
            parentName = active.transform.parent != null ? active.transform.parent.name : null,
            localPosition = active.transform.localPosition
        };
        CardenSave.SetString(SaveKey, JsonUtility.ToJson(state));
    }

    public static bool ShouldMarkBeachArrival(int phase, bool terrainUnderFeet) =>
        phase == 0 && terrainUnderFeet;

    public static void TryMarkBeachArrival(playerMovement player)
    {
        if (player == null || TutorialResumeProgress.Phase != 0) return;
        var controller = player.GetComponent<CharacterController>();
        Vector3 origin = controller != null
            ? new Vector3(controller.bounds.center.x, controller.bounds.min.y, controller.bounds.center.z)
            : player.transform.position;
        // Casts from 0.5 above the capsule bottom down 1.5, which reaches 1.0 below the feet. It
        // tests every layer, ignores triggers, and only a TerrainCollider counts.
        bool terrain = Physics.Raycast(origin + Vector3.up * .5f, Vector3.down,
                           out RaycastHit hit, 1.5f, ~0, QueryTriggerInteraction.Ignore) &&
                       hit.collider is TerrainCollider;
        if (ShouldMarkBeachArrival(TutorialResumeProgress.Phase, terrain))
            TutorialResumeProgress.ReachBeach();
    }

    private void Update()
    {
        // Unscaled time keeps the check at four times a second even when timeScale is 0.
        if (!ready || Time.unscaledTime < nextBeachCheck) return;
        nextBeachCheck = Time.unscaledTime + .25f;
        TryMarkBeachArrival(GetComponent<playerMovement>());
    }

    private void LateUpdate()
    {
        if (!ready) return;
        var controller = GetComponent<CharacterController>();
        if (controller == null || !controller.enabled) return;
        float feetOffset = transform.TransformVector(controller.center).y -
                           controller.height * Mathf.Abs(transform.lossyScale.y) * .5f;
        Vector3 lifted = AboveTerrain(transform.position, feetOffset);
        // Lifts of 0.02 or less are ignored, so small float differences do not cause repeated
        // snapping.
        if (lifted.y <= transform.position.y + .02f) return;
        controller.enabled = false;
        transform.position = lifted;
        if (TryGetComponent<playerMovement>(out var player)) player.verticalVelocity = 0f;
        controller.enabled = true;
    }

    private void OnApplicationPause(bool paused) { if (paused && ready) CardenSave.Save(); }
    private void OnApplicationQuit() { if (ready) CardenSave.Save(); }

    private void OnDisable()
    {
        // A non-active duplicate that gets disabled does not overwrite the active player's save.
        if (ready && active == this)
        {
            Capture();
            CardenSave.RequestCheckpoint();
        }
    }

    private void OnDestroy() { if (active == this) active = null; }
}
