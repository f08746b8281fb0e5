// Stand-in for UnityEngine.GUIStyle: text style settings.
namespace UnityEngine
{
    public partial class GUIStyle
    {
        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            if (other != null)
            {
                alignment = other.alignment;
                fontSize = other.fontSize;
                fontStyle = other.fontStyle;
                richText = other.richText;
            }
        }

        public TextAnchor alignment { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public bool richText { get; set; }
    }
}
