// Stand-in for Valheim's Character: its death callback, health and stamina shares, body points (eye, centre, top),
// speed over the last moments, jumping, flying, staggering and being indoors.
using System;
using UnityEngine;

public partial class Character
{
    public Action m_onDeath;
    public bool m_flying;
    public float m_jumpForce = 8f;
    protected float m_lastJump = -10f;
    protected float m_staggerUntil;
    Vector3 m_velocity, m_velocityPos;
    float m_velocityTime = -1f;

    public virtual float GetStaminaPercentage() { return 1f; }
    public virtual bool InAttack() { return false; }
    public virtual bool IsRunning() { return GetVelocity().magnitude > 4f; }
    public float GetRadius() { return 0.5f; }
    public Vector3 GetEyePoint() { return transform.position + Vector3.up * 1.6f; }
    public Vector3 GetTopPoint() { return transform.position + Vector3.up * 1.8f; }
    public bool IsFlying() { return m_flying; }
    public bool IsStaggering() { return Time.time < m_staggerUntil; }
    public bool IsOnGround() { return !m_flying && Time.time - m_lastJump > 0.6f; }
    public bool InInterior() { return transform.position.y > 4000f; }

    /// <summary>How fast it moved since it was last asked (at least a tenth of a second back).</summary>
    public Vector3 GetVelocity()
    {
        float now = Time.time;
        if (m_velocityTime < 0f) { m_velocityTime = now; m_velocityPos = transform.position; return Vector3.zero; }
        if (now - m_velocityTime >= 0.1f)
        {
            m_velocity = (transform.position - m_velocityPos) / (now - m_velocityTime);
            m_velocityTime = now;
            m_velocityPos = transform.position;
        }
        return m_velocity;
    }

    public void Jump(bool force = false)
    {
        if (!force && !IsOnGround()) return;
        m_lastJump = Time.time;
        OnJump();
    }

    protected virtual void OnJump() { }
}

public partial class Player
{
    public float m_jumpStaminaUsage = 10f;
    public override float GetStaminaPercentage() { return m_maxStamina > 0f ? m_stamina / m_maxStamina : 0f; }
    protected override void OnJump() { UseStamina(m_jumpStaminaUsage); base.OnJump(); }
}
