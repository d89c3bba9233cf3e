/*
 * Holds report input as named sources of typed columns with string rows, plus string parameters,
 * and reads and writes it as JSON. A document is built from a gallery template or parsed, then
 * either turned into a data context for one report or split by Group into one smaller document per
 * distinct key. Group partitions a main source by key columns, keeps only rows with the same key
 * from matched sources, copies shared sources whole and lifts chosen columns into parameters.
 * Output documents follow the order in which each key first appears in the main source.
 */
namespace WebRaporMotoru;

using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

public sealed record ReportInputDocument(
	Dictionary<string, ReportInputSource> Sources,
	Dictionary<string, string> Parameters)
{
	/// <summary>
	/// Unknown JSON members are rejected, and required constructor parameters and non-nullable
	/// annotations are enforced; null members are left out on write. Web defaults give camelCase
	/// names and case-insensitive reading.
	/// </summary>
	private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
	{
		RespectNullableAnnotations = true,
		RespectRequiredConstructorParameters = true,
		UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
		DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
		WriteIndented = true,
	};

	/// <summary>
	/// The rows of each source go into a new array, but the row arrays inside it are not copied;
	/// the parameter dictionary is a new copy.
	/// </summary>
	public static ReportInputDocument FromTemplate(GalleryTemplate template) => new(
		template.Data.ToDictionary(
			static source => source.Key,
			static source => new ReportInputSource(source.Value.Columns, source.Value.Rows.ToArray())),
		new Dictionary<string, string>(template.Parameters));

	public static ReportInputDocument Parse(string json)
	{
		// A JSON null literal yields null and is reported as empty data; parse errors are
		// rewrapped so callers handle only InvalidDataException.
		try { return JsonSerializer.Deserialize<ReportInputDocument>(json, Options) ?? throw new InvalidDataException("Rapor verisi boş."); }
		catch (JsonException error) { throw new InvalidDataException("Rapor verisi okunamadı: " + error.Message, error); }
	}

	public string ToJson() => JsonSerializer.Serialize(this, Options);

	public ReportDataContext CreateContext(ReportDefinition report) => new(report, Sources.ToDictionary(static source => source.Key, static source => new ReportDataSet(source.Value.Columns, source.Value.Rows)), Parameters);

	public IReadOnlyList<ReportInputGroup> Group(ReportDefinition report, ReportInputGrouping grouping, int limit = 250, CancellationToken cancellation = default)
	{
		cancellation.ThrowIfCancellationRequested();
		// The limit must be 1 to 250, and there must be one to eight group key names with no
		// duplicates under ordinal comparison.
		if (limit is < 1 or > 250 || grouping.GroupBy is not { Length: >= 1 and <= 8 } || grouping.GroupBy.Distinct(StringComparer.Ordinal).Count() != grouping.GroupBy.Length) throw new InvalidDataException("Gruplu çıktı için bir ila sekiz benzersiz anahtar alanı ve geçerli iş sınırı seçin.");
		var reportSources = report.DataSources.Select(static source => source.Id).ToHashSet(StringComparer.Ordinal);
		var main = Source(grouping.Source);
		var positions = Positions(main, grouping.GroupBy);
		var types = positions.Select(index => main.Columns[index].Type).ToArray();
		var shared = grouping.SharedSources ?? Array.Empty<string>();
		var matches = grouping.MatchSources ?? new Dictionary<string, string[]>();
		// Every report data source must appear exactly once across shared, matched and main. With
		// report sources a, b and c, main a, shared [b] and matches {c}, the roster [b, c, a]
		// passes; naming b as both shared and matched fails the distinct check.
		var roster = shared.Concat(matches.Keys).Append(grouping.Source).ToArray();
		if (roster.Distinct(StringComparer.Ordinal).Count() != roster.Length || !reportSources.SetEquals(roster)) throw new InvalidDataException("Gruplu çıktıda raporun diğer her veri kaynağını bir kez eşleştirin veya ortak kaynak olarak belirtin.");
		var sharedSources = shared.ToDictionary(static id => id, Source, StringComparer.Ordinal);
		var parameterPositions = ParameterPositions();
		using var culture = ReportCulture.Use(ReportCulture.Get(report.Culture));
		// Key arrays are compared column by column with each key column's type, inside the report
		// culture set just above. Keys that compare equal land in the same group even if their
		// strings differ.
		var byKey = Comparer<string[]>.Create((left, right) =>
		{
			for (var index = 0; index < types.Length; index++)
			{
				var result = ReportDataContext.Compare(left[index], right[index], types[index]);
				if (result != 0) return result;
			}
			return 0;
		});
		var primary = new SortedDictionary<string[], List<string[]>>(byKey);
		var keys = new List<string[]>();
		foreach (var row in main.Rows)
		{
			cancellation.ThrowIfCancellationRequested();
			var key = Key(main, positions, row);
			if (!grouping.IncludeBlankKeys && key.Any(string.IsNullOrWhiteSpace)) throw new InvalidDataException($"'{grouping.Source}' kaynağında boş grup anahtarı var.");
			// Each new key counts toward the limit, so with limit 250 the 251st distinct key
			// throws. The keys list keeps first-appearance order.
			if (!primary.TryGetValue(key, out var rows)) { if (keys.Count == limit) throw new InvalidDataException($"Gruplu çıktıda en fazla {limit} ek iş üretilebilir."); primary.Add(key, rows = new()); keys.Add(key); }
			rows.Add(row);
		}
		if (keys.Count == 0) throw new InvalidDataException($"'{grouping.Source}' kaynağında gruplu çıktı üretilecek kayıt yok.");
		// Each matched source needs one distinct column per group key, and the column types must
		// equal the key types in order. Rows whose key has no main group are dropped.
		var additional = matches.Select(pair => { var source = Source(pair.Key); if (pair.Value is null || pair.Value.Length != types.Length || pair.Value.Distinct(StringComparer.Ordinal).Count() != types.Length) throw new InvalidDataException("'" + pair.Key + "' kaynağında her anahtar için bir eşleşme alanı seçin."); var matchPositions = Positions(source, pair.Value); if (!matchPositions.Select(index => source.Columns[index].Type).SequenceEqual(types)) throw new InvalidDataException("'" + pair.Key + "' eşleşme alanlarının türleri grup anahtarıyla aynı olmalı."); var rows = new SortedDictionary<string[], List<string[]>>(byKey); foreach (var row in source.Rows) { cancellation.ThrowIfCancellationRequested(); var key = Key(source, matchPositions, row); if (primary.ContainsKey(key)) { if (!rows.TryGetValue(key, out var list)) rows.Add(key, list = new()); list.Add(row); } } return (pair.Key, source, rows); }).ToArray();
		var output = new List<ReportInputGroup>(keys.Count);
		foreach (var key in keys)
		{
			cancellation.ThrowIfCancellationRequested();
			var rows = primary[key];
			// The with expression keeps the main source's columns and replaces only its rows with
			// this group's rows.
			var sources = new Dictionary<string, ReportInputSource>(sharedSources, StringComparer.Ordinal) { [grouping.Source] = main with { Rows = rows.ToArray() } };
			// A matched source with no rows for this key still appears, with an empty row array.
			foreach (var item in additional) sources.Add(item.Item1, item.Item2 with { Rows = item.Item3.GetValueOrDefault(key)?.ToArray() ?? Array.Empty<string[]>() });
			var parameters = new Dictionary<string, string>(Parameters, StringComparer.Ordinal);
			foreach (var (name, index) in parameterPositions)
			{
				// rows[0] always exists because a group is only created when its first row is
				// added. The value must compare equal across every row of the group.
				var firstValue = rows[0][index];
				if (rows.Any(row => ReportDataContext.Compare(row[index], firstValue, main.Columns[index].Type) != 0)) throw new InvalidDataException($"'{name}' parametresine ayrılan '{main.Columns[index].Name}' alanı aynı grup içinde değişiyor.");
				parameters[name] = firstValue;
			}
			// Each result maps the group key names to this key's values, carries the new document
			// and records its main row count.
			output.Add(new(grouping.GroupBy.Select((name, index) => (name, index)).ToDictionary(item => item.name, item => key[item.index], StringComparer.Ordinal), new ReportInputDocument(sources, parameters), rows.Count));
		}
		return output;
		ReportInputSource Source(string id)
		{
			// The id must be one of the report's data sources and must also be present in this
			// input.
			if (!reportSources.Contains(id) || !Sources.TryGetValue(id, out var source)) throw new InvalidDataException($"'{id}' rapor veri kaynağı gruplu çıktı girdisinde bulunamadı.");
			return source;
		}
		(string Name, int Column)[] ParameterPositions()
		{
			if (grouping.ParameterColumns is not { Count: > 0 }) return Array.Empty<(string, int)>();
			var definitions = report.Parameters.ToDictionary(static parameter => parameter.Name, StringComparer.Ordinal);
			return grouping.ParameterColumns.Select(pair =>
			{
				if (!definitions.TryGetValue(pair.Key, out var definition)) throw new InvalidDataException("'" + pair.Key + "' gruplu çıktı şablonunda tanımlı bir parametre değil.");
				var column = Positions(main, new[] { pair.Value })[0];
				var type = main.Columns[column].Type;
				// Types must match exactly, except that a DateTime column may feed a Date
				// parameter.
				if (type != definition.Type && (type != ReportValueType.DateTime || definition.Type != ReportValueType.Date)) throw new InvalidDataException("'" + pair.Key + "' parametresinin türü eşlendiği alanla uyuşmuyor.");
				return (pair.Key, column);
			}).ToArray();
		}
	}

	private static int[] Positions(ReportInputSource source, string[] columns) => columns.Select(name =>
	{
		// Binary columns are skipped, so they can never serve as key or parameter columns.
		var index = Array.FindIndex(source.Columns, column => column.Name == name && !column.Binary);
		if (index < 0) throw new InvalidDataException("'" + name + "' gruplu çıktı için geçerli bir girdi alanı değil." );
		return index;
	}).ToArray();

	/// <summary>
	/// A row whose length differs from the column count is rejected rather than indexed.
	/// </summary>
	private static string[] Key(ReportInputSource source, int[] positions, string[] row) => row.Length == source.Columns.Length ? positions.Select(index => row[index]).ToArray() : throw new InvalidDataException("Gruplu çıktı girdisinde sütun sayısıyla uyuşmayan veri satırı var.");
}

public sealed record ReportInputGrouping(
	string Source,
	string[] GroupBy,
	Dictionary<string, string[]>? MatchSources = null,
	string[]? SharedSources = null,
	Dictionary<string, string>? ParameterColumns = null,
	bool IncludeBlankKeys = false);
