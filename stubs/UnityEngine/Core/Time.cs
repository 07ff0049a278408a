// Stand-in for UnityEngine (core module): plain replacement so the game's scripts run without Unity.
using System;

namespace UnityEngine
{
    /// Frame clock; the host (UnityStandIn.Host) advances it, so time is simulated and repeatable.
    public static class Time
    {
        internal static double s_time, s_unscaledTime, s_fixedTime;
        internal static float s_deltaTime = 1f / 60f, s_unscaledDeltaTime = 1f / 60f;
        internal static bool s_inFixedStep;
        static float s_timeScale = 1f;

        public static float time => s_inFixedStep ? (float)s_fixedTime : (float)s_time;
        public static double timeAsDouble => s_inFixedStep ? s_fixedTime : s_time;
        public static float deltaTime => s_inFixedStep ? fixedDeltaTime : s_deltaTime;
        public static float unscaledTime => (float)s_unscaledTime;
        public static float unscaledDeltaTime => s_inFixedStep ? fixedDeltaTime : s_unscaledDeltaTime;
        public static float realtimeSinceStartup => (float)s_unscaledTime;
        public static double realtimeSinceStartupAsDouble => s_unscaledTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; internal set; }
        public static float timeScale
        {
            get => s_timeScale;
            set { if (value < 0f) throw new ArgumentException("Time.timeScale can't be negative"); s_timeScale = value; }
        }

        // The frame count runs on, as a process's does, so a frame stamp that a static kept from an
        // earlier world never matches a frame of the next one.
        internal static void ResetClock()
        {
            s_time = s_unscaledTime = s_fixedTime = 0; s_inFixedStep = false;
            s_timeScale = 1f; fixedDeltaTime = 0.02f;
        }
    }

    public enum RuntimeInitializeLoadType { AfterSceneLoad, BeforeSceneLoad, AfterAssembliesLoaded, BeforeSplashScreen, SubsystemRegistration }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeLoadType loadType { get; set; }
        public RuntimeInitializeOnLoadMethodAttribute() { loadType = RuntimeInitializeLoadType.AfterSceneLoad; }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { this.loadType = loadType; }
    }
}
