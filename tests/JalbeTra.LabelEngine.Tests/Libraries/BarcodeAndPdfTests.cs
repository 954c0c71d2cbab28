using System.Text;
using System.Text.RegularExpressions;
using JalbeTra.LabelEngine.Barcodes;
using JalbeTra.LabelEngine.Core;
using JalbeTra.LabelEngine.Pdf;
using PdfSharpCore.Pdf.Content;
using PdfSharpCore.Pdf.IO;
using SixLabors.ImageSharp;

namespace JalbeTra.LabelEngine.Tests.Libraries;

public sealed class BarcodeAndPdfTests
{
    [Fact]
    public void QrPngIsSquareAndScalesWithModulesAndMargin()
    {
        var renderer = new ZxingQrCodeRenderer();
        var payload = Encoding.ASCII.GetBytes("HELLO");

        var small = Image.Identify(renderer.RenderPng(payload, 1, 0));
        var large = Image.Identify(renderer.RenderPng(payload, 3, 4));

        // Version 1 QR is 21 modules; the margin adds 4 modules on each side before scaling.
        Assert.Equal((21, 21), (small.Width, small.Height));
        Assert.Equal((3 * (21 + 8), 3 * (21 + 8)), (large.Width, large.Height));
    }

    [Fact]
    public void Code128PngIsWideWithItsFixedBarHeight()
    {
        var renderer = new ZxingQrCodeRenderer();
        var payload = Encoding.ASCII.GetBytes("ABC-123");

        var bare = Image.Identify(renderer.RenderPng(payload, 1, 0, BarcodeSymbology.Code128));
        var one = Image.Identify(renderer.RenderPng(payload, 1, 10, BarcodeSymbology.Code128));
        var two = Image.Identify(renderer.RenderPng(payload, 2, 10, BarcodeSymbology.Code128));

        Assert.Equal(480, one.Height);
        Assert.Equal(bare.Width + 2 * 10, one.Width);
        Assert.Equal(2 * one.Width, two.Width);
    }

    [Fact]
    public void PdfHasOnePagePerRowAndCopyAtTheLabelSize()
    {
        var definition = new QrDefinition { PayloadMode = QrPayloadMode.PlainText, PlainTextTemplate = "{Part}" };
        var template = new Templates
        {
            Id = "t", WidthIn = 2, HeightIn = 1,
            Text = new() { new TextElement { FieldKey = "Part", XIn = 0.1, YIn = 0.1 } },
            QrCodes = new() { new QrElement { DefinitionId = definition.Id, XIn = 1, SizeIn = 0.8 } }
        };
        var renderer = new PdfLabelRenderer(new ZxingQrCodeRenderer(), new QrPayloadBuilder(new SystemClock()),
            id => id == definition.Id ? definition : null);
        var rows = new[]
        {
            new LabelRow { Fields = new() { ["Part"] = "A1" }, Copies = 2 },
            new LabelRow { Fields = new() { ["Part"] = "B2" } }
        };

        var pdf = Encoding.Latin1.GetString(renderer.Render(template, rows));

        Assert.StartsWith("%PDF", pdf);
        Assert.Contains("/Count 3", pdf);
        Assert.Contains("/MediaBox [0 0 144 72]", pdf);
    }

    [Fact]
    public void PdfDrawsTextAtItsTargetSizeAndAnInlineQrOnlyWhereItHasAPayload()
    {
        var template = new Templates
        {
            Id = "t", WidthIn = 2, HeightIn = 1,
            Text = new() { new TextElement { FieldKey = "Part", TargetFontSizePt = 14 } },
            // No definition id: the element's own parts make the payload.
            QrCodes = new() { new QrElement { PayloadParts = new() { new QrPayloadPart { SourceType = QrValueSourceType.CsvField, SourceFieldKey = "Part" } } } }
        };
        var renderer = new PdfLabelRenderer(new ZxingQrCodeRenderer(), new QrPayloadBuilder(new SystemClock()), _ => null);
        var rows = new[] { new LabelRow { Fields = new() { ["Part"] = "A1" } }, new LabelRow { Fields = new() { ["Part"] = "" } } };

        var bytes = renderer.Render(template, rows);
        var pdf = Encoding.Latin1.GetString(bytes);
        var page = PdfReader.Open(new MemoryStream(bytes), PdfDocumentOpenMode.Import).Pages[0];

        // Two pages, and one image: the second row's empty cell leaves its page without a code.
        Assert.Contains("/Count 2", pdf);
        Assert.Single(Regex.Matches(pdf, "/Subtype /Image"));
        Assert.Contains("/F0 14 Tf", Encoding.Latin1.GetString(ContentReader.ReadContent(page).ToContent()));
    }

    [Fact]
    public void PdfWithNoRowsThrows()
    {
        var template = new Templates { Id = "t", WidthIn = 2, HeightIn = 1, Text = new(), QrCodes = new() };
        var renderer = new PdfLabelRenderer(new ZxingQrCodeRenderer(), new QrPayloadBuilder(new SystemClock()), _ => null);

        Assert.Throws<InvalidOperationException>(() => renderer.Render(template, Array.Empty<LabelRow>()));
    }
}
