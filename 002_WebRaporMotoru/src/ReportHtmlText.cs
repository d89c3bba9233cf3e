/*
 * Converts a restricted HTML-like markup string into report paragraphs made of formatted runs, and
 * flattens those paragraphs into plain text. Expand calls Parse through a cache keyed on the
 * source binding instance and the default alignment. Parse builds a Reader, which scans the string
 * one character at a time, keeping a stack of open tags, the current character face and the
 * current block state. Text is gathered into runs and runs into paragraphs. In expression-bound
 * sources, field expressions in brackets pass through unchanged and literal brackets are doubled.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;

namespace WebRaporMotoru;

// Zengin metin içeriği: sınırlı bir HTML alt kümesi, doküman oluşturma zamanında
// paragraflara ve biçimli yayılmalara çözümlenir. Bilinmeyen etiket reddedilir.
internal static partial class ReportHtmlText
{
    /// <summary>
    /// Read rejects any source longer than this many characters before it begins scanning.
    /// </summary>
    internal const int MaxLength = 20_000;
    /// <summary>
    /// Limits how many tags can be open at once; the check happens in Open before each push,
    /// including for &lt;br /&gt;.
    /// </summary>
    private const int MaxDepth = 8;

    // Çözümlenen paragraflar kaynak bağlamaya ve hizalamaya göre önbelleğe alınır.
    private static readonly ReportValueBinding Empty = new() { Kind = ReportValueKind.Literal, Text = "" };
    /// <summary>
    /// The weak table keeps each binding's entries only while that binding object is alive. The
    /// inner dictionary is keyed by alignment because the default alignment changes the resulting
    /// paragraphs.
    /// </summary>
    private static readonly ConditionalWeakTable<ReportValueBinding, ConcurrentDictionary<ReportHorizontalAlignment, ReportTextParagraph[]>> Cache = [];

    /// <summary>
    /// The result replaces Value with an empty literal and clears RichText, so the parsed
    /// Paragraphs become the only content the returned object carries.
    /// </summary>
    internal static ReportTextObject Expand(ReportTextObject text)
        => text with
        {
            Value = Empty,
            RichText = false,
            Paragraphs = Cache.GetOrCreateValue(text.Value)
                .GetOrAdd(text.Style.Alignment, alignment => Parse(text.Value, alignment))
        };

    // Zengin olarak işaretlenmemiş metin olduğu gibi döner.
    internal static ReportTextObject Rich(ReportTextObject text)
        => text.RichText ? Expand(text) : text;

    // Düz metin görünümü: liste işaretleri ve yayılma metinleri satır satır birleştirilir.
    internal static string Plain(ReportTextObject text, Func<ReportTextObject, string> resolve)
    {
        // A single counter is passed by reference to Marker for every paragraph, so the marker
        // call can track its position across consecutive paragraphs.
        var number = 0;
        return string.Join('\n', ReportRichText.Resolve(Expand(text), resolve).Select(paragraph =>
        {
            var marker = ReportRichText.Marker(paragraph.Kind, ref number);
            return (marker is null ? "" : marker + " ")
                + string.Concat(paragraph.Runs.Select(run => run.Text));
        }));
    }

    /// <summary>
    /// Only literal or expression bindings with non-null text can be parsed; an expression source
    /// switches the Reader into template mode using the binding's DataSourceId.
    /// </summary>
    internal static ReportTextParagraph[] Parse(ReportValueBinding source, ReportHorizontalAlignment alignment)
    {
        if (source.Kind is not (ReportValueKind.Literal or ReportValueKind.Expression) || source.Text is null)
            throw new InvalidDataException("Zengin metin sabit veya ifadeli bir metin içeriğine bağlanmalı.");
        return new Reader(source.Text, source.Kind == ReportValueKind.Expression, source.DataSourceId, alignment).Read();
    }

    // XML'in önceden tanımlı beş varlığı ve &nbsp; tanınır; diğer isimli varlıklar reddedilir.
    // Sayısal başvurular geçerli Unicode kod noktalarıyla sınırlıdır; denetim karakterlerinden
    // yalnız sekme, satır sonu ve satır başı kabul edilir.
    private static string Entity(string name)
    {
        switch (name)
        {
            case "amp": return "&";
            case "lt": return "<";
            case "gt": return ">";
            case "quot": return "\"";
            case "apos": return "'";
            case "nbsp": return "\u00A0";
        }

        // A name such as "#x27" is read as hexadecimal and "#39" as decimal; any other name leaves
        // digits empty and the check below rejects it.
        var hex = name.Length > 2 && name[0] == '#' && name[1] is 'x' or 'X';
        var digits = hex ? name[2..] : name.Length > 1 && name[0] == '#' ? name[1..] : "";
        // At most 7 digits are accepted. Codes below 32 other than 9, 10 and 13 are rejected, and
        // Rune.IsValid also rejects surrogates and values above 0x10FFFF. For example, "#10"
        // passes and yields a newline.
        if (digits.Length is 0 or > 7 || !int.TryParse(digits, hex ? NumberStyles.AllowHexSpecifier : NumberStyles.None,
            CultureInfo.InvariantCulture, out var code) || code < 32 && code is not (9 or 10 or 13) || !Rune.IsValid(code))
            return null;

        return char.ConvertFromUtf32(code);
    }

    /// <summary>
    /// Matches the inner text of a tag with the angle brackets removed: an optional leading slash,
    /// a name, zero or more quoted name=value pairs and an optional trailing slash.
    /// </summary>
    [GeneratedRegex(@"^(?<close>/)?(?<name>[a-zA-Z][a-zA-Z0-9]*)(?<attributes>(?:\s+[a-zA-Z-]+\s*=\s*(?:""[^""]*""|'[^']*'))*)\s*(?<self>/)?$")]
    private static partial Regex TagPattern();

    [GeneratedRegex(@"(?<name>[a-zA-Z-]+)\s*=\s*(?:""(?<double>[^""]*)""|'(?<single>[^']*)')")]
    private static partial Regex AttributePattern();

    /// <summary>
    /// Accepts only a '#' followed by 3 or 6 hex digits; Hex expands the short form.
    /// </summary>
    [GeneratedRegex("^#(?:[0-9a-fA-F]{3}|[0-9a-fA-F]{6})$")]
    private static partial Regex ColorPattern();

    // NaN/Infinity geçerli değil; 0..300 pt sınır aralığı dışı değerler reddedilir.
    [GeneratedRegex(@"^(?<number>\d{1,3}(?:\.\d{1,2})?)(?<unit>pt|px)$")]
    private static partial Regex SizePattern();

    // Açık biçim etiketlerinden birikmiş karakter biçimi; record olduğu için with ile değiştirilir.
    private sealed record Face(bool Bold = false, bool Italic = false, bool Underline = false,
        bool Strike = false, string Color = null, decimal? Size = null, string Link = null);

    /// <summary>
    /// Holds all parse state for one source string, so each Parse call needs a new instance.
    /// </summary>
    private sealed class Reader
    {
        private string text;
        private bool template;
        private string dataSourceId;
        private ReportHorizontalAlignment alignment;

        private readonly List<ReportTextParagraph> _paragraphs = [];
        private readonly List<ReportTextRun> _runs = [];
        private readonly StringBuilder _text = new();
        /// <summary>
        /// Each entry stores the tag name and the face that was active before the tag opened, so
        /// closing an inline tag can restore that face.
        /// </summary>
        private readonly Stack<(string Name, Face Previous)> _open = new();
        private Face _face = new();
        private Block _block = Block.None;
        private ReportParagraphKind _listKind;
        private ReportHorizontalAlignment _blockAlignment;
        /// <summary>
        /// Starts as true so that leading whitespace, and whitespace after a paragraph ends or
        /// after a break, is dropped.
        /// </summary>
        private bool _skipSpace = true;
        private int _position;

        public Reader(string html, bool template, string dataSourceId, ReportHorizontalAlignment alignment)
        {
            this.text = html;
            this.template = template;
            this.dataSourceId = dataSourceId;
            this.alignment = alignment;
        }

        public ReportTextParagraph[] Read()
        {
            if (text.Length > MaxLength)
                throw Fail($"HTML en fazla {MaxLength:N0} karakter olabilir.");

            while (_position < text.Length)
            {
                var character = text[_position];
                if (character == '<') Tag();
                else if (character == '&')
                {
                    // The limit of 9 allows names of up to 8 characters. For example, "&#x10FFFF;"
                    // has '&' at offset 0 and ';' at offset 9, so it is accepted.
                    var end = text.IndexOf(';', _position);
                    var entity = end > _position && end - _position <= 9
                        ? Entity(text[(_position + 1)..end]) : null;
                    if (entity is null) throw Fail("'&' bir karakter başvurusu olmalı (&amp; &lt; &gt; &quot; &nbsp; &#39;). Düz '&' için &amp; yazın.");
                    _position = end + 1;
                    // Decoded entities go through Literal rather than the whitespace path, so
                    // "&#10;" keeps its newline instead of being collapsed.
                    Literal(entity);
                }
                // Şablon metinde '[[' düz '[' olarak kalır; tek '[' bir alan ifadesi başlatır.
                else if (template && character == '[')
                {
                    if (_position + 1 < text.Length && text[_position + 1] == '[')
                    {
                        Raw("[[");
                        _position += 2;
                    }
                    else Expression();
                }
                else if (template && character == ']') { Raw("]]"); _position += _position + 1 < text.Length && text[_position + 1] == ']' ? 2 : 1; }
                else if (character is ' ' or '\n' or '\t' or '\r' or '\f')
                {
                    _position++;
                    // Boşluk karakterleri tek boşluğa katlanır; liste içinde yok sayılır.
                    if (_block != Block.List && !_skipSpace)
                    {
                        _text.Append(' ');
                        _skipSpace = true;
                    }
                }
                else
                {
                    _position++;
                    Literal(character.ToString());
                }
            }
            // Reports the innermost tag that is still open.
            if (_open.Count > 0) throw Fail($"<{_open.Peek().Name}> etiketi kapatılmadı.");
            // Any loose top-level text left at the end becomes a final paragraph.
            EndImplicit();
            // Empty input still produces one paragraph containing a single empty run.
            if (_paragraphs.Count == 0) _paragraphs.Add(new(ReportParagraphKind.Paragraph, alignment, [Run("")]));
            return [.. _paragraphs];
        }

        /// <summary>
        /// The position is clamped so that the message never shows an offset past the end of the
        /// text.
        /// </summary>
        private InvalidDataException Fail(string message)
            => new($"Zengin metin ({Math.Min(_position, text.Length)}. karakter): {message}");

        private ReportTextRun Run(string value, Face face = null)
        {
            face ??= new();
            return new(
                value.Length > 0 && template ? new() { Kind = ReportValueKind.Expression, Text = value, DataSourceId = dataSourceId } : new() { Kind = ReportValueKind.Literal, Text = value },
                ReportTextFormat.General,
                FontSizePt: face.Size, Bold: face.Bold ? true : null, Italic: face.Italic ? true : null,
                Color: face.Color, Underline: face.Underline, Link: face.Link, Strike: face.Strike);
        }

        private void Literal(string value)
        {
            // Text placed directly inside a list, outside any <li>, is rejected.
            if (_block == Block.List) throw Fail("Liste içinde yalnızca <li> öğeleri bulunabilir.");
            // Şablonda düz '[' ve ']' ikilenerek kaçırılır.
            foreach (var character in value)
            {
                // In template mode each literal bracket is written twice, for example "a[1]"
                // becomes "a[[1]]", so it is not read as a field expression.
                if (template && character is '[' or ']') _text.Append(character);
                _text.Append(character);
            }
            _skipSpace = false;
        }

        private void Raw(string value)
        {
            if (_block == Block.List) throw Fail("Liste içinde yalnızca <li> öğeleri bulunabilir.");
            _text.Append(value);
            _skipSpace = false;
        }

        /// <summary>
        /// Scans from the opening '[' and tracks how deeply brackets are nested, ignoring brackets
        /// between apostrophes. The span is emitted once depth returns to zero. For example,
        /// "[a[b]]x" emits "[a[b]]" and continues at 'x'.
        /// </summary>
        private void Expression()
        {
            var depth = 0;
            var quote = false;
            for (var index = _position; index < text.Length; index++)
            {
                var character = text[index];
                if (character == '\'') quote = !quote;
                else if (!quote)
                {
                    if (character == '[') depth++;
                    else if (character == ']' && --depth == 0)
                    {
                        Raw(text[_position..(index + 1)]);
                        _position = index + 1;
                        return;
                    }
                }
            }
            throw Fail("'[' ile açılan alan ifadesi ']' ile kapanmıyor. Düz '[' karakteri için '[[' yazın.");
        }

        private void Tag()
        {
            var start = _position;
            var quote = '\0';
            // The search for '>' skips quoted sections, so a '>' inside an attribute value does
            // not end the tag.
            var end = _position + 1;
            for (; end < text.Length; end++)
            {
                var character = text[end];
                if (quote != '\0') { if (character == quote) quote = '\0'; continue; }
                if (character is '"' or '\'') quote = character;
                else if (character == '>') break;
            }
            if (end >= text.Length) throw Fail("'<' bir etiketi başlatıyor ama '>' ile kapanmıyor. Düz '<' için &lt; yazın.");
            var match = TagPattern().Match(text[(start + 1)..end].Trim());
            if (!match.Success) throw Fail($"Etiket anlaşılamadı: {text[start..(end + 1)]}. Düz '<' için &lt; yazın.");
            _position = end + 1;

            var name = match.Groups["name"].Value.ToLowerInvariant();
            // Attribute names are lower-cased and values are entity-decoded. ToDictionary throws
            // if the same attribute name appears twice.
            var attributes = AttributePattern().Matches(match.Groups["attributes"].Value)
                .ToDictionary(item => item.Groups["name"].Value.ToLowerInvariant(), item =>
                    Decode(item.Groups["double"].Success ? item.Groups["double"].Value : item.Groups["single"].Value));
            // A closing tag must have no attributes and no trailing slash.
            if (match.Groups["close"].Success)
            {
                if (attributes.Count > 0 || match.Groups["self"].Success)
                    throw Fail($"</{name}> kapanış etiketi öznitelik taşıyamaz.");
                Close(name);
            }
            else Open(name, attributes, match.Groups["self"].Success);
        }

        /// <summary>
        /// Decodes entities inside attribute values with the same rules as body text. For example,
        /// "a?x=1&amp;amp;y=2" becomes "a?x=1&amp;y=2", and a bare '&amp;' is an error.
        /// </summary>
        private string Decode(string value)
        {
            var sb = new StringBuilder();
            for (var index = 0; index < value.Length; index++)
            {
                if (value[index] != '&') { sb.Append(value[index]); continue; }
                var end = value.IndexOf(';', index);
                var decoded = end > index && end - index <= 9 ? Entity(value[(index + 1)..end]) : null;
                sb.Append(decoded ?? throw Fail("Öznitelik değerinde geçersiz karakter başvurusu var."));
                index = end;
            }
            return sb.ToString();
        }

        private void Open(string name, Dictionary<string, string> attributes, bool selfClosing)
        {
            if (selfClosing && name != "br")
                throw Fail($"<{name}/> kendi kendini kapatamaz; yalnızca <br /> kullanılabilir.");
            if (_open.Count >= MaxDepth) throw Fail($"Etiketler en fazla {MaxDepth} düzey iç içe olabilir.");
            // Only p, li and span accept style, and only a accepts href; any other attribute on
            // any tag is rejected.
            Allow(name, attributes, name switch {"p" or "li" or "span" => ["style"], "a" => ["href"], _ => []});
            switch (name)
            {
                case "br":
                    if (_block == Block.List) throw Fail("Liste içinde yalnızca <li> öğeleri bulunabilir.");
                    // A space just before a break is removed, and _skipSpace is set so that
                    // whitespace right after the break is dropped too.
                    TrimSpace();
                    _text.Append('\n');
                    _skipSpace = true;
                    return;
                case "p":
                    // <p>, <ul> and <ol> are valid only when no tag is open, and any pending loose
                    // text is ended first as its own paragraph.
                    TopLevel(name);
                    EndImplicit();
                    _block = Block.Paragraph;
                    _blockAlignment = Alignment(attributes);
                    break;
                case "ul" or "ol":
                    TopLevel(name);
                    EndImplicit();
                    _block = Block.List;
                    _listKind = name == "ul" ? ReportParagraphKind.Bullet : ReportParagraphKind.Numbered;
                    break;
                case "li":
                    // <li> must sit directly under an open <ul> or <ol>, so an <li> inside another
                    // <li> or inside a formatting tag is rejected.
                    if (_block != Block.List || _open.Peek().Name is not ("ul" or "ol")) throw Fail("<li> yalnızca <ul> veya <ol> içinde kullanılabilir.");
                    _block = Block.Item;
                    _blockAlignment = Alignment(attributes);
                    break;
                // Formatting tags return early because Style pushes them itself. Only block tags
                // reach the push at the end of this method.
                case "strong" or "b":
                    Style(name, face => face with { Bold = true });
                    return;
                case "em" or "i":
                    Style(name, face => face with { Italic = true });
                    return;
                case "u":
                    Style(name, face => face with { Underline = true });
                    return;
                case "s":
                    Style(name, face => face with { Strike = true });
                    return;
                case "span":
                    {
                        // Only color and font-size are allowed in a span style. A property that is
                        // absent keeps the face's current value.
                        var declarations = Declarations(attributes.GetValueOrDefault("style"), "color", "font-size");
                        Style(name, face => face with
                        {
                            Color = declarations.TryGetValue("color", out var value) ? Hex(value) : face.Color,
                            Size = declarations.TryGetValue("font-size", out var size) ? Size(size) : face.Size
                        });
                        return;
                    }
                case "a":
                    // A link cannot be opened while another link is still active in the current
                    // face.
                    if (_face.Link is not null) throw Fail("Bağlantılar iç içe olamaz.");
                    if (!attributes.TryGetValue("href", out var link) || link.Length == 0) throw Fail("<a> etiketi href özniteliği gerektirir.");
                    Style(name, face => face with { Link = link });
                    return;
                default: throw Fail($"<{name}> etiketi desteklenmiyor. Kullanılabilir etiketler: b, strong, i, em, u, s, br, p, ul, ol, li, span, a.");
            }
            _open.Push((name, _face));
        }

        private void Close(string name)
        {
            // Tags must close in strict reverse order, so "<b><i></b>" fails at "</b>".
            if (_open.Count == 0 || _open.Peek().Name != name)
                throw Fail(_open.Count == 0 ? $"</{name}> açılmamış bir etiketi kapatıyor." : $"</{name}> etiketi <{_open.Peek().Name}> ile örtüşmüyor.");
            var face = _open.Pop().Previous;
            switch (name)
            {
                // Block tags do not restore the saved face, because stack matching has already
                // closed every inline tag opened inside them.
                case "p":
                    EndParagraph(ReportParagraphKind.Paragraph, _blockAlignment, true);
                    _block = Block.None;
                    return;
                case "li":
                    EndParagraph(_listKind, _blockAlignment, true);
                    _block = Block.List;
                    return;
                case "ul" or "ol":
                    _block = Block.None;
                    return;
                default:
                    // Pending text is written with the inner face before the outer face comes
                    // back.
                    FlushRun();
                    _face = face;
                    return;
            }
        }

        private void Style(string name, Func<Face, Face> change)
        {
            if (_block == Block.List) throw Fail("Liste içinde yalnızca <li> öğeleri bulunabilir.");
            // Text gathered so far is flushed with the old face, so the new formatting applies
            // only to later text.
            FlushRun();
            _open.Push((name, _face));
            _face = change(_face);
        }

        private void TopLevel(string name)
        {
            // When an item is open, the message explains that lists cannot be nested.
            if (_open.Count > 0) throw Fail(_block == Block.Item ? "Listeler iç içe kullanılamaz." : $"<{name}> yalnızca en üst düzeyde kullanılabilir.");
        }

        private void Allow(string name, Dictionary<string, string> attributes, string[] allowed)
        {
            if (attributes.Keys.FirstOrDefault(key => !allowed.Contains(key)) is { } unknown)
                throw Fail($"<{name}> etiketinde '{unknown}' özniteliği desteklenmiyor.");
        }

        private Dictionary<string, string> Declarations(string style, params string[] allowed)
        {
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            // Empty declarations between semicolons are skipped, and a property repeated later
            // overwrites the earlier value. For example, "color: #f00; font-size: 9pt" gives two
            // entries.
            foreach (var raw in (style ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var separator = raw.IndexOf(':');
                if (separator <= 0) throw Fail($"style bildirimi 'özellik: değer' biçiminde olmalı: {raw}.");
                var property = raw[..separator].Trim().ToLowerInvariant();
                if (!allowed.Contains(property))
                    throw Fail($"style içinde '{property}' desteklenmiyor. Kullanılabilir: {string.Join(", ", allowed)}.");
                result[property] = raw[(separator + 1)..].Trim();
            }
            return result;
        }

        private ReportHorizontalAlignment Alignment(Dictionary<string, string> attributes)
        {
            // If no text-align is given, the alignment passed to Parse is used; it is also part of
            // the cache key.
            if (!Declarations(attributes.GetValueOrDefault("style"), "text-align").TryGetValue("text-align", out var value))
                return alignment;
            return value.ToLowerInvariant() switch
            {
                "left" => ReportHorizontalAlignment.Left,
                "center" => ReportHorizontalAlignment.Center,
                "right" => ReportHorizontalAlignment.Right,
                _ => throw Fail($"text-align değeri left, center veya right olmalı: {value}.")
            };
        }

        private string Hex(string value)
        {
            if (!ColorPattern().IsMatch(value)) throw Fail($"color değeri #RGB veya #RRGGBB olmalı: {value}.");
            // The short form doubles each digit, so "#abc" becomes "#aabbcc". Six-digit values are
            // returned as written.
            return value.Length == 4 ? "#" + string.Concat(value[1..].Select(digit => new string(digit, 2))) : value;
        }

        private decimal Size(string value)
        {
            // Pixels are converted to points at 0.75. For example, "16px" becomes 12pt, while
            // "0pt" and "400pt" fail the range check below.
            var match = SizePattern().Match(value.ToLowerInvariant());
            if (!match.Success) throw Fail($"font-size değeri pt veya px cinsinden olmalı (örn. 12pt): {value}.");
            var size = decimal.Parse(match.Groups["number"].Value, CultureInfo.InvariantCulture)
                * (match.Groups["unit"].Value == "px" ? 0.75m : 1m);
            if (!(size > 0 && size <= 300)) throw Fail($"font-size 0 ile 300 pt arasında olmalı: {value}.");
            return size;
        }

        private void FlushRun()
        {
            // No run is created when the buffer is empty, which avoids empty runs between tags
            // that follow each other.
            if (_text.Length == 0) return;
            _runs.Add(Run(_text.ToString(), _face));
            _text.Clear();
        }

        /// <summary>
        /// Removes one trailing space, either from the pending buffer or, if that is empty, from
        /// the last finished run.
        /// </summary>
        private void TrimSpace()
        {
            if (_text.Length > 0)
            {
                if (_text[^1] == ' ') _text.Length--;
                return;
            }
            if (_runs.Count > 0 && _runs[^1].Value.Text.EndsWith(' '))
                _runs[^1] = _runs[^1] with { Value = _runs[^1].Value with { Text = _runs[^1].Value.Text.TrimEnd(' ') } };
        }

        private void EndImplicit()
        {
            // Only loose top-level text is ended here. Passing false means that empty loose text
            // adds no paragraph.
            if (_block == Block.None) EndParagraph(ReportParagraphKind.Paragraph, alignment, false);
        }

        private void EndParagraph(ReportParagraphKind kind, ReportHorizontalAlignment align, bool explicitBlock)
        {
            FlushRun();
            var trailingBreak = false;
            // Working backwards from the last run, trailing spaces and at most one trailing line
            // break are removed, and runs left empty are dropped. For example, "Hi<br/></p>" ends
            // as the single run "Hi".
            while (_runs.Count > 0)
            {
                var run = _runs[^1];
                var value = run.Value.Text.TrimEnd(' ');
                if (!trailingBreak && value.EndsWith('\n'))
                {
                    value = value[..^1];
                    trailingBreak = true;
                }
                if (value.Length == 0) _runs.RemoveAt(_runs.Count - 1);
                else
                {
                    if (value != run.Value.Text) _runs[^1] = run with { Value = run.Value with { Text = value } };
                    break;
                }
            }
            // An explicit <p> or <li> always produces a paragraph, using one empty run if no text
            // is left.
            if (_runs.Count > 0 || explicitBlock)
                _paragraphs.Add(new(kind, align, _runs.Count > 0 ? [.. _runs] : [Run("")]));
            _runs.Clear();
            _skipSpace = true;
        }
    }

    /// <summary>
    /// None is loose top-level text, Paragraph is inside &lt;p&gt;, List is inside
    /// &lt;ul&gt;/&lt;ol&gt; but between items, and Item is inside &lt;li&gt;.
    /// </summary>
    private enum Block { None, Paragraph, List, Item }
}
