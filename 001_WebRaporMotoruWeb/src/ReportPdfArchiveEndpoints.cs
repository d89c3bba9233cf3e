/*
 * Exposes HTTP endpoints over archived PDF report records in two route groups. The admin group
 * lists every archive along with backup usage, shows details with event history, enrolls a record
 * and requeues one at an expected revision. The render group is scoped to a report code and checks
 * each record with ReportPdfPreservation.CanReadAsync before listing it, showing it or streaming a
 * stored revision. Both groups page by 50 records and share View and Details to shape their JSON.
 */
using System.Globalization;

namespace WebRaporMotoru.Web;

internal static class ReportPdfArchiveEndpoints
{
	public static void Map(WebApplication app)
	{
		RouteGroupBuilder archive = app.MapGroup("/api/pilot/pdf-archive/documents").Office(OfficePermission.Admin);
		archive.MapGet("", (int? page, ReportJobStore store, ReportPdfPreservation archive) =>
		{
			// The page is clamped to 0..20000 before multiplying, so page 3 gives offset 150, a
			// negative page gives 0, and the largest offset is 1,000,000 with no overflow.
			int offset = Math.Clamp(page ?? 0, 0, 20_000) * 50;
			PdfArchiveRecord[] visible = store.PdfArchives(null, null, offset);
			long backup = archive.BackupBytes();
			// hasMore only means a full page of 50 came back, so a final page of exactly 50 still
			// reports more; backupCapacity is a fixed 2 GiB (2,147,483,648 bytes).
			return Results.Ok(new
			{
				values = visible.Select(View),
				hasMore = visible.Length == 50,
				backupBytes = backup,
				backupCapacity = 2L * 1024 * 1024 * 1024
			});
		});
		archive.MapGet("/{id:guid}", (Guid id, ReportJobStore store, ReportPdfPreservation preservation) =>
		{
			PdfArchiveRecord? record = store.PdfArchive(id);
			return record is null ? Missing() : Results.Ok(Details(record, store, preservation, true));
		});
		archive.MapPost("/enroll/{id:guid}", async (Guid id, HttpContext context, ReportPdfPreservation archive,
			ReportJobs jobs, CancellationToken cancellation) =>
		{
			try
			{
				bool queuedGeneration = await archive.EnrollAsync(id, OfficePilot.Session(context).User,
					jobs, cancellation);
				// A false result from EnrollAsync is reported as a missing record (404).
				return queuedGeneration ? Results.NoContent() : Missing();
			}
			catch (InvalidDataException exception)
			{
				// The exception message goes to the client as the 422 detail, while an IOException
				// gets a fixed message instead.
				string message = exception.Message;
				return Results.Problem(message, statusCode: 422);
			}
			catch (IOException)
			{
				return Results.Problem("Arşiv kaynağı okunamadı.", statusCode: 422);
			}
		});
		archive.MapPost("/{id:guid}/renew", (Guid id, RenewalRequest request, HttpContext context,
			ReportJobStore store, TimeProvider clock) =>
		{
			PdfArchiveRecord? current = store.PdfArchive(id);
			if (current is null)
			{
				return Missing();
			}
			// Queuing succeeds only if the stored revision still matches ExpectedRevision; the
			// current time is passed in Unix milliseconds together with the acting user.
			if (store.QueuePdfArchive(id, request.ExpectedRevision, clock.GetUtcNow().ToUnixTimeMilliseconds(),
				OfficePilot.Session(context).User))
			{
				return Results.Accepted();
			}
			PdfArchiveRecord? latest = store.PdfArchive(id);
			// If another request already queued this same revision and it is queued or running,
			// this request also returns Accepted, so a repeated renewal does not fail with 409.
			return latest is { State: "queued" or "running" } && latest.Current == request.ExpectedRevision
				? Results.Accepted()
				: Results.Problem("Arşiv revizyonu değişti. Listeyi yenileyin.", statusCode: 409);
		});
		RouteGroupBuilder report = app.MapGroup("/api/v1/reports/{code}/archives").Office(OfficePermission.Render);
		report.MapGet("", async (string code, int? page, HttpContext context, ReportJobStore store,
			ReportPdfPreservation archive, CancellationToken cancellation) =>
		{
			string username = OfficePilot.Session(context).User;
			int? user = XrmOfficeAccess.UserId(context);
			List<object> visible = [];
			// The store filters by code and username, then each record must also pass
			// CanReadAsync, so a page can show fewer than 50 rows while hasMore is still true.
			PdfArchiveRecord[] documents = store.PdfArchives(code, username,
				Math.Clamp(page ?? 0, 0, 20_000) * 50);
			foreach (PdfArchiveRecord document in documents)
			{
				if (await archive.CanReadAsync(document, username, user, cancellation))
				{
					visible.Add(View(document));
				}
			}
			return Results.Ok(new { values = visible, hasMore = documents.Length == 50 });
		});
		report.MapGet("/{id:guid}", async (string code, Guid id, HttpContext context, ReportJobStore store,
			ReportPdfPreservation archive, CancellationToken cancellation) =>
			await Authorized(code, id, context, store, archive, cancellation) is { } document
				? Results.Ok(Details(document, store, archive, false))
				: Missing());
		report.MapGet("/{id:guid}/{number:int}", async (string code, Guid id, int number, HttpContext context,
			ReportJobStore store, ReportPdfPreservation archive, CancellationToken cancellation) =>
		{
			PdfArchiveRecord? document = await Authorized(code, id, context, store, archive, cancellation);
			PdfArchiveRevision? revision = document is null
				? null
				: store.PdfArchiveRevisions(id).SingleOrDefault(item => item.Number == number);
			if (document is null || revision is null)
			{
				return Missing();
			}
			try
			{
				Stream stream = await archive.OpenAsync(revision, cancellation);
				// These headers are set only after OpenAsync succeeds, so a failed open returns a
				// problem response without them.
				context.Response.Headers["X-Report-File-SHA256"] = revision.Sha256;
				context.Response.Headers["X-Report-Version"] = document.ReportVersion.ToString(
					CultureInfo.InvariantCulture);
				context.Response.Headers["X-Report-Job-Id"] = id.ToString("D");
				return Results.File(stream, "application/pdf", $"{code}-arsiv-{number}.pdf");
			}
			catch (IOException)
			{
				// Read failures here return 409, unlike the 422 that enrollment uses for the same
				// exceptions.
				return Results.Problem("Arşiv dosyası okunamadı.", statusCode: 409);
			}
			catch (InvalidDataException exception)
			{
				string message = exception.Message;
				return Results.Problem(message, statusCode: 409);
			}
		});
	}
	private static async Task<PdfArchiveRecord?> Authorized(
		string code, Guid id, HttpContext context, ReportJobStore store,
		ReportPdfPreservation archive, CancellationToken cancellation)
	{
		PdfArchiveRecord? document = store.PdfArchive(id);
		// A missing record or one with a different code short-circuits before CanReadAsync, so
		// both cases return the same 404.
		return document?.Code == code && await archive.CanReadAsync(document,
			OfficePilot.Session(context).User, XrmOfficeAccess.UserId(context), cancellation)
			? document : null;
	}
	private static object View(PdfArchiveRecord record) => new
	{
		record.Id,
		record.Code,
		version = record.ReportVersion,
		revision = record.Current,
		nextAt = record.NextAt,
		status = record.State,
		attempts = record.Attempts,
		error = record.Error
	};
	/// <summary>
	/// Passing operations as true adds the event history, which the admin details route uses; the
	/// render route passes false and gets null events. FilePresent is checked for each revision.
	/// </summary>
	private static object Details(
		PdfArchiveRecord record,
		ReportJobStore store,
		ReportPdfPreservation archive,
		bool operations)
	{
		return new
		{
			record = View(record),
			revisions = store.PdfArchiveRevisions(record.Id).Select(item =>
			{
				int number = item.Number;
				string sha256 = item.Sha256;
				long size = item.Bytes;
				long created = item.Created;
				bool available = archive.FilePresent(item);
				PdfArchiveStamp? stamp = item.Stamp;
				return new
				{
					number,
					sha256,
					bytes = size,
					created,
					available,
					stamp = stamp is null
						? null
						: new
						{
							at = stamp.At,
							expiresAt = stamp.ExpiresAt,
							stamp.Fingerprint,
							stamp.Count,
							stamp.ProviderId
						}
				};
			}),
			events = operations ? store.PdfArchiveEvents(record.Id) : null
		};
	}
	private static IResult Missing() => Results.Problem("Arşiv kaydı bulunamadı.", statusCode: 404);
	/// <summary>
	/// Body of the renew request, carrying the revision the caller last saw.
	/// </summary>
	internal sealed record RenewalRequest(int ExpectedRevision);
}
