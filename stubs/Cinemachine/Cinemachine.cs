// Stand-in for Unity.Cinemachine (version 3): plain replacement so the game's scripts run without Unity.
// The brain follows the highest-priority live camera, blends between cameras over the blend's time, and places its Camera;
// input axis controllers pan and tilt their camera from the bound input actions.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.Splines;

namespace Unity.Cinemachine
{
    /// <summary>
    /// Brains and virtual cameras register in static lists when added and are dropped on reset.
    /// Each frame before rendering, every non-manual brain steps once: it picks by priority,
    /// letting the most recently enabled camera win ties, then drives all enabled cameras, advances
    /// any blend and writes the result to its transform and Camera.
    /// </summary>
    [Serializable]
    public struct LensSettings
    {
        public enum OverrideModes { None, Orthographic, Perspective, Physical }
        public float FieldOfView, OrthographicSize, NearClipPlane, FarClipPlane, Dutch;
        public OverrideModes ModeOverride;
        public bool Orthographic => ModeOverride == OverrideModes.Orthographic;
        public static LensSettings Default => new LensSettings { FieldOfView = 40f, OrthographicSize = 10f, NearClipPlane = 0.1f, FarClipPlane = 5000f, Dutch = 0f };
        public static LensSettings Lerp(LensSettings a, LensSettings b, float t) => new LensSettings
        {
            FieldOfView = Mathf.Lerp(a.FieldOfView, b.FieldOfView, t), OrthographicSize = Mathf.Lerp(a.OrthographicSize, b.OrthographicSize, t),
            NearClipPlane = Mathf.Lerp(a.NearClipPlane, b.NearClipPlane, t), FarClipPlane = Mathf.Lerp(a.FarClipPlane, b.FarClipPlane, t),
            Dutch = Mathf.Lerp(a.Dutch, b.Dutch, t), ModeOverride = t < 0.5f ? a.ModeOverride : b.ModeOverride
        };
    }

    [Serializable]
    public struct PrioritySettings
    {
        public bool Enabled;
        [SerializeField] int m_Value;
        public int Value { get => Enabled ? m_Value : 0; set => m_Value = value; }
        public static implicit operator int(PrioritySettings p) => p.Value;
        public static implicit operator PrioritySettings(int v) => new PrioritySettings { Enabled = true, m_Value = v };
    }

    [Serializable]
    public struct CameraTarget
    {
        public Transform TrackingTarget, LookAtTarget;
        public bool CustomLookAtTarget;
    }

    public struct CameraState
    {
        public LensSettings Lens;
        public Vector3 RawPosition;
        public Quaternion RawOrientation;
        /// <summary>
        /// Returns the raw values, since the state holds no correction terms here, unlike
        /// Cinemachine, which applies its position and orientation corrections.
        /// </summary>
        public Vector3 GetFinalPosition() => RawPosition;
        public Quaternion GetFinalOrientation() => RawOrientation;
        public static CameraState Default => new CameraState { Lens = LensSettings.Default, RawOrientation = Quaternion.identity };
        public static CameraState Lerp(CameraState a, CameraState b, float t) => new CameraState
        { Lens = LensSettings.Lerp(a.Lens, b.Lens, t), RawPosition = Vector3.Lerp(a.RawPosition, b.RawPosition, t), RawOrientation = Quaternion.Slerp(a.RawOrientation, b.RawOrientation, t) };
    }

    public interface ICinemachineCamera
    {
        string Name { get; }
        bool IsValid { get; }
        CameraState State { get; }
    }

    [Serializable]
    public struct CinemachineBlendDefinition
    {
        public enum Styles { Cut, EaseInOut, EaseIn, EaseOut, HardIn, HardOut, Linear, Custom }
        public Styles Style;
        public float Time;
        public AnimationCurve CustomCurve;
        public CinemachineBlendDefinition(Styles style, float time) { Style = style; Time = time; CustomCurve = null; }
        public float BlendTime => Style == Styles.Cut ? 0 : Time;
        // Eased weight for a linear progress t in 0..1.
        internal float Weight(float t)
        {
            t = Mathf.Clamp01(t);
            switch (Style)
            {
                case Styles.Linear: return t;
                case Styles.EaseIn: return t * t;
                case Styles.EaseOut: return 1 - (1 - t) * (1 - t);
                case Styles.HardIn: return t * t * t;
                case Styles.HardOut: return 1 - (1 - t) * (1 - t) * (1 - t);
                case Styles.Custom: return CustomCurve != null ? CustomCurve.Evaluate(t) : t;
                default: return t * t * (3 - 2 * t);
            }
        }
    }

    public class CinemachineBlend
    {
        public ICinemachineCamera CamA, CamB;
        public CinemachineBlendDefinition Definition;
        public float TimeInBlend, Duration;
        public CinemachineBlend(ICinemachineCamera a, ICinemachineCamera b, CinemachineBlendDefinition def) { CamA = a; CamB = b; Definition = def; Duration = def.BlendTime; }
        public float BlendWeight => Duration <= 0 ? 1f : Definition.Weight(TimeInBlend / Duration);
        public bool IsValid => CamA != null || CamB != null;
        public bool IsComplete => TimeInBlend >= Duration;
        public bool Uses(ICinemachineCamera cam) => cam != null && (ReferenceEquals(cam, CamA) || ReferenceEquals(cam, CamB));
        public CameraState State
        {
            get
            {
                var a = CamA is CinemachineVirtualCameraBase va && va == null ? (CameraState?)null : CamA?.State;
                var b = CamB is CinemachineVirtualCameraBase vb && vb == null ? (CameraState?)null : CamB?.State;
                if (a == null) return b ?? CameraState.Default;
                if (b == null) return a.Value;
                return CameraState.Lerp(a.Value, b.Value, BlendWeight);
            }
        }
    }

    public static class CinemachineCore
    {
        public delegate CinemachineBlendDefinition GetBlendOverrideDelegate(ICinemachineCamera fromVcam, ICinemachineCamera toVcam, CinemachineBlendDefinition defaultBlend, UnityEngine.Object owner);
        public static GetBlendOverrideDelegate GetBlendOverride;
        public class BrainEvent : UnityEvent<CinemachineBrain> { }
        public static BrainEvent CameraUpdatedEvent = new BrainEvent();
        internal static readonly List<CinemachineVirtualCameraBase> cameras = new List<CinemachineVirtualCameraBase>();
        internal static int activationStamp;
        static CinemachineCore() => UnityStandIn.Host.Resetting += () => { cameras.Clear(); CinemachineBrain.brains.Clear(); };
        public static bool IsLive(ICinemachineCamera vcam) { foreach (var b in CinemachineBrain.brains) if (b != null && b.IsLiveChild(vcam)) return true; return false; }
    }

    public abstract class CinemachineVirtualCameraBase : MonoBehaviour, ICinemachineCamera
    {
        public PrioritySettings Priority;
        public int OutputChannel = 1;
        public bool PreviousStateIsValid { get; set; }
        internal int activatedAt;
        public string Name => name;
        public bool IsValid => this != null;
        public virtual CameraState State => new CameraState { Lens = LensSettings.Default, RawPosition = transform.position, RawOrientation = transform.rotation };
        public abstract Transform Follow { get; set; }
        public abstract Transform LookAt { get; set; }
        public bool IsLive => CinemachineCore.IsLive(this);
        public virtual void ForceCameraPosition(Vector3 pos, Quaternion rot)
        {
            transform.SetPositionAndRotation(pos, rot); PreviousStateIsValid = false;
            GetComponent<CinemachinePanTilt>()?.Force(rot);
        }
        internal override void OnStandInAdded() { base.OnStandInAdded(); if (!CinemachineCore.cameras.Contains(this)) CinemachineCore.cameras.Add(this); }
        internal override void OnStandInDestroyed() { CinemachineCore.cameras.Remove(this); base.OnStandInDestroyed(); }
        void OnEnable() { activatedAt = ++CinemachineCore.activationStamp; PreviousStateIsValid = false; }
    }

    public class CinemachineCamera : CinemachineVirtualCameraBase
    {
        public LensSettings Lens = LensSettings.Default;
        public CameraTarget Target;
        public override Transform Follow { get => Target.TrackingTarget; set => Target.TrackingTarget = value; }
        public override Transform LookAt { get => Target.CustomLookAtTarget ? Target.LookAtTarget : Target.TrackingTarget; set { Target.CustomLookAtTarget = value != Target.TrackingTarget; Target.LookAtTarget = value; } }
        public override CameraState State { get { var s = base.State; s.Lens = Lens; return s; } }

        // The procedural behaviours kept plain: follow keeps the offset from its target, aim looks at the look-at target.
        internal void Drive(float dt)
        {
            var follow = GetComponent<CinemachineFollow>();
            if (follow != null && follow.enabled && Follow != null)
            {
                var t = Follow; var yaw = Quaternion.Euler(0, t.rotation.eulerAngles.y, 0);
                // The camera jumps straight to the target plus offset each step here, with no
                // damping, whereas Cinemachine's follow can damp toward that point.
                transform.position = t.position + yaw * follow.FollowOffset;
            }
            var panTilt = GetComponent<CinemachinePanTilt>();
            if (panTilt != null && panTilt.enabled) panTilt.Aim();
            var composer = GetComponent<CinemachineRotationComposer>();
            if (LookAt != null && composer != null && composer.enabled)
            {
                var aim = LookAt.position + composer.TargetOffset;
                var dir = aim - transform.position;
                if (dir.sqrMagnitude > 1e-8f) transform.rotation = Quaternion.LookRotation(dir, Vector3.up);
            }
        }
    }

    public class CinemachineBrain : MonoBehaviour, ICinemachineCamera
    {
        public enum UpdateMethods { FixedUpdate, LateUpdate, SmartUpdate, ManualUpdate }
        internal static readonly List<CinemachineBrain> brains = new List<CinemachineBrain>();
        static bool hooked;
        public bool IgnoreTimeScale;
        public int ChannelMask = -1;
        /// <summary>
        /// Every mode but ManualUpdate steps the same way here, once per frame just before
        /// rendering, unlike Cinemachine, where FixedUpdate steps the brain in the physics loop.
        /// </summary>
        public UpdateMethods UpdateMethod = UpdateMethods.SmartUpdate;
        public CinemachineBlendDefinition DefaultBlend = new CinemachineBlendDefinition(CinemachineBlendDefinition.Styles.EaseInOut, 2f);
        ICinemachineCamera active;
        CinemachineBlend blend;
        int lastFrame = -1;

        public string Name => name;
        public bool IsValid => this != null;
        public CameraState State { get; private set; } = CameraState.Default;
        public Camera OutputCamera => GetComponent<Camera>();
        public ICinemachineCamera ActiveVirtualCamera => active is CinemachineVirtualCameraBase v && v == null ? null : active;
        public bool IsBlending => blend != null && !blend.IsComplete;
        public CinemachineBlend ActiveBlend { get => IsBlending ? blend : null; set => blend = value; }
        public bool IsLiveChild(ICinemachineCamera cam) => cam != null && (ReferenceEquals(cam, ActiveVirtualCamera) || IsBlending && blend.Uses(cam));

        internal override void OnStandInAdded()
        {
            base.OnStandInAdded(); if (!brains.Contains(this)) brains.Add(this);
            RenderLoop.Hook();
            if (!hooked) { hooked = true; RenderLoop.BeforeRender += () => { foreach (var b in brains.ToArray()) if (b != null && b.isActiveAndEnabled && b.UpdateMethod != UpdateMethods.ManualUpdate && b.lastFrame != Time.frameCount) b.Step(); }; }
        }
        internal override void OnStandInDestroyed() { brains.Remove(this); base.OnStandInDestroyed(); }

        public void ManualUpdate() => Step();
        // Forgets the live camera and any blend, so the next update cuts to the best camera.
        public void ResetState() { active = null; blend = null; }

        ICinemachineCamera Pick()
        {
            CinemachineVirtualCameraBase best = null;
            foreach (var c in CinemachineCore.cameras.ToArray())
            {
                if (c == null || !c.isActiveAndEnabled || (c.OutputChannel & ChannelMask) == 0) continue;
                if (best == null || c.Priority.Value > best.Priority.Value || c.Priority.Value == best.Priority.Value && c.activatedAt > best.activatedAt) best = c;
            }
            return best;
        }

        void Step()
        {
            lastFrame = Time.frameCount;
            float dt = IgnoreTimeScale ? Time.unscaledDeltaTime : Time.deltaTime;
            var next = Pick();
            var current = ActiveVirtualCamera;
            if (!ReferenceEquals(next, current))
            {
                if (current != null && next != null)
                {
                    var def = DefaultBlend;
                    if (CinemachineCore.GetBlendOverride != null) def = CinemachineCore.GetBlendOverride(current, next, def, this);
                    if (def.BlendTime > 0f)
                    {
                        // A blend interrupted mid-way starts the new one from where the output camera is now.
                        ICinemachineCamera from = IsBlending ? new Snapshot(State, current.Name) : current;
                        blend = new CinemachineBlend(from, next, def);
                    }
                    else blend = null;
                }
                else blend = null;
                active = next;
                if (next is CinemachineVirtualCameraBase nv) nv.PreviousStateIsValid = true;
            }
            foreach (var c in CinemachineCore.cameras.ToArray()) if (c is CinemachineCamera cc && cc != null && cc.isActiveAndEnabled) cc.Drive(dt);
            if (blend != null)
            {
                blend.TimeInBlend += dt;
                if (blend.IsComplete) blend = null;
            }
            State = blend != null ? blend.State : ActiveVirtualCamera?.State ?? State;
            if (ActiveVirtualCamera != null || blend != null) Apply();
            CinemachineCore.CameraUpdatedEvent?.Invoke(this);
        }

        void Apply()
        {
            var s = State;
            transform.SetPositionAndRotation(s.GetFinalPosition(), s.GetFinalOrientation());
            var cam = OutputCamera; if (cam == null) return;
            var lens = s.Lens;
            if (lens.ModeOverride == LensSettings.OverrideModes.Orthographic) cam.orthographic = true;
            else if (lens.ModeOverride == LensSettings.OverrideModes.Perspective) cam.orthographic = false;
            cam.fieldOfView = lens.FieldOfView; cam.orthographicSize = lens.OrthographicSize;
            cam.nearClipPlane = lens.NearClipPlane; cam.farClipPlane = lens.FarClipPlane;
        }

        sealed class Snapshot : ICinemachineCamera
        {
            readonly CameraState state; public string Name { get; }
            public Snapshot(CameraState s, string name) { state = s; Name = "Mid-blend from " + name; }
            public bool IsValid => true;
            public CameraState State => state;
        }
    }

    // ---- camera behaviours: follow keeps its offset behind the target's heading, the composer aims at the look-at target ----
    public class CinemachineFollow : MonoBehaviour { public Vector3 FollowOffset = new Vector3(0, 0, -10); }
    public class CinemachineRotationComposer : MonoBehaviour { public Vector3 TargetOffset; }

    // ---- pan and tilt: the camera's rotation in its parent's frame, from two input axes ----
    [Serializable]
    public struct InputAxis
    {
        public float Value;
        public Vector2 Range;
        public bool Wrap;
        internal void Set(float v)
        {
            float span = Range.y - Range.x;
            Value = Wrap ? Range.x + Mathf.Repeat(v - Range.x, span) : Mathf.Clamp(v, Range.x, Range.y);
        }
    }
    public class CinemachinePanTilt : MonoBehaviour
    {
        public InputAxis PanAxis = new InputAxis { Range = new Vector2(-180f, 180f), Wrap = true };
        public InputAxis TiltAxis = new InputAxis { Range = new Vector2(-70f, 70f) };
        Quaternion Frame => transform.parent != null ? transform.parent.rotation : Quaternion.identity;
        internal ref InputAxis Axis(string name) => ref name == "Look Y (Tilt)" ? ref TiltAxis : ref PanAxis;
        internal void Aim() => transform.rotation = Frame * Quaternion.Euler(TiltAxis.Value, PanAxis.Value, 0f);
        // A forced rotation becomes the axes' values.
        internal void Force(Quaternion rot)
        {
            var e = (Quaternion.Inverse(Frame) * rot).eulerAngles;
            PanAxis.Set(e.y); TiltAxis.Set(e.x > 180f ? e.x - 360f : e.x);
        }
    }

    // ---- input axis controllers: each frame every enabled controller reads its action into its axis ----
    public abstract class InputAxisControllerBase<T> : MonoBehaviour where T : IInputAxisReader, new()
    {
        [Serializable]
        public class Controller
        {
            public string Name;
            public bool Enabled = true;
            public T Input = new T();
            public float InputValue;
            public DefaultInputAxisDriver Driver = DefaultInputAxisDriver.Default;
        }
        public List<Controller> Controllers = new List<Controller>();

        void Update()
        {
            var owner = GetComponent<CinemachinePanTilt>();
            if (owner == null) return;
            foreach (var c in Controllers)
            {
                if (!c.Enabled) continue;
                ref var axis = ref owner.Axis(c.Name);
                c.InputValue = c.Input.Read(c.Name == "Look Y (Tilt)");
                c.Driver.Process(ref axis, c.InputValue, Time.deltaTime);
            }
        }
    }
    public interface IInputAxisReader { float Read(bool y); }
    [Serializable]
    public struct DefaultInputAxisDriver
    {
        public float AccelTime, DecelTime;
        float speed;
        public static DefaultInputAxisDriver Default => new DefaultInputAxisDriver { AccelTime = 0.2f, DecelTime = 0.2f };
        // The axis moves at a speed that eases toward the input over the accel (or decel) time.
        internal void Process(ref InputAxis axis, float input, float dt)
        {
            float time = Mathf.Abs(input) < Mathf.Abs(speed) ? DecelTime : AccelTime;
            speed += time > 0f ? (input - speed) * (1f - Mathf.Exp(-4.6f * dt / time)) : input - speed;
            axis.Set(axis.Value + speed * dt);
        }
    }
    public class CinemachineInputAxisController : InputAxisControllerBase<CinemachineInputAxisController.Reader>
    {
        [Serializable]
        public sealed class Reader : IInputAxisReader
        {
            public InputActionReference InputAction;
            public float Gain = 1f;
            public bool CancelDeltaTime;
            // A Vector2 action gives its x to a horizontal axis and its y to a vertical one.
            public float Read(bool y)
            {
                var action = InputAction == null ? null : InputAction.action;
                if (action == null || !action.enabled) return 0f;
                var v = action.ReadValue<Vector2>();
                float value = (y ? v.y : v.x) * Gain;
                return CancelDeltaTime && Time.deltaTime > 0f ? value / Time.deltaTime : value;
            }
        }
    }

    // ---- dollies ----
    public class CinemachineSplineCart : MonoBehaviour
    {
        public SplineContainer Spline;
        public PathIndexUnit PositionUnits = PathIndexUnit.Normalized;
        public float SplinePosition;
        // Places the cart on its spline each frame, facing along it.
        void LateUpdate()
        {
            if (Spline == null || Spline.Spline == null || Spline.Spline.Count == 0) return;
            float t = SplineUtility.ToNormalized(Spline.Spline, SplinePosition, PositionUnits);
            Spline.Evaluate(t, out var p, out var tan, out var up);
            transform.position = p;
            if (((Vector3)tan).sqrMagnitude > 1e-8f) transform.rotation = Quaternion.LookRotation(tan, up);
        }
    }

    public class CinemachineDollyCart : MonoBehaviour
    {
        public float m_Speed, m_Position;
        /// <summary>
        /// Only the position number moves. The cart's transform is never placed on a path here,
        /// unlike Cinemachine's dolly cart, which moves itself along its path each frame.
        /// </summary>
        void Update() => m_Position += m_Speed * Time.deltaTime;
    }
}
