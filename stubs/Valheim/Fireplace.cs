// Stand-in for Valheim's Fireplace: the fire's looks by fuel level, stored only.
using UnityEngine;

public partial class Fireplace : MonoBehaviour
{
    public GameObject m_enabledObject;
    public GameObject m_enabledObjectLow;
    public GameObject m_enabledObjectHigh;
    public GameObject m_fullObject;
    public GameObject m_halfObject;
    public GameObject m_emptyObject;
    public GameObject m_playerBaseObject;
}
