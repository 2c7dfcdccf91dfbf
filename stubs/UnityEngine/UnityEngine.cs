// Stand-in for UnityEngine, the game engine that hosts the plug-in: only the members the plug-in uses.
using System;

namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        internal static void Receive(object message, LogType type)
        {
            Console.WriteLine(message);
            logMessageReceived?.Invoke(message?.ToString(), Environment.StackTrace, type);
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Application.Receive(message, LogType.Log);

        public static void LogError(object message) => Application.Receive(message, LogType.Error);
    }
}
