using System.Collections.Generic;
using UnityEngine;

public class MainScientistNPC : MonoBehaviour
{
    // List of waypoints to follow
    public List<Transform> wayPoints = new List<Transform>();
    public bool isMoving;
    public int wayPointIndex;
    public float moveSpeed;
    public float rotationSpeed;
    public bool isLoop;
    public string playerTag = "Player";
    private Transform player;  // Reference to the player's transform
    private bool isFollowingPlayer = false;
    public GameObject DialogHUD;
    public GameObject collidingObj;
    public bool flipped;
    public float flipSpeed;
    /// <summary>
    /// Facing quaternions and flip settings are not read by the movement shown here.
    /// </summary>
    private Quaternion flightLeft = Quaternion.Euler(0f, -180f, 0f);
    private Quaternion flipRight = Quaternion.Euler(0f, 0f, 0f);
    private bool isRotating = false;

    void Start()
    {
        StartMoving();
    }

    public void StartMoving()
    {
        // Restarts from the first waypoint each call and drops any player-follow state.
        wayPointIndex = 0;
        isMoving = true;
        isFollowingPlayer = false;

        // Find the player by tag and store a reference to their transform
        GameObject playerObj = GameObject.FindGameObjectWithTag(playerTag);
        if (playerObj != null)
        {
            player = playerObj.transform;
        }
        else
        {
            Debug.LogWarning("Player not found! Make sure the player GameObject has the correct tag.");
        }
    }

    void Update()
    {
        if (isFollowingPlayer)
        {
            // Player following takes priority over waypoints while the player is inside the
            // trigger.
            FollowPlayer();
        }
        else if (isMoving)
        {
            FollowWaypoints();
        }
    }

    void FollowPlayer()
    {
        // Move towards the player
        transform.position = Vector3.MoveTowards(transform.position, player.position, Time.deltaTime * moveSpeed);

        // Ensure the NPC is always facing the player using rotation
        Vector3 targetDirection = (player.position - transform.position);
        // Once the NPC reaches the player the direction is zero and LookRotation returns identity
        // with a warning.
        Quaternion targetRotation = Quaternion.LookRotation(targetDirection, Vector3.up);
        transform.rotation = Quaternion.Lerp(transform.rotation, targetRotation, Time.deltaTime * rotationSpeed);   // Smooth rotation
    }

    void FollowWaypoints()
    {
        // Without isLoop, the index passes the last waypoint and the NPC stays put.
        if (wayPointIndex < wayPoints.Count)
        {

            // Rotate the NPC towards the next waypoint
            Vector3 direction = (wayPoints[wayPointIndex].position - transform.position).normalized;
            Quaternion targetRotation = Quaternion.LookRotation(direction, Vector3.up);

            // Check if NPC needs to rotate before moving
            if (!isRotating)
            {
                // 5 degrees is the hysteresis band: rotation starts above it and stops below it,
                // so the NPC never moves while badly misaligned.
                if (Quaternion.Angle(transform.rotation, targetRotation) > 5f)
                {
                    isRotating = true;  // Start rotating if the angle is significant
                }
                else
                {
                    isRotating = false;  // Stop rotating if already facing the right direction
                }
            }

            // Perform the rotation
            if (isRotating)
            {
                // Rotate towards the next waypoint
                transform.rotation = Quaternion.RotateTowards(transform.rotation, targetRotation, rotationSpeed * Time.deltaTime);

                // Check if the rotation is nearly complete, then stop rotating and allow movement
                if (Quaternion.Angle(transform.rotation, targetRotation) < 5.0f)
                {
                    isRotating = false;  // Stop rotating once aligned
                }
            }
            else
            {
                // Move the NPC towards the current waypoint after rotating
                transform.position = Vector3.MoveTowards(transform.position, wayPoints[wayPointIndex].position, Time.deltaTime * moveSpeed);

                // Move to the next waypoint when NPC reaches the current one
                if (Vector3.Distance(transform.position, wayPoints[wayPointIndex].position) <= 0.05f)
                {
                    wayPointIndex++;  // Move to the next waypoint

                    // Loop back to the start if needed
                    if (isLoop && wayPointIndex >= wayPoints.Count)
                    {
                        wayPointIndex = 0;
                    }
                }
            }
        }
    }

    public void enableNPCInteraction()
    {
        DialogHUD.SetActive(true);
    }
    public void disableNPCInteraction()
    {
        DialogHUD.SetActive(false);
    }

    void OnTriggerEnter(Collider other)
    {
        // Check if the object colliding with the NPC is the player
        if (other.CompareTag(playerTag))
        {
            collidingObj = other.gameObject;
            isFollowingPlayer = true;
            isMoving = false;  // Stop the waypoint following
            Debug.Log("Player entered the trigger zone. NPC is now following the player.");
        }
    }
    void OnTriggerExit(Collider other)
    {
        // Leaving resumes from the stored waypoint index, not from the start.
        if (other.CompareTag(playerTag))
        {
            isFollowingPlayer = false;
            isMoving = true;
            Debug.Log("Player left the trigger zone. NPC is now following waypoints.");
        }
    }

}
