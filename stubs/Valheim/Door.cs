// Stand-in for Valheim's Door: only its open and close effect lists are kept.
using UnityEngine;

public partial class Door : MonoBehaviour
{
    public EffectList m_openEffects = new EffectList();
    public EffectList m_closeEffects = new EffectList();
}
