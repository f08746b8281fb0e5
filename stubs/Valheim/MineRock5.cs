// Stand-in for Valheim's MineRock5: a fractured mineable rock; m_health is the health of one part.
using UnityEngine;

public partial class MineRock5 : MonoBehaviour
{
    public float m_health = 2f;
    public EffectList m_destroyedEffect = new EffectList();
    public DropTable m_dropItems = new DropTable();
}
