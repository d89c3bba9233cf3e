using System.Text.Json.Serialization;

namespace WebRaporMotoru;

/// <summary>FastReports PointF; yüzde tabanlı kapsam kutusundaki düzlem noktası.</summary>
public sealed record ReportShapePoint(decimal X, decimal Y);

/// <summary>FastReports LinearGradientBrush.</summary>
public sealed record ReportGradient(ReportGradientKind Kind, string From, string To, decimal Angle = 0m);

/// <summary>FastReports Shadow.</summary>
public sealed record ReportShadow(string Color = "#000000", decimal OffsetX = 1m, decimal OffsetY = 1m, decimal Opacity = .35m);

/// <summary>FastReports ShapeObject; boyut, çizgi ve arka plan öğenin bunlarını taşır.</summary>
public sealed record ReportShapeObject : ReportObject
{
    /// <summary>
    /// Limit on the number of Points entries.
    /// </summary>
    internal const int MaxPoints = 64;

    /// <summary>FastReports gölge ofseti sınırı.</summary>
    internal const decimal MaxShadowOffset = 20m;

    /// <summary>
    /// Rectangle unless set; forms other than Line and Triangle use Points as given, so an empty
    /// array yields no vertices.
    /// </summary>
    public ReportShapeForm Form { get; init; } = ReportShapeForm.Rectangle;

    /// <summary>FastReports Shape.Points; en fazla 64 nokta.</summary>
    public ReportShapePoint[] Points { get; init; } = [];

    /// <summary>FastReports RoundedRectangle/Squircle köşe yarıçapı.</summary>
    public decimal CornerRadius { get; init; }
    public ReportStrokeStyle StrokeStyle { get; init; }

    /// <summary>FastReports Linear/Glass/Radial/Path gölgeli fırçası.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ReportGradient? Gradient { get; init; }

    /// <summary>FastReports Shape.Shadow.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ReportShadow? Shadow { get; init; }

    /// <summary>
    /// Points are percentages of the shape box: (50, 25) in a 200 by 80 shape becomes (100, 20).
    /// Triangle skips this and Points, spanning the full box with its apex at top centre.
    /// </summary>
    ReportShapePoint[] Scaled(ReportShapePoint[] percent) => percent.Select(point =>
        new ReportShapePoint(point.X * Width / 100, point.Y * Height / 100)).ToArray();

    /// <summary>Çizgi çifti yoksa yatay düz çizgi varsayılanı.</summary>
    internal ReportShapePoint[] Vertices => Form switch
    {
        ReportShapeForm.Line => Scaled(Points.Length == 2 ? Points : [new(0, 50), new(100, 50)]),
        ReportShapeForm.Triangle => [new(Width / 2, 0), new(Width, Height), new(0, Height)],
        _ => Scaled(Points),
    };
}
