/*
 * Records one formula evaluation step with its expression, value, type and state.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WebRaporMotoru;

public sealed record ReportFormulaStep(string Expression, string Value, ReportValueType? Type, string State, int Position = 0);
