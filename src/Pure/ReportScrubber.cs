/*
 * Takes private data out of report text in two passes: first the secrets registered with Add, each
 * a case-insensitive regex, longest first; then fixed patterns for platform ids, e-mail addresses,
 * Windows, network and home paths, and IPv4 and IPv6 addresses. The secret list is the only state,
 * and it only grows, so every Clean after an Add also removes that secret. Each pass works on the
 * text the one before left.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Runeskald.Pure {

/// <summary>
/// Removes secrets, platform ids, paths, e-mails and addresses from report text
///
///   `Add` puts a secret on the list, matched in any casing, so `Clean` takes it out.
///   What is not on the list is found by pattern.
/// </summary>
internal sealed class ReportScrubber
{
    /// <summary>Shorter secrets are not taken.</summary>
    public const int MinSecretLength = 3;
    
    private readonly List<Secret> _secrets = new List<Secret>();
    
    /// <summary>One secret on the list. Null, too short, a common word or already on it, and it answers false.</summary>
    public bool Add(string secret, string placeholder)
    {
        if (secret == null) return false;

        // Trimmed before every check, so " abc " and "abc" are the same secret, and the length
        // test counts only what would be matched.
        secret = secret.Trim();
        if (secret.Length < MinSecretLength || StopWords.Contains(secret)) return false;

        foreach (Secret known in _secrets)
            if (string.Equals(known.Text, secret, StringComparison.OrdinalIgnoreCase)) return false;

        // Escaped so that dots, brackets and other regex characters in a secret match only
        // themselves. A guard goes only on an end that is a word character, so the secret "Bob" is
        // not taken out of "Bobby", while a secret that begins or ends in punctuation still
        // matches next to letters.
        string body = Regex.Escape(secret);
        if (IsWordChar(secret[0])) body = @"(?<!\w)" + body;
        if (IsWordChar(secret[secret.Length - 1])) body += @"(?!\w)";

        _secrets.Add(new Secret
        {
            Text = secret, Placeholder = placeholder ?? "<removed>",
            Pattern = new Regex(body, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant),
        });
        return true;
    }

    public int Count { get { return _secrets.Count; } }

    /// <summary>
    /// The secrets, then platform ids, e-mails, paths and addresses anyway.
    /// </summary>
    public string Clean(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";

        // The longest secret first, so the shorter one inside it does not get there first
        List<Secret> reversed = new List<Secret>(_secrets);
        // Sorted by length, descending. With the secrets "ab-cd" and "cd", doing "cd" first would
        // leave "ab-" in the text, because the guard lets "cd" match after a hyphen.
        reversed.Sort(delegate(Secret a, Secret b) { return b.Text.Length.CompareTo(a.Text.Length); });

        foreach (Secret secret in reversed)
        {
            string placeholder = secret.Placeholder;
            // An evaluator returns the placeholder exactly as it is; as a replacement string, a
            // "$" in it would be read as a group reference.
            text = secret.Pattern.Replace(text, delegate(Match m) { return placeholder; });
        }

        // CultureInvariant throughout: the user's own culture must not change what gets replaced
        for (int i = 0; i < PlatformPatterns.Length; i++)
            text = PlatformPatterns[i].Replace(text, PlatformPlaceholders[i]);
        text = Email.Replace(text, "<email>");
        text = WindowsPath.Replace(text, "<path>");
        text = UncPath.Replace(text, "<path>");
        text = HomePath.Replace(text, "<path>");
        text = IPv4.Replace(text, delegate(Match m)
        {
            for (int i = 1; i <= 4; i++)
            {
                if (int.Parse(m.Groups[i].Value, CultureInfo.InvariantCulture) > 255) return m.Value;
            }
            return "<ip>";
        });
        // Every group of hex digits may be empty, so a run of three or more colons alone matches.
        // Those are kept; anything with a digit or hex letter in it becomes "<ip>".
        text = IPv6.Replace(text, delegate(Match m)
        {
            // A run of colons alone is no address
            int others = 0;
            string match = m.Value;
            for (int i = 0; i < match.Length; i++)
                if (match[i] != ':') others++;
            return others != 0 ? "<ip>" : m.Value;
        });
        return text;
    }
    
    private static bool IsWordChar(char c) { return char.IsLetterOrDigit(c) || c == '_'; }

    private static readonly HashSet<string> StopWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "server", "local", "admin", "admins", "client", "clients", "player", "players",
        "host", "world", "game", "user", "report", "runeskald", "mod", "mods", "none",
        "true", "false", "unknown", "steam", "value", "values", "config", "version",
        "session", "peer", "peers", "net", "ping", "the", "and", "not", "yes", "path",
        "text", "chars", "bepinex", "plugins", "general", "warning", "error", "info", "debug", "section", "key",
        "id", "ip"
    };

    /// <summary>
    /// Applied in this order, each paired by index with PlatformPlaceholders. The Steam pattern
    /// runs before the general 15-to-20-digit one, so "76561190123456789" becomes
    /// "&lt;steam-id&gt;" rather than "&lt;id&gt;". The last pattern has no IgnoreCase, so it takes
    /// only 16 upper-case hex digits.
    /// </summary>
    private static readonly Regex[] PlatformPatterns =
    {
        new Regex(@"\b(?:Steam|Xbox|PlayFab|PSN|None)_[A-Za-z0-9]+", RegexOptions.CultureInvariant),
        new Regex(@"\b7656119\d{10}\b", RegexOptions.CultureInvariant),
        new Regex(@"\b\d{15,20}\b", RegexOptions.CultureInvariant),
        new Regex(@"\b[0-9A-F]{16}\b", RegexOptions.CultureInvariant),
    };
    private static readonly string[] PlatformPlaceholders = { "<platform-id>", "<steam-id>", "<id>", "<playfab-id>" };

    private static readonly Regex Email =
        new Regex(@"[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}", RegexOptions.CultureInvariant);
    private static readonly Regex WindowsPath =
        new Regex(@"\b[A-Za-z]:[\\/]\S*", RegexOptions.CultureInvariant);
    private static readonly Regex UncPath =
        new Regex(@"\\\\\S+", RegexOptions.CultureInvariant);
    private static readonly Regex HomePath =
        new Regex(@"/(?:home|Users|root)/\S*", RegexOptions.CultureInvariant);
    private static readonly Regex IPv4 =
        new Regex(@"(?<![\w.])(\d{1,3})\.(\d{1,3})\.(\d{1,3})\.(\d{1,3})(?::\d{1,5})?(?!\w|\.\w)", RegexOptions.CultureInvariant);
    private static readonly Regex IPv6 =
        new Regex(@"(?<![\w:])(?:[0-9A-Fa-f]{0,4}:){3,7}[0-9A-Fa-f]{0,4}(?![\w:])", RegexOptions.CultureInvariant);

    private sealed class Secret
    {
        public string Text;
        public string Placeholder;
        public Regex Pattern;
    }
}
}
