// Stand-in for UnityEngine.Rendering, URP (UnityEngine.Rendering.Universal) and UnityEngine.Experimental.Rendering: plain replacement so the game's scripts run without Unity.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum IndexFormat { UInt16, UInt32 }
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }

    public struct ScriptableRenderContext { }

    // A readback finishes at the start of the next frame with the texture's pixels (a render texture reads back blank).
    public struct AsyncGPUReadbackRequest
    {
        internal sealed class State { public bool done, error; public byte[] data; public int width, height; }
        internal State s;
        public bool done => s == null || s.done;
        public bool hasError => s == null || s.error;
        public int width => s?.width ?? 0;
        public int height => s?.height ?? 0;
        public void WaitForCompletion() { if (s != null) s.done = true; }
        public Unity.Collections.NativeArray<T> GetData<T>(int layer = 0) where T : struct
        {
            if (s == null || !s.done || s.error) throw new InvalidOperationException("Cannot access the data as it is not available");
            // The layer argument is ignored and the whole captured buffer comes back for any
            // layer, while Unity returns only that layer's slice.
            return new Unity.Collections.NativeArray<T>(System.Runtime.InteropServices.MemoryMarshal.Cast<byte, T>(s.data).ToArray(), Unity.Collections.Allocator.None);
        }
    }

    public static class AsyncGPUReadback
    {
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, TextureFormat dstFormat, Action<AsyncGPUReadbackRequest> callback)
        {
            var st = new AsyncGPUReadbackRequest.State { width = src != null ? src.width : 0, height = src != null ? src.height : 0, error = src == null };
            // mipIndex is never used, so the base level is always read, whereas Unity reads the
            // requested mip.
            if (src is Texture2D t && t.format == dstFormat) st.data = t.GetRawTextureData();
            else if (src is Texture2D t2) { var copy = new Texture2D(t2.width, t2.height, dstFormat, false); copy.SetPixels(t2.GetPixels()); st.data = copy.GetRawTextureData(); }
            else st.data = new byte[st.width * st.height * (dstFormat == TextureFormat.RGB24 ? 3 : 4)];
            var req = new AsyncGPUReadbackRequest { s = st };
            Action finish = null;
            finish = () => { UnityStandIn.Host.EarlyFrame -= finish; st.done = true; callback?.Invoke(req); };
            UnityStandIn.Host.EarlyFrame += finish;
            return req;
        }
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex = 0, Action<AsyncGPUReadbackRequest> callback = null) => Request(src, mipIndex, TextureFormat.RGBA32, callback);
    }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering, endCameraRendering;
        public static event Action<ScriptableRenderContext, List<Camera>> beginContextRendering, endContextRendering;
        /// <summary>
        /// Begin and end fire back to back here with nothing rendered between them, whereas Unity
        /// raises them around the actual rendering of the frame or camera.
        /// </summary>
        internal static void RaiseContext(ScriptableRenderContext c, List<Camera> cams) { Each(beginContextRendering, h => h(c, cams)); Each(endContextRendering, h => h(c, cams)); }
        internal static void RaiseCamera(ScriptableRenderContext c, Camera cam) { Each(beginCameraRendering, h => h(c, cam)); Each(endCameraRendering, h => h(c, cam)); }
        // Each handler on its own, so one failing callback is logged and the rest still run.
        internal static void Each<T>(T handlers, Action<T> call) where T : Delegate
        {
            if (handlers == null) return;
            foreach (var d in handlers.GetInvocationList()) try { call((T)d); } catch (Exception e) { Debug.LogException(e); }
        }
    }

    // Draws nothing; a global float it sets reaches the shader globals when the buffer is executed.
    public class CommandBuffer : IDisposable
    {
        public string name = "";
        readonly List<(int id, float value)> globals = new List<(int, float)>();
        public void Release() => globals.Clear();
        public void Dispose() => Release();
        public void SetRenderTarget(RenderTexture rt) { }
        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor, float depth = 1f) { }
        public void SetViewProjectionMatrices(Matrix4x4 view, Matrix4x4 proj) { }
        public void SetGlobalFloat(string name, float value) => globals.Add((Shader.PropertyToID(name), value));
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex = 0, int shaderPass = -1, MaterialPropertyBlock properties = null) { }
        internal void Execute() { foreach (var (id, v) in globals) Shader.SetGlobalFloat(id, v); }
    }

    public class Volume : MonoBehaviour
    {
        public bool isGlobal = true;
        public float weight = 1f, priority;
        public VolumeProfile sharedProfile;
        public VolumeProfile profile
        {
            // Unity's profile getter hands back a per-volume copy of sharedProfile and leaves the
            // shared asset untouched; here it creates sharedProfile if missing and returns that
            // same object, so edits made through profile change the shared one.
            get { if (sharedProfile == null) sharedProfile = ScriptableObject.CreateInstance<VolumeProfile>(); return sharedProfile; }
            set => sharedProfile = value;
        }
    }

    public class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();
        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            if (Has<T>()) throw new InvalidOperationException("Component already exists in the volume");
            var c = ScriptableObject.CreateInstance<T>(); c.SetAllOverridesTo(overrides); components.Add(c); return c;
        }
        public bool Has<T>() where T : VolumeComponent { foreach (var c in components) if (c is T) return true; return false; }
        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            foreach (var c in components) if (c is T t) { component = t; return true; }
            component = null; return false;
        }
    }

    public class VolumeComponent : ScriptableObject
    {
        public bool active = true;
        List<VolumeParameter> list;
        // The parameters are the component's public VolumeParameter fields, found once by reflection.
        public System.Collections.ObjectModel.ReadOnlyCollection<VolumeParameter> parameters
        {
            get
            {
                if (list == null)
                {
                    list = new List<VolumeParameter>();
                    foreach (var f in GetType().GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
                        if (typeof(VolumeParameter).IsAssignableFrom(f.FieldType) && f.GetValue(this) is VolumeParameter p) list.Add(p);
                }
                return list.AsReadOnly();
            }
        }
        public void SetAllOverridesTo(bool state) { foreach (var p in parameters) p.overrideState = state; }
    }

    public abstract class VolumeParameter
    {
        public bool overrideState;
    }
    public class VolumeParameter<T> : VolumeParameter
    {
        protected T m_Value;
        public virtual T value { get => m_Value; set => m_Value = value; }
        public VolumeParameter() { }
        public VolumeParameter(T value, bool overrideState = false) { m_Value = value; this.overrideState = overrideState; }
        public void Override(T x) { overrideState = true; value = x; }
        public static implicit operator T(VolumeParameter<T> p) => p.value;
    }
    public class FloatParameter : VolumeParameter<float> { public FloatParameter(float value, bool overrideState = false) : base(value, overrideState) { } }
    public class ClampedFloatParameter : VolumeParameter<float>
    {
        public float min, max;
        public ClampedFloatParameter(float value, float min, float max, bool overrideState = false) : base(value, overrideState) { this.min = min; this.max = max; }
        public override float value { get => m_Value; set => m_Value = Mathf.Clamp(value, min, max); }
    }
    public class MinFloatParameter : VolumeParameter<float>
    {
        public float min;
        public MinFloatParameter(float value, float min, bool overrideState = false) : base(value, overrideState) { this.min = min; }
        public override float value { get => m_Value; set => m_Value = Mathf.Max(value, min); }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public enum DepthOfFieldMode { Off, Gaussian, Bokeh }
    public enum DecalScaleMode { ScaleInvariant, InheritFromHierarchy }

    public sealed class DepthOfFieldModeParameter : VolumeParameter<DepthOfFieldMode> { public DepthOfFieldModeParameter(DepthOfFieldMode value, bool overrideState = false) : base(value, overrideState) { } }

    public sealed class DepthOfField : VolumeComponent
    {
        public DepthOfFieldModeParameter mode = new DepthOfFieldModeParameter(DepthOfFieldMode.Off);
        public MinFloatParameter gaussianStart = new MinFloatParameter(10f, 0f), gaussianEnd = new MinFloatParameter(30f, 0f);
        public ClampedFloatParameter gaussianMaxRadius = new ClampedFloatParameter(1f, 0.5f, 1.5f);
    }
    public sealed class MotionBlur : VolumeComponent
    {
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);
    }
    public sealed class ColorAdjustments : VolumeComponent
    {
        public FloatParameter postExposure = new FloatParameter(0f);
    }
    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        public bool renderPostProcessing;
        public LayerMask volumeLayerMask = 1;
    }

    public class DecalProjector : MonoBehaviour
    {
        public Material material;
        public Vector3 size = new Vector3(1, 1, 1), pivot = new Vector3(0, 0, 0.5f);
        public float drawDistance = 1000f, fadeScale = 0.9f, startAngleFade = 180f, endAngleFade = 180f, fadeFactor = 1f;
        public DecalScaleMode scaleMode;
        public uint renderingLayerMask = 1;
    }
}

namespace UnityEngine.Rendering.Universal.Internal
{
    // Only the namespace is imported by the game; one plain pass type keeps it present.
    public class DepthOnlyPass { }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat
    {
        None = 0, R8G8B8_SRGB = 3, R8G8B8A8_SRGB = 4, R8G8B8_UNorm = 7, R8G8B8A8_UNorm = 8, B8G8R8A8_UNorm = 87, B8G8R8A8_SRGB = 88
    }
}
