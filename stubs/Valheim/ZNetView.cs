// Stand-in for Valheim's ZNetView: ties a scene object to its ZDO, made on Awake and listed by ZNetScene.
using UnityEngine;

public partial class ZNetView : MonoBehaviour
{
    /// <summary>While true, new views make no ZDO (local copies, effects).</summary>
    public static bool m_forceDisableInit;

    private static bool s_ghostInit;

    /// <summary>The record the next view to wake takes over instead of making one (set by ZNetScene).</summary>
    internal static ZDO s_initZDO;

    private ZDO m_zdo;

    /// <summary>Views made between StartGhostInit and FinishGhostInit make no ZDO.</summary>
    public static void StartGhostInit()
    {
        s_ghostInit = true;
    }

    public static void FinishGhostInit()
    {
        s_ghostInit = false;
    }

    /// <summary>
    /// Takes the record ZNetScene is building this object for, or else makes a new one at the
    /// object's place with the hash of its prefab name, and lists itself in ZNetScene.
    /// </summary>
    private void Awake()
    {
        if (s_initZDO != null)
        {
            m_zdo = s_initZDO;
            s_initZDO = null;
        }
        else
        {
            if (m_forceDisableInit || s_ghostInit || ZDOMan.instance == null)
            {
                return;
            }
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
            m_zdo.SetRotation(transform.rotation);
        }
        m_zdo.Created = true;
        if (ZNetScene.instance != null)
        {
            ZNetScene.instance.AddInstance(m_zdo, this);
        }
    }

    /// <summary>The owner keeps the record's place and rotation on the object's own.</summary>
    private void LateUpdate()
    {
        if (m_zdo == null || !m_zdo.IsValid() || !m_zdo.IsOwner())
        {
            return;
        }
        Vector3 position = transform.position;
        Vector3 stored = m_zdo.GetPosition();
        if (position.x != stored.x || position.y != stored.y || position.z != stored.z)
        {
            m_zdo.SetPosition(position);
            m_zdo.SetRotation(transform.rotation);
        }
    }

    /// <summary>
    /// Objects are never unloaded here, so an object that is destroyed takes its record with it
    /// when this session owns it (as ZNetScene.Destroy does); a record owned elsewhere stays,
    /// no longer created.
    /// </summary>
    private void OnDestroy()
    {
        ZDO zdo = m_zdo;
        m_zdo = null;
        if (zdo == null)
        {
            return;
        }
        if (ZNetScene.instance != null)
        {
            ZNetScene.instance.RemoveInstance(zdo, this);
        }
        if (!zdo.IsValid())
        {
            return;
        }
        if (zdo.IsOwner() && ZDOMan.instance != null)
        {
            ZDOMan.instance.DestroyZDO(zdo);
        }
        else
        {
            zdo.Created = false;
        }
    }

    /// <summary>Lets go of the record without touching it (the record is being destroyed).</summary>
    internal void ResetZDO()
    {
        m_zdo = null;
    }

    public ZDO GetZDO() => m_zdo;

    public bool IsValid() => m_zdo != null && m_zdo.IsValid();

    public bool IsOwner() => IsValid() && m_zdo.IsOwner();

    public bool HasOwner() => IsValid() && m_zdo.HasOwner();

    /// <summary>Makes this session the record's owner.</summary>
    public void ClaimOwnership()
    {
        if (IsValid() && !m_zdo.IsOwner())
        {
            m_zdo.SetOwner(ZDOMan.GetSessionID());
        }
    }
}
