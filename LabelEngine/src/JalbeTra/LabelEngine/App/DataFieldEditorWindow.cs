/*
 * Edits a copy of a data field definition, or a new one when no source is given, through a single
 * key box. On OK the trimmed key also becomes the display name and the source of the sample value.
 */
using System.Windows;
using JalbeTra.LabelEngine.Core;

namespace JalbeTra.LabelEngine.App;

public partial class DataFieldEditorWindow : Window
{
    public DataFieldDefinition WorkingCopy { get; }

    public DataFieldEditorWindow(DataFieldDefinition? source = null)
    {
        InitializeComponent();
        // The copy keeps the caller's definition unchanged if the dialog is cancelled.
        WorkingCopy = source is null
            ? new DataFieldDefinition()
            : new DataFieldDefinition
            {
                Key = source.Key,
                DisplayName = source.DisplayName,
                SampleValue = source.SampleValue,
            };
        FieldKeyTextBox.Text = WorkingCopy.Key;

        Loaded += (_, _) =>
        {
            FieldKeyTextBox.Focus();
            FieldKeyTextBox.SelectAll();
        };
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        var key = FieldKeyTextBox.Text?.Trim();
        if (string.IsNullOrWhiteSpace(key))
        {
            MessageBox.Show("Enter a field key.");
            return;
        }

        WorkingCopy.Key = key;
        // Any earlier display name or sample is replaced, so key "PartNum" gives display name
        // "PartNum" and sample value "[PartNum]".
        WorkingCopy.DisplayName = key;
        WorkingCopy.SampleValue = $"[{key}]";
        DialogResult = true;
        Close();
    }
}
