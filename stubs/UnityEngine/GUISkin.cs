// Stand-in for UnityEngine.GUISkin: the styles the GUI draws with.
namespace UnityEngine
{
    public partial class GUISkin : ScriptableObject
    {
        public GUIStyle label { get; set; } = new GUIStyle();
    }
}
