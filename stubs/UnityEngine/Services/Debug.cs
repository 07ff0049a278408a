// Stand-in for UnityEngine (Debug): plain replacement so the game's scripts run without Unity; logs go to standard output.
using System;

namespace UnityEngine
{
    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    public static class Debug
    {
        public static void Log(object message) => Write(LogType.Log, message);
        /// <summary>
        /// The context argument is ignored in these overloads, while Unity links the message to
        /// that object.
        /// </summary>
        public static void Log(object message, Object context) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogError(object message, Object context) => Write(LogType.Error, message);
        public static void LogException(Exception exception) => LogException(exception, null);

        public static void LogException(Exception exception, Object context)
        {
            string condition = exception == null ? "Null" : exception.GetType().FullName + ": " + exception.Message;
            string stack = exception?.StackTrace ?? "";
            Console.Out.WriteLine("Exception: " + condition + (stack.Length > 0 ? Environment.NewLine + stack : ""));
            Application.SendLog(condition, stack, LogType.Exception);
        }

        /// <summary>
        /// This body is empty and draws nothing, unlike Unity, which shows the ray in the Scene
        /// view.
        /// </summary>
        public static void DrawRay(Vector3 start, Vector3 dir, Color color) { }

        static void Write(LogType type, object message)
        {
            string text = message == null ? "Null" : message.ToString();
            Console.Out.WriteLine(type switch { LogType.Warning => "Warning: ", LogType.Error => "Error: ", _ => "" } + text);
            Application.SendLog(text, "", type);
        }
    }
}
