// Stand-in for Valheim's Trader: a marker class for a trader, found with GetComponent; no behaviour.
using UnityEngine;

public partial class Trader : MonoBehaviour
{
}
