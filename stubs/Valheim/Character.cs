// Stand-in for Valheim's Character: a creature or player with health, damage, pushes and a look direction.
using UnityEngine;

public partial class Character : MonoBehaviour
{
    public string m_name = "";
    public bool m_boss;
    /// <summary>The full health; the health left is kept in the ZDO (s_health) when there is one.</summary>
    public float m_health = 10f;
    /// <summary>Stands in for the rigidbody's mass, which pushes are divided by.</summary>
    public float m_mass = 50f;
    public Transform m_eye;
    protected Vector3 m_lookDir = Vector3.forward;
    private float m_healthNow = float.NaN;
    private bool m_dead;
    private bool m_walk;
    private float m_staggerUntil = -1f;
    private Vector3 m_pushForce;

    protected virtual void Awake()
    {
        // A character without an eye gets one at head height.
        if (m_eye == null)
        {
            Transform eye = new GameObject("EyePos").transform;
            eye.SetParent(transform, false);
            eye.localPosition = new Vector3(0f, 1.6f, 0f);
            m_eye = eye;
        }
        m_lookDir = transform.forward;
    }

    /// <summary>Moves the character by its push, which dies away within a second or so.</summary>
    protected virtual void Update()
    {
        if (m_pushForce.sqrMagnitude < 0.0001f)
        {
            m_pushForce = Vector3.zero;
            return;
        }
        float dt = Time.deltaTime;
        transform.position = transform.position + m_pushForce * dt;
        m_pushForce = Vector3.Lerp(m_pushForce, Vector3.zero, Mathf.Clamp01(5f * dt));
    }

    /// <summary>True in a dungeon: interiors lie above 3000 m, as in the game.</summary>
    public static bool InInterior(Vector3 position)
    {
        return position.y > 3000f;
    }

    /// <summary>True in a dungeon, as the callers read it ("inside a dungeon", "in an interior").</summary>
    public bool InInterior()
    {
        return InInterior(transform.position);
    }

    public float GetHealth()
    {
        return ObjectHealth.Get(this, m_health, m_healthNow);
    }

    /// <summary>
    /// Takes the hit's total damage off the health, pushes and staggers as the hit says, and at
    /// zero health the character dies and is removed through ZNetScene.
    /// </summary>
    public void Damage(HitData hit)
    {
        if (hit == null || IsDead())
        {
            return;
        }
        float damage = Mathf.Max(0f, hit.GetTotalDamage());
        float health = GetHealth() - damage;
        ObjectHealth.Set(this, health, ref m_healthNow);
        ApplyPushback(hit.m_dir, hit.m_pushForce);
        if (damage * hit.m_staggerMultiplier >= 0.4f * m_health)
        {
            Stagger(hit.m_dir);
        }
        if (health <= 0f)
        {
            m_dead = true;
            ObjectHealth.Remove(gameObject);
        }
    }

    public bool IsDead()
    {
        return m_dead || GetHealth() <= 0f;
    }

    public void Stagger(Vector3 forceDirection)
    {
        m_staggerUntil = Time.time + 1f;
    }

    public bool IsStaggering()
    {
        return Time.time < m_staggerUntil;
    }

    /// <summary>A flat push of pushForce / mass metres per second; a stronger push replaces a weaker one.</summary>
    public void ApplyPushback(Vector3 dir, float pushForce)
    {
        dir.y = 0f;
        if (pushForce <= 0f || dir.sqrMagnitude < 0.000001f)
        {
            return;
        }
        Vector3 push = dir.normalized * (pushForce / GetMass());
        if (push.sqrMagnitude > m_pushForce.sqrMagnitude)
        {
            m_pushForce = push;
        }
    }

    /// <summary>Sets the body's velocity; without a moving rigidbody only the flat part is applied, as a push.</summary>
    public void ForceJump(Vector3 velocity, bool effects)
    {
        Rigidbody body = GetComponent<Rigidbody>();
        if (body != null && !body.isKinematic)
        {
            body.linearVelocity = velocity;
            return;
        }
        m_pushForce = new Vector3(velocity.x, 0f, velocity.z);
    }

    public float GetMass()
    {
        return Mathf.Max(0.01f, m_mass);
    }

    public bool IsBoss()
    {
        return m_boss;
    }

    public bool m_pvp;

    public bool IsTamed()
    {
        ZNetView view = GetComponent<ZNetView>();
        return view != null && view.IsValid() && view.GetZDO().GetBool(ZDOVars.s_tamed, false);
    }

    public virtual bool IsPlayer()
    {
        return false;
    }

    /// <summary>Whether this character fights other players; nobody here has turned it on.</summary>
    public bool IsPVPEnabled()
    {
        return m_pvp;
    }

    public virtual bool IsAttached()
    {
        return false;
    }

    public virtual bool IsTeleporting()
    {
        return false;
    }

    /// <summary>The middle of its collider, or 1 m above its feet.</summary>
    public Vector3 GetCenterPoint()
    {
        Collider body = GetComponent<Collider>();
        return body != null && body.enabled ? body.bounds.center : transform.position + Vector3.up;
    }

    public Vector3 GetHeadPoint()
    {
        return m_eye != null ? m_eye.position : transform.position + Vector3.up * 1.6f;
    }

    public virtual Vector3 GetLookDir()
    {
        return m_lookDir;
    }

    public virtual void SetLookDir(Vector3 dir, float transitionTime = 0f)
    {
        if (dir.sqrMagnitude > 0.000001f)
        {
            m_lookDir = dir.normalized;
        }
    }

    public bool GetWalk()
    {
        return m_walk;
    }

    public void SetWalk(bool walk)
    {
        m_walk = walk;
    }

    /// <summary>Its localized name, or its object's name without "(Clone)" when it has none.</summary>
    public virtual string GetHoverName()
    {
        if (string.IsNullOrEmpty(m_name))
        {
            return name.Replace("(Clone)", "");
        }
        return Localization.instance != null ? Localization.instance.Localize(m_name) : m_name;
    }

    /// <summary>Shown only for players (see Player.Message).</summary>
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
    }

    public virtual bool HaveEitr(float amount)
    {
        return true;
    }

    public virtual void UseEitr(float amount)
    {
    }

    public enum Faction
    {
        Players
    }
}
