// Stand-in for UnityEngine.MeshRenderer: draws the MeshFilter's mesh (nothing to draw here).
namespace UnityEngine
{
    public partial class MeshRenderer : Renderer
    {
    }
}
