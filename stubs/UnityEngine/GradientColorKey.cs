// Stand-in for UnityEngine.GradientColorKey: a colour at a time of a Gradient.
namespace UnityEngine
{
    public partial struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color color, float time)
        {
            this.color = color;
            this.time = time;
        }
    }
}
