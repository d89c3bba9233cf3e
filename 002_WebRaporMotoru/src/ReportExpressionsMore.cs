/*
 * Extends the expression language with a second function table and the list of special call names.
 * LibraryCall searches this Library right after the base table, so each entry goes through Call
 * with the same kind checks, null propagation, yyyy-MM-dd date output and conversion of range
 * exceptions. CallNames includes both arrays, so text templates open a call for these names.
 * Specials adds no parsing of its own, because SpecialCall parses those calls. Most entries pass
 * their work to ReportTextFunctions, ReportNumberFunctions, ReportDateFunctions or
 * ReportNumberWords.
 */
namespace WebRaporMotoru;

internal static partial class ReportExpressions
{
    /// <summary>Further text, number and date functions of the expression language, each a scalar over the operand
    /// grammar the parser already has, under the same argument-count and value rules as the base library.</summary>
    private static class MoreFunctions
    {
        /// <summary>The names of the special calls, which a text template recognises as calls.</summary>
        internal static readonly string[] Specials = ["ISNULL", "ISEMPTY", "NULLIF", "IFERROR", "CHOOSE", "SWITCH", "IFS", "BETWEEN", "INLIST", "TEXTJOIN", "TOTEXT"];

        /// <summary>
        /// Worked cases: SUBSTRING('abcdef', 2, 3) starts at index 1 and gives 'bcd', as MID does.
        /// SAFEDIV(10, 0, -1) gives -1. ADDWEEKS adds 7 × n days, with n limited to ±500000.
        /// PERCENT and PERCENTCHANGE default to 2 digits when the third value is left out.
        /// STARTOFMONTH, STARTOFYEAR and ENDOFYEAR build the date directly from year and month.
        /// ORDINAL passes a delegate that calls ReportNumberWords.Whole with language 'tr'.
        /// </summary>
        internal static readonly Function[] Library =
        [
            new("LTRIM", [Kind.Text], 1, ReportValueType.Text, a => S(a[0]).TrimStart()),
            new("RTRIM", [Kind.Text], 1, ReportValueType.Text, a => S(a[0]).TrimEnd()),
            new("TRIMCHARS", [Kind.Text, Kind.Text], 2, ReportValueType.Text, a => ReportTextFunctions.TrimChars(S(a[0]), S(a[1]))),
            new("SUBSTRING", [Kind.Text, Kind.Number, Kind.Number], 2, ReportValueType.Text, a => Slice(S(a[0]), Whole(a[1], "SUBSTRING", 1, MaxTextResult) - 1, a.Length > 2 ? Whole(a[2], "SUBSTRING", 0, MaxTextResult) : MaxTextResult)),
            new("SPLIT", [Kind.Text, Kind.Text, Kind.Number], 3, ReportValueType.Text, a => ReportTextFunctions.SplitItem(S(a[0]), S(a[1]), Whole(a[2], "SPLIT", -10000, 10000))),
            new("SPLITCOUNT", [Kind.Text, Kind.Text], 2, ReportValueType.Number, a => (decimal)ReportTextFunctions.SplitCount(S(a[0]), S(a[1]))),
            new("TEXTBEFORE", [Kind.Text, Kind.Text], 2, ReportValueType.Text, a => ReportTextFunctions.Before(S(a[0]), S(a[1]))),
            new("TEXTAFTER", [Kind.Text, Kind.Text], 2, ReportValueType.Text, a => ReportTextFunctions.After(S(a[0]), S(a[1]))),
            new("REGEXMATCH", [Kind.Text, Kind.Text], 2, ReportValueType.Boolean, a => ReportTextFunctions.RegexMatches(S(a[0]), S(a[1]))),
            new("REGEXREPLACE", [Kind.Text, Kind.Text, Kind.Text], 3, ReportValueType.Text, a => ReportTextFunctions.RegexReplace(S(a[0]), S(a[1]), S(a[2]))),
            new("REGEXEXTRACT", [Kind.Text, Kind.Text, Kind.Number], 2, ReportValueType.Text, a => ReportTextFunctions.RegexExtract(S(a[0]), S(a[1]), a.Length > 2 ? Whole(a[2], "REGEXEXTRACT", 0, 99) : 0)),
            new("REVERSE", [Kind.Text], 1, ReportValueType.Text, a => ReportTextFunctions.Reverse(S(a[0]))),
            new("COUNTWORDS", [Kind.Text], 1, ReportValueType.Number, a => (decimal)ReportTextFunctions.Words(S(a[0])).Length),
            new("SLUG", [Kind.Text], 1, ReportValueType.Text, a => ReportTextFunctions.Slug(S(a[0]))),
            new("REMOVEACCENTS", [Kind.Text], 1, ReportValueType.Text, a => ReportTextFunctions.RemoveAccents(S(a[0]))),
            new("OCCURRENCES", [Kind.Text, Kind.Text], 2, ReportValueType.Number, a => (decimal)ReportTextFunctions.Occurrences(S(a[0]), S(a[1]))),
            new("LASTINDEXOF", [Kind.Text, Kind.Text], 2, ReportValueType.Number, a => (decimal)ReportTextFunctions.LastIndex(S(a[0]), S(a[1]))),
            new("CHAR", [Kind.Number], 1, ReportValueType.Text, a => ReportTextFunctions.FromCode(Whole(a[0], "CHAR", 0, 0x10FFFF))),
            new("CODE", [Kind.Text], 1, ReportValueType.Number, a => (decimal)ReportTextFunctions.CodeOf(S(a[0]))),
            new("ISALPHA", [Kind.Text], 1, ReportValueType.Boolean, a => ReportTextFunctions.AllLetters(S(a[0]))),
            new("ISDIGITS", [Kind.Text], 1, ReportValueType.Boolean, a => ReportTextFunctions.AllDigits(S(a[0]))),
            new("ISALPHANUM", [Kind.Text], 1, ReportValueType.Boolean, a => ReportTextFunctions.AllLettersOrDigits(S(a[0]))),
            new("ELLIPSIS", [Kind.Text, Kind.Number], 2, ReportValueType.Text, a => ReportTextFunctions.Ellipsis(S(a[0]), Whole(a[1], "ELLIPSIS", 1, MaxTextResult))),
            new("MASK", [Kind.Text, Kind.Number, Kind.Text], 2, ReportValueType.Text, a => ReportTextFunctions.Mask(S(a[0]), Whole(a[1], "MASK", 0, MaxTextResult), a.Length > 2 ? S(a[2]) : "*")),
            new("NORMALIZESPACE", [Kind.Text], 1, ReportValueType.Text, a => ReportTextFunctions.NormalizeSpace(S(a[0]))),
            new("INITIALS", [Kind.Text], 1, ReportValueType.Text, a => ReportTextFunctions.Initials(S(a[0]), Locale)),
            new("SENTENCECASE", [Kind.Text], 1, ReportValueType.Text, a => ReportTextFunctions.SentenceCase(S(a[0]), Locale)),
            new("EQUALSIGNORECASE", [Kind.Text, Kind.Text], 2, ReportValueType.Boolean, a => ReportTextFunctions.SameText(S(a[0]), S(a[1]), Locale)),
            // Fails on anything that does not read as a date rather than inventing one.
            new("TODATE", [Kind.Text], 1, ReportValueType.Date, a => ReportDates.Date(S(a[0]).Trim()) is { } date ? date : throw new InvalidDataException("TODATE metni tarih olarak okuyamadı.")),
            new("ROUNDUP", [Kind.Number, Kind.Number], 1, ReportValueType.Number, a => ReportNumberFunctions.Round(N(a[0]), a.Length > 1 ? Whole(a[1], "ROUNDUP", 0, 10) : 0, "up")),
            new("ROUNDDOWN", [Kind.Number, Kind.Number], 1, ReportValueType.Number, a => ReportNumberFunctions.Round(N(a[0]), a.Length > 1 ? Whole(a[1], "ROUNDDOWN", 0, 10) : 0, "down")),
            new("MROUND", [Kind.Number, Kind.Number], 2, ReportValueType.Number, a => ReportNumberFunctions.RoundToMultiple(N(a[0]), N(a[1]))),
            new("CLAMP", [Kind.Number, Kind.Number, Kind.Number], 3, ReportValueType.Number, a => ReportNumberFunctions.Clamp(N(a[0]), N(a[1]), N(a[2]))),
            new("PERCENT", [Kind.Number, Kind.Number, Kind.Number], 2, ReportValueType.Number, a => ReportNumberFunctions.Percent(N(a[0]), N(a[1]), a.Length > 2 ? Whole(a[2], "PERCENT", 0, 10) : 2)),
            new("RATIO", [Kind.Number, Kind.Number], 2, ReportValueType.Number, a => ReportNumberFunctions.Ratio(N(a[0]), N(a[1]))),
            // The fallback defaults to zero rather than raising: a division by a blank count yields `0`, not an aborted run.
            new("SAFEDIV", [Kind.Number, Kind.Number, Kind.Number], 2, ReportValueType.Number, a => N(a[1]) == 0 ? a.Length > 2 ? N(a[2]) : 0m : N(a[0]) / N(a[1])),
            new("PERCENTCHANGE", [Kind.Number, Kind.Number, Kind.Number], 2, ReportValueType.Number, a => ReportNumberFunctions.PercentChange(N(a[0]), N(a[1]), a.Length > 2 ? Whole(a[2], "PERCENTCHANGE", 0, 10) : 2)),
            new("QUOTIENT", [Kind.Number, Kind.Number], 2, ReportValueType.Number, a => ReportNumberFunctions.Quotient(N(a[0]), N(a[1]))),
            new("GCD", [Kind.Number, Kind.Number], 2, ReportValueType.Number, a => ReportNumberFunctions.GreatestCommonDivisor(ReportNumberFunctions.Integer(N(a[0]), "GCD"), ReportNumberFunctions.Integer(N(a[1]), "GCD"))),
            new("LCM", [Kind.Number, Kind.Number], 2, ReportValueType.Number, a => ReportNumberFunctions.LeastCommonMultiple(ReportNumberFunctions.Integer(N(a[0]), "LCM"), ReportNumberFunctions.Integer(N(a[1]), "LCM"))),
            new("FACTORIAL", [Kind.Number], 1, ReportValueType.Number, a => ReportNumberFunctions.Factorial(Whole(a[0], "FACTORIAL", 0, 27))),
            new("LN", [Kind.Number], 1, ReportValueType.Number, a => ReportNumberFunctions.NaturalLog(N(a[0]))),
            new("LOG10", [Kind.Number], 1, ReportValueType.Number, a => ReportNumberFunctions.Log10(N(a[0]))),
            new("LOG", [Kind.Number, Kind.Number], 2, ReportValueType.Number, a => ReportNumberFunctions.Log(N(a[0]), N(a[1]))),
            new("EXP", [Kind.Number], 1, ReportValueType.Number, a => ReportNumberFunctions.Exponent(N(a[0]))),
            new("ISEVEN", [Kind.Number], 1, ReportValueType.Boolean, a => ReportNumberFunctions.Integer(N(a[0]), "ISEVEN") % 2 == 0),
            new("ISODD", [Kind.Number], 1, ReportValueType.Boolean, a => ReportNumberFunctions.Integer(N(a[0]), "ISODD") % 2 != 0),
            new("FILESIZE", [Kind.Number], 1, ReportValueType.Text, a => ReportNumberFunctions.FileSize(N(a[0]), Locale)),
            new("ROMAN", [Kind.Number], 1, ReportValueType.Text, a => ReportNumberFunctions.Roman(Whole(a[0], "ROMAN", 1, 3999))),
            new("FROMROMAN", [Kind.Text], 1, ReportValueType.Number, a => (decimal)ReportNumberFunctions.FromRoman(S(a[0]))),
            new("ORDINAL", [Kind.Number], 1, ReportValueType.Text, a => ReportNumberFunctions.Ordinal(N(a[0]), digits => ReportNumberWords.Whole(digits, "tr", false))),
            new("HEX", [Kind.Number], 1, ReportValueType.Text, a => ReportNumberFunctions.ToBase(ReportNumberFunctions.Integer(N(a[0]), "HEX"), 16)),
            new("BIN", [Kind.Number], 1, ReportValueType.Text, a => ReportNumberFunctions.ToBase(ReportNumberFunctions.Integer(N(a[0]), "BIN"), 2)),
            new("OCT", [Kind.Number], 1, ReportValueType.Text, a => ReportNumberFunctions.ToBase(ReportNumberFunctions.Integer(N(a[0]), "OCT"), 8)),
            new("BASE", [Kind.Number, Kind.Number], 2, ReportValueType.Text, a => ReportNumberFunctions.ToBase(ReportNumberFunctions.Integer(N(a[0]), "BASE"), Whole(a[1], "BASE", 2, 36))),
            new("FROMBASE", [Kind.Text, Kind.Number], 2, ReportValueType.Number, a => ReportNumberFunctions.FromBase(S(a[0]), Whole(a[1], "FROMBASE", 2, 36))),
            new("FROMHEX", [Kind.Text], 1, ReportValueType.Number, a => ReportNumberFunctions.FromBase(S(a[0]), 16)),
            new("ADDWEEKS", [Kind.Date, Kind.Number], 2, ReportValueType.Date, a => D(a[0]).Date.AddDays(7 * Whole(a[1], "ADDWEEKS", -500_000, 500_000))),
            new("ADDQUARTERS", [Kind.Date, Kind.Number], 2, ReportValueType.Date, a => D(a[0]).Date.AddMonths(3 * Whole(a[1], "ADDQUARTERS", -40_000, 40_000))),
            new("STARTOFWEEK", [Kind.Date], 1, ReportValueType.Date, a => ReportDateFunctions.StartOfWeek(D(a[0]))),
            new("ENDOFWEEK", [Kind.Date], 1, ReportValueType.Date, a => ReportDateFunctions.EndOfWeek(D(a[0]))),
            new("STARTOFMONTH", [Kind.Date], 1, ReportValueType.Date, a => new DateTime(D(a[0]).Year, D(a[0]).Month, 1)),
            new("STARTOFQUARTER", [Kind.Date], 1, ReportValueType.Date, a => ReportDateFunctions.StartOfQuarter(D(a[0]))),
            new("ENDOFQUARTER", [Kind.Date], 1, ReportValueType.Date, a => ReportDateFunctions.EndOfQuarter(D(a[0]))),
            new("STARTOFYEAR", [Kind.Date], 1, ReportValueType.Date, a => new DateTime(D(a[0]).Year, 1, 1)),
            new("ENDOFYEAR", [Kind.Date], 1, ReportValueType.Date, a => new DateTime(D(a[0]).Year, 12, 31)),
            new("AGE", [Kind.Date, Kind.Date], 2, ReportValueType.Number, a => (decimal)ReportDateFunctions.Age(D(a[0]), D(a[1]))),
            new("ISWEEKEND", [Kind.Date], 1, ReportValueType.Boolean, a => ReportDateFunctions.IsWeekend(D(a[0]))),
            new("ISLEAPYEAR", [Kind.Date], 1, ReportValueType.Boolean, a => DateTime.IsLeapYear(D(a[0]).Year)),
            new("DAYSINMONTH", [Kind.Date], 1, ReportValueType.Number, a => (decimal)DateTime.DaysInMonth(D(a[0]).Year, D(a[0]).Month)),
            new("WORKDAYS", [Kind.Date, Kind.Date], 2, ReportValueType.Number, a => ReportDateFunctions.WorkDays(D(a[0]), D(a[1]))),
            new("ADDWORKDAYS", [Kind.Date, Kind.Number], 2, ReportValueType.Date, a => ReportDateFunctions.AddWorkDays(D(a[0]), Whole(a[1], "ADDWORKDAYS", -100_000, 100_000))),
            new("SHORTMONTHNAME", [Kind.Date, Kind.Text], 1, ReportValueType.Text, a => LocaleAt(a, 1).DateTimeFormat.GetAbbreviatedMonthName(D(a[0]).Month)),
            new("SHORTDAYNAME", [Kind.Date, Kind.Text], 1, ReportValueType.Text, a => LocaleAt(a, 1).DateTimeFormat.GetAbbreviatedDayName(D(a[0]).DayOfWeek)),
            new("FISCALYEAR", [Kind.Date, Kind.Number], 2, ReportValueType.Number, a => (decimal)ReportDateFunctions.FiscalYear(D(a[0]), Whole(a[1], "FISCALYEAR", 1, 12))),
            new("FISCALQUARTER", [Kind.Date, Kind.Number], 2, ReportValueType.Number, a => (decimal)ReportDateFunctions.FiscalQuarter(D(a[0]), Whole(a[1], "FISCALQUARTER", 1, 12))),
        ];
    }
}
