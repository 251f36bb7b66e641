// Stand-in for Valheim's Character damage: a hit (less what a block takes) comes off health in ApplyDamage, and OnDeath
// (its callbacks, then the body goes) runs when health reaches 0 (a boss's death sets its defeat key; a player's hit
// marks them on the boss's ZDO as an attacker).
using UnityEngine;

public partial class Character
{
    public void Damage(HitData hit) { RPC_Damage(0L, hit); }

    private void RPC_Damage(long sender, HitData hit)
    {
        if (hit == null || IsDead()) return;
        float damage = hit.GetTotalDamage();
        if (damage <= 0f) return;
        var attacker = hit.GetAttacker() as Player;
        var zdo = m_boss && attacker != null ? GetComponent<ZNetView>()?.GetZDO() : null;
        if (zdo != null) zdo.Set(ZDOVars.s_attackers.ToString() + attacker.GetPlayerName(), true);
        if (IsBlocking()) BlockAttack(hit, hit.GetAttacker());
        ApplyDamage(hit, true, true);
    }

    // A blow met with a shield: false when this character cannot block it.
    protected virtual bool BlockAttack(HitData hit, Character attacker) { return false; }

    protected void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        if (IsDead()) return;
        m_currentHealth = Mathf.Max(0f, m_currentHealth - hit.GetTotalDamage());
        if (IsDead()) OnDeath();
    }

    protected virtual void OnDeath()
    {
        if (m_onDeath != null) m_onDeath();
        if (m_defeatSetGlobalKey.Length > 0 && ZoneSystem.instance != null) ZoneSystem.instance.SetGlobalKey(m_defeatSetGlobalKey);
        var nview = GetComponent<ZNetView>();
        if (nview != null && nview.IsValid() && ZNetScene.instance != null) nview.Destroy();
        else Object.Destroy(gameObject);
    }
}
