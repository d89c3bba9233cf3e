/*
 * Maps the report-delivery HTTP endpoints. Admin routes manage recipient groups and show delivery
 * history, alerts and an SMTP connection test. Render-permission routes let a session user list
 * their own deliveries and retry one. Save validates the group name and addresses, then relies on
 * the store's revision-checked write. Retry checks ownership and the attempt number before passing
 * the request to ReportDeliveries.
 */
using System.Net.Mail;

namespace WebRaporMotoru.Web;

internal static class ReportDeliveryEndpoints
{
    public static void Map(WebApplication app)
    {
        var groups = OfficeEndpoints.Office(app.MapGroup("/api/pilot/recipient-groups"),
            OfficePermission.Admin);
        groups.MapGet("", (ReportJobStore store) => Results.Ok(store.ListRecipientGroups()));
        groups.MapPost("", (RecipientGroupRequest request, ReportJobStore store)
            => Save(Guid.NewGuid(), false, request, store));
        groups.MapPut("/{id:guid}", (Guid id, RecipientGroupRequest request, ReportJobStore store)
            => Save(id, true, request, store));
        OfficeEndpoints.Office(app.MapGet("/api/pilot/deliveries", (ReportDeliveries deliveries) =>
            View(deliveries)), OfficePermission.Admin);
        OfficeEndpoints.Office(app.MapGet("/api/pilot/deliveries/alerts", (ReportDeliveries deliveries)
            => Results.Ok(new ReportDeliveryHistory(deliveries.Enabled, deliveries.Alerts()))),
            OfficePermission.Admin);
        OfficeEndpoints.Office(app.MapPost("/api/pilot/deliveries/test", async (
            ReportDeliveries deliveries, CancellationToken cancellation) =>
        {
            var result = await deliveries.TestConnectionAsync(cancellation);
            // The test result is returned as the body in both cases; the status is 200 when Ok and
            // 503 otherwise.
            return Results.Json(result, statusCode: result.Ok
                ? StatusCodes.Status200OK : StatusCodes.Status503ServiceUnavailable);
        }), OfficePermission.Admin);
        var report = OfficeEndpoints.Office(app.MapGroup(
            "/api/v1/reports/siparis-listesi/deliveries"), OfficePermission.Render);
        // Users see only their own deliveries, filtered by the session user, the actor their
        // schedules store. The admin list passes null.
        report.MapGet("", (HttpContext http, ReportDeliveries deliveries) => View(deliveries,
            OfficePilot.Session(http).User));
        report.MapPost("/{id:guid}/retry", Retry);
    }

    private static IResult Save(Guid id, bool edit, RecipientGroupRequest request,
        ReportJobStore store)
    {
        var name = request.Name?.Trim();
        // After trimming, the name must be 1–100 characters with no control characters, and the
        // raw recipient array must hold 1–50 entries; this count is checked before duplicates are
        // removed.
        if (name is not { Length: > 0 and <= 100 } || name.Any(char.IsControl)
            || request.Recipients is not { Length: > 0 and <= 50 })
            return Results.Problem("Grup adı ve 1 ile 50 arasında e-posta adresi girin.",
                statusCode: 400);
        // Null entries become empty strings, which then fail address parsing. Case-only duplicates
        // collapse to the first occurrence.
        var recipients = request.Recipients.Select(value => value?.Trim() ?? "")
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (recipients.Any(value => value.Length > 254 || value.Any(char.IsControl)
            || !MailAddress.TryCreate(value, out var address) || !string.Equals(value,
                address.Address, StringComparison.OrdinalIgnoreCase)))
            return Results.Problem("Her satıra geçerli bir e-posta adresi girin.",
                statusCode: 400);
        // Existence is checked before the revision, so an unknown id answers 404 even when no
        // revision was sent.
        if (edit && !store.RecipientGroupExists(id))
            return Results.Problem("Alıcı grubu bulunamadı.", statusCode: 404);
        // The pattern is also true for a null revision, so every edit needs a revision of 0 or
        // more. New groups start at 0 regardless of what was sent.
        if (edit && request.Revision is not >= 0) return Results.Problem(
            "Alıcı grubu revizyonu gerekli.", statusCode: 400);
        var group = new RecipientGroup(id, name, recipients, edit ? request.Revision!.Value : 0);
        // A false result from the store covers both a duplicate name and a changed revision, so
        // both answer 409.
        if (!store.SaveRecipientGroup(group, edit))
            return Results.Problem("Grup adı zaten var veya kayıt değişti. Güncel grubu açıp tekrar deneyin.",
                statusCode: 409);
        // An edit echoes the revision one above the one sent, so 3 comes back as 4. A creation
        // returns 201 with revision 0.
        return edit ? Results.Ok(group with { Revision = group.Revision + 1 })
            : Results.Json(group, statusCode: StatusCodes.Status201Created);
    }

    private static IResult View(ReportDeliveries deliveries, string? actor = null)
        => Results.Ok(new ReportDeliveryHistory(deliveries.Enabled,
            deliveries.History(actor)));

    private static IResult Retry(Guid id, DeliveryRetryRequest request, HttpContext http,
        ReportDeliveries deliveries, ReportJobStore store)
    {
        var actor = OfficePilot.Session(http).User;
        // Ownership is checked first, so another user's delivery answers 404 exactly like a
        // missing id.
        if (!store.DeliveryBelongsTo(actor, id)) return Results.Problem("Teslimat bulunamadı.",
            statusCode: StatusCodes.Status404NotFound);
        // A null attempt number or one below 1 is rejected. Otherwise, a false result from Retry
        // becomes 409 and success becomes 202 Accepted.
        if (request.Attempts is not >= 1) return Results.Problem("Teslimat deneme numarası gerekli.",
            statusCode: 400);
        return !deliveries.Retry(actor, id, request.Attempts.Value, request.ConfirmUncertain)
            ? Results.Problem("Teslimat değişti veya dosyalar, SMTP ayarı ya da alıcı artık uygun değil.",
                statusCode: StatusCodes.Status409Conflict)
            : Results.Accepted();
    }
}
