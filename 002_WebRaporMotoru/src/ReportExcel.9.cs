using System.IO.Compression;
using System.Xml.Linq;
using System.Globalization;
using System.Text.Json;

namespace WebRaporMotoru;

public static partial class ReportExcel
{
    private sealed partial class jl
    {
	/// <summary>
	/// Returns the row index, the value type and precomputed values. A field column gets its index
	/// in the row and no array. Running and text-expression columns get -1 and an array indexed by
	/// absolute row.
	/// </summary>
	internal (int, ReportValueType, string[]?) columnBinding(ReportExcelColumn column)
        {
    var textExpressionId = column.TextExpressionId;
            if (textExpressionId is null)
            {
                var runningField = column.RunningFieldId;
                if (runningField is null)
                    return (indexes[column.Name],
                            source.Columns.Single(item => item.Name == column.Name).Type, null);
                return (-1, ReportValueType.Number, data.RunningValues(runningField, detailVisibility));
            }
            return (-1, ReportValueType.Text, Values(textExpressionId));
        }

	internal int columnWidth(int index)
        {
            if (index >= profile.Columns.Length) return 18;
            var longest = Math.Max(profile.Columns[index].Heading.Length, widthCharacters(index));
            // The longest heading or value plus 3 is clamped to 15..54. For example, 40 characters
            // gives 43, and 70 gives 54.
            return Math.Clamp(longest + 3, 15, 54);
        }

	internal bool isDataBand(ReportBand band) => band.Kind == ReportBandKind.Data &&
            band.DataSourceId == source.Id;

	internal bool isSourceGroup(ReportGroupDefinition group) => group.DataSourceId == source.Id;

	internal bool isSourceRelation(ReportRelation relation) => relation.DetailSourceId == source.Id;

	internal bool sliceVisible((string Id, int Start, int Length) slice) => visibleIn(slice.Start,
                slice.Length);

	internal int widthCharacters(int position)
        {
            var binding = columns[position];
            var textLength = binding.Item3?.Skip(scopeStart).Take(scopeLength)
                                        .Select(value => value?.Length ?? 0) ??
                             exportedRows.Select(
                                 row => row[binding.Item1]?
                                            .Length ?? 0);
            // With no rows the width is 0, so the heading decides.
            return textLength
                   .DefaultIfEmpty().Max();
        }

	internal string[] Values(string id)
        {
            var resolved = expressions[id];
            // The array spans all rows, but only the current scope is filled. Hidden rows, rows
            // outside the scope and rows whose rule hides the value stay null.
            var values = new string[rows.Count];
            for (var index = scopeStart;
                 index < scopeStart + scopeLength;
                 index++)
            {
                cancellation.ThrowIfCancellationRequested();
                if (detailVisibility is null || detailVisibility[index])
                {
                    if (data.MatchingRule(resolved.Item2, source.Id, index)?.Hide != true)
                        values[index] = data.ResolveText(resolved.Item2, source.Id, index, null,
                            expressionVisibility, 1, 1, resolved.Item1, 1);
                }
            }

            return values;
        }

	internal XElement row(int height)
        {
            cancellation.ThrowIfCancellationRequested();
            // Excel allows at most 1,048,576 rows and a row height of 409 points. rowNumber is
            // incremented first, so it always names the row just appended.
            if (++rowNumber > 1048576)
                throw new InvalidDataException("Excel satır sınırı aşıldı.");
            var result = new XElement(Sheet + "row", new XAttribute("r", rowNumber),
                                 new XAttribute("ht", Math.Min(409, height)),
                                 new XAttribute("customHeight", 1));
            sheetData.Add(result);
            return result;
        }

	internal void sectionRow(string title, int style)
        {
            var row = this.row(30);
            row.Add(textCell(1, title, style));
            // The empty styled cells carry the section style across the row. A merge is only added
            // when there is more than one column.
            for (var index = 2; index <= count; index++)
                row.Add(new XElement(Sheet + "c", new XAttribute("r", Address(index, rowNumber)),
                                new XAttribute("s", style)));
            if (count > 1)
                merges.Add(new XElement(Sheet + "mergeCell",
                    new XAttribute("ref", $"A{rowNumber}:{Address(count, rowNumber)}")));
        }

	internal XElement textCell(int column, string? value, int style) =>
            TextCell(
                Address(column, rowNumber), value, style);

	/// <summary>
	/// Excel holds numbers as doubles with about 15 significant digits, so a value is written as a
	/// number only if it equals its own G15 form. For example, 1234567890.123456 becomes
	/// 1234567890.12346, so it is written as text and precisionText is set. With approximate, the
	/// rounded value is written instead; date serials use this.
	/// </summary>
	internal XElement numberCell(int column, string? value, int style, bool approximate = false)
        {
            // A parseable literal that does not survive an independent G15
            // canonicalization cannot become a trusted Excel number cell.
            if (ReportNumber.Parse(value) is not { } parsed)
            {
                ReportNumber.Compare(value, value);
                precisionText = true;
                return textCell(column, value, style);
            }
            var round = decimal.Parse(
                parsed.ToString("G15", Invariant),
                NumberStyles.Float,
                Invariant);
            if (!approximate && round != parsed)
            {
                precisionText = true;
                return textCell(column, value, style);
            }
            return new(Sheet + "c", new XAttribute("r", Address(column, rowNumber)),
            new XAttribute("s", style),
                new XElement(Sheet + "v",
                    (approximate ? round : parsed).ToString(Invariant)));
        }

	internal void band(ReportBandKind kind)
        {
            var selection = new js { eby = this, kind = kind };
            foreach (var band in gridPage.Bands
                         .Where(selection.eca))
            {
                var resolver = new jt { ecb = selection, band = band };
                // Objects are taken top to bottom, then left to right, so rows follow the layout.
                foreach (var item in band.Objects.OrderBy(item => item.Y)
                             .ThenBy(item => item.X))
                {
                    if (item.PrintOn is { Length: > 0 })
                        continue;
                    var itemStyle = data.VisualStyle(band, item.Id);
                    if (itemStyle?.Hide == true)
                        continue;
                    if (item is ReportTextObject text && text.Value.Kind != ReportValueKind.System)
                    {
                        var textValue = text.RichText
                            ? kind == ReportBandKind.Title
                                ? ""
                                : ReportHtmlText.Plain(text, resolver.ecd)
                            : resolver.ecd(text);
                        // Empty text and text equal to the report title produce no row. Rich text
                        // in the title band is always empty.
                        if (textValue.Length > 0 && textValue != report.Title)
                            sectionRow(textValue, 2);
                    }

                    if (item is ReportCheckBoxObject checkbox &&
                        checkbox.Value is { Kind: not ReportValueKind.Field })
                        sectionRow(
                            data.CheckBoxState(checkbox) ? "☑" : "☐",
                            2);
                    if (item is ReportImageObject image)
                    {
                        // Reserves a row at least 18 points high and anchors the picture at the
                        // zero-based row of that row, in column 0.
                        row(Math.Max(18, (int)ReportUnits.ToPoints(image.Height)));
                        pictures.Items.Add(new(image.ResourceId,
                            rowNumber - 1, 0, image.Width, image.Height));
                    }
                }
            }
        }

	internal void gridRows(ReportGridRow[] definitions, int? rowIndex, bool header,
            Func<ReportGridCell, GridValue?>? resolve = null,
            ReportConditionalFormat? appearance = null)
        {
            var table = this.table;
            var style = appearance ?? data.VisualStyle(gridBand, table.Id, rowIndex);
            if (style?.Hide == true)
                return;
            // All rows are created before any cells, so cells can be added to any row by offset. A
            // hidden row style returns before rowNumber moves.
            var start = rowNumber + 1;
            var rows = definitions.Select(row => this.row(
                (int)ReportUnits.ToPoints(row.Height)))
                .ToArray();
            var weights = dynamic?.Grid.Weights ?? ReportGridLayout.Widths(table);
            foreach (var (rowOffset, cell) in ReportGridLayout.Slots(definitions))
            {
                // Despite its name, column holds the sheet row number of this slot.
                var column = start + rowOffset;
                var cellColumn = cell.Column + 1;
                var resolved = resolve is null
                    ? dynamic?.Detail(cell, rowIndex)
                    : resolve(cell);
                var result = resolved ?? data.CellValue(table, cell, rowIndex,
                    expressionVisibility);
                var rule = data.CellRule(table, cell, rowIndex, result);
                if (rule?.Hide == true)
                    result = result with { Raw = null };
                var format = result.Format == ReportTextFormat.General &&
                    result.Type is ReportValueType.Date or ReportValueType.DateTime
                    ? result.Type == ReportValueType.Date ? ReportTextFormat.Date :
                    ReportTextFormat.DateTime
                    : result.Format;
                var bold = rule?.Bold ?? rule?.ResolvedStyle?.Bold ?? cell.ResolvedStyle?.Bold;
                var italic = rule?.Italic ?? rule?.ResolvedStyle?.Italic ?? cell.ResolvedStyle?.Italic;
                // Cell styles come in blocks of six per format, and offset 2 is bold. For example,
                // format 3 with bold gives style 20.
                var baseStyle = (int)format * 6 +
                    ((bold ?? cell.Style?.Bold ?? header) ? 2 : 0);
                // Precedence runs rule, then rule style, row style, cell's resolved style and cell
                // style.
                var textColor = rule?.TextColor ?? rule?.ResolvedStyle?.TextColor ??
                    style?.TextColor ?? cell.ResolvedStyle?.TextColor ?? cell.Style?.Color;
                var fill = rule?.FillColor ?? rule?.ResolvedStyle?.FillColor ?? style?.FillColor ??
                    cell.ResolvedStyle?.FillColor ??
                    cell.Fill ?? (rowIndex % 2 == 1 ? table.AlternateFill : null);
                var index = StyledCell(variants, new ReportExcelCellStyle(
                    baseStyle, textColor?.ToUpperInvariant(), fill?.ToUpperInvariant(),
                    bold ?? (cell.ResolvedStyle?.TextColor is null && rule?.TextColor is null &&
                        rule?.ResolvedStyle?.TextColor is null
                        ? null
                        : (bool?)(cell.Style?.Bold ?? header)), italic));
                var address = Address(cellColumn, column);
                var element = new XElement(Sheet + "c", new XAttribute("r", address),
                    new XAttribute("s", index));
                // A number is written raw only if it survives the G15 round trip. Otherwise it
                // falls through to the text branch, which sets precisionText.
                if (result.Raw is not null && result.Type == ReportValueType.Number &&
                    ReportNumber.Parse(result.Raw) is { } number &&
                    decimal.TryParse(number.ToString("G15", Invariant),
                        NumberStyles.Float, Invariant, out var round) &&
                    round == number)
                {
                    element.Add(new XElement(Sheet + "v", result.Raw));
                }
                else if (result.Raw is not null &&
                    result.Type is ReportValueType.Date or ReportValueType.DateTime &&
                    ReportDates.Date(result.Raw) is { } date &&
                    date >= new DateTime(1900, 1, 1) &&
                    ReportDates.OffsetDate(result.Raw) is null)
                {
                    element.Add(new XElement(Sheet + "v",
                        date.ToOADate().ToString(Invariant)));
                }
                else if (result.Raw is not null && result.Type == ReportValueType.Boolean)
                    element.Add(new XAttribute("t", "b"),
                        new XElement(Sheet + "v", result.Raw is "true" or "1" ? "1" : "0"));
                else if (result.Raw is not null)
                {
                    precisionText |= result.Type == ReportValueType.Number;
                    element = TextCell(address, result.Display, index);
                }
                rows[rowOffset].Add(element);
                // The last merged column is cell.Column + ColumnSpan because the cell's own column
                // is cell.Column + 1. For example, Column 2 with span 3 merges C to E.
                if (cell.RowSpan > 1 || cell.ColumnSpan > 1)
                    merges.Add(new XElement(Sheet + "mergeCell", new XAttribute("ref",
                        address + ":" + Address(cell.Column + cell.ColumnSpan,
                            column + cell.RowSpan - 1))));
                // The picture is anchored at the zero-based row and column. Its size is the sum of
                // the spanned column weights and row heights.
                if (rule?.Hide != true && cell.ResourceId is { } resource)
                    pictures.Items.Add(new(resource, column - 1, cell.Column,
                        weights.Skip(cell.Column).Take(cell.ColumnSpan).Sum(),
                        definitions.Skip(rowOffset).Take(cell.RowSpan)
                            .Sum(item => item.Height)));
            }
        }

	internal XElement row(ReportGridRow row) => this.row((int)ReportUnits.ToPoints(row.Height));

	internal int styleVariant(int style, string? text, string? fill)
        {
            if (text is null && fill is null)
                return style;
            var key = new ReportExcelCellStyle(style,
                text?.ToUpperInvariant(), fill?.ToUpperInvariant());
            if (!variants.TryGetValue(key, out var result))
                variants.Add(key, result = Formats.Length * 6 + variants.Count);
            return result;
        }

	/// <summary>
	/// A zero length is never visible. A null visibility array means every row is visible, and an
	/// empty array means none are.
	/// </summary>
	internal bool visibleIn(int start, int length) => length > 0 && (detailVisibility is null ||
                detailVisibility.Length != 0 &&
                detailVisibility.AsSpan(start, length).Contains(true));

	internal void detailRows(int start, int length)
        {
            var current = new ju { ece = this, index = start };
            for (; current.index < start + length; current.index++)
            {
                var index = current.index;
                if (detailVisibility is not null && !detailVisibility[index])
                    continue;
                if (grid is not null)
                {
                    gridRows([grid.Detail], index, false);
                    continue;
                }
                var values = columns.Select(current.ecf).ToArray();
                // Each wrapped line takes 17 points, with a floor of 22. For example, 45
                // characters in a width of 20 needs 3 lines, or 51 points. The tallest image
                // column also sets a floor.
                var rowHeight = Math.Max(
                    22, values.Select(lineCount).Max() * 17);
                rowHeight = Math.Max(rowHeight,
                    (int)Math.Ceiling(ReportUnits.ToPoints(profile.Columns.Select(imageHeight).DefaultIfEmpty().Max())));
                var element = this.row(rowHeight);
                for (var position = 0; position < profile.Columns.Length; position++)
                {
                    var column = profile.Columns[position];
                    var type = columns[position].Item2;
                    var value = values[position];
                    var format = column.Format;
                    // The format falls back from the column format to the data column default,
                    // then to a date format for date types.
                    if (format == ReportTextFormat.General && columns[position].Item1 >= 0)
                        format = dataColumns[columns[position].Item1].DefaultFormat;
                    if (format == ReportTextFormat.General &&
                        type is ReportValueType.Date or ReportValueType.DateTime)
                        format = type == ReportValueType.Date ?
                            ReportTextFormat.Date : ReportTextFormat.DateTime;
                    var baseStyle = (int)format * 6;
                    var rule = column.Rule is { } fieldRule && data.Matches(source.Id, index,
                        fieldRule)
                        ? fieldRule
                        : null;
                    // Alternation uses the data row index, not the sheet row, so skipped rows can
                    // put two striped rows together.
                    var fill = rule?.FillColor ?? (index % 2 == 1 ?
                        table?.AlternateFill : null);
                    var style = baseStyle;
                    if (rule?.Hide == true)
                        value = null;
                    else if (rule?.TextColor is not null || fill is not null)
                    {
                        var key = new ReportExcelCellStyle(baseStyle, rule?.TextColor?.ToUpperInvariant(),
                            fill?.ToUpperInvariant());
                        if (!variants.TryGetValue(key, out style))
                        {
                            style = Formats.Length * 6 +
                                variants.Count;
                            variants.Add(key, style);
                        }
                    }
                    if (imageFields.TryGetValue(column.Name, out var imageField) &&
                        columns[position].Item1 >= 0)
                    {
                        var (imageBand, image) = imageField;
                        if (rule?.Hide != true &&
                            data.BandVisible(imageBand, index) &&
                            data.MatchingRule(image, source.Id, index)?.Hide != true &&
                            data.VisualStyle(imageBand, image.Id, index)?.Hide != true &&
                            data.ResolveImage(image, source.Id, index) is { Length: > 0 } possibly)
                            pictures.Items.Add(new(possibly, rowNumber - 1, position,
                                Math.Min(image.Width, (widths[position] * 7 + 5) * 25.4m / 96), image.Height));
                        // An image column never gets a text value, even when no picture is added.
                        value = null;
                    }
                    if (value is null)
                        element.Add(new XElement(Sheet + "c", new XAttribute("r",
                                Address(position + 1, rowNumber)), new XAttribute("s", style)));
                    else if (type == ReportValueType.Number)
                    {
                        var cell = numberCell(position + 1, value, style);
                        element.Add(cell);
                        // Only cells that became numbers join the data bar, not the text
                        // fallbacks.
                        if (cell.Element(Sheet + "v") is not null)
                            dataBars[position]?.Add(rowNumber);
                    }
                    else
                    {
                        if (type is ReportValueType.Date or ReportValueType.DateTime)
                        {
                            var date = ReportDates.Date(value) ??
                                throw new InvalidDataException("Excel tarih alanı geçersiz.");
                            // A date becomes an OLE Automation serial only if it lies in 1900 to
                            // before 9999-12-31, has no offset and converts back to the same
                            // DateTime. Any other date is written as text. An unparseable date
                            // throws.
                            element.Add(date >= new DateTime(1900, 1, 1) &&
                                date < new DateTime(9999, 12, 31) &&
                                ReportDates.OffsetDate(value) is null &&
                                DateTime.FromOADate(date.ToOADate()) == date
                                    ? numberCell(position + 1,
                                        ((decimal)date.ToOADate()).ToString(Invariant), style, true)
                                    : textCell(position + 1, value, style));
                        }
                        else if (type == ReportValueType.Boolean)
                        {
                            // Only 0, 1, true and false are accepted. Anything else throws. Style
                            // 0 omits the s attribute.
                            if (value is not ("0" or "1" or "true" or "false"))
                                throw new InvalidDataException("Excel mantıksal alanı geçersiz.");
                            element.Add(new XElement(Sheet + "c", new XAttribute("r",
                                    Address(position + 1, rowNumber)),
                                style == 0 ? null : new XAttribute("s", style),
                                new XAttribute("t", "b"),
                                new XElement(Sheet + "v", value is "true" or "1" ? "1" : "0")));
                        }
                        else
                        {
                            element.Add(this.textCell(position + 1, value, style));
                        }
                    }
                }
            }
        }

	/// <summary>
	/// At least one line, even for null or empty values.
	/// </summary>
	internal int lineCount(string? value, int position) =>
                Math.Max(1, (int)Math.Ceiling((value?.Length ?? 0) /
                    (double)widths[position]));

	internal decimal imageHeight(ReportExcelColumn column) =>
                imageFields.GetValueOrDefault(column.Name).Item2?.Height ?? 0m;

	internal void groups(ReportGroupScope[] scopes, string parentKey, string parentLabel)
        {
            foreach (var scope in scopes)
            {
                if (!visibleIn(scope.Start, scope.Count))
                    continue;
                // Without a dynamic grid, groups missing from the profile are written as plain
                // detail rows with no heading.
                if (dynamic is null &&
                    !profile.GroupIds.Contains(scope.Definition.Id))
                {
                    detailRows(scope.Start, scope.Count);
                    continue;
                }
                var definition = scope.Definition;
                // The group value is read from the scope's first row.
                var value = rows[scope.Start][indexes[definition.Column]];
                var label = definition.Column + ": " + (value ?? "(boş)");
                // The key is built only when totals are collected. Each level appends its JSON
                // [column, value] pair, so a null value stays distinct from the "(boş)" label.
                var key = totals is null ? "" : parentKey +
                    JsonSerializer.Serialize(new[] { definition.Column, value });
                var exportLabel = totals is null || parentLabel.Length == 0 ? label :
                    parentLabel + " · " + label;
                sectionRow(label, 3);
                if (scope.Children.Length == 0)
                    detailRows(scope.Start, scope.Count);
                else
                    groups(scope.Children, key, exportLabel);
                if (dynamic is null)
                {
                    ebl(definition.Id, scope.Start, scope.Count,
                        key, exportLabel, scope);
                }
                else
                {
                    var subtotalBands = gridPage.Bands.Where(item => item.Kind ==
                        ReportBandKind.GroupFooter && item.GroupId == definition.Id).ToArray();
                    // With no footer band, one null entry still writes the default subtotal row.
                    foreach (var subtotalBand in subtotalBands.Length == 0 ?
                                 new ReportBand[1] : subtotalBands)
                    {
                        if (subtotalBand != null && !data.BandVisible(subtotalBand, scope: scope))
                            continue;
                        var subtotalLabel = dynamic.SubtotalLabel(subtotalBand, scope);
                        var labelObject = subtotalBand?.Objects
                            .OfType<ReportTextObject>().FirstOrDefault();
                        var labelStyle = labelObject is null ? null :
                            data.VisualStyle(subtotalBand!, labelObject.Id, scope: scope);
                        gridRows([dynamic.SubtotalRow(subtotalLabel)], null, false,
                            cell => dynamic.Subtotal(cell, scope.Start, scope.Count), labelStyle);
                        if (totals is not null)
                        {
                            for (var column = fixedColumns; column < count; column++)
                            {
                                // Totals are keyed per group, band (or "default") and non-fixed
                                // column.
                                totals.Add($"{key}/dynamic/{subtotalBand?.Id ?? "default"}/{column}", new(
                                    exportLabel, subtotalLabel,
                                    dynamic.Subtotal(new ReportGridCell(column, null, null, 1, 1,
                                            ReportTextFormat.General, null, null, null, null, null),
                                        scope.Start, scope.Count)?.Raw));
                            }
                        }
                    }
                }
            }
        }
    }
}
