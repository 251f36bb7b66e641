// Stand-in for Valheim's Player swimming: the movement keys stroke, each stroke costs stamina by Swim skill, a swimmer
// without stamina drowns; a player carrying more than his carry weight is encumbered.
using UnityEngine;

public partial class Player
{
    public float m_swimStaminaDrainMinSkill = 5f;
    public float m_swimStaminaDrainMaxSkill = 2f;
    public float m_maxCarryWeight = 300f;
    private float m_drownDamageTimer;

    protected override void FixedUpdate()
    {
        m_swimDir = Vector3.zero;
        if (m_localPlayer == this)
            m_swimDir = (Vector3.forward * ((ZInput.GetButton("Forward") ? 1f : 0f) - (ZInput.GetButton("Backward") ? 1f : 0f))
                       + Vector3.right * ((ZInput.GetButton("Right") ? 1f : 0f) - (ZInput.GetButton("Left") ? 1f : 0f))).normalized;
        base.FixedUpdate();
    }

    protected override void OnSwimming(Vector3 targetVel, float dt)
    {
        base.OnSwimming(targetVel, dt);
        if (targetVel.magnitude > 0.1f)
        {
            float drain = Mathf.Lerp(m_swimStaminaDrainMinSkill, m_swimStaminaDrainMaxSkill, GetSkillFactor(Skills.SkillType.Swim));
            UseStamina(drain * dt * Game.m_moveStaminaRate);
        }
        if (HaveStamina()) { m_drownDamageTimer = 0f; return; }
        m_drownDamageTimer += dt;
        if (m_drownDamageTimer < 1f) return;
        m_drownDamageTimer = 0f;
        var hit = new HitData();
        hit.m_damage.m_damage = Mathf.Ceil(GetMaxHealth() / 10f);
        hit.m_point = GetCenterPoint();
        hit.m_dir = Vector3.down;
        hit.m_hitType = HitData.HitType.Drowning;
        Damage(hit);
    }

    public override bool IsEncumbered() { return m_inventory.GetTotalWeight() > GetMaxCarryWeight(); }
    /// <summary>
    /// This is a fixed value, so an equipped BeltStrength's m_addMaxCarryWeight of 150 never
    /// counts. The game adds the carry weight of equipped effects.
    /// </summary>
    public float GetMaxCarryWeight() { return m_maxCarryWeight; }
}
