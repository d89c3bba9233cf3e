namespace WebRaporMotoru.Web;

// One label/value pair for dependent and multi-select refreshes.
// Bağımlı ve çok seçimli alanlar için bir etiket/değer çifti.
internal sealed record ReportParameterOption(int Value, string Label);
// Server-side filtering and bounded pages for partial report parameter option refreshes.
// Kısmi rapor seçenek yenilemeleri için sunucu tarafı filtreleme ve sınırlı sayfalar.
internal sealed record ReportOptionWindow(
    string? Search = null,
    int Page = 1,
    int PageSize = 25,
    int[]? Selected = null);
/// <summary>
/// Options holds a single page, HasNext reports whether a later page exists, and SelectedOptions
/// carries the chosen entries apart from that page.
/// </summary>
internal sealed record ReportParameterOptions(
    ReportParameterOption[] Options,
    bool Waiting = false,
    bool HasNext = false,
    ReportParameterOption[]? SelectedOptions = null);
internal sealed record ReportLookupBinding(
    ReportParameterDefinition Parameter,
    PublishedQuery Query,
    QueryInputDefinition[] Inputs);
