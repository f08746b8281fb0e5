// Stand-in for UnityEngine.Time: the game clock, advanced only by EngineLoop.Step.
namespace UnityEngine
{
    public static partial class Time
    {
        public static float deltaTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static double fixedTimeAsDouble { get; internal set; }
        public static int frameCount { get; internal set; }
        /// <summary>Follows the unscaled game clock, not the wall clock.</summary>
        public static float realtimeSinceStartup { get; internal set; }
        public static float time { get; internal set; }
        public static double timeAsDouble { get; internal set; }
        public static float timeScale { get; set; } = 1f;
        public static float unscaledDeltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
    }
}
