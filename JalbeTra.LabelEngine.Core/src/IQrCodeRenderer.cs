/*
 * Lists the barcode symbologies a caller can pick and declares a renderer that turns payload bytes
 * into image bytes, using QR by default.
 */
namespace JalbeTra.LabelEngine.Core;

public enum BarcodeSymbology
{
    Qr,
    Code128
}

public interface IQrCodeRenderer
{
    byte[] RenderPng(
        ReadOnlySpan<byte> payloadBytes,
        int pixelsPerModule,
        int marginModules,
        BarcodeSymbology symbology = BarcodeSymbology.Qr);
}
