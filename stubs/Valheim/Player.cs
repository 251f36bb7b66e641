// Stand-in for Valheim's Player: the local player, its stamina, its skills and the bow draw that drains stamina.
using System.Collections.Generic;
using UnityEngine;

public partial class Player : Humanoid
{
    public static Player m_localPlayer;
    static readonly List<Player> s_players = new List<Player>();
    public float m_maxStamina = 50f;
    public float m_staminaRegen = 6f;
    public float m_staminaRegenDelay = 1f;
    protected float m_stamina = 50f;
    protected float m_staminaRegenTimer;
    protected float m_attackDrawTime;
    protected Skills m_skills;
    string m_playerName = "";
    long m_playerID;

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        m_skills = GetComponent<Skills>() ?? gameObject.AddComponent<Skills>();
        m_stamina = m_maxStamina;
    }
    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public static List<Player> GetAllPlayers() { return s_players; }
    public override bool IsPlayer() { return true; }
    // Another player's body knows them by what its ZDO carries.
    public string GetPlayerName() { ZNetView nv = GetComponent<ZNetView>(); return m_playerName.Length == 0 && nv != null && nv.IsValid() ? nv.GetZDO().GetString(ZDOVars.s_playerName, "") : m_playerName; }
    public long GetPlayerID() { ZNetView nv = GetComponent<ZNetView>(); return m_playerID == 0 && nv != null && nv.IsValid() ? nv.GetZDO().GetLong(ZDOVars.s_playerID, 0L) : m_playerID; }
    public void SetLocalPlayer() { m_localPlayer = this; }
    /// <summary>The stand-in's way to name a player (the game reads it from the profile).</summary>
    public void SetPlayerID(long playerID, string name)
    {
        m_playerID = playerID; m_playerName = name; m_name = name;
        ZNetView nv = GetComponent<ZNetView>();
        if (nv != null && nv.IsValid()) { nv.GetZDO().Set(ZDOVars.s_playerID, playerID); nv.GetZDO().Set(ZDOVars.s_playerName, name); }
    }
    public Skills GetSkills() { return m_skills; }
    public override float GetSkillFactor(Skills.SkillType skill) { return m_skills.GetSkillFactor(skill); }
    public void RaiseSkill(Skills.SkillType skill, float value = 1f) { m_skills.RaiseSkill(skill, value); }

    public float GetStamina() { return m_stamina; }
    public float GetMaxStamina() { return m_maxStamina; }
    public void AddStamina(float v) { m_stamina = Mathf.Clamp(m_stamina + v, 0f, m_maxStamina); }
    public void UseStamina(float v)
    {
        if (v == 0f) return;
        m_stamina = Mathf.Max(0f, m_stamina - v);
        m_staminaRegenTimer = m_staminaRegenDelay;
    }
    public bool HaveStamina(float amount = 0f) { return m_stamina > amount; }

    public float GetAttackDrawPercentage()
    {
        var w = GetCurrentWeapon();
        if (w == null || m_attackDrawTime <= 0f) return 0f;
        return Mathf.Clamp01(m_attackDrawTime / Mathf.Max(0.01f, w.m_shared.m_attack.m_drawDurationMin));
    }

    protected virtual void Update()
    {
        if (m_localPlayer != this) return;
        float dt = Time.deltaTime;
        UpdateBowDraw(dt);
        UpdateInteract(dt);
        UpdateControls();
        UpdatePlacement();
        UpdateTeleport(dt);
        // Regen is a flat m_staminaRegen per second once the delay runs out. The game scales it by
        // equipment and status effects.
        if (m_staminaRegenTimer > 0f) m_staminaRegenTimer -= dt;
        else if (m_stamina < m_maxStamina) AddStamina(m_staminaRegen * dt);
    }

    // Holding Attack with a bow draws it; the draw drains stamina each second, half as much once fully drawn.
    void UpdateBowDraw(float dt)
    {
        var w = GetCurrentWeapon();
        bool drawing = w != null && w.m_shared.m_attack.m_drawStaminaDrain > 0f && ZInput.GetButton("Attack") && m_stamina > 0f;
        if (!drawing) { m_attackDrawTime = 0f; return; }
        m_attackDrawTime += dt;
        float drain = w.GetDrawStaminaDrain();
        if (GetAttackDrawPercentage() >= 1f) drain *= 0.5f;
        // The game also applies equipment and status-effect stamina modifiers to this drain, and
        // this stub leaves them out.
        UseStamina(drain * dt);
    }
}
