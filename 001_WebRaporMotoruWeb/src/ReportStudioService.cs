using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Data.Sqlite;
using System.Data.Common;
using System.Text.Json;

namespace WebRaporMotoru.Web;

/// <summary>Rapor kitaplığı özeti.</summary>
internal sealed record ReportSummary(Guid Id, string Title);

/// <summary>Rapor paketi taslağı.</summary>
internal sealed record PackageDraft(
    Guid Id,
    string Title,
    string Xml,
    string? ExpectedRevision = null,
    PackageReportAcceptance? Acceptance = null,
    Guid? ExpectedAcceptanceRevision = null,
    PackageReportTarget? ExpectedTarget = null);

/// <summary>Önerilen rapor paketi taslağının Report Studio'da kaydedilen tema ailesi ve rapor kimliği.</summary>
internal sealed record PackageSaveResult(
    ChartThemeLibraryImport Themes,
    Guid? BatchId,
    Guid? ChainRootId = null);
