/*
 * Shows a pause presentation that hides the gameplay HUD and other canvases, switches camera
 * blending and animators to unscaled time, replays the card animation and turns on an orbit camera
 * around the player. Show saves the HUD's CanvasGroup settings, the brain's IgnoreTimeScale and
 * each canvas it disables, and Hide puts them back. While showing, LateUpdate keeps the orbit
 * centred on the player and pulls the camera in front of obstacles. Awake and OnDisable both call
 * Hide, so the orbit starts off and disabling the component restores the HUD.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Unity.Cinemachine;

public sealed class PauseSleepPresentation : MonoBehaviour
{
    public Animator cardAnimator;
    public Transform menuContent;
    public GameObject orbitRoot;
    public Animator orbitAnimator;
    public CinemachineCamera orbitCamera;
    public CanvasGroup gameplayHUD;
    /// <summary>
    /// Show halves this before using it as the orbit animator speed; the default 100/60 gives about
    /// 0.83, and negative values clamp to 0.
    /// </summary>
    public float orbitPlaybackSpeed = 100f / 60f;
    /// <summary>
    /// Camera offset in orbit-local space, used by both Show and LateUpdate.
    /// </summary>
    public float radius = 8f, height = 6f;
    CinemachineBrain brain;
    bool previousIgnoreTimeScale;
    Transform player;
    TMP_Text dayLabel;
    readonly List<Canvas> hiddenCanvases = new List<Canvas>();
    /// <summary>
    /// Fixed buffer for the camera sphere cast; hits past 32 are dropped.
    /// </summary>
    readonly RaycastHit[] hits = new RaycastHit[32];
    float hudAlpha;
    bool hudBlocks;
    bool hudInteractable;
    bool showing;

    void Awake() { Hide(); }

    public void Show()
    {
        // The day label refreshes even when already showing; the rest runs once per Show/Hide pair
        // and needs a player.
        RefreshDayLabel();
        if (showing) return;
        player = playerMovement.Instance != null ? playerMovement.Instance.transform : null;
        if (player == null) return;
        showing = true;
        // With no HUD assigned, uses the canvas above the sleep manager's UI root, adding a
        // CanvasGroup if it has none.
        if (gameplayHUD == null && SleepManager.Instance != null && SleepManager.Instance.sleepUIRoot != null)
        {
            var hud = SleepManager.Instance.sleepUIRoot.GetComponentInParent<Canvas>();
            if (hud != null)
            {
                gameplayHUD = hud.GetComponent<CanvasGroup>();
                if (gameplayHUD == null) gameplayHUD = hud.gameObject.AddComponent<CanvasGroup>();
            }
        }
        if (gameplayHUD != null)
        {
            hudAlpha = gameplayHUD.alpha;
            hudBlocks = gameplayHUD.blocksRaycasts;
            hudInteractable = gameplayHUD.interactable;
            gameplayHUD.alpha = 0f;
            gameplayHUD.blocksRaycasts = false;
            gameplayHUD.interactable = false;
        }
        if (gameplayHUD != null) HideCanvas(gameplayHUD.GetComponent<Canvas>());
        if (systemManager.Instance != null && systemManager.Instance.heldCardMenu != null)
            HideCanvas(systemManager.Instance.heldCardMenu.GetComponentInParent<Canvas>());
        brain = Camera.main != null ? Camera.main.GetComponent<CinemachineBrain>() : null;
        // Camera blends then follow unscaled time; Hide restores the previous setting.
        if (brain != null) { previousIgnoreTimeScale = brain.IgnoreTimeScale; brain.IgnoreTimeScale = true; }
        if (cardAnimator != null)
        {
            cardAnimator.updateMode = AnimatorUpdateMode.UnscaledTime;
            // Rebind and Play from time 0 restart the card animation, and Update(0) applies its
            // first frame at once.
            cardAnimator.Rebind(); cardAnimator.Play(0, 0, 0); cardAnimator.Update(0);
        }
        // showing stays true when orbit pieces are missing, so Hide still restores the HUD.
        if (orbitRoot == null || orbitCamera == null || orbitAnimator == null) return;
        orbitRoot.transform.position = player.position + Vector3.up * 1.2f;
        // After the player's yaw, the -90 degree pitch maps local +Z to world up and local -Y to
        // the player's forward, placing the camera offset ahead of and above the player.
        orbitRoot.transform.rotation = Quaternion.Euler(0, player.eulerAngles.y, 0) * Quaternion.Euler(-90, 0, 0);
        orbitCamera.transform.localPosition = new Vector3(0, -radius, height);
        orbitCamera.transform.localRotation = Quaternion.LookRotation(-orbitCamera.transform.localPosition, Vector3.forward);
        orbitAnimator.updateMode = AnimatorUpdateMode.UnscaledTime;
        orbitAnimator.speed = Mathf.Max(0, orbitPlaybackSpeed) * 30f / 60f; orbitRoot.SetActive(true); orbitCamera.gameObject.SetActive(true);
        orbitAnimator.Rebind(); orbitAnimator.Play(0, 0, 0);
        orbitAnimator.Update(0);
    }

    public void RefreshDayLabel()
    {
        if (dayLabel == null && menuContent != null && menuContent.parent != null)
        {
            // Found once by this path under the card and cached; if it is absent the label is left
            // alone.
            var day = menuContent.parent.Find("Tape/Tape (7)/Text (TMP) (1)");
            if (day != null) dayLabel = day.GetComponent<TMP_Text>();
        }
        if (dayLabel != null)
            dayLabel.text = string.Format("DAY {0}", lightingManager.Instance != null ? lightingManager.Instance.GetCurrentDay() : 1);
    }

    void LateUpdate()
    {
        if (!showing || player == null || orbitRoot == null || orbitCamera == null) return;
        Vector3 target = player.position + Vector3.up * 1.2f;
        orbitRoot.transform.position = target;

        // The desired point follows the orbit animation through the camera's parent; the cast
        // starts height above the target.
        Vector3 desired = orbitCamera.transform.parent.TransformPoint(new Vector3(0, -radius, height));
        Vector3 from = target + Vector3.up * height;
        Vector3 delta = desired - from;
        float distance = delta.magnitude;
        // Triggers and the player's own colliders are ignored; each other hit pulls the camera to
        // 0.15 short of it, never nearer than 0.3. Example: a wall 4 units into a 10-unit cast
        // leaves the camera at 3.85.
        int count = Physics.SphereCastNonAlloc(from, .2f, delta.normalized, hits, distance, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < count; i++)
            if (!hits[i].collider.transform.IsChildOf(player))
                distance = Mathf.Min(distance, Mathf.Max(.3f, hits[i].distance - .15f));

        orbitCamera.transform.position = from + delta.normalized * distance;
        orbitCamera.transform.rotation = Quaternion.LookRotation(target - orbitCamera.transform.position, Vector3.up);
    }

    void HideCanvas(Canvas canvas)
    {
        // Skips missing, already disabled and own-child canvases, so Hide re-enables only canvases
        // this object turned off.
        if (canvas == null || !canvas.enabled || canvas.transform.IsChildOf(transform)) return;
        hiddenCanvases.Add(canvas); canvas.enabled = false;
    }

    public void Hide()
    {
        // Orbit objects are turned off even when not showing, which is how Awake starts them
        // hidden.
        if (orbitRoot != null) orbitRoot.SetActive(false);
        if (orbitCamera != null) orbitCamera.gameObject.SetActive(false);
        if (!showing) return;
        showing = false;
        if (orbitRoot != null) orbitRoot.SetActive(false);
        if (brain != null) brain.IgnoreTimeScale = previousIgnoreTimeScale;
        if (gameplayHUD != null)
        {
            gameplayHUD.alpha = hudAlpha;
            gameplayHUD.blocksRaycasts = hudBlocks;
            gameplayHUD.interactable = hudInteractable;
        }
        foreach (var canvas in hiddenCanvases) if (canvas != null) canvas.enabled = true;
        hiddenCanvases.Clear(); player = null;
    }

    void OnDisable() { Hide(); }
}
