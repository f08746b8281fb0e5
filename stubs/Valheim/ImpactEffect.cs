// Stand-in for Valheim's ImpactEffect: the damage and effect a moving body (a log) deals when it hits; stored only.
using UnityEngine;

public partial class ImpactEffect : MonoBehaviour
{
    public HitData.DamageTypes m_damages;
    public EffectList m_hitEffect = new EffectList();
}
