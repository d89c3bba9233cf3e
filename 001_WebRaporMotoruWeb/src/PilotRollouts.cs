/*
 * Keeps pilot rollout state in a SQLite database: targets, rollouts, per-target steps and an
 * append-only event log. Initialize creates the schema and adds any missing columns, and it does
 * nothing when no database path is configured, which is what Enabled reports. Later callers get a
 * connection from Open and build parameterised commands with Command. They read rows through
 * Targets, Steps, Items and Events, and write log rows with Event inside their own transaction.
 * The maintenance marker file serves both as a pause switch and as the secret checked for
 * acceptance requests.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;

namespace WebRaporMotoru.Web;

internal sealed partial class PilotRollouts (PilotRolloutSettings settings) {
	internal bool Enabled => !string.IsNullOrWhiteSpace (settings.Database);
	internal bool Paused => settings.MaintenanceMarker is { Length: > 0 } && File.Exists (settings.MaintenanceMarker);
	/// <summary>
	/// ReadWrite mode makes opening fail when the file is missing instead of creating an empty
	/// database. With pooling off, disposing a connection really closes it. DefaultTimeout is in
	/// seconds.
	/// </summary>
	string Storage => new SqliteConnectionStringBuilder {
		DataSource = settings.Database, Mode = SqliteOpenMode.ReadWrite, Pooling = false, DefaultTimeout = 5
	}.ConnectionString;

	/// <summary>
	/// Accepts 1 to 64 characters: the first is a lowercase ASCII letter or digit, and the rest may
	/// also be hyphens. \A and \z anchor the whole string, so a trailing newline is rejected. For
	/// example "edge-01" matches, while "-edge" and "Edge" do not.
	/// </summary>
	[GeneratedRegex ("\\A[a-z0-9][a-z0-9-]{0,63}\\z", RegexOptions.CultureInvariant)]
	internal static partial Regex TargetId ();
	internal void Initialize () {
		if (!Enabled) return;
		// ReadWriteCreate is used only here, so this is the one path that may create the database
		// file.
		using var connection = new SqliteConnection (new SqliteConnectionStringBuilder {
			DataSource = settings.Database, Mode = SqliteOpenMode.ReadWriteCreate, Pooling = false
		}.ConnectionString);
		connection.Open ();
		using var command = connection.CreateCommand ();
		// WAL lets readers proceed while a writer commits. The partial unique index allows at most
		// one step per target in any listed in-flight status. A second rollout that tries to claim
		// a busy target therefore fails with a constraint error.
		command.CommandText = @"PRAGMA journal_mode = WAL;
CREATE TABLE IF NOT EXISTS fleet_targets (
    id TEXT PRIMARY KEY, name TEXT NOT NULL, platform TEXT NOT NULL, erp TEXT NOT NULL,
    version TEXT, digest TEXT, ready INTEGER NOT NULL, checked_at INTEGER NOT NULL, queued INTEGER, backup_ready INTEGER,
    native_target INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS fleet_rollouts (
    id TEXT PRIMARY KEY, run_id TEXT NOT NULL, version TEXT NOT NULL, actor TEXT NOT NULL, created_at INTEGER NOT NULL
);
CREATE TABLE IF NOT EXISTS fleet_steps (
    rollout TEXT NOT NULL, target_id TEXT NOT NULL, position INTEGER NOT NULL, status TEXT NOT NULL,
    attempt INTEGER NOT NULL DEFAULT 1, baseline_version TEXT NOT NULL, baseline_digest TEXT NOT NULL,
    candidate_digest TEXT NOT NULL, from_at INTEGER, until_at INTEGER, approver TEXT, backup_id TEXT,
    reason TEXT, evidence TEXT, offline_since INTEGER, retry_state TEXT, poll_at INTEGER,
    dispatch INTEGER NOT NULL DEFAULT 1, PRIMARY KEY (rollout, target_id)
);
CREATE UNIQUE INDEX IF NOT EXISTS fleet_target_active ON fleet_steps(target_id)
    WHERE status IN ('approved','preparing','draining','backing-up','aborting','installing','verifying',
        'committing','rolling-back','rollback-committing','inspection');
CREATE TABLE IF NOT EXISTS fleet_events (
    event_id INTEGER PRIMARY KEY AUTOINCREMENT, rollout TEXT NOT NULL, target_id TEXT NOT NULL,
    attempt INTEGER NOT NULL, status TEXT NOT NULL, actor TEXT NOT NULL, at INTEGER NOT NULL, reason TEXT
);
CREATE INDEX IF NOT EXISTS fleet_event_rollout ON fleet_events(rollout, event_id);";
		command.ExecuteNonQuery ();
		// The column additions run in one transaction, so they commit together or not at all.
		using var migration = connection.BeginTransaction ();
		command.Transaction = migration;
		// CREATE TABLE IF NOT EXISTS leaves an existing table unchanged, so columns listed here
		// are added afterwards to tables that lack them.
		foreach (var (table, column, type) in new[] {
			("fleet_targets", "queued", "INTEGER"), ("fleet_targets", "backup_ready", "INTEGER"),
			("fleet_targets", "native_target", "INTEGER NOT NULL DEFAULT 0"),
			("fleet_steps", "poll_at", "INTEGER"), ("fleet_steps", "dispatch", "INTEGER NOT NULL DEFAULT 1") }) {
			command.CommandText = $"SELECT name FROM pragma_table_info('{table}') WHERE name='{column}'";
			if (command.ExecuteScalar () is null) {
				command.CommandText = $"ALTER TABLE {table} ADD COLUMN {column} {type}";
				command.ExecuteNonQuery ();
			}
		}
		migration.Commit ();
	}
	/// <summary>
	/// Returns true only for a POST to a path under /api/connections/ ending in
	/// /publication/chain-batches/acceptance/run. The request must carry exactly one
	/// X-Pilot-Acceptance header of 64 characters that equals the trimmed marker file contents. The
	/// cheap checks run first, so the file is read only for candidate requests.
	/// </summary>
	internal async Task<bool> AllowsAcceptanceAsync (HttpContext context) {
		var path = context.Request.Path.Value;
		var marker = settings.MaintenanceMarker;
		if (marker is not { Length: > 0 } || !HttpMethods.IsPost (context.Request.Method) || path is null ||
			!path.StartsWith ("/api/connections/", StringComparison.Ordinal) ||
			!path.EndsWith ("/publication/chain-batches/acceptance/run", StringComparison.Ordinal) ||
			!context.Request.Headers.TryGetValue ("X-Pilot-Acceptance", out var presented) ||
			presented.Count != 1 || presented[0]?.Length != 64) return false;
		try {
			var expected = (await File.ReadAllTextAsync (marker, context.RequestAborted)).Trim ();
			// FixedTimeEquals has no early exit, so response timing does not reveal how many
			// leading characters matched. Marker contents that are not 64 characters long never
			// match.
			return expected.Length == 64 && System.Security.Cryptography.CryptographicOperations.FixedTimeEquals (
				System.Text.Encoding.UTF8.GetBytes (expected), System.Text.Encoding.UTF8.GetBytes (presented[0]!));
		} catch (FileNotFoundException) { return false; }
	}
	/// <summary>
	/// The caller owns the returned connection and must dispose it.
	/// </summary>
	internal SqliteConnection Open () {
		var connection = new SqliteConnection (Storage);
		connection.Open ();
		return connection;
	}
	/// <summary>
	/// Null values are bound as DBNull.Value so they reach SQLite as NULL. The caller disposes the
	/// returned command.
	/// </summary>
	internal static SqliteCommand Command (SqliteConnection connection, SqliteTransaction? transaction, string sql, params (string Name, object? Value)[] parameters) {
		var command = connection.CreateCommand ();
		command.Transaction = transaction;
		command.CommandText = sql;
		foreach (var (name, value) in parameters) command.Parameters.AddWithValue (name, value ?? DBNull.Value);
		return command;
	}
	static string? NullableText (SqliteDataReader row, int i) => row.IsDBNull (i) ? null : row.GetString (i);
	static long? NullableNumber (SqliteDataReader row, int i) => row.IsDBNull (i) ? null : row.GetInt64 (i);
	internal static PilotTarget[] Targets (SqliteConnection connection, SqliteTransaction? transaction = null) {
		// Rows are sorted by name, with id as the tiebreak so targets sharing a name keep a stable
		// order.
		using var command = Command (connection, transaction, "SELECT id,name,platform,erp,version,digest,ready,checked_at,queued,backup_ready,native_target FROM fleet_targets ORDER BY name,id");
		using var row = command.ExecuteReader ();
		var rows = new List<PilotTarget> ();
		// Column 8 (queued) is read as a nullable int and column 9 (backup_ready) as a nullable
		// bool.
		while (row.Read ()) rows.Add (new (row.GetString (0), row.GetString (1), row.GetString (2), row.GetString (3), NullableText (row, 4), NullableText (row, 5),
			row.GetBoolean (6), row.GetInt64 (7), row.IsDBNull (8) ? null : row.GetInt32 (8), row.IsDBNull (9) ? null : row.GetBoolean (9), row.GetBoolean (10)));
		return [.. rows];
	}
	internal static PilotRolloutTarget[] Steps (SqliteConnection connection, string id, SqliteTransaction? transaction = null) {
		// Steps come back in position order, which is the sequence of targets within the rollout.
		using var command = Command (connection, transaction, @"SELECT target_id,position,status,attempt,baseline_version,baseline_digest,candidate_digest,
    from_at,until_at,approver,backup_id,reason,evidence FROM fleet_steps WHERE rollout=$id ORDER BY position", ("$id", id));
		using var row = command.ExecuteReader ();
		var rows = new List<PilotRolloutTarget> ();
		while (row.Read ()) rows.Add (new (row.GetString (0), row.GetInt32 (1), row.GetString (2), row.GetInt32 (3), row.GetString (4), row.GetString (5), row.GetString (6),
			NullableNumber (row, 7), NullableNumber (row, 8), NullableText (row, 9), NullableText (row, 10), NullableText (row, 11), NullableText (row, 12)));
		return [.. rows];
	}
	internal static PilotRolloutItem[] Items (SqliteConnection connection, string? id = null, SqliteTransaction? transaction = null) {
		// The $id IS NULL test lets one query serve both cases. A null id lists up to 100
		// rollouts, newest first with ties broken by id, while a given id returns at most that
		// rollout.
		using var command = Command (connection, transaction, @"SELECT id,run_id,version,actor,created_at FROM fleet_rollouts WHERE $id IS NULL OR id=$id
ORDER BY created_at DESC,id LIMIT 100", ("$id", id));
		using var row = command.ExecuteReader ();
		var items = new List<PilotRolloutItem> ();
		while (row.Read ()) items.Add (new (row.GetString (0), row.GetString (1), row.GetString (2), row.GetString (3), row.GetInt64 (4)));
		return [.. items];
	}
	/// <summary>
	/// The transaction is required so the log row commits or rolls back together with the state
	/// change it records. The reason column is left null.
	/// </summary>
	internal static void Event (SqliteConnection connection, SqliteTransaction transaction, string rollout, string target, int attempt, string status, string actor, long now) {
		using var command = Command (connection, transaction, "INSERT INTO fleet_events (rollout,target_id,attempt,status,actor,at) VALUES ($id,$target,$attempt,$status,$actor,$at)",
			("$id", rollout), ("$target", target), ("$attempt", attempt), ("$status", status), ("$actor", actor), ("$at", now));
		command.ExecuteNonQuery ();
	}
	/// <summary>
	/// Rows are ordered by event_id, which is insertion order. They are returned as anonymous
	/// objects whose property names are camelCase as written.
	/// </summary>
	internal static object Events (SqliteConnection connection, string id) {
		using var command = Command (connection, null, "SELECT target_id,attempt,status,actor,at,reason FROM fleet_events WHERE rollout=$id ORDER BY event_id", ("$id", id));
		using var row = command.ExecuteReader ();
		var rows = new List<object> ();
		while (row.Read ()) rows.Add (new { targetId = row.GetString (0), attempt = row.GetInt32 (1), status = row.GetString (2), actor = row.GetString (3), at = row.GetInt64 (4), reason = NullableText (row, 5) });
		return rows;
	}
}
