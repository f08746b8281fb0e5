// Stand-in for Valheim's MineRock: an old-style mineable rock; its area root holds the parts.
using UnityEngine;

public partial class MineRock : MonoBehaviour
{
    public float m_health = 2f;
    public GameObject m_areaRoot;
    public EffectList m_destroyedEffect = new EffectList();
    public DropTable m_dropItems = new DropTable();
}
