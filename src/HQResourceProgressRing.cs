/*
 * Draws each resource badge of an HQ terminal as a ring mesh whose filled arc follows a slider's
 * normalized value, and turns the terminal's three slider holders into floating world-space
 * badges. Configure detaches the sliders' shared container, hides the old slider visuals and adds
 * a ring, background and icon to each holder, then places the container above the storage chest.
 * The controller it adds keeps that container pinned to the terminal through a terminal-local
 * anchor, turns it to face the main camera and bobs the badges. Badges are shown only while the
 * terminal's Outline child is active.
 */
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(CanvasRenderer))]
public sealed class HQResourceProgressRing : MaskableGraphic
{
    public Slider source;
    /// <summary>
    /// Starts at -1 so the first frame never matches a normalized value, which lies in 0..1, and
    /// the mesh is built once.
    /// </summary>
    float previous = -1f;

    void LateUpdate()
    {
        float value = source != null ? source.normalizedValue : 0f;
        // Rebuilding only on change avoids repopulating the mesh every frame; SetVerticesDirty
        // makes the graphic call OnPopulateMesh again.
        if (!Mathf.Approximately(previous, value))
        {
            previous = value;
            SetVerticesDirty();
        }
    }

    protected override void OnPopulateMesh(VertexHelper vh)
    {
        vh.Clear();
        // The full dark track is added first so the fill arc, added after it in the graphic's
        // color, draws on top.
        DrawArc(vh, 1f, new Color(0.24f, 0.18f, 0.12f, 0.70f));
        DrawArc(vh, source != null ? source.normalizedValue : 0f, color);
    }

    void DrawArc(VertexHelper vh, float amount, Color tint)
    {
        // An empty slider adds no fill triangles, leaving just the track.
        if (amount <= 0f) return;
        Rect rect = GetPixelAdjustedRect();
        float outer = Mathf.Min(rect.width, rect.height) * 0.5f;
        // The band is the outer 16% of the radius: a 60 by 60 rect gives outer 30 and inner 25.2.
        float inner = outer * 0.84f;
        // Segment count scales with the arc: a full ring uses 96 quads, amount 0.25 uses 24, and
        // any tiny positive amount still gets 1.
        int segments = Mathf.Max(1, Mathf.CeilToInt(96f * amount));
        for (int i = 0; i < segments; i++)
        {
            // Angles start at the top (pi/2) and decrease, so the fill grows clockwise; each
            // segment covers amount/segments of a full turn.
            float a0 = Mathf.PI * 0.5f - Mathf.PI * 2f * amount * i / segments;
            float a1 = Mathf.PI * 0.5f - Mathf.PI * 2f * amount * (i + 1) / segments;
            Vector2 d0 = new(Mathf.Cos(a0), Mathf.Sin(a0));
            Vector2 d1 = new(Mathf.Cos(a1), Mathf.Sin(a1));
            // The base index is read before adding the quad's four vertices so both triangles
            // point at this quad.
            int v = vh.currentVertCount;
            vh.AddVert(rect.center + d0 * inner, tint, Vector2.zero);
            vh.AddVert(rect.center + d0 * outer, tint, Vector2.zero);
            vh.AddVert(rect.center + d1 * outer, tint, Vector2.zero);
            vh.AddVert(rect.center + d1 * inner, tint, Vector2.zero);
            vh.AddTriangle(v, v + 1, v + 2);
            vh.AddTriangle(v, v + 2, v + 3);
        }
    }
}

public sealed class HQTerminalProgressUI : MonoBehaviour
{
    [SerializeField] HQUpgradeTerminal owner;
    [SerializeField] Vector3 ownerLocalAnchor;
    [SerializeField] RectTransform[] alertRoots = new RectTransform[3];
    [SerializeField] Vector3[] restingPositions = new Vector3[3];
    Transform interactionOutline;

    public static void Configure(HQUpgradeTerminal terminal)
    {
        // Fixed order logs, coal, coins: the index picks each badge's color and its horizontal
        // slot.
        Slider[] sliders = { terminal.logsSlider, terminal.coalSlider, terminal.coinsSlider };
        if (sliders[0] == null) return;
        // The logs slider's grandparent is taken as the container holding all three slider
        // holders.
        Transform root = sliders[0].transform.parent.parent;
        for (int i = 0; i < sliders.Length; i++)
        {
            if (sliders[i] == null) continue;
            // Runs on every call, so rings made by an earlier call get their colors reapplied.
            HQResourceProgressRing ring = sliders[i].transform.parent.GetComponentInChildren<HQResourceProgressRing>(true);
            if (ring != null) ring.color = ResourceColor(i);
        }
        // Detaching keeps the world pose; LateUpdate then follows the terminal through
        // ownerLocalAnchor.
        if (root.parent != null) root.SetParent(null, true);
        root.localScale = Vector3.one;
        root.gameObject.SetActive(true);
        Material progressMaterial = Resources.Load<Material>("UI/HQProgressOverlay");
        foreach (var graphic in root.GetComponentsInChildren<Graphic>(true))
        {
            if (progressMaterial != null) graphic.material = progressMaterial;
            if (graphic.GetComponent<DialogueArtworkNightTint>() == null)
                graphic.gameObject.AddComponent<DialogueArtworkNightTint>();
        }
        // Bounds start from the first renderer, not an empty box, so the world origin is not
        // pulled in; the container sits 1.6 units above the top center.
        Transform storageModel = terminal.transform.Find("StorageChest/AnimLayer/Model/Body");
        if (storageModel != null)
        {
            MeshRenderer[] renderers = storageModel.GetComponentsInChildren<MeshRenderer>(true);
            if (renderers.Length > 0)
            {
                Bounds bounds = renderers[0].bounds;
                foreach (var renderer in renderers) bounds.Encapsulate(renderer.bounds);
                root.position = new Vector3(bounds.center.x, bounds.max.y + 1.6f, bounds.center.z);
            }
        }
        HQTerminalProgressUI controller = root.GetComponent<HQTerminalProgressUI>();
        // An existing controller means the badges were built already, so only the owner and anchor
        // are rebound and no second ring is created.
        if (controller != null)
        {
            controller.owner = terminal;
            controller.ownerLocalAnchor = terminal.transform.InverseTransformPoint(root.position);
            controller.UpdateVisibility();
            return;
        }
        HorizontalLayoutGroup layout = root.GetComponent<HorizontalLayoutGroup>();
        // Disabled so the layout group does not overwrite the hand-set slot positions below.
        if (layout != null) layout.enabled = false;
        HQTerminalProgressUI progress = root.gameObject.AddComponent<HQTerminalProgressUI>();
        progress.owner = terminal;
        progress.ownerLocalAnchor = terminal.transform.InverseTransformPoint(root.position);
        for (int i = 0; i < sliders.Length; i++)
        {
            Slider slider = sliders[i];
            if (slider == null || slider.transform.parent is not RectTransform parent) continue;
            parent.pivot = parent.anchorMin = parent.anchorMax = new Vector2(0.5f, 0.5f);
            parent.sizeDelta = new Vector2(64f, 64f);
            // Slots fall at x = -1.5, 0 and 1.5 for indexes 0, 1 and 2.
            parent.anchoredPosition3D = new Vector3((i - 1) * 1.5f, 0f, 0f);
            progress.alertRoots[i] = parent;
            // Saved as the base that LateUpdate bobs around and OnDisable restores.
            progress.restingPositions[i] = parent.anchoredPosition3D;
            parent.localScale = Vector3.one * 0.02f;
            parent.localRotation = Quaternion.identity;
            slider.interactable = false;
            foreach (var camera in slider.GetComponentsInChildren<FaceCamera>(true)) camera.enabled = false;
            // Every image under the slider is hidden; the ring replaces the slider's own fill.
            foreach (var image in slider.GetComponentsInChildren<Image>(true)) image.enabled = false;
            Image background = parent.Find("Background")?.GetComponent<Image>();
            if (background != null)
            {
                Place(background.rectTransform, 64f);
                background.color = new Color(0.16f, 0.12f, 0.08f, 0.72f);
                background.raycastTarget = false;
            }
            GameObject ringObject = new("Resource Progress Ring", typeof(RectTransform), typeof(CanvasRenderer), typeof(HQResourceProgressRing));
            ringObject.transform.SetParent(parent, false);
            HQResourceProgressRing ring = ringObject.GetComponent<HQResourceProgressRing>();
            ringObject.AddComponent<DialogueArtworkNightTint>();
            if (progressMaterial != null) ring.material = progressMaterial;
            ring.source = slider;
            ring.color = ResourceColor(i);
            ring.raycastTarget = false;
            // The 60-unit ring sits inside the 64-unit background, and the 36-unit icon sits
            // within the ring.
            Place(ring.rectTransform, 60f);
            Image icon = parent.Find("Icon")?.GetComponent<Image>();
            if (icon != null)
            {
                Place(icon.rectTransform, 36f);
                icon.preserveAspect = true;
                icon.raycastTarget = false;
                // The icon moves after the ring, which was appended last, so it draws above the
                // fill.
                icon.transform.SetAsLastSibling();
            }
        }
        progress.UpdateVisibility();
    }

    void UpdateVisibility()
    {
        if (interactionOutline == null && owner != null) interactionOutline = owner.transform.Find("Outline");
        // Each call clears or sets visibility from the terminal and its Outline child being active
        // in the hierarchy.
        bool show = owner != null && owner.gameObject.activeInHierarchy && interactionOutline != null && interactionOutline.gameObject.activeInHierarchy;
        // SetActive is called only when the state differs, so unchanged frames do nothing.
        foreach (RectTransform root in alertRoots) if (root != null && root.gameObject.activeSelf != show) root.gameObject.SetActive(show);
    }

    static Color ResourceColor(int index)
    {
        // Index 0 and 1 get their own colors; every other index gets the third.
        return index == 0 ? new Color(0.44f, 0.76f, 0.36f, 1f) : index == 1 ? new Color(0.48f, 0.68f, 0.84f, 1f) : new Color(0.93f, 0.72f, 0.34f, 1f);
    }

    static void Place(RectTransform rect, float size)
    {
        // Centers the rect on its parent with identity scale and rotation and makes it a square of
        // the given size.
        rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.anchoredPosition3D = Vector3.zero;
        rect.localScale = Vector3.one;
        rect.localRotation = Quaternion.identity;
        rect.sizeDelta = Vector2.one * size;
    }

    void LateUpdate()
    {
        // The container no longer has the terminal as a parent, so it is removed here once the
        // terminal is gone.
        if (owner == null) { Destroy(gameObject); return; }
        transform.position = owner.transform.TransformPoint(ownerLocalAnchor);
        Camera cam = Camera.main;
        UpdateVisibility();
        if (cam != null) transform.rotation = cam.transform.rotation;
        for (int i = 0; i < alertRoots.Length; i++)
        {
            if (alertRoots[i] == null) continue;
            // Periods of 2.8, 3.2 and 3.6 seconds with phases 0, 120 and 240 degrees keep the
            // badges out of step; the swing is 0.065 units either way.
            float period = 2.8f + i * 0.4f;
            float phase = i * Mathf.PI * 2f / 3f;
            float offset = Mathf.Sin(Time.time * Mathf.PI * 2f / period + phase) * 0.065f;
            alertRoots[i].anchoredPosition3D = restingPositions[i] + Vector3.up * offset;
        }
    }

    void OnDisable()
    {
        // Puts the badges back at rest so a disabled container does not keep a mid-bob offset.
        for (int i = 0; i < alertRoots.Length; i++)
            if (alertRoots[i] != null) alertRoots[i].anchoredPosition3D = restingPositions[i];
    }
}
