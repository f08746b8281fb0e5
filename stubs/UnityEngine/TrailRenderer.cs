// Stand-in for UnityEngine.TrailRenderer: draws a trail behind a moving object (nothing to draw here).
namespace UnityEngine
{
    public partial class TrailRenderer : Renderer
    {
    }
}
