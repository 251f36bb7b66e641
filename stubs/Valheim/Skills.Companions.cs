// Stand-in for Valheim's Skills: the list of skills a character has, each with its definition.
using System.Collections.Generic;

public partial class Skills
{
    public partial class SkillDef
    {
        public SkillType m_skill;
        public float m_increseStep = 1f;
    }

    public partial class Skill
    {
        public SkillDef m_info = new SkillDef();
    }

    public List<Skill> GetSkillList()
    {
        var list = new List<Skill>();
        foreach (var s in m_skillData.Values) { s.m_info.m_skill = s.m_type; list.Add(s); }
        return list;
    }
}
