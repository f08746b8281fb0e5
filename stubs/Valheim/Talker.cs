// Stand-in for Valheim's Talker: only its kinds of chat message are used.
using UnityEngine;

public partial class Talker : MonoBehaviour
{
    public enum Type
    {
        Whisper, Normal, Shout, Ping
    }
}
