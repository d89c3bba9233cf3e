/*
 * Maps the HTTP API for report schedules. Office users with the render permission can list,
 * create, edit, and enable or disable schedules as the session user, while an admin-only route
 * lists schedules with a null actor. Each handler passes the acting user from the pilot session to
 * ReportSchedules and turns its results into responses: null results become 404 or 409 problems,
 * and InvalidDataException or QueryDesignException become 400 with the exception message.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace WebRaporMotoru.Web;

internal static class ReportScheduleEndpoints
{
    public static void Map(WebApplication app)
    {
        var office=app.MapGroup("/api/v1/reports/siparis-listesi/schedules").Office(OfficePermission.Render);
        office.MapGet("",(DateOnly? from,HttpContext http,ReportSchedules schedules)=>
            List(from,OfficePilot.Session(http).User,schedules));
        office.MapPost("",CreateAsync);
        office.MapPut("/{id:guid}",EditAsync);
        // A missing Enabled value is rejected before any lookup, and a null result from SetEnabled
        // is reported as not found.
        office.MapPost("/{id:guid}",(Guid id,ScheduleEnabledRequest request,HttpContext http,ReportSchedules schedules)=>
            request.Enabled is not {} enabled?Results.Problem(statusCode:400,title:"Zamanlama durumu gerekli."):
            schedules.SetEnabled(OfficePilot.Session(http).User,id,enabled) is {} schedule
                ?Results.Ok(schedule):Missing());
        app.MapGet("/api/pilot/schedules",(DateOnly? from,ReportSchedules schedules)=>
            List(from,null,schedules)).Office(OfficePermission.Admin);
    }

    /// <summary>
    /// A null start passes through. A given start is rejected when its year is 1 or 9999, which
    /// keeps a year of margin inside DateOnly's 1 to 9999 range; for example, 9999-01-01 returns
    /// 400.
    /// </summary>
    static IResult List(DateOnly? from,string? actor,ReportSchedules schedules)=>
        from is {Year:<2 or>9998} ?Results.Problem(statusCode:400,title:"Geçerli bir takvim başlangıcı seçin."):
        Results.Ok(schedules.List(actor,from));

    static async Task<IResult> CreateAsync(ReportScheduleRequest request,HttpContext http,
        ReportSchedules schedules,CancellationToken cancellation)
    {
        try
        {
            // A null result from CreateAsync is treated as a clash with an existing schedule and
            // returned as a 409.
            return await schedules.CreateAsync(OfficePilot.Session(http).User,request,cancellation) is {} schedule
                ?Results.Json(schedule,statusCode:201):Duplicate();
        }
        catch(Exception ex) when(ex is InvalidDataException or QueryDesignException)
        {
            return Results.Problem(statusCode:400,title:ex.Message);
        }
    }

    static async Task<IResult> EditAsync(Guid id,ReportScheduleRequest request,HttpContext http,
        ReportSchedules schedules,CancellationToken cancellation)
    {
        string? actor=OfficePilot.Session(http).User;
        if(schedules.Find(actor,id) is not {} current) return Missing();
        if(request.Revision is not {} revision||revision<0) return Results.Problem(statusCode:400,title:"Zamanlama revizyonu gerekli.");
        // The client must send the revision it last read. For example, sending 3 when the stored
        // record is at 4 returns a 409 Stale without calling EditAsync.
        if(current.Revision!=revision) return Stale();
        try
        {
            if(await schedules.EditAsync(actor,current,request,cancellation) is {} updated) return Results.Ok(updated);
            // When the edit returns null, the record is read again. An unchanged revision means
            // the edit clashed with another schedule; anything else, including a deleted record,
            // means the schedule changed in the meantime.
            return schedules.Find(actor,id)?.Revision==request.Revision?Duplicate():Stale();
        }
        catch(Exception ex) when(ex is InvalidDataException or QueryDesignException)
        {
            return Results.Problem(statusCode:400,title:ex.Message);
        }
    }

    static IResult Missing()=>Results.Problem(statusCode:404,title:"Zamanlama bulunamadı.");
    static IResult Duplicate()=>Results.Problem(statusCode:409,title:"Bu filtre, gün ve saat için zamanlama zaten var.");
    static IResult Stale()=>Results.Problem(statusCode:409,title:"Zamanlama değişti. Güncel kaydı açıp tekrar düzenleyin.");
}
