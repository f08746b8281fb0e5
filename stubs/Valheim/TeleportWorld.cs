// Stand-in for Valheim's TeleportWorld: a marker class for a portal, found with GetComponent; no behaviour.
using UnityEngine;

public partial class TeleportWorld : MonoBehaviour
{
}
