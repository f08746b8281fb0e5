// Stand-in for Valheim's DamageText: the floating damage numbers; only its range is kept.
using UnityEngine;

public partial class DamageText : MonoBehaviour
{
    public static DamageText instance { get; private set; }

    public float m_maxTextDistance = 30f;

    private void Awake()
    {
        instance = this;
    }
}
