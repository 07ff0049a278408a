/*
 * Gives each entry in contacts its own child object carrying a ResourceGroundDirt with a minimum
 * cell radius of 0.8. It hands ResourceGroundDirt that entry's footprint in world space. During
 * play the pose is checked at most every 0.1 unscaled seconds, and footprints are recomputed only
 * when the world matrix has changed since the last refresh. Disabling marks every created owner as
 * not present.
 */
using UnityEngine;

[DisallowMultipleComponent]
public sealed class TentContactDirt : MonoBehaviour
{
    private GameObject[] owners;
    private Matrix4x4 previousPose;
    private float nextRefresh;

    public Contact[] contacts = System.Array.Empty<Contact>();

    [System.Serializable]
    public struct Contact
    {
        public string area;
        public Vector3 center;
        public Vector2 radius;
    }

    private void OnEnable()
    {
        if (Application.isPlaying) RefreshContacts();
    }

    private void LateUpdate()
    {
        if (!Application.isPlaying) return;
        if (Time.unscaledTime < nextRefresh) return;
        nextRefresh = Time.unscaledTime + .1f;
        if (previousPose != transform.localToWorldMatrix) RefreshContacts();
    }

    private void RefreshContacts()
    {
        // A new array is made whenever the contact count changes, so each slot of the new array
        // gets a fresh child on this pass.
        if (owners == null || owners.Length != contacts.Length) owners = new GameObject[contacts.Length];
        Matrix4x4 pose = transform.localToWorldMatrix;
        for (int index = 0; index < contacts.Length; index++)
        {
            if (owners[index] == null)
            {
                owners[index] = new GameObject("Tent dirt: " + contacts[index].area);
                owners[index].transform.SetParent(transform, false);
                owners[index].AddComponent<ResourceGroundDirt>().MinimumCellRadius = .8f;
            }
            Vector3 radiusA = pose.MultiplyVector(Vector3.right * contacts[index].radius.x);
            Vector3 radiusB = pose.MultiplyVector(Vector3.forward * contacts[index].radius.y);
            // Gives the world x and z half-widths of the ellipse after rotation and scale. For
            // example, radius (2, 1) with a 90 degree yaw gives radiusA (0,0,-2) and radiusB
            // (1,0,0), so the result is (1, 2).
            Vector2 radius = new Vector2(Mathf.Sqrt(radiusA.x * radiusA.x + radiusB.x * radiusB.x), Mathf.Sqrt(radiusA.z * radiusA.z + radiusB.z * radiusB.z));
            ResourceGroundDirt.SetFootprint(owners[index], pose.MultiplyPoint3x4(contacts[index].center), radius);
        }
        previousPose = pose;
    }

    private void OnDisable()
    {
        if (owners == null) return;
        foreach (GameObject owner in owners) if (owner != null) ResourceGroundDirt.SetPresent(owner, false);
    }
}
