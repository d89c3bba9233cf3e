/*
 * Serves the HTTP API for staged pilot release rollouts, kept in the SQLite store that
 * PilotRollouts opens. The read routes report readiness, list rollouts and show one rollout with
 * its steps and events. Create checks the request, needs a passed CI acceptance receipt and
 * healthy targets, then writes a rollout row and one draft step per target in a single
 * transaction. Approve, cancel, retry and reconcile all go through Change, which moves one
 * target's step to a new status and logs an event in the same transaction. Each route needs an
 * Office permission level, and every write also needs OfficePilot to be enabled.
 */
using Microsoft.Data.Sqlite;

namespace WebRaporMotoru.Web;

internal static class PilotRolloutEndpoints
{
	internal static void Map(WebApplication app)
	{
		app.MapGet("/api/pilot/rollout-readiness", (PilotRollouts fleet, ReportJobs jobs) =>
			Results.Ok(new { paused = fleet.Paused, running = jobs.Running, queued = jobs.Queued })).Office(OfficePermission.Monitor);
		RouteGroupBuilder rollouts = app.MapGroup("/api/pilot/release-rollouts");
		rollouts.MapGet("", (PilotRollouts fleet, OfficePilot pilot) =>
		{
			// With the fleet disabled this list answers 200 with enabled=false, while the other
			// routes answer 404.
			if (!fleet.Enabled) return Results.Ok(new { enabled = false });
			using SqliteConnection connection = fleet.Open();
			return Results.Ok(new { enabled = true, releasePilot = pilot.Enabled,
				targets = PilotRollouts.Targets(connection), items = PilotRollouts.Items(connection) });
		}).Office(OfficePermission.Monitor);
		rollouts.MapGet("/{id}", Detail).Office(OfficePermission.Monitor);
		rollouts.MapPost("", Create).Office(OfficePermission.Publish);
		rollouts.MapPost("/{id}/{target}/approve", Approve).Office(OfficePermission.Admin);
		rollouts.MapPost("/{id}/{target}/cancel", (string id, string target,
			PilotRollouts fleet, HttpContext context, TimeProvider clock) =>
			Change(id, target, null, "cancel", fleet, context, clock)).Office(OfficePermission.Admin);
		rollouts.MapPost("/{id}/{target}/retry", (string id, string target,
			PilotRollouts fleet, HttpContext context, TimeProvider clock) =>
			Change(id, target, null, "retry", fleet, context, clock)).Office(OfficePermission.Admin);
		rollouts.MapPost("/{id}/{target}/reconcile", (string id, string target,
			PilotRollouts fleet, HttpContext context, TimeProvider clock) =>
			Change(id, target, null, "reconcile", fleet, context, clock)).Office(OfficePermission.Admin);
	}

	private static IResult Detail(string id, PilotRollouts fleet)
	{
		// A malformed id gets the same 404 as an unknown one, and the database is never opened for
		// it.
		if (!fleet.Enabled || !ReleaseAcceptance.RunId().IsMatch(id)) return Results.NotFound();
		using SqliteConnection connection = fleet.Open();
		PilotRolloutItem? rollout = PilotRollouts.Items(connection, id).SingleOrDefault();
		return rollout is null ? Results.NotFound() : Results.Ok(new {
			rollout, targets = PilotRollouts.Steps(connection, id), events = PilotRollouts.Events(connection, id) });
	}

	private static async Task<IResult> Create(PilotRolloutRequest request, PilotRollouts fleet,
		ReleaseAcceptanceStore accepted, HttpContext context, TimeProvider clock, CancellationToken cancellation)
	{
		if (!fleet.Enabled) return Results.NotFound();
		if (!context.RequestServices.GetRequiredService<OfficePilot>().Enabled)
			return Results.StatusCode(StatusCodes.Status403Forbidden);
		// A request needs 1 to 20 targets, each matching the TargetId pattern and none repeated
		// under ordinal comparison; for example ["a","a"] has 1 distinct value against a length of
		// 2 and gets 400.
		if (request.Id is null || !ReleaseAcceptance.RunId().IsMatch(request.Id) || request.RunId is null
			|| !ReleaseAcceptance.RunId().IsMatch(request.RunId) || request.Targets is null
			|| request.Targets.Length == 0 || request.Targets.Length > 20
			|| request.Targets.Any(id => id is null || !PilotRollouts.TargetId().IsMatch(id))
			|| request.Targets.Distinct(StringComparer.Ordinal).Count() != request.Targets.Length)
			return Results.BadRequest();
		StoredReleaseAcceptance? receipt = await accepted.GetAsync(request.RunId, linkReportZips: false, cancellation: cancellation);
		// A missing receipt makes the whole expression null, so it also falls into this conflict.
		if (receipt?.Run.State != "passed")
			return Conflict("Dağıtım için imzalı ve başarılı bir CI kabulü gerekli.");
		string session = OfficePilot.Session(context).Item1;
		long now = clock.GetUtcNow().ToUnixTimeSeconds();
		using SqliteConnection connection = fleet.Open();
		using SqliteTransaction transaction = connection.BeginTransaction();
		// A repeated id is idempotent only for the same run, the same session as actor and the
		// same target sequence from Steps; then it returns 200 with the stored rollout, otherwise
		// 409.
		PilotRolloutItem? existing = PilotRollouts.Items(connection, request.Id, transaction).SingleOrDefault();
		if (existing is not null)
		{
			return existing.RunId == request.RunId && existing.Actor == session
				&& PilotRollouts.Steps(connection, request.Id, transaction).Select(item => item.TargetId)
					.SequenceEqual(request.Targets) ? Results.Ok(existing)
				: Conflict("Bu dağıtım kimliği farklı bir istek için kullanıldı.");
		}
		Dictionary<string, PilotTarget> inventory = PilotRollouts.Targets(connection, transaction)
			.ToDictionary(item => item.Id, StringComparer.Ordinal);
		PilotTarget?[] selected = request.Targets.Select(id => inventory.GetValueOrDefault(id)).ToArray();
		// A target is unusable if it is absent from inventory, not Ready, has no Version or
		// Digest, or has BackupReady explicitly false (null passes). It is also unusable if its
		// last check is over 120 seconds old, as with CheckedAt 1000 and now 1121, or if the
		// receipt has no archive for its platform.
		static bool unavailable(IReadOnlyDictionary<string, string> archives, long now, PilotTarget? target) =>
			target is not { Ready: true, Version: not null, Digest: not null, BackupReady: not false }
			|| now - target.CheckedAt > 120 || !archives.ContainsKey(target.Platform);
		if (selected.Any(target => unavailable(receipt.Run.Archives, now, target)))
			return Conflict("Hedefin etkin sürümü, platformu veya sağlık durumu doğrulanamadı.");
		// The rollout row records the receipt's version and the session that created it.
		using (SqliteCommand insert = PilotRollouts.Command(connection, transaction,
			"INSERT INTO fleet_rollouts (id,run_id,version,actor,created_at) VALUES ($id,$run,$version,$actor,$now)",
			("$id", request.Id), ("$run", request.RunId), ("$version", receipt.Run.Version), ("$actor", session),
			("$now", now))) insert.ExecuteNonQuery();
		// Position keeps the request's target order. Each step stores the target's current version
		// and digest as its baseline and the platform's archive entry as its candidate, and starts
		// as draft with event attempt 1.
		for (int position = 0; position < selected.Length; position++)
		{
			PilotTarget target = selected[position]!;
			using SqliteCommand row = PilotRollouts.Command(connection, transaction,
				"""
				INSERT INTO fleet_steps (rollout,target_id,position,status,baseline_version,baseline_digest,candidate_digest)
				VALUES ($id,$target,$position,'draft',$baseline,$digest,$candidate)
				""", ("$id", request.Id), ("$target", target.Id), ("$position", position),
				("$baseline", target.Version), ("$digest", target.Digest),
				("$candidate", receipt.Run.Archives[target.Platform]));
			row.ExecuteNonQuery();
			PilotRollouts.Event(connection, transaction, request.Id, target.Id, 1, "draft", session, now);
		}
		// An early return before this point disposes the transaction without committing, so
		// nothing partial is stored.
		transaction.Commit();
		return Results.Json(new { id = request.Id }, statusCode: StatusCodes.Status201Created);
	}

	private static IResult Approve(string id, string target, PilotTargetApproval approval,
		PilotRollouts fleet, HttpContext context, TimeProvider clock) =>
		Change(id, target, approval, "approve", fleet, context, clock);

	private static IResult Change(string id, string target, PilotTargetApproval? approval,
		string action, PilotRollouts fleet, HttpContext context, TimeProvider clock)
	{
		if (!fleet.Enabled || !ReleaseAcceptance.RunId().IsMatch(id) || !PilotRollouts.TargetId().IsMatch(target))
			return Results.NotFound();
		if (!context.RequestServices.GetRequiredService<OfficePilot>().Enabled)
			return Results.StatusCode(StatusCodes.Status403Forbidden);
		long now = clock.GetUtcNow().ToUnixTimeSeconds();
		string session = OfficePilot.Session(context).Item1;
		// The window bounds are set only for approve; cancel, retry and reconcile leave them null.
		long? due = approval?.From.ToUnixTimeSeconds(), end = approval?.Until.ToUnixTimeSeconds();
		// The window must end in the future, start before it ends and last at most 86400 seconds;
		// from 10:00 to 11:00 the next day is 25 hours and gets 400.
		if (approval is not null && (end <= now || due >= end || end - due > 24 * 3600))
			return Results.Problem(statusCode: 400, detail: "Geçerli ve en fazla 24 saatlik bakım penceresi seçin.");
		using SqliteConnection connection = fleet.Open();
		using SqliteTransaction transaction = connection.BeginTransaction();
		PilotRolloutTarget? current = PilotRollouts.Steps(connection, id, transaction)
			.SingleOrDefault(item => item.TargetId == target);
		if (current is null) return Results.NotFound();
		if (action == "reconcile")
		{
			// Reconcile works only on a step in inspection. It puts back retry_state as the
			// status, clears offline and poll data and increments dispatch; if retry_state is
			// null, RETURNING gives no row and the request conflicts.
			if (current.Status != "inspection") return Conflict("İnceleme bekleyen bir hedef gerekli.");
			using SqliteCommand reset = PilotRollouts.Command(connection, transaction,
				"""
				UPDATE fleet_steps SET status=retry_state,retry_state=NULL,offline_since=NULL,reason=NULL,poll_at=NULL,dispatch=dispatch+1
				WHERE rollout=$id AND target_id=$target AND status='inspection' AND retry_state IS NOT NULL RETURNING status
				""", ("$id", id), ("$target", target));
			if (reset.ExecuteScalar() is not string state) return Conflict("Son doğrulanmış aşama bulunamadı.");
			PilotRollouts.Event(connection, transaction, id, target, current.Attempt, state, session, now);
			transaction.Commit();
			return Results.Ok(new { status = state });
		}
		// A repeat of an action that has already taken effect returns the current status without
		// writing an event: the same approver and window, cancel on canceled, or retry on a draft
		// whose attempt is already above 1.
		if (action == "approve" && current.Status == "approved" && current.From == due
			&& current.Until == end && current.Approver == session)
			return Results.Ok(new { status = current.Status });
		if (action == "cancel" && current.Status == "canceled")
			return Results.Ok(new { status = current.Status });
		if (action == "retry" && current.Status == "draft" && current.Attempt > 1)
			return Results.Ok(new { status = current.Status });
		// Allowed moves: draft to approved, draft or approved to canceled, and rolled-back, failed
		// or expired back to draft.
		string? next = action switch
		{
			"approve" when current.Status == "draft" => "approved",
			"cancel" when current.Status is "draft" or "approved" => "canceled",
			"retry" when current.Status is "rolled-back" or "failed" or "expired" => "draft",
			_ => null
		};
		if (next is null) return Conflict("Hedef bu durumda değiştirilemiyor.");
		// Only retry increases the attempt. The update clears backup, evidence and retry data and
		// resets dispatch to 1; since approver and window come from the approval, cancel and retry
		// clear them.
		int attempt = action == "retry" ? current.Attempt + 1 : current.Attempt;
		using SqliteCommand change = PilotRollouts.Command(connection, transaction,
			"""
			UPDATE fleet_steps SET status=$status,attempt=$attempt,from_at=$from,until_at=$until,
			    approver=$approver,backup_id=NULL,reason=NULL,evidence=NULL,offline_since=NULL,retry_state=NULL,poll_at=NULL,dispatch=1
			WHERE rollout=$id AND target_id=$target
			""", ("$status", next), ("$attempt", attempt), ("$from", due), ("$until", end),
			("$approver", approval is null ? null : session), ("$id", id), ("$target", target));
		// SQLite error code 19 is a constraint violation, and here it is reported as another
		// active rollout on the target.
		try { change.ExecuteNonQuery(); }
		catch (SqliteException error) when (error.SqliteErrorCode == 19)
		{ return Conflict("Hedefte başka bir dağıtım etkin."); }
		PilotRollouts.Event(connection, transaction, id, target, attempt, next, session, now);
		transaction.Commit();
		return Results.Ok(new { status = next });
	}

	/// <summary>
	/// Sends a 409 problem response with the given detail text.
	/// </summary>
	private static IResult Conflict(string message) =>
		Results.Problem(statusCode: StatusCodes.Status409Conflict, detail: message);
}
