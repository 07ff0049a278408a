using UnityEngine;
using TMPro;

public class MapCompassLogic : MonoBehaviour
{
    public Transform player;
    public TextMeshProUGUI distanceLabel;
    private MapManager map;
    private Camera viewCamera;
    private Vector3 restingNeedleScale;
    private bool needleScaleApplied;

    public static MapCompassLogic Instance { get; private set; }

    private void Awake()
    {
        // A second compass disables itself so only the first sets Instance.
        if (Instance != null && Instance != this)
        {
            enabled = false;
            return;
        }
        Instance = this;
    }

    void OnEnable()
    {
        if (Instance == null)
            Instance = this;

        // Enlarge the needle while enabled; the resting scale is restored on disable.
        if (!needleScaleApplied)
        {
            restingNeedleScale = transform.localScale;
            transform.localScale = Vector3.Scale(restingNeedleScale, new Vector3(1.35f, 1.35f, 1f));
            needleScaleApplied = true;
        }
    }

    void OnDisable()
    {
        if (needleScaleApplied)
            transform.localScale = restingNeedleScale;
        needleScaleApplied = false;
    }

    void OnDestroy()
    {
        if (Instance == this)
            Instance = null;
    }

    void LateUpdate()
    {
        if (player == null)
            return;

        if (map == null)
            map = MapManager.Instance != null ? MapManager.Instance : FindAnyObjectByType<MapManager>();

        if (viewCamera == null)
            viewCamera = GetComponentInParent<Camera>();
        if (viewCamera == null)
            viewCamera = Camera.main;

        // Use the viewing camera's floor plane, falling back to the player when there is no camera.
        Transform planeSource = viewCamera != null ? viewCamera.transform : player;
        Vector3 viewForward = Vector3.ProjectOnPlane(planeSource.forward, Vector3.up);
        // Looking straight down leaves no horizontal forward, so the right vector crossed with up
        // stands in.
        if (viewForward.sqrMagnitude < 0.0001f)
            viewForward = Vector3.Cross(planeSource.right, Vector3.up);
        viewForward.Normalize();
        Vector3 viewRight = Vector3.Cross(Vector3.up, viewForward);

        // Default to forward if no route is loaded.
        Vector3 targetPos = Vector3.forward;
        // With no nav point, targetPos stays world forward, so the needle shows world north
        // relative to the view.
        if (map != null && map.currentNavPoint != null)
        {
            // Flatten the offset to the current navigation point onto the floor plane.
            targetPos = Vector3.ProjectOnPlane(
                map.currentNavPoint.transform.position - player.position, Vector3.up);
        }

        // Standing on the nav point would give an undefined angle, so the last heading is kept.
        if (targetPos.sqrMagnitude < 0.001f) return; // ✅ IGNORE MICRO MOVEMENTS

        // Express the destination in the viewer's own floor coordinates. A UI child
        // with a negative parent scale would otherwise mirror an absolute-angle needle.
        float parentSign = transform.parent != null &&
                           transform.parent.lossyScale.x * transform.parent.lossyScale.y < 0f
            ? -1f : 1f;
        float viewHorizontal = Vector3.Dot(targetPos, viewRight) * parentSign;
        float viewForwardAmount = Vector3.Dot(targetPos, viewForward);
        // Unity's UI Z rotation is counter-clockwise; the viewer-space angle therefore
        // needs a negated horizontal axis.
        float angle = Mathf.Atan2(-viewHorizontal, viewForwardAmount) * Mathf.Rad2Deg;
        transform.localEulerAngles = new Vector3(0, 0, angle); // ✅ 2D: spin around screen Z

    }
}
