/*
 * Holds a render's output bytes with optional extras such as preview, scope, matrices, PDF
 * signature, links and actions, each null unless supplied.
 */
using System.Collections.Generic;
using WebRaporMotoru;

namespace WebRaporMotoru.Web;

sealed record PublishedRenderResult(
    byte[] File,
    PublishedReportPreview Preview = null,
    XrmReportScope Scope = null,
    IReadOnlyList<ReportMatrixResult> Matrices = null,
    ReportPdfSignature PdfSignature = null,
    ReportLinkResult ReportLink = null,
    ReportLinkResult GroupLink = null,
    ReportActionEntry[] Actions = null);
