/*
 * A three-number version that compares Major, then Minor, then Patch. Equality, hashing and every
 * operator go through the same three fields, so they always agree. TryParse reads text into a
 * version, and Parse throws where TryParse would answer false.
 */
using System;

namespace Runeskald.Pure {

/// <summary>
/// A version, three numbers, compared number by number
/// </summary>
public struct SemVer : IComparable<SemVer>, IEquatable<SemVer>
{
    public readonly int Major;
    public readonly int Minor;
    public readonly int Patch;

    public SemVer(int major, int minor, int patch)
    {
        // Negative parts become 0, so no version sorts below 0.0.0, which is also default(SemVer).
        Major = major < 0 ? 0 : major;
        Minor = minor < 0 ? 0 : minor;
        Patch = patch < 0 ? 0 : patch;
    }

    /// <summary>
    /// A version from text. Anything after a '-', '+' or space goes: "11.8.27-ptb", "1.0.0-alpha.1" and "2.4.6+ptb34" are a release each. Missing numbers are 0, a fourth number is accepted and ignored, and more than four is no version.
    /// </summary>
    public static bool TryParse(string text, out SemVer version)
    {
        version = default(SemVer);
        if (string.IsNullOrEmpty(text)) return false;

        string number = text.Trim();
        int extra = number.IndexOfAny(new[] { '-', '+', ' ' });
        if (extra >= 0) number = number.Substring(0, extra);

        string[] parts = number.Split('.');
        if (parts.Length == 0 || parts.Length > 4) return false;

        // Missing parts stay 0, so "1.2" gives 1.2.0. Only the first three parts are read, and
        // each must be a whole number, so "1..2" fails on its empty part.
        int[] numbers = new[] { 0, 0, 0 };
        for (int i = 0; i < parts.Length && i < 3; i++)
        {
            if (!int.TryParse(parts[i], out numbers[i]) || numbers[i] < 0) return false;
        }

        version = new SemVer(numbers[0], numbers[1], numbers[2]);
        return true;
    }

    /// <summary>
    /// `SemVer`, or `FormatException`. For when something that is not one is a bug in the code that had it.
    /// </summary>
    public static SemVer Parse(string text)
    {
        SemVer version;
        if (!TryParse(text, out version)) throw new FormatException("Not a version: '" + text + "'");
        return version;
    }

    public int CompareTo(SemVer other)
    {
        if (Major != other.Major) return Major.CompareTo(other.Major);
        if (Minor != other.Minor) return Minor.CompareTo(other.Minor);
        return Patch.CompareTo(other.Patch);
    }

    public bool Equals(SemVer other) { return CompareTo(other) == 0; }
    public override bool Equals(object obj) { return obj is SemVer && Equals((SemVer)obj); }
    /// <summary>
    /// Built from the same three fields that Equals compares, so equal versions hash alike.
    /// </summary>
    public override int GetHashCode() { return (Major * 397 ^ Minor) * 397 ^ Patch; }

    /// <summary>
    /// Always prints three numbers, so "1.2" parsed and printed comes back as "1.2.0".
    /// </summary>
    public override string ToString() { return Major + "." + Minor + "." + Patch; }

    public static bool operator ==(SemVer a, SemVer b) { return a.CompareTo(b) == 0; }
    public static bool operator !=(SemVer a, SemVer b) { return a.CompareTo(b) != 0; }
    public static bool operator <(SemVer a, SemVer b) { return a.CompareTo(b) < 0; }
    public static bool operator >(SemVer a, SemVer b) { return a.CompareTo(b) > 0; }
    public static bool operator <=(SemVer a, SemVer b) { return a.CompareTo(b) <= 0; }
    public static bool operator >=(SemVer a, SemVer b) { return a.CompareTo(b) >= 0; }
}
}
