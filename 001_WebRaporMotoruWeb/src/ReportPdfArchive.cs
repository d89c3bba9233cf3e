/*
 * Turns a rendered report PDF into a PDF/A-2b file by running an external Java worker and a
 * separate validator jar, and can then sign it at B-B, B-T, B-LT or B-LTA level or later renew its
 * archive timestamp. Every external call goes through RunWorkerAsync and RunAsync, which start the
 * process, pass a password file over stdin when one is needed, enforce a time limit and turn
 * failures into InvalidDataException. The admin endpoints map that exception to HTTP 422. Signing
 * identities and TSA profiles are configured in the "ReportPdfArchive" section, while their states
 * are read from and written to ReportJobStore. Before an identity or TSA profile is stored or
 * activated, it is inspected or probed again and its fingerprints are compared, so stored state
 * changes only after the worker has confirmed the current files.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace WebRaporMotoru.Web;

/// <summary>
/// Rapor PDF'lerinden doğrulanmış PDF/A-2b arşivleri üretir, isteğe bağlı PAdES imzası ekler
/// ve imza kimlikleriyle TSA profillerini yönetir.
/// </summary>
internal sealed class ReportPdfArchive(
    IConfiguration configuration,
    ReportJobStore store,
    TimeProvider clock,
    ILogger<ReportPdfArchive> log)
{
    /// <summary>
    /// Identity id that maps to the top-level keys of the configuration section instead of an
    /// "Identities:{id}" subsection. RegisterAsync refuses it, and DisableAsync treats it
    /// separately when nothing is registered.
    /// </summary>
    internal const string DefaultSigner = "default";
    const string MissingTools = "PDF/A hazırlama ve doğrulama araçları kurulu değil.";
    const string MissingIdentity = "PDF imzalama kimliği yapılandırılmamış.";
    const string MissingEvidence = "Zaman damgası ve doğrulama yapılandırması bulunamadı.";
    /// <summary>
    /// TSA id whose configuration is the top-level EvidenceConfigPath rather than a
    /// "TsaProfiles:{id}" entry. Its pin carries no TSA certificate fingerprint.
    /// </summary>
    const string DefaultTsa = "default";
    readonly ReportJobStore store = store;
    readonly TimeProvider clock = clock;
    readonly ILogger<ReportPdfArchive> log = log;
    /// <summary>
    /// Every path used below is read from this section through relative keys such as "JavaPath" or
    /// "Identities:{id}:CertificatePath".
    /// </summary>
    readonly IConfigurationSection _settings = configuration.GetSection("ReportPdfArchive");

    /// <summary>
    /// Registers the admin-only identity endpoints on one route group, then adds the TSA endpoints
    /// to the same group. Every POST route runs through IdentityAction, so validation failures
    /// reach the client as problem responses.
    /// </summary>
    public static void Map(WebApplication app)
    {
        var api = app.MapGroup("/api/pilot/pdf-archive").Office(OfficePermission.Admin);
        api.MapGet("", static (ReportPdfArchive archive, CancellationToken cancellation) => archive.HealthAsync(cancellation));
        // The probe inspects the signer that is currently in effect and produces a complete signed
        // test PDF with it, returning the resulting signature description.
        api.MapPost("/probe", static (ReportPdfArchive archive, CancellationToken cancellation) => IdentityAction(async () =>
        {
            var signer = await archive.InspectAsync(cancellation);
            var probe = await archive.ProbeAsync(signer, cancellation);
            return Results.Ok(probe);
        }));
        // Registering a candidate records the signed-in session user as the actor.
        api.MapPost("/identities/{id}/candidate", static (string id, ReportPdfArchive archive, HttpContext http, CancellationToken cancellation)
                => IdentityAction(async () =>
                {
                    await archive.RegisterAsync(id, OfficePilot.Session(http).User, cancellation);
                    return Results.NoContent();
                }));
        // ExpectedActive from the request body is passed unchanged to the store together with the
        // newly inspected signer.
        api.MapPost("/identities/{id}/activate", static (string id, ActivatePdfIdentityRequest request, ReportPdfArchive archive, HttpContext http, CancellationToken cancellation)
                => IdentityAction(async () =>
                {
                    await archive.ActivateAsync(id, request.ExpectedActive, OfficePilot.Session(http).User, cancellation);
                    return Results.NoContent();
                }));
        api.MapPost("/identities/{id}/disable", static (string id, ReportPdfArchive archive, HttpContext http, CancellationToken cancellation)
                => IdentityAction(async () =>
                {
                    await archive.DisableAsync(id, OfficePilot.Session(http).User, cancellation);
                    return Results.NoContent();
                }));
        MapTsa(api);
    }

    /// <summary>
    /// Maps InvalidDataException to 422 with its message as the title, and a PlaywrightException to
    /// 503. Any other exception propagates unchanged.
    /// </summary>
    static async Task<IResult> IdentityAction(Func<Task<IResult>> action)
    {
        try
        {
            return await action();
        }
        catch (InvalidDataException exception)
        {
            return Results.Problem(statusCode: StatusCodes.Status422UnprocessableEntity, title: exception.Message);
        }
        catch (Microsoft.Playwright.PlaywrightException)
        {
            return Results.Problem(statusCode: StatusCodes.Status503ServiceUnavailable, title: "İmza deneme PDF'si oluşturulamadı.");
        }
    }

    /// <summary>Çıktı profili PDF/A üretimine ya da istenen PAdES düzeyine izin vermiyorsa hata verir.</summary>
    public static void RequireProfile(ReportDefinition document, string profile, ReportArchivePdfPolicy requested)
    {
        // A null profile, or a profile without an ArchivePdf setting, rejects every request. Plain
        // PdfA2b passes for any non-null setting, while a signed level must equal the setting
        // exactly: with the setting LongTermPdfA2b, a request for TimestampedPdfA2b throws.
        var supported = ReportOutputProfiles.Resolve(document, profile)?.ArchivePdf;
        if (supported is null || (requested != ReportArchivePdfPolicy.PdfA2b && supported != requested))
            throw new InvalidDataException(
                requested == ReportArchivePdfPolicy.PdfA2b
                    ? "Bu çıktı profili PDF/A üretimine izin vermiyor."
                    : "Bu çıktı profili istenen PAdES düzeyiyle imzalı PDF/A üretimine izin vermiyor.");
    }

    /// <summary>
    /// Each of the six tool keys must name a fully qualified path to an existing file, or
    /// MissingTools is thrown.
    /// </summary>
    public void RequireTools(ReportArchivePdfPolicy policy = ReportArchivePdfPolicy.PdfA2b)
    {
        foreach (var key in new[]
        {
            "JavaPath", "WorkerJar", "PdfBoxJar", "XmpBoxJar", "IccProfile", "ValidatorJar"
        }) RequireFile(key, MissingTools);
        // The archival level needs a usable pinned TSA, so PinTsa runs here only for its checks
        // and its pin is discarded. B-T and B-LT only need the evidence configuration file to
        // exist.
        if (policy == ReportArchivePdfPolicy.ArchivalPdfA2b) PinTsa();
        else if (Extended(policy)) RequireFile("EvidenceConfigPath", MissingEvidence);
    }
    /// <summary>
    /// Resolves the signer to use now: the single stored identity in state "active", or the
    /// configured default when the store holds no identities at all.
    /// </summary>
    public async Task<ReportPdfSigner> InspectAsync(CancellationToken cancellation)
    {
        var identities = store.PdfIdentities();
        var active = identities.SingleOrDefault(identity => identity.State == "active");
        // Once any identity is registered, the default stops being a fallback. A store that holds
        // only candidate or disabled entries therefore blocks signing.
        if (active is null && identities.Length > 0)
            throw new InvalidDataException("Etkin PDF imza sertifikası bulunmuyor.");
        var signer = await InspectAsync(active?.Id ?? DefaultSigner, cancellation);
        // The worker reports the fingerprint of the certificate file as it is now. A mismatch
        // means the file behind the active id differs from the one recorded at activation.
        if (active is not null && active.Fingerprint != signer.Fingerprint)
            throw new InvalidDataException("Etkin imza sertifikası kayıtlı parmak iziyle eşleşmiyor.");
        return signer;
    }
    /// <summary>
    /// Checks the tools, loads the identity paths and asks the worker to inspect the certificate,
    /// with the password on stdin. The worker must print exactly "fingerprint expiration",
    /// separated by a single space.
    /// </summary>
    async Task<ReportPdfSigner> InspectAsync(string id, CancellationToken cancellation)
    {
        RequireTools(ReportArchivePdfPolicy.PdfA2b);
        var (certificate, trust, password) = GetIdentity(id);
        var inspected = await RunWorkerAsync(["inspect", certificate, trust], password, cancellation);
        var parts = inspected.Trim().Split(' ');
        // Rejects any output that does not have exactly two fields, a fingerprint that is not 64
        // hex digits, or an expiration that does not parse with the invariant culture. For
        // example, three fields or empty output both throw.
        if (parts is not [var fingerprint, var expiration] || !Fingerprint(fingerprint)
            || !DateTimeOffset.TryParse(expiration, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var expiresAt))
            throw new InvalidDataException("PDF imzalama sertifikası doğrulanamadı.");
        return new ReportPdfSigner(id, fingerprint, expiresAt);
    }
    /// <summary>
    /// 64 hex characters is the length of a hex SHA-256 digest. Both upper- and lower-case digits
    /// are accepted here.
    /// </summary>
    static bool Fingerprint(string value)
        => value.Length == 64 && value.All(char.IsAsciiHexDigit);
    /// <summary>
    /// Shortcut for the default signer that returns only the bytes. A null fingerprint yields an
    /// unsigned PDF/A-2b, and any fingerprint yields a B-B signed one.
    /// </summary>
    public async Task<byte[]> CreateAsync(byte[] pdf, string title, string? signerFingerprint, CancellationToken cancellation)
        => (await CreateAsync(pdf, title, signerFingerprint is null
            ? ReportArchivePdfPolicy.PdfA2b : ReportArchivePdfPolicy.SignedPdfA2b, DefaultSigner,
            signerFingerprint, cancellation)).Pdf;

    public Task<ReportArchiveOutput> CreateAsync(byte[] pdf, string title,
        ReportArchivePdfPolicy policy, string signerId,
        string? signerFingerprint, CancellationToken cancellation,
        PdfTsaPin? tsa = null)
    {
        // Applies only when a fingerprint is pinned. It throws if any stored identity with that
        // fingerprint is disabled, or if the stored entry for signerId now has a different
        // fingerprint or is still a candidate. The method is not async, so the exception comes
        // from the call itself, not from the returned task.
        if (signerFingerprint is not null && store.PdfIdentities().Any(identity =>
            identity.Fingerprint == signerFingerprint && identity.State == "disabled"
            || identity.Id == signerId && (identity.Fingerprint != signerFingerprint
                || identity.State == "candidate")))
            throw new InvalidDataException("Kuyruktaki işin imza sertifikası kullanılamıyor.");
        return CreateCoreAsync(pdf, title, policy, signerId, signerFingerprint, cancellation, tsa);
    }

    /// <summary>
    /// Runs the whole pipeline in a private scratch directory: write the source, normalize it to
    /// PDF/A, validate, then for signed levels sign and validate again. The finally block deletes
    /// the scratch directory on every outcome.
    /// </summary>
    async Task<ReportArchiveOutput> CreateCoreAsync(byte[] pdf, string title,
        ReportArchivePdfPolicy policy, string signerId,
        string? signerFingerprint, CancellationToken cancellation,
        PdfTsaPin? tsa = null)
    {
        RequireTools(policy);
        // The whole pipeline shares one 90-second budget on top of the caller's token. Each worker
        // call also gets its own limit inside RunAsync.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        linked.CancelAfter(TimeSpan.FromSeconds(90));
        var token = linked.Token;
        // CreateTempSubdirectory creates a uniquely named folder, so concurrent jobs never share
        // the fixed file names used below.
        var scratch = Directory.CreateTempSubdirectory("rapor-pdf-arsiv-");
        try
        {
            var source = Path.Combine(scratch.FullName, "standart.pdf");
            var archived = Path.Combine(scratch.FullName, "arsiv.pdf");
            await File.WriteAllBytesAsync(source, pdf, token);
            // The normalize step receives the configured ICC profile and the title, and it runs
            // without a password.
            await RunWorkerAsync(["normalize", source, archived, _settings["IccProfile"]!, title], null, token);
            // Validation runs before signing, so a non-compliant document fails here and is never
            // signed.
            await ValidateAsync(archived, token);
            if (policy == ReportArchivePdfPolicy.PdfA2b)
                return new ReportArchiveOutput(await File.ReadAllBytesAsync(archived, token));

            // Every signed level needs a pinned fingerprint, which the worker receives as an
            // argument next to the certificate.
            if (signerFingerprint is null)
                throw new InvalidDataException("İmza sertifikası sabitlenmemiş.");
            var signed = Path.Combine(scratch.FullName, "imzali.pdf");
            var (certificate, trust, password) = GetIdentity(signerId);
            // Base arguments for B-B. The extended branches below replace or extend them.
            var arguments = new[] { "sign", archived, signed, certificate, trust, signerFingerprint };
            string? documentRoot = null;
            if (policy == ReportArchivePdfPolicy.ArchivalPdfA2b)
            {
                // When the caller passed no pin, the archival level pins the active TSA profile or
                // the default configuration at this moment.
                tsa ??= PinTsa();
                // The trust root is loaded and its RawData is written into the scratch directory.
                // The same DER bytes are recorded as Base64, so the returned signature carries
                // exactly the root the worker received.
                using var rawRoot = X509CertificateLoader.LoadCertificateFromFile(trust);
                documentRoot = Convert.ToBase64String(rawRoot.RawData);
                var root = Path.Combine(scratch.FullName, "belge-koku.cer");
                await File.WriteAllBytesAsync(root, rawRoot.RawData, token);
                // For B-LTA, the copied root replaces the configured trust path, and the TSA
                // configuration is frozen into scratch and checked against the pin. A default pin
                // has no TSA fingerprint, so an empty string is passed instead.
                arguments = ["sign", archived, signed, certificate, root, signerFingerprint,
                    "blta", FreezeTsa(tsa, scratch.FullName), tsa.Fingerprint ?? ""];
            }
            else if (Extended(policy))
                arguments = [.. arguments,
                    policy == ReportArchivePdfPolicy.LongTermPdfA2b ? "blt" : "bt",
                    _settings["EvidenceConfigPath"]!];
            // The extended levels get a 70-second limit for signing, and B-B uses the default two
            // minutes. Both stay inside the 90-second budget.
            var result = await RunWorkerAsync([.. arguments], password, token, Extended(policy)
                ? TimeSpan.FromSeconds(70) : null);
            // The signed output is validated again, so a file that signing left non-compliant is
            // never returned.
            await ValidateAsync(signed, token);
            // B-B is the result unless an extended level parses a worker report below.
            var signature = new ReportPdfSignature("B-B", signerId, signerFingerprint);
            if (Extended(policy))
            {
                var fields = result.Trim().Split(' ');
                // Without a TSA pin, the worker must print two fields, "checkedAt fingerprint".
                // With a pin it must print eight, and the last six form the archive stamp. Any
                // other count, a bad fingerprint or an unparsable time throws.
                if (fields.Length != (tsa is null ? 2 : 8) || !Fingerprint(fields[1])
                    || !DateTimeOffset.TryParse(fields[0], System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out var checkedAt))
                    throw new InvalidDataException("Zaman damgası doğrulama kaydı okunamadı.");
                // The level label follows the inputs: LongTermPdfA2b gives "B-LT",
                // TimestampedPdfA2b gives "B-T", and a pinned TSA gives "B-LTA" together with the
                // parsed stamp and the document root.
                signature = tsa is null
                    ? new ReportPdfSignature(policy == ReportArchivePdfPolicy.LongTermPdfA2b ? "B-LT" : "B-T",
                        signerId, signerFingerprint, checkedAt, fields[1])
                    : new ReportPdfSignature("B-LTA", signerId, signerFingerprint, checkedAt, fields[1],
                        ParseArchiveStamp(fields[2..], tsa.Id), documentRoot);
            }
            return new ReportArchiveOutput(await File.ReadAllBytesAsync(signed, token), signature);
        }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
        {
            // Reached when the 90-second budget expired while the caller's own token is still
            // live. Cancellation by the caller propagates as OperationCanceledException.
            throw new InvalidDataException("PDF/A doğrulaması zamanında tamamlanamadı.");
        }
        finally { scratch.Delete(true); }
    }

    /// <summary>
    /// These three levels need a timestamp, so they need the evidence configuration and a parsed
    /// worker report.
    /// </summary>
    static bool Extended(ReportArchivePdfPolicy policy)
        => policy is ReportArchivePdfPolicy.TimestampedPdfA2b or ReportArchivePdfPolicy.LongTermPdfA2b or ReportArchivePdfPolicy.ArchivalPdfA2b;
    /// <summary>
    /// Signs a one-line test report with the given signer through the full pipeline, at ProbeLevel
    /// when evidence is configured and at B-B otherwise, and returns the resulting signature.
    /// </summary>
    async Task<ReportPdfSignature> ProbeAsync(ReportPdfSigner signer,
        CancellationToken cancellation)
    {
        // Only the presence of the key is checked here. Whether the file exists is checked later
        // by RequireTools.
        var configured = _settings["EvidenceConfigPath"] is not null;
        var policy = configured
            ? _settings.GetValue("ProbeLevel", ReportArchivePdfPolicy.LongTermPdfA2b)
            : ReportArchivePdfPolicy.SignedPdfA2b;
        // A configured ProbeLevel of PdfA2b or SignedPdfA2b is refused, because with evidence
        // configured the probe has to exercise a timestamped level.
        if (configured && !Extended(policy))
            throw new InvalidDataException("İmza denemesi için B-T veya B-LT seçin.");
        // A minimal report with one title band holding a literal text is enough to produce a PDF
        // for signing.
        var report = new ReportDefinition
        {
            Title = "PDF İmza Denemesi",
            Page = new ReportPage { Bands = [new ReportBand
            {
                Id = "probeTitle", Kind = ReportBandKind.ReportTitle,
                Objects = [new ReportTextObject { Id = "probeText", Width = 150, Height = 8,
                    Value = new ReportValueBinding { Kind = ReportValueKind.Literal,
                        Text = "PDF imza ve arşiv denetimi" } }]
            }] }
        };
        var rendered = await ReportPdfRenderer.RenderAsync(report, cancellation);
        // Signature is set whenever the policy is not PdfA2b, which holds on both branches above.
        return (await CreateCoreAsync(rendered.Pdf, report.Title, policy,
            signer.Id, signer.Fingerprint, cancellation)).Signature!;
    }
    /// <summary>
    /// Registers a new identity as a candidate only after its certificate has been inspected and a
    /// full probe signing has succeeded.
    /// </summary>
    async Task RegisterAsync(
        string id, string actor, CancellationToken cancellation)
    {
        // The default identity lives in the top-level keys and is handled only by DisableAsync and
        // the fallback rules.
        if (id == DefaultSigner)
            throw new InvalidDataException("Varsayılan kimlik bu işlemle değiştirilemez.");
        // The registered list is read before the slow inspection and probe. Whether it is empty
        // decides below whether the default signer is handed over.
        var registered = store.PdfIdentities();
        var signer = await InspectAsync(id, cancellation);
        await ProbeAsync(signer, cancellation);
        ReportPdfSigner? current = null;
        // This branch runs only on the first registration, and only when a top-level
        // CertificatePath is set. If inspecting the default fails, the warning is logged and
        // registration goes on with current left null.
        if (registered.Length == 0 && !string.IsNullOrEmpty(_settings["CertificatePath"]))
        {
            // Eski dağıtımlar kendi varsayılanlarıyla çalışmaya devam eder;
            // yardımcı araçlar kurulu olmasa bile geçiş yönetimi açılır.
            try { current = await InspectAsync(DefaultSigner, cancellation); }
            catch (InvalidDataException exception)
            {
                log.LogWarning("Varsayılan PDF imza kimliği geçişe alınamadı: {Reason}", exception.Message);
            }
        }
        store.RegisterPdfIdentity(signer, current, actor, clock.GetUtcNow());
    }
    /// <summary>
    /// Activation starts only from candidate or draining. The certificate is inspected again and
    /// must still match the registered fingerprint, and a full probe must pass before the store
    /// switches.
    /// </summary>
    async Task ActivateAsync(string id, string? expected, string actor, CancellationToken cancellation)
    {
        var registered = store.PdfIdentities().SingleOrDefault(identity => identity.Id == id);
        if (registered is not { State: "candidate" or "draining" })
            throw new InvalidDataException("Bu kimlik etkinleştirilemiyor.");
        var signer = await InspectAsync(id, cancellation);
        if (signer.Fingerprint != registered.Fingerprint)
            throw new InvalidDataException("Aday sertifika kayıtla eşleşmiyor.");
        await ProbeAsync(signer, cancellation);
        // expected is handed to the store unchanged, together with the freshly inspected signer.
        store.ActivatePdfIdentity(signer, expected, actor, clock.GetUtcNow());
    }
    /// <summary>
    /// With nothing registered, disabling "default" first inspects the default certificate so the
    /// store receives its fingerprint. Every other case goes to the store by id.
    /// </summary>
    async Task DisableAsync(string id, string actor, CancellationToken cancellation)
    {
        if (id == DefaultSigner && store.PdfIdentities().Length == 0)
        {
            var signer = await InspectAsync(DefaultSigner, cancellation);
            store.DisableDefaultPdfIdentity(signer, actor, clock.GetUtcNow());
        }
        else store.DisablePdfIdentity(id, actor, clock.GetUtcNow());
    }
    /// <summary>
    /// Always answers 200. archiveReady reports whether the tools exist, ready reports whether a
    /// signer could be inspected, and on failure reason carries the exception message.
    /// </summary>
    async Task<IResult> HealthAsync(CancellationToken cancellation)
    {
        var identities = store.PdfIdentities();
        // Provisioned ids are configured identity subsections with a valid id that are not yet in
        // the store, compared ordinally. For example, config keys "a" and "b" with "a" stored give
        // ["b"].
        var provisioned = _settings.GetSection("Identities").GetChildren()
            .Select(static section => section.Key)
            .Where(ValidId).Except(identities.Select(static identity => identity.Id), StringComparer.Ordinal)
            .ToArray();
        var events = store.PdfIdentityAudit();
        var lastTimestampAt = store.LastPdfTimestamp();
        var archiveReady = false;
        var evidenceReady = ConfiguredEvidence();
        try
        {
            // archiveReady is set only after RequireTools returns. A missing tool therefore leaves
            // it false, while a later signer failure leaves it true.
            RequireTools(ReportArchivePdfPolicy.PdfA2b);
            archiveReady = true;
            var signer = await InspectAsync(cancellation);
            // With an empty store, the response shows the inspected default signer as one active
            // identity. The store itself is not changed.
            if (identities.Length == 0)
                identities = [new ReportPdfIdentity(signer.Id, signer.Fingerprint, signer.ExpiresAt, "active")];
            return Results.Ok(new
            {
                archiveReady, ready = true, fingerprint = signer.Fingerprint,
                expiresAt = signer.ExpiresAt, evidenceReady, lastTimestampAt,
                identities, provisioned, events
            });
        }
        catch (InvalidDataException ex)
        {
            return Results.Ok(new
            {
                archiveReady, ready = false, reason = ex.Message, evidenceReady, lastTimestampAt,
                identities, provisioned, events
            });
        }
    }
    /// <summary>
    /// True only when EvidenceConfigPath is fully qualified and the file exists. Unlike ProbeAsync,
    /// the mere presence of the key is not enough.
    /// </summary>
    bool ConfiguredEvidence()
        => _settings["EvidenceConfigPath"] is { } path
            && Path.IsPathFullyQualified(path) && File.Exists(path);
    /// <summary>
    /// Yalnız ASCII harf, rakam, '-' ve '_' içeren, en çok 48 karakterlik kimlikleri kabul eder.
    /// </summary>
    static bool ValidId(string id)
    {
        // Because ':' is rejected, an id inserted into "Identities:{id}:..." or
        // "TsaProfiles:{id}:..." cannot address any other configuration key.
        var length = id.Length;
        return length is > 0 and <= 48 && id.All(character =>
            char.IsAsciiLetterOrDigit(character) || character == '-' || character == '_');
    }
    (string Certificate, string Trust, string Password) GetIdentity(string id)
    {
        // The default id reads the top-level keys, and every other id reads its "Identities:{id}"
        // subsection.
        string Key(string name) => id == DefaultSigner ? name : $"Identities:{id}:{name}";
        if (!ValidId(id)) throw new InvalidDataException(MissingIdentity);
        var certificate = RequireFile(Key("CertificatePath"), MissingIdentity);
        var password = RequireFile(Key("PasswordPath"), MissingIdentity);
        var trust = RequireFile(Key("TrustRoot"), MissingIdentity);
        // On Unix, the certificate and password files may carry only owner read and write bits.
        // The trust root is not checked.
        if (!OperatingSystem.IsWindows())
        {
            // The mask covers every mode bit except owner read and owner write. So 0600 passes,
            // while 0640 (group read) or 0700 (owner execute) throws.
            const UnixFileMode sensitiveAccess = ~(UnixFileMode.UserRead | UnixFileMode.UserWrite);
            if ((File.GetUnixFileMode(certificate) & sensitiveAccess) != 0
                || (File.GetUnixFileMode(password) & sensitiveAccess) != 0)
                throw new InvalidDataException("PDF imzalama kimliği yalnızca servis hesabına okunabilir olmalı.");
        }
        return (certificate, trust, password);
    }
    /// <summary>
    /// Returns the configured path only if it is fully qualified and the file exists. A relative
    /// path is refused even when the file exists.
    /// </summary>
    string RequireFile(string key, string error)
        => _settings[key] is { } path && Path.IsPathFullyQualified(path) && File.Exists(path)
            ? path : throw new InvalidDataException(error);
    /// <summary>
    /// Runs the validator jar for the 2b flavour with JSON output. It accepts only a single job
    /// with a single result that ended normally, used the PDF/A-2b profile and reported compliant.
    /// </summary>
    async Task ValidateAsync(string pdf, CancellationToken cancellation)
    {
        var (output, error) = await RunAsync(_settings["JavaPath"]!, [
            "-jar", _settings["ValidatorJar"]!,
            "--format", "json",
            "--flavour", "2b",
            pdf
        ], null, "PDF/A-2b doğrulaması başarısız.", cancellation, validatorDiagnostic: true);
        try
        {
            // GetProperty throws KeyNotFoundException for a missing member, and GetString or
            // GetBoolean throw InvalidOperationException for a wrong value kind, so a malformed
            // report lands in the catch below.
            using var report = System.Text.Json.JsonDocument.Parse(output);
            var jobs = report.RootElement.GetProperty("report").GetProperty("jobs");
            if (jobs.GetArrayLength() == 1)
            {
                var validation = jobs[0].GetProperty("validationResult");
                if (validation.GetArrayLength() == 1
                    && validation[0].GetProperty("jobEndStatus").GetString() == "normal"
                    && validation[0].GetProperty("profileName").GetString() == "PDF/A-2b validation profile"
                    && validation[0].GetProperty("compliant").GetBoolean())
                    return;
            }
            // The validator process exited with 0 to get here, so 0 is logged as the exit code
            // next to the full output.
            LogValidatorFailure("PDF/A-2b kuralları geçilmedi", 0, output, error);
            // This InvalidDataException does not match the catch filter below and propagates
            // unchanged.
            throw new InvalidDataException("Belge PDF/A-2b doğrulamasını geçemedi.");
        }
        catch (Exception exception) when (exception is System.Text.Json.JsonException or
            KeyNotFoundException or InvalidOperationException)
        {
            LogValidatorFailure("Sonuç okunamadı", 0, output, error);
            throw new InvalidDataException("PDF/A doğrulama sonucu okunamadı.");
        }
    }
    /// <summary>
    /// Logs a warning under a fixed event id. stdout and stderr are each cut to 32768 characters
    /// plus a marker, so large validator reports stay bounded in the log.
    /// </summary>
    void LogValidatorFailure(string reason, int? exitCode, string output, string error)
    {
        const int limit = 32 * 1024;
        static string Limit(string value) => value.Length <= limit ? value : value[..limit] + "\n[çıktı kısaltıldı]";
        log.LogWarning(new EventId(4380, "PdfAValidatorFailure"), "PDF/A doğrulayıcısı başarısız. Neden {Reason}, çıkış kodu {ExitCode}. "
            + "stdout: {ValidatorOutput}\n"
            + "stderr: {ValidatorError}",
            reason, exitCode, Limit(output), Limit(error));
    }
    /// <summary>
    /// Runs the ArchivePdf main class headless with the three configured jars on the classpath and
    /// returns its stdout. stderr is only used when the call fails.
    /// </summary>
    async Task<string> RunWorkerAsync(string[] args, string? passwordPath,
        CancellationToken cancellation, TimeSpan? limit = null)
    {
        // Path.PathSeparator is ':' on Unix and ';' on Windows, which matches what java expects
        // for -cp.
        var classpath = string.Join(Path.PathSeparator,
        [
            _settings["WorkerJar"]!,
            _settings["PdfBoxJar"]!,
            _settings["XmpBoxJar"]!
        ]);
        var (output, _) = await RunAsync(_settings["JavaPath"]!, [
            "-Djava.awt.headless=true",
            "-cp", classpath,
            "ArchivePdf",
            .. args
        ], passwordPath, "PDF/A işlemi tamamlanamadı.", cancellation, limit);
        return output;
    }
    /// <summary>
    /// Starts the process without a shell, passes the arguments one by one through ArgumentList and
    /// collects stdout and stderr. A nonzero exit code throws InvalidDataException carrying the
    /// given message.
    /// </summary>
    async Task<(string Output, string Error)> RunAsync(string executable, string[] arguments,
        string? passwordPath, string error, CancellationToken cancellation,
        TimeSpan? limit = null, bool validatorDiagnostic = false)
    {
        var information = new ProcessStartInfo(executable)
        {
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            RedirectStandardInput = passwordPath is not null,
            UseShellExecute = false
        };
        foreach (var argument in arguments) information.ArgumentList.Add(argument);
        using var bounds = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // Each call gets its own limit, two minutes unless the caller passes one, and the caller's
        // token still applies.
        bounds.CancelAfter(limit ?? TimeSpan.FromMinutes(2));
        var token = bounds.Token;
        Task<string> ReadOutput(StreamReader reader)
            => validatorDiagnostic ? ReadValidatorOutputAsync(reader, token) : reader.ReadToEndAsync(token);
        // Process.Start returns null when no new process was started, and that case is turned into
        // an exception.
        using var process = Process.Start(information) ?? throw new InvalidOperationException();
        // The secret reaches the worker over stdin rather than as an argument. stdin is closed
        // afterwards, so the worker sees the end of input.
        if (passwordPath is not null)
        {
            await using var password = File.OpenRead(passwordPath);
            // The whole file is read into one buffer sized by its length. The buffer is cleared
            // right after writing, so the password bytes do not stay in the managed array.
            var secret = new byte[password.Length];
            await password.ReadExactlyAsync(secret, token);
            await process.StandardInput.BaseStream.WriteAsync(secret, token);
            Array.Clear(secret);
            process.StandardInput.Close();
        }
        // stdout and stderr are read at the same time as the wait for exit. Reading one pipe to
        // its end first could stall a process that fills the other pipe.
        var outputTask = ReadOutput(process.StandardOutput);
        var errorTask = process.StandardError.ReadToEndAsync(token);
        try
        {
            await Task.WhenAll(outputTask, errorTask, process.WaitForExitAsync(token));
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // On timeout or cancellation the whole process tree is killed, so no child process
            // outlives the request.
            process.Kill(true);
        }
        // Separates the two causes of cancellation. If this call's own limit expired while the
        // caller's token did not, the result is InvalidDataException; cancellation by the caller
        // is rethrown on the next line.
        if (token.IsCancellationRequested && !cancellation.IsCancellationRequested)
            throw new InvalidDataException("PDF/A yardımcı süreci zamanında tamamlanamadı.");
        token.ThrowIfCancellationRequested();
        var output = await outputTask;
        var diagnostic = await errorTask;
        // The error message passed in becomes the exception text. stdout is logged only for
        // validator calls.
        if (process.ExitCode != 0)
        {
            if (validatorDiagnostic)
                LogValidatorFailure("Çıkış kodu sıfır değildi", process.ExitCode, output, diagnostic);
            // The worker names its failure on stderr as "archiveError=<CODE>: ..."; the code goes
            // with the exception so renewal can retry an unavailable TSA or status service.
            var failure = new InvalidDataException(error);
            if (System.Text.RegularExpressions.Regex.Match(diagnostic, "archiveError=([A-Z_]+)") is { Success: true } code)
                failure.Data["archiveError"] = code.Groups[1].Value;
            throw failure;
        }
        return (output, diagnostic);
    }
    /// <summary>
    /// Reads the stream in 4096-character chunks. If the token is cancelled, it returns the text
    /// read so far instead of throwing.
    /// </summary>
    static async Task<string> ReadValidatorOutputAsync(
        StreamReader reader, CancellationToken cancellation)
    {
        var output = new StringBuilder();
        var buffer = new char[4096];
        try
        {
            int read;
            while ((read = await reader.ReadAsync(buffer, cancellation)) != 0)
                output.Append(buffer, 0, read);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            return output.ToString();
        }
        return output.ToString();
    }
    /// <summary>
    /// Adds the TSA endpoints to the shared admin group: a listing that includes provisioned ids,
    /// probing a candidate, and activating it.
    /// </summary>
    static void MapTsa(RouteGroupBuilder api)
    {
        api.MapGet("/tsa", static (ReportPdfArchive service) =>
        {
            // Profiles are reduced by PublicTsa, so the stored root certificate and the
            // configuration hash are not returned.
            var profiles = service.TsaProfiles().Select(PublicTsa);
            var provisioned = service._settings.GetSection("TsaProfiles").GetChildren()
                .Select(static section => section.Key);
            // The default TSA is listed as provisioned only when its configuration file exists.
            // All ids are then filtered by ValidId and deduplicated.
            if (service.ConfiguredEvidence()) provisioned = provisioned.Append(DefaultTsa);
            return Results.Ok(new
            {
                profiles,
                provisioned = provisioned.Where(ValidId).Distinct().ToArray(),
                events = service.TsaEvents()
            });
        });
        // A candidate is probed first and recorded only if the probe succeeds.
        api.MapPost("/tsa/{id}/candidate", static (string id, ReportPdfArchive service, HttpContext context, CancellationToken cancellation) => IdentityAction(async () =>
        {
            var profile = await service.ProbeTsaAsync(id, cancellation);
            service.RecordTsa(profile, OfficePilot.Session(context).User);
            return Results.Ok(PublicTsa(profile));
        }));
        api.MapPost("/tsa/{id}/activate", static (string id, ActivatePdfIdentityRequest request, ReportPdfArchive service, HttpContext context, CancellationToken cancellation) => IdentityAction(async () =>
        {
            await service.ActivateTsaAsync(id, request.ExpectedActive, OfficePilot.Session(context).User, cancellation);
            return Results.NoContent();
        }));
    }
    /// <summary>
    /// Public view of a profile: id, state, TSA certificate fingerprint, root fingerprint, check
    /// time and expiry.
    /// </summary>
    static object PublicTsa(PdfTsaProfile profile) => new
    {
        profile.Id, profile.State, profile.Pin.Fingerprint, profile.RootFingerprint, profile.CheckedAt, profile.ExpiresAt
    };
    PdfTsaProfile[] TsaProfiles()
        => store.PdfTsaProfiles();
    ReportPdfIdentityEvent[] TsaEvents()
        => store.PdfTsaEvents();
    void RecordTsa(PdfTsaProfile profile, string actor)
        => store.RecordPdfTsa(profile, actor, clock.GetUtcNow());

    /// <summary>
    /// Needs a recorded candidate. The TSA is probed again and must still present the same pin (id,
    /// configuration hash and TSA fingerprint) and root fingerprint, so a changed configuration
    /// file or TSA certificate forces a new candidate step.
    /// </summary>
    async Task ActivateTsaAsync(string id, string? expected, string actor, CancellationToken token)
    {
        var registered = TsaProfiles().SingleOrDefault(profile => profile.Id == id)
            ?? throw new InvalidDataException("Önce TSA adayını doğrulayın.");
        var profile = await ProbeTsaAsync(id, token);
        if (profile.Pin != registered.Pin || profile.RootFingerprint != registered.RootFingerprint)
            throw new InvalidDataException("TSA adayı değişti. Yeniden doğrulayın.");
        store.ActivatePdfTsa(profile, expected, actor, clock.GetUtcNow());
    }

    /// <summary>
    /// Returns the pin that signing should use. If a profile is active, that is its stored pin;
    /// otherwise it is a pin for the default configuration, hashed from the file's current bytes,
    /// with no TSA fingerprint.
    /// </summary>
    public PdfTsaPin PinTsa()
    {
        if (TsaProfiles().SingleOrDefault(profile => profile.State == "active") is { } active)
        {
            // An expired active TSA certificate stops archival signing here, with no fallback to
            // the default.
            if (active.ExpiresAt <= clock.GetUtcNow())
                throw new InvalidDataException("Etkin TSA sertifikasının süresi doldu.");
            // Called only so that a missing configuration file for the active id throws before the
            // pin is used.
            TsaConfiguration(active.Id);
            return active.Pin;
        }
        return new PdfTsaPin(DefaultTsa, ConfigurationHash(File.ReadAllBytes(TsaConfiguration(DefaultTsa))), null);
    }

    /// <summary>
    /// Maps a TSA id to its configuration file: the top-level EvidenceConfigPath for "default", and
    /// "TsaProfiles:{id}:EvidenceConfigPath" for any other id.
    /// </summary>
    string TsaConfiguration(string id)
    {
        if (!ValidId(id)) throw new InvalidDataException(MissingEvidence);
        return RequireFile(id == DefaultTsa ? "EvidenceConfigPath" : $"TsaProfiles:{id}:EvidenceConfigPath",
            MissingEvidence);
    }

    /// <summary>
    /// Copies the TSA configuration into the working directory only if its bytes still hash to the
    /// pinned value, so the worker reads exactly what was checked. Files larger than 64 KiB are
    /// refused.
    /// </summary>
    string FreezeTsa(PdfTsaPin pin, string directory)
    {
        var bytes = File.ReadAllBytes(TsaConfiguration(pin.Id));
        if (bytes.Length > 64 * 1024 || ConfigurationHash(bytes) != pin.ConfigurationHash)
            throw new InvalidDataException("TSA yapılandırması doğrulamadan sonra değişti.");
        var path = Path.Combine(directory, "tsa.properties");
        File.WriteAllBytes(path, bytes);
        // On Unix, the copy is limited to owner read and write.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        return path;
    }

    /// <summary>
    /// Pins the configuration's current hash, runs the worker's TSA probe against a frozen copy and
    /// expects five fields: check time, TSA fingerprint, expiry, root fingerprint and the Base64
    /// root.
    /// </summary>
    async Task<PdfTsaProfile> ProbeTsaAsync(string id, CancellationToken cancellation)
    {
        RequireTools(ReportArchivePdfPolicy.PdfA2b);
        var pin = new PdfTsaPin(id, ConfigurationHash(File.ReadAllBytes(TsaConfiguration(id))), null);
        using var scratch = new TemporaryReportDirectory();
        // FreezeTsa reads the file again and compares it with the hash just computed, so a change
        // between the two reads is caught.
        var result = await RunWorkerAsync(["probe-tsa", FreezeTsa(pin, scratch.Path)], null, cancellation);
        var fields = result.Trim().Split(' ');
        if (fields is not [var checkedAt, var fingerprint, var expiration, var rootFingerprint, var root]
            || !Fingerprint(fingerprint))
            throw new InvalidDataException("TSA deneme sonucu okunamadı.");
        ValidateRoot(root, rootFingerprint);
        // The probe result becomes a candidate whose pin now also carries the TSA certificate
        // fingerprint.
        return new PdfTsaProfile(id, "candidate", pin with { Fingerprint = fingerprint },
            root, rootFingerprint, Timestamp(checkedAt), Timestamp(expiration));
    }

    /// <summary>Seçilen imza kimliğinin yapılandırmadaki güven kökünü Base64 olarak döndürür.</summary>
    internal string ConfiguredDocumentRoot(string id)
    {
        if (!ValidId(id)) throw new InvalidDataException(MissingIdentity);
        var key = id == DefaultSigner ? "TrustRoot" : $"Identities:{id}:TrustRoot";
        using var root = X509CertificateLoader.LoadCertificateFromFile(RequireFile(key, MissingIdentity));
        return Convert.ToBase64String(root.RawData);
    }

    /// <summary>
    /// Etkin ve geçmiş TSA profillerinin ve varsayılan TSA yapılandırmasının güven köklerini döndürür.
    /// </summary>
    internal async Task<string[]> TrustedTsaRootsAsync(CancellationToken cancellation)
    {
        // Roots of profiles in state active or history are both kept, so the result also covers
        // roots of TSAs that are no longer active.
        var roots = TsaProfiles()
            .Where(profile => profile.State is "active" or "history")
            .Select(profile => profile.Root).ToList();
        if (ConfiguredEvidence())
        {
            // The default configuration has no stored root, so the worker is asked for it. Loading
            // the output as a certificate rejects anything that is not a Base64 certificate, and
            // the re-encoded DER is added.
            var certificateRoot = (await RunWorkerAsync([
                    "trust-tsa", TsaConfiguration(DefaultTsa)
                ], null, cancellation)).Trim();
            using var root = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(certificateRoot));
            roots.Add(Convert.ToBase64String(root.RawData));
        }
        // Duplicate Base64 strings are removed, for example when the default TSA's root equals a
        // profile's root.
        return [.. roots.Distinct()];
    }

    /// <summary>
    /// Belgenin arşiv damgasını yeniler ve yenilenen belgeyi PDF/A-2b kurallarına göre doğrular.
    /// </summary>
    internal async Task<PdfArchiveStamp> RenewAsync(
        string input, string output, string signer, string documentRoot,
        IEnumerable<string> historicRoots, PdfTsaPin tsa, CancellationToken cancellation)
    {
        // Renewal runs in its own scratch directory. The worker's renew command receives the
        // document root as DER, the historic TSA roots as one PEM bundle, and the frozen TSA
        // configuration.
        RequireTools(ReportArchivePdfPolicy.PdfA2b);
        using var scratch = new TemporaryReportDirectory();
        using var root = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(documentRoot));
        var document = Path.Combine(scratch.Path, "belge-koku.cer");
        var history = Path.Combine(scratch.Path, "tsa-gecmisi.pem");
        await File.WriteAllBytesAsync(document, root.RawData, cancellation);
        // Each distinct Base64 root becomes a PEM CERTIFICATE block, and the blocks are joined by
        // newlines.
        await File.WriteAllTextAsync(history, string.Join('\n', historicRoots.Distinct()
            .Select(value => PemEncoding.WriteString("CERTIFICATE", Convert.FromBase64String(value)))), cancellation);
        // signer is passed as given, and a default pin gives an empty TSA fingerprint. The call is
        // limited to 70 seconds.
        var result = await RunWorkerAsync([
                "renew", input, output, FreezeTsa(tsa, scratch.Path), document,
                signer, tsa.Fingerprint ?? "", history
            ], null, cancellation, TimeSpan.FromSeconds(70));
        // The renewed output must pass PDF/A-2b validation before its stamp is parsed.
        await ValidateAsync(output, cancellation);
        return ParseArchiveStamp(result.Trim().Split(' '), tsa.Id);
    }

    /// <summary>
    /// Expects six fields: check time, fingerprint, expiry, root fingerprint, iteration and the
    /// Base64 root. For an eight-field signing report, fields[2..] supplies these six.
    /// </summary>
    static PdfArchiveStamp ParseArchiveStamp(string[] values, string provider)
    {
        // The iteration must parse as an invariant integer of at least 1, so "0" or "x" throws.
        if (values is not [var checkedAt, var fingerprint, var expiration, var rootFingerprint, var iterationText, var root]
            || !Fingerprint(fingerprint) || !int.TryParse(iterationText,
                System.Globalization.CultureInfo.InvariantCulture, out var iteration) || iteration < 1)
            throw new InvalidDataException("Belge arşiv damgası kaydı okunamadı.");
        ValidateRoot(root, rootFingerprint);
        var profile = Timestamp(checkedAt);
        var until = Timestamp(expiration);
        // The expiry must be strictly later than the check time, so equal times throw.
        if (until <= profile) throw new InvalidDataException("Belge arşiv damgası geçerlilik süresi uygun değil.");
        return new PdfArchiveStamp(profile, fingerprint, until, rootFingerprint, iteration, root, provider);
    }

    /// <summary>
    /// Parses with the invariant culture and turns a failure into InvalidDataException, so callers
    /// see a single exception type.
    /// </summary>
    static DateTimeOffset Timestamp(string value)
    {
        if (!DateTimeOffset.TryParse(value, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var parsed))
            throw new InvalidDataException("Belge arşiv damgası tarihi okunamadı.");
        return parsed;
    }

    /// <summary>
    /// Decodes the Base64 root, loads it as a certificate and requires the lowercase hex SHA-256 of
    /// its DER bytes to equal the reported fingerprint. The comparison is ordinal, so an upper-case
    /// fingerprint fails.
    /// </summary>
    static void ValidateRoot(string value, string fingerprint)
    {
        using var certificate = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(value));
        if (ConfigurationHash(certificate.RawData) != fingerprint)
            throw new InvalidDataException("TSA güven kökü kayıtla eşleşmiyor.");
    }

    /// <summary>
    /// Lowercase hex SHA-256 of 64 characters, used both for configuration files and for root
    /// certificate fingerprints.
    /// </summary>
    static string ConfigurationHash(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

    /// <summary>Dispose edildiğinde içeriğiyle birlikte silinen geçici çalışma dizini.</summary>
    sealed class TemporaryReportDirectory : IDisposable
    {
        /// <summary>
        /// The directory is created when the object is constructed, so each instance owns a fresh
        /// folder until Dispose.
        /// </summary>
        readonly DirectoryInfo _directory = Directory.CreateTempSubdirectory("rapor-pdf-damga-");
        internal string Path => _directory.FullName;
        public void Dispose() => _directory.Delete(true);
    }
}
