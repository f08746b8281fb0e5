// Stand-in for Valheim's Ragdoll: a marker class for a dead creature's body, found with GetComponent; no behaviour.
using UnityEngine;

public partial class Ragdoll : MonoBehaviour
{
}
