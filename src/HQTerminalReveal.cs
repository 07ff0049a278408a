/*
 * Shows a short camera shot that frames an HQ terminal and a character transform, then hands
 * control back. Play creates a child object with a Cinemachine camera and asks Frame to place it.
 * If framing works, Play raises the camera's priority, turns off player looking, hides the HUD and
 * starts the Hold coroutine. Hold waits for the camera to arrive, holds the shot, turns it off,
 * waits again and calls Finish. Finish and OnDestroy share the hidHud, blend and completed fields,
 * so the HUD, look state and callback are restored and fired at most once, whichever runs first.
 */
using System;
using System.Collections;
using Unity.Cinemachine;
using UnityEngine;

/// <summary>Optional final camera framing a new HQ terminal introduction.</summary>
public sealed class HQTerminalReveal : MonoBehaviour
{
    /// <summary>
    /// The hold is waited with WaitForSecondsRealtime, so a paused or scaled Time.timeScale does
    /// not stretch it.
    /// </summary>
    public const float HoldSeconds = 3f;
    GameObject shot;
    Action completed;
    /// <summary>
    /// Set only when Play actually hid the HUD, so Finish and OnDestroy never show a HUD they did
    /// not hide.
    /// </summary>
    bool hidHud;
    RevealCameraBlend blend;
    TerrainSafeCameraBlend terrainBlend;
    /// <summary>
    /// Player's CanLook value before the shot; ReleaseBlend writes it back only while blend is
    /// non-null.
    /// </summary>
    bool canLook;

    /// <summary>
    /// Returns null when framing fails; in that case Finish has already run, so onComplete fires at
    /// once and the new object is destroyed.
    /// </summary>
    public static HQTerminalReveal Play(Transform owner, HQUpgradeTerminal terminal, Transform cecil, Action onComplete)
    {
        var root = new GameObject("HQ Terminal Introduction");
        root.transform.SetParent(owner, false);
        var reveal = root.AddComponent<HQTerminalReveal>();
        reveal.completed = onComplete;
        reveal.shot = new GameObject("HQ Terminal Reveal Camera", typeof(CinemachineCamera));
        reveal.shot.transform.SetParent(root.transform, false);
        var camera = reveal.shot.GetComponent<CinemachineCamera>();
        Bounds bounds;
        // With no main camera the aspect falls back to 16:9 (1.7777778).
        if (!Frame(camera, terminal, cecil, Camera.main != null ? Camera.main.aspect : 1.7777778f, out bounds))
        {
            reveal.Finish();
            return null;
        }

        // Cinemachine goes live on the highest-priority camera, so 100 pulls the view onto this
        // shot over cameras with lower priority.
        camera.Priority = 100;
        reveal.blend = new RevealCameraBlend(camera, 1f);
        reveal.terrainBlend = new TerrainSafeCameraBlend(camera, 1f);
        if (playerMovement.Instance != null)
        {
            reveal.canLook = playerMovement.Instance.CanLook;
            playerMovement.Instance.CanLook = false;
        }

        if (HUDLogic.Instance != null)
        {
            HUDLogic.Instance.HideAllHUD();
            reveal.hidHud = true;
        }
        // Outside play mode no coroutine starts, so the shot stays until something destroys it.
        if (Application.isPlaying)
            reveal.StartCoroutine(reveal.Hold());
        return reveal;
    }

    /// <summary>
    /// Builds world bounds from the renderers of the terminal's "StorageChest" and "Sign parent"
    /// children and of cecil. It then aims the camera at an angle to the sign's facing and backs it
    /// off until the bounds fill about 75% of the view. Returns false without moving the camera
    /// when an argument is null or no renderer qualifies.
    /// </summary>
    public static bool Frame(CinemachineCamera camera, HQUpgradeTerminal terminal, Transform cecil, float aspect, out Bounds bounds)
    {
        bounds = new Bounds();
        if (camera == null || terminal == null || cecil == null)
            return false;
        // bounds starts as a zero box at the origin, so found marks whether a real corner has
        // seeded it yet; encapsulating before that would drag the origin in.
        bool found = false;
        AddBounds(terminal.transform.Find("StorageChest"), ref bounds, ref found);
        var sign = terminal.transform.Find("Sign parent");
        AddBounds(sign, ref bounds, ref found);
        AddBounds(cecil, ref bounds, ref found);
        if (!found)
            return false;
        var head = Array.Find(cecil.GetComponentsInChildren<Transform>(true), t => t.name == "Head");
        // Character height is head height above cecil plus 0.4, clamped to 2.5–6. For example, a
        // head 1.8 above gives 2.2, which is clamped to 2.5. With no "Head" child the height is
        // 3.5.
        float height = head != null ? Mathf.Clamp(head.position.y - cecil.position.y + 0.4f, 2.5f, 6f) : 3.5f;
        // Centred half the height up, so the box runs from cecil's feet to the top of the head,
        // 1.8 wide.
        bounds.Encapsulate(new Bounds(cecil.position + Vector3.up * (height * 0.5f), new Vector3(1.8f, height, 1.8f)));
        bounds.Encapsulate(new Bounds(terminal.transform.position + Vector3.up * 1.25f, new Vector3(2.5f, 2.5f, 2.5f)));

        var facing = Vector3.ProjectOnPlane(sign != null ? sign.forward : Vector3.left, Vector3.up).normalized;
        // A sign facing straight up or down projects to a near-zero vector that normalizes to
        // zero, so the facing falls back to world left.
        if (facing.sqrMagnitude < 0.5f)
            facing = Vector3.left;
        facing = Quaternion.AngleAxis(-30f, Vector3.up) * facing;
        // The camera looks back against the rotated facing and tilts slightly down. Because it is
        // later placed behind bounds.center along this forward, it ends up on the side the sign
        // faces.
        var rotation = Quaternion.LookRotation(-facing + Vector3.down * 0.2f, Vector3.up);
        var right = rotation * Vector3.right;
        var up = rotation * Vector3.up;
        var forward = rotation * Vector3.forward;
        var extents = bounds.extents;
        // Dotting an axis's absolute components with the box extents gives the box's half-size
        // along that camera axis, whatever its rotation.
        float halfWidth = Vector3.Dot(Abs(right), extents);
        float halfHeight = Vector3.Dot(Abs(up), extents);
        float halfDepth = Vector3.Dot(Abs(forward), extents);
        var lens = camera.Lens;
        lens.FieldOfView = 48f;
        camera.Lens = lens;
        float tan = Mathf.Tan(lens.FieldOfView * Mathf.Deg2Rad * 0.5f);
        // With FOV 48, tan ≈ 0.445. For halfHeight 2, halfWidth 3, aspect 1.78 and halfDepth 1,
        // the vertical fit is 2/0.334 ≈ 5.99 and the horizontal fit is 3/0.594 ≈ 5.05. Taking the
        // larger plus depth gives ≈ 6.99. Distance is never below 4, and aspect is floored at 0.5.
        float distance = Mathf.Max(4f, Mathf.Max(halfHeight / (tan * 0.75f), halfWidth / (tan * Mathf.Max(0.5f, aspect) * 0.75f)) + halfDepth);
        // With no Follow or LookAt target, nothing drives the camera away from the pose set on the
        // next line.
        camera.Follow = null;
        camera.LookAt = null;
        camera.transform.SetPositionAndRotation(bounds.center - forward * distance, rotation);
        return true;
    }

    static Vector3 Abs(Vector3 value) => new Vector3(Mathf.Abs(value.x), Mathf.Abs(value.y), Mathf.Abs(value.z));

    /// <summary>
    /// Skips disabled or inactive renderers, names containing "outline", and anything other than
    /// mesh or skinned-mesh renderers. It also skips near-empty bounds, boxes whose scaled diagonal
    /// exceeds 20 units (sqrMagnitude over 400), and centres more than 20 units from subject, so a
    /// stray child cannot blow up the framing.
    /// </summary>
    static void AddBounds(Transform subject, ref Bounds bounds, ref bool found)
    {
        if (subject == null)
            return;
        foreach (var renderer in subject.GetComponentsInChildren<Renderer>(true))
        {
            if (!renderer.enabled || !renderer.gameObject.activeInHierarchy || renderer.name.IndexOf("outline", StringComparison.OrdinalIgnoreCase) >= 0)
                continue;
            Bounds local;
            if (renderer is SkinnedMeshRenderer)
                local = renderer.localBounds;
            else if (renderer is MeshRenderer)
                local = renderer.localBounds;
            else
                continue;
            var scale = Vector3.Scale(local.size, renderer.transform.lossyScale);
            if (local.size.sqrMagnitude < 0.0001f || scale.sqrMagnitude > 400f ||
                Vector3.Distance(renderer.transform.TransformPoint(local.center), subject.position) > 20f)
                continue;
            // Each bit of i picks the sign on one axis; i = 5 (binary 101) is +x, −y, +z.
            // Transforming all 8 corners keeps rotated renderers fully enclosed.
            for (int i = 0; i < 8; i++)
            {
                var local_corner = local.center + Vector3.Scale(local.extents, new Vector3(
                    (i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                var corner = renderer.transform.TransformPoint(local_corner);
                if (!found)
                {
                    bounds = new Bounds(corner, Vector3.zero);
                    found = true;
                }
                else
                    bounds.Encapsulate(corner);
            }
        }
    }

    IEnumerator Hold()
    {
        var camera = shot.GetComponent<CinemachineCamera>();
        // If the camera has not arrived after this wait, the shot ends at once without the hold.
        yield return RevealCameraBlend.WaitForArrival(camera);
        if (!RevealCameraBlend.HasArrived(camera))
        {
            Finish();
            yield break;
        }
        yield return new WaitForSecondsRealtime(HoldSeconds);
        // Turning the shot off lets Cinemachine blend back to the previous camera before Finish
        // runs.
        shot.SetActive(false);
        yield return RevealCameraBlend.Wait(camera);
        Finish();
    }

    void Finish()
    {
        if (shot != null)
            shot.SetActive(false);
        ReleaseBlend();
        if (hidHud && HUDLogic.Instance != null)
            HUDLogic.Instance.ShowAllHUD();
        hidHud = false;
        // completed is cleared before the call, so a callback that destroys this object cannot
        // make OnDestroy fire it a second time.
        var next = completed;
        completed = null;
        next?.Invoke();
        // Destroy is not permitted outside play mode, so edit-mode use needs DestroyImmediate.
        if (Application.isPlaying)
            Destroy(gameObject);
        else
            DestroyImmediate(gameObject);
    }

    /// <summary>
    /// Handles destruction from outside, such as the owner being destroyed, by restoring the HUD
    /// and look state and still firing the callback once.
    /// </summary>
    void OnDestroy()
    {
        ReleaseBlend();
        if (hidHud && HUDLogic.Instance != null)
            HUDLogic.Instance.ShowAllHUD();
        var next = completed;
        completed = null;
        next?.Invoke();
    }

    /// <summary>
    /// Nulling blend after the restore makes repeat calls harmless; Finish followed by OnDestroy
    /// restores CanLook only once.
    /// </summary>
    void ReleaseBlend()
    {
        terrainBlend?.Dispose();
        terrainBlend = null;
        if (blend == null)
            return;
        blend.Dispose();
        blend = null;
        if (playerMovement.Instance != null)
            playerMovement.Instance.CanLook = canLook;
    }
}
