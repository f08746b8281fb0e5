// Stand-in for Valheim's Humanoid: a character with an inventory, an equipped weapon and its attack.
using UnityEngine;
using Object = UnityEngine.Object;

public partial class Humanoid : Character
{
    /// <summary>The speed given to what a projectile attack launches, in metres per second.</summary>
    private const float ProjectileSpeed = 20f;
    protected Inventory m_inventory = new Inventory();
    private ItemDrop.ItemData m_rightItem;

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    /// <summary>Holds the item as the weapon in hand (the one equipped before is put away).</summary>
    public void EquipItem(ItemDrop.ItemData item)
    {
        if (m_rightItem != null)
        {
            m_rightItem.m_equipped = false;
        }
        m_rightItem = item;
        if (item != null)
        {
            item.m_equipped = true;
        }
    }

    /// <summary>
    /// Drops this many of the item from the inventory (put away first when held) a metre in front
    /// of the character, as an item lying in the world.
    /// </summary>
    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (item == null || amount < 1 || !inventory.GetAllItems().Contains(item))
        {
            return false;
        }
        if (item == m_rightItem)
        {
            EquipItem(null);
        }
        amount = Mathf.Min(amount, item.m_stack);
        item.m_stack -= amount;
        if (item.m_stack == 0)
        {
            inventory.RemoveItem(item);
        }
        ItemDrop.DropItem(item, amount, transform.position + transform.forward + Vector3.up, transform.rotation);
        return true;
    }

    public ItemDrop.ItemData GetCurrentWeapon()
    {
        return m_rightItem;
    }

    /// <summary>
    /// Fires the equipped item's (secondary) projectile attack: takes its eitr (refused with a
    /// message when there is too little), launches m_attackProjectile from the eye a little ahead,
    /// and hands each shot its owner, velocity along the look, a new hit and the item (IProjectile.Setup).
    /// </summary>
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null || weapon.m_shared == null || IsDead())
        {
            return false;
        }
        Attack attack = secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
        if (attack == null || attack.m_attackProjectile == null || !ReadyToAttack())
        {
            return false;
        }
        float eitr = attack.GetAttackEitr(this, weapon) * Game.m_eitrRate;
        if (eitr > 0f && !HaveEitr(eitr))
        {
            Message(MessageHud.MessageType.Center, "Not enough eitr");
            return false;
        }
        if (eitr > 0f)
        {
            UseEitr(eitr);
        }
        Vector3 dir = GetLookDir();
        Vector3 origin = GetHeadPoint() + dir * 0.5f;
        ZNetView view = GetComponent<ZNetView>();
        for (int i = 0; i < Mathf.Max(1, attack.m_projectiles); i++)
        {
            GameObject shot = Object.Instantiate(attack.m_attackProjectile, origin, Quaternion.LookRotation(dir));
            IProjectile projectile = shot != null ? shot.GetComponent<IProjectile>() : null;
            if (projectile == null)
            {
                continue;
            }
            HitData hit = new HitData();
            hit.m_damage = weapon.m_shared.m_damages;
            hit.m_pushForce = weapon.m_shared.m_attackForce;
            hit.m_ranged = true;
            hit.m_point = origin;
            hit.m_dir = dir;
            if (view != null && view.IsValid())
            {
                hit.m_attacker = view.GetZDO().m_uid;
            }
            projectile.Setup(this, dir * ProjectileSpeed, 0f, hit, weapon, null);
        }
        return true;
    }

    /// <summary>Whether an attack may start now; a player first lets go of what he steers.</summary>
    protected virtual bool ReadyToAttack()
    {
        return true;
    }
}
