/*
 * These tests cover the report XML format: reading a definition, writing it back stably, refusing
 * a field binding to an undeclared column, and round-tripping a chart theme. One shared definition
 * declares a query source with two columns, and the amount field binds to the placeholder COLUMN,
 * which each test replaces.
 */
using Xunit;

namespace WebRaporMotoru.Tests;

public class ReportXmlTests
{
    /// <summary>
    /// The placeholder COLUMN lets one document serve as both the valid and the invalid case.
    /// </summary>
    private const string Report = """
        <ReportDefinition schemaVersion="1" unit="mm" title="Satış listesi">
          <DataSources>
            <Query id="sales" savedQueryId="6f1c1d2e-3a4b-4c5d-8e9f-0a1b2c3d4e5f" label="Satışlar">
              <Column name="Customer" type="text" />
              <Column name="Amount" type="number" defaultFormat="number2" />
            </Query>
          </DataSources>
          <Page id="main" name="Ana sayfa" width="210" height="297" marginLeft="12" marginTop="12" marginRight="12" marginBottom="12">
            <Band id="title" type="reportTitle" minHeight="12">
              <Text id="heading" x="0" y="0" width="120" height="10"><Value kind="literal">Satış listesi</Value></Text>
            </Band>
            <Band id="rows" type="data" minHeight="8" source="sales">
              <Text id="customer" x="0" y="0" width="100" height="6"><Value kind="field" source="sales" column="Customer" /></Text>
              <Text id="amount" x="110" y="0" width="40" height="6" format="number2"><Value kind="field" source="sales" column="COLUMN" /></Text>
            </Band>
          </Page>
        </ReportDefinition>
        """;

    [Fact]
    public void ReportReadsWritesAndReadsBackTheSame()
    {
        // With COLUMN set to Amount, every binding points at a declared column, so the read
        // succeeds.
        var report = ReportXml.Read(Report.Replace("COLUMN", "Amount"));
        Assert.Equal("Satış listesi", report.Title);
        var source = Assert.Single(report.DataSources);
        Assert.Equal(["Customer", "Amount"], source.Columns.Select(column => column.Name));
        // Bands[1] is the data band bound to "sales", the second band in the document.
        var band = report.Page.Bands[1];
        Assert.Equal(ReportBandKind.Data, band.Kind);
        var amount = Assert.IsType<ReportTextObject>(band.Objects[1]);
        Assert.Equal(ReportTextFormat.Number2, amount.Format);
        Assert.Equal(("sales", "Amount"), (amount.Value.DataSourceId, amount.Value.Column));

        // The second write is compared with the first write, not with the source string, so
        // formatting differences between the input and the writer's output are allowed while the
        // writer must give the same text for what it reads.
        var written = ReportXml.Write(report);
        var again = ReportXml.Read(written);
        Assert.Equal(written, ReportXml.Write(again));
    }

    [Fact]
    public void ObjectBoundToMissingColumnIsRefused()
    {
        // Read itself checks bindings: 'Discount' is not among the source's Customer and Amount
        // columns, so reading throws rather than returning a definition.
        var error = Assert.Throws<InvalidDataException>(() => ReportXml.Read(Report.Replace("COLUMN", "Discount")));
        Assert.Equal("'Discount' alanı veri kaynağında bulunamadı.", error.Message);
    }

    [Fact]
    public void ChartThemeRoundTrips()
    {
        // The theme carries three colors, a library theme id and library version 3, and each of
        // them must survive the round trip.
        var theme = new ReportChartThemeDefinition("brand", "Kurumsal", ["#17665C", "#C76632", "#263B4A"],
            Guid.Parse("0b8f4a52-7d3e-4c1a-9f2b-5e6d7c8b9a01"), 3);
        var xml = ReportXml.WriteChartTheme(theme);
        var back = ReportXml.ReadChartTheme(xml);
        Assert.Equal((theme.Id, theme.Name, theme.LibraryThemeId, theme.LibraryVersion),
            (back.Id, back.Name, back.LibraryThemeId, back.LibraryVersion));
        Assert.Equal(theme.Colors, back.Colors);
        // Writing the read-back theme must give the same XML text, so the color order and every
        // attribute are kept.
        Assert.Equal(xml, ReportXml.WriteChartTheme(back));
    }
}
