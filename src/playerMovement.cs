/*
 * Drives a first-person CharacterController player. Input System callbacks only write shared
 * fields such as moveInput, isSprinting, verticalVelocity and hasJumped, and Update consumes them
 * each frame in a fixed order: swimming refresh, look tuning, field of view and head bob, then
 * movement when CanMoveNow allows it, then splash and footstep audio and a landing sound. Movement
 * turns input into a camera-relative smoothed velocity and applies it through one of four
 * exclusive modes: pushing a water can, sliding a rock between two points, swimming at the water
 * surface, or walking under gravity. Crouching and zooming run as coroutines that interpolate the
 * capsule and the lens. A static Instance exposes the active player.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using DG.Tweening.Core.Enums;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering.Universal;

public class playerMovement : MonoBehaviour
{
    // ----------- QUICK TUNING -----------------
    [Header("Player Tuning — adjust while playing")]
    [Tooltip("Multiplier for the authored camera sensitivity. 1 = original, 2 = twice as fast. Applies to mouse and gamepad without changing inversion.")]
    [Range(0.1f, 5f)] public float lookSensitivity = 1f;
    [Tooltip("Additional look speed for controllers only. Mouse sensitivity is unchanged.")]
    [Range(0.1f, 3f)] public float controllerLookMultiplier = 1.5f;
    /// <summary>
    /// While on gamepad these replace the Cinemachine driver's accel and decel times; on mouse the
    /// captured originals are restored.
    /// </summary>
    [Min(0f)] public float controllerLookAccelerationTime = 0.035f;
    [Min(0f)] public float controllerLookDecelerationTime = 0.02f;
    [Tooltip("Gameplay camera vertical field of view in degrees. Higher values show more of the scene. Adjust live in Play Mode; save your chosen value in Edit Mode to keep it.")]
    [Range(30f, 100f)] public float cameraFOV = 35.8f;
    [Tooltip("Standing eye height relative to the Player transform, in local units. This project's Player scale is 2.")]
    [Range(0.3f, 1.5f)] public float cameraHeight = 0.91f;
    [Tooltip("Crouching eye height above the capsule's feet, in local units.")]
    [Range(0.2f, 2.5f)] public float crouchCameraHeight = 1.5f;
    /// <summary>
    /// Starts as NaN because NaN never equals any float, so the first ApplyCameraFOV call always
    /// writes the lens.
    /// </summary>
    private float appliedCameraFOV = float.NaN;
    [Tooltip("Walking speed in world units per second.")]
    [Range(0f, 30f)] public float walkSpeed = 5f;
    [Tooltip("Sprint speed in world units per second.")]
    [Range(0f, 40f)] public float sprintSpeed = 8f;
    [Tooltip("Crouching speed in world units per second.")]
    [Range(0f, 15f)] public float crouchSpeed = 3.4f;
    [Tooltip("Swimming speed in world units per second.")]
    [Range(0f, 20f)] public float swimSpeed = 2.5f;
    /// <summary>
    /// Keeps each Look controller with its original gain and driver times, so scaling is always
    /// computed from the originals and never compounds across frames.
    /// </summary>
    private readonly System.Collections.Generic.List<(InputAxisControllerBase<CinemachineInputAxisController.Reader>.Controller controller, float originalGain, float originalAccelTime, float originalDecelTime)> lookGains = new System.Collections.Generic.List<(InputAxisControllerBase<CinemachineInputAxisController.Reader>.Controller, float, float, float)>();
    /// <summary>
    /// Units per second at which the rock moves toward rockPointA or rockPointB.
    /// </summary>
    public float rockMoveSpeed = 3f;

    // ------------------------------------------

    [Header("General Movement")]
    [SerializeField] public bool CanMove = true;
    [SerializeField] public bool CanLook = true;
    /// <summary>
    /// Initial upward speed set in OnJump; with gravity 30 the rise lasts about 8/30 ≈ 0.27 s and
    /// peaks near 8²/(2·30) ≈ 1.07 units.
    /// </summary>
    [SerializeField] public float jumpForce = 8f;
    [SerializeField] public float gravity = 30;

    [Header("Crouch Settings")]
    [SerializeField] private float crouchHeight = 1.75f;
    [SerializeField] private float timeToCrouch = 0.25f;

    [Header("Head Bobbing")]
    [SerializeField] private bool canUseHeadBob = true;
    /// <summary>
    /// Bob speeds are phase rates in radians per second fed to Mathf.Sin; amounts are amplitudes in
    /// local units.
    /// </summary>
    [SerializeField] private float walkBobSpeed = 14f;
    [SerializeField] private float walkBobAmount = 0.5f;
    [SerializeField] private float sprintBobSpeed = 18f;
    [SerializeField] private float sprintBobAmount = 1f;
    [SerializeField] private float crouchBobSpeed = 8f;
    [SerializeField] private float crouchBobAmount = 0.025f;

    [Header("Zoom Settings")]
    [SerializeField] private bool canZoom = true;
    [SerializeField] private float timeToZoom = 0.3f;
    [SerializeField] private float zoomFOV = 30f;

    [Header("Footsteps")]
    public bool isFootstepPlaying = false;
    /// <summary>
    /// Vertical speed in units per second; it is held at -2 while grounded so the controller stays
    /// pressed onto the ground.
    /// </summary>
    public float verticalVelocity = 0f;
    public string lastFootstepSound = "";

    /// <summary>
    /// The landing sound needs one frame of grounded history first, so spawning or re-enabling on
    /// the ground does not play it.
    /// </summary>
    private bool isZoomed, wasGrounded, sfxGroundInitialized;
    /// <summary>
    /// Tag of the last collider touched while grounded; a value of "WalkPlank" picks the wood
    /// footstep category.
    /// </summary>
    private string groundTag = "";
    /// <summary>
    /// Time.time before which no further footstep may play.
    /// </summary>
    private float nextFootstep = 0f;
    /// <summary>
    /// Reset to waterCanStopDelay whenever the can moves and counts down while it stays still.
    /// </summary>
    private float waterCanStopTimer = 0f;
    private float waterCanStopDelay = 1f;
public Transform Player;
private Vector2 lookInput;
[SerializeField] public HUDLogic HUDLogicScript;
public GameObject heldCardHand;
[SerializeField] public CardHandsAnimationLogic CardHandsAnimationLogicScript;
    public GameObject movableWaterCan;
    public bool EnableMovableWaterCan;
    public bool isApproachingNPC = false;
    private Vector3 lastCanPosition;
    [Header("Movable Rock System")]
    public GameObject movableRock;
    public bool EnableMovableRock = false;
    public Transform rockPointA;
    public Transform rockPointB;
    public Vector3 lastRockPosition;
    public bool isLookingAtRock = false;

    [Header("Swimming")]
    public bool isInWater = false;
    /// <summary>
    /// Base height for the swimming target; swimSurfaceOffset and the bob are added to it.
    /// </summary>
    public float waterSurfaceY = 0f;
    [Tooltip("Player pivot height relative to the water surface, in world metres.")]
    public float swimSurfaceOffset = 0.2f;
    [Min(0f)] public float swimBobAmount = 0.28f;
    public float swimBobSpeed = 1f;
    /// <summary>
    /// The swim bob phase and the SmoothDamp velocity are reset each time the player enters the
    /// water.
    /// </summary>
    private float swimBobTimer = 0f;
    private float swimFloatVelocity = 0f;
    private bool wasSwimming = false;
    [Tooltip("Extra swimming eye height in local units; walking eye height is unchanged.")]
    [Min(0f)] public float swimCameraLift = 0.25f;
    [Tooltip("Collision capsule height while swimming, in local units. Keeps the standing capsule off the seabed.")]
    [Min(0.1f)] public float swimCapsuleHeight = 1.6f;
    /// <summary>
    /// Receives isInWater and the swim height every frame in Update.
    /// </summary>
    private readonly SwimmingCapsule swimmingCapsule = new SwimmingCapsule();
    /// <summary>
    /// Takes over all swimming movement for a frame once TryTarget finds an exit.
    /// </summary>
    private readonly SwimmingShoreExit shoreExit = new SwimmingShoreExit();
    public GameObject SplashFX;
    [Header("Movement Smoothing")]
    [SerializeField] private float acceleration = 12f; // speed-up rate
    [SerializeField] private float deceleration = 16f; // slow-down rate
    private readonly BorderWallRockSlide borderRockSlide = new BorderWallRockSlide();
    /// <summary>
    /// Fixed buffer for the non-allocating overlap test; a full buffer is treated as blocked.
    /// </summary>
    private readonly Collider[] standingClearanceHits = new Collider[16];
    /// <summary>
    /// Holds the smoothed velocity in units per second, not a unit direction; moveDirection is
    /// copied from it.
    /// </summary>
    private Vector3 smoothMoveDirection = Vector3.zero;

    [Header("References")]
    [SerializeField] private GameObject rotateTarget;
        [SerializeField] private CinemachineCamera playerCamera;

    private CharacterController characterController;

    public bool isMoving;
    private Vector3 moveDirection;
    private Vector2 moveInput;
    public bool isSprinting;
    public bool hasJumped = false;
    private float standingHeight;
    private Vector3 standingCenter;

    public bool isCrouching;
    public bool duringCrouchAnimation;
    private float timer;
    private float defaultFOV;
    private Coroutine zoomRoutine;
    private Vector3 lastPosition;
    /// <summary>
    /// True only when the first PlayerInput's current scheme is "Gamepad"; with no PlayerInput it
    /// is false and mouse tuning applies.
    /// </summary>
    private bool UsesController => PlayerInput.all.Count > 0 && PlayerInput.all[0].currentControlScheme == "Gamepad";

    /// <summary>
    /// First-seen position of each card, so repeated hide calls always target the same spot and do
    /// not drift further down.
    /// </summary>
    private Dictionary<GameObject, Vector3> originalPositions = new Dictionary<GameObject, Vector3>();
    public float splashDistance = 1f;
    [SerializeField] public float currentSpeed = 0f;
    private Vector3 lastSplashPosition;
    private bool restrictToForwardOnly = false;

    public GameObject splashPrefab;
    public Transform splashPoint;

    public static playerMovement Instance { get; private set; }
    /// <summary>
    /// Claims Instance if it is empty, and clears the landing-sound history so re-enabling does not
    /// count as a landing.
    /// </summary>
    void OnEnable()
    {

        if (Instance == null)
        {
            Instance = this;
        }
sfxGroundInitialized = false;
    }

    void OnDisable()
    {
        // Clears held input so the player does not resume moving with a stale stick or key value
        // when re-enabled.
        moveInput = Vector2.zero;
        isSprinting = false;
        isMoving = false;
    }

    void OnDestroy()
    {
        if (Instance == this)
            Instance = null;
    }
    /// <summary>
    /// Movement, head bob and footsteps require that no crafting interaction and no dialogue is
    /// active, besides CanMove.
    /// </summary>
    public bool CanMoveNow => CanMove && !ToolSystem.IsCraftingInteraction && (DialogueManager.Instance == null || !DialogueManager.Instance.IsDialogueActive);
    public static bool CrouchUnlocked => TutorialResumeProgress.CrouchUnlocked;
    public bool IsExitingWater => shoreExit.Active;
    public bool IsSlidingOffBorderRock => borderRockSlide.Sliding;


    /// <summary>
    /// Duplicates are destroyed before any setup. The standing height and centre cached here are
    /// the baseline for crouching and the clearance test.
    /// </summary>
    void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;

        playerCamera = GetComponentInChildren<CinemachineCamera>();
        // Ensures the camera carries a PlayerCameraHorizon component.
        if (playerCamera != null && playerCamera.GetComponent<PlayerCameraHorizon>() == null)
            playerCamera.gameObject.AddComponent<PlayerCameraHorizon>();
        characterController = GetComponent<CharacterController>();
        standingHeight = characterController.height;
        standingCenter = characterController.center;

        // Re-apply only the eye height; x/z stay as authored
        var lp = playerCamera.transform.localPosition; lp.y = cameraHeight; playerCamera.transform.localPosition = lp;

        // The first call always writes the lens, because appliedCameraFOV starts as NaN.
        ApplyCameraFOV();

        if (rotateTarget == null)
            rotateTarget = gameObject;

        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
        if (splashPoint == null) splashPoint = transform; // fallback to player
    }

    /// <summary>
    /// While a card storage box is open the cursor stays free whatever the focus; otherwise it
    /// locks only while focused.
    /// </summary>
    void OnApplicationFocus(bool hasFocus)
    {
        if (CardStorageBox.Active != null)
        {
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            return;
        }
        Cursor.lockState = hasFocus ? CursorLockMode.Locked : CursorLockMode.None;
        Cursor.visible = !hasFocus;
    }


    void Update()
    {
        // Swimming state is refreshed before any movement, so isInWater and the capsule are
        // current for this frame.
        Swimming.RefreshPlayer(this);
        swimmingCapsule.Update(characterController, isInWater, swimCapsuleHeight, Time.deltaTime);
        ApplyLookSensitivity();
        ApplyCameraFOV();
        HandleHeadBob();

        // Releasing U ends the rock interaction even when movement is blocked.
        if (Input.GetKeyUp(KeyCode.U))
        {
            OnReleaseRockInteraction();
        }

        if (CanMoveNow)
        {
            HandleMovementInput();
            if (canZoom)
                HandleZoom();
            ApplyFinalMovements();
        }

        // Emits a splash each time the player is at least splashDistance in a straight line from
        // the last one; at swimSpeed 2.5 and distance 1 that is about 2.5 splashes per second.
        if (isInWater && isMoving &&
        Vector3.Distance(transform.position, lastSplashPosition) >= splashDistance)
        {
            SpawnSplash();
            lastSplashPosition = transform.position;
        }
        HandleFootstepSounds();
        bool grounded = characterController.isGrounded;
        // Plays only on the frame the controller goes from airborne to grounded.
        if (sfxGroundInitialized && !wasGrounded && grounded) CardenSfx.Play(9);
        sfxGroundInitialized = true;
        wasGrounded = grounded;
    }

    void OnControllerColliderHit(ControllerColliderHit hit)
    {
        // Called during characterController.Move; contacts feed the border rock slide, and the
        // ground tag is taken only while grounded.
        borderRockSlide.ObserveContact(hit.collider, hit.normal, hit.point);
        if (characterController.isGrounded) groundTag = hit.collider.tag;
    }

    private void HandleMovementInput()
    {
        // Input y drives forward/back along the camera, and x drives strafe.
        float curSpeedX = moveInput.y; // W/S
        float curSpeedY = moveInput.x; // A/D

        // Crouch takes precedence over sprint, so crouching while sprinting still uses
        // crouchSpeed.
        float speed = isCrouching ? crouchSpeed : (isSprinting ? sprintSpeed : walkSpeed);

        // Calculate direction relative to camera
        Vector3 camForward = playerCamera.transform.forward;
        // The vertical component is removed before normalizing, so looking up or down does not
        // slow the player.
        camForward.y = 0f;
        camForward.Normalize();

        Vector3 camRight = playerCamera.transform.right;
        camRight.y = 0f;
        camRight.Normalize();

        bool usesController = UsesController;

        Vector3 desiredMoveDirection =
            restrictToForwardOnly
                ? camForward * curSpeedX
                : camForward * curSpeedX + camRight * curSpeedY;
        // A stick is clamped, so a half deflection gives half speed; keyboard input is normalized,
        // so diagonals match straight speed. Zero input stays zero under normalized.
        desiredMoveDirection = usesController
            ? Vector3.ClampMagnitude(desiredMoveDirection, 1f)
            : desiredMoveDirection.normalized;
        Vector3 desiredVelocity = desiredMoveDirection * speed;

        // Apply smoothing: use acceleration if speeding up, deceleration if slowing down
        bool speedIncreasing = desiredVelocity.magnitude > smoothMoveDirection.magnitude;
        // The stick path is frame-rate independent: at 60 fps, 1 - e^(-24/60) ≈ 0.33 per frame
        // when speeding up and ≈ 0.41 when slowing. The keyboard path is linear, and Lerp clamps
        // it to 1 at low frame rates.
        float interpolation = usesController
            ? 1f - Mathf.Exp(-(speedIncreasing ? 24f : 32f) * Time.deltaTime)
            : (speedIncreasing ? acceleration : deceleration) * Time.deltaTime;
        smoothMoveDirection = Vector3.Lerp(smoothMoveDirection, desiredVelocity, interpolation);
        // Snaps the tiny exponential tail to zero so a released stick fully stops.
        if (usesController && desiredVelocity.sqrMagnitude == 0f &&
            smoothMoveDirection.sqrMagnitude < 0.001f)
            smoothMoveDirection = Vector3.zero;

        moveDirection = smoothMoveDirection;

        if (isCrouching && isSprinting)
        {
            isSprinting = false;
        }

        // With the radar open, moveDirection is zeroed and isMoving is cleared, but
        // smoothMoveDirection keeps its value.
        if (systemManager.Instance != null && systemManager.Instance.MapAnimator != null && systemManager.Instance.IsRadarActive)
        {
            isMoving = false;
            moveDirection = Vector3.zero;
            return;
        }

        // Below 0.1 units per second the player counts as still for splashes, footsteps and HUD
        // logic.
        isMoving = smoothMoveDirection.magnitude > 0.1f;
    }
    private void ApplyFinalMovements()
    {
        // The branches are exclusive, in priority order. In the water-can branch the player itself
        // does not move and no gravity is applied.
        if (EnableMovableWaterCan && movableWaterCan != null)
        {
            float horizontal = moveInput.x;
            float vertical = moveInput.y;

            float moveSpeed = walkSpeed;

            // INVERTED DIRECTION HERE:
            Vector3 newDirection = new Vector3(vertical, 0f, -horizontal).normalized * moveSpeed * Time.deltaTime;
            movableWaterCan.transform.position += newDirection;

            // Check movement
            Vector3 currentPos = movableWaterCan.transform.position;
            Vector3 displacement = currentPos - lastCanPosition;

            // Any shift above 0.01 units (squared 0.0001) counts as movement and refills the stop
            // timer.
            if (displacement.sqrMagnitude > 0.0001f)
            {
                waterCanStopTimer = waterCanStopDelay;
            }
            else
            {
                waterCanStopTimer -= Time.deltaTime;
            }

            lastCanPosition = currentPos;
        }
        else if (EnableMovableRock == true && movableRock != null && isLookingAtRock &&
         Keyboard.current != null && Keyboard.current.uKey.isPressed)
        {
            float direction = moveInput.x;

            if (direction < 0)
            {
                // MoveTowards stops exactly at the end point; the rock also rolls at 50 degrees
                // per second around Z, in the direction it travels.
                movableRock.transform.position = Vector3.MoveTowards(movableRock.transform.position, rockPointA.position, rockMoveSpeed * Time.deltaTime);
                movableRock.transform.Rotate(Vector3.back * 50f * Time.deltaTime);
            }
            else if (direction > 0)
            {
                movableRock.transform.position = Vector3.MoveTowards(movableRock.transform.position, rockPointB.position, rockMoveSpeed * Time.deltaTime);
                movableRock.transform.Rotate(Vector3.forward * 50f * Time.deltaTime);
            }

            lastRockPosition = movableRock.transform.position;
        }
        else if (isInWater)
        {
            // On the first swimming frame, the bob restarts from phase 0 with no leftover vertical
            // speed.
            if (!wasSwimming)
            {
                swimBobTimer = 0f;
                swimFloatVelocity = 0f;
            }
            wasSwimming = true;
            // Any slide is cancelled and fall speed is discarded, so leaving the water does not
            // carry old velocity.
            borderRockSlide.Reset();
            verticalVelocity = 0f;

            float swimInputX = moveInput.x;   // A/D
            float swimInputY = moveInput.y;   // W/S

            Vector3 camForward = playerCamera.transform.forward;
            camForward.y = 0f;
            camForward.Normalize();

            Vector3 camRight = playerCamera.transform.right;
            camRight.y = 0f;
            camRight.Normalize();

            // Normalized, so analog magnitude is ignored and any input swims at full swimSpeed.
            Vector3 desiredSwimDirection = (camForward * swimInputY + camRight * swimInputX).normalized;
            Vector3 swimVelocity = desiredSwimDirection * swimSpeed;

            // While a shore exit is active it owns movement and the bob is skipped this frame.
            if (shoreExit.TryTarget(characterController, waterSurfaceY, desiredSwimDirection, out Vector3 exitBoundary))
            {
                shoreExit.MoveExit(characterController, swimSpeed, Time.deltaTime, out bool exitCompleted);
                if (exitCompleted)
                {
                    isInWater = false;
                    wasSwimming = false;
                    hasJumped = false;
                    // A small downward speed presses the player onto the shore once the exit
                    // completes.
                    verticalVelocity = -2f;
                    CardenQueuedSfx.Play("WaterExit");
                }
                return;
            }

            swimBobTimer += Time.deltaTime * swimBobSpeed;
            float targetY = GetSwimmingTargetY(swimBobTimer);
            // SmoothDamp eases toward the bobbing target with a 0.65 s smoothing time, capped at
            // 2.5 units per second.
            float newY = Mathf.SmoothDamp(transform.position.y, targetY, ref swimFloatVelocity, 0.65f, 2.5f, Time.deltaTime);

            Vector3 swimMove = new Vector3(swimVelocity.x, 0f, swimVelocity.z);
            swimMove *= Time.deltaTime;
            // The vertical delta is the target minus the current height, so Move converges on the
            // target rather than accumulating speed.
            swimMove.y = newY - transform.position.y;

            characterController.Move(swimMove);
        }
        else
        {
            wasSwimming = false;
            shoreExit.Reset();
            // Checking verticalVelocity <= 0 stops the take-off frame, when the player is still
            // grounded, from cancelling a fresh jump.
            if (characterController.isGrounded && verticalVelocity <= 0f)
            {
                verticalVelocity = -2f;
                hasJumped = false;
            }
            else
            {
                verticalVelocity -= gravity * Time.deltaTime;
            }


            // The slide helper returns the horizontal move, either moveDirection or its own glide
            // while sliding.
            Vector3 desiredMove = borderRockSlide.Update(characterController, moveDirection, Time.deltaTime);
            if (borderRockSlide.Sliding)
            {
                smoothMoveDirection = Vector3.zero;
                // A left-over jump velocity or descending-ramp gravity would otherwise
                // fight the downhill glide. Minimum force keeps the player in contact.
                verticalVelocity = Mathf.Min(verticalVelocity, -4f);
                // Marking the player as jumped also blocks jumping for the rest of the slide.
                hasJumped = true;
            }

            // Horizontal and vertical speeds are combined and scaled by deltaTime once.
            Vector3 velocity = new Vector3(desiredMove.x, verticalVelocity, desiredMove.z);
            characterController.Move(velocity * Time.deltaTime);
        }
    }

    /// <summary>
    /// With surface 0, offset 0.2 and amount 0.28, the target oscillates between -0.08 and 0.48; a
    /// negative amount is clamped to no bob.
    /// </summary>
    private float GetSwimmingTargetY(float phase)
    {
        return waterSurfaceY + swimSurfaceOffset + Mathf.Sin(phase) * Mathf.Max(0f, swimBobAmount);
    }

   /// <summary>
   /// Runs every frame and moves only the camera's local Y, easing it toward a target height plus
   /// an optional sine bob.
   /// </summary>
   void HandleHeadBob()
{
    if (playerCamera == null || characterController == null) return;

    // Check if the player is pushing a rock
    bool isPushingRock = EnableMovableRock && movableRock != null && isLookingAtRock &&
                         Keyboard.current != null && Keyboard.current.uKey.isPressed;

    // Bob only while grounded, on land, not pushing the rock, and moving faster than 0.1 on either
    // horizontal axis.
    bool applyHeadBob = CanMoveNow && canUseHeadBob && characterController.isGrounded && !isInWater && !isPushingRock &&
                        (Mathf.Abs(moveDirection.x) > 0.1f || Mathf.Abs(moveDirection.z) > 0.1f);

    // Target local Y
    float targetY = isCrouching
        ? standingCenter.y - standingHeight * 0.5f + crouchCameraHeight
        : cameraHeight;

    // Swimming overrides the crouch target with the standing height plus the lift.
    if (isInWater)
        targetY = cameraHeight + swimCameraLift;

    if (applyHeadBob)
    {
        timer += Time.deltaTime * (isCrouching ? crouchBobSpeed : isSprinting ? sprintBobSpeed : walkBobSpeed);

        float bobAmount =
            isCrouching ? crouchBobAmount :
            isSprinting ? sprintBobAmount :
            walkBobAmount;

        targetY += Mathf.Sin(timer) * bobAmount;
    }
    else
    {
        // Resetting the phase makes the next bob start from sin(0) = 0 with no jump.
        timer = 0f;
    }

    // Smoothly move local Y only
    var localPos = playerCamera.transform.localPosition;
    // Exponential easing at rate 12; at 60 fps the camera covers about 18% of the gap each frame.
    localPos.y = Mathf.Lerp(localPos.y, targetY, 1f - Mathf.Exp(-12f * Time.deltaTime));
    playerCamera.transform.localPosition = localPos;
}



    private void HandleZoom()
    {
    }

    /// <summary>
    /// Matches the lower-cased keywords as substrings of "name tag" on the collider and up to 7
    /// ancestors, then of the material and shader names on every renderer in its parents, inactive
    /// ones included. For example, a name "Wooden_Dock" matches "wood".
    /// </summary>
    private static bool SurfaceHierarchyContains(Collider collider, params string[] keywords)
    {
        if (collider == null)
            return false;

        Transform current = collider.transform;
        for (int depth = 0; current != null && depth < 8; depth++, current = current.parent)
        {
            string value = $"{current.name} {current.gameObject.tag}".ToLowerInvariant();
            if (keywords.Any(value.Contains))
                return true;
        }

        foreach (Renderer renderer in collider.GetComponentsInParent<Renderer>(true))
        {
            foreach (Material material in renderer.sharedMaterials)
            {
                if (material == null)
                    continue;

                string value = $"{material.name} {(material.shader != null ? material.shader.name : "")}".ToLowerInvariant();
                if (keywords.Any(value.Contains))
                    return true;
            }
        }

        return false;
    }

    private static bool IsWoodFootstepSurface(Collider collider)
    {
        return SurfaceHierarchyContains(collider, "wood", "dock", "plank", "bridge", "boat", "deck");
    }

    private static bool IsRockFootstepSurface(Collider collider)
    {
        return SurfaceHierarchyContains(collider, "rock", "stone", "cliff", "boulder", "mountain");
    }

    /// <summary>
    /// Stops the manager's footstep source every frame, so footstep audio comes only from the
    /// CardenSfx calls below.
    /// </summary>
    private void HandleFootstepSounds()
    {
        var managerClip = soundManager.Instance != null ? soundManager.Instance.footstepsSource : null;
        if (managerClip != null) managerClip.Stop();

        Vector3 horizontalMovement = characterController.velocity; horizontalMovement.y = 0f;
        // Needs real horizontal controller velocity of at least 0.2 units per second (squared
        // 0.04), so pressing into a wall plays no steps.
        bool isActuallyWalking = CanMoveNow && characterController.isGrounded && isMoving && !isInWater && horizontalMovement.sqrMagnitude >= 0.04f;
        if (!isActuallyWalking) return;
        if (Time.time < nextFootstep) return;

        int category = groundTag == "WalkPlank" ? 5 : 1; bool rainPuddle = false;

        // Use terrain layer detection
        Bounds b = characterController.bounds;
        if (Physics.Raycast(b.center, Vector3.down, out RaycastHit hit,
        b.extents.y + 0.5f, ~0, QueryTriggerInteraction.Ignore))
        {
            Terrain terrain = hit.collider.GetComponent<Terrain>();
            if (terrain != null)
            {
                rainPuddle = GroundRainPuddles.Instance != null && GroundRainPuddles.Instance.ContainsGroundPoint(hit.point);
                TerrainData data = terrain.terrainData;
                Vector3 relativePos = hit.point - terrain.transform.position;

                // Maps the hit to alphamap texels. For example, a terrain 1000 wide with a 512
                // alphamap at relative x 250 gives texel 128; the clamp keeps edge hits in range.
                int splatX = Mathf.Clamp((int)(relativePos.x / data.size.x * data.alphamapWidth), 0, data.alphamapWidth - 1);
                int splatZ = Mathf.Clamp((int)(relativePos.z / data.size.z * data.alphamapHeight), 0, data.alphamapHeight - 1);

                float[,,] alphaMaps = data.GetAlphamaps(splatX, splatZ, 1, 1);

                // Picks the layer with the highest weight; on a tie the lower index wins.
                int dominantLayer = 0;
                for (int i = 1; i < data.alphamapLayers; i++)
                {
                    if (alphaMaps[0, 0, i] > alphaMaps[0, 0, dominantLayer])
                        dominantLayer = i;
                }

                string layerName = data.terrainLayers[dominantLayer].name.ToLowerInvariant();

                // Checks run in this order, so a layer named with both "sand" and "rock" counts as
                // sand.
                if (layerName.Contains("sand")) category = 3;
                else if (layerName.Contains("dirt") || layerName.Contains("path")) category = 2;
                else if (layerName.Contains("rock") || layerName.Contains("stone")) category = 4;
                else category = 1;
            }
            else
            {
                // Wood is tested before rock, and names containing "stair" count as rock. A boat
                // parent then forces wood, unless the collider belongs to the player.
                if (IsWoodFootstepSurface(hit.collider))
                    category = 5;
                else if (IsRockFootstepSurface(hit.collider) || hit.collider.name.ToLowerInvariant().Contains("stair"))
                    category = 4;

                if (hit.collider.GetComponentInParent<NPCBoatTest>() != null &&
                    hit.collider.GetComponentInParent<playerMovement>() == null)
                    category = 5;
            }
        }

        // Step interval: crouch 0.64 s beats sprint 0.3 s, then rock 0.55 s, else 0.47 s.
        nextFootstep = Time.time + (isCrouching ? 0.64f :
            isSprinting ? 0.3f : category == 4 ? 0.55f : 0.47f);
        // This makes quieter footsteps while crouching
       if (rainPuddle)
        {
            string puddleGroup = "BobberSplash";
            float puddleVol   = isCrouching ? 0.40f : 0.65f;
            float puddlePitch = UnityEngine.Random.Range(1.05f, 1.15f);
            CardenSfx.PlayGroup(puddleGroup, null, puddleVol, puddlePitch, false);
        }
        else
        {
            float vol = isCrouching ? 0.65f : 1.0f;
            CardenSfx.Play(category, null, vol);
        }

        // The hunger meter receives the time until the next step.
        if (HungerMeter.Instance != null)
            HungerMeter.Instance.PulseHungryStep(nextFootstep - Time.time);
    }

    /// <summary>
    /// Sprint takes precedence over crouch; with a plank tag it gives names such as
    /// "RunningWoodPlank".
    /// </summary>
    private string GetFootstepSound()
    {
        string baseSound;
        if (isSprinting)
            baseSound = "Running";
        else if (isCrouching)
            baseSound = "Crouching";
        else
            baseSound = "Walking";

        if (groundTag == "WalkPlank")
            return baseSound + "WoodPlank";

        return baseSound;
    }

    public void OnJump(InputAction.CallbackContext context)
    {
       // A jump needs the unlock, movement allowed, a performed press, ground contact, no earlier
       // jump, and no blocking rock slide or restricted surface.
       if (TutorialResumeProgress.JumpUnlocked && CanMoveNow && context.performed && characterController.isGrounded && !hasJumped &&
            !borderRockSlide.BlocksJump &&
            !borderRockSlide.TouchesRestrictedSurface(characterController))
       {
            // Standing on restricted support also cancels the jump, with no sound.
            if (borderRockSlide.TrySupport(characterController, out RaycastHit support) &&
                borderRockSlide.IsRestrictedSurface(support.collider, support.normal))
                return;

            CardenSfx.Play(8);
            verticalVelocity = jumpForce;
            hasJumped = true;
        }


    }

    public void OnMove(InputAction.CallbackContext context)
    {
            // The input is stored before the early returns, so the player still moves while the
            // camera or radar is open; only the HUD side effects are skipped.
            moveInput = context.ReadValue<Vector2>();

            // Block card-hand/HUD movement logic while the camera is open.
            if (systemManager.Instance != null && systemManager.Instance.isCameraOpen)
            return;

        if (systemManager.Instance != null &&
        systemManager.Instance.MapAnimator != null &&
        systemManager.Instance.IsRadarActive)
        {
            return; // skip card-hand / HUD movement while radar open
        }

        // Slide the bottom HUD away while moving, unless the utility hand is open
        if (context.performed && moveInput != Vector2.zero &&
            CardHandsAnimationLogicScript != null && !CardHandsAnimationLogicScript.IsUtilityHandOpen)
        {
            HUDLogicScript.RequestBottomHUDMove(true, true);
        }

        if (context.canceled)
        {
            // Only reset if the hand is not open (to avoid snapping away the UI)
            if (CardHandsAnimationLogicScript == null || !CardHandsAnimationLogicScript.IsUtilityHandOpen)
            {
                moveInput = Vector2.zero;
                HUDLogicScript.ResetBottomHUDPosition();
            }
        }

    }

    public void OnSprint(InputAction.CallbackContext context)
    {
        if (isCrouching)
        {
            isSprinting = false;
            return;
        }

        // Sprint lasts only while the action is performed and hunger allows it; releasing it sets
        // isSprinting false.
        isSprinting = CanMoveNow && context.performed && (HungerMeter.Instance == null || HungerMeter.Instance.CanSprint);
    }

    public void OnCrouch(InputAction.CallbackContext context)
    {
        // Toggles crouch. It is ignored mid-animation or in the air, and it cancels sprint first.
        if (CrouchUnlocked && CanMoveNow && context.performed && !duringCrouchAnimation && characterController.isGrounded)
        {
            if (isSprinting)
            {
                isSprinting = false;
            }
            StartCoroutine(crouchStand());
        }
    }

    public void OnZoom(InputAction.CallbackContext context)
    {
        // Each press or release stops any running zoom and restarts from the current FOV, so
        // reversing mid-zoom continues smoothly.
        if (context.performed)
        {
            if (zoomRoutine != null)
                StopCoroutine(zoomRoutine);

            zoomRoutine = StartCoroutine(ToggleZoom(true));
        }

        if (context.canceled)
        {
            if (zoomRoutine != null)
                StopCoroutine(zoomRoutine);

            zoomRoutine = StartCoroutine(ToggleZoom(false));
        }
    }

    bool HasStandingClearance()
    {
        // Builds the standing capsule in world scale; for example, radius 0.5 at scale 2 gives
        // radius 1, with height at least twice that.
        Vector3 scale = transform.lossyScale;
        float radius = characterController.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
        float height = Mathf.Max(radius * 2f, standingHeight * Mathf.Abs(scale.y));

        // Match CharacterController's pivot-relative local geometry and
        // exclude the player's own colliders.
        Vector3 centre = transform.TransformPoint(standingCenter);
        // halfSegment is the distance from the centre to each end sphere's centre. The radius is
        // reduced by half the scaled skin width, but never below 0.01.
        float halfSegment = height * 0.5f - radius;
        float testRadius = Mathf.Max(0.01f, radius - characterController.skinWidth * Mathf.Abs(scale.y) * 0.5f);
        // Tests every layer except layer 2 and ignores triggers.
        int found = Physics.OverlapCapsuleNonAlloc(
            centre - transform.up * halfSegment,
            centre + transform.up * halfSegment,
            testRadius,
            standingClearanceHits,
            ~(1 << 2),
            QueryTriggerInteraction.Ignore);
        // A full buffer may hide further hits, so standing up is refused.
        if (found == standingClearanceHits.Length) return false;

        for (int i = 0; i < found; i++)
        {
            // Only the player's own colliders are ignored; any other overlap blocks standing.
            if (standingClearanceHits[i] != null && !standingClearanceHits[i].transform.IsChildOf(transform))
                return false;
        }

        return true;
    }

    IEnumerator crouchStand()
    {
        // Clearance is checked only when standing up; crouching down is always allowed.
        if (isCrouching && !HasStandingClearance()) yield break;

        duringCrouchAnimation = true;

        float timeElapsed = 0;
        // For example, radius 0.5 forces a crouch height of at least 1.
        float targetHeight = isCrouching ? standingHeight : Mathf.Clamp(crouchHeight, characterController.radius * 2f, standingHeight);
        float currentHeight = characterController.height;

        // Keep the capsule centre relative to its feet.
        Vector3 targetCenter = standingCenter + Vector3.up * ((targetHeight - standingHeight) * 0.5f);
        Vector3 currentCenter = characterController.center;

        while (timeElapsed < timeToCrouch)
        {
            // Interpolates from the values captured at the start over timeToCrouch.
            characterController.height = Mathf.Lerp(currentHeight, targetHeight, timeElapsed / timeToCrouch);
            characterController.center = Vector3.Lerp(currentCenter, targetCenter, timeElapsed / timeToCrouch);
            timeElapsed += Time.deltaTime;
            yield return null;
        }

        // The exact target is set afterwards, and the flag flips only at the end, so isCrouching
        // shows the old state during the animation.
        characterController.height = targetHeight;
        characterController.center = targetCenter;
        isCrouching = !isCrouching;
        duringCrouchAnimation = false;
    }

    IEnumerator ToggleZoom(bool isEnter)
    {
        // isZoomed is set first so ApplyCameraFOV will not overwrite the lens during the zoom.
        isZoomed = isEnter;
        ApplyCameraFOV();
        float startingFOV = playerCamera.Lens.FieldOfView;
        float timeElapsed = 0f;

        while (timeElapsed < timeToZoom)
        {
            // Lerps from the lens's current FOV to zoomFOV or back to defaultFOV over timeToZoom.
            float newFOV = Mathf.Lerp(startingFOV, isEnter ? zoomFOV : defaultFOV, timeElapsed / timeToZoom);
            playerCamera.Lens.FieldOfView = newFOV;
            timeElapsed += Time.deltaTime;
            yield return null;
        }
        playerCamera.Lens.FieldOfView = isEnter ? zoomFOV : defaultFOV;
        zoomRoutine = null;
    }

    public void freezePositionSwitch()
    {
        CanMove = false;
        CanLook = false;
    }

    /// <summary>
    /// The body turns by yaw only; the camera is aimed straight at the point, including pitch. A
    /// point at the player's or camera's position is ignored.
    /// </summary>
    public void FaceWorldPoint(Vector3 point)
    {
        Vector3 direction = Vector3.ProjectOnPlane(point - transform.position, Vector3.up);
        if (direction.sqrMagnitude < 0.000001f) return;

        transform.rotation = Quaternion.LookRotation(direction, Vector3.up);
        lookInput = Vector2.zero; // Cancel residual mouse/stick input.
        if (playerCamera == null) playerCamera = GetComponentInChildren<CinemachineCamera>(true);
        if (playerCamera == null) return;

        Vector3 cameraDirection = point - playerCamera.transform.position;
        if (cameraDirection.sqrMagnitude < 0.000001f) return;

        // Also discard Cinemachine's previous camera state and its blend history.
        playerCamera.ForceCameraPosition(
            playerCamera.transform.position,
            Quaternion.LookRotation(cameraDirection, Vector3.up));
        playerCamera.PreviousStateIsValid = false;
    }
    public void unfreezePositionSwitch()
    {
        CanMove = true;
        CanLook = true;
    }
    private void InitializeLookTuning()
    {
        // Runs once: it returns if controllers are already captured or there is no camera. Only
        // controllers bound to an action named "Look" are kept.
        if (lookGains.Count > 0 || playerCamera == null) return;
        var input = playerCamera.GetComponent<CinemachineInputAxisController>();
        if (input == null) return;
        foreach (var controller in input.Controllers)
        {
            if (controller.Input?.InputAction == null || controller.Input.InputAction.action == null ||
                controller.Input.InputAction.action.name != "Look") continue;
            lookGains.Add((controller, controller.Input.Gain, controller.Driver.AccelTime, controller.Driver.DecelTime));
        }
        ApplyLookSensitivity();
    }
    private void ApplyCameraFOV()
    {
        // Sanitise the inspector value before applying it.
        cameraFOV = float.IsNaN(cameraFOV) || float.IsInfinity(cameraFOV) ? 35.8f : Mathf.Clamp(cameraFOV, 30f, 100f);
        defaultFOV = cameraFOV;
        // The lens is written only when the value changed and no zoom is running or held;
        // appliedCameraFOV is still recorded, so a change made during a zoom reaches the lens only
        // through ToggleZoom's return.
        if (playerCamera == null || appliedCameraFOV == cameraFOV) return;
        if (!isZoomed && zoomRoutine == null) playerCamera.Lens.FieldOfView = cameraFOV;
        appliedCameraFOV = cameraFOV;
    }

    private void ApplyLookSensitivity()
    {
        bool usesController = UsesController;
        foreach (var entry in lookGains)
        {
            // Recomputed from the originals every frame, so switching between mouse and gamepad
            // swaps gains without drift.
            entry.controller.Input.Gain = entry.originalGain * lookSensitivity *
                (usesController ? controllerLookMultiplier : 1f);
            entry.controller.Driver.AccelTime = usesController ? controllerLookAccelerationTime : entry.originalAccelTime;
            entry.controller.Driver.DecelTime = usesController ? controllerLookDecelerationTime : entry.originalDecelTime;
        }
    }

    void Start()
    {
        // Runs after Awake has found the camera, which look-tuning capture needs.
        PlayerLocationProgress.Initialize(this);
        GameplayCameraStartup.Initialize(this);
        InitializeLookTuning();
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
        isSprinting = false; // Reset sprinting state on scene start     
        lastPosition = transform.position;
        lastSplashPosition = transform.position;
        if (Instance != null)
        {
            Instance.enabled = true;
            Debug.Log("PlayerMovement forced ON in Scene 2.");
        }
    }

    // added these so the hand moves in and out when you move
    public void handWhenMoving(GameObject targetCard)
    {
        // Block only while radar is active.
        if (systemManager.Instance != null &&
            systemManager.Instance.MapAnimator != null &&
            systemManager.Instance.IsRadarActive)
        {
            return;
        }

        if (!originalPositions.ContainsKey(targetCard))
        {
            // Records the card's position the first time, then tweens it 100 units down over 0.2
            // s.
            originalPositions[targetCard] = targetCard.transform.position;
        }

        Vector3 targetPosition = originalPositions[targetCard] + Vector3.down * 100f;
        targetCard.transform.DOMoveY(targetPosition.y, 0.2f).SetEase(Ease.OutCubic);
    }
    public void handWhenReturning(GameObject targetCard)
    {
        // Block only while radar is active.
        if (systemManager.Instance != null &&
            systemManager.Instance.MapAnimator != null &&
            systemManager.Instance.IsRadarActive)
        {
            return;
        }

        // Cards that were never hidden are left alone.
        if (!originalPositions.ContainsKey(targetCard)) return;
        targetCard.transform.DOMoveY(originalPositions[targetCard].y, 0.2f).SetEase(Ease.OutCubic);
    }

    public void LimitToForwardOnly(bool enable)
    {
        // When enabled, strafe input is ignored and only forward and back movement applies on
        // land.
        restrictToForwardOnly = enable;
    }

    public void OnReleaseRockInteraction()
    {

        // Clears the rock state and the shared interaction targets, so a new rock can be picked
        // up.
        EnableMovableRock = false;
        isLookingAtRock = false;

        // Clear references so you can interact again
        movableRock = null;
        rockPointA = null;
        rockPointB = null;

        if (RaycastShowAlert.Instance.lastHitObject != null)
        {
            RaycastShowAlert.Instance.lastHitObject = null;
            
        }

        ToolSystem.Instance.collidingObj = null;
    }

    void SpawnSplash()
    {
        CardenSfx.Play(10); // Water Splash
        // Spawns at splashPoint, which Awake sets to the player's transform if it is unassigned.
        Instantiate(splashPrefab, splashPoint.position, splashPoint.rotation);
    }


}
