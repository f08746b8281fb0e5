// Stand-in for Valheim's Fish: a marker class for a fish in the water, found with GetComponent; no behaviour.
using UnityEngine;

public partial class Fish : MonoBehaviour
{
}
