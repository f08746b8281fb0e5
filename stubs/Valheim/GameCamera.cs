// Stand-in for Valheim's GameCamera: the player's camera; each frame it puts the audio listener at the player (patched by the plug-in).
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class GameCamera : MonoBehaviour
{
    public static GameCamera instance { get; private set; }

    public float m_shakeFreq = 10f;
    public Camera m_skyCamera;
    private AudioListener m_listner;
    private bool m_freeFly;

    private void Awake()
    {
        instance = this;
        m_listner = GetComponentInChildren<AudioListener>(true);
    }

    /// <summary>Camera shake is not simulated.</summary>
    public void AddShake(Vector3 point, float range, float strength, bool continous)
    {
    }

    /// <summary>How far behind the player's eye the camera sits.</summary>
    public float m_distance = 4f;

    private void LateUpdate()
    {
        UpdateCamera();
        UpdateListner();
    }

    /// <summary>Follows the local player: behind the eye, looking where the player looks (free fly keeps the camera where it is).</summary>
    private void UpdateCamera()
    {
        Player player = Player.m_localPlayer;
        if (player == null || m_freeFly) return;
        Vector3 look = player.GetLookDir();
        transform.rotation = Quaternion.LookRotation(look);
        transform.position = player.GetHeadPoint() - look * m_distance;
    }

    /// <summary>Puts the audio listener at the local player, or at the camera in free fly.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateListner()
    {
        if (m_listner == null) return;
        Player player = Player.m_localPlayer;
        m_listner.transform.position = player != null && !m_freeFly ? player.transform.position + Vector3.up * 1.6f : transform.position;
    }
}
