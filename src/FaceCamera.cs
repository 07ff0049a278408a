using UnityEngine;

public class FaceCamera : MonoBehaviour
{
    private Camera theCam;

    // Start is called before the first frame update
    void Start()
    {
        // May be null if no camera is tagged MainCamera yet; LateUpdate retries.
        theCam = Camera.main;
    }

    // LateUpdate runs after the camera has moved for the frame
    private void LateUpdate()
    {
        if (theCam == null)
        {
            theCam = Camera.main;
        }

        if (theCam == null)
        {
            return;
        }

        // Uses the camera's position, not its forward axis, so each sprite turns toward the camera
        // point individually.
        Vector3 directionToCamera = theCam.transform.position - transform.position;

        // Keep only the horizontal direction so the object only rotates on Y axis
        directionToCamera.y = 0f;

        // Prevent errors if the direction is zero
        if (directionToCamera.sqrMagnitude > 0.0001f)
        {
            // The object's forward axis points at the camera, billboarding around world up.
            transform.rotation = Quaternion.LookRotation(directionToCamera, Vector3.up);
        }
    }
}
