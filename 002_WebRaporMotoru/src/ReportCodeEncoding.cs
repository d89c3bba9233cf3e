using System.Globalization;
using System.Text;
using System.Xml.Linq;
using ZXing;
using ZXing.Aztec;
using ZXing.Datamatrix;
using ZXing.Datamatrix.Encoder;
using ZXing.OneD;
using ZXing.PDF417;
using ZXing.QrCode;

namespace WebRaporMotoru;

/// <summary>
/// Turns a code value into a module grid (PreparedCode) and draws it as SVG. Path holds the dark
/// modules in module units, quiet zone included: linear codes are one row whose bars the drawing
/// stretches to the bar height, two-dimensional codes keep square modules.
/// </summary>
internal static class ReportCodeEncoding
{
    private static readonly XNamespace Svg = "http://www.w3.org/2000/svg";
    /// <summary>Narrowest module a scanner reads reliably, in millimetres.</summary>
    private const decimal LinearModule = 0.19m, MatrixModule = 0.25m;
    /// <summary>GS1-128 carries at most 48 data characters; 1558 is the largest Data Matrix data capacity.</summary>
    private const int Gs1128Limit = 48, Gs1DataMatrixLimit = 1558;
    private const char Fnc1 = '\u00f1';

    /// <summary>
    /// Values a symbology cannot hold (a character outside its set, content past its capacity)
    /// give null, so the object keeps only its frame. Check digits and GS1 fields that break their
    /// rules stop the report with their own message.
    /// </summary>
    internal static PreparedCode? Encode(ReportCodeType type, string value)
    {
        try
        {
            switch (type)
            {
                case ReportCodeType.Qr:
                    byte[] bytes = Encoding.UTF8.GetBytes(value);
                    // The project's encoder covers versions 1–9 at level L; longer content goes to ZXing.
                    if (QrCodeEncoding.Version(bytes) >= 0)
                    {
                        bool[,] modules = QrCodeEncoding.Matrix(bytes);
                        return Grid(modules.GetLength(1), modules.GetLength(0), (x, y) => modules[y, x], 4, value);
                    }
                    return Matrix(new QRCodeWriter().encode(value, BarcodeFormat.QR_CODE, 0, 0, Hints((EncodeHintType.ERROR_CORRECTION, ZXing.QrCode.Internal.ErrorCorrectionLevel.L))), 4, value);
                case ReportCodeType.DataMatrix:
                    // Text outside Latin-1 needs the compact encoder, which adds the UTF-8 ECI.
                    return Matrix(new DataMatrixWriter().encode(value, BarcodeFormat.DATA_MATRIX, 0, 0, value.Any(character => character > 'ÿ')
                        ? Hints((EncodeHintType.DATA_MATRIX_SHAPE, SymbolShapeHint.FORCE_SQUARE), (EncodeHintType.DATA_MATRIX_COMPACT, true))
                        : Hints((EncodeHintType.DATA_MATRIX_SHAPE, SymbolShapeHint.FORCE_SQUARE))), 1, value);
                case ReportCodeType.Pdf417:
                    return Matrix(new PDF417Writer().encode(value, BarcodeFormat.PDF_417, 0, 0, Hints()), 2, value);
                case ReportCodeType.Aztec:
                    return Matrix(new AztecWriter().encode(value, BarcodeFormat.AZTEC, 0, 0, Hints()), 1, value);
                case ReportCodeType.Gs1DataMatrix:
                    (string matrixData, string matrixText) = ReportGs1.Parse(value, Gs1DataMatrixLimit);
                    return Gs1DataMatrix(matrixData, matrixText);
                case ReportCodeType.Gs1128:
                    (string data, string readable) = ReportGs1.Parse(value, Gs1128Limit);
                    // ZXing writes FNC1 for ñ: once at the start for GS1, then as each separator.
                    return Linear(new Code128Writer().encode(data.Replace(ReportGs1.Separator, Fnc1),
                        new Dictionary<EncodeHintType, object> { [EncodeHintType.GS1_FORMAT] = true }), readable);
                case ReportCodeType.Ean13:
                    string ean13 = ReportGs1.WithCheckDigit(value, 13, "EAN-13");
                    return Linear(new EAN13Writer().encode(ean13), ean13);
                case ReportCodeType.UpcA:
                    // UPC-A is EAN-13 with a leading zero, which draws the same bars.
                    string upcA = ReportGs1.WithCheckDigit(value, 12, "UPC-A");
                    return Linear(new EAN13Writer().encode("0" + upcA), upcA);
                case ReportCodeType.Ean8:
                    string ean8 = ReportGs1.WithCheckDigit(value, 8, "EAN-8");
                    return Linear(new EAN8Writer().encode(ean8), ean8);
                case ReportCodeType.Itf14:
                    string itf14 = ReportGs1.WithCheckDigit(value, 14, "ITF-14");
                    return Linear(new ITFWriter().encode(itf14), itf14);
                case ReportCodeType.UpcE:
                    // The UPC-E check digit is the one of the UPC-A number it expands to.
                    if (value.Length is not (7 or 8) || !value.All(char.IsAsciiDigit) || value[0] is not ('0' or '1'))
                        throw new InvalidDataException("UPC-E 0 veya 1 ile başlayan, kontrol hanesiyle 8, kontrol hanesi olmadan 7 rakam içermeli.");
                    string upcE = value[..7] + ReportGs1.WithCheckDigit(UPCEReader.convertUPCEtoUPCA(value)[..11] + (value.Length == 8 ? value[7..] : ""), 12, "UPC-E")[^1];
                    return Linear(new UPCEWriter().encode(upcE), upcE);
                case ReportCodeType.Code128:
                    return Linear(new Code128Writer().encode(value), value);
                case ReportCodeType.Code39:
                    return Linear(new Code39Writer().encode(value), value);
                case ReportCodeType.Code93:
                    return Linear(new Code93Writer().encode(value), value);
                case ReportCodeType.Itf:
                    return Linear(new ITFWriter().encode(value), value);
                case ReportCodeType.Codabar:
                    return Linear(new CodaBarWriter().encode(value), value);
                default:
                    throw new InvalidDataException("Barkod türü geçersiz.");
            }
        }
        catch (ArgumentException)
        {
            return null;
        }
        catch (WriterException)
        {
            return null;
        }
    }

    /// <summary>Refuses an object too small for its code's modules to scan.</summary>
    internal static void CheckSize(ReportCodeObject code, PreparedCode prepared)
    {
        decimal module = Module(code, prepared);
        if (module < (prepared.Rows == 1 ? LinearModule : MatrixModule))
            throw new InvalidDataException($"'{code.Id}' barkodu nesneye sığmıyor. Nesnenin boyutunu büyütün.");
    }

    /// <summary>
    /// Draws the code in the object's own coordinates inside a group clipped by clipId. With
    /// dotsPerMm every module is a whole number of printer dots and its edges fall on the dot grid
    /// at the object's page position x, y.
    /// </summary>
    internal static XElement Draw(ReportCodeObject code, PreparedCode prepared, string clipId, int? dotsPerMm, decimal x, decimal y)
    {
        bool linear = prepared.Rows == 1;
        decimal caption = Caption(code), available = code.Height - caption;
        decimal moduleWidth = Module(code, prepared);
        if (dotsPerMm is { } dots)
            moduleWidth = Math.Max(1, Math.Floor(moduleWidth * dots)) / dots;
        decimal moduleHeight = linear ? available : moduleWidth;
        decimal left = (code.Width - moduleWidth * prepared.Columns) / 2;
        decimal top = linear ? 0 : (available - moduleHeight * prepared.Rows) / 2;
        if (dotsPerMm is { } grid)
        {
            left = Math.Round((x + left) * grid) / grid - x;
            top = Math.Round((y + top) * grid) / grid - y;
        }
        var group = new XElement(Svg + "g",
            new XAttribute("clip-path", $"url(#{clipId})"),
            new XAttribute("data-code-type", code.CodeType),
            new XElement(Svg + "path",
                new XAttribute("d", prepared.Path),
                new XAttribute("fill", "#000000"),
                new XAttribute("shape-rendering", "crispEdges"),
                new XAttribute("transform", $"translate({N(left)} {N(top)}) scale({N(moduleWidth)} {N(moduleHeight)})")));
        // The caption sits centred under the code, in the report's sans face.
        if (caption > 0)
            group.Add(new XElement(Svg + "text",
                new XAttribute("x", N(code.Width / 2)),
                new XAttribute("font-family", "ReportSans"),
                new XAttribute("y", N(code.Height - caption * 0.2m)),
                new XAttribute("font-size", N(caption * 0.8m)),
                new XAttribute("text-anchor", "middle"),
                new XAttribute("fill", "#000000"),
                new XAttribute(XNamespace.Xml + "space", "preserve"),
                prepared.Caption));
        return group;
    }

    /// <summary>Height kept for the caption: a quarter of the object, at most 3.5 mm.</summary>
    private static decimal Caption(ReportCodeObject code) => code.ShowText ? Math.Min(3.5m, code.Height / 4) : 0;

    /// <summary>Module width: linear bars share the object's width; square modules also fit its height.</summary>
    private static decimal Module(ReportCodeObject code, PreparedCode prepared)
        => prepared.Rows == 1 ? code.Width / prepared.Columns
            : Math.Min(code.Width / prepared.Columns, (code.Height - Caption(code)) / prepared.Rows);

    private static Dictionary<EncodeHintType, object> Hints(params (EncodeHintType Key, object Value)[] extra)
    {
        var hints = new Dictionary<EncodeHintType, object> { [EncodeHintType.MARGIN] = 0, [EncodeHintType.CHARACTER_SET] = "UTF-8" };
        foreach (var (key, value) in extra) hints[key] = value;
        return hints;
    }

    /// <summary>Linear codes get a quiet zone of ten modules on each side.</summary>
    private static PreparedCode Linear(bool[] bars, string caption)
        => Grid(bars.Length + 20, 1, (x, _) => x >= 10 && x < bars.Length + 10 && bars[x - 10], 0, caption);

    private static PreparedCode Matrix(ZXing.Common.BitMatrix matrix, int quiet, string caption)
        => Grid(matrix.Width, matrix.Height, (x, y) => matrix[x, y], quiet, caption);

    /// <summary>One path: each run of dark modules in a row is a rectangle one module high.</summary>
    private static PreparedCode Grid(int width, int height, Func<int, int, bool> dark, int quiet, string caption)
    {
        var path = new StringBuilder();
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                if (!dark(x, y)) continue;
                int start = x;
                while (x + 1 < width && dark(x + 1, y)) x++;
                path.Append(CultureInfo.InvariantCulture, $"M{start + quiet} {y + quiet}h{x - start + 1}v1h-{x - start + 1}z");
            }
        return new PreparedCode(width + 2 * quiet, height + 2 * quiet, path.ToString(), caption);
    }

    /// <summary>
    /// GS1 Data Matrix in ASCII encodation: FNC1 (232) first and for each separator, digit pairs
    /// as 130 + pair, other characters as code + 1, then pads. ZXing adds the error correction and
    /// the module placement; the finder and clock patterns frame each data region.
    /// </summary>
    private static PreparedCode? Gs1DataMatrix(string data, string readable)
    {
        var words = new StringBuilder().Append((char)232);
        for (int i = 0; i < data.Length; i++)
            if (data[i] == ReportGs1.Separator) words.Append((char)232);
            else if (i + 1 < data.Length && char.IsAsciiDigit(data[i]) && char.IsAsciiDigit(data[i + 1])) { words.Append((char)(130 + (data[i] - '0') * 10 + data[i + 1] - '0')); i++; }
            else words.Append((char)(data[i] + 1));
        SymbolInfo symbol = SymbolInfo.lookup(words.Length, SymbolShapeHint.FORCE_SQUARE);
        int capacity = Enumerable.Range(1, symbol.getInterleavedBlockCount()).Sum(symbol.getDataLengthForInterleavedBlock);
        if (words.Length < capacity) words.Append((char)129);
        // Later pads follow the 253-state randomising of the standard, by codeword position.
        while (words.Length < capacity)
        {
            int pad = 129 + (149 * (words.Length + 1)) % 253 + 1;
            words.Append((char)(pad <= 254 ? pad : pad - 254));
        }
        var placement = new DefaultPlacement(ErrorCorrection.encodeECC200(words.ToString(), symbol), symbol.getSymbolDataWidth(), symbol.getSymbolDataHeight());
        placement.place();
        int regionWidth = symbol.matrixWidth, regionHeight = symbol.matrixHeight;
        return Grid(symbol.getSymbolWidth(), symbol.getSymbolHeight(), (x, y) =>
        {
            int column = x % (regionWidth + 2), row = y % (regionHeight + 2);
            // Solid left and bottom edges, alternating top and right edges.
            if (column == 0 || row == regionHeight + 1) return true;
            if (row == 0) return x % 2 == 0;
            if (column == regionWidth + 1) return y % 2 == 1;
            return placement.getBit(x / (regionWidth + 2) * regionWidth + column - 1, y / (regionHeight + 2) * regionHeight + row - 1);
        }, 1, readable);
    }

    private static string N(decimal value) => Math.Round(value, 5).ToString(CultureInfo.InvariantCulture);
}
