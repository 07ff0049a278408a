/*
 * Drives a first-person character from mouse and keyboard input read through the Input System each
 * frame. Start caches the CharacterController and a child camera and locks the cursor. Update then
 * applies mouse look before movement. Yaw turns the whole body, so the forward and right vectors
 * used for movement already include this frame's turn. Pitch turns only the camera.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace RenneLio.SoundShapes
{
    [RequireComponent(typeof(CharacterController))]
    public class SoundShapes_DemoFPSController : MonoBehaviour
    {
        [Header("Movement Settings")]
        public float moveSpeed = 5f;
        public float sprintMultiplier = 2f;

        [Header("Mouse Look Settings")]
        public float mouseSensitivity = 25f;
        public float verticalLookLimit = 80f;
        /// <summary>
        /// Accumulated camera pitch in degrees. It is stored here and clamped each frame rather
        /// than read back from the camera's rotation.
        /// </summary>
        private float verticalRotation = 0f;

        private CharacterController characterController;
        private Camera playerCamera;

        void Start()
        {
            characterController = GetComponent<CharacterController>();
            // The camera is searched for on this object and its children. HandleMouseLook uses it
            // every frame, so the object needs one.
            playerCamera = GetComponentInChildren<Camera>();

            // Lock and hide the cursor
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
        }

        void Update()
        {
            HandleMouseLook();
            HandleMovement();
        }

        /// <summary>
        /// Handles both horizontal and vertical mouse look.
        /// </summary>
        void HandleMouseLook()
        {
            // Get mouse delta
            Vector2 mouseDelta = Mouse.current?.delta.ReadValue() ?? Vector2.zero;

            // Rotate the player horizontally
            float mouseX = mouseDelta.x * mouseSensitivity * Time.deltaTime;
            transform.Rotate(0, mouseX, 0);

            // Rotate the camera vertically (clamped)
            float mouseY = mouseDelta.y * mouseSensitivity * Time.deltaTime;
            // Subtracting turns upward mouse motion (positive y) into a negative X rotation, which
            // tilts the camera up.
            verticalRotation -= mouseY;
            verticalRotation = Mathf.Clamp(verticalRotation, -verticalLookLimit, verticalLookLimit);
            playerCamera.transform.localRotation = Quaternion.Euler(verticalRotation, 0f, 0f);
        }

        /// <summary>
        /// Handles keyboard movement (WASD).
        /// </summary>
        void HandleMovement()
        {
            Vector3 moveDirection = Vector3.zero;

            // Handle keyboard input
            Keyboard keyboard = Keyboard.current;

            // With no keyboard device, the frame makes no SimpleMove call, so gravity from
            // SimpleMove is also skipped.
            if (keyboard == null)
                return;

            if (keyboard.wKey.isPressed)
                moveDirection += transform.forward;
            if (keyboard.sKey.isPressed)
                moveDirection -= transform.forward;
            if (keyboard.dKey.isPressed)
                moveDirection += transform.right;
            if (keyboard.aKey.isPressed)
                moveDirection -= transform.right;

            // Normalize direction to prevent faster diagonal movement
            moveDirection.Normalize();

            // Sprint is applied after normalizing. With the defaults, holding shift gives 5 * 2 =
            // 10 units per second in any direction, diagonals included.
            if (keyboard.leftShiftKey.isPressed)
                moveDirection *= sprintMultiplier;

            // Apply movement
            characterController.SimpleMove(moveDirection * moveSpeed);
        }
    }
}
