// Stand-in for UnityEngine.Graphics: drawing calls, which do nothing without a graphics card.
namespace UnityEngine
{
    public static partial class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest)
        {
        }
    }
}
