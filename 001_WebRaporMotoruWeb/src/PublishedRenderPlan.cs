/*
 * Carries the inputs for one published render: the designer request, string-keyed queries, an
 * output profile id, plus optional user, signing and linked-parameter settings.
 */
using System.Collections.Generic;
using WebRaporMotoru;

namespace WebRaporMotoru.Web;

sealed record PublishedRenderPlan(
    string Code,
    int Version,
    DesignerDocumentRequest Request,
    Dictionary<string, PublishedQuery> Queries,
    string OutputProfileId,
    int? XrmUserId = null,
    string PdfSignerFingerprint = null,
    string PdfSignerId = null,
    PdfTsaPin PdfTsa = null,
    string[] LinkedParameters = null);
