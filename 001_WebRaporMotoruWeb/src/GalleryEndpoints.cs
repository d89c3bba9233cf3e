/*
 * Serves the report template gallery over HTTP. The root route returns the gallery listing. /{ad}
 * returns one template's descriptive fields and definition, plus the sources and parameters of an
 * input document built from that template.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace WebRaporMotoru.Web;

internal sealed record GalleryTemplateResponse(
 string Name,
 string Title,
 string Description,
 string Category,
 ReportDefinition Definition,
 Dictionary<string, ReportInputSource> Sources,
 Dictionary<string, string> Parameters);

internal static class GalleryEndpoints
{
 public static void Map(RouteGroupBuilder api)
 {
 api.MapGet("", () => Results.Ok(ReportTemplateGallery.List()));
 api.MapGet("/{ad}", (string ad) =>
 {
 try
 {
 var t = ReportTemplateGallery.Get(ad);
 var d = ReportInputDocument.FromTemplate(t);
 return Results.Ok(new GalleryTemplateResponse(
 t.Info.Name,
 t.Info.Title,
 t.Info.Description,
 t.Info.Category,
 t.Definition,
 d.Sources,
 d.Parameters));
 }
 catch(InvalidDataException ex)
 {
 // Any InvalidDataException from Get or FromTemplate becomes a 404 problem titled with its
 // message; other exception types are not caught here.
 return Results.Problem(title: ex.Message, statusCode: 404);
 }
 });
 }
}
