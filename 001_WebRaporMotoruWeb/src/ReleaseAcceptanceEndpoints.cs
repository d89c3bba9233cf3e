/*
 * Imports signed release-acceptance records and serves them to office monitors. Records arrive in
 * two ways: a background service scans a CI directory once a minute, and admins can upload through
 * an endpoint. Both paths go through ImportAsync, which reads at most 2 MiB, verifies the bytes
 * against the configured public key and saves the result through the store. A verification failure
 * is saved as a reject instead. The read endpoints check each run id against the run id pattern
 * before asking the store, and the list also carries an unsigned archive run read from the legacy
 * path.
 */
using System.Buffers;
using System.Data;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.Sqlite;
using Npgsql;

namespace WebRaporMotoru.Web;

/// <summary>
/// A blank Directory turns the CI inbox off, and LegacyPath names the archive file that the list
/// endpoint reads.
/// </summary>
internal sealed record ReleaseAcceptanceSettings(string PublicKeyPath, string Directory, string LegacyPath);

/// <summary>
/// Hosted service that polls the CI directory and passes each new or changed run file to
/// ImportAsync with source "ci".
/// </summary>
internal sealed class ReleaseAcceptanceInbox(
    ReleaseAcceptanceSettings settings,
    ReleaseAcceptanceStore store,
    ILogger<ReleaseAcceptanceInbox> logger) : BackgroundService {
    protected override async Task ExecuteAsync(CancellationToken stoppingToken) {
        if (string.IsNullOrWhiteSpace(settings.Directory)) {
            return;
        }

        // Maps each file name to the length and last-write time it had when it was last handled,
        // so unchanged files are not verified or saved again.
        var cache = new Dictionary<string, (long Length, DateTime Modified)>(StringComparer.Ordinal);
        using var timer = new PeriodicTimer(TimeSpan.FromMinutes(1));
        // The loop body runs once at startup before the first tick, and the loop ends when
        // stoppingToken cancels the wait.
        do {
            try {
                if (!Directory.Exists(settings.Directory)) {
                    // In a do-while, continue jumps to the loop condition, so a missing directory
                    // just waits for the next tick.
                    continue;
                }
                // Only regular files count: linked files are skipped, and the file name without
                // ".json" must match the run id pattern.
                var files = new DirectoryInfo(settings.Directory).GetFiles("*.json")
                    .Where(file => file.LinkTarget is null && ReleaseAcceptance.RunId().IsMatch(Path.GetFileNameWithoutExtension(file.Name)))
                    .ToArray();
                var current = files.Select(file => file.Name).ToHashSet(StringComparer.Ordinal);
                // Drops entries for files that have gone, so a file written again later under the
                // same name is imported even if its length and time repeat.
                foreach (var name in cache.Keys.Where(name => !current.Contains(name)).ToArray()) {
                    cache.Remove(name);
                }
                foreach (var file in files) {
                    stoppingToken.ThrowIfCancellationRequested();
                    var stamp = (file.Length, file.LastWriteTimeUtc);
                    // For example, a file last seen at 4096 bytes and 10:00 UTC is skipped until
                    // either value changes.
                    if (cache.TryGetValue(file.Name, out var seen) && seen == stamp) {
                        continue;
                    }
                    try {
                        await using var stream = file.OpenRead();
                        // The file name is passed as the expected run id, so a signed record whose
                        // run id differs from its file name is rejected.
                        await ReleaseAcceptanceEndpoints.ImportAsync(stream, settings, store, "ci", "CI", Path.GetFileNameWithoutExtension(file.Name), stoppingToken);
                        // Recorded only after ImportAsync returns, rejects included. An I/O or
                        // access error leaves the entry unset, so the file is read again on the
                        // next tick.
                        cache[file.Name] = stamp;
                    } catch (Exception error) when (error is IOException or UnauthorizedAccessException) {
                        logger.LogWarning("CI kabul girdisi okunamadı: {Error}", error.GetType().Name);
                    }
                }
            } catch (Exception error) when (error is IOException or UnauthorizedAccessException or SqliteException) {
                // An error from the listing or the store ends this scan, and the remaining files
                // wait for the next tick.
                logger.LogWarning("CI kabul dizini taranamadı: {Error}", error.GetType().Name);
            }
        } while (await timer.WaitForNextTickAsync(stoppingToken));
    }
}

internal static partial class ReleaseAcceptanceEndpoints {
    /// <summary>
    /// The upload limit is one byte above the 2 MiB that ReadAsync accepts, so a body just over the
    /// cap still reaches ReadAsync and is recorded as a too-large reject.
    /// </summary>
    internal static void Map(WebApplication app) {
        var group = app.MapGroup("/api/pilot/release-acceptance");
        group.MapGet("", List).Office(OfficePermission.Monitor);
        group.MapGet("/imports", async (ReleaseAcceptanceStore store, CancellationToken token) => Results.Ok(await store.ImportsAsync(token))).Office(OfficePermission.Monitor);
        group.MapGet("/compare", Compare).Office(OfficePermission.Monitor);
        group.MapGet("/{runId}", Detail).Office(OfficePermission.Monitor);
        group.MapGet("/{runId}/evidence", Download).Office(OfficePermission.Monitor);
        group.MapPost("/import", (HttpContext http, ReleaseAcceptanceSettings settings, ReleaseAcceptanceStore store, CancellationToken token) =>
            ImportAsync(http.Request.Body, settings, store, "manual", OfficePilot.Session(http).User, null, token))
            .WithMetadata(new RequestSizeLimitAttribute(2 * 1024 * 1024 + 1))
            .Office(OfficePermission.Admin);
    }

    /// <summary>
    /// Pages hold 50 runs. Page 3 asks the store for rows from offset 100, and a 51st row only sets
    /// hasMore.
    /// </summary>
    private static async Task<IResult> List(string? version, string? state, int? page, ReleaseAcceptanceSettings settings, ReleaseAcceptanceStore store, CancellationToken token) {
        if (version is not null && (version.Length > 64 || !ReleaseAcceptance.Version().IsMatch(version)) ||
            state is not (null or "passed" or "failed" or "archive") || page is < 1 or > 1000) {
            return Results.BadRequest();
        }
        var current = page.GetValueOrDefault(1);
        var rows = await store.ListAsync(version, state, (current - 1) * 50, token);
        var hasMore = rows.Count > 50;
        // The pattern "null or \"archive\"" applies to state, so the archive appears only on page
        // 1 and only when no state filter or "archive" is given.
        var includeArchive = current == 1 && state is null or "archive";
        var legacy = includeArchive ? ReadArchive(settings.LegacyPath) : null;
        // When a version filter is set, an archive run of any other version is dropped.
        if (version is not null && legacy?.Version != version) {
            legacy = null;
        }
        return Results.Ok(new { runs = rows.Take(50), hasMore, archive = legacy });
    }

    private static async Task<IResult> Detail(string runId, ReleaseAcceptanceStore store, CancellationToken token) {
        if (!ReleaseAcceptance.RunId().IsMatch(runId)) {
            return Results.NotFound();
        }
        var stored = await store.GetAsync(runId, true, token);
        return stored is null ? Results.NotFound() : Results.Ok(new { run = stored.Run, reportZips = stored.LinkedReportZips });
    }

    private static async Task<IResult> Download(string runId, ReleaseAcceptanceStore store, CancellationToken token) {
        if (!ReleaseAcceptance.RunId().IsMatch(runId)) {
            return Results.NotFound();
        }
        var stored = await store.GetAsync(runId, false, token);
        return stored is null
            ? Results.NotFound()
            : Results.File(stored.Envelope, "application/json", $@"surum-kabulu-{stored.Run.Version}-{runId[..8]}.json");
    }

    /// <summary>
    /// A malformed id gives 400, while a well-formed id with no stored run gives 404.
    /// </summary>
    private static async Task<IResult> Compare(string before, string after, ReleaseAcceptanceStore store, CancellationToken token) {
        if (!ReleaseAcceptance.RunId().IsMatch(before) || !ReleaseAcceptance.RunId().IsMatch(after)) {
            return Results.BadRequest();
        }
        var old = await store.GetAsync(before, false, token);
        var current = await store.GetAsync(after, false, token);
        return old is null || current is null
            ? Results.NotFound()
            : Results.Ok(new { beforeVersion = old.Run.Version, beforeRunId = old.Run.RunId, afterVersion = current.Run.Version, afterRunId = current.Run.RunId, differences = ReleaseAcceptance.Compare(old.Run, current.Run) });
    }

    /// <summary>
    /// Shared import path for uploads and the CI inbox. It returns the store's status, turns a 409
    /// into a problem response, and records a reject for every ReleaseAcceptanceException.
    /// </summary>
    internal static async Task<IResult> ImportAsync(Stream stream, ReleaseAcceptanceSettings settings, ReleaseAcceptanceStore store, string source, string actor, string? expectedRunId, CancellationToken token) {
        byte[]? bytes = null;
        try {
            bytes = await ReadAsync(stream, token);
            var verified = ReleaseAcceptance.Verify(bytes, settings.PublicKeyPath);
            if (expectedRunId is not null && verified.Run.RunId != expectedRunId) {
                throw ReleaseAcceptance.Invalid();
            }
            var (status, body) = await store.SaveAsync(verified, source, actor, token);
            return status == 409
                ? Results.Problem(statusCode: status, detail: "Bu CI iş kimliği farklı içerikle daha önce kaydedildi.")
                : Results.Json(new { runId = verified.Run.RunId, status = body }, statusCode: status);
        } catch (ReleaseAcceptanceException error) {
            // When ReadAsync throws before returning, bytes stays null, so a too-large reject is
            // stored without a hash. Exceptions of other types pass through without a reject.
            await store.RejectAsync(source, actor, error.Reason, bytes is null ? null : ReleaseAcceptance.Hash(bytes), token);
            return Results.Problem(statusCode: error.Status, detail: error.Message);
        }
    }

    /// <summary>
    /// The unsigned run that CI left before signed receipts, shown beside the signed runs. A
    /// missing, oversized or unreadable file shows no archive.
    /// </summary>
    private static ReleaseAcceptanceRun? ReadArchive(string? legacyPath) {
        try {
            return legacyPath is not null && new FileInfo(legacyPath) is { Exists: true, Length: <= 2 * 1024 * 1024 }
                ? JsonSerializer.Deserialize<ReleaseAcceptanceRun>(File.ReadAllBytes(legacyPath), JsonSerializerOptions.Web)
                : null;
        } catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException) {
            return null;
        }
    }

    /// <summary>
    /// Copies the stream through a pooled 16 KiB chunk into memory and rejects it with 413 once the
    /// total would pass 2 MiB.
    /// </summary>
    private static async Task<byte[]> ReadAsync(Stream stream, CancellationToken token) {
        using var buffer = new MemoryStream();
        var chunk = ArrayPool<byte>.Shared.Rent(16 * 1024);
        try {
            while (true) {
                var read = await stream.ReadAsync(chunk, token);
                if (read <= 0) {
                    break;
                }
                // The check runs before each write, so a body of exactly 2 MiB is accepted and one
                // more byte throws.
                if (buffer.Length + read > 2 * 1024 * 1024) {
                    throw new ReleaseAcceptanceException("too-large", 413, "Kabul kaydı 2 MiB sınırını aşıyor.");
                }
                await buffer.WriteAsync(chunk.AsMemory(0, read), token);
            }
        } finally {
            // Returns the rented chunk on every exit, including the too-large throw and
            // cancellation.
            ArrayPool<byte>.Shared.Return(chunk);
        }
        return buffer.ToArray();
    }
}

/// <summary>
/// One row of the run list. All its fields, the finish time included, are carried as strings.
/// </summary>
internal sealed record ReleaseAcceptanceListItem(
    string RunId,
    string Version,
    string State,
    string Source,
    string FinishedAt,
    string KeyId);
