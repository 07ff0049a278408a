// Stand-in for UnityEngine (particle system module): plain replacement so the game's scripts run without Unity.
// Nothing is drawn. A ParticleSystem keeps its module settings and a list of particles: playing, it emits
// by rate and bursts, particles move by their velocity (and gravity) and die at the end of their lifetime;
// a non-looping system stops emitting after its duration and stops when its last particle is gone.
using System;
using System.Collections.Generic;
using UnityStandIn;

namespace UnityEngine
{
    /// <summary>
    /// Each system keeps its module settings in value-type structs, and the wrappers returned by
    /// main, emission and the others hold the system and read or write those fields directly. Every
    /// added system joins a shared list that Host.AfterUpdate steps each frame while it is active,
    /// playing and not paused. Play, Pause, Stop and Simulate switch it between playing, paused and
    /// emitting, and Finish runs the stop action once emission has ended and the last particle is
    /// gone.
    /// </summary>
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemStopAction { None = 0, Disable = 1, Destroy = 2, Callback = 3 }
    public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1, Shape = 2 }
    public enum ParticleSystemCullingMode { Automatic = 0, PauseAndCatchup = 1, Pause = 2, AlwaysSimulate = 3 }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, Circle = 10, Edge = 12, Rectangle = 18 }
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3 }
    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1, TwoColors = 2, TwoGradients = 3, RandomColor = 4 }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode { get; set; }
            public float constant { get => constantMax; set => constantMax = value; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public float curveMultiplier { get; set; }
            public AnimationCurve curve { get => curveMax; set => curveMax = value; }
            public AnimationCurve curveMin { get; set; }
            public AnimationCurve curveMax { get; set; }
            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; constantMin = constantMax = constant; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; curveMax = curve; }
            public MinMaxCurve(float multiplier, AnimationCurve min, AnimationCurve max) : this() { mode = ParticleSystemCurveMode.TwoCurves; curveMultiplier = multiplier; curveMin = min; curveMax = max; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
            public float Evaluate(float time, float lerp = 1f) => mode switch
            {
                ParticleSystemCurveMode.Constant => constantMax,
                ParticleSystemCurveMode.TwoConstants => constantMin + (constantMax - constantMin) * lerp,
                ParticleSystemCurveMode.Curve => (curveMax?.Evaluate(time) ?? 0f) * curveMultiplier,
                _ => ((curveMin?.Evaluate(time) ?? 0f) + ((curveMax?.Evaluate(time) ?? 0f) - (curveMin?.Evaluate(time) ?? 0f)) * lerp) * curveMultiplier,
            };
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode { get; set; }
            public Color color { get => colorMax; set => colorMax = value; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public Gradient gradient { get => gradientMax; set => gradientMax = value; }
            public Gradient gradientMin { get; set; }
            public Gradient gradientMax { get; set; }
            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; colorMin = colorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; gradientMax = gradient; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
            public Color Evaluate(float time, float lerp = 1f) => mode switch
            {
                ParticleSystemGradientMode.Color => colorMax,
                ParticleSystemGradientMode.TwoColors => Color.Lerp(colorMin, colorMax, lerp),
                ParticleSystemGradientMode.Gradient => gradientMax?.Evaluate(time) ?? Color.white,
                _ => Color.Lerp(gradientMin?.Evaluate(time) ?? Color.white, gradientMax?.Evaluate(time) ?? Color.white, lerp),
            };
        }

        public struct Burst
        {
            public float time { get; set; }
            public MinMaxCurve count { get; set; }
            public float probability { get; set; }
            public Burst(float _time, short _count) : this() { time = _time; count = _count; probability = 1; }
            public Burst(float _time, short _minCount, short _maxCount) : this(_time, _minCount) { count = new MinMaxCurve(_minCount, _maxCount); }
        }

        public struct Particle
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public Vector3 rotation3D { get; set; }
            public float remainingLifetime { get; set; }
            public float startLifetime { get; set; }
            public float startSize { get => startSize3D.x; set => startSize3D = new Vector3(value, value, value); }
            public Vector3 startSize3D { get; set; }
            public Color32 startColor { get; set; }
            public uint randomSeed { get; set; }
            public Vector3 GetCurrentSize3D(ParticleSystem system)
            {
                if (system == null || !system.m_SizeLife.enabled) return startSize3D;
                float age = startLifetime > 0 ? 1f - remainingLifetime / startLifetime : 0f;
                return startSize3D * system.m_SizeLife.size.Evaluate(age, (randomSeed % 1000) / 999f);
            }
        }

        public struct EmitParams
        {
            internal bool hasPosition, hasVelocity, hasSize, hasLifetime, hasColor, hasRotation;
            Vector3 m_Position, m_Velocity, m_Rotation; float m_Size, m_Lifetime; Color32 m_Color;
            public Vector3 position { get => m_Position; set { m_Position = value; hasPosition = true; } }
            public Vector3 velocity { get => m_Velocity; set { m_Velocity = value; hasVelocity = true; } }
            public float startSize { get => m_Size; set { m_Size = value; hasSize = true; } }
            public float startLifetime { get => m_Lifetime; set { m_Lifetime = value; hasLifetime = true; } }
            public Color32 startColor { get => m_Color; set { m_Color = value; hasColor = true; } }
            public Vector3 rotation3D { get => m_Rotation; set { m_Rotation = value; hasRotation = true; } }
            public bool applyShapeToPosition { get; set; }
        }

        // ---- module settings (value types, so Instantiate copies them) ----
        internal struct MainData
        {
            public float duration, simulationSpeed; public bool loop, playOnAwake, useUnscaledTime, startRotation3D;
            public MinMaxCurve startDelay, startLifetime, startSpeed, startSize, startRotation, startRotationX, startRotationY, gravityModifier;
            public float startSizeMultiplier; public MinMaxGradient startColor; public int maxParticles;
            public ParticleSystemSimulationSpace simulationSpace; public Transform customSimulationSpace; public ParticleSystemScalingMode scalingMode;
            public ParticleSystemStopAction stopAction; public ParticleSystemCullingMode cullingMode;
        }
        internal struct EmissionData { public bool enabled; public MinMaxCurve rateOverTime, rateOverDistance; public Burst[] bursts; }
        internal struct ShapeData
        {
            public bool enabled; public ParticleSystemShapeType shapeType; public float radius, radiusThickness, angle;
            public Vector3 position, rotation, scale;
        }
        internal struct ColorData { public bool enabled; public MinMaxGradient color; }
        internal struct SizeData { public bool enabled; public MinMaxCurve size; }
        internal struct AxesData { public bool enabled; public MinMaxCurve x, y, z; public ParticleSystemSimulationSpace space; }

        internal MainData m_Main = new MainData
        {
            duration = 5, simulationSpeed = 1, loop = true, playOnAwake = true, startLifetime = 5, startSpeed = 5, startSize = 1,
            startSizeMultiplier = 1, startColor = Color.white, maxParticles = 1000, scalingMode = ParticleSystemScalingMode.Local,
        };
        internal EmissionData m_Emission = new EmissionData { enabled = true, rateOverTime = 10 };
        /// <summary>
        /// The shape settings are stored, but Spawn only reads the shape position. It ignores
        /// enabled, shapeType, radius, radiusThickness, angle, rotation and scale, so every
        /// particle starts at one point and moves along the forward axis. Unity instead spreads
        /// particles over the chosen shape.
        /// </summary>
        internal ShapeData m_Shape = new ShapeData { enabled = true, shapeType = ParticleSystemShapeType.Cone, radius = 1, radiusThickness = 1, angle = 25, scale = Vector3.one };
        /// <summary>
        /// Color over lifetime and color by speed are stored only and never change a particle in
        /// this stub. Unity tints particles with them.
        /// </summary>
        internal ColorData m_ColorLife, m_ColorSpeed;
        internal SizeData m_SizeLife = new SizeData { size = 1 };
        /// <summary>
        /// Velocity and rotation over lifetime are stored only. Step moves particles by their start
        /// velocity plus gravity and never changes rotation3D, while Unity applies both modules.
        /// </summary>
        internal AxesData m_VelocityLife, m_RotationLife;

        public struct MainModule
        {
            readonly ParticleSystem ps; internal MainModule(ParticleSystem p) { ps = p; }
            public float duration { get => ps.m_Main.duration; set => ps.m_Main.duration = value; }
            public bool loop { get => ps.m_Main.loop; set => ps.m_Main.loop = value; }
            public bool playOnAwake { get => ps.m_Main.playOnAwake; set => ps.m_Main.playOnAwake = value; }
            public bool useUnscaledTime { get => ps.m_Main.useUnscaledTime; set => ps.m_Main.useUnscaledTime = value; }
            public MinMaxCurve startDelay { get => ps.m_Main.startDelay; set => ps.m_Main.startDelay = value; }
            public MinMaxCurve startLifetime { get => ps.m_Main.startLifetime; set => ps.m_Main.startLifetime = value; }
            public MinMaxCurve startSpeed { get => ps.m_Main.startSpeed; set => ps.m_Main.startSpeed = value; }
            public MinMaxCurve startSize { get => ps.m_Main.startSize; set => ps.m_Main.startSize = value; }
            public float startSizeMultiplier { get => ps.m_Main.startSizeMultiplier; set => ps.m_Main.startSizeMultiplier = value; }
            public MinMaxGradient startColor { get => ps.m_Main.startColor; set => ps.m_Main.startColor = value; }
            public bool startRotation3D { get => ps.m_Main.startRotation3D; set => ps.m_Main.startRotation3D = value; }
            public MinMaxCurve startRotation { get => ps.m_Main.startRotation; set => ps.m_Main.startRotation = value; }
            public MinMaxCurve startRotationX { get => ps.m_Main.startRotationX; set => ps.m_Main.startRotationX = value; }
            public MinMaxCurve startRotationY { get => ps.m_Main.startRotationY; set => ps.m_Main.startRotationY = value; }
            public MinMaxCurve gravityModifier { get => ps.m_Main.gravityModifier; set => ps.m_Main.gravityModifier = value; }
            public int maxParticles { get => ps.m_Main.maxParticles; set => ps.m_Main.maxParticles = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => ps.m_Main.simulationSpace; set => ps.m_Main.simulationSpace = value; }
            public Transform customSimulationSpace { get => ps.m_Main.customSimulationSpace; set => ps.m_Main.customSimulationSpace = value; }
            public ParticleSystemScalingMode scalingMode { get => ps.m_Main.scalingMode; set => ps.m_Main.scalingMode = value; }
            public ParticleSystemStopAction stopAction { get => ps.m_Main.stopAction; set => ps.m_Main.stopAction = value; }
            public ParticleSystemCullingMode cullingMode { get => ps.m_Main.cullingMode; set => ps.m_Main.cullingMode = value; }
        }
        public struct EmissionModule
        {
            readonly ParticleSystem ps; internal EmissionModule(ParticleSystem p) { ps = p; }
            public bool enabled { get => ps.m_Emission.enabled; set => ps.m_Emission.enabled = value; }
            public MinMaxCurve rateOverTime { get => ps.m_Emission.rateOverTime; set => ps.m_Emission.rateOverTime = value; }
            public MinMaxCurve rateOverDistance { get => ps.m_Emission.rateOverDistance; set => ps.m_Emission.rateOverDistance = value; }
            public void SetBursts(Burst[] bursts) => SetBursts(bursts, bursts?.Length ?? 0);
            public void SetBursts(Burst[] bursts, int size) { var b = new Burst[size]; if (bursts != null) Array.Copy(bursts, b, Math.Min(size, bursts.Length)); ps.m_Emission.bursts = b; }
        }
        public struct ShapeModule
        {
            readonly ParticleSystem ps; internal ShapeModule(ParticleSystem p) { ps = p; }
            public bool enabled { get => ps.m_Shape.enabled; set => ps.m_Shape.enabled = value; }
            public ParticleSystemShapeType shapeType { get => ps.m_Shape.shapeType; set => ps.m_Shape.shapeType = value; }
            public float radius { get => ps.m_Shape.radius; set => ps.m_Shape.radius = value; }
            public float radiusThickness { get => ps.m_Shape.radiusThickness; set => ps.m_Shape.radiusThickness = value; }
            public float angle { get => ps.m_Shape.angle; set => ps.m_Shape.angle = value; }
            public Vector3 position { get => ps.m_Shape.position; set => ps.m_Shape.position = value; }
            public Vector3 rotation { get => ps.m_Shape.rotation; set => ps.m_Shape.rotation = value; }
            public Vector3 scale { get => ps.m_Shape.scale; set => ps.m_Shape.scale = value; }
        }
        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem ps; internal ColorOverLifetimeModule(ParticleSystem p) { ps = p; }
            public bool enabled { get => ps.m_ColorLife.enabled; set => ps.m_ColorLife.enabled = value; }
            public MinMaxGradient color { get => ps.m_ColorLife.color; set => ps.m_ColorLife.color = value; }
        }
        public struct ColorBySpeedModule
        {
            readonly ParticleSystem ps; internal ColorBySpeedModule(ParticleSystem p) { ps = p; }
            public bool enabled { get => ps.m_ColorSpeed.enabled; set => ps.m_ColorSpeed.enabled = value; }
            public MinMaxGradient color { get => ps.m_ColorSpeed.color; set => ps.m_ColorSpeed.color = value; }
        }
        public struct SizeOverLifetimeModule
        {
            readonly ParticleSystem ps; internal SizeOverLifetimeModule(ParticleSystem p) { ps = p; }
            public bool enabled { get => ps.m_SizeLife.enabled; set => ps.m_SizeLife.enabled = value; }
            public MinMaxCurve size { get => ps.m_SizeLife.size; set => ps.m_SizeLife.size = value; }
        }
        public struct VelocityOverLifetimeModule
        {
            readonly ParticleSystem ps; internal VelocityOverLifetimeModule(ParticleSystem p) { ps = p; }
            public bool enabled { get => ps.m_VelocityLife.enabled; set => ps.m_VelocityLife.enabled = value; }
            public MinMaxCurve x { get => ps.m_VelocityLife.x; set => ps.m_VelocityLife.x = value; }
            public MinMaxCurve y { get => ps.m_VelocityLife.y; set => ps.m_VelocityLife.y = value; }
            public MinMaxCurve z { get => ps.m_VelocityLife.z; set => ps.m_VelocityLife.z = value; }
            public ParticleSystemSimulationSpace space { get => ps.m_VelocityLife.space; set => ps.m_VelocityLife.space = value; }
        }
        public struct RotationOverLifetimeModule
        {
            readonly ParticleSystem ps; internal RotationOverLifetimeModule(ParticleSystem p) { ps = p; }
            public bool enabled { get => ps.m_RotationLife.enabled; set => ps.m_RotationLife.enabled = value; }
            public MinMaxCurve x { get => ps.m_RotationLife.x; set => ps.m_RotationLife.x = value; }
            public MinMaxCurve y { get => ps.m_RotationLife.y; set => ps.m_RotationLife.y = value; }
            public MinMaxCurve z { get => ps.m_RotationLife.z; set => ps.m_RotationLife.z = value; }
        }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public ColorBySpeedModule colorBySpeed => new ColorBySpeedModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule(this);

        // ---- playback state ----
        static readonly List<ParticleSystem> all = new List<ParticleSystem>();
        /// <summary>
        /// One generator with a fixed seed serves every system, so random start values repeat from
        /// run to run. Unity seeds each system randomly unless told otherwise.
        /// </summary>
        static readonly System.Random rng = new System.Random(1);
        static ParticleSystem()
        {
            Host.AfterUpdate += () =>
            {
                foreach (var p in all.ToArray())
                    if (p != null && p.gameObject.activeInHierarchy && p.playing && !p.paused)
                        p.Step((p.m_Main.useUnscaledTime ? Time.unscaledDeltaTime : Time.deltaTime) * p.m_Main.simulationSpeed);
            };
            Host.Resetting += () => all.Clear();
        }

        bool playing, paused, emitting; float t, emitDebt, delay; int burstsDone; Vector3 lastPos;
        List<Particle> parts = new List<Particle>();

        public bool isPlaying => playing && !paused;
        public bool isPaused => paused;
        public bool isStopped => !playing && !paused;
        public int particleCount => parts.Count;
        public float time { get => t; set => t = Math.Max(0, value); }

        internal override void OnStandInAdded()
        {
            base.OnStandInAdded(); all.Add(this);
            parts = new List<Particle>(); playing = paused = emitting = false; t = 0;
        }
        internal override void OnStandInDestroyed() { base.OnStandInDestroyed(); all.Remove(this); }
        void Awake() { if (m_Main.playOnAwake && !playing) Play(false); }

        IEnumerable<ParticleSystem> Tree(bool withChildren) =>
            withChildren ? GetComponentsInChildren<ParticleSystem>() : new[] { this };

        public void Play() => Play(true);
        public void Play(bool withChildren)
        {
            foreach (var p in Tree(withChildren))
            {
                if (p.paused) { p.paused = false; continue; }
                if (!p.playing || !p.emitting) { p.t = 0; p.burstsDone = 0; p.emitDebt = 0; p.delay = p.m_Main.startDelay.Evaluate(0, (float)rng.NextDouble()); }
                p.playing = true; p.emitting = true; p.lastPos = p.transform.position;
            }
        }
        public void Pause() => Pause(true);
        public void Pause(bool withChildren) { foreach (var p in Tree(withChildren)) if (p.playing) p.paused = true; }
        public void Stop() => Stop(true);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (var p in Tree(withChildren))
            {
                p.emitting = false; p.paused = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) p.parts.Clear();
                if (p.parts.Count == 0) p.Finish();
            }
        }
        public void Clear() => Clear(true);
        public void Clear(bool withChildren) { foreach (var p in Tree(withChildren)) p.parts.Clear(); }

        public void Simulate(float t) => Simulate(t, true, true, true);
        /// <summary>
        /// fixedTimeStep is ignored here: time always advances in slices of at most 1/30 s. Unity
        /// steps by the fixed delta time when that flag is true.
        /// </summary>
        public void Simulate(float t, bool withChildren, bool restart = true, bool fixedTimeStep = true)
        {
            foreach (var p in Tree(withChildren))
            {
                if (restart) { p.parts.Clear(); p.playing = false; p.Play(false); }
                else if (!p.playing) p.Play(false);
                for (float left = t; left > 0; left -= 1f / 30f) p.Step(Math.Min(left, 1f / 30f));
                if (p.playing) p.paused = true; // Unity leaves a simulated system paused
            }
        }

        // Particles do not collide in the stand-in, so no collision events are ever recorded.
        public int GetCollisionEvents(GameObject go, List<ParticleCollisionEvent> collisionEvents) { collisionEvents.Clear(); return 0; }

        public void Emit(int count) { for (int i = 0; i < count; i++) Spawn(default, false); }
        public void Emit(EmitParams emitParams, int count) { for (int i = 0; i < count; i++) Spawn(emitParams, true); }

        public int GetParticles(Particle[] particles) => GetParticles(particles, particles.Length, 0);
        public int GetParticles(Particle[] particles, int size, int offset = 0)
        {
            int n = Math.Max(0, Math.Min(Math.Min(size, particles.Length), parts.Count - offset));
            for (int i = 0; i < n; i++) particles[i] = parts[offset + i];
            return n;
        }
        public void SetParticles(Particle[] particles) => SetParticles(particles, particles.Length);
        public void SetParticles(Particle[] particles, int size) => SetParticles(particles, size, 0);
        public void SetParticles(Particle[] particles, int size, int offset)
        {
            if (offset == 0) parts.Clear(); else if (parts.Count > offset) parts.RemoveRange(offset, parts.Count - offset);
            for (int i = 0; i < Math.Min(size, particles.Length); i++) if (parts.Count < m_Main.maxParticles) parts.Add(particles[i]);
        }

        void Spawn(EmitParams e, bool useParams)
        {
            if (parts.Count >= m_Main.maxParticles) return;
            float r() => (float)rng.NextDouble();
            bool world = m_Main.simulationSpace == ParticleSystemSimulationSpace.World;
            Vector3 origin = world ? transform.TransformPoint(m_Shape.position) : m_Shape.position;
            Vector3 forward = world ? transform.forward : Vector3.forward;
            float life = useParams && e.hasLifetime ? e.startLifetime : m_Main.startLifetime.Evaluate(t / Math.Max(m_Main.duration, 1e-4f), r());
            float size = (useParams && e.hasSize ? e.startSize : m_Main.startSize.Evaluate(0, r())) * m_Main.startSizeMultiplier;
            parts.Add(new Particle
            {
                position = useParams && e.hasPosition ? e.position : origin,
                velocity = useParams && e.hasVelocity ? e.velocity : forward * m_Main.startSpeed.Evaluate(0, r()),
                rotation3D = useParams && e.hasRotation ? e.rotation3D : Vector3.zero,
                startLifetime = life, remainingLifetime = life, startSize = size,
                startColor = useParams && e.hasColor ? e.startColor : (Color32)m_Main.startColor.Evaluate(0, r()),
                randomSeed = (uint)rng.Next(),
            });
        }

        void Step(float dt)
        {
            if (dt <= 0) return;
            // age and move the particles
            var g = Physics.gravity;
            for (int i = parts.Count - 1; i >= 0; i--)
            {
                var p = parts[i]; p.remainingLifetime -= dt;
                if (p.remainingLifetime <= 0) { parts.RemoveAt(i); continue; }
                p.velocity += g * (m_Main.gravityModifier.Evaluate(0, 0.5f) * dt);
                p.position += p.velocity * dt; parts[i] = p;
            }
            if (emitting)
            {
                if (delay > 0) { delay -= dt; if (delay > 0) return; dt = -delay; delay = 0; }
                float dur = Math.Max(m_Main.duration, 1e-4f), before = t; t += dt;
                if (m_Emission.enabled)
                {
                    emitDebt += m_Emission.rateOverTime.Evaluate(before / dur, 0.5f) * dt;
                    var pos = transform.position;
                    emitDebt += m_Emission.rateOverDistance.Evaluate(before / dur, 0.5f) * (pos - lastPos).magnitude; lastPos = pos;
                    int n = (int)emitDebt; emitDebt -= n; Emit(n);
                    var bursts = m_Emission.bursts;
                    if (bursts != null)
                        for (; burstsDone < bursts.Length && bursts[burstsDone].time <= t; burstsDone++)
                            if (rng.NextDouble() <= bursts[burstsDone].probability) Emit((int)Math.Round(bursts[burstsDone].count.Evaluate(0, (float)rng.NextDouble())));
                }
                if (t >= dur)
                {
                    if (m_Main.loop) { t %= dur; burstsDone = 0; }
                    else { t = dur; emitting = false; }
                }
            }
            if (!emitting && parts.Count == 0) Finish();
        }

        void Finish()
        {
            if (!playing) return;
            playing = false; paused = false;
            switch (m_Main.stopAction)
            {
                case ParticleSystemStopAction.Disable: gameObject.SetActive(false); break;
                case ParticleSystemStopAction.Destroy: Object.Destroy(gameObject); break;
                case ParticleSystemStopAction.Callback: gameObject.SendMessage("OnParticleSystemStopped", SendMessageOptions.DontRequireReceiver); break;
            }
        }
    }

    public struct ParticleCollisionEvent
    {
        public Vector3 intersection { get; internal set; }
        public Vector3 normal { get; internal set; }
        public Vector3 velocity { get; internal set; }
    }
}
