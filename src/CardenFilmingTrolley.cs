/*
 * Runs a toggled filming mode over a spline route. Entering it saves the cursor state and disables
 * every enabled camera except the output camera. It also disables every enabled audio listener,
 * every enabled playerMovement component and, when hideScreenUI is set, every enabled
 * non-world-space canvas. Update reads the keys and mouse look, advances distance by speed unless
 * paused or blocked, and passes it to the cart. LateUpdate turns that distance into a grounded,
 * height-smoothed pose with a smoothed heading, then drives the Cinemachine brain by hand. Leaving
 * the mode re-enables only what it disabled and restores the cursor.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Splines;
using Unity.Cinemachine;

/// <summary>
/// F8 cinematic/filming mode. Disables normal player movement, other cameras,
/// listeners and screen UI, then moves a dedicated Cinemachine camera along a
/// spline route with a SplineCart. The active camera output follows the cart.
/// F8 exits and all previous gameplay cameras/listeners/UI are restored.
/// </summary>
public sealed class CardenFilmingTrolley : MonoBehaviour
{
    /// <summary>
    /// Route distance per second added to distance on each unpaused Update.
    /// </summary>
    [Min(0.1f)] public float speed = 5f;
    public SplineContainer route;
    public CinemachineSplineCart cart;
    public CinemachineCamera filmingCamera;
    public Camera outputCamera;
    public CinemachineBrain brain;
    /// <summary>
    /// GroundPoint adds this height above the chosen surface, and LateUpdate uses it to keep the
    /// smoothed height at least 0.4 above that surface.
    /// </summary>
    [Min(0.3f)] public float cameraHeight = 1.7f;
    [Range(30f, 90f)] public float fieldOfView = 55f;
    /// <summary>
    /// Route distance ahead of the trolley that is sampled to aim the heading, both each frame and
    /// when filming begins.
    /// </summary>
    [Min(0.1f)] public float lookAhead = 6f;
    [Range(0.01f, 1f)] public float mouseSensitivity = 0.12f;
    /// <summary>
    /// Time constant shared by the heading slerp and the SmoothDampAngle smoothing of yaw and
    /// pitch.
    /// </summary>
    [Min(0.01f)] public float turnSmoothTime = 0.3f;
    public bool hideScreenUI = true;
    public bool autoStart;
    public bool stopAtObstacles = true;
    /// <summary>
    /// Current position along the route, kept between 0 and length; R sets it back to 0.
    /// </summary>
    public float distance;
    public bool IsFilming { get; private set; }
    public bool IsPaused { get; private set; }

    private CursorLockMode previousLock;
    private bool previousCursor;
    /// <summary>
    /// length is cached when filming begins. yaw and pitch are mouse-look targets in degrees, and
    /// smoothYaw and smoothPitch chase them.
    /// </summary>
    private float length, yaw, pitch, smoothYaw, smoothPitch;
    private float yawVelocity, pitchVelocity;
    /// <summary>
    /// Flattened route direction; the smoothed yaw and pitch are applied on top of it.
    /// </summary>
    private Quaternion heading;
    private float smoothHeight, heightVelocity;
    /// <summary>
    /// Holds exactly the behaviours that Suspend disabled, so EndFilming re-enables those and
    /// nothing else.
    /// </summary>
    private readonly List<Behaviour> suspended = new();
    /// <summary>
    /// Shared by the downward raycasts in GroundPoint and the sphere casts in Blocked; each call
    /// overwrites it and keeps at most 32 hits.
    /// </summary>
    private readonly RaycastHit[] hits = new RaycastHit[32];

    void Start() { if (autoStart) BeginFilming(); }

    void Update()
    {
        // While a conversation blocks the menu, the whole of Update is skipped, including the F8
        // toggle and route progress.
        if (CardenPauseMenu.IsConversationBlockingMenu) return;
        var keyboard = Keyboard.current;
        // F8 is read before the IsFilming check so that it can also start filming.
        if (keyboard != null && keyboard.f8Key.wasPressedThisFrame)
        {
            if (IsFilming) EndFilming(); else BeginFilming();
        }
        if (!IsFilming) return;
        if (keyboard != null)
        {
            // EndFilming has already cleared IsFilming, so the rest of the frame is skipped.
            if (keyboard.escapeKey.wasPressedThisFrame) { EndFilming(); return; }
            if (keyboard.spaceKey.wasPressedThisFrame) IsPaused = !IsPaused;
            // R restarts from the start of the route and unpauses; C recentres the look.
            if (keyboard.rKey.wasPressedThisFrame) { distance = 0f; IsPaused = false; }
            if (keyboard.cKey.wasPressedThisFrame) yaw = pitch = 0f;
        }

        var mouse = Mouse.current;
        // Look input counts only while the right button is held; pitch is clamped to ±65 degrees
        // and yaw is left unbounded.
        if (mouse != null && mouse.rightButton.isPressed)
        {
            Vector2 look = mouse.delta.ReadValue();
            yaw += look.x * mouseSensitivity;
            pitch = Mathf.Clamp(pitch - look.y * mouseSensitivity, -65f, 65f);
        }

        // Unscaled time keeps filming moving when timeScale is 0, and the 0.1 s cap limits jumps
        // after hitches: a 0.5 s frame at speed 5 moves 0.5 instead of 2.5.
        float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
        if (!IsPaused)
        {
            // At speed 5 and dt 0.02 this proposes distance + 0.1, never past length.
            float next = Mathf.Min(length, distance + speed * dt);
            Vector3 desired = GroundPosition(next) - filmingCamera.transform.position;
            // The cast runs from the camera's current position toward the grounded point for next;
            // moves of 0.001 or less skip the cast.
            if (stopAtObstacles && desired.magnitude > 0.001f
                && Blocked(filmingCamera.transform.position, desired))
            {
                // distance is not advanced, and the pause holds until Space or R.
                IsPaused = true;
                Debug.LogWarning("Filming trolley paused at an obstruction. Adjust the spline or disable Stop At Obstacles to continue.", this);
            }
            else distance = next;
            // Reaching the end pauses the trolley; R restarts it.
            if (distance >= length) IsPaused = true;
        }
        // Set on every frame, paused or not, so the cart keeps following distance.
        cart.SplinePosition = distance;
    }

    void LateUpdate()
    {
        if (!IsFilming) return;
        float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
        Vector3 position = GroundPosition(distance);
        // The 0.18 s damp smooths height changes from steps and ramps.
        smoothHeight = Mathf.SmoothDamp(smoothHeight, position.y, ref heightVelocity, 0.18f, Mathf.Infinity, dt);
        // position.y is surface + cameraHeight, so the lower bound is surface + 0.4: with a
        // surface at 10 and cameraHeight 1.7, a smoothed height that lags at 9 is lifted to 10.4.
        position.y = Mathf.Max(smoothHeight, position.y - cameraHeight + 0.4f);

        Vector3 ahead = GroundPosition(Mathf.Min(length, distance + lookAhead)) - position;
        // Near the route end the look-ahead point collapses onto the current position, so the
        // direction is taken from a point lookAhead behind instead.
        if (ahead.sqrMagnitude < 0.01f) ahead = position - GroundPosition(Mathf.Max(0f, distance - lookAhead));
        // The flattened direction gives a heading with no tilt; a near-zero result leaves the
        // previous heading in place.
        ahead.y = 0f;
        if (ahead.sqrMagnitude > 0.001f)
        {
            // Frame-rate independent blend: with dt 0.016 and turnSmoothTime 0.3 the rate is about
            // 0.052 per frame.
            float rate = 1f - Mathf.Exp(-dt / turnSmoothTime);
            heading = Quaternion.Slerp(heading, Quaternion.LookRotation(ahead), rate);
        }
        smoothYaw = Mathf.SmoothDampAngle(smoothYaw, yaw, ref yawVelocity, turnSmoothTime, Mathf.Infinity, dt);
        smoothPitch = Mathf.SmoothDampAngle(smoothPitch, pitch, ref pitchVelocity, turnSmoothTime, Mathf.Infinity, dt);
        filmingCamera.transform.SetPositionAndRotation(
            position, heading * Quaternion.Euler(smoothPitch, smoothYaw, 0f));
        filmingCamera.Lens.FieldOfView = fieldOfView;
        // Called after the transform and lens are set, so the output camera uses this frame's
        // pose.
        brain.ManualUpdate();
    }

    /// <summary>
    /// Maps a route distance to a grounded world point by converting it to a normalized spline
    /// parameter, evaluating the container's world position and passing the result to GroundPoint.
    /// </summary>
    Vector3 GroundPosition(float metres)
    {
        float t = SplineUtility.ConvertIndexUnit(
            route.Spline, metres, PathIndexUnit.Distance, PathIndexUnit.Normalized);
        Vector3 path = route.EvaluatePosition(t);
        return GroundPoint(path);
    }

    /// Grounds the route by direct terrain lookup. Close downward collider
    /// hits, and stairs, worn paths, ramps and bridges, lift the camera onto
    /// walkable surfaces above the terrain.
    Vector3 GroundPoint(Vector3 p)
    {
        // floor starts at the spline height. Only the first active terrain whose XZ bounds contain
        // the point can raise it, and only to that terrain's sampled height.
        float floor = p.y;
        foreach (Terrain terrain in Terrain.activeTerrains)
        {
            Vector3 origin = terrain.transform.position;
            Vector3 size = terrain.terrainData.size;
            if (p.x < origin.x || p.z < origin.z
                || p.x > origin.x + size.x || p.z > origin.z + size.z) continue;
            floor = Mathf.Max(p.y, terrain.SampleHeight(p) + origin.y);
            break;
        }

        // The ray starts 12 above floor and runs 15 down, covering floor + 12 to floor − 3 on all
        // layers with triggers ignored.
        int blockers = Physics.RaycastNonAlloc(
            new Vector3(p.x, floor + 12f, p.z),
            Vector3.down, hits, 15f, ~0, QueryTriggerInteraction.Ignore);
        float ground = floor;
        for (int i = 0; i < blockers; i++)
        {
            string name = hits[i].collider.name.ToLowerInvariant();
            bool designedWalkable = name.Contains("stair")
                || name.Contains("worn") || name.Contains("stone shade")
                || name.Contains("ramp") || name.Contains("bridge");
            // A hit counts when it faces upward (normal.y > 0.65), lies at or above floor, and is
            // either named as walkable or less than 2.5 above floor; the highest such hit wins.
            // With floor 10, an unnamed roof at 13 is rejected and a bridge deck at 14 is
            // accepted.
            if (hits[i].normal.y > 0.65f && hits[i].point.y >= floor
                && (designedWalkable || hits[i].point.y < floor + 2.5f))
                ground = Mathf.Max(ground, hits[i].point.y);
        }
        p.y = ground + cameraHeight;
        return p;
    }

    /// <summary>
    /// Sphere cast of radius 0.22 along the move, plus a 0.15 margin; the first hit that isn't
    /// excluded counts as blocked.
    /// </summary>
    bool Blocked(Vector3 from, Vector3 movement)
    {
        int count = Physics.SphereCastNonAlloc(
            from, 0.22f, movement.normalized, hits,
            movement.magnitude + 0.15f, ~0, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < count; i++)
        {
            // Terrain, colliders whose names start with the prefix tested on the next line, and
            // anything under this object are ignored.
            if (hits[i].collider is TerrainCollider) continue;
            if (hits[i].collider.name.StartsWith("TutStage")) continue;
            if (hits[i].collider.transform.IsChildOf(transform)) continue;
            return true;
        }
        return false;
    }

    [ContextMenu("Start Filming (Play Mode)")]
    public void BeginFilming()
    {
        // Needs play mode, filming not already active, and a route with at least two knots.
        if (!Application.isPlaying || IsFilming || route == null || route.Spline.Count < 2) return;
        length = route.CalculateLength();
        distance = 0f;
        yaw = pitch = smoothYaw = smoothPitch = 0f;
        yawVelocity = pitchVelocity = 0f;
        // Cursor state is saved before it is locked, so EndFilming can restore it.
        previousLock = Cursor.lockState;
        previousCursor = Cursor.visible;

        // Only enabled components on active objects are suspended, so components that were already
        // off stay off after exit.
        foreach (var camera in FindObjectsByType<Camera>(FindObjectsInactive.Exclude))
            if (camera != outputCamera && camera.enabled) Suspend(camera);
        foreach (var listener in FindObjectsByType<AudioListener>(FindObjectsInactive.Exclude))
            if (listener.enabled) Suspend(listener);
        foreach (var movement in FindObjectsByType<playerMovement>(FindObjectsInactive.Exclude))
            if (movement.enabled) Suspend(movement);
        if (hideScreenUI)
            foreach (var canvas in FindObjectsByType<Canvas>(FindObjectsInactive.Exclude))
                if (canvas.enabled && canvas.renderMode != RenderMode.WorldSpace) Suspend(canvas);

        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
        // The starting heading comes from the first lookAhead of the route, flattened; it falls
        // back to world forward when the two points share XZ.
        Vector3 flat = GroundPosition(lookAhead) - GroundPosition(0f);
        flat.y = 0f;
        heading = Quaternion.LookRotation(flat.sqrMagnitude > 0.001f ? flat : Vector3.forward);
        // Priming smoothHeight at the start height stops the camera gliding up or down from a
        // stale value.
        smoothHeight = GroundPosition(0f).y;
        heightVelocity = 0f;
        filmingCamera.transform.SetPositionAndRotation(GroundPosition(0f), heading);
        filmingCamera.enabled = true;
        outputCamera.enabled = true;
        // The listener loop above may have suspended this listener. It stays in the list, so
        // EndFilming turns it off and then restores its earlier state.
        var audio = outputCamera.GetComponent<AudioListener>();
        if (audio) audio.enabled = true;
        cart.enabled = true;
        IsFilming = true;
        IsPaused = false;
    }

    /// <summary>
    /// The behaviour is recorded before it is disabled, so EndFilming can restore it.
    /// </summary>
    void Suspend(Behaviour behaviour)
    {
        suspended.Add(behaviour);
        behaviour.enabled = false;
    }

    [ContextMenu("Stop Filming")]
    public void EndFilming()
    {
        if (!IsFilming) return;
        // Clearing the flag first stops Update and LateUpdate from placing the camera again.
        IsFilming = false;
        outputCamera.enabled = false;
        filmingCamera.enabled = false;
        cart.enabled = false;
        var audio = outputCamera.GetComponent<AudioListener>();
        if (audio) audio.enabled = false;
        // Components destroyed while filming fail Unity's null check and are skipped.
        foreach (var behaviour in suspended)
            if (behaviour) behaviour.enabled = true;
        suspended.Clear();
        Cursor.lockState = previousLock;
        Cursor.visible = previousCursor;
    }

    /// <summary>
    /// Ends filming when this component is disabled or destroyed, so the suspended components are
    /// not left off.
    /// </summary>
    void OnDisable() => EndFilming();
}
