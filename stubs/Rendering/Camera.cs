// Stand-in for UnityEngine (camera and lighting modules): plain replacement so the game's scripts run without Unity.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum TransparencySortMode { Default, Perspective, Orthographic, CustomAxis }

    public class Camera : Behaviour
    {
        static readonly List<Camera> all = new List<Camera>();
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull;

        public float fieldOfView = 60f, orthographicSize = 5f, nearClipPlane = 0.3f, farClipPlane = 1000f, depth;
        public bool orthographic;
        public int cullingMask = -1;
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public Color backgroundColor = new Color(0.19f, 0.3f, 0.47f, 0f);
        public RenderTexture targetTexture;
        public Rect rect = new Rect(0, 0, 1, 1);
        public TransparencySortMode transparencySortMode;
        float? aspectOverride;

        static Camera() { UnityStandIn.Host.Resetting += () => all.Clear(); RenderLoop.Hook(); }
        internal override void OnStandInAdded() { base.OnStandInAdded(); if (!all.Contains(this)) all.Add(this); }
        internal override void OnStandInDestroyed() { all.Remove(this); base.OnStandInDestroyed(); }
        internal static IEnumerable<Camera> Enabled()
        {
            foreach (var c in all.ToArray()) if (c != null && c.isActiveAndEnabled) yield return c;
        }

        public static Camera main
        {
            get { foreach (var c in Enabled()) if (c.CompareTag("MainCamera")) return c; return null; }
        }
        /// <summary>
        /// Always the same camera as main in this stub, unlike Unity, where Camera.current is the
        /// camera being rendered and is null outside rendering callbacks.
        /// </summary>
        public static Camera current => main;
        public static Camera[] allCameras => new List<Camera>(Enabled()).ToArray();
        public static int allCamerasCount => allCameras.Length;
        public static int GetAllCameras(Camera[] cameras)
        {
            int n = 0;
            foreach (var c in Enabled()) { if (n >= cameras.Length) break; cameras[n++] = c; }
            return n;
        }

        public int pixelWidth => targetTexture != null ? targetTexture.width : Mathf.Max(1, Mathf.RoundToInt(rect.width * Screen.width));
        public int pixelHeight => targetTexture != null ? targetTexture.height : Mathf.Max(1, Mathf.RoundToInt(rect.height * Screen.height));
        public Rect pixelRect
        {
            get
            {
                float w = targetTexture != null ? targetTexture.width : Screen.width, h = targetTexture != null ? targetTexture.height : Screen.height;
                return new Rect(rect.x * w, rect.y * h, rect.width * w, rect.height * h);
            }
            set
            {
                float w = targetTexture != null ? targetTexture.width : Screen.width, h = targetTexture != null ? targetTexture.height : Screen.height;
                rect = new Rect(value.x / w, value.y / h, value.width / w, value.height / h);
            }
        }
        public float aspect { get => aspectOverride ?? (float)pixelWidth / pixelHeight; set => aspectOverride = value; }
        /// <summary>
        /// Does nothing in this stub and no pixels are ever drawn, unlike Unity, where Render draws
        /// the camera's view immediately.
        /// </summary>
        public void Render() { }

        // Camera space here: x right, y up, z forward (distance in front of the camera).
        Vector3 ToLocal(Vector3 world) => Quaternion.Inverse(transform.rotation) * (world - transform.position);
        Vector3 ToWorld(Vector3 local) => transform.position + transform.rotation * local;
        float HalfHeightAt(float z) => orthographic ? orthographicSize : Mathf.Max(z, 1e-6f) * Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var p = ToLocal(position);
            float hh = orthographic ? orthographicSize : Mathf.Abs(p.z) * Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            if (hh < 1e-6f) hh = 1e-6f;
            if (!orthographic && p.z < 0) hh = -hh;
            return new Vector3(0.5f + 0.5f * p.x / (hh * aspect), 0.5f + 0.5f * p.y / hh, p.z);
        }
        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            float hh = HalfHeightAt(position.z);
            return ToWorld(new Vector3((position.x - 0.5f) * 2f * hh * aspect, (position.y - 0.5f) * 2f * hh, position.z));
        }
        public Vector3 WorldToScreenPoint(Vector3 position) => ViewportToScreenPoint(WorldToViewportPoint(position));
        public Vector3 ScreenToWorldPoint(Vector3 position) => ViewportToWorldPoint(ScreenToViewportPoint(position));
        public Vector3 ViewportToScreenPoint(Vector3 p) { var r = pixelRect; return new Vector3(r.x + p.x * r.width, r.y + p.y * r.height, p.z); }
        public Vector3 ScreenToViewportPoint(Vector3 p) { var r = pixelRect; return new Vector3((p.x - r.x) / r.width, (p.y - r.y) / r.height, p.z); }
        public Ray ViewportPointToRay(Vector3 p)
        {
            var near = ViewportToWorldPoint(new Vector3(p.x, p.y, nearClipPlane));
            var dir = orthographic ? transform.forward : (near - transform.position).normalized;
            return new Ray(near, dir);
        }
        public Ray ScreenPointToRay(Vector3 p) => ViewportPointToRay(ScreenToViewportPoint(p));
    }

    // Runs the per-frame "render" callbacks after LateUpdate (after Cinemachine's brains have placed their cameras).
    internal static class RenderLoop
    {
        static bool hooked;
        internal static event Action BeforeRender;
        internal static void Hook()
        {
            if (hooked) return; hooked = true;
            UnityStandIn.Host.AfterLateUpdate += () =>
            {
                BeforeRender?.Invoke();
                var cams = new List<Camera>(Camera.Enabled());
                cams.Sort((a, b) => a.depth.CompareTo(b.depth));
                var ctx = new ScriptableRenderContext();
                RenderPipelineManager.RaiseContext(ctx, cams);
                foreach (var c in cams)
                {
                    if (c == null || !c.isActiveAndEnabled) continue;
                    RenderPipelineManager.RaiseCamera(ctx, c);
                    RenderPipelineManager.Each(Camera.onPreCull, h => h(c));
                }
            };
        }
    }

    public enum LightType { Spot, Directional, Point, Area, Rectangle = 3, Disc, Pyramid, Box, Tube }
    public enum LightShadows { None, Hard, Soft }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float intensity = 1f, range = 10f, spotAngle = 30f, shadowStrength = 1f;
        public LightShadows shadows;
        public int cullingMask = -1;
    }

    public static class GeometryUtility
    {
        public static Plane[] CalculateFrustumPlanes(Camera camera) { var p = new Plane[6]; CalculateFrustumPlanes(camera, p); return p; }
        public static void CalculateFrustumPlanes(Camera camera, Plane[] planes)
        {
            var t = camera.transform; Vector3 pos = t.position, f = t.forward, r = t.right, u = t.up;
            float n = camera.nearClipPlane, fa = camera.farClipPlane;
            if (camera.orthographic)
            {
                float hh = camera.orthographicSize, hw = hh * camera.aspect;
                planes[0] = new Plane(r, pos - r * hw); planes[1] = new Plane(-r, pos + r * hw);
                planes[2] = new Plane(u, pos - u * hh); planes[3] = new Plane(-u, pos + u * hh);
            }
            else
            {
                float th = Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad), tw = th * camera.aspect;
                Vector3 dl = (f - r * tw), dr = (f + r * tw), dd = (f - u * th), du = (f + u * th);
                planes[0] = new Plane(Vector3.Cross(u, dl).normalized, pos);
                planes[1] = new Plane(Vector3.Cross(dr, u).normalized, pos);
                planes[2] = new Plane(Vector3.Cross(dd, r).normalized, pos);
                planes[3] = new Plane(Vector3.Cross(r, du).normalized, pos);
            }
            planes[4] = new Plane(f, pos + f * n); planes[5] = new Plane(-f, pos + f * fa);
        }
        public static Plane[] CalculateFrustumPlanes(Matrix4x4 m)
        {
            var planes = new Plane[6];
            Vector4 r0 = m.GetRow(0), r1 = m.GetRow(1), r2 = m.GetRow(2), r3 = m.GetRow(3);
            Vector4[] eq = { r3 + r0, r3 - r0, r3 + r1, r3 - r1, r3 + r2, r3 - r2 };
            for (int i = 0; i < 6; i++)
            {
                var nrm = new Vector3(eq[i].x, eq[i].y, eq[i].z); float len = nrm.magnitude;
                var p = new Plane(); p.normal = nrm / len; p.distance = eq[i].w / len; planes[i] = p;
            }
            return planes;
        }
        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
        {
            Vector3 c = bounds.center, e = bounds.extents;
            foreach (var p in planes)
            {
                var nrm = p.normal;
                float rad = e.x * Mathf.Abs(nrm.x) + e.y * Mathf.Abs(nrm.y) + e.z * Mathf.Abs(nrm.z);
                if (Vector3.Dot(nrm, c) + p.distance < -rad) return false;
            }
            return true;
        }
    }

    public static class RenderSettings
    {
        public static bool fog;
        public static Color fogColor = Color.gray, ambientSkyColor = Color.gray, ambientEquatorColor = Color.gray, ambientGroundColor = Color.gray;
        public static float fogDensity = 0.01f, ambientIntensity = 1f;
    }

    public static class QualitySettings
    {
        public static int vSyncCount = 1;
    }

    public static class SystemInfo
    {
        /// <summary>
        /// Always true in this stub, while Unity reports whether the current device supports it.
        /// </summary>
        public static bool supportsAsyncGPUReadback => true;
        /// <summary>
        /// Always false in this stub, while Unity's answer depends on the graphics API in use.
        /// </summary>
        public static bool graphicsUVStartsAtTop => false;
    }

    public static class GraphicsSettings
    {
        public static TransparencySortMode transparencySortMode;
    }

    public static class Gizmos
    {
        public static Color color = Color.white;
        /// <summary>
        /// The Gizmos draw methods do nothing in this stub, unlike Unity, which draws them in the
        /// Scene view; Gizmos.color is only stored.
        /// </summary>
        public static void DrawLine(Vector3 a, Vector3 b) { }
        public static void DrawWireSphere(Vector3 c, float r) { }
        public static void DrawWireCube(Vector3 c, Vector3 s) { }
    }
}
