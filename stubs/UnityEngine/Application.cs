// Stand-in for UnityEngine.Application: the engine version and the log event raised by Debug.
namespace UnityEngine
{
    public static partial class Application
    {
        public static event Application.LogCallback logMessageReceived;

        public static string unityVersion => "2022.3.62f2";

        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            try
            {
                logMessageReceived?.Invoke(condition, stackTrace, type);
            }
            catch (System.Exception e)
            {
                System.Console.WriteLine(e.GetType().Name + ": " + e.Message);
            }
        }
    }
}
