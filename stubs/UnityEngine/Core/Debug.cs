// Stand-in for the Unity engine's Debug: log lines to standard output.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        static void Write(LogType type, object message)
        {
            string text = message == null ? "Null" : message.ToString();
            string prefix = type == LogType.Warning ? "Warning: " : type == LogType.Error || type == LogType.Exception || type == LogType.Assert ? "Error: " : "";
            // Only prints to standard output; Unity also records stack traces and log callbacks.
            Console.WriteLine(prefix + text);
        }
        public static void Log(object message) { Write(LogType.Log, message); }
        public static void LogWarning(object message) { Write(LogType.Warning, message); }
        public static void LogError(object message) { Write(LogType.Error, message); }
        public static void LogException(Exception exception) { Write(LogType.Exception, exception); }
    }
}
