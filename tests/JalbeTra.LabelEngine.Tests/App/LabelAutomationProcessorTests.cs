/*
 * Runs LabelAutomationProcessor.ProcessAsync in dry-run mode on a real CSV and reads what it would
 * print from the automation log. DryRunJob writes the template JSON into the temporary folder and
 * adds a ChoosePrinter step. The test therefore covers CSV role mapping, the pre-print step and
 * per-printer output together.
 */
using System.Text.Json;
using JalbeTra.LabelEngine.App;
using JalbeTra.LabelEngine.App.Automation;
using JalbeTra.LabelEngine.Barcodes;
using JalbeTra.LabelEngine.Core;

namespace JalbeTra.LabelEngine.Tests.App;

public sealed class LabelAutomationProcessorTests
{
    private static LabelAutomationProcessor Processor() =>
        new(new QrPayloadBuilder(new SystemClock()), new ZxingQrCodeRenderer(), _ => null!, new ConnectionSettings());

    /// <summary>A 2 x 1 in template whose CSV mappings read the copies from Qty and the printer from Printer.</summary>
    private static WatchFolderJob DryRunJob(string folder, string name)
    {
        var templatePath = Path.Combine(folder, "label.json");
        File.WriteAllText(templatePath, JsonSerializer.Serialize(new LabelTemplateDocument
        {
            Template = new Templates { Id = "t", WidthIn = 2, HeightIn = 1, Text = [], QrCodes = [] },
            CsvMappings = new CsvRoleMappings { CopiesColumn = "Qty", PrinterColumn = "Printer" }
        }));
        var choosePrinter = new AutomationStepDefinition { Type = "ChoosePrinter" };
        // The rule applies only to rows whose Printer field is empty, and sets it to Spare.
        choosePrinter.Rules.Add(new AutomationRuleDefinition { Field = "Printer", Operator = "IsEmpty", SetValue = "Spare" });
        return new WatchFolderJob { Name = name, TemplatePath = templatePath, DryRun = true, PrePrintSteps = { choosePrinter } };
    }

    [Fact]
    public async Task DryRunLogsTheLabelsPerPrinterFromTheCsvAndThePrePrintStep()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        try
        {
            // A unique job name keeps this run's entries apart from everything else in the shared
            // log snapshot.
            var name = Guid.NewGuid().ToString("N");
            var csv = Path.Combine(folder, "in.csv");
            // A-1 goes to Front with 2 copies and C-3 to Back with 3. B-2 has no printer, so the
            // step sends it to Spare with 1. The expected log lines follow this CSV order.
            File.WriteAllText(csv, "Part,Qty,Printer\nA-1,2,Front\nB-2,1,\nC-3,3,Back\n");

            await Processor().ProcessAsync(DryRunJob(folder, name), csv);

            var dryRuns = AutomationLogService.GetSnapshot()
                .Where(e => e.JobName == name && e.Message.StartsWith("Dry run:"))
                .Select(e => e.Message);
            Assert.Equal(
            [
                "Dry run: would print 2 label(s) to printer 'Front'.",
                "Dry run: would print 1 label(s) to printer 'Spare'.",
                "Dry run: would print 3 label(s) to printer 'Back'."
            ], dryRuns);
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public async Task HeaderOnlyCsvFails()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var csv = Path.Combine(folder, "in.csv");
            // The CSV has only a header line and no data rows, so processing must throw.
            File.WriteAllText(csv, "Part,Qty,Printer\n");

            var ex = await Assert.ThrowsAsync<InvalidOperationException>(
                () => Processor().ProcessAsync(DryRunJob(folder, "empty"), csv));
            Assert.Equal("CSV produced no rows.", ex.Message);
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }
}
