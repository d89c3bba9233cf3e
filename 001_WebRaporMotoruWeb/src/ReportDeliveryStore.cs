/*
 * Immutable records describing recipient groups, per-recipient report deliveries with their
 * attempt history, and claimed deliveries that carry PDF and Excel job values.
 */
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;

namespace WebRaporMotoru.Web;

internal sealed record RecipientGroupOption(Guid Id, string Name);

internal sealed record RecipientGroup(Guid Id, string Name, string[] Recipients, long Revision);

/// <summary>
/// FinishedAt and Error are nullable, so an attempt can be recorded before it ends.
/// </summary>
internal sealed record DeliveryAttempt(int Number, long StartedAt, long? FinishedAt, string State, string? Error);

internal sealed record ReportDelivery(
    Guid Id,
    string Actor,
    string GroupName,
    string Recipient,
    long Due,
    int Version,
    string State,
    string? Error,
    int Attempts,
    bool CanRetry,
    DeliveryAttempt[] History,
    long? NextRetryAt);

/// <summary>
/// Unlike ReportDelivery, it has no group name, state or history.
/// </summary>
internal sealed record ClaimedDelivery(
    Guid Id,
    string Actor,
    string Recipient,
    string PdfJob,
    string ExcelJob,
    long Due,
    int Version,
    int Attempts,
    int AutomaticRetries);
