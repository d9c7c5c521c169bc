/*
 * Describes each mod as one side announced it and decides from two such lists whether a client and
 * server can pair. Evaluate indexes both lists by guid. Each server mod is checked against the
 * client's copy, and mods present on only one side are judged by that side's requirement. Every
 * disagreement is collected as a CompatibilityProblem instead of stopping at the first.
 */
using System;
using System.Collections.Generic;

namespace Runeskald.Pure
{
    /// <summary>One mod's place in the pairing rules. See <see cref="Compatibility"/>.</summary>
    public sealed class ModInfo
    {
        public string Guid;
        public string Name;
        public SemVer Version;

        /// <summary>Whether this mod must be on both sides.</summary>
        public ModRequirement Requirement;

        /// <summary>How the two sides' versions must agree.</summary>
        public VersionMatch Match;

        /// <summary>
        /// The lowest version of the OTHER side this one is prepared to work with, or null for
        /// "any".
        /// </summary>
        public SemVer? MinimumOtherVersion;

        public ModInfo(string guid, string name, SemVer version,
                       ModRequirement requirement, VersionMatch match, SemVer? minimumOther = null)
        {
            // A null guid throws, since the guid is the key both lists are matched on.
            Guid = guid ?? throw new ArgumentNullException("guid");
            // A null or empty name falls back to the guid, so messages always have something to
            // print.
            Name = string.IsNullOrEmpty(name) ? guid : name;
            Version = version;
            Requirement = requirement;
            Match = match;
            MinimumOtherVersion = minimumOther;
        }
    }

    /// <summary>One way two sides fail to work together. Listed, not thrown at first.</summary>
    public sealed class CompatibilityProblem
    {
        public readonly string Guid;
        public readonly string Message;

        public CompatibilityProblem(string guid, string message) { Guid = guid; Message = message; }
        public override string ToString() { return Message; }
    }

    /// <summary>
    /// Decides whether a client and a server work together, from what each announced — without
    /// looking at the files on either disk.
    /// </summary>
    public static class Compatibility
    {
        /// <summary>One version against another, under a rule.</summary>
        public static bool VersionsMatch(SemVer a, SemVer b, VersionMatch match)
        {
            // Example under Minor: 1.4.2 against 1.4.7 matches, and 1.5.0 against 1.4.7 does not.
            switch (match)
            {
                case VersionMatch.Exact: return a.Equals(b);
                case VersionMatch.Minor: return a.Major == b.Major && a.Minor == b.Minor;
                case VersionMatch.Major: return a.Major == b.Major;
                // Any other rule value, including ones outside the named cases, accepts every
                // version pair.
                default: return true;
            }
        }

        /// <summary>The stricter of two rules — the enum is ordered, so min is it.</summary>
        public static VersionMatch Stricter(VersionMatch a, VersionMatch b) { return (VersionMatch)Math.Min((int)a, (int)b);
    }

        /// <summary>
        /// Every way the two mod lists disagree. An empty list means they agree. Entries in one list
        /// and not the other are passed over or reported according to the in-one-list side's rule.
        /// </summary>
        public static List<CompatibilityProblem> Evaluate(IEnumerable<ModInfo> serverMods, IEnumerable<ModInfo> clientMods)
        {
            var problems = new List<CompatibilityProblem>();
            var server = Index(serverMods);
            var client = Index(clientMods);

            foreach (var s in server.Values)
            {
                // A server mod the client lacks is reported only when its requirement is Required
                // or ClientMustHave; otherwise it is passed over.
                if (!client.TryGetValue(s.Guid, out var c)) {
                    if (s.Requirement == ModRequirement.Required || s.Requirement == ModRequirement.ClientMustHave)
                        problems.Add(new CompatibilityProblem(s.Guid, s.Name + " " + s.Version + " is required by the server but is not installed."));
                    continue;
                }
                CheckPair(s, c, problems);
            }

            foreach (var c in client.Values)
            {
                // Client mods that the server also has were already compared in the first loop, so
                // only client-only mods are judged here.
                if (server.ContainsKey(c.Guid)) continue;
                if (c.Requirement == ModRequirement.Required || c.Requirement == ModRequirement.ServerMustHave)
                    problems.Add(new CompatibilityProblem(c.Guid, c.Name + " " + c.Version + " is installed but the server does not have it."));
    }

            return problems;
    }

        private static void CheckPair(ModInfo s, ModInfo c, List<CompatibilityProblem> problems)
        {
            // The pair is skipped only when both sides say NotChecked; one NotChecked side is
            // still compared.
            if (s.Requirement == ModRequirement.NotChecked && c.Requirement == ModRequirement.NotChecked) return;
            // Both sides' rules are combined with Stricter, so one side cannot loosen the other's
            // rule.
            var match = Stricter(s.Match, c.Match);
            if (!VersionsMatch(s.Version, c.Version, match))
            {
                problems.Add(new CompatibilityProblem(s.Guid,
                    s.Name + ": server has " + s.Version + ", you have " + c.Version + " (" + RuleText(match) + " must match)."));
                // A failed version rule ends the check for this pair, so the minimum-version
                // checks never add a second problem for it.
                return;
            }
            // Each side's minimum applies to the other side's version: the server's minimum is
            // tested against the client version, and the client's minimum against the server
            // version.
            if (s.MinimumOtherVersion.HasValue && c.Version < s.MinimumOtherVersion.Value)
                problems.Add(new CompatibilityProblem(s.Guid,
                    s.Name + ": the server needs at least " + s.MinimumOtherVersion.Value + ", you have " + c.Version + "."));
            // Reported under the server entry's guid, which is the same guid as the client
            // entry's.
            if (c.MinimumOtherVersion.HasValue && s.Version < c.MinimumOtherVersion.Value)
                problems.Add(new CompatibilityProblem(s.Guid,
                    s.Name + ": your version needs a server with at least " + c.MinimumOtherVersion.Value + ", the server has " + s.Version + "."));
    }

        private static string RuleText(VersionMatch rule)
        {
            switch (rule) {
                case VersionMatch.Exact: return "the full version";
                case VersionMatch.Minor: return "major and minor version";
                case VersionMatch.Major: return "the major version";
                default: return "any version";
    }
    }

        /// <summary>
        /// A null list gives an empty table, null entries and empty guids are dropped, and when a
        /// guid repeats the last entry wins. Keys are compared ordinally.
        /// </summary>
        private static Dictionary<string, ModInfo> Index(IEnumerable<ModInfo> mods)
        {
            var table = new Dictionary<string, ModInfo>(StringComparer.Ordinal);
            if (mods == null) return table;
            foreach (var m in mods)
                if (m != null && !string.IsNullOrEmpty(m.Guid)) table[m.Guid] = m;
            return table;
    }
    }
}

namespace Runeskald.Pure
{
    /// <summary>Which side must have a mod for the two to pair.</summary>
    public enum ModRequirement { Required, ClientMustHave, ServerMustHave, VersionCheckOnly, NotChecked }

    /// <summary>How much of two versions must agree; ordered strictest first (see Compatibility.Stricter).</summary>
    public enum VersionMatch { Exact, Minor, Major }
}
