/*
 * Checks how a changed saved query affects the reports in a package draft, and turns declared
 * query parameters plus request values into SQL parameters. QueryImpact.Review reads the draft's
 * report XML and collects the data sources and parameter lookups tied to the query, with any
 * binding problems. QueryInputBindings validates the definitions once in its constructor. Bind,
 * BindList and BindPositional then record each used input in Inputs and, when a request was given,
 * append typed values to Parameters. Integer lists are expanded into one SQL parameter per
 * element, plus a marker parameter.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace WebRaporMotoru.Web;

sealed record QueryImpact(
    Guid ReportId,
    string Title,
    string[] Sources,
    string[] Problems)
{
    /// <summary>
    /// Returns null when nothing in the draft uses the query. Otherwise it lists every affected
    /// source (label, or id if there is none) and lookup parameter, together with the problems
    /// found. Sources bound to a shared dataset are left out.
    /// </summary>
    internal static QueryImpact? Review(
        PackageDraft draft,
        Guid queryId,
        QueryDesign design,
        IReadOnlyList<QueryResultColumn> columns)
    {
        ReportDefinition definition = ReportXml.Read(draft.Xml);
        ReportDataSource[] sources = definition.DataSources.Where(
            source => source.SavedQueryId == queryId && source.SharedDataset is null).ToArray();
        ReportParameterDefinition[] parameters = definition.Parameters.Where(
            parameter => parameter.Lookup?.SavedQueryId == queryId).ToArray();
        if (sources.Length == 0 && parameters.Length == 0)
        {
            return null;
        }

        List<string> problems = [];
        var published = new PublishedQuery(design, columns);
        foreach (ReportDataSource source in sources)
        {
            try
            {
                // A mismatch surfaces as an InvalidDataException. Catching it per source records
                // one problem line and still checks the remaining sources.
                DesignerDataLoader.CheckSourceBindings(definition, source, published);
            }
            catch (InvalidDataException error)
            {
                problems.Add((source.Label ?? source.Id) + " — " + error.Message);
            }
        }

        foreach (ReportParameterDefinition parameter in parameters)
        {
            ReportParameterLookup? lookup = parameter.Lookup;
            // The filter above guarantees Lookup is non-null here. Distinct keeps a lookup whose
            // value and label columns are the same from being checked twice. The name must match
            // exactly one result column; both a missing and a duplicated column are problems.
            foreach (string name in new[] { lookup!.ValueColumn, lookup.LabelColumn }.Distinct(StringComparer.Ordinal))
            {
                if (columns.Count(column => column.Name == name) != 1)
                {
                    problems.Add(parameter.Name + " seçenekleri — '" + name + "' kolonu bulunamadı veya tekrar ediyor.");
                }
            }
        }

        return new QueryImpact(
            draft.Id,
            draft.Title,
            sources.Select(source => source.Label ?? source.Id)
                .Concat(parameters.Select(parameter => parameter.Name))
                .ToArray(),
            problems.ToArray());
    }
}

/// <summary>
/// Optional is left out of the JSON when it is false.
/// </summary>
sealed record QueryInputDefinition(
    string Name,
    string Type,
    string? Label = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool Optional = false);
sealed record QueryInputValues(
    int? SiparisId,
    Dictionary<string, JsonElement>? Parameters = null);
sealed class QueryInputException(string message) : QueryDesignException(message);

sealed class QueryInputBindings
{
    /// <summary>
    /// Request values keyed case-insensitively; stays null when the request carries no Parameters
    /// map.
    /// </summary>
    private readonly Dictionary<string, JsonElement>? _values;
    private readonly QueryInputValues? _request;
    /// <summary>
    /// SiparisId is predefined as an integer so queries can use it undeclared. While it stays here,
    /// a definition named SiparisId fails TryAdd below as a duplicate.
    /// </summary>
    private readonly Dictionary<string, QueryInputDefinition> _defined =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["SiparisId"] = new("SiparisId", "integer"),
        };
    /// <summary>
    /// Names already bound, so a parameter referenced several times in the SQL adds only one input
    /// and one value.
    /// </summary>
    private readonly HashSet<string> _used =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Per-element parameter names for each bound integer list.
    /// </summary>
    private readonly Dictionary<string, string[]> _lists =
        new(StringComparer.OrdinalIgnoreCase);

    public List<QueryInputDefinition> Inputs { get; } = [];
    public List<QueryParameter> Parameters { get; } = [];

    public QueryInputBindings(
        QueryInputDefinition[]? definitions,
        QueryInputValues? request = null,
        bool allowOrderDefinition = false)
    {
        _request = request;
        // The limit counts supplied definitions only; the predefined SiparisId is not included.
        if (definitions is not null && definitions.Length > 24)
        {
            throw new QueryDesignException("En fazla 24 sorgu parametresi tanımlayın.");
        }
        if (allowOrderDefinition)
        {
            _defined.Remove("SiparisId");
        }

        foreach (QueryInputDefinition definition in definitions ?? [])
        {
            // TryAdd comes last so only definitions that pass every other check are stored. Names
            // matching Filtre plus digits are refused in any letter case. The label is stored
            // trimmed.
            bool invalid = definition is null
                || definition.Name is not { Length: > 0 and <= 64 }
                || !Regex.IsMatch(definition.Name, @"\A[A-Za-z][A-Za-z0-9_]*\z", RegexOptions.CultureInvariant)
                || Regex.IsMatch(definition.Name, @"\AFiltre[0-9]+\z", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)
                || definition.Name.Equals("SiparisId", StringComparison.OrdinalIgnoreCase)
                    && definition.Type != "integer"
                || definition.Type is not ("integer" or "integer-list" or "date" or "text")
                || definition.Label?.Length > 80
                || definition.Label?.Any(char.IsControl) == true
                || !_defined.TryAdd(definition.Name, definition with { Label = definition.Label?.Trim() });
            if (invalid)
            {
                throw new QueryDesignException(
                    "Parametre adları benzersiz olmalı ve harfle başlamalı. Tamsayı, tarih veya metin türünü seçin.");
            }
            // An optional date is refused even though Read could return DBNull for it.
            if (definition!.Optional && definition.Type == "date")
            {
                throw new QueryDesignException("Tarih parametresi için zorunlu değer tanımlayın.");
            }
        }

        if (request?.Parameters is { } suppliedValues)
        {
            _values = new(StringComparer.OrdinalIgnoreCase);
            foreach ((string name, JsonElement value) in suppliedValues)
            {
                // Keys must name a defined parameter and may appear only once ignoring case;
                // sending both "siparisid" and "SiparisId" fails on the second.
                if (!_defined.ContainsKey(name) || !_values.TryAdd(name, value))
                {
                    throw new QueryInputException($"Geçersiz veya tekrarlanan parametre: {name}.");
                }
            }
        }
    }

    public bool IsList(string name)
        => _defined.TryGetValue(name, out QueryInputDefinition? definition)
            && definition.Type == "integer-list";
    public bool IsOptional(string name)
        => _defined.TryGetValue(name, out QueryInputDefinition? definition)
            && definition.Optional;

    /// <summary>
    /// Unlike Bind, this adds an input and an unnamed value on every call. The name must already be
    /// defined, since the indexer throws otherwise. An empty optional list becomes DBNull.
    /// </summary>
    public void BindPositional(string name)
    {
        QueryInputDefinition definition = _defined[name]!;
        Inputs.Add(definition);
        if (_request is not null)
        {
            object? value = Read(definition);
            if (definition.Type == "integer-list" && value is int[] listed && listed.Length == 0)
            {
                value = DBNull.Value;
            }
            Parameters.Add(new("", value, definition.Type));
        }
    }

    public IReadOnlyList<string> BindList(string name)
    {
        string scalar = Bind(name, true);
        // Without a request, or for a non-list type, nothing is stored in _lists, so the single
        // @name is returned.
        return _lists.GetValueOrDefault(name) ?? [scalar];
    }

    public string Bind(string name, bool allowList = false)
    {
        if (!_defined.TryGetValue(name, out QueryInputDefinition? definition))
        {
            throw new QueryDesignException($"@{name} parametresini sorguda tanımlayın.");
        }
        if (definition.Type == "integer-list" && !allowList)
        {
            throw new QueryDesignException(
                $"@{name} tamsayı listesini IN (@{name}) veya IS NULL koşulunda kullanın.");
        }
        // Uses the declared spelling of the name rather than the caller's casing.
        string parameter = "@" + definition.Name;
        if (_used.Add(definition.Name))
        {
            Inputs.Add(definition);
            if (_request is not null)
            {
                object? value = Read(definition);
                if (definition.Type == "integer-list")
                {
                    int[] numbers = value as int[] ?? [];
                    // Inputs.Count already includes this input, so each list gets its own prefix.
                    // For example, a third input with values [5, 7] yields @_list3_0 and
                    // @_list3_1.
                    string[] names = numbers.Select((_, index) => FormattableString.Invariant(
                        $"@_list{Inputs.Count}_{index}")).ToArray();
                    _lists.Add(definition.Name, names.Length == 0 ? [parameter] : names);
                    // The @name marker holds 1, or DBNull for an empty list, so an IS NULL test
                    // can detect an empty selection.
                    Parameters.Add(new(parameter, numbers.Length == 0 ? DBNull.Value : 1, "integer"));
                    Parameters.AddRange(numbers.Select((number, index) => new QueryParameter(names[index], number, "integer")));
                }
                else
                {
                    Parameters.Add(new(parameter, value, definition.Type));
                }
                // Checked after every newly bound input against SQL Server's per-query parameter
                // limit.
                if (Parameters.Count > 2_100)
                {
                    throw new QueryInputException("SQL Server sorgusunda en fazla 2100 parametre kullanılabilir.");
                }
            }
        }
        return parameter;
    }

    private object? Read(QueryInputDefinition definition)
    {
        // The request's dedicated SiparisId field takes precedence over any SiparisId entry in
        // Parameters.
        if (definition.Name.Equals("SiparisId", StringComparison.OrdinalIgnoreCase)
            && _request?.SiparisId is int orderId)
        {
            return orderId;
        }
        string label = string.IsNullOrEmpty(definition.Label) ? definition.Name : definition.Label;
        // A missing value and a JSON null are treated alike: DBNull when optional, otherwise an
        // error naming the label.
        if (_values is null || !_values.TryGetValue(definition.Name, out JsonElement value)
            || value.ValueKind == JsonValueKind.Null)
        {
            if (definition.Optional)
            {
                return DBNull.Value;
            }
            throw new QueryInputException($"{label} için bir değer girin.");
        }
        // The length guard lets over-long whitespace fall through to the switch, which rejects it.
        if (definition is { Optional: true, Type: "text" }
            && value.ValueKind == JsonValueKind.String
            && value.GetString() is { Length: <= 512 } optionalText
            && string.IsNullOrWhiteSpace(optionalText))
        {
            return DBNull.Value;
        }
        if (definition.Type == "integer-list" && value.ValueKind == JsonValueKind.Array)
        {
            // 2099 leaves room for the marker parameter within the 2100 limit. The HashSet drops
            // repeats, so [3, 3, 4] binds two values.
            if (value.GetArrayLength() > 2_099)
            {
                throw new QueryInputException($"{label} için en fazla 2099 tamsayı girin.");
            }
            var numbers = new HashSet<int>();
            foreach (JsonElement item in value.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Number || !item.TryGetInt32(out int number))
                {
                    throw new QueryInputException($"{label} için geçerli bir tamsayı listesi girin.");
                }
                numbers.Add(number);
            }
            // An empty optional list is returned as an empty array, which Bind turns into a DBNull
            // marker.
            if (numbers.Count == 0 && !definition.Optional)
            {
                throw new QueryInputException($"{label} için bir değer girin.");
            }
            return numbers.ToArray();
        }

        // Types must match exactly. For example, an integer sent as the string "5", a list sent as
        // something other than an array, or a date not in yyyy-MM-dd all yield null and are
        // rejected.
        object? parsed = definition.Type switch
        {
            "integer" when value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out int number) => number,
            "date" when value.ValueKind == JsonValueKind.String
                && DateOnly.TryParseExact(
                    value.GetString(),
                    "yyyy-MM-dd",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out DateOnly date) => date,
            "text" when value.ValueKind == JsonValueKind.String
                && value.GetString() is { Length: > 0 and <= 512 } text
                && !string.IsNullOrWhiteSpace(text)
                && !text.Any(char.IsControl) => text,
            _ => null,
        };
        if (parsed is null)
        {
            throw new QueryInputException(
                $"{label} için geçerli bir {TypeLabel(definition.Type)} girin.");
        }
        return parsed;
    }

    /// <summary>
    /// The fallback branch covers "text", the only type left once definitions are validated.
    /// </summary>
    private static string TypeLabel(string type) => type switch
    {
        "date" => "tarih (YYYY-AA-GG)",
        "integer" => "tamsayı",
        "integer-list" => "tamsayı listesi",
        _ => "metin (en fazla 512 karakter)",
    };
}
