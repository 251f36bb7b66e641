// Stand-in for Valheim's Character damage: a hit takes its damage off health, and OnDeath runs when health reaches 0.
using UnityEngine;

public partial class Character
{
    public void Damage(HitData hit) { RPC_Damage(0L, hit); }

    private void RPC_Damage(long sender, HitData hit)
    {
        if (hit == null || IsDead()) return;
        float damage = hit.GetTotalDamage();
        if (damage <= 0f) return;
        m_currentHealth = Mathf.Max(0f, m_currentHealth - damage);
        if (IsDead()) OnDeath();
    }

    protected virtual void OnDeath()
    {
        var nview = GetComponent<ZNetView>();
        if (nview != null && nview.IsValid() && ZNetScene.instance != null) nview.Destroy();
        else Object.Destroy(gameObject);
    }
}
