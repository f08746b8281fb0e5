// Stand-in for Valheim's AudioMan: the sound manager; its presence tells the plug-in that sounds may be played.
using UnityEngine;

public partial class AudioMan : MonoBehaviour
{
    public static AudioMan instance { get; private set; }

    private void Awake()
    {
        instance = this;
    }
}
