// Stand-in for Valheim's Humanoid attacks and Attack: a blow on the nearest foe in reach, or a shot along the aim; blocking.
using UnityEngine;

public partial class Humanoid
{
    protected Attack m_currentAttack;
    protected float m_attackEnd;
    static readonly Attack s_unarmed = new Attack { m_attackRange = 1.5f };

    public override bool InAttack() { return Time.time < m_attackEnd; }

    /// <summary>Starts the weapon's attack (none while one runs): a bow shoots along its aim, anything else strikes the
    /// nearest other character within reach in front. The attack lasts its duration.</summary>
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (InAttack() || IsDead()) return false;
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        Attack attack = weapon == null ? s_unarmed : secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
        if (attack == null) return false;
        Player player = this as Player;
        if (player != null)
        {
            if (!player.HaveStamina(attack.m_attackStamina)) return false;
            player.UseStamina(attack.m_attackStamina);
        }
        m_currentAttack = attack;
        m_attackEnd = Time.time + attack.m_attackDuration;
        attack.m_character = this;
        attack.m_weapon = weapon;
        Character struck = attack.m_attackType == Attack.AttackType.Projectile ? attack.Shoot() : attack.Strike(target);
        if (struck != null)
        {
            HitData hit = new HitData();
            hit.m_damage = weapon != null ? weapon.m_shared.m_damages : new HitData.DamageTypes { m_blunt = 2f };
            hit.m_point = struck.transform.position;
            hit.m_dir = (struck.transform.position - transform.position).normalized;
            hit.m_hitType = IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit;
            hit.m_skill = weapon != null ? weapon.m_shared.m_skillType : Skills.SkillType.Unarmed;
            hit.SetAttacker(this);
            struck.Damage(hit);
        }
        return true;
    }

    /// <summary>A blow met with a raised shield or weapon: blocked when there is stamina for it (half the damage).</summary>
    protected override bool BlockAttack(HitData hit, Character attacker)
    {
        ItemDrop.ItemData shield = m_leftItem ?? m_rightItem;
        if (shield == null) return false;
        Player player = this as Player;
        if (player != null)
        {
            if (!player.HaveStamina(10f)) return false;
            player.UseStamina(10f);
        }
        hit.m_damage.Modify(0.5f);
        return true;
    }
}
