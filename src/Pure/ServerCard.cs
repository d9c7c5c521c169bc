/*
 * Holds a server's join-page card and turns it into bytes and back. ServerCardCodec.Write puts a
 * format byte first, then tagged records of a tag byte, a 4-byte length and the data. TryRead
 * walks those records, skips kinds it does not know and fills a new ServerCard. Both sides pass
 * text through CardText, so a card is cleaned and capped when written and again when read. Library
 * version, handshake and mod list ride in a record built by HelloCodec; package ids and game terms
 * go in records of their own.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Runeskald.Pure {
/// <summary>
/// What a server says about itself on the join page: a message, a description, a colour, an emblem, lines of text, and what it runs.
/// </summary>
public sealed class ServerCard
{
    /// <summary>
    /// The world's day, or null when not said.
    /// </summary>
    public int? Day;

    /// <summary>
    /// Every boss defeated, by id, or null when not said.
    /// </summary>
    public List<string> Bosses;

    /// <summary>
    /// The library version this host runs.
    /// </summary>
    public SemVer Runeskald;

    /// <summary>
    /// The host's mods, or null when the card did not list them.
    /// </summary>
    public List<ModInfo> Mods;

    /// <summary>
    /// The host had more to say than fits on the card.
    /// </summary>
    public bool IsCut;
    
    /// <summary>
    /// These start empty rather than null. On writing, each is cleaned, and one is left out when
    /// nothing remains.
    /// </summary>
    public string Message = "";
    public string About = "";
    public string Color = "";
    public string Emblem = "";
    public List<CardLine> Lines = new List<CardLine>();

    /// <summary>
    /// How this host handshakes, so a joiner can refuse a host whose handshake will not let it in before trying.
    /// </summary>
    internal int HandshakeProtocol = 1;

    /// <summary>
    /// The game's network version and version text, or null when not said.
    /// </summary>
    internal JoinTerms Game;
}

/// <summary>
/// One row on the page: a key and its text.
/// </summary>
public sealed class CardLine
{
    public readonly string Key;
    public readonly string Text;

    public CardLine(string key, string text)
    {
        // Null becomes "", so Key and Text are never null.
        Key = key ?? "";
        Text = text ?? "";
    }
}

/// <summary>
/// Cleans what a host wrote before it is sent or shown: no tags, no control characters, and no more than each field takes.
/// </summary>
internal static class CardText
{
    internal const int MessageChars = 160;
    internal const int AboutChars = 600;
    internal const int LineChars = 100;
    internal const int EmblemChars = 40;
    internal const int NameChars = 80;

    /// <summary>
    /// What the host wrote where it can be printed: no tags, no control or format characters, no lone surrogates, runs of spaces as one, at most two line breaks in a row when `lineBreaks` is set, and no more than `maxChars`.
    /// </summary>
    internal static string Clean(string text, int maxChars, bool lineBreaks)
    {
        if (string.IsNullOrEmpty(text)) return "";

        // Starts true, so leading spaces and control characters are dropped. It stays true after a
        // space, which is what turns a run of them into one.
        bool itIsSpace = true;
        // Counts breaks in a row since the last printed character; a character that is not a space
        // resets it to 0.
        int newlines = 0;
        StringBuilder clean = new StringBuilder(Math.Min(text.Length, maxChars));
        for (int at = 0; at < text.Length; at++)
        {
            char c = text[at];
            // Carriage returns are always dropped, so a "\r\n" ending is read as its '\n' alone.
            if (c == '\r') continue;

            if (c == '<')
            {
                // A tag goes whole; a lone angle bracket goes by itself
                int close = TagEnd(text, at);
                // Example: "<b>Hi</b>" gives "Hi". In "a < b" the bracket is dropped, and because
                // a space went in just before it, the next space is skipped, which leaves "a b".
                if (close >= 0) at = close;
                continue;
            }
            if (c == '\n' && lineBreaks)
            {
                // No spaces before a break, no break at the start, and no more than two in a row
                while (clean.Length > 0 && clean[clean.Length - 1] == ' ') clean.Length--;
                // Because of the short-circuit, a break at the start is neither written nor
                // counted. A third or later break in a row is counted but not written.
                if (clean.Length != 0 && ++newlines <= 2)
                {
                    // A break is a character too, so it counts towards maxChars, and cleaning
                    // stops once the text is full.
                    if (clean.Length >= maxChars) break;
                    clean.Append('\n');
                    itIsSpace = true; // no space straight after a break
                }
                continue;
            }
            if (char.IsHighSurrogate(c))
            {
                if (at + 1 >= text.Length || !char.IsLowSurrogate(text[at + 1])) continue;
                // A pair goes in whole or not at all. A high surrogate with no low one after it,
                // and a low one on its own, are both dropped.
                if (clean.Length + 2 > maxChars) break;
                clean.Append(c).Append(text[at + 1]);
                at++;
                itIsSpace = false;
                newlines = 0;
                continue;
            }
            if (char.IsLowSurrogate(c)) continue;

            UnicodeCategory category = char.GetUnicodeCategory(c);
            // Format characters, such as zero-width spaces and direction marks, are dropped
            // without becoming a space.
            if (category == UnicodeCategory.Format) continue;

            // Any other whitespace or control character, including '\n' when lineBreaks is false,
            // is written as one space.
            bool space = char.IsWhiteSpace(c) || char.IsControl(c);
            if (space && itIsSpace) continue;
            // Stops at maxChars instead of skipping on, so the text is cut at the end rather than
            // thinned.
            if (clean.Length >= maxChars) break;

            clean.Append(space ? ' ' : c);
            itIsSpace = space;
            if (!space) newlines = 0;
        }

        while (clean.Length > 0 && (clean[clean.Length - 1] == ' ' || clean[clean.Length - 1] == '\n')) clean.Length--;
        return clean.ToString();
    }

    /// <summary>
    /// Where the tag that begins at `at` ends, within a real tag's worth of characters, or -1 when it is no tag
    /// </summary>
    private static int TagEnd(string text, int at)
    {
        // Only a '<' followed by a letter, '/' or '#' can start a tag. For anything else, the
        // caller drops just the bracket.
        if (at + 1 >= text.Length || (!char.IsLetter(text[at + 1]) && text[at + 1] != '/' && text[at + 1] != '#')) return -1;

        // The '>' must come within the next 64 characters and before any other '<' or line break.
        // Otherwise the caller drops the '<' alone and keeps the rest as text.
        int last = Math.Min(text.Length, at + 65);
        for (int i = at + 1; i < last; i++)
        {
            if (text[i] == '>') return i;
            if (text[i] == '<' || text[i] == '\n') break;
        }
        return -1;
    }

    /// <summary>
    /// A colour as "#RRGGBB", or "" for anything else.
    /// </summary>
    internal static string Color(string text)
    {
        if (string.IsNullOrEmpty(text)) return "";

        // All leading '#' characters go and letters are upper-cased: " ff8800 " gives "#FF8800",
        // while a three-digit colour gives "".
        string digits = text.Trim().TrimStart('#').ToUpperInvariant();
        if (digits.Length != 6) return "";
        foreach (char c in digits)
            if (!Uri.IsHexDigit(c)) return "";
        return "#" + digits;
    }

    /// <summary>
    /// An id of letters, digits, '_' and '-', no longer than `EmblemChars`, or "" for anything else.
    /// </summary>
    internal static string Id(string text)
    {
        if (string.IsNullOrEmpty(text)) return "";

        // Trimmed first, then refused whole rather than cut: 41 characters, or any character
        // outside ASCII letters, digits, '_' and '-', gives "". Used for emblems and boss ids
        // alike.
        string id = text.Trim();
        if (id.Length > EmblemChars) return "";
        foreach (char c in id)
            if (!(c >= '0' && c <= '9') && !(c >= 'A' && c <= 'Z') && !(c >= 'a' && c <= 'z') && c != '_' && c != '-') return "";
        return id;
    }
}

internal static class ServerCardCodec
{
    /// <summary>
    /// The format this writes and reads
    /// </summary>
    internal const byte Format = 1;

    /// <summary>
    /// The most a card may take
    /// </summary>
    internal const int MaxBytes = 131072;

    /// <summary>
    /// The most lines a card carries
    /// </summary>
    internal const int MaxLines = 16;

    /// <summary>
    /// The most bosses a card carries
    /// </summary>
    internal const int MaxBosses = 32;

    /// <summary>
    /// Tag numbers are what goes into the bytes. A reader that meets one it does not know skips
    /// that record by its length.
    /// </summary>
    private const byte TagMessage = 1;
    private const byte TagAbout = 2;
    private const byte TagColor = 3;
    private const byte TagEmblem = 4;
    private const byte TagDay = 5;
    private const byte TagBosses = 6;
    private const byte TagLine = 7;

    /// <summary>
    /// The library version and handshake, for a card that lists no mods.
    /// </summary>
    private const byte TagRuneskald = 8;
    private const byte TagMods = 9;

    /// <summary>
    /// The package ids of the listed mods, in order, one per line. Not written when no mod has one.
    /// </summary>
    private const byte TagPackages = 10;
    /// <summary>
    /// The game's network version and version text.
    /// </summary>
    private const byte TagGame = 11;
    /// <summary>
    /// Written when the card `IsCut`.
    /// </summary>
    private const byte TagCut = 12;

    /// <summary>
    /// The card as it is sent: a format byte, then records of a tag, a length and the data.
    /// </summary>
    internal static byte[] Write(ServerCard card)
    {
        using (MemoryStream buffer = new MemoryStream())
        using (BinaryWriter w = new BinaryWriter(buffer, Encoding.UTF8))
        {
            // The format byte goes first, and TryRead rejects data whose first byte differs.
            w.Write(Format);

            // Cleaned here too, so a card never carries more than a reader takes
            Text(w, TagMessage, CardText.Clean(card.Message, CardText.MessageChars, false));
            Text(w, TagAbout, CardText.Clean(card.About, CardText.AboutChars, true));
            Text(w, TagColor, CardText.Color(card.Color));
            Text(w, TagEmblem, CardText.Id(card.Emblem));

            // A null Day or Bosses writes nothing, which the reader leaves as null, meaning not
            // said. The day is the four bytes from BitConverter.
            if (card.Day != null) Record(w, TagDay, BitConverter.GetBytes(card.Day.Value));
            if (card.Bosses != null)
            {
                // Joined with commas; the reader splits them again
                Record(w, TagBosses, Encoding.UTF8.GetBytes(string.Join(",", card.Bosses.ToArray())));
            }

            int lines = 0;
            foreach (CardLine line in card.Lines)
            {
                string text = CardText.Clean(line.Text, CardText.LineChars, false);
                // Because of the short-circuit, the count moves only for lines with text. Empty
                // lines do not use up the MaxLines slots, and a seventeenth line with text is
                // skipped.
                if (text.Length == 0 || lines++ >= MaxLines) continue;
                // The key is cleaned without line breaks, so the '\n' added here is the first one
                // in the record, which is where the reader splits key from text.
                Text(w, TagLine, CardText.Clean(line.Key, CardText.NameChars, false) + "\n" + text);
            }

            if (card.Game != null)
            {
                // The network version, then the version text
                byte[] version = Encoding.UTF8.GetBytes(CardText.Clean(card.Game.GameVersion, MaxBosses, false));
                byte[] game = new byte[4 + version.Length];
                Buffer.BlockCopy(BitConverter.GetBytes(card.Game.NetworkVersion), 0, game, 0, 4);
                Buffer.BlockCopy(version, 0, game, 4, version.Length);
                Record(w, TagGame, game);
            }

            // The same record a handshake carries
            Hello list = new Hello { HandshakeProtocol = card.HandshakeProtocol, LibraryVersion = card.Runeskald };
            if (card.Mods != null)
            {
                // Only the mods that are checked, and no more than 1024 of them
                List<string> packages = new List<string>();
                bool anyone = false;
                foreach (ModInfo mod in card.Mods)
                {
                    if (mod.Requirement == ModRequirement.NotChecked) continue;
                    if (list.Mods.Count >= 1024) break;
                    list.Mods.Add(mod);
                    // Positions in packages follow list.Mods one for one. A mod without a valid id
                    // still adds "", so the reader can pair ids with mods by index.
                    bool valid = PackageIds.IsValid(mod.PackageId);
                    packages.Add(valid ? mod.PackageId : "");
                    anyone |= valid;
                }
                Record(w, TagMods, HelloCodec.Write(list));

                // Only when at least one mod has a valid package id
                if (anyone) Record(w, TagPackages, Encoding.UTF8.GetBytes(string.Join("\n", packages.ToArray())));
            }
            else
            {
                // Without a mod list, the same record goes under TagRuneskald. TryRead then leaves
                // Mods null, while a TagMods record sets Mods from its contents.
                Record(w, TagRuneskald, HelloCodec.Write(list));
            }
            // Cut is marked by an empty record; its presence alone sets IsCut.
            if (card.IsCut) Record(w, TagCut, new byte[0]);
            w.Flush();
            return buffer.ToArray();
        }
    }

    /// <summary>
    /// Empty text is not written at all
    /// </summary>
    private static void Text(BinaryWriter w, byte tag, string text)
    {
        if (text.Length > 0) Record(w, tag, Encoding.UTF8.GetBytes(text));
    }

    private static void Record(BinaryWriter w, byte tag, byte[] data)
    {
        w.Write(tag);
        // BinaryWriter writes the int length as four little-endian bytes, which with the tag byte
        // gives the five-byte header TryRead expects.
        w.Write(data.Length);
        w.Write(data);
    }
    
    /// <summary>
    /// A card from what came in: false for another format, a broken record or no library record. Records of an unknown kind are skipped.
    /// </summary>
    internal static bool TryRead(byte[] data, out ServerCard card)
    {
        card = null;
        if (data == null || data.Length < 1 || data.Length > MaxBytes || data[0] != Format) return false;

        ServerCard read = new ServerCard();
        string packages = null;
        bool sawMods = false;
        for (int pos = 1; pos < data.Length;)
        {
            // Fewer than five bytes left cannot hold a tag and a length, so the record is broken
            // and the whole card is refused.
            if (data.Length - pos < 5) return false;

            byte tag = data[pos];
            int length = BitConverter.ToInt32(data, pos + 1);
            pos += 5;
            // A negative length, or one running past the end, refuses the card. An accepted length
            // is also how pos moves past a record whose tag is unknown.
            if (length < 0 || length > data.Length - pos) return false;

            // When a tag appears twice, the later record replaces the earlier value. Lines are the
            // exception: they add up to MaxLines.
            switch (tag)
            {
                case TagMessage:
                    read.Message = CardText.Clean(Str(data, pos, length), CardText.MessageChars, false);
                    break;
                case TagAbout:
                    read.About = CardText.Clean(Str(data, pos, length), CardText.AboutChars, true);
                    break;
                case TagColor:
                    read.Color = CardText.Color(Str(data, pos, length));
                    break;
                case TagEmblem:
                    read.Emblem = CardText.Id(Str(data, pos, length));
                    break;
                case TagDay:
                    if (length != 4) return false;
                    // Must be exactly four bytes, and a negative day reads as 0.
                    read.Day = Math.Max(0, BitConverter.ToInt32(data, pos));
                    break;
                case TagBosses:
                    // Only valid ids, each once, up to `MaxBosses`
                    read.Bosses = new List<string>();
                    foreach (string boss in Str(data, pos, length).Split(','))
                    {
                        string id = CardText.Id(boss);
                        if (id.Length > 0 && read.Bosses.Count < MaxBosses && !read.Bosses.Contains(id)) read.Bosses.Add(id);
                    }
                    break;
                case TagLine:
                    string text = Str(data, pos, length);
                    int break_ = text.IndexOf('\n');
                    // A line record without a break cannot be split, so it refuses the whole card.
                    // One whose text cleans to nothing is skipped.
                    if (break_ < 0) return false;
                    // The key before the first break, the text after it
                    string line = CardText.Clean(text.Substring(break_ + 1), CardText.LineChars, false);
                    if (line.Length > 0 && read.Lines.Count < MaxLines) read.Lines.Add(new CardLine(CardText.Clean(text.Substring(0, break_), CardText.NameChars, false), line));
                    break;
                case TagRuneskald:
                    byte[] legacyData = new byte[length];
                    Buffer.BlockCopy(data, pos, legacyData, 0, length);
                    Hello legacy;
                    string unspoken;
                    if (!HelloCodec.TryRead(legacyData, out legacy, out unspoken)) return false;
                    read.Runeskald = legacy.LibraryVersion;
                    read.HandshakeProtocol = legacy.HandshakeProtocol;
                    // Either record with the library version satisfies the check after the loop.
                    sawMods = true;
                    break;
                case TagMods:
                    byte[] modsData = new byte[length];
                    Buffer.BlockCopy(data, pos, modsData, 0, length);
                    Hello mods;
                    string noted;
                    if (!HelloCodec.TryRead(modsData, out mods, out noted)) return false;
                    read.Runeskald = mods.LibraryVersion;
                    read.HandshakeProtocol = mods.HandshakeProtocol;
                    read.Mods = mods.Mods;
                    sawMods = true;
                    // Names are cleaned here, and the guid is used where the name cleans to
                    // nothing.
                    foreach (ModInfo mod in read.Mods) mod.Name = Name(mod);
                    break;
                case TagPackages:
                    // Only kept here. It is matched to the mods after the loop, so this record may
                    // come before or after the mod list.
                    packages = Str(data, pos, length);
                    break;
                case TagGame:
                    if (length < 4) return false;
                    read.Game = new JoinTerms
                    {
                        NetworkVersion = BitConverter.ToUInt32(data, pos),
                        GameVersion = CardText.Clean(Str(data, pos + 4, length - 4), MaxBosses, false)
                    };
                    break;
                case TagCut:
                    read.IsCut = true;
                    break;
            }
            pos += length;
        }

        // Package ids are taken only when there is one line for each mod
        if (!sawMods) return false;
        if (packages != null && read.Mods != null)
        {
            string[] names = packages.Split('\n');
            // Three mods need exactly three lines, so "a\n\nc" fits and "a\nc" is dropped whole. A
            // line that is not a valid id leaves that mod's PackageId as HelloCodec read it.
            if (names.Length == read.Mods.Count)
                for (int i = 0; i < names.Length; i++)
                    if (PackageIds.IsValid(names[i])) read.Mods[i].PackageId = names[i];
        }

        card = read;
        return true;
    }

    /// <summary>
    /// Bytes that are not valid UTF-8 do not fail here: the decoder puts replacement characters in
    /// their place, and cleaning keeps those.
    /// </summary>
    private static string Str(byte[] data, int at, int length) { return Encoding.UTF8.GetString(data, at, length); }

    /// <summary>
    /// The name a host sent, cleaned, and where there was none, the mod's guid.
    /// </summary>
    private static string Name(ModInfo mod)
    {
        string name = CardText.Clean(mod.Name, CardText.NameChars, false);
        // A name made only of tags or spaces cleans to "" and falls back to the guid, which is
        // itself cleaned and capped at NameChars.
        return name.Length > 0 ? name : CardText.Clean(mod.Guid, CardText.NameChars, false);
    }
}
}
