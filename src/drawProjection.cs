/*
 * Predicts a launched object's path by stepping position and velocity forward under
 * Physics.gravity each FixedUpdate and draws the result on the attached LineRenderer.
 * DrawTrajectory marches from the spawn point and calls GetNextPosition for each step.
 * GetNextPosition raycasts along the step, returns the hit point when something is struck and
 * places the hit marker. The march stops on a hit after minDistance, at maxCalculationSteps points
 * or at mainDistance, and the point list is reused each frame.
 */
using System.Collections.Generic;
using UnityEngine;

[RequireComponent(typeof(LineRenderer))]
public class drawProjection : MonoBehaviour
{
    [Header("Input")]
    public Vector3 launchVelocity;

    [Header("Settings"), Range(0.01f, 0.1f)]
    public float timeStep = 0.02f;

    public int maxCalculationSteps = 128;
    [Range(0, 50f)] public float minDistance = 1f;
    [Range(1, 50f)] public float maxDistance = 20f;
    [Range(0, 50f)] public float mainDistance = 10f;
    [Range(0.01f, 1f)] public float tolerance;
    public bool showHitMarker;

    [Header("Dependencies")]
    public GameObject hitMarker;

    public Transform spawnPoint;

    private LineRenderer lineRenderer;

    [Header("State")]
    private RaycastHit hit;

    private readonly List<Vector3> points = new List<Vector3>();

    [Header("Debug")]
    public bool fire;

    public Rigidbody testBody;

    private void Awake()
    {
        lineRenderer = GetComponent<LineRenderer>();
    }

    private void FixedUpdate()
    {
        if (transform.parent != null)
        {
            transform.position = transform.parent.position;
        }

        DrawTrajectory();
    }

    private void DrawTrajectory()
    {
        if (!showHitMarker)
        {
            hitMarker.SetActive(false);
        }


        // With no spawn point set, the line starts at this object's position, which FixedUpdate
        // has already snapped to the parent.
        Vector3 currentPoint = spawnPoint != null ? spawnPoint.position : transform.position;
        Vector3 currentVelocity = launchVelocity;

        points.Clear();
        points.Add(currentPoint);

        float totalDistance = 0;
        bool minDistanceReached = false;

        // Clamped each frame so the line length stays within the min and max range; with min 1,
        // max 20 and mainDistance 25 the value becomes 20.
        mainDistance = Mathf.Clamp(mainDistance, minDistance, maxDistance);

        while (true)
        {
            var position = GetNextPosition(currentPoint, currentVelocity);
            var nextPosition = position.nextPosition;
            var hitOccurred = position.hitOccured;
            var distance = Vector3.Distance(currentPoint, nextPosition);

            totalDistance += distance;

            if (!minDistanceReached && totalDistance >= minDistance)
            {
                minDistanceReached = true;
            }

            // The step that causes a stop is not added, so the line ends at the last point before
            // the hit or the distance limit. A hit before minDistance does not stop the march: its
            // hit point is kept and stepping continues from there.
            if ((hitOccurred && minDistanceReached) || points.Count >= maxCalculationSteps || totalDistance >= mainDistance)
            {
                break;
            }

            points.Add(nextPosition);

            currentPoint = nextPosition;
            // Velocity changes by gravity times timeStep after each step; at 10 m/s and a timeStep
            // of 0.02 one step covers 0.2 units.
            currentVelocity += Physics.gravity * timeStep;
        }

        lineRenderer.positionCount = points.Count;
        lineRenderer.SetPositions(points.ToArray());

        lineRenderer.Simplify(tolerance);
    }

    private (Vector3 nextPosition, bool hitOccured) GetNextPosition(Vector3 currentPoint, Vector3 velocity)
    {
        // Cast ray from current point to next point
        // If no hit, simply return next point
        // Otherwise, return position of raycast hit
        var dir = velocity.normalized;
        // The ray is as long as one step's movement, so only obstacles within this step are found.
        var dist = velocity.magnitude * timeStep;

        if (Physics.Raycast(currentPoint, dir, out hit, dist))
        {
            if (showHitMarker)
            {
                hitMarker.SetActive(true);

                hitMarker.transform.SetPositionAndRotation(hit.point, Quaternion.LookRotation(hit.normal));
                hitMarker.transform.Rotate(90, 0, 0);
            }

            return (hit.point, true);
        }

        hitMarker.SetActive(false);
        return (currentPoint + velocity * timeStep, false);
    }

    private void Update() // Debug
    {
        if (fire)
        {
            // Cleared at once so that setting the flag launches the test body a single time.
            fire = false;
            testBody.transform.position = transform.position;
            testBody.isKinematic = false;
            testBody.linearVelocity = launchVelocity;
        }
    }
}
