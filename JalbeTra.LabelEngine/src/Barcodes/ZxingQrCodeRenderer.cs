using System.Text;
using JalbeTra.LabelEngine.Core;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Advanced;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.PixelFormats;
using ZXing;
using ZXing.Common;
using ZXing.OneD;
using ZXing.QrCode;
using ZXing.QrCode.Internal;

namespace JalbeTra.LabelEngine.Barcodes;

public sealed class ZxingQrCodeRenderer : IQrCodeRenderer
{
    // Bar height in pixels for Code128 — generous height so the barcode is tall enough
    // relative to the label when printed.
    private const int Code128BarHeightPx = 480;

    public byte[] RenderPng(
        ReadOnlySpan<byte> payloadBytes,
        int pixelsPerModule,
        int marginModules,
        BarcodeSymbology symbology = BarcodeSymbology.Qr)
    {
        // Use ISO-8859-1 so each byte maps 1:1 to a barcode character.
        var content = Encoding.GetEncoding("ISO-8859-1").GetString(payloadBytes);

        // Any symbology other than Code128 falls back to QR, so new enum members render as QR
        // until given their own branch.
        BitMatrix bm = symbology switch
        {
            BarcodeSymbology.Code128 => RenderCode128(content, pixelsPerModule, marginModules),
            _                        => RenderQr(content, pixelsPerModule, marginModules)
        };

        return BitMatrixToPng(bm);
    }

    private static BitMatrix RenderQr(string content, int pixelsPerModule, int marginModules)
    {
        var hints = new Dictionary<EncodeHintType, object>
        {
            [EncodeHintType.PURE_BARCODE] = true,
            [EncodeHintType.CHARACTER_SET] = "ISO-8859-1",
            [EncodeHintType.MARGIN] = marginModules,
            [EncodeHintType.ERROR_CORRECTION] = ErrorCorrectionLevel.M,
            [EncodeHintType.QR_COMPACT] = true
        };

        // Width and height of 0 make the writer return the smallest matrix for the content, one
        // pixel per module plus the margin, so all sizing is left to ScaleMatrix.
        var bitMatrix = new QRCodeWriter().encode(
            content,
            BarcodeFormat.QR_CODE,
            0,
            0,
            hints);

        // Both axes use the same factor so modules stay square, e.g. a 25-module code with a
        // 4-module margin at 3 px per module gives 99 px on each side.
        return ScaleMatrix(bitMatrix, pixelsPerModule, pixelsPerModule);
    }

    private static BitMatrix RenderCode128(string content, int pixelsPerModule, int marginModules)
    {
        var hints = new Dictionary<EncodeHintType, object>
        {
            [EncodeHintType.PURE_BARCODE] = true,
            [EncodeHintType.CHARACTER_SET] = "ISO-8859-1",
            [EncodeHintType.MARGIN] = marginModules
        };

        // Code128 width 0 likewise yields one pixel per module; the height of 480 is applied by
        // the writer itself, which is why only columns are scaled afterwards.
        var raw = new Code128Writer().encode(
            content,
            BarcodeFormat.CODE_128,
            0,
            Code128BarHeightPx,
            hints);

        // Scale horizontally by module size; the bar height is already given in pixels,
        // so rows are not duplicated.
        return ScaleMatrix(raw, pixelsPerModule, 1);
    }

    /// <summary>
    /// Duplicates each pixel in <paramref name="input"/> to create an oversized bit matrix.
    /// <paramref name="scaleX"/> duplicates each column; <paramref name="scaleY"/> each row.
    /// </summary>
    private static BitMatrix ScaleMatrix(BitMatrix input, int scaleX, int scaleY)
    {
        var width = input.Width;
        var height = input.Height;
        // Output size is input size times each factor, e.g. 33×33 at 4× becomes 132×132.
        var output = new BitMatrix(width * scaleX, height * scaleY);

        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                // The output matrix starts all light, so only dark modules need copying.
                if (!input[x, y])
                    continue;

                var ox = x * scaleX;
                var oy = y * scaleY;
                for (var dy = 0; dy < scaleY; dy++)
                    for (var dx = 0; dx < scaleX; dx++)
                        output[ox + dx, oy + dy] = true;
            }
        }

        return output;
    }

    private static byte[] BitMatrixToPng(BitMatrix bm)
    {
        var width = bm.Width;
        var height = bm.Height;

        // L8 is 8-bit greyscale, so each pixel is stored as one byte and the PNG carries no colour
        // channels.
        using var image = new Image<L8>(width, height);
        for (var y = 0; y < height; y++)
        {
            // The row span is written in place, avoiding a per-pixel indexer call on the image.
            var row = image.DangerousGetPixelRowMemory(y).Span;
            for (var x = 0; x < width; x++)
            {
                row[x] = bm[x, y]
                    ? new L8(0)      // dark module → black
                    : new L8(255);   // light module → white
            }
        }

        using var ms = new MemoryStream();
        image.Save(ms, new PngEncoder());
        return ms.ToArray();
    }
}
