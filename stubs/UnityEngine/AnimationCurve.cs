// Stand-in for UnityEngine.AnimationCurve: holds its keys.
using System;

namespace UnityEngine
{
    public partial class AnimationCurve
    {
        private Keyframe[] m_keys;

        public AnimationCurve(params Keyframe[] keys)
        {
            m_keys = keys != null ? (Keyframe[])keys.Clone() : new Keyframe[0];
        }

        /// <summary>A straight line from (timeStart, valueStart) to (timeEnd, valueEnd).</summary>
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            float tangent = timeEnd != timeStart ? (valueEnd - valueStart) / (timeEnd - timeStart) : 0f;
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, tangent), new Keyframe(timeEnd, valueEnd, tangent, 0f));
        }

        public Keyframe[] keys
        {
            get => (Keyframe[])m_keys.Clone();
            set => m_keys = value != null ? (Keyframe[])value.Clone() : new Keyframe[0];
        }

        public int length => m_keys.Length;

        /// <summary>Does nothing here: tangents only shape how the curve is drawn.</summary>
        public void SmoothTangents(int index, float weight)
        {
        }
    }
}
