// Stand-in for UnityEngine.GUI: immediate-mode drawing calls that only keep the colour, depth and skin.
namespace UnityEngine
{
    public static partial class GUI
    {
        private static GUISkin s_skin;

        public static Color color { get; set; } = Color.white;
        public static int depth { get; set; }

        /// <summary>The current skin, made on first use.</summary>
        public static GUISkin skin
        {
            get
            {
                if (s_skin == null)
                {
                    s_skin = new GUISkin { label = new GUIStyle() };
                }
                return s_skin;
            }
            set => s_skin = value;
        }

        public static void DrawTexture(Rect position, Texture image)
        {
        }

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend)
        {
        }

        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend)
        {
        }

        public static void Label(Rect position, string text, GUIStyle style)
        {
        }
    }
}
