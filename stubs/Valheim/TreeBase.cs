// Stand-in for Valheim's TreeBase: a standing tree that falls into a log when its health runs out.
using UnityEngine;
using Object = UnityEngine.Object;

public partial class TreeBase : MonoBehaviour
{
    public float m_health = 1f;
    public EffectList m_destroyedEffect = new EffectList();
    public DropTable m_dropWhenDestroyed = new DropTable();
    public GameObject m_logPrefab;
    public Transform m_logSpawnPoint;
    public GameObject m_spawnOnDamage;
    private float m_healthNow = float.NaN;
    private bool m_destroyed;

    /// <summary>
    /// Takes the hit's damage (chop included) off its health; at zero the tree falls: its log is
    /// spawned at the log point (or where the tree stands), its drops come out, and it is removed.
    /// </summary>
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
        health -= hit.GetTotalDamage() + hit.m_damage.m_chop;
        ObjectHealth.Set(this, health, ref m_healthNow);
        if (m_spawnOnDamage != null)
        {
            Object.Instantiate(m_spawnOnDamage, transform.position, transform.rotation);
        }
        if (health > 0f)
        {
            return;
        }
        m_destroyed = true;
        Vector3 position = transform.position;
        if (m_destroyedEffect != null)
        {
            m_destroyedEffect.Create(position, transform.rotation, null, 1f);
        }
        if (m_logPrefab != null)
        {
            Transform at = m_logSpawnPoint != null ? m_logSpawnPoint : transform;
            Object.Instantiate(m_logPrefab, at.position, at.rotation);
        }
        ObjectHealth.Drop(m_dropWhenDestroyed, position);
        ObjectHealth.Remove(gameObject);
    }
}
