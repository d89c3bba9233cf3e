/*
 * Plain records carrying an Excel report snapshot: the file bytes, its sheets with XML rows,
 * string-keyed totals and a sheet kind, plus cell styles keyed by integer.
 */
#nullable enable

namespace WebRaporMotoru;

using System.Collections.Generic;
using System.Xml.Linq;

readonly record struct GridValue(
	string Raw,
	ReportValueType Type,
	string Display,
	ReportTextFormat Format);

public sealed record ReportExcelTotal(
	string Group,
	string Heading,
	string Value);

/// <summary>
/// Each optional member defaults to null when omitted, so only BaseStyle must be given.
/// </summary>
public readonly record struct ReportExcelCellStyle(
	int BaseStyle,
	string? TextColor = null,
	string? FillColor = null,
	bool? Bold = null,
	bool? Italic = null);

public sealed record ReportExcelSheet(
	string Name,
	XElement Rows,
	IReadOnlyDictionary<string, ReportExcelTotal> Totals)
{
	/// <summary>
	/// Left unset, this is Data, the enum's zero value.
	/// </summary>
	public ReportExcelSheetKind SheetKind { get; init; }
}

public enum ReportExcelSheetKind
{
	Data,
	MatrixChart,
}

public sealed record ReportExcelSnapshot(
	byte[] File,
	ReportExcelSheet[] Sheets,
	IReadOnlyDictionary<int, ReportExcelCellStyle> CellStyles);
