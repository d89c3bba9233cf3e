/*
 * Serves the report designer's HTTP API under /api/designer. It validates posted designs,
 * describes their parameters and option lists, checks or traces expressions and conditions against
 * sample data, and renders draft output in PDF, PDF/A, office, label, web-archive, table and image
 * formats. Most rendering handlers work the same way: reject a missing document, load data with
 * DesignerDataLoader.ReadAsync, pass design and data to a format renderer, then turn known
 * exceptions into problem responses, with SQL errors going through ConnectionEndpoints.SqlError
 * and Playwright failures returned as 503. Expression handlers find their target in the design
 * first, then hand a delegate to ExpressionDebugAsync or ExpressionSampleAsync, which load the
 * data and run it.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.Data.SqlClient;
using Microsoft.Playwright;

namespace WebRaporMotoru.Web;

static class DesignerEndpoints
{
    /// <summary>
    /// Every route is added to one group, so all of them share the /api/designer prefix and the
    /// View requirement. Single endpoints that chain Office add their own permission level, and
    /// rendering endpoints also carry OfficeActivity and OfficeLicensedRun metadata.
    /// </summary>
    public static void Map(WebApplication app)
    {
        var designer = app.MapGroup("/api/designer").Office(OfficePermission.View);
        // Returns each projected column's name with its type mapped through
        // DesignerDataLoader.ColumnType, serialized as a JSON array of anonymous objects.
        designer.MapGet("/xrm-columns", () => XrmReportColumns.Projection.Select(column => new
        {
            column.Name,
            Type = DesignerDataLoader.ColumnType(column.Type)
        }));
        // Only face indexes 0 through 3 are served. For example, 4 or -1 gets a 404 before
        // ReportFonts.Face is called, so Face never receives an index outside that range.
        designer.MapGet("/fonts/{face:int}", (int face) => face is < 0 or >= 4
            ? Results.NotFound() : Results.File(ReportFonts.Face(face), "font/ttf"));
        // Karakter dosyası doğrulaması: yükleme öncesi denetim.
        designer.MapPost("/fonts/check", (ReportFontFace face) =>
        {
            // A passing upload check answers 204 with no body. An InvalidDataException from
            // validation becomes a problem response carrying its message, and this route alone
            // needs Admin.
            try { ReportFonts.ValidateUpload(face); return Results.NoContent(); }
            catch (InvalidDataException error) { return Results.Problem(error.Message); }
        }).Office(OfficePermission.Admin);
        designer.MapPost("/validate", (DesignerDocumentRequest request) =>
        {
            if (request.Document is null) return Results.Problem("Bir rapor tasarımı gönderin.");
            // Structural validation runs before column validation, so a malformed design never
            // reaches XrmReportColumns.Validate. Only InvalidDataException is mapped, and other
            // exception types propagate.
            try { ReportXml.Validate(request.Document); XrmReportColumns.Validate(request.Document, false); return Results.NoContent(); }
            catch (InvalidDataException error) { return Results.Problem(error.Message); }
        });
        // Preflight repeats the View level and is tagged as a licensed PDF run, like the rendering
        // routes.
        designer.MapPost("/preflight", DesignerPreflight.CheckAsync).Office(OfficePermission.View)
            .WithMetadata(new OfficeActivity("Tasarım denetimi", "PDF", true), new OfficeLicensedRun());
        // All three expression routes need Design permission, and each delegates to a method
        // further down that finds its target before loading any data.
        designer.MapPost("/expression", CheckExpressionAsync).Office(OfficePermission.Design);
        designer.MapPost("/expression/condition", CheckConditionAsync).Office(OfficePermission.Design);
        designer.MapPost("/expression/cell", DebugCellAsync).Office(OfficePermission.Design);
        designer.MapPost("/options", async (DesignerOptionsRequest request, DesignerDataLoader loader, CancellationToken cancellation) =>
        {
            if (request.Report is null) return Results.Problem("Bir rapor tasarımı gönderin.");
            try
            {
                // The option window bundles search text, page, page size and the already selected
                // values, and is sent to ReadOptionsAsync with the option name and the report
                // design.
                return Results.Ok(await loader.ReadOptionsAsync(request.Name, request.Report,
                    new ReportOptionWindow(request.Search, request.Page, request.PageSize, request.Selected), cancellation));
            }
            catch (InvalidDataException error) { return Results.Problem(error.Message); }
            catch (QueryDesignException error) { return Results.Problem(error.Message); }
            catch (SqlException error) { return ConnectionEndpoints.SqlError(error, ""); }
        });
        // Both flags are nullable query values, and only an explicit true turns them on. Null and
        // false both take the default path.
        designer.MapPost("/parameters", async (DesignerDocumentRequest request, bool? inspectOnly,
            bool? includeFilterProfiles, DesignerDataLoader loader, CancellationToken cancellation) =>
        {
            if (request.Document is null) return Results.Problem("Bir rapor tasarımı gönderin.");
            try
            {
                if (inspectOnly == true)
                {
                    // Inspect mode resolves only the parameter types over the connection and never
                    // captures lookup queries. Each parameter becomes an input definition whose
                    // Optional is the inverse of Required.
                    var definition = await loader.ResolveParameterTypesAsync(request.ConnectionId, request.Document, cancellation);
                    return Results.Ok(definition.Parameters.Select(parameter =>
                        DesignerDataLoader.DefineInput(parameter) with { Optional = !parameter.Required }));
                }
                // Lookup queries are captured only when some parameter refers to a query. In that
                // case a saved connection is required, and without one an InvalidDataException
                // becomes a problem response. A design with no query references gets an empty
                // dictionary and needs no connection.
                var queries = !ReportParameterLookups.QueryReferences(request.Document).Any()
                    ? new Dictionary<string, PublishedQuery>()
                    : request.ConnectionId is { } connectionId
                    ? await loader.CaptureAsync(connectionId, request.Document, cancellation)
                    : throw new InvalidDataException("Rapor için kayıtlı bir bağlantı seçin.");
                var inputs = DesignerDataLoader.DescribeInputs(request.Document, queries);
                // The response shape depends on the flag. With includeFilterProfiles true, the
                // inputs are wrapped together with the filter profiles and the default profile id.
                // Otherwise the bare inputs list is returned.
                return includeFilterProfiles == true
                    ? Results.Ok(new
                    {
                        inputs,
                        profiles = loader.DescribeFilterProfiles(request.Document),
                        defaultProfileId = request.Document.DefaultFilterProfileId
                    })
                    : Results.Ok(inputs);
            }
            catch (InvalidDataException error) { return Results.Problem(error.Message); }
            catch (QueryDesignException error) { return Results.Problem(error.Message); }
            catch (SqlException error) { return ConnectionEndpoints.SqlError(error, ""); }
        });
        designer.MapPost("/preview", async (DesignerDocumentRequest request, DesignerDataLoader loader, CancellationToken cancellation) =>
        {
            if (request.Document is null) return Results.Problem("Bir rapor tasarımı gönderin.");
            try
            {
                var data = await loader.ReadAsync(request, cancellation);
                // The preview renderer receives the design serialized by ReportXml.Write, not the
                // design object. The reply bundles SVG pages, PDF bytes, page count, prepared
                // pages, row count, font CSS and an outline, and a Playwright failure is returned
                // as 503.
                var document = await ReportPdfRenderer.RenderAsync(ReportXml.Write(request.Document), data, cancellation, request.OutputProfileId);
                return Results.Ok(new DesignerPdfPreview(document.SvgPages, document.Pdf,
                    document.Prepared.Pages.Length, document.Prepared.Pages, data.RowCount, document.FontCss, ReportHtml.Outline(document.Prepared)));
            }
            catch (InvalidDataException error) { return Results.Problem(error.Message); }
            catch (QueryDesignException error) { return Results.Problem(error.Message); }
            catch (SqlException error) { return ConnectionEndpoints.SqlError(error, ""); }
            catch (PlaywrightException error) { return Results.Problem(PdfEngineMessage.For(error, "PDF motoru başlatılamadı."), statusCode: StatusCodes.Status503ServiceUnavailable); }
        }).WithMetadata(new OfficeActivity("Taslak", "PDF", true), new OfficeLicensedRun());
        // Each fixed-format draft export shares Render, and the format value passed here decides
        // the renderer through its Code.
        designer.MapPost("/excel", (DesignerDocumentRequest request, DesignerDataLoader loader, CancellationToken cancellation) =>
            Render(request, loader, ReportExportFormat.Excel, cancellation)).WithMetadata(new OfficeActivity("Taslak", "Excel", true), new OfficeLicensedRun());
        designer.MapPost("/docx", (DesignerDocumentRequest request, DesignerDataLoader loader, CancellationToken cancellation) =>
            Render(request, loader, ReportExportFormat.Word, cancellation)).WithMetadata(new OfficeActivity("Taslak", "Word", true), new OfficeLicensedRun());
        designer.MapPost("/zpl", (DesignerDocumentRequest request, DesignerDataLoader loader, CancellationToken cancellation) =>
            Render(request, loader, ReportExportFormat.Zpl, cancellation)).WithMetadata(new OfficeActivity("Taslak", "ZPL", true), new OfficeLicensedRun());
        designer.MapPost("/mht", (DesignerDocumentRequest request, DesignerDataLoader loader, CancellationToken cancellation) =>
            Render(request, loader, ReportExportFormat.Mht, cancellation)).WithMetadata(new OfficeActivity("Taslak", "MHT", true), new OfficeLicensedRun());
        designer.MapPost("/pptx", (DesignerDocumentRequest request, DesignerDataLoader loader, CancellationToken cancellation) =>
            Render(request, loader, ReportExportFormat.Pptx, cancellation)).WithMetadata(new OfficeActivity("Taslak", "PowerPoint", true), new OfficeLicensedRun());
        designer.MapPost("/pdf-export", ExportPdfAsync).WithMetadata(new OfficeActivity("Taslak", "PDF", true), new OfficeLicensedRun());
        // One route is mapped per table format, with the path built from its Code. C# gives every
        // foreach iteration a fresh variable, so each lambda keeps its own table format.
        foreach (var table in ReportExportFormat.Tables)
            designer.MapPost($"/export/{table.Code}", (DesignerDocumentRequest request,
                DesignerDataLoader loader, CancellationToken cancellation) => Render(request, loader, table, cancellation)).WithMetadata(new OfficeActivity("Taslak", table.Label, true), new OfficeLicensedRun());
        // Image formats are mapped at top-level paths, such as "/" plus the code, rather than
        // under /export. Render picks the SVG or PNG branch by that code.
        foreach (var images in ReportExportFormat.Images)
            designer.MapPost("/" + images.Code, (DesignerDocumentRequest request,
                DesignerDataLoader loader, CancellationToken cancellation) => Render(request, loader, images, cancellation))
                .WithMetadata(new OfficeActivity("Taslak", images.Label, true), new OfficeLicensedRun());
        designer.MapPost("/pdfa", async (DesignerDocumentRequest request, DesignerDataLoader loader,
                ReportPdfArchive archive, CancellationToken cancellation) =>
        {
            var report = request.Document;
            if (report is null) return Results.Problem("Bir rapor tasarımı gönderin.");
            try
            {
                // The profile check and the tool check come before data loading, so a wrong output
                // profile or missing tools fails without running any query.
                ReportPdfArchive.RequireProfile(report, request.OutputProfileId, ReportArchivePdfPolicy.PdfA2b);
                archive.RequireTools();
                var data = await loader.ReadAsync(request, cancellation);
                // This call uses the RenderAsync overload that takes the design object itself,
                // unlike the preview route. The PDF bytes are then passed to the archive step with
                // the report title.
                var document = await ReportPdfRenderer.RenderAsync(report, cancellation, data, request.OutputProfileId);
                var bytes = await archive.CreateAsync(document.Pdf, report.Title, null, cancellation);
                return Results.File(bytes, ReportExportFormat.PdfA.ContentType, "taslak-rapor" + ReportExportFormat.PdfA.Extension);
            }
            catch (InvalidDataException error) { return Results.Problem(error.Message, statusCode: StatusCodes.Status422UnprocessableEntity); }
            catch (QueryDesignException error) { return Results.Problem(error.Message); }
            catch (SqlException error) { return ConnectionEndpoints.SqlError(error, ""); }
            catch (PlaywrightException error) { return Results.Problem(PdfEngineMessage.For(error, "PDF motoru başlatılamadı."), statusCode: StatusCodes.Status503ServiceUnavailable); }
        }).WithMetadata(new OfficeActivity("Taslak", "PDF/A", true), new OfficeLicensedRun());
        designer.MapPost("/xml", (DesignerDocumentRequest request) =>
        {
            if (request.Document is null) return Results.Problem("Bir rapor tasarımı gönderin.");
            try
            {
                // Only serializes the design, with no data load or connection. The XML string is
                // encoded as UTF-8 bytes for the download.
                var xml = ReportXml.Write(request.Document);
                return Results.File(System.Text.Encoding.UTF8.GetBytes(xml), "application/xml", "tasarim.rapor.xml");
            }
            catch (InvalidDataException error) { return Results.Problem(error.Message); }
        });
        designer.MapPost("/xml/open", (DesignerXmlRequest request) =>
        {
            // A null Xml is replaced by an empty string, so ReportXml.Read always receives a
            // non-null argument.
            try { return Results.Ok(ReportXml.Read(request.Xml ?? "")); }
            catch (InvalidDataException error) { return Results.Problem(error.Message); }
        });
        designer.MapPost("/chart-themes/xml", (ReportChartThemeDefinition theme) =>
        {
            try
            {
                // Chart themes are written and read as standalone XML files, separate from report
                // designs. Both directions need Design permission.
                return Results.File(System.Text.Encoding.UTF8.GetBytes(ReportXml.WriteChartTheme(theme)),
                    "application/xml", "grafik-temasi.rapor.xml");
            }
            catch (InvalidDataException error) { return Results.Problem(error.Message); }
        }).Office(OfficePermission.Design);
        designer.MapPost("/chart-themes/xml/open", (DesignerXmlRequest request) =>
        {
            try { return Results.Ok(ReportXml.ReadChartTheme(request.Xml ?? "")); }
            catch (InvalidDataException error) { return Results.Problem(error.Message); }
        }).Office(OfficePermission.Design);
        // The nested groups sit inside the designer group, so their routes inherit its prefix and
        // its View requirement.
        ChartThemeLibraryEndpoints.Map(designer.MapGroup("/chart-themes/library"));
        ReportStyleLibrary.Map(designer.MapGroup("/styles"));
        ReportComponentEndpoints.Map(designer.MapGroup("/components"));
        BaseTemplateEndpoints.Map(designer.MapGroup("/base-templates"));
        GalleryEndpoints.Map(designer.MapGroup("/templates"));
    }

    /// <summary>
    /// Has two modes. When VariableName is set, a variable is checked. Otherwise a text object
    /// whose value is an expression is found by ObjectId. A DebugRow asks for a trace at that row,
    /// and without one a sample value is requested. DebugRow is 1-based and is passed as row minus
    /// 1, so row 1 becomes index 0.
    /// </summary>
    static async Task<IResult> CheckExpressionAsync(DesignerExpressionRequest request, DesignerDataLoader loader, CancellationToken cancellation)
    {
        var target = request.Report;
        if (target?.Document is not { } report) return Results.Problem("Bir rapor tasarımı gönderin.");
        // The design is validated before any lookup or data load, so a malformed document returns
        // a problem response immediately.
        try { ReportXml.Validate(report); }
        catch (InvalidDataException error) { return Results.Problem(error.Message); }
        if (request.VariableName is not null)
        {
            if (!report.Variables.Any(variable => variable.Name == request.VariableName))
                return Results.Problem("Doğrulanacak değişken bulunamadı.");
            if (request.DebugRow is { } variableRow)
                return await ExpressionDebugAsync(target, variableRow, loader, cancellation,
                    data => data.TraceVariable(request.VariableName!, variableRow - 1, cancellation));
            return await ExpressionSampleAsync(target, request.Sample, loader, cancellation,
                data => data.PreviewVariable(request.VariableName!));
        }
        // Looks at the main page, then the additional pages, then the subreport pages. If more
        // than one expression text object has the id, SingleOrDefault throws
        // InvalidOperationException, which is not caught here.
        var selection = report.AdditionalPages.Prepend(report.Page).Concat(report.SubreportPages)
            .SelectMany(page => page.Bands.SelectMany(band => band.Objects.OfType<ReportTextObject>()
            .Where(text => text.Id == request.ObjectId && text.Value.Kind == ReportValueKind.Expression)
            .Select(text => (page, band, text)))).SingleOrDefault();
        // When nothing matches, the default tuple leaves text null.
        if (selection.text is null) return Results.Problem("Doğrulanacak metin ifadesi bulunamadı.");
        if (request.DebugRow is { } textRow)
            return await ExpressionDebugAsync(target, textRow, loader, cancellation,
                data => data.TraceText(selection.page, selection.band, selection.text, target.OutputProfileId, textRow - 1, cancellation));
        return await ExpressionSampleAsync(target, request.Sample, loader, cancellation,
            data => data.PreviewExpression(selection.page, selection.band, selection.text, target.OutputProfileId));
    }

    /// <summary>
    /// Kind picks the target. "shared" refers to a data source id that may be null. "excel" refers
    /// to a column on a sheet. "band" and "object" refer to a band or to a data band that holds an
    /// object. Every other kind is rejected.
    /// </summary>
    static async Task<IResult> CheckConditionAsync(DesignerConditionRequest request, DesignerDataLoader loader, CancellationToken cancellation)
    {
        var target = request.Report;
        // Because && binds tighter than ||, a missing Id is rejected only when Kind is not
        // "shared".
        if (target?.Document is not { } report || request.Condition is null
            || string.IsNullOrEmpty(request.Id) && request.Kind != "shared")
            return Results.Problem("Doğrulanacak koşulu ve tasarımı gönderin.");
        try
        {
            ReportXml.Validate(report);
            ReportPage? page = null;
            ReportBand? band = null;
            string? sourceId;
            if (request.Kind == "shared")
            {
                sourceId = request.Id;
                // A shared condition with a null Id skips the lookup and goes on with a null
                // source id.
                if (sourceId is not null && report.DataSources.All(source => source.Id != sourceId))
                    throw new InvalidDataException("Ortak koşulun veri kaynağı bulunamadı.");
            }
            else if (request.Kind == "excel")
            {
                // ExcelSheet 0 means the main Excel sheet, and a positive n means
                // AdditionalExcel[n-1]. For example, 2 with three extra sheets selects
                // AdditionalExcel[1]. Negative values, or values above the length, give null and
                // raise the not-found error.
                var sheet = request.ExcelSheet == 0 ? report.Excel
                    : request.ExcelSheet is > 0 and var position && position <= report.AdditionalExcel.Length
                    ? report.AdditionalExcel[position - 1] : null;
                if (sheet is null || sheet.Columns.All(column => column.Name != request.Id))
                    throw new InvalidDataException("Koşulun Excel sütunu bulunamadı.");
                sourceId = sheet.DataSourceId;
            }
            else if (request.Kind is "band" or "object")
            {
                // For "band" the band id must match. For "object" the match is a data band that
                // contains an object with that id. More than one match makes SingleOrDefault throw
                // InvalidOperationException.
                var selected = report.AdditionalPages.Prepend(report.Page).Concat(report.SubreportPages)
                    .SelectMany(section => section.Bands.Select(item => (section, item)))
                    .SingleOrDefault(item => request.Kind == "band" ? item.item.Id == request.Id
                        : item.item.Kind == ReportBandKind.Data && item.item.Objects.Any(obj => obj.Id == request.Id));
                (page, band) = selected;
                if (band is null) throw new InvalidDataException("Koşulun bandı veya detay nesnesi bulunamadı.");
                // When the band has no data source of its own, the source comes from its group's
                // data source. The result can still be null.
                sourceId = band.DataSourceId ?? report.Groups.SingleOrDefault(group => group.Id == band.GroupId)?.DataSourceId;
            }
            else throw new InvalidDataException("Koşul hedefi geçersiz.");
            // The condition is checked against the chosen source before any data load, so a bad
            // condition is reported as an InvalidDataException problem.
            ReportDataContext.ValidateCondition(report, sourceId, request.Condition);
            if (request.DebugRow is { } conditionRow)
                return await ExpressionDebugAsync(target, conditionRow, loader, cancellation,
                    data => data.TraceCondition(sourceId, request.Condition, page, band, request.Kind == "band",
                        target.OutputProfileId, conditionRow - 1, cancellation));
            // The preview returns a nullable bool. True and false become the satisfied and
            // unsatisfied messages, and null stays null, so ExpressionSampleAsync reports that no
            // sample was found. The band flag is true only for "band", so "object" passes false.
            return await ExpressionSampleAsync(target, request.Sample, loader, cancellation, data =>
                (request.Kind == "shared" ? data.PreviewSharedCondition(sourceId, request.Condition)
                    : data.PreviewCondition(sourceId, request.Condition, page, band, request.Kind == "band", target.OutputProfileId)) is { } result
                ? result ? "Koşul sağlanıyor." : "Koşul sağlanmıyor." : null);
        }
        catch (InvalidDataException error) { return Results.Problem(error.Message); }
    }

    /// <summary>
    /// Always traces and never samples. The 1 to 5000 row check happens in ExpressionDebugAsync,
    /// and the cell is identified by object id, section, position and column.
    /// </summary>
    static async Task<IResult> DebugCellAsync(DesignerCellDebugRequest request, DesignerDataLoader loader, CancellationToken cancellation)
    {
        var target = request.Report;
        if (target?.Document is not { } report || request.ObjectId is null || request.Section is null)
            return Results.Problem("Hücreyi ve rapor tasarımını gönderin.");
        try { ReportXml.Validate(report); }
        catch (InvalidDataException error) { return Results.Problem(error.Message); }
        return await ExpressionDebugAsync(target, request.DebugRow, loader, cancellation,
            data => data.TraceCell(request.ObjectId, request.Section, request.Position, request.Column, request.DebugRow - 1,
                target.OutputProfileId, cancellation));
    }

    /// <summary>
    /// Tool settings are looked up by name in the ReportPdfArchive configuration section. They are
    /// resolved before the try block, so any exception there is not mapped. Document info and
    /// protection options are forwarded to the exporter, and an InvalidDataException answers 422.
    /// </summary>
    static async Task<IResult> ExportPdfAsync(DesignerPdfExportRequest request, DesignerDataLoader loader,
        IConfiguration configuration, CancellationToken cancellation)
    {
        var draft = request.Report;
        if (draft?.Document is not { } report) return Results.Problem("Bir rapor tasarımı gönderin.");
        var settings = configuration.GetSection("ReportPdfArchive");
        var tools = ReportPdfExportTools.Resolve(name => settings[name]);
        try
        {
            var data = await loader.ReadAsync(draft, cancellation);
            var bytes = await ReportPdfExport.RenderAsync(report, data, tools, request.Info, request.Protection, draft.OutputProfileId, cancellation);
            return Results.File(bytes, "application/pdf", "taslak-rapor.pdf");
        }
        catch (InvalidDataException error) { return Results.Problem(error.Message, statusCode: StatusCodes.Status422UnprocessableEntity); }
        catch (QueryDesignException error) { return Results.Problem(error.Message); }
        catch (SqlException error) { return ConnectionEndpoints.SqlError(error, ""); }
        catch (PlaywrightException error) { return Results.Problem(PdfEngineMessage.For(error, "PDF motoru başlatılamadı."), statusCode: StatusCodes.Status503ServiceUnavailable); }
    }

    /// <summary>
    /// Rejects rows outside 1 to 5000 before loading any data. The evaluate delegate runs inside
    /// the try block, so data and design errors from loading or evaluating come back as a 200 with
    /// an error field, while SQL errors still go through SqlError.
    /// </summary>
    static async Task<IResult> ExpressionDebugAsync(DesignerDocumentRequest request, int row,
        DesignerDataLoader loader, CancellationToken cancellation, Func<ReportDataContext, ReportFormulaDebug> evaluate)
    {
        if (row is < 1 or > 5000)
            return Results.Problem("Örnek sıra numarası 1–5000 arasında olmalı.");
        try { return Results.Ok(evaluate(await loader.ReadAsync(request, cancellation))); }
        catch (InvalidDataException error) { return Results.Ok(new { error = error.Message }); }
        catch (QueryDesignException error) { return Results.Ok(new { error = error.Message }); }
        catch (SqlException error) { return ConnectionEndpoints.SqlError(error, ""); }
    }

    static async Task<IResult> ExpressionSampleAsync(DesignerDocumentRequest request, bool sample,
        DesignerDataLoader loader, CancellationToken cancellation, Func<ReportDataContext, string?> evaluate)
    {
        // When no sample is asked for, it answers 200 with a null value and never loads data.
        if (!sample) return Results.Ok(new { value = (string?)null });
        try
        {
            var value = evaluate(await loader.ReadAsync(request, cancellation));
            return Results.Ok(new { value, message = value is null ? "Seçili parametrelerle örnek bulunamadı." : null });
        }
        catch (InvalidDataException error) { return Results.Ok(new { error = error.Message }); }
        catch (QueryDesignException error) { return Results.Ok(new { error = error.Message }); }
        catch (SqlException error) { return ConnectionEndpoints.SqlError(error, ""); }
    }

    /// <summary>
    /// Internal, so other classes can also call it. The listed codes are matched first, then any
    /// format that carries a Table delegate. Every other code falls through to the Excel renderer.
    /// </summary>
    internal static async Task<IResult> Render(DesignerDocumentRequest request, DesignerDataLoader loader,
        ReportExportFormat format, CancellationToken cancellation)
    {
        if (request.Document is null) return Results.Problem("Bir rapor tasarımı gönderin.");
        try
        {
            var data = await loader.ReadAsync(request, cancellation);
            byte[] bytes = format.Code switch
            {
                "docx" => await ReportWord.RenderAsync(request.Document, data, cancellation, request.OutputProfileId),
                "zpl" => await ReportZpl.RenderAsync(request.Document, data, cancellation, request.OutputProfileId),
                "mht" => await ReportMht.RenderAsync(request.Document, data, cancellation, request.OutputProfileId),
                "pptx" => await ReportPptx.RenderAsync(request.Document, data, cancellation, request.OutputProfileId),
                "svg" => (await ReportPageImages.RenderSvgAsync(request.Document, data, request.OutputProfileId, cancellation)).Archive(),
                "png" => (await ReportPageImages.RenderPngAsync(request.Document, data, request.OutputProfileId, 150, cancellation)).Archive(),
                _ when format.Table is { } table => table(request.Document, data, request.OutputProfileId, cancellation),
                _ => ReportExcel.Render(request.Document, data, request.OutputProfileId)
            };
            // The download name is "taslak-rapor" plus the format's extension, served with the
            // format's content type.
            return Results.File(bytes, format.ContentType, "taslak-rapor" + format.Extension);
        }
        catch (InvalidDataException error) { return Results.Problem(error.Message); }
        catch (QueryDesignException error) { return Results.Problem(error.Message); }
        catch (SqlException error) { return ConnectionEndpoints.SqlError(error, ""); }
        catch (PlaywrightException error) { return Results.Problem(PdfEngineMessage.For(error, "Rapor motoru başlatılamadı."), statusCode: StatusCodes.Status503ServiceUnavailable); }
    }
}
