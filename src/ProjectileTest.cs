/*
 * Aims a projectile at the point under the mouse. Each frame, a ray from the main camera hits the
 * chosen layers, a cursor is placed there, and CalculateVelocty finds the launch velocity that
 * reaches that point in flightTime seconds. The arc is drawn through the LineRenderer, the object
 * turns to face the launch direction, and pressing Z spawns a projectile with that velocity.
 */
using UnityEngine;

public class ProjectileTest : MonoBehaviour
{
    public Rigidbody projectile;
    public GameObject cursor;
    public Transform shootPoint;
    public LayerMask layer;
    public LineRenderer lineVisual;
    public int lineSegment = 10;
    public float flightTime = 1;
    Camera cam;

    void Start()
    {
        cam = Camera.main;

        // One more point than segments, because the final point is set to the cursor position.
        lineVisual.positionCount = lineSegment + 1;
    }

    // Update is called once per frame
    void Update()
    {
        LaunchProjectile();
    }

    void LaunchProjectile() 
    {
        Ray ray = cam.ScreenPointToRay(Input.mousePosition);

        // When nothing is hit, the cursor, line and rotation keep their last values.
        if (Physics.Raycast(ray, out RaycastHit hitInfo, 100f, (int)layer)) 
        {
            cursor.SetActive(true);
            cursor.transform.position = hitInfo.point + Vector3.up * .1f;

            Vector3 vo = CalculateVelocty(hitInfo.point, shootPoint.position, flightTime);

            Visualize(vo, cursor.transform.position);

            transform.rotation = Quaternion.LookRotation(vo);

            if (Input.GetKeyDown(KeyCode.Z)) 
            {
                Rigidbody obj = Instantiate(projectile, shootPoint.position, Quaternion.identity);
                obj.linearVelocity = vo;
            }
        }
    }

    void Visualize(Vector3 vo, Vector3 finalPos) 
    {
        for (int i = 0; i < lineSegment; i++) 
        {
            // Samples times from 0 up to just before flightTime. The last point is the cursor,
            // which sits 0.1 above the hit.
            Vector3 pos = CalculatePosInTime(vo, i / (float)lineSegment * flightTime);

            lineVisual.SetPosition(i, pos);
        }

        lineVisual.SetPosition(lineSegment, finalPos);
    }

    Vector3 CalculateVelocty(Vector3 target, Vector3 origin, float time) 
    {
        Vector3 distance = target - origin;
        Vector3 distanceInXZPlane = distance;
        distanceInXZPlane.y = 0f;

        float sy = distance.y;
        float sxz = distanceInXZPlane.magnitude;

        // Horizontal speed is constant, and the vertical term adds what gravity removes over the
        // flight. For example, a point 10 away on level ground with time 1 and gravity 9.81 gives
        // vxz = 10 and vy = 4.905.
        float vxz = sxz / time;
        float vy = sy / time + 0.5f * Mathf.Abs( Physics.gravity.y ) * time;

        Vector3 result = distanceInXZPlane.normalized;
        result *= vxz;
        result.y = vy;

        return result;
    }

    Vector3 CalculatePosInTime(Vector3 vo, float time) 
    {
        Vector3 Vxz = vo;
        Vxz.y = 0f;

        Vector3 result = shootPoint.position + vo * time;
        // Standard ballistic height from the shoot point, matching the gravity used in
        // CalculateVelocty. The horizontal part comes from vo * time above.
        float Sy = (-0.5f * Mathf.Abs( Physics.gravity.y) * (time * time)) + (vo.y * time) + shootPoint.position.y;

        result.y = Sy;

        return result;
    }

}
