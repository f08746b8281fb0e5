// Stand-in for UnityEngine.LOD: one level of detail, the renderers drawn at it.
namespace UnityEngine
{
    public partial struct LOD
    {
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
        }

        public float screenRelativeTransitionHeight { get; set; }
        public Renderer[] renderers { get; set; }
    }
}
