// Stand-in for Valheim's DungeonGenerator: a marker class for a dungeon's builder, found with GetComponent; no behaviour.
using UnityEngine;

public partial class DungeonGenerator : MonoBehaviour
{
}
