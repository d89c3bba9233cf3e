namespace WebRaporMotoru;

/// <summary>
/// Start and End are not ordered here, so End one day before Start gives Days 0.
/// </summary>
internal sealed record ReportGanttTask(string Key, string Label, DateOnly Start, DateOnly End, decimal Progress, string[] Predecessors)
{
    /// <summary>Başlangıç ve bitiş günleri dahil, görevin gün cinsinden süresi.</summary>
    internal int Days => End.DayNumber - Start.DayNumber + 1;
}
