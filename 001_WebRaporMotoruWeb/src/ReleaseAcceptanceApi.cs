/*
 * Request bodies: an acceptance configuration of an optional revision with cases, and an approval
 * naming a run.
 */
namespace WebRaporMotoru.Web;

using System.Data.Common;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
internal sealed record AcceptanceConfiguration(Guid? Revision, ReportAcceptanceCase[] Cases);
internal sealed record AcceptanceApproval(Guid RunId);
