using UnityEngine;

namespace WeaponsOfMassDestruction
{
    /// <summary>
    /// The jaw of a troll figure: found on the figure's head, opened by degrees about its own
    /// x axis from where it rested.
    /// </summary>
    internal sealed class TrollMouth
    {
        private const string JawBone = "Jaw";
        private readonly Transform m_jaw;
        private readonly Quaternion m_rest;

        private TrollMouth(Transform jaw)
        {
            m_jaw = jaw;
            m_rest = jaw.localRotation;
        }

        /// <summary>The mouth of a figure, or null when it has no head or no jaw.</summary>
        public static TrollMouth Of(RocketModel model)
        {
            if (model == null || model.Head == null)
            {
                return null;
            }
            Transform jaw = model.Head.Find(JawBone);
            if (jaw == null)
            {
                foreach (Transform bone in model.Head.GetComponentsInChildren<Transform>(true))
                {
                    if (bone.name == JawBone)
                    {
                        jaw = bone;
                        break;
                    }
                }
            }
            return jaw != null ? new TrollMouth(jaw) : null;
        }

        /// <summary>Opens the jaw this many degrees from rest; 0 closes it.</summary>
        public void Open(double degrees)
        {
            if (m_jaw == null)
            {
                return;
            }
            m_jaw.localRotation = m_rest * Quaternion.AngleAxis(-(float)degrees, Vector3.right);
        }
    }
}
