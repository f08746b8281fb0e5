// Stand-in for Valheim's PlayerProfile: keeps the logout point, saved from the local player on logout (patched by the plug-in).
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class PlayerProfile
{
    /// <summary>Where the player comes back into the world.</summary>
    public Vector3 LogoutPoint;

    public void SetLogoutPoint(Vector3 point)
    {
        LogoutPoint = point;
    }

    /// <summary>Saves the local player's position as the logout point.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveLogoutPoint()
    {
        if (Player.m_localPlayer != null)
        {
            SetLogoutPoint(Player.m_localPlayer.transform.position);
        }
    }
}
