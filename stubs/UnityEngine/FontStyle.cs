// Stand-in for UnityEngine.FontStyle: the font style of a GUIStyle (Unity's values).
namespace UnityEngine
{
    public enum FontStyle
    {
        Normal = 0,
        Bold = 1,
        Italic = 2,
        BoldAndItalic = 3
    }
}
