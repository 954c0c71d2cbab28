// Imports a BarTender .btw, plans and converts it, and writes one label as a PDF:
//   dotnet run --project examples/LabelEngine.Example -- label.btw label.pdf [Field=Value ...]
using JalbeTra.LabelEngine.Barcodes;
using JalbeTra.LabelEngine.Core;
using JalbeTra.LabelEngine.Import.BarTender;
using JalbeTra.LabelEngine.Pdf;

if (args.Length < 2)
{
    Console.Error.WriteLine("Usage: LabelEngine.Example label.btw label.pdf [Field=Value ...]");
    return 2;
}

ImportedBtwTemplate imported;
try
{
    imported = BtwImporter.Import(args[0]);
}
catch (Exception e)
{
    // As in the designer: a file that cannot be imported ends with the importer's message.
    Console.Error.WriteLine($"Cannot import {args[0]}: {e.Message}");
    return 1;
}

var plan = BtwImportPlanner.Plan(imported);
var result = BtwTemplateConverter.Convert(plan);

Console.WriteLine($"Label {plan.WidthIn} x {plan.HeightIn} in{(plan.SizeRecovered ? " (recovered from the objects)" : "")}");
foreach (var o in plan.Objects)
{
    Console.WriteLine($"{o.DisplayName}: {o.Source.Type} -> {o.Action}{(o.Field is { } f ? " {" + f.Key + "}" : "")}, {o.Status}");
    foreach (var issue in o.MissingRequirement is { } missing ? o.Issues.Prepend(missing) : o.Issues)
        Console.WriteLine($"    {issue}");
}
foreach (var warning in imported.Warnings)
    Console.WriteLine($"Warning: {warning}");

// One row: the data fields' samples, overridden by the Field=Value arguments, then the custom
// fields' values under their ids, as the app fills them.
var row = new LabelRow { Fields = result.DataFields.ToDictionary(d => d.Key, d => d.SampleValue ?? "", StringComparer.OrdinalIgnoreCase) };
foreach (var arg in args.Skip(2))
{
    if (arg.Split('=', 2) is [var key, var value]) row.Fields[key] = value;
}
var resolver = new CustomFieldValueResolver(new SystemClock());
foreach (var field in result.CustomFields)
    row.Fields[field.Id] = resolver.Resolve(field, row);

var renderer = new PdfLabelRenderer(new ZxingQrCodeRenderer(), new QrPayloadBuilder(new SystemClock()),
    id => result.QrDefinitions.Find(d => d.Id == id));
File.WriteAllBytes(args[1], renderer.Render(result.Template, [row]));
Console.WriteLine($"Wrote {args[1]}: {result.Imported} imported, {result.NotImported.Count} not imported, {result.Skipped.Count} skipped");
return 0;
