/*
 * Validates number parameters and puts them in one canonical form. Parse reads a value as a
 * decimal when InputType is "decimal" and as an int otherwise. Normalize runs each value and both
 * bounds through Parse, checks the range and returns invariant text. Validate checks a definition
 * once: defaults and bounds are allowed only on Number parameters, the minimum must not exceed the
 * maximum, and the default must itself pass Normalize.
 */
using System.Globalization;

namespace WebRaporMotoru;

/// <summary>Rapor ve çizelge parametrelerinde ortak sayı doğrulaması ve kanonik biçimi.</summary>
public static class ReportParameterNumbers
{
    /// <summary>
    /// True only for Number parameters that have an integer or decimal input type, a default or a
    /// bound. A Number parameter with none of these is left without rules.
    /// </summary>
    public static bool UsesRules(ReportParameterDefinition parameter) =>
        parameter.Type == ReportValueType.Number &&
        (parameter.InputType is "integer" or "decimal" ||
         parameter.DefaultValue != null || parameter.Minimum != null || parameter.Maximum != null);

    /// <summary>Sayıyı doğrular, aralığı denetler ve tek invariant biçime indirir.</summary>
    public static string Normalize(ReportParameterDefinition parameter, string value)
    {
        // Bounds are parsed with the same rules as the value on each call, so a bound like "2.5"
        // on an integer parameter fails with the integer error.
        var number = Parse(parameter, value);
        var label = parameter.Label ?? parameter.Name;
        // && binds tighter than ||, so each bound is checked only when it is set. With Minimum "1"
        // and Maximum "10", the value "12" throws and "5" passes.
        if (parameter.Minimum != null && number < Parse(parameter, parameter.Minimum) ||
            parameter.Maximum != null && number > Parse(parameter, parameter.Maximum))
            throw new InvalidDataException($"{label} belirtilen aralıkta olmalı ({parameter.Minimum ?? "alt sınır yok"} – {parameter.Maximum ?? "üst sınır yok"}).");
        // Parsing gives the canonical form: on an integer parameter "007" parses to 7 and comes
        // back as "7".
        return number.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>Parametrenin varsayılan değerini ve sınırlarını doğrular.</summary>
    internal static void Validate(ReportParameterDefinition parameter)
    {
        // With no default and no bounds there is nothing to check, whatever the parameter type.
        if (parameter.DefaultValue == null && parameter.Minimum == null && parameter.Maximum == null) return;
        if (parameter.Type != ReportValueType.Number)
            throw new InvalidDataException(parameter.Name + " için varsayılan ve sınır değerleri yalnızca sayısal parametrelerde kullanılabilir.");
        decimal? minimum = parameter.Minimum == null ? null : Parse(parameter, parameter.Minimum);
        decimal? maximum = parameter.Maximum == null ? null : Parse(parameter, parameter.Maximum);
        // The lifted comparison is false when either side is null, so a single bound always passes
        // this step.
        if (minimum > maximum)
            throw new InvalidDataException((parameter.Label ?? parameter.Name) + " alt sınırı üst sınırdan büyük olamaz.");
        // The default must parse and fall in range; the normalized text is discarded.
        if (parameter.DefaultValue != null) Normalize(parameter, parameter.DefaultValue);
    }

    private static decimal Parse(ReportParameterDefinition parameter, string value)
    {
        if (parameter.InputType == "decimal")
        {
            // Inputs longer than 64 characters are rejected without parsing.
            if (value.Length <= 64)
            {
                // A comma is treated as the decimal point, so "3,75" reads as 3.75. "1.234,5"
                // becomes "1.234.5", which fails because thousands separators are not allowed.
                var invariant = value.Replace(',', '.');
                // This gate rejects whitespace, exponents and grouping. The final value comes from
                // ReportNumber.Parse, and a result that is not a decimal falls through to the
                // error.
                if (decimal.TryParse(invariant,
                    NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture,
                    out _) && ReportNumber.Parse(invariant) is decimal number) return number;
            }
            throw new InvalidDataException((parameter.Label ?? parameter.Name) + " için geçerli bir ondalık sayı girin.");
        }
        // Every other input type, null included, parses as an int and widens to decimal. Decimal
        // points, whitespace and values outside the int range fail.
        if (int.TryParse(value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var wholeNumber)) return wholeNumber;
        throw new InvalidDataException((parameter.Label ?? parameter.Name) + " için geçerli bir tamsayı girin.");
    }
}
