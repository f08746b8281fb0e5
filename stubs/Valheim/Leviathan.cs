// Stand-in for Valheim's Leviathan: a marker class for the huge sea creature, with the effect of its diving away.
using UnityEngine;

public partial class Leviathan : MonoBehaviour
{
    public EffectList m_leaveEffects = new EffectList();
}
