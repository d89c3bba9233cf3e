using System;

namespace WebRaporMotoru;

/// <summary>
/// Rapordaki Chart'ların paylaştığı renk paleti. <c>LibraryThemeId</c>/<c>LibraryVersion</c>
/// kütüphanedeki temaya bağlı temalar için Id/Version; null ise tema bu rapora özel.
/// </summary>
public sealed record ReportChartThemeDefinition(
    string Id,
    string Name,
    string[] Colors,
    Guid? LibraryThemeId = null,
    int? LibraryVersion = null);
