// Stand-in for Valheim's Chair: a seat with its attach point and sitting animation.
using UnityEngine;

public partial class Chair : MonoBehaviour
{
    public string m_attachAnimation = "attach_chair";
    public Transform m_attachPoint;
}
