/*
 * Group tree node covering Count rows from Start, with nested child scopes.
 */
namespace WebRaporMotoru;

public sealed record ReportGroupScope(
    ReportGroupDefinition Definition,
    int Start,
    int Count,
    ReportGroupScope[] Children);
