/*
 * Checks a signed CI release-acceptance record and compares two accepted runs document by
 * document. Verify bounds the input size and parses an outer envelope. It then matches the
 * envelope's key id to the SHA-256 of the configured PEM public key and checks an RSA signature
 * over the base64-decoded payload. Only after that does it parse the inner run and validate it
 * through Valid, ValidTarget, ValidPhase and ValidDocument. Failures surface as
 * ReleaseAcceptanceException with a reason code and HTTP status, and Compare flattens two runs
 * with Documents to classify each report file.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace WebRaporMotoru.Web;

// Proves the record was signed by the configured release key and declares every
// acceptance branch, platform target and generated report without trusting it.
internal static partial class ReleaseAcceptance
{
    /// <summary>
    /// Checked against the raw envelope bytes before any parsing or key file access.
    /// </summary>
    internal const int MaxBytes = 2 * 1024 * 1024;
    /// <summary>
    /// Order matters: ValidTarget requires each target's phases in exactly this sequence, and
    /// Compare sorts by index in this array.
    /// </summary>
    internal static readonly string[] Phases = ["ilk-yayin", "guncelleme-v2", "guncelleme-v3", "geri-donus-v2", "geri-donus-v1"];
    internal static readonly string[] Formats = ["PDF", "Excel", "Word"];
    /// <summary>
    /// Targets and Checks are the exact key sets that Valid requires through ExactKeys.
    /// </summary>
    internal static readonly string[] Targets = ["xrm", "customer"];
    internal static readonly string[] Checks = ["layout", "xrmDocuments", "debian", "windows"];
    internal static readonly string[] Platforms = ["debian", "windows"];
    /// <summary>
    /// Shared by both deserialization steps: unknown JSON members fail instead of being ignored,
    /// property names must match the web camelCase names exactly, and nesting beyond 16 levels is
    /// rejected; each such failure becomes a JsonException and then invalid-record.
    /// </summary>
    private static readonly JsonSerializerOptions StrictJson = new(JsonSerializerDefaults.Web)
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        PropertyNameCaseInsensitive = false,
        MaxDepth = 16
    };

    /// <summary>
    /// Lowercase hex only, so an uppercase run id fails.
    /// </summary>
    [GeneratedRegex(@"\A[0-9a-f]{32}\z", RegexOptions.CultureInvariant)]
    internal static partial Regex RunId();

    /// <summary>
    /// Accepts release candidates such as 1.4.0-rc.2; rc.0 and leading-zero numbers like rc.01
    /// fail.
    /// </summary>
    [GeneratedRegex(@"\A[0-9]+\.[0-9]+\.[0-9]+-rc\.[1-9][0-9]*\z", RegexOptions.CultureInvariant)]
    internal static partial Regex Version();

    /// <summary>
    /// Used for report codes, document keys and active-version keys.
    /// </summary>
    [GeneratedRegex(@"\A[a-z0-9-]{1,80}\z", RegexOptions.CultureInvariant)]
    private static partial Regex ReportCode();

    internal static VerifiedReleaseAcceptance Verify(byte[] bytes, string keyPath)
    {
        if (bytes.Length > MaxBytes)
        {
            throw new ReleaseAcceptanceException("too-large", StatusCodes.Status413PayloadTooLarge,
                "Kabul kaydı 2 MiB sınırını aşıyor.");
        }
        if (string.IsNullOrWhiteSpace(keyPath) || !File.Exists(keyPath))
        {
            throw new ReleaseAcceptanceException("key-unavailable", StatusCodes.Status422UnprocessableEntity,
                "CI kabulü için güvenilen açık anahtar yapılandırılmalı.");
        }
        try
        {
            // A JSON null literal deserializes to null and is turned into invalid-record.
            var envelope = JsonSerializer.Deserialize<ReleaseAcceptanceEnvelope>(bytes, StrictJson)
                ?? throw Invalid();
            if (!ValidHash(envelope.KeyId) || envelope.Payload is null || envelope.Signature is null)
            {
                throw Invalid();
            }
            using var key = RSA.Create();
            var currentKeyText = File.ReadAllText(keyPath);
            key.ImportFromPem(currentKeyText);
            // The key id is the lowercase hex SHA-256 of the key's SubjectPublicKeyInfo DER,
            // compared case-insensitively so an uppercase envelope id also matches.
            var keyId = Hash(key.ExportSubjectPublicKeyInfo());
            if (!string.Equals(keyId, envelope.KeyId, StringComparison.OrdinalIgnoreCase))
            {
                throw new ReleaseAcceptanceException("unknown-key", StatusCodes.Status422UnprocessableEntity,
                    "CI kayıt imzasının anahtarı güvenilen anahtarla eşleşmiyor.");
            }
            var payload = Convert.FromBase64String(envelope.Payload);
            // The signature covers the decoded payload bytes, not the base64 text, using SHA-256
            // with PKCS#1 v1.5 padding.
            if (!key.VerifyData(payload, Convert.FromBase64String(envelope.Signature), HashAlgorithmName.SHA256,
                    RSASignaturePadding.Pkcs1))
            {
                throw new ReleaseAcceptanceException("invalid-signature", StatusCodes.Status422UnprocessableEntity,
                    "CI kabul kaydının imzası geçersiz.");
            }
            // The run is parsed only after the signature holds, so unsigned content is never
            // validated or returned.
            var run = JsonSerializer.Deserialize<ReleaseAcceptanceRun>(payload, StrictJson) ?? throw Invalid();
            if (!Valid(run))
            {
                throw Invalid();
            }
            // Keeps the original envelope and payload bytes alongside the lowercase payload hash
            // and key id.
            return new VerifiedReleaseAcceptance(run, bytes, payload, Hash(payload), keyId);
        }
        catch (Exception exception) when (exception is JsonException or FormatException)
        {
            // Bad JSON or base64 in the envelope or payload maps to invalid-record; a
            // ReleaseAcceptanceException thrown inside the try matches neither filter and passes
            // through unchanged.
            throw Invalid();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or CryptographicException)
        {
            // Read, permission, PEM import and cryptographic failures are reported as
            // key-unavailable rather than as a bad record.
            throw new ReleaseAcceptanceException("key-unavailable", StatusCodes.Status422UnprocessableEntity,
                "CI kabul anahtarıyla imza doğrulanamadı.");
        }
    }

    internal static ReleaseAcceptanceException Invalid() => new("invalid-record", StatusCodes.Status422UnprocessableEntity,
        "CI kabul kaydı okunamadı veya içeriği eksik.");
    internal static string Hash(byte[] value) => Convert.ToHexStringLower(SHA256.HashData(value));

    /// <summary>
    /// Accepts upper- or lowercase hex of exactly 64 characters, the length of a hex SHA-256
    /// digest.
    /// </summary>
    private static bool ValidHash(string? value) => value is { Length: 64 } && value.All(Uri.IsHexDigit);
    private static bool Status(string? value) => value is "passed" or "failed" or "not-run";
    /// <summary>
    /// Because dictionary keys are unique, an equal count plus every expected key present means the
    /// key set is exactly keys; null fails.
    /// </summary>
    private static bool ExactKeys<T>(Dictionary<string, T>? values, string[] keys) =>
        values is not null && values.Count == keys.Length && keys.All(values.ContainsKey);

    private static bool Valid(ReleaseAcceptanceRun? run)
    {
        // Run-level State may only be passed or failed; not-run is allowed for checks, targets and
        // phases but not here.
        var invalidEnvelope = run is null || run.SchemaVersion != 1 || run.Kind != "ci-release-acceptance"
            || run.RunId is not { Length: 32 } || run.Version is not { Length: <= 64 }
            || !RunId().IsMatch(run.RunId) || !Version().IsMatch(run.Version)
            || run.State is not ("passed" or "failed");
        // Archives may name any subset of the platforms, even none, and each archive hash must be
        // valid.
        if (invalidEnvelope || run!.StartedAt == default || run.FinishedAt < run.StartedAt
            || run.Archives is null || run.Archives.Any(archive =>
                !Platforms.Contains(archive.Key) || !ValidHash(archive.Value))
            || !ExactKeys(run.Checks, Checks) || run.Checks.Values.Any(status => !Status(status))
            || !ExactKeys(run.Targets, Targets) || run.Targets.Any(target => !ValidTarget(target.Key, target.Value)))
        {
            return false;
        }
        // A passed run needs archives for both platforms and every check and target passed, while
        // a failed run may still contain passed parts.
        if (run.State == "passed" && (run.Archives.Count != Platforms.Length
            || !run.Checks.Values.All(status => status == "passed")
            || !run.Targets.Values.All(target => target.Status == "passed")))
        {
            return false;
        }
        return true;
    }

    private static bool ValidTarget(string name, ReleaseAcceptanceTarget? target)
    {
        // A null Phases makes the length test true and returns early, and SequenceEqual rejects
        // any null phase before ValidPhase would dereference it.
        if (target is null || !Status(target.Status) || target.Failure is { Length: > 80 }
            || target.Installation is not null && (target.Installation.Id == Guid.Empty
                || target.Installation.Name is not { Length: > 0 and <= 100 })
            || target.Phases?.Length != Phases.Length
            || !target.Phases.Select(phase => phase?.Phase).SequenceEqual(Phases)
            || target.Phases.Any(phase => !ValidPhase(phase)))
        {
            return false;
        }
        // Expected report codes per format: the xrm target carries five, any other target name
        // three.
        var reports = name == "xrm"
            ? new[] { "fatura", "satis-ozeti", "cari-hareketleri", "satis-ozeti-tumu", "fatura-1043" }
            : new[] { "fatura", "satis-ozeti", "cari-hareketleri" };
        // Expected active-version value for each phase, aligned by index with Phases: ilk-yayin
        // expects 1, guncelleme-v3 expects 3, geri-donus-v1 expects 1.
        var versions = new[] { 1, 2, 3, 2, 1 };
        // The null-forgiving operators rely on ValidPhase having required non-null ActiveVersions
        // and Outputs for passed phases, and the && stops before them when a phase is not passed.
        // A passed target also needs an installation and, in every phase, exactly the expected
        // report set per format.
        if (target.Status == "passed" && (target.Installation is null || !target.Phases.Select((phase, index) =>
                phase.Status == "passed" && phase.ActiveVersions!.Values.All(value => value == versions[index]) &&
                phase.Outputs!.Values.All(documents => ExactKeys(documents, reports))).All(valid => valid)))
        {
            return false;
        }
        return true;
    }
    private static bool ValidPhase(ReleaseAcceptancePhase phase)
    {
        // Optional fields may be null; when present they must be well formed, with at most three
        // active versions, each at least 1, and at most ten documents per format.
        if (!Status(phase.Status) || phase.ReportZipSha256 is not null && !ValidHash(phase.ReportZipSha256)
            || phase.FailedFormat is not null and not ("PDF" or "Excel" or "Word")
            || phase.FailedReport is not null && !ReportCode().IsMatch(phase.FailedReport)
            || phase.ActiveVersions is not null && (phase.ActiveVersions.Count > 3
                || phase.ActiveVersions.Any(value => !ReportCode().IsMatch(value.Key) || value.Value < 1))
            || phase.Outputs is not null && phase.Outputs.Any(format =>
                !Formats.Contains(format.Key) || format.Value is null || format.Value.Count > 10
                || format.Value.Any(document => !ReportCode().IsMatch(document.Key) || !ValidDocument(document.Value))))
        {
            return false;
        }
        // A passed phase needs exactly three active versions, a zip hash and all three formats
        // with at least three documents each; ValidTarget then narrows the document set.
        if (phase.Status == "passed" && (phase.ActiveVersions is not { Count: 3 } || phase.ReportZipSha256 is null
            || !ExactKeys(phase.Outputs, Formats) || !phase.Outputs.Values.All(documents => documents.Count >= 3)))
        {
            return false;
        }
        return true;
    }
    /// <summary>
    /// Part names are 1 to 240 characters, and part and file hashes are 64 hex characters.
    /// </summary>
    private static bool ValidDocument(ReleaseAcceptanceDocument? document) => document is not null
        && document.Profile is { Length: > 0 and <= 100 } && document.Parts is { Count: > 0 and <= 1000 }
        && ValidHash(document.FileSha256) && document.Parts.All(part => part.Key.Length is > 0 and <= 240 && ValidHash(part.Value));

    /// <summary>
    /// Expects runs that passed Valid: Documents dereferences Phases and keys its result on target,
    /// phase, format and code tuples that validation keeps unique.
    /// </summary>
    internal static ReleaseAcceptanceDifference[] Compare(ReleaseAcceptanceRun before, ReleaseAcceptanceRun after)
    {
        var left = Documents(before);
        var right = Documents(after);
        // Sorts by position in Targets, Phases and Formats, then by ordinal report code, so output
        // follows the release sequence rather than dictionary order.
        return left.Keys.Union(right.Keys)
            .OrderBy(key => Array.IndexOf(Targets, key.Target))
            .ThenBy(key => Array.IndexOf(Phases, key.Phase))
            .ThenBy(key => Array.IndexOf(Formats, key.Format))
            .ThenBy(key => key.Code, StringComparer.Ordinal)
            .Select(key =>
        {
            var oldFile = left.GetValueOrDefault(key);
            var newFile = right.GetValueOrDefault(key);
            // A document present in only one run is missing and carries the hash of whichever side
            // exists.
            if (oldFile is null || newFile is null)
            {
                return new ReleaseAcceptanceDifference(key.Target, key.Phase, key.Format, key.Code, "missing", [],
                    oldFile?.FileSha256, newFile?.FileSha256);
            }
            // Parts from different profiles are not compared.
            if (oldFile.Profile != newFile.Profile)
            {
                return new ReleaseAcceptanceDifference(key.Target, key.Phase, key.Format, key.Code, "incompatible", [],
                    oldFile.FileSha256, newFile.FileSha256);
            }
            // Hashes are compared case-insensitively, and a part absent on one side compares as
            // null and counts as changed. Example: before {a:h1, b:h2} and after {a:h1, c:h3} give
            // changed [b, c].
            var changed = oldFile.Parts.Keys.Union(newFile.Parts.Keys)
                .Where(part => !string.Equals(oldFile.Parts.GetValueOrDefault(part), newFile.Parts.GetValueOrDefault(part), StringComparison.OrdinalIgnoreCase))
                .ToArray();
            return new ReleaseAcceptanceDifference(key.Target, key.Phase, key.Format, key.Code, changed.Length == 0 ? "matched" : "changed",
                changed, oldFile.FileSha256, newFile.FileSha256);
        }).ToArray();
    }

    /// <summary>
    /// A phase with null Outputs contributes nothing.
    /// </summary>
    private static Dictionary<(string Target, string Phase, string Format, string Code), ReleaseAcceptanceDocument> Documents(ReleaseAcceptanceRun run) =>
        run.Targets
            .SelectMany(target => target.Value.Phases, (target, phase) => new { target, phase })
            .SelectMany(value => value.phase.Outputs ?? new Dictionary<string, Dictionary<string, ReleaseAcceptanceDocument>>(), (value, format) => new { value, format })
            .SelectMany(value => value.format.Value, (value, report) => new { Target = value.value.target.Key, value.value.phase.Phase, Format = value.format.Key, Code = report.Key, report.Value })
            .ToDictionary(value => (value.Target, value.Phase, value.Format, value.Code), value => value.Value);
}
