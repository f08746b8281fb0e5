// Stand-in for UnityEngine.Gradient: holds its colour and alpha keys.
namespace UnityEngine
{
    public partial class Gradient
    {
        public Gradient()
        {
        }

        public GradientColorKey[] colorKeys { get; set; } = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        public GradientAlphaKey[] alphaKeys { get; set; } = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
        public GradientMode mode { get; set; }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            // Keeps the caller's arrays themselves, so later edits to them change this gradient;
            // Unity copies the keys.
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }
    }
}
