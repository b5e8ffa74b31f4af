// Stand-in for the Unity engine: Debug (the log, written to standard error and counted).
using System;

namespace UnityEngine
{
    public enum LogType { Log }
    public enum StackTraceLogType { None }

    public static class Debug
    {
        public static void Log(object message) => Write("[Log] ", message);
        public static void LogWarning(object message) => Write("[Warning] ", message);
        public static void LogError(object message) => Write("[Error] ", message, true);
        public static void LogException(Exception e) => Write("[Exception] ", e, true);

        // Errors and exceptions are also kept in EngineLoop.Errors; any thread may log.
        static void Write(string level, object message, bool error = false)
        {
            string text = (message ?? "Null").ToString();
            lock (EngineLoop.Errors)
            {
                if (error) EngineLoop.Errors.Add(text);
                Console.Error.WriteLine(level + text);
            }
        }
    }
}
