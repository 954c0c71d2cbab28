/*
 * Renders one label for one data row into a PNG or JPEG file, sizing the bitmap from the
 * template's inch dimensions and the requested dpi.
 */
using JalbeTra.LabelEngine.App.Rendering;
using JalbeTra.LabelEngine.Core;

namespace JalbeTra.LabelEngine.App;

public sealed class ImageLabelExporter
{
    private readonly LabelVisualRenderer _renderer;
    public ImageLabelExporter(LabelVisualRenderer renderer) { _renderer = renderer; }
    public void Export(Templates template, LabelRow row, string filePath, ImageExportFormat format, double dpi = 300, int jpegQuality = 90)
    {
        var canvas = _renderer.BuildOutputCanvas(template, row);
        // Pixel size is inches times dpi, rounded, at least 1: a 4 x 6 inch label at 300 dpi gives
        // 1200 x 1800 pixels.
        var width = Math.Max(1, (int)Math.Round(template.WidthIn * dpi));
        var height = Math.Max(1, (int)Math.Round(template.HeightIn * dpi));
        var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(width, height, dpi, dpi, System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(canvas);
        // Any format other than Jpeg falls back to PNG, and JPEG quality is clamped into 1 to 100.
        System.Windows.Media.Imaging.BitmapEncoder encoder = format switch
        {
            ImageExportFormat.Jpeg => new System.Windows.Media.Imaging.JpegBitmapEncoder { QualityLevel = Math.Clamp(jpegQuality, 1, 100) },
            _ => new System.Windows.Media.Imaging.PngBitmapEncoder()
        };
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
        using var stream = File.Create(filePath);
        encoder.Save(stream);
    }
}
