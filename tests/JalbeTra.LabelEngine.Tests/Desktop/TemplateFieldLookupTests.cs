using System.Text.Json;
using JalbeTra.LabelEngine.App;
using JalbeTra.LabelEngine.Core;

namespace JalbeTra.LabelEngine.Tests.Desktop;

public sealed class TemplateFieldLookupTests
{
    [Fact]
    public void TemplateAndTheAutomationMapsGiveChipsOfTheSidebarAndCanvasKinds()
    {
        var path = Path.GetTempFileName();
        try
        {
            var custom = new CustomField { Name = "Packed", FieldType = CustomFieldType.PrintDate };
            File.WriteAllText(path, JsonSerializer.Serialize(new LabelTemplateDocument
            {
                CsvHeaders = ["Sku", " "],
                DataFields = [new DataFieldDefinition { Key = "Lot", SampleValue = "L-7" }],
                CustomFields = [custom]
            }));
            var step = new AutomationStepDefinition { Type = "SqlLookup" };
            step.Map["lot"] = "LotNo";
            step.Map["Sku"] = "ItemNo";
            step.Map[" Weight "] = "Kg";
            var settings = new AutomationSettings { WatchJobs = [new WatchFolderJob { PrePrintSteps = [step] }] };

            var chips = TemplateFieldLookup.LoadFieldsForJob(path, settings);

            // A mapped key is dropped only where a chip of the same type has it (the data field
            // Lot), not where a CSV header does.
            Assert.Equal(
                new[]
                {
                    (DesignerSidebarChipType.CsvField, DesignerSidebarChipSource.CsvHeader, "Sku", "[Sku]"),
                    (DesignerSidebarChipType.DataField, DesignerSidebarChipSource.UserDataField, "Lot", "L-7"),
                    (DesignerSidebarChipType.CustomField, DesignerSidebarChipSource.CustomField, custom.Id, "Packed"),
                    (DesignerSidebarChipType.DataField, DesignerSidebarChipSource.AutomationMappedField, "Sku", "[Sku]"),
                    (DesignerSidebarChipType.DataField, DesignerSidebarChipSource.AutomationMappedField, "Weight", "[Weight]")
                },
                chips.Select(c => (c.ChipType, c.Source, c.Key, c.SampleValue)));
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Theory]
    [InlineData(null)]
    [InlineData("{ not json")]
    public void MissingOrUnreadableTemplateGivesNoChips(string? json)
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".json");
        if (json != null) File.WriteAllText(path, json);
        try
        {
            Assert.Empty(TemplateFieldLookup.LoadFieldsForTemplate(path));
        }
        finally
        {
            File.Delete(path);
        }
    }
}
