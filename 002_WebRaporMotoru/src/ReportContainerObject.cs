/*
 * Report object that groups others and by default clips its children to its bounds.
 */
namespace WebRaporMotoru;

public sealed record ReportContainerObject : ReportObject
{
    public bool ClipChildren { get; init; } = true;
}
