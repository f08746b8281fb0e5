using UnityEngine;

namespace WeaponsOfMassDestruction
{
    /// <summary>
    /// How much of THIS frame's milliseconds this mod has already used, so a
    /// job that runs to a ceiling of its own can rest under it once the
    /// frame's whole share is gone.
    /// </summary>
    internal static class FrameLedger
    {
        // What is left of a frame is never less: even a job well over budget
        // needs a millisecond or two to see who moved.
        public const float LeastMs = 0.5f;

        /// <summary>
        /// -1 matches no frame, so the first Add always resets the sum before counting.
        /// </summary>
        private static int s_frame = -1;
        private static float s_spent;

        /// Milliseconds this frame has used (0 in a later one).
        public static float Spent => Time.frameCount == s_frame ? s_spent : 0f;

        /// Counts milliseconds against the current frame.
        public static void Add(float milliseconds)
        {
            // A new frame starts its sum from zero here, so nothing carries over from the frame
            // before.
            if (Time.frameCount != s_frame)
            {
                s_frame = Time.frameCount;
                s_spent = 0f;
            }

            // Zero and negative measurements are ignored, so the sum only ever grows within a
            // frame.
            if (milliseconds > 0f)
            {
                s_spent += milliseconds;
            }
        }

        /// What is left of a <paramref name="budgetMs"/> ceiling after this
        /// frame's spending (see <see cref="BlastRules.RestOfFrameMs"/>).
        public static float Rest(float budgetMs) =>
            BlastRules.RestOfFrameMs(budgetMs, Spent, LeastMs);

        /// What is left of the frame's ceiling, taken from the configured
        /// blast budget and the last frame's length.
        public static float RestOfBudget() =>
            Rest(BlastRules.FrameBudgetMs(
                Time.unscaledDeltaTime,
                Settings.BlastBudgetMs?.Value ?? 4f));
    }
}
