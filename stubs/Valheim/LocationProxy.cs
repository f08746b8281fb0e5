// Stand-in for Valheim's LocationProxy: the networked placeholder a location is spawned from.
using UnityEngine;

public partial class LocationProxy : MonoBehaviour
{
}
