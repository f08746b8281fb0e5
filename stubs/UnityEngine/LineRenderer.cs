// Stand-in for UnityEngine.LineRenderer: keeps its points and look.
using System;

namespace UnityEngine
{
    public partial class LineRenderer : Renderer
    {
        private Vector3[] m_positions = new Vector3[0];

        /// <summary>How many points the line has; changing it keeps the first points.</summary>
        public int positionCount
        {
            get => m_positions.Length;
            set => Array.Resize(ref m_positions, Math.Max(0, value));
        }

        public void SetPosition(int index, Vector3 position)
        {
            // An index outside 0..positionCount-1 is ignored without a message, where Unity logs
            // an error.
            if (index >= 0 && index < m_positions.Length)
            {
                m_positions[index] = position;
            }
        }

        public Vector3 GetPosition(int index) => m_positions[index];

        /// <summary>Sets the first positionCount points from the array.</summary>
        public void SetPositions(Vector3[] positions)
        {
            Array.Copy(positions, m_positions, Math.Min(positions.Length, m_positions.Length));
        }

        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; } = new AnimationCurve(new Keyframe(0f, 1f));
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineAlignment alignment { get; set; }
        public LineTextureMode textureMode { get; set; }
    }
}
