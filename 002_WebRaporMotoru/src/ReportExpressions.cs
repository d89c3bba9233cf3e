/*
 * Compiles the report expression language into delegates that run against a row. A
 * recursive-descent Parser moves a single cursor through the text and checks operand types while
 * it parses. It builds Operand records whose Evaluate, Raw and Formatted delegates later run
 * against an Evaluation, which carries the row values, the aggregate and variable callbacks, a
 * trace sink and the loaded lookup data. Precedence runs from OR to AND, then one comparison, then
 * + and -, then * and /, then primaries such as literals, bracketed references and calls. Named
 * functions come either from tables (Library, MoreFunctions.Library, StatisticCalls, ScalarCalls)
 * or from dedicated parse methods, and the entry points Calculations, Condition, TextTemplate and
 * VariableFormula each set up a Parser for their context. At run time values are decimal, bool,
 * string or null, and dates stay as text.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace WebRaporMotoru;

internal static partial class ReportExpressions
{
    /// <summary>
    /// PrimaryValue also uses this value as its nesting limit, so an expression with more than 32
    /// primaries open at once, such as 33 nested parentheses, fails to parse.
    /// </summary>
    internal const int MaxCalculatedColumns = 32;
    internal const string CellVariable = "Hücre";
    /// <summary>
    /// Upper bound for every text result and for the count arguments of text functions. The length
    /// checks compare UTF-16 lengths against it, while the counts that LEFT, RIGHT, MID and PADLEFT
    /// take are measured in text elements.
    /// </summary>
    private const int MaxTextResult = 100000;

    /// <summary>
    /// One table entry. Arguments fixes the kind of each position and the maximum count, and
    /// Required sets the minimum, so TRUNCATE with Required 1 accepts one or two values. Run
    /// receives an array as long as the arguments actually written, already non-null and converted
    /// (numbers as decimal, text as string, dates as DateTime), which is why optional positions are
    /// tested with a.Length.
    /// </summary>
    private sealed record Function(string Name, Kind[] Arguments, int Required, ReportValueType Result, Func<object[], object?> Run);

    /// <summary>
    /// Date accepts a Date or DateTime operand, while Moment accepts only DateTime (see
    /// RequireKind). Both reach Run as a DateTime read from the raw text, so HOUR on a plain Date
    /// column is refused while parsing.
    /// </summary>
    private enum Kind { Number, Text, Date, Moment }

    /// <summary>
    /// Base functions run by Call, which turns date results into yyyy-MM-dd text, so any time of
    /// day is dropped. Worked cases: TRUNCATE(-2.78, 1) rounds toward zero to -2.7. WEEKDAY maps
    /// DayOfWeek 0 (Sunday) to 7, giving Monday 1 through Sunday 7. QUARTER for month 11 is (10 /
    /// 3) + 1 = 4. INDEXOF returns a 1-based position counted in text elements, and 0 when the text
    /// is absent. MOD checks for a zero divisor itself.
    /// </summary>
    private static readonly Function[] Library =
    [
        new("ABS", [Kind.Number], 1, ReportValueType.Number, a => Math.Abs(N(a[0]))),
        new("CEILING", [Kind.Number], 1, ReportValueType.Number, a => decimal.Ceiling(N(a[0]))),
        new("FLOOR", [Kind.Number], 1, ReportValueType.Number, a => decimal.Floor(N(a[0]))),
        new("TRUNCATE", [Kind.Number, Kind.Number], 1, ReportValueType.Number, a => decimal.Round(N(a[0]), a.Length > 1 ? Whole(a[1], "TRUNCATE", 0, 10) : 0, MidpointRounding.ToZero)),
        new("SQRT", [Kind.Number], 1, ReportValueType.Number, a => SquareRoot(N(a[0]))),
        new("POWER", [Kind.Number, Kind.Number], 2, ReportValueType.Number, a => Power(N(a[0]), Whole(a[1], "POWER", -64, 64))),
        new("MIN", Enumerable.Repeat(Kind.Number, 8).ToArray(), 2, ReportValueType.Number, a => a.Cast<decimal>().Min()),
        new("MAX", Enumerable.Repeat(Kind.Number, 8).ToArray(), 2, ReportValueType.Number, a => a.Cast<decimal>().Max()),
        new("MOD", [Kind.Number, Kind.Number], 2, ReportValueType.Number, a => N(a[1]) == 0 ? throw new InvalidDataException("MOD sıfıra bölemez.") : N(a[0]) % N(a[1])),
        new("SIGN", [Kind.Number], 1, ReportValueType.Number, a => (decimal)Math.Sign(N(a[0]))),
        new("TONUMBER", [Kind.Text], 1, ReportValueType.Number, a => ReportNumber.Parse(S(a[0]).Trim())),
        new("ISNUMBER", [Kind.Text], 1, ReportValueType.Boolean, a => Regex.IsMatch(S(a[0]), @"^-?(?:\d+(?:[.,]\d+)?|[.,]\d+)$")),
        new("NUMFORMAT", [Kind.Number, Kind.Text, Kind.Text], 2, ReportValueType.Text, a => N(a[0]).ToString(Pattern(S(a[1]), "NUMFORMAT", "0#,.%"), LocaleAt(a, 2))),
        new("TOWORDS", [Kind.Number, Kind.Text], 1, ReportValueType.Text, a => ReportNumberWords.Number(N(a[0]), a.Length > 1 ? ReportNumberWords.Language(S(a[1])) : ReportCulture.Current.WordsLanguage)),
        new("TOLIRA", [Kind.Number], 1, ReportValueType.Text, a => ReportNumberWords.Money(N(a[0]), "TRY", "tr")),
        new("TOCURRENCY", [Kind.Number, Kind.Text, Kind.Text], 2, ReportValueType.Text, a => ReportNumberWords.Money(N(a[0]), ReportNumberWords.Currency(S(a[1])), a.Length > 2 ? ReportNumberWords.Language(S(a[2])) : ReportCulture.Current.WordsLanguage)),
        new("LEFT", [Kind.Text, Kind.Number], 2, ReportValueType.Text, a => Slice(S(a[0]), 0, Whole(a[1], "LEFT", 0, MaxTextResult))),
        new("RIGHT", [Kind.Text, Kind.Number], 2, ReportValueType.Text, a => { int count = Whole(a[1], "RIGHT", 0, MaxTextResult); return Slice(S(a[0]), Math.Max(0, Length(S(a[0])) - count), count); }),
        new("MID", [Kind.Text, Kind.Number, Kind.Number], 2, ReportValueType.Text, a => Slice(S(a[0]), Whole(a[1], "MID", 1, MaxTextResult) - 1, a.Length > 2 ? Whole(a[2], "MID", 0, MaxTextResult) : MaxTextResult)),
        new("REPLACE", [Kind.Text, Kind.Text, Kind.Text], 3, ReportValueType.Text, a => Replace(S(a[0]), S(a[1]), S(a[2]))),
        new("CONTAINS", [Kind.Text, Kind.Text], 2, ReportValueType.Boolean, a => S(a[0]).Contains(S(a[1]), StringComparison.Ordinal)),
        new("STARTSWITH", [Kind.Text, Kind.Text], 2, ReportValueType.Boolean, a => S(a[0]).StartsWith(S(a[1]), StringComparison.Ordinal)),
        new("ENDSWITH", [Kind.Text, Kind.Text], 2, ReportValueType.Boolean, a => S(a[0]).EndsWith(S(a[1]), StringComparison.Ordinal)),
        new("INDEXOF", [Kind.Text, Kind.Text], 2, ReportValueType.Number, a => { int index = S(a[0]).IndexOf(S(a[1]), StringComparison.Ordinal); return index < 0 ? 0m : (decimal)Length(S(a[0])[..index]) + 1; }),
        new("PADLEFT", [Kind.Text, Kind.Number, Kind.Text], 2, ReportValueType.Text, a => Pad(a, true)),
        new("PADRIGHT", [Kind.Text, Kind.Number, Kind.Text], 2, ReportValueType.Text, a => Pad(a, false)),
        new("REPEAT", [Kind.Text, Kind.Number], 2, ReportValueType.Text, a => { int count = Whole(a[1], "REPEAT", 0, MaxTextResult); return (long)S(a[0]).Length * count <= MaxTextResult ? string.Concat(Enumerable.Repeat(S(a[0]), count)) : throw TooLong(); }),
        new("CAPITALIZE", [Kind.Text], 1, ReportValueType.Text, a => Locale.TextInfo.ToTitleCase(S(a[0]).ToLower(Locale))),
        new("ADDMONTHS", [Kind.Date, Kind.Number], 2, ReportValueType.Date, a => D(a[0]).Date.AddMonths(Whole(a[1], "ADDMONTHS", -120_000, 120_000))),
        new("ADDYEARS", [Kind.Date, Kind.Number], 2, ReportValueType.Date, a => D(a[0]).Date.AddYears(Whole(a[1], "ADDYEARS", -10_000, 10_000))),
        new("EOMONTH", [Kind.Date], 1, ReportValueType.Date, a => new DateTime(D(a[0]).Year, D(a[0]).Month, DateTime.DaysInMonth(D(a[0]).Year, D(a[0]).Month))),
        new("HOUR", [Kind.Moment], 1, ReportValueType.Number, a => (decimal)D(a[0]).Hour),
        new("MINUTE", [Kind.Moment], 1, ReportValueType.Number, a => (decimal)D(a[0]).Minute),
        new("SECOND", [Kind.Moment], 1, ReportValueType.Number, a => (decimal)D(a[0]).Second),
        new("WEEKDAY", [Kind.Date], 1, ReportValueType.Number, a => (int)D(a[0]).DayOfWeek == 0 ? 7M : (int)D(a[0]).DayOfWeek),
        new("DAYOFYEAR", [Kind.Date], 1, ReportValueType.Number, a => (decimal)D(a[0]).DayOfYear),
        new("WEEKNUMBER", [Kind.Date], 1, ReportValueType.Number, a => (decimal)ISOWeek.GetWeekOfYear(D(a[0]))),
        new("QUARTER", [Kind.Date], 1, ReportValueType.Number, a => (decimal)((D(a[0]).Month - 1) / 3 + 1)),
        new("MONTHNAME", [Kind.Date, Kind.Text], 1, ReportValueType.Text, a => LocaleAt(a, 1).DateTimeFormat.GetMonthName(D(a[0]).Month)),
        new("DAYNAME", [Kind.Date, Kind.Text], 1, ReportValueType.Text, a => LocaleAt(a, 1).DateTimeFormat.GetDayName(D(a[0]).DayOfWeek)),
        new("DATEFORMAT", [Kind.Date, Kind.Text, Kind.Text], 2, ReportValueType.Text, a => { string pattern = Pattern(S(a[1]), "DATEFORMAT", "dMyHhms./-: ,").Replace("/", "'/'").Replace(":", "':'"); DateTime value = D(a[0]); return value.ToString(pattern.Length == 1 && char.IsLetter(pattern[0]) ? "%" + pattern : pattern, LocaleAt(a, 2)); }),
        new("MAKEDATE", [Kind.Number, Kind.Number, Kind.Number], 3, ReportValueType.Date, a => new DateTime(Whole(a[0], "MAKEDATE", 1, 9999), Whole(a[1], "MAKEDATE", 1, 12), Whole(a[2], "MAKEDATE", 1, 31)))
    ];

    /// <summary>
    /// Aggregate calls beyond SUM, AVG, MIN, MAX, COUNT and COUNTROWS. PrimaryValue tries them in
    /// this order with TakeCall, CallNames lists them for templates, and AggregateLabel reads the
    /// name back for error messages.
    /// </summary>
    private static readonly (string Call, ReportAggregateFunction Function)[] StatisticCalls =
    [
        ("MEDIAN", ReportAggregateFunction.Median),
        ("STDEV", ReportAggregateFunction.StdDev),
        ("VARIANCE", ReportAggregateFunction.Variance),
        ("DISTINCTCOUNT", ReportAggregateFunction.DistinctCount),
        ("FIRST", ReportAggregateFunction.First),
        ("LAST", ReportAggregateFunction.Last),
        ("MODE", ReportAggregateFunction.Mode),
        ("PRODUCT", ReportAggregateFunction.Product),
        ("PERCENTILE", ReportAggregateFunction.Percentile),
    ];

    /// <summary>
    /// These names are parsed by ScalarCall rather than through the Library table, because they
    /// need rules the table cannot express, such as DATEDIFF's quoted unit or ADDDAYS's day range.
    /// </summary>
    private static readonly string[] ScalarCalls = ["TRIM", "UPPER", "LOWER", "LEN", "CONCAT", "ADDDAYS", "DATEDIFF", "YEAR", "MONTH", "DAY"];

    /// <summary>Every name that opens a call, so a text template can tell a bracketed call from a column reference.</summary>
    internal static readonly string[] CallNames =
    [
        "IIF", "FORMAT", "ROUND", "SUM", "COUNTROWS", "DATE", "ISBLANK", "AVG", "COUNT", "NOT", "COALESCE",
        .. StatisticCalls.Select(statistic => statistic.Call),
        .. ScalarCalls,
        .. Library.Select(function => function.Name),
        .. MoreFunctions.Library.Select(function => function.Name),
        .. MoreFunctions.Specials,
        .. ReportLookupFunctions.Names,
    ];

    /// <summary>The locale backing text formatting, case conversion and culture functions.</summary>
    private static CultureInfo Locale => ReportCulture.Current.Info;

    /// <summary>Reads an optional trailing culture argument; without it the current locale applies.</summary>
    private static CultureInfo LocaleAt(object[] a, int index) =>
        a.Length <= index ? Locale : ReportCulture.Find(S(a[index])).Info;

    /// <summary>
    /// Gives the name used in aggregate error messages. The fallback arm looks the function up in
    /// StatisticCalls and throws if it is not there. CountRows is the one function covered by
    /// neither, and AggregateValue calls this only for functions other than CountRows.
    /// </summary>
    private static string AggregateLabel(ReportAggregateFunction function) => function switch
    {
        ReportAggregateFunction.Sum => "SUM",
        ReportAggregateFunction.Average => "AVG",
        ReportAggregateFunction.Minimum => "MIN",
        ReportAggregateFunction.Maximum => "MAX",
        ReportAggregateFunction.Count => "COUNT",
        _ => StatisticCalls.Single(statistic => statistic.Function == function).Call,
    };

    /// <summary>
    /// N, S and D unbox argument values, so the runtime type must match exactly. For table
    /// functions, RequireKind at parse time and Argument's date conversion make sure it does.
    /// </summary>
    private static decimal N(object value) => (decimal)value;

    private static string S(object value) => (string)value;

    private static DateTime D(object value) => (DateTime)value;

    /// <summary>
    /// Counts text elements rather than UTF-16 units, so 'e' followed by a combining accent counts
    /// as 1. LEN, INDEXOF, RIGHT, the pad functions and Slice all use this measure.
    /// </summary>
    private static int Length(string text) => new StringInfo(text).LengthInTextElements;

    /// <summary>
    /// Shared by REPEAT, REPLACE, CONCAT and the result check in Call.
    /// </summary>
    private static InvalidDataException TooLong() => new("Metin ifadesinin sonucu 100.000 karakteri aşamaz.");

    /// <summary>
    /// Accepts only a whole value inside the inclusive range and returns it as an int. For
    /// TRUNCATE's digits, 2.0 gives 2, while 2.5 or 11 fail with a message naming the function and
    /// the range. The range is checked on the decimal before the cast, so the cast cannot overflow.
    /// </summary>
    private static int Whole(object value, string function, int minimum, int maximum)
    {
        decimal number = N(value);
        return number == decimal.Truncate(number) && number >= minimum && number <= maximum
            ? (int)number
            : throw new InvalidDataException($"{function} için {minimum}–{maximum} arasında tam sayı gerekir.");
    }

    /// <summary>
    /// Accepts 1–32 characters, each from the allowed set: NUMFORMAT permits '#,##0.00' but not
    /// 'C2'. DATEFORMAT then wraps '/' and ':' in quotes so they print literally instead of as
    /// culture separators. It also puts '%' before a lone letter, so 'd' is read as the day number
    /// and not as the standard short-date pattern.
    /// </summary>
    private static string Pattern(string pattern, string function, string allowed) => pattern.Length is > 0 and <= 32 && pattern.All(allowed.Contains)
        ? pattern
        : throw new InvalidDataException($"{function} deseni 1–32 karakter olmalı ve yalnız '{allowed}' karakterlerini içermeli.");
    /// <summary>Slices by text elements, the way LEN counts: a `🇹🇷` or a `👨‍👩‍👧` is one character, so a slice
    /// never returns half of one.</summary>
    private static string Slice(string text, int start, int count) => start >= Length(text) ? "" : new StringInfo(text).SubstringByTextElements(start, Math.Min(count, Length(text) - start));

    /// <summary>
    /// Counts the non-overlapping matches first, so the final length is known before string.Replace
    /// builds the result. For example, a 10-character text with 3 matches of 'a' replaced by a
    /// 5-character text gives 10 + 3 × 4 = 22.
    /// </summary>
    private static string Replace(string text, string old, string replacement)
    {
        // An empty search text would be found at every position, and the counting loop would never
        // advance.
        if (old.Length == 0) throw new InvalidDataException("REPLACE aranan metni boş olamaz.");
        int count = 0;
        // Each search resumes after the previous match, matching how Replace counts. The long
        // multiplication keeps a large count times the length difference from overflowing int.
        for (int at = text.IndexOf(old, StringComparison.Ordinal); at >= 0; at = text.IndexOf(old, at + old.Length, StringComparison.Ordinal)) count++;
        return text.Length + (long)count * (replacement.Length - old.Length) <= MaxTextResult ? text.Replace(old, replacement, StringComparison.Ordinal) : throw TooLong();
    }

    /// <summary>
    /// Pads to a target length measured in text elements. Text that is already that long or longer
    /// comes back unchanged, not cut. PADLEFT('7', 3, '0') finds 3 − 1 = 2 characters missing and
    /// returns '007'.
    /// </summary>
    private static string Pad(object[] arguments, bool left)
    {
        string text = S(arguments[0]);
        int length = Whole(arguments[1], left ? "PADLEFT" : "PADRIGHT", 0, MaxTextResult);
        string filler = arguments.Length > 2 ? S(arguments[2]) : " ";
        // The filler must be exactly one text element, so the padded length comes out exact.
        if (Length(filler) != 1) throw new InvalidDataException("Dolgu tek karakter olmalı.");
        int count = length - Length(text);
        if (count <= 0) return text;
        string pad = string.Concat(Enumerable.Repeat(filler, count));
        return left ? pad + text : text + pad;
    }

    /// <summary>
    /// Starts from the double square root and refines it with six Newton steps in decimal, root =
    /// (root + value / root) / 2, recovering digits that a double cannot hold. For 2, the double
    /// estimate 1.4142135623731 is carried on toward full decimal precision.
    /// </summary>
    private static decimal SquareRoot(decimal value)
    {
        if (value < 0) throw new InvalidDataException("SQRT negatif sayıdan alınamaz.");
        // Zero returns directly because each Newton step divides by the current root.
        if (value == 0) return 0;
        decimal root = (decimal)Math.Sqrt((double)value);
        for (int i = 0; i < 6; i++) root = (root + value / root) / 2;
        return root;
    }

    /// <summary>
    /// Multiplies |exponent| times (Whole limits the exponent to ±64) and takes the reciprocal for
    /// a negative exponent, so Power(2, -3) first gives 8 and then 0.125. A zero base with a
    /// negative exponent, or an overflowing product, throws, and Call turns that into
    /// InvalidDataException.
    /// </summary>
    private static decimal Power(decimal value, int exponent)
    {
        decimal result = 1;
        for (int i = 0; i < Math.Abs(exponent); i++) result *= value;
        return exponent < 0 ? 1 / result : result;
    }

    /// <summary>Evaluates calculated columns in their design sequence against the raw and derived source row.</summary>
    public static (int Index, Func<string[], string?> Run)[] Calculations(ReportDataSource source, ReportParameterDefinition[] parameters)
    {
        // Starts from every column and parameter. The loop below then drops the calculated names,
        // so a formula can reference raw columns, parameters and only those calculated columns
        // compiled before it.
        Dictionary<string, (int Index, ReportValueType Type)> available = References(source.Columns, parameters);
        // References gives each column name its own column index, so this test holds for every
        // calculated column. A parameter sharing that name loses its plain form here but keeps its
        // '@Name' form.
        foreach (ReportColumnDefinition column in source.Columns.Where(column => column.Expression is not null))
            // A calculated column becomes visible to later formulas only once it has been computed in sequence.
            if (available[column.Name].Index < source.Columns.Length) available.Remove(column.Name);

        // Pairs each calculated column's index with its compiled evaluator, in column order, which
        // is the order callers receive them.
        List<(int, Func<string[], string?>)> calculations = [];
        for (int index = 0; index < source.Columns.Length; index++)
        {
            ReportColumnDefinition column = source.Columns[index];
            if (column.Expression is null) continue;
            try
            {
                // Each formula gets its own parser over the current map. Value functions and
                // conditions are allowed, but no aggregate columns are passed, so aggregates fail
                // while parsing. Given columns A (raw), B = [A]*2 and C = [B]+1, C compiles
                // because B was added right after it compiled, whereas B referring to C would
                // fail.
                Parser parser = new(column.Expression, available, valueFunctions: true, logical: true);
                Operand operand = parser.Value();
                parser.End();
                // An inferred type must equal the declared column type. A formula of unknown type,
                // such as a bare NULL, passes.
                if (operand.Type is { } actual && actual != column.Type) throw new InvalidDataException($"Formülün sonucu '{actual}', seçilen alan türü '{column.Type}'.");
                // The evaluator wraps the row array in an Evaluation with no aggregate, variable
                // or lookup data, and returns canonical text through ValueText.
                calculations.Add((index, row => ValueText(operand.Evaluate(new Evaluation(row)))));
                // Registers the column under its own index once it compiles, which makes it
                // visible to the formulas after it.
                available.TryAdd(column.Name, (index, column.Type));
            }
            catch (InvalidDataException issue)
            {
                // Prefixes the column name to the message and keeps the original exception as the
                // inner one.
                throw new InvalidDataException($"'{column.Name}' hesaplanan alanı · {issue.Message}", issue);
            }
        }
        return [.. calculations];
    }

    /// <summary>Validates a WHERE expression and binds it to one source row.</summary>
    public static Func<Evaluation, bool> Condition(string expression, ReportColumnDefinition[] columns, IEnumerable<ReportParameterDefinition> parameters, IReadOnlyDictionary<string, ReportValueType>? variables = null)
    {
        // Value functions are off here, so IIF, FORMAT, SUM and the other aggregates are not
        // recognised. DATE, ISBLANK, the scalar calls and the library calls are, because logical
        // is on.
        Parser parser = new(expression, References(columns, [.. parameters]), logical: true, variables: variables);
        // Predicate refuses a top-level expression that is not Boolean, such as '[Amount] + 1'.
        // End then refuses leftover text, such as in '[A] = 1 [B]'.
        Func<Evaluation, bool> result = parser.Predicate();
        parser.End();
        return result;
    }

    /// <summary>A filter is written either inline or as a reference to a shared condition, never both; a shared
    /// condition bound to another data source is refused.</summary>
    public static (string Condition, string? Source)? ResolveCondition(IReadOnlyDictionary<string, ReportConditionDefinition> conditions, string? inline, string? reference, string? sourceId = null)
    {
        // With no reference, the inline text (if there is one) is paired with the caller's source
        // id. With neither an inline text nor a reference, the result is null.
        if (reference is null) return inline is null ? null : (inline, sourceId);
        if (inline is not null) throw new InvalidDataException("Yerel ifade ile ortak koşul aynı anda kullanılamaz.");
        if (!conditions.TryGetValue(reference, out var condition)) throw new InvalidDataException("Ortak koşul bulunamadı: " + reference + ".");
        // An unbound shared condition (null DataSourceId) fits any source, while a bound one must
        // match sourceId exactly.
        if (condition.DataSourceId is not null && condition.DataSourceId != sourceId)
            throw new InvalidDataException("'" + condition.Name + "' ortak koşulu bu veri kaynağına bağlanamaz.");
        // Returns the condition's own DataSourceId, which is null for an unbound condition. The
        // null-forgiving operator does not change that.
        return (condition.Expression, condition.DataSourceId!);
    }

    /// <summary>Validates interpolated text: literal segments stay text, while inside [ ... ] only the existing
    /// expression features are accepted. Values are formatted on each evaluation.</summary>
    public static Func<Evaluation, string?> TextTemplate(string template, ReportColumnDefinition[] columns, ReportParameterDefinition[] parameters, bool allowAggregates, IReadOnlyDictionary<string, ReportValueType>? variables, ReportLookupCatalog? lookups = null)
        => new Parser(template, References(columns, parameters), valueFunctions: true, aggregateColumns: allowAggregates ? columns.Length : 0, logical: true, variables: variables, maximum: 4096, lookups: lookups).Template();

    /// <summary>Validates a report variable formula at its declared scope before data is fetched. Group and report
    /// variables may aggregate source columns, which they may then read only inside an aggregate.</summary>
    public static (ReportValueType Type, Func<Evaluation, object?> Evaluate) VariableFormula(string formula, ReportColumnDefinition[] columns, ReportParameterDefinition[] parameters, ReportVariableScope scope, ReportLookupCatalog? lookups = null)
    {
        // In group and report scope, parameters sit at indices past the columns, so they stay
        // directly readable while source columns need an aggregate. Row-scope formulas get neither
        // setting: they cannot aggregate, and they read columns directly.
        bool scoped = scope is ReportVariableScope.Group or ReportVariableScope.Report;
        Parser parser = new(formula, References(columns, parameters), valueFunctions: true, aggregateColumns: scoped ? columns.Length : 0, logical: true, aggregateOnlyColumns: scoped ? columns.Length : 0, lookups: lookups);
        Operand operand = parser.Value();
        parser.End();
        // A formula whose type stays unknown, such as NULL, is reported as Text.
        return (operand.Type ?? ReportValueType.Text, operand.Evaluate);
    }

    private static Dictionary<string, (int Index, ReportValueType Type)> References(ReportColumnDefinition[] columns, ReportParameterDefinition[] parameters)
    {
        Dictionary<string, (int, ReportValueType)> references = new(StringComparer.Ordinal);
        // Plain parameter names are added first with TryAdd, so the column loop can overwrite
        // them.
        for (int index = 0; index < parameters.Length; index++) references.TryAdd(parameters[index].Name, (columns.Length + index, parameters[index].Type));
        // A column name wins over a parameter of the same name; the parameter stays reachable as `@Name`.
        for (int index = 0; index < columns.Length; index++) references[columns[index].Name] = (index, columns[index].Type);
        // The '@' forms are written last, so they win even over a column literally named that way.
        for (int index = 0; index < parameters.Length; index++) references["@" + parameters[index].Name] = (columns.Length + index, parameters[index].Type);
        return references;
    }

    /// <summary>Validates the operand types of a comparison and binds it: dates compare as instants, numbers by value,
    /// anything else by equality only.</summary>
    private static Func<Evaluation, bool> Compare(Operand left, string operation, Operand right)
    {
        bool IsDate(ReportValueType? type) => type is ReportValueType.Date or ReportValueType.DateTime;
        // Date and DateTime mix freely here, since each side only needs to be one of the two.
        bool temporal = IsDate(left.Type) && IsDate(right.Type);
        // Known types must match unless both are temporal. An unknown type, such as NULL, passes
        // this check.
        if (left.Type is { } a && right.Type is { } b && a != b && !temporal) throw new InvalidDataException("Koşulun iki tarafı aynı türde olmalı.");
        // Ordering needs two numbers or two dates. Because the test is against Number, an unknown
        // type fails here too, so '[A] > NULL' is refused while '[A] = NULL' is allowed.
        if (operation is not ("=" or "<>") && !temporal && (left.Type != ReportValueType.Number || right.Type != ReportValueType.Number)) throw new InvalidDataException("Büyüklük karşılaştırmasında iki taraf da sayı veya tarih olmalı.");
        return row =>
        {
            object? first = left.Evaluate(row);
            object? second = right.Evaluate(row);
            // Temporal sides compare the tick counts that ReportDates.Ticks returns for each text,
            // not the strings themselves.
            if (temporal && first is string firstText && second is string secondText) return Order(ReportDates.Ticks(firstText).CompareTo(ReportDates.Ticks(secondText)));
            // Numbers compare by value, so 1.50 equals 1.5.
            if (first is decimal x && second is decimal y) return Order(x.CompareTo(y));
            // Any other pair uses Equals, under which two nulls are equal. An ordering operator
            // yields false here, so '[Amount] > 5' on an empty Amount is false.
            return operation switch { "=" => Equals(first, second), "<>" => !Equals(first, second), _ => false };
        };

        // Maps the sign from CompareTo onto the operator. The last arm serves '<='.
        bool Order(int order) => operation switch
        {
            "=" => order == 0,
            "<>" => order != 0,
            ">" => order > 0,
            ">=" => order >= 0,
            "<" => order < 0,
            _ => order <= 0,
        };
    }

    /// <summary>
    /// Prefers the operand's stored text, such as a date column's original string. Otherwise it
    /// turns the evaluated value into canonical text.
    /// </summary>
    private static string? RawValue(Operand operand, Evaluation row) => operand.Raw?.Invoke(row) ?? ValueText(operand.Evaluate(row));

    /// <summary>Converts expression output without double rounding or culture separators so stored values remain exact.</summary>
    internal static string? ValueText(object? value) => value switch { decimal number => number.ToString(CultureInfo.InvariantCulture), bool boolean => boolean ? "true" : "false", string text => text, _ => null };

    /// <summary>Turns one canonical cell back into the type its arithmetic expects.</summary>
    internal static object? TypedValue(string? value, ReportValueType type) => value is null ? null : Parser.ReadField(value, type);

    /// <summary>
    /// An operand's own formatter wins, as for aggregates and chosen branches. Otherwise the raw
    /// text is formatted by its type, or as Text when the type is unknown.
    /// </summary>
    private static string? Render(Operand operand, Evaluation row, ReportTextFormat format = ReportTextFormat.General) => operand.Formatted?.Invoke(row, format) ?? ReportDataContext.Format(RawValue(operand, row), operand.Type ?? ReportValueType.Text, format);

    /// <summary>
    /// An unknown type passes. The check runs only at parse time.
    /// </summary>
    private static void RequireNumber(Operand operand)
    {
        if (operand.Type is not (null or ReportValueType.Number)) throw new InvalidDataException("Aritmetik işlemlerde sayısal alan veya sayı kullanın.");
    }

    /// <summary>
    /// ReportNumber.Parse gives null for text it cannot hold exactly, and that becomes an error
    /// instead of a rounded number.
    /// </summary>
    private static decimal ExactNumber(string value) => ReportNumber.Parse(value) is { } number ? number : throw new InvalidDataException("İfade için sayı desteklenen ondalık hassasiyetin dışında.");

    /// <summary>
    /// Wraps a choice among operands made at run time. pick runs again inside each of the three
    /// delegates. A null pick yields a null value and null raw text, but an empty rendering.
    /// </summary>
    private static Operand Selected(ReportValueType? type, Func<Evaluation, Operand?> pick) => new(type, row => pick(row)?.Evaluate(row), row => pick(row) is { } operand ? RawValue(operand, row) : null, (row, format) => pick(row) is { } operand ? Render(operand, row, format) : "");

    /// <summary>
    /// Compiles one expression with a single forward cursor. Each parse method reads from
    /// _position, advances it on success, and on failure throws an InvalidDataException that
    /// carries the position.
    /// </summary>
    private sealed class Parser
    {
        private readonly string _expression;
        private readonly IReadOnlyDictionary<string, (int Index, ReportValueType Type)> _columns;
        private readonly bool _valueFunctions;
        private readonly bool _logical;
        /// <summary>
        /// References with an index below this may be aggregated, and 0 turns aggregates off.
        /// </summary>
        private readonly int _aggregateColumns;
        /// <summary>
        /// References with an index below this may be read only inside an aggregate.
        /// </summary>
        private readonly int _aggregateOnlyColumns;
        private readonly IReadOnlyDictionary<string, ReportValueType>? _variables;
        private readonly ReportLookupCatalog? _lookups;
        private int _position;
        /// <summary>
        /// Counts the nested primaries currently being parsed, for the 32-level limit.
        /// </summary>
        private int _depth;

        /// <summary>
        /// maximum defaults to 512 characters, and TextTemplate raises it to 4096.
        /// </summary>
        public Parser(string expression, IReadOnlyDictionary<string, (int Index, ReportValueType Type)> columns, bool valueFunctions = false, int aggregateColumns = 0, bool logical = false, int aggregateOnlyColumns = 0, IReadOnlyDictionary<string, ReportValueType>? variables = null, int maximum = 512, ReportLookupCatalog? lookups = null)
        {
            if (string.IsNullOrWhiteSpace(expression) || expression.Length > maximum)
                throw new InvalidDataException($"İfade 1–{maximum} karakter içermeli.");
            try
            {
                // Characters outside the XML character set are refused, so the expression can be
                // stored in XML.
                XmlConvert.VerifyXmlChars(expression);
            }
            catch (XmlException issue)
            {
                throw new InvalidDataException("İfade XML'de saklanamayan karakter içeriyor.", issue);
            }
            _expression = expression;
            _columns = columns;
            _valueFunctions = valueFunctions;
            _logical = logical;
            _aggregateColumns = aggregateColumns;
            _aggregateOnlyColumns = aggregateOnlyColumns;
            _variables = variables;
            _lookups = lookups;
        }

        /// <summary>Aggregate, logical, special, lookup and library calls. NOT receives a condition's own greedy
        /// grammar rather than a single operand: `NOT A=1 AND B=2` negates the whole test.</summary>
        private Operand? LibraryCall()
        {
            // The one-column aggregate forms exist only where value functions are on.
            if (_valueFunctions)
            {
                if (TakeCall("AVG")) return AggregateValue(ReportAggregateFunction.Average);
                if (TakeCall("COUNT")) return AggregateValue(ReportAggregateFunction.Count);
                // MIN and MAX followed by a `[column]` and `)` are the aggregate; anything else is the library
                // function that takes several numbers.
                if (TakeAggregateCall("MIN")) return AggregateValue(ReportAggregateFunction.Minimum);
                if (TakeAggregateCall("MAX")) return AggregateValue(ReportAggregateFunction.Maximum);
            }
            if (TakeCall("NOT"))
            {
                Operand inner = Or();
                // The negated body must be Boolean or of unknown type.
                if (inner.Type is not (null or ReportValueType.Boolean)) throw Error("NOT mantıksal bir koşul gerektirir.");
                Expect(")");
                // A non-Boolean result such as null stays null instead of becoming true.
                return new(ReportValueType.Boolean, row => inner.Evaluate(row) is bool value ? !value : null);
            }
            if (TakeCall("COALESCE")) return Coalesce();
            if (SpecialCall() is { } special) return special;
            if (LookupCall() is { } found) return found;
            // The order of attempts decides which parser owns a name: COALESCE, then the special
            // calls, then lookups, then the base table followed by MoreFunctions.Library, stopping
            // at the first TakeCall that matches. TakeCall needs '(' right after the name, so LOG
            // does not claim 'LOG10('.
            return Library.Concat(ReportExpressions.MoreFunctions.Library)
                .FirstOrDefault(function => TakeCall(function.Name)) is { } function ? Call(function) : null;
        }

        /// <summary>Whether the call heads the one-column aggregate rather than the library function of the same
        /// name: a single bracketed column followed by `)` is the aggregate; otherwise the position is restored.</summary>
        private bool TakeAggregateCall(string name)
        {
            // Saves the start so that a failed match can be fully undone.
            int start = _position;
            if (!TakeCall(name)) return false;
            int afterOpen = _position;
            SkipSpace();
            // Looks ahead for exactly '[column]' followed by ')'. MIN([Amount]) is therefore the
            // aggregate, while MIN([Amount], 5) or MIN(3, 4) is the library function. On success
            // the cursor returns to just after '(' so that AggregateValue reads the column itself.
            if (_position < _expression.Length && _expression[_position] == '[')
            {
                _position++;
                Quoted(']');
                bool column = Take(")");
                _position = afterOpen;
                if (column) return true;
            }
            _position = start;
            return false;
        }

        /// <summary>First non-empty value. Every candidate has to share the result type; candidates after the first
        /// non-empty one are not evaluated.</summary>
        private Operand Coalesce()
        {
            // Candidates are parsed as arithmetic expressions, so a condition needs its own
            // parentheses.
            List<Operand> candidates = [Sum()];
            while (Take(",")) candidates.Add(Sum());
            Expect(")");
            if (candidates.Count < 2) throw Error("COALESCE en az 2 değer ister.");
            // Only known types count, so COALESCE([Name], NULL, 'none') has the single type Text,
            // while mixing Text and Number fails.
            ReportValueType?[] distinct = [.. candidates.Select(candidate => candidate.Type).Where(type => type is not null).Distinct()];
            if (distinct.Length > 1) throw Error("COALESCE değerleri aynı türde olmalı.");
            // The result type is that single known type, or unknown when every candidate is NULL.
            return new(distinct.SingleOrDefault(), row =>
            {
                // Picks the first candidate whose raw text is not null. When all are null it uses
                // the last one, which yields its own null. The same search runs again inside Raw
                // and Formatted.
                Operand candidate = candidates.FirstOrDefault(candidate => RawValue(candidate, row) is not null) ?? candidates[^1];
                return candidate.Evaluate(row);
            }, row => RawValue(candidates.FirstOrDefault(candidate => RawValue(candidate, row) is not null) ?? candidates[^1], row), (row, format) => Render(candidates.FirstOrDefault(candidate => RawValue(candidate, row) is not null) ?? candidates[^1], row, format));
        }

        private Operand Call(Function function)
        {
            // Arguments are arithmetic expressions. One more than Arguments.Length fails on the
            // comma that would exceed it, such as a ninth value for MIN.
            List<Operand> arguments = [Sum()];
            while (Take(","))
            {
                if (arguments.Count == function.Arguments.Length) throw Error($"{function.Name} en fazla {function.Arguments.Length} değer alır.");
                arguments.Add(Sum());
            }
            Expect(")");
            // MIN(5) fails here because MIN requires two values.
            if (arguments.Count < function.Required) throw Error($"{function.Name} en az {function.Required} değer ister.");
            // Kinds are checked position by position. An argument of unknown type is accepted here
            // and must then convert at run time.
            for (int index = 0; index < arguments.Count; index++) RequireKind(arguments[index], function.Arguments[index], function.Name);
            return new(function.Result, row =>
            {
                // Any null argument makes the whole call null without running the function, so
                // ABS(NULL), or LEFT([Name], 3) on an empty Name, yields null.
                object?[] values = new object?[arguments.Count];
                for (int index = 0; index < values.Length; index++)
                    if ((values[index] = Argument(arguments[index], function.Arguments[index], row)) is null) return null;
                try
                {
                    // The null-forgiving operator only tells the compiler the array holds no
                    // nulls, which the loop above has already ensured.
                    object? value = function.Run(values!);
                    // DateTime results become yyyy-MM-dd text, the form dates travel in. Text
                    // longer than MaxTextResult is refused.
                    return value is DateTime date ? date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : value is string text && text.Length > MaxTextResult ? throw TooLong() : value;
                }
                catch (Exception issue) when (issue is ArgumentException or OverflowException or FormatException or DivideByZeroException)
                {
                    // Range failures from .NET surface as an InvalidDataException naming the
                    // function. For example, MAKEDATE(2023, 2, 30) makes new DateTime throw
                    // ArgumentOutOfRangeException. Exception types not listed in the filter pass
                    // through unchanged.
                    throw new InvalidDataException(function.Name + " sonucu geçerli aralık dışında.", issue);
                }
            });
        }

        /// <summary>Checks an argument's type against the kind the function expects while parsing; an argument of
        /// unknown type passes.</summary>
        private void RequireKind(Operand operand, Kind kind, string function)
        {
            // The last arm is Moment, which accepts only DateTime or an unknown type.
            bool ok = kind switch
            {
                Kind.Number => operand.Type is null or ReportValueType.Number,
                Kind.Text => operand.Type is null or ReportValueType.Text,
                Kind.Date => operand.Type is null or ReportValueType.Date or ReportValueType.DateTime,
                _ => operand.Type is null or ReportValueType.DateTime,
            };
            if (!ok) throw Error(function + " " + (kind switch { Kind.Number => "sayısal", Kind.Text => "metin", Kind.Date => "tarih", _ => "tarih ve saat" }) + " değeri gerektirir.");
        }

        /// <summary>
        /// Numbers and text pass through as evaluated. Dates are read from raw text with
        /// ReportDates.Date, so a date column's stored string becomes a DateTime, null stays null,
        /// and unreadable text is an error.
        /// </summary>
        private static object? Argument(Operand operand, Kind kind, Evaluation row) => kind switch
        {
            Kind.Number or Kind.Text => operand.Evaluate(row),
            _ => RawValue(operand, row) is not { } text
                ? null
                : ReportDates.Date(text) is { } date ? date : throw new InvalidDataException("İfadede geçersiz tarih değeri.")
        };

        private Operand? LookupCall()
        {
            // TakeCall consumes the first lookup name that is followed by '('.
            string? called = ReportLookupFunctions.Names.FirstOrDefault(TakeCall);
            if (called is null) return null;
            // Without a catalog the call is refused while parsing, so Condition and Calculations,
            // which pass none, reject lookups.
            if (_lookups is null) throw Error(called + " yalnızca metin ifadelerinde, değişken formüllerinde ve tablo hücresi formüllerinde kullanılabilir.");
            return called == "LOOKUP" ? Lookup() : ConditionalLookup(called);
        }

        /// <summary>
        /// Parses LOOKUP('source', 'key column', key, 'value column'[, fallback]). The source and
        /// column names must be quoted literals, while the key and the fallback are expressions.
        /// </summary>
        private Operand Lookup()
        {
            ReportDataSource source = LookupSource("LOOKUP");
            Expect(",");
            (int keyIndex, ReportColumnDefinition keyColumn) = LookupColumn("LOOKUP", source, "anahtar alanı");
            Expect(",");
            Operand key = Sum();
            // An unknown key type passes. Otherwise the key must match the key column's type, with
            // Date and DateTime counted as one kind.
            if (key.Type is { } keyType && !SameKind(keyType, keyColumn.Type)) throw Error($"LOOKUP anahtarı '{keyColumn.Name}' alanıyla aynı türde ({keyColumn.Type}) olmalı.");
            Expect(",");
            (int valueIndex, ReportColumnDefinition valueColumn) = LookupColumn("LOOKUP", source, "değer alanı");
            Operand? fallback = null;
            if (Take(","))
            {
                fallback = Sum();
                if (fallback.Type is { } fallbackType && !SameKind(fallbackType, valueColumn.Type)) throw Error($"LOOKUP bulunamazsa dönecek değer '{valueColumn.Name}' alanıyla aynı türde ({valueColumn.Type}) olmalı.");
            }
            Expect(")");
            string sourceId = source.Id;
            ReportValueType type = valueColumn.Type;
            ReportValueType matchType = keyColumn.Type;
            // Evaluate parses the stored text into the value column's type, and Raw returns that
            // stored text itself.
            return new(type, row => Stored(row) is { } text ? ReadField(text, type) : null, Stored);

            // Calls Find with the source id, key column index, key type, the key's raw text and
            // the value column index. The fallback applies only when Find reports no match, so a
            // match whose stored value is empty stays null.
            string? Stored(Evaluation row)
            {
                (bool found, string? stored) = Runtime(row, "LOOKUP").Find(sourceId, keyIndex, matchType, RawValue(key, row), valueIndex);
                return !found && fallback is not null ? RawValue(fallback, row) : stored;
            }
        }

        /// <summary>COUNTIF, SUMIF and AVERAGEIF over another data source: the filter is compiled once against that
        /// source, and up to three key values reach it as `@key1`..`@key3`.</summary>
        private Operand ConditionalLookup(string name)
        {
            // The syntax is COUNTIF('source', 'filter'[, key1..key3]). SUMIF and AVERAGEIF add a
            // numeric 'value column' before the filter.
            ReportDataSource source = LookupSource(name);
            Expect(",");
            // -1 marks COUNTIF, which reads no value column.
            int valueIndex = -1;
            if (name != "COUNTIF")
            {
                (int found, ReportColumnDefinition column) = LookupColumn(name, source, "değer alanı");
                if (column.Type != ReportValueType.Number) throw Error(name + " için '" + column.Name + "' alanı sayısal olmalı.");
                valueIndex = found;
                Expect(",");
            }
            // The filter is quoted text that LookupFilter compiles against the other source, not
            // against the current row.
            string filter = LookupText(name, "süzgeç ifadesi");
            List<Operand> keys = [];
            // A fourth key fails on its comma.
            while (Take(","))
            {
                if (keys.Count == 3) throw Error($"{name} en fazla {3} anahtar değeri alır.");
                keys.Add(Sum());
            }
            Expect(")");
            var site = new ReportLookupSite(source.Id, LookupFilter(name, source, filter, keys), valueIndex, source.Columns.Length);
            // COUNTIF returns the matched count and SUMIF the sum. The remaining name returns the
            // sum divided by the number of counted values, or null when none were counted, so a
            // sum of 30 over 4 values gives 7.5.
            return name switch
            {
                "COUNTIF" => new(ReportValueType.Number, row => (decimal)Totals(row).Matched),
                "SUMIF" => new(ReportValueType.Number, row => Totals(row).Sum),
                _ => new(ReportValueType.Number, row => Totals(row) is { Counted: > 0 } totals ? totals.Sum / totals.Counted : null),
            };

            // Evaluates the keys against the current row as raw text and passes them to Scan.
            // Runtime fails when no lookup data came with the evaluation.
            ReportLookupSet.Totals Totals(Evaluation row) => Runtime(row, name).Scan(site, [.. keys.Select(key => RawValue(key, row))]);
        }

        /// <summary>The filter sees the source's columns, the report parameters and the passed keys as
        /// `@key1`..`@key3`; a key that clashes with a parameter name is refused.</summary>
        private Func<Evaluation, bool> LookupFilter(string function, ReportDataSource source, string text, List<Operand> keys)
        {
            // References for the filter put the source's columns first, then the catalog's
            // parameters, then the keys at columns + parameters + i. The value array the filter
            // runs on must therefore carry the keys after the parameters. A source with 4 columns
            // and 2 parameters puts '@key1' at index 6.
            Dictionary<string, (int Index, ReportValueType Type)> references = References(source.Columns, _lookups!.Parameters);
            for (int index = 0; index < keys.Count; index++)
            {
                string key = $"@key{index + 1}";
                // A parameter named 'key1' already occupies '@key1' through References, so the
                // clash is refused.
                if (references.ContainsKey(key)) throw Error(function + " anahtarı " + key + ", aynı adlı bir rapor parametresiyle çakışıyor.");
                // A key of unknown type is registered with the default value of ReportValueType.
                references[key] = (source.Columns.Length + _lookups.Parameters.Length + index, keys[index].Type.GetValueOrDefault());
            }
            try
            {
                // The nested parser gets conditions only: no value functions, no aggregates and no
                // lookups.
                Parser parser = new(text, references, logical: true);
                Func<Evaluation, bool> compiled = parser.Predicate();
                parser.End();
                return compiled;
            }
            catch (InvalidDataException issue) { throw Error(function + " süzgeci geçersiz: " + issue.Message); }
        }

        /// <summary>
        /// Requires a single-quoted literal, read with Quoted so that '' stands for one quote.
        /// </summary>
        private string LookupText(string function, string what) => !Take("'") ? throw Error(function + " için " + what + " tek tırnaklı metin olarak yazılmalı.") : Quoted('\'');

        private ReportDataSource LookupSource(string function)
        {
            string id = LookupText(function, "veri kaynağı kimliği");
            return _lookups!.Sources.TryGetValue(id, out var source) ? source : throw Error(function + " için '" + id + "' veri kaynağı rapor tanımında yok.");
        }

        /// <summary>Resolves a column by name to its position in its own source.</summary>
        private (int Index, ReportColumnDefinition Column) LookupColumn(string function, ReportDataSource source, string what)
        {
            // Matches the column name by ordinal equality and takes the first match.
            string name = LookupText(function, what);
            int index = Array.FindIndex(source.Columns, column => column.Name == name);
            return index < 0
                ? throw Error($"{function} için '{source.Id}' kaynağında '{name}' alanı yok.")
                : (index, source.Columns[index]);
        }

        /// <summary>Equal types match, and a date matches a date and time.</summary>
        private static bool SameKind(ReportValueType left, ReportValueType right) =>
            left == right || left is ReportValueType.Date or ReportValueType.DateTime && right is ReportValueType.Date or ReportValueType.DateTime;

        /// <summary>The loaded lookup data travels with the evaluation; without it the call fails.</summary>
        private static ReportLookupSet Runtime(Evaluation row, string function) => row.Lookups ?? throw new InvalidDataException(function + " bu bağlamda çalıştırılamaz: veri kaynakları yüklenmedi.");

        /// <summary>
        /// Same as Or, so a value formula may also be a condition with a Boolean result.
        /// </summary>
        public Operand Value() => Or();

        /// <summary>
        /// Wraps the whole expression in Boolean, which fails when its type is not Boolean.
        /// </summary>
        public Func<Evaluation, bool> Predicate() => Boolean(Or());

        /// <summary>`a OR b`: the right side is evaluated only when the left one is false.</summary>
        private Operand Or()
        {
            // Left-associative, so A OR B OR C builds (A OR B) OR C, and each wrapper is traced
            // from the start of A.
            int start = _position;
            Operand left = And();
            while (TakeKeyword("OR"))
            {
                Func<Evaluation, bool> first = Boolean(left);
                int right = _position;
                Func<Evaluation, bool> second = Boolean(And());
                // The skipped step covers the right operand's text, from its first character up to
                // the current cursor.
                ReportFormulaStep skipped = Step(right, null, ReportValueType.Boolean, "Atlandı");
                left = Trace(new(ReportValueType.Boolean, row =>
                {
                    if (!first(row)) return second(row);
                    row.Trace?.Invoke(skipped);
                    return true;
                }), start);
            }
            return left;
        }

        /// <summary>`a AND b` and `a AND b AND c` evaluated in the source order; the right side only when the left
        /// one is true.</summary>
        private Operand And()
        {
            // AND binds tighter than OR because Or calls And for each operand, so A OR B AND C
            // means A OR (B AND C).
            int start = _position;
            Operand left = Comparison();
            while (TakeKeyword("AND"))
            {
                Func<Evaluation, bool> first = Boolean(left);
                int right = _position;
                Func<Evaluation, bool> second = Boolean(Comparison());
                // The skipped side still reports a trace step, so a short circuit does not read as a step that never ran.
                ReportFormulaStep skipped = Step(right, null, ReportValueType.Boolean, "Atlandı");
                left = Trace(new(ReportValueType.Boolean, row =>
                {
                    if (first(row)) return second(row);
                    row.Trace?.Invoke(skipped);
                    return false;
                }), start);
            }
            return left;
        }

        /// <summary>`a <op> b` or `a IS [NOT] NULL`, both two-valued.</summary>
        private Operand Comparison()
        {
            // Allows at most one comparison at this level. After it returns, a second operator, as
            // in 'A = B = C', is left for the caller, where End or Expect rejects it.
            int start = _position;
            Operand left = Sum();
            // Two-character operators are tried first so that '>=' is not read as '>' followed by
            // '='.
            foreach (string operation in new[] { ">=", "<=", "<>", "=", ">", "<" })
                if (Take(operation)) { Func<Evaluation, bool> compare = Compare(left, operation, Sum()); return Trace(new(ReportValueType.Boolean, row => compare(row)), start); }
            // IS NULL tests the raw text for null only, so an empty string is not null.
            if (TakeKeyword("IS"))
            {
                bool negate = TakeKeyword("NOT");
                if (!TakeKeyword("NULL")) throw Error("'NULL' bekleniyor.");
                // Comparing against negate flips the result, so IS NULL is true for null and IS
                // NOT NULL is true for non-null.
                return Trace(new(ReportValueType.Boolean, row => (RawValue(left, row) is null) != negate), start);
            }
            return left;
        }

        /// <summary>
        /// Requires a Boolean type at parse time, so NULL or a number on its own is refused. At run
        /// time a null value counts as false.
        /// </summary>
        private Func<Evaluation, bool> Boolean(Operand operand) => operand.Type == ReportValueType.Boolean ? row => operand.Evaluate(row) is true : throw Error("Bir karşılaştırma işleci kullanın (=, <>, <, <=, >, >=).");

        /// <summary>`IIF(condition, then, else)` evaluates only the chosen branch, so data from an unselected branch
        /// cannot fail the report. Branches of different types yield text.</summary>
        private Operand ConditionalValue()
        {
            // The test is a full condition that may use AND and OR.
            Func<Evaluation, bool> test = Predicate();
            Expect(",");
            int first = _position;
            Operand yes = Sum();
            // Each branch's skip step is prepared at parse time from that branch's own text span.
            ReportFormulaStep skipYes = Step(first, null, yes.Type, "Atlandı");
            Expect(",");
            int second = _position;
            Operand no = Sum();
            ReportFormulaStep skipNo = Step(second, null, no.Type, "Atlandı");
            Expect(")");
            // When the two known types differ, the Text result renders whichever branch is chosen
            // in General format. Otherwise the result keeps the known type and passes Raw and
            // Formatted through from the chosen branch.
            return yes.Type is { } type && no.Type is { } other && type != other
                ? new(ReportValueType.Text, row => Render(Choose(row), row))
                : new(yes.Type ?? no.Type, row => Choose(row).Evaluate(row), row => RawValue(Choose(row), row), (row, format) => Render(Choose(row), row, format));

            // Runs the test again inside each of Evaluate, Raw and Formatted, every time one of
            // them is called.
            Operand Choose(Evaluation row)
            {
                // The branch not taken is not evaluated; its trace step reports it as skipped.
                bool chosen = test(row);
                row.Trace?.Invoke(chosen ? skipNo : skipYes);
                return chosen ? yes : no;
            }
        }

        /// <summary>
        /// Takes the text from start to the cursor, trimmed, together with a 1-based start
        /// position.
        /// </summary>
        private ReportFormulaStep Step(int start, string? value, ReportValueType? type, string state) =>
            new(_expression[start.._position].Trim(), value, type, state, start + 1);

        /// <summary>Wraps an operand so that, when a trace is requested, each evaluation reports its source text, its
        /// value or its error.</summary>
        private Operand Trace(Operand operand, int start)
        {
            // The step is built once while parsing, and each run fills in its value.
            ReportFormulaStep step = Step(start, null, operand.Type, "Hesaplandı");
            Func<Evaluation, string?>? raw = operand.Raw;
            Func<Evaluation, ReportTextFormat, string?>? formatted = operand.Formatted;
            // Replaces each delegate with a traced one. Raw and Formatted stay null when the
            // operand had none, so RawValue and Render still use their fallbacks.
            return operand with
            {
                Evaluate = row => Traced(row, operand.Evaluate, ValueText),
                Raw = raw is null ? null : row => Traced(row, raw, value => value),
                Formatted = formatted is null ? null : (row, format) => Traced(row, evaluation => formatted(evaluation, format), value => value),
            };

            T Traced<T>(Evaluation row, Func<Evaluation, T> run, Func<T, string?> render)
            {
                // Without a trace sink the delegate runs directly, with no extra work.
                if (row.Trace is not { } trace) return run(row);
                try
                {
                    T value = run(row);
                    // A successful run reports the step with its rendered value and then returns
                    // the value.
                    trace(step with { Value = render(value) });
                    return value;
                }
                catch (InvalidDataException issue)
                {
                    // A failed run reports the step with state 'Hata' and the message, then
                    // rethrows, so the caller still sees the failure.
                    trace(step with { State = "Hata", Value = issue.Message });
                    throw;
                }
            }
        }

        /// <summary>
        /// FORMAT(value, 'FormatName'), where the name must match a ReportTextFormat member.
        /// </summary>
        private Operand FormattedValue()
        {
            Operand value = Sum();
            Expect(",");
            Expect("'");
            string formatName = Quoted('\'');
            // Enum.TryParse also accepts numbers and comma-separated lists. Comparing the text
            // with Enum.GetName of the result, ignoring case, leaves only real member names, so
            // 'General' or 'general' pass and '0' fails.
            if (!Enum.TryParse(formatName, true, out ReportTextFormat format) || !string.Equals(Enum.GetName(format), formatName, StringComparison.OrdinalIgnoreCase)) throw Error("'" + formatName + "' sayı veya tarih biçimi bulunamadı.");
            // The format must also suit the value's type, as ReportDefinitionValidation decides.
            ReportDefinitionValidation.ValidateFormat(format, value.Type);
            Expect(")");
            return new(ReportValueType.Text, row => Render(value, row, format));
        }

        /// <summary>
        /// The first argument is parsed before the branch is known, so every scalar call starts
        /// with a value.
        /// </summary>
        private Operand ScalarCall(string name)
        {
            Operand first = Sum();
            // CONCAT takes exactly two values and joins their General-format renderings, so
            // numbers and dates appear as formatted text.
            if (name == "CONCAT")
            {
                Expect(",");
                Operand second = Sum();
                Expect(")");
                return new(ReportValueType.Text, row =>
                {
                    string left = Render(first, row)!;
                    string right = Render(second, row)!;
                    // The long sum avoids int overflow before the comparison with MaxTextResult.
                    if ((long)left.Length + right.Length > MaxTextResult) throw TooLong();
                    return left + right;
                });
            }
            // Text-only functions, where null input gives null. UPPER and LOWER use the report
            // locale, so under a Turkish culture 'i' becomes 'İ'. LEN counts text elements.
            if (name is "TRIM" or "UPPER" or "LOWER" or "LEN")
            {
                if (first.Type is not (null or ReportValueType.Text)) throw Error(name + " metin değeri gerektirir.");
                Expect(")");
                return new(name == "LEN" ? ReportValueType.Number : ReportValueType.Text, row =>
                {
                    if (first.Evaluate(row) is not string text) return null;
                    return name switch
                    {
                        "TRIM" => text.Trim(),
                        "UPPER" => text.ToUpper(Locale),
                        "LOWER" => text.ToLower(Locale),
                        _ => (decimal)Length(text),
                    };
                });
            }
            // The remaining names all take a date as their first argument.
            RequireDate(first, name);
            if (name is "ADDDAYS" or "DATEDIFF")
            {
                Expect(",");
                Operand second = Sum();
                string? unit = null;
                // DATEDIFF accepts a quoted unit as a third argument, which is lowercased and
                // checked against the list in ReportDateFunctions.
                if (name == "DATEDIFF" && Take(","))
                {
                    Expect("'");
                    unit = Quoted('\'').ToLowerInvariant();
                    if (!ReportDateFunctions.IsUnit(unit)) throw Error("DATEDIFF birimi " + string.Join(", ", ReportDateFunctions.Units) + " değerlerinden biri olmalı.");
                }
                Expect(")");
                if (name == "ADDDAYS")
                {
                    // ADDDAYS needs a number of days as its second argument.
                    RequireNumber(second);
                    return new(ReportValueType.Date, row =>
                    {
                        // A null date or a null day count yields null.
                        if (CalendarDate(first, row) is not { } date || second.Evaluate(row) is not decimal days) return null;
                        // 3652058 is the widest span of days a DateOnly can hold, so the int cast
                        // cannot overflow. A fraction such as 1.5 is refused.
                        if (days != decimal.Truncate(days) || days < -3652058 || days > 3652058) throw new InvalidDataException("ADDDAYS geçerli aralıkta bir tam gün sayısı gerektirir.");
                        try
                        {
                            // The result is date-only text in yyyy-MM-dd form. Stepping past the
                            // calendar range throws ArgumentOutOfRangeException, which is caught
                            // below.
                            return date.AddDays((int)days).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                        }
                        catch (ArgumentOutOfRangeException issue)
                        {
                            throw new InvalidDataException("ADDDAYS sonucu tarih aralığı dışında.", issue);
                        }
                    });
                }
                // DATEDIFF's second argument must be a date too.
                RequireDate(second, name);
                // With a unit, both full instants, time included, go to
                // ReportDateFunctions.Difference.
                if (unit is not null)
                    return new(ReportValueType.Number, row =>
                    {
                        if (RawValue(first, row) is not { } start || RawValue(second, row) is not { } end) return null;
                        return ReportDateFunctions.Difference(Instant(start), Instant(end), unit);
                    });
                // Without a unit the result is whole calendar days, end minus start, ignoring the
                // time. From 2024-01-01 to 2024-03-01 that is 31 + 29 = 60, and swapping the two
                // dates gives -60.
                return new(ReportValueType.Number, row =>
                {
                    if (CalendarDate(first, row) is not { } start || CalendarDate(second, row) is not { } end) return null;
                    return (decimal)(end.DayNumber - start.DayNumber);
                });
            }
            Expect(")");
            // YEAR, MONTH and DAY read the calendar date, and a null date gives null.
            return new(ReportValueType.Number, row =>
            {
                if (CalendarDate(first, row) is not { } date) return null;
                return name switch { "YEAR" => (decimal)date.Year, "MONTH" => date.Month, _ => date.Day };
            });
        }

        private void RequireDate(Operand operand, string function)
        {
            if (operand.Type is not (null or ReportValueType.Date or ReportValueType.DateTime)) throw Error(function + " tarih değeri gerektirir.");
        }

        /// <summary>
        /// Reads the raw text as a date and keeps only the calendar day. Unreadable text is an
        /// error, not null.
        /// </summary>
        private static DateOnly? CalendarDate(Operand operand, Evaluation row)
        {
            if (RawValue(operand, row) is not { } text) return null;
            return ReportDates.Date(text) is { } date ? DateOnly.FromDateTime(date) : throw new InvalidDataException("İfadede geçersiz tarih değeri.");
        }

        /// <summary>Reads up to the closing delimiter; a doubled delimiter is a literal one, so `[Alan]]Adı]` names
        /// `Alan]Adı` and `''` inside text is a quote.</summary>
        private string Quoted(char delimiter)
        {
            // Starts just after the opening delimiter and leaves the cursor just after the closing
            // one.
            StringBuilder value = new();
            while (_position < _expression.Length)
            {
                char character = _expression[_position++];
                if (character == delimiter)
                {
                    // A delimiter ends the text unless another delimiter follows immediately.
                    if (_position == _expression.Length || _expression[_position] != delimiter) return value.ToString();
                    _position++;
                }
                // For a doubled delimiter, this appends one copy after skipping the second.
                value.Append(character);
            }
            // Reaching the end without a closing delimiter is an error.
            throw Error("Alan veya metin ifadesi açık kaldı.");
        }

        /// <summary>Splits interpolated text into literal parts and bracketed references or calls, which are read on
        /// every evaluation.</summary>
        public Func<Evaluation, string?> Template()
        {
            // Each part renders its share of the output, and runs of literal text become constant
            // parts.
            List<Func<Evaluation, string>> parts = [];
            StringBuilder literal = new();
            while (_position < _expression.Length)
            {
                char character = _expression[_position++];
                // A doubled bracket is a literal bracket.
                if (character is '[' or ']' && _position < _expression.Length && _expression[_position] == character) { _position++; literal.Append(character); continue; }
                // A lone ']' falls through to the literal text; only '[' opens a part.
                if (character == '[')
                {
                    FlushLiteral();
                    // A bracket opens a call when a known function name follows, otherwise a column or variable reference.
                    bool functionCall = CallNames.Any(StartsCall);
                    // The trace for a reference starts at the '[' itself.
                    int subject = _position - 1;
                    // A call is parsed with Sum and must be followed by ']'. A reference reads its
                    // name and the closing ']' in a single Quoted call. This way both '[Name]' and
                    // '[LEN([Name])]' close correctly.
                    Operand part = functionCall ? Sum() : Trace(Reference(), subject);
                    if (functionCall) Expect("]");
                    // Every part renders in General format.
                    parts.Add(row => Render(part, row)!);
                    continue;
                }
                literal.Append(character);
            }
            FlushLiteral();
            // The output is rebuilt on each evaluation and checked against MaxTextResult after
            // every part.
            return row =>
            {
                StringBuilder text = new();
                foreach (Func<Evaluation, string> part in parts)
                {
                    text.Append(part(row));
                    if (text.Length > MaxTextResult) throw new InvalidDataException("Metin ifadesinin sonucu 100.000 karakteri aşamaz.");
                }
                return text.ToString();
            };

            // Captures the collected literal as a string before the builder is cleared, so each
            // part keeps its own text.
            void FlushLiteral()
            {
                if (literal.Length == 0) return;
                string text = literal.ToString();
                parts.Add(_ => text);
                literal.Clear();
            }
        }

        /// <summary>
        /// Left-associative: 10 - 3 - 2 parses as (10 - 3) - 2 = 5, and each result is traced from
        /// the start of the chain.
        /// </summary>
        public Operand Sum()
        {
            int start = _position;
            Operand value = Product();
            while (true)
            {
                if (Take("+")) value = Trace(Arithmetic(value, Product(), (a, b) => a + b), start);
                else if (Take("-")) value = Trace(Arithmetic(value, Product(), (a, b) => a - b), start);
                else return value;
            }
        }

        /// <summary>
        /// Multiplication and division bind tighter than + and - because Sum calls Product for each
        /// term, so 2 + 3 * 4 is 14. A zero divisor becomes an error in Arithmetic.
        /// </summary>
        private Operand Product()
        {
            int start = _position;
            Operand value = Primary();
            while (true)
            {
                if (Take("*")) value = Trace(Arithmetic(value, Primary(), (a, b) => a * b), start);
                else if (Take("/")) value = Trace(Arithmetic(value, Primary(), (a, b) => a / b), start);
                else return value;
            }
        }

        /// <summary>
        /// Whitespace is skipped before the start is recorded, so a trace step begins at the token.
        /// </summary>
        private Operand Primary()
        {
            SkipSpace();
            int start = _position;
            return Trace(PrimaryValue(), start);
        }

        private Operand PrimaryValue()
        {
            // Every primary, including each level of parentheses and each unary sign, counts
            // toward the 32-level limit. The finally block releases the level however parsing
            // ends.
            if (++_depth > MaxCalculatedColumns) throw Error("İfade en fazla 32 iç içe işlem içerebilir.");
            try
            {
                // Unary signs become 0 − x and 0 + x, so they accept numbers only; -5 evaluates as
                // 0 − 5.
                if (Take("-")) return Arithmetic(new(ReportValueType.Number, _ => 0m), Primary(), (a, b) => a - b);
                if (Take("+")) return Arithmetic(new(ReportValueType.Number, _ => 0m), Primary(), (a, b) => a + b);
                // Parentheses hold a full condition where conditions are allowed, and arithmetic
                // only otherwise.
                if (Take("(")) { Operand value = _logical ? Or() : Sum(); Expect(")"); return value; }
                if (Take("[")) return Reference();
                // A quoted literal, in which '' stands for one quote.
                if (Take("'")) { string literal = Quoted('\''); return new(ReportValueType.Text, _ => literal); }
                // NULL has no type, so it passes type checks and evaluates to null.
                if (TakeKeyword("NULL")) return new(null, _ => null);
                if (TakeKeyword("TRUE")) return new(ReportValueType.Boolean, _ => true);
                if (TakeKeyword("FALSE")) return new(ReportValueType.Boolean, _ => false);
                // DATE('2024-02-29') is checked strictly against yyyy-MM-dd and kept as that text,
                // so '2023-02-29' or '2024-2-1' fail.
                if (_logical && TakeCall("DATE"))
                {
                    Expect("'");
                    string date = Quoted('\'');
                    if (!DateOnly.TryParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
                        throw Error("DATE geçerli bir YYYY-AA-GG tarihi gerektirir.");
                    Expect(")");
                    return new(ReportValueType.Date, _ => date);
                }
                if (_logical && TakeCall("ISBLANK"))
                {
                    Operand value = Sum();
                    Expect(")");
                    // True for null, empty or whitespace-only raw text.
                    return new(ReportValueType.Boolean, row => string.IsNullOrWhiteSpace(RawValue(value, row)));
                }
                if (_valueFunctions && TakeCall("IIF")) return ConditionalValue();
                if (_valueFunctions && TakeCall("FORMAT")) return FormattedValue();
                if (_valueFunctions && TakeCall("SUM")) return AggregateValue(ReportAggregateFunction.Sum);
                if (_valueFunctions && TakeCall("COUNTROWS")) return AggregateValue(ReportAggregateFunction.CountRows);
                // FirstOrDefault returns a default tuple with a null Call when nothing matched,
                // and the pattern rejects that tuple.
                if (_valueFunctions && ReportExpressions.StatisticCalls.FirstOrDefault(candidate => TakeCall(candidate.Call)) is { Call: not null } statistic) return AggregateValue(statistic.Function);
                // TRIM, LEN, the date parts and the other ScalarCalls go to ScalarCall.
                if (_logical && ReportExpressions.ScalarCalls.FirstOrDefault(TakeCall) is { } scalar) return ScalarCall(scalar);
                // Tried only when nothing earlier claimed the call, so no library name can read as an aggregate here.
                if (_logical && LibraryCall() is { } library) return library;
                // With value functions on, ROUND is matched like any other call (any case, spaces
                // allowed before '('). Otherwise only the exact text 'ROUND(' is accepted.
                if (_valueFunctions ? TakeCall("ROUND") : Take("ROUND("))
                {
                    Operand value = Sum();
                    RequireNumber(value);
                    Expect(",");
                    // The digits must be a literal number, not an expression, so ROUND([Amount],
                    // 2) parses and ROUND([Amount], [N]) does not.
                    decimal digits = Number();
                    if (digits < 0 || digits > 10 || digits != decimal.Truncate(digits)) throw Error("ROUND basamak sayısı 0–10 arasında tamsayı olmalı.");
                    // An optional third argument names the tie rule; without it the method is "away".
                    string method = "away";
                    // An optional quoted method, lowercased and checked against
                    // ReportNumberFunctions.RoundMethods.
                    if (Take(","))
                    {
                        Expect("'");
                        method = Quoted('\'').ToLowerInvariant();
                        if (!ReportNumberFunctions.IsRoundMethod(method)) throw Error("ROUND yöntemi " + string.Join(", ", ReportNumberFunctions.RoundMethods) + " değerlerinden biri olmalı.");
                    }
                    Expect(")");
                    // A null value rounds to null.
                    return new(ReportValueType.Number, row => value.Evaluate(row) is decimal number ? ReportNumberFunctions.Round(number, (int)digits, method) : null);
                }
                // Anything else must be a numeric literal, and when it is not, the error asks for
                // a number, a [column] or an allowed expression.
                decimal numeric = Number();
                return new(ReportValueType.Number, _ => numeric);
            }
            finally
            {
                _depth--;
            }
        }

        /// <summary>`[name]` reads a column or parameter of the row, `[$name]` a variable in scope. A source column in
        /// a group or report formula may only be read inside an aggregate.</summary>
        private Operand Reference()
        {
            string content = Quoted(']');
            // '$name' is looked up among the variables first. If it is not there, it falls through
            // to the column map and its error message.
            if (content.StartsWith('$') && _variables is not null)
            {
                string name = content[1..];
                // The row must then carry a Variable callback, which receives the name without the
                // '$'.
                if (_variables.TryGetValue(name, out ReportValueType variableType))
                    return new(variableType, row => row.Variable!(name));
            }
            if (!_columns.TryGetValue(content, out (int Index, ReportValueType Type) column))
                throw Error(content.StartsWith('$') ? "'" + content + "' değişkeni bu kapsamda bulunamadı." : "'" + content + "' alanı bulunamadı veya henüz hesaplanmadı.");
            if (column.Index < _aggregateOnlyColumns) throw Error("'" + content + "' alanını grup veya rapor formülünde SUM içinde kullanın.");
            // Evaluate converts the stored text according to the reference's type, and Raw exposes
            // the stored text itself. A null cell is null in both.
            return new(column.Type, row => row.Values[column.Index] is { } text ? ReadField(text, column.Type) : null, row => row.Values[column.Index]);
        }

        /// <summary>An aggregate over one column of the band's data source: COUNT and DISTINCTCOUNT take any column,
        /// the others a numeric one, and PERCENTILE a percentage as well.</summary>
        private Operand AggregateValue(ReportAggregateFunction function)
        {
            const int maximumPercentile = 100;
            // Aggregates need aggregate columns, which neither Calculations nor Condition passes.
            if (_aggregateColumns == 0) throw Error("Özet işlevi için bandın grubuyla uyumlu bir veri kaynağı seçin.");
            string? column = null;
            decimal? percentile = null;
            // COUNTROWS takes no column and is written COUNTROWS().
            if (function != ReportAggregateFunction.CountRows)
            {
                string label = AggregateLabel(function);
                Expect("[");
                column = Quoted(']');
                // The other aggregates include FIRST, LAST and MODE, which also require a Number
                // column.
                bool numeric = function is not (ReportAggregateFunction.Count or ReportAggregateFunction.DistinctCount);
                // The column must also lie among the aggregate columns, so a parameter cannot be
                // aggregated.
                if (!_columns.TryGetValue(column, out var found) || found.Index >= _aggregateColumns || numeric && found.Type != ReportValueType.Number) throw Error($"{label} için veri kaynağından {(numeric ? "sayısal bir " : "")}alan seçin: '{column}'.");
                if (function == ReportAggregateFunction.Percentile)
                {
                    Expect(",");
                    // The percentage is a literal read by Number, which takes no sign, so only the
                    // upper bound needs a check: PERCENTILE([Amount], 90) passes and 120 fails.
                    percentile = Number();
                    if (percentile > maximumPercentile) throw Error("PERCENTILE yüzdesi 0 ile 100 arasında olmalı.");
                }
            }
            Expect(")");
            // Average and StdDev are divided by 1 written with 28 decimal places, which leaves the
            // value unchanged and alters only the decimal's scale. Formatted bypasses the number
            // and formats the aggregate result itself. The row must carry an Aggregate callback.
            return new(ReportValueType.Number, row => row.Aggregate!(function, column, percentile)?.Number is { } number ? function is ReportAggregateFunction.Average or ReportAggregateFunction.StdDev ? number / 1.0000000000000000000000000000m : number : null, Formatted: (row, format) => ReportDataContext.FormatAggregate(row.Aggregate!(function, column, percentile), format));
        }

        /// <summary>
        /// Checks for 'name(' without consuming it, and always restores the cursor.
        /// </summary>
        private bool StartsCall(string name)
        {
            int start = _position;
            bool found = TakeCall(name);
            _position = start;
            return found;
        }

        /// <summary>
        /// Name matching ignores case and needs '(' right after the name, with whitespace allowed.
        /// So 'sum (' counts, but 'SUMX(' or a bare 'SUM' does not. On failure the cursor returns
        /// to the start of the name.
        /// </summary>
        private bool TakeCall(string name)
        {
            SkipSpace();
            int start = _position;
            if (!_expression.AsSpan(start).StartsWith(name, StringComparison.OrdinalIgnoreCase)) return false;
            _position += name.Length;
            if (Take("(")) return true;
            _position = start;
            return false;
        }

        /// <summary>
        /// Leftover non-space text after a complete expression is an error.
        /// </summary>
        public void End()
        {
            SkipSpace();
            if (_position != _expression.Length) throw Error("Beklenmeyen ifade.");
        }

        /// <summary>
        /// Reads ASCII digits and dots only, with no sign, exponent or comma. '12.50' is read
        /// whole, while '1,5' stops at the comma.
        /// </summary>
        private decimal Number()
        {
            SkipSpace();
            int start = _position;
            while (_position < _expression.Length && (char.IsAsciiDigit(_expression[_position]) || _expression[_position] == '.')) _position++;
            if (start == _position) throw Error("Sayı, [Alan Adı] veya izinli bir ifade girin.");
            return ExactNumber(_expression[start.._position]);
        }

        private void Expect(string token)
        {
            if (!Take(token)) throw Error("'" + token + "' bekleniyor.");
        }

        /// <summary>
        /// An exact, case-sensitive token match after whitespace.
        /// </summary>
        private bool Take(string token)
        {
            SkipSpace();
            if (!_expression.AsSpan(_position).StartsWith(token, StringComparison.Ordinal)) return false;
            _position += token.Length;
            return true;
        }

        /// <summary>
        /// Case-insensitive, and the next character must not continue a word. So 'or' matches OR,
        /// 'ORDER' does not, and 'NULL_X' does not match NULL.
        /// </summary>
        private bool TakeKeyword(string token)
        {
            SkipSpace();
            int end = _position + token.Length;
            if (!_expression.AsSpan(_position).StartsWith(token, StringComparison.OrdinalIgnoreCase)
                || end < _expression.Length && (char.IsLetterOrDigit(_expression[end]) || _expression[end] == '_')) return false;
            _position = end;
            return true;
        }

        private void SkipSpace()
        {
            while (_position < _expression.Length && char.IsWhiteSpace(_expression[_position])) _position++;
        }

        /// <summary>
        /// Appends the 1-based cursor position to the message.
        /// </summary>
        private InvalidDataException Error(string message) => new($"{message} Konum {_position + 1}.");

        /// <summary>
        /// Both sides must be Number or of unknown type at parse time. At run time a null side
        /// makes the result null, as in [A] + NULL. Division by zero or overflow becomes
        /// InvalidDataException.
        /// </summary>
        private static Operand Arithmetic(Operand left, Operand right, Func<decimal, decimal, decimal> operation)
        {
            RequireNumber(left);
            RequireNumber(right);
            return new(ReportValueType.Number, row =>
            {
                if (left.Evaluate(row) is not decimal a || right.Evaluate(row) is not decimal b) return null;
                try
                {
                    return operation(a, b);
                }
                catch (DivideByZeroException issue)
                {
                    throw new InvalidDataException("İfadede sıfıra bölme oluştu.", issue);
                }
                catch (OverflowException issue)
                {
                    throw new InvalidDataException("İfade sonucu ondalık sayı aralığı dışında.", issue);
                }
            });
        }

        /// <summary>
        /// Converts stored text to its runtime value. Numbers go through ExactNumber, Booleans come
        /// only from exactly '1', 'true', '0' or 'false', and every other type, dates included,
        /// stays text.
        /// </summary>
        internal static object ReadField(string value, ReportValueType type) => type switch
        {
            ReportValueType.Number => ExactNumber(value),
            ReportValueType.Boolean => value is "1" or "true" ? true : value is "0" or "false" ? false : throw new InvalidDataException("İfadede geçersiz mantıksal alan değeri."),
            _ => value,
        };

        /// <summary>
        /// Each special call has its own parse method, and the first TakeCall that matches wins.
        /// </summary>
        private Operand? SpecialCall()
        {
            if (TakeCall("ISNULL")) return NullTest("ISNULL");
            if (TakeCall("ISEMPTY")) return NullTest("ISEMPTY");
            if (TakeCall("NULLIF")) return NullIf();
            if (TakeCall("IFERROR")) return IfError();
            if (TakeCall("CHOOSE")) return Choose();
            if (TakeCall("SWITCH")) return Switch();
            if (TakeCall("IFS")) return Ifs();
            if (TakeCall("BETWEEN")) return Between();
            if (TakeCall("INLIST")) return InList();
            if (TakeCall("TEXTJOIN")) return TextJoin();
            if (TakeCall("TOTEXT")) return ToText();
            return null;
        }

        /// <summary>
        /// Parses comma-separated operands with the given method up to ')'. Exceeding the maximum
        /// fails on the extra comma, and the minimum is checked after ')'.
        /// </summary>
        private List<Operand> Arguments(Func<Operand> parse, string name, int minimum, int maximum)
        {
            List<Operand> arguments = [parse()];
            while (Take(","))
            {
                if (arguments.Count == maximum) throw Error($"{name} en fazla {maximum} değer alır.");
                arguments.Add(parse());
            }
            Expect(")");
            if (arguments.Count < minimum) throw Error($"{name} en az {minimum} değer ister.");
            return arguments;
        }

        /// <summary>
        /// Known types must agree. Returns that type, or null when every type is unknown.
        /// </summary>
        private ReportValueType? Unified(IEnumerable<Operand> operands, string name)
        {
            ReportValueType?[] types = [.. operands.Select(operand => operand.Type).Where(type => type is not null).Distinct()];
            return types.Length <= 1 ? types.SingleOrDefault() : throw Error(name + " sonuç değerleri aynı türde olmalı.");
        }

        /// <summary>
        /// ISNULL is true only for null raw text. ISEMPTY is also true for an empty string, but
        /// unlike ISBLANK not for whitespace.
        /// </summary>
        private Operand NullTest(string name)
        {
            Operand value = Arguments(Sum, name, 1, 1)[0];
            return name == "ISNULL"
                ? new(ReportValueType.Boolean, row => RawValue(value, row) is null)
                : new(ReportValueType.Boolean, row => string.IsNullOrEmpty(RawValue(value, row)));
        }

        /// <summary>
        /// Compare requires matching types. When the two values are equal the result is null,
        /// otherwise it is the first value, so NULLIF([Count], 0) turns 0 into null.
        /// </summary>
        private Operand NullIf()
        {
            List<Operand> items = Arguments(Sum, "NULLIF", 2, 2);
            Func<Evaluation, bool> same = Compare(items[0], "=", items[1]);
            return Selected(items[0].Type ?? items[1].Type, row => same(row) ? null : items[0]);
        }

        /// <summary>
        /// Only an InvalidDataException from the first value switches to the second, and the second
        /// is evaluated only then. Each delegate retries on its own.
        /// </summary>
        private Operand IfError()
        {
            List<Operand> items = Arguments(Sum, "IFERROR", 2, 2);
            return new(Unified(items, "IFERROR"), row => Recover(operand => operand.Evaluate(row)), row => Recover(operand => RawValue(operand, row)), (row, format) => Recover(operand => Render(operand, row, format)));

            T Recover<T>(Func<Operand, T> read)
            {
                try
                {
                    return read(items[0]);
                }
                catch (InvalidDataException)
                {
                    return read(items[1]);
                }
            }
        }

        /// <summary>
        /// Takes 3 to 17 arguments: an index followed by 2 to 16 options, whose known types must
        /// agree.
        /// </summary>
        private Operand Choose()
        {
            List<Operand> items = Arguments(Sum, "CHOOSE", 3, 17);
            RequireNumber(items[0]);
            Operand[] options = [.. items.Skip(1)];
            return Selected(Unified(options, "CHOOSE"), row =>
            {
                if (items[0].Evaluate(row) is not decimal index) return null;
                // The index is 1-based and must be whole, so CHOOSE(2, 'a', 'b', 'c') gives 'b'
                // while 0 or 2.5 fails. A null index gives null.
                if (index != decimal.Truncate(index) || index < 1 || index > options.Length) throw new InvalidDataException($"CHOOSE sırası 1–{options.Length} arasında tam sayı olmalı.");
                return options[(int)index - 1];
            });
        }

        /// <summary>
        /// Takes a subject, value/result pairs and an optional default, in 3 to 33 arguments, so up
        /// to 16 pairs.
        /// </summary>
        private Operand Switch()
        {
            List<Operand> items = Arguments(Sum, "SWITCH", 3, 33);
            // SWITCH([K], 1, 'a', 2, 'b', 'c') has 6 items, giving (6 − 1) / 2 = 2 pairs, and the
            // even count makes 'c' the default.
            int pairs = (items.Count - 1) / 2;
            // Each case value is compared to the subject with '=', so it must share the subject's
            // type.
            Func<Evaluation, bool>[] tests = [.. Enumerable.Range(0, pairs).Select(index => Compare(items[0], "=", items[index * 2 + 1]))];
            List<Operand> results = [.. Enumerable.Range(0, pairs).Select(index => items[index * 2 + 2])];
            Operand? fallback = items.Count % 2 == 0 ? items[^1] : null;
            if (fallback is not null) results.Add(fallback);
            return Selected(Unified(results, "SWITCH"), row =>
            {
                for (int index = 0; index < pairs; index++)
                    if (tests[index](row)) return results[index];
                // No match and no default gives null, which renders as empty text.
                return fallback;
            });
        }

        /// <summary>
        /// Arguments are parsed with Or, so each test may contain AND and OR.
        /// </summary>
        private Operand Ifs()
        {
            List<Operand> items = Arguments(Or, "IFS", 2, 33);
            // IFS([A] = 1, 'x', [A] = 2, 'y', 'z') has 5 items, giving 5 / 2 = 2 pairs, and the
            // odd count makes 'z' the default.
            int pairs = items.Count / 2;
            // Each test must be Boolean.
            Func<Evaluation, bool>[] tests = [.. Enumerable.Range(0, pairs).Select(index => Boolean(items[index * 2]))];
            List<Operand> results = [.. Enumerable.Range(0, pairs).Select(index => items[index * 2 + 1])];
            Operand? fallback = items.Count % 2 == 1 ? items[^1] : null;
            if (fallback is not null) results.Add(fallback);
            return Selected(Unified(results, "IFS"), row =>
            {
                for (int index = 0; index < pairs; index++)
                    if (tests[index](row)) return results[index];
                return fallback;
            });
        }

        /// <summary>
        /// Inclusive at both ends and following Compare's ordering rules, so the value and both
        /// bounds must be numbers or dates. A lower bound above the upper bound never matches.
        /// </summary>
        private Operand Between()
        {
            List<Operand> items = Arguments(Sum, "BETWEEN", 3, 3);
            Func<Evaluation, bool> atLeast = Compare(items[0], ">=", items[1]);
            Func<Evaluation, bool> atMost = Compare(items[0], "<=", items[2]);
            return new(ReportValueType.Boolean, row => atLeast(row) && atMost(row));
        }

        /// <summary>
        /// True when the first value equals any of the later ones. Each candidate must share the
        /// first value's type.
        /// </summary>
        private Operand InList()
        {
            List<Operand> items = Arguments(Sum, "INLIST", 2, 33);
            Func<Evaluation, bool>[] tests = [.. items.Skip(1).Select(candidate => Compare(items[0], "=", candidate))];
            return new(ReportValueType.Boolean, row => tests.Any(test => test(row)));
        }

        /// <summary>
        /// Joins the rendered values with the separator, skipping those whose raw text is null but
        /// keeping empty ones. TEXTJOIN(', ', 'a', NULL, 'b') gives 'a, b'.
        /// </summary>
        private Operand TextJoin()
        {
            List<Operand> items = Arguments(Sum, "TEXTJOIN", 2, 33);
            // The separator must be text or of unknown type, and a null separator makes the result
            // null.
            if (items[0].Type is not (null or ReportValueType.Text)) throw Error("TEXTJOIN ayırıcısı metin olmalı.");
            return new(ReportValueType.Text, row =>
            {
                if (items[0].Evaluate(row) is not string separator) return null;
                StringBuilder text = new();
                foreach (Operand item in items.Skip(1))
                {
                    if (RawValue(item, row) is null) continue;
                    if (text.Length > 0) text.Append(separator);
                    text.Append(Render(item, row));
                    if (text.Length > MaxTextResult) throw new InvalidDataException("Metin ifadesinin sonucu 100.000 karakteri aşamaz.");
                }
                return text.ToString();
            });
        }

        /// <summary>
        /// Renders in General format but keeps null as null instead of empty text.
        /// </summary>
        private Operand ToText()
        {
            Operand value = Arguments(Sum, "TOTEXT", 1, 1)[0];
            return new(ReportValueType.Text, row => RawValue(value, row) is null ? null : Render(value, row));
        }

        /// <summary>
        /// Reads a full date and time from raw text. Unreadable text is an error.
        /// </summary>
        private static DateTime Instant(string value) => ReportDates.Date(value) ?? throw new InvalidDataException("İfadede geçersiz tarih değeri.");
    }

    /// <summary>
    /// Aggregate serves aggregate calls, Variable serves '[$name]' references, Trace receives
    /// formula steps, and Lookups backs LOOKUP and the conditional counts. Values holds the
    /// columns, then the parameters, in References order.
    /// </summary>
    internal readonly record struct Evaluation(string[] Values, Func<ReportAggregateFunction, string?, decimal?, ReportAggregate?>? Aggregate = null, Func<string, object?>? Variable = null, Action<ReportFormulaStep>? Trace = null, ReportLookupSet? Lookups = null);

    /// <summary>
    /// A null Type means unknown, as for NULL. Raw gives stored canonical text when the operand has
    /// it, and Formatted replaces the type-based formatting in Render.
    /// </summary>
    private sealed record Operand(ReportValueType? Type, Func<Evaluation, object?> Evaluate, Func<Evaluation, string?>? Raw = null, Func<Evaluation, ReportTextFormat, string?>? Formatted = null);
}
