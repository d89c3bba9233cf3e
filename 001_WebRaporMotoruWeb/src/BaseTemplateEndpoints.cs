/*
 * Maps HTTP routes for a base template library onto a given route group: reads list versions or
 * usage, while writes publish templates or versions and apply updates. Publish routes require the
 * Publish office permission and apply requires Design. Only the write routes run through Execute,
 * which turns known failures into JSON error responses.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace WebRaporMotoru.Web;

internal static class BaseTemplateEndpoints
{
    /// <summary>Temel rapor şablon kitaplığı. Şablon kitaplıkta bir sürümdür: her teslim
    /// yeni bir sürüm ekler ve kullanan raporlar bir sürüme bağlanır.</summary>
    public static void Map(RouteGroupBuilder api)
    {
        // Passes a null id, where the versions route below passes the route id.
        api.MapGet("", (BaseTemplateLibrary store, CancellationToken cancellation) =>
            store.VersionsAsync(null, cancellation));
        api.MapGet("/{id:guid}/versions", (Guid id, BaseTemplateLibrary store, CancellationToken cancellation) =>
            store.VersionsAsync(id, cancellation));
        api.MapGet("/{id:guid}/usage", (Guid id, BaseTemplateLibrary store, CancellationToken cancellation) =>
            store.UsageAsync(id, cancellation));
        // Publishes with a null id, unlike the versions route, which passes the route id.
        api.MapPost("", (BaseTemplateEdit edit, BaseTemplateLibrary store, CancellationToken cancellation)
                => Execute(async () => Results.Ok(await store.PublishAsync(null, edit, cancellation))))
            .Office(OfficePermission.Publish);
        api.MapPost("/{id:guid}/versions", (Guid id, BaseTemplateEdit edit, BaseTemplateLibrary store,
                CancellationToken cancellation)
                => Execute(async () => Results.Ok(await store.PublishAsync(id, edit, cancellation))))
            .Office(OfficePermission.Publish);
        api.MapPost("/{id:guid}/apply", (Guid id, BaseTemplateUpdate update, BaseTemplateLibrary store,
                CancellationToken cancellation)
                => Execute(async () =>
                {
                    // The update must finish before usage is read so that the response reflects
                    // the applied state.
                    await store.ApplyAsync(id, update, cancellation);
                    return Results.Ok(await store.UsageAsync(id, cancellation));
                }))
            .Office(OfficePermission.Design);
    }

    /// <summary>
    /// Maps BaseTemplateConflict to 409 and InvalidDataException to 400 with the message as the
    /// error; other exceptions propagate unchanged.
    /// </summary>
    private static async Task<IResult> Execute(Func<Task<IResult>> action)
    {
        try { return await action(); }
        catch (BaseTemplateConflict error) { return Results.Json(new { error = error.Message }, statusCode: 409); }
        catch (InvalidDataException error) { return Results.Json(new { error = error.Message }, statusCode: 400); }
    }
}
