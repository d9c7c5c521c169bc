/*
 * Builds report file names from a UTC time, finds a free variant of a name, and picks which
 * existing reports to delete. ToDelete recognises only names that match NamePattern, the form
 * FileName and Unique's numbered variants produce. It orders them by the digits in the name rather
 * than by file times.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Runeskald.Pure {

/// <summary>
/// What a report's file name looks like, and which old ones make way for new ones
///
///   The timestamp is UTC, written with the invariant culture.
/// </summary>
internal static class ReportFiles
{
    public const string Prefix = "runeskald-report-";

    /// <summary>The name of a report written at `utc`.</summary>
    public static string FileName(DateTime utc)
    {
        return Prefix + utc.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".txt";
    }

    /// <summary>
    /// `name`, or when `exists` says it is taken, the same name with a number from 2 to 999, and after that a short guid.
    /// </summary>
    public static string Unique(string name, Func<string, bool> exists)
    {
        if (exists == null || !exists(name)) return name;

        // Any ".txt" ending is cut off and put back after the suffix, so "x.txt" is tried as
        // "x-2.txt". A name without the ending gains ".txt".
        string stem = name.EndsWith(".txt", StringComparison.OrdinalIgnoreCase)
            ? name.Substring(0, name.Length - 4) : name;
        for (int n = 2; n < 1000; n++)
        {
            string attempt = stem + "-" + n + ".txt";
            if (!exists(attempt)) return attempt;
        }
        return stem + "-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".txt";
    }

    /// <summary>Everything named like a report, and nothing else.</summary>
    public static bool IsReportName(string name)
    {
        return name != null && NamePattern.IsMatch(name);
    }
    
    /// <summary>
    /// The report names that go so that `keep` of them stay, oldest first. Names that are not reports are never listed; the order comes from the date, time and count in the name.
    /// </summary>
    public static List<string> ToDelete(IEnumerable<string> names, int keep)
    {
        List<KeyValuePair<string, string>> dated = new List<KeyValuePair<string, string>>();
        if (names != null)
        {
            foreach (string name in names)
            {
                Match match = name == null ? null : NamePattern.Match(name);
                if (match == null || !match.Success) continue;

                // The key is 14 digits of date and time plus the count padded to 6 digits, so
                // plain ordinal order is time order.
                string day = match.Groups["d"].Value + match.Groups["t"].Value;
                // A name without a count sorts as the first of its second
                string second = match.Groups["n"].Success ? match.Groups["n"].Value.PadLeft(6, '0') : "000001";
                dated.Add(new KeyValuePair<string, string>(day + second, name));
            }
        }
        dated.Sort(delegate(KeyValuePair<string, string> a, KeyValuePair<string, string> b)
        {
            return string.CompareOrdinal(a.Key, b.Key);
        });

        List<string> delete = new List<string>();
        // With five reports and keep 3, over is 2 and the two oldest are returned. A keep at or
        // above the count gives an empty list; a negative keep counts as 0 and lists them all.
        int over = dated.Count - Math.Max(0, keep);
        for (int i = 0; i < over; i++)
            delete.Add(dated[i].Value);
        return delete;
    }

    /// <summary>
    /// Case-insensitive, so names ending in ".TXT" count too. The count takes at most six digits.
    /// </summary>
    private static readonly Regex NamePattern = new Regex(
        @"^" + Regex.Escape(Prefix) + @"(?<d>\d{8})-(?<t>\d{6})(?:-(?<n>\d{1,6}))?\.txt$",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
}
}
