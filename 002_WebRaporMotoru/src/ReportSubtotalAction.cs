namespace WebRaporMotoru;

/// <summary>Describes an interactive subtotal area by its identifier, position and size.</summary>
public sealed record ReportSubtotalAction(int Id, decimal X, decimal Y, decimal Width, decimal Height);
