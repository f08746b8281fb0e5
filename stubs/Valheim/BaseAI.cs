// Stand-in for Valheim's BaseAI: a creature's brain; only its sound effect lists are kept.
using UnityEngine;

public partial class BaseAI : MonoBehaviour
{
    public EffectList m_alertedEffects = new EffectList();
    public EffectList m_idleSound = new EffectList();
}
