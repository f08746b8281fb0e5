// Stand-in for Valheim's Vegvisir: a marker class for a vegvisir stone, found with GetComponent; no behaviour.
using UnityEngine;

public partial class Vegvisir : MonoBehaviour
{
}
