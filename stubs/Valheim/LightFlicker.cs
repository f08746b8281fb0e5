// Stand-in for Valheim's LightFlicker: a marker class for a flickering light, found with GetComponent; no behaviour.
using UnityEngine;

public partial class LightFlicker : MonoBehaviour
{
}
