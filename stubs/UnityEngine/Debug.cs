// Stand-in for UnityEngine.Debug: log lines printed to standard output and raised on Application.logMessageReceived.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        // Unity numbers its log types Error 0, Assert 1, Warning 2, Log 3, Exception 4.
        private const LogType WarningType = (LogType)2;
        private const LogType LogTypeLog = (LogType)3;

        public static void Log(object message) => Write(message, LogTypeLog);

        public static void LogWarning(object message) => Write(message, WarningType);

        public static void LogError(object message) => Write(message, LogType.Error);

        /// <summary>Prints an exception as Unity does ("Type: message" and the stack trace).</summary>
        public static void LogException(Exception exception)
        {
            string text = exception.GetType().Name + ": " + exception.Message;
            string stack = exception.StackTrace ?? "";
            System.Console.WriteLine(stack.Length > 0 ? text + Environment.NewLine + stack : text);
            Application.RaiseLog(text, stack, LogType.Exception);
        }

        private static void Write(object message, LogType type)
        {
            string text = message?.ToString() ?? "Null";
            System.Console.WriteLine(text);
            Application.RaiseLog(text, "", type);
        }
    }
}
