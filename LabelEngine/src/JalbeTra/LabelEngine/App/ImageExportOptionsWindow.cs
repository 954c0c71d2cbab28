/*
 * Collects image export settings: a PNG or JPEG format, a DPI and a JPEG quality. The public
 * properties keep their defaults until OK validates the inputs and replaces all three together.
 */
using System.Globalization;
using System.Windows;
using JalbeTra.LabelEngine.Core;

namespace JalbeTra.LabelEngine.App;

public partial class ImageExportOptionsWindow : Window
{
    public ImageExportFormat Format { get; private set; }
    /// <summary>
    /// These defaults remain if the dialog is cancelled or validation fails.
    /// </summary>
    public double Dpi { get; private set; } = 300;
    public int JpegQuality { get; private set; } = 90;

    public ImageExportOptionsWindow()
    {
        InitializeComponent();
    }

    private void Format_Changed(object sender, RoutedEventArgs e)
    {
        // Fires once from InitializeComponent, before the remaining controls are built -
        // XAML initializes controls in document order, so null-guard rather than
        // reorder a pure cosmetic handler against that.
        if (JpegQualityTextBox is null)
        {
            return;
        }

        JpegQualityTextBox.IsEnabled = JpegRadioButton.IsChecked == true;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // The invariant culture means "300.5" parses but "300,5" does not. The range 50 to 1200 is
        // inclusive.
        if (!double.TryParse(DpiTextBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var dpi)
            || dpi < 50 || dpi > 1200)
        {
            MessageBox.Show("DPI must be a number between 50 and 1200.");
            return;
        }

        // The quality box is parsed only for JPEG; PNG always reports 90, whatever the box
        // contains.
        var quality = 90;
        if (JpegRadioButton.IsChecked == true)
        {
            if (!int.TryParse(JpegQualityTextBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out quality)
                || quality < 1 || quality > 100)
            {
                MessageBox.Show("JPEG Quality must be a whole number between 1 and 100.");
                return;
            }
        }

        Format = JpegRadioButton.IsChecked == true ? ImageExportFormat.Jpeg : ImageExportFormat.Png;
        Dpi = dpi;
        JpegQuality = quality;
        DialogResult = true;
        Close();
    }
}
