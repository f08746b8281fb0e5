// Stand-in for Valheim's Hud: the radial menu is never open in the stand-in.
using UnityEngine;

public partial class Hud : MonoBehaviour
{
    public static bool InRadial() => false;
}
