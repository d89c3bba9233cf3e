/*
 * Checks a report design before output and returns findings tied to where they occur. CheckAsync
 * wraps InspectAsync in an HTTP result: a missing document gives 400, SQL errors go to the
 * connection error response, and layout engine failures give 503. InspectAsync indexes band and
 * object ids into location templates, then validates, loads data, lays the report out and scans
 * the pages for clipped text and overlapping objects.
 */
namespace WebRaporMotoru.Web;

internal sealed record DesignerFinding(
    string Severity,
    string Message,
    string? PageId = null,
    string? BandId = null,
    string? ObjectId = null);

internal static class DesignerPreflight {
    /// <summary>
    /// Upper bound on warnings from one scan; scanning stops once it is reached.
    /// </summary>
    private const int MaxWarnings = 50;
    /// <summary>
    /// Slack on size comparisons, so an excess of 0.005 or less is not reported as clipping or
    /// overlap.
    /// </summary>
    private const decimal Tolerance = 0.005m;

    public static async Task<IResult> CheckAsync(
        DesignerDocumentRequest request,
        DesignerDataLoader loader,
        CancellationToken cancellation) {
        if (request.Document == null)
            return Results.Problem(
                statusCode: 400,
                detail: "Bir rapor tasarımı gönderin.");
        try {
            return Results.Ok(
                await InspectAsync(request, loader, cancellation));
        } catch (Microsoft.Data.SqlClient.SqlException exception) {
            return ConnectionEndpoints.SqlError(exception);
        } catch (Microsoft.Playwright.PlaywrightException exception) {
            string status = PdfEngineMessage.For(
                exception,
                "PDF yerleşim motoru başlatılamadı.");
            return Results.Problem(statusCode: 503, detail: status);
        }
    }

    public static async Task<DesignerFinding[]> InspectAsync(
        DesignerDocumentRequest request,
        DesignerDataLoader loader,
        CancellationToken cancellation,
        IReadOnlyDictionary<string, PublishedQuery>? snapshot = null) {
        var document = request.Document;
        // Built outside the try so the catch blocks can still place errors on their target.
        var targets = Locations(document);
        try {
            ReportXml.Validate(document);
            var context = await loader.ReadAsync(request, cancellation, snapshot);
            var prepared = await ReportPdfRenderer.PrepareAsync(
                document,
                context,
                cancellation,
                request.OutputProfileId);
            var warnings = Warnings(prepared, targets, cancellation);
            // When the Word output check fails for this profile, one unlocated warning is appended
            // after the layout findings.
            return ReportWord.Supports(document, request.OutputProfileId)
                ? warnings
                : [.. warnings, new DesignerFinding(
                    "warning",
                    "Veri tablosu kendi bandında olmalı, grafik sayfa " +
                    "başlığında veya altlığında bulunmamalı.")];
        } catch (QueryDesignException exception) {
            // Design and data errors end the check with a single error finding, placed on the
            // object its message names when possible.
            return [Error(exception.Message, targets)];
        } catch (InvalidDataException exception) {
            return [Error(exception.Message, targets)];
        }
    }

    private static DesignerFinding Error(
        string message,
        Dictionary<string, DesignerFinding> targets) {
        // A message such as "'band3' is invalid" gives end 6, so message[1..6] is "band3"; no
        // leading quote, no closing quote or empty quotes leave end at most 1 and the finding
        // unlocated.
        int end = message.StartsWith('\'') ? message.IndexOf('\'', 1) : -1;
        return end > 1 && targets.TryGetValue(message[1..end], out var target)
            ? target with { Severity = "error", Message = message }
            : new DesignerFinding("error", message);
    }

    private static Dictionary<string, DesignerFinding> Locations(
        ReportDefinition report) {
        var locations = new Dictionary<string, DesignerFinding>(StringComparer.Ordinal);
        // Main page first, then additional and subreport pages; on duplicate ids TryAdd keeps the
        // first, compared ordinally.
        foreach (var page in (report.AdditionalPages ?? []).Prepend(report.Page)
            .Concat(report.SubreportPages ?? [])) {
            if (page?.Id == null) continue;
            foreach (var band in page.Bands ?? []) {
                // Objects in a band without an id are never indexed, so Add later drops their
                // warnings.
                if (band?.Id == null) continue;
                // Templates carry warning severity and an empty message; Warnings and Error copy
                // them with their own text.
                locations.TryAdd(band.Id, new DesignerFinding(
                    "warning",
                    "",
                    page.Id,
                    band.Id));
                foreach (var item in band.Objects ?? []) {
                    var id = item?.Id;
                    if (id != null)
                        locations.TryAdd(id, new DesignerFinding(
                            "warning",
                            "",
                            page.Id,
                            band.Id,
                            id));
                }
            }
        }
        return locations;
    }

    private static DesignerFinding[] Warnings(
        PreparedReport report,
        Dictionary<string, DesignerFinding> targets,
        CancellationToken cancellation) {
        var findings = new List<DesignerFinding>();
        var seen = new HashSet<(string Target, string Code)>();
        foreach (var page in report.Pages) {
            cancellation.ThrowIfCancellationRequested();
            var visible = page.Objects.Where(item => item.Definition is
                not ReportRectangleObject
                and not ReportLineObject
                and not ReportContainerObject);
            // Grouping by band, row and group start compares only objects from the same band
            // repetition, so repeated rows never count as overlapping.
            foreach (var objects in visible.GroupBy(item => (
                item.BandId,
                item.RowIndex,
                item.GroupStart))) {
                // Sorting by X lets the overlap loop below stop at the first object starting at or
                // past this object's right edge.
                var items = objects.OrderBy(item => item.X).ToArray();
                for (int index = 0; index < items.Length; index++) {
                    var item = items[index];
                    if (item.Definition is ReportTextObject text
                        && text.Clip
                        && item.Text is { } layout) {
                        var frame = ReportTextOptions.Frame(text);
                        // Flags text taller than its frame or any line wider than the frame minus
                        // horizontal padding: with width 100 and padding 4 and 4, a line of 92.01
                        // is flagged but 92.005 is not.
                        if (layout.RequiredHeight > frame.Height + Tolerance
                            || layout.Lines.Any(line => line.Width
                                > frame.Width
                                - frame.Padding.Left
                                - frame.Padding.Right
                                + Tolerance))
                            Add(item, "clip", $"'{text.Id}' metni kutuya sığmıyor.");
                    }
                    if (item.Table is { } cells && cells.Any(cell => cell.Height
                        .HasValue && cell.Text.RequiredHeight
                        > cell.Height.Value + Tolerance))
                        Add(item, "clip", $"'{item.Definition.Id}' tablosunda " +
                            "hücre metni sığmıyor.");
                    for (int next = index + 1; next < items.Length
                        && items[next].X < item.X
                        + item.Definition.Width
                        - Tolerance; next++) {
                        var other = items[next];
                        // Edges that only touch within Tolerance are not overlaps; pairs sharing a
                        // definition id are skipped, and the finding goes on the left object.
                        if (item.Definition.Id != other.Definition.Id
                            && item.Y < other.Y
                            + other.Definition.Height
                            - Tolerance
                            && other.Y < item.Y
                            + item.Definition.Height
                            - Tolerance)
                            Add(item, "overlap", $"'{item.Definition.Id}' ile " +
                                $"'{other.Definition.Id}' üst üste geliyor.");
                    }
                    // Add never lets the count pass MaxWarnings, so equality is enough to end the
                    // scan early.
                    if (findings.Count == MaxWarnings)
                        return findings.ToArray();
                }
            }
        }
        return [.. findings];

        void Add(PreparedObject item, string code, string message) {
            string id = item.Definition.Id;
            // Each object reports each code once across all pages and rows, so only its first
            // overlap appears.
            if (findings.Count >= MaxWarnings
                || !seen.Add((id, code))
                || !targets.TryGetValue(id, out var target)) return;
            findings.Add(target with { Message = message });
        }
    }
}
