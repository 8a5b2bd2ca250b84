// Stand-in for the game's Skills: a level per skill type, raised as experience reaches the next level's need.
using System;
using System.Collections.Generic;
using System.Linq;

public class Skills
{
    public enum SkillType { None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, ElementalMagic, BloodMagic, Unarmed, Pickaxes, WoodCutting, Crossbows, Jump, Sneak, Run, Swim, Fishing, Cooking, Farming, Crafting, Ride }

    public class Skill
    {
        public SkillType m_type;
        public float m_level, m_accumulator;
    }

    readonly Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();

    public Skill GetSkill(SkillType type)
    {
        if (!m_skillData.TryGetValue(type, out var skill)) m_skillData[type] = skill = new Skill { m_type = type };
        return skill;
    }

    public List<Skill> GetSkillList() => m_skillData.Values.OrderBy(s => s.m_type).ToList();

    public void RaiseSkill(SkillType type, float value = 1f)
    {
        if (type == SkillType.None) return;
        var skill = GetSkill(type);
        skill.m_accumulator += value;
        // This loop keeps the leftover experience and can add several levels in one call, while
        // the game raises at most one level per call and resets the accumulator to zero.
        for (float need; skill.m_level < 100f && skill.m_accumulator >= (need = (float)Math.Pow(skill.m_level + 1f, 1.5) * 0.5f + 0.5f); skill.m_level++)
            skill.m_accumulator -= need;
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(m_skillData.Count);
        foreach (var skill in m_skillData.Values) { pkg.Write((int)skill.m_type); pkg.Write(skill.m_level); pkg.Write(skill.m_accumulator); }
    }

    public void Load(ZPackage pkg)
    {
        m_skillData.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--)
        {
            var skill = GetSkill((SkillType)pkg.ReadInt());
            skill.m_level = pkg.ReadSingle();
            skill.m_accumulator = pkg.ReadSingle();
        }
    }
}
