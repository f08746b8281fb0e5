// Stand-in for UnityEngine.Renderer: the base of renderers, keeping materials, a property block and settings.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public partial class Renderer : Component
    {
        private Material[] m_materials = new Material[0];
        private MaterialPropertyBlock m_block;

        public bool enabled { get; set; } = true;
        public bool allowOcclusionWhenDynamic { get; set; } = true;
        public bool receiveShadows { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;

        /// <summary>The first material.</summary>
        public Material sharedMaterial
        {
            get => m_materials.Length > 0 ? m_materials[0] : null;
            set
            {
                if (m_materials.Length == 0)
                {
                    m_materials = new[] { value };
                }
                else
                {
                    Material[] next = (Material[])m_materials.Clone();
                    next[0] = value;
                    m_materials = next;
                }
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])m_materials.Clone();
            set => m_materials = value != null ? (Material[])value.Clone() : new Material[0];
        }

        /// <summary>Copies the renderer's block values into properties (clearing what it held).</summary>
        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            // Only the float table is carried over here, while Unity's GetPropertyBlock fills
            // properties with every kind of value the renderer's block holds.
            properties.m_floats = m_block != null ? new Dictionary<int, float>(m_block.m_floats) : new Dictionary<int, float>();
        }

        /// <summary>Keeps a copy of the block's values.</summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            m_block = new MaterialPropertyBlock();
            if (properties != null)
            {
                m_block.m_floats = new Dictionary<int, float>(properties.m_floats);
            }
        }
    }
}
