// Stand-in for UnityEngine (UI module: Canvas, CanvasGroup, CanvasRenderer, RectTransformUtility) and
// UnityEngine.UI (CanvasScaler, GraphicRaycaster): plain replacement so the game's scripts run without Unity.
using System.Collections.Generic;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's canvas classes so that scripts can run without Unity, and draws nothing.
    /// Canvases keep their settings. ForceUpdateCanvases runs once a frame after the first hook and
    /// rebuilds the meshes of dirty graphics. CanvasScaler sizes root canvases to the screen, and
    /// GraphicRaycaster reports the graphics under the pointer.
    /// </summary>
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    [System.Flags]
    public enum AdditionalCanvasShaderChannels { None = 0, TexCoord1 = 1, TexCoord2 = 2, TexCoord3 = 4, Normal = 8, Tangent = 16 }

    public sealed class Canvas : Behaviour
    {
        RenderMode m_RenderMode = RenderMode.ScreenSpaceOverlay;
        internal override void OnStandInAdded() { base.OnStandInAdded(); UnityEngine.EventSystems.UIBehaviour.EnsureRectTransform(this); }
        float m_ScaleFactor = 1f;
        public RenderMode renderMode { get => m_RenderMode; set => m_RenderMode = value; }
        public Camera worldCamera { get; set; }
        public float scaleFactor { get => m_ScaleFactor; set => m_ScaleFactor = Mathf.Max(0.0001f, value); }
        public float referencePixelsPerUnit { get; set; } = 100f;
        public bool pixelPerfect { get; set; }
        public bool overrideSorting { get; set; }
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public AdditionalCanvasShaderChannels additionalShaderChannels { get; set; }

        public bool isRootCanvas
        {
            get
            {
                for (var t = transform.parent; t != null; t = t.parent)
                    if (t.GetComponent<Canvas>() is Canvas c && c.enabled && c.gameObject.activeInHierarchy) return false;
                return true;
            }
        }

        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (var t = transform.parent; t != null; t = t.parent)
                    if (t.GetComponent<Canvas>() is Canvas c && c.enabled) root = c;
                return root;
            }
        }

        public delegate void WillRenderCanvases();
        static WillRenderCanvases s_WillRender;
        public static event WillRenderCanvases willRenderCanvases
        {
            add { CanvasUpdateLoop.Hook(); s_WillRender += value; }
            remove => s_WillRender -= value;
        }

        /// <summary>The canvas update Unity runs before drawing: raises willRenderCanvases, then builds the
        /// mesh of every active graphic whose vertices changed (texts lay themselves out here).</summary>
        public static void ForceUpdateCanvases()
        {
            s_WillRender?.Invoke();
            foreach (var g in new List<Graphic>(Graphic.s_Dirty))
            {
                if (g == null) { Graphic.s_Dirty.Remove(g); continue; }
                if (!g.isActiveAndEnabled) continue;
                try { g.RebuildIfDirty(); }
                catch (System.Exception e) { Graphic.s_Dirty.Remove(g); Debug.LogException(e); }
            }
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        float m_Alpha = 1f;
        public float alpha { get => m_Alpha; set => m_Alpha = Mathf.Clamp01(value); }
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    public sealed class CanvasRenderer : Component
    {
        Color m_Color = Color.white;
        Mesh m_Mesh;
        public bool cull { get; set; }
        public void SetColor(Color color) => m_Color = color;
        public Color GetColor() => m_Color;
        public void SetAlpha(float alpha) => m_Color.a = alpha;
        public float GetAlpha() => m_Color.a;

        /// <summary>This renderer's alpha times the alpha of the canvas groups above it.</summary>
        public float GetInheritedAlpha()
        {
            float a = m_Color.a;
            // Every enabled CanvasGroup up to the top of the hierarchy multiplies in. Unity stops
            // at a group with ignoreParentGroups set, and this stub's CanvasGroup has no such
            // property.
            for (var t = transform; t != null; t = t.parent)
                foreach (var g in t.GetComponents<CanvasGroup>())
                    if (g.enabled) a *= g.alpha;
            return a;
        }

        public void SetMesh(Mesh mesh) => m_Mesh = mesh;
        public Mesh GetMesh()
        {
            var g = GetComponent<Graphic>();
            if (g != null) g.RebuildIfDirty();
            return m_Mesh;
        }
        public void Clear() => m_Mesh = null;
    }

    public static class RectTransformUtility
    {
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
            => cam == null ? new Vector2(worldPoint.x, worldPoint.y) : (Vector2)cam.WorldToScreenPoint(worldPoint);

        public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
        {
            worldPoint = Vector2.zero;
            Ray ray = cam == null ? new Ray(new Vector3(screenPoint.x, screenPoint.y, -100f), Vector3.forward) : cam.ScreenPointToRay(screenPoint);
            var plane = new Plane(rect.rotation * Vector3.back, rect.position);
            // When Plane.Raycast fails because the plane lies behind the ray's start, this stub
            // still returns true with a point at the negative distance. Unity returns false
            // whenever Plane.Raycast fails.
            if (!plane.Raycast(ray, out float dist))
            {
                // A plane the ray runs along (or behind the camera) is not hit.
                if (Mathf.Abs(Vector3.Dot(ray.direction, plane.normal)) < 1e-6f) return false;
            }
            worldPoint = ray.GetPoint(dist);
            return true;
        }

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (!ScreenPointToWorldPointInRectangle(rect, screenPoint, cam, out Vector3 world)) return false;
            localPoint = rect.InverseTransformPoint(world);
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint)
            => RectangleContainsScreenPoint(rect, screenPoint, null);
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
            => rect != null && ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out Vector2 local) && rect.rect.Contains(local);

        public static Bounds CalculateRelativeRectTransformBounds(Transform trans) => CalculateRelativeRectTransformBounds(trans, trans);

        /// <summary>Bounds of every RectTransform under child (itself included), in root's local space.</summary>
        public static Bounds CalculateRelativeRectTransformBounds(Transform root, Transform child)
        {
            var rects = child.GetComponentsInChildren<RectTransform>(false);
            if (rects.Length == 0) return new Bounds(Vector3.zero, Vector3.zero);
            var min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            var max = new Vector3(float.MinValue, float.MinValue, float.MinValue);
            var corners = new Vector3[4];
            Matrix4x4 toLocal = root.worldToLocalMatrix;
            foreach (var r in rects)
            {
                r.GetWorldCorners(corners);
                foreach (var c in corners)
                {
                    Vector3 p = toLocal.MultiplyPoint3x4(c);
                    min = Vector3.Min(p, min);
                    max = Vector3.Max(p, max);
                }
            }
            var b = new Bounds(min, Vector3.zero);
            b.Encapsulate(max);
            return b;
        }
    }
}

namespace UnityEngine.UI
{
    /// <summary>Runs the canvas update once a frame, after LateUpdate, as Unity does before rendering.</summary>
    internal static class CanvasUpdateLoop
    {
        static bool s_Hooked;
        internal static void Hook()
        {
            if (s_Hooked) return;
            s_Hooked = true;
            UnityStandIn.Host.AfterLateUpdate += Canvas.ForceUpdateCanvases;
            UnityStandIn.Host.Resetting += () => Graphic.s_Dirty.Clear();
        }
    }

    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public enum ScreenMatchMode { MatchWidthOrHeight = 0, Expand = 1, Shrink = 2 }

        [SerializeField] ScaleMode m_UiScaleMode = ScaleMode.ConstantPixelSize;
        [SerializeField] float m_ScaleFactor = 1f;
        [SerializeField] Vector2 m_ReferenceResolution = new Vector2(800f, 600f);
        [SerializeField] ScreenMatchMode m_ScreenMatchMode = ScreenMatchMode.MatchWidthOrHeight;
        [SerializeField] float m_MatchWidthOrHeight;

        public ScaleMode uiScaleMode { get => m_UiScaleMode; set { m_UiScaleMode = value; Handle(); } }
        public float scaleFactor { get => m_ScaleFactor; set { m_ScaleFactor = Mathf.Max(0.01f, value); Handle(); } }
        public Vector2 referenceResolution { get => m_ReferenceResolution; set { m_ReferenceResolution = value; Handle(); } }
        public ScreenMatchMode screenMatchMode { get => m_ScreenMatchMode; set { m_ScreenMatchMode = value; Handle(); } }
        public float matchWidthOrHeight { get => m_MatchWidthOrHeight; set { m_MatchWidthOrHeight = value; Handle(); } }

        protected override void OnEnable() { base.OnEnable(); Handle(); }
        protected virtual void Update() => Handle();

        /// <summary>Sets the root canvas's scale factor from the screen size, and (screen-space overlay) sizes
        /// the canvas rect to the screen as Unity does.</summary>
        protected virtual void Handle()
        {
            var canvas = GetComponent<Canvas>();
            if (canvas == null || !canvas.isRootCanvas || canvas.renderMode == RenderMode.WorldSpace) return;
            float scale = m_ScaleFactor;
            var screen = new Vector2(Screen.width, Screen.height);
            // ConstantPhysicalSize, which in Unity scales by the screen's DPI, falls through here
            // to the plain scaleFactor, as ConstantPixelSize does.
            if (m_UiScaleMode == ScaleMode.ScaleWithScreenSize && m_ReferenceResolution.x > 0f && m_ReferenceResolution.y > 0f && screen.x > 0f && screen.y > 0f)
            {
                float w = screen.x / m_ReferenceResolution.x, h = screen.y / m_ReferenceResolution.y;
                switch (m_ScreenMatchMode)
                {
                    case ScreenMatchMode.Expand: scale = Mathf.Min(w, h); break;
                    case ScreenMatchMode.Shrink: scale = Mathf.Max(w, h); break;
                    default: scale = Mathf.Pow(2f, Mathf.Lerp(Mathf.Log(w, 2f), Mathf.Log(h, 2f), m_MatchWidthOrHeight)); break;
                }
            }
            canvas.scaleFactor = scale;
            if (canvas.renderMode == RenderMode.ScreenSpaceOverlay && transform is RectTransform rt && screen.x > 0f)
            {
                rt.anchorMin = rt.anchorMax = Vector2.zero;
                rt.pivot = new Vector2(0.5f, 0.5f);
                rt.sizeDelta = screen / scale;
                rt.localScale = new Vector3(scale, scale, scale);
                rt.position = new Vector3(screen.x * 0.5f, screen.y * 0.5f, 0f);
            }
        }
    }

    public class GraphicRaycaster : BaseRaycaster
    {
        Canvas canvas => GetComponent<Canvas>();

        public override Camera eventCamera
        {
            get
            {
                var c = canvas;
                if (c == null || c.renderMode == RenderMode.ScreenSpaceOverlay) return null;
                return c.worldCamera != null ? c.worldCamera : Camera.main;
            }
        }

        /// <summary>Adds every active raycast-target graphic of this canvas whose rect holds the pointer.</summary>
        public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
        {
            var c = canvas;
            if (c == null) return;
            var cam = eventCamera;
            var graphics = GetComponentsInChildren<Graphic>(false);
            int depth = 0;
            foreach (var g in graphics)
            {
                // Depth here is the graphic's place in hierarchy order, and skipped graphics are
                // counted too. Unity takes depth from the renderer's draw order and sorts hits
                // with the topmost first, which this stub does not do.
                depth++;
                if (!g.raycastTarget || !g.isActiveAndEnabled || g.canvasRenderer.cull) continue;
                if (g.canvas != c) continue;   // graphics under a nested canvas belong to that canvas's raycaster
                if (!RectTransformUtility.RectangleContainsScreenPoint(g.rectTransform, eventData.position, cam)) continue;
                if (!g.Raycast(eventData.position, cam)) continue;
                float distance = 0f;
                if (cam != null) distance = Vector3.Dot(g.transform.position - cam.transform.position, cam.transform.forward);
                resultAppendList.Add(new RaycastResult
                {
                    gameObject = g.gameObject, module = this, distance = distance, index = resultAppendList.Count,
                    depth = depth, sortingLayer = c.sortingLayerID, sortingOrder = c.sortingOrder,
                });
            }
        }
    }
}
