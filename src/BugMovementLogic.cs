/*
 * Moves the object around a horizontal circle about a center point, facing the way it travels.
 * After a random run of 2 to 6 seconds it pauses for 0.5 to 1.5 seconds with a small sideways
 * shake, then reverses direction. Update switches between these circling and pausing states,
 * resetting the timers at each switch.
 */
using UnityEngine;

public class BugMovementLogic : MonoBehaviour
{
    /* File: BugMovementLogic.cs
     * Purpose: Defines circular or erratic movement patterns for bug creatures.
     */
    public float radius = 2f;
    public float speed = 2f;
    public Vector3 centerPoint;

    private float angle;
    private int direction = 1;

    private float changeTimer = 0f;
    private float nextChangeTime;
    private bool isPausing = false;
    private float pauseTimer = 0f;
    private float pauseDuration;

    void Start()
    {
        // A zero center counts as unset, so the circle centers on the start position; the world
        // origin itself cannot be chosen as a center.
        if (centerPoint == Vector3.zero)
        {
            centerPoint = transform.position;
        }
        SetNextChangeTime();
    }

    void Update()
    {
        if (isPausing)
        {
            pauseTimer += Time.deltaTime;
            if (pauseTimer >= pauseDuration)
            {
                direction *= -1;

                isPausing = false;
                changeTimer = 0f;
                SetNextChangeTime();
                return;
            }

            float shake = Mathf.Sin(Time.time * 20f) * 0.05f;
            // Shake offsets add up across pause frames, but circling sets the position outright
            // afterwards, so any drift is discarded.
            transform.position += transform.right * shake;
            return;
        }

        changeTimer += Time.deltaTime;
        if (changeTimer >= nextChangeTime)
        {
            isPausing = true;
            pauseTimer = 0f;
            pauseDuration = Random.Range(0.5f, 1.5f);
            return;
        }

        // The angle is in radians, so speed 2 with radius 2 covers 4 units per second along the
        // circle.
        angle += direction * speed * Time.deltaTime;

        float x = Mathf.Cos(angle) * radius;
        float z = Mathf.Sin(angle) * radius;

        transform.position = new Vector3(centerPoint.x + x, centerPoint.y, centerPoint.z + z);

        // (-sin, cos) is the tangent of (cos, sin); multiplying by direction keeps the facing
        // aligned after a reversal.
        Vector3 moveDir = new Vector3(-Mathf.Sin(angle), 0, Mathf.Cos(angle)) * direction;
        transform.rotation = Quaternion.LookRotation(moveDir);
    }

    void SetNextChangeTime()
    {
        nextChangeTime = Random.Range(2f, 6f);
    }
}
