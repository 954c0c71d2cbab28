/*
 * Turns a label template and one data row into a laid-out WPF visual tree measured in DIPs (1/96
 * inch). BuildLabelCanvas places one text visual per text element and one barcode image per QR
 * element at their inch positions, then forces layout. BuildOutputCanvas does the same without
 * designer outlines and then hands the canvas to OutputWatermark. FindBestFontSizeDip picks the
 * text size by shrinking from the element's maximum size toward its minimum until the value fits
 * its box. Barcode elements go through the injected definition lookup, then the payload builder,
 * then the PNG renderer, and are skipped when no definition or no payload results.
 */
using System.Globalization;
using System.IO;
using JalbeTra.LabelEngine.Core;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace JalbeTra.LabelEngine.App.Rendering
{
    public sealed class LabelVisualRenderer
    {
        /// <summary>
        /// WpfLabelPrinter also uses this to turn page sizes and offsets from inches into DIPs; for
        /// example, 2.5 in becomes 240 DIP.
        /// </summary>
        public const double DipsPerInch = 96.0;

        // A DIP is 1/96 inch and a point is 1/72 inch, so 1pt = 1.333... DIP.
        private const double DipsPerPoint = DipsPerInch / 72.0;

        private readonly IQrCodeRenderer _qrRenderer;
        private readonly QrPayloadBuilder _qrPayloadBuilder;
        /// <summary>
        /// Maps a QR element's DefinitionId to its definition; a null result makes BuildQrVisual
        /// drop that element.
        /// </summary>
        private readonly Func<string, QrDefinition?> _resolveQrDefinition;

        public LabelVisualRenderer(
            IQrCodeRenderer qrRenderer,
            QrPayloadBuilder qrPayloadBuilder,
            Func<string, QrDefinition?> resolveQrDefinition)
        {
            _qrRenderer = qrRenderer;
            _qrPayloadBuilder = qrPayloadBuilder;
            _resolveQrDefinition = resolveQrDefinition;
        }

        /// <summary>
        /// Returns an outer container, which carries the optional design outline, around an inner
        /// border, which carries the element's fill and outline, around the text content; all three
        /// are sized to the element's unrotated bounds.
        /// </summary>
        public FrameworkElement BuildTextVisual(TextElement text, LabelRow row, bool includeDesignBorder)
        {
            // A null field value renders as empty text, and empty text makes font sizing return
            // the maximum size.
            var value = row.Get(text.FieldKey) ?? "";

            double width = text.WidthIn * DipsPerInch;
            double height = text.HeightIn * DipsPerInch;

            // Text is wrapped and sized within a box laid out at the element's
            // own (pre-rotation) angle, so a 90/270 element uses a swapped box.
            bool logicalSwapped = text.RotationDegrees == 90 || text.RotationDegrees == 270;
            // Example: a 2 in x 0.5 in element at 90 degrees is 192 x 48 DIP, so its text is laid
            // out in a box 48 wide and 192 high. Non-zero angles other than 90 and 270 keep the
            // unswapped box.
            double layoutWidth = logicalSwapped ? height : width;
            double layoutHeight = logicalSwapped ? width : height;

            // Taking 4 DIP off the width matches the 2 DIP left and right Margin set below, and 2
            // DIP comes off the height as slack; Math.Max keeps both at least 1 for very small
            // elements.
            double textBoxWidthDip = Math.Max(1, layoutWidth - 4);
            double maxHeightDip = Math.Max(1, layoutHeight - 2);

            var fontFamily = new FontFamily(text.FontFamilyName ?? "Arial");
            // The size is measured against the reduced box and at the bold weight when Bold is
            // set, so it matches how the TextBlock is drawn.
            var fontSizeDip = FindBestFontSizeDip(text, value, textBoxWidthDip, maxHeightDip, fontFamily);

            var hasRotation = text.RotationDegrees != 0;

            var textBlock = new TextBlock
            {
                Text = value,
                Foreground = new SolidColorBrush(ParseColorOrDefault(text.ForegroundColorHex, Colors.Black)),
                FontFamily = fontFamily,
                FontSize = fontSizeDip,
                FontWeight = text.Bold ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Regular,
                TextWrapping = text.WordWrap
                    ? System.Windows.TextWrapping.Wrap
                    : System.Windows.TextWrapping.NoWrap,
                TextTrimming = System.Windows.TextTrimming.None,

                // Non-rotated text fills its (possibly swapped) layout box and
                // aligns within it; rotated text sizes to its natural extent so
                // the rendered block can be rotated and re-centred as a whole.
                HorizontalAlignment = hasRotation
                    ? System.Windows.HorizontalAlignment.Left
                    : System.Windows.HorizontalAlignment.Stretch,

                VerticalAlignment = hasRotation
                    ? System.Windows.VerticalAlignment.Top
                    : text.VAlignment switch
                    {
                        TextVerticalAlignment.Center => System.Windows.VerticalAlignment.Center,
                        TextVerticalAlignment.Bottom => System.Windows.VerticalAlignment.Bottom,
                        _ => System.Windows.VerticalAlignment.Top
                    },

                TextAlignment = text.HAlignment switch
                {
                    TextHorizontalAlignment.Center => System.Windows.TextAlignment.Center,
                    TextHorizontalAlignment.Right => System.Windows.TextAlignment.Right,
                    _ => System.Windows.TextAlignment.Left
                },

                Width = textBoxWidthDip,
                Height = maxHeightDip,
                Margin = new Thickness(2, 0, 2, 0)
            };

            FrameworkElement textContent = textBlock;

            if (hasRotation)
            {
                // Rotated text drops its fixed size so Measure reports its natural extent; wrapped
                // text keeps the box width so lines still break where FindBestFontSizeDip measured
                // them.
                if (text.WordWrap)
                    textBlock.Width = textBoxWidthDip;
                else
                    textBlock.ClearValue(FrameworkElement.WidthProperty);

                textBlock.ClearValue(FrameworkElement.HeightProperty);

                // DesiredSize includes the 4 DIP horizontal margin, and it is the size the
                // centring below uses.
                textBlock.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                var desired = textBlock.DesiredSize;

                textBlock.RenderTransformOrigin = new Point(0.5, 0.5);
                textBlock.RenderTransform = new RotateTransform(text.RotationDegrees);

                // Centre the pre-rotation block in the element's bounds; its render
                // transform then rotates it about its own centre.
                var centeringCanvas = new Canvas
                {
                    Width = width,
                    Height = height
                };

                // Example: in a 192 x 48 DIP element, a block measuring 100 x 20 is placed at (46,
                // 14) before it is rotated about its centre.
                Canvas.SetLeft(textBlock, (width / 2d) - (desired.Width / 2d));
                Canvas.SetTop(textBlock, (height / 2d) - (desired.Height / 2d));

                centeringCanvas.Children.Add(textBlock);
                textContent = centeringCanvas;
            }

            // Converts points to DIPs: 1.5 pt gives 2 DIP, and zero or a negative value gives no
            // border.
            double borderThickness = text.BorderThicknessPt > 0
                ? text.BorderThicknessPt * DipsPerPoint
                : 0;

            // Rotated content is not clipped, so corners that swing outside the element box stay
            // visible.
            var border = new Border
            {
                Width = width,
                Height = height,
                Background = text.BackgroundColorHex != null
                    ? new SolidColorBrush(ParseColorOrDefault(text.BackgroundColorHex, Colors.Transparent))
                    : Brushes.Transparent,
                BorderBrush = borderThickness > 0 && text.BorderColorHex != null
                    ? new SolidColorBrush(ParseColorOrDefault(text.BorderColorHex, Colors.Black))
                    : Brushes.Transparent,
                BorderThickness = new Thickness(borderThickness),
                ClipToBounds = !hasRotation,
                Child = textContent,

                // Keep borders crisp by snapping them to whole device pixels instead
                // of straddling two. Harmless for filled areas and text.
                SnapsToDevicePixels = true
            };

            // The design outline is a 1 DIP black line at alpha 40 of 255, drawn on the outer
            // container so it stays separate from the element's own border.
            var containerBackground = includeDesignBorder
                ? new SolidColorBrush(Color.FromArgb(40, 0, 0, 0))
                : Brushes.Transparent;

            var container = new Border
            {
                Width = width,
                Height = height,
                Background = Brushes.Transparent,
                BorderBrush = containerBackground,
                BorderThickness = includeDesignBorder ? new Thickness(1) : new Thickness(0),
                ClipToBounds = !hasRotation,
                Child = border,

                // Same rationale as the text border above: keep the 1px designer box
                // on a device-pixel boundary.
                SnapsToDevicePixels = true
            };

            return container;
        }

        /// <summary>
        /// Accepts any string that ColorConverter parses, such as #RRGGBB, #AARRGGBB or a named
        /// colour. Blank input, a parse exception or a non-Color result all return the fallback.
        /// </summary>
        private static Color ParseColorOrDefault(string? hex, Color fallback)
        {
            if (string.IsNullOrWhiteSpace(hex))
                return fallback;

            try
            {
                var converted = ColorConverter.ConvertFromString(hex);
                if (converted is Color color)
                    return color;
            }
            catch (FormatException)
            {
            }
            catch (ArgumentException)
            {
            }
            catch (NotSupportedException)
            {
            }

            return fallback;
        }

        /// <summary>
        /// Returns null when the definition cannot be resolved or the payload is empty;
        /// BuildLabelCanvas then leaves that element out.
        /// </summary>
        public FrameworkElement? BuildQrVisual(QrElement qr, LabelRow row)
        {
            var definition = _resolveQrDefinition(qr.DefinitionId);

            if (definition is null)
                return null;

            var payload = _qrPayloadBuilder.BuildQrPayloadBytes(definition, row);

            // An empty payload (an empty cell, a field with no sample, no parts) cannot be
            // encoded, so it is skipped like an unresolved definition.
            if (payload.Length == 0)
                return null;

            // The PNG is stretched to the element size below, so its own pixel size does not
            // decide the printed size.
            var png = _qrRenderer.RenderPng(payload, 12, 2, definition.Symbology);

            // Linear barcodes use the element's width x height; other symbols are a
            // fixed square.
            bool linear = definition.Symbology == BarcodeSymbology.Code128;
            // Example: SizeIn 1.5 and HeightIn 0.4 give 144 x 38.4 DIP for Code128, and 144 x 144
            // DIP for any other symbology.
            double width = qr.SizeIn * DipsPerInch;
            double height = (linear ? qr.HeightIn : qr.SizeIn) * DipsPerInch;

            var image = new System.Windows.Controls.Image
            {
                Width = width,
                Height = height,
                Stretch = Stretch.Fill,
                Source = LoadBitmapImage(png),

                // Round to the closest whole device pixel so each module maps to a
                // clean pixel block instead of straddling two rows or columns.
                SnapsToDevicePixels = true
            };

            // Preserve crisp (unblurred) module edges wherever this visual is scaled,
            // e.g. for on-screen preview. Harmless when drawn 1:1.
            RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.NearestNeighbor);
            RenderOptions.SetEdgeMode(image, EdgeMode.Aliased);

            return image;
        }

        /// <summary>
        /// Output path: builds the canvas without design outlines, then adds the watermark overlay
        /// on top when OutputWatermark.Text is set.
        /// </summary>
        public Canvas BuildOutputCanvas(Templates template, LabelRow row)
        {
            var canvas = BuildLabelCanvas(template, row, includeDesignBorders: false);
            OutputWatermark.ApplyTo(canvas);
            return canvas;
        }

        public Canvas BuildLabelCanvas(
            Templates template,
            LabelRow row,
            bool includeDesignBorders)
        {
            var width = template.WidthIn * DipsPerInch;
            var height = template.HeightIn * DipsPerInch;

            // Clipping is on only for the design view; output canvases let content that crosses
            // the label edge draw past it.
            var canvas = new Canvas
            {
                Width = width,
                Height = height,
                Background = new SolidColorBrush(
                    ParseColorOrDefault(template.BackgroundColorHex, Colors.White)),
                ClipToBounds = includeDesignBorders,

                // Stable pixel boundaries for thin lines and QR module edges on the
                // render path.
                SnapsToDevicePixels = true
            };

            // Text visuals are added before barcodes, so at equal z-order a barcode that overlaps
            // text is drawn on top of it.
            foreach (var text in template.Text)
            {
                var visual = BuildTextVisual(text, row, includeDesignBorders);
                Canvas.SetLeft(visual, text.XIn * DipsPerInch);
                Canvas.SetTop(visual, text.YIn * DipsPerInch);
                canvas.Children.Add(visual);
            }

            foreach (var qr in template.QrCodes)
            {
                var visual = BuildQrVisual(qr, row);
                if (visual is null)
                    continue;

                Canvas.SetLeft(visual, qr.XIn * DipsPerInch);
                Canvas.SetTop(visual, qr.YIn * DipsPerInch);
                canvas.Children.Add(visual);
            }

            // Layout is run explicitly because a detached element tree is not laid out on its own;
            // this lets callers render or print the canvas straight away.
            canvas.Measure(new Size(width, height));
            canvas.Arrange(new Rect(0, 0, width, height));
            canvas.UpdateLayout();

            return canvas;
        }

        /// <summary>
        /// OnLoad decodes the whole stream during EndInit, so disposing the MemoryStream on return
        /// is fine. Freeze makes the bitmap immutable so it can be used from other threads.
        /// </summary>
        private static BitmapImage LoadBitmapImage(byte[] png)
        {
            using var ms = new MemoryStream(png);

            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bitmap.StreamSource = ms;
            bitmap.EndInit();
            bitmap.Freeze();

            return bitmap;
        }

        /// <summary>
        /// Steps down from the maximum size in 0.25 DIP steps and returns the first size whose
        /// measured text fits widthDip x heightDip. If no size fits, it returns the minimum and the
        /// text may overflow. Example: MinFontSizePt 6 and MaxFontSizePt 12 try 16, 15.75 and so on
        /// down to 8 DIP, which is at most 33 measurements.
        /// </summary>
        private static double FindBestFontSizeDip(
            TextElement text,
            string value,
            double widthDip,
            double heightDip,
            FontFamily fontFamily)
        {
            var minDip = Math.Max(1, text.MinFontSizePt) * DipsPerPoint;
            // A MaxFontSizePt below MinFontSizePt is treated as equal to it.
            var maxDip = Math.Max(text.MinFontSizePt, text.MaxFontSizePt) * DipsPerPoint;

            // Empty text needs no measuring and gets the largest size.
            if (string.IsNullOrEmpty(value))
                return maxDip;

            var typeface = new Typeface(
                fontFamily,
                System.Windows.FontStyles.Normal,
                text.Bold ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Regular,
                System.Windows.FontStretches.Normal);

            // Glyph metrics use the main window's DPI when there is one, and otherwise 1 pixel per
            // DIP.
            var dpi = System.Windows.Application.Current?.MainWindow is { } mainWindow
                ? VisualTreeHelper.GetDpi(mainWindow)
                : new DpiScale(1.0, 1.0);

            var best = minDip;

            for (var size = maxDip; size >= minDip; size -= 0.25)
            {
                var formattedText = new FormattedText(
                    value,
                    System.Globalization.CultureInfo.CurrentCulture,
                    System.Windows.FlowDirection.LeftToRight,
                    typeface,
                    size,
                    System.Windows.Media.Brushes.Black,
                    dpi.PixelsPerDip);

                // Setting MaxTextWidth makes wrapped text break into lines, so its height grows
                // with the number of lines.
                if (text.WordWrap)
                {
                    formattedText.MaxTextWidth = widthDip;

                    // The box passed in already has the margin and slack taken off, so a measured
                    // fit matches what is drawn.
                    var measuredHeight = formattedText.Height;
                    var measuredWidth = formattedText.WidthIncludingTrailingWhitespace;

                    if (measuredWidth <= widthDip && measuredHeight <= heightDip)
                    {
                        best = size;
                        break;
                    }
                }
                else
                {
                    // Single-line width adds the glyph overhangs on both sides, so ink that
                    // reaches past the advance width still counts toward the fit.
                    var measuredWidth =
                        formattedText.WidthIncludingTrailingWhitespace +
                        Math.Abs(formattedText.OverhangLeading) +
                        Math.Abs(formattedText.OverhangTrailing);
                    var measuredHeight = formattedText.Height;

                    if (measuredWidth <= widthDip && measuredHeight <= heightDip)
                    {
                        best = size;
                        break;
                    }
                }
            }

            return best;
        }
    }
}
