/*
 * Runs report rendering jobs in the background on top of a durable job store: callers enqueue,
 * retry, cancel and look up jobs, while ExecuteAsync runs a pool of consumers next to expiry,
 * schedule dispatch, delivery, acceptance and archive loops. A consumer waits on a shared wake
 * semaphore, claims a job, renders it and writes the output and its side files (scope, previews,
 * matrices, links, actions) into a per-job directory before recording the final state in the
 * store. The reader methods open those files by job id and return null when a file is missing.
 * StartAsync must take an exclusive lock file before recovery runs, and that lock is released only
 * after every loop has stopped. Running jobs are cancelled through per-job token sources kept in
 * _running.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Threading.RateLimiting;
using Microsoft.Data.Sqlite;
using Microsoft.Data.SqlClient;
using Microsoft.Playwright;

namespace WebRaporMotoru.Web;

/// <summary>Durable report jobs, guarded by a process lock on the job directory.</summary>
internal sealed class ReportJobs(
    PublishedReportRendering rendering,
    OfficePilot pilot,
    OfficeRunStore runs,
    ReportJobStore store,
    ReportSchedules schedules,
    ReportDeliveries deliveries,
    ReportJobSettings settings,
    TimeProvider clock,
    ILogger<ReportJobs> log,
    XrmOfficeAccess xrm,
    IXrmReportSource xrmSource,
    ReportAcceptanceOperations acceptance,
    ReportPdfPreservation archives,
    PilotRollouts rollout) : BackgroundService
{
    /// <summary>
    /// Cutoff subtracts this window from now, so Find, List, Retry and expiry only see newer jobs;
    /// with RetentionHours 24 the cutoff is the instant 24 hours ago in Unix milliseconds.
    /// </summary>
    private readonly TimeSpan _retention = TimeSpan.FromHours(settings.RetentionHours);
    /// <summary>
    /// Holds the user-cancellation source of each job inside RunAsync, keyed by job id. RunAsync
    /// adds the entry when it starts and removes it in its finally. CancelAsync fires the entries,
    /// and Running counts them.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, CancellationTokenSource> _running = new();
    /// <summary>
    /// The maximum count is 1, so several wakes between two waits merge into one pending signal
    /// instead of piling up.
    /// </summary>
    private readonly SemaphoreSlim _wake = new(0, 1);
    /// <summary>
    /// The open handle to worker.lock, taken with FileShare.None, so a second process using the
    /// same directory fails in StartAsync.
    /// </summary>
    private FileStream? _ownership;

    private long Now => clock.GetUtcNow().ToUnixTimeMilliseconds();
    private long Cutoff => (clock.GetUtcNow() - _retention).ToUnixTimeMilliseconds();
    public int RetentionHours => settings.RetentionHours;
    public int Queued => store.Queued();
    internal int Running => _running.Count;

    /// <summary>Gets the current durable queue state.</summary>
    public ReportQueueHealth Health() => store.Health(Now);

    /// <summary>
    /// The lock is taken before the store is touched, so initialization and recovery never run in
    /// two processes against one directory.
    /// </summary>
    public override Task StartAsync(CancellationToken cancellationToken)
    {
        // OpenOrCreate lets a file left by an earlier run be reused; only the open handle acts as
        // the lock. If another process holds it, the IOException leaves before any recovery runs.
        _ownership = new(
            Path.Combine(settings.Directory, "worker.lock"),
            FileMode.OpenOrCreate,
            FileAccess.ReadWrite,
            FileShare.None);
        try
        {
            // All initialization, pausing and recovery finishes before base.StartAsync launches
            // ExecuteAsync, so the loops begin on recovered state.
            store.Initialize();
            // Gerçek Xrm kaynağı yapılandırılmamışken Xrm zamanlamaları çalışamaz.
            // Pasifleştirerek daha sonra Xrm açıldığında eski gönderim sessizce kullanıcıya bağlanmaz.
            if (xrm.Enabled)
            {
                store.PauseUnboundXrmSchedules();
            }
            store.Recover(Now);
            store.RecoverDeliveries(Now);
            archives.Recover();
            acceptance.Recover();
            return base.StartAsync(cancellationToken);
        }
        catch
        {
            // Releases the lock when any startup step throws, so a later start can take it; the
            // exception is rethrown unchanged.
            _ownership.Dispose();
            throw;
        }
    }

    public ReportJobStatus Enqueue(
        string actor,
        PublishedRenderPlan plan,
        string format,
        ReportJobRequestKey? request = null)
    {
        // A consumer is woken only when the store returned a status; the result is passed back
        // either way.
        var result = store.Enqueue(actor, plan, format, Now, request);
        if (result is not null)
        {
            Wake();
        }
        return result;
    }

    public ReportJobStatus? Find(string actor, string code, Guid id) => store.Find(actor, code, id, Cutoff);
    public (ReportJobStatus Status, string Hash)? FindRequest(string actor, string code, string key) =>
        store.FindRequest(actor, code, key);
    public ReportJobStatus[] List(string actor, string code, ReportJobFilter filter) => store.List(actor, code, filter, Cutoff);
    public ReportJobStatus? Retry(string actor, string code, Guid id)
    {
        // As with Enqueue, consumers are woken only when the store accepted the retry.
        var result = store.Retry(actor, code, id, Cutoff);
        if (result is not null)
        {
            Wake();
        }
        return result;
    }

    public async Task<ReportJobStatus?> CancelAsync(string actor, string code, Guid id)
    {
        // The store records the request first. The token is fired only when the job is now
        // "cancelling" and is running in this process; a queued job is handled by the store alone.
        // The final Find reads the state again after the token fired.
        store.Cancel(actor, code, id, Now);
        var status = Find(actor, code, id);
        if (status?.State == "cancelling" && _running.TryGetValue(id, out var cancellation))
        {
            await cancellation.CancelAsync();
        }
        return Find(actor, code, id);
    }

    private void Wake()
    {
        // The lock makes the check and the Release one step; otherwise two callers could both see
        // 0, and the second Release would throw because the maximum count is 1.
        lock (_wake)
        {
            if (_wake.CurrentCount == 0)
            {
                _wake.Release();
            }
        }
    }

    /// <summary>
    /// rowPreview picks row-preview.html; otherwise ResultPath picks preview.json or output. A
    /// missing file or directory gives null, whether the job never produced it or expiry already
    /// purged it; other IO errors propagate.
    /// </summary>
    public Stream? OpenResult(Guid id, bool preview, bool rowPreview = false)
    {
        // PDF üretimi sırasında kısa süre çıkan dosyayı bir GET kurulumunda false/500
        // diye yorumlatmayın. Burada hazır bir ayrılmış okuma akışı dönmek HTTP kuruluşundan
        // önce kesin sonucu verir; dosya daha sonra silinse de bu istek tamamlanır.
        try
        {
            return new FileStream(
                rowPreview
                    ? Path.Combine(JobDirectory(id), "row-preview.html")
                    : ResultPath(id, preview),
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read | FileShare.Delete,
                65536,
                FileOptions.SequentialScan | FileOptions.Asynchronous);
        }
        catch (FileNotFoundException)
        {
            return null;
        }
        catch (DirectoryNotFoundException)
        {
            return null;
        }
    }

    public async Task<bool> CanOpenXrmResultAsync(
        int user,
        Guid id,
        CancellationToken cancellation)
    {
        // Returns false when scope.json is missing or malformed or lacks Orders or Customers.
        // Otherwise access is checked against the orders and customers stored when the job
        // rendered.
        var scope = await ReadXrmResultScopeAsync(id, cancellation);
        if (scope?.Orders is null || scope.Customers is null)
        {
            return false;
        }
        return await xrmSource.CanReadAsync(user, scope.Orders, scope.Customers, cancellation);
    }

    internal async Task<XrmReportScope?> ReadXrmResultScopeAsync(
        Guid id,
        CancellationToken cancellation)
    {
        // Reads with default serializer options, the same ones RunAsync used to write scope.json.
        // Missing files and bad JSON give null; other IO errors and cancellation propagate.
        try
        {
            await using var stream = File.OpenRead(Path.Combine(JobDirectory(id), "scope.json"));
            return await JsonSerializer.DeserializeAsync<XrmReportScope>(stream, cancellationToken: cancellation);
        }
        catch (Exception failure) when (
            failure is FileNotFoundException or DirectoryNotFoundException or JsonException)
        {
            return null;
        }
    }

    public async Task<ReportMatrixResult[]?> OpenMatricesAsync(
        Guid id,
        CancellationToken cancellation)
    {
        // matrix.json is written only when at least one matrix exists, so null also covers jobs
        // that had none. It is read with the Web options it was written with.
        try
        {
            await using var stream = new FileStream(
                Path.Combine(JobDirectory(id), "matrix.json"),
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read | FileShare.Delete,
                65536,
                FileOptions.SequentialScan | FileOptions.Asynchronous);
            return await JsonSerializer.DeserializeAsync<ReportMatrixResult[]>(
                stream,
                JsonSerializerOptions.Web,
                cancellation);
        }
        catch (Exception failure) when (
            failure is FileNotFoundException or DirectoryNotFoundException or JsonException)
        {
            return null;
        }
    }

    internal async Task<ReportActionEntry[]?> OpenActionsAsync(Guid id, CancellationToken cancellation)
    {
        // action-links.json exists only when rendering returned at least one action; otherwise the
        // result is null.
        try
        {
            await using var stream = new FileStream(
                Path.Combine(JobDirectory(id), "action-links.json"),
                FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete,
                65536, FileOptions.SequentialScan | FileOptions.Asynchronous);
            return await JsonSerializer.DeserializeAsync<ReportActionEntry[]>(
                stream, JsonSerializerOptions.Web, cancellation);
        }
        catch (Exception failure) when (
            failure is FileNotFoundException or DirectoryNotFoundException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Reads the report link (or, with group, the group link) that RunAsync stored beside the
    /// output. A job rendered before report-link.json existed still has its invoice numbers, which
    /// give the summary's default target.
    /// </summary>
    internal async Task<ReportLinkResult?> OpenReportLinkAsync(string code, Guid id, CancellationToken cancellation, bool group)
    {
        try
        {
            await using var stream = new FileStream(
                Path.Combine(JobDirectory(id), group ? "group-link.json" : "report-link.json"),
                FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete,
                65536, FileOptions.SequentialScan | FileOptions.Asynchronous);
            return await JsonSerializer.DeserializeAsync<ReportLinkResult>(
                stream, JsonSerializerOptions.Web, cancellation);
        }
        catch (Exception failure) when (
            failure is FileNotFoundException or DirectoryNotFoundException or JsonException)
        {
            // A group link has no fallback. For a report link, the invoice numbers are used
            // instead: an empty list gives null, and a non-empty list builds a link with an empty
            // invoice target.
            if (group) return null;
            var numbers = await OpenInvoiceNumbersAsync(id, cancellation);
            return numbers.Length == 0 ? null : ReportLinks.For(code, new ReportInvoiceLink("", ""), numbers);
        }
    }

    private async Task<int[]> OpenInvoiceNumbersAsync(Guid id, CancellationToken cancellation)
    {
        // A missing file or directory, or a JSON null, gives an empty array, which makes the
        // caller return null.
        try
        {
            await using var stream = new FileStream(
                Path.Combine(JobDirectory(id), "invoices.json"),
                FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
            return await JsonSerializer.DeserializeAsync<int[]>(stream, cancellationToken: cancellation) ?? [];
        }
        catch (Exception failure) when (failure is FileNotFoundException or DirectoryNotFoundException)
        {
            return [];
        }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // A linked source lets this method stop every loop when any one loop ends, and not only on
        // host shutdown.
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
        // Starts pilot.Workers consumers and five service loops; with zero workers no job is
        // consumed, but the other loops still run.
        var workers = Enumerable.Range(0, pilot.Workers)
            .Select(_ => ConsumeAsync(lifetime.Token))
            .Append(ExpireAsync(lifetime.Token))
            .Append(DispatchSchedulesAsync(lifetime.Token))
            .Append(deliveries.RunAsync(lifetime.Token))
            .Append(acceptance.RunAsync(() => Queued != 0, lifetime.Token))
            .Append(archives.RunAsync(() => Queued != 0, lifetime.Token))
            .ToArray();
        try
        {
            // Awaiting the first finished loop rethrows its exception, if it had one. Host-stop
            // cancellation is swallowed; in every case the finally block stops the remaining
            // loops.
            var first = await Task.WhenAny(workers);
            await first;
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
        finally
        {
            try
            {
                // The sibling loops are cancelled and then awaited; their cancellation exceptions
                // are swallowed, but other faults propagate.
                await lifetime.CancelAsync();
                await Task.WhenAll(workers);
            }
            catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
            {
            }
            finally
            {
                // The lock is released only after all loops, including running jobs, have ended,
                // so another process cannot start recovery while this one still writes files.
                _ownership?.Dispose();
            }
        }
    }

    private async Task DispatchSchedulesAsync(CancellationToken stoppingToken)
    {
        // Ticks every 15 seconds; the do-while runs the first pass at once.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(15), clock);
        do
        {
            // At most 16 dispatches per tick, stopping early when the rollout pauses, the license
            // refuses, shutdown begins or nothing more is due. With 20 schedules due, 16 go now
            // and the remaining 4 on the next tick. Each dispatch wakes a consumer.
            for (var count = 0;
                 count < 16 &&
                 !rollout.Paused &&
                 pilot.License.CanStart &&
                 !stoppingToken.IsCancellationRequested &&
                 await schedules.DispatchNextAsync(stoppingToken);
                 count++)
            {
                Wake();
            }
        }
        while (await timer.WaitForNextTickAsync(stoppingToken));
    }

    private async Task ConsumeAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            // While paused, the loop polls every second, because nothing here signals when the
            // pause lifts.
            if (rollout.Paused)
            {
                await _wake.WaitAsync(TimeSpan.FromSeconds(1), stoppingToken);
                continue;
            }
            // With an empty queue the consumer sleeps until Wake is called.
            if (Queued == 0)
            {
                await _wake.WaitAsync(stoppingToken);
                continue;
            }
            // The slot lives until the end of the loop body, so it stays held for the whole
            // RunAsync and is released on every continue.
            using var slot = await pilot.AcquireReportAsync(stoppingToken);
            if (!slot.IsAcquired)
            {
                await _wake.WaitAsync(TimeSpan.FromSeconds(1), stoppingToken);
                continue;
            }
            // The pause is checked again because waiting for a slot can take long.
            if (rollout.Paused)
            {
                continue;
            }
            // Another consumer may have claimed the last job in the meantime.
            if (store.Claim() is not { } job)
            {
                continue;
            }
            // Passes the single wake signal on, so another idle consumer checks for jobs that are
            // still queued.
            Wake();
            await RunAsync(job, stoppingToken);
        }
    }

    private async Task RunAsync(StoredReportJob job, CancellationToken stoppingToken)
    {
        // status is the HTTP-like code written to the run log. terminal stays null when the job
        // should be left unfinished for recovery at the next start.
        var initial = job.Status;
        var timestamp = clock.GetUtcNow();
        var started = System.Diagnostics.Stopwatch.GetTimestamp();
        var format = ReportExportFormat.Find(initial.Format);
        var status = 500;
        // A separate user token lets the finally block tell a user cancel apart from host
        // shutdown.
        var userCancellation = new CancellationTokenSource();
        _running[initial.Id] = userCancellation;
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(
            userCancellation.Token,
            stoppingToken);
        var cancellation = lifetime.Token;
        string? terminal = null;
        string? error = null;
        string? code = null;
        string? sha256 = null;
        ReportPdfSignature? pdfSignature = null;
        PdfArchiveEnrollment? enrollment = null;
        try
        {
            try
            {
                if (format is null)
                {
                    throw new InvalidDataException("Kaydedilmiş rapor biçimi geçersiz.");
                }
                var plan = JsonSerializer.Deserialize<PublishedRenderPlan>(job.Plan, JsonSerializerOptions.Web)
                    ?? throw new InvalidDataException("Kaydedilmiş rapor isteği okunamadı.");
                // The plan's Xrm user must match the actor; a mismatch ends as a 404 failure.
                if (plan.XrmUserId != XrmOfficeAccess.UserId(job.Actor))
                {
                    throw new XrmReportDeniedException();
                }
                code = plan.Code;
                // A refused transition means the store no longer lets this job run, so it is
                // treated as cancelled; the return still runs the finally block.
                if (!store.Advance(initial.Id, "reading"))
                {
                    terminal = "canceled";
                    return;
                }
                // Files of a previous attempt must not mix with the new result.
                if (!DeleteFiles(JobDirectory(initial.Id)))
                {
                    // The job fails rather than writing its new result next to stale files.
                    throw new IOException("Önceki denemenin dosyaları temizlenemedi.");
                }
                // The third argument is true only for plain PDF. The callback moves the job to
                // "rendering", and its result is ignored.
                var result = await rendering.RenderAsync(
                    plan,
                    format,
                    format == ReportExportFormat.Pdf,
                    cancellation,
                    () => store.Advance(initial.Id, "rendering"));
                // The store is asked again between rendering and writing, so a cancel during
                // rendering is seen here.
                if (!store.Advance(initial.Id, "writing"))
                {
                    terminal = "canceled";
                    return;
                }
                // The directory is created again because DeleteFiles removed it before rendering.
                Directory.CreateDirectory(JobDirectory(initial.Id));
                if (result.Scope is { } scope)
                {
                    // CreateNew throws if the file already exists; the earlier cleanup is what
                    // keeps that from happening.
                    await using var scopeFile = new FileStream(
                        Path.Combine(JobDirectory(initial.Id), "scope.json"),
                        FileMode.CreateNew, FileAccess.Write, FileShare.None,
                        4096, FileOptions.Asynchronous);
                    await JsonSerializer.SerializeAsync(scopeFile, scope, cancellationToken: cancellation);
                }
                await File.WriteAllBytesAsync(ResultPath(initial.Id, false), result.File, cancellation);
                if (result.Preview is { } preview)
                {
                    await File.WriteAllTextAsync(
                        Path.Combine(JobDirectory(initial.Id), "row-preview.html"),
                        preview.Html,
                        cancellation);
                    await using var stream = new FileStream(
                        ResultPath(initial.Id, true), FileMode.CreateNew,
                        FileAccess.Write, FileShare.None, 65536, useAsync: true);
                    await JsonSerializer.SerializeAsync(stream, preview, JsonSerializerOptions.Web, cancellation);
                }
                if (result.Matrices is { Count: > 0 } matrices)
                {
                    await using var stream = new FileStream(
                        Path.Combine(JobDirectory(initial.Id), "matrix.json"),
                        FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536,
                        FileOptions.Asynchronous);
                    await JsonSerializer.SerializeAsync(
                        stream,
                        matrices,
                        JsonSerializerOptions.Web,
                        cancellation);
                }
                // An empty link is not written, which leaves OpenReportLinkAsync to fall back to
                // invoice numbers.
                if (result.ReportLink is { Values: { Length: > 0 } } link)
                {
                    await File.WriteAllBytesAsync(
                        Path.Combine(JobDirectory(initial.Id), "report-link.json"),
                        JsonSerializer.SerializeToUtf8Bytes(link, JsonSerializerOptions.Web),
                        cancellation);
                }
                if (result.GroupLink is { } group)
                {
                    await File.WriteAllBytesAsync(
                        Path.Combine(JobDirectory(initial.Id), "group-link.json"),
                        JsonSerializer.SerializeToUtf8Bytes(group, JsonSerializerOptions.Web),
                        cancellation);
                }
                if (result.Actions is { Length: > 0 } actions)
                {
                    await File.WriteAllBytesAsync(
                        Path.Combine(JobDirectory(initial.Id), "action-links.json"),
                        JsonSerializer.SerializeToUtf8Bytes(actions, JsonSerializerOptions.Web),
                        cancellation);
                }
                // A cancel that arrives during writing still ends as cancelled, and the finally
                // block deletes the partly written files.
                cancellation.ThrowIfCancellationRequested();
                if (format.IsArchive)
                {
                    // Lowercase hex SHA-256 of the output, only for archive formats; for other
                    // formats it stays null.
                    sha256 = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(result.File)).ToLowerInvariant();
                }
                pdfSignature = result.PdfSignature;
                // PDF/A archiving requires a signature; without one, the InvalidDataException ends
                // the job as a 422 failure.
                if (format == ReportExportFormat.ArchivalPdfA)
                {
                    enrollment = await archives.StageInitialAsync(
                        initial.Id,
                        plan.Code,
                        job.Actor,
                        plan.Version,
                        result.File,
                        sha256,
                        pdfSignature ?? throw new InvalidDataException("Arşiv damgası bilgisi eksik."),
                        result.Scope,
                        cancellation);
                }
                terminal = "completed";
                status = 200;
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            {
                // Cancellation caused only by shutdown leaves terminal null.
                if (userCancellation.IsCancellationRequested)
                {
                    terminal = "canceled";
                }
            }
            catch (XrmReportDeniedException)
            {
                status = 404;
                terminal = "failed";
                error = "Rapor bulunamadı veya erişim süresi doldu.";
            }
            catch (Exception failure) when (failure is InvalidDataException or QueryDesignException)
            {
                // 400 for QueryInputException, 422 for every other exception in this filter.
                status = failure is QueryInputException ? 400 : 422;
                terminal = "failed";
                error = failure.Message;
            }
            catch (SqlException failure)
            {
                // Only the SQL error number is logged.
                log.LogWarning("Arka plan raporunun SQL kodu {Code}.", failure.Number);
                status = 503;
                terminal = "failed";
                error = "Rapor verisi okunamadı.";
            }
            catch (PlaywrightException failure)
            {
                status = 503;
                terminal = "failed";
                error = PdfEngineMessage.For(failure, "PDF motoru raporu hazırlayamadı.");
            }
            catch (Exception failure)
            {
                // Only the exception type is logged; its message may carry sensitive data.
                log.LogError("Arka plan raporu üretilemedi ({Failure}).", failure.GetType().Name);
                // status keeps its initial 500.
                terminal = "failed";
                error = "Rapor dosyası üretilemedi.";
            }
        }
        finally
        {
            // Removed first, so CancelAsync can no longer fire the token of a job that is ending.
            _running.TryRemove(initial.Id, out _);
            // On shutdown without a user cancel, an unfinished job is not finished in the store,
            // which leaves it to recovery at the next start; a completed job is still recorded.
            if (stoppingToken.IsCancellationRequested && !userCancellation.IsCancellationRequested && terminal != "completed")
            {
                terminal = null;
            }
            if (terminal is not null)
            {
                if (terminal != "completed")
                {
                    // Failed and cancelled jobs lose their partial files before the store is
                    // updated.
                    DeleteFiles(JobDirectory(initial.Id));
                }
                var sent = terminal == "completed";
                // The store returns the state it actually recorded, which may differ from the one
                // requested; the steps below use that value.
                terminal = store.Finish(initial.Id, terminal, error, Now, sha256, pdfSignature, enrollment);
                if (terminal != "completed" && enrollment is not null)
                {
                    // A staged archive revision is dropped when the job did not end as completed.
                    archives.Remove(enrollment.Revision);
                }
                // The files were written, but the store did not accept completion, so they are
                // removed and the run is logged as 422.
                if (sent && terminal != "completed")
                {
                    DeleteFiles(JobDirectory(initial.Id));
                    status = 422;
                }
                if (terminal == "canceled")
                {
                    status = 499;
                }
                // The run is logged only when the pilot is enabled and the plan was read far
                // enough to set code. A SQLite error or a cancellation while writing the log is
                // logged and not rethrown.
                if (pilot.Enabled && code is not null)
                {
                    try
                    {
                        await runs.AppendAsync(new(
                            job.Actor,
                            "ERP",
                            code,
                            format.Label,
                            initial.Version,
                            timestamp,
                            (long)System.Diagnostics.Stopwatch.GetElapsedTime(started).TotalMilliseconds,
                            status));
                    }
                    catch (Exception failure) when (
                        failure is SqliteException or OperationCanceledException)
                    {
                        log.LogError("Arka plan rapor çalışma kaydı yazılamadı ({Failure}).", failure.GetType().Name);
                    }
                }
            }
        }
    }

    private async Task ExpireAsync(CancellationToken stoppingToken)
    {
        // Runs every minute, with the first pass at once.
        using var timer = new PeriodicTimer(TimeSpan.FromMinutes(1), clock);
        do
        {
            var cutoff = Cutoff;
            foreach (var id in store.Expired(cutoff))
            {
                // Each expired job is purged with the file deletion passed as a callback, so the
                // store decides when the directory is removed.
                store.PurgeExpired(id, cutoff, () => DeleteFiles(JobDirectory(id)));
            }
            // Schedule outputs and deliveries use their own retention windows, not the job
            // retention.
            store.PurgeScheduleOutputs((clock.GetUtcNow() - ReportSchedules.ActivityRetention).ToUnixTimeMilliseconds());
            acceptance.Purge();
            store.ExpireDeliveries(Now, cutoff, (clock.GetUtcNow() - ReportDeliveries.Retention).ToUnixTimeMilliseconds());
        }
        while (await timer.WaitForNextTickAsync(stoppingToken));
    }

    /// <summary>
    /// "N" gives 32 hex digits without hyphens.
    /// </summary>
    private string JobDirectory(Guid id) => Path.Combine(settings.Directory, id.ToString("N"));
    private string ResultPath(Guid id, bool preview) =>
        Path.Combine(JobDirectory(id), preview ? "preview.json" : "output");

    private bool DeleteFiles(string path)
    {
        try
        {
            // A missing directory counts as deleted. IO and permission errors are logged by type
            // only and give false; other exceptions propagate.
            Directory.Delete(path, recursive: true);
            return true;
        }
        catch (DirectoryNotFoundException)
        {
            return true;
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
        {
            log.LogWarning("Rapor dosyası temizlenemedi ({Failure}).", failure.GetType().Name);
            return false;
        }
    }
}
