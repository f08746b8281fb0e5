// Stand-in for Valheim's OfferingBowl: a marker class for an offering altar, found with GetComponent; no behaviour.
using UnityEngine;

public partial class OfferingBowl : MonoBehaviour
{
}
