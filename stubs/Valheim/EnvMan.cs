// Stand-in for Valheim's EnvMan: the environment; a steady wind.
using UnityEngine;

public partial class EnvMan : MonoBehaviour
{
    public static EnvMan instance { get; private set; }

    public Vector3 m_windDir = new Vector3(0.6f, 0f, 0.8f);
    public float m_windIntensity = 0.5f;

    private void Awake()
    {
        instance = this;
    }

    public Vector3 GetWindDir() => m_windDir;

    public float GetWindIntensity() => m_windIntensity;
}
