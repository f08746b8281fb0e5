// Stand-in for UnityEngine.GL: low-level drawing calls, which do nothing without a graphics card.
namespace UnityEngine
{
    public static partial class GL
    {
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor)
        {
        }
    }
}
