// Stand-in for UnityEngine.LODGroup: keeps the levels of detail set on it.
namespace UnityEngine
{
    public partial class LODGroup : Component
    {
        private LOD[] m_lods = new LOD[0];

        public bool enabled { get; set; } = true;

        public LOD[] GetLODs() => (LOD[])m_lods.Clone();

        public void SetLODs(LOD[] lods)
        {
            m_lods = lods != null ? (LOD[])lods.Clone() : new LOD[0];
        }
    }
}
