// Stand-in for Valheim's ZNetPeer: another machine in the session (single player has none).
using UnityEngine;

public partial class ZNetPeer
{
    public Vector3 m_refPos;
    public long m_uid;
}
