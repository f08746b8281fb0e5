// Stand-in for Valheim's HitArea: a marker class for a hit area of a larger object, found with GetComponent; no behaviour.
using UnityEngine;

public partial class HitArea : MonoBehaviour
{
}
