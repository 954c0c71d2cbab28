/*
 * Dialog that chooses which CSV header supplies the copies count and which supplies the printer.
 * Both combo boxes share one option list, "(None)" followed by the headers, and Save turns
 * "(None)" or a blank choice back into null. Cancel closes without touching WorkingCopy or setting
 * DialogResult.
 */
using System.Collections.Generic;
using System.Linq;

namespace JalbeTra.LabelEngine.App;

public partial class CsvMappingsWindow
{
    private const string NoneOption = "(None)";
    private readonly List<string> _headers;

    public CsvRoleMappings WorkingCopy { get; }

    public CsvMappingsWindow(CsvRoleMappings source, IEnumerable<string> headers)
    {
        InitializeComponent();
        _headers = headers.ToList();
        WorkingCopy = new CsvRoleMappings
        {
            CopiesColumn = source.CopiesColumn,
            PrinterColumn = source.PrinterColumn
        };

        var options = new List<string> { NoneOption };
        options.AddRange(_headers);
        CopiesComboBox.ItemsSource = options;
        PrinterComboBox.ItemsSource = options;
        // A saved column missing from these headers matches no option, so nothing is selected and
        // saving clears it.
        CopiesComboBox.SelectedItem = WorkingCopy.CopiesColumn ?? NoneOption;
        PrinterComboBox.SelectedItem = WorkingCopy.PrinterColumn ?? NoneOption;
    }

    private void SaveMappings_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        WorkingCopy.CopiesColumn = Normalize(CopiesComboBox.SelectedItem as string);
        WorkingCopy.PrinterColumn = Normalize(PrinterComboBox.SelectedItem as string);
        DialogResult = true;
        Close();
    }

    private void CancelMappings_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        Close();
    }

    private static string? Normalize(string? value)
    {
        // A header literally named "(None)" is also treated as no column.
        return string.IsNullOrWhiteSpace(value) || value == NoneOption ? null : value;
    }
}
