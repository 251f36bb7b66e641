// Stand-in for Valheim's Character as a creature: tamed state and level on its ZDO, faction, the AI and status
// effects it carries, and walking by a move direction.
using UnityEngine;

public partial class Character
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, Dverger, PlayerSpawned }
    public Faction m_faction = Faction.AnimalsVeg;
    public float m_speed = 2f;
    public float m_runSpeed = 7f;
    public int m_level = 1;
    Vector3 m_moveDir;
    bool m_run;
    SEMan m_seman;

    public bool IsTamed()
    {
        ZNetView nv = GetComponent<ZNetView>();
        return nv != null && nv.IsValid() && nv.GetZDO().GetBool(ZDOVars.s_tamed, false);
    }
    public void SetTamed(bool tamed)
    {
        ZNetView nv = GetComponent<ZNetView>();
        if (nv != null && nv.IsValid() && nv.IsOwner()) nv.GetZDO().Set(ZDOVars.s_tamed, tamed);
    }
    public int GetLevel() { return m_level; }
    public void SetLevel(int level) { m_level = level; }
    public BaseAI GetBaseAI() { return GetComponent<BaseAI>(); }
    public SEMan GetSEMan() { return m_seman ?? (m_seman = new SEMan(this)); }
    public virtual string GetHoverText() { return GetHoverName(); }

    public void SetMoveDir(Vector3 dir) { m_moveDir = dir; }
    public void SetRun(bool run) { m_run = run; }
    /// <summary>
    /// Rotation snaps to the flattened direction at once and transitionTime is ignored here, while
    /// the real Character turns toward its look direction over time.
    /// </summary>
    public void SetLookDir(Vector3 dir, float transitionTime = 0f) { if (dir.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(new Vector3(dir.x, 0f, dir.z)); }

    // The owner walks the creature along its move direction (FixedUpdate calls it); swimming moves it otherwise.
    void Walk(float dt)
    {
        ZNetView nv = GetComponent<ZNetView>();
        if (m_swimming || m_moveDir.sqrMagnitude < 0.0001f || IsDead() || (nv != null && nv.IsValid() && !nv.IsOwner())) return;
        // This moves the transform directly, while the real Character moves through its Rigidbody.
        transform.position += m_moveDir.normalized * (m_run ? m_runSpeed : m_speed) * dt;
    }

    public HitData.DamageModifiers m_damageModifiers;
    public bool m_boss;
    public bool IsBoss() { return m_boss; }
    public float GetHealthPercentage() { return GetHealth() / Mathf.Max(1f, GetMaxHealth()); }
    /// <summary>
    /// showText is ignored in this stub.
    /// </summary>
    public void Heal(float hp, bool showText = true) { if (hp > 0f && !IsDead()) SetHealth(Mathf.Min(GetHealth() + hp, GetMaxHealth())); }
}

/// <summary>Stand-in for Valheim's SEMan: the status effects on a character, by name hash from ObjectDB.</summary>
public partial class SEMan
{
    readonly Character m_character;
    readonly System.Collections.Generic.List<StatusEffect> m_statusEffects = new System.Collections.Generic.List<StatusEffect>();
    public SEMan(Character character) { m_character = character; }
    public System.Collections.Generic.List<StatusEffect> GetStatusEffects() { return m_statusEffects; }
    public bool HaveStatusEffect(int nameHash) { return m_statusEffects.Exists(s => s.NameHash() == nameHash); }
    /// <summary>
    /// itemLevel, skillLevel and worldLevel are ignored in this stub.
    /// </summary>
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, int worldLevel = -1)
    {
        StatusEffect have = m_statusEffects.Find(s => s.NameHash() == nameHash);
        if (have != null) { if (resetTime) have.m_time = 0f; return have; }
        StatusEffect se = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        if (se == null) return null;
        se = se.Clone();
        m_statusEffects.Add(se);
        return se;
    }
}
