/*
 * Turns a saved filter profile into JSON values for report parameters. Resolve looks up each
 * profile key's parameter definition and passes it to ResolveValue, which either computes a date
 * from a relative rule against the supplied today or checks the raw string against the parameter's
 * input type. Every rejected value ends in InvalidDataException.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WebRaporMotoru;

public static class ReportFilters
{
    public static Dictionary<string, JsonElement> Resolve(
        ReportDefinition report, ReportFilterProfile profile, DateOnly today
    )
    {
        // Keys are matched case-sensitively here, so a profile key with no parameter of exactly
        // that name makes the indexer throw KeyNotFoundException.
        var parameters = report.Parameters.ToDictionary(parameter => parameter.Name, StringComparer.Ordinal);
        // The result ignores key case, so two profile keys that differ only in case throw a
        // duplicate-key error.
        return profile.Values.ToDictionary(pair => pair.Key, pair =>
                JsonSerializer.SerializeToElement(
                    ResolveValue(parameters[pair.Key], pair.Value, today)
                ), StringComparer.OrdinalIgnoreCase
        );
    }

    internal static object ResolveValue(ReportParameterDefinition parameter, ReportFilterValue filter, DateOnly today)
    {
        if (filter.DateRule is { } dateRule)
        {
            // A rule is accepted only for a Date parameter with no literal value and a defined
            // enum member.
            if (parameter.Type != ReportValueType.Date || filter.Value is not null ||
                !Enum.IsDefined(dateRule)) throw new InvalidDataException(
                    $"{parameter.Name} için geçerli bir tarih kuralı seçin."
                );
            var resolvedDate = dateRule switch
            {
                ReportDateRule.MonthStart => new DateOnly(today.Year, today.Month, 1),
                ReportDateRule.MonthEnd => new DateOnly(
                    today.Year, today.Month, DateTime.DaysInMonth(today.Year, today.Month)
                ),
                ReportDateRule.Last7DaysStart => today.AddDays(-6),
                ReportDateRule.Last30DaysStart => today.AddDays(-29),
                _ => today
            };
            return resolvedDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
        var value = filter.Value;
        // An explicit InputType wins; an unknown Type gives an empty string, which matches no
        // branch and reaches the final throw.
        var inputType = parameter.InputType ?? (parameter.Type switch
        {
            ReportValueType.Number => "integer",
            ReportValueType.Date => "date",
            ReportValueType.Text => "text",
            _ => ""
        });
        // Only these two names must be strictly positive.
        var positive = parameter.Name.Equals("CariId", StringComparison.OrdinalIgnoreCase) ||
                       parameter.Name.Equals("SiparisId", StringComparison.OrdinalIgnoreCase);
        if (inputType == "integer" && int.TryParse(
            value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var number
        ) && (!positive || number > 0))
        {
            // The return value of Normalize is ignored here, and the parsed int is returned.
            ReportParameterNumbers.Normalize(parameter, value!);
            return number;
        }
        if (inputType == "decimal" && value is not null)
            return ReportParameterNumbers.Normalize(parameter, value);
        if (inputType == "date" && DateOnly.TryParseExact(
            value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _
        )) return value!;
        // Text must be 1 to 512 characters, not all whitespace, and contain no control characters.
        if (inputType == "text" && value is { Length: > 0 and <= 512 } &&
            !string.IsNullOrWhiteSpace(value) && !value.Any(char.IsControl)) return value;
        if (inputType == "integer-list" && value is { Length: > 0 and <= 24000 })
        {
            try
            {
                var values = JsonSerializer.Deserialize<int[]>(value);
                // At most 2099 ids, non-empty when the parameter is required, and all positive for
                // CariIds. Duplicates are dropped, and a JSON null falls through to the final
                // throw.
                if (values is not null && values.Length <= 2099 && (!parameter.Required || values.Length > 0) &&
                    (!parameter.Name.Equals("CariIds", StringComparison.OrdinalIgnoreCase) ||
                     values.All(id => id > 0))) return values.Distinct().ToArray();
            }
            catch (JsonException exception)
            {
                throw new InvalidDataException(
                    $"{parameter.Name} filtresi için geçerli bir tamsayı listesi girin.", exception
                );
            }
        }
        throw new InvalidDataException(
            $"{parameter.Name} filtresinin değeri parametre türüyle uyuşmuyor."
        );
    }
}
