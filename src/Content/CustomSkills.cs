/*
 * Registers mod skills under ids derived from their identifier text and makes the game treat them
 * like its own. Init must run first: it looks up the GetSkill method and installs Harmony patches,
 * and Add accepts skills only if all of them apply. Add records each skill in ById, adds English
 * names under "skill_<id>" keys, and gives the skill's game definition to the local player if one
 * exists. The Awake postfix does the same for every Skills object built later. The IsSkillValid
 * prefix vouches for these skills, and the console raise and reset prefixes handle them by
 * identifier, name or id while leaving the rest to the game.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Runeskald.Core;
using Runeskald.Localization;
using Runeskald.Pure;
using UnityEngine;

namespace Runeskald.Content
{
    /// <summary>A skill a mod adds: its own bar on the character sheet, its
    /// own levelling, buffs tied to it.</summary>
    public sealed class SkillDefinition
    {
        /// <summary>Stable text name; the game's id is computed from it, so
        /// renaming it later forgets the levels already earned.</summary>
        public string Identifier;
        /// <summary>
        /// Shown on the character sheet; when it is empty, the identifier is shown instead.
        /// </summary>
        public string Name;
        public string Description = "";
        public Sprite Icon;
        /// <summary>How much of the skill the next level asks for.</summary>
        public float IncreaseStep = 1f;
    }

    /// <summary>
    /// New skills, sharing the skill bars with the vanilla ones: they show on
    /// the character sheet, level by the game's own bookkeeping, and a mod
    /// reads their level from the player.
    /// </summary>
    public static class CustomSkills
    {
        /// <summary>
        /// Computes the same id Add does, so a mod can know a skill's type without keeping Add's
        /// return value. It does not check that the skill was added.
        /// </summary>
        public static Skills.SkillType IdOf(string identifier)
        {
            return (Skills.SkillType)SkillIds.FromIdentifier(identifier);
        }

        /// <summary>Adds a skill and returns its type; 0 when it could not.
        /// Call during load - skills a mod wants on a character have to exist
        /// before that character's skills are set up.</summary>
        public static Skills.SkillType Add(SkillDefinition def)
        {
            if (def == null) throw new ArgumentNullException("def");
            if (string.IsNullOrEmpty(def.Identifier)) throw new ArgumentException("A skill needs an Identifier");
            // The calling mod's assembly name is kept as owner for error messages about clashes.
            string owner = Assembly.GetCallingAssembly().GetName().Name;
            // Init failed or has not run, so the patches that make the game accept the skill are
            // not in place.
            if (!_active)
            {
                Log.Error("Skill '" + def.Identifier + "' of " + owner + " not added: the Skills module is off.");
                return (Skills.SkillType)0;
            }
            int id = SkillIds.FromIdentifier(def.Identifier);
            Entry existing;
            // Adding the same identifier again returns the first type, and the later definition is
            // ignored.
            if (ById.TryGetValue(id, out existing) && existing.Def.Identifier == def.Identifier)
            {
                return existing.Type;
            }
            // The ids of the game's own skills and of skills already added are passed on, so a
            // computed id that lands on either is refused with a reason that can name the holder.
            HashSet<int> taken = new HashSet<int>();
            foreach (object declared in Enum.GetValues(typeof(Skills.SkillType)))
            {
                taken.Add((int)declared);
            }
            Dictionary<int, string> takenBy = new Dictionary<int, string>();
            foreach (KeyValuePair<int, Entry> known in ById)
            {
                takenBy[known.Key] = known.Value.Owner + " (" + known.Value.Def.Identifier + ")";
            }
            string why = SkillIds.Problem(id, taken, takenBy);
            if (why != null)
            {
                Log.Error("Skill '" + def.Identifier + "' of " + owner + " refused: " + why + ". Pick another identifier.");
                return (Skills.SkillType)0;
            }
            // The game definition gets a localised description key and the step; a step of 0 or
            // below falls back to 1.
            Skills.SkillType type = (Skills.SkillType)id;
            Entry e = new Entry
            {
                Def = def,
                Type = type,
                Owner = owner,
                GameDef = new Skills.SkillDef
                {
                    m_skill = type,
                    m_icon = def.Icon,
                    m_description = "$skill_" + id + "_description",
                    m_increseStep = def.IncreaseStep > 0f ? def.IncreaseStep : 1f
                }
            };
            // Stored before the player update so that AddTo below sees it.
            ById[id] = e;
            // Names and descriptions through the localisation catalogue.
            Translations.Add("English", new Dictionary<string, string>
            {
                { "skill_" + id, string.IsNullOrEmpty(def.Name) ? def.Identifier : def.Name },
                { "skill_" + id + "_description", def.Description ?? "" }
            });
            // A player already in the world built its skill list before this call; without this
            // step the skill would reach that player only through a later Skills Awake.
            if (Player.m_localPlayer != null)
            {
                AddTo(Player.m_localPlayer.GetSkills());
            }
            return type;
        }

        /// <summary>
        /// Returns 0 for a missing player or skill set, the same value an unlearned skill would
        /// give.
        /// </summary>
        public static float GetLevel(Player player, Skills.SkillType skill)
        {
            Skills skills = player != null ? player.GetSkills() : null;
            return skills != null ? skills.GetSkillLevel(skill) : 0f;
        }

        public static float GetFactor(Player player, Skills.SkillType skill)
        {
            Skills skills = player != null ? player.GetSkills() : null;
            return skills != null ? skills.GetSkillFactor(skill) : 0f;
        }

        /// <summary>
        /// With no player, nothing happens.
        /// </summary>
        public static void Raise(Player player, Skills.SkillType skill, float factor = 1f)
        {
            if (player != null)
            {
                player.RaiseSkill(skill, factor);
            }
        }

        private static readonly Dictionary<int, Entry> ById = new Dictionary<int, Entry>();

        private sealed class Entry
        {
            public SkillDefinition Def;
            public Skills.SkillType Type;
            public Skills.SkillDef GameDef;
            public string Owner;
        }

        internal static int Count { get { return ById.Count; } }

        internal static void Init()
        {
            // The check fills _getSkill, which RaiseBy later invokes through reflection.
            List<MemberInfoCheck> members = new List<MemberInfoCheck>
            {
                MemberInfoCheck.Method(typeof(Skills), "GetSkill", new[] { typeof(Skills.SkillType) }, out _getSkill)
            };
            // Each patch is applied with priority 400.
            List<PatchSpec> patches = new List<PatchSpec>
            {
                PatchSpec.Of(typeof(Skills), "Awake", null, PatchKind.Postfix,
                    typeof(CustomSkills), "SkillsAwakePostfix", HarmonyLib.Priority.Normal),
                PatchSpec.Of(typeof(Skills), "IsSkillValid", new[] { typeof(Skills.SkillType) },
                    PatchKind.Prefix, typeof(CustomSkills), "IsSkillValidPrefix", HarmonyLib.Priority.Normal),
                PatchSpec.Of(typeof(Skills), "CheatRaiseSkill", new[] { typeof(string), typeof(float), typeof(bool) },
                    PatchKind.Prefix, typeof(CustomSkills), "CheatRaisePrefix", HarmonyLib.Priority.Normal),
                PatchSpec.Of(typeof(Skills), "CheatResetSkill", new[] { typeof(string) },
                    PatchKind.Prefix, typeof(CustomSkills), "CheatResetPrefix", HarmonyLib.Priority.Normal)
            };
            // If any patch or member fails, _active stays false and Add then refuses every skill.
            _active = Patches.Apply("Skills", patches, members);
        }

        private static bool _active;
        private static MethodInfo _getSkill;

        /// <summary>
        /// Appends the game definition of each registered skill the list lacks, matched by skill
        /// type, so running it twice adds nothing.
        /// </summary>
        private static void AddTo(Skills skills)
        {
            if (skills == null || skills.m_skills == null)
            {
                return;
            }
            foreach (Entry e in ById.Values)
            {
                bool present = false;
                foreach (Skills.SkillDef def in skills.m_skills)
                {
                    if (def != null && def.m_skill == e.Type)
                    {
                        present = true;
                        break;
                    }
                }
                if (!present)
                {
                    skills.m_skills.Add(e.GameDef);
                }
            }
        }

        // The list the game reads when the character sheet is drawn or a skill
        // is saved: extend it once it is built. Skills added later are appended
        // to the local player in Add.
        private static void SkillsAwakePostfix(Skills __instance) { AddTo(__instance); }

        /// <summary>
        /// Returning false skips the game's check and hands back a true __result for the skills
        /// added here.
        /// </summary>
        private static bool IsSkillValidPrefix(Skills.SkillType type, ref bool __result)
        {
            if (!ById.ContainsKey((int)type))
            {
                return true; // ask the game for the vanilla ones
            }
            __result = true;
            return false;
        }

        // Skills.CheatRaiseSkill / CheatResetSkill cover the vanilla skills
        // only. These prefixes answer for ours: an identifier, a display name
        // (spaces and underscores ignored) or a numeric id, "all" included.

        /// <summary>A skill of ours by identifier, display name or numeric id;
        /// null when none matches.</summary>
        private static Entry Match(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // For example, the display name "Rune Carving" matches "rune_carving", "RuneCarving"
            // or "rune carving".
            string bare = name.Replace(" ", "").Replace("_", "");
            foreach (Entry e in ById.Values)
            {
                // Each skill is tested by identifier, then display name, then id, and the first
                // skill with any match wins. The identifier is compared as typed, without
                // stripping spaces or underscores.
                if (string.Equals(e.Def.Identifier, name, StringComparison.OrdinalIgnoreCase)) return e;
                if (!string.IsNullOrEmpty(e.Def.Name) &&
                    string.Equals(e.Def.Name.Replace(" ", "").Replace("_", ""), bare, StringComparison.OrdinalIgnoreCase)) return e;
                // Matches the decimal text of the skill's type, compared exactly.
                if (string.Equals(((int)e.Type).ToString(), name, StringComparison.Ordinal)) return e;
            }
            return null;
        }

        // The level is clamped to 0..100 and reported with one decimal.
        private static bool CheatRaisePrefix(Skills __instance, string name, float value, bool showMessage)
        {
            if (name != null && name.Equals("all", StringComparison.OrdinalIgnoreCase))
            {
                // Ours are raised here; the game then raises its own.
                foreach (Entry e in ById.Values)
                {
                    // No per-skill message is shown here. Returning true lets the game's own raise
                    // run for its skills afterwards.
                    RaiseBy(__instance, e, value, false);
                }
                return true;
            }
            Entry match = Match(name);
            if (match == null)
            {
                return true; // not one of ours; let the game handle (and complain about) it
            }
            RaiseBy(__instance, match, value, showMessage);
            // Returning false skips the game's version for a name that is handled here.
            return false;
        }

        private static void RaiseBy(Skills skills, Entry e, float value, bool showMessage)
        {
            try
            {
                // Skills.GetSkill is reached through the method found in Init, and its result is
                // cast to Skills.Skill.
                var skill = (Skills.Skill)_getSkill.Invoke(skills, new object[] { e.Type });
                skill.m_level = UnityEngine.Mathf.Clamp(skill.m_level + value, 0f, 100f);
                // The "0.#" format prints 40 as "40" and 42.5 as "42.5".
                string changed = "Skill " + (string.IsNullOrEmpty(e.Def.Name) ? e.Def.Identifier : e.Def.Name) + " is now " + skill.m_level.ToString("0.#");
                if (Console.instance != null)
                {
                    Console.instance.Print(changed);
                }
                if (showMessage && Player.m_localPlayer != null)
                {
                    Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, changed);
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a failed reflection call, is logged, and the console
                // command carries on.
                Log.Error("Raising skill " + e.Def.Identifier + " failed: " + ex.Message);
            }
        }

        private static bool CheatResetPrefix(Skills __instance, string name)
        {
            if (name != null && name.Equals("all", StringComparison.OrdinalIgnoreCase))
            {
                // Resets the skills added here, then returning true lets the game reset its own.
                foreach (Entry e in ById.Values)
                {
                    __instance.ResetSkill(e.Type);
                }
                return true;
            }
            Entry match = Match(name);
            if (match == null)
            {
                return true;
            }
            // Only a console line is printed here; unlike raising, no message goes to the player.
            __instance.ResetSkill(match.Type);
            if (Console.instance != null)
            {
                Console.instance.Print("Skill " + (string.IsNullOrEmpty(match.Def.Name) ? match.Def.Identifier : match.Def.Name) + " reset");
            }
            return false;
        }
    }
}
