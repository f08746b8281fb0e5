// Stand-in for UnityEngine.SystemInfo: the machine has no graphics device (GraphicsDeviceType.Null) unless the host says otherwise.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static partial class SystemInfo
    {
        public static GraphicsDeviceType graphicsDeviceType { get; set; } = GraphicsDeviceType.Null;
    }
}
