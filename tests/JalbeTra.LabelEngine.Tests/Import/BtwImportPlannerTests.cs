using JalbeTra.LabelEngine.Core;
using JalbeTra.LabelEngine.Import.BarTender;

namespace JalbeTra.LabelEngine.Tests.Import;

public sealed class BtwImportPlannerTests
{
    [Fact]
    public void ImportPlanAndConvertGiveTheTemplateItsFieldsAndCodeDefinitions()
    {
        var plan = BtwImportPlanner.Plan(BtwImporter.Import(BtwSample.Build()));
        var result = BtwTemplateConverter.Convert(plan);

        Assert.Equal((4.0, 2.0, false), (result.Template.WidthIn, result.Template.HeightIn, plan.SizeRecovered));
        Assert.Equal((3, 0, 0), (result.Imported, result.NotImported.Count, result.Skipped.Count));
        // The barcode and a QR part both print PartNumber.
        Assert.Equal(("PartNumber", 2), (plan.Fields.Single().Key, plan.Fields.Single().UsageCount));
        var field = Assert.Single(result.DataFields);
        Assert.Equal(("PartNumber", "ABC-123"), (field.Key, field.SampleValue));

        // Embedded text prints through a static custom field.
        var custom = Assert.Single(result.CustomFields);
        Assert.Equal((CustomFieldType.StaticText, "Hello world"), (custom.FieldType, custom.DefaultValue));
        var text = Assert.Single(result.Template.Text);
        Assert.Equal((custom.Id, "Arial", true, 1.5, 0.3), (text.FieldKey, text.FontFamilyName, text.Bold, text.WidthIn, text.HeightIn));

        var code128 = result.QrDefinitions.Single(d => d.Symbology == BarcodeSymbology.Code128);
        Assert.Equal((QrPayloadMode.PlainText, "{PartNumber}"), (code128.PayloadMode, code128.PlainTextTemplate));
        // The QR's parts are a field, the text of another object and a print date.
        var qr = result.QrDefinitions.Single(d => d.Symbology == BarcodeSymbology.Qr);
        Assert.Equal(QrPayloadMode.Gs1ElementString, qr.PayloadMode);
        Assert.Equal(["240 CsvField PartNumber", "90 Constant Hello world", "11 DateTimeStamp yyMMdd"],
            qr.PayloadParts.Select(p => $"{p.Prefix} {p.SourceType} {p.SourceType switch
            {
                QrValueSourceType.CsvField => p.SourceFieldKey,
                QrValueSourceType.Constant => p.ConstantValue,
                _ => p.DateTimeFormat
            }}"));
    }

    [Fact]
    public void ExcludedFieldLeavesTheObjectsThatPrintItNotImported()
    {
        var plan = BtwImportPlanner.Plan(BtwImporter.Import(BtwSample.Build()));
        plan.Fields.Single().Include = false;

        var result = BtwTemplateConverter.Convert(plan);

        Assert.Empty(result.DataFields);
        Assert.Equal(1, result.Imported);
        Assert.Equal(["QR1: Choose a value for GS1 AI (240).", "Barcode1: Choose what the barcode encodes."],
            result.NotImported.Select(d => $"{d.DisplayName}: {d.MissingRequirement}"));
    }

    [Theory]
    [InlineData(true, 2.0, 0.6, true)]   // reaches the far edges of the sized objects
    [InlineData(false, 3.0, 2.0, false)] // the default size
    public void WithoutASizeInTheFileTheLabelSizeIsRecoveredOrDefaulted(bool sizedObject, double width, double height, bool recovered)
    {
        var source = new ImportedBtwTemplate { Metadata = new BtwDocumentMetadata { ArchiveVersion = 113002 }, PreviewPng = [] };
        source.Objects.Add(new ImportedBtwObject { Type = BtwImportedObjectType.Code128, XIn = 0.5, YIn = 0.1 });
        if (sizedObject) source.Objects.Add(new ImportedBtwObject { Type = BtwImportedObjectType.Text, XIn = 0.5, YIn = 0.3, WidthIn = 1.5, HeightIn = 0.3 });

        var plan = BtwImportPlanner.Plan(source);

        Assert.Equal((width, height, recovered), (plan.WidthIn, plan.HeightIn, plan.SizeRecovered));
    }

    [Fact]
    public void FieldKeysAreSeededFromTheBarTenderNamesAndUniqueIgnoringCase()
    {
        var source = new ImportedBtwTemplate { Metadata = new BtwDocumentMetadata { ArchiveVersion = 113002 }, PreviewPng = [] };
        source.NamedDataSources.AddRange([new() { Name = "LotDataSource" }, new() { Name = "lot" }, new() { Name = "2D code" }]);

        Assert.Equal(["Lot", "lot2", "F2D_code"], BtwImportPlanner.Plan(source).Fields.Select(f => f.Key));
    }
}
