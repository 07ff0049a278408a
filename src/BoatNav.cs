/*
 * Drives an object around a looping list of waypoints at a fixed speed, turning its heading toward
 * the current target, and publishes how much it moved each frame. Update moves and turns the
 * object. LateUpdate runs after all Updates, so the deltas it records cover the whole frame's
 * change, including changes made by other scripts.
 */
using UnityEngine;

public class BoatNav : MonoBehaviour
{
    [SerializeField] private Transform[] waypoints;
    [SerializeField] private float speed = 3f;
    [SerializeField] private float arriveDistance = 0.1f;
    [SerializeField] private float rotationSpeed = 8f;

    public Vector3 DeltaPosition { get; private set; }
    public Quaternion DeltaRotation { get; private set; }

    private Vector3 lastPosition;
    private Quaternion lastRotation;
    private int currentIndex = 0;

    private void Start()
    {
        lastPosition = transform.position;
        lastRotation = transform.rotation;
    }

    private void LateUpdate()
    {
        DeltaPosition = transform.position - lastPosition;
        // A world-space rotation change: DeltaRotation * previous rotation gives the current
        // rotation.
        DeltaRotation = transform.rotation * Quaternion.Inverse(lastRotation);
        lastPosition = transform.position;
        lastRotation = transform.rotation;
    }

    void Update()
    {
        if (waypoints == null || waypoints.Length == 0)
            return;

        Transform target = waypoints[currentIndex];

        transform.position = Vector3.MoveTowards(
            transform.position,
            target.position,
            speed * Time.deltaTime
        );

        // Zeroing y limits turning to yaw. When the object sits exactly on the target, the
        // direction is zero and the turn is skipped, because LookRotation needs a non-zero vector.
        Vector3 direction = target.position - transform.position;
        direction.y = 0f;

        if (direction != Vector3.zero)
        {
            Quaternion lookRotation = Quaternion.LookRotation(direction);
            // Eases toward the heading at a frame-rate-dependent fraction: at 60 fps with a
            // rotationSpeed of 8, t ≈ 0.133 per frame.
            transform.rotation = Quaternion.Slerp(
                transform.rotation,
                lookRotation,
                Time.deltaTime * rotationSpeed
            );
        }

        // Wrapping to 0 makes the route loop. With a single waypoint, the object parks there.
        if (Vector3.Distance(transform.position, target.position) <= arriveDistance)
        {
            currentIndex++;

            if (currentIndex >= waypoints.Length)
                currentIndex = 0;
        }
    }
}
