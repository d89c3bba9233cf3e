/*
 * These integration tests drive the designer's shared-library routes over HTTP: chart themes,
 * styles, components, base templates and the template gallery. Every test in the "Designer"
 * collection uses the one running service and PostgreSQL connection from the fixture, so items one
 * test creates are visible to the others. A typical test builds the fixture's sales report, saves
 * it as a draft, publishes it, then checks how library versions, update batches and rollbacks move
 * the report's active publication version. Write requests carry the expected version or revision
 * of the item they change, and a stale expectation is refused.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace WebRaporMotoru.Tests;

[Collection("Designer")]
public class DesignerLibraryTests(DesignerService fixture)
{
    /// <summary>
    /// Shared with every test in the collection; no test starts its own host except the import
    /// check, which starts a second one.
    /// </summary>
    private readonly ServiceHost _service = fixture.Service;
    /// <summary>
    /// Report routes are scoped to the fixture's connection, so every saved report lives under that
    /// one connection.
    /// </summary>
    private string Reports => $"/api/connections/{fixture.ConnectionId}/reports";

    /// <summary>Saves the document as a new draft and returns its id and revision.</summary>
    private async Task<(Guid Id, string Revision)> SaveDraftAsync(object document)
    {
        // The response's draftRevision identifies this exact draft; publishing or applying a
        // template with it targets the draft that was saved here.
        var saved = await _service.PostJsonAsync(Reports, new { document, connectionId = fixture.ConnectionId });
        return (saved.GetProperty("id").GetGuid(), saved.GetProperty("draftRevision").GetString()!);
    }

    /// <summary>
    /// Publishes the draft under the given code and returns the new active version; a report's
    /// first publication returns 1.
    /// </summary>
    private async Task<int> PublishAsync(Guid report, string code, string revision) =>
        (await _service.PostJsonAsync($"{Reports}/{report}/publication", new { code, draftRevision = revision }))
            .GetProperty("activeVersion").GetInt32();

    /// <summary>
    /// Reads the publication status without changing it, used to see where a batch or a rollback
    /// left the report.
    /// </summary>
    private async Task<int> ActiveVersionAsync(Guid report) =>
        (await _service.GetJsonAsync($"{Reports}/{report}/publication")).GetProperty("activeVersion").GetInt32();

    /// <summary>
    /// Returns a copy of the band with the object appended after its existing objects; the band
    /// passed in is left as it was.
    /// </summary>
    private static ReportBand WithObject(ReportBand band, ReportObject item) => band with { Objects = [.. band.Objects, item] };

    [Fact]
    public async Task ChartThemeIsVersionedExportedImportedAndABatchReversionsAPublishedReportAndRollsBack()
    {
        const string library = "/api/designer/chart-themes/library";
        // Six hex characters of a fresh Guid make the theme name different on each run.
        var theme = await _service.PostJsonAsync(library, new { name = "Kurumsal " + Guid.NewGuid().ToString("N")[..6], colors = new[] { "#1F77B4", "#FF7F0E" } });
        var id = theme.GetProperty("id").GetGuid();
        // A new theme is at active 1 and latest 1; matching both expectations creates version 2
        // and makes it active.
        var versioned = await _service.PostJsonAsync($"{library}/{id}/versions", new { colors = new[] { "#112233", "#445566" }, expectedActive = 1, expectedLatest = 1 });
        Assert.Equal(2, versioned.GetProperty("activeVersion").GetInt32());
        // The same expectations are now stale (active and latest are both 2), so the service
        // answers Conflict and stores nothing.
        Assert.Equal(HttpStatusCode.Conflict, (await _service.Http.PostAsJsonAsync($"{library}/{id}/versions",
            new { colors = new[] { "#000000" }, expectedActive = 1, expectedLatest = 1 })).StatusCode);

        // The exported library imports into a second data directory with both versions.
        var exported = await _service.Http.GetByteArrayAsync($"{library}/export");
        // The second host uses the same settings as the fixture and is disposed when the block
        // ends.
        await using (var second = await ServiceHost.StartAsync(DesignerService.Settings()))
        {
            var imported = await second.JsonAsync(await second.Http.PostAsync($"{library}/import",
                new ByteArrayContent(exported) { Headers = { ContentType = new("application/json") } }));
            // At least two, not exactly two, because the export carries the whole library, which
            // can also hold themes other tests created.
            Assert.True(imported.GetProperty("addedVersions").GetInt32() >= 2);
            // The imported theme keeps its id, and its versions are listed newest first.
            Assert.Equal([2, 1], (await second.GetJsonAsync($"{library}/{id}")).GetProperty("versions").EnumerateArray()
                .Select(version => version.GetProperty("number").GetInt32()));
        }

        // A report published with version 1 of the palette.
        var report = fixture.Report("Tema raporu");
        // The chart names its palette through the report-local id "kurumsal", which the
        // ChartThemes entry below ties to the library theme.
        var chart = new ReportChartObject
        {
            Id = "grafik", Y = 8, Width = 150, Height = 50, ChartType = ReportChartType.Column, DataSourceId = "satis",
            CategoryColumn = "Musteri", ValueColumn = "Tutar", CustomThemeId = "kurumsal"
        };
        // The local theme is pinned to version 1 of the library theme. The summary band's minimum
        // height is raised to 60 so the chart fits: Y 8 plus height 50 ends at 58.
        report = report with
        {
            ChartThemes = [new("kurumsal", "Kurumsal", ["#1f77b4", "#ff7f0e"], id, 1)],
            Page = report.Page with { Bands = [.. report.Page.Bands.Select(band => band.Id == "ozet" ? WithObject(band with { MinHeight = 60 }, chart) : band)] }
        };
        var (reportId, revision) = await SaveDraftAsync(report);
        Assert.Equal(1, await PublishAsync(reportId, "tema-raporu", revision));

        // Usage of version 2 lists reports still on an older version; here the one report is on 1,
        // and nextVersion 2 is the version a batch would publish.
        var usage = await _service.GetJsonAsync($"{library}/{id}/usage/2");
        var used = Assert.Single(usage.GetProperty("reports").EnumerateArray());
        Assert.Equal((reportId, 1, 2), (used.GetProperty("reportId").GetGuid(), used.GetProperty("activeVersion").GetInt32(),
            used.GetProperty("nextVersion").GetInt32()));

        // The batch moves the report from theme version 1 to 2, which publishes a new report
        // version.
        var batch = await _service.PostJsonAsync($"{library}/{id}/batches", new { version = 2, reports = new[] { new { reportId, fromVersion = 1, toVersion = 2 } } });
        var status = await _service.GetJsonAsync($"{Reports}/{reportId}/publication");
        // Publication versions come newest first, so index 0 is the batch's publication, carrying
        // the note the batch wrote.
        Assert.Equal((2, "Ortak tema v2 toplu yayını"), (status.GetProperty("activeVersion").GetInt32(),
            status.GetProperty("versions")[0].GetProperty("note").GetString()));
        // Rolling the batch back stamps rolledBackAt and brings the report back to active version
        // 1.
        var rolledBack = await _service.PostJsonAsync($"{library}/{id}/batches/{batch.GetProperty("id").GetGuid()}/rollback", new { });
        Assert.NotEqual(JsonValueKind.Null, rolledBack.GetProperty("rolledBackAt").ValueKind);
        Assert.Equal(1, await ActiveVersionAsync(reportId));
    }

    [Fact]
    public async Task StyleIsCreatedAndVersionedAndABadOneRefused()
    {
        // expectedVersion 0 means the style does not exist yet; it is created as version 1.
        var style = await _service.PostJsonAsync("/api/designer/styles", new
        {
            expectedVersion = 0, name = "Vurgu", textColor = "#FFFFFF", fillColor = "#234357", borderColor = "#000000", borderWidth = 0.3, bold = true
        });
        var id = style.GetProperty("id").GetGuid();
        var next = await _service.PostJsonAsync($"/api/designer/styles/{id}/versions", new
        {
            expectedVersion = 1, name = "Vurgu", textColor = "#FFEEDD", fillColor = "#234357", borderColor = "#000000"
        });
        Assert.Equal(2, next.GetProperty("version").GetInt32());
        // The expected version 2 is current, so the refusal comes from the text colour, which is
        // not a colour value.
        var bad = await _service.Http.PostAsJsonAsync($"/api/designer/styles/{id}/versions", new
        {
            expectedVersion = 2, name = "Bozuk", textColor = "kırmızı", fillColor = "#234357", borderColor = "#000000"
        });
        Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);
        // The style's versions come newest first, and the refused edit added none.
        Assert.Equal(["#FFEEDD", "#FFFFFF"], (await _service.GetJsonAsync($"/api/designer/styles/{id}")).EnumerateArray()
            .Select(version => version.GetProperty("textColor").GetString()));
    }

    [Fact]
    public async Task ComponentIsPublishedInsertedIntoADraftAndAnUpdateBatchPreviewsPublishesAndRollsBack()
    {
        const string components = "/api/designer/components";
        // One text object showing a source's Musteri field; version 2 makes it bold and red.
        object Draft(string color, bool bold) => new
        {
            name = "Müşteri damgası", category = "Satış", description = "Müşteri adı",
            packet = new
            {
                format = "web-rapor-objects", version = 2, resources = Array.Empty<object>(), chartThemes = Array.Empty<object>(),
                objects = new ReportObject[] { TemplateKit.Text("damga", TemplateKit.Field("kaynak", "Musteri"), 0, 0, 30, 6, bold: bold, color: color) },
                dependencies = new
                {
                    contexts = new[] { "kaynak" }, sources = new[] { new { id = "kaynak", label = "Kaynak", fields = new[] { new { name = "Musteri", type = "Text" } } } },
                    parameters = Array.Empty<object>(), groups = Array.Empty<object>(), variables = Array.Empty<object>(), runningFields = Array.Empty<object>(),
                    conditions = Array.Empty<object>(), fonts = Array.Empty<object>(), styles = Array.Empty<object>(), pages = Array.Empty<object>()
                }
            }
        };
        // A null expected revision creates a new entry.
        var id = (await _service.PostJsonAsync(components, new { draft = Draft("#1F2A37", false), expectedRevision = (string?)null })).GetProperty("id").GetGuid();
        // Re-read before each write, because the draft's revision is what the next write must
        // present.
        async Task<string> RevisionAsync() => (await _service.GetJsonAsync($"{components}/{id}")).GetProperty("entry").GetProperty("draftRevision").GetString()!;
        // Snapshots the draft as version 1; expectedLatest 0 because the component has no version
        // yet.
        await _service.PostJsonAsync($"{components}/{id}/versions", new { expectedRevision = await RevisionAsync(), expectedLatest = 0, note = "ilk" });
        // Activating version 1 is what lets the insert below use it.
        Assert.Equal(HttpStatusCode.NoContent, (await _service.Http.PostAsJsonAsync($"{components}/{id}/activate", new { expectedActive = 1, version = 1 })).StatusCode);

        // Inserted into the detail band, the component's source binds to the band's query.
        var inserted = await _service.PostJsonAsync($"{components}/{id}/insert", new
        {
            document = fixture.Report("Bileşen raporu"), version = 1, bandIds = new[] { "satir" }, mapping = new { }, x = 160, y = 0
        });
        // With an empty mapping, the component's "kaynak" source is bound to "satis", the data
        // source of the detail band "satir" it was placed in.
        var placement = Assert.Single(inserted.GetProperty("components").EnumerateArray());
        Assert.Equal("satis", placement.GetProperty("mapping").GetProperty("sources").GetProperty("kaynak").GetString());
        // The insert response is the whole document with the component placed, and it is saved
        // as-is.
        var (reportId, revision) = await SaveDraftAsync(inserted);
        Assert.Equal(1, await PublishAsync(reportId, "bilesen-raporu", revision));
        // Once published, the report shows up as the component's only user.
        Assert.Equal(reportId, Assert.Single((await _service.GetJsonAsync($"{components}/component/{id}/usage")).EnumerateArray())
            .GetProperty("reportId").GetGuid());

        await _service.Http.PutAsJsonAsync($"{components}/{id}/draft", new { draft = Draft("#AA0000", true), expectedRevision = await RevisionAsync() });
        // Version 2 (bold, red) is created from the draft just written; expectedLatest 1 because
        // version 1 is the latest.
        await _service.PostJsonAsync($"{components}/{id}/versions", new { expectedRevision = await RevisionAsync(), expectedLatest = 1, note = "kalın" });
        // The preview renders the report with component version 2 against its active version 1 and
        // @EnAz 1000, and it also opens a batch whose id later publish and rollback use.
        var preview = await _service.PostJsonAsync($"{components}/updates/preview", new
        {
            kind = "component", itemId = id, version = 2,
            reports = new[] { new { connectionId = fixture.ConnectionId, reportId, activeVersion = 1, parameters = new Dictionary<string, int> { ["EnAz"] = 1000 } } }
        });
        var result = Assert.Single(preview.GetProperty("results").EnumerateArray());
        Assert.Empty(result.GetProperty("errors").EnumerateArray());
        // Only page 1 changed; the report fits on one page, as the preview test in DesignerTests
        // checks.
        Assert.Equal([1], result.GetProperty("result").GetProperty("changedPages").EnumerateArray().Select(page => page.GetInt32()));
        var batch = preview.GetProperty("id").GetGuid();

        // Publishing the batch moves the report to version 2. Rolling it back returns it to 1 and
        // leaves the batch in history with rolledBackAt set.
        var published = await _service.PostJsonAsync($"{components}/updates/{batch}/publish", new { });
        Assert.Equal(2, published.GetProperty("reports")[0].GetProperty("toVersion").GetInt32());
        Assert.Equal(2, await ActiveVersionAsync(reportId));
        await _service.PostJsonAsync($"{components}/updates/{batch}/rollback", new { });
        Assert.Equal(1, await ActiveVersionAsync(reportId));
        var history = Assert.Single((await _service.GetJsonAsync($"{components}/component/{id}/history")).EnumerateArray());
        Assert.NotEqual(JsonValueKind.Null, history.GetProperty("rolledBackAt").ValueKind);
    }

    [Fact]
    public async Task BaseTemplateIsVersionedAndAppliedToADraftThatThenShowsItsBands()
    {
        const string templates = "/api/designer/base-templates";
        // Builds one base-template version: a page-header band holding a label, plus the slot
        // "antet". expected is the version the edit replaces, 0 for a new template.
        object Edit(int expected, string text) => new
        {
            expectedVersion = expected, name = "Kurumsal antet",
            bands = new[] { TemplateKit.Band("antetBandi", ReportBandKind.PageHeader, 8, null, TemplateKit.Label("antet", text, 0, 0, 120, 6)) },
            resources = Array.Empty<object>(), slots = new[] { "antet" }
        };
        var first = await _service.PostJsonAsync(templates, Edit(0, "Örnek Ticaret A.Ş. · antet 1"));
        var id = first.GetProperty("id").GetGuid();
        await _service.PostJsonAsync($"{templates}/{id}/versions", Edit(1, "Örnek Ticaret A.Ş. · antet 2"));
        // Versions come newest first.
        Assert.Equal([2, 1], (await _service.GetJsonAsync($"{templates}/{id}/versions")).EnumerateArray().Select(item => item.GetProperty("version").GetInt32()));

        // The report adopts version 1 by deserializing the create response with the web options,
        // which read camelCase names.
        var report = fixture.Report("Antetli rapor") with { BaseTemplate = first.Deserialize<ReportBaseTemplate>(JsonSerializerOptions.Web) };
        var (reportId, _) = await SaveDraftAsync(report);
        // Usage reports the draft's revision, which apply needs so that it updates the same draft.
        var use = Assert.Single((await _service.GetJsonAsync($"{templates}/{id}/usage")).EnumerateArray());
        var applied = await _service.PostJsonAsync($"{templates}/{id}/apply", new
        {
            version = 2, reports = new[] { new { connectionId = fixture.ConnectionId, reportId, revision = use.GetProperty("revision").GetString() } }
        });
        // Applying version 2 changes the saved draft; it is not published.
        Assert.Equal(2, Assert.Single(applied.EnumerateArray()).GetProperty("draftVersion").GetInt32());

        // The reloaded draft is previewed, so the PDF text must carry the version 2 header
        // together with the rows @EnAz 1000 selects.
        var draft = (await _service.GetJsonAsync($"{Reports}/{reportId}")).GetProperty("document");
        var preview = await _service.PostJsonAsync("/api/designer/preview", new
        {
            document = draft, connectionId = fixture.ConnectionId, parameters = new Dictionary<string, int> { ["EnAz"] = 1000 }
        });
        var (ok, text) = await DesignerService.PopplerAsync("pdftotext", preview.GetProperty("pdf").GetBytesFromBase64());
        Assert.True(ok, text);
        Assert.Contains("Örnek Ticaret A.Ş. · antet 2", text);
        DesignerService.HoldsTheRows(text);
    }

    [Fact]
    public async Task GalleryListsItsTemplatesAndReturnsOneAsADocumentWithSampleData()
    {
        var list = await _service.GetJsonAsync("/api/designer/templates");
        Assert.Contains(list.EnumerateArray(), item => item.GetProperty("name").GetString() == "fatura");
        var invoice = await _service.GetJsonAsync("/api/designer/templates/fatura");
        Assert.Equal("Fatura", invoice.GetProperty("definition").GetProperty("title").GetString());
        Assert.Equal("Örnek Ticaret A.Ş.", invoice.GetProperty("parameters").GetProperty("Firma").GetString());
        var source = invoice.GetProperty("definition").GetProperty("dataSources")[0].GetProperty("id").GetString()!;
        // Sample rows are keyed by data source id, so the first source of the definition must have
        // rows.
        Assert.True(invoice.GetProperty("sources").GetProperty(source).GetProperty("rows").GetArrayLength() > 0);
        // An unknown template name answers NotFound.
        Assert.Equal(HttpStatusCode.NotFound, (await _service.Http.GetAsync("/api/designer/templates/yok")).StatusCode);
    }
}
