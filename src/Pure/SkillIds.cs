/*
 * Turns a skill identifier string into a non-negative id through GameHash, and lists the reasons
 * an id may be refused. Problem returns the first applicable reason, in a fixed order, or null.
 */
using System;
using System.Collections.Generic;

namespace Runeskald.Pure
{
    /// <summary>
    /// Skill identifiers: one game string becomes one stable positive number, the same number on
    /// every copy of the mod and every machine.
    ///
    /// This does not defend against coincidence. The hash is 32 bits, so two different strings can
    /// produce the same number.
    /// </summary>
    public static class SkillIds
    {
        public static int FromIdentifier(string identifier)
        {
            if (string.IsNullOrEmpty(identifier)) throw new ArgumentException("A skill identifier is required");
            // Math.Abs(int.MinValue) overflows; treat that one lookup as the maximum value instead.
            int hash = GameHash.Of(identifier);
            // int.MinValue has no positive counterpart in int, so it maps to int.MaxValue. Every
            // other hash becomes its absolute value, which may also be small enough to fall in the
            // refused range.
            return hash == int.MinValue ? int.MaxValue : Math.Abs(hash);
    }

        /// <summary>The reason an id cannot be used, or <c>null</c> when it can.</summary>
        public static string Problem(int id, ICollection<int> vanillaIds, IDictionary<int, string> taken)
        {
            // Ids of 999 or less are refused before either collection is looked at. Null
            // collections are treated as empty.
            if (id <= 999) return "id " + id + " is in the game's own range (0 to 999)";
            if (vanillaIds != null && vanillaIds.Contains(id)) return "id " + id + " is a game skill";
            string who;
            if (taken != null && taken.TryGetValue(id, out who)) return "id " + id + " is already used by " + who;
            return null;
    }
    }
}
