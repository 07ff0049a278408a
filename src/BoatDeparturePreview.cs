/*
 * Plays a timed shot in which the player stands on the beach while the docked boat turns away and
 * sails out to sea, then puts back everything the shot changed. Request or RequestForCredits
 * creates at most one instance, which waits for the frame to finish and then gathers the player,
 * boat, lighting, markers and camera; if any is missing it logs a warning and destroys itself.
 * Capture copies player, boat, lighting, cursor, canvas, input and renderer state into fields
 * before anything is touched, and Finish writes those fields back. Time starts only after
 * WaitForCamera sees the Cinemachine shot go live. From then on LateUpdate feeds the elapsed
 * seconds to ApplyFrame, which poses the boat and camera through the pure functions SampleBoat and
 * SampleCamera, so a given time always gives the same pose.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Unity.Cinemachine;
using UnityEngine.InputSystem;
using UnityEngine;

/// <summary>
/// Temporary no-save departure preview. The reveal shot leaves the player on the beach
/// while the docked boat turns away from the dock and sails out to sea. Everything it
/// changes is captured first and restored by Finish.
/// </summary>
public sealed class BoatDeparturePreview : MonoBehaviour
{
    /// <summary>
    /// Set true only after Capture has run and cleared in Finish, so any restore runs against
    /// captured values.
    /// </summary>
    public static bool IsActive { get; private set; }
    public const float Duration = 45f;
    /// <summary>
    /// Timeline in seconds: the boat turns for 8 s, the camera stops following at 16 s, and from 25
    /// s it tilts down over 3 s; WaterPanStart is also reused as a 25 m sideways offset for the
    /// route start.
    /// </summary>
    public const float TurnSeconds = 8f, CameraLockTime = 16f, WaterPanStart = 25f, WaterPanSeconds = 3f;
    /// <summary>
    /// One preview at a time: both Request methods return early while this is set, and OnDestroy
    /// clears it.
    /// </summary>
    static BoatDeparturePreview instance;
    playerMovement player;
    NPCBoatTest boat;
    lightingManager lighting;
    CinemachineCamera shot;
    BoatDepartureEndCard endCard;
    BoatCaptainHelmPose captainPose;
    Transform playerParent;
    /// <summary>
    /// origin is where the boat's route starts, ocean is the flat unit direction from the beach
    /// spawn to the arrival marker, and eye is the camera's starting point 1.7 m above the spawn.
    /// </summary>
    Vector3 playerPosition, boatPosition, eye, origin, ocean;
    Quaternion playerRotation, boatRotation;
    CharacterController controller;
    /// <summary>
    /// Captured originals that Finish writes back.
    /// </summary>
    bool controllerEnabled, playerEnabled, canMove, canLook, savesSuspended,
         originalDay, cursorVisible;
    float originalElapsed, originalBlend, elapsed;
    bool cameraArrived, creditsMode;
    RevealCameraBlend cameraBlend;
    CursorLockMode cursorLock;
    /// <summary>
    /// Holds only canvases and actions that were enabled at capture, so Finish re-enables exactly
    /// those and leaves already-disabled ones alone.
    /// </summary>
    readonly List<Canvas> hiddenCanvases = new List<Canvas>();
    readonly List<InputAction> enabledActions = new List<InputAction>();
    readonly Dictionary<Renderer, bool> rendererStates = new Dictionary<Renderer, bool>();

    /// <summary>
    /// Stays false until the blend into the shot has finished, and turns false again once Finish
    /// runs.
    /// </summary>
    public bool CameraReady => cameraArrived && IsActive;
    public float Elapsed => elapsed;

    /// <summary>
    /// Returns null when not playing or when a preview already exists. Credits mode skips the
    /// weather and lighting overrides and the CanMove check, ignores Esc, and never finishes by
    /// itself: after 45 s it holds the last frame until Finish is called or the object is disabled.
    /// </summary>
    public static BoatDeparturePreview RequestForCredits()
    {
        if (!Application.isPlaying || instance != null) return null;
        instance = new GameObject("Credits boat departure").AddComponent<BoatDeparturePreview>();
        instance.creditsMode = true;
        instance.StartCoroutine(instance.StartAfterMenuCloses());
        return instance;
    }

    public static void Request()
    {
        if (!Application.isPlaying || instance != null) return;
        instance = new GameObject("Day beach departure preview (temporary)")
            .AddComponent<BoatDeparturePreview>();
        instance.StartCoroutine(instance.StartAfterMenuCloses());
    }

    IEnumerator StartAfterMenuCloses()
    {
        // Let the calling menu close and the frame finish rendering before capture.
        yield return null;
        // A plain yield and then the end of the frame, so the capture sees the state left after
        // the menu closed.
        yield return new WaitForEndOfFrame();
        player = playerMovement.Instance;
        boat = UnityEngine.Object.FindFirstObjectByType<NPCBoatTest>();
        lighting = lightingManager.Instance;
        // Require the opening route target, not just the boat.
        Transform beach = null;
        // The search includes inactive NPCs and uses the first beach point found.
        foreach (NPCMoveTest npc in UnityEngine.Object.FindObjectsByType<NPCMoveTest>(
            FindObjectsInactive.Include, FindObjectsSortMode.None))
            if (npc.StartBeachPoint != null) { beach = npc.StartBeachPoint; break; }
        Transform arrive = null;
        // The arrival marker is found by its exact object name.
        foreach (Transform t in UnityEngine.Object.FindObjectsByType<Transform>(
            FindObjectsInactive.Include, FindObjectsSortMode.None))
            if (t.name == "Boat-Arrive-WP") { arrive = t; break; }

        var gameplayCamera = Camera.main;
        bool filming = false;
        // Any single trolley that is filming blocks the preview, because the results are combined
        // with |=.
        foreach (CardenFilmingTrolley dolly in FindObjectsByType<CardenFilmingTrolley>(
            FindObjectsSortMode.None))
            filming |= dolly.IsFilming;

        // && binds tighter than ||, so the player.CanMove check applies only outside credits mode.
        if (player == null || boat == null || lighting == null || beach == null || arrive == null
            || gameplayCamera == null || gameplayCamera.GetComponent<CinemachineBrain>() == null
            || !creditsMode && !player.CanMove || filming)
        {
            Debug.LogWarning("Beach preview needs the active player, boat, beach/arrival markers "
                             + "and gameplay camera. Finish other conversations/cinematics first.");
            // IsActive is still false here, so nothing needs restoring; OnDestroy frees the
            // instance slot so a later Request can try again.
            Destroy(gameObject);
            yield break;
        }

        if (!creditsMode)
            WeatherLogic.Instance?.SetDeveloperWeatherCycle(false);
        // Capture must run before IsActive, the save flag or any other change, so that Finish has
        // true originals to restore, including the earlier save-suspension value.
        Capture();
        IsActive = true;
        CardenSave.WritesSuspended = true;   // temporary preview must never write data/autoSave
        // If any step below throws, Finish runs with IsActive already true and undoes whatever had
        // been changed up to that point.
        try
        {
            foreach (InputAction action in enabledActions) action.Disable();
            player.enabled = false;
            if (controller != null) controller.enabled = false;
            player.CanMove = player.CanLook = false;
            // Unparenting keeps the world pose. Finish re-parents with worldPositionStays false
            // and then writes the captured local pose.
            player.transform.SetParent(null, true);

            // Stand the player on the terrain at the beach marker, facing the arrival marker.
            Vector3 spawn = beach.position;
            // The first terrain whose XZ footprint contains the marker gives the ground height,
            // plus 0.4 m. If no terrain covers it, the marker's own height is kept.
            foreach (Terrain terrain in Terrain.activeTerrains)
            {
                Vector3 local = spawn - terrain.transform.position;
                Vector3 size = terrain.terrainData.size;
                if (local.x >= 0 && local.z >= 0 && local.x <= size.x && local.z <= size.z)
                {
                    spawn.y = terrain.SampleHeight(spawn) + terrain.transform.position.y + 0.4f;
                    break;
                }
            }
            ocean = Vector3.ProjectOnPlane(arrive.position - spawn, Vector3.up).normalized;
            // If the arrival marker sits straight above or below the spawn, the flattened vector
            // normalizes to zero, so world forward is used instead.
            if (ocean.sqrMagnitude < 0.1f) ocean = Vector3.forward;
            player.transform.SetPositionAndRotation(spawn, Quaternion.LookRotation(ocean));
            eye = spawn + Vector3.up * 1.7f;
            // Cross(up, ocean) points to the right in Unity's left-handed space, so the route
            // starts 60 m seaward and 25 m to the left of the beach, at the boat's captured
            // height.
            origin = spawn + ocean * 60f - Vector3.Cross(Vector3.up, ocean) * WaterPanStart;
            origin.y = boatPosition.y;

            var routine = boat.GetComponent<BoatDailyMerchantRoutine>();
            // Renderer visibility is reset from the captured flags, unless the boat has a merchant
            // routine, in which case the routine decides for each renderer.
            foreach (KeyValuePair<Renderer, bool> state in rendererStates)
                if (state.Key != null) state.Key.enabled = routine == null
                    ? state.Value : routine.RendererVisibleForPreview(state.Key);
            HideCheckpointVisuals(boat.transform);

            // Pose the on-board captain's arms at the helm for the duration of the shot.
            var captain = boat.GetComponentInChildren<BoatCaptainMovement>(true);
            // The captain is searched among inactive children too; the animator falls back to any
            // child Animator when the captain's own field is empty.
            if (captain != null)
            {
                Animator animator = captain.animator != null ? captain.animator
                    : captain.GetComponentInChildren<Animator>(true);
                captainPose = new BoatCaptainHelmPose(captain.transform, animator, boat.transform);
            }
            foreach (Canvas canvas in hiddenCanvases)
                if (canvas != null) canvas.enabled = false;
            if (!creditsMode)
                lighting.SetDeveloperPreviewTime(true, 0f, -1f);
            shot = new GameObject("Beach preview camera (temporary)").AddComponent<CinemachineCamera>();
            if (creditsMode)
                cameraBlend = new RevealCameraBlend(shot, 0.8f, 1f);
            // The high priority makes the Cinemachine brain choose this camera over lower-priority
            // ones.
            shot.Priority = 20000;
            shot.Lens.FieldOfView = 60f;
            var cardAssets = Resources.Load<BoatDepartureEndCardAssets>(
                "BoatDepartureEndCardAssets");
            if (cardAssets != null)
            {
                // The end card is placed at the camera pose for the final second, so it lines up
                // with the last frame of the shot.
                SampleCamera(Duration, eye, origin, ocean,
                             out Vector3 cardPosition, out Quaternion cardRotation);
                BoatWakeTrail wake = boat.GetComponent<BoatWakeTrail>();
                endCard = new BoatDepartureEndCard(cardAssets, gameplayCamera, cardPosition,
                    cardRotation, wake != null ? wake.waterHeight : 2.32f);
            }
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
            // The boat and camera are posed at time zero before the blend starts, so the brain
            // blends toward the first frame.
            ApplyFrame(0f);
            StartCoroutine(WaitForCamera());
            Debug.Log("BEACH_DEPARTURE_PREVIEW_STARTED — Esc to cancel; restores automatically "
                      + "after " + Duration + " seconds.");
        }
        catch (Exception exception)
        {
            Debug.LogException(exception);
            Finish();
        }
    }

    void Capture()
    {
        playerParent = player.transform.parent;
        playerPosition = player.transform.localPosition;
        playerRotation = player.transform.localRotation;
        boatPosition = boat.transform.position;
        boatRotation = boat.transform.rotation;
        controller = player.GetComponent<CharacterController>();
        controllerEnabled = controller != null && controller.enabled;
        playerEnabled = player.enabled;
        canMove = player.CanMove;
        canLook = player.CanLook;
        originalDay = lighting.isDaytime;
        originalElapsed = lighting.ElapsedDaySeconds;
        originalBlend = lighting.NightBlend;
        savesSuspended = CardenSave.WritesSuspended;
        cursorLock = Cursor.lockState;
        cursorVisible = Cursor.visible;
        foreach (Canvas canvas in FindObjectsByType<Canvas>(FindObjectsSortMode.None))
        {
            // Canvases under DemoCredits are never hidden, and disabled canvases are skipped so
            // Finish does not enable them.
            if (canvas.GetComponentInParent<DemoCredits>() != null) continue;  // never touch the credits card
            if (!canvas.enabled) continue;
            // Screen canvases are hidden, and so is a world-space checkpoint canvas on the boat.
            bool checkpointOnBoat = canvas.renderMode == RenderMode.WorldSpace
                && canvas.transform.IsChildOf(boat.transform)
                && canvas.GetComponentInParent<CheckpointTrigger>(true) != null;
            // Screen-space canvases are hidden, along with world-space canvases that belong to a
            // checkpoint on the boat.
            if (checkpointOnBoat || canvas.renderMode != RenderMode.WorldSpace)
                hiddenCanvases.Add(canvas);
        }
        InputActionAsset actions = ActionMapManager.Instance != null
            ? ActionMapManager.Instance.RuntimeActions : null;
        if (actions != null)
            foreach (InputAction action in actions)
                if (action.enabled) enabledActions.Add(action);
        // Inactive children are included, so every renderer that HideCheckpointVisuals or the
        // merchant routine may switch has a saved flag.
        foreach (Renderer renderer in boat.GetComponentsInChildren<Renderer>(true))
            rendererStates.Add(renderer, renderer.enabled);
    }

    /// <summary>Hides checkpoint renderers and the "Walk on Boards" ramps on the boat.</summary>
    static void HideCheckpointVisuals(Transform boatRoot)
    {
        foreach (CheckpointTrigger checkpoint in boatRoot.GetComponentsInChildren<CheckpointTrigger>(true))
            foreach (Renderer renderer in checkpoint.GetComponentsInChildren<Renderer>(true))
                renderer.enabled = false;
        foreach (Transform child in boatRoot.GetComponentsInChildren<Transform>(true))
            if (child.name == "Walk on Boards")
                foreach (Renderer renderer in child.GetComponentsInChildren<Renderer>(true))
                    renderer.enabled = false;
    }

    void LateUpdate()
    {
        if (!IsActive || shot == null) return;
        // Outside the credits, Esc or the gamepad's east button cancels the preview.
        if (!creditsMode && (Keyboard.current?.escapeKey.wasPressedThisFrame == true
            || Gamepad.current?.buttonEast.wasPressedThisFrame == true))
        {
            Finish();
            return;
        }
        if (!cameraArrived) return;
        // Uses unscaled time so the shot runs even when the time scale is zero. Each step is
        // capped at 0.1 s, so a 0.5 s hitch advances only 0.1 s, and the total is clamped at 45 s.
        elapsed = Mathf.Min(Duration, elapsed + Mathf.Min(Time.unscaledDeltaTime, 0.1f));
        ApplyFrame(elapsed);
        captainPose?.ApplyArms(elapsed);
        // Outside credits mode the shot ends itself once the full duration has played.
        if (!creditsMode && elapsed >= Duration) Finish();
    }

    /// <summary>
    /// Stops quietly if the preview ended during the wait; if the wait ends without the camera
    /// arriving, Finish restores everything.
    /// </summary>
    IEnumerator WaitForCamera()
    {
        // Time only advances once the preview camera has become live.
        yield return RevealCameraBlend.WaitForArrival(shot);
        if (!IsActive) yield break;
        if (!RevealCameraBlend.HasArrived(shot)) { Finish(); yield break; }
        cameraArrived = true;
    }

    void ApplyFrame(float seconds)
    {
        SampleBoat(seconds, origin, ocean, out Vector3 position, out Quaternion rotation);
        // SampleBoat stops the straight run after 17 s (8 + 17 = 25 s), so in credits mode the
        // same rate is added beyond 25 s to keep the boat moving.
        if (creditsMode && seconds > WaterPanStart)
            // In the credits the boat keeps sailing at the same speed.
            position += ocean * (seconds - WaterPanStart) * 8.83573f;
        boat.transform.SetPositionAndRotation(position, rotation);
        SampleCamera(seconds, eye, origin, ocean, out Vector3 cameraPosition, out Quaternion cameraRotation);
        shot.transform.SetPositionAndRotation(cameraPosition, cameraRotation);
        // Marking the previous state invalid makes Cinemachine treat each frame as a cut, with no
        // damping from the last pose.
        shot.PreviousStateIsValid = false;
        endCard?.Tick(seconds);
        if (creditsMode)
            boat.GetComponent<BoatWakeTrail>()?.Tick(position, Time.time + seconds);
    }

    /// <summary>Quarter turn away from the dock, then straight out to sea at constant speed.</summary>
    public static void SampleBoat(float seconds, Vector3 start, Vector3 forward,
                                  out Vector3 position, out Quaternion rotation)
    {
        // The turn is a quarter circle of radius Duration (45 m) toward the side vector Cross(up,
        // forward). At 4 s, θ is π/4, giving 31.8 m sideways and 13.2 m seaward. At 8 s both
        // branches give 45 m and 45 m, so the path has no jump.
        Vector3 left = Vector3.Cross(Vector3.up, forward).normalized;
        if (seconds <= TurnSeconds)
        {
            float theta = Mathf.Clamp01(seconds / TurnSeconds) * Mathf.PI * 0.5f;
            position = start + left * Mathf.Sin(theta) * Duration
                     + forward * (1f - Mathf.Cos(theta)) * Duration;
            rotation = Quaternion.LookRotation(left * Mathf.Cos(theta)
                                               + forward * Mathf.Sin(theta), Vector3.up);
            return;
        }
        float speed = 8.83573f;
        // The straight run is clamped to 17 s, so the boat stops 45 + 17 × speed metres out at 25
        // s; before the turn ends the negative case is clamped to zero.
        float progress = Mathf.Clamp(seconds - TurnSeconds, 0f, 17f) * speed;
        position = start + left * Duration + forward * (Duration + progress);
        rotation = Quaternion.LookRotation(forward, Vector3.up);
    }

    /// <summary>From the beach eye to an offshore view, then a rear chase; later pans down to the water.</summary>
    public static void SampleCamera(float seconds, Vector3 beachEye, Vector3 start,
                                    Vector3 forward, out Vector3 position, out Quaternion rotation)
    {
        // Camera time freezes at 16 s, so from then on the camera holds the chase pose while the
        // boat sails on.
        float cameraSeconds = Mathf.Min(seconds, CameraLockTime);
        SampleBoat(cameraSeconds, start, forward, out Vector3 hull, out Quaternion hullRotation);
        Vector3 right = Vector3.Cross(Vector3.up, forward).normalized;
        Vector3 offshore = hull - forward * 40f - right * 22f + Vector3.up * 23f;
        Vector3 chase = hull - hullRotation * Vector3.forward * 24f + Vector3.up * 36f;
        // SmoothStep clamps its input, so the first blend (beach eye to offshore view) runs from 0
        // to 7 s, and the second (offshore to 24 m behind and 36 m above the hull) runs from 7 to
        // 16 s.
        float first = Mathf.SmoothStep(0f, 1f, cameraSeconds / 7f);
        float second = Mathf.SmoothStep(0f, 1f, (cameraSeconds - 7f) / 9f);
        position = Vector3.Lerp(beachEye, offshore, first);
        position = Vector3.Lerp(position, chase, second);
        rotation = Quaternion.LookRotation(hull + Vector3.up * 3f - position, Vector3.up);
        if (seconds > WaterPanStart)
        {
            // Keep the settled chase heading, then tilt down towards the water.
            Vector3 panned = Vector3.ProjectOnPlane(rotation * Vector3.forward, Vector3.up)
                .normalized + Vector3.down * 4f;
            float t = Mathf.SmoothStep(0f, 1f, (seconds - WaterPanStart) / WaterPanSeconds);
            rotation = Quaternion.Slerp(rotation, Quaternion.LookRotation(panned, Vector3.up), t);
        }
    }

    public void Finish()
    {
        // On abort paths nothing was captured or changed, so only the instance slot and the object
        // are cleaned up.
        if (!IsActive) { if (instance == this) instance = null; Destroy(gameObject); return; }
        // The shot camera is removed first so the brain returns to the gameplay camera.
        if (shot != null) { shot.enabled = false; Destroy(shot.gameObject); }
        cameraBlend?.Dispose();
        cameraBlend = null;
        endCard?.Dispose();
        endCard = null;
        if (boat != null) boat.transform.SetPositionAndRotation(boatPosition, boatRotation);
        captainPose?.Dispose();
        captainPose = null;
        foreach (KeyValuePair<Renderer, bool> state in rendererStates)
            if (state.Key != null) state.Key.enabled = state.Value;
        if (player != null)
        {
            player.transform.SetParent(playerParent, false);
            player.transform.localPosition = playerPosition;
            player.transform.localRotation = playerRotation;
            player.CanMove = canMove; player.CanLook = canLook;
            // The controller and player script are re-enabled only after the captured local pose
            // is written, because the player was moved while they were off.
            if (controller != null) controller.enabled = controllerEnabled;
            player.enabled = playerEnabled;
        }
        lighting?.SetDeveloperPreviewTime(originalDay, originalElapsed, originalBlend);  // resume ordinary flow
        foreach (Canvas canvas in hiddenCanvases)
            if (canvas != null) canvas.enabled = true;
        foreach (InputAction action in enabledActions) action.Enable();
        Cursor.lockState = cursorLock; Cursor.visible = cursorVisible;
        CardenSave.WritesSuspended = savesSuspended;
        IsActive = false;
        if (instance == this) instance = null;
        Debug.Log("BEACH_DEPARTURE_PREVIEW_RESTORED");
        Destroy(gameObject);
    }

    /// <summary>
    /// Disabling the object in the middle of the shot still restores everything; Finish then
    /// destroys the object.
    /// </summary>
    void OnDisable() { if (IsActive && instance == this) Finish(); }
    void OnDestroy() { if (instance == this) instance = null; }
}
