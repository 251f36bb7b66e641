// Stand-in for Valheim's Attack: a weapon's reach and kind, and where its blow or shot lands.
using UnityEngine;

public partial class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area, TriggerProjectile }

    public AttackType m_attackType = AttackType.Horizontal;
    public float m_attackRange = 2f;
    public float m_attackAngle = 90f;
    public float m_attackDuration = 0.6f;
    public bool m_bowDraw;
    public float m_projectileVel = 40f;
    public GameObject m_attackProjectile;
    internal Humanoid m_character;
    internal ItemDrop.ItemData m_weapon;

    // The nearest living character, other than the attacker, within reach and angle in front (the given target first);
    // a non-player's blow lands on its enemies only.
    internal Character Strike(Character target)
    {
        Transform t = m_character.transform;
        if (target != null && InReach(t, target)) return target;
        Character best = null;
        float bestDist = float.MaxValue;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == null || c == m_character || c.IsDead() || !InReach(t, c) || (!m_character.IsPlayer() && !BaseAI.IsEnemy(m_character, c))) continue;
            float d = Vector3.Distance(t.position, c.transform.position);
            if (d < bestDist) { bestDist = d; best = c; }
        }
        return best;
    }

    bool InReach(Transform t, Character c)
    {
        Vector3 to = c.transform.position - t.position;
        return to.magnitude <= m_attackRange + 0.5f && (to.sqrMagnitude < 0.01f || Vector3.Angle(t.forward, to) <= m_attackAngle * 0.5f);
    }

    // The shot flies straight along the aim: it strikes the first character within a metre of its line.
    internal Character Shoot()
    {
        Vector3 spawnPoint, aimDir;
        GetProjectileSpawnPoint(out spawnPoint, out aimDir);
        float range = m_projectileVel * 2f;
        Character best = null;
        float bestAlong = range;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == null || c == m_character || c.IsDead()) continue;
            Vector3 to = c.transform.position + Vector3.up - spawnPoint;
            float along = Vector3.Dot(to, aimDir);
            if (along <= 0f || along > bestAlong) continue;
            if ((to - aimDir * along).magnitude > 1f) continue;
            bestAlong = along;
            best = c;
        }
        return best;
    }

    private void GetProjectileSpawnPoint(out Vector3 spawnPoint, out Vector3 aimDir)
    {
        Transform t = m_character.transform;
        spawnPoint = t.position + Vector3.up * 1.5f + t.forward * 0.5f;
        aimDir = t.forward;
    }
}
