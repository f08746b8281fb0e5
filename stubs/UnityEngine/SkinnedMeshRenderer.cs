// Stand-in for UnityEngine.SkinnedMeshRenderer: a mesh bent by bones; keeps its mesh, bones and settings.
namespace UnityEngine
{
    public partial class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public Bounds localBounds { get; set; }
        public SkinQuality quality { get; set; }
        public bool updateWhenOffscreen { get; set; }
    }
}
