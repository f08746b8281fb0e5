// Stand-in for Valheim's Game: the running game, its world settings and the player's profile.
using UnityEngine;

public partial class Game : MonoBehaviour
{
    public static Game instance { get; private set; }

    public static float m_eitrRate = 1f;
    public static int m_worldLevel;
    public string m_StartLocation = "StartTemple";
    public float m_worldLevelMineHPMultiplier = 1f;
    private readonly PlayerProfile m_playerProfile = new PlayerProfile();

    private void Awake()
    {
        instance = this;
    }

    public static bool IsPaused() => false;

    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    /// <summary>Leaving the world: the profile saves the logout point.</summary>
    public void Logout()
    {
        m_playerProfile.SaveLogoutPoint();
    }
}
