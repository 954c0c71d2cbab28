/*
 * Edits a copy of one custom field in a dialog, leaving the passed-in field untouched. The
 * constructor copies the source into WorkingCopy, builds the type list from the offered types plus
 * the field's own legacy type if it has one, and fills the controls. RefreshFieldVisibility runs
 * once on Loaded and again on every type change: it enables the matching inputs, shows the type's
 * description and fills in a default date format. Ok_Click validates the name, writes all control
 * values back into WorkingCopy and sets DialogResult to true. The caller reads WorkingCopy after
 * that.
 */
using System.Windows;
using JalbeTra.LabelEngine.Core;

namespace JalbeTra.LabelEngine.App;

public partial class CustomFieldEditorWindow : Window
{
    // Types offered when editing a field, in display order.
    private static readonly CustomFieldTypeOption[] OfferedTypes =
    {
        new CustomFieldTypeOption
        {
            Value = CustomFieldType.StaticText,
            Label = "Static Text",
            Description = "A fixed value you type below - the same on every label.",
        },
        new CustomFieldTypeOption
        {
            Value = CustomFieldType.PrintDate,
            Label = "Print Date",
            Description = "The calendar date this label was sent to the print spool (e.g. 09/16/26).",
        },
        new CustomFieldTypeOption
        {
            Value = CustomFieldType.PrintDateTime,
            Label = "Print Date & Time",
            Description = "The exact date and time this label was sent to the print spool (e.g. 09/16/26 17:42:31).",
        },
    };

    // A field still carrying one of the deprecated types is shown by its own
    // name, so the combo does not relabel it and saving keeps its type.
    private static readonly Dictionary<CustomFieldType, CustomFieldTypeOption> LegacyTypes = new()
    {
        [CustomFieldType.CurrentDateTime] = new CustomFieldTypeOption
        {
            Value = CustomFieldType.CurrentDateTime,
            Label = "Current Date & Time (legacy)",
            Description = "Deprecated: the date/time this field happens to be evaluated, not when the label is printed - this can run well before the actual print. Switch to \"Print Date & Time\" instead.",
        },
        [CustomFieldType.CurrentDate] = new CustomFieldTypeOption
        {
            Value = CustomFieldType.CurrentDate,
            Label = "Current Date (legacy)",
            Description = "Deprecated: the date this field happens to be evaluated, not when the label is printed - this can run well before the actual print. Switch to \"Print Date\" instead.",
        },
    };

    /// <summary>
    /// The dialog's result. It is a separate instance from the constructor's source, so Cancel
    /// needs no undo and the caller decides whether to copy it back.
    /// </summary>
    public CustomField WorkingCopy { get; private set; }

    public CustomFieldEditorWindow(CustomField source)
    {
        InitializeComponent();
        WorkingCopy = new CustomField
        {
            Id = source.Id,
            Name = source.Name,
            FieldType = source.FieldType,
            DefaultValue = source.DefaultValue,
            DateTimeFormat = source.DateTimeFormat,
        };

        // ToList makes a per-window list, so adding a legacy option never changes the shared
        // static OfferedTypes array.
        var comboItems = OfferedTypes.ToList();
        if (LegacyTypes.TryGetValue(WorkingCopy.FieldType, out var legacyOption))
        {
            comboItems.Add(legacyOption);
        }

        TypeComboBox.ItemsSource = comboItems;
        TypeComboBox.DisplayMemberPath = nameof(CustomFieldTypeOption.Label);
        NameTextBox.Text = WorkingCopy.Name;
        // A type found in neither list falls back to the first item, Static Text, and OK would
        // then save the field as Static Text.
        TypeComboBox.SelectedItem = comboItems.FirstOrDefault(o => o.Value == WorkingCopy.FieldType) ?? comboItems[0];
        DefaultValueTextBox.Text = WorkingCopy.DefaultValue ?? "";
        DateTimeFormatTextBox.Text = WorkingCopy.DateTimeFormat ?? "";

        // This is attached after SelectedItem is set, so the initial selection raises no refresh;
        // the Loaded handler below performs the first one.
        TypeComboBox.SelectionChanged += (_, _) => RefreshFieldVisibility();
        Loaded += (_, _) =>
        {
            RefreshFieldVisibility();
            NameTextBox.Focus();
            NameTextBox.SelectAll();
        };
    }

    private void RefreshFieldVisibility()
    {
        // With no selection the field is treated as static text, matching the fallback in
        // Ok_Click.
        var selected = (TypeComboBox.SelectedItem as CustomFieldTypeOption)?.Value ?? CustomFieldType.StaticText;
        var isStatic = selected == CustomFieldType.StaticText;

        // Any date type - the current ones plus the two
        // still-displayable legacy ones - takes a display format.
        var isDate = selected is CustomFieldType.PrintDateTime or CustomFieldType.PrintDate
            or CustomFieldType.CurrentDateTime or CustomFieldType.CurrentDate;

        // Disabling only greys the box out; its text is kept and Ok_Click still saves it as
        // DefaultValue.
        DefaultValueTextBox.IsEnabled = isStatic;
        DateTimeFormatTextBox.IsEnabled = isDate;

        TypeDescriptionText.Text = (TypeComboBox.SelectedItem as CustomFieldTypeOption)?.Description ?? "";

        // A date field with an empty format gets a default one per type.
        // A format already typed or stored is never overwritten.
        if (isDate && string.IsNullOrWhiteSpace(DateTimeFormatTextBox.Text))
        {
            // For example, picking Print Date with an empty box gives "MM/dd/yy"; switching to
            // Print Date & Time afterwards keeps "MM/dd/yy" because the box is no longer empty.
            DateTimeFormatTextBox.Text = selected is CustomFieldType.PrintDate or CustomFieldType.CurrentDate
                ? "MM/dd/yy"
                : "MM/dd/yy HH:mm:ss";
        }
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // The name is trimmed before the check, so "  " is rejected, and the trimmed form is what
        // gets stored.
        var name = (NameTextBox.Text ?? "").Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            MessageBox.Show("Name is required");
            return;
        }

        var type = (TypeComboBox.SelectedItem as CustomFieldTypeOption)?.Value ?? CustomFieldType.StaticText;
        WorkingCopy.Name = name;
        WorkingCopy.FieldType = type;
        // Blank text is stored as null rather than as an empty string, and non-blank text is
        // trimmed; the date format on the next line follows the same rule.
        WorkingCopy.DefaultValue = string.IsNullOrWhiteSpace(DefaultValueTextBox.Text) ? null : DefaultValueTextBox.Text.Trim();
        WorkingCopy.DateTimeFormat = string.IsNullOrWhiteSpace(DateTimeFormatTextBox.Text) ? null : DateTimeFormatTextBox.Text.Trim();

        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
