// Stand-in for Valheim's Destructible: a small breakable object (bush, stump, small rock) with health.
using UnityEngine;
using Object = UnityEngine.Object;

public partial class Destructible : MonoBehaviour
{
    public float m_health = 1f;
    public bool m_autoCreateFragments;
    public EffectList m_destroyedEffect = new EffectList();
    public GameObject m_spawnWhenDestroyed;
    private float m_healthNow = float.NaN;
    private bool m_destroyed;

    /// <summary>Takes the hit's damage (chop and pickaxe included) off its health; breaks at zero.</summary>
    public void Damage(HitData hit)
    {
        if (m_destroyed || hit == null)
        {
            return;
        }
        float health = ObjectHealth.Get(this, m_health, m_healthNow);
        if (health <= 0f)
        {
            return;
        }
        health -= hit.GetTotalDamage() + hit.m_damage.m_chop + hit.m_damage.m_pickaxe;
        ObjectHealth.Set(this, health, ref m_healthNow);
        if (health <= 0f)
        {
            Destroy(hit);
        }
    }

    /// <summary>Breaks it: its effect, its drops, what it leaves behind (m_spawnWhenDestroyed), then it is removed.</summary>
    public void Destroy(HitData hit = null)
    {
        if (m_destroyed)
        {
            return;
        }
        m_destroyed = true;
        Vector3 position = transform.position;
        Quaternion rotation = transform.rotation;
        if (m_destroyedEffect != null)
        {
            m_destroyedEffect.Create(position, rotation, null, 1f);
        }
        DropOnDestroyed drops = GetComponent<DropOnDestroyed>();
        if (drops != null)
        {
            drops.OnDestroyed();
        }
        if (m_spawnWhenDestroyed != null)
        {
            Object.Instantiate(m_spawnWhenDestroyed, position, rotation);
        }
        ObjectHealth.Remove(gameObject);
    }
}
