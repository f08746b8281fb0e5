// Stand-in for Valheim's Container: a marker class for a chest or other container, found with GetComponent; no behaviour.
using UnityEngine;

public partial class Container : MonoBehaviour
{
}
