// Stands in for the pgsqlparser package (libpg_query's protobuf AST), written from its one caller,
// PostgreSqlSelect.cs: the tokenizer, following PostgreSQL's scan.l for the parts of SQL it reads.
using System.Text;

namespace PgSqlParser;

internal enum K { Word, Str, Int, Num, Param, Op, Punct, End }

/// <summary>Words are lower-cased unless Quoted; Pos and Len locate the token in the SQL.</summary>
internal readonly record struct Token(K Kind, string Text, int Pos, int Len, bool Quoted = false);

internal static class Lexer
{
    const string OpChars = "+-*/<>=~!@#%^&|`?";

    public static List<Token> Scan(string s)
    {
        var tokens = new List<Token>();
        var i = 0;
        while (true)
        {
            while (i < s.Length)
            {
                if (" \t\n\r\f\v".Contains(s[i])) i++;
                else if (s[i] == '-' && At(s, i + 1, '-')) while (i < s.Length && s[i] != '\n') i++;
                else if (s[i] == '/' && At(s, i + 1, '*'))
                {
                    var (start, nest) = (i, 0);
                    do
                    {
                        if (i >= s.Length) throw Fail("unterminated /* comment", start);
                        if (s[i] == '/' && At(s, i + 1, '*')) { nest++; i += 2; }
                        else if (s[i] == '*' && At(s, i + 1, '/')) { nest--; i += 2; }
                        else i++;
                    } while (nest > 0);
                }
                else break;
            }
            if (i >= s.Length) { tokens.Add(new(K.End, "", s.Length, 0)); return tokens; }
            int p = i;
            char c = s[i];
            // Only '…' and E'…' strings are read here. PostgreSQL also scans dollar-quoted
            // ($$…$$), B'…', X'…' and U&'…' literals, which this lexer either rejects or splits
            // into separate tokens.
            if (c == '\'' || (c is 'e' or 'E' && At(s, i + 1, '\'')))
            {
                var escapes = c != '\'';
                i += escapes ? 2 : 1;
                var text = new StringBuilder();
                while (true)
                {
                    if (i >= s.Length) throw Fail("unterminated quoted string", p);
                    if (s[i] == '\'' && At(s, i + 1, '\'')) { text.Append('\''); i += 2; }
                    else if (s[i] == '\'') { i++; break; }
                    else if (escapes && s[i] == '\\' && i + 1 < s.Length)
                    {
                        var e = s[i + 1];
                        if (char.IsAsciiDigit(e) || e is 'x' or 'u' or 'U') throw Fail("unsupported escape in string", i);
                        text.Append(e switch { 'b' => '\b', 'f' => '\f', 'n' => '\n', 'r' => '\r', 't' => '\t', _ => e });
                        i += 2;
                    }
                    else text.Append(s[i++]);
                }
                // PostgreSQL joins two string constants into one when only whitespace containing a
                // newline separates them; here they stay two Str tokens.
                tokens.Add(new(K.Str, text.ToString(), p, i - p));
            }
            else if (c == '"')
            {
                var text = new StringBuilder();
                for (i++; ; i++)
                {
                    if (i >= s.Length) throw Fail("unterminated quoted identifier", p);
                    if (s[i] == '"' && At(s, i + 1, '"')) { text.Append('"'); i++; }
                    else if (s[i] == '"') { i++; break; }
                    else text.Append(s[i]);
                }
                if (text.Length == 0) throw Fail("zero-length delimited identifier", p);
                tokens.Add(new(K.Word, text.ToString(), p, i - p, true));
            }
            else if (char.IsAsciiDigit(c) || (c == '.' && i + 1 < s.Length && char.IsAsciiDigit(s[i + 1])))
            {
                var real = false;
                while (i < s.Length && char.IsAsciiDigit(s[i])) i++;
                if (At(s, i, '.') && !At(s, i + 1, '.')) { real = true; for (i++; i < s.Length && char.IsAsciiDigit(s[i]); i++) ; }
                if (i < s.Length && s[i] is 'e' or 'E' && (i + 1 < s.Length && char.IsAsciiDigit(s[i + 1]) || i + 2 < s.Length && s[i + 1] is '+' or '-' && char.IsAsciiDigit(s[i + 2])))
                    for (real = true, i += 2; i < s.Length && char.IsAsciiDigit(s[i]); i++) ;
                if (i < s.Length && IsIdentPart(s[i])) throw Fail("trailing junk after numeric literal", p);
                var text = s[p..i];
                tokens.Add(new(!real && int.TryParse(text, out _) ? K.Int : K.Num, text, p, i - p));
            }
            else if (IsIdentStart(c))
            {
                while (i < s.Length && IsIdentPart(s[i])) i++;
                // Identifiers keep their full length here, unlike PostgreSQL, which truncates
                // identifiers longer than 63 bytes, quoted ones included.
                tokens.Add(new(K.Word, string.Create(i - p, s[p..i], (span, word) => { for (var k = 0; k < span.Length; k++) span[k] = char.IsAsciiLetterUpper(word[k]) ? (char)(word[k] | 0x20) : word[k]; }), p, i - p));
            }
            else if (c == '$' && i + 1 < s.Length && char.IsAsciiDigit(s[i + 1]))
            {
                for (i++; i < s.Length && char.IsAsciiDigit(s[i]); i++) ;
                if (!int.TryParse(s.AsSpan(p + 1, i - p - 1), out _) || i < s.Length && IsIdentPart(s[i])) throw Fail("syntax error at or near \"" + s[p..i] + "\"", p);
                tokens.Add(new(K.Param, s[(p + 1)..i], p, i - p));
            }
            else if (c == ':' && At(s, i + 1, ':')) { tokens.Add(new(K.Punct, "::", p, 2)); i += 2; }
            else if ("(),;.[]:".Contains(c)) { tokens.Add(new(K.Punct, c.ToString(), p, 1)); i++; }
            else if (OpChars.Contains(c))
            {
                while (i < s.Length && OpChars.Contains(s[i])) i++;
                // A comment start inside the run ends the operator there.
                var cuts = new[] { s.AsSpan(p, i - p).IndexOf("--"), s.AsSpan(p, i - p).IndexOf("/*") }.Where(cut => cut > 0);
                if (cuts.Any()) i = p + cuts.Min();
                // A multi-character operator may not end in + or - unless it holds one of ~!@#%^&|`?
                if (i - p > 1 && s[i - 1] is '+' or '-' && s.AsSpan(p, i - p - 1).IndexOfAny("~!@#%^&|`?") < 0)
                    while (i - p > 1 && s[i - 1] is '+' or '-') i--;
                var op = s[p..i];
                tokens.Add(new(K.Op, op == "!=" ? "<>" : op, p, i - p));
            }
            else throw Fail($"syntax error at or near \"{c}\"", p);
        }
    }

    static bool At(string s, int i, char c) => i < s.Length && s[i] == c;
    static bool IsIdentStart(char c) => char.IsAsciiLetter(c) || c == '_' || c >= '\u0080';
    static bool IsIdentPart(char c) => IsIdentStart(c) || char.IsAsciiDigit(c) || c == '$';
    internal static SqlSyntaxException Fail(string message, int position) => new(new ParseError(message, position));
}
