/*
 * Turns the text of a translation file into a TranslationFile. Of picks the reader from the file
 * name's extension. ReadSheet parses CSV or TSV through the Rows tokenizer. ReadYaml parses a
 * line-based "key: text" subset with the helpers Block, BlockEnd, BlockText and Quoted. Each
 * reader builds its own TranslationFile and passes each text it finds to Add, with a language
 * (null for yaml), key and line number. Faults go to Problem with a line number, and reading goes
 * on, so one bad row does not stop the rest.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Runeskald.Pure
{
    /// <summary>What is written in a translation file depends on its extension.</summary>
    /// <remarks>
    /// Pure code only: the game reads the bytes, this decides what they say, without
    /// touching the disk, so it is tested without the game.
    ///
    ///   .json   today's format: a document of language, key and text, covering several
    ///           languages in one file
    ///   .csv    a spreadsheet form: the first row names the columns (key, then one text
    ///           column per language) and every other row is one word
    ///   .tsv    the same, with tab between the columns
    ///   .yaml   a plain mapping of name and text, for people who write files by hand;
    ///           only the subset the mods use (name: text), nothing else
    /// </remarks>
    internal static class TranslationFormats
    {
        /// <summary>Which of the recognised forms a file of this name is in, or none.</summary>
        internal static Format Of(string fileName)
        {
            // A null name is read as empty and falls to Format.None; the extension is lowered, so
            // "Words.JSON" is Json.
            var e = (Path.GetExtension(fileName ?? "") ?? "").ToLowerInvariant();
            switch (e)
            {
                case ".json": return Format.Json;
                case ".csv": return Format.Csv;
                case ".tsv": return Format.Tsv;
                // Both .yaml and .yml map to Yaml.
                case ".yaml":
                case ".yml": return Format.Yaml;
                default: return Format.None;
            }
        }

        /// <summary>The spreadsheet forms both read a row of every key and the text it has.</summary>
        internal static bool IsSheet(Format f) { return f == Format.Csv || f == Format.Tsv; }

        /// <summary>
        /// Reads a CSV or TSV text as the spreadsheet it is: the first row names the
        /// columns, the first one is the key and every further one is a language, and a
        /// row from the second one down describes a word. Quoting is the spreadsheet
        /// way: a cell wrapped in " keeps the separator and new lines in it, and writes
        /// " as "".
        ///
        /// Empty lines, and rows whose key starts with //, pass over (a note line, or
        /// padding); a row with more columns than the first row is reported, and a
        /// first row with fewer than two columns ends the reading with a problem.
        /// </summary>
        internal static TranslationFile ReadSheet(string text, char separator)
        {
            var f = new TranslationFile();
            // A null text is read as an empty sheet, which gives an empty file with no problem
            // recorded.
            text = text ?? "";
            // Stays null until the first row that is not padding or a note; that row is taken as the column
            // names, and every later row is read against it.
            List<string> header = null;
            // Excel writes a ';' table in UTF-8 without the byte-order mark, and in a place
            // that reads the separator as ',', so the table is one column wide and the whole
            // language and every word in it is left out. A comma-only separator is looked
            // at: with no comma on the first line but semicolons, the whole file is ';'.
            if (separator == ',')
            {
                // Only the text up to the first line feed is looked at, and a first line with both
                // commas and semicolons keeps the comma.
                var firstBreak = text.IndexOf('\n');
                var firstLine = firstBreak < 0 ? text : text.Substring(0, firstBreak);
                if (firstLine.IndexOf(',') < 0 && firstLine.IndexOf(';') >= 0)
                    separator = ';';
            }

            foreach (var row in Rows(text, separator, f))
            {
                // A row of nothing but an empty cell is the padding a spreadsheet prints
                // between nothing and something, and it is not a word.
                if (row.Value.Count == 1 && row.Value[0].Trim().Length == 0)
                    continue;

                if (header == null && !row.Value[0].Trim().StartsWith("//", StringComparison.Ordinal))
                {
                    // Column names are trimmed, so " en " in the header is the language "en"; a
                    // column whose name is empty is ignored below.
                    header = row.Value.ConvertAll(c => c.Trim());
                    if (header.Count < 2)
                    {
                        f.Problem(row.Key,
                            "the first row must be a key column and one column per language");
                        // Returns at once: with no language column no row can give a text. Because
                        // Rows is enumerated lazily, an unclosed quote further down is then never
                        // reported.
                        return f;
                    }
                    continue;
                }

                // The key is the trimmed first cell; a row shorter than the header just has no
                // text for the languages it lacks.
                var key = row.Value[0].Trim();
                if (key.StartsWith("//", StringComparison.Ordinal))
                    continue;

                // A longer row is skipped whole rather than cut, so no text lands under the wrong
                // language.
                if (row.Value.Count > header.Count)
                {
                    f.Problem(row.Key, "more columns than the first row"
                        + " (put a text that holds the separator in quotes)");
                    continue;
                }

                // Cell i is the text for header[i]. An empty cell or an unnamed column adds
                // nothing, so a blank cell never sets an empty text: with header "key,en,de", the
                // row "menu.quit,Quit," gives only en the text "Quit", at the row's start line.
                for (var i = 1; i < row.Value.Count; i++)
                {
                    var t = row.Value[i].Trim();
                    if (t.Length > 0 && header[i].Length > 0)
                        f.Add(header[i], key, t, row.Key);
                }
            }
            return f;
        }

        /// <summary>The column names a spreadsheet text is opened for editing with.</summary>
        internal static List<string> Header(string text)
        {
            // Reads only the first row, always with ',' and without ReadSheet's semicolon check.
            // Its problems go into a throwaway file and are lost; an empty text gives an empty
            // list.
            foreach (var row in Rows(text ?? "", ',', new TranslationFile()))
                return row.Value.ConvertAll(c => c.Trim());
            return new List<string>();
        }

        /// <summary>
        /// One row after another, with the line it starts on, a new line in a quoted
        /// field staying in it; a byte-order mark at the beginning of the file is left
        /// out, and a quote that is never closed is reported and ends the reading.
        /// </summary>
        private static IEnumerable<KeyValuePair<int, List<string>>>
            Rows(string text, char separator, TranslationFile file)
        {
            // Tokenizer state: cell is the current cell, fields the current row, line the current
            // line, start the line the row began on, quoteLine the line an open quote began on.
            var cell = new StringBuilder();
            var fields = new List<string>();
            var line = 1;
            var start = 1;
            var quoteLine = 0;
            var quoted = false;
            // Starts at index 1 when the text begins with a byte-order mark, so the first column
            // name does not carry it.
            for (var i = text.Length > 0 && text[0] == '\uFEFF' ? 1 : 0; i < text.Length; i++)
            {
                var c = text[i];
                // Lines are counted inside quoted cells too, so start and quoteLine stay right for
                // rows after a text of several lines.
                if (c == '\n') line++;
                if (quoted)
                {
                    // Inside quotes every character but a quote is kept, carriage returns and
                    // separators included; "" gives one quote. A single quote closes the cell, and
                    // characters after it are still appended to the same cell, so "a"b reads as
                    // ab.
                    if (c != '"') cell.Append(c);
                    else if (i + 1 < text.Length && text[i + 1] == '"') { cell.Append('"'); i++; }
                    else quoted = false;
                    continue;
                }
                if (c == '"' && cell.ToString().Trim().Length == 0)
                {
                    // A quoted field is wrapped in quotes; the cell is checked empty first
                    // so a stray quote further into a field goes round as one, and only
                    // then the field is followed to its own closing quote, so a
                    // separator in between does not end it.
                    quoted = true;
                    quoteLine = line;
                    // Whitespace before the opening quote is dropped.
                    cell.Length = 0;
                }
                else if (c == separator)
                {
                    fields.Add(cell.ToString());
                    cell.Length = 0;
                }
                else if (c == '\n')
                {
                    // A line feed outside quotes ends the cell and the row; a \r before it is
                    // dropped by the last branch, so CRLF text reads like LF text.
                    fields.Add(cell.ToString());
                    cell.Length = 0;
                    yield return new KeyValuePair<int, List<string>>(start, fields);
                    fields = new List<string>();
                    start = line;
                }
                else if (c != '\r')
                    cell.Append(c);
            }

            if (quoted)
            {
                // The half-read row is not yielded. The problem is recorded only when the caller
                // enumerates to the end, so a caller that stops early never records it.
                file.Problem(quoteLine, "a quote is opened and never closed; everything after it is left out");
                yield break;
            }
            // A last row with no final line feed is still yielded; a text ending in a line feed
            // leaves both empty here and adds no extra row.
            if (cell.Length > 0 || fields.Count > 0)
            {
                fields.Add(cell.ToString());
                yield return new KeyValuePair<int, List<string>>(start, fields);
            }
        }

        /// <summary>
        /// The yaml of these mods is a mapping of name and text, one per line, like
        /// "dialog.greeting: Where am I?". Blank lines and lines starting
        /// with # are removed. A text can be wrapped in ' or " like in yaml itself, or
        /// it can be a | block or a > fold, whose every following indented line is part
        /// of it with the indent taken off (and a fold joins them with a space). Anything
        /// else is reported, not guessed, because a wrong guess changes a text and is
        /// not visible where it is set.
        /// </summary>
        internal static TranslationFile ReadYaml(string text)
        {
            var f = new TranslationFile();
            // The byte-order mark is trimmed and CRLF turned into LF before splitting, so each
            // entry is one line.
            var lines = (text ?? "").TrimStart('\uFEFF').Replace("\r\n", "\n").Split('\n');
            for (var i = 0; i < lines.Length; i++)
            {
                var number = i + 1;
                var line = lines[i].TrimEnd();
                // Skips blank lines, comments (indented ones too) and the document markers --- and
                // .... The line is not empty at that point, so TrimStart()[0] always has a
                // character.
                if (line.Length == 0 || line[0] == '#' || line == "---" || line == "..."
                    || line.TrimStart()[0] == '#')
                    continue;
                // Whether indented lines follow is worked out before the line is parsed, so each
                // branch below can skip them in one go.
                var inBlock = Block(lines, i);
                if (line[0] == ' ' || line[0] == '\t' || line == "-" || line.StartsWith("- ", StringComparison.Ordinal))
                {
                    // An indented or list line at the top is reported once, and the lines under it
                    // are skipped so they are not each reported again.
                    f.Problem(number, "only \"key: text\" lines are read here,"
                        + " no lists and no indented keys");
                    if (inBlock) { i = BlockEnd(lines, i); continue; }
                    while (i + 1 < lines.Length && Indented(lines[i + 1])) i++;
                    continue;
                }

                string key, value = null, error = null;
                int colon;
                if (line[0] == '"' || line[0] == '\'')
                {
                    int end;
                    // A quoted key ends at its closing quote, and ':' must follow it directly;
                    // when Quoted fails, key is null and its error stands.
                    key = Quoted(line, 0, out end, out error);
                    colon = key == null ? -1 : end;
                    if (key != null && (end >= line.Length || line[end] != ':'))
                        error = "a ':' is missing after the key";
                }
                else
                {
                    // A plain key ends at the first ": ", or at a ':' that ends the line. It is
                    // not trimmed, so "key : text" gives the key "key ", and "a:b: c" gives the
                    // key "a:b".
                    colon = line.IndexOf(": ", StringComparison.Ordinal);
                    if (colon < 0 && line[line.Length - 1] == ':') colon = line.Length - 1;
                    if (colon < 0) error = "expected \"key: text\"";
                    key = colon < 0 ? null : line.Substring(0, colon);
                }

                if (error == null)
                {
                    var rest = line.Substring(colon + 1).Trim();
                    // A | or > followed only by - or + starts a block; those marks are accepted
                    // but change nothing, and "|2" is not a block. A block with no indented lines
                    // gives an empty text.
                    if (rest.Length > 0 && (rest[0] == '|' || rest[0] == '>')
                        && rest.TrimEnd('-', '+').Length == 1)
                    {
                        var from = i + 1;
                        var to = BlockEnd(lines, i);
                        // The block runs from the next line to BlockEnd; > joins its lines with a
                        // space and | with a line feed. i jumps to the block's last line, so the
                        // loop goes on after it.
                        value = BlockText(lines, from, to, rest[0] == '>' ? " " : "\n");
                        i = to;
                    }
                    else if (inBlock)
                    {
                        // A plain or quoted text does not continue onto indented lines here; those
                        // lines are skipped and reported, not joined.
                        error = "the indented lines after it are not read here"
                            + " (use | for a text of several lines)";
                        i = BlockEnd(lines, i);
                    }
                    else if (rest.Length > 0 && (rest[0] == '"' || rest[0] == '\''))
                    {
                        int end;
                        value = Quoted(rest, 0, out end, out error);
                        // After the closing quote only a # comment may follow, with or without a
                        // space before it; rest was trimmed, so trailing spaces never count as
                        // text.
                        if (value != null && end < rest.Length
                            && !rest.Substring(end).TrimStart().StartsWith("#", StringComparison.Ordinal))
                            error = "there is text after the closing quote";
                    }
                    else if (rest.Length > 0 && "[]{}&*!@`%".IndexOf(rest[0]) >= 0)
                        error = "a text that starts with " + rest[0] + " must be in quotes";
                    else
                    {
                        // A plain text is cut at " #", or is empty when it starts with #, so "a: b
                        // # note" gives "b"; a # with no space before it stays in the text. An
                        // empty rest gives the empty text.
                        var comment = rest.Length > 0 && rest[0] == '#' ? 0 : rest.IndexOf(" #", StringComparison.Ordinal);
                        value = (comment < 0 ? rest : rest.Substring(0, comment)).TrimEnd();
                    }
                }

                // Each line without an error is added with no language, an empty text included.
                if (error != null) f.Problem(number, error);
                else f.Add(null, key, value, number);
            }
            return f;
        }

        /// <summary>True for a line that starts with a space or a tab and is not blank.</summary>
        private static bool Indented(string line)
        {
            return line.Length > 0 && (line[0] == ' ' || line[0] == '\t') && line.Trim().Length > 0;
        }

        /// <summary>True when the next line that is not blank is indented and is not a comment.</summary>
        private static bool Block(string[] lines, int i)
        {
            for (var j = i + 1; j < lines.Length; j++)
            {
                if (lines[j].Trim().Length == 0) continue;
                // Blank lines are passed over; an indented comment line does not start a block.
                return Indented(lines[j]) && lines[j].TrimStart()[0] != '#';
            }
            return false;
        }

        /// <summary>The last line indented deeper than the key, and empty lines inside the block.</summary>
        private static int BlockEnd(string[] lines, int i)
        {
            // Blank lines are passed over, but the end is only ever an indented line, so blank
            // lines after the block are left out while those between its lines stay inside.
            var last = i;
            for (var j = i + 1; j < lines.Length; j++)
            {
                if (lines[j].Trim().Length == 0) continue;
                if (!Indented(lines[j])) break;
                last = j;
            }
            return last;
        }

        /// <summary>The block with its own indent taken off; a deeper line keeps what it has more.</summary>
        private static string BlockText(string[] lines, int from, int to, string join)
        {
            // The first non-empty line sets the indent. Each line loses at most that many leading
            // spaces or tabs, each counting as one: with an indent of 4, a line of 6 spaces keeps
            // 2, and a shallower line loses only its own indent.
            var indent = -1;
            var kept = new List<string>();
            for (var j = from; j <= to; j++)
            {
                var raw = lines[j].TrimEnd();
                var n = raw.Length - raw.TrimStart().Length;
                // An empty line inside the block is in it, but it does not decide the indent.
                if (indent < 0 && raw.Length > 0) indent = n;
                kept.Add(raw.Length == 0 ? "" : raw.Substring(Math.Min(n, Math.Max(indent, 0))));
            }
            return string.Join(join, kept.ToArray());
        }

        /// <summary>A double or single quoted text: ' stays ' only when doubled, \ escapes a few characters.</summary>
        private static string Quoted(string s, int at, out int end, out string error)
        {
            // s[at] is the opening quote. On success, end is the index just after the closing
            // quote; on failure, end is s.Length and the result is null.
            var quote = s[at];
            var sb = new StringBuilder();
            error = null;
            for (var i = at + 1; i < s.Length; i++)
            {
                var c = s[i];
                if (c == quote)
                {
                    // '' inside a single-quoted text is the same way yaml writes one '.
                    if (quote == '\'' && i + 1 < s.Length && s[i + 1] == '\'')
                    {
                        sb.Append('\'');
                        i++;
                        continue;
                    }
                    end = i + 1;
                    return sb.ToString();
                }
                // Single-quoted text has no escapes, so a backslash there is kept as written; in
                // double-quoted text the character after it is read as an escape.
                if (quote == '\'' || c != '\\')
                {
                    sb.Append(c);
                    continue;
                }
                var e = ++i < s.Length ? s[i] : '\0';
                switch (e)
                {
                    case 'n': sb.Append('\n'); break;
                    case 't': sb.Append('\t'); break;
                    case 'r': sb.Append('\r'); break;
                    case '"': case '\\': case '/': sb.Append(e); break;
                    default:
                        int code;
                        if (e == 'u' && i + 4 < s.Length && int.TryParse(s.Substring(i + 1, 4),
                                NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out code))
                        {
                            sb.Append((char)code);
                            i += 4;
                            break;
                        }
                        // Any other escape, or a backslash at the very end, fails the whole text
                        // rather than guessing.
                        end = s.Length;
                        error = "\\" + (e == '\0' ? "" : e.ToString())
                            + " is not a known escape (write \\\\ for a backslash)";
                        return null;
                }
            }
            end = s.Length;
            error = "the closing quote is missing";
            return null;
        }

        /// <summary>
        /// None is what Of returns for every other extension, and for a name with no extension.
        /// </summary>
        internal enum Format
        {
            None, Json, Csv, Tsv, Yaml
        }
    }
}

namespace Runeskald.Pure
{
    /// <summary>One text read from a translation file; Language is null where the file does not name it.</summary>
    internal sealed class TranslationEntry
    {
        internal string Language;
        internal string Key;
        internal string Text;
        internal int Line;
    }

    /// <summary>What a reader found in one file: its texts, and the lines it could not use.</summary>
    internal sealed class TranslationFile
    {
        internal readonly List<TranslationEntry> Words = new List<TranslationEntry>();
        internal readonly List<string> Problems = new List<string>();

        internal void Add(string language, string key, string text, int line)
        {
            Words.Add(new TranslationEntry { Language = language, Key = key, Text = text, Line = line });
        }

        internal void Problem(int line, string message) { Problems.Add("line " + line + ": " + message); }
    }
}
