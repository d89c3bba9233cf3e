using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace WebRaporMotoru;

public sealed record ReportGroupLink(
    string GroupId,        // GroupBy Field (Örn: "urun_kodu")
    string Column,         // Tabloda tıklanan sütunun scriptte kullandığı alanı
    string TargetCode,     // Gidilecek rapor kodu (Örn: "32457")
    string TargetParameter // Yeni raporda alınacak parametre ("1" veya "2")
);

/// <summary>
/// Null targets and mappings, and RowLinks when false, are left out of the JSON; SourceId and
/// Column are always written.
/// </summary>
public sealed record ReportInvoiceLink(
    string SourceId,       // Tıklanan alanın SOURCE ID'si
    string Column,         // Excel / JSON görünümü için sütun adı
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? TargetCode = null, // Gidilecek rapor kodu
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? TargetParameter = null, // Gidilecek parametre
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] ReportLinkMapping[]? Mappings = null,  // KAYNAK ALANI → HEDEF ALANI
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool RowLinks = false // KAYNAK SATIRI → HEDEF SATIRI
);

/// <summary>
/// Only Condition, Group and Help are dropped when null; the other optional members are written as
/// null. Minimum and Maximum are strings whatever Type is.
/// </summary>
public sealed record ReportParameterDefinition(
    string Name, ReportValueType Type, bool Required = false,
    string? InputType = null, string? Label = null, string? DefaultValue = null,
    string? Minimum = null, string? Maximum = null, ReportParameterLookup? Lookup = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] ReportParameterCondition? Condition = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Group = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Help = null);

/// <summary>
/// Both members may be null, so an entry can carry a value, a date rule, both or neither.
/// </summary>
public sealed record ReportFilterValue(string? Value = null, ReportDateRule? DateRule = null);

public sealed record ReportFilterProfile(string Id, string Name, Dictionary<string, ReportFilterValue> Values);
