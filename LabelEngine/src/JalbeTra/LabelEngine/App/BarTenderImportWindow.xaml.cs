using System.Windows;
using System.Windows.Controls;
using JalbeTra.LabelEngine.App.Import;
using JalbeTra.LabelEngine.Import.BarTender;

namespace JalbeTra.LabelEngine.App;

/// <summary>
/// Review step of a BarTender import: shows the planned fields and objects, and on Import converts
/// the plan into a <see cref="LabelTemplateDocument"/>. Cancel leaves <see cref="Result"/> null.
/// </summary>
public partial class BarTenderImportWindow : Window
{
    private readonly BtwImportPlan _plan;

    /// <summary>The converted document, set only when the user chose Import.</summary>
    public LabelTemplateDocument? Result { get; private set; }

    /// <summary>Plans the import of <paramref name="imported"/>; fonts are checked against the installed ones.</summary>
    public BarTenderImportWindow(ImportedBtwTemplate imported, string fileName)
    {
        InitializeComponent();
        _plan = BtwImportPlanner.Plan(imported, InstalledFonts.IsInstalled);

        Title = "Import BarTender Template - " + fileName;
        SummaryText.Text = $"{fileName}: {_plan.WidthIn:0.##} x {_plan.HeightIn:0.##} in, " +
                           $"{_plan.Fields.Count} data field(s), {_plan.Objects.Count} object(s).";
        FieldsGrid.ItemsSource = _plan.Fields;
        ShowObjects();
    }

    // Status and missing requirement are computed from the field choices, so the object list is
    // rebuilt after each field edit.
    private void ShowObjects()
    {
        ObjectsGrid.ItemsSource = _plan.Objects.Select(o => new
        {
            Name = o.DisplayName,
            Becomes = o.Action,
            o.Status,
            Note = o.MissingRequirement ?? string.Join(" ", o.Issues)
        }).ToList();
    }

    private void FieldsGrid_CurrentCellChanged(object? sender, EventArgs e) => ShowObjects();

    private void Import_Click(object sender, RoutedEventArgs e)
    {
        FieldsGrid.CommitEdit(DataGridEditingUnit.Row, true);

        var converted = BtwTemplateConverter.Convert(_plan);
        Result = new LabelTemplateDocument
        {
            Template = converted.Template,
            CustomFields = converted.CustomFields,
            QrDefinitions = converted.QrDefinitions,
            DataFields = converted.DataFields
        };
        DialogResult = true;
    }
}
