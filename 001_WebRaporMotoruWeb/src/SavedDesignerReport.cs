/*
 * Holds a saved designer report with its id and draft revision.
 */
namespace WebRaporMotoru.Web;

internal sealed record SavedDesignerReport(
    Guid Id,
    ReportDefinition Document,
    string DraftRevision);
