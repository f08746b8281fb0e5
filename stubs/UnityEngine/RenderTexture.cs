// Stand-in for UnityEngine.RenderTexture: a render target that only remembers its settings and whether it was created.
namespace UnityEngine
{
    public partial class RenderTexture : Texture
    {
        private bool m_created;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
            this.depth = depth;
            this.format = format;
        }

        public static RenderTexture active { get; set; }

        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public int antiAliasing { get; set; } = 1;
        public bool autoGenerateMips { get; set; } = true;
        public bool useMipMap { get; set; }

        public bool Create()
        {
            // Only a flag is set and success is always reported, while Unity allocates the texture
            // on the graphics device and returns false when that fails.
            m_created = true;
            return true;
        }

        public bool IsCreated() => m_created;

        public void Release()
        {
            m_created = false;
        }
    }
}
