// Stand-in for Valheim's Bed: a marker class for a bed, found with GetComponent; no behaviour.
using UnityEngine;

public partial class Bed : MonoBehaviour
{
}
