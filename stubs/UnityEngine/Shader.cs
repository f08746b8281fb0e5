// Stand-in for UnityEngine.Shader: a named shader, and stable ids for property names.
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_found = new Dictionary<string, Shader>();

        /// <summary>The shader of that name (one per name, made on first use).</summary>
        public static Shader Find(string name)
        {
            if (!s_found.TryGetValue(name, out Shader shader) || shader == null)
            {
                shader = new Shader { name = name };
                s_found[name] = shader;
            }
            return shader;
        }

        /// <summary>A stable id for the property name (FNV-1a hash of its characters).</summary>
        public static int PropertyToID(string name)
        {
            unchecked
            {
                uint hash = 2166136261;
                foreach (char c in name)
                {
                    hash = (hash ^ c) * 16777619;
                }
                return (int)hash;
            }
        }
    }
}
