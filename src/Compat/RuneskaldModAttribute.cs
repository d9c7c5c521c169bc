/*
 * An attribute placed once on a mod's class. It holds the relation to another mod, the rule for
 * judging that mod's version, and an optional minimum version to judge against.
 */
using System;
using Runeskald.Pure;

namespace Runeskald.Compat
{
    /// <summary>
    /// Declares a mod's relation to another mod and how the other mod's
    /// version is judged.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public sealed class RuneskaldModAttribute : Attribute
    {
        /// <summary>The relation to the other mod.</summary>
        public ModRequirement Requirement { get; private set; }

        /// <summary>How the other mod's version is judged against
        /// <see cref="MinimumOtherVersion"/>.</summary>
        public VersionMatch VersionRule { get; private set; }

        /// <summary>The minimum version of the other mod, if any (e.g. "2.7.0").
        /// Leave null for no minimum.</summary>
        public string MinimumOtherVersion { get; set; }

        /// <summary>
        /// Relation and rule are fixed here. The minimum version is set as a named argument and
        /// stays null when it is left out.
        /// </summary>
        public RuneskaldModAttribute(ModRequirement requirement, VersionMatch match)
        {
            Requirement = requirement; VersionRule = match;
        }
    }
}
