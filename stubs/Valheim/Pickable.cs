// Stand-in for Valheim's Pickable: a plant or item picked by hand (picked state in ZDO s_picked).
using UnityEngine;

public partial class Pickable : MonoBehaviour
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
}
