/*
 * Turns a stored, published report into a render plan and then into exported bytes. Prepare parses
 * the stored XML and query JSON and resolves parameters once. PinArchiveAsync can then fix archive
 * signer details on the plan, and RenderAsync consumes the plan. RenderAsync loads data through
 * either the XRM source (when the plan carries a user id) or the designer loader, then dispatches
 * on the export format. The PDF path can also add preview HTML with row links, group subtotal
 * actions and issues. Signed archive formats need PinArchiveAsync to have run before RenderAsync,
 * or rendering throws.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
namespace WebRaporMotoru.Web;
internal sealed class PublishedReportRendering
{
    private readonly DesignerDataLoader loader;
    private readonly XrmOfficeAccess xrm;
    private readonly IXrmReportSource xrmSource;
    private readonly ReportPdfArchive archive;
    public PublishedReportRendering(DesignerDataLoader loader, XrmOfficeAccess xrm, IXrmReportSource xrmSource, ReportPdfArchive archive)
    { this.loader = loader; this.xrm = xrm; this.xrmSource = xrmSource; this.archive = archive; }
    public PublishedRenderPlan Prepare(string code, PublishedReport published, PrintReportRequest request,
        System.DateOnly? profileDate = null, int? xrmUserId = null, string[]? linkedParameters = null)
    {
        var definition = ReportXml.Read(published.Xml);
        // Falls back to an empty string when no output profile resolves, so later renderers always
        // receive a non-null id.
        var profileId = ReportOutputProfiles.Resolve(definition, request.OutputProfileId)?.Id ?? "";
        // The null-forgiving operator assumes the stored query JSON is an object. ReadXrmAsync
        // later indexes this dictionary by data source id.
        var queries = System.Text.Json.JsonSerializer.Deserialize<System.Collections.Generic.Dictionary<string, PublishedQuery>>(published.Query, System.Text.Json.JsonSerializerOptions.Web)!;
        var document = new DesignerDocumentRequest(definition, published.ConnectionId, request.SiparisId, request.Parameters, null, request.FilterProfileId, null);
        // For XRM users, a saved filter profile and explicit parameters are mutually exclusive.
        // Either one alone passes.
        if (xrmUserId is not null && !string.IsNullOrEmpty(request.FilterProfileId) && request.Parameters?.Count > 0)
            throw new InvalidDataException("Kayıtlı filtre ile özel parametreleri ayrı kullanın.");
        // Parameters are resolved while SiparisId and FilterProfileId are still on the request.
        // Both are then cleared, so later reads depend only on the resolved parameter dictionary.
        return new(code, published.Version, document with { SiparisId = null,
            Parameters = loader.ResolveParameters(definition, document, profileDate, forOptions: false), FilterProfileId = "" }, queries, profileId, xrmUserId,
            LinkedParameters: linkedParameters);
    }
    public async Task<PublishedRenderPlan> PinArchiveAsync(PublishedRenderPlan plan, ReportExportFormat format, System.Threading.CancellationToken cancellation)
    {
        // Non-archive formats leave the plan unchanged. Profile and tool checks run even for the
        // unsigned PDF/A-2b policy, and a signer is pinned only for signed levels.
        if (format.Archive is not { } policy) return plan;
        // The same profile check is repeated at render time, so a plan pinned here is still
        // validated if it is rendered later.
        ReportPdfArchive.RequireProfile(plan.Request.Document, plan.OutputProfileId, policy);
        archive.RequireTools(policy);
        if (policy == ReportArchivePdfPolicy.PdfA2b) return plan;
        // Signer inspection is awaited only for signed levels. The fingerprint and id stored on
        // the plan are what RenderAsync checks before signing.
        var signer = await archive.InspectAsync(cancellation);
        return plan with { PdfSignerFingerprint = signer.Fingerprint, PdfSignerId = signer.Id,
            PdfTsa = policy == ReportArchivePdfPolicy.ArchivalPdfA2b ? archive.PinTsa() : null };
    }
    public async Task<PublishedRenderResult> RenderAsync(PublishedRenderPlan plan, ReportExportFormat format,
        bool preview, System.Threading.CancellationToken cancellation, System.Action? rendering = null)
    {
        var report = plan.Request.Document;
        XrmReportScope? xrmScope = null;
        ReportDataContext data;
        if (plan.XrmUserId is { } user)
        {
            // An XRM user may only render protected report codes, and only while XRM access is
            // enabled.
            if (!xrm.Enabled || !XrmOfficeAccess.Protected(plan.Code)) throw new XrmReportDeniedException();
            (data, xrmScope) = await ReadXrmAsync(user, plan, report, cancellation);
            // External links are switched off for every data context built from the XRM source.
            data.ExternalLinks = false;
        }
        else
        {
            // When XRM is enabled, protected codes are refused on the non-XRM path. When it is
            // disabled, they load through the designer loader like any other report.
            if (xrm.Enabled && XrmOfficeAccess.Protected(plan.Code)) throw new XrmReportDeniedException();
            data = await loader.ReadAsync(plan.Request, cancellation, plan.Queries);
        }
        cancellation.ThrowIfCancellationRequested();
        // The optional callback fires only after data has loaded and cancellation has been
        // checked.
        rendering?.Invoke();
        // The table, Excel, Word, ZPL, HTML and MHT formats return bytes directly, with no preview
        // and no matrix scope check.
        if (format == ReportExportFormat.Excel)
            return new(ReportExcel.Render(report, data, plan.OutputProfileId, cancellation),
                null, xrmScope, null);
        if (format.Table is { } table)
            return new(table(report, data, plan.OutputProfileId, cancellation), null, xrmScope, null);
        if (format == ReportExportFormat.Word)
            return new(await ReportWord.RenderAsync(report, data, cancellation, plan.OutputProfileId),
                null, xrmScope, null);
        if (format == ReportExportFormat.Zpl)
            return new(await ReportZpl.RenderAsync(report, data, cancellation, plan.OutputProfileId),
                null, xrmScope, null);
        if (format == ReportExportFormat.Html)
            return new(System.Text.Encoding.UTF8.GetBytes(
                await ReportPdfRenderer.RenderHtmlAsync(report, data, cancellation, plan.OutputProfileId)),
                null, xrmScope, null);
        if (format == ReportExportFormat.Mht)
            return new(await ReportMht.RenderAsync(report, data, cancellation, plan.OutputProfileId),
                null, xrmScope, null);
        if (format.PageImages || format == ReportExportFormat.Pptx)
        {
            // SVG gets vector pages; every other page-image format, and PPTX, is built from PNG
            // pages.
            var doc = format == ReportExportFormat.Svg
                ? await ReportPageImages.RenderSvgAsync(report, data, plan.OutputProfileId, cancellation)
                : await ReportPageImages.RenderPngAsync(report, data, plan.OutputProfileId, 150, cancellation);
            // Under an XRM scope, any matrix cell tied to an order outside the scope denies the
            // whole render.
            RequireMatrixScope(xrmScope, doc.Prepared);
            return new(format == ReportExportFormat.Pptx ? ReportPptx.Build(doc) : doc.Archive(),
                null, xrmScope, null);
        }
        var output = await ReportPdfRenderer.RenderAsync(report, cancellation, data, plan.OutputProfileId);
        RequireMatrixScope(xrmScope, output.Prepared);
        if (format.Archive is { } archivePolicy)
        {
            ReportPdfArchive.RequireProfile(report, plan.OutputProfileId, archivePolicy);
            // Only PdfA2b may proceed without a pinned fingerprint; the signed levels require
            // PinArchiveAsync to have run first.
            if (archivePolicy != ReportArchivePdfPolicy.PdfA2b && plan.PdfSignerFingerprint is null)
                throw new System.IO.InvalidDataException("Bu iş için imza sertifikası sabitlenmemiş.");
            var archived = await archive.CreateAsync(output.Pdf, report.Title, archivePolicy,
                plan.PdfSignerId ?? "default", plan.PdfSignerFingerprint, cancellation, plan.PdfTsa);
            return new PublishedRenderResult(archived.Pdf, null, xrmScope, null, archived.Signature);
        }
        // Navigation is captured only for previews of reports that define an invoice link.
        var navigation = preview && report.InvoiceLink is { } action ? ReportLinks.Capture(plan.Code, report, action, data) : null;
        // For XRM users, every captured navigation value must be one of the scope's order ids,
        // otherwise the render is denied.
        if (xrmScope is not null && navigation?.Values is { } values && !values.All(
            xrmScope.Orders.Select(item => item.OrderId).ToHashSet().Contains)) throw new XrmReportDeniedException();
        var rowLink = RowLink(report, data, navigation);
        // The row-link function is kept only if at least one prepared object actually yields an
        // id. The null-forgiving operator holds because RowLink returns non-null only when
        // navigation has values.
        if (rowLink is not null && output.Prepared.Pages.Any(page => page.Objects.Any(item => rowLink(item) is not null)))
            navigation = navigation! with { HasRowLinks = true };
        else
            rowLink = null;
        // Outside preview the tuple defaults to (null, null), so neither group navigation nor
        // subtotal actions exist.
        var (group, actions) = preview ? Subtotals(report, data, output.Prepared, plan.Request.Parameters,
            xrmScope) : default;
        // Issue capture is skipped entirely for XRM users.
        var issues = preview && xrmScope is null
            ? ReportActions.Capture(report, data, output.Prepared)
            : null;
        // The preview is marked interactive when row links, subtotal actions or issues are
        // present. Invoice-like navigation targets are flagged separately.
        return new PublishedRenderResult(output.Pdf, preview ? new(ReportHtml.Render(output.Prepared,
            output.SvgPages!, output.FontCss!, rowLink, navigation?.TargetCode is "fatura" or "musteri-fatura",
            actions is null ? null : page => actions[page], issues?.Item2), output.Pdf, data.RowCount,
            plan.Request.Parameters, plan.OutputProfileId, rowLink is not null || actions is not null || issues is not null) : null,
            xrmScope, output.Prepared.Matrices, null, navigation, group, issues?.Item1);
    }
    /// <summary>
    /// Collects every order id referenced by any matrix and denies if even one falls outside the
    /// scope. Without a scope or without matrices, it does nothing.
    /// </summary>
    private static void RequireMatrixScope(XrmReportScope? scope, PreparedReport prepared)
    {
        if (scope is null || prepared.Matrices.Count == 0) return;
        var allowedOrders = scope.Orders.Select(item => item.OrderId).ToHashSet();
        if (prepared.Matrices.SelectMany(matrix => matrix.Orders.Values).SelectMany(ids => ids).Any(id => !allowedOrders.Contains(id)))
            throw new XrmReportDeniedException();
    }
    /// <summary>
    /// Builds a function that maps a prepared object to a navigation id, or null. It matches body
    /// cells of a table bound to the link's source, and field texts on the link's source and
    /// column. For example, with navigation values {7, 9}, a matching object at row 3 whose
    /// NavigationId is 9 yields 9; one whose NavigationId is 5 yields null.
    /// </summary>
    internal static System.Func<PreparedObject, int?>? RowLink(ReportDefinition report, ReportDataContext data, ReportLinkResult? navigation)
    {
        if (navigation?.Values is not { Length: > 0 } || report.InvoiceLink is not { RowLinks: true } action) return null;
        var ids = navigation.Values.ToHashSet();
        return item => item.RowIndex is { } row && ((item.Definition is ReportTableObject { DataSourceId: var tableSource } &&
                tableSource == action.SourceId && item.Table?.Any(cell => !cell.Header) == true) ||
                (item.Definition is ReportTextObject { Value.Kind: ReportValueKind.Field } text &&
                 text.Value.DataSourceId == action.SourceId && text.Value.Column == action.Column)) &&
            data.NavigationId(action, row) is { } id && ids.Contains(id) ? id : null;
    }
    /// <summary>
    /// Produces per-page clickable rectangles over group-footer objects, plus the group navigation
    /// result built from their distinct ids.
    /// </summary>
    internal static (ReportLinkResult? Group, Dictionary<PreparedPage, List<ReportSubtotalAction>>? Actions) Subtotals(
        ReportDefinition report, ReportDataContext data, PreparedReport prepared,
        Dictionary<string, System.Text.Json.JsonElement> parameters, XrmReportScope? scope)
    {
        if (report.GroupLink is not { } link) return default;
        // Single throws unless exactly one group carries the linked group id.
        var sourceId = report.Groups.Single(group => group.Id == link.GroupId).DataSourceId;
        // Footer bands are gathered from the main page and all additional pages.
        var footers = report.AdditionalPages.Prepend(report.Page).SelectMany(page => page.Bands)
            .Where(band => band.Kind == ReportBandKind.GroupFooter && band.GroupId == link.GroupId)
            .Select(band => band.Id).ToHashSet();
        // Under an XRM scope, only the scope's customer ids get actions; without a scope, nothing
        // is filtered.
        var customers = scope?.Orders.Select(item => item.CustomerId).ToHashSet();
        // Pages are keyed by instance, so two pages with equal content remain separate entries.
        var byPage = new Dictionary<PreparedPage, List<ReportSubtotalAction>>(ReferenceEqualityComparer.Instance);
        foreach (var page in prepared.Pages)
        {
            var actions = new List<ReportSubtotalAction>();
            byPage.Add(page, actions);
            // Each distinct (logical page, band, group start, group count) is one footer
            // occurrence and becomes at most one action.
            foreach (var group in page.Objects.Where(item =>
                item.GroupId == link.GroupId && item.BandId is { } band && footers.Contains(band) && item.GroupCount > 0)
                .GroupBy(item => (item.LogicalPage, item.BandId, Start: item.GroupStart!.Value, Count: item.GroupCount!.Value)))
            {
                if (data.GroupNavigationId(sourceId, link.Column, group.Key.Start, group.Key.Count) is not { } id
                    || (customers is not null && !customers.Contains(id))) continue;
                // The action covers the bounding box of the occurrence's objects. Objects at
                // (10,20) width 30 height 5 and at (50,20) width 40 height 5 give x=10, y=20,
                // width 80, height 5.
                var x = group.Min(item => item.X); var y = group.Min(item => item.Y);
                actions.Add(new(id, x, y,
                    group.Max(item => item.X + item.Definition.Width) - x,
                    group.Max(item => item.Y + item.Definition.Height) - y));
            }
        }
        // If CaptureGroups returns null, both results become null, even when some actions were
        // found.
        var navigation = ReportLinks.CaptureGroups(link, byPage.Values.SelectMany(items => items).Select(item => item.Id).Distinct().ToArray(), parameters);
        return navigation is null ? default : (navigation, byPage);
    }
    private async Task<(ReportDataContext Data, XrmReportScope Scope)> ReadXrmAsync(int user, PublishedRenderPlan plan, ReportDefinition report, System.Threading.CancellationToken cancellation)
    {
        XrmReportColumns.Validate(report, protectedReport: true);
        var source = report.DataSources.Single();
        var parameters = plan.Request.Parameters; var code = plan.Code;
        // Order-form codes accept only SiparisId, the account-statement code accepts a date range
        // and one customer, and every other code accepts the broader list.
        var form = code is "siparis-formu" or "fatura";
        var statement = code == "cari-hareketleri";
        var allowed = form ? new[] { "SiparisId" } : statement ? new[] { "Baslangic", "Bitis", "CariId" } : new[] { "Baslangic", "Bitis", "CariIds", "CariId", "Kapsam" };
        // Null-valued parameters are ignored. Form reports also accept linked parameters beyond
        // the allowed list.
        if (parameters.Any(pair => pair.Value.ValueKind != System.Text.Json.JsonValueKind.Null && !allowed.Contains(pair.Key, System.StringComparer.OrdinalIgnoreCase) &&
            (!form || plan.LinkedParameters?.Contains(pair.Key, System.StringComparer.OrdinalIgnoreCase) != true)))
            throw new QueryInputException("XRM rapor filtresi desteklenmiyor.");
        // Forms require a positive 32-bit SiparisId; other codes pass a null order id.
        int? orderId = form ? parameters.GetValueOrDefault("SiparisId") is { ValueKind: System.Text.Json.JsonValueKind.Number } value &&
            value.TryGetInt32(out var id) && id > 0 ? id : throw new QueryInputException("Geçerli bir sipariş seçin.") : null;
        // Non-form reports must supply both dates, because ParseDate throws on a missing key.
        System.DateOnly? start = form ? null : ParseDate("Baslangic"); System.DateOnly? end = form ? null : ParseDate("Bitis");
        if (start is { } from && end is { } to && from > to) throw new QueryInputException("Başlangıç tarihi bitiş tarihinden sonra olamaz.");
        var customerArray = parameters.GetValueOrDefault("CariIds"); var customerValue = parameters.GetValueOrDefault("CariId");
        // A CariIds array takes precedence, with duplicates removed; a single numeric CariId
        // becomes a one-element array.
        var customerIds = customerArray.ValueKind == System.Text.Json.JsonValueKind.Array
            ? customerArray.EnumerateArray().Select(item => item.GetInt32()).Distinct().ToArray()
            : customerValue.ValueKind == System.Text.Json.JsonValueKind.Number ? new[] { customerValue.GetInt32() } : System.Array.Empty<int>();
        if (statement && (customerIds is not { Length: 1 } || customerIds[0] <= 0)) throw new QueryInputException("Cari kimliği gerekli.");
        // Over 500 customers, or CariIds and CariId given together, are rejected.
        if (customerIds.Length > 500 || customerArray.ValueKind == System.Text.Json.JsonValueKind.Array && customerValue.ValueKind == System.Text.Json.JsonValueKind.Number)
            throw new QueryInputException("En fazla 500 cari seçin.");
        var raw = await xrmSource.ReadAsync(user, orderId, start, end, customerIds, cancellation);
        // An empty result for a form is treated as an order the user may not see.
        if (form && raw.Rows.Length == 0) throw new XrmReportDeniedException();
        var indexes = XrmReportColumns.Map(source, raw.Columns);
        var resolvedSource = DesignerDataLoader.ResolveSharedFields(report.Title, source, plan.Queries[source.Id]);
        // Only non-expression columns are materialised, and each raw row is reordered by the
        // mapped indexes.
        var set = new ReportDataSet(resolvedSource.Columns.Where(column => column.Expression is null).ToArray(),
            raw.Rows.Select(row => indexes.Select(index => row[index]).ToArray()).ToArray());
        // Only parameters declared on the report are kept, matched case-insensitively and
        // converted per definition.
        var resolvedParameters = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
        foreach (var definition in report.Parameters)
            if (parameters.TryGetValue(definition.Name, out var parameterValue))
                resolvedParameters.Add(definition.Name, DesignerDataLoader.Parameter(parameterValue, definition));
        return (new ReportDataContext(report, new Dictionary<string, ReportDataSet>(System.StringComparer.Ordinal) { [source.Id] = set }, resolvedParameters), raw.Scope);
        System.DateOnly ParseDate(string key)
        {
            var value = parameters.GetValueOrDefault(key);
            // Accepts only an exact yyyy-MM-dd string with a year from 2 to 9998. Missing keys,
            // other JSON kinds and other formats all throw.
            return value.ValueKind == System.Text.Json.JsonValueKind.String && System.DateOnly.TryParseExact(
                value.GetString(), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var date) && date.Year is > 1 and < 9999 ? date
                : throw new QueryInputException("Geçerli bir tarih aralığı girin.");
        }
    }
}
