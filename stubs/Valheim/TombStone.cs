// Stand-in for Valheim's TombStone: a marker class for a dead player's tombstone, found with GetComponent; no behaviour.
using UnityEngine;

public partial class TombStone : MonoBehaviour
{
}
