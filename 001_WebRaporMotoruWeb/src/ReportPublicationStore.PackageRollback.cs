/*
 * Reads and reverses report publications in the SQLite store. The usage query finds active
 * published versions whose XML mentions a query, parses that XML to confirm a real reference, and
 * reads the query revision recorded in the version's snapshot. The rollback undoes a published
 * package batch in one transaction: each member's publication is restored or removed, the affected
 * chains are checked again, then the batch state and an event are saved before commit.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using WebRaporMotoru;

namespace WebRaporMotoru.Web;

internal sealed partial class ReportPublicationStore
{
    public async Task<PublishedQueryUsage[]> PublishedQueryUsagesAsync(Guid connectionId, Guid queryId, CancellationToken cancellation)
    {
        await using var connection = new SqliteConnection(_storage);
        await connection.OpenAsync(cancellation);
        await using var command = connection.CreateCommand();
        // The instr test is only a text prefilter; a "D" formatted Guid is lowercase, so it is
        // compared against the lowered XML.
        command.CommandText = "SELECT d.id, v.title, p.code, v.number, v.xml, v.query_snapshot\nFROM report_publications p\nJOIN report_versions v ON v.report_id = p.report_id AND v.number = p.active_version\nJOIN report_templates d ON d.id = p.report_id\nWHERE d.connection_id = $connection AND instr(lower(v.xml), $query) > 0\nORDER BY v.title";
        command.Parameters.AddWithValue("$connection", connectionId.ToString("N"));
        command.Parameters.AddWithValue("$query", queryId.ToString("D"));
        await using var reader = await command.ExecuteReaderAsync(cancellation);
        var result = new List<PublishedQueryUsage>();
        while (await reader.ReadAsync(cancellation))
        {
            var reference = ReportParameterLookups.QueryReferences(ReportXml.Read(reader.GetString(4))).FirstOrDefault(candidate => candidate.Query == queryId);
            // A null alias means the parsed XML holds no reference to this query, so a row matched
            // only textually is skipped.
            if (reference.Alias is null) continue;
            var queries = JsonSerializer.Deserialize<Dictionary<string, PublishedQuery>>(reader.GetString(5), Json)!;
            // The revision stays null when the snapshot has no entry under the reference's alias.
            result.Add(new(Guid.Parse(reader.GetString(0)), reader.GetString(1), reader.GetString(2), reader.GetInt32(3), queries.GetValueOrDefault(reference.Alias)?.QueryRevision));
        }
        return result.ToArray();
    }
    public async Task<PackagePublicationBatch?> RollbackPackageBatchAsync(
        Guid connectionId, Guid id, Guid? chainRoot, string actor, CancellationToken cancellation)
    {
        await using var connection = new SqliteConnection(_storage);
        await connection.OpenAsync(cancellation);
        await using var transaction = connection.BeginTransaction(false);
        var existing = (await ReadPackageBatchesAsync(connection, transaction, connectionId, id, cancellation, chainRoot)).SingleOrDefault();
        // A missing batch yields null and an already rolled back batch is returned as is, so
        // repeating the call changes nothing.
        if (existing is not { RolledBackAt: null }) return existing;
        // A batch that was never published has nothing to undo.
        if (existing.PublishedAt is null) throw new PackagePublicationConflictException();
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        SqliteParameter report = command.Parameters.Add("$report", SqliteType.Text), code = command.Parameters.Add("$code", SqliteType.Text), previous = command.Parameters.Add("$previous", SqliteType.Integer), published = command.Parameters.Add("$published", SqliteType.Integer);
        foreach (var member in existing.Reports)
        {
            report.Value = member.ReportId.ToString("N"); code.Value = member.Code; previous.Value = member.FromVersion;
            // FromVersion 0 means the report had no publication before the batch, so its row is
            // deleted rather than restored. The active_version guard requires the batch's version
            // to still be live; any other row count throws, and the uncommitted transaction
            // discards earlier members' changes.
            command.CommandText = member.FromVersion == 0 ? "DELETE FROM report_publications WHERE report_id = $report AND code = $code AND active_version = $published"
                : "UPDATE report_publications SET active_version = $previous\nWHERE report_id = $report AND code = $code AND active_version = $published";
            published.Value = member.ToVersion!.Value;
            if (await command.ExecuteNonQueryAsync(cancellation) != 1) throw new PackagePublicationConflictException();
        }
        await RequireValidChainsAsync(connection, transaction, [.. existing.Reports.Select(member => member.Code)], cancellation);
        var rolledBack = existing with { RolledBackAt = DateTimeOffset.UtcNow };
        await SaveBatchStateAsync(connection, transaction, rolledBack, cancellation);
        await RecordBatchEventAsync(connection, transaction, connectionId, rolledBack, actor, true, cancellation, chainRoot.HasValue);
        // Commit happens only after every step succeeds.
        await transaction.CommitAsync(cancellation);
        return rolledBack;
    }
}
