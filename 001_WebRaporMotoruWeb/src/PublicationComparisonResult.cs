/*
 * Holds the result of comparing the active published version with a draft, with the changed pages,
 * change counts and lists of Excel and Word changes.
 */
using WebRaporMotoru;

namespace WebRaporMotoru.Web;

internal sealed record PublicationComparisonResult(
    int ActiveVersion,
    string FontCss,
    ComparisonOutput Active,
    ComparisonOutput Draft,
    int[] ChangedPages,
    int ChangedRows,
    ExcelRowChange[] ExcelRowChanges,
    int ChangedTotals,
    ExcelTotalChange[] ExcelTotalChanges,
    ExcelChartChange[] ExcelChartChanges,
    int ChangedWordBlocks,
    WordBlockChange[] WordChanges);
