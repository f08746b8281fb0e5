// Stand-in for UnityEngine.Texture: the base of textures, with size and sampling settings.
namespace UnityEngine
{
    public partial class Texture : Object
    {
        public int width { get; set; }
        public int height { get; set; }
        public int anisoLevel { get; set; } = 1;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapModeU { get; set; }
        public TextureWrapMode wrapModeV { get; set; }

        /// <summary>The wrap mode of both directions.</summary>
        public TextureWrapMode wrapMode
        {
            get => wrapModeU;
            set
            {
                wrapModeU = value;
                wrapModeV = value;
            }
        }
    }
}
