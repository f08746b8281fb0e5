// Stand-in for Valheim's Piece: something built, with its building resources and its builder.
using System.Collections.Generic;
using UnityEngine;

public partial class Piece : StaticTarget
{
    private static readonly List<Piece> s_allPieces = new List<Piece>();
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
    public EffectList m_placeEffect = new EffectList();
    private long m_creator;

    private void Awake()
    {
        s_allPieces.Add(this);
    }

    private void OnDestroy()
    {
        s_allPieces.Remove(this);
    }

    /// <summary>Adds every live piece (not a placement ghost) closer than the radius; the list is not cleared.</summary>
    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        int ghost = LayerMask.NameToLayer("ghost");
        foreach (Piece piece in s_allPieces)
        {
            if (piece != null && piece.gameObject.layer != ghost
                && Vector3.Distance(p, piece.transform.position) < radius)
            {
                pieces.Add(piece);
            }
        }
    }

    public bool CanBeRemoved()
    {
        return true;
    }

    public bool IsPlacedByPlayer()
    {
        return GetCreator() != 0L;
    }

    /// <summary>The builder's player id (ZDO s_creator), 0 for a piece of the world.</summary>
    public long GetCreator()
    {
        ZNetView view = GetComponent<ZNetView>();
        return view != null && view.IsValid() ? view.GetZDO().GetLong(ZDOVars.s_creator, 0L) : m_creator;
    }

    /// <summary>Marks the piece as built by a player (the host builds the house with this).</summary>
    public void SetCreator(long uid)
    {
        m_creator = uid;
        ZNetView view = GetComponent<ZNetView>();
        if (view != null && view.IsValid())
        {
            view.GetZDO().Set(ZDOVars.s_creator, uid);
        }
    }

    /// <summary>Drops the recoverable building resources where the piece stands.</summary>
    public void DropResources()
    {
        if (m_resources == null)
        {
            return;
        }
        foreach (Requirement requirement in m_resources)
        {
            if (requirement != null && requirement.m_recover && requirement.m_resItem != null && requirement.m_amount > 0)
            {
                ObjectHealth.Spawn(requirement.m_resItem.gameObject, transform.position, requirement.m_amount);
            }
        }
    }

    public partial class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }
}
