namespace WebRaporMotoru;

public sealed record ReportValueBinding
{
    /// <summary>
    /// Required, so every initializer must set it; all other fields may stay null.
    /// </summary>
    public required ReportValueKind Kind { get; init; }

    /// <summary>Sabit metin modundaki görüntü.</summary>
    public string? Text { get; init; }

    /// <summary>Veri alanı modu için kaynak kimliği.</summary>
    public string? DataSourceId { get; init; }

    /// <summary>Veri alanı modu için kolon adı.</summary>
    public string? Column { get; init; }

    /// <summary>Parametre modu için parametre adı.</summary>
    public string? ParameterName { get; init; }

    /// <summary>Grup alanı modu için grup kimliği.</summary>
    public string? GroupId { get; init; }

    /// <summary>Toplama alanı modu için fonksiyon.</summary>
    public ReportAggregateFunction? Function { get; init; }
    /// <summary>
    /// Omitted from JSON when null, whereas the other nullable fields are written as explicit
    /// nulls.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public decimal? Percentile { get; init; }

    /// <summary>Sistem alanı modu için otomatik değer.</summary>
    public ReportSystemValue? SystemValue { get; init; }

    /// <summary>Çalışan Toplam modu için benzersiz alan kimliği.</summary>
    public string? RunningFieldId { get; init; }
}
