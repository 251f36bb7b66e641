// Stand-in for Valheim's Skills: a level 0-100 per skill type; the factor is level / 100.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8,
        ElementalMagic = 9, BloodMagic = 10, Unarmed = 11, Pickaxes = 12, WoodCutting = 13, Crossbows = 14,
        Jump = 100, Sneak = 101, Run = 102, Swim = 103, Fishing = 104, Cooking = 105, Farming = 106, Crafting = 107,
        All = 999
    }

    public partial class Skill
    {
        public SkillType m_type;
        public float m_level;
        public float m_accumulator;
    }

    public Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();

    public Skill GetSkill(SkillType type)
    {
        Skill s;
        if (!m_skillData.TryGetValue(type, out s)) m_skillData[type] = s = new Skill { m_type = type };
        return s;
    }
    public float GetSkillLevel(SkillType type) { return GetSkill(type).m_level; }
    public float GetSkillFactor(SkillType type) { return Mathf.Clamp01(GetSkillLevel(type) / 100f); }
    public void RaiseSkill(SkillType type, float factor = 1f)
    {
        var s = GetSkill(type);
        s.m_accumulator += factor;
        // Each level-up here needs (level + 1) × 0.5 in the accumulator, so 0.5 at level 0 and 5.5
        // at level 10. The game's need grows more steeply, and the game scales each gain by the
        // skill's step.
        float need = (s.m_level + 1f) * 0.5f;
        if (s.m_accumulator >= need && s.m_level < 100f) { s.m_level += 1f; s.m_accumulator = 0f; }
    }
    public void CheatRaiseSkill(string name, float value)
    {
        SkillType t;
        if (Enum.TryParse(name, true, out t)) GetSkill(t).m_level = Mathf.Clamp(GetSkill(t).m_level + value, 0f, 100f);
    }
}
