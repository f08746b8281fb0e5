// Stand-in for Valheim's BossStone: a marker class for a boss altar stone, found with GetComponent; no behaviour.
using UnityEngine;

public partial class BossStone : MonoBehaviour
{
}
