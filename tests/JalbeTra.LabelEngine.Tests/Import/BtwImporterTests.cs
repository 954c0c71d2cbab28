using System.Buffers.Binary;
using System.Text;
using JalbeTra.LabelEngine.Import.BarTender;

namespace JalbeTra.LabelEngine.Tests.Import;

public sealed class BtwImporterTests
{
    [Fact]
    public void ImportReadsMetadataTextWithFontAndBarcodeWithField()
    {
        var imported = BtwImporter.Import(BtwSample.Build());

        var meta = imported.Metadata;
        Assert.Equal((113002, "2022 R8", "Zebra ZT410", "Sample label", 4.0, 2.0),
            (meta.ArchiveVersion, meta.ApplicationVersion, meta.PrinterName, meta.Title, meta.TemplateWidthIn, meta.TemplateHeightIn));
        Assert.Empty(imported.Warnings);
        Assert.Equal("ABC-123", Assert.Single(imported.NamedDataSources, s => s.Name == "PartNumber").SampleValue);

        var text = imported.Objects.Single(o => o.OriginalName == "Greeting");
        Assert.Equal((BtwImportedObjectType.Text, ImportConfidence.Exact, BtwDataSourceKind.Embedded, "Hello world"),
            (text.Type, text.TypeConfidence, text.DataSourceKind, text.StaticText));
        Assert.Equal(("Arial", 10.0, true), (text.FontName, text.FontSizePt, text.Bold));
        Assert.Equal((0.5, 0.3, 1.5, 0.3, ImportConfidence.Exact), (text.XIn, text.YIn, text.WidthIn, text.HeightIn, text.SizeConfidence));

        var barcode = imported.Objects.Single(o => o.OriginalName == "Barcode1");
        Assert.Equal((BtwImportedObjectType.Code128, BtwDataSourceKind.NamedDataSource, "PartNumber", "ABC-123"),
            (barcode.Type, barcode.DataSourceKind, barcode.SourceFieldName, barcode.SampleValue));
        // Without an exact size in the file, the barcode is measured in the preview.
        Assert.Equal((0.5, 1.2, 1.0, 0.4, ImportConfidence.Inferred), (barcode.XIn, barcode.YIn, barcode.WidthIn, barcode.HeightIn, barcode.SizeConfidence));
    }

    [Fact]
    public void ImportOfAPreviewWithTooFewPixelRowsOnlyLosesTheMeasuredSizes()
    {
        var btw = BtwSample.Build();
        // The preview's header claims 400 rows where its pixel data holds 200.
        for (int at = 0, k; (k = btw.AsSpan(at).IndexOf("IHDR"u8)) >= 0; at += k + 4)
            BinaryPrimitives.WriteInt32BigEndian(btw.AsSpan(at + k + 8), 400);

        var imported = BtwImporter.Import(btw);

        var barcode = imported.Objects.Single(o => o.OriginalName == "Barcode1");
        Assert.Equal(ImportConfidence.Unknown, barcode.SizeConfidence);
    }

    [Theory]
    [InlineData("%PDF-1.7 a PDF, not a label", "Not a BarTender document: no header terminator found.")]
    [InlineData("Label File\r\nDocument: ArchiveVersion=113002\r\n\u001A", "Not a BarTender document: missing 'Bar Tender Format File' header.")]
    public void ImportRejectsBytesThatAreNotABarTenderDocument(string content, string message)
    {
        var error = Assert.Throws<BtwFormatException>(() => BtwImporter.Import(Encoding.ASCII.GetBytes(content)));
        Assert.Equal(message, error.Message);
    }
}
