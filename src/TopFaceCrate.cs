using UnityEngine;

public class TopFaceCrate : MonoBehaviour
{
    public GameObject icon;
    public float offset = 0.6f; // Distance above the top face

    private Camera _cam;

    void Start()
    {
        // Cached once; re-fetched in LateUpdate if there was no main camera yet.
        _cam = Camera.main;
    }

    /// <summary>
    /// LateUpdate runs after movement so the icon follows the crate's final position for the frame.
    /// </summary>
    void LateUpdate()
    {
        // Safety check if icon isn’t assigned or no camera exists
        if (icon == null)
        {
            return;
        }

        if (_cam == null)
        {
            _cam = Camera.main;
        }

        if (_cam == null)
        {
            return;
        }

        // Get the crate’s height (its local scale on Y)
        float crateHeight = transform.localScale.y * 0.5f;

        // Position the icon above the crate’s top face
        icon.transform.position = transform.position + Vector3.up * (crateHeight + offset);

        // Fix so the icon always faces the camera
        icon.transform.rotation = _cam.transform.rotation;
    }
}
