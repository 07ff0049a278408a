// Stand-in for UnityEngine (Application, Screen, Cursor): plain replacement so the game's scripts run without Unity.
using System;
using System.IO;

namespace UnityEngine
{
    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, LinuxPlayer = 13, LinuxEditor = 16 }
    public enum ThreadPriority { Low = 0, BelowNormal = 1, Normal = 2, High = 4 }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        /// <summary>Set by Quit(); the host reads it to stop running frames.</summary>
        public static bool QuitRequested { get; set; }
        /// <summary>
        /// isPlaying is fixed at true and isEditor at false, while in Unity both depend on whether
        /// the code runs in the editor or in a built player.
        /// </summary>
        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isFocused { get; internal set; } = true;
        public static int targetFrameRate { get; set; } = -1;
        public static ThreadPriority backgroundLoadingPriority { get; set; } = ThreadPriority.BelowNormal;
        public static RuntimePlatform platform =>
            OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer :
            OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;

        public static event Action quitting;
        public static event LogCallback logMessageReceived;

        /// <summary>UNITY_STANDIN_DATA when set, else a folder under the user's local application data; created on first use.</summary>
        public static string persistentDataPath
        {
            // Unity builds this path from the company and product names, which play no part here.
            get
            {
                string path = Environment.GetEnvironmentVariable("UNITY_STANDIN_DATA");
                if (string.IsNullOrEmpty(path))
                {
                    string root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify);
                    if (string.IsNullOrEmpty(root)) root = Path.GetTempPath();
                    path = Path.Combine(root, "UnityStandIn", "Game");
                }
                path = Path.GetFullPath(path);
                if (path != createdPath) { Directory.CreateDirectory(path); createdPath = path; }
                return path;
            }
        }
        static string createdPath;

        public static bool CanStreamedLevelBeLoaded(string levelName) => UnityStandIn.Host.HasScene(levelName);

        public static void Quit()
        {
            QuitRequested = true;
            quitting?.Invoke();
            PlayerPrefs.Save();
        }

        internal static void SendLog(string condition, string stackTrace, LogType type) => logMessageReceived?.Invoke(condition, stackTrace, type);
    }

    public enum FullScreenMode { ExclusiveFullScreen = 0, FullScreenWindow = 1, MaximizedWindow = 2, Windowed = 3 }

    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;
        public static Rect safeArea => new Rect(0f, 0f, width, height);

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            // The new size takes effect at once here, while Unity applies a resolution change only
            // after the current frame ends.
            Screen.width = width; Screen.height = height; fullScreenMode = fullscreenMode;
        }
    }

    public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; } = CursorLockMode.None;
    }
}
