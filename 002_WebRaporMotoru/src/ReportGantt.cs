/*
 * Turns report rows into Gantt chart data. Validate checks a chart definition's settings and
 * column types, and Create depends on those checks holding. Create reads each row into a task,
 * enforces the task count and date span limits, checks predecessor links for cycles and emits
 * three stacked series. The series are a hidden start offset, completed days and remaining days,
 * with dates given as serial day numbers counted from 1899-12-30. OfficeRange returns axis bounds
 * in the same serials.
 */
namespace WebRaporMotoru;

internal static class ReportGantt
{
    internal const string Remaining = "#DDE7F0";
    private const int MaxTasks = 40;
    private const int MaxDays = 1096;
    private static readonly DateOnly FirstSupported = new(1900, 3, 1);
    /// <summary>
    /// Serial subtracts this day number, so 1899-12-31 becomes 1 and FirstSupported (1900-03-01)
    /// becomes 61.
    /// </summary>
    private static readonly int ExcelOrigin = new DateOnly(1899, 12, 30).DayNumber;

    internal static void Validate(ReportChartObject chart, ReportColumnDefinition[] columns)
    {
        // Returns null for a missing or binary column, so such columns fail every type check
        // below.
        ReportValueType? Type(string? name) => columns.FirstOrDefault(column => column.Name == name && !column.Binary)?.Type;
        // Rejects every setting a Gantt chart cannot express: it needs Gantt options and a
        // category axis, and allows no extra series, value, size, bin or gauge settings, axis
        // bounds or log scales.
        if (chart.Gantt is null || chart.Axis != ReportChartAxis.Category
            || chart.AdditionalSeries is not { Length: 0 } || chart.SeriesAxis != ReportChartValueAxis.Primary
            || chart.SeriesForm != ReportChartSeriesForm.Automatic || chart.SeriesAverageLine || chart.SeriesTrendline
            || chart.ValueColumn is not null || chart.SizeColumn is not null || chart.BinWidth is not null || chart.GaugeBands is not { Length: 0 }
            || chart.GaugeFull || chart.PrimaryAxisMin is not null || chart.PrimaryAxisMax is not null
            || chart.PrimaryLogarithmic || chart.SecondaryAxisMin is not null || chart.SecondaryAxisMax is not null
            || chart.SecondaryLogarithmic)
            throw new InvalidDataException("Gantt grafiği için görev, başlangıç ve bitiş alanlarıyla bir zaman çizelgesi tanımlayın.");
        ReportGanttOptions options = chart.Gantt;
        if (Type(chart.CategoryColumn) != ReportValueType.Text || Type(options.StartColumn) is not (ReportValueType.Date or ReportValueType.DateTime)
            || Type(options.EndColumn) is not (ReportValueType.Date or ReportValueType.DateTime))
            throw new InvalidDataException("Gantt görev adı metin, başlangıç ve bitiş alanları tarih olmalı.");
        // Because && binds tighter than ||, each optional column is type-checked only when it is
        // set, and a predecessors column also requires a key column.
        if (options.ProgressColumn is not null && Type(options.ProgressColumn) != ReportValueType.Number
            || options.KeyColumn is not null && Type(options.KeyColumn) != ReportValueType.Text
            || options.PredecessorsColumn is not null && (options.KeyColumn is null || Type(options.PredecessorsColumn) != ReportValueType.Text))
            throw new InvalidDataException("Gantt ilerlemesi sayısal olmalı. Bağımlılıklar için metin türünde görev kodu ve öncül kodları seçin.");
        if (options.PredecessorsColumn is not null && options.KeyColumn == options.PredecessorsColumn)
            throw new InvalidDataException("Gantt görev kodu ve öncül kodları için ayrı alanlar seçin.");
    }

    internal static ReportChartData Create(ReportChartObject chart, ReportColumnDefinition[] columns,
        IEnumerable<string[]> rows, string[]? theme)
    {
        ReportGanttOptions options = chart.Gantt!;
        // Unlike Type, this does not skip binary columns and returns -1 for an unset or unknown
        // name.
        int Find(string? name) => name is null ? -1 : Array.FindIndex(columns, item => item.Name == name);
        int labelIndex = Find(chart.CategoryColumn), startIndex = Find(options.StartColumn);
        int endIndex = Find(options.EndColumn), progressIndex = Find(options.ProgressColumn);
        int keyIndex = Find(options.KeyColumn), predecessorIndex = Find(options.PredecessorsColumn);
        var tasks = new List<ReportGanttTask>();
        var byKey = new Dictionary<string, ReportGanttTask>(StringComparer.OrdinalIgnoreCase);
        foreach (string[] values in rows)
        {
            // The check runs before a row is read, so exactly 40 tasks are accepted and a 41st row
            // throws.
            if (tasks.Count >= MaxTasks) throw new InvalidDataException($"Gantt grafiğinde en fazla {MaxTasks} görev gösterilebilir. Rapor filtresini daraltın.");
            // This 1-based row position appears in error messages and is the key when no key
            // column is set, so keys are "1", "2" and so on.
            int position = tasks.Count + 1;
            string label = Clean(values[labelIndex], position, "görev adı", 180);
            string key = keyIndex < 0 ? position.ToString(System.Globalization.CultureInfo.InvariantCulture) : Clean(values[keyIndex], position, "görev kodu", 100);
            DateOnly start = Date(values[startIndex], position), end = Date(values[endIndex], position);
            if (end < start) throw new InvalidDataException($"{position}. Gantt görevinin bitişi başlangıçtan önce olamaz.");
            // A blank or absent progress value counts as 0, while a non-blank value that does not
            // parse throws.
            decimal progress = progressIndex >= 0 && !string.IsNullOrWhiteSpace(values[progressIndex]) ? ReportNumber.Parse(values[progressIndex]) is { } parsed ? parsed : throw new InvalidDataException($"{position}. Gantt görevinin ilerlemesi sayısal olmalı.") : decimal.Zero;
            if (progress is < decimal.Zero or > 100) throw new InvalidDataException($"{position}. Gantt görevinin ilerlemesi 0 ile 100 arasında olmalı.");
            // Codes are split on commas or semicolons, trimmed, and deduplicated
            // case-insensitively, so "A; a,,B" yields A and B. A null cell yields none.
            string[] predecessors = predecessorIndex < 0 ? [] : (values[predecessorIndex] ?? "").Split([',', ';'],
                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            if (predecessors.Length > 12 || predecessors.Any(parent => parent.Length > 100 || parent.Any(char.IsControl)))
                throw new InvalidDataException($"{position}. Gantt görevinde en fazla 12 geçerli öncül kodu kullanılabilir.");
            ReportGanttTask task = new(key, label, start, end, progress, predecessors);
            // Keys are compared case-insensitively, so "T1" and "t1" collide.
            if (!byKey.TryAdd(task.Key, task)) throw new InvalidDataException($"{position}. Gantt görevinin kodu daha önce kullanılmış.");
            tasks.Add(task);
        }
        // An empty result returns early because the Min and Max calls below would throw on no
        // tasks.
        if (tasks.Count == 0) return new(Array.Empty<ReportChartCategory>(), Array.Empty<ReportChartValues>(), theme) { Gantt = [] };
        // The span is inclusive, so a single task starting and ending on the same day counts as 1
        // day.
        if (tasks.Max(task => task.End.DayNumber) - tasks.Min(task => task.Start.DayNumber) + 1 > MaxDays)
            throw new InvalidDataException($"Gantt zaman aralığı en fazla {MaxDays} gün olabilir. Rapor filtresini daraltın.");
        // This runs after all rows are loaded, so a task can name a predecessor that appears in a
        // later row.
        CheckDependencies(byKey);
        var categories = tasks.Select(task => new ReportChartCategory(task.Label)).ToArray();
        // The hidden start serial offsets each bar, and task.Days is split by progress: 10 days at
        // 30 gives 3 completed and 7 remaining.
        var series = new ReportChartValues[]
        {
            new("Başlangıç", ReportChartAggregation.Sum, tasks.Select(task => (decimal?)Serial(task.Start)).ToArray()) { Hidden = true },
            new("Tamamlanan", ReportChartAggregation.Sum, tasks.Select(task => (decimal?)(task.Days * task.Progress / 100)).ToArray(), ReportChartValueAxis.Primary,
                chart.SeriesColor ?? theme?.FirstOrDefault() ?? "#226B70"),
            new("Kalan", ReportChartAggregation.Sum, tasks.Select(task => (decimal?)(task.Days * (100 - task.Progress) / 100)).ToArray(), ReportChartValueAxis.Primary, Remaining)
        };
        return new(categories, series, theme) { Gantt = tasks.ToArray() };
    }

    /// <summary>
    /// tasks must be non-empty. The end gets +1 so the range covers the whole of the last task's
    /// final day.
    /// </summary>
    internal static (decimal Start, decimal End) OfficeRange(ReportGanttTask[] tasks)
        => (Serial(tasks.Min(task => task.Start)), Serial(tasks.Max(task => task.End)) + 1);

    private static int Serial(DateOnly date) => date.DayNumber - ExcelOrigin;

    /// <summary>
    /// Drops any time of day. It accepts dates from FirstSupported up to, but not including,
    /// DateOnly.MaxValue, and otherwise throws with the row position.
    /// </summary>
    private static DateOnly Date(string? text, int index)
    {
        if (ReportDates.Date(text) is { } parsed)
        {
            DateOnly date = DateOnly.FromDateTime(parsed);
            if (date >= FirstSupported && date < DateOnly.MaxValue) return date;
        }
        throw new InvalidDataException($"{index}. Gantt görevinin tarihi geçersiz veya desteklenen tarih aralığının dışında.");
    }

    /// <summary>
    /// Trims the text, then rejects it if it is empty, longer than max or contains control
    /// characters.
    /// </summary>
    private static string Clean(string? text, int index, string field, int max)
    {
        string value = text?.Trim() ?? "";
        if (value.Length == 0 || value.Length > max || value.Any(char.IsControl))
            throw new InvalidDataException($"{index}. Gantt görevinin {field} alanı boş veya geçersiz.");
        return value;
    }

    /// <summary>
    /// Depth-first search where active holds the current path and finished skips tasks already
    /// cleared. Codes that match no key are ignored. A task that lists itself, or a chain such as
    /// A→B→A, throws.
    /// </summary>
    private static void CheckDependencies(Dictionary<string, ReportGanttTask> tasks)
    {
        var active = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var finished = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        void Visit(string id)
        {
            if (finished.Contains(id) || !tasks.TryGetValue(id, out ReportGanttTask? task)) return;
            if (!active.Add(id)) throw new InvalidDataException("Gantt görev bağımlılıkları döngü oluşturamaz.");
            foreach (string parent in task.Predecessors) Visit(parent);
            active.Remove(id);
            finished.Add(id);
        }
        // Every key is a starting point, so separate dependency groups are all checked.
        foreach (string id in tasks.Keys) Visit(id);
    }
}
