// Stand-in for Valheim's DropOnDestroyed: the drop table an object lets out when it is destroyed.
using UnityEngine;

public partial class DropOnDestroyed : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();

    /// <summary>Called by the destroy paths of pieces and destructibles: spawns the table's drops.</summary>
    public void OnDestroyed()
    {
        ObjectHealth.Drop(m_dropWhenDestroyed, transform.position);
    }
}
