/*
 * Compares a published and a draft report design by serialising each to XML and flattening it into
 * keyed items (report root, settings sections, pages, bands, objects) whose fields are path-named
 * strings. Compare reads both sides through Read, ranks surviving siblings, then walks the union
 * of keys to classify each item as added, removed, moved or modified. Keys come from element names
 * plus identity attributes, so an element lines up across versions even when its position shifts.
 * Totals count every change, while the returned item list and property details are capped.
 */
using System.Security.Cryptography;
using System.Xml.Linq;

namespace WebRaporMotoru.Web;

internal static class ReportDesignComparison {
	/// <summary>
	/// The caps limit only the returned details; the four totals keep counting past them.
	/// </summary>
	private const int ItemLimit = 200, PropertyLimit = 20, ExcerptLength = 240;
	internal static DesignComparisonResult Compare(int version, ReportDefinition published, ReportDefinition draft, CancellationToken cancellation) {
		var source = Read(published, cancellation);
		var target = Read(draft, cancellation);
		// Ranks are orders among siblings that exist on both sides under the same parent, so an
		// insertion elsewhere does not shift survivors. Example: the draft inserts X before A and
		// B; A and B still rank 0 and 1 on both sides, so neither is moved.
		var sourceRanks = Rank(source, target);
		var targetRanks = Rank(target, source);
		int added = 0, removed = 0, moved = 0, modified = 0;
		var items = new List<DesignItemChange>();
		foreach (var key in source.Keys.Union(target.Keys, StringComparer.Ordinal)) {
			cancellation.ThrowIfCancellationRequested();
			var before = source.GetValueOrDefault(key);
			var after = target.GetValueOrDefault(key);
			// Removed items are displayed from the published side, all others from the draft.
			var displayed = after ?? before!; var changes = new List<DesignPropertyChange>(); int changedTotal = 0;
			string status;
			if (before is null) { added++; status = "added"; }
			else if (after is null) { removed++; status = "removed"; }
			else {
				foreach (var name in before.Fields.Keys.Union(after.Fields.Keys, StringComparer.Ordinal).Order(StringComparer.Ordinal)) {
					var old = before.Fields.GetValueOrDefault(name); var updated = after.Fields.GetValueOrDefault(name);
					// Every differing field is counted, but details are kept only for the first 20
					// in ordinal name order and only while the item list has room.
					if (old == updated) continue; changedTotal++;
					if (changes.Count < PropertyLimit && items.Count < ItemLimit) changes.Add(new DesignPropertyChange(name, Excerpt(old), Excerpt(updated)));
				}
				// A move outranks edits: an item both moved and edited counts only as moved, with
				// its property changes still attached. Items whose parent changed are absent from
				// both rank maps, so the parent test alone decides them.
				if (before.Parent != after.Parent || sourceRanks.GetValueOrDefault(key) != targetRanks.GetValueOrDefault(key)) { moved++; status = "moved"; }
				else if (changedTotal > 0) { modified++; status = "modified"; }
				else continue;
			}
			if (items.Count < ItemLimit) items.Add(new DesignItemChange(displayed.Id, displayed.Kind, displayed.Name, status, before?.Location, after?.Location, before?.Position, after?.Position, changedTotal, changes.ToArray()));
		}
		return new(version, added, removed, moved, modified, items.ToArray());
	}
	private static Dictionary<string, int> Rank(Dictionary<string, Item> source, Dictionary<string, Item> other) =>
		source.Values.Where(item => other.TryGetValue(item.Key, out var candidate) && item.Parent == candidate.Parent)
			.GroupBy(item => item.Parent, StringComparer.Ordinal)
			.SelectMany(group => group.OrderBy(item => item.Position).Select((item, rank) => (item.Key, rank)))
			.ToDictionary(entry => entry.Key, entry => entry.rank, StringComparer.Ordinal);
	private static Dictionary<string, Item> Read(ReportDefinition report, CancellationToken cancellation) {
		cancellation.ThrowIfCancellationRequested();
		var root = XElement.Parse(ReportXml.Write(report)); var result = new Dictionary<string, Item>(StringComparer.Ordinal);
		// The root's include filter rejects every child, so it holds only its attributes, $type
		// and text.
		Add(root, "root", "report", "Report", "", null, 1, _ => false);
		var pages = root.Elements("Page").Concat(root.Element("AdditionalPages")?.Elements("Page") ?? []);
		AddPages(pages, false); AddPages(root.Element("SubreportPages")?.Elements("Page") ?? [], true);
		foreach (var section in root.Elements().Where(section => section.Name.LocalName is not ("Page" or "AdditionalPages" or "SubreportPages"))) {
			var name = section.Name.LocalName;
			// These sections become one item with all nested children folded into its fields;
			// other sections get an attribute-only item plus one item per child.
			if (name is "BaseTemplate" or "Excel" or "InvoiceLink" or "GroupLink" or "OutputColumnLayout") Add(section, name, name, name, "$settings", null, 1);
			else {
				if (section.HasAttributes) Add(section, name, name, name, "$settings", null, 1, _ => false);
				foreach (var (child, key, position) in Children(section.Elements())) Add(child, name + "/" + key, Identity(child) ?? position.ToString(System.Globalization.CultureInfo.InvariantCulture), child.Name.LocalName, name, name, position);
			}
		}
		return result;

		void AddPages(IEnumerable<XElement> pages, bool subreports) {
			var kind = subreports ? "SubreportPages" : "Pages";
			foreach (var (page, _, ignored) in Children(pages)) {
				var pageKey = (string?)page.Attribute("id")!; var pageId = "Page/" + pageKey; var pageName = Label(page, pageKey);
				// Object keys use only the object id, so an object moved to another band keeps its
				// key and is reported as moved.
				Add(page, pageId, pageKey, "Page", kind, kind, ignored, child => child.Name != "Band");
				foreach (var (band, ignored2, bandPosition) in Children(page.Elements("Band"))) {
					var bandKey = (string?)band.Attribute("id")!; var bandId = "Band/" + bandKey;
					Add(band, bandId, bandKey, "Band", pageId, pageName, bandPosition, _ => false);
					foreach (var (item, ignored3, itemPosition) in Children(band.Elements())) { var id = (string?)item.Attribute("id")!; Add(item, "Object/" + id, id, "Object", bandId, pageName + " / " + bandKey, itemPosition); }
				}
			}
		}
		void Add(XElement element, string key, string id, string kind, string parent, string? location, int position, Func<XElement, bool>? include = null) {
			cancellation.ThrowIfCancellationRequested();
			var fields = new Dictionary<string, string>(StringComparer.Ordinal); AddFields(element, "", fields, include);
			// Dictionary.Add throws on a repeated key, so ids must be unique within each key
			// prefix.
			result.Add(key, new(key, id, kind, Label(element, id), parent, location, position, fields));
		}
	}
	private static void AddFields(XElement element, string prefix, Dictionary<string, string> fields, Func<XElement, bool>? include = null) {
		foreach (var attribute in element.Attributes()) fields.Add(prefix + "@" + attribute.Name.LocalName, attribute.Value);
		if (prefix.Length == 0) fields.Add("$type", element.Name.LocalName);
		// Resource and Face text is decoded as Base64 and replaced by a lowercase SHA-256 hex
		// digest, so binary content compares as a short hash.
		if (!element.HasElements && element.Value.Length > 0) fields.Add(prefix + (element.Name.LocalName is "Resource" or "Face" ? "sha256" : "value"), element.Name.LocalName is "Resource" or "Face" ? Convert.ToHexString(SHA256.HashData(Convert.FromBase64String(element.Value))).ToLowerInvariant() : element.Value);
		var children = Children(include is null ? element.Elements() : element.Elements().Where(include)).ToArray();
		foreach (var (child, key, _) in children) AddFields(child, prefix + key + "/", fields);
		// Recording child order makes a pure reordering of two or more children show up as a
		// changed field.
		if (children.Length > 1) fields.Add(prefix + "$order", string.Join(", ", children.Select(child => child.Key)));
	}
	private static IEnumerable<(XElement Element, string Key, int Position)> Children(IEnumerable<XElement> elements) {
		var seen = new Dictionary<string, int>(StringComparer.Ordinal); var position = 0;
		foreach (var child in elements) {
			var key = child.Name.LocalName; var identity = Identity(child);
			// Example: two Column children without identity get keys Column and Column#2; one with
			// id "a b" gets Column[a%20b]. Positions start at 1.
			if (identity is not null) key += "[" + Uri.EscapeDataString(identity) + "]";
			var count = seen.GetValueOrDefault(key) + 1; seen[key] = count;
			yield return (child, count == 1 ? key : key + "#" + count.ToString(System.Globalization.CultureInfo.InvariantCulture), ++position);
		}
	}
	private static string? Identity(XElement element) => element.Name.LocalName switch { "Face" => $"{(string?)element.Attribute("family")}:{(string?)element.Attribute("bold")}:{(string?)element.Attribute("italic")}", "Relation" => $"{(string?)element.Attribute("master")}:{(string?)element.Attribute("detail")}", "Excel" => $"{(string?)element.Attribute("source")}:{(string?)element.Attribute("sheet")}", _ => (string?)element.Attribute("id") ?? (string?)element.Attribute("name") ?? (string?)element.Attribute("page") ?? (string?)element.Attribute("column") ?? (string?)element.Attribute("parameter") };
	private static string Label(XElement node, string fallback) => Excerpt((string?)node.Attribute("name") ?? (string?)node.Attribute("label") ?? (string?)node.Attribute("title") ?? (string?)node.Attribute("type") ?? fallback)!;
	/// <summary>
	/// Values over 240 characters are cut to 240, or 239 when that would split a surrogate pair,
	/// then an ellipsis is appended.
	/// </summary>
	private static string? Excerpt(string? value) => value is not null && value.Length > 240 ? value[..(char.IsHighSurrogate(value[239]) ? 239 : ExcerptLength)] + "…" : value;
	private sealed record Item(string Key, string Id, string Kind, string Name, string Parent, string? Location, int Position, Dictionary<string, string> Fields);
}
