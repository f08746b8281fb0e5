// Stand-in for Valheim's Ship: a marker class for a ship, found with GetComponent; no behaviour.
using UnityEngine;

public partial class Ship : MonoBehaviour
{
}
