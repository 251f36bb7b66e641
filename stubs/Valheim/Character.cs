// Stand-in for Valheim's Character: a creature with health and stamina rules that the patches act on.
using System.Collections.Generic;
using UnityEngine;

public partial class Character : MonoBehaviour
{
    static readonly List<Character> s_characters = new List<Character>();
    public string m_name = "";
    public float m_health = 100f;
    protected float m_currentHealth = -1f;

    protected virtual void Awake()
    {
        s_characters.Add(this);
        if (m_currentHealth < 0f) m_currentHealth = m_health;
    }
    protected virtual void OnDestroy() { s_characters.Remove(this); }

    public static List<Character> GetAllCharacters() { return s_characters; }
    public virtual bool IsPlayer() { return false; }
    public string GetHoverName() { return m_name; }
    public float GetHealth() { return m_currentHealth; }
    /// <summary>
    /// Health lives in a field in this stub, while the real Character keeps it on its ZDO.
    /// </summary>
    public void SetHealth(float health) { m_currentHealth = Mathf.Min(health, GetMaxHealth()); }
    public float GetMaxHealth() { return m_health; }
    public void SetMaxHealth(float health) { m_health = health; if (m_currentHealth > health) m_currentHealth = health; }
    public bool IsDead() { return m_currentHealth <= 0f; }
    public virtual float GetSkillFactor(Skills.SkillType skill) { return 0f; }
}
