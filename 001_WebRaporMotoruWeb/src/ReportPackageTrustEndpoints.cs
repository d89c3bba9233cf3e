/*
 * Maps admin endpoints that list, add and revoke trusted report-package signing keys, and monitor
 * endpoints that read package history and a distribution snapshot. Handlers check the input, then
 * hand the work to ReportPackageTrust, whose returned HTTP status each handler turns into its
 * response.
 */
using Microsoft.AspNetCore.Mvc;

namespace WebRaporMotoru.Web;

// English: Operators declare every signing key they trust inside their own tenant.
// Türkçe: Operatörler güvendikleri her imza anahtarını kendi tenant'ı içinde açıkça bildirir.
internal sealed record TrustReportPackageKeyRequest(string KeyId, string PublicKey);
internal static class ReportPackageTrustEndpoints
{
    internal static void Map(WebApplication app)
    {
        // Every route in this group needs Admin permission, while the history and distribution
        // routes below are mapped on the app itself with Monitor permission.
        var group = app.MapGroup("/api/pilot/report-package-keys").Office(OfficePermission.Admin);
        group.MapGet("", async (ReportPackageTrust trust, ReportPackageSigning signing, CancellationToken cancellation) =>
            Results.Ok(await trust.KeysAsync(signing, cancellation)));
        // Caps the request body at 16 * 1024 = 16384 bytes.
        group.MapPost("", Add).WithMetadata(new RequestSizeLimitAttribute(16 * 1024));
        group.MapPost("/{keyId}/revoke", Revoke);
        // A missing limit becomes 100, and any value is clamped to 1..200, so limit=500 gives 200
        // and limit=0 gives 1.
        app.MapGet("/api/pilot/report-package-history", async (int? limit, Guid? batchId, ReportPackageTrust trust, CancellationToken cancellation) =>
            Results.Ok(await trust.HistoryAsync(Math.Clamp(limit ?? 100, 1, 200), cancellation, batchId)))
            .Office(OfficePermission.Monitor);
        app.MapGet("/api/pilot/report-package-distribution", Distribution).Office(OfficePermission.Monitor);
    }


    private static async Task<IResult> Distribution(
        string? packageHash,
        Guid? batchId,
        ReportPackageTrust trust,
        ConnectionStore connections,
        TimeProvider clock,
        CancellationToken cancellation)
    {
        // Upper-casing before ValidId lets a lower-case fingerprint pass the same check, and a
        // null hash means no hash filter.
        var hash = packageHash?.Trim().ToUpperInvariant();
        if (hash != null && !ReportPackageSigning.ValidId(hash))
            return Results.Problem(detail: "Geçerli bir ZIP SHA-256 parmak izi girin.", statusCode: 400);
        var installation = await trust.InstallationAsync(cancellation);
        // Reads at most 200 events, filtered by the optional batch and hash.
        var events = await trust.HistoryAsync(200, cancellation, batchId, hash);
        // Only each connection's Id and Name go into the response.
        var names = (await connections.ListAsync(cancellation)).Select(connection => new { connection.Id, connection.Name });
        return Results.Ok(new { Version = 1, Installation = installation, GeneratedAt = clock.GetUtcNow(), Connections = names, Events = events });
    }
    private static async Task<IResult> Add(
        TrustReportPackageKeyRequest request,
        HttpContext context,
        ReportPackageTrust trust,
        ReportPackageSigning signing,
        CancellationToken cancellation)
    {
        // KeyId gets the same trim and upper-case step as packageHash in Distribution.
        var id = request.KeyId?.Trim().ToUpperInvariant();
        var actor = OfficePilot.Session(context).User;
        // NormalizePublicKey runs only for a valid id, so a null key covers both a bad id and a
        // key that does not match it.
        var key = ReportPackageSigning.ValidId(id) ? ReportPackageTrust.NormalizePublicKey(request.PublicKey, id!) : null;
        if (key == null)
        {
            // English: A mistyped public key or SHA-256 fingerprint is a trust decision error;
            // the immutable audit row identifies the actor without trusting the rejected key bytes.
            // Türkçe: Hatalı açık anahtar veya SHA-256 parmak izi bir güven kararı hatasıdır;
            // değiştirilemez denetim satırı reddedilen anahtar değerine değil işlemi yapana kaydedilir.
            await trust.AppendAsync(actor, "trust-key", 400, ReportPackageSigning.ValidId(id) ? id : null, null, "key-mismatch");
            return Results.Problem(
                detail: "Geçerli RSA açık anahtarı ile kaynaktan aldığınız SHA-256 parmak izi eşleşmeli.",
                statusCode: 400);
        }
        // A non-null key asks for the key to be added, and any status other than 201 is reported
        // as a 409 conflict.
        var status = await trust.ChangeKeyAsync(id!, key, actor, signing, cancellation);
        return status == StatusCodes.Status201Created
            ? Results.Json(new { KeyId = id }, statusCode: status)
            : Results.Problem(detail: "Bu anahtar zaten güveniliyor veya daha önce iptal edilmiş.", statusCode: 409);
    }

    private static async Task<IResult> Revoke(
        string keyId,
        HttpContext context,
        ReportPackageTrust trust,
        ReportPackageSigning signing,
        CancellationToken cancellation)
    {
        // Unlike Add, keyId is not trimmed or upper-cased here, and an invalid id gets 404 rather
        // than 400.
        if (!ReportPackageSigning.ValidId(keyId)) return Results.NotFound();
        // A null key asks for revocation; 200 means revoked, 404 means unknown, and any other
        // status becomes 409.
        var status = await trust.ChangeKeyAsync(keyId, null, OfficePilot.Session(context).User, signing, cancellation);
        return status switch
        {
            StatusCodes.Status200OK => Results.Ok(new { KeyId = keyId }),
            StatusCodes.Status404NotFound => Results.NotFound(),
            _ => Results.Problem(detail: "Bu anahtar daha önce iptal edilmiş.", statusCode: 409),
        };
    }
}
