/*
 * Builds, on demand, a screen-space overlay canvas with one text label and refreshes it every
 * frame from WalkieTalkieManager, CecilPhaseTwo, GuidedIslandProgression and CecilDemoGuidance.
 * SetVisible creates the single instance the first time it is shown, keeps it across scene loads,
 * and afterwards only activates or deactivates it. OnDestroy clears the static reference, so a
 * later SetVisible builds a new instance. Clock and CallName are static formatting helpers.
 */
using System;
using TMPro;
using UnityEngine;

/// <summary>
/// Developer overlay listing what Cecil's radio, activity, help and visit systems are waiting on;
/// toggled from the developer menu.
/// </summary>
public sealed class CecilCallMonitor : MonoBehaviour
{
    static CecilCallMonitor instance;
    TextMeshProUGUI label;

    public static bool Visible { get; private set; }

    public static void SetVisible(bool visible)
    {
        Visible = visible;
        // Hiding before the monitor was ever shown creates nothing.
        if (visible && instance == null)
        {
            var root = new GameObject("Cecil Call Monitor", typeof(RectTransform), typeof(Canvas));
            root.GetComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            // A sorting order of 500 draws this canvas above overlay canvases with a lower order.
            root.GetComponent<Canvas>().sortingOrder = 500;
            DontDestroyOnLoad(root);
            instance = root.AddComponent<CecilCallMonitor>();
        }
        if (instance != null) instance.gameObject.SetActive(visible);
    }

    void Awake()
    {
        var text = new GameObject("Monitor Text", typeof(RectTransform), typeof(TextMeshProUGUI));
        text.transform.SetParent(transform, false);
        var rect = (RectTransform)text.transform;
        // Anchored and pivoted at the top-left corner, inset 16 px from each edge.
        rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
        rect.anchoredPosition = new Vector2(16f, -16f);
        rect.sizeDelta = new Vector2(640f, 400f);
        label = text.GetComponent<TextMeshProUGUI>();
        label.fontSize = 16f;
        label.raycastTarget = false;
    }

    void OnDestroy() { if (instance == this) instance = null; }

    void Update()
    {
        // Objects are looked up every frame while the overlay is active. A missing system shows
        // its "unavailable" line instead of failing.
        var phaseTwo = FindAnyObjectByType<CecilPhaseTwo>();
        var journey = FindAnyObjectByType<GuidedIslandProgression>();
        label.text = string.Join("\n\n",
            WalkieTalkieManager.Instance != null ? WalkieTalkieManager.Instance.CallMonitorText : "RADIO: unavailable",
            phaseTwo != null ? phaseTwo.CallMonitorText : "ACTIVITY: unavailable",
            journey != null ? journey.CallMonitorText : "HELP: unavailable",
            CecilDemoGuidance.MonitorText);
    }

    /// <summary>Minutes and seconds, rounded up; zero or less reads 0:00.</summary>
    public static string Clock(float seconds)
    {
        // Example: 61.2 s rounds up to 62, giving "1:02"; −5 gives "0:00".
        int total = Mathf.Max(0, Mathf.CeilToInt(seconds));
        return total / 60 + ":" + (total % 60).ToString("00");
    }

    /// <summary>The activity title for a phase-two call, otherwise the id without its "Cecil." prefix.</summary>
    public static string CallName(string id)
    {
        if (string.IsNullOrEmpty(id)) return "None";
        var invitation = Array.Find(CecilPhaseTwo.Invitations, e => e.key == id);
        if (invitation != null) return invitation.title;
        // Example: "Cecil.Walk" becomes "Walk", since Substring(6) drops the six characters of
        // "Cecil.".
        return id.StartsWith("Cecil.", StringComparison.Ordinal) ? id.Substring(6) : id;
    }
}
