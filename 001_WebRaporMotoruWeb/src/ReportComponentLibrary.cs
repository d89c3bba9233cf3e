/*
 * Stores reusable report components in SQLite: each component keeps an editable draft, a list of
 * numbered, immutable published versions and pointers to the latest and active version, plus a
 * separate log of change batches. Saves and activations use optimistic concurrency, matching an
 * expected revision or active version in the UPDATE's WHERE clause and throwing ComponentConflict
 * when no row changes. Publishing reads and writes inside one transaction, so the version number
 * and pointers move together. The static validators check a draft's packet before it is stored,
 * and the packet is split into band slices and subreport pages that are reached by walking
 * references. Initialize must run before any other call so the tables exist.
 */
using Microsoft.Data.Sqlite;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WebRaporMotoru.Web;

internal sealed class ReportComponentLibrary(string path) {
 /// <summary>
 /// Also used by Digest, so changing these options changes every digest computed from now on.
 /// </summary>
 internal static readonly JsonSerializerOptions Json=JsonSerializerOptions.Web;
 /// <summary>
 /// Column order matters: Summary reads ordinals 0 to 7 and ReadAsync reads the draft JSON at
 /// ordinal 8.
 /// </summary>
 private const string SelectEntry="SELECT id,name,category,description,active_version,latest_version,archived,draft_revision,draft\nFROM report_components";
 private readonly string _storage=new SqliteConnectionStringBuilder{DataSource=path,Pooling=false}.ConnectionString;
 /// <summary>
 /// Each statement uses IF NOT EXISTS, so calling this again on an existing file leaves the data as
 /// it is.
 /// </summary>
 public void Initialize(){
  using var c=new SqliteConnection(_storage);c.Open();using var i=c.CreateCommand();
  i.CommandText="""
CREATE TABLE IF NOT EXISTS report_components(
    id TEXT PRIMARY KEY, name TEXT NOT NULL, category TEXT NOT NULL, description TEXT NOT NULL,
    active_version INTEGER, latest_version INTEGER NOT NULL DEFAULT 0, archived INTEGER NOT NULL DEFAULT 0,
    draft_revision TEXT, draft TEXT
);
CREATE TABLE IF NOT EXISTS report_component_versions(
    component_id TEXT NOT NULL REFERENCES report_components(id), number INTEGER NOT NULL, definition TEXT NOT NULL,
    PRIMARY KEY(component_id,number)
);
CREATE TABLE IF NOT EXISTS report_component_batches(
    id TEXT PRIMARY KEY, definition TEXT NOT NULL, applied_at TEXT, rolled_back_at TEXT
);
""";i.ExecuteNonQuery();
 }
 /// <summary>
 /// The caller owns the returned connection; if opening fails, the connection is disposed before
 /// the exception is rethrown.
 /// </summary>
 internal async Task<SqliteConnection>OpenAsync(CancellationToken cancellation){var db=new SqliteConnection(_storage);try{await db.OpenAsync(cancellation);return db;}catch{await db.DisposeAsync();throw;}}
 public async Task<ComponentSummary[]>ListAsync(CancellationToken cancellation){
  // Only summary columns are mapped, ordered by name without regard to case, with id breaking ties
  // between equal names.
  await using var db=await OpenAsync(cancellation);using var c=Command(db,null,SelectEntry+" ORDER BY name COLLATE NOCASE,id");await using var r=await c.ExecuteReaderAsync(cancellation);var x=new List<ComponentSummary>();while(await r.ReadAsync(cancellation))x.Add(Summary(r));return [.. x];
 }
 /// <summary>
 /// The overload that takes a transaction lets PublishAsync and VerifyBindingsAsync read within
 /// their own transaction; both overloads return null when no row has the id.
 /// </summary>
 public async Task<ComponentEntry?>ReadAsync(Guid id,CancellationToken cancellation){await using var db=await OpenAsync(cancellation);return await ReadAsync(db,null,id,cancellation);}internal static async Task<ComponentEntry?>ReadAsync(SqliteConnection db,SqliteTransaction? transaction,Guid id,CancellationToken cancellation){
 using var c=Command(db,transaction,SelectEntry+" WHERE id=$id",("$id",id.ToString("D")));using var r=await c.ExecuteReaderAsync(cancellation);if(!await r.ReadAsync(cancellation))return null;
 // The first reader is disposed before the version query runs on the same connection; versions
 // come back newest first, deserialized from their stored JSON.
 var summary=Summary(r);var draft=r.IsDBNull(8)?null:JsonSerializer.Deserialize<ComponentDraft>(r.GetString(8),Json);await r.DisposeAsync();using var versions=Command(db,transaction,"SELECT definition FROM report_component_versions WHERE component_id=$id ORDER BY number DESC",("$id",id.ToString("D")));using var vr=await versions.ExecuteReaderAsync(cancellation);var list=new List<ComponentVersion>();while(await vr.ReadAsync(cancellation))list.Add(JsonSerializer.Deserialize<ComponentVersion>(vr.GetString(0),Json)!);
 return new ComponentEntry(summary,[.. list],draft);
 }
 public async Task<Guid>SaveAsync(Guid? id,ComponentSave request,CancellationToken cancellation){
  // Every save issues a new revision token, and a null id means a fresh key and an INSERT instead
  // of an UPDATE.
  var draft=Validate(request.Draft);var serialized=JsonSerializer.Serialize(draft,Json);var revision=Guid.NewGuid().ToString("N");var key=id??Guid.NewGuid();
  // IS is a null-safe comparison, so a null expected revision matches only a NULL draft_revision;
  // archived components cannot be edited.
  const string updateSql="UPDATE report_components SET name=$name,category=$category,description=$description,draft=$draft,draft_revision=$revision\nWHERE id=$id AND draft_revision IS $expected AND archived=0";
  const string insertSql="INSERT INTO report_components (id,name,category,description,draft,draft_revision)\nVALUES ($id,$name,$category,$description,$draft,$revision)";
  await using var db=await OpenAsync(cancellation);using var command=Command(db,null,id is null?insertSql:updateSql,("$id",key.ToString("D")),("$name",draft.Name),("$category",draft.Category),("$description",draft.Description),("$draft",serialized),("$revision",revision),("$expected",request.ExpectedRevision));
  // Example: two editors both hold revision R; the first save sets a new revision, so the second
  // UPDATE matches zero rows and throws ComponentConflict.
  var changed=await command.ExecuteNonQueryAsync(cancellation);if(changed!=1)throw new ComponentConflict("Bileşen taslağı değişti veya arşivlendi.");return key;
 }
 public async Task<ComponentVersion>PublishAsync(Guid id,ComponentPublish request,string actor,CancellationToken cancellation){
  // A null note becomes empty; the limit of 500 characters is checked after trimming, and control
  // characters, including newlines, are rejected.
  var note=request.Note?.Trim()??"";if(note.Length>500||note.Any(char.IsControl))throw new InvalidDataException("Sürüm notu en fazla 500 karakter olabilir.");
  // BeginTransaction(false) starts an immediate transaction, taking the write lock before the
  // read.
  await using var db=await OpenAsync(cancellation);await using var tx=db.BeginTransaction(false);var entry=await ReadAsync(db,tx,id,cancellation);var draft=entry?.Draft;
  // Since LatestVersion must equal ExpectedLatest and ExpectedLatest must stay below 100, the
  // highest version number possible is 100: latest 99 publishes 100, and any later attempt is a
  // conflict.
  if(draft is null||entry!.Entry.Archived||entry.Entry.DraftRevision!=request.ExpectedRevision||entry.Entry.LatestVersion!=request.ExpectedLatest||request.ExpectedLatest>=100)throw new ComponentConflict("Bileşen taslağı veya sürümü değişti.");
  // The new number is latest plus one, and the (component_id, number) primary key rejects a
  // duplicate insert.
  var version=new ComponentVersion(entry.Entry.LatestVersion+1,note,Digest(draft.Packet),actor,DateTimeOffset.UtcNow,draft.Packet);await InsertVersionAsync(db,tx,id,version,cancellation);
  // Publishing also makes the new version active.
  const string publishSql="UPDATE report_components SET latest_version=$version, active_version=$version WHERE id=$id";
  using var finish=Command(db,tx,publishSql,("$id",id.ToString("D")),("$version",version.Number));await finish.ExecuteNonQueryAsync(cancellation);await tx.CommitAsync(cancellation);return version;
 }
 public async Task ActivateAsync(Guid id,ComponentActivation request,CancellationToken cancellation){
  // The EXISTS clause makes the update match nothing when the requested version has no row, and
  // the archived flag is set in the same statement.
  const string sql="UPDATE report_components SET active_version=$version,archived=$archived\nWHERE id=$id AND active_version IS $expected\n    AND EXISTS (SELECT 1 FROM report_component_versions WHERE component_id=$id AND number=$version)";
  await using var db=await OpenAsync(cancellation);using var command=Command(db,null,sql,("$id",id.ToString("D")),("$version",request.Version),("$archived",request.Archived),("$expected",request.ExpectedActive));
  var changed=await command.ExecuteNonQueryAsync(cancellation);if(changed!=1)throw new ComponentConflict("Bileşen sürümünü yenileyip tekrar deneyin.");
 }
 /// <summary>
 /// The whole version record is stored as JSON, which ReadAsync deserializes back.
 /// </summary>
 internal static async Task InsertVersionAsync(SqliteConnection db,SqliteTransaction tx,Guid id,ComponentVersion version,CancellationToken cancellation){
  const string sql="INSERT INTO report_component_versions(component_id,number,definition) VALUES($id,$version,$definition)";
  using var insert=Command(db,tx,sql,("$id",id.ToString("D")),("$version",version.Number),("$definition",JsonSerializer.Serialize(version,Json)));await insert.ExecuteNonQueryAsync(cancellation);
 }
 /// <summary>
 /// Uppercase hex of a SHA-256 over the packet's JSON bytes, 64 characters long.
 /// </summary>
 internal static string Digest(ComponentPacket packet)=>Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(packet,Json)));
 internal static async Task VerifyBindingsAsync(SqliteConnection db,SqliteTransaction tx,string xml,CancellationToken cancellation){
  // Placements are grouped by component id so that each component is read only once.
  if(!xml.Contains("<Components>",StringComparison.Ordinal))return;foreach(var group in ReportXml.Read(xml).Components.GroupBy(item=>item.ComponentId)){
  // Version numbers are unique per component by primary key, so SingleOrDefault finds at most one;
  // a missing component or version gives a null digest, which does not match a placement that
  // carries a digest.
  var entry=await ReadAsync(db,tx,group.Key,cancellation);foreach(var placement in group){var version=entry?.Versions.SingleOrDefault(version=>version.Number==placement.Version);if(version?.Digest!=placement.Digest)throw new ComponentConflict("Bağlı bileşen sürümü bu kitaplıkta bulunamadı. İmzalı rapor paketini içe aktarın.");}}
 }
 internal static ComponentDraft Validate(ComponentDraft draft){
  // Limits apply before trimming: names up to 80 characters, categories up to 64; the description
  // may be empty but not longer than 500 characters.
  if(draft is null||!Label(draft.Name,80)||!Label(draft.Category,64)||draft.Description is null||draft.Description.Length>500||draft.Description.Any(char.IsControl))throw new InvalidDataException("Bileşen adı, kategorisi veya açıklaması geçersiz.");
  // The stored copy has its name, category and description trimmed.
  ValidatePacket(draft.Packet);return draft with{Name=draft.Name.Trim(),Category=draft.Category.Trim(),Description=draft.Description.Trim()};
 }
 internal static void ValidatePacket(ComponentPacket packet){
  // Needs format "web-rapor-objects" version 2, 1 to 200 objects each with one context, and unique
  // ids for objects, sources, fields and parameters; without bands every object must share one
  // context; objects must lie within 0 to 2000 with positive size; resource data length must be 1
  // to 2,097,152; fonts and pages up to 32, resources up to 64, sources up to 16.
  if(packet is not{Format:"web-rapor-objects",Version:2}||packet.Objects is null||packet.Objects.Length is <1 or>200||packet.Resources is null||packet.Resources.Length>64||packet.Dependencies is null||packet.Dependencies.Contexts?.Length!=packet.Objects.Length||(packet.Bands is null&&packet.Dependencies.Contexts.Distinct().Count()>1)||packet.Dependencies.Pages is null||packet.Dependencies.Pages.Length>32||!ValidPages(packet.Dependencies.Pages)||packet.Bands is not null&&!ValidBands(packet)||packet.Dependencies.Sources is null||packet.Dependencies.Sources.Length>16||packet.Dependencies.Sources.Any(item=>item is null||!Label(item.Id,64)||item.Fields is null||item.Fields.Length>500||item.Fields.Any(field=>field is null||!Label(field.Name,128)||!Enum.IsDefined(field.Type))||item.Fields.Select(field=>field.Name).Distinct().Count()!=item.Fields.Length)||packet.Dependencies.Sources.Select(item=>item.Id).Distinct().Count()!=packet.Dependencies.Sources.Length||packet.Dependencies.Parameters is null||packet.Dependencies.Parameters.Length>100||packet.Dependencies.Parameters.Any(item=>item is null||!Label(item.Name,64)||!Enum.IsDefined(item.Type))||packet.Dependencies.Parameters.Select(item=>item.Name).Distinct().Count()!=packet.Dependencies.Parameters.Length||packet.Dependencies.Styles is null||packet.Dependencies.Styles.Length>100||packet.Dependencies.Fonts is null||packet.Dependencies.Fonts.Length>32||packet.Dependencies.Groups is null||packet.Dependencies.Groups.Length>100||packet.Dependencies.Variables is null||packet.Dependencies.Variables.Length>100||packet.Dependencies.RunningFields is null||packet.Dependencies.RunningFields.Length>100||packet.Dependencies.Conditions is null||packet.Dependencies.Conditions.Length>100||packet.Objects.Any(item=>item is null||!Label(item.Id,64)||item.X<0||item.Y<0||item.Width<=0||item.Height<=0||item.X>2000||item.Y>2000||item.Width>2000||item.Height>2000)||packet.Objects.Select(item=>item.Id).Distinct().Count()!=packet.Objects.Length||packet.Resources.Any(item=>item is null||!Label(item.Id,64)||item.Data is null||item.Data.Length is<1 or>2097152))throw new InvalidDataException("Bileşen paketi veya bant ve nesne seçimi geçersiz.");
  // Every listed page must be reachable through subreport objects, and ReachablePages itself
  // throws when a reference names a page that is absent.
  if(ReachablePages(packet.Objects,packet.Dependencies.Pages).Length!=packet.Dependencies.Pages.Length)throw new InvalidDataException("Bileşen paketinde hiçbir alt rapor nesnesinin bağlanmadığı sayfa var.");
  foreach(var style in packet.Dependencies.Styles)ReportStyles.Validate(style);
  // The limit is 4,194,304 serialized bytes, measured with the same options used for the digest.
  if(JsonSerializer.SerializeToUtf8Bytes(packet,Json).Length>4*1024*1024)throw new InvalidDataException("Bileşen 4 MiB boyut sınırını aşıyor.");
 }
 /// <summary>
 /// Example: counts 3 and 2 with 5 objects pass the sum check; each resulting slice may then hold
 /// at most one distinct context.
 /// </summary>
 private static bool ValidBands(ComponentPacket packet){if(packet.Bands is not{Length:>=2 and<=16}b||!b.All(band=>band is not null&&band.Count>=1&&Enum.IsDefined(band.Kind))||b.Sum(band=>band.Count)!=packet.Objects.Length)return false;return Slices(packet).All(slice=>slice.Packet.Dependencies.Contexts.Distinct().Count()<=1);}
 /// <summary>
 /// Page ids must be unique; band and object ids are only checked to be valid labels.
 /// </summary>
 private static bool ValidPages(ReportPage[] pages)=>pages.All(page=>page is not null&&page.Bands is not null&&Label(page.Id,80)&&page.Bands.All(band=>band is not null&&band.Objects is not null&&Label(band.Id,80)&&band.Objects.All(item=>item is not null&&Label(item.Id,80))))&&pages.Select(page=>page.Id).Distinct().Count()==pages.Length;
 internal static ReportPage[] ReachablePages(IEnumerable<ReportObject> roots,ReportPage[] pages){
  // A depth-first walk that records each page before descending, so pages already found are
  // skipped and reference cycles end; pages are returned in the order they are discovered.
  var found=new List<ReportPage>();void Walk(IEnumerable<ReportObject> objects){foreach(var reference in objects.OfType<ReportSubreportObject>()){if(found.Any(page=>page.Id==reference.PageId))continue;var page=pages.FirstOrDefault(item=>item.Id==reference.PageId)??throw new InvalidDataException("Bileşenin alt rapor sayfası bulunamadı.");found.Add(page);Walk(page.Bands.SelectMany(band=>band.Objects));}}
  Walk(roots);return[.. found];
 }
 internal static (ComponentBand? Band,ComponentPacket Packet)[]Slices(ComponentPacket packet){
  // Bands take consecutive objects: counts [3,2] give objects 0 to 2 with their contexts, then
  // objects 3 and 4; each slice keeps only the pages its own objects reach and has no bands.
  if(packet.Bands is null)return[(null,packet)];int start=0;var slices=new List<(ComponentBand?,ComponentPacket)>();foreach(var band in packet.Bands){var objects=packet.Objects.Skip(start).Take(band.Count).ToArray();slices.Add((band,packet with{Objects=objects,Bands=null,Dependencies=packet.Dependencies with{Contexts=[.. packet.Dependencies.Contexts.Skip(start).Take(band.Count)],Pages=ReachablePages(objects,packet.Dependencies.Pages)}}));start+=band.Count;}return[.. slices];
 }
 /// <summary>
 /// Null values are sent as DBNull; the caller disposes the command.
 /// </summary>
 internal static SqliteCommand Command(SqliteConnection db,SqliteTransaction? tx,string sql,params(string,object?)[] values){var c=db.CreateCommand();c.Transaction=tx;c.CommandText=sql;foreach(var(name,value)in values)c.Parameters.AddWithValue(name,value??DBNull.Value);return c;}
 /// <summary>
 /// A label is non-null, no longer than max, not all whitespace and free of control characters.
 /// </summary>
 private static bool Label(string? text,int max)=>text is not null&&text.Length>0&&text.Length<=max&&!string.IsNullOrWhiteSpace(text)&&!text.Any(char.IsControl);private static ComponentSummary Summary(SqliteDataReader reader)=>new(Guid.Parse(reader.GetString(0)),reader.GetString(1),reader.GetString(2),reader.GetString(3),reader.IsDBNull(4)?null:reader.GetInt32(4),reader.GetInt32(5),reader.GetBoolean(6),reader.IsDBNull(7)?null:reader.GetString(7));
 public async Task<ComponentUsage[]>UsageAsync(string kind,Guid id,CancellationToken cancellation){CheckKind(kind);
  // Guid "D" text is lowercase, so matching it against lower(xml) finds the id in any letter case;
  // this is only a pre-filter, and the real uses are taken from the parsed XML below.
  await using var db=await OpenAsync(cancellation);using var command=Command(db,null,"""
SELECT d.connection_id,d.id,d.title,c.name,p.code,p.active_version,d.xml,v.xml
FROM report_templates d JOIN connections c ON c.id=d.connection_id
LEFT JOIN report_publications p ON p.report_id=d.id
LEFT JOIN report_versions v ON v.report_id=p.report_id AND v.number=p.active_version
WHERE instr(lower(d.xml),$id)>0 OR instr(lower(v.xml),$id)>0
ORDER BY d.title,c.name,d.id
""",("$id",id.ToString("D")));await using var reader=await command.ExecuteReaderAsync(cancellation);var results=new List<ComponentUsage>();
  while(await reader.ReadAsync(cancellation)){
   ComponentUse[]Uses(ReportDefinition report){
    // In component mode the uses are the report's placements of that component, each with its
    // band, placement id, version and object ids.
    if(kind=="component")return report.Components.Where(item=>item.ComponentId==id).Select(item=>new ComponentUse(item.BandId,item.Id,item.Version,item.ObjectIds)).ToArray();
    // In style mode the report must define the style itself; otherwise it has no uses.
    var found=report.Styles.SingleOrDefault(item=>item.Id==id);if(found is null)return[];
    // Scans the main, additional and subreport pages for objects that use the style directly or
    // through a table's header, footer or detail cells or their rules.
    return[.. report.AdditionalPages.Prepend(report.Page).Concat(report.SubreportPages).SelectMany(page=>page.Bands).SelectMany(band=>band.Objects.Where(obj=>obj.StyleId==id||(obj is ReportTableObject table&&table.Grid is ReportCellGrid grid&&grid.Header.Concat(grid.Footer).Append(grid.Detail).SelectMany(row=>row.Cells).Any(cell=>cell.StyleId==id||(cell.Rules??[]).Any(rule=>rule.StyleId==id)))).Select(obj=>new ComponentUse(band.Id,null,found.Version,[obj.Id])))];
   }
   // Column 6 is the template's own XML and column 7 the active published version, which is null
   // when there is no publication; a row is reported only if either has uses.
   var uses=Uses(ReportXml.Read(reader.GetString(6)));var activeUses=reader.IsDBNull(7)?[]:Uses(ReportXml.Read(reader.GetString(7)));if(uses.Length+activeUses.Length>0)results.Add(new(Guid.Parse(reader.GetString(0)),Guid.Parse(reader.GetString(1)),reader.GetString(2),reader.GetString(3),reader.IsDBNull(4)?null:reader.GetString(4),reader.IsDBNull(5)?null:reader.GetInt32(5),uses,activeUses));
  }
  return [.. results];
 }
 public async Task SaveBatchAsync(ComponentBatch batch,CancellationToken cancellation){
  // Keeps at most 100 unapplied batches: those older than the newest 99 are deleted before the
  // insert, and applied batches are never pruned.
  const string sql="""
DELETE FROM report_component_batches WHERE applied_at IS NULL AND rowid NOT IN
    (SELECT rowid FROM report_component_batches WHERE applied_at IS NULL ORDER BY rowid DESC LIMIT 99);
INSERT INTO report_component_batches(id,definition) VALUES($id,$definition)
""";
  await using var db=await OpenAsync(cancellation);await using var tx=db.BeginTransaction(false);using var insert=Command(db,tx,sql,("$id",batch.Id.ToString("D")),("$definition",JsonSerializer.Serialize(batch,Json)));await insert.ExecuteNonQueryAsync(cancellation);await tx.CommitAsync(cancellation);
 }
 public async Task<ComponentBatch[]>BatchHistoryAsync(string kind,Guid id,CancellationToken cancellation){CheckKind(kind);
  // Matches the kind and itemId properties inside the stored JSON and returns at most the newest
  // 100 by rowid.
  const string sql="""
SELECT definition FROM report_component_batches
WHERE json_extract(definition,'$.kind')=$kind AND json_extract(definition,'$.itemId')=$id ORDER BY rowid DESC LIMIT 100
""";
  await using var db=await OpenAsync(cancellation);using var command=Command(db,null,sql,("$kind",kind),("$id",id.ToString("D")));await using var reader=await command.ExecuteReaderAsync(cancellation);var batches=new List<ComponentBatch>();
  while(await reader.ReadAsync(cancellation))batches.Add(JsonSerializer.Deserialize<ComponentBatch>(reader.GetString(0),Json)!);return [.. batches];
 }
 /// <summary>
 /// Only "component" and "style" are accepted.
 /// </summary>
 internal static void CheckKind(string kind){if(kind is not("component"or"style"))throw new InvalidDataException("Bileşen veya stil türü seçin.");}
}
