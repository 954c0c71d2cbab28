using JalbeTra.LabelEngine.Core;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;

namespace JalbeTra.LabelEngine.Pdf;

public sealed class PdfLabelRenderer
{
    private readonly IQrCodeRenderer _qr;
    private readonly QrPayloadBuilder _gs1;
    private readonly Func<string, QrDefinition?> _resolveQrDefinition;

    public PdfLabelRenderer(
        IQrCodeRenderer qr,
        QrPayloadBuilder gs1,
        Func<string, QrDefinition?> resolveQrDefinition)
    {
        _qr = qr;
        _gs1 = gs1;
        _resolveQrDefinition = resolveQrDefinition;
    }

    public byte[] Render(Templates template, IReadOnlyList<LabelRow> rows)
    {
        var doc = new PdfDocument();

        foreach (var row in ExpandCopies(rows))
        {
            var page = doc.AddPage();
            page.Width = Units.InchesToPoints(template.WidthIn);
            page.Height = Units.InchesToPoints(template.HeightIn);

            using var gfx = XGraphics.FromPdfPage(page);

            foreach (var te in template.Text)
            {
                var val = row.Get(te.FieldKey) ?? "";
                var font = new XFont("Arial", te.TargetFontSizePt);
                // DrawString treats the point as the text baseline, so adding the font size moves
                // the text down to roughly start at YIn; without it, text would sit above its set
                // position.
                gfx.DrawString(val, font, XBrushes.Black, new XPoint(
                    Units.InchesToPoints(te.XIn),
                    Units.InchesToPoints(te.YIn) + te.TargetFontSizePt));
            }

            foreach (var qe in template.QrCodes)
            {
                // A blank definition id means the element carries its own payload parts; an
                // unknown id silently drops that QR code, and the rest of the page still renders.
                var def = string.IsNullOrWhiteSpace(qe.DefinitionId)
                    ? new QrDefinition { PayloadMode = qe.PayloadMode, PayloadParts = qe.PayloadParts }
                    : _resolveQrDefinition(qe.DefinitionId);
                if (def == null)
                    continue;
                var payload = _gs1.BuildQrPayloadBytes(def, row);
                // An empty payload (an empty cell, no parts) cannot be encoded, so it is skipped
                // like an unknown definition, as on screen.
                if (payload.Length == 0)
                    continue;

                var png = _qr.RenderPng(payload, 8, 2, def.Symbology);

                using var ms = new MemoryStream(png);

                // The stream is returned as is, not copied, so it must stay open until DrawImage;
                // both are disposed at the end of each iteration.
                using var img = XImage.FromStream(() => ms);

                double x = Units.InchesToPoints(qe.XIn);
                double y = Units.InchesToPoints(qe.YIn);

                double size = Units.InchesToPoints(qe.SizeIn);
                // Code 128 is drawn at the element's width x height, as on screen; QR stays square.
                double height = def.Symbology == BarcodeSymbology.Code128 ? Units.InchesToPoints(qe.HeightIn) : size;

                gfx.DrawImage(img, x, y, size, height);
            }
        }

        // Empty input, a null list, or only null rows reach here and throw.
        if (doc.PageCount == 0)
            throw new InvalidOperationException("No PDF pages were generated.");

        using var outStream = new MemoryStream();

        doc.Save(outStream, false);

        return outStream.ToArray();
    }

    private static IEnumerable<LabelRow> ExpandCopies(IReadOnlyList<LabelRow>? rows)
    {
        // A null list yields nothing, so Render throws at the page check.
        if (rows == null)
            yield break;

        foreach (var row in rows)
        {
            if (row == null)
                continue;

            // A Copies of zero or below still prints one page.
            int copies = Math.Max(1, row.Copies);

            for (int i = 0; i < copies; i++)
                yield return row;
        }
    }
}
