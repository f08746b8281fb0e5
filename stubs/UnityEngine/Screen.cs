// Stand-in for UnityEngine.Screen: the size of the screen, 1920 by 1080 unless the host changes it.
namespace UnityEngine
{
    public static partial class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }
}
