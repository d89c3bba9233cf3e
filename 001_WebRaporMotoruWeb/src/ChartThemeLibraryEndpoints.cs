/*
 * Serves the HTTP API of a shared chart theme library: listing, reading, exporting and importing
 * it, creating themes, publishing new color versions, switching the active version, previewing a
 * version's effect on reports, applying it to reports in a batch, and rolling a batch back. Each
 * handler checks the request shape, delegates to ChartThemeLibraryStore or ReportPublicationStore,
 * and maps null results, write outcomes and specific exceptions to problem responses with status
 * 400, 404 or 409. After a successful create, publish or activate, the theme is read again, so the
 * response shows its state after the change.
 */
using System.Text.Json;

namespace WebRaporMotoru.Web;

/// <summary>
/// Activate requires both numbers to be at least 1; ExpectedActive is passed to ActivateAsync with
/// Version, and a Conflict outcome becomes a 409.
/// </summary>
internal sealed record ActivateChartThemeRequest(int Version, int ExpectedActive);

/// <summary>
/// Reports is nullable, but PublishBatch rejects a null or empty array before any store call.
/// </summary>
internal sealed record PublishThemeBatchRequest(int Version,
    ThemePublicationChange[]? Reports);

internal static class ChartThemeLibraryEndpoints
{
    /// <summary>
    /// Routes are relative to the group; the guid constraints keep the literal "/export" path from
    /// being read as an id.
    /// </summary>
    public static void Map(RouteGroupBuilder api)
    {
        api.MapGet("", async (ChartThemeLibraryStore store,
            CancellationToken cancellation) => Results.Ok(
            await store.ListAsync(cancellation)));
        api.MapGet("/{id:guid}", Read);
        api.MapGet("/export", Export);
        api.MapPost("/import", Import).Office(OfficePermission.Publish)
            .WithMetadata(new OfficeActivity("Tema kitaplığı içe aktarma",
                "Tema", true));
        api.MapPost("", Create).Office(OfficePermission.Publish);
        api.MapPost("/{id:guid}/versions", Publish)
            .Office(OfficePermission.Publish);
        api.MapPost("/{id:guid}/activate", Activate)
            .Office(OfficePermission.Publish);
        api.MapGet("/{id:guid}/usage/{version:int}", PreviewUsage);
        api.MapPost("/{id:guid}/batches", PublishBatch)
            .Office(OfficePermission.Publish)
            .WithMetadata(new OfficeActivity("Toplu tema yayını",
                "PDF + Excel", true));
        api.MapPost("/{id:guid}/batches/{batchId:guid}/rollback", RollbackBatch)
            .Office(OfficePermission.Publish)
            .WithMetadata(new OfficeActivity("Toplu tema yayını geri dönüşü",
                "PDF + Excel", true));
    }

    /// <summary>
    /// A null history from ReadAsync means 404; Create and WriteResult reuse this to return the
    /// current state after a write.
    /// </summary>
    private static async Task<IResult> Read(Guid id,
        ChartThemeLibraryStore store, CancellationToken cancellation) =>
        await store.ReadAsync(id, cancellation) is { } history
            ? Results.Ok(history)
            : Error("Ortak tema bulunamadı.", StatusCodes.Status404NotFound);

    /// <summary>
    /// Serializes with the web defaults and sends the bytes as a downloadable file with a fixed
    /// name instead of a plain JSON result.
    /// </summary>
    private static async Task<IResult> Export(ChartThemeLibraryStore store,
        CancellationToken cancellation) => Results.File(JsonSerializer
            .SerializeToUtf8Bytes(await store.ExportAsync(cancellation),
                JsonSerializerOptions.Web), "application/json",
            "ortak-tema-kitapligi.rapor-temalari.json");

    private static async Task<IResult> Import(ChartThemeLibraryPackage package,
        ChartThemeLibraryStore store, CancellationToken cancellation)
    {
        // Only these two exception types become problem responses; any other exception propagates.
        try
        {
            return Results.Ok(await store.ImportAsync(package, cancellation));
        }
        catch (InvalidDataException exception)
        {
            return Error(exception.Message, StatusCodes.Status400BadRequest);
        }
        catch (ChartThemePackageConflictException exception)
        {
            return Error(exception.Message, StatusCodes.Status409Conflict);
        }
    }

    private static async Task<IResult> Create(CreateChartThemeRequest request,
        ChartThemeLibraryStore store, CancellationToken cancellation)
    {
        try
        {
            // Null names and colors become "" and [], and names are trimmed, so "  Kurumsal " is
            // stored as "Kurumsal"; content checks are left to the store, which signals them with
            // InvalidDataException, while a null id means the name is taken.
            return await store.CreateAsync(request.Name?.Trim() ?? "",
                request.Colors ?? [], cancellation) is { } id
                ? await Read(id, store, cancellation)
                : Error("Bu adla bir ortak tema yayımlanmış.",
                    StatusCodes.Status409Conflict);
        }
        catch (InvalidDataException exception)
        {
            return Error(exception.Message, StatusCodes.Status400BadRequest);
        }
    }

    private static async Task<IResult> Publish(Guid id,
        PublishChartThemeRequest request, ChartThemeLibraryStore store,
        CancellationToken cancellation)
    {
        // Needs 1 <= ExpectedActive <= ExpectedLatest, so active 2 with latest 3 passes and active
        // 3 with latest 2 fails; excluding int.MaxValue guarantees ExpectedLatest + 1 still fits
        // in an int.
        if (request.ExpectedActive < 1 || request.ExpectedLatest
            < request.ExpectedActive || request.ExpectedLatest == int.MaxValue)
        {
            return Error("Geçerli tema sürümlerini gönderin.",
                StatusCodes.Status400BadRequest);
        }

        try
        {
            return await WriteResult(await store.PublishAsync(id,
                request.Colors ?? [], request.ExpectedActive,
                request.ExpectedLatest, cancellation), id, store, cancellation);
        }
        catch (InvalidDataException exception)
        {
            return Error(exception.Message, StatusCodes.Status400BadRequest);
        }
    }

    private static async Task<IResult> Activate(Guid id,
        ActivateChartThemeRequest request, ChartThemeLibraryStore store,
        CancellationToken cancellation)
    {
        // Only positivity is checked here; whether the version exists is decided by the store and
        // reported as a non-Saved, non-Conflict outcome, which gives 404.
        if (request.Version < 1 || request.ExpectedActive < 1)
        {
            return Error("Geçerli tema sürümlerini gönderin.",
                StatusCodes.Status400BadRequest);
        }

        return await WriteResult(await store.ActivateAsync(id,
            request.Version, request.ExpectedActive, cancellation), id, store,
            cancellation);
    }

    /// <summary>
    /// Returns 404 when the theme is missing or no version has that number; SingleOrDefault throws
    /// rather than choosing if two versions share the number.
    /// </summary>
    private static async Task<IResult> PreviewUsage(Guid id, int version,
        ChartThemeLibraryStore store, ReportPublicationStore publications,
        CancellationToken cancellation) =>
        await store.ReadAsync(id, cancellation) is { } history
            && history.Versions.SingleOrDefault(item => item.Number == version)
                is { } target
            ? Results.Ok(await publications.PreviewThemeAsync(id, target,
                cancellation))
            : Error("Ortak tema sürümü bulunamadı.",
                StatusCodes.Status404NotFound);

    private static async Task<IResult> PublishBatch(Guid id,
        PublishThemeBatchRequest request, ChartThemeLibraryStore store,
        ReportPublicationStore publications, CancellationToken cancellation)
    {
        ThemePublicationChange[]? reports = request.Reports;
        // Every change needs a non-empty ReportId, FromVersion >= 1 and ToVersion > FromVersion,
        // and report ids must be unique: two changes for the same report give 1 distinct id
        // against length 2, so the request fails with 400.
        if (reports is not { Length: > 0 }
            || reports.Any(change => change is null
                || change.ReportId == Guid.Empty || change.FromVersion < 1
                || change.ToVersion <= change.FromVersion)
            || reports.Select(change => change.ReportId).Distinct().Count()
                != reports.Length)
        {
            return Error("Önizlemeden yayımlanacak raporları seçin.",
                StatusCodes.Status400BadRequest);
        }

        // The target version is resolved only after the report list is valid, so a malformed
        // request gets 400 even if the theme is missing.
        if (await store.ReadAsync(id, cancellation) is not { } history
            || history.Versions.SingleOrDefault(item => item.Number
                == request.Version) is not { } target)
        {
            return Error("Ortak tema sürümü bulunamadı.",
                StatusCodes.Status404NotFound);
        }

        // Both conflict types pass their own message through as a 409.
        try
        {
            return Results.Ok(await publications.PublishThemeAsync(id, target,
                reports, cancellation));
        }
        catch (ThemeBatchConflictException exception)
        {
            return Error(exception.Message, StatusCodes.Status409Conflict);
        }
        catch (ReportAcceptanceConflict exception)
        {
            return Error(exception.Message, StatusCodes.Status409Conflict);
        }
    }

    private static async Task<IResult> RollbackBatch(Guid id, Guid batchId,
        ReportPublicationStore publications, CancellationToken cancellation)
    {
        try
        {
            // A null batch means 404; on a conflict a fixed message replaces the exception's
            // message.
            return await publications.RollbackThemeAsync(id, batchId,
                cancellation) is { } batch
                    ? Results.Ok(batch)
                    : Error("Toplu yayın bulunamadı.",
                        StatusCodes.Status404NotFound);
        }
        catch (ThemeBatchConflictException)
        {
            return Error("Gruptaki bir raporun etkin sürümü değişti. Toplu geri dönüş uygulanmadı.",
                StatusCodes.Status409Conflict);
        }
    }

    /// <summary>
    /// Saved re-reads the theme, Conflict gives 409, and every other outcome is treated as not
    /// found.
    /// </summary>
    private static Task<IResult> WriteResult(ChartThemeWriteResult result,
        Guid id, ChartThemeLibraryStore store,
        CancellationToken cancellation) => result switch
        {
            ChartThemeWriteResult.Saved => Read(id, store, cancellation),
            ChartThemeWriteResult.Conflict => Task.FromResult(Error("Ortak tema değişti. Kitaplığı yenileyip tekrar deneyin.",
                StatusCodes.Status409Conflict)),
            _ => Task.FromResult(Error("Ortak tema veya sürüm bulunamadı.",
                StatusCodes.Status404NotFound))
        };

    /// <summary>
    /// Wraps the message as the title of a ProblemDetails response with the given status code.
    /// </summary>
    private static IResult Error(string title, int statusCode) =>
        Results.Problem(title: title, statusCode: statusCode);
}
