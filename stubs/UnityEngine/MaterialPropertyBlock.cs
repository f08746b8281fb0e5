// Stand-in for UnityEngine.MaterialPropertyBlock: per-renderer values that override a material's.
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class MaterialPropertyBlock
    {
        /// <summary>
        /// Only float values are kept here, unlike Unity's block, which also holds vectors, colours
        /// and textures.
        /// </summary>
        internal Dictionary<int, float> m_floats = new Dictionary<int, float>();

        public MaterialPropertyBlock()
        {
        }

        public void SetFloat(int nameID, float value) => m_floats[nameID] = value;

        public float GetFloat(int nameID) => m_floats.TryGetValue(nameID, out float f) ? f : 0f;

        public void Clear() => m_floats.Clear();
    }
}
