/*
 * Carries the options for exporting a package of reports identified by their ids.
 */
namespace WebRaporMotoru.Web;

sealed record PackageExportRequest(
    Guid[] ReportIds,
    bool IncludeQueries = false,
    bool IncludeAcceptance = true,
    bool Published = false,
    bool IncludeDatasetHistory = true);
