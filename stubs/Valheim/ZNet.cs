// Stand-in for Valheim's ZNet: the session, here always a single-player server with no other peers.
using System.Collections.Generic;
using UnityEngine;

public partial class ZNet : MonoBehaviour
{
    public static ZNet instance { get; set; }

    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private Vector3 m_referencePosition;
    private SimulationDistance m_simulationDistance = new SimulationDistance(2, 4, true);

    /// <summary>Sets the instance and makes the object records and the remote calls of the session.</summary>
    private void Awake()
    {
        instance = this;
        if (ZDOMan.instance == null)
        {
            new ZDOMan();
        }
        if (ZRoutedRpc.instance == null)
        {
            new ZRoutedRpc();
        }
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
            ZDOMan.instance = null;
            ZRoutedRpc.instance = null;
        }
    }

    public bool IsServer() => true;

    public bool IsDedicated() => false;

    /// <summary>The other machines: none in single player.</summary>
    public List<ZNetPeer> GetPeers() => m_peers;

    /// <summary>Another machine by its id; there are none, so always null.</summary>
    public ZNetPeer GetPeer(long uid) => null;

    /// <summary>The server's peer, asked for by clients; this machine is the server, so null.</summary>
    public ZNetPeer GetServerPeer() => null;

    /// <summary>The local player's position, or the position last set when there is no player.</summary>
    public Vector3 GetReferencePosition()
    {
        Player player = Player.m_localPlayer;
        return player != null ? player.transform.position : m_referencePosition;
    }

    public void SetReferencePosition(Vector3 pos)
    {
        m_referencePosition = pos;
    }

    /// <summary>Two zones around the reference zone are near, four far, in the classic square.</summary>
    public SimulationDistance GetSyncedSimulationDistance() => m_simulationDistance;

    /// <summary>The session's clock: the game clock.</summary>
    public double GetTimeSeconds() => Time.timeAsDouble;
}
