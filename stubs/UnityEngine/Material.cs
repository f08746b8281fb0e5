// Stand-in for UnityEngine.Material: a shader and the named values set on it.
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Material : Object
    {
        private readonly Dictionary<string, float> m_floats = new Dictionary<string, float>();
        private readonly Dictionary<string, Vector4> m_vectors = new Dictionary<string, Vector4>();
        private readonly Dictionary<string, Texture> m_textures = new Dictionary<string, Texture>();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        /// <summary>A copy of the source: its shader, name, queue and every value set on it.</summary>
        public Material(Material source)
        {
            if (source == null)
            {
                return;
            }
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            mainTextureOffset = source.mainTextureOffset;
            mainTextureScale = source.mainTextureScale;
            m_floats = new Dictionary<string, float>(source.m_floats);
            m_vectors = new Dictionary<string, Vector4>(source.m_vectors);
            m_textures = new Dictionary<string, Texture>(source.m_textures);
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public Vector2 mainTextureOffset { get; set; }
        public Vector2 mainTextureScale { get; set; } = Vector2.one;

        /// <summary>The "_Color" value.</summary>
        public Color color
        {
            get => GetColor("_Color");
            set => SetColor("_Color", value);
        }

        /// <summary>The "_MainTex" texture.</summary>
        public Texture mainTexture
        {
            get => m_textures.TryGetValue("_MainTex", out Texture t) ? t : null;
            set => SetTexture("_MainTex", value);
        }

        /// <summary>True when a value of that name has been set.</summary>
        public bool HasProperty(string name) => m_floats.ContainsKey(name) || m_vectors.ContainsKey(name) || m_textures.ContainsKey(name);

        public float GetFloat(string name) => m_floats.TryGetValue(name, out float f) ? f : 0f;
        public void SetFloat(string name, float value) => m_floats[name] = value;

        /// <summary>A vector or colour value (colours and vectors share their store, as in Unity).</summary>
        public Vector4 GetVector(string name) => m_vectors.TryGetValue(name, out Vector4 v) ? v : Vector4.zero;
        public void SetVector(string name, Vector4 value) => m_vectors[name] = value;

        public Color GetColor(string name)
        {
            Vector4 v = GetVector(name);
            return new Color(v.x, v.y, v.z, v.w);
        }

        public void SetColor(string name, Color value) => m_vectors[name] = new Vector4(value.r, value.g, value.b, value.a);

        public void SetTexture(string name, Texture value) => m_textures[name] = value;
    }
}
