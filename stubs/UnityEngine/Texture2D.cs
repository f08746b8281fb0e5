// Stand-in for UnityEngine.Texture2D: a texture that keeps its pixels (row by row from the bottom left).
using System;

namespace UnityEngine
{
    public partial class Texture2D : Texture
    {
        private static Texture2D s_white;
        private Color[] m_pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
            : this(width, height, textureFormat, mipChain, false)
        {
        }

        /// <summary>
        /// mipChain and linear are ignored and a single level of pixels is kept, while Unity
        /// allocates a mipmap chain when mipChain is true and uses linear for the color space of
        /// the data.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
            m_pixels = new Color[Math.Max(0, width * height)];
        }

        public TextureFormat format { get; }

        /// <summary>A small all-white texture, shared.</summary>
        public static Texture2D whiteTexture
        {
            get
            {
                if (s_white == null)
                {
                    s_white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                    Array.Fill(s_white.m_pixels, Color.white);
                }
                return s_white;
            }
        }

        /// <summary>A copy of all width * height pixels.</summary>
        public Color[] GetPixels() => (Color[])m_pixels.Clone();

        public void SetPixels(Color[] colors) => Array.Copy(colors, m_pixels, Math.Min(colors.Length, m_pixels.Length));

        public void SetPixels32(Color32[] colors)
        {
            for (int i = 0; i < colors.Length && i < m_pixels.Length; i++)
            {
                m_pixels[i] = colors[i];
            }
        }

        /// <summary>
        /// Out-of-range coordinates are always clamped here, while Unity clamps or repeats them
        /// according to the texture's wrap mode.
        /// </summary>
        public Color GetPixel(int x, int y) => m_pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];

        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < width && y < height)
            {
                m_pixels[y * width + x] = color;
            }
        }

        /// <summary>Does nothing here: there is no graphics card to upload to.</summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
        }
    }
}
