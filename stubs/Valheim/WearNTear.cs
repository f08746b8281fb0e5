// Stand-in for Valheim's WearNTear: a building piece's health, which breaks the piece at zero.
using UnityEngine;

public partial class WearNTear : MonoBehaviour
{
    public float m_health = 100f;
    public WearNTear.MaterialType m_materialType;
    public bool m_autoCreateFragments = true;
    public EffectList m_destroyedEffect = new EffectList();
    public GameObject m_new;
    public GameObject m_worn;
    public GameObject m_broken;
    public GameObject m_wet;
    private float m_healthNow = float.NaN;
    private bool m_destroyed;

    /// <summary>
    /// Takes damage off the health kept in the ZDO (s_health); at zero the piece breaks with its
    /// drops. False when the piece was already at zero or gone.
    /// </summary>
    public bool ApplyDamage(float damage, HitData hitData = null)
    {
        if (m_destroyed)
        {
            return false;
        }
        float health = ObjectHealth.Get(this, m_health, m_healthNow);
        if (health <= 0f)
        {
            return false;
        }
        health -= damage;
        ObjectHealth.Set(this, health, ref m_healthNow);
        if (health <= 0f)
        {
            Break(false);
        }
        return true;
    }

    public void Damage(HitData hit)
    {
        if (hit != null)
        {
            ApplyDamage(hit.GetTotalDamage(), hit);
        }
    }

    /// <summary>Removes the piece at once; blockDrop keeps its building resources from dropping.</summary>
    public void Remove(bool blockDrop = false)
    {
        Break(blockDrop);
    }

    private void Break(bool blockDrop)
    {
        if (m_destroyed)
        {
            return;
        }
        m_destroyed = true;
        if (m_destroyedEffect != null)
        {
            m_destroyedEffect.Create(transform.position, transform.rotation, null, 1f);
        }
        Piece piece = GetComponent<Piece>();
        if (!blockDrop && piece != null)
        {
            piece.DropResources();
        }
        DropOnDestroyed drops = GetComponent<DropOnDestroyed>();
        if (drops != null)
        {
            drops.OnDestroyed();
        }
        ObjectHealth.Remove(gameObject);
    }

    /// <summary>The building materials, in the game's order (their numbers matter).</summary>
    public enum MaterialType
    {
        Wood, Stone, Iron, HardWood, Marble, Ashstone, Ancient, Grausten, DvergrMetal
    }
}
