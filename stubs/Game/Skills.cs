/*
 * Stand-in for the game's Skills: not the real game, only what Runeskald calls and patches. A
 * character's list of skill definitions (m_skills) and its learned skills; IsSkillValid accepts
 * the skills the game declares; the raise/reset cheats take a skill's name or "all".
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Awake adds one definition for each declared skill type except None and All. A skill's level
/// record is created on its first lookup. Raising adds the definition's step times the factor to an
/// accumulator and turns each whole unit into a level, up to 100; for example, a step of 1 and a
/// factor of 2.5 give two levels with 0.5 left over. ResetSkill drops the record, so the next
/// lookup starts again at zero.
/// </summary>
public class Skills : MonoBehaviour {
    public enum SkillType { None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8, Unarmed = 11, Pickaxes = 12, WoodCutting = 13, Jump = 100, Sneak = 101, Run = 102, Swim = 103, All = 999 }

    [Serializable]
    public class SkillDef {
        public SkillType m_skill = SkillType.Swords;
        public Sprite m_icon;
        public string m_description = "";
        public float m_increseStep = 1f;
    }

    public class Skill {
        public SkillDef m_info;
        public float m_level;
        public float m_accumulator;
        public Skill(SkillDef info) { m_info = info; }
    }

    public List<SkillDef> m_skills = new List<SkillDef>();
    private readonly Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();

    private void Awake() {
        foreach (SkillType t in Enum.GetValues(typeof(SkillType)))
            if (t != SkillType.None && t != SkillType.All) m_skills.Add(new SkillDef { m_skill = t });
    }

    public bool IsSkillValid(SkillType type) { return Enum.IsDefined(typeof(SkillType), type); }

    private Skill GetSkill(SkillType type) {
        if (m_skillData.TryGetValue(type, out Skill skill)) return skill;
        SkillDef def = m_skills.Find(d => d.m_skill == type);
        if (def == null) return null;
        skill = new Skill(def);
        m_skillData[type] = skill;
        return skill;
    }

    public float GetSkillLevel(SkillType type) { return IsSkillValid(type) && GetSkill(type) is Skill s ? s.m_level : 0f; }
    public float GetSkillFactor(SkillType type) { return GetSkillLevel(type) / 100f; }

    public void RaiseSkill(SkillType type, float factor = 1f) {
        if (!IsSkillValid(type) || !(GetSkill(type) is Skill s)) return;
        s.m_accumulator += s.m_info.m_increseStep * factor;
        while (s.m_accumulator >= 1f && s.m_level < 100f) { s.m_accumulator -= 1f; s.m_level += 1f; }
    }

    public void ResetSkill(SkillType type) { m_skillData.Remove(type); }

    public void CheatRaiseSkill(string name, float value, bool showMessage = true) {
        foreach (SkillDef def in m_skills) {
            if (name.ToLower() != "all" && !string.Equals(def.m_skill.ToString(), name, StringComparison.OrdinalIgnoreCase)) continue;
            if (!IsSkillValid(def.m_skill)) continue;
            Skill s = GetSkill(def.m_skill);
            s.m_level = Mathf.Clamp(s.m_level + value, 0f, 100f);
            if (Console.instance != null) Console.instance.Print("Skill " + def.m_skill + " is now " + s.m_level);
            if (name.ToLower() != "all") return;
        }
        if (name.ToLower() != "all" && Console.instance != null) Console.instance.Print("Skill not found " + name);
    }

    public void CheatResetSkill(string name) {
        foreach (SkillDef def in m_skills) {
            if (name.ToLower() != "all" && !string.Equals(def.m_skill.ToString(), name, StringComparison.OrdinalIgnoreCase)) continue;
            ResetSkill(def.m_skill);
            if (Console.instance != null) Console.instance.Print("Skill " + def.m_skill + " reset");
            if (name.ToLower() != "all") return;
        }
    }
}
