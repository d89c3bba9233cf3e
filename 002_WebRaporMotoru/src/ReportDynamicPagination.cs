/*
 * Splits a dynamic table that is too wide for one page into horizontal panels. Each panel holds
 * the fixed leading columns plus one range of dated columns. Each input page becomes one page per
 * panel, and each grid object on it is cut to that panel's columns, with cell positions rebuilt
 * from the panel's column weights. Cells whose width changes are measured again through the band
 * measurer.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Buffers;
using System.Linq;
using System.Runtime.Versioning;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics.X86;
using System.Text.Json;
using System.Text.Json.Nodes;

using System.Text.Json.Serialization;
using System.Threading.Channels;
using System.Text.Encodings.Web;
using System.Text.Json.Serialization.Metadata;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace WebRaporMotoru;

internal sealed class ReportDynamicPagination(ReportDynamicTable table,
	ReportBandMeasurer measurer, CancellationToken cancellation)
{
	private readonly ReportDynamicTable _table = table;
	private readonly ReportBandMeasurer _measurer = measurer;
	private readonly CancellationToken _cancellation = cancellation;

	public async Task<PreparedPage[]> ProjectAsync(PreparedPage[] pages)
	{
		// Integer division caps the output near 500 pages: with 3 panels, 500 / 3 = 166, so 167
		// input pages (501 output pages) throw.
		if(_table.Panels.Length > 1 && pages.Length > 500 / _table.Panels.Length)
		{
			throw new InvalidDataException("Dinamik tablo 500 PDF sayfasını aşıyor. Tarih veya cari filtresini daraltın.");
		}
		var result = new List<PreparedPage>(pages.Length * _table.Panels.Length);
		for(int vertical = 0; vertical < pages.Length; vertical++)
		{
			PreparedPage page = pages[vertical];
			for(int index = 0; index < _table.Panels.Length; index++)
			{
				ReportDynamicTable.Panel panel = _table.Panels[index];
				PreparedObject[] objects = await ProjectAsync(page.Objects, index);
				// Panel and vertical numbers are 1-based. All panels of one input page come before
				// those of the next page.
				result.Add(page with { Objects = objects, Horizontal = new ReportHorizontalPage(_table.Table.Id, index + 1,
					_table.Panels.Length, vertical + 1, panel.Categories) });
			}
		}
		return result.ToArray();
	}

	public async Task<List<BandOccurrence>> ProjectAsync(List<BandOccurrence> flow, int panel)
	{
		var result = new List<BandOccurrence>(flow.Count);
		foreach(BandOccurrence occurrence in flow)
		{
			MeasuredBand layout = occurrence.Layout;
			PreparedObject[] objects = await ProjectAsync(layout.Objects, panel);
			// A band is dropped only when projection removed all of its objects; a band that was
			// empty to begin with is kept.
			if(objects.Length != 0 || layout.Objects.Length == 0)
			{
				result.Add(occurrence with { Layout = layout with { Objects = objects } });
			}
		}
		return result;
	}

	private async Task<PreparedObject[]> ProjectAsync(PreparedObject[] objects, int index)
	{
		ReportDynamicTable.Panel panel = _table.Panels[index];
		int fixedCount = _table.FixedCount;
		// Local columns are the fixed columns followed by the panel's columns. Offsets are prefix
		// sums of their weights: weights 2, 3, 4 give offsets 0, 2, 5, 9.
		var slice = new decimal[fixedCount + panel.Count];
		Array.Copy(_table.Grid.Weights, 0, slice, 0, fixedCount);
		Array.Copy(_table.Grid.Weights, panel.First, slice, fixedCount, panel.Count);
		var weights = slice.ToArray();
		var offsets = new decimal[weights.Length + 1];
		for(int i = 0; i < weights.Length; i++)
		{
			offsets[i + 1] = offsets[i] + weights[i];
		}
		var processed = new List<PreparedObject>(objects.Length);
		foreach(PreparedObject item in objects)
		{
			_cancellation.ThrowIfCancellationRequested();
			if(item.GridWidths == null)
			{
				processed.Add(item);
				continue;
			}
			// A grand total object is kept only on the last panel.
			if(item.DynamicGrandTotal && index != _table.Panels.Length - 1)
			{
				continue;
			}
			var cells = new List<PreparedTableCell>(item.Table.Length);
			foreach(PreparedTableCell cell in item.Table)
			{
				// Example: with 2 fixed columns and a panel where First is 5 and Count is 3, a
				// cell at column 4 spanning 3 ends at 7. Its fixed overlap is 0, its dated start
				// is 5 and its dated overlap is min(7, 8) - 5 = 2. It lands at local column 2 + 5
				// - 5 = 2 with a span of 2.
				int cellEnd = cell.GridColumn + cell.GridColumns;
				// sabit kolonlar her panelde başta kullanılır
				int fixedOverlap = Math.Max(0, Math.Min(cellEnd, fixedCount) - cell.GridColumn);
				// aktif dönemlerin kolonları
				int datedStart = Math.Max(cell.GridColumn, panel.First);
				int datedOverlap = Math.Max(0, Math.Min(cellEnd,
					panel.First + panel.Count) - datedStart);
				int overlap = fixedOverlap + datedOverlap;
				// Cells outside both the fixed range and the panel's range are left off this
				// panel.
				if(overlap == 0)
				{
					continue;
				}
				// kolon parçası paneldeki ilk hedef başlığının x sırasıyla yerleşir.
				int column = fixedOverlap > 0 ? cell.GridColumn : fixedCount + datedStart - panel.First;
				decimal x = offsets[column];
				decimal width = offsets[column + overlap] - offsets[column];
				PreparedTextLayout clone = cell.Text;
				// Only non-resource cells with text whose width changed by more than 0.000001 are
				// measured again as literal text at the cell's height; a taller result throws.
				if(cell.ResourceId == null && cell.Value.Length > 0 && Math.Abs(width - cell.Width) > 0.000001m)
				{
					var probe = new ReportTextObject
					{
						Id = _table.Table.Id,
						Width = width,
						Height = cell.Height!.Value,
						Style = cell.GridStyle,
						Value = new ReportValueBinding
						{
							Kind = ReportValueKind.Literal,
							Text = cell.Value
						}
					};
					clone = await _measurer.TextAsync(probe, cell.Value);
					if(clone.RequiredHeight > probe.Height + 0.000001m)
					{
						throw new InvalidDataException(
							"Dinamik tablonun birleşik başlığı yatay panele sığmıyor. Başlık satırını yükseltin.");
					}
				}
				cells.Add(cell with
				{
					X = offsets[column],
					Width = width,
					Text = clone,
					GridColumn = column,
					GridColumns = overlap
				});
			}
			processed.Add(item with
			{
				Definition = item.Definition with { Width = offsets[^1] },
				Table = cells.ToArray(),
				GridWidths = weights
			});
		}
		return processed.ToArray();
	}
}

// Her PDF sayfası tablonun yatay paneli ve dikey sırasıyla işaretlenir.
public sealed record ReportHorizontalPage(string TableId, int Panel, int PanelCount,
	int VerticalPage, string[] Categories);
