// Stand-in for Valheim's TreeLog: a felled log (its pieces and drops are only stored).
using UnityEngine;

public partial class TreeLog : MonoBehaviour
{
    public EffectList m_destroyedEffect = new EffectList();
    public DropTable m_dropWhenDestroyed = new DropTable();
    public Transform[] m_subLogPoints = new Transform[0];
    public GameObject m_subLogPrefab;
}
