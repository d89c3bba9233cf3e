namespace WebRaporMotoru;

/// <summary>Dört kenar için boşluk değerleri.</summary>
public sealed record ReportInsets(
    decimal Left = 0m,
    decimal Top = 0m,
    decimal Right = 0m,
    decimal Bottom = 0m);

/// <summary>Bir çizgi sınırının veya ayırıcının rengi ve milimetredeki genişliği.</summary>
public sealed record ReportStroke(
    string Color = "#000000",
    decimal Width = 0.2m);
