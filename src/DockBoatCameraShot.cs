/*
 * Switches to the dock's arrival camera while the object lives and restores it on Dispose. The
 * constructor hides the build camera and records the Cinemachine camera's priority and enabled
 * flag. When a route is given, it also records the camera's pose, target and follow/composer
 * state, then places it with GetArrivalFrame. Dispose puts back exactly the recorded values once,
 * so create and dispose in pairs.
 */
using System;
using Unity.Cinemachine;
using UnityEngine;

public sealed class DockBoatCameraShot : IDisposable
{
    public const float PullbackScale = 0.5f;

    readonly GameObject boatCamera;
    readonly CinemachineCamera camera;
    readonly PrioritySettings priority;
    readonly bool wasEnabled;
    readonly Vector3 originalPosition;
    readonly Quaternion originalRotation;
    readonly CameraTarget originalTarget;
    readonly CinemachineFollow follow;
    readonly CinemachineRotationComposer composer;
    readonly bool followEnabled;
    readonly bool composerEnabled;
    /// <summary>
    /// Set only when a route was given; tells Dispose to restore the pose, target and components.
    /// </summary>
    readonly bool reframed;
    bool disposed;

    public DockBoatCameraShot(GameObject buildCamera, GameObject arrivalCamera, BoatDockingPath route = null)
    {
        boatCamera = arrivalCamera;
        if (buildCamera != null) buildCamera.SetActive(false);
        if (boatCamera == null)
        {
            Debug.LogError("DockBoatCam is missing from the dock terminal.");
            // With no arrival camera every field keeps its default, so Dispose has nothing to
            // restore, and the build camera stays hidden.
            return;
        }

        camera = boatCamera.GetComponent<CinemachineCamera>();
        if (camera != null)
        {
            priority = camera.Priority;
            wasEnabled = camera.enabled;
            if (route != null)
            {
                reframed = true;
                originalPosition = camera.transform.position;
                originalRotation = camera.transform.rotation;
                originalTarget = camera.Target;
                follow = camera.GetComponent<CinemachineFollow>();
                composer = camera.GetComponent<CinemachineRotationComposer>();
                followEnabled = follow != null && follow.enabled;
                composerEnabled = composer != null && composer.enabled;
                // Follow and composer are switched off and the targets cleared, so Cinemachine
                // does not move the camera away from the fixed frame set below.
                if (follow != null) follow.enabled = false;
                if (composer != null) composer.enabled = false;
                camera.Follow = null;
                camera.LookAt = null;
                GetArrivalFrame(route, camera.Lens.FieldOfView, Screen.height > 0 ? (float)Screen.width / Screen.height : 16f / 9f, out var framingPosition, out var framingRotation);
                camera.transform.SetPositionAndRotation(framingPosition, framingRotation);
                // Invalidating the previous state stops Cinemachine from damping the old pose into
                // the new one.
                camera.PreviousStateIsValid = false;
            }
            camera.Priority = 1 + 150;
            camera.enabled = true;
        }
        boatCamera.SetActive(true);
        Debug.Log("Dock boat arrival camera activated: " + boatCamera.name);
    }

    /// <summary>
    /// Frames the route's arrival bounds from a point along lookDirection from the box centre,
    /// looking back at it. For each box corner in camera space, it solves the distance at which
    /// that corner fits inside 90% of the half-FOV and keeps the largest. PullbackScale then halves
    /// that distance, giving a closer shot than a full fit.
    /// </summary>
    public static void GetArrivalFrame(BoatDockingPath route, float verticalFov, float aspect,
        out Vector3 position, out Quaternion rotation)
    {
        var bounds = route.GetArrivalBounds();
        // Stand seaward of the finish, raised and offset to one side.
        var lookDirection = (route.OffshoreDirection + Vector3.up * 0.55f
            + Vector3.Cross(Vector3.up, route.OffshoreDirection) * 0.45f).normalized;

        // Solve the radius from the arrival bounds and the camera FOV.
        var halfVertical = Mathf.Clamp(verticalFov, 20f, 100f) * Mathf.Deg2Rad * 0.5f;
        // Derives the horizontal half-angle from the vertical one; e.g. 60 degrees vertical at
        // 16:9 gives atan(tan 30 * 1.78), about 45.7 degrees.
        var halfHorizontal = Mathf.Atan(Mathf.Tan(halfVertical) * Mathf.Max(0.25f, aspect));
        rotation = Quaternion.LookRotation(-lookDirection, Vector3.up);
        var distance = 0f;
        for (var corner = 0; corner < 8; corner++)
        {
            var worldCorner = Vector3.Scale(bounds.extents, new Vector3(
                (corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1));
            var view = Quaternion.Inverse(rotation) * worldCorner;
            // A corner at offset x and depth z fits when |x| <= 0.9 tan(half) (d+z), hence d =
            // |x|/(0.9 tan) - z. E.g. |y| = 5 at z = 0 with a 30 degree half-angle needs about
            // 9.6.
            distance = Mathf.Max(distance, Mathf.Abs(view.x) / (Mathf.Tan(halfHorizontal) * 0.9f) - view.z);
            distance = Mathf.Max(distance, Mathf.Abs(view.y) / (Mathf.Tan(halfVertical) * 0.9f) - view.z);
        }
        position = bounds.center + lookDirection * (distance * PullbackScale);
    }

    public void Dispose()
    {
        // Only the first call restores anything; later calls return at this flag.
        if (disposed) return;
        disposed = true;
        if (boatCamera != null) boatCamera.SetActive(false);
        if (camera != null)
        {
            if (reframed)
            {
                camera.transform.SetPositionAndRotation(originalPosition, originalRotation);
                camera.Target = originalTarget;
                if (follow != null) follow.enabled = followEnabled;
                if (composer != null) composer.enabled = composerEnabled;
                camera.PreviousStateIsValid = false;
            }
            camera.Priority = priority;
            camera.enabled = wasEnabled;
        }
    }
}
