/*
 * Turns one watch-folder job's input into printed labels or exported image files, from either a
 * CSV path or rows the caller has already built. Both entry points load the template JSON and add
 * placeholder QR definitions for placed codes whose definition is missing. They then share one
 * pipeline: pre-print steps run, each source row is expanded into one row per copy with a
 * timestamp and resolved custom fields, and the rows are printed by printer or exported as images.
 * Post-print steps run last. Print and export calls go through an injected delegate so a host can
 * move them onto a chosen thread. A separate static helper then deletes the input file or moves it
 * into a processed or error folder.
 */
using JalbeTra.LabelEngine.App.Rendering;
using JalbeTra.LabelEngine.Barcodes;
using JalbeTra.LabelEngine.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace JalbeTra.LabelEngine.App.Automation
{
    /// <summary>
    /// Keeps no state between runs; every call reloads the template and builds a fresh context, so
    /// one instance can serve repeated runs of the same job.
    /// </summary>
    public sealed class LabelAutomationProcessor
    {
        private readonly QrPayloadBuilder _qrPayloadBuilder;
        private readonly ZxingQrCodeRenderer _qrRenderer;
        /// <summary>
        /// Looked up once per target printer; a null result means zero X and Y offsets.
        /// </summary>
        private readonly Func<string, PrinterCalibration> _getCalibration;
        private readonly ConnectionSettings _connectionSettings;
        /// <summary>
        /// Receives a definition id and the definition found in the template (null if none
        /// matches), and returns the definition to render.
        /// </summary>
        private readonly Func<string, QrDefinition, QrDefinition> _resolveQrDefinitionFallback;
        /// <summary>
        /// Every printer call and every image export is passed through this delegate, so a host can
        /// marshal them onto one thread.
        /// </summary>
        private readonly Action<Action> _runOnPrintThread;

        public LabelAutomationProcessor(
            QrPayloadBuilder qrPayloadBuilder,
            ZxingQrCodeRenderer qrRenderer,
            Func<string, PrinterCalibration> getCalibration,
            ConnectionSettings connectionSettings,
            Func<string, QrDefinition, QrDefinition> resolveQrDefinitionFallback = null,
            Action<Action> runOnPrintThread = null)
        {
            _qrPayloadBuilder = qrPayloadBuilder;
            _qrRenderer = qrRenderer;
            _getCalibration = getCalibration;
            _connectionSettings = connectionSettings;
            // The default keeps whatever definition the template lookup found, including null.
            _resolveQrDefinitionFallback = resolveQrDefinitionFallback ?? ((_, fallback) => fallback);
            // The default runs the action at once on the calling thread.
            _runOnPrintThread = runOnPrintThread ?? (action => action());
        }

        /// <summary>
        /// CSV entry point; the template's CsvMappings decide which columns supply each row's copy
        /// count and printer.
        /// </summary>
        public async Task ProcessAsync(
            WatchFolderJob job,
            string csvPath,
            CancellationToken ct = default)
        {
            AutomationLogService.Info("Loading template document.",job.Name,csvPath);
            var templateDocument = LoadTemplateDocument(job.TemplatePath);
            RepairMissingQrDefinitions(templateDocument);
            var sourceRows = ReadSourceRowsFromCsv(csvPath, templateDocument.CsvMappings);
            await ProcessLoadedRowsAsync(job,templateDocument,sourceRows,csvPath,ct);
        }

        /// <summary>
        /// Rows arrive ready-made, so their Copies and PrinterName are used as given, with no CSV
        /// column mapping.
        /// </summary>
        public async Task ProcessRowsAsync(
            WatchFolderJob job,
            IReadOnlyList<LabelRow> sourceRows,
            string inputName,
            CancellationToken ct = default)
        {
            var templateDocument = LoadTemplateDocument(job.TemplatePath);
            RepairMissingQrDefinitions(templateDocument);
            // ToList gives the pipeline its own list, so steps that change the list in the context
            // leave the caller's list alone; the row objects are still shared.
            await ProcessLoadedRowsAsync(job,templateDocument,sourceRows.ToList(),inputName,ct);
        }

        private async Task ProcessLoadedRowsAsync(
            WatchFolderJob job,
            LabelTemplateDocument templateDocument,
            List<LabelRow> sourceRows,
            string inputName,
            CancellationToken ct = default)
        {
            var context = new AutomationContext
            {
                Job = job,
                CsvPath = inputName,
                TemplateDocument = templateDocument,
                SourceRows = sourceRows
            };

            // The check runs before any step, so an empty input runs no pre-print, print or
            // post-print work.
            if (context.SourceRows.Count == 0)
                throw new InvalidOperationException("CSV produced no rows.");

            AutomationLogService.Info(
                "Loaded " + context.SourceRows.Count + " source row(s)", job.Name, inputName);

            // One runner serves both the pre-print and post-print steps of this run.
            var stepRunner = new AutomationStepRunner(_connectionSettings);

            foreach (var step in job.PrePrintSteps)
            {
                // Cancellation is checked only between steps; the printing and exporting below do
                // not observe the token.
                ct.ThrowIfCancellationRequested();

                AutomationLogService.Info(
                    "Starting pre-print step: " + (step.Name ?? step.Type),
                    job.Name,
                    inputName);

                await stepRunner.RunPrePrintStepAsync(step, context, ct);

                AutomationLogService.Success(
                    "Finished pre-print step: " + (step.Name ?? step.Type),
                    job.Name,
                    inputName);
            }    

            // Physical rows are built only after every pre-print step has finished, so they
            // reflect whatever context.SourceRows holds at that point.
            context.PhysicalRows = BuildPhysicalRows(
                context.SourceRows, 
                templateDocument.CustomFields);

            AutomationLogService.Info(
                $"Built {context.PhysicalRows.Count} physical label row(s).",
                job.Name, inputName);

            // Runs synchronously; if it throws, no post-print step runs and the exception reaches
            // the caller.
            PrintPhysicalRows(context);

            foreach (var step in job.PostPrintSteps)
            {
                ct.ThrowIfCancellationRequested();

                AutomationLogService.Info(
                    "Starting post-print step: " + (step.Name ?? step.Type),
                    job.Name,
                    inputName);

                await stepRunner.RunPostPrintStepAsync(step, context, ct);

                AutomationLogService.Success(
                    "Finished post-print step: " + (step.Name ?? step.Type),
                    job.Name,
                    inputName);
            }
        }

        /// <summary>
        /// Only the in-memory document changes here. A placed code that shares a missing id with an
        /// earlier one finds the definition added for it, so each missing id gets exactly one
        /// definition.
        /// </summary>
        private static void RepairMissingQrDefinitions(LabelTemplateDocument doc)
        {
            if (doc.Template?.QrCodes == null)
                return;

            foreach (var placedQr in doc.Template.QrCodes)
            {
                var exists = !string.IsNullOrWhiteSpace(placedQr.DefinitionId)
                    && doc.QrDefinitions.Any(x => x.Id == placedQr.DefinitionId);

                if (exists)
                    continue;

                // An existing but unmatched id is kept, so the placed code's reference still
                // works; a blank id gets a new GUID in the "N" form, 32 hex digits without dashes.
                var def = new QrDefinition
                {
                    Id = string.IsNullOrWhiteSpace(placedQr.DefinitionId)
                        ? Guid.NewGuid().ToString("N")
                        : placedQr.DefinitionId,
                    DisplayName = "Recovered QR",
                    PayloadMode = QrPayloadMode.Gs1ElementString,
                    PayloadParts = new List<QrPayloadPart>
                    {
                        new()
                        {
                            // The recovered definition always uses these fixed prefixes and CSV
                            // keys; a template that needs other content must carry its own
                            // definition.
                            Prefix = "240",
                            SourceType = QrValueSourceType.CsvField,
                            SourceFieldKey = "PartNumber",
                            AppendGroupSeparator = true
                        },
                        new()
                        {
                            Prefix = "90",
                            SourceType = QrValueSourceType.CsvField,
                            SourceFieldKey = "Color",
                            AppendGroupSeparator = true
                        },
                        new()
                        {
                            Prefix = "250",
                            SourceType = QrValueSourceType.DateTimeStamp,
                            DateTimeFormat = "yyyyMMddHHmmss",
                            AppendGroupSeparator = false
                        }
                    }
                };

                placedQr.DefinitionId = def.Id;
                doc.QrDefinitions.Add(def);
            }
        }

        /// <summary>
        /// Row printer first, then the job default. Example: a row with a blank PrinterName in a
        /// job whose default is "P1" resolves to "P1"; if both are blank the result is null.
        /// </summary>
        private static string ResolveTargetPrinter(
            LabelRow row,
            WatchFolderJob job,
            LabelTemplateDocument doc)
        {
            if (!string.IsNullOrWhiteSpace(row.PrinterName))
                return row.PrinterName;

            if (!string.IsNullOrWhiteSpace(job.DefaultPrinterName))
                return job.DefaultPrinterName;

            return null;
        }

        private void PrintPhysicalRows(AutomationContext context)
        {
            var qrDefinitions = context.TemplateDocument.QrDefinitions;

            // The renderer resolves QR definitions by id when it draws, passing each template
            // match through the fallback delegate.
            var visualRenderer = new LabelVisualRenderer(
                _qrRenderer,
                _qrPayloadBuilder,
                id => _resolveQrDefinitionFallback(
                    id,
                    qrDefinitions.FirstOrDefault(x => x.Id == id)));

            // Image mode returns before printers are resolved, so rows in that mode need no
            // printer at all.
            if (context.Job.OutputMode == WatchJobOutputMode.Image)
            {
                ExportPhysicalRowsAsImages(context, visualRenderer);
                return;
            }

            var template = context.Template;
            var printer = new WpfLabelPrinter(visualRenderer);

            // GroupBy yields groups in the order their printer first appears, and it keeps row
            // order inside each group; each printer gets one print call.
            foreach (var group in context.PhysicalRows.GroupBy(row => ResolveTargetPrinter(row, context.Job, context.TemplateDocument)))
            {
                var printerName = group.Key;

                // A group without a printer throws only when it is reached, so groups enumerated
                // earlier may already have printed.
                if (string.IsNullOrWhiteSpace(printerName))
                {
                    throw new InvalidOperationException(
                        $"No printer specified for one or more rows.");
                }

                var calibration = _getCalibration(printerName);

                // Offsets are in inches and default to 0 when no calibration exists for this
                // printer.
                double offsetXIn = calibration?.OffsetXIn ?? 0;
                double offsetYIn = calibration?.OffsetYIn ?? 0;

                AutomationLogService.Info(
                    $"Printing {group.Count()} label(s) to printer '{printerName}'.",
                    context.Job.Name,
                    context.CsvPath);

                // A dry run still checks printer names and looks up calibration before it skips
                // the actual print.
                if (context.Job.DryRun)
                {
                    AutomationLogService.Success(
                    $"Dry run: would print {group.Count()} label(s) to printer '{printerName}'.",
                    context.Job.Name,
                    context.CsvPath);
                    continue;
                }

                _runOnPrintThread(() =>
                {
                    printer.Print(
                        template,
                        group.ToList(),
                        printerName,
                        offsetXIn,
                        offsetYIn,
                        pageSetup: context.TemplateDocument.PageSetup
                    );
                });

                AutomationLogService.Success("Finished print job for for printer '" + printerName + "'.");
            }
        }

        /// <summary>
        /// Exports one file per physical row, named from the job's file name template.
        /// </summary>
        private void ExportPhysicalRowsAsImages(
            AutomationContext context,
            LabelVisualRenderer visualRenderer)
        {
            var settings = context.Job.ImageOutput;

            // The folder is required even for a dry run, which stops after logging and creates
            // nothing.
            if (string.IsNullOrWhiteSpace(settings.OutputFolder))
            {
                throw new InvalidOperationException(
                    "Image output folder is not configured for this job.");
            }

            AutomationLogService.Info(
                $"Exporting {context.PhysicalRows.Count} image(s) to '{settings.OutputFolder}'.",
                context.Job.Name,
                context.CsvPath);

            if (context.Job.DryRun)
            {
                AutomationLogService.Success(
                    $"Dry run: would export {context.PhysicalRows.Count} image(s) to '{settings.OutputFolder}'.",
                    context.Job.Name,
                    context.CsvPath);
                return;
            }

            Directory.CreateDirectory(settings.OutputFolder);

            var exporter = new ImageLabelExporter(visualRenderer);
            // Any format other than Jpeg is written with the .png extension.
            var extension = settings.Format == ImageExportFormat.Jpeg ? ".jpg" : ".png";
            // Names are compared case-insensitively and tracked only within this batch; files
            // already in the folder are not checked here.
            var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var row in context.PhysicalRows)
            {
                var baseName = ResolveImageFileName(settings.FileNameTemplate, row);
                var uniqueName = MakeUniqueFileName(usedNames, baseName, extension);
                var filePath = Path.Combine(settings.OutputFolder, uniqueName);

                _runOnPrintThread(() =>
                {
                    exporter.Export(
                        context.Template,
                        row,
                        filePath,
                        settings.Format,
                        settings.Dpi,
                        settings.JpegQuality);
                });
            }

            AutomationLogService.Success(
                $"Exported {context.PhysicalRows.Count} image(s) to '{settings.OutputFolder}'.",
                context.Job.Name,
                context.CsvPath);
        }

        /// <summary>
        /// Resolves tokens, trims, falls back to "label" when blank, and replaces each invalid
        /// file-name character with '_'. Example: "A/B " becomes "A_B".
        /// </summary>
        private static string ResolveImageFileName(string fileNameTemplate, LabelRow row)
        {
            var value = AutomationTokenResolver.Resolve(fileNameTemplate, row).Trim();

            if (string.IsNullOrWhiteSpace(value))
                value = "label";

            foreach (var invalidChar in Path.GetInvalidFileNameChars())
                value = value.Replace(invalidChar, '_');

            return value;
        }

        /// <summary>
        /// Names are stored without the extension. Example: three rows named "label" give "label",
        /// "label_2" and "label_3". A base already taken as "label_2" becomes "label_2_2".
        /// </summary>
        private static string MakeUniqueFileName(
            HashSet<string> usedNames,
            string baseName,
            string extension)
        {
            var name = baseName;
            var suffix = 1;

            while (!usedNames.Add(name))
            {
                suffix++;
                name = $"{baseName}_{suffix}";
            }

            return name + extension;
        }

        /// <summary>
        /// Each value is stored under the field's Id and overwrites any CSV column with that key,
        /// matched case-insensitively by the row's dictionary. Fields resolve in list order, so a
        /// later field receives a row that already holds the earlier ones.
        /// </summary>
        private static void ApplyCustomFieldsToRow(
            LabelRow row,
            IEnumerable<CustomField> customFields)
        {
            var resolver = new CustomFieldValueResolver(new SystemClock());
            foreach (var cf in customFields)
            {
                row.Fields[cf.Id] = resolver.Resolve(cf, row);
            }
        }

        /// <summary>
        /// Example: source row A with Copies 3 and row B with Copies 0 give four rows, A, A, A and
        /// B, stamped batchStart plus 0, 1, 2 and 3 seconds.
        /// </summary>
        static List<LabelRow> BuildPhysicalRows(List<LabelRow> sourceRows, List<CustomField> customFields)
        {
            var physicalRows = new List<LabelRow>();
            var batchStart = DateTime.Now;
            var sequence = 0;

            foreach (var sourceRow in sourceRows)
            {
                // A copy count of zero or less still produces one label.
                var copies = Math.Max(1, sourceRow.Copies);

                for (int i = 0; i < copies; i++)
                {
                    // One second per physical label gives every label in the batch its own
                    // timestamp, in print order.
                    var stamp = batchStart.AddSeconds(sequence);

                    // Each clone gets its own case-insensitive dictionary, so custom fields and
                    // stamps written to one copy don't leak into the others or into the source
                    // row.
                    var fields = new Dictionary<string, string>(
                        sourceRow.Fields,
                        StringComparer.OrdinalIgnoreCase)
                    {
                        ["_LabelEngine.PrintDateTimeStamp"] = stamp.ToString("O")
                    };

                    var clone = new LabelRow
                    {
                        Fields = fields,
                        Copies = 1,
                        PrinterName = sourceRow.PrinterName
                    };
                    ApplyCustomFieldsToRow(clone, customFields);
                    physicalRows.Add(clone);

                    sequence++;
                }
            }

            return physicalRows;
        }

        /// <summary>
        /// Returns null when the printer column is unmapped, absent from the row or blank; null
        /// then defers to the job's default printer.
        /// </summary>
        static string ResolvePrinter(
            Dictionary<string, string> fields,
            CsvRoleMappings mappings)
        {
            if (string.IsNullOrWhiteSpace(mappings.PrinterColumn))
                return null;

            if (!fields.TryGetValue(mappings.PrinterColumn, out var value))
                return null;

            // Empty means: use job default printer
            if (string.IsNullOrWhiteSpace(value))
                return null;

            return value.Trim();
        }

        /// <summary>
        /// Example: "3" gives 3; "0", "-2", "abc", a missing column or an unmapped column each give
        /// 1.
        /// </summary>
        static int ResolveCopies(
            Dictionary<string, string> fields,
            CsvRoleMappings mappings)
        {
            if (string.IsNullOrWhiteSpace(mappings.CopiesColumn))
                return 1;

            if (!fields.TryGetValue(mappings.CopiesColumn, out var value))
                return 1;

            if (!int.TryParse(value, out var copies))
                return 1;

            return Math.Max(1, copies);
        }



        /// <summary>
        /// The first line must be the header. Headers are trimmed, and blank ones are dropped along
        /// with their columns.
        /// </summary>
        static List<LabelRow> ReadSourceRowsFromCsv(string path, CsvRoleMappings mappings)
        {
            using var reader = new StreamReader(path);

            var config = new CsvHelper.Configuration.CsvConfiguration(
                System.Globalization.CultureInfo.InvariantCulture)
            {
                HasHeaderRecord = true,
                BadDataFound = null,
                MissingFieldFound = null,
                DetectColumnCountChanges = false,
                TrimOptions = CsvHelper.Configuration.TrimOptions.Trim
            };

            using var csv = new CsvHelper.CsvReader(reader, config);

            var rows = new List<LabelRow>();

            csv.Read();
            csv.ReadHeader();

            var headers = csv.HeaderRecord
                ?.Select(x => (x ?? "").Trim())
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .ToArray()
                ?? Array.Empty<string>();

            while (csv.Read())
            {
                // Keys are case-insensitive, so headers that differ only in case collapse into one
                // entry.
                var fields = new Dictionary<string, string>(
                    StringComparer.OrdinalIgnoreCase);

                foreach (var header in headers)
                {
                    fields[header] = csv.GetField(header);
                }

                var row = new LabelRow
                {
                    Fields = fields,

                    Copies = ResolveCopies(fields, mappings),

                    PrinterName = ResolvePrinter(fields, mappings)
                };

                rows.Add(row);
            }

            return rows;
        }

        /// <summary>
        /// Missing or malformed JSON is not caught here and propagates to the caller.
        /// </summary>
        private LabelTemplateDocument LoadTemplateDocument(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                throw new InvalidOperationException("Automation job is missing TemplatePath");

            if (!File.Exists(path))
                throw new FileNotFoundException("Template file was not found.", path);

            var json = File.ReadAllText(path);
            // Case-insensitive matching lets the template JSON use either camelCase or PascalCase
            // property names.
            var doc = JsonSerializer.Deserialize<LabelTemplateDocument>(
                json,
                new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });

            // A null document or a document with no Template is rejected.
            if (doc?.Template == null)
                throw new InvalidOperationException(
                    "Template file did not contain a valid template.");

            return doc;
        }



    }

    /// <summary>
    /// Called after a run to clear the input file out of the watch folder.
    /// </summary>
    public static class WatchFolderFileMover
    {
        /// <summary>
        /// With DeleteAfterPrint the file is deleted and no folder is created; otherwise it goes to
        /// ProcessedFolder, or "Processed" under WatchFolder when that is blank.
        /// </summary>
        public static void MoveToProcessed(WatchFolderJob job, string csvPath)
        {
            if (job.DeleteAfterPrint)
            {
                File.Delete(csvPath);
                return;
            }

            var folder = string.IsNullOrWhiteSpace(job.ProcessedFolder)
                ? Path.Combine(job.WatchFolder, "Processed")
                : job.ProcessedFolder;

            Directory.CreateDirectory(folder);

            // The destination name is always stamped, so repeated inputs with the same name don't
            // overwrite each other.
            var target = BuildUniqueDestinationPath(folder, csvPath);
            File.Move(csvPath, target);
        }

        /// <summary>
        /// Moves the input into ErrorFolder, or "Error" under WatchFolder when that is blank, and
        /// writes a text report beside it.
        /// </summary>
        public static void MoveToError(WatchFolderJob job, string csvPath, Exception ex)
        {
            var folder = string.IsNullOrWhiteSpace(job.ErrorFolder)
                ? Path.Combine(job.WatchFolder, "Error")
                : job.ErrorFolder;

            Directory.CreateDirectory(folder);

            var target = BuildUniqueDestinationPath(folder, csvPath);

            // If the input has already gone, nothing is moved, but the report is still written at
            // the stamped path.
            if (File.Exists(csvPath))
                File.Move(csvPath, target);

            // Example: a target "orders_yyyyMMdd_HHmmssfff.csv" gets the report
            // "orders_yyyyMMdd_HHmmssfff.error.txt".
            var errorFile = Path.ChangeExtension(target, ".error.txt");

            // The exception's ToString output goes into the report, so it includes the message,
            // the stack trace and any inner exceptions.
            File.WriteAllText(
        
            errorFile,

                $"""
                    Error processing automation file
                    File: {csvPath}
                    Job: {job.Name}
                    Time: {DateTime.Now:O}
                    {ex}
                """
                );
        }

        /// <summary>
        /// Appends local time down to milliseconds between the base name and the original
        /// extension.
        /// </summary>
        private static string BuildUniqueDestinationPath(string folder, string sourcePath)
        {
            var originalName = Path.GetFileNameWithoutExtension(sourcePath);
            var extension = Path.GetExtension(sourcePath);

            var stampedName =
                $"{originalName}_{DateTime.Now:yyyyMMdd_HHmmssfff}{extension}";

            return Path.Combine(folder, stampedName);
        }
    }

}
