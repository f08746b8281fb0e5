// Stand-in for Valheim's TextInput: never open in the stand-in.
using UnityEngine;

public partial class TextInput : MonoBehaviour
{
    public static bool IsVisible() => false;
}
