// Stand-in for Valheim's OceanBubbleParticles: a marker class for bubbles in the sea, found with GetComponent; no behaviour.
using UnityEngine;

public partial class OceanBubbleParticles : MonoBehaviour
{
}
