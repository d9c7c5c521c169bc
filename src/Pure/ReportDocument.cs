/*
 * Collects report lines in memory and joins them with "\n" only when ToText is called. Cap then
 * keeps the result within MaxBytes of UTF-8 by dropping whole lines from the end and saying how
 * many went.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Runeskald.Pure {

/// <summary>
/// A report, written line by line and capped in size when it is turned into text.
/// </summary>
internal sealed class ReportDocument
{
    /// <summary>The most a report may take, in UTF-8 bytes.</summary>
    public const int MaxBytes = 1024 * 1024;

    /// <summary>How much was written, mostly for testing.</summary>
    public int LineCount { get { return _lines.Count; } }

    /// <summary>A gap before a heading, so the eye sees a start.</summary>
    public void Section(string name)
    {
        // No blank line before the first heading, so a report never starts with an empty line.
        if (_lines.Count > 0) _lines.Add("");
        _lines.Add("== " + name + " ==");
    }

    /// <summary>One line; a line break of any kind in it makes several.</summary>
    public void Line(string text)
    {
        if (text == null)
        {
            _lines.Add("");
            return;
        }

        // "\r\n" and a lone "\r" both count as one break
        foreach (string part in text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
            _lines.Add(part);
    }

    /// <summary>One labelled value</summary>
    public void Line(string label, object value)
    {
        // Formatted with the invariant culture, so 1.5 is written "1.5" whatever the user's
        // culture.
        Line(label + ": " + (value == null ? "(none)" : Convert.ToString(value, CultureInfo.InvariantCulture)));
    }

    /// <summary>
    /// All the lines, capped at `MaxBytes`.
    /// </summary>
    public string ToText()
    {
        return Cap(string.Join("\n", _lines.ToArray()) + "\n", MaxBytes);
    }
    
    /// <summary>
    /// `text` cut at whole lines to fit `maxBytes` in UTF-8, with the count of the lines that did not fit at the end. Text that fits comes back as it is.
    /// </summary>
    public static string Cap(string text, int maxBytes)
    {
        text = text ?? "";
        if (Encoding.UTF8.GetByteCount(text) <= maxBytes) return text;

        string[] lines = text.Split('\n');
        // With maxBytes 100 the budget is 52. Each 30-byte line costs 31 with its break, so the
        // first line is kept (31), and the second would bring the total to 62, past 52.
        int budget = Math.Max(0, maxBytes - 48); // the "cut: " line that goes at the end of it
        StringBuilder head = new StringBuilder();
        int used = 0;
        int kept = 0;
        while (kept < lines.Length)
        {
            int bytes = Encoding.UTF8.GetByteCount(lines[kept]) + 1;
            if (used + bytes > budget) break;
            head.Append(lines[kept]).Append('\n');
            used += bytes;
            kept++;
        }
        // When even the first line is over the budget, a shortened copy of it is kept instead,
        // given budget - 1 bytes so that its break still fits.
        if (kept == 0 && lines.Length > 0)
        {
            string first = Utf8.Cut(lines[0], budget - 1);
            head.Append(first).Append('\n');
            kept = 1;
        }
        // A closing line break leaves an empty last element, which is no line of its own.
        head.Append("... cut: ").Append(lines.Length - kept - (text.EndsWith("\n", StringComparison.Ordinal) ? 1 : 0)).Append(" more lines\n");
        // Fitted to maxBytes once more, for a maxBytes so small that the 48 bytes set aside for
        // the cut line were not there.
        return Utf8.Cut(head.ToString(), maxBytes);
    }

    private readonly List<string> _lines = new List<string>();
}
}

/// <summary>How the report prints values.</summary>
internal static class ReportText
{
    /// <summary>Text values in quotes, an empty one as (empty), other kinds as they are written.</summary>
    public static string ShowValue(Type kind, string value)
    {
        if (string.IsNullOrEmpty(value)) return "(empty)";
        return kind == typeof(string) ? "\"" + value + "\"" : value;
    }
}
