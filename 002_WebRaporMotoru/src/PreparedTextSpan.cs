/*
 * Immutable styled text run at horizontal offset X, optionally underlined, struck or linked.
 */
namespace WebRaporMotoru;

public sealed record PreparedTextSpan(
    string Text,
    decimal X,
    decimal FontSizePt,
    bool Bold,
    bool Italic,
    string Color,
    bool Underline = false,
    string? Link = null,
    bool Strike = false);
