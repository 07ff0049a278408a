/*
 * Keeps one active spawn point in a static Instance. While groundLockEnabled is set, it raycasts
 * down each frame to sit the point on ground. Turning the lock off, or disabling the component,
 * restores the local position saved in Awake. Awake prefers the copy under the player: other
 * copies disable themselves when that copy is active, and it in turn disables an earlier Instance.
 */
using UnityEngine;

public class SurfaceLockedSpawnPoint : MonoBehaviour
{
    public static SurfaceLockedSpawnPoint Instance { get; private set; }

    [Header("Ground Lock")]
    public bool groundLockEnabled = false;
    public LayerMask groundLayer;

    public float rayHeight = 5f;
    public float rayDistance = 20f;
    public float surfaceOffset = 0.05f;

    Vector3 defaultLocalPosition;
    public bool lastGroundLockState = false;

    void Awake()
    {
        defaultLocalPosition = transform.localPosition;
        lastGroundLockState = groundLockEnabled;

        // The player's copy is searched for among inactive children too.
        playerMovement player = playerMovement.Instance;
        SurfaceLockedSpawnPoint playerSpawnPoint = player != null
            ? player.GetComponentInChildren<SurfaceLockedSpawnPoint>(true)
            : null;
        if (playerSpawnPoint != null
            && playerSpawnPoint != this
            && playerSpawnPoint.gameObject.activeInHierarchy)
        {
            enabled = false;
            return;
        }

        if (Instance != null && Instance != this)
        {
            if (playerSpawnPoint == this)
            {
                Instance.enabled = false;
            }
            else
            {
                enabled = false;
                return;
            }
        }

        Instance = this;
    }

    /// <summary>
    /// Claims Instance only when it is empty, so an enabled copy never displaces an existing one.
    /// </summary>
    void OnEnable()
    {
        if (Instance == null)
            Instance = this;
    }

    void Update()
    {
        // ONLY move when enabled
        if (groundLockEnabled)
        {
            SnapToGround();
        }

        // Restore default position when disabled
        if (!groundLockEnabled && lastGroundLockState)
        {
            RestorePosition();
        }

        // Remembering the state makes the restore run only on the frame the lock turns off.
        lastGroundLockState = groundLockEnabled;
    }

    void OnDisable()
    {
        RestorePosition();
        lastGroundLockState = false;
    }

    void OnDestroy()
    {
        if (Instance == this)
            Instance = null;
    }

    void SnapToGround()
    {
        // The ray starts 5 m above the point and spans 20 m, reaching 15 m below it. With no hit,
        // the position is left unchanged.
        Vector3 rayOrigin = transform.position + Vector3.up * rayHeight;

        Debug.DrawRay(rayOrigin, Vector3.down * rayDistance, Color.green);

        if (Physics.Raycast(rayOrigin, Vector3.down, out RaycastHit hit, rayDistance, groundLayer))
        {
            transform.position = hit.point + Vector3.up * surfaceOffset;
        }
    }

    void RestorePosition()
    {
        transform.localPosition = defaultLocalPosition;
    }
}
