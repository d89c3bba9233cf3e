/*
 * Spells out decimal numbers and money amounts as words in Turkish, English, German, French or
 * Spanish. Callers first normalize a language or currency code through Language and Currency, then
 * pass it to Number or Money. Both split the value into digit strings, and Whole breaks each
 * string into three-digit groups, most significant first, for a per-language builder. Money rounds
 * to two decimals and words the major and minor units through Amount, which handles gender,
 * singular or plural nouns, and the French and Spanish "de" before round millions. All state is
 * static read-only word tables indexed by digit value or group scale.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace WebRaporMotoru;

internal static class ReportNumberWords
{
    /// <summary>
    /// Trims and lowercases the code and drops any region after the first '-' or '_', so "en-US" or
    /// " DE_at " become "en" and "de". A separator at position 0 is not stripped, so "-en" fails.
    /// Unknown codes throw InvalidDataException listing the accepted values.
    /// </summary>
    internal static string Language(string value)
    {
        string code = value.Trim().ToLowerInvariant();
        int separator = code.IndexOfAny(new[] { '-', '_' });
        if (separator > 0)
        {
            code = code.Substring(0, separator);
        }
        if (!Languages.Contains(code))
        {
            throw new InvalidDataException("Yazıyla yazma dili " + string.Join(", ", Languages) + " değerlerinden biri olmalı.");
        }
        return code;
    }

    /// <summary>
    /// Trims and uppercases the code and throws unless it is in Currencies. The result, joined with
    /// a normalized language, forms the CurrencyNames key that Money uses.
    /// </summary>
    internal static string Currency(string value)
    {
        string code = value.Trim().ToUpperInvariant();
        if (!Currencies.Contains(code))
        {
            throw new InvalidDataException("Para birimi " + string.Join(", ", Currencies) + " değerlerinden biri olmalı.");
        }
        return code;
    }

    /// <summary>
    /// Reads the integer part as a whole number, then the point word. The fraction follows as one
    /// zero word per leading fractional zero, then the remaining fractional digits read as a single
    /// whole number.
    /// </summary>
    internal static string Number(decimal value, string language)
    {
        // The custom format keeps up to 28 fractional digits, drops trailing zeros and uses '.'
        // under the invariant culture, so splitting gives one or two parts; 1.50m becomes "1.5".
        string[] parts = Math.Abs(value).ToString("0.############################", CultureInfo.InvariantCulture).Split('.');
        string fraction = parts.Length == 1 ? "" : parts[1];
        // Leading zeros would vanish once the fraction is read as a number, so they are counted
        // and spoken separately: for 3.05 in English zeros is 1, giving "three point zero five".
        int zeros = fraction.Length - fraction.TrimStart('0').Length;
        string text = Whole(parts[0], language, false);
        if (fraction.Length > 0)
        {
            // Only digits after the leading zeros are read as a number; passing an empty string to
            // Whole would add an extra zero word.
            IEnumerable<string> rest = fraction.Length > zeros
                ? new[] { Whole(fraction.Substring(zeros), language, false) }
                : Array.Empty<string>();
            text = text + " " + Point[language] + " " + string.Join(' ', Enumerable.Repeat(Zero[language], zeros).Concat(rest));
        }
        // The sign is added after wording the absolute value, so zero never gets a minus.
        return value < 0 ? Minus[language] + " " + text : text;
    }

    /// <summary>
    /// Both codes must already be normalized by Currency and Language, or the dictionary lookup
    /// throws KeyNotFoundException.
    /// </summary>
    internal static string Money(decimal value, string currency, string language)
    {
        Names names = CurrencyNames[currency + "/" + language];
        // Rounds half away from zero, so 12.345 becomes 12.35: major 12, minor 35, giving "twelve
        // dollars and thirty-five cents" for USD/en.
        decimal rounded = decimal.Round(Math.Abs(value), 2, MidpointRounding.AwayFromZero);
        decimal major = decimal.Truncate(rounded);
        // The difference is an exact decimal below 1 with at most two places, so minor is 0 to 99.
        int minor = (int)((rounded - major) * 100);
        var parts = new List<string>();
        // The major part is skipped when only cents remain, so 0.50 reads "fifty cents". It is
        // kept when both parts are zero so the result is never empty, e.g. "zero euros".
        if (major > 0 || minor == 0)
        {
            parts.Add(Amount(major, names.Major, names.MajorPlural, names.Feminine, language));
        }
        if (minor > 0)
        {
            // Minor units are always worded as masculine, whatever the major unit's Feminine flag
            // says.
            parts.Add(Amount(minor, names.Minor, names.MinorPlural, false, language));
        }
        // The minus is tested against the rounded amount, so -0.004 reads as plain zero.
        return (value < 0 && rounded != 0 ? Minus[language] + " " : "") + string.Join(names.Join, parts);
    }

    /// <summary>
    /// Words the count with noun=true, so German and Spanish use their forms that stand before a
    /// noun. It then applies feminine agreement if asked and picks the singular or plural noun.
    /// </summary>
    private static string Amount(decimal count, string singular, string plural, bool feminine, string language)
    {
        string words = Whole(count.ToString("0", CultureInfo.InvariantCulture), language, true);
        if (feminine)
        {
            words = Feminine(words, language);
        }
        string noun = Singular(count, language) ? singular : plural;
        // French and Spanish put "de" between a round non-zero multiple of a million and the noun;
        // every other count or language just joins the number and the noun.
        if (count < 1000000 || count % 1000000 != 0 || !(language == "fr" || language == "es"))
        {
            return words + " " + noun;
        }
        // French elides before a vowel, é or h, giving "un million d'euros"; Spanish gives "un
        // millón de euros".
        return language == "fr" && "aeiouéh".Contains(char.ToLowerInvariant(noun[0]))
            ? words + " d'" + noun
            : words + " de " + noun;
    }

    /// <summary>
    /// Makes already-built words agree with a feminine noun. It changes only the last token, or for
    /// Spanish the tokens after the last million word.
    /// </summary>
    private static string Feminine(string words, string language)
    {
        string[] tokens = words.Split(' ');
        switch (language)
        {
            case "de":
                // German Whole with noun=true leaves a trailing 1 as the separate token "ein".
                if (tokens[^1] == "ein")
                {
                    tokens[^1] = "eine";
                }
                break;
            case "fr":
                // Covers both "un" and compound endings such as "vingt et un" or
                // "quatre-vingt-un".
                if (tokens[^1].EndsWith("un", StringComparison.Ordinal))
                {
                    tokens[^1] += "e";
                }
                break;
            case "es":
                // Million words are masculine nouns, so agreement starts after the last
                // "llón"/"llones" token. FindLastIndex returns -1 when there is none, which makes
                // start 0.
                int start = Array.FindLastIndex(tokens, token => token.EndsWith("llón", StringComparison.Ordinal) || token.EndsWith("llones", StringComparison.Ordinal)) + 1;
                for (int i = start; i < tokens.Length; i++)
                {
                    // "un" and "veintiún" are the apocopated forms from SpanishChunk, and hundreds
                    // lose "os" for "as". So "doscientos un mil" becomes "doscientas una mil".
                    tokens[i] = tokens[i] switch
                    {
                        "un" => "una",
                        "veintiún" => "veintiuna",
                        var token when token.EndsWith("ientos", StringComparison.Ordinal) => token.Substring(0, token.Length - 2) + "as",
                        var token => token
                    };
                }
                break;
        }
        return string.Join(' ', tokens);
    }

    /// <summary>
    /// Takes an unsigned digit string, strips leading zeros and returns the zero word if nothing is
    /// left. Otherwise it groups the digits in threes for the language builder. noun marks a count
    /// that stands before a noun, which only German and Spanish use. Any code outside the first
    /// four cases is worded as Turkish.
    /// </summary>
    internal static string Whole(string digits, string language, bool noun)
    {
        digits = digits.TrimStart('0');
        if (digits.Length == 0)
        {
            return Zero[language];
        }
        int[] groups = Groups(digits);
        return language switch
        {
            "en" => English(groups),
            "de" => German(groups, noun),
            "fr" => French(groups),
            "es" => Spanish(groups, noun),
            _ => Turkish(groups)
        };
    }

    /// <summary>
    /// French treats 0 and 1 as singular ("zéro euro"); the other languages treat only exactly 1 as
    /// singular.
    /// </summary>
    private static bool Singular(decimal count, string language)
    {
        return language == "fr" ? count < 2 : count == 1;
    }

    /// <summary>
    /// Pads on the left to whole triples: "12345" becomes "012345" and then [12, 345]. Decimal's
    /// 29-digit maximum gives at most ten groups, which matches the ten-entry scale tables.
    /// </summary>
    private static int[] Groups(string digits)
    {
        int count = (digits.Length + 2) / 3;
        string padded = digits.PadLeft(count * 3, '0');
        return Enumerable.Range(0, count)
            .Select(index => int.Parse(padded.AsSpan(index * 3, 3), NumberStyles.None, CultureInfo.InvariantCulture))
            .ToArray();
    }

    /// <summary>
    /// Scale is counted from the right (0 = units, 1 = thousands). Past the highest group it
    /// returns 0, so callers can probe fixed scales.
    /// </summary>
    private static int At(int[] groups, int scale)
    {
        return scale >= groups.Length ? 0 : groups[groups.Length - 1 - scale];
    }

    /// <summary>
    /// Drops empty groups, so [1, 0, 5] yields (1, 2) and (5, 0), and no scale word is spoken for
    /// the zero group.
    /// </summary>
    private static IEnumerable<(int Value, int Scale)> Scaled(int[] groups)
    {
        return groups.Select((value, index) => (Value: value, Scale: groups.Length - 1 - index)).Where(group => group.Value > 0);
    }

    /// <summary>
    /// One thousand is plain "bin", not "bir bin"; larger scales keep "bir", as in "bir milyon".
    /// </summary>
    private static string Turkish(int[] groups)
    {
        return string.Join(' ', Scaled(groups).Select(group =>
            group.Scale == 1 && group.Value == 1
                ? "bin"
                : TurkishChunk(group.Value) + (group.Scale > 0 ? " " + TurkishScales[group.Scale] : "")));
    }

    private static string TurkishChunk(int value)
    {
        // One hundred is likewise bare "yüz". Empty table entries for zero digits are filtered
        // out, so 305 gives "üç yüz beş".
        string hundreds = value / 100 == 0 ? "" : value / 100 == 1 ? "yüz" : TurkishOnes[value / 100] + " yüz";
        return string.Join(' ', new[] { hundreds, TurkishTens[value % 100 / 10], TurkishOnes[value % 10] }.Where(part => part.Length > 0));
    }

    private static string English(int[] groups)
    {
        return string.Join(' ', Scaled(groups).Select(group =>
            EnglishChunk(group.Value) + (group.Scale > 0 ? " " + EnglishScales[group.Scale] : "")));
    }

    /// <summary>
    /// 342 becomes "three hundred forty-two". Values under 20 come straight from EnglishOnes;
    /// larger ones hyphenate a tens word and a ones word.
    /// </summary>
    private static string EnglishChunk(int value)
    {
        var parts = new List<string>();
        if (value >= 100)
        {
            parts.Add(EnglishOnes[value / 100] + " hundred");
        }
        int rest = value % 100;
        if (rest > 0)
        {
            parts.Add(rest < 20 ? EnglishOnes[rest] : EnglishTens[rest / 10] + (rest % 10 > 0 ? "-" + EnglishOnes[rest % 10] : ""));
        }
        return string.Join(' ', parts);
    }

    /// <summary>
    /// Each scale from millions up is a separate word ("zwei Millionen", or "eine Million" for
    /// one). Thousands and units are fused into a single word, so 2001 becomes "zweitausendeins".
    /// </summary>
    private static string German(int[] groups, bool noun)
    {
        var parts = new List<string>();
        for (int scale = groups.Length - 1; scale >= 2; scale--)
        {
            int value = At(groups, scale);
            if (value > 0)
            {
                parts.Add(value == 1 ? "eine " + GermanSingular[scale] : GermanChunk(value, false) + " " + GermanPlural[scale]);
            }
        }
        // The units group ends in "eins" only for a standalone number and stays "ein" before a
        // noun. Thousands always use "ein", giving "eintausend".
        string tail = (At(groups, 1) > 0 ? GermanChunk(At(groups, 1), false) + "tausend" : "")
            + (At(groups, 0) > 0 ? GermanChunk(At(groups, 0), !noun) : "");
        if (tail.Length > 0)
        {
            parts.Add(tail);
        }
        return string.Join(' ', parts);
    }

    /// <summary>
    /// Above 19 the ones come before the tens, so 21 is "einundzwanzig". end only affects a final
    /// 1.
    /// </summary>
    private static string GermanChunk(int value, bool end)
    {
        int rest = value % 100;
        string hundreds = value >= 100 ? GermanSmall[value / 100] + "hundert" : "";
        if (rest == 0)
        {
            return hundreds;
        }
        if (rest < 20)
        {
            return hundreds + (rest == 1 && end ? "eins" : GermanSmall[rest]);
        }
        return hundreds + (rest % 10 > 0 ? GermanSmall[rest % 10] + "und" : "") + GermanTens[rest / 10];
    }

    /// <summary>
    /// Thousands never take a plural 's', and one thousand is bare "mille". The million scales use
    /// a chunk that may pluralize "cents" or "quatre-vingts" and choose a singular or plural noun.
    /// </summary>
    private static string French(int[] groups)
    {
        return string.Join(' ', Scaled(groups).Select(group => group.Scale switch
        {
            0 => FrenchChunk(group.Value, true),
            1 => group.Value == 1 ? "mille" : FrenchChunk(group.Value, false) + " mille",
            _ => FrenchChunk(group.Value, true) + " " + (group.Value == 1 ? FrenchSingular[group.Scale] : FrenchPlural[group.Scale])
        }));
    }

    private static string FrenchChunk(int value, bool plural)
    {
        var parts = new List<string>();
        int rest = value % 100;
        if (value >= 100)
        {
            // "cent" takes an 's' only when nothing follows it and plural is allowed: 200 is "deux
            // cents", 201 is "deux cent un" and 200000 is "deux cent mille".
            parts.Add(value / 100 == 1 ? "cent" : FrenchSmall[value / 100] + " cent" + (rest == 0 && plural ? "s" : ""));
        }
        if (rest > 0)
        {
            parts.Add(FrenchBelowHundred(rest, plural));
        }
        return string.Join(' ', parts);
    }

    /// <summary>
    /// 17 to 19 use "dix-" forms, and 21 through 61 ending in one use "et un". 70 to 79 are sixty
    /// plus 10 to 19, and 80 to 99 are quatre-vingt plus 0 to 19.
    /// </summary>
    private static string FrenchBelowHundred(int value, bool plural)
    {
        if (value <= 16)
        {
            return FrenchSmall[value];
        }
        if (value < 20)
        {
            return "dix-" + FrenchSmall[value - 10];
        }
        if (value < 70)
        {
            int ones = value % 10;
            return ones switch
            {
                1 => FrenchTens[value / 10] + " et un",
                0 => FrenchTens[value / 10],
                _ => FrenchTens[value / 10] + "-" + FrenchSmall[ones]
            };
        }
        if (value < 80)
        {
            // 70 recurses to "soixante-dix" and 77 to "soixante-dix-sept"; only 71 takes "et".
            return value == 71 ? "soixante et onze" : "soixante-" + FrenchBelowHundred(value - 60, false);
        }
        if (value != 80)
        {
            // 81 becomes "quatre-vingt-un" and 91 "quatre-vingt-onze", with no "et" and no plural
            // 's'.
            return "quatre-vingt-" + FrenchBelowHundred(value - 80, false);
        }
        return plural ? "quatre-vingts" : "quatre-vingt";
    }

    /// <summary>
    /// Each pair of groups, thousands plus units, forms a six-digit block. Blocks above the lowest
    /// are followed by millón, billón and so on, and pair counts the blocks from the most
    /// significant down.
    /// </summary>
    private static string Spanish(int[] groups, bool noun)
    {
        var parts = new List<string>();
        for (int pair = (groups.Length + 1) / 2 - 1; pair >= 0; pair--)
        {
            int thousands = At(groups, pair * 2 + 1);
            int units = At(groups, pair * 2);
            if (thousands + units == 0)
            {
                continue;
            }
            string thousandsText = thousands switch
            {
                0 => "",
                1 => "mil",
                _ => SpanishChunk(thousands, true) + " mil"
            };
            // Units before a million word or before the currency noun are apocopated to "un" or
            // "veintiún"; a standalone number keeps "uno".
            string unitsText = units == 0 ? "" : SpanishChunk(units, pair > 0 || noun);
            string text = string.Join(' ', new[] { thousandsText, unitsText }.Where(part => part.Length > 0));
            // The singular million word is used only when the whole block is 1: 1000000 reads "un
            // millón" and 1001000000 reads "mil un millones".
            parts.Add(pair == 0 ? text : text + " " + (thousands == 0 && units == 1 ? SpanishSingular[pair + 1] : SpanishPlural[pair + 1]));
        }
        return string.Join(' ', parts);
    }

    /// <summary>
    /// 100 alone is "cien", while 101 to 199 start with "ciento". 1 to 29 come from SpanishSmall,
    /// and 30 upward joins tens and ones with " y ".
    /// </summary>
    private static string SpanishChunk(int value, bool apocope)
    {
        int rest = value % 100;
        var parts = new List<string>();
        if (value == 100)
        {
            return "cien";
        }
        if (value > 100)
        {
            parts.Add(SpanishHundreds[value / 100]);
        }
        if (rest > 0)
        {
            parts.Add(rest < 30 ? SpanishSmall[rest] : SpanishTens[rest / 10] + (rest % 10 > 0 ? " y " + SpanishSmall[rest % 10] : ""));
        }
        string text = string.Join(' ', parts);
        if (!apocope)
        {
            return text;
        }
        // "veintiuno" is tested first because it also ends in "uno" and needs the accented
        // "veintiún". Other endings, such as "treinta y uno", just drop the final "o".
        if (text.EndsWith("veintiuno", StringComparison.Ordinal))
        {
            return text.Substring(0, text.Length - 3) + "ún";
        }
        if (text.EndsWith("uno", StringComparison.Ordinal))
        {
            return text.Substring(0, text.Length - 1);
        }
        return text;
    }

    /// <summary>
    /// The order of these arrays is the order listed in the validation error messages.
    /// </summary>
    internal static readonly string[] Languages = { "tr", "en", "de", "fr", "es" };
    internal static readonly string[] Currencies = { "TRY", "USD", "EUR" };

    /// <summary>
    /// Zero, Minus and Point are keyed by normalized language code, so every entry in Languages
    /// needs a value in each.
    /// </summary>
    private static readonly Dictionary<string, string> Zero = new()
    {
        ["tr"] = "sıfır", ["en"] = "zero", ["de"] = "null", ["fr"] = "zéro", ["es"] = "cero"
    };

    private static readonly Dictionary<string, string> Minus = new()
    {
        ["tr"] = "eksi", ["en"] = "minus", ["de"] = "minus", ["fr"] = "moins", ["es"] = "menos"
    };

    private static readonly Dictionary<string, string> Point = new()
    {
        ["tr"] = "virgül", ["en"] = "point", ["de"] = "Komma", ["fr"] = "virgule", ["es"] = "coma"
    };

    /// <summary>
    /// Join separates the major and minor parts; a final true marks the major noun as feminine for
    /// Feminine.
    /// </summary>
    private static readonly Dictionary<string, Names> CurrencyNames = new()
    {
        ["TRY/tr"] = new Names("lira", "lira", "kuruş", "kuruş", " "),
        ["TRY/en"] = new Names("Turkish lira", "Turkish lira", "kuruş", "kuruş", " and "),
        ["TRY/de"] = new Names("türkische Lira", "türkische Lira", "Kuruş", "Kuruş", " und ", true),
        ["TRY/fr"] = new Names("livre turque", "livres turques", "kuruş", "kuruş", " et ", true),
        ["TRY/es"] = new Names("lira turca", "liras turcas", "kuruş", "kuruş", " con ", true),
        ["USD/tr"] = new Names("dolar", "dolar", "sent", "sent", " "),
        ["USD/en"] = new Names("dollar", "dollars", "cent", "cents", " and "),
        ["USD/de"] = new Names("US-Dollar", "US-Dollar", "Cent", "Cent", " und "),
        ["USD/fr"] = new Names("dollar américain", "dollars américains", "cent", "cents", " et "),
        ["USD/es"] = new Names("dólar", "dólares", "centavo", "centavos", " con "),
        ["EUR/tr"] = new Names("avro", "avro", "sent", "sent", " "),
        ["EUR/en"] = new Names("euro", "euros", "cent", "cents", " and "),
        ["EUR/de"] = new Names("Euro", "Euro", "Cent", "Cent", " und "),
        ["EUR/fr"] = new Names("euro", "euros", "centime", "centimes", " et "),
        ["EUR/es"] = new Names("euro", "euros", "céntimo", "céntimos", " con ")
    };

    private static readonly string[] TurkishOnes = { "", "bir", "iki", "üç", "dört", "beş", "altı", "yedi", "sekiz", "dokuz" };
    private static readonly string[] TurkishTens = { "", "on", "yirmi", "otuz", "kırk", "elli", "altmış", "yetmiş", "seksen", "doksan" };
    /// <summary>
    /// Indexed by group scale; index 0 is unused because the units group has no scale word.
    /// </summary>
    private static readonly string[] TurkishScales = { "", "bin", "milyon", "milyar", "trilyon", "katrilyon", "kentilyon", "sekstilyon", "septilyon", "oktilyon" };

    /// <summary>
    /// Values 0 to 19 are irregular; EnglishTens leaves indices 0 and 1 empty because values under
    /// 20 never reach it.
    /// </summary>
    private static readonly string[] EnglishOnes = { "", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine", "ten", "eleven", "twelve", "thirteen", "fourteen", "fifteen", "sixteen", "seventeen", "eighteen", "nineteen" };
    private static readonly string[] EnglishTens = { "", "", "twenty", "thirty", "forty", "fifty", "sixty", "seventy", "eighty", "ninety" };
    private static readonly string[] EnglishScales = { "", "thousand", "million", "billion", "trillion", "quadrillion", "quintillion", "sextillion", "septillion", "octillion" };

    private static readonly string[] GermanSmall = { "", "ein", "zwei", "drei", "vier", "fünf", "sechs", "sieben", "acht", "neun", "zehn", "elf", "zwölf", "dreizehn", "vierzehn", "fünfzehn", "sechzehn", "siebzehn", "achtzehn", "neunzehn" };
    private static readonly string[] GermanTens = { "", "", "zwanzig", "dreißig", "vierzig", "fünfzig", "sechzig", "siebzig", "achtzig", "neunzig" };
    /// <summary>
    /// Indices 0 and 1 are empty because German reads these tables only from scale 2 upward.
    /// </summary>
    private static readonly string[] GermanSingular = { "", "", "Million", "Milliarde", "Billion", "Billiarde", "Trillion", "Trilliarde", "Quadrillion", "Quadrilliarde" };
    private static readonly string[] GermanPlural = { "", "", "Millionen", "Milliarden", "Billionen", "Billiarden", "Trillionen", "Trilliarden", "Quadrillionen", "Quadrilliarden" };

    /// <summary>
    /// FrenchSmall stops at 16 and FrenchTens at sixty because FrenchBelowHundred composes all
    /// higher values from them.
    /// </summary>
    private static readonly string[] FrenchSmall = { "", "un", "deux", "trois", "quatre", "cinq", "six", "sept", "huit", "neuf", "dix", "onze", "douze", "treize", "quatorze", "quinze", "seize" };
    private static readonly string[] FrenchTens = { "", "", "vingt", "trente", "quarante", "cinquante", "soixante" };
    private static readonly string[] FrenchSingular = { "", "", "million", "milliard", "billion", "billiard", "trillion", "trilliard", "quadrillion", "quadrilliard" };
    private static readonly string[] FrenchPlural = { "", "", "millions", "milliards", "billions", "billiards", "trillions", "trilliards", "quadrillions", "quadrilliards" };

    /// <summary>
    /// Runs to 29 because twenty-one to twenty-nine are single words. SpanishSingular and
    /// SpanishPlural are indexed by block number plus one, so index 2 is millón.
    /// </summary>
    private static readonly string[] SpanishSmall = { "", "uno", "dos", "tres", "cuatro", "cinco", "seis", "siete", "ocho", "nueve", "diez", "once", "doce", "trece", "catorce", "quince", "dieciséis", "diecisiete", "dieciocho", "diecinueve", "veinte", "veintiuno", "veintidós", "veintitrés", "veinticuatro", "veinticinco", "veintiséis", "veintisiete", "veintiocho", "veintinueve" };
    private static readonly string[] SpanishTens = { "", "", "", "treinta", "cuarenta", "cincuenta", "sesenta", "setenta", "ochenta", "noventa" };
    private static readonly string[] SpanishHundreds = { "", "ciento", "doscientos", "trescientos", "cuatrocientos", "quinientos", "seiscientos", "setecientos", "ochocientos", "novecientos" };
    private static readonly string[] SpanishSingular = { "", "", "millón", "billón", "trillón", "cuatrillón" };
    private static readonly string[] SpanishPlural = { "", "", "millones", "billones", "trillones", "cuatrillones" };

    /// <summary>
    /// Holds the major and minor nouns in singular and plural, the separator between the two parts,
    /// and whether the major noun is feminine.
    /// </summary>
    private sealed record Names(string Major, string MajorPlural, string Minor, string MinorPlural, string Join, bool Feminine = false);
}
