global using System;
global using System.Collections;
global using System.Collections.Generic;
global using System.Globalization;
global using System.Linq;
global using System.Reflection;

namespace WebRaporMotoru;

/// <summary>
/// Web rapor motoru tarafından kullanılan expression fonksiyon adlarını listeler.
/// </summary>
public static class ReportExpressionCatalog
{
    /// <summary>
    /// Evaluated on every access, so callers always see whatever CallNames currently returns.
    /// </summary>
    public static IReadOnlyList<string> Functions => ReportExpressions.CallNames;
}
