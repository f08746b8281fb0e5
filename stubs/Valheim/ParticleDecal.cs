// Stand-in for Valheim's ParticleDecal: a marker class for particle decals, holding its particle system.
using UnityEngine;

public partial class ParticleDecal : MonoBehaviour
{
    public ParticleSystem m_decalSystem;
}
