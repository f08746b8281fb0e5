// Stand-in for Valheim's RuneStone: a marker class for a rune stone, found with GetComponent; no behaviour.
using UnityEngine;

public partial class RuneStone : MonoBehaviour
{
}
