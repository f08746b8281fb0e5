// Stand-in for Valheim's HitData: one hit, with its damage by type, direction and push.
using UnityEngine;

public partial class HitData
{
    public HitData() { }
    public ZDOID m_attacker;
    public float m_backstabBonus = 1f;
    public bool m_blockable;
    public HitData.DamageTypes m_damage;
    public Vector3 m_dir;
    public bool m_dodgeable;
    public Collider m_hitCollider;
    public HitData.HitType m_hitType;
    public bool m_ignorePVP;
    public byte m_itemWorldLevel;
    public Vector3 m_point;
    public float m_pushForce;
    public bool m_ranged;
    public Skills.SkillType m_skill;
    public float m_staggerMultiplier = 1f;
    public int m_statusEffectHash;
    public short m_toolTier;

    /// <summary>The damage of every type that hurts creatures and pieces, without chop and pickaxe.</summary>
    public float GetTotalDamage()
    {
        return m_damage.GetTotalDamage();
    }

    public partial struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_chop;
        public float m_pickaxe;
        public float m_fire;
        public float m_frost;
        public float m_lightning;
        public float m_poison;
        public float m_spirit;

        /// <summary>The sum of the types, as the game counts it: chop and pickaxe are left out.</summary>
        public float GetTotalDamage()
        {
            return m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        }
    }

    public enum HitType
    {
        Impact, CinderFire
    }
}
