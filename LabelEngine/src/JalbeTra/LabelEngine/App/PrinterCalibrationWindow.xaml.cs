/*
 * Modal dialog that edits a printer's X and Y print offsets, in inches, on a copy of the given
 * calibration. Offsets are shown with up to three decimals in invariant culture. OK parses both
 * boxes and refuses unparsable text with a message before writing the values to the copy and
 * closing with a true result.
 */
using System.Globalization;
using System.Windows;

namespace JalbeTra.LabelEngine.App;

public partial class PrinterCalibrationWindow : Window
{
    public PrinterCalibration WorkingCopy { get; }

    public PrinterCalibrationWindow(PrinterCalibration source)
    {
        InitializeComponent();
        WorkingCopy = new PrinterCalibration
        {
            PrinterName = source.PrinterName,
            OffsetXIn = source.OffsetXIn,
            OffsetYIn = source.OffsetYIn,
        };

        PrinterNameTextBlock.Text = source.PrinterName;
        OffsetXTextBox.Text = source.OffsetXIn.ToString("0.###", CultureInfo.InvariantCulture);
        OffsetYTextBox.Text = source.OffsetYIn.ToString("0.###", CultureInfo.InvariantCulture);
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Negative offsets are accepted; only text that fails invariant parsing, such as the comma
        // decimal "1,5", is refused.
        if (!double.TryParse(OffsetXTextBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var offsetX))
        {
            MessageBox.Show("X Offset must be a valid number.");
            return;
        }
        if (!double.TryParse(OffsetYTextBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var offsetY))
        {
            MessageBox.Show("Y Offset must be a valid number.");
            return;
        }
        WorkingCopy.OffsetXIn = offsetX;
        WorkingCopy.OffsetYIn = offsetY;
        DialogResult = true;
        Close();
    }
}
