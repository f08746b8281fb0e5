// Stand-in for UnityEngine.RenderSettings: the scene's fog and ambient light, which the plug-in reads and writes.
namespace UnityEngine
{
    public static partial class RenderSettings
    {
        public static float fogDensity { get; set; } = 0.01f;

        /// <summary>The scene's ambient light colour; the host may change it for night.</summary>
        public static Color ambientLight { get; set; } = new Color(0.212f, 0.227f, 0.259f, 1f);
    }
}
