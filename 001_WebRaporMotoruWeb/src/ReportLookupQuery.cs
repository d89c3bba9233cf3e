/*
 * Wraps a prepared report query in SQL that lists lookup choices for a parameter. Choices groups
 * the source rows by value into the LookupChoices CTE. Page adds searching and row-number paging
 * on top of it, while Selected fetches the labels of given values. Both copy the source
 * parameters, append their own through Add, and finish in WithParameters, which swaps in the new
 * SQL and a fixed four-column output.
 */
namespace WebRaporMotoru.Web;

internal static class ReportLookupQuery
{
    /// <summary>
    /// Search must not be null, and an empty string means no filter. The provider only picks cast
    /// types, and any value other than "sqlserver" uses "text".
    /// </summary>
    internal static PreparedQuery Page(
        PreparedQuery source, ReportParameterLookup lookup, string search, int start, int pageSize, string provider = "sqlserver")
    {
        var parameters = new List<QueryParameter>(source.Parameters);
        var filter = "";
        if (search.Length > 0)
        {
            // "~" is doubled first so that the escapes added next are not escaped again. For
            // example, "50%_a" becomes the pattern "%50~%~_a%".
            var escaped = search.Replace("~", "~~", StringComparison.Ordinal)
                .Replace("%", "~%", StringComparison.Ordinal)
                .Replace("_", "~_", StringComparison.Ordinal)
                .Replace("[", "~[", StringComparison.Ordinal);
            var searchName = Add(source, parameters, "@_lookupSearch", $"%{escaped}%", "text");
            var valueFormat = provider == "sqlserver" ? "nvarchar(32)" : "text";
            // Labels match without regard to case through LOWER, while the value is cast to text
            // and matched as written.
            filter = "WHERE LOWER(LookupLabel) LIKE LOWER(" + searchName + ") ESCAPE '~'\n" +
                "   OR CAST(LookupValue AS " + valueFormat + ") LIKE " + searchName + " ESCAPE '~'";
        }
        var startName = Add(source, parameters, "@_lookupStart", start, "integer");
        // The window covers row numbers start+1 to start+pageSize+1, one row more than a page. For
        // example, start 20 and pageSize 10 return rows 21 to 31, and the extra row shows whether
        // another page follows.
        var endName = Add(source, parameters, "@_lookupEnd", start + pageSize + 1, "integer");
        var sql = Choices(source, lookup, "", provider) + ",\nLookupPage AS (\n" +
            "    SELECT LookupValue, LookupLabel, LookupLastLabel, LookupNullLabels,\n" +
            "           ROW_NUMBER() OVER (ORDER BY LookupValue) AS LookupRowNumber\n" +
            "    FROM LookupChoices\n" +
            $"    {filter}\n" +
            ")\n" +
            "SELECT LookupValue, LookupLabel, LookupLastLabel, LookupNullLabels\n" +
            "FROM LookupPage\n" +
            $"WHERE LookupRowNumber > {startName} AND LookupRowNumber <= {endName}\n" +
            "ORDER BY LookupRowNumber;";
        return WithParameters(source, sql, parameters);
    }
    /// <summary>
    /// The values filter runs on the source rows before grouping, so the result holds only choices
    /// for the given values.
    /// </summary>
    internal static PreparedQuery Selected(PreparedQuery source, ReportParameterLookup lookup, int[] values, string provider = "sqlserver")
    {
        var parameters = new List<QueryParameter>(source.Parameters);
        var names = new string[values.Length];
        // Each value gets its own integer parameter, which counts toward the 2100 limit in
        // WithParameters.
        for (var index = 0; index < values.Length; index++)
            names[index] = Add(source, parameters, $"@_lookupChoice{index}", values[index], "integer");
        var sql = Choices(source, lookup,
            $"WHERE src.{QueryCompiler.Quote(lookup.ValueColumn, provider)} IN ({string.Join(", ", names)})", provider)
            + "\nSELECT LookupValue, LookupLabel, LookupLastLabel, LookupNullLabels\nFROM LookupChoices\nORDER BY LookupValue;";
        return WithParameters(source, sql, parameters);
    }
    /// <summary>
    /// Returns the two CTEs ending at ")", so callers must add either ",\n" and another CTE or a
    /// final SELECT.
    /// </summary>
    private static string Choices(PreparedQuery source, ReportParameterLookup lookup, string filter, string provider)
    {
        var textType = provider == "sqlserver" ? "nvarchar(4000)" : "text";
        var label = $"CAST(src.{QueryCompiler.Quote(lookup.LabelColumn, provider)} AS {textType})";
        var value = $"src.{QueryCompiler.Quote(lookup.ValueColumn, provider)}";
        // Trailing whitespace and semicolons are removed so the source query can sit inside the
        // CTE. Per value, LookupLabel is the smallest label and LookupLastLabel the largest, and
        // LookupNullLabels counts null labels. For value 7 with labels "A", null and "B", that
        // gives A, B and 1.
        return "WITH LookupSource AS (\n" + $"    {source.Sql.TrimEnd().TrimEnd(';')}\n" + "),\n" +
            "LookupChoices AS (\n" + $"    SELECT {value} AS LookupValue, MIN({label}) AS LookupLabel,\n" +
            $"           MAX({label}) AS LookupLastLabel, COUNT(*) - COUNT({label}) AS LookupNullLabels\n    FROM LookupSource AS src\n    {filter}\n    GROUP BY {value}\n)";
    }
    private static PreparedQuery WithParameters(PreparedQuery source, string sql, List<QueryParameter> parameters)
    {
        // The limit counts the source query's parameters as well as the added ones.
        if (parameters.Count > 2_100) throw new QueryInputException("Seçenek sorgusunda en fazla 2100 SQL Server parametresi kullanılabilir. Seçimleri azaltın.");
        return source with
        {
            Sql = sql, Parameters = parameters,
            OutputColumns = [new("LookupValue", "integer"), new("LookupLabel", "text"), new("LookupLastLabel", "text"), new("LookupNullLabels", "integer")]
        };
    }
    /// <summary>
    /// In positional mode the parameter is stored unnamed and referenced as $n, where n is its
    /// 1-based position in the list. With two source parameters, the first Add returns "$3", so
    /// parameters must only be appended.
    /// </summary>
    private static string Add(PreparedQuery source, List<QueryParameter> parameters, string name, object value, string type)
    {
        parameters.Add(new(source.Positional ? "" : name, value, type));
        return source.Positional ? $"${parameters.Count}" : name;
    }
}
