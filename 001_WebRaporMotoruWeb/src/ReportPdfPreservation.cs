/*
 * Keeps long-term copies of signed report PDFs in a "pdf-archive" folder under the job settings
 * directory. Each revision is a GUID-named .pdf file whose size, SHA-256 hash and timestamp are
 * recorded through ReportJobStore. First revisions come from StageInitialAsync or EnrollAsync,
 * which copy bytes through StoreAsync; RunAsync later claims due archives and RenewAsync adds a
 * freshly timestamped revision from ReportPdfArchive. One semaphore serializes file commits, and
 * each commit first checks a size cap on the whole backup tree. Recover clears leftover pending
 * files and unlisted .pdf files before the store resets its archive claims.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace WebRaporMotoru.Web;

internal sealed class ReportPdfPreservation
{
    /// <summary>
    /// Cap of 2 GiB on every file under the parent of the settings directory, which is the tree
    /// BackupBytes sums; EnsureCapacity refuses writes that would reach it.
    /// </summary>
    internal const long BackupLimit = 2147483648;
    /// <summary>
    /// Indexed by Attempts - 1: attempt 1 retries after 15 minutes, 2 after one hour, 3 after four
    /// hours; later attempts get no retry time.
    /// </summary>
    private static readonly TimeSpan[] RetryDelays = [
        TimeSpan.FromMinutes(15), TimeSpan.FromHours(1), TimeSpan.FromHours(4)];
    private static readonly JsonSerializerOptions Json =
        JsonSerializerOptions.Web;

    private ReportJobStore store;
    private ReportPdfArchive worker;
    private ReportJobSettings settings;
    private TimeProvider clock;
    private IXrmReportSource source;
    private ILogger<ReportPdfPreservation> log;
    private readonly string _vault;
    private readonly int _warningDays;
    private readonly int _intervalDays;
    /// <summary>
    /// Shared by StoreAsync and RenewAsync so that a capacity check and the rename that follows it
    /// are not interleaved with another write.
    /// </summary>
    private readonly SemaphoreSlim _writing = new(1, 1);

    public ReportPdfPreservation(ReportJobStore store,
        ReportPdfArchive worker, ReportJobSettings settings,
        TimeProvider clock, IConfiguration configuration,
        IXrmReportSource source,
        ILogger<ReportPdfPreservation> log)
    {
        this.store = store;
        this.worker = worker;
        this.settings = settings;
        this.clock = clock;
        this.source = source;
        this.log = log;
        _vault = Path.Combine(this.settings.Directory, "pdf-archive");
        // The warning window is clamped to 1–180 days (default 30) and the renewal interval to
        // 1–365 days (default 365); both feed Next.
        _warningDays = Math.Clamp(configuration.GetValue(
            "ReportPdfArchive:RenewalWarningDays", 30), 1, 180);
        _intervalDays = Math.Clamp(configuration.GetValue(
            "ReportPdfArchive:RenewalIntervalDays", 365), 1, 365);
    }

    /// <summary>
    /// Unix milliseconds, the unit used for every time value passed to the store.
    /// </summary>
    private long Now
    {
        get
        {
            return clock.GetUtcNow().ToUnixTimeMilliseconds();
        }
    }

    public void Recover()
    {
        // On non-Windows systems the vault is limited to owner read, write and execute.
        Directory.CreateDirectory(_vault);
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(_vault, UnixFileMode.UserRead |
                UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var ids = store.PdfArchiveFiles();
        foreach (var path in Directory.EnumerateFiles(_vault))
        {
            var name = Path.GetFileName(path);
            // Everything before the first dot must be a 32-hex-digit GUID, or the file is left
            // alone.
            var id = name.Split('.', 2)[0];
            if (!Guid.TryParseExact(id, "N", out _)) continue;
            // && binds tighter than ||, so .pending and .pending.pdf files are always deleted,
            // while a committed .pdf is deleted only when the store does not list its token.
            if (name == id + ".pending" ||
                name == id + ".pending.pdf" ||
                name == id + ".pdf" && !ids.Contains(id)) File.Delete(path);
        }
        // These are the per-attempt directories that RenewAsync creates.
        foreach (var path in Directory.EnumerateDirectories(_vault, "*.pending"))
        {
            if (Guid.TryParseExact(Path.GetFileNameWithoutExtension(path),
                "N", out _)) Directory.Delete(path, true);
        }
        store.RecoverPdfArchives(Now);
    }

    internal async Task<PdfArchiveEnrollment> StageInitialAsync(Guid id,
        string code, string actor, int version, byte[] bytes, string hash,
        ReportPdfSignature signature, XrmReportScope? scope,
        CancellationToken cancellation)
    {
        var stamp = signature.ArchiveStamp;
        // An initial archive needs exactly one timestamp and a document root; revision 0 is due
        // again at Next(stamp).
        if (stamp?.Count != 1 || signature.DocumentRoot is not string root)
            throw new InvalidDataException("İlk arşiv damgası doğrulanamadı.");
        var first = await StoreAsync(new MemoryStream(bytes, false),
            hash, 0, stamp, cancellation);
        // Nothing is written to the store here; the caller receives the enrollment and persists
        // it.
        return new PdfArchiveEnrollment(new PdfArchiveRecord(id, code, actor,
            version, signature, scope == null ? null :
            JsonSerializer.Serialize(scope, Json), root, 0, Next(stamp),
            "ready", 0, null), first);
    }

    internal async Task<bool> EnrollAsync(Guid id, string admin,
        ReportJobs jobs, CancellationToken cancellation)
    {
        // An already archived id counts as success, which makes repeated enrollment harmless.
        if (store.PdfArchive(id) != null) return true;
        // With RetentionHours = 24 the cutoff is Now − 86,400,000 ms; older sources are not found
        // and enrollment returns false.
        var earliest = Now - (long)TimeSpan.FromHours(
            settings.RetentionHours).TotalMilliseconds;
        var source = store.PdfArchiveSource(id, earliest);
        if (source == null || jobs.OpenResult(id,
            preview: false) is not { } input)
            return false;
        await using (input)
        {
            var scope = await jobs.ReadXrmResultScopeAsync(id, cancellation);
            // Actors that map to an Xrm user need a saved scope, because CanReadAsync relies on it
            // later.
            if (XrmOfficeAccess.UserId(source.Actor) != null && scope == null)
                return false;
            var root = worker.ConfiguredDocumentRoot(
                source.Signature.IdentityId);
            // Stored without a stamp, so the first renewal takes its trusted roots from the worker
            // instead of earlier stamps.
            var first = await StoreAsync(input, source.Sha256, 0,
                null, cancellation);
            var document = new PdfArchiveRecord(id, source.Code,
                source.Actor, source.Version, source.Signature,
                scope == null ? null : JsonSerializer.Serialize(
                scope, Json), root, 0, Now, "ready", 0, null);
            // NextAt is Now, which makes the archive due at once; if the store does not accept the
            // enrollment, the copied file is deleted and true is still returned.
            if (!store.EnrollPdfArchive(new PdfArchiveEnrollment(document,
                first), admin)) Remove(first);
            return true;
        }
    }

    internal void Remove(PdfArchiveRevision rev) =>
        DeleteTemporary(FilePath(rev.FileToken));

    /// <summary>
    /// Failures are logged rather than thrown. File.Delete does not throw on a missing file, so
    /// calling this after a successful rename is a no-op.
    /// </summary>
    private void DeleteTemporary(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception exception) when (
            exception is IOException ||
            exception is UnauthorizedAccessException)
        {
            log.LogWarning(
                "Arşiv geçici dosyası silinemedi ({Type}).",
                exception.GetType().Name);
        }
    }

    public async Task RunAsync(Func<bool> renderingWaiting,
        CancellationToken stoppingToken)
    {
        // The do-while runs the first pass immediately, then once per 3-second tick until the
        // token is cancelled; each pass claims at most one archive.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(3), clock);
        var recover = false;
        do
        {
            // Renewal is skipped while rendering work is waiting, so archiving does not compete
            // with it.
            if (!stoppingToken.IsCancellationRequested && !renderingWaiting())
            {
                try
                {
                    if (recover)
                    {
                        store.RecoverPdfArchives(Now);
                        recover = false;
                    }
                    var document = store.ClaimPdfArchive(Now);
                    if (document != null) await RenewAsync(document, stoppingToken);
                }
                catch (SqliteException exception)
                {
                    // After a SQLite error the next pass runs RecoverPdfArchives before it claims
                    // again.
                    recover = true;
                    log.LogError("PDF arşiv kuyruğu yazılamadı ({Code}).",
                        exception.SqliteErrorCode);
                }
            }
        }
        while (await timer.WaitForNextTickAsync(stoppingToken));
    }

    private async Task RenewAsync(PdfArchiveRecord document,
        CancellationToken cancellation)
    {
        // The token names both the attempt directory and, once committed, the final .pdf file.
        var token = Guid.NewGuid().ToString("N");
        var attempt = Path.Combine(_vault, token + ".pending");
        var pending = Path.Combine(attempt, "revizyon.pdf");
        PdfArchiveRevision? revision = null;
        try
        {
            var revisions = store.PdfArchiveRevisions(document.Id);
            var prior = revisions.Single(item => item.Number == document.Current);
            // Opening verifies the prior file's size and hash; the stream is disposed at once
            // because only the check is needed.
            using (await OpenAsync(prior, cancellation)) { }
            var trusted = revisions.Where(item => item.Stamp != null)
                .Select(item => item.Stamp!.Root).ToArray();
            // Revision 0 from EnrollAsync has no stamp, so there are no earlier roots to trust and
            // the worker supplies them.
            if (prior.Stamp == null)
                trusted = await worker.TrustedTsaRootsAsync(cancellation);
            var tsa = worker.PinTsa();
            Directory.CreateDirectory(attempt);
            var stamp = await worker.RenewAsync(FilePath(prior.FileToken),
                pending, document.Signature.Fingerprint,
                document.DocumentRoot, trusted, tsa, cancellation);
            var next = Next(stamp);
            // The stamp count must grow by exactly one (2 becomes 3), the next due time must lie
            // in the future, and an overdue stamped archive must move past its old NextAt.
            if (stamp.Count != (prior.Stamp?.Count ?? 0) + 1 ||
                next <= Now ||
                prior.Stamp != null && document.NextAt <= Now && next <= document.NextAt)
                throw new InvalidDataException(
                    "Yeni damga güvenli yenileme süresini ileri taşımıyor.");
            await using (var file = File.OpenRead(pending))
            {
                var hash = Convert.ToHexStringLower(
                    await SHA256.HashDataAsync(file, cancellation));
                revision = new PdfArchiveRevision(document.Current + 1, token,
                    hash, file.Length, Now, stamp);
            }
            await _writing.WaitAsync(cancellation);
            try
            {
                // The pending file already lies inside the summed tree, so no extra bytes are
                // added to the check.
                EnsureCapacity(0);
                File.Move(pending, FilePath(token));
                // A revision the store rejects is deleted again.
                if (!store.FinishPdfArchive(document, revision,
                    null, next, null, Now)) Remove(revision);
            }
            finally
            {
                _writing.Release();
            }
        }
        catch (Exception exception) when (
            exception is InvalidDataException ||
            exception is IOException ||
            exception is UnauthorizedAccessException ||
            exception is CryptographicException ||
            exception is FormatException)
        {
            if (revision != null) Remove(revision);
            // The worker marks failures in exception.Data; only the two unavailability codes are
            // retried.
            var failure = exception.Data["archiveError"] as string;
            var retryable = failure is "TSA_UNAVAILABLE" or "STATUS_UNAVAILABLE";
            var now = clock.GetUtcNow();
            // For example, Attempts = 2 gives now + 1 hour; any other count, or a non-retryable
            // failure, leaves retry null.
            long? retry = retryable && document.Attempts is >= 1 and <= 3
                ? (now + RetryDelays[document.Attempts - 1]).ToUnixTimeMilliseconds()
                : null;
            var message = exception is InvalidDataException data
                ? data.Message
                : "Arşiv dosyası okunamadı veya kaydedilemedi.";
            // NextAt stays unchanged, and only InvalidDataException messages are recorded
            // verbatim.
            store.FinishPdfArchive(document, null, message,
                document.NextAt, retry, now.ToUnixTimeMilliseconds());
            log.LogWarning(
                "Arşiv yenileme işi {ArchiveId} tamamlanamadı ({Type}).",
                document.Id, exception.GetType().Name);
        }
        finally
        {
            // Runs on success and on failure, removing any pending file that was never moved.
            if (Directory.Exists(attempt))
            {
                try
                {
                    Directory.Delete(attempt, true);
                }
                catch (Exception exception) when (
                    exception is IOException ||
                    exception is UnauthorizedAccessException)
                {
                    log.LogWarning(
                        "Yenileme geçici dizini silinemedi ({Type}).",
                        exception.GetType().Name);
                }
            }
        }
    }

    internal async Task<Stream> OpenAsync(PdfArchiveRevision revision,
        CancellationToken cancellation)
    {
        // FileShare.Delete lets Remove delete the file while a reader still holds it.
        var input = new FileStream(FilePath(revision.FileToken),
            FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete,
            64 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
        try
        {
            // On a size or hash mismatch the stream is disposed before the exception propagates;
            // on success it is rewound for the caller.
            if (input.Length != revision.Bytes ||
                Convert.ToHexStringLower(await SHA256.HashDataAsync(
                    input, cancellation)) != revision.Sha256)
                throw new InvalidDataException(
                    "Arşiv revizyonunun bütünlüğü doğrulanamadı.");
            input.Position = 0;
            return input;
        }
        catch
        {
            await input.DisposeAsync();
            throw;
        }
    }

    /// <summary>
    /// Checks existence and length only, without hashing the file.
    /// </summary>
    internal bool FilePresent(PdfArchiveRevision revision)
    {
        var file = new FileInfo(FilePath(revision.FileToken));
        return file is { Exists: true } && file.Length == revision.Bytes;
    }

    internal async Task<bool> CanReadAsync(PdfArchiveRecord document,
        string actor, int? user, CancellationToken cancellation)
    {
        // The actor must match. A caller without a user may read only unscoped archives, and a
        // user may read only scoped ones whose orders and customers the Xrm source grants.
        if (actor != document.Actor) return false;
        if (user == null) return document.Scope == null;
        if (document.Scope == null) return false;
        var scope = JsonSerializer.Deserialize<XrmReportScope>(document.Scope, Json);
        return scope is { Orders: not null, Customers: not null } &&
            await source.CanReadAsync(user.Value, scope.Orders!,
            scope.Customers!, cancellation);
    }

    internal long BackupBytes()
    {
        long total = 0;
        // Sums the parent of the settings directory recursively, skipping reparse points; files
        // that vanish during enumeration are ignored.
        var root = Path.GetDirectoryName(settings.Directory)!;
        foreach (var path in Directory.EnumerateFiles(root, "*",
            new EnumerationOptions
            {
                RecurseSubdirectories = true,
                AttributesToSkip = FileAttributes.ReparsePoint
            }))
        {
            try
            {
                total += new FileInfo(path).Length;
            }
            catch (FileNotFoundException)
            {
            }
            catch (DirectoryNotFoundException)
            {
            }
        }
        return total;
    }

    private async Task<PdfArchiveRevision> StoreAsync(Stream input,
        string expected, int number, PdfArchiveStamp? stamp,
        CancellationToken cancellation)
    {
        // The input stream is disposed here, and its Length must be readable for the capacity
        // check.
        using (input)
        {
            await _writing.WaitAsync(cancellation);
            var token = Guid.NewGuid().ToString("N");
            var pending = Path.Combine(_vault, token + ".pending");
            try
            {
                EnsureCapacity(input.Length);
                await using (var target = new FileStream(pending,
                    FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
                {
                    await input.CopyToAsync(target, cancellation);
                    // The copy is flushed to disk before it is hashed, and it is renamed to .pdf
                    // only after the hash matches the expected value.
                    target.Flush(true);
                    target.Position = 0;
                    var hash = Convert.ToHexStringLower(
                        await SHA256.HashDataAsync(target, cancellation));
                    if (hash != expected) throw new InvalidDataException(
                        "Kaynak PDF özeti iş geçmişiyle eşleşmiyor.");
                }
                File.Move(pending, FilePath(token));
                return new PdfArchiveRevision(number, token, expected,
                    input.Length, Now, stamp);
            }
            finally
            {
                // Deletes the pending file if the rename never happened, then releases the
                // semaphore acquired above.
                DeleteTemporary(pending);
                _writing.Release();
            }
        }
    }

    private void EnsureCapacity(long additional)
    {
        // The comparison is >=, so a write that would land exactly on the limit is refused as
        // well.
        if (BackupBytes() + additional >= BackupLimit)
            throw new InvalidDataException(
                "Ofis yedek kapasitesi dolmak üzere. Arşiv kaydı için alan açın.");
    }

    private long Next(PdfArchiveStamp stamp)
    {
        // For a stamp at T that expires at T+400 days, with defaults 365 and 30: min(T+365, T+370)
        // gives T+365 days.
        var renewal = stamp.At.AddDays(_intervalDays);
        var warning = stamp.ExpiresAt.AddDays(-_warningDays);
        return Math.Min(renewal.ToUnixTimeMilliseconds(),
            warning.ToUnixTimeMilliseconds());
    }

    private string FilePath(string file)
    {
        // Only 32-hex-digit GUID tokens are accepted, so every path stays directly inside the
        // vault.
        if (!Guid.TryParseExact(file, "N", out _))
            throw new InvalidDataException("Arşiv dosya kimliği geçersiz.");
        return Path.Combine(_vault, file + ".pdf");
    }
}
