// Stand-in for Valheim's Teleport: a marker class for a dungeon entrance or exit, found with GetComponent; no behaviour.
using UnityEngine;

public partial class Teleport : MonoBehaviour
{
}
