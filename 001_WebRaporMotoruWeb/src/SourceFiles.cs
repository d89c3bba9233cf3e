/*
 * Turns one uploaded JSON, CSV, XML, XLSX or ODS file into typed tabular data, then either
 * previews it, lists its sheets or XML record paths, or saves it through ConnectionStore.
 * UploadAsync checks the multipart form and dispatches by UploadMode. ReadAsync reads the bytes
 * once, calls the per-format reader, then fixes each column's type and rewrites every cell into
 * canonical text. Every reader returns header names plus rows tagged with a 1-based line, and
 * shares ValidateNames (at most 100 unique names) and AddRow (at most 5000 rows, cells of at most
 * 1024 characters). Format errors are raised as QueryDesignException, which UploadAsync turns into
 * a 400 problem response.
 */
namespace WebRaporMotoru.Web;

using System.Globalization;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;
using Microsoft.AspNetCore.Http.Metadata;
using Microsoft.AspNetCore.Routing;
using Microsoft.VisualBasic.FileIO;

internal static class SourceFiles
{
    /// <summary>
    /// All number and date parsing and formatting uses this culture, so the server's regional
    /// settings never change how values are read or written.
    /// </summary>
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
    /// <summary>
    /// Order matters: type inference in ReadAsync picks the first entry that every non-null value
    /// of a column converts to, so "7" becomes integer, not decimal. "text" accepts anything, so
    /// inference always finds a type. The same list limits the type names a client may send as
    /// overrides.
    /// </summary>
    private static readonly string[] Types = ["integer", "decimal", "date", "bit", "text"];
    /// <summary>
    /// No byte order mark is emitted, and throwOnInvalidBytes is true, so malformed UTF-8 raises
    /// DecoderFallbackException; UploadAsync reports that as an encoding error.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);
    /// <summary>
    /// The arguments are bigEndian, byteOrderMark and throwOnInvalidBytes. With byteOrderMark true,
    /// Preamble returns the BOM bytes that DecodeCsv compares against the start of the file.
    /// </summary>
    private static readonly UnicodeEncoding Utf16Le = new(false, true, true);
    private static readonly UnicodeEncoding Utf16Be = new(true, true, true);
    /// <summary>
    /// These are the only delimiters a client may choose, and the order in which DetectCsvDelimiter
    /// tries them.
    /// </summary>
    private static readonly string[] CsvSeparators = [",", ";", "\t", "|"];
    /// <summary>
    /// The UTF-8 byte order mark. A span-returning property over a constant array avoids allocating
    /// a new array on each access.
    /// </summary>
    private static ReadOnlySpan<byte> Utf8Marker => [0xEF, 0xBB, 0xBF];
    /// <summary>
    /// Spreadsheet parts are matched on exact namespace URIs, so elements with the right local name
    /// in any other namespace are ignored.
    /// </summary>
    private static readonly XNamespace MainNamespace = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    private static readonly XNamespace RelationshipNamespace = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    private static readonly XNamespace PackageNamespace = "http://schemas.openxmlformats.org/package/2006/relationships";
    private static readonly XNamespace InstanceNamespace = "http://www.w3.org/2001/XMLSchema-instance";
    /// <summary>
    /// Shared by every XML parse. A document that declares a DTD fails with XmlException instead of
    /// expanding entities, and no external resource is resolved. CloseInput makes disposing the
    /// reader also close the ZIP entry stream it wraps.
    /// </summary>
    private static readonly XmlReaderSettings XmlSettings = new()
    {
        DtdProcessing = DtdProcessing.Prohibit,
        XmlResolver = null,
        IgnoreComments = true,
        IgnoreProcessingInstructions = true,
        CloseInput = true
    };

    /// <summary>
    /// 5 MiB, the largest accepted file. The request-level limits add 64 KiB on top of this for
    /// multipart framing and the other form fields.
    /// </summary>
    internal const int MaxBytes = 5_242_880;
    /// <summary>
    /// Upper bound on columns for every format, enforced by ValidateNames, FlattenXmlRecords,
    /// OdsCells and ParseRange.
    /// </summary>
    private const int MaxColumns = 100;
    /// <summary>
    /// Cap on the declared uncompressed size of any single ZIP part. It is checked before the part
    /// is opened, so highly compressed parts are refused before they are inflated.
    /// </summary>
    private const long MaxPartBytes = 32L * 1024 * 1024;

    /// <summary>
    /// Registers five POST endpoints that share UploadAsync and differ only in mode and whether an
    /// existing connection id comes from the route. All of them require admin office permission and
    /// carry the same body-size limit.
    /// </summary>
    public static void Map(RouteGroupBuilder api)
    {
        api.MapPost("/files/preview", (HttpRequest request, ConnectionStore store, CancellationToken cancellation) => UploadAsync(request, store, null, UploadMode.Preview, cancellation))
            .Office(OfficePermission.Admin)
            .WithMetadata(new RequestLimit());
        api.MapPost("/files/workbook", (HttpRequest request, ConnectionStore store, CancellationToken cancellation) => UploadAsync(request, store, null, UploadMode.Workbook, cancellation))
            .Office(OfficePermission.Admin)
            .WithMetadata(new RequestLimit());
        api.MapPost("/files/xml-paths", (HttpRequest request, ConnectionStore store, CancellationToken cancellation) => UploadAsync(request, store, null, UploadMode.XmlPaths, cancellation))
            .Office(OfficePermission.Admin)
            .WithMetadata(new RequestLimit());
        api.MapPost("/files", (HttpRequest request, ConnectionStore store, CancellationToken cancellation) => UploadAsync(request, store, null, UploadMode.Save, cancellation))
            .Office(OfficePermission.Admin)
            .WithMetadata(new RequestLimit());
        api.MapPost("/{id:guid}/files", (Guid id, HttpRequest request, ConnectionStore store, CancellationToken cancellation) => UploadAsync(request, store, id, UploadMode.Save, cancellation))
            .Office(OfficePermission.Admin)
            .WithMetadata(new RequestLimit());
    }

    /// <summary>
    /// Preview returns the first 50 rows without saving. Save stores the data. Workbook lists the
    /// sheets of an XLSX or ODS file. XmlPaths lists candidate record paths of an XML file.
    /// </summary>
    private enum UploadMode
    {
        Preview,
        Save,
        Workbook,
        XmlPaths
    }

    /// <summary>
    /// ASP.NET Core reads this metadata as the endpoint's maximum body size. A larger body raises
    /// BadHttpRequestException with status 413, which UploadAsync catches.
    /// </summary>
    private sealed class RequestLimit : IRequestSizeLimitMetadata
    {
        public long? MaxRequestBodySize => MaxBytes + 65_536;
    }

    /// <summary>
    /// Validates the form, reads and converts the file, then answers according to mode. Any
    /// QueryDesignException, decoding, JSON or form-size failure raised anywhere below is mapped to
    /// a problem response here. Failures of other kinds are not caught.
    /// </summary>
    private static async Task<IResult> UploadAsync(
        HttpRequest request,
        ConnectionStore store,
        Guid? id,
        UploadMode mode,
        CancellationToken cancellation)
    {
        try
        {
            // ContentLength is null for chunked bodies. The comparison is then false, and only the
            // endpoint's RequestLimit bounds the size.
            if (!request.HasFormContentType || request.ContentLength > MaxBytes + 65_536)
            {
                return Problem("En fazla 5 MB boyutunda bir JSON, CSV, XML, XLSX veya ODS dosyası seçin.", StatusCodes.Status400BadRequest);
            }
            var form = await request.ReadFormAsync(cancellation);
            var provider = form["provider"].ToString();
            // Exactly one file is allowed, it must be sent under the form name "file", and its
            // length must be between 1 and MaxBytes.
            if (!SourceProvider.IsFile(provider) || form.Files.Count != 1 || form.Files.GetFile("file") is not { Length: > 0 and <= MaxBytes } file)
            {
                return Problem("En fazla 5 MB boyutunda bir JSON, CSV, XML, XLSX veya ODS dosyası seçin.", StatusCodes.Status400BadRequest);
            }
            // Workbook and XmlPaths modes look only at the file and the provider. The selection,
            // type and naming fields are ignored.
            if (mode is UploadMode.Workbook)
            {
                if (provider is not ("xlsx" or "ods")) return Problem("Çalışma sayfalarını listelemek için XLSX veya ODS dosyası seçin.", StatusCodes.Status400BadRequest);
                var (buffer, length) = await ReadFileAsync(file, cancellation);
                return Results.Ok(new
                {
                    sheets = provider == "ods" ? OdsSheets(buffer, length, cancellation) : WorkbookSheets(buffer, length, cancellation)
                });
            }
            if (mode is UploadMode.XmlPaths)
            {
                if (provider is not "xml") return Problem("Kayıt yollarını listelemek için bir XML dosyası seçin.", StatusCodes.Status400BadRequest);
                var (buffer, length) = await ReadFileAsync(file, cancellation);
                // XML is always decoded as strict UTF-8. A leading U+FEFF left by a BOM is removed
                // before parsing.
                var root = XmlRoot(Utf8.GetString(buffer, 0, length).TrimStart('\uFEFF'));
                return Results.Ok(new { paths = XmlPaths(root, cancellation) });
            }
            var xmlPath = form["xmlPath"].ToString();
            var xmlFlatten = form["xmlFlatten"].ToString();
            // An empty value means "not flattened". Anything other than the three accepted values
            // is rejected before any parsing work.
            if (xmlFlatten is not ("" or "true" or "false"))
            {
                return Problem("XML iç içe alan ayarı geçersiz.", StatusCodes.Status400BadRequest);
            }
            if (provider is not "xml" && (xmlPath.Length > 0 || xmlFlatten is "true"))
            {
                return Problem("XML kayıt yolu ve iç içe alan seçimi yalnız XML dosyalarında kullanılabilir.", StatusCodes.Status400BadRequest);
            }
            var preview = mode is UploadMode.Preview;
            var selection = new FileSelection(
                form["sheet"].ToString(),
                form["range"].ToString(),
                form["table"].ToString(),
                form["pointer"].ToString(),
                provider is "csv" ? CsvOptions.From(form) : null,
                provider is "xml" ? new XmlOptions(xmlPath, xmlFlatten is "true") : null);
            // Each selection field belongs to one format: sheet and range to XLSX or ODS, table to
            // XLSX only, and pointer to JSON only. Sending one with another provider is an error,
            // not silently ignored.
            if ((provider is not ("xlsx" or "ods") && (selection.Sheet.Length > 0 || selection.Range.Length > 0))
                || (provider is not "xlsx" && selection.Table.Length > 0)
                || (provider is not "json" && selection.Pointer.Length > 0))
            {
                return Problem("Sayfa ve aralık için XLSX veya ODS, tablo için XLSX, kayıt dizisi yolu için JSON dosyası kullanın.", StatusCodes.Status400BadRequest);
            }
            // A connection id from the form is honoured only in preview. Saves over an existing
            // connection take the id from the route instead.
            Guid? connectionId = preview && Guid.TryParse(form["connectionId"], out var parsed) ? parsed : null;
            FileData? previous = null;
            if ((id ?? connectionId) is { } reconnect)
            {
                var existing = await store.ReadSourceAsync(reconnect, cancellation);
                // A missing source makes existing?.Provider null, which never equals the provider,
                // so the 404 also covers "not found". Past this check existing is non-null, and
                // its column types are passed on to ReadAsync.
                if (existing?.Provider != provider) return Problem("Seçili dosya bağlantısı bulunamadı veya dosya türü uyuşmuyor.", StatusCodes.Status404NotFound);
                previous = existing.File;
            }
            var (data, preset) = await ReadAsync(
                file,
                provider,
                selection,
                form["types"].ToString(),
                previous,
                cancellation);
            if (preview)
            {
                // The preview returns at most 50 rows, each value shortened by
                // SourceProvider.LimitText, plus the full row count. preset is the CSV delimiter
                // and encoding actually used, or null for other formats.
                return Results.Ok(new
                {
                    columns = data.Columns,
                    rows = data.Rows.Take(50).Select(row => row.Select(value => value is null ? null : SourceProvider.LimitText(value, false))),
                    rowCount = data.Rows.Length,
                    preset
                });
            }
            // Replacing the file of an existing connection passes no summary. A null id from the
            // store is reported as 404.
            if (id is { } saved)
            {
                var savedId = await store.SaveFileAsync(saved, provider, data, null, cancellation);
                return savedId is null
                    ? Problem("Seçili dosya bağlantısı bulunamadı veya dosya türü uyuşmuyor.", StatusCodes.Status404NotFound)
                    : Results.Ok(new { id = savedId });
            }
            var name = form["name"].ToString().Trim();
            // The name is trimmed first, so "  Sales  " is stored as "Sales". It must then hold 1
            // to 80 characters, none of them control characters.
            if (name is null or { Length: 0 } or { Length: > 80 } || name.Any(char.IsControl))
            {
                return Problem("Bağlantı adı 1 ile 80 karakter arasında olmalı.", StatusCodes.Status400BadRequest);
            }
            // A new connection gets a fresh Guid. A null result from SaveFileAsync here is
            // reported as a 409 name conflict.
            var connection = new ConnectionSummary(Guid.NewGuid(), name, provider.ToUpperInvariant(), "Veri", "file", provider);
            return await store.SaveFileAsync(connection.Id, provider, data, connection, cancellation) is null
                ? Problem("Bu adla bir bağlantı zaten kayıtlı.", StatusCodes.Status409Conflict)
                : Results.Json(connection, statusCode: StatusCodes.Status201Created);
        }
        catch (QueryDesignException exception)
        {
            return Problem(exception.Message, StatusCodes.Status400BadRequest);
        }
        catch (DecoderFallbackException)
        {
            return Problem("Dosya seçilen karakter kodlamasıyla okunamadı. Kodlamayı kontrol edin.", StatusCodes.Status400BadRequest);
        }
        catch (JsonException exception)
        {
            // LineNumber and BytePositionInLine are zero-based, so both are shifted by one for
            // display. A missing position shows as 1.
            return Problem($"JSON biçimi geçersiz (satır {(exception.LineNumber ?? 0) + 1}, bayt {(exception.BytePositionInLine ?? 0) + 1}).", StatusCodes.Status400BadRequest);
        }
        catch (InvalidDataException)
        {
            // ReadFormAsync raises InvalidDataException when the multipart body breaks the form
            // reader's limits.
            return Problem("Dosya yükleme isteği geçersiz veya boyut sınırını aşıyor.", StatusCodes.Status400BadRequest);
        }
        catch (BadHttpRequestException exception) when (exception.StatusCode == StatusCodes.Status413PayloadTooLarge)
        {
            return Problem("Dosya yükleme isteği 5 MB sınırını aşıyor.", StatusCodes.Status413PayloadTooLarge);
        }
    }

    private static IResult Problem(string message, int status = StatusCodes.Status400BadRequest) => Results.Problem(statusCode: status, detail: message);

    /// <summary>
    /// Copies the upload into a MemoryStream pre-sized to the file length. GetBuffer returns the
    /// internal array without copying it, and that array can be longer than the data, so callers
    /// must use only the returned Length. The checked casts throw instead of wrapping if a length
    /// ever exceeded int.MaxValue.
    /// </summary>
    private static async Task<(byte[] Buffer, int Length)> ReadFileAsync(IFormFile file, CancellationToken cancellation)
    {
        await using var stream = file.OpenReadStream();
        using var bytes = new MemoryStream(checked((int)file.Length));
        await stream.CopyToAsync(bytes, cancellation);
        return (bytes.GetBuffer(), checked((int)bytes.Length));
    }

    /// <summary>
    /// Picks the reader from the provider and the selection, then types each column. For each
    /// column the type comes from a client override, else the type stored for that name in the
    /// previous file, else inference. Each non-null cell is then rewritten in place by
    /// ConvertValue, so stored values are canonical: for example, an integer column turns "+007"
    /// into "7". The second result is the CSV preset, null for other formats.
    /// </summary>
    private static async Task<(FileData Data, CsvPreview? Preview)> ReadAsync(
        IFormFile file,
        string provider,
        FileSelection selection,
        string typeOverrides,
        FileData? previous,
        CancellationToken cancellation)
    {
        var (buffer, length) = await ReadFileAsync(file, cancellation);
        string[] names;
        List<(long Line, string[] Values)> rows;
        CsvPreview? presetUsed = null;
        // Csv options exist only when the provider is csv, so this branch is the CSV path.
        if (selection.Csv is { } csv)
        {
            (names, rows, presetUsed) = CsvRows(buffer.AsSpan(0, length), csv, cancellation);
        }
        else if (provider == "xlsx")
        {
            (names, rows) = XlsxRows(buffer, length, selection.Sheet, selection.Range, selection.Table, cancellation);
        }
        else if (provider == "ods")
        {
            (names, rows) = OdsRows(buffer, length, selection.Sheet, selection.Range, cancellation);
        }
        else
        {
            // JSON and XML are decoded as strict UTF-8. Xml options are always set for the xml
            // provider, which is why the null-forgiving operator holds on that branch.
            var source = Utf8.GetString(buffer, 0, length).TrimStart('\uFEFF');
            (names, rows) = provider == "json" ? JsonRows(source, selection.Pointer, cancellation) : XmlRows(source, selection.Xml!, cancellation);
        }
        // Overrides arrive as a JSON object mapping column name to type name. Malformed JSON
        // raises JsonException, which UploadAsync reports.
        var overrides = typeOverrides.Length == 0 ? null : JsonSerializer.Deserialize<Dictionary<string, string>>(typeOverrides);
        // Every override key must be an existing column name (exact case), and every value must be
        // one of Types.
        if (overrides?.Any(pair => !names.Contains(pair.Key, StringComparer.Ordinal) || !Types.Contains(pair.Value)) == true)
        {
            throw new QueryDesignException("Dosya kolonları için geçerli ad ve tür seçin.");
        }
        var knownTypes = previous?.Columns.ToDictionary(column => column.Name, column => column.Type, StringComparer.Ordinal);
        var columns = names.Select((name, index) =>
        {
            var values = rows.Select(row => row.Values[index]).Where(value => value is not null).ToArray();
            // Example: a column holding "1" and "2.5" fails integer on "2.5" but fits decimal, so
            // it becomes decimal. A column with only nulls becomes text. An override or previous
            // type that a value does not fit is not re-inferred: the conversion below throws and
            // names the row.
            var type = overrides?.GetValueOrDefault(name) ?? knownTypes?.GetValueOrDefault(name) ?? (values.Length == 0
                ? "text"
                : Types.First(type => values.All(value => ConvertValue(value!, type, selection.Csv) is not null)));
            // Conversion runs for every row even when the type was inferred. With an override or
            // previous type this is where a mismatch is detected.
            foreach (var row in rows)
            {
                var value = row.Values[index];
                if (value is not null)
                {
                    row.Values[index] = ConvertValue(value, type, selection.Csv)
                        ?? throw new QueryDesignException($"{row.Line}. satırdaki '{name}' değeri {type} türüne uymuyor.");
                }
            }
            return new QueryResultColumn(name, type);
        }).ToArray();
        return (new FileData(columns, rows.Select(row => row.Values).ToArray()), presetUsed);
    }

    /// <summary>
    /// Raw selection fields from the form. UploadAsync sets Csv only for csv and Xml only for xml.
    /// </summary>
    private sealed record FileSelection(
        string Sheet,
        string Range,
        string Table,
        string Pointer,
        CsvOptions? Csv,
        XmlOptions? Xml);

    /// <summary>
    /// CSV-specific settings, parsed from the form and checked against fixed whitelists by From.
    /// </summary>
    private sealed record CsvOptions(
        string Delimiter,
        string Encoding,
        bool HasHeader,
        int SkipRecords,
        CultureInfo DecimalCulture,
        string DateFormat)
    {
        internal static CsvOptions From(IFormCollection form)
        {
            var delimiter = form["delimiter"].ToString();
            // An empty delimiter means comma and "auto" means detection; the return line keeps
            // that difference. Any other value must be one of CsvSeparators.
            if (delimiter is not ("" or "auto") && !CsvSeparators.Contains(delimiter, StringComparer.Ordinal))
            {
                throw new QueryDesignException("CSV ayırıcı olarak virgül, noktalı virgül, sekme veya dikey çizgi seçin.");
            }
            var encoding = form["csvEncoding"].ToString();
            // Empty means auto. Auto uses a BOM if one is present and falls back to UTF-8.
            if (encoding is not ("" or "auto" or "utf-8" or "utf-16le" or "utf-16be" or "windows-1254"))
            {
                throw new QueryDesignException("Geçerli bir CSV karakter kodlaması seçin.");
            }
            var header = form["csvHeader"].ToString() switch
            {
                "" or "true" => true,
                "false" => false,
                _ => throw new QueryDesignException("CSV dosyasının kolon başlığı içerip içermediğini belirtin.")
            };
            var skipText = form["csvSkipRecords"].ToString();
            var skip = 0;
            // NumberStyles.None accepts plain digits only, so "+5", " 5" and "-1" all fail to
            // parse. Parsed values must also lie between 0 and 1000.
            if (skipText.Length > 0
                && (!int.TryParse(skipText, NumberStyles.None, Invariant, out skip) || skip is < 0 or > 1000))
            {
                throw new QueryDesignException("CSV başlangıcında 0 ile 1000 arasında kayıt atlanabilir.");
            }
            // "," selects the tr-TR culture, whose decimal separator is a comma. Only the decimal
            // conversion in ConvertValue uses this culture.
            var decimalCulture = form["csvDecimal"].ToString() switch
            {
                "" or "." => Invariant,
                "," => CultureInfo.GetCultureInfo("tr-TR"),
                _ => throw new QueryDesignException("CSV ondalık ayracı için nokta veya virgül seçin.")
            };
            // Only these four exact patterns are accepted. Each is passed unchanged to
            // DateOnly.TryParseExact.
            var date = form["csvDateFormat"].ToString() switch
            {
                "" or "yyyy-MM-dd" => "yyyy-MM-dd",
                "dd.MM.yyyy" => "dd.MM.yyyy",
                "dd/MM/yyyy" => "dd/MM/yyyy",
                "MM/dd/yyyy" => "MM/dd/yyyy",
                _ => throw new QueryDesignException("Desteklenen CSV tarih biçimlerinden birini seçin.")
            };
            return new CsvOptions(delimiter is "" ? "," : delimiter, encoding is "" ? "auto" : encoding, header, skip, decimalCulture, date);
        }
    }

    /// <summary>
    /// The delimiter and encoding actually used. It is returned in the preview so the client can
    /// see what auto-detection chose.
    /// </summary>
    private sealed record CsvPreview(string Delimiter, string Encoding);

    private sealed record XmlOptions(string Path, bool Flatten);

    /// <summary>
    /// One candidate record path with the number of elements found at it. Nested is true when any
    /// of those elements has a child that itself has child elements, so reading it as flat rows
    /// would fail without flattening.
    /// </summary>
    private sealed record XmlPathItem(string Path, int Records, bool Nested);

    /// <summary>
    /// Identity is the element and attribute path with namespaces. It lets FlattenXmlRecords reject
    /// two different sources that collapse to the same dotted name.
    /// </summary>
    private sealed record XmlInputField(string Name, string Identity, string? Text);

    /// <summary>
    /// Returns the canonical text of value for type, or null when it does not fit. Integers must
    /// fit in a long. Decimals allow a sign, one decimal point and an exponent, but no thousands
    /// separators. Decimals are written with G29, so "1,50" under tr-TR becomes "1.5". Dates must
    /// match the CSV pattern, or yyyy-MM-dd without CSV options, and are written as yyyy-MM-dd.
    /// bool.TryParse accepts only true or false (any case), so "1" is not a bit.
    /// </summary>
    private static string? ConvertValue(string value, string type, CsvOptions? options) => type switch
    {
        "integer" => long.TryParse(value, NumberStyles.Integer, Invariant, out var result) ? result.ToString(Invariant) : null,
        "decimal" => decimal.TryParse(
            value,
            NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent,
            options?.DecimalCulture ?? Invariant,
            out var result)
                ? result.ToString("G29", Invariant)
                : null,
        "date" => DateOnly.TryParseExact(value, options?.DateFormat ?? "yyyy-MM-dd", Invariant, DateTimeStyles.None, out var result)
            ? result.ToString("yyyy-MM-dd", Invariant)
            : null,
        "bit" => bool.TryParse(value, out var result) ? result ? "true" : "false" : null,
        "text" => value,
        _ => null
    };

    // JSON reader

    private static (string[] Names, List<(long Line, string[] Values)> Rows) JsonRows(string text, string pointer, CancellationToken cancellation)
    {
        // Without a pointer, the root must be the record array, and the small MaxDepth makes
        // deeper documents fail while parsing with JsonException. A pointer needs room to walk
        // down to the array, hence 24.
        using var document = JsonDocument.Parse(text, new JsonDocumentOptions
        {
            MaxDepth = pointer.Length == 0 ? 4 : 24
        });
        var records = JsonRecords(document.RootElement, pointer);
        // The selected value must be a non-empty array. A scalar, an object or [] all raise the
        // same error.
        if (records.ValueKind is not JsonValueKind.Array || records.GetArrayLength() == 0)
        {
            throw new QueryDesignException(pointer.Length == 0
                ? "JSON dosyası tek seviyeli ve dolu bir kayıt dizisi olmalı."
                : "JSON kayıt dizisi boş veya seçilen yol bir diziye karşılık gelmiyor.");
        }
        if (records.GetArrayLength() > 5_000)
        {
            throw new QueryDesignException("Dosyada en fazla 5000 kayıt kullanılabilir.");
        }
        if (records[0].ValueKind is not JsonValueKind.Object)
        {
            throw new QueryDesignException("İlk JSON kaydı bir nesne olmalı.");
        }
        // Column names and their order come from the first record's properties. Later records may
        // leave properties out, and those cells stay null, but they may not add new ones.
        var names = records[0].EnumerateObject().Select(field => field.Name).ToArray();
        ValidateNames(names);
        var indexes = names.Select((name, index) => (name, index)).ToDictionary(entry => entry.name, entry => entry.index);
        var rows = new List<(long Line, string[] Values)>();
        foreach (var record in records.EnumerateArray())
        {
            cancellation.ThrowIfCancellationRequested();
            // line counts records from 1, not text lines of the file, so error messages name the
            // record position.
            var line = rows.Count + 1;
            if (record.ValueKind is not JsonValueKind.Object)
            {
                throw new QueryDesignException($"{line}. JSON kaydı bir nesne olmalı.");
            }
            var values = new string[names.Length];
            // seen catches a property name that appears twice in one record. JsonDocument itself
            // keeps both copies.
            var seen = new HashSet<int>();
            foreach (var property in record.EnumerateObject())
            {
                if (!indexes.TryGetValue(property.Name, out var index) || !seen.Add(index))
                {
                    throw new QueryDesignException($"{line}. JSON kaydında beklenmeyen veya yinelenen '{property.Name}' alanı var.");
                }
                // Strings are unescaped. Numbers and booleans keep their raw JSON text, so 1.50
                // stays "1.50" until ConvertValue normalizes it. Objects and arrays are rejected.
                values[index] = property.Value.ValueKind switch
                {
                    JsonValueKind.Null => null,
                    JsonValueKind.String => property.Value.GetString(),
                    JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False => property.Value.GetRawText(),
                    _ => throw new QueryDesignException($"{line}. JSON kaydındaki '{property.Name}' alanı tek değer olmalı.")
                };
            }
            AddRow(rows, line, values);
        }
        return (names, rows);
    }

    /// <summary>
    /// Names must number 1 to 100, each 1 to 128 characters with no control characters, and be
    /// unique ignoring case, so "Id" and "ID" together are rejected.
    /// </summary>
    private static void ValidateNames(string[] names)
    {
        if (names.Length is < 1 or > MaxColumns || names.Any(name => name.Length is < 1 or > 128 || name.Any(char.IsControl)) || names.Distinct(StringComparer.OrdinalIgnoreCase).Count() != names.Length)
        {
            throw new QueryDesignException("Dosya 1–100 benzersiz, boş olmayan kolon başlığı içermeli.");
        }
    }

    /// <summary>
    /// The count check runs before adding, so the 5000th row is accepted and the 5001st throws.
    /// Cells longer than 1024 characters or containing NUL are rejected, and the field position in
    /// the message is 1-based.
    /// </summary>
    private static void AddRow(List<(long Line, string[] Values)> rows, long line, string[] values)
    {
        if (rows.Count == 5_000) throw new QueryDesignException("Dosyada en fazla 5000 kayıt kullanılabilir.");
        var invalid = Array.FindIndex(values, value => value?.Length > 1024 || value?.Contains('\0') == true);
        if (invalid >= 0) throw new QueryDesignException($"{line}. satırın {invalid + 1}. alanı geçersiz veya 1024 karakterden uzun.");
        rows.Add((line, values));
    }

    // CSV

    private static (string[] Names, List<(long Line, string[] Values)> Rows, CsvPreview Preview) CsvRows(
        ReadOnlySpan<byte> bytes,
        CsvOptions options,
        CancellationToken cancellation)
    {
        // Decodes first, because delimiter detection parses the decoded text. Detection runs only
        // when the client asked for "auto".
        var (text, encoding) = DecodeCsv(bytes, options.Encoding);
        var delimiter = options.Delimiter == "auto"
            ? DetectCsvDelimiter(text, options.SkipRecords, cancellation)
            : options.Delimiter;
        using var parser = CsvParser(text, delimiter);
        try
        {
            SkipCsvRecords(parser, options.SkipRecords, cancellation);
            // TextFieldParser.LineNumber gives the physical line where the next record starts. Row
            // line numbers therefore stay correct when quoted fields span several lines.
            var firstLine = parser.LineNumber;
            // An empty file yields no fields. The empty name list then fails ValidateNames.
            var first = parser.ReadFields() ?? [];
            // Header names are trimmed. Without a header, names are generated and numbered from 1
            // to match the first record's field count.
            var names = options.HasHeader
                ? first.Select(name => name.Trim()).ToArray()
                : Enumerable.Range(1, first.Length).Select(index => $"Sütun {index}").ToArray();
            ValidateNames(names);
            var rows = new List<(long Line, string[] Values)>();
            // Every record must have exactly as many fields as the header, and empty fields are
            // stored as null.
            void Append(long line, string[] cells)
            {
                if (cells.Length != names.Length)
                {
                    throw new QueryDesignException($"{line}. satırın kolon sayısı CSV dosyasındaki ilk kullanılabilir kayıtla uyuşmuyor.");
                }
                AddRow(rows, line, cells.Select(value => value.Length == 0 ? null : value).ToArray());
            }
            // Without a header, the first record read above is data and must not be lost.
            if (!options.HasHeader) Append(firstLine, first);
            while (!parser.EndOfData)
            {
                cancellation.ThrowIfCancellationRequested();
                var line = parser.LineNumber;
                var cells = parser.ReadFields();
                // ReadFields returns null when only blank lines remain, which ends the loop.
                if (cells is null) break;
                Append(line, cells);
            }
            return (names, rows, new CsvPreview(delimiter, encoding));
        }
        catch (MalformedLineException exception)
        {
            throw new QueryDesignException($"{exception.LineNumber}. satırdaki CSV alanları veya tırnaklar geçersiz.");
        }
    }

    /// <summary>
    /// A UTF-8, UTF-16LE or UTF-16BE BOM is detected and stripped through skip. An explicit choice
    /// that disagrees with a present BOM is an error. Auto without a BOM means UTF-8. All decoders
    /// throw on invalid bytes. The NUL check catches a wrong guess: a UTF-16LE file without BOM
    /// read as UTF-8 turns "A" (41 00) into 'A' followed by '\0'.
    /// </summary>
    private static (string Text, string Encoding) DecodeCsv(ReadOnlySpan<byte> bytes, string requested)
    {
        var (detected, skip) = bytes.StartsWith(Utf8Marker) ? ("utf-8", 3)
            : bytes.StartsWith(Utf16Le.Preamble) ? ("utf-16le", 2)
            : bytes.StartsWith(Utf16Be.Preamble) ? ("utf-16be", 2)
            : ("", 0);
        if (detected.Length > 0 && requested != "auto" && requested != detected)
        {
            throw new QueryDesignException("CSV dosyasının kodlama işareti seçilen karakter kodlamasıyla uyuşmuyor.");
        }
        var encoding = requested == "auto" ? detected.Length == 0 ? "utf-8" : detected : requested;
        var source = encoding switch
        {
            "utf-16le" => Utf16Le,
            "utf-16be" => Utf16Be,
            "windows-1254" => CodePagesEncodingProvider.Instance.GetEncoding(1254, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback)!,
            _ => Utf8
        };
        var text = source.GetString(bytes[skip..]);
        if (text.AsSpan().Contains('\0'))
        {
            throw new QueryDesignException("CSV dosyasında boş karakter baytı var. Dosyanın karakter kodlamasını kontrol edin.");
        }
        return (text, encoding);
    }

    /// <summary>
    /// Quoted fields are honoured and whitespace is kept, so "  x  " stays padded. Exactly one
    /// delimiter is active per parser.
    /// </summary>
    private static TextFieldParser CsvParser(string text, string delimiter)
    {
        var parser = new TextFieldParser(new StringReader(text))
        {
            HasFieldsEnclosedInQuotes = true,
            TrimWhiteSpace = false
        };
        parser.SetDelimiters(delimiter);
        return parser;
    }

    /// <summary>
    /// Skips whole records, not physical lines, so a quoted field spanning lines counts once.
    /// Running out of records before the skip is done is an error.
    /// </summary>
    private static void SkipCsvRecords(TextFieldParser parser, int skip, CancellationToken cancellation)
    {
        for (var index = 0; index < skip; index++)
        {
            cancellation.ThrowIfCancellationRequested();
            if (parser.ReadFields() is null) throw new QueryDesignException("CSV dosyasında atlama sonrasında kayıt kalmadı.");
        }
    }

    /// <summary>
    /// Tries each candidate in order after the same skip. A candidate is "shaped" when the first
    /// record splits into more than one field. It is also "consistent" when up to 24 following
    /// records give the same count. Exactly one consistent candidate wins. Several consistent ones,
    /// or none consistent with several shaped, is ambiguous. Example: "a;b,c" then "1;2,3" is
    /// consistent for both comma and semicolon, so detection refuses. A single shaped candidate is
    /// used; with none, comma is returned.
    /// </summary>
    private static string DetectCsvDelimiter(string text, int skip, CancellationToken cancellation)
    {
        List<string> shaped = [];
        List<string> consistent = [];
        foreach (var delimiter in CsvSeparators)
        {
            using var parser = CsvParser(text, delimiter);
            try
            {
                SkipCsvRecords(parser, skip, cancellation);
                var columns = parser.ReadFields()?.Length ?? 0;
                if (columns <= 1) continue;
                shaped.Add(delimiter);
                var sameShape = true;
                for (var checkedRows = 0; checkedRows < 24 && !parser.EndOfData; checkedRows++)
                {
                    cancellation.ThrowIfCancellationRequested();
                    if (parser.ReadFields()?.Length != columns)
                    {
                        sameShape = false;
                        break;
                    }
                }
                if (sameShape) consistent.Add(delimiter);
            }
            catch (MalformedLineException)
            {
            }
        }
        if (consistent.Count == 1) return consistent[0];
        if (consistent.Count > 1 || shaped.Count > 1)
        {
            throw new QueryDesignException("CSV ayırıcısı kesin belirlenemedi. Dosyanın ayırıcısını elle seçin.");
        }
        return shaped.Count == 1 ? shaped[0] : ",";
    }

    // XML

    private static XmlPathItem[] XmlPaths(XElement root, CancellationToken cancellation)
    {
        // Walks the tree depth-first with an explicit stack, so deep documents cannot overflow the
        // call stack. Counts every distinct element path, visiting at most 50,000 elements and
        // descending at most 20 levels. Only paths whose elements carry ordinary attributes or
        // child elements are listed, since only those can be records. Results are ordered by count
        // (highest first), then by path, and cut to 80.
        var paths = new Dictionary<string, (int Records, bool Objects, bool Nested)>(StringComparer.Ordinal);
        var pending = new Stack<(XElement Node, string Path, int Depth)>();
        pending.Push((root, Part(root.Name), 1));
        var visited = 0;
        while (pending.TryPop(out var item))
        {
            cancellation.ThrowIfCancellationRequested();
            if (++visited > 50_000) break;
            var path = "/" + item.Path;
            var children = item.Node.Elements().ToArray();
            var (records, objects, nested) = paths.GetValueOrDefault(path);
            // Objects and Nested accumulate across all elements at the same path: one element with
            // children is enough to set them.
            paths[path] = (records + 1, objects || item.Node.Attributes().Any(OrdinaryAttribute) || children.Length != 0, nested || children.Any(child => child.HasElements));
            if (item.Depth < 20)
            {
                // Children are pushed in reverse so they are popped, and counted, in document
                // order.
                for (var child = children.Length - 1; child >= 0; child--)
                {
                    var childPath = $"{item.Path}/{Part(children[child].Name)}";
                    // Child paths longer than 1023 characters are dropped with their subtrees. The
                    // leading "/" added later keeps the full path within the 1024 limit of
                    // XmlRecordPath.
                    if (childPath.Length <= 1023) pending.Push((children[child], childPath, item.Depth + 1));
                }
            }
        }
        return paths
            .Where(pair => pair.Value.Objects)
            .OrderByDescending(pair => pair.Value.Records)
            .ThenBy(pair => pair.Key, StringComparer.Ordinal)
            .Take(80)
            .Select(pair => new XmlPathItem(pair.Key, pair.Value.Records, pair.Value.Nested))
            .ToArray();

        string Part(XName name)
        {
            // Prefixes are looked up from the root's in-scope declarations. An element in the
            // default namespace, or in one with no prefix on the root, is shown by local name
            // only, which XmlRecordPath then matches in any namespace.
            var prefix = root.GetPrefixOfNamespace(name.Namespace);
            return prefix is { Length: > 0 } ? $"{prefix}:{name.LocalName}" : name.LocalName;
        }
    }

    /// <summary>
    /// Resolves a path such as /p:Root/Items/Item one step at a time. The first step must match the
    /// root itself; each later step matches the child elements of all previous matches. An
    /// unprefixed step matches any namespace, but only if all its matches share one. A prefixed
    /// step resolves the prefix on the root. Take keeps one more element than each limit, so an
    /// oversized level or result can still be detected.
    /// </summary>
    private static XElement[] XmlRecordPath(XElement root, string path, CancellationToken cancellation)
    {
        if (path.Length > 1024 || !path.StartsWith('/')) throw new QueryDesignException("XML kayıt yolu /Kök/Liste/Kayıt biçiminde olmalı.");
        var parts = path[1..].Split('/');
        // Split always returns at least one part, so "/" and "/a//b" fail through the empty-part
        // test rather than the count.
        if (parts.Length is < 1 or > 24 || parts.Any(part => part.Length == 0))
        {
            throw new QueryDesignException("XML kayıt yolu en fazla 24 dolu öğe adı içermeli.");
        }
        var records = new[] { root };
        for (var index = 0; index < parts.Length; index++)
        {
            cancellation.ThrowIfCancellationRequested();
            var (name, ns) = ParseToken(parts[index]);
            IEnumerable<XElement> candidates = index == 0 ? records : records.SelectMany(node => node.Elements());
            records = [.. candidates.Where(node => node.Name.LocalName == name && (ns is null || node.Name.Namespace == ns)).Take(index == parts.Length - 1 ? 5_001 : 50_001)];
            if (records.Length == 0) throw new QueryDesignException($"'{path}' XML kayıt yolu bulunamadı.");
            if (ns is null && records.Select(node => node.Name.Namespace).Distinct().Skip(1).Any())
            {
                throw new QueryDesignException($"'{parts[index]}' XML öğesinin ad alanı belirsiz. Kökten tanımlanan ad alanı önekini ekleyin.");
            }
            if (records.Length > 50_000) throw new QueryDesignException("XML kayıt yolunun bir ara düzeyi 50.000 öğeyi aşıyor.");
        }
        return records;

        (string Name, XNamespace? Ns) ParseToken(string token)
        {
            // At most one colon is allowed, and each piece must be a valid NCName. A
            // QueryDesignException about an unknown prefix is not an XmlException, so it passes
            // through the catch unchanged.
            var pieces = token.Split(':');
            if (pieces.Length > 2) throw new QueryDesignException("XML kayıt yolundaki öğe adı geçersiz.");
            try
            {
                foreach (var piece in pieces) XmlConvert.VerifyNCName(piece);
                var name = pieces[^1];
                var ns = pieces.Length == 1 ? null : root.GetNamespaceOfPrefix(pieces[0])
                    ?? throw new QueryDesignException($"'{pieces[0]}' için XML kökünde ad alanı öneki tanımlı değil.");
                return (name, ns);
            }
            catch (XmlException)
            {
                throw new QueryDesignException("XML kayıt yolu yalnız XML öğe adları ve ad alanı önekleri içermeli.");
            }
        }
    }

    /// <summary>
    /// Runs in two passes. The first flattens each record into a name-to-text map and gathers every
    /// column name seen in any record. It also requires each name to always come from the same
    /// element path and namespace. The second pass emits one row per record in the order of names,
    /// with null where a record lacks that field. Empty text becomes null.
    /// </summary>
    private static (string[] Names, List<(long Line, string[] Values)> Rows) FlattenXmlRecords(XElement[] records, CancellationToken cancellation)
    {
        var fieldIdentities = new Dictionary<string, string>(StringComparer.Ordinal);
        var normalized = new List<Dictionary<string, string?>>(records.Length);
        foreach (var record in records)
        {
            cancellation.ThrowIfCancellationRequested();
            var line = normalized.Count + 1L;
            var row = new Dictionary<string, string?>(StringComparer.Ordinal);
            foreach (var field in FlattenXmlFields(record, "", "", 0, line))
            {
                if (!row.TryAdd(field.Name, field.Text is { Length: 0 } ? null : field.Text))
                    throw new QueryDesignException($"{line}. XML kaydında '{field.Name}' alanı yinelendi.");
                if (fieldIdentities.TryGetValue(field.Name, out var identity) && identity != field.Identity)
                    throw new QueryDesignException($"'{field.Name}' XML sütunu farklı öğe yollarına veya ad alanlarına karşılık geliyor.");
                fieldIdentities.TryAdd(field.Name, field.Identity);
                // The column limit is checked while names accumulate, so a wide document fails at
                // the first excess field instead of after reading every record.
                if (fieldIdentities.Count > MaxColumns) throw new QueryDesignException("İç içe XML kayıtları en fazla 100 sütuna açılabilir.");
            }
            normalized.Add(row);
        }
        var names = fieldIdentities.Keys.ToArray();
        ValidateNames(names);
        var rows = new List<(long Line, string[] Values)>(records.Length);
        foreach (var row in normalized)
        {
            cancellation.ThrowIfCancellationRequested();
            AddRow(rows, rows.Count + 1L, names.Select(name => row.GetValueOrDefault(name)).ToArray());
        }
        return (names, rows);
    }

    private static IEnumerable<XmlInputField> FlattenXmlFields(XElement node, string name, string identity, int depth, long line)
    {
        if (depth > 16) throw new QueryDesignException($"{line}. XML kaydında alan derinliği 16 düzeyi aşıyor.");
        var prefix = name.Length == 0 ? "" : $"{name}.";
        foreach (var attribute in node.Attributes().Where(OrdinaryAttribute))
            yield return new XmlInputField($"{prefix}@{attribute.Name.LocalName}", $"{identity}/@{attribute.Name}", attribute.Value);
        // xsi:nil equal to "true" or "1" yields a null value instead of the element's text.
        var nil = (string?)node.Attribute(InstanceNamespace + "nil") is "true" or "1";
        if (!nil && node.HasElements)
        {
            if (node.Nodes().OfType<XText>().Any(text => !string.IsNullOrWhiteSpace(text.Value)))
                throw new QueryDesignException($"{line}. XML kaydındaki '{name}' hem serbest metin hem iç içe öğeler içeriyor.");
            foreach (var child in node.Elements())
            foreach (var field in FlattenXmlFields(child, prefix + child.Name.LocalName, $"{identity}\x1F{child.Name}", depth + 1, line))
                yield return field;
            // A node with child elements contributes only its descendants' fields, never its own
            // text.
            yield break;
        }
        if (nil && (node.HasElements || !string.IsNullOrWhiteSpace(node.Value)))
            throw new QueryDesignException($"{line}. XML kaydındaki '{name}' boş olarak işaretlenmiş ve içerik barındırıyor.");
        // The record element itself has an empty name, so its own text is never a field.
        if (name.Length > 0) yield return new XmlInputField(name, identity, nil ? null : node.Value);
    }

    /// <summary>
    /// Excludes namespace declarations, xsi:* and xml:* attributes, which are markup rather than
    /// data.
    /// </summary>
    private static bool OrdinaryAttribute(XAttribute attribute) =>
        !attribute.IsNamespaceDeclaration && attribute.Name.Namespace != InstanceNamespace && attribute.Name.Namespace != XNamespace.Xml;

    /// <summary>
    /// Parses with the shared settings. Malformed XML is reported with the parser's line and
    /// column. A successful load always has a root, so Root is non-null.
    /// </summary>
    private static XElement XmlRoot(string text)
    {
        try
        {
            using var reader = XmlReader.Create(new StringReader(text), XmlSettings);
            return XDocument.Load(reader).Root!;
        }
        catch (XmlException exception)
        {
            throw new QueryDesignException($"XML biçimi geçersiz (satır {exception.LineNumber}, sütun {exception.LinePosition}).");
        }
    }

    /// <summary>
    /// Without a path, records are the root's direct children. 5001 are taken so that more than
    /// 5000 can be reported. Flattening hands off to FlattenXmlRecords. Otherwise columns come from
    /// the first record's fields, and later records may omit fields but not add new ones.
    /// </summary>
    private static (string[] Names, List<(long Line, string[] Values)> Rows) XmlRows(string text, XmlOptions options, CancellationToken cancellation)
    {
        var root = XmlRoot(text);
        var records = options.Path.Length == 0 ? root.Elements().Take(5_001).ToArray() : XmlRecordPath(root, options.Path, cancellation);
        if (records.Length == 0) throw new QueryDesignException("XML dosyasının kök öğesi en az bir kayıt öğesi içermeli.");
        if (records.Length > 5_000) throw new QueryDesignException("Dosyada en fazla 5000 kayıt kullanılabilir.");
        if (options.Flatten) return FlattenXmlRecords(records, cancellation);
        var names = XmlFields(records[0], 1).Select(field => field.Name).ToArray();
        ValidateNames(names);
        var indexes = names.Select((name, index) => (name, index)).ToDictionary(entry => entry.name, entry => entry.index);
        var rows = new List<(long Line, string[] Values)>();
        foreach (var record in records)
        {
            cancellation.ThrowIfCancellationRequested();
            var line = rows.Count + 1;
            var values = new string[names.Length];
            foreach (var (name, value) in XmlFields(record, line))
            {
                if (!indexes.TryGetValue(name, out var index))
                {
                    throw new QueryDesignException($"{line}. XML kaydında beklenmeyen '{name}' alanı var.");
                }
                values[index] = value is { Length: 0 } ? null : value;
            }
            AddRow(rows, line, values);
        }
        return (names, rows);
    }

    /// <summary>
    /// Attributes are keyed by local name only, so two attributes with the same local name in
    /// different namespaces collide and trip the duplicate check. A child element that has its own
    /// elements is rejected. Here only the literal xsi:nil="true" produces null.
    /// </summary>
    private static List<(string Name, string? Value)> XmlFields(XElement record, long line)
    {
        var fields = new List<(string Name, string? Value)>();
        foreach (var attribute in record.Attributes().Where(attribute => !attribute.IsNamespaceDeclaration && attribute.Name.Namespace != InstanceNamespace && attribute.Name.Namespace != XNamespace.Xml))
        {
            fields.Add((attribute.Name.LocalName, attribute.Value));
        }
        foreach (var element in record.Elements())
        {
            if (element.HasElements) throw new QueryDesignException($"{line}. XML kaydındaki '{element.Name.LocalName}' alanı tek değer olmalı.");
            fields.Add((element.Name.LocalName, (string?)element.Attribute(InstanceNamespace + "nil") == "true" ? null : element.Value));
        }
        var duplicate = fields.GroupBy(field => field.Name, StringComparer.Ordinal).FirstOrDefault(group => group.Count() > 1);
        if (duplicate is not null) throw new QueryDesignException($"{line}. XML kaydında '{duplicate.Key}' alanı yinelendi.");
        return fields;
    }

    // XLSX

    private static WorkbookSheetName[] WorkbookSheets(byte[] buffer, int length, CancellationToken cancellation)
    {
        // One budget is shared across all sheets, so table discovery for the whole workbook is
        // capped at 64 MiB of declared part size. ZIP and XML failures are reported as a damaged
        // workbook.
        try
        {
            using var archive = new ZipArchive(new MemoryStream(buffer, 0, length, false), ZipArchiveMode.Read);
            var budget = new WorkbookTableBudget();
            return Workbook(archive, cancellation).Sheets
                .Select(sheet => new WorkbookSheetName(sheet.Name, sheet.Hidden, TableNames(archive, sheet, budget, cancellation))).ToArray();
        }
        catch (Exception exception) when (exception is InvalidDataException or XmlException)
        {
            throw new QueryDesignException("XLSX dosyası geçerli bir Excel çalışma kitabı değil veya bozuk.");
        }
    }

    /// <summary>
    /// Streams the chosen worksheet row by row. With a table, columns and data bounds come from the
    /// table definition and no header row is read from the sheet. Otherwise the first non-empty
    /// row, or the first row of the given range, gives the headers. Data rows follow until the
    /// bounds end, and empty rows are skipped.
    /// </summary>
    private static (string[] Names, List<(long Line, string[] Values)> Rows) XlsxRows(
        byte[] buffer,
        int length,
        string sheetName,
        string selectedRange,
        string tableName,
        CancellationToken cancellation)
    {
        try
        {
            using var archive = new ZipArchive(new MemoryStream(buffer, 0, length, false), ZipArchiveMode.Read);
            var (sheets, date1904) = Workbook(archive, cancellation);
            // A named sheet is matched ignoring case. Without a name, the first visible sheet is
            // used, or the first sheet when all are hidden.
            var sheet = sheetName.Length > 0
                ? sheets.FirstOrDefault(candidate => string.Equals(candidate.Name, sheetName, StringComparison.OrdinalIgnoreCase))
                    ?? throw new QueryDesignException("Seçilen XLSX çalışma sayfası bulunamadı.")
                : sheets.FirstOrDefault(candidate => !candidate.Hidden) ?? sheets[0];
            if (tableName.Length > 255 || tableName.Any(char.IsControl)) throw new QueryDesignException("Geçerli bir XLSX tablo adı seçin.");
            // A table and a range cannot be combined, because the table already fixes the bounds.
            if (tableName.Length > 0 && !string.IsNullOrWhiteSpace(selectedRange)) throw new QueryDesignException("XLSX tablosu veya hücre aralığından birini seçin.");
            var table = tableName.Length == 0 ? null : SelectWorkbookTable(archive, sheet, tableName, cancellation);
            var bounds = table?.Data ?? ParseRange(selectedRange);
            var strings = SharedStrings(archive);
            var dateStyles = DateStyles(archive);
            var entry = Part(archive, sheet.Path) ?? throw new QueryDesignException("XLSX çalışma sayfası bulunamadı.");
            var tableColumns = table?.Columns;
            // Maps sheet column index to table column position. For a table spanning C:E, columns
            // 2, 3 and 4 map to 0, 1 and 2.
            var tableIndexes = table is null ? null : table.Columns.Select((_, index) => (Column: table.Data.FirstColumn + index, Index: index)).ToDictionary(item => item.Column, item => item.Index);
            var rows = new List<(long Line, string[] Values)>();
            long rowNumber = 0;
            using var reader = XmlReader.Create(entry.Open(), XmlSettings);
            reader.MoveToContent();
            while (!reader.EOF)
            {
                // Anything other than a row element in the main namespace is stepped over one node
                // at a time.
                if (reader.NodeType != XmlNodeType.Element || reader.LocalName != "row" || reader.NamespaceURI != MainNamespace.NamespaceName)
                {
                    reader.Read();
                    continue;
                }
                cancellation.ThrowIfCancellationRequested();
                // XNode.ReadFrom consumes the whole row element and leaves the reader on the next
                // node. That is why this branch does not call Read.
                var row = (XElement)XNode.ReadFrom(reader);
                // A row without a valid r attribute takes the previous number plus one, so the
                // first unnumbered row becomes row 1.
                rowNumber = long.TryParse((string?)row.Attribute("r"), NumberStyles.None, Invariant, out var parsed) ? parsed : rowNumber + 1;
                if (bounds is not null)
                {
                    if (rowNumber < bounds.FirstRow) continue;
                    // Reading stops past the last row, which depends on rows being stored in
                    // ascending order. With a range and no table, a row after FirstRow while
                    // headers are still missing also stops reading, so the header must sit in the
                    // range's first row.
                    if (rowNumber > bounds.LastRow || (tableColumns is null && rowNumber != bounds.FirstRow)) break;
                }
                var values = RowValues(row, rowNumber, strings, dateStyles, date1904, bounds);
                if (values.Count == 0) continue;
                string[] cells;
                if (tableColumns is null)
                {
                    // Headers are the non-empty cells ordered by column and trimmed. An empty
                    // header cell creates no column, so a later data cell under it fails the
                    // lookup below. For example, headers in A and C with data in B is an error.
                    var orderedColumns = values.OrderBy(item => item.Key).ToArray();
                    tableColumns = orderedColumns.Select(item => item.Value.Trim()).ToArray();
                    ValidateNames(tableColumns);
                    tableIndexes = orderedColumns.Select((item, index) => (item.Key, index)).ToDictionary(entry => entry.Key, entry => entry.index);
                    continue;
                }
                cells = new string[tableColumns.Length];
                foreach (var (column, value) in values)
                {
                    if (!tableIndexes!.TryGetValue(column, out var index)) throw new QueryDesignException($"{rowNumber}. satırda başlığı olmayan bir kolon var.");
                    cells[index] = value;
                }
                AddRow(rows, rowNumber, cells);
            }
            if (tableColumns is null) throw new QueryDesignException(bounds is null
                ? "XLSX çalışma sayfasının ilk satırı kolon başlıklarını içermeli."
                : $"XLSX aralığının {bounds.FirstRow}. satırı kolon başlıklarını içermeli.");
            if (rows.Count == 0) throw new QueryDesignException(table is null
                ? "Seçilen XLSX verisinde başlık satırından sonra en az bir kayıt olmalı."
                : "Seçilen XLSX tablosunda en az bir veri kaydı olmalı.");
            return (tableColumns, rows);
        }
        catch (Exception exception) when (exception is InvalidDataException or XmlException)
        {
            throw new QueryDesignException("XLSX dosyası geçerli bir Excel çalışma kitabı değil veya bozuk.");
        }
    }

    /// <summary>
    /// entry.Length is the uncompressed size declared in the ZIP directory. Checking it before Open
    /// refuses oversized parts without inflating them. A missing part returns null, and callers
    /// decide whether that is fatal.
    /// </summary>
    private static ZipArchiveEntry? Part(ZipArchive archive, string path)
    {
        var entry = archive.GetEntry(path);
        if (entry is not null && entry.Length > MaxPartBytes) throw new QueryDesignException("XLSX içeriği açıldığında 32 MB sınırını aşıyor.");
        return entry;
    }

    private static XmlReader PartReader(ZipArchiveEntry entry) => XmlReader.Create(entry.Open(), XmlSettings);

    /// <summary>
    /// Reads workbook.xml for each sheet's name, relationship id and visibility, and for the 1904
    /// date flag. It then reads the workbook relationships for internal worksheet targets. Relative
    /// targets are resolved under "xl/" because the workbook part lives there, and a leading "/"
    /// means the package root. Sheets whose relationship is missing are dropped, and workbook order
    /// is kept.
    /// </summary>
    private static (WorkbookSheet[] Sheets, bool Date1904) Workbook(ZipArchive archive, CancellationToken cancellation)
    {
        var workbookEntry = Part(archive, "xl/workbook.xml") ?? throw new QueryDesignException("XLSX dosyasında çalışma kitabı bulunamadı.");
        List<(string Name, string RelationshipId, bool Hidden)> labels = [];
        bool date1904 = false;
        using (var workbookReader = PartReader(workbookEntry))
        {
            while (workbookReader.Read())
            {
                if (workbookReader.NodeType != XmlNodeType.Element || workbookReader.NamespaceURI != MainNamespace.NamespaceName) continue;
                if (workbookReader.LocalName == "workbookPr")
                {
                    var date = workbookReader.GetAttribute("date1904");
                    // Dates are counted from the 1904 base when date1904 is "1" or "true".
                    // SerialText uses this flag.
                    date1904 = date is "1" or "true";
                }
                else if (workbookReader.LocalName == "sheet" && workbookReader.GetAttribute("name") is { Length: > 0 } name
                    && workbookReader.GetAttribute("id", RelationshipNamespace.NamespaceName) is { Length: > 0 } relationshipId)
                {
                    cancellation.ThrowIfCancellationRequested();
                    // Both hidden and veryHidden mark a sheet hidden. XlsxRows then skips it when
                    // no sheet is named.
                    labels.Add((name, relationshipId, workbookReader.GetAttribute("state") is "hidden" or "veryHidden"));
                }
            }
        }
        if (labels.Count == 0) throw new QueryDesignException("XLSX çalışma kitabında sayfa bulunamadı.");
        // Names are compared ignoring case, matching how XlsxRows looks a sheet up.
        if (labels.Select(label => label.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() != labels.Count)
            throw new QueryDesignException("XLSX çalışma sayfası adları benzersiz olmalı.");
        var relationships = Part(archive, "xl/_rels/workbook.xml.rels") ?? throw new QueryDesignException("XLSX sayfa ilişkileri bulunamadı.");
        Dictionary<string, string> targets = new(StringComparer.Ordinal);
        using (var relationshipReader = PartReader(relationships))
        {
            while (relationshipReader.Read())
            {
                if (relationshipReader.NodeType != XmlNodeType.Element || relationshipReader.LocalName != "Relationship" || relationshipReader.NamespaceURI != PackageNamespace.NamespaceName) continue;
                var id = relationshipReader.GetAttribute("Id");
                var target = relationshipReader.GetAttribute("Target");
                if (id is not { Length: > 0 } || relationshipReader.GetAttribute("Type") != RelationshipNamespace.NamespaceName + "/worksheet"
                    || relationshipReader.GetAttribute("TargetMode") == "External" || target is not { Length: > 0 }) continue;
                cancellation.ThrowIfCancellationRequested();
                var resolved = target.StartsWith('/') ? target[1..] : "xl/" + target;
                if (!targets.TryAdd(id, resolved)) throw new QueryDesignException("XLSX sayfa ilişkileri yineleniyor.");
            }
        }
        WorkbookSheet[] sheets = [.. labels.Where(label => targets.ContainsKey(label.RelationshipId)).Select(label => new WorkbookSheet(label.Name, targets[label.RelationshipId], label.Hidden))];
        if (sheets.Length == 0) throw new QueryDesignException("XLSX çalışma sayfalarının dosyaları bulunamadı.");
        return (sheets, date1904);
    }

    /// <summary>
    /// Columns are zero-based as returned by ColumnIndex, and rows are one-based as in sheet
    /// references. Both ends are inclusive.
    /// </summary>
    private sealed record CellRange(int FirstColumn, int LastColumn, long FirstRow, long LastRow)
    {
        internal bool IncludesColumn(int column) => column >= FirstColumn && column <= LastColumn;
    }
    private sealed record WorkbookSheet(string Name, string Path, bool Hidden);
    private sealed record WorkbookSheetName(string Name, bool Hidden, WorkbookTableName[] Tables);
    private sealed record WorkbookTableName(string Name, string Range);
    private sealed record WorkbookTable(CellRange Data, string[] Columns);

    /// <summary>
    /// Subtracts each opened part's declared uncompressed length from a 64 MiB allowance. Once the
    /// allowance goes negative, that open and every later one throws.
    /// </summary>
    private sealed class WorkbookTableBudget
    {
        private long _remaining = 64L * 1024 * 1024;
        internal XmlReader Open(ZipArchiveEntry entry)
        {
            if ((_remaining -= entry.Length) < 0) throw new QueryDesignException("XLSX tablo keşfi 64 MB içerik sınırını aşıyor.");
            return PartReader(entry);
        }
    }

    /// <summary>
    /// Streams the si items in order, so the list index equals the shared-string index used by "s"
    /// cells. ReadFrom consumes each item, so Read is only called for other nodes.
    /// </summary>
    private static List<string> SharedStrings(ZipArchive archive)
    {
        var entry = Part(archive, "xl/sharedStrings.xml");
        if (entry is null) return [];
        var shared = new List<string>();
        using var reader = PartReader(entry);
        reader.MoveToContent();
        while (!reader.EOF)
        {
            if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "si" && reader.NamespaceURI == MainNamespace.NamespaceName)
            {
                shared.Add(RichText((XElement)XNode.ReadFrom(reader)));
            }
            else reader.Read();
        }
        return shared;
    }

    /// <summary>
    /// Concatenates every t element, which covers rich-text runs, but skips phonetic rPh runs that
    /// are not part of the displayed text.
    /// </summary>
    private static string RichText(XElement item) => string.Concat(
        item.Descendants(MainNamespace + "t")
            .Where(text => !text.Ancestors(MainNamespace + "rPh").Any())
            .Select(text => text.Value));

    /// <summary>
    /// Returns the positions in cellXfs whose number format shows a date or time. A cell's s
    /// attribute indexes this list, so the position counter advances for every xf, matched or not.
    /// A format counts when its id lies in the built-in ranges tested below, or when it is a custom
    /// code accepted by IsDateCode.
    /// </summary>
    private static HashSet<int> DateStyles(ZipArchive archive)
    {
        var entry = Part(archive, "xl/styles.xml");
        if (entry is null) return [];
        XDocument document;
        using (var reader = PartReader(entry)) document = XDocument.Load(reader);
        var custom = new Dictionary<int, string>();
        foreach (var number in document.Descendants(MainNamespace + "numFmt"))
        {
            if (int.TryParse((string?)number.Attribute("numFmtId"), NumberStyles.None, Invariant, out var id))
                custom[id] = (string?)number.Attribute("formatCode") ?? "";
        }
        var result = new HashSet<int>();
        var styleIndex = 0;
        foreach (var xf in document.Root?.Element(MainNamespace + "cellXfs")?.Elements(MainNamespace + "xf") ?? [])
        {
            if (int.TryParse((string?)xf.Attribute("numFmtId"), NumberStyles.None, Invariant, out var id)
                && (id is >= 14 and <= 22 or >= 27 and <= 36 or >= 45 and <= 47 or >= 50 and <= 58 || custom.TryGetValue(id, out var code) && IsDateCode(code)))
            {
                result.Add(styleIndex);
            }
            styleIndex++;
        }
        return result;
    }

    /// <summary>
    /// Looks for y, m, d, h or s outside quoted literals and bracketed sections, and skips the
    /// character after *, \ or _. Examples: "dd/mm/yyyy" is a date, "0.00\"d\"" is not because the
    /// d is quoted, "[Red]0" is not, and "[h]:mm" is a date through the mm after the bracket.
    /// </summary>
    private static bool IsDateCode(string code)
    {
        var quoted = false;
        var bracketed = false;
        for (var index = 0; index < code.Length; index++)
        {
            var current = code[index];
            if (current == '"') quoted = !quoted;
            else if (!quoted)
            {
                if (current is '*' or '\\' or '_') index++;
                else if (current == '[') bracketed = true;
                else if (current == ']') bracketed = false;
                else if (!bracketed && "ymdhsYMDHS".Contains(current)) return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Maps zero-based column index to non-empty cell text. A cell without a reference takes the
    /// previous position plus one, starting at 0. Cells outside the bounds are skipped. Two cells
    /// resolving to the same column are an error.
    /// </summary>
    private static Dictionary<int, string> RowValues(XElement row, long rowNumber, List<string> strings, HashSet<int> dateStyles, bool date1904, CellRange? bounds)
    {
        var values = new Dictionary<int, string>();
        var position = -1;
        foreach (var cell in row.Elements(MainNamespace + "c"))
        {
            position = ColumnIndex((string?)cell.Attribute("r")) ?? position + 1;
            if (bounds is not null && !bounds.IncludesColumn(position)) continue;
            var value = CellValue(cell, rowNumber, strings, dateStyles, date1904);
            if (value is { Length: > 0 } && !values.TryAdd(position, value)) throw new QueryDesignException($"{rowNumber}. XLSX satırında yinelenen hücre var.");
        }
        return values;
    }

    /// <summary>
    /// Reads up to three leading capital letters as a base-26 column number with no zero digit,
    /// then makes it zero-based. Example: "AB12" gives 1*26+2=28, returned as 27. "XFD" is 16384,
    /// the largest accepted. Lowercase or missing letters give null; the row digits are ignored
    /// here.
    /// </summary>
    private static int? ColumnIndex(string? reference)
    {
        if (reference is null) return null;
        var result = 0;
        var index = 0;
        while (index < reference.Length && reference[index] is >= 'A' and <= 'Z' && index < 3) result = result * 26 + reference[index++] - 'A' + 1;
        return index > 0 && result <= 16384 ? result - 1 : null;
    }

    /// <summary>
    /// Maps a cell to text from its t attribute. "s" indexes shared strings, "inlineStr" uses rich
    /// text, "str" is a formula string result, and "b" must be 1 or 0. "e" error cells always
    /// throw. "d" is an ISO date. Anything else is numeric: date-styled numbers go through
    /// SerialText, and other values keep their stored text.
    /// </summary>
    private static string? CellValue(XElement cell, long rowNumber, List<string> strings, HashSet<int> dateStyles, bool date1904)
    {
        var value = cell.Element(MainNamespace + "v")?.Value;
        switch ((string?)cell.Attribute("t"))
        {
            case "s":
                // A missing v makes value null, TryParse fails, and the cell is reported as an
                // invalid reference.
                return int.TryParse(value, NumberStyles.None, Invariant, out var index) && index < strings.Count
                    ? strings[index]
                    : throw new QueryDesignException($"{rowNumber}. satırda geçersiz paylaşılan metin başvurusu var.");
            case "inlineStr":
                return cell.Element(MainNamespace + "is") is { } inline ? RichText(inline) : null;
            case "str":
                return value;
            case "b":
                return value switch { "1" => "true", "0" => "false", _ => throw new QueryDesignException($"{rowNumber}. satırdaki mantıksal hücre geçersiz.") };
            case "e":
                throw new QueryDesignException($"{rowNumber}. satırda hata değeri içeren bir hücre var ({value}).");
            case "d":
                return DateTime.TryParse(value, Invariant, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var parsed)
                    ? DateText(parsed)
                    : throw new QueryDesignException($"{rowNumber}. satırdaki tarih hücresi geçersiz.");
        }
        if (string.IsNullOrEmpty(value)) return null;
        if (!double.TryParse(value, NumberStyles.Float, Invariant, out var number)) throw new QueryDesignException($"{rowNumber}. satırdaki sayısal hücre geçersiz.");
        if (int.TryParse((string?)cell.Attribute("s"), NumberStyles.None, Invariant, out var style) && dateStyles.Contains(style)) return SerialText(number, date1904, rowNumber);
        // Only long fractional or exponent text is rounded to 15 significant digits, so
        // "0.30000000000000004" becomes "0.3". Long integer text such as an account number is kept
        // digit for digit.
        return value.Length > 15 && value.AsSpan().IndexOfAny('.', 'E', 'e') >= 0 ? number.ToString("G15", Invariant) : value;
    }

    /// <summary>
    /// In the 1904 system, 1462 is added to get the OLE Automation day number that
    /// DateTime.FromOADate expects. Negative serials, and day numbers from 2,958,466 upward (past
    /// DateTime.MaxValue), are rejected. A serial below 1 holds only a time, so 0.5 becomes
    /// "12:00:00" in either system.
    /// </summary>
    private static string SerialText(double serial, bool date1904, long rowNumber)
    {
        var day = date1904 ? serial + 1462 : serial;
        if (serial < 0 || day >= 2_958_466) throw new QueryDesignException($"{rowNumber}. satırdaki tarih aralık dışında.");
        var value = DateTime.FromOADate(day);
        return serial < 1 ? value.ToString("HH:mm:ss", Invariant) : DateText(value);
    }

    /// <summary>
    /// Midnight values are written as a date only, so pure dates do not gain " 00:00:00".
    /// </summary>
    private static string DateText(DateTime value) => value.TimeOfDay == TimeSpan.Zero
        ? value.ToString("yyyy-MM-dd", Invariant)
        : value.ToString("yyyy-MM-dd HH:mm:ss", Invariant);

    // ODS

    private static readonly XNamespace OdsOffice = "urn:oasis:names:tc:opendocument:xmlns:office:1.0";
    private static readonly XNamespace OdsTable = "urn:oasis:names:tc:opendocument:xmlns:table:1.0";
    private static readonly XNamespace OdsStyle = "urn:oasis:names:tc:opendocument:xmlns:style:1.0";
    private static readonly XNamespace OdsText = "urn:oasis:names:tc:opendocument:xmlns:text:1.0";

    /// <summary>
    /// Lists ODS sheets for Workbook mode. Tables are never discovered for ODS, so each sheet
    /// carries an empty list.
    /// </summary>
    private static WorkbookSheetName[] OdsSheets(byte[] buffer, int length, CancellationToken cancellation) =>
        ReadOds(buffer, length, (archive, contents) => OdsSheets(archive, contents, cancellation));

    /// <summary>
    /// Collects table styles marked as hidden, first from styles.xml and then from content.xml's
    /// automatic styles, which override earlier entries with the same name. It then lists each
    /// table:table directly under office:spreadsheet. Names must be 1 to 255 characters, contain no
    /// control characters and be unique ignoring case. A sheet is hidden when its style name maps
    /// to true.
    /// </summary>
    private static WorkbookSheetName[] OdsSheets(ZipArchive archive, ZipArchiveEntry contents, CancellationToken cancellation)
    {
        Dictionary<string, bool> hiddenStyles = new(StringComparer.Ordinal);
        if (OdsPart(archive, "styles.xml") is { } styles)
        {
            using var reader = PartReader(styles);
            // In styles.xml, style:style elements sit two levels below the root, so the container
            // depth is 1.
            ReadOdsStyles(reader, hiddenStyles, cancellation, 1);
        }
        using var document = PartReader(contents);
        OdsSpreadsheet(document, hiddenStyles, cancellation);
        var sheets = new List<WorkbookSheetName>();
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // OdsSpreadsheet leaves the reader on office:spreadsheet at depth 2. Reading ends when the
        // reader climbs back to that depth, at the spreadsheet's end tag.
        while (document.Read() && document.Depth > 2)
        {
            cancellation.ThrowIfCancellationRequested();
            if (document.Depth == 3 && OdsElement(document, OdsTable + "table"))
            {
                var name = document.GetAttribute("name", OdsTable.NamespaceName);
                if (name is null or { Length: 0 } or { Length: > 255 } || name.Any(char.IsControl) || !names.Add(name))
                    throw new QueryDesignException("ODS çalışma sayfası adları geçerli ve benzersiz olmalı.");
                var styleName = document.GetAttribute("style-name", OdsTable.NamespaceName);
                sheets.Add(new WorkbookSheetName(name, styleName is not null && hiddenStyles.GetValueOrDefault(styleName), []));
            }
        }
        return sheets.Count > 0 ? [.. sheets] : throw new QueryDesignException("ODS çalışma dosyasında sayfa bulunamadı.");
    }

    /// <summary>
    /// Sheets are listed first so a name can be matched ignoring case and hidden sheets skipped by
    /// default. Then content.xml is opened a second time to find that table by its exact stored
    /// name and read its rows as a subtree.
    /// </summary>
    private static (string[] Names, List<(long Line, string[] Values)> Rows) OdsRows(
        byte[] buffer,
        int length,
        string sheetName,
        string selectedRange,
        CancellationToken cancellation) =>
        ReadOds(buffer, length, (archive, contents) =>
        {
            var sheets = OdsSheets(archive, contents, cancellation);
            var sheet = sheetName.Length > 0
                ? sheets.FirstOrDefault(candidate => string.Equals(candidate.Name, sheetName, StringComparison.OrdinalIgnoreCase))?.Name
                    ?? throw new QueryDesignException("Seçilen ODS çalışma sayfası bulunamadı.")
                : (sheets.FirstOrDefault(candidate => !candidate.Hidden) ?? sheets[0]).Name;
            var bounds = ParseRange(selectedRange, "ODS");
            using var document = PartReader(contents);
            OdsSpreadsheet(document, null, cancellation);
            while (document.Read() && document.Depth > 2)
            {
                cancellation.ThrowIfCancellationRequested();
                if (document.Depth == 3 && OdsElement(document, OdsTable + "table")
                    && document.GetAttribute("name", OdsTable.NamespaceName) == sheet
                    && !document.IsEmptyElement)
                {
                    using var table = document.ReadSubtree();
                    return ReadOdsRecords(table, bounds, cancellation);
                }
            }
            // Reached when the matching table element is self-closing, so there are no headers or
            // rows to read.
            throw new QueryDesignException("Seçilen ODS çalışma sayfasında kolon başlıkları ve en az bir kayıt olmalı.");
        });

    /// <summary>
    /// Opens the archive, requires content.xml and runs read on it. ZIP and XML failures inside
    /// read are reported as a damaged ODS file.
    /// </summary>
    private static T ReadOds<T>(byte[] buffer, int length, Func<ZipArchive, ZipArchiveEntry, T> read)
    {
        try
        {
            using var archive = new ZipArchive(new MemoryStream(buffer, 0, length, false), ZipArchiveMode.Read);
            var contents = OdsPart(archive, "content.xml") ?? throw new QueryDesignException("ODS dosyasında içerik bulunamadı.");
            return read(archive, contents);
        }
        catch (Exception exception) when (exception is InvalidDataException or XmlException)
        {
            throw new QueryDesignException("ODS dosyası geçerli bir OpenDocument çalışma dosyası değil veya bozuk.");
        }
    }

    private static ZipArchiveEntry? OdsPart(ZipArchive archive, string path)
    {
        var entry = archive.GetEntry(path);
        if (entry is not null && entry.Length > MaxPartBytes) throw new QueryDesignException("ODS içeriği açıldığında 32 MB sınırını aşıyor.");
        return entry;
    }

    /// <summary>
    /// Leaves reader positioned on a non-empty office:spreadsheet element inside office:body. A
    /// root other than office:document-content raises XmlException, which ReadOds reports as a
    /// damaged file. When hiddenStyles is given, automatic styles met on the way are recorded. A
    /// body with no usable spreadsheet falls through to the final exception.
    /// </summary>
    private static void OdsSpreadsheet(XmlReader reader, Dictionary<string, bool>? hiddenStyles, CancellationToken cancellation)
    {
        reader.MoveToContent();
        if (!OdsElement(reader, OdsOffice + "document-content")) throw new XmlException();
        while (reader.Read())
        {
            cancellation.ThrowIfCancellationRequested();
            if (hiddenStyles is not null && reader.Depth == 1 && OdsElement(reader, OdsOffice + "automatic-styles"))
            {
                using var styles = reader.ReadSubtree();
                ReadOdsStyles(styles, hiddenStyles, cancellation, 0);
            }
            if (reader.Depth == 1 && OdsElement(reader, OdsOffice + "body") && !reader.IsEmptyElement)
            {
                while (reader.Read() && reader.Depth > 1)
                {
                    cancellation.ThrowIfCancellationRequested();
                    if (reader.Depth == 2 && OdsElement(reader, OdsOffice + "spreadsheet") && !reader.IsEmptyElement) return;
                }
                break;
            }
        }
        throw new QueryDesignException("ODS dosyasında çalışma sayfası gövdesi bulunamadı.");
    }

    /// <summary>
    /// Records each style:style of family "table" found directly under the container depth. It is
    /// marked hidden only when its table-properties child has table:display "false" or "0". Later
    /// definitions overwrite earlier ones.
    /// </summary>
    private static void ReadOdsStyles(XmlReader reader, Dictionary<string, bool> hiddenStyles, CancellationToken cancellation, int containerDepth)
    {
        while (reader.Read())
        {
            cancellation.ThrowIfCancellationRequested();
            if (reader.Depth != containerDepth + 1 || !OdsElement(reader, OdsStyle + "style") || reader.GetAttribute("family", OdsStyle.NamespaceName) != "table") continue;
            var name = reader.GetAttribute("name", OdsStyle.NamespaceName);
            if (name is not { Length: > 0 }) continue;
            using var properties = reader.ReadSubtree();
            var hidden = false;
            while (properties.Read())
            {
                if (properties.Depth == 1 && OdsElement(properties, OdsStyle + "table-properties"))
                {
                    var display = properties.GetAttribute("display", OdsTable.NamespaceName);
                    hidden = display is "false" or "0";
                }
            }
            hiddenStyles[name] = hidden;
        }
    }

    /// <summary>
    /// reader is a subtree over one table:table element. tableDepths holds the depths of open row
    /// containers, starting with the table at depth 0, so rows inside header-rows, rows or
    /// row-group elements count, at any nesting. Rows of tables nested inside cells are ignored.
    /// rowNumber is the 1-based sheet row. Repeated rows expand into one row per repetition,
    /// clipped to the range.
    /// </summary>
    private static (string[] Names, List<(long Line, string[] Values)> Rows) ReadOdsRecords(XmlReader reader, CellRange? bounds, CancellationToken cancellation)
    {
        var rows = new List<(long Line, string[] Values)>();
        string[]? names = null;
        var indexes = new Dictionary<int, int>();
        long rowNumber = 1;
        HashSet<int> tableDepths = [0];
        // The first Read moves onto the table element itself, so the loop starts with its
        // children.
        reader.Read();
        while (reader.Read())
        {
            cancellation.ThrowIfCancellationRequested();
            if (reader.NodeType == XmlNodeType.EndElement)
            {
                if (reader.Depth > 0) tableDepths.Remove(reader.Depth);
                continue;
            }
            if (reader.NodeType != XmlNodeType.Element || reader.NamespaceURI != OdsTable.NamespaceName || !tableDepths.Contains(reader.Depth - 1)) continue;
            if (reader.LocalName is "table-header-rows" or "table-rows" or "table-row-group")
            {
                if (!reader.IsEmptyElement) tableDepths.Add(reader.Depth);
                continue;
            }
            if (reader.LocalName != "table-row") continue;
            var repeat = OdsRepeat(reader.GetAttribute("number-rows-repeated", OdsTable.NamespaceName), 1_048_576);
            // Example: a first row repeated 3 times covers rows 1 to 3, and the next row starts at
            // 4.
            var last = rowNumber + repeat - 1;
            if (last > 1_048_576) throw new QueryDesignException("ODS satır sınırı aşıldı.");
            if (bounds is not null && rowNumber > bounds.LastRow) break;
            // start clips a repeated block to the range: rows 1 to 10 with a range starting at row
            // 4 begin at 4.
            var start = Math.Max(rowNumber, bounds?.FirstRow ?? 1);
            XElement row;
            // The row is loaded before the range test below, so the reader always moves past the
            // whole row element.
            using (var rowReader = reader.ReadSubtree()) row = XElement.Load(rowReader);
            rowNumber = last + 1;
            if (start > last) continue;
            var values = OdsCells(row, start, bounds);
            if (values.Count == 0) continue;
            if (names is null)
            {
                // With a range, the header must come from the range's first row. A later first
                // non-empty row stops reading, which ends in the missing-header error.
                if (bounds is not null && start != bounds.FirstRow) break;
                var ordered = values.OrderBy(item => item.Key).ToArray();
                names = ordered.Select(item => item.Value.Trim()).ToArray();
                ValidateNames(names);
                for (var index = 0; index < ordered.Length; index++) indexes.Add(ordered[index].Key, index);
                // When the header row is repeated, the remaining repetitions are data rows that
                // repeat the header texts.
                start++;
            }
            if (start > last) continue;
            var cells = new string[names.Length];
            foreach (var (column, value) in values)
            {
                if (!indexes.TryGetValue(column, out var index)) throw new QueryDesignException($"{start}. ODS satırında başlığı olmayan bir kolon var.");
                cells[index] = value;
            }
            // Each repetition gets its own copy of the cells, because ReadAsync later converts row
            // arrays in place.
            for (var line = start; line <= Math.Min(last, bounds?.LastRow ?? last); line++) AddRow(rows, line, [.. cells]);
        }
        if (names is null) throw new QueryDesignException("ODS seçiminin ilk dolu satırı kolon başlıklarını içermeli.");
        if (rows.Count == 0) throw new QueryDesignException("ODS seçiminde başlıktan sonra en az bir kayıt olmalı.");
        return (names, rows);
    }

    /// <summary>
    /// Walks cells left to right, advancing the column by number-columns-repeated. Covered cells of
    /// merged areas only advance the column. A repeated non-empty cell fills each column of its
    /// block that lies inside the bounds: repeat 3 at column 0 with bounds starting at B fills
    /// columns 1 and 2.
    /// </summary>
    private static Dictionary<int, string> OdsCells(XElement row, long line, CellRange? bounds)
    {
        var values = new Dictionary<int, string>();
        var column = 0;
        foreach (var cell in row.Elements().Where(cell => cell.Name == OdsTable + "table-cell" || cell.Name == OdsTable + "covered-table-cell"))
        {
            var last = column + OdsRepeat((string?)cell.Attribute(OdsTable + "number-columns-repeated"), 16_384) - 1;
            if (last >= 16_384) throw new QueryDesignException("ODS kolon sınırı aşıldı.");
            var visibleFirst = Math.Max(column, bounds?.FirstColumn ?? 0);
            var visibleLast = Math.Min(last, bounds?.LastColumn ?? last);
            if (visibleFirst <= visibleLast && cell.Name == OdsTable + "table-cell" && OdsValue(cell, line) is { Length: > 0 } value)
            {
                // The width check runs before filling, so a huge repeat count fails quickly
                // instead of filling thousands of entries.
                if (values.Count + visibleLast - visibleFirst + 1 > MaxColumns) throw new QueryDesignException("ODS verisi en fazla 100 kolon içerebilir. Hücre aralığını seçin.");
                for (var index = visibleFirst; index <= visibleLast; index++) values[index] = value;
            }
            column = last + 1;
        }
        return values;
    }

    /// <summary>
    /// A missing attribute means one. Otherwise the value must be plain digits between 1 and limit.
    /// </summary>
    private static int OdsRepeat(string? value, int limit)
    {
        if (value is null) return 1;
        if (!int.TryParse(value, NumberStyles.None, Invariant, out var repeat) || repeat is < 1 || repeat > limit)
            throw new QueryDesignException("ODS satır veya kolon tekrarı geçersiz.");
        return repeat;
    }

    private static bool OdsElement(XmlReader reader, XName name) => reader.NodeType == XmlNodeType.Element && reader.LocalName == name.LocalName && reader.NamespaceURI == name.NamespaceName;

    /// <summary>
    /// A cell without a value type and without a formula, or with void type and no formula, shows
    /// its visible text. Typed cells use the office value attributes. Numbers must parse as
    /// invariant decimals and are returned as stored. Booleans accept true, false, 1 or 0. Dates go
    /// through DateText. Times are returned unchanged, and strings prefer string-value over visible
    /// text. A void formula result is null, and every other case throws.
    /// </summary>
    private static string? OdsValue(XElement cell, long line)
    {
        var type = (string?)cell.Attribute(OdsOffice + "value-type");
        if (type is "void" or null && cell.Attribute(OdsTable + "formula") is null) return OdsVisibleText(cell);
        switch (type)
        {
            case "float":
            case "currency":
            case "percentage":
                if ((string?)cell.Attribute(OdsOffice + "value") is { } number && ConvertValue(number, "decimal", null) is not null) return number;
                break;
            case "boolean" when (string?)cell.Attribute(OdsOffice + "boolean-value") is "true" or "1": return "true";
            case "boolean" when (string?)cell.Attribute(OdsOffice + "boolean-value") is "false" or "0": return "false";
            case "date" when DateTime.TryParse((string?)cell.Attribute(OdsOffice + "date-value"), Invariant, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var date): return DateText(date);
            case "time": return (string?)cell.Attribute(OdsOffice + "time-value");
            case "string": return (string?)cell.Attribute(OdsOffice + "string-value") ?? OdsVisibleText(cell);
            case "void": return null;
        }
        throw new QueryDesignException($"{line}. ODS satırındaki hücre değeri veya formül sonucu geçersiz.");
    }

    /// <summary>
    /// Joins text:p paragraphs with newlines and expands text:s runs (c spaces, default one), tabs
    /// and line breaks. Length is checked after each node, so an oversized cell fails during
    /// building rather than after.
    /// </summary>
    private static string OdsVisibleText(XElement cell)
    {
        var text = new StringBuilder();
        var paragraphs = cell.Elements(OdsText + "p").ToArray();
        foreach (var (paragraph, index) in paragraphs.Select((paragraph, index) => (paragraph, index)))
        {
            if (index > 0) text.Append('\n');
            foreach (var node in paragraph.DescendantNodes()) {
                if (node is XText direct) text.Append(direct.Value);
                else if (node is XElement element)
                {
                    if (element.Name == OdsText + "s") text.Append(' ', OdsRepeat((string?)element.Attribute(OdsText + "c"), 1_024));
                    else if (element.Name == OdsText + "tab") text.Append('\t');
                    else if (element.Name == OdsText + "line-break") text.Append('\n');
                }
                if (text.Length > 1_024) throw new QueryDesignException("ODS hücresi 1024 karakterden uzun.");
            }
        }
        return text.ToString();
    }

    // Shared workbook helpers

    internal static (int Column, int Row)? ParseCellAddress(string address)
    {
        // Splits a reference such as "C10" into zero-based column 2 and one-based row 10. One to
        // three capital letters are allowed, and the column may not pass XFD. The row must be
        // plain digits between 1 and 1,048,576. Returns null when the reference is invalid.
        var index = 0;
        while (index < address.Length && address[index] is >= 'A' and <= 'Z') index++;
        if (index is < 1 or > 3 || ColumnIndex(address) is not { } first
            || !int.TryParse(address.AsSpan(index), NumberStyles.None, Invariant, out var row) || row is < 1 or > 1_048_576)
        {
            return null;
        }
        return (first, row);
    }

    /// <summary>
    /// An empty value means no bounds, that is, the whole sheet. Input is trimmed and upper-cased,
    /// so "a3:d100" gives columns 0 to 3 and rows 3 to 100. Both corners are required, must be in
    /// order, and may span at most 100 columns. A single cell such as "A1" is rejected.
    /// </summary>
    private static CellRange? ParseRange(string value, string format = "XLSX")
    {
        value = value.Trim().ToUpperInvariant();
        if (value.Length == 0) return null;
        var parts = value.Split(':', 2);
        if (parts.Length != 2 || ParseCellAddress(parts[0]) is not { } first || ParseCellAddress(parts[1]) is not { } last || last.Column < first.Column || last.Row < first.Row || last.Column - first.Column >= MaxColumns)
            throw new QueryDesignException(format + " aralığını A3:D100 biçiminde, en çok 100 kolon olacak şekilde yazın.");
        return new CellRange(first.Column, last.Column, first.Row, last.Row);
    }

    /// <summary>
    /// Walks a JSON Pointer such as /data/items/0 from the root. An object step must match exactly
    /// one property, since JsonDocument keeps duplicate names. An array step needs a plain decimal
    /// index without leading zeros, "0" excepted, that lies within the array.
    /// </summary>
    private static JsonElement JsonRecords(JsonElement value, string pointer)
    {
        if (pointer.Length == 0) return value;
        if (pointer[0] != '/' || pointer.Length > 1024) throw new QueryDesignException("JSON kayıt yolunu /data/items biçiminde yazın.");
        foreach (var token in pointer.Split('/').Skip(1))
        {
            var name = JsonPointerName(token);
            if (value.ValueKind == JsonValueKind.Object)
            {
                JsonProperty[] properties = [.. value.EnumerateObject().Where(property => property.NameEquals(name)).Take(2)];
                if (properties.Length != 1)
                {
                    throw new QueryDesignException("JSON kayıt yolu bulunamadı veya birden fazla alana karşılık geliyor.");
                }
                value = properties[0].Value;
            }
            else if (value.ValueKind == JsonValueKind.Array
                && (name == "0" || !name.StartsWith('0'))
                && int.TryParse(name, NumberStyles.None, Invariant, out var index) && index < value.GetArrayLength())
            {
                value = value[index];
            }
            else
            {
                throw new QueryDesignException("JSON kayıt yolu bulunamadı.");
            }
        }
        return value;
    }

    /// <summary>
    /// Rejects "~" unless it is followed by 0 or 1, then replaces ~1 before ~0. Example: "~01"
    /// becomes the literal text "~1", not "/".
    /// </summary>
    private static string JsonPointerName(string segment)
    {
        for (var index = 0; index < segment.Length; index++)
        {
            if (segment[index] == '~' && (++index == segment.Length || segment[index] is not ('0' or '1')))
            {
                throw new QueryDesignException("JSON kayıt yolunda tilde için ~0, eğik çizgi için ~1 kullanın.");
            }
        }
        return segment.Replace("~1", "/", StringComparison.Ordinal).Replace("~0", "~", StringComparison.Ordinal);
    }

    /// <summary>
    /// Lists each table of a sheet by display name and range. Duplicate names on one sheet,
    /// ignoring case, are an error.
    /// </summary>
    private static WorkbookTableName[] TableNames(ZipArchive archive, WorkbookSheet sheet, WorkbookTableBudget budget, CancellationToken cancellation)
    {
        List<WorkbookTableName> names = [];
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in TableParts(archive, sheet, budget, cancellation))
        {
            using var reader = budget.Open(entry);
            var name = ReadTableName(reader);
            if (!seen.Add(name.Name)) throw new QueryDesignException("XLSX tablo adları çalışma sayfasında benzersiz olmalı.");
            names.Add(name);
        }
        return [.. names];
    }

    /// <summary>
    /// Scans every table of the sheet under a fresh budget and matches the display name ignoring
    /// case. It keeps scanning after a match to detect duplicates. Data bounds exclude header and
    /// totals rows. Example: ref B2:D10 with the default single header row and totalsRowCount 1
    /// gives data rows 3 to 9 over columns 1 to 3, and exactly three tableColumn names are
    /// required.
    /// </summary>
    private static WorkbookTable SelectWorkbookTable(ZipArchive archive, WorkbookSheet sheet, string tableName, CancellationToken cancellation)
    {
        WorkbookTableBudget budget = new();
        WorkbookTable? found = null;
        foreach (var entry in TableParts(archive, sheet, budget, cancellation))
        {
            using var reader = budget.Open(entry);
            var name = ReadTableName(reader);
            if (!string.Equals(name.Name, tableName, StringComparison.OrdinalIgnoreCase)) continue;
            if (found is not null) throw new QueryDesignException("XLSX tablo adı birden fazla tabloya karşılık geliyor.");
            // A single-cell ref is widened to "X:X", because ParseRange requires both corners.
            var data = ParseRange(name.Range.Contains(':') ? name.Range : name.Range + ":" + name.Range)!;
            // ReadTableName leaves the reader on the table element, so its other attributes can
            // still be read here.
            var firstRow = data.FirstRow + RowCount(reader, "headerRowCount", 1);
            var lastRow = data.LastRow - RowCount(reader, "totalsRowCount", 0);
            if (firstRow > lastRow) throw new QueryDesignException("Seçilen XLSX tablosunda en az bir veri kaydı olmalı.");
            List<string> columns = [];
            while (reader.Read())
            {
                cancellation.ThrowIfCancellationRequested();
                // Only tableColumns directly under the table element is read, and inside it only
                // direct tableColumn children.
                if (reader.NodeType != XmlNodeType.Element || reader.LocalName != "tableColumns" || reader.NamespaceURI != MainNamespace.NamespaceName || reader.Depth != 1) continue;
                using var columnsReader = reader.ReadSubtree();
                while (columnsReader.Read())
                {
                    if (columnsReader.NodeType == XmlNodeType.Element && columnsReader.LocalName == "tableColumn" && columnsReader.NamespaceURI == MainNamespace.NamespaceName && columnsReader.Depth == 1)
                    {
                        columns.Add(columnsReader.GetAttribute("name")?.Trim() ?? "");
                        if (columns.Count > data.LastColumn - data.FirstColumn + 1) throw new QueryDesignException("XLSX tablosunun kolon başlıkları aralığıyla uyuşmuyor.");
                    }
                }
            }
            if (columns.Count != data.LastColumn - data.FirstColumn + 1) throw new QueryDesignException("XLSX tablosunun kolon başlıkları aralığıyla uyuşmuyor.");
            ValidateNames([.. columns]);
            found = new WorkbookTable(data with { FirstRow = firstRow, LastRow = lastRow }, [.. columns]);
        }
        return found ?? throw new QueryDesignException("Seçilen çalışma sayfasında XLSX tablosu bulunamadı.");
    }

    /// <summary>
    /// Moves to the root, which must be a table element in the main namespace. displayName must be
    /// 1 to 255 characters without control characters, and ref 1 to 28 characters. The reader stays
    /// on the root element for the caller.
    /// </summary>
    private static WorkbookTableName ReadTableName(XmlReader reader)
    {
        reader.MoveToContent();
        var name = reader.GetAttribute("displayName");
        var range = reader.GetAttribute("ref");
        if (reader.LocalName != "table" || reader.NamespaceURI != MainNamespace.NamespaceName ||
            name is not { Length: > 0 } or ({ Length: > 255 } ) || name.Any(char.IsControl) ||
            range is not { Length: > 0 } or ({ Length: > 28 }))
            throw new QueryDesignException("XLSX tablo adı veya hücre aralığı geçersiz.");
        return new WorkbookTableName(name, range);
    }

    /// <summary>
    /// A missing attribute returns fallback. A present value must be plain digits no larger than
    /// the maximum sheet row count.
    /// </summary>
    private static int RowCount(XmlReader reader, string attribute, int fallback)
    {
        var value = reader.GetAttribute(attribute);
        return value is null ? fallback : int.TryParse(value, NumberStyles.None, Invariant, out var count) && count <= 1_048_576
            ? count
            : throw new QueryDesignException("XLSX tablosunun başlık veya toplam satırı sayısı geçersiz.");
    }

    /// <summary>
    /// Lazily yields the table parts of a sheet in tablePart order. The rels path sits beside the
    /// sheet: "xl/worksheets/sheet1.xml" uses "xl/worksheets/_rels/sheet1.xml.rels". Both the rels
    /// part and the sheet count against budget. Because this is an iterator, the sheet reader stays
    /// open while the caller reads each table, and errors appear during enumeration.
    /// </summary>
    private static IEnumerable<ZipArchiveEntry> TableParts(
        ZipArchive archive,
        WorkbookSheet sheet,
        WorkbookTableBudget budget,
        CancellationToken cancellation)
    {
        var relationshipPath = sheet.Path[..(sheet.Path.LastIndexOf('/') + 1)] + "_rels/" + sheet.Path[(sheet.Path.LastIndexOf('/') + 1)..] + ".rels";
        var relationshipEntry = Part(archive, relationshipPath);
        if (relationshipEntry is null) yield break;
        Dictionary<string, string> relationships = new(StringComparer.Ordinal);
        using (var relationshipReader = budget.Open(relationshipEntry))
        {
            while (relationshipReader.Read())
            {
                cancellation.ThrowIfCancellationRequested();
                if (relationshipReader.NodeType != XmlNodeType.Element || relationshipReader.LocalName != "Relationship" || relationshipReader.NamespaceURI != PackageNamespace.NamespaceName
                    || relationshipReader.GetAttribute("Type") != RelationshipNamespace.NamespaceName + "/table" || relationshipReader.GetAttribute("TargetMode") == "External")
                    continue;
                var id = relationshipReader.GetAttribute("Id");
                var target = relationshipReader.GetAttribute("Target");
                if (id is not { Length: > 0 } || target is not { Length: > 0 } || !relationships.TryAdd(id, target))
                    throw new QueryDesignException("XLSX tablo ilişkisi eksik veya yineleniyor.");
            }
        }
        if (relationships.Count == 0) yield break;
        var sheetEntry = Part(archive, sheet.Path) ?? throw new QueryDesignException("XLSX çalışma sayfası bulunamadı.");
        HashSet<string> used = new(StringComparer.Ordinal);
        using var reader = budget.Open(sheetEntry);
        while (reader.Read())
        {
            cancellation.ThrowIfCancellationRequested();
            // Only tablePart elements at depth 2 (worksheet, then tableParts, then tablePart) are
            // used, and each relationship id may be used once.
            if (reader.NodeType != XmlNodeType.Element || reader.LocalName != "tablePart" || reader.Depth != 2 || reader.NamespaceURI != MainNamespace.NamespaceName ||
                reader.GetAttribute("id", RelationshipNamespace.NamespaceName) is not { } id) continue;
            if (!relationships.TryGetValue(id, out var target) || !used.Add(id))
                throw new QueryDesignException("XLSX tablosunun ilişkisi eksik veya yineleniyor.");
            var tablePath = ResolveTablePart(sheet.Path, target);
            yield return Part(archive, tablePath) ?? throw new QueryDesignException("İlişkili XLSX tablo dosyası bulunamadı.");
        }
    }

    /// <summary>
    /// Resolves a table target against the sheet's folder, or against the package root when it
    /// starts with "/". Targets with a backslash, colon, "?", "#" or a leading "//" are refused.
    /// "." segments are dropped, and ".." may not climb above the root. Example: sheet
    /// "xl/worksheets/sheet1.xml" with target "../tables/table1.xml" gives "xl/tables/table1.xml".
    /// </summary>
    private static string ResolveTablePart(string sheet, string target)
    {
        if (target.IndexOfAny(['\\', ':', '?', '#']) >= 0 || target.StartsWith("//", StringComparison.Ordinal))
            throw new QueryDesignException("XLSX tablo ilişkisi çalışma kitabında bir dosyayı göstermeli.");
        var directory = sheet[..(sheet.LastIndexOf('/') + 1)];
        var combined = target.StartsWith('/') ? target[1..] : directory + target;
        List<string> parts = [];
        foreach (var part in combined.Split('/'))
            if (part is "" or ".") continue;
            else if (part == "..")
            {
                if (parts.Count == 0) throw new QueryDesignException("XLSX tablo ilişkisi çalışma kitabının dışına çıkıyor.");
                parts.RemoveAt(parts.Count - 1);
            }
            else parts.Add(part);
        return string.Join('/', parts);
    }
}
