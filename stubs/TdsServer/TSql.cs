// Stand-in for Microsoft SQL Server used by tests: turns the T-SQL that the project sends into
// SQLite SQL, statement by statement ([names], N'..', dbo., TOP, OFFSET/FETCH, CAST/CONVERT,
// ISNULL, LEN, table hints, SET ROWCOUNT).
using System.Text;
using System.Text.RegularExpressions;

namespace TdsServer;

/// <summary>
/// One statement of a batch: SQLite text and the @variables it binds, or a SET (RowCount holds
/// the SET ROWCOUNT value; any other SET is skipped).
/// </summary>
internal sealed record Statement(string Sql, IReadOnlyList<string> Variables, int? RowCount = null, bool Skip = false);

internal static class TSql
{
    public static List<Statement> Split(string sql)
    {
        var statements = new List<Statement>();
        var tokens = new List<string>();
        foreach (var token in Tokenize(sql).Append(";"))
        {
            if (token != ";") { tokens.Add(token); continue; }
            var words = tokens.Where(item => item != " ").ToList();
            // Any SET other than SET ROWCOUNT n is dropped without effect, so SET NOCOUNT, SET
            // XACT_ABORT and the like change nothing here, unlike SQL Server, which applies them.
            if (words.Count > 0 && Is(words[0], "SET"))
                statements.Add(words.Count == 3 && Is(words[1], "ROWCOUNT") && int.TryParse(words[2], out var count)
                    ? new("", [], count) : new("", [], null, true));
            else if (words.Count > 0)
                statements.Add(new(Emit(tokens, 0, tokens.Count).Trim(),
                    words.Where(item => item.StartsWith('@') && !item.StartsWith("@@")).Distinct().ToList()));
            tokens.Clear();
        }
        return statements;
    }

    /// <summary>
    /// Whitespace and comments become " ", [x] becomes "x", N'..' becomes '..'; everything else is
    /// a word, a quoted literal or one character.
    /// </summary>
    private static List<string> Tokenize(string s)
    {
        var list = new List<string>();
        for (var i = 0; i < s.Length;)
        {
            var c = s[i];
            var j = i + 1;
            if (char.IsWhiteSpace(c)) { while (j < s.Length && char.IsWhiteSpace(s[j])) j++; list.Add(" "); }
            else if (c == '-' && j < s.Length && s[j] == '-') { while (j < s.Length && s[j] != '\n') j++; list.Add(" "); }
            else if (c == '/' && j < s.Length && s[j] == '*') { var end = s.IndexOf("*/", j + 1, StringComparison.Ordinal); j = end < 0 ? s.Length : end + 2; list.Add(" "); }
            else if (c is '\'' or '"' || c is 'N' or 'n' && j < s.Length && s[j] == '\'')
            {
                var open = c is 'N' or 'n' ? i + 1 : i;
                j = Quoted(s, open, s[open]);
                list.Add(s[open..j]);
            }
            else if (c == '[')
            {
                j = Quoted(s, i, ']');
                list.Add("\"" + s[(i + 1)..Math.Max(i + 1, j - 1)].Replace("]]", "]").Replace("\"", "\"\"") + "\"");
            }
            else if (char.IsLetterOrDigit(c) || c is '_' or '@' or '#' or '$')
            {
                while (j < s.Length && (char.IsLetterOrDigit(s[j]) || s[j] is '_' or '@' or '#' or '$' || char.IsDigit(c) && s[j] == '.')) j++;
                list.Add(s[i..j]);
            }
            else list.Add(c.ToString());
            i = j;
        }
        return list;
    }

    private static int Quoted(string s, int open, char close)
    {
        for (var j = open + 1; j < s.Length; j++)
            if (s[j] == close)
            {
                if (j + 1 < s.Length && s[j + 1] == close) j++;
                else return j + 1;
            }
        return s.Length;
    }

    /// <summary>Writes tokens [from, to) as SQLite text; a TOP found here becomes LIMIT at the end.</summary>
    private static string Emit(List<string> t, int from, int to)
    {
        var text = new StringBuilder();
        string? limit = null;
        var afterSelect = false;
        for (var i = from; i < to; i++)
        {
            var token = t[i];
            if (token == " ") { text.Append(' '); continue; }
            var next = Next(t, i + 1, to);
            if ((Is(token, "dbo") || Is(token, "\"dbo\"")) && next < to && t[next] == ".") { i = next; continue; }
            if (Is(token, "TOP") && afterSelect && next < to)
            {
                if (t[next] == "(") { i = Close(t, next, to); limit = Emit(t, next + 1, i); }
                else { limit = t[next]; i = next; }
                afterSelect = false;
                continue;
            }
            if (Is(token, "OFFSET"))
            {
                // OFFSET x ROWS [FETCH NEXT|FIRST y ROWS ONLY] → LIMIT y OFFSET x
                var rows = Rows(t, next, to);
                var offset = Emit(t, next, rows);
                var fetch = "-1";
                var after = Next(t, rows + 1, to);
                i = rows;
                if (after < to && Is(t[after], "FETCH"))
                {
                    var start = Next(t, Next(t, after + 1, to) + 1, to);
                    var end = Rows(t, start, to);
                    fetch = Emit(t, start, end);
                    i = Next(t, end + 1, to);
                }
                text.Append("LIMIT ").Append(fetch).Append(" OFFSET ").Append(offset);
                continue;
            }
            if (token == "(" || next < to && t[next] == "(" && char.IsLetter(token[0]))
            {
                var open = token == "(" ? i : next;
                var close = Close(t, open, to);
                text.Append(Call(t, token == "(" ? "" : token, open, close));
                i = close;
                afterSelect = false;
                continue;
            }
            if (Is(token, "@@VERSION")) token = "('Microsoft SQL Server stand-in (TdsServer over SQLite ' || sqlite_version() || ')')";
            afterSelect = Is(token, "SELECT") || afterSelect && (Is(token, "DISTINCT") || Is(token, "ALL"));
            text.Append(token);
        }
        if (limit is not null) text.Append(" LIMIT ").Append(limit);
        return text.ToString();
    }

    /// <summary>name(...) or a bare (...): CAST and CONVERT types are mapped to SQLite ones.</summary>
    private static string Call(List<string> t, string name, int open, int close)
    {
        var upper = name.ToUpperInvariant();
        if (upper is "CAST" or "TRY_CAST" or "CONVERT" or "TRY_CONVERT")
        {
            var split = open + 1;
            for (var depth = 0; split < close; split++)
            {
                depth += t[split] == "(" ? 1 : t[split] == ")" ? -1 : 0;
                if (depth == 0 && (upper.EndsWith("CAST") ? Is(t[split], "AS") : t[split] == ",")) break;
            }
            if (upper.EndsWith("CAST"))
                return Cast(Emit(t, open + 1, split), string.Concat(t.Skip(split + 1).Take(close - split - 1)));
            var third = split + 1;
            for (var depth = 0; third < close && (depth > 0 || t[third] != ","); third++)
                depth += t[third] == "(" ? 1 : t[third] == ")" ? -1 : 0;
            return Cast(Emit(t, split + 1, third), string.Concat(t.Skip(open + 1).Take(split - open - 1)));
        }
        // Table hints such as WITH (NOLOCK) mean nothing to SQLite.
        if (upper == "WITH" && t.Skip(open).Take(close - open).Any(item => Is(item, "NOLOCK") || Is(item, "READUNCOMMITTED")))
            return "";
        // IFNULL and LENGTH differ from SQL Server's ISNULL and LEN: LENGTH counts trailing
        // spaces, which LEN leaves out, and IFNULL does not convert its result to the type of its
        // first argument.
        var renamed = upper switch { "ISNULL" => "IFNULL", "LEN" => "LENGTH", _ => name };
        return renamed + "(" + Emit(t, open + 1, close) + ")";
    }

    private static string Cast(string value, string type)
    {
        var match = Regex.Match(type.Trim().Trim('"'), @"^(\w+)\s*(?:\(\s*\w+\s*(?:,\s*(\d+))?)?");
        // DECIMAL and NUMERIC become floating-point REAL, rounded to the given scale, so they lose
        // the exact decimal arithmetic SQL Server keeps; any type not listed becomes TEXT.
        return match.Groups[1].Value.ToUpperInvariant() switch
        {
            "DATE" => $"date({value})",
            "DATETIME" or "DATETIME2" or "SMALLDATETIME" => $"datetime({value})",
            "INT" or "BIGINT" or "SMALLINT" or "TINYINT" or "BIT" => $"CAST({value} AS INTEGER)",
            "DECIMAL" or "NUMERIC" when match.Groups[2].Success => $"ROUND(CAST({value} AS REAL), {match.Groups[2].Value})",
            "DECIMAL" or "NUMERIC" or "MONEY" or "FLOAT" or "REAL" => $"CAST({value} AS REAL)",
            "VARBINARY" or "BINARY" => $"CAST({value} AS BLOB)",
            _ => $"CAST({value} AS TEXT)"
        };
    }

    private static bool Is(string token, string word) => token.Equals(word, StringComparison.OrdinalIgnoreCase);

    private static int Next(List<string> t, int i, int to)
    {
        while (i < to && t[i] == " ") i++;
        return i;
    }

    private static int Rows(List<string> t, int i, int to)
    {
        while (i < to && !Is(t[i], "ROWS") && !Is(t[i], "ROW")) i++;
        return i;
    }

    private static int Close(List<string> t, int open, int to)
    {
        for (int i = open, depth = 0; i < to; i++)
        {
            depth += t[i] == "(" ? 1 : t[i] == ")" ? -1 : 0;
            if (depth == 0) return i;
        }
        return to;
    }
}
