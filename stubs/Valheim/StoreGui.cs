// Stand-in for Valheim's StoreGui: never open in the stand-in.
using UnityEngine;

public partial class StoreGui : MonoBehaviour
{
    public static bool IsVisible() => false;
}
