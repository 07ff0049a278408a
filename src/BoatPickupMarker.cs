/*
 * Floats a bobbing "!" above this object's collider while it can be picked up. The sign faces the
 * camera and is hidden when the object is carried, when its collider is off, or when the
 * RaycastShowAlert's blockCabinPackItems flag is set. The references are looked up once in Start.
 * The marker is created lazily on the first frame it is needed and is destroyed with this
 * component.
 */
using UnityEngine;
using TMPro;

[DisallowMultipleComponent]
public class BoatPickupMarker : MonoBehaviour
{
    private GameObject marker;
    private Collider pickupCollider;
    private RaycastShowAlert interaction;
    private PushPullLogic carry;
    private Camera viewCamera;

    private void Start()
    {
        pickupCollider = GetComponent<Collider>();
        interaction = Object.FindAnyObjectByType<RaycastShowAlert>();
        carry = Object.FindAnyObjectByType<PushPullLogic>();
        viewCamera = Camera.main;
    }

    private void LateUpdate()
    {
        // Counts as carried when PushPullLogic holds this object or one of its ancestors.
        bool isCarrying = carry != null && carry.pickedup && carry.objTransform != null
            && (carry.objTransform == transform || transform.IsChildOf(carry.objTransform));
        if (interaction == null || interaction.blockCabinPackItems
            || pickupCollider == null || !pickupCollider.enabled || isCarrying)
        {
            if (marker != null) marker.SetActive(false);
            return;
        }

        // Camera.main is retried because it may not exist yet at Start.
        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null) return;
        if (marker == null) CreateMarker();
        marker.SetActive(true);

        Bounds bounds = pickupCollider.bounds;
        // Sits 0.42 above the collider top and bobs ±0.045 with sin(2t), a full cycle taking about
        // 3.14 seconds.
        marker.transform.position = new Vector3(
            bounds.center.x,
            bounds.max.y + 0.42f + Mathf.Sin(Time.time * 2f) * 0.045f,
            bounds.center.z);
        // Copying the camera rotation keeps the text parallel to the screen.
        marker.transform.rotation = viewCamera.transform.rotation;
    }

    private void CreateMarker()
    {
        // The marker is a root object, not a child, so LateUpdate positions it every frame and
        // OnDestroy must remove it.
        marker = new GameObject("Boat Pickup !");
        marker.hideFlags = HideFlags.DontSave;
        TextMeshPro text = marker.AddComponent<TextMeshPro>();
        text.text = "!";
        text.fontSize = 6f;
        text.alignment = TextAlignmentOptions.Center;
        text.color = new Color(1f, 0.86f, 0.46f);
        text.rectTransform.sizeDelta = new Vector2(.8f, 1f);
        text.outlineColor = new Color(0.22f, 0.13f, 0.06f);
        text.outlineWidth = 0.18f;
        text.raycastTarget = false;
        text.GetComponent<MeshRenderer>().shadowCastingMode =
            UnityEngine.Rendering.ShadowCastingMode.Off;
    }

    /// <summary>
    /// Hides the marker because LateUpdate no longer runs to manage it.
    /// </summary>
    private void OnDisable()
    {
        if (marker != null) marker.SetActive(false);
    }

    private void OnDestroy()
    {
        if (marker != null) Destroy(marker);
    }
}
