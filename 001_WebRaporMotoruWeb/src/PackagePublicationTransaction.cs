/*
 * Records describing a package publication batch: its import, publish and rollback times, the
 * member reports with their draft revision and version change, the package hash and the signing
 * key id.
 */
using Microsoft.Data.Sqlite;
using WebRaporMotoru;

namespace WebRaporMotoru.Web;

internal sealed record PackagePublicationBatch(Guid Id,DateTimeOffset ImportedAt,DateTimeOffset? PublishedAt,DateTimeOffset? RolledBackAt,PackagePublicationMember[]Reports,string PackageHash,string SigningKeyId);

/// <summary>
/// ComparedSnapshot is left out of serialized JSON whenever it is null.
/// </summary>
internal sealed record PackagePublicationMember(Guid ReportId,string Title,string Code,string DraftRevision,int FromVersion,int? ToVersion=null,DatasetPublicationChange[]?Datasets=null,[property:System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] string? ComparedSnapshot=null);

internal sealed record PackagePublicationDraft(string Xml,Dictionary<string,PublishedQuery>Queries);

internal sealed class PackagePublicationConflictException:Exception { public PackagePublicationConflictException():base("Rapor taslağı veya etkin yayın değişti. Toplu işlem uygulanmadı."){} }
