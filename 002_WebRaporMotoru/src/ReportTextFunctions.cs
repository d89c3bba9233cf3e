/*
 * Implements report-formula text functions as static helpers that take plain strings and return
 * strings, counts or flags, raising InvalidDataException for arguments they reject. Positions and
 * lengths are counted in grapheme clusters through Elements, so a surrogate pair or a letter with
 * combining marks counts as one. RemoveAccents feeds Slug, and Parts and Delimiter reject empty
 * separators before any splitting or searching. The regex functions share one cache of compiled
 * patterns, and Guard turns a match timeout into the same formula error type.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace WebRaporMotoru;

// Pure text-formula helpers; every rule (turkish case, grapheme clusters,
// ASCII digits) is testable in isolation.
internal static partial class ReportTextFunctions
{
    // Upper bound on the length of a text function's result.
    internal const int MaxResult = 100_000;
    // Patterns come from report templates; the regex runs on the report request
    // path, so a hostile pattern gets wall-clock bounds rather than machine time.
    private const int MaxPattern = 256;
    /// <summary>
    /// Passed to every cached Regex, so IsMatch, Match and Replace each stop with
    /// RegexMatchTimeoutException after a quarter second.
    /// </summary>
    private static readonly TimeSpan MatchTimeout = TimeSpan.FromMilliseconds(250);
    /// <summary>
    /// Keyed by the exact pattern text with ordinal comparison, so patterns differing only in case
    /// get separate entries; entries are never removed.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Regex> Compiled = new(StringComparer.Ordinal);

    /// <summary>
    /// Built fresh at each throw site; only RegexReplace uses it.
    /// </summary>
    private static InvalidDataException TooLong() => new("Metin ifadesinin sonucu 100.000 karakteri aşamaz.");

    // Elements() splits text into grapheme clusters, preserving surrogate pairs and combining marks.
    internal static string[] Elements(string text)
    {
        var elements = new List<string>();
        var iterator = StringInfo.GetTextElementEnumerator(text);
        while (iterator.MoveNext())
            elements.Add((string)iterator.Current);
        return elements.ToArray();
    }

    internal static string Reverse(string text)
    {
        var elements = Elements(text); Array.Reverse(elements); return string.Concat(elements);
    }
    /// <summary>
    /// A null separator array splits on every whitespace character, and RemoveEmptyEntries drops
    /// runs, so "  a  b " gives ["a", "b"] and blank text gives an empty array.
    /// </summary>
    internal static string[] Words(string text) => text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
    internal static string NormalizeSpace(string text) => string.Join(' ', Words(text));

    /// <summary>
    /// Strips every non-spacing mark after canonical decomposition, then recomposes what is left;
    /// for example "Çöp" becomes "Cop".
    /// </summary>
    internal static string RemoveAccents(string text)
    {
        // Türkçe's LATIN SMALL LETTER DOTLESS I and ß are atomic — NFD splits neither.
        string decomposed = text.Replace("ı", "i", StringComparison.Ordinal).Replace("ß", "ss", StringComparison.Ordinal).Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(decomposed.Length);
        foreach (char item in decomposed)
            if (CharUnicodeInfo.GetUnicodeCategory(item) != UnicodeCategory.NonSpacingMark) builder.Append(item);
        return builder.ToString().Normalize(NormalizationForm.FormC);
    }

    // SLUG is ASCII-only: a- z 0-9 and hyphen, consecutive separators collapsed.
    internal static string Slug(string text)
    {
        var slug = new StringBuilder();
        bool separator = false;
        // A separator is emitted only when a later letter or digit arrives and something is
        // already written, so "  Çağrı Öz! " gives "cagri-oz" with no leading or trailing hyphen.
        foreach (char item in RemoveAccents(text).ToLowerInvariant())
        {
            if (item is (>= 'a' and <= 'z') or (>= '0' and <= '9'))
            {
                if (separator && slug.Length > 0) slug.Append('-');
                separator = false;
                slug.Append(item);
            }
            else separator = true;
        }
        return slug.ToString();
    }

    /// <summary>
    /// Words never returns empty entries, so index 0 always exists; uppercasing is culture-aware,
    /// so "istanbul" under tr-TR yields "İ".
    /// </summary>
    internal static string Initials(string text, CultureInfo culture) =>
        string.Concat(Words(text).Select(word => Elements(word)[0].ToUpper(culture)));
    internal static string SentenceCase(string text, CultureInfo culture)
    {
        string lower = text.ToLower(culture);
        // Elements of an empty string has no first entry, so the empty case must return before
        // indexing.
        if (lower.Length == 0) return lower;
        string first = Elements(lower)[0];
        return first.ToUpper(culture) + lower[first.Length..];
    }
    /// <summary>
    /// Each listed character is trimmed individually from both ends, not as a substring:
    /// TrimChars("xyabyx", "xy") gives "ab".
    /// </summary>
    internal static string TrimChars(string text, string characters) =>
        characters.Length == 0
            ? throw new InvalidDataException("TRIMCHARS kırpılacak karakterler boş olamaz.")
            : text.Trim(characters.ToCharArray());

    private static string[] Parts(string text, string delimiter, string function)
    {
        if (delimiter.Length == 0) throw new InvalidDataException(function + " ayırıcısı boş olamaz.");
        // Ordinal split that keeps empty parts, so "" gives one empty part and "a,,b" with ","
        // gives three.
        return text.Split(delimiter);
    }

    internal static string SplitItem(string text, string delimiter, int index)
    {
        if (index == 0) throw new InvalidDataException("SPLIT sırası 0 olamaz; 1 baştan, -1 sondan sayar.");
        string[] parts = Parts(text, delimiter, "SPLIT");
        // Negative indexes count from the end: "a,b,c" with -1 gives position 3 - 1 = 2, "c";
        // index 4 gives position 3, out of range, so empty.
        int position = index > 0 ? index - 1 : parts.Length + index;
        return position < 0 || position >= parts.Length ? string.Empty : parts[position];
    }

    internal static int SplitCount(string text, string delimiter) => Parts(text, delimiter, "SPLITCOUNT").Length;

    internal static string Before(string text, string delimiter)
    {
        int found = text.IndexOf(Delimiter(delimiter, "TEXTBEFORE"), StringComparison.Ordinal);
        return found < 0 ? string.Empty : text[..found];
    }
    internal static string After(string text, string delimiter)
    {
        int found = text.IndexOf(Delimiter(delimiter, "TEXTAFTER"), StringComparison.Ordinal);
        // delimiter.Length is safe here because Delimiter has already rejected the empty case.
        return found < 0 ? string.Empty : text[(found + delimiter.Length)..];
    }
    private static string Delimiter(string delimiter, string function) =>
        delimiter.Length != 0 ? delimiter : throw new InvalidDataException(function + " ayırıcısı boş olamaz.");

    internal static int Occurrences(string text, string part)
    {
        int count = 0;
        // The next search starts after the whole match, so counts never overlap: "aaaa" with "aa"
        // counts 2.
        for (int found = text.IndexOf(Delimiter(part, "OCCURRENCES"), StringComparison.Ordinal);
             found >= 0; found = text.IndexOf(part, found + part.Length, StringComparison.Ordinal)) count++;
        return count;
    }
    internal static int LastIndex(string text, string part)
    {
        int found = text.LastIndexOf(Delimiter(part, "LASTINDEXOF"), StringComparison.Ordinal);
        // Returns a 1-based position in grapheme clusters, or 0 when absent: in "a😀b😀" the last
        // emoji sits at UTF-16 index 4, "a😀b" is 3 clusters, so the result is 4.
        return found < 0 ? 0 : new StringInfo(text[..found]).LengthInTextElements + 1;
    }

    internal static string FromCode(int code)
    {
        // Rejects control codes below 32, the UTF-16 surrogate range and anything above the
        // largest Unicode code point, which ConvertFromUtf32 could not encode anyway.
        if (code is < 32 or (>= 55296 and <= 57343) or > 1_114_111)
            throw new InvalidDataException("CHAR kodu 32–1114111 arasında olmalı ve vekil (surrogate) aralığına düşmemeli.");
        return char.ConvertFromUtf32(code);
    }
    internal static int CodeOf(string text) => text.Length == 0
        ? throw new InvalidDataException("CODE boş metinden kod alamaz.")
        : char.ConvertToUtf32(text, 0);

    /// <summary>
    /// An empty string is false for all three checks; AllDigits accepts only ASCII 0–9, while
    /// AllLettersOrDigits uses the Unicode digit test.
    /// </summary>
    internal static bool AllLetters(string text) => text.Length > 0 && text.All(char.IsLetter);
    internal static bool AllDigits(string text) => text.Length > 0 && text.All(char.IsAsciiDigit);
    internal static bool AllLettersOrDigits(string text) => text.Length > 0 && text.All(char.IsLetterOrDigit);
    internal static bool SameText(string first, string second, CultureInfo culture) =>
        culture.CompareInfo.Compare(first, second, CompareOptions.IgnoreCase) == 0;

    // …, not three dots; when the text already fits it is returned unchanged.
    internal static string Ellipsis(string text, int maximum)
    {
        string[] elements = Elements(text);
        // The ellipsis takes one of the maximum slots: 13 clusters with maximum 8 keep 7 clusters
        // plus "…".
        return elements.Length <= maximum ? text : string.Concat(elements.Take(maximum - 1)) + "…";
    }
    internal static string Mask(string text, int visible, string filler)
    {
        if (new StringInfo(filler).LengthInTextElements != 1) throw new InvalidDataException("MASK dolgusu tek karakter olmalı.");
        string[] elements = Elements(text);
        // Everything but the last visible clusters is masked: "12345678" with visible 4 and "*"
        // gives "****5678"; visible beyond the length masks nothing.
        int masked = Math.Max(0, elements.Length - visible);
        return string.Concat(Enumerable.Repeat(filler, masked)) +
               string.Concat(elements.Skip(masked));
    }

    // One compiled regex per pattern text, bounded in length and run time; a pattern .NET rejects
    // is a formula error, not a crash.
    private static Regex Pattern(string pattern, string function)
    {
        if (pattern.Length > MaxPattern)
            throw new InvalidDataException($"{function} deseni en fazla {MaxPattern} karakter olabilir.");
        // Construction errors surface as ArgumentException and are wrapped, so a bad pattern is
        // never added to the cache.
        try { return Compiled.GetOrAdd(pattern, item => new Regex(item, RegexOptions.CultureInvariant, MatchTimeout)); }
        catch (ArgumentException exception) { throw new InvalidDataException(function + " deseni geçersiz.", exception); }
    }

    /// <summary>
    /// Only timeouts are converted; other exceptions from run, including TooLong, propagate
    /// unchanged.
    /// </summary>
    private static T Guard<T>(string function, Func<T> run)
    {
        try { return run(); }
        catch (RegexMatchTimeoutException exception)
        {
            throw new InvalidDataException(function + " deseni zaman sınırını aştı.", exception);
        }
    }

    internal static bool RegexMatches(string text, string pattern) =>
        Guard("REGEXMATCH", () => Pattern(pattern, "REGEXMATCH").IsMatch(text));

    internal static string RegexExtract(string text, string pattern, int group)
    {
        Regex regex = Pattern(pattern, "REGEXEXTRACT");
        // Group 0 is the whole match and always present; named groups also carry numbers, so they
        // pass this check by number.
        if (!regex.GetGroupNumbers().Contains(group))
            throw new InvalidDataException($"REGEXEXTRACT desende {group} numaralı grup yok.");
        // NonParticipating (an optional group that did not take part) is the empty
        // string, not the whole match — the two differ exactly here.
        Match match = Guard("REGEXEXTRACT", () => regex.Match(text));
        return match.Success && match.Groups[group].Success ? match.Groups[group].Value : string.Empty;
    }

    internal static string RegexReplace(string text, string pattern, string replacement)
    {
        Regex regex = Pattern(pattern, "REGEXREPLACE");
        // Running length of the result so far; starting at the input length, each replacement adds
        // its length minus the matched length, e.g. a 2-character match replaced by 5 characters
        // adds 3.
        long length = text.Length;
        return Guard("REGEXREPLACE", () => regex.Replace(text, match =>
        {
            string result = match.Result(replacement);
            length += result.Length - match.Length;
            // Throwing inside the evaluator stops the replacement as soon as the limit is passed,
            // before the whole oversized string is built.
            return length <= MaxResult ? result : throw TooLong();
        }));
    }
}
