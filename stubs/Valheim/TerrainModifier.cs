// Stand-in for Valheim's TerrainModifier: a building's flattening of the ground, only looked for by type here.
using UnityEngine;

public partial class TerrainModifier : MonoBehaviour
{
}
