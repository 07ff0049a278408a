/*
 * Moves its object along a list of waypoints, turning in place until it roughly faces the next
 * point before moving toward it. Start begins the route at the first waypoint. Update advances one
 * frame of turning or moving while isMoving is set. With isLoop the index wraps to 0; otherwise
 * the object stays at the last point.
 */
using System.Collections.Generic;
using UnityEngine;

public class bugSpawner : MonoBehaviour
{
    public List<Transform> wayPoints = new List<Transform>();
    public bool isMoving;
    public int wayPointIndex;
    public float moveSpeed;
    public float rotationSpeed;
    public bool isLoop;

    /// <summary>
    /// Hysteresis flag: turning starts when the object is more than 5 degrees off target and stops
    /// once it is under 5, so it does not stutter between turning and moving.
    /// </summary>
    private bool isRotating;

    // Start is called once before the first execution of Update after the MonoBehaviour is created
    void Start()
    {
        StartMoving();
    }

    public void StartMoving()
    {
        // Restarting always resets to the first waypoint.
        wayPointIndex = 0;
        isMoving = true;
    }

    // Update is called once per frame
    void Update()
    {
       
        if(isMoving)
        {
            FollowWaypoints();
        }
    }

    private void FollowWaypoints()
    {
        if(wayPointIndex < wayPoints.Count)
        {
            // direction to the current waypoint and its angle via inverse tangent
            Vector3 directionToTarget = (wayPoints[wayPointIndex].position - transform.position).normalized;

            // The heading is taken in the XY plane, and Euler(90, 0, angle) tilts the object 90
            // degrees on X before applying it.
            float angle = Mathf.Atan2(directionToTarget.y, directionToTarget.x) * Mathf.Rad2Deg;

            //target direction calls
            Quaternion targetRotation = Quaternion.Euler(90f, 0f, angle);

            // rotate first
            if(isRotating == false)
            {
                if(Quaternion.Angle(transform.rotation, targetRotation) > 5f)
                {
                    isRotating = true;
                }
           
            }

            // rotation toward the waypoint
            if(isRotating == true)
            {
                transform.rotation = Quaternion.RotateTowards(transform.rotation, targetRotation, rotationSpeed * Time.deltaTime);

                if(Quaternion.Angle(transform.rotation, targetRotation) < 5f)
                {
                    isRotating = false;
                }
                // No movement happens in a frame spent turning.
                return;
            }


            //point  to point distance check
            transform.position = Vector3.MoveTowards(transform.position, wayPoints[wayPointIndex].position, Time.deltaTime * moveSpeed);
            
            // Within 0.05 units the index advances. Without looping, the index reaches Count, the
            // guard above fails and the object stops, while isMoving stays true.
            if (Vector3.Distance(transform.position, wayPoints[wayPointIndex].position) <= 0.05f)
            {
                wayPointIndex++;

                if(isLoop == true && wayPointIndex >= wayPoints.Count)
                {
                    wayPointIndex = 0; 
                }

            }
        }
    }

    private void OnTriggerEnter(Collider other)
    {
        
    }

    private void OnTriggerExit(Collider other)
    {
        
    }

   
}
