using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace JalbeTra.LabelEngine.App.Rendering
{
    /// <summary>
    /// Optional diagonal watermark stamped on every <i>output</i> label — used for
    /// trial builds so their output is visibly marked.
    ///
    /// It is only applied by <see cref="LabelVisualRenderer.BuildOutputCanvas"/>.
    /// Canvases built with <see cref="LabelVisualRenderer.BuildLabelCanvas"/> directly
    /// never carry the watermark.
    /// </summary>
    public static class OutputWatermark
    {
        /// <summary>
        /// Watermark text, or <see langword="null"/> for no watermark.
        /// </summary>
        private static volatile string? _text;

        /// <summary>Text drawn by trial builds.</summary>
        public const string TrialText = "TRIAL";

        public static string? Text
        {
            get => _text;
            set => _text = string.IsNullOrWhiteSpace(value) ? null : value;
        }

        /// <summary>
        /// The canvas is expected to have Width and Height set explicitly; NaN or zero sizes skip
        /// the stamp.
        /// </summary>
        internal static void ApplyTo(Canvas canvas)
        {
            var text = Text;
            if (text is null)
                return;

            double width = canvas.Width;
            double height = canvas.Height;

            if (width <= 0 || height <= 0)
                return;

            // Run the text along the label's diagonal, sized to ~80% of the diagonal
            // and ~55% of the shorter side, in a translucent grey.
            double diagonal = Math.Sqrt((width * width) + (height * height));
            double degrees = -Math.Atan2(height, width) * 180.0 / Math.PI;

            var stamp = new Viewbox
            {
                Width = diagonal * 0.8,
                Height = Math.Min(width, height) * 0.55,
                Stretch = Stretch.Uniform,
                IsHitTestVisible = false,
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = new RotateTransform(degrees),
                Child = new TextBlock
                {
                    Text = text,
                    FontFamily = new FontFamily("Arial"),
                    FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush(Color.FromArgb(0x70, 0x80, 0x80, 0x80))
                }
            };

            // Centring uses the unrotated box, and the rotation about its centre keeps it centred.
            Canvas.SetLeft(stamp, (width - stamp.Width) / 2.0);
            Canvas.SetTop(stamp, (height - stamp.Height) / 2.0);

            // Clipping this overlay, not the label canvas, keeps the rotated stamp's corners
            // inside the label bounds.
            var overlay = new Canvas
            {
                Width = width,
                Height = height,
                ClipToBounds = true,
                IsHitTestVisible = false
            };

            overlay.Children.Add(stamp);
            // The maximum Z-index keeps the stamp above every label element, whatever order
            // children are added in later.
            Panel.SetZIndex(overlay, int.MaxValue);
            canvas.Children.Add(overlay);

            // The canvas is already arranged; lay it out again so the overlay is
            // part of the same render tree.
            canvas.Measure(new Size(width, height));
            canvas.Arrange(new Rect(0, 0, width, height));
            canvas.UpdateLayout();
        }
    }
}
