// Stand-in for Valheim's CreatureSpawner: a marker class for a creature spawn point, found with GetComponent; no behaviour.
using UnityEngine;

public partial class CreatureSpawner : MonoBehaviour
{
}
