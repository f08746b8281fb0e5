// Stand-in for Valheim's Raven: a marker class for the ravens, Hugin and Munin, found with GetComponent; no behaviour.
using UnityEngine;

public partial class Raven : MonoBehaviour
{
}
